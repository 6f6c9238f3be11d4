/*
 * Measures how long named code sections take during a level and logs frame-time statistics while
 * EntryPoint.DevTools is on. Callers take a start stamp from Now() and pass it with a key to Add,
 * which adds the elapsed ticks into a per-key accumulator. Frame reads those accumulators, logs
 * the breakdown on any frame over 50 ms, and clears the per-frame sums. Every 10 seconds it logs
 * window totals and GC counts, then resets them. It also logs game-state changes, and once per
 * level it counts particles and lights.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using BepInEx.Core;
using BepInEx.Core.Logging.Interpolation;
using GameData;
using Player;
using UnityEngine;

namespace WorldEventAnimControl;

/// <summary>
/// 진단: 레벨 중 프레임 지연 구간에 우리 MonoBehaviour Update(Tick)가 각각 얼마나 걸렸는지 누적한다.
/// DevTools 게이트, 값 변경 없이 측정만.
/// </summary>
internal static class Prof
{
    private static readonly Stopwatch s_sw = Stopwatch.StartNew();
    /// <summary>
    /// Total and Max cover the current 10-second window, Frame covers only the current frame, and N
    /// counts the calls in the window.
    /// </summary>
    private struct Acc { public long Total, Max, Frame; public int N; }
    private static readonly Dictionary<string, Acc> s_acc = new();

    /// <summary>
    /// This is not gated by DevTools, so callers can always take a stamp; only Add discards the
    /// result.
    /// </summary>
    public static long Now() => s_sw.ElapsedTicks;
    public static void Add(string key, long t0)
    {
        if (!EntryPoint.DevTools) return;
        long dt = s_sw.ElapsedTicks - t0;
        // Acc is a struct, so the lookup yields a copy that must be written back below; a new key
        // starts from all zeros.
        var a = s_acc.TryGetValue(key, out var v) ? v : default;
        a.Total += dt; a.Frame += dt; a.N++; if (dt > a.Max) a.Max = dt;
        s_acc[key] = a;
    }
    /// <summary>
    /// Converts Stopwatch ticks to milliseconds; with a Frequency of 10,000,000, 25,000 ticks gives
    /// 2.5 ms.
    /// </summary>
    private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
    private static bool InLevel()
    {
        // If the state cannot be read, the frame counts as not in a level, which resets the
        // measurement.
        try { return GameStateManager.CurrentStateName == eGameStateName.InLevel; } catch { return false; }
    }

    // 전체 프레임 지연 누적
    private static float s_winStart;
    /// <summary>
    /// -1 means no level is being measured; the first in-level frame replaces it with the entry
    /// time.
    /// </summary>
    private static float s_levelStart = -1;
    private static int s_frames, s_o33, s_o50, s_o100;
    private static float s_maxDt, s_sumDt;
    private static int s_gc0, s_gc1, s_gc2;
    private static int s_spikeLogs;
    // 레벨 진입 40초 뒤 떠 있는 파티클·켜진 라이트 조사 1회
    private static bool s_census;

    public static void Frame()
    {
        if (!EntryPoint.DevTools) return;
        // This runs before the level check, so transitions between all states are timed, not just
        // those inside a level.
        StateClock();
        try
        {
            // Leaving the level clears every counter, so the next entry starts a fresh measurement
            // and a new census.
            if (!InLevel()) { s_levelStart = -1; s_census = false; s_frames = 0; s_maxDt = 0; s_sumDt = 0; s_o33 = s_o50 = s_o100 = 0; s_winStart = Time.unscaledTime; ResetFrame(); return; }
            float now = Time.unscaledTime;
            float dt = Time.unscaledDeltaTime;
            // On level entry the GC baselines are taken, the spike log budget is refilled, and all
            // accumulated keys are dropped.
            if (s_levelStart < 0) { s_levelStart = now; s_winStart = now; s_gc0 = GC.CollectionCount(0); s_gc1 = GC.CollectionCount(1); s_gc2 = GC.CollectionCount(2); s_spikeLogs = 0; s_acc.Clear(); EntryPoint.L.LogInfo("PROF 레벨 진입 - 측정 시작"); }
            s_frames++;
            s_sumDt += dt;
            if (dt > s_maxDt) s_maxDt = dt;
            if (dt > 0.0333f) s_o33++;
            if (dt > 0.05f) s_o50++;
            if (dt > 0.1f) s_o100++;
            // 50ms 넘는 프레임은 원인을 바로 남긴다 (최대 40개: 로그가 난리나지 않게)
            if (dt > 0.05f && s_spikeLogs < 40)
            {
                s_spikeLogs++;
                var sb = new StringBuilder();
                double sum = 0;
                // The sum includes every key, but only keys at 0.3 ms or more are named, so the
                // listed values can add up to less than the sum.
                foreach (var k in s_acc.OrderByDescending(k => k.Value.Frame))
                {
                    double ms = Ms(k.Value.Frame);
                    sum += ms;
                    if (ms >= 0.3) sb.Append($" {k.Key} {ms:F1}");
                }
                EntryPoint.L.LogInfo($"PROF SPIKE {dt * 1000:F0} ms (t {now - s_levelStart:F0}s) - 그 프레임에 우리 Tick 합 {sum:F1} ms:{sb}");
            }
            // This must come after the spike report, which reads the Frame values it clears.
            ResetFrame();

            if (now - s_winStart >= 10f)
            {
                int gc0 = GC.CollectionCount(0), gc1 = GC.CollectionCount(1), gc2 = GC.CollectionCount(2);
                var top = new StringBuilder();
                foreach (var k in s_acc.OrderByDescending(k => k.Value.Total).Take(8))
                    top.Append($" {k.Key} {Ms(k.Value.Total) / Math.Max(1, s_frames):F2}/{Ms(k.Value.Max):F1}");
                string pos = "";
                try { var p = PlayerManager.GetLocalPlayerAgent(); if (p != null) pos = $" pos {p.Position.x:F0},{p.Position.y:F0},{p.Position.z:F0}"; } catch { }
                EntryPoint.L.LogInfo($"PROF 10s: frames {s_frames} avg {s_sumDt * 1000 / Math.Max(1, s_frames):F1} ms, >33ms {s_o33}, >50ms {s_o50}, >100ms {s_o100}, max {s_maxDt * 1000:F0} ms | GC +{gc0 - s_gc0}/+{gc1 - s_gc1}/+{gc2 - s_gc2} | ticks(avg/max ms):{top}{pos}");
                s_gc0 = gc0; s_gc1 = gc1; s_gc2 = gc2;
                s_winStart = now; s_frames = 0; s_maxDt = 0; s_sumDt = 0; s_o33 = s_o50 = s_o100 = 0;
                // Keys are copied to a list because writing to the dictionary while enumerating it
                // would throw.
                foreach (var k in s_acc.Keys.ToList()) { var a = s_acc[k]; a.Total = 0; a.Max = 0; a.N = 0; s_acc[k] = a; }
            }

            // 진입 40초 뒤 한 번: 살아있는 파티클 수 조사
            if (!s_census && now - s_levelStart > 40f) { s_census = true; Census(); }
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"PROF 실패: {ex.Message}"); }
    }

    // 게임 상태 시간 기록 - 렉의 원인이 로딩인지 본게임인지 본게임 안의 어디인지
    private static int s_state = -1;
    private static float s_stateT0, s_stateMax;
    private static void StateClock()
    {
        try
        {
            int st = (int)GameStateManager.CurrentStateName;
            float rt = Time.realtimeSinceStartup;
            float dt = Time.unscaledDeltaTime;
            if (st != s_state)
            {
                // The first state seen has no previous state, so nothing is logged for it.
                if (s_state >= 0)
                {
                    bool master = false;
                    try { master = SNetwork.SNet.IsMaster; } catch { }
                    // The stored int is cast through byte to turn it back into the enum for
                    // display.
                    EntryPoint.L.LogInfo($"STATE {(eGameStateName)(byte)s_state} {rt - s_stateT0:F1}초 (가장 긴 프레임 {s_stateMax * 1000:F0} ms) -> {(eGameStateName)(byte)st} (방장 {master})");
                }
                s_state = st; s_stateT0 = rt; s_stateMax = 0;
            }
            else if (dt > s_stateMax) s_stateMax = dt;
        }
        catch { }
    }

    private static void ResetFrame()
    {
        foreach (var k in s_acc.Keys.ToList()) { var a = s_acc[k]; a.Frame = 0; s_acc[k] = a; }
    }

    private static void Census()
    {
        try
        {
            long t0 = Now();
            var found = new List<(string name, int count, bool playing, Vector3 pos)>();
            int alive = 0, playingN = 0;
            // Every particle system found is counted, but only those with live particles are kept
            // for the top-12 list.
            foreach (var obj in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<ParticleSystem>()))
            {
                var ps = obj != null ? obj.TryCast<ParticleSystem>() : null;
                if (ps == null) continue;
                int c = ps.particleCount;
                alive += c;
                if (ps.isPlaying) playingN++;
                if (c > 0) found.Add((ps.transform.parent != null ? ps.transform.parent.name + "/" + ps.name : ps.name, c, ps.isPlaying, ps.transform.position));
            }
            int lights = 0;
            foreach (var obj in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<Light>()))
            {
                var l = obj != null ? obj.TryCast<Light>() : null;
                if (l != null && l.enabled) lights++;
            }
            var sb = new StringBuilder();
            foreach (var f in found.OrderByDescending(x => x.count).Take(12))
                sb.Append($" | {f.name} {f.count} @{f.pos.x:F0},{f.pos.y:F0},{f.pos.z:F0}");
            // The time taken by the census itself is included, since the scene-wide searches can
            // be slow.
            EntryPoint.L.LogInfo($"PROF PARTICLES: 재생 중 {playingN}개, 살아있는 파티클 합 {alive}, 켜진 Light {lights} (조사 {Ms(Now() - t0):F0} ms){sb}");
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"PROF PARTICLES 실패: {ex.Message}"); }
    }
}
