// Stand-in for BepInEx.Logging: log sources writing BepInEx console lines to standard output.
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Core.Logging.Interpolation;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = Fatal | Error | Warning | Message | Info | Debug }

    public static partial class Logger
    {
        private static readonly object s_lock = new();
        public static readonly List<ManualLogSource> Sources = new();

        /// <summary>The levels written out; BepInEx's default console setting leaves Debug out.</summary>
        public static LogLevel ListenedLogLevels { get; set; } = LogLevel.All & ~LogLevel.Debug;

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var s = new ManualLogSource(sourceName);
            lock (s_lock) Sources.Add(s);
            return s;
        }

        /// <summary>Writes one line as BepInEx's console does: <c>[Level  :    Source] message</c>.</summary>
        internal static void Write(LogLevel level, string source, object data)
        {
            if ((level & ListenedLogLevels) == LogLevel.None) return;
            // Lines go straight to standard output. BepInEx instead hands each event to its
            // registered log listeners, and ManualLogSource here has no LogEvent for anything to
            // subscribe to.
            lock (s_lock) Console.Out.WriteLine($"[{level,-7}:{source,10}] {data}");
        }
    }

    public partial class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void Log(LogLevel level, [InterpolatedStringHandlerArgument("level")] BepInExLogInterpolatedStringHandler logHandler) { if (logHandler.Enabled) Log(level, logHandler.ToString()); }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void LogError(BepInExErrorLogInterpolatedStringHandler logHandler) => Log(LogLevel.Error, logHandler);
        public void LogWarning(BepInExWarningLogInterpolatedStringHandler logHandler) => Log(LogLevel.Warning, logHandler);
        public void LogInfo(BepInExInfoLogInterpolatedStringHandler logHandler) => Log(LogLevel.Info, logHandler);
        public void LogDebug(BepInExDebugLogInterpolatedStringHandler logHandler) => Log(LogLevel.Debug, logHandler);
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    using BepInEx.Logging;

    /// <summary>Builds an interpolated log message only when its level is written out.</summary>
    [InterpolatedStringHandler]
    public partial class BepInExLogInterpolatedStringHandler
    {
        private readonly StringBuilder m_sb;
        public bool Enabled { get; }

        public BepInExLogInterpolatedStringHandler(int literalLength, int formattedCount, LogLevel logLevel, out bool isEnabled)
        {
            Enabled = isEnabled = (logLevel & Logger.ListenedLogLevels) != LogLevel.None;
            m_sb = Enabled ? new StringBuilder(literalLength + formattedCount * 11) : null;
        }

        public void AppendLiteral(string s) => m_sb?.Append(s);
        public void AppendFormatted<T>(T t) => m_sb?.Append(t?.ToString());
        public void AppendFormatted<T>(T t, string format) => m_sb?.Append(t is IFormattable f ? f.ToString(format, null) : t?.ToString());
        public void AppendFormatted<T>(T t, int alignment) => AppendFormatted(t, alignment, null);
        public void AppendFormatted<T>(T t, int alignment, string format)
        {
            if (m_sb == null) return;
            string s = t is IFormattable f ? f.ToString(format, null) : t?.ToString() ?? "";
            m_sb.Append(alignment < 0 ? s.PadRight(-alignment) : s.PadLeft(alignment));
        }
        public override string ToString() => m_sb?.ToString() ?? string.Empty;
    }

    [InterpolatedStringHandler]
    public partial class BepInExErrorLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExErrorLogInterpolatedStringHandler(int literalLength, int formattedCount, out bool isEnabled) : base(literalLength, formattedCount, LogLevel.Error, out isEnabled) { }
    }

    [InterpolatedStringHandler]
    public partial class BepInExWarningLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExWarningLogInterpolatedStringHandler(int literalLength, int formattedCount, out bool isEnabled) : base(literalLength, formattedCount, LogLevel.Warning, out isEnabled) { }
    }

    [InterpolatedStringHandler]
    public partial class BepInExInfoLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExInfoLogInterpolatedStringHandler(int literalLength, int formattedCount, out bool isEnabled) : base(literalLength, formattedCount, LogLevel.Info, out isEnabled) { }
    }

    [InterpolatedStringHandler]
    public partial class BepInExDebugLogInterpolatedStringHandler : BepInExLogInterpolatedStringHandler
    {
        public BepInExDebugLogInterpolatedStringHandler(int literalLength, int formattedCount, out bool isEnabled) : base(literalLength, formattedCount, LogLevel.Debug, out isEnabled) { }
    }
}
