using BepInEx.Logging;
using CellSound;
using Player;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace WorldEventAnimControl;

internal static class Hallucination
{
    private sealed class Config
    {
        public bool Enabled { get; set; } = true;
        public List<uint> LevelLayouts { get; set; } = new();
        public float StartDelay { get; set; } = 30f;
        public float[] Interval { get; set; } = { 20f, 45f };     // seconds between (random)
        public string TestKey { get; set; } = "";                  // press to hear one now
        public List<SoundDef> Sounds { get; set; } = new();
        public bool ShowDebug { get; set; }
        public HalluEnemy.Cfg? Fake { get; set; }
    }

    private sealed class SoundDef
    {
        public string Name { get; set; } = "";
        public float[] Dist { get; set; } = { 8f, 14f };          // metres away (random)
        public string Where { get; set; } = "behind";              // front/side/behind/any
        public float Height { get; set; } = 1.2f;                  // above the ground
        public int Repeat { get; set; } = 1;
        public float RepeatGap { get; set; } = 0.3f;
        public float StopAfter { get; set; } = 6f;
        public float Weight { get; set; } = 1f;                    // chance
        public string Note { get; set; } = "";
        public float Approach { get; set; }                        // metres closer each repeat
    }

    /// <summary>
    /// Lets the settings file hold comments, trailing commas and any letter case.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };
    private static string ConfigPath => Path.Combine(
        Path.GetDirectoryName(typeof(Hallucination).Assembly.Location) ?? "",
        "WorldEventAnimControl", "Hallucination.json");

    private static Config? s_cfg;
    private static bool s_active;
    private static float s_next;
    private static int s_testIndex = -1;
    private static KeyCode s_key = KeyCode.None;
    private static readonly System.Random s_rng = new();

    // the sounds that are still to be played (so they can be put away when this level ends)
    private sealed class Run
    {
        public SoundDef Def = null!;
        public Vector3 Dir;
        public float Dist;
        public int Left;
        public float At;
    }
    private static readonly List<Run> s_runs = new();
    private static readonly List<(CellSoundPlayer P, float End)> s_players = new();

    public static void Setup()
    {
        // Clear first, so sounds, runs and fakes from the last level end even when this level has
        // no config.
        Clear();
        try
        {
            if (!File.Exists(ConfigPath)) return;                 // no file, no hallucination

            var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            var exp = RundownManager.ActiveExpedition;
            if (cfg == null || !cfg.Enabled || exp == null) return;

            cfg.Sounds ??= new();
            // A missing or empty LevelLayouts list means every level.
            if (cfg.LevelLayouts != null && cfg.LevelLayouts.Count > 0 &&
                !cfg.LevelLayouts.Contains(exp.LevelLayoutData)) return;

            // drop sounds that have no name
            cfg.Sounds.RemoveAll(s => s == null || string.IsNullOrWhiteSpace(s.Name));
            s_cfg = cfg;
            s_active = true;
            // The first sound comes after StartDelay plus half of one random interval, e.g.
            // StartDelay 30 and Interval [20,45] give 40 to 52.5 s.
            s_next = Time.time + Mathf.Max(0f, cfg.StartDelay) + Rand(cfg.Interval, 20f, 45f) * .5f;

            s_key = KeyCode.None;
            // The test key is read only with DevTools on; otherwise it stays None.
            if (EntryPoint.DevTools && !string.IsNullOrWhiteSpace(cfg.TestKey)
                && !Enum.TryParse(cfg.TestKey.Trim(), true, out s_key))
            {
                s_key = KeyCode.None;
                EntryPoint.L.LogWarning($"HALLU 시험 키 '{cfg.TestKey}' 를 모름");
            }

            EntryPoint.L.LogInfo($"HALLU 환청 켜짐: 소리 {cfg.Sounds.Count}종, 간격 " +
                $"{Lo(cfg.Interval, 20f):0}~{Hi(cfg.Interval, 45f):0}초, 첫 소리는 {s_next - Time.time:0}초 뒤" +
                $"{(s_key != KeyCode.None ? $", 시험 키 {s_key}" : "")}");
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogError($"HALLU 설정 실패: {ex.Message}");
            s_active = false;
        }
    }

    public static void Clear()
    {
        s_active = false;
        s_cfg = null;
        s_runs.Clear();
        s_testIndex = -1;
        HalluEnemy.Clear();
        // Failures are swallowed so one broken player does not keep the rest playing.
        foreach (var (p, _) in s_players) { try { p.Stop(); p.Recycle(); } catch { } }
        s_players.Clear();
    }

    // a number range: [low] means all, [low,high] means between them
    private static float Lo(float[]? a, float d) => a != null && a.Length > 0 ? a[0] : d;
    private static float Hi(float[]? a, float d) => a != null && a.Length > 1 ? a[1] : (a != null && a.Length > 0 ? a[0] : d);
    private static float Rand(float[]? a, float lo, float hi)
    {
        var l = Lo(a, lo);
        // A reversed range such as [45,20] always gives 45; a single value [10] always gives 10.
        var h = Mathf.Max(l, Hi(a, hi));
        return l + (float)s_rng.NextDouble() * (h - l);
    }

