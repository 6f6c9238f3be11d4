/*
 * Pauses and resumes particle systems found under geomorphs whose object name contains "_Warren".
 * Setup collects root particle systems, each with its renderer and a position taken once. Tick is
 * called every frame by FxSleepTicker but works at most every 0.1 s of unscaled time, checking a
 * quarter of the list per run in round-robin order, so each item is revisited about every 0.4 s.
 * An item is paused when it is beyond FarDist or has been unseen longer than UnseenDelay. It is
 * resumed only when it is visible and within FarDist, and only if this code paused it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace WorldEventAnimControl;

// 커스텀 타일에 깔린 파티클을 뿌리 파티클 단위로 관리한다:
// 멀거나 오래 안 보이면 멈추고, 다시 가까워지고 보이면 재개한다.
internal static class FxSleep
{
    public const float NearDist = 62f;    // 이 안: 그대로 재생
    public const float FarDist = 72f;     // 이 밖: 멈춤
    public const float UnseenDelay = 1.5f; // 이 시간 이상 카메라에 안 보이면 멈춤

    /// <summary>
    /// Pos is captured at Setup and never updated, so an effect that moves is still judged by its
    /// starting point.
    /// </summary>
    private sealed class Item
    {
        public ParticleSystem Ps;
        public Renderer R;
        public bool PausedByMe;
        public float UnseenSince;
        public Vector3 Pos;
    }
    private static readonly List<Item> s_items = new List<Item>();
    private static float s_next;
    private static bool s_ready;
    /// <summary>
    /// Index of the next item to check; it wraps modulo the item count and carries over between
    /// ticks.
    /// </summary>
    private static int s_cursor;
    private static int s_pausedNow, s_logged;

    public static bool Enabled = true;

    public static void Clear()
    {
        s_items.Clear(); s_ready = false; s_cursor = 0; s_pausedNow = 0; s_logged = 0;
    }

    public static void Setup()
    {
        Clear();
        if (!Enabled) return;
        try
        {
            int tiles = 0;
            foreach (var g in LevelObjects.Geomorphs())
            {
                if (g == null || !g.gameObject.name.Contains("_Warren")) continue;
                tiles++;
                foreach (var ps in g.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps == null) continue;
                    // 뿌리만 관리(부모가 파티클이면 부모의 Pause/Play(true)가 함께 다룸).
                    var p = ps.transform.parent;
                    if (p != null && p.GetComponent<ParticleSystem>() != null) continue;
                    s_items.Add(new Item
                    {
                        Ps = ps,
                        R = ps.GetComponent<Renderer>(),
                        Pos = ps.transform.position,
                    });
                }
            }
            // With no items Tick returns at once, which keeps the modulo and indexing in Tick away
            // from an empty list.
            s_ready = s_items.Count > 0;
            EntryPoint.L.LogInfo($"FXSLEEP 커스텀 타일 {tiles}개의 파티클 시스템(뿌리) {s_items.Count}개 관리 시작 " +
                $"(가까움 {NearDist} m / 멂 {FarDist} m)");
        }
        catch (Exception e) { EntryPoint.L.LogWarning("FXSLEEP 준비 실패: " + e.Message); }
    }

    public static void Tick()
    {
        if (!s_ready) return;
        // 10Hz, 한 번에 1/4씩 순환.
        float now = Time.unscaledTime;
        if (now < s_next) return;
        s_next = now + 0.1f;
        try
        {
            var cam = Camera.main;
            if (cam == null) return;
            var cp = cam.transform.position;
            int n = s_items.Count;
            // This is the ceiling of n/4, with a minimum of one. For example, 10 items give
            // (10+3)/4 = 3 checks per run, so all ten are covered within four runs.
            int budget = Math.Max(1, (n + 3) / 4);
            for (int b = 0; b < budget; b++)
            {
                var it = s_items[s_cursor]; s_cursor = (s_cursor + 1) % n;
                if (it.Ps == null) continue;
                // 보임: 렌더러가 없거나 어떤 카메라에든 그려지고 있음.
                bool seen = it.R == null
                    || it.R.isVisible;
                if (seen) it.UnseenSince = now;
                bool far = (it.Pos - cp).sqrMagnitude > FarDist * FarDist;
                // UnseenSince starts at zero, so an item never yet seen counts as unseen since
                // unscaled time began and can be paused on its first check.
                bool occludedLong = !seen && (now - it.UnseenSince) > UnseenDelay;
                bool shouldPause = far || occludedLong;
                bool shouldPlay = seen && !far;

                // Requiring isPlaying means effects that are already stopped or paused elsewhere
                // are never marked. Because of that, the Play branch only restarts effects paused
                // here.
                if (!it.PausedByMe && shouldPause && it.Ps.isPlaying)
                {
                    it.Ps.Pause(true); it.PausedByMe = true; s_pausedNow++;
                }
                else if (it.PausedByMe && shouldPlay)
                {
                    it.Ps.Play(true); it.PausedByMe = false; s_pausedNow--;
                }
            }
            // 처음 몇 번만 상태 로그
            if (s_logged < 6 && s_cursor < Math.Max(1, (s_items.Count + 3) / 4))
            {
                // This runs at most six times, and only when the cursor has just wrapped into the
                // first budget-sized stretch of the list.
                s_logged++;
                EntryPoint.L.LogInfo($"FXSLEEP 멈춘 것 {s_pausedNow}/{n} (카메라 {cp.x:F0},{cp.y:F0},{cp.z:F0})");
            }
        }
        catch (Exception e) { EntryPoint.L.LogWarning("FXSLEEP 실패: " + e.Message); s_ready = false; }
    }
}
