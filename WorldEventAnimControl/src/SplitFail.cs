/*
 * Splits the squad into two groups when someone first reaches a chosen main-layer zone, then fails
 * the mission if either group is entirely down. OnEvent with Enabled arms the watch and the
 * disabled event stops it. Tick, driven every frame by SplitFailTicker, polls four times a second.
 * It waits for the first living player in the zone, then 2 seconds later puts whoever is in the
 * zone into the transfer group and everyone else into the hold group. While active, the
 * CheckExpeditionFailed postfix forces failure on the master, and a change in checkpoint usage
 * ends the watch.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameData;
using HarmonyLib;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace WorldEventAnimControl;

// 처음 누가 ZONE N 에 서면 2초 뒤 그 자리에 있던 사람과 나머지로 조를 나누고, 수비조 전원 / 이송조 전원이
// 쓰러지면 미션 실패. 이벤트가 직접 만든 조만 스냅샷하고 이후 리스폰은 무시.
// 실패 판정은 마스터(호스트)에서만.
[HarmonyPatch]
internal static class SplitFail
{
    public const uint EVENT_ID = 8672;
    private const float SnapshotDelay = 2f; // 도착 뒤 조를 나누기까지.

    static bool s_active;
    static bool s_failed;
    static float s_nextTick;

    public static void OnEvent(WardenObjectiveEventData e)
    {
        try
        {
            if (e.Enabled)
            {
                Reset();
                // A Count of zero or less falls back to alias 6, and any positive Count is used as
                // given, so Count 3 arms ZONE 3.
                s_armZone = e.Count > 0 ? e.Count : 6; // Count = zone alias.
                EntryPoint.L.LogInfo($"SPLITFAIL 준비: ZONE {s_armZone} 에 처음 누가 서면 {SnapshotDelay:0.#}초 뒤 이송조 / 수비조로 나눔");
            }
            else Stop("이벤트 (합류)");
        }
        catch (Exception ex) { EntryPoint.L.LogError($"SPLITFAIL 이벤트 실패: {ex.Message}"); }
    }

    // 모드 상태를 치운다 - 공용 초기화.
    public static void Clear() => Reset();

    /// <summary>
    /// Idle state is s_armZone -1 with s_active false, which makes Tick return at once. Clearing
    /// s_failed lets a later failure be logged again.
    /// </summary>
    static void Reset()
    {
        s_armZone = -1;
        s_snapAt = -1f;
        s_active = false;
        s_failed = false;
        s_checkpoints = -1;
        s_hold.Clear();
        s_transfer.Clear();
    }

    static void Stop(string why)
    {
        // Logs only when something was armed or active, so disabling an idle watch stays silent.
        if (s_active || s_armZone >= 0) EntryPoint.L.LogInfo($"SPLITFAIL 끝 ({why})");
        Reset();
    }

    static bool InZone(PlayerAgent p, int alias)
    {
        try
        {
            var z = p.CourseNode?.m_zone;
            // Only the main layer matches, so the same alias in another layer does not count. A
            // failure while reading the node counts as not in the zone.
            return z != null && z.Alias == alias && z.Layer != null && z.Layer.m_type == LG_LayerType.MainLayer;
        }
        catch { return false; }
    }

    static string Names(List<PlayerAgent> l)
    {
        var n = new List<string>();
        // A null or throwing entry shows as "?", which keeps one name per player in the log.
        foreach (var a in l) { try { n.Add(a != null ? a.PlayerName : "?"); } catch { n.Add("?"); } }
        return string.Join(", ", n);
    }

    // 스냅샷: ZONE 첫 도착 2초 뒤 그 자리에 있던 사람 = 이송조, 나머지 = 수비조.
    // 감시: 한 조가 전원 쓰러지면 미션 실패. 체크포인트로 돌아가면 감시를 끝낸다.
    static int s_armZone = -1;
    /// <summary>
    /// -1 means no arrival has been seen yet; otherwise it holds the Time.time at which the groups
    /// are taken.
    /// </summary>
    static float s_snapAt = -1f;
    /// <summary>
    /// Checkpoint usage count captured at the snapshot, or -1 while not active.
    /// </summary>
    static int s_checkpoints = -1;
    static readonly List<PlayerAgent> s_hold = new List<PlayerAgent>(), s_transfer = new List<PlayerAgent>();

    internal static void Tick()
    {
        if (s_armZone < 0 && !s_active) return;
        if (Time.time < s_nextTick) return;
        // Throttles the work to 4 passes a second: a pass at 10.1 blocks the next one until 10.35.
        s_nextTick = Time.time + 0.25f;
        try
        {
            var all = PlayerManager.PlayerAgentsInLevel;
            if (all == null) return;
            if (s_armZone >= 0 && s_snapAt < 0)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    var a = all[i];
                    if (a == null || !a.Alive) continue;
                    if (InZone(a, s_armZone))
                    {
                        // Only the first living arrival starts the timer, because once s_snapAt is
                        // set this branch is skipped.
                        s_snapAt = Time.time + SnapshotDelay;
                        EntryPoint.L.LogInfo($"SPLITFAIL '{a.PlayerName}' 이 ZONE {s_armZone} 에 도착 - {SnapshotDelay:0.#}초 뒤 조 나눔");
                        break;
                    }
                }
            }
            // 스냅샷 이후에는 arm=-1 이라 이 문으로 다시 들어오지 않는다.
            else if (s_armZone >= 0 && Time.time >= s_snapAt)
            {
                // No Alive check is made here, so dead players are sorted too. The transfer group
                // is whoever stands in the zone at snapshot time, not only the first arrival.
                s_hold.Clear();
                s_transfer.Clear();
                for (int i = 0; i < all.Count; i++)
                {
                    var a = all[i];
                    if (a == null) continue;
                    if (InZone(a, s_armZone)) s_transfer.Add(a); else s_hold.Add(a);
                }
                // Disarming before the size check means a bad split never re-arms.
                var zone = s_armZone; s_armZone = -1; s_snapAt = -1f;
                // If all four players stand in the zone, the hold group has 0 members, and no
                // watch starts.
                if (s_hold.Count == 0 || s_transfer.Count == 0)
                {
                    EntryPoint.L.LogWarning($"SPLITFAIL 조 나누기 실패 (수비조 {s_hold.Count}명, 이송조 {s_transfer.Count}명) - 감시 안 함");
                    Reset();
                    return;
                }
                s_active = true; s_failed = false;
                // Baseline for detecting a return to a checkpoint.
                s_checkpoints = CheckpointManager.CheckpointUsage;
                EntryPoint.L.LogInfo($"SPLITFAIL 감시 시작: 이송조(ZONE {zone}) {s_transfer.Count}명 [{Names(s_transfer)}] / 수비조 {s_hold.Count}명 [{Names(s_hold)}] - 한 조가 전부 쓰러지면 미션 실패");
            }
            // Runs on the snapshot pass too, where the counts are equal and nothing stops.
            if (s_active && CheckpointManager.CheckpointUsage != s_checkpoints) Stop("체크포인트로 되돌아감");
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"SPLITFAIL 갱신 실패: {ex.Message}"); }
    }

    /// <summary>
    /// An entry whose Alive throws is still counted but skipped, so only a readable living member
    /// keeps the group up.
    /// </summary>
    static bool AllDown(List<PlayerAgent> group)
    {
        int counted = 0;
        foreach (var p in group)
        {
            try
            {
                if (p == null) continue;
                counted++;
                if (p.Alive) return false;
            }
            catch { }
        }
        // An empty or all-null group returns false and therefore never fails.
        return counted > 0;
    }

    [HarmonyPatch(typeof(WardenObjectiveManager), nameof(WardenObjectiveManager.CheckExpeditionFailed))]
    [HarmonyPostfix, HarmonyPriority(Priority.VeryLow)]
    static void Post_CheckExpeditionFailed(ref bool __result)
    {
        try
        {
            // Does nothing unless the watch is active, the result is not already a failure, and
            // this machine is the master.
            if (!s_active || __result || !SNet.IsMaster) return;
            // The hold group is checked first, so when both groups are down the message names the
            // hold group.
            string what = AllDown(s_hold) ? "수비조 전원 쓰러짐 [" + Names(s_hold) + "]"
                : AllDown(s_transfer) ? "이송조 전원 쓰러짐 [" + Names(s_transfer) + "]" : null;
            if (what == null) return;
            __result = true;
            // CheckExpeditionFailed keeps returning true on repeated calls, while s_failed keeps
            // the log line to one.
            if (!s_failed) { s_failed = true; EntryPoint.L.LogInfo($"SPLITFAIL 미션 실패: {what}"); }
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"SPLITFAIL 실패 검사 오류: {ex.Message}"); }
    }

}

/// <summary>
/// Component whose Update drives SplitFail.Tick once per frame.
/// </summary>
internal class SplitFailTicker : MonoBehaviour
{
    public SplitFailTicker(IntPtr ptr) : base(ptr) { }
    void Update() => SplitFail.Tick();
}
