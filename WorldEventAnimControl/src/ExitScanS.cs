/*
 * Creates a chained puzzle scan from a JSON config once a level has built, then turns it on or off
 * from a warden event. OnBuildDone reads the config and checks that it matches the current layout.
 * It picks an area in the configured main-layer zone, then swaps in the area of the nav node
 * nearest the configured position. It creates the puzzle there and moves its bioscan cores onto
 * that position. The config and instance are kept in static fields that OnEvent, Off, SetItems and
 * Debug read. Clear resets them, so nothing can be enabled until OnBuildDone has succeeded for the
 * current level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ChainedPuzzles;
using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using SNetwork;
using UnityEngine;

namespace WorldEventAnimControl;

internal static class ExitScanS
{
    /// <summary>
    /// Appears in the shown code only in log messages, as the event that enables the scan.
    /// </summary>
    public const uint EVENT_ID = 8668;
    private static Config? s_cfg;
    private static ChainedPuzzleInstance? s_scan;
    /// <summary>
    /// True from an enabling event until Off runs; Off does nothing while it is false, so a
    /// repeated disable is a no-op.
    /// </summary>
    private static bool s_on;
    /// <summary>
    /// Keeps required items from being added again on later enable events.
    /// </summary>
    private static bool s_itemsSet;

    private class V3 { public float x { get; set; } public float y { get; set; } public float z { get; set; } }
    private class Config
    {
        public uint LevelLayout { get; set; }
        /// <summary>
        /// Used when the JSON omits Zone; it is compared against each zone's Alias.
        /// </summary>
        public int Zone { get; set; } = 14;
        /// <summary>
        /// An empty Area keeps the first area of the matching zone.
        /// </summary>
        public string Area { get; set; } = "";
        public V3 Pos { get; set; } = new();
        public uint Puzzle { get; set; }
        public uint ItemID { get; set; }
        public bool Enabled { get; set; } = true;
    }
    /// <summary>
    /// The config may contain comments and trailing commas, and property names match in any case.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
    };
    /// <summary>
    /// If the assembly location has no directory, the path falls back to a relative one.
    /// </summary>
    private static string ConfigPath => Path.Combine(
        Path.GetDirectoryName(typeof(ExitScanS).Assembly.Location) ?? "",
        "WorldEventAnimControl", "ExitScanS.json");

    public static void Clear()
    {
        s_cfg = null; s_scan = null; s_on = false; s_itemsSet = false;
    }

    // 레벨 준비 끝 - 설정대로 스캔을 만들어 둠 (켜는 건 이벤트)
    public static void OnBuildDone()
    {
        // Clearing first means a level with no config, or a failed setup, leaves no scan from the
        // previous level.
        Clear();
        try
        {
            if (!File.Exists(ConfigPath))
                return;
            var cfg = JsonSerializer.Deserialize<Config>(
                File.ReadAllText(ConfigPath), s_json);
            var expd = RundownManager.ActiveExpedition;
            var floor = Builder.CurrentFloor;
            // LevelLayout 0 matches any expedition, and Puzzle 0 turns the feature off.
            if (cfg == null || !cfg.Enabled || cfg.Puzzle == 0 || expd == null
                || floor == null || (cfg.LevelLayout != 0
                    && cfg.LevelLayout != expd.LevelLayoutData))
                return;
            LG_Area? area = null;
            foreach (var zone in floor.allZones)
            {
                if (zone == null || zone.Layer == null
                    || zone.Layer.m_type != LG_LayerType.MainLayer
                    || zone.Alias != cfg.Zone || zone.m_areas == null)
                    continue;
                // The first area is taken while none is chosen, and later areas replace it only
                // when their name contains Area. For areas named A, B and C with Area "B", A is
                // taken and then B replaces it; if several names match, the last one wins.
                for (var i = 0; i < zone.m_areas.Count; i++)
                    if (area == null || (cfg.Area.Length > 0
                        && zone.m_areas[i].gameObject.name.Contains(cfg.Area)))
                        area = zone.m_areas[i];
            }
            if (area == null)
            {
                EntryPoint.L.LogWarning(
                    $"EXITSCAN ZONE {cfg.Zone} 구역 없음 - 스캔 안 만듦");
                return;
            }
            // The zone search is still required even though the nav node's area wins when one is
            // found: without a matching zone the method returns early.
            var placed = new Vector3(cfg.Pos.x, cfg.Pos.y, cfg.Pos.z);
            {
                // 스캔 자리에서 가까운 내비 노드의 구역을 씀
                var node = ChargerDock.FindCourseNode(placed);
                if (node != null && node.m_area != null)
                {
                    if (node.m_area.Pointer != area.Pointer)
                        EntryPoint.L.LogInfo(
                            $"EXITSCAN 스캔 자리의 구역: '{node.m_area.gameObject.name}'"
                            + $" (설정 '{area.gameObject.name}' 대신)");
                    area = node.m_area;
                }
                else
                    EntryPoint.L.LogWarning(
                        "EXITSCAN 스캔 자리 근처 내비 노드 없음 - 설정 구역 그대로");
            }
            var blockId = cfg.Puzzle;
            // The block is checked before creation so a bad ID logs a warning and returns without
            // calling CreatePuzzleInstance.
            if (ChainedPuzzleDataBlock.GetBlock(blockId) == null)
            {
                EntryPoint.L.LogWarning(
                    $"EXITSCAN ChainedPuzzleDataBlock {blockId} 없음");
                return;
            }
            var pos = new Vector3(cfg.Pos.x, cfg.Pos.y, cfg.Pos.z);
            var scan = ChainedPuzzleManager.CreatePuzzleInstance(
                blockId, area, pos, area.transform);
            if (scan == null)
            {
                EntryPoint.L.LogWarning("EXITSCAN 퍼즐 생성 실패");
                return;
            }
            // 바이오스캔 코어를 설정 자리로 옮김
            var cores = scan.m_chainedPuzzleCores;
            if (cores != null)
                for (var i = 0; i < cores.Length; i++)
                {
                    var bio = cores[i]?.TryCast<CP_Bioscan_Core>();
                    if (bio == null) continue;
                    bio.transform.SetPositionAndRotation(pos, Quaternion.identity);
                    bio.m_position = pos;
                }
            // The fields are set only after every step succeeds, so any early return leaves s_scan
            // null and OnEvent just logs.
            s_cfg = cfg;
            s_scan = scan;
            EntryPoint.L.LogInfo(
                $"EXITSCAN 준비: 퍼즐 {blockId} 을 ({pos.x:F1},{pos.y:F1},{pos.z:F1})"
                + $" '{area.gameObject.name}' 에 만들어 둠 - 이벤트 {EVENT_ID} 로 켜짐");
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogError($"EXITSCAN 준비 실패: {ex}");
        }
    }

    // 이벤트로 켜고 끔 - 켤 때 필수 아이템을 붙이고 스캔 시작
    public static void OnEvent(WardenObjectiveEventData e)
    {
        try
        {
            if (s_scan == null)
            {
                EntryPoint.L.LogWarning($"EXITSCAN 이벤트 {EVENT_ID}: 스캔이 없음");
                return;
            }
            // A disabling event goes through Off, which may solve the scan on the master.
            if (!e.Enabled)
            {
                Off("이벤트");
                return;
            }
            // Items are attached and s_on is set on every peer that handles the event; only the
            // activation below is limited to the master.
            SetItems();
            s_on = true;
            // Start 는 방장만
            if (SNet.IsMaster)
                s_scan.AttemptInteract(
                    eChainedPuzzleInteraction.Activate);
            EntryPoint.L.LogInfo($"EXITSCAN 켬 (방장 {SNet.IsMaster})");
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogError($"EXITSCAN 이벤트 실패: {ex}");
        }
    }

    // 끄기 - 방장이면 아직 안 풀린 스캔을 푼 것으로 마무리
    internal static void Off(string why)
    {
        try
        {
            if (s_scan == null || !s_on)
                return;
            s_on = false;
            // On the master, turning the scan off completes it as solved instead of leaving it
            // unfinished.
            if (SNet.IsMaster && !s_scan.IsSolved)
                s_scan.AttemptInteract(eChainedPuzzleInteraction.Solve);
            EntryPoint.L.LogInfo($"EXITSCAN 끔 ({why})");
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogError($"EXITSCAN 끄기 실패: {ex.Message}");
        }
    }

    // 레벨의 아이템을 이 스캔 인스턴스의 필수 아이템으로
    private static void SetItems()
    {
        // ItemID 0 means no required items. If no items are found, the flag stays false, so the
        // next enable retries.
        if (s_itemsSet || s_cfg == null || s_cfg.ItemID == 0)
            return;
        var list = new List<iWardenObjectiveItem>();
        var names = new List<string>();
        foreach (var p in ItemPlace.FindAll(s_cfg.ItemID))
        {
            if (p == null) continue;
            var item = p.TryCast<iWardenObjectiveItem>();
            if (item == null)
            {
                EntryPoint.L.LogWarning(
                    $"EXITSCAN 아이템 '{p.name}' 을 목표 아이템으로 못 바꿈");
                continue;
            }
            list.Add(item);
            // Falls back to the object name if reading PublicName throws.
            try { names.Add(item.PublicName); } catch { names.Add(p.name); }
        }
        if (list.Count == 0)
        {
            EntryPoint.L.LogWarning(
                $"EXITSCAN 레벨에 아이템 {s_cfg.ItemID} 없음 - 필수 아이템 없이 켬");
            return;
        }
        // s_scan is non-null here because OnEvent returns early when it is null.
        s_scan!.AddRequiredItems(new Il2CppReferenceArray<iWardenObjectiveItem>(list.ToArray()));
        s_itemsSet = true;
        EntryPoint.L.LogInfo(
            $"EXITSCAN 필수 아이템 {list.Count}개: {string.Join(", ", names)}");
    }

    /// <summary>
    /// Builds a status line for inspection. The core part reads the first core's bioscan sync
    /// state, showing progress 0.42 as "42%"; any failure along that chain leaves "?".
    /// </summary>
    internal static string Debug()
    {
        if (s_scan == null)
            return "no scan";
        var core = "?";
        try
        {
            var b = s_scan.m_chainedPuzzleCores[0].TryCast<CP_Bioscan_Core>()
                .gameObject.GetComponent<CP_Bioscan_Sync>().GetCurrentState();
            core = $"{b.status} {b.progress * 100f:F0}%";
        }
        catch { }
        return $"on {s_on} items {s_itemsSet} active {s_scan.IsActive}"
            + $" solved {s_scan.IsSolved} core {core}";
    }
}
