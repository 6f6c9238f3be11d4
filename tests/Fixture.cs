// Test helpers: the host code loads the plugins once per run; the log is kept for assertions.
using System.Text;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public static class Game
{
    private static readonly StringBuilder s_log = new();

    static Game()
    {
        Console.SetOut(new Tee(Console.Out, s_log));
        // Every Debug gate of plugin 001 is read once in Load, so the jobs behind them are switched on before it.
        var cfg = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        Directory.CreateDirectory(cfg);
        File.WriteAllText(Path.Combine(cfg, "Bridetia.WorldEventAnimControl.cfg"),
            "[Debug]\nDevTools = true\nLevelDumps = true\nPerfLab = true\nMusicTester = true\nPositionMarker = true\n"
            + "TearTestKey = true\nEnemyChargeTestKey = true\nDevFrameCap = 30\n");
        BepInExHost.Start();
        LoadLog = s_log.ToString();
    }

    /// <summary>What the plugins logged while loading.</summary>
    public static readonly string LoadLog;

    /// <summary>Loads the plugins (once) and clears the kept log.</summary>
    public static void Start()
    {
        lock (s_log) s_log.Clear();
    }

    public static string Log { get { lock (s_log) return s_log.ToString(); } }

    private sealed class Tee(TextWriter inner, StringBuilder copy) : TextWriter
    {
        public override Encoding Encoding => inner.Encoding;
        public override void Write(char value) { lock (copy) copy.Append(value); inner.Write(value); }
        public override void Write(string? value) { lock (copy) copy.Append(value); inner.Write(value); }
        public override void WriteLine(string? value) { lock (copy) copy.Append(value).Append('\n'); inner.WriteLine(value); }
    }
}
