/*
 * Renames area labels in main-layer zones using per-zone letter mappings read from a JSON file
 * next to the assembly. Rules are filtered by the active expedition's level layout and cached
 * until the layout changes or Clear is called. Apply takes the letter that follows the last "Area
 * " in an area's name and writes the mapped replacement into the area's nav info suffix. This runs
 * as a Harmony prefix before signs are populated, and OnBuildDone runs it again over the current
 * floor's areas. Errors are logged instead of thrown.
 */
using BepInEx.Core.Logging.Interpolation;
using HarmonyLib;
using LevelGeneration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace WorldEventAnimControl;

/// <summary>
/// 영역 라벨 교체. 설정 파일의 구역별 매핑에 따라 원본 영역 글자를 다른 글자로 바꾼다.
/// </summary>
[HarmonyPatch]
internal static class AreaRename
{
    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };

    private class ZoneRule
    {
        public uint LevelLayout { get; set; }
        public int Zone { get; set; }
        public Dictionary<string, string> Map { get; set; } = new();
    }

    private class Config
    {
        public List<ZoneRule> Zones { get; set; } = new();
    }

    private static List<ZoneRule>? s_rules;
    private static uint s_layout;

    private static string ConfigPath =>
        Path.Combine(Path.GetDirectoryName(typeof(AreaRename).Assembly.Location) ?? "", "WorldEventAnimControl", "AreaRename.json");

    private static List<ZoneRule> Rules()
    {
        // With no active expedition the layout is 0, and the cache is keyed on it, so changing
        // levels rereads the file.
        var layout = RundownManager.ActiveExpedition?.LevelLayoutData ?? 0u;
        if (s_rules != null && s_layout == layout) return s_rules;
        s_layout = layout;
        s_rules = new List<ZoneRule>();
        try
        {
            // A missing file caches an empty list, so the file is not checked again until the
            // layout changes or Clear runs.
            if (!File.Exists(ConfigPath)) return s_rules;
            var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            if (cfg != null)
                foreach (var z in cfg.Zones)
                    if (z.LevelLayout == 0 || z.LevelLayout == layout) s_rules.Add(z);
        }
        catch (Exception e) { EntryPoint.L.LogError($"AreaRename 설정 읽기 실패: {e.Message}"); }
        return s_rules;
    }

    /// <summary>캐시 초기화 (JSON 변경 반영).</summary>
    public static void Clear() => s_rules = null;

    /// <summary>이름에서 원본 영역 글자 추출: "... Area E ..." → "E".</summary>
    private static string? OriginalLetter(LG_Area area)
    {
        var n = area.name ?? "";
        int i = n.LastIndexOf("Area ", StringComparison.Ordinal);
        // For "Zone Area E", i is 5, so this returns "E". It returns null when "Area " is absent
        // or nothing follows it.
        return i < 0 || i + 5 >= n.Length ? null : n.Substring(i + 5, 1);
    }

    private static void Apply(LG_Area area, bool log)
    {
        if (area == null || area.m_zone == null || area.m_navInfo == null) return;
        var zone = area.m_zone;
        if (zone.Layer == null || zone.Layer.m_type != LG_LayerType.MainLayer) return;
        foreach (var r in Rules())
        {
            // The first rule whose zone matches decides the result, because every path below
            // returns, so later rules for the same zone are never reached.
            if (r.Zone != zone.Alias || r.Map == null) continue;
            var letter = OriginalLetter(area);
            if (letter == null || !r.Map.TryGetValue(letter, out var to) || string.IsNullOrEmpty(to)) return;
            // The suffix is left alone and nothing is logged when it already holds the target
            // letter.
            if (area.m_navInfo.Suffix != to)
            {
                area.m_navInfo.Suffix = to;
                if (log) EntryPoint.L.LogInfo($"AREARENAME ZONE {zone.Alias} Area {letter} → {to}");
            }
            return;
        }
    }

    [HarmonyPatch(typeof(LG_Area), nameof(LG_Area.PopulateWithSigns))]
    [HarmonyPrefix]
    private static void PrePopulateWithSigns(LG_Area __instance)
    {
        try { Apply(__instance, true); }
        catch (Exception e) { EntryPoint.L.LogError($"AreaRename 실패: {e.Message}"); }
    }

    public static void OnBuildDone()
    {
        try
        {
            var floor = Builder.CurrentFloor;
            // The floor is not walked when no rules apply to this layout.
            if (floor == null || floor.allZones == null || Rules().Count == 0) return;
            foreach (var z in floor.allZones)
                if (z?.m_areas != null)
                    foreach (var a in z.m_areas) Apply(a, true);
        }
        catch (Exception e) { EntryPoint.L.LogError($"AreaRename 실패: {e.Message}"); }
    }
}
