/*
 * Runs one named event list of an objective data block immediately, taking the block ID from the
 * event's Count and the list name from WorldEventObjectFilter. A missing block or an unknown list
 * name logs a warning and returns without running anything. Any exception is caught and logged as
 * an error.
 */
using System;
using GameData;

namespace WorldEventAnimControl;

// RUNLIST — 고른 목표 블록(Count)의 이벤트 목록(WorldEventObjectFilter) 하나를 즉시 실행.
internal static class RunEventList
{
    public const uint EVENT_ID = 8671;

    public static void OnEvent(WardenObjectiveEventData e)
    {
        try
        {
            // Count is clamped before the unsigned cast, so a Count of -3 reads block 0 instead of
            // wrapping to a huge ID.
            var blockId = (uint)Math.Max(0, e.Count);
            var listName = e.WorldEventObjectFilter ?? string.Empty;
            var block = GameDataBlockBase<WardenObjectiveDataBlock>.GetBlock(blockId);
            if (block == null)
            {
                EntryPoint.L.LogWarning($"RUNLIST 목표 블록 {blockId} 없음");
                return;
            }

            // The match is exact and case-sensitive, so "eventsonactivate" falls through to null.
            Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData>? events = listName switch
            {
                "EventsOnActivate" => block.EventsOnActivate,
                "EventsOnElevatorLand" => block.EventsOnElevatorLand,
                "EventsOnGotoWin" => block.EventsOnGotoWin,
                _ => null,
            };
            if (events == null)
            {
                EntryPoint.L.LogWarning($"RUNLIST 목록 이름 '{listName}' 모름 (EventsOnActivate / EventsOnElevatorLand / EventsOnGotoWin)");
                return;
            }

            EntryPoint.L.LogInfo($"RUNLIST 블록 {blockId} {listName}: 이벤트 {events.Count}개 실행");
            if (events.Count > 0)
            {
                WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(events,
                    eWardenObjectiveEventTrigger.None, true, 0f, null);
            }
        }
        catch (Exception ex) { EntryPoint.L.LogError($"RUNLIST 실패: {ex.Message}"); }
    }
}
