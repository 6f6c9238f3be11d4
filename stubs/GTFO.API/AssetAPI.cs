// Stand-in for GTFO.API.AssetAPI: loaded assets looked up by path (the host or a test registers them).
using Il2CppInterop.Runtime.InteropTypes;

namespace GTFO.API
{
    public static partial class AssetAPI
    {
        private static readonly Dictionary<string, UnityEngine.Object> s_assets = new(StringComparer.OrdinalIgnoreCase);

        public static void RegisterAsset(string path, UnityEngine.Object asset) => s_assets[path] = asset;

        public static UnityEngine.Object GetLoadedAsset(string path) => path != null && s_assets.TryGetValue(path, out var a) ? a : null;
        public static TAsset GetLoadedAsset<TAsset>(string path) where TAsset : Il2CppObjectBase => GetLoadedAsset(path)?.Cast<TAsset>();
    }
}
