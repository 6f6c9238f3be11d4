/*
 * Before an LG_Area is set up during level build, this moves a configured area's children under a
 * new holder object and adds an LG_PortalDivider beneath a gate transform, pointing one of its
 * three side fields at that holder. Rules come from a JSON file that Reload reads. Many areas
 * share one geomorph, so Prefix applies the rules once per geomorph and remembers its native
 * pointer until Clear is called. Each matching rule runs inside its own try block, so one failing
 * rule does not stop the rules after it.
 */
using BepInEx.Logging;
using HarmonyLib;
using LevelGeneration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

namespace WorldEventAnimControl;

/// <summary>
/// 던전 생성 시 포탈 Gate 오브젝트의 LG_PortalDivider 컴포넌트 누락을 수정.
/// 대상 geomorph 의 Area 하위 트랜스폼을 Area 의 PortalDivider_&lt;Mode&gt; 하위로 이동시키고
/// Gate 아래에 LG_PortalDivider 를 추가해 m_crossing / m_inFront / m_behind 를 설정한다.
/// 빌드 중 LG_Area.Setup 앞에서 실행된다.
/// </summary>
[HarmonyPatch(typeof(LG_Area), nameof(LG_Area.Setup))]
internal static class PortalDividerFix
{
    /// <summary>
    /// Gate and Area are paths passed to Transform.Find from the geomorph root. Mode is used
    /// verbatim in the holder name, but it is compared case-insensitively to pick the divider
    /// field, so "crossing" and "Crossing" pick the same field yet create different holders.
    /// </summary>
    private class Rule
    {
        public string Geomorph { get; set; } = "";
        public string Gate { get; set; } = "";
        public string Area { get; set; } = "";
        /// <summary>Crossing / InFront / Behind</summary>
        public string Mode { get; set; } = "Crossing";
    }
    private class Config
    {
        public List<Rule> Rules { get; set; } = [];
    }

    /// <summary>
    /// Lets the file contain comments, trailing commas and property names in any case.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Reload replaces the whole list, and while it is empty Prefix does nothing.
    /// </summary>
    private static List<Rule> s_rules = [];
    /// <summary>
    /// Native pointers of geomorphs already handled; only Clear empties it.
    /// </summary>
    private static readonly HashSet<nint> s_done = [];

    /// <summary>
    /// If the assembly directory is null, the combined path becomes relative to the working
    /// directory.
    /// </summary>
    private static string ConfigPath => Path.Combine(
        Path.GetDirectoryName(typeof(PortalDividerFix).Assembly.Location) ?? "",
        "WorldEventAnimControl", "PortalDividerFix.json");

    /// <summary>설정 다시 읽기.</summary>
    public static void Reload()
    {
        try
        {
            // A missing file, a null document or a null Rules array all give an empty list.
            s_rules = File.Exists(ConfigPath)
                ? JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json)?.Rules ?? []
                : [];
            EntryPoint.L.LogInfo($"PortalDividerFix: {s_rules.Count} rule(s)");
        }
        catch (Exception ex)
        {
            // A parse failure drops any earlier rules instead of keeping stale ones.
            s_rules = [];
            EntryPoint.L.LogError($"PortalDividerFix: 설정 읽기 실패 ({ConfigPath}): {ex.Message}");
        }
    }

    /// <summary>처리한 지오모프 목록 초기화.</summary>
    public static void Clear() => s_done.Clear();

    [HarmonyPrefix]
    private static void Prefix(LG_Area __instance)
    {
        if (__instance == null || s_rules.Count == 0) return;
        var gm = __instance.GetComponentInParent<LG_Geomorph>();
        // HashSet.Add returns false for a geomorph seen before, so later areas of the same
        // geomorph skip Apply.
        if (gm == null || !s_done.Add(gm.Pointer)) return;

        Apply(gm);
    }

    private static void Apply(LG_Geomorph __instance)
    {
        // Instantiated copies carry "(Clone)", so "Foo(Clone)" is matched against rule "Foo".
        var gmName = __instance.name.Replace("(Clone)", "").Trim();
        foreach (var rule in s_rules)
        {
            if (rule.Geomorph != gmName) continue;

            try
            {
                var root = __instance.transform;
                var gate = root.Find(rule.Gate);
                var area = root.Find(rule.Area);
                if (gate == null || area == null)
                {
                    EntryPoint.L.LogError($"PortalDividerFix: '{gmName}' 에서 게이트 '{rule.Gate}' 또는 Area '{rule.Area}' 를 찾을 수 없음");
                    continue;
                }

                var divName = "PortalDivider_" + rule.Mode;
                // An existing holder is reused, so a second rule with the same Area and Mode does
                // not nest the children twice; it still adds another divider.
                var holder = area.Find(divName);
                if (holder == null)
                {
                    var go = new GameObject(divName);
                    holder = go.transform;
                    holder.SetParent(area, worldPositionStays: false);

                    // Children are collected before any reparenting, because moving them while
                    // iterating by index would shift indices and childCount. The new holder is
                    // itself a child and is skipped.
                    var originals = new List<Transform>();
                    for (int ci = 0; ci < area.childCount; ci++)
                    {
                        var ch = area.GetChild(ci);
                        if (ch != holder) originals.Add(ch);
                    }
                    foreach (var o in originals)
                    {
                        // World positions stay fixed while the hierarchy changes.
                        o.SetParent(holder, worldPositionStays: true);
                    }
                }

                var goGate = new GameObject("PortalDivider (auto)");
                goGate.transform.SetParent(gate, worldPositionStays: false);
                var div = goGate.AddComponent<LG_PortalDivider>();
                switch (rule.Mode.ToLowerInvariant())
                {
                    case "infront": div.m_inFront = holder; break;
                    case "behind": div.m_behind = holder; break;
                    // Covers "crossing" and any unrecognised Mode value.
                    default: div.m_crossing = holder; break;
                }
                EntryPoint.L.LogWarning($"PortalDividerFix: '{gmName}/{rule.Gate}' 에 LG_PortalDivider 추가 ({rule.Mode} = '{rule.Area}' 자식 {holder.childCount}개)");
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError($"PortalDividerFix '{gmName}' 실패: {ex.Message}");
            }
        }
    }
}
