/*
 * Handles one world event by setting the condition at the event's Count index to its Enabled flag,
 * logging the old and new values; any exception is logged, not thrown.
 */
using System;
using GameData;
using WorldEventAnimControl;

namespace WorldEventAnimControl;

// 월드 이벤트로 컨디션을 "스위치처럼" 껐다 켠다.
// WorldEventManager.SetCondition(count, enabled). Count 는 단일 인덱스.
internal static class ConditionSet
{
    public const uint EVENT_ID = 8661u;

    public static void OnEvent(GameData.WardenObjectiveEventData e)
    {
        try
        {
            int idx = e.Count;
            bool on = e.Enabled;
            bool prev = WorldEventManager.GetCondition(idx);
            WorldEventManager.SetCondition(idx, on);
            int total = -1;
            // The slot count is only used in the log, so a failed read leaves -1 rather than
            // aborting the update.
            try { total = pWorldEventManagerState.WORLD_EVENT_CONDITION_COUNT; } catch { }
            EntryPoint.L.LogInfo($"CONDSET 컨디션 {idx}: {prev} -> {on} (지금 {WorldEventManager.GetCondition(idx)}, 게임 컨디션 칸 수 {total})");
        }
        catch (Exception ex) { EntryPoint.L.LogError($"CONDSET 실패: {ex.Message}"); }
    }
}
