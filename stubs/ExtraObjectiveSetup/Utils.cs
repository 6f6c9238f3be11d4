// Stand-in for ExtraObjectiveSetup.Utils: the mod's logger and its vector type for colours.
using BepInEx.Logging;

namespace ExtraObjectiveSetup.Utils
{
    public static partial class EOSLogger
    {
        private static readonly ManualLogSource s_log = Logger.CreateLogSource("ExtraObjectiveSetup");

        public static void Log(string str) => s_log.Log(LogLevel.Message, str);
        public static void Warning(string str) => s_log.Log(LogLevel.Warning, str);
        public static void Error(string str) => s_log.Log(LogLevel.Error, str);
        public static void Debug(string str) => s_log.Log(LogLevel.Debug, str);
    }

    public partial class Vec4
    {
        public float x, y, z, w;
        public UnityEngine.Color ToUnityColor() => new(x, y, z, w);
    }
}
