/*
 * Runs debug commands from a text file polled every half second of unscaled time and logs each
 * answer. Every tick it also drives PerfExp's KillTick, the stack profiler's main-thread step, the
 * frame-time measure and the screenshot sequence. Tick does nothing unless Enabled is set.
 * Commands leave state behind, such as disabled renderers, a measure window or a pending shot,
 * which later ticks finish. Clear undoes all three and releases the camera pin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Player;
using UnityEngine;

namespace WorldEventAnimControl;

/// <summary>
/// 성능 측정용 (Debug.PerfLab): BepInEx/perflab_cmd.txt 가 생기거나 바뀌면 한 줄씩 명령으로 실행하고
/// 답을 PERFLAB 줄로 남긴다. 같은 파일(같은 내용·시각)은 두 번 실행하지 않는다.
///   tp x y z            내 플레이어 순간이동
///   measure [초]        그 시간 동안 프레임 시간 평균/최대/33ms 넘은 수
///   off &lt;이름&gt; / on     렌더러 묶음 끄기(종류나 오브젝트 이름에 그 글자가 든 것) / 다시 켜기
///   shot [파일]         카메라를 CamPin 으로 멈춰 두고 스크린샷
///   그 밖: anim, phys, quality, killrate, toptris, movedstart, movedend, ulog,
///   postdump, postset, prelitdump, prelitset, lightdump, stat, twinsync, hallucination, fake,
///   watchstart, realtally, finalewaves, worlddetach, eventscanhud, exitscans, endingsequence,
///   forcecharge, debugline, debugcompare, probeline, clustersline, stackprof start|status
/// </summary>
internal static class PerfLab
{
    /// <summary>
    /// While false, no command file is read and no pending measure or shot moves on.
    /// </summary>
    internal static bool Enabled;

    private static string CmdPath => Path.Combine(Paths.BepInExRootPath, "perflab_cmd.txt");

    /// <summary>
    /// Key of the last run file: write time in ticks, a separator, then the full text. Rewriting
    /// the same text still runs it again when the write time changes.
    /// </summary>
    private static string s_lastRun = "";
    private static float s_nextCheck;
    /// <summary>
    /// Renderers disabled by "off", so "on" re-enables only these and not ones that were off
    /// beforehand.
    /// </summary>
    private static readonly List<Renderer> s_off = new();
    // measure: frames are summed until s_measureUntil
    private static float s_measureUntil = -1f;
    /// <summary>
    /// Frames counted in the current measure window, and how many of them took over 33.3 ms.
    /// </summary>
    private static int s_frames, s_slow;
    /// <summary>
    /// Sum and maximum frame time, in milliseconds.
    /// </summary>
    private static float s_sum, s_max;
    // shot: the file waits one frame behind the pin
    private static string? s_shotFile;
    private static int s_shotFrame;
    /// <summary>
    /// The injected type must be registered once before AddComponent can use it.
    /// </summary>
    private static bool s_pinRegistered;

    internal static void Tick()
    {
        if (!Enabled) return;
        PerfExp.KillTick();
        MainTick();
        Measure();
        Shot();
        // Only the file check is throttled; the steps above run on every tick.
        if (Time.unscaledTime < s_nextCheck) return;
        s_nextCheck = Time.unscaledTime + 0.5f;
        try
        {
            if (!File.Exists(CmdPath)) return;
            string text = File.ReadAllText(CmdPath);
            string key = File.GetLastWriteTimeUtc(CmdPath).Ticks + "|" + text;
            if (key == s_lastRun) return;
            s_lastRun = key;
            // Lines are trimmed, so a trailing '\r' from Windows line endings goes away, and blank
            // lines and lines starting with # are skipped.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // An exception raised inside Run comes back as a single ERROR answer, so the lines
                // after it still run.
                foreach (var answer in Run(line))
                    EntryPoint.L.LogInfo($"PERFLAB {line} -> {answer}");
            }
        }
        catch (Exception e) { EntryPoint.L.LogWarning($"PERFLAB 명령 파일: {e.Message}"); }
    }

    internal static void Clear()
    {
        // Re-enabling first means a level left mid-experiment does not keep renderers switched
        // off.
        RenderersOn();
        s_measureUntil = -1f;
        s_shotFile = null;
        CamPin.On = false;
    }

    private static IEnumerable<string> Run(string line)
    {
        // Empty parts are removed, so "tp  1 2 3" still gives four parts. The trimmed line is
        // never empty here, so a[0] always exists.
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            // Missing or unparsable arguments, for example "tp 1 2", throw here through indexing
            // or parsing and are reported as ERROR answers.
            return a[0].ToLowerInvariant() switch
            {
                "tp" => One(Teleport(a)),
                "measure" => One(MeasureStart(a)),
                "off" => One(RenderersOff(a)),
                "on" => One(RenderersOn()),
                "shot" => One(ShotStart(a)),
                "anim" => One(PerfExp.Anim(a)),
                "phys" => One(PerfExp.Phys(a)),
                "quality" => One(PerfExp.Quality(a)),
                "killrate" => One(PerfExp.KillRate(a)),
                "toptris" => PerfExp.TopTris(a),
                "movedstart" => One(PerfExp.MovedStart()),
                "movedend" => PerfExp.MovedEnd(a),
                "ulog" => One(PerfExp.ULog(a)),
                "postdump" => One(LightLab.PostDump()),
                "postset" => One(LightLab.PostSet(a[1], F(a[2]))),
                "prelitdump" => One(LightLab.PreLitDump()),
                "prelitset" => One(LightLab.PreLitSet(a[1], F(a[2]))),
                "lightdump" => LightLab.LightDump(Me()?.Position ?? Vector3.zero, a.Length > 1 ? F(a[1]) : 20f),
                "stat" => One(LightLab.Stat()),
                "twinsync" => One(TwinSync.Debug(a)),
                "hallucination" => One(Hallucination.Debug(a)),
                "fake" => One(Hallucination.DebugFake(a)),
                "watchstart" => One(HalluEnemy.WatchStart(a.Length > 1 ? F(a[1]) : 10f)),
                "realtally" => HalluEnemy.RealTally(),
                "finalewaves" => One(FinaleWaves.Debug()),
                "worlddetach" => WorldDetach.Debug(),
                "eventscanhud" => One(EventScanHud.Debug()),
                "exitscans" => One(ExitScanS.Debug()),
                "endingsequence" => One(EndingSequence.Debug()),
                "forcecharge" => One(EnemyCharge.ForceCharge(a.Length > 3 ? new Vector3(F(a[1]), F(a[2]), F(a[3])) : Me()?.Position ?? Vector3.zero)),
                "debugline" => One(EnemyCharge.DebugLine()),
                "debugcompare" => One(PersistentDarkness.DebugCompare()),
                "probeline" => One(CellAdopt.ProbeLine(a.Length > 3 ? new Vector3(F(a[1]), F(a[2]), F(a[3])) : Me()?.Position ?? Vector3.zero)),
                "clustersline" => One(CellAdopt.ClustersLine()),
                "stackprof" => One(a.Length > 1 && a[1] == "start"
                    ? StackProf.Start(a.Length > 2 ? a[2] : "perflab", a.Length > 3 ? F(a[3]) : 5f, a.Length > 4 ? int.Parse(a[4]) : 0)
                    : StackProf.Status),
                _ => One("unknown command"),
            };
        }
        catch (Exception e) { return One("ERROR " + e.Message); }
    }

    // StackProf's native calls exist only on Windows; where they are missing it is left off after
    // the first failure, and the other commands keep running.
    private static bool s_stackOff;
    private static void MainTick()
    {
        if (s_stackOff) return;
        try { StackProf.MainTick(); }
        catch (Exception e) { s_stackOff = true; EntryPoint.L.LogWarning($"PERFLAB stackprof off: {e.Message}"); }
    }

    private static IEnumerable<string> One(string s) => new[] { s };
    /// <summary>
    /// Parsing with the invariant culture means decimals always use a dot, whatever the system
    /// locale.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static PlayerAgent? Me() => PlayerManager.GetLocalPlayerAgent();

    private static string Teleport(string[] a)
    {
        var me = Me();
        if (me == null) return "no player";
        var to = new Vector3(F(a[1]), F(a[2]), F(a[3]));
        me.TeleportTo(to);
        return $"at {to}";
    }

    private static string MeasureStart(string[] a)
    {
        s_frames = s_slow = 0;
        s_sum = s_max = 0f;
        // Defaults to 5 s; "measure 10" measures ten seconds of unscaled time from now.
        s_measureUntil = Time.unscaledTime + (a.Length > 1 ? F(a[1]) : 5f);
        return $"measuring until {s_measureUntil:F1}";
    }

    private static void Measure()
    {
        if (s_measureUntil < 0f) return;
        // A 40 ms frame adds 40 to the sum, may raise the maximum, and counts as slow because it
        // is above 33.3 ms.
        float dt = Time.unscaledDeltaTime * 1000f;
        s_frames++; s_sum += dt; s_max = Mathf.Max(s_max, dt);
        if (dt > 33.3f) s_slow++;
        if (Time.unscaledTime < s_measureUntil) return;
        s_measureUntil = -1f;
        // The result goes to the log when the window ends, not to the command's answer; the
        // average divides by at least 1.
        EntryPoint.L.LogInfo($"PERFLAB measure -> {s_frames} frames, avg {s_sum / Mathf.Max(1, s_frames):F2} ms, max {s_max:F2} ms, over 33 ms {s_slow}");
    }

    private static string RenderersOff(string[] a)
    {
        // With no name, the empty string is found in every type and object name, so every enabled
        // renderer goes off.
        string what = a.Length > 1 ? a[1] : "";
        int n = 0;
        foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
        {
            if (r == null || !r.enabled) continue;
            if (r.GetType().Name.IndexOf(what, StringComparison.OrdinalIgnoreCase) < 0
                && r.gameObject.name.IndexOf(what, StringComparison.OrdinalIgnoreCase) < 0) continue;
            r.enabled = false;
            // Repeated "off" commands add to the same list, which is why the total can exceed this
            // call's count.
            s_off.Add(r);
            n++;
        }
        return $"{n} renderers off ({s_off.Count} in all)";
    }

    private static string RenderersOn()
    {
        int n = 0;
        // Destroyed renderers are skipped and not counted, and the list is emptied either way.
        foreach (var r in s_off) if (r != null) { r.enabled = true; n++; }
        s_off.Clear();
        return $"{n} renderers on";
    }

    private static string ShotStart(string[] a)
    {
        var cam = Camera.main;
        if (cam == null) return "no camera";
        // CamPin is an injected type: registered with Il2Cpp once before AddComponent can use it.
        if (!s_pinRegistered)
        {
            Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<CamPin>();
            s_pinRegistered = true;
        }
        // Only one pin is added per camera; its position and rotation are static and taken from
        // the camera at this moment.
        if (cam.GetComponent<CamPin>() == null) cam.gameObject.AddComponent<CamPin>();
        CamPin.Pos = cam.transform.position;
        CamPin.Rot = cam.transform.rotation;
        CamPin.On = true;
        // The file goes under the BepInEx root; with no name given, it is named from the local
        // time, for example perflab_142530.png.
        s_shotFile = Path.Combine(Paths.BepInExRootPath, a.Length > 1 ? a[1] : $"perflab_{DateTime.Now:HHmmss}.png");
        s_shotFrame = Time.frameCount + 1;
        return $"pinned at {CamPin.Pos}, shot to {s_shotFile}";
    }

    private static void Shot()
    {
        // Before s_shotFrame nothing happens. On that frame the capture is requested. On a later
        // frame the log line is written and the pin released, so the camera stays still through
        // the capture frame.
        if (s_shotFile == null || Time.frameCount < s_shotFrame) return;
        if (Time.frameCount == s_shotFrame) { ScreenCapture.CaptureScreenshot(s_shotFile); return; }
        EntryPoint.L.LogInfo($"PERFLAB shot -> {s_shotFile}");
        s_shotFile = null;
        CamPin.On = false;
    }
}