    // -----------------------------------------------------------------
    // watch: the clock, the test key, and the end of the sounds that are done
    // -----------------------------------------------------------------
    internal static void Tick()
    {
        // This runs before the active check, so it also runs on levels with no config.
        HalluEnemy.WatchTick();               // runs even when this level has no config
        if (!s_active || s_cfg == null) return;
        var now = Time.time;
        try
        {
            // put away the sounds that are done
            for (var i = s_players.Count - 1; i >= 0; i--)
                if (now >= s_players[i].End)
                {
                    // If Stop throws, Recycle is skipped but the entry is still removed below.
                    try { s_players[i].P.Stop(); s_players[i].P.Recycle(); } catch { }
                    s_players.RemoveAt(i);
                }

            // test key: alone -> the next sound in turn; shift -> a random sound;
            //           ctrl -> the fake sleeper; alt -> the fake runner
            if (s_key != KeyCode.None && Input.GetKeyDown(s_key))
            {
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                bool slp = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
                bool run = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                // Ctrl wins when both ctrl and alt are held; with no Fake block, ctrl and alt fall
                // through to the sound test.
                if ((slp || run) && s_cfg.Fake != null)
                {
                    PlayerManager.TryGetLocalPlayerAgent(out var me);
                    var msg = slp ? HalluEnemy.SpawnSleeper(s_cfg.Fake, me, null) : HalluEnemy.SpawnRunner(s_cfg.Fake, me);
                    EntryPoint.L.LogInfo($"HALLU 시험 키 ({(slp ? "잠자는 가짜" : "달려오는 가짜")}): {msg}");
                    if (s_cfg.ShowDebug) { try { AreaIntel.Show("가짜 적: " + msg); } catch { } }
                }
                else if (s_cfg.Sounds.Count > 0)
                {
                    if (shift)
                        Start(Pick(), "시험 키 (무작위)");
                    else
                    {
                        // The index starts at -1, so the first press plays sound 1, then it wraps
                        // after the last.
                        s_testIndex = (s_testIndex + 1) % s_cfg.Sounds.Count;
                        Start(s_cfg.Sounds[s_testIndex], $"시험 키 {s_testIndex + 1}/{s_cfg.Sounds.Count}");
                    }
                }
            }

            // the clock: a sound only starts on its own while in the level
            if (now >= s_next)
            {
                // The next time is set before the level-state check, so time spent outside the
                // level uses up its slot and no sounds pile up for later.
                s_next = now + Rand(s_cfg.Interval, 20f, 45f);
                if (s_cfg.Sounds.Count > 0 && GameStateManager.CurrentStateName == eGameStateName.InLevel)
                    Start(Pick(), "시간");
            }
            // the fake enemies
            HalluEnemy.Tick(s_cfg.Fake);

            // a sound that is on its way closer: move it again and play it again
            for (var i = s_runs.Count - 1; i >= 0; i--)
            {
                var r = s_runs[i];
                if (now < r.At) continue;
                PlayOne(r);
                r.Left--;
                // With Dist 12, Approach 3 and Repeat 4 the plays are at 12, 9, 6 and 3 m; it
                // never goes nearer than 1.5 m, and a negative Approach moves it away.
                r.Dist = Mathf.Max(1.5f, r.Dist - r.Def.Approach);   // a little closer each time
                r.At = now + Mathf.Max(0.05f, r.Def.RepeatGap);
                if (r.Left <= 0) s_runs.RemoveAt(i);
            }
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogWarning($"HALLU 실패 - 이 레벨에서는 끔: {ex.Message}");
            // Stays off until the next Setup.
            s_active = false;
        }
    }

    private static SoundDef Pick()
    {
        var total = 0f;
        foreach (var d in s_cfg!.Sounds) total += Mathf.Max(0f, d.Weight);
        // When every weight is zero or below, each sound is equally likely.
        if (total <= 0f) return s_cfg.Sounds[s_rng.Next(s_cfg.Sounds.Count)];
        var r = (float)s_rng.NextDouble() * total;
        foreach (var d in s_cfg.Sounds) { r -= Mathf.Max(0f, d.Weight); if (r <= 0f) return d; }
        // Reached only when float rounding leaves r just above zero after the last sound.
        return s_cfg.Sounds[^1];
    }

    internal static string Debug(string[] a)
    {
        if (!s_active || s_cfg == null) return "off (no config for this level)";
        if (s_cfg.Sounds.Count == 0) return "no sounds in the config";
        SoundDef d;
        // a[1] is a 1-based sound number; anything else falls back to a weighted pick.
        if (a.Length > 1 && int.TryParse(a[1], out var n) && n >= 1 && n <= s_cfg.Sounds.Count) d = s_cfg.Sounds[n - 1];
        else d = Pick();
        Start(d, "PerfLab");
        return $"started '{d.Name}', next by time in {s_next - Time.time:0}s, sounds {s_cfg.Sounds.Count}";
    }

