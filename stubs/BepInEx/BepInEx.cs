// Stand-in for BepInEx (core and Unity.IL2CPP): plugin attributes, BasePlugin, Paths.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = System.Version.Parse(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    /// <summary>BepInEx's folders. Settable so the host can point them elsewhere; the sub-folders follow BepInExRootPath unless set.</summary>
    public static partial class Paths
    {
        private static string s_root, s_config;
        public static string BepInExRootPath { get => s_root ?? Path.Combine(AppContext.BaseDirectory, "BepInEx"); set => s_root = value; }
        public static string ConfigPath { get => s_config ?? Path.Combine(BepInExRootPath, "config"); set => s_config = value; }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>Base of an IL2CPP plugin: a log source named after the plugin and a config file named after its GUID.</summary>
    public abstract partial class BasePlugin
    {
        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = Logger.CreateLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().FullName) + ".cfg"), false, meta);
        }

        public abstract void Load();

        /// <summary>Registers T with Il2Cpp if needed and adds it to a new GameObject named after T that survives scene loads.</summary>
        public T AddComponent<T>() where T : Il2CppObjectBase
        {
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp<T>()) ClassInjector.RegisterTypeInIl2Cpp<T>();
            var go = new GameObject(typeof(T).Name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent(Il2CppType.Of<T>()).Cast<T>();
        }
    }
}