    // -----------------------------------------------------------------
    // start one sound
    //   Pick a direction relative to where the player is looking and a
    //   distance, then play it Repeat times, each time a little closer.
    //   The sound object is made again for each play.
    // -----------------------------------------------------------------
    private static void Start(SoundDef d, string why)
    {
        if (d == null) return;
        if (!PlayerManager.TryGetLocalPlayerAgent(out var me) || me == null) return;

        var look = Vector3.forward;
        try
        {
            var f = me.FPSCamera != null ? me.FPSCamera.transform.forward : me.transform.forward;
            f.y = 0f;
            // Looking straight up or down leaves almost no flat direction, so the world forward is
            // kept.
            if (f.sqrMagnitude > 0.001f) look = f.normalized;
        }
        catch { }

        // The angle is in degrees from the flat look direction; an unknown Where falls back to
        // behind, 180 ± 50.
        float angle = (d.Where ?? "").ToLowerInvariant() switch
        {
            "front" => Spread(0f, 40f),
            "side" => (s_rng.Next(2) != 0 ? -90f : 90f) + Spread(0f, 30f),
            "any" => Spread(0f, 180f),
            _ => 180f + Spread(0f, 50f)
        };
        var dir = Quaternion.AngleAxis(angle, Vector3.up) * look;
        // Left is at least 1, so Repeat 0 or below still plays once; At is now, so the first play
        // happens on the next Tick.
        var run = new Run { Def = d, Dir = dir, Dist = Rand(d.Dist, 8f, 14f), Left = Mathf.Max(1, d.Repeat), At = Time.time };
        s_runs.Add(run);

        // DeltaAngle folds the angle into -180..180, so behind's 230 becomes -130 and still counts
        // as behind.
        var where = Mathf.Abs(Mathf.DeltaAngle(0f, angle)) > 120f ? "뒤"
            : Mathf.Abs(Mathf.DeltaAngle(0f, angle)) < 50f ? "앞" : Mathf.DeltaAngle(0f, angle) > 0 ? "오른쪽" : "왼쪽";
        EntryPoint.L.LogInfo($"HALLU 환청 '{d.Name}' {where} {run.Dist:0.#} m{(run.Left > 1 ? $" x{run.Left}" : "")} ({why})");
        if (s_cfg!.ShowDebug) { try { AreaIntel.Show($"환청: {d.Name}\n{where} {run.Dist:0} m" + (run.Left > 1 ? $" x{run.Left}" : "")); } catch { } }
    }

    private static float Spread(float centre, float half) => centre + ((float)s_rng.NextDouble() * 2f - 1f) * half;

    // -----------------------------------------------------------------
    // play a sound at a place (a new sound object for each place,
    // so the sound is not tied to an animal)
    // -----------------------------------------------------------------
    internal static void PlayAt(string name, Vector3 pos, float stopAfter)
    {
        try
        {
            var p = new CellSoundPlayer(pos);         // a place in the air (not an animal)
            p.Post(name, pos);
            // Each player is stopped and recycled by Tick once this time passes, between 0.5 and
            // 30 s after it starts.
            s_players.Add((p, Time.time + Mathf.Clamp(stopAfter, .5f, 30f)));
        }
        catch { }
    }

    // a sound by id (for example one taken from an object)
    internal static void PlayAtId(uint id, Vector3 pos, float stopAfter)
    {
        try
        {
            var p = new CellSoundPlayer(pos);
            p.Post(id, pos);
            s_players.Add((p, Time.time + Mathf.Clamp(stopAfter, .5f, 30f)));
        }
        catch { }
    }

    // the PerfLab command: "fake" makes one (or "fake runner" makes one that runs)
    internal static string DebugFake(string[] a)
    {
        if (!s_active || s_cfg == null || s_cfg.Fake == null)
            return "off (no Fake block in Hallucination.json for this level)";
        PlayerManager.TryGetLocalPlayerAgent(out var me);
        var msg = a.Length > 1 && a[1] == "runner"
            ? HalluEnemy.SpawnRunner(s_cfg.Fake, me)
            : HalluEnemy.SpawnSleeper(s_cfg.Fake, me, null);
        return msg + $", fakes {HalluEnemy.Count}";
    }

    // one play of a sound that is on its way closer
    private static void PlayOne(Run r)
    {
        if (!PlayerManager.TryGetLocalPlayerAgent(out var me) || me == null) return;
        // Dir is fixed in world space at Start, but the position is taken from where the player is
        // now, so each repeat moves with the player and not with their turning.
        var pos = me.Position + r.Dir * r.Dist + Vector3.up * r.Def.Height;
        var p = new CellSoundPlayer(pos);             // a new place each time > the sound is not tied
        p.Post(r.Def.Name, pos);
        s_players.Add((p, Time.time + Mathf.Clamp(r.Def.StopAfter, .5f, 30f)));
    }
}
