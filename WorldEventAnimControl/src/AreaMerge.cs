/*
 * Harmony prefix on LG_Geomorph.ScanChildrenAreas that merges the areas of configured geomorphs
 * before the original method runs. Reload fills the name list from AreaMerge.json beside the
 * assembly. Until Reload has run, or after it fails, the list is empty and the prefix does
 * nothing. For a matching geomorph, every child of each other LG_Area is moved under one kept
 * area, those area components are destroyed, and every LG_InternalGate in the geomorph is removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using HarmonyLib;
using LevelGeneration;
using UnityEngine;

namespace WorldEventAnimControl
{
    /// <summary>
    /// 특정 geomorph의 LG_Area AreaComponent들을 하나로 합친다.
    /// </summary>
    [HarmonyPatch(typeof(LG_Geomorph), "ScanChildrenAreas")]
    internal static class AreaMerge
    {
        private static readonly JsonSerializerOptions s_json = new()
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>대상 geomorph 이름</summary>
        private static List<string> s_geomorphs = new();

        public static void Reload()
        {
            try
            {
                // A missing file, a JSON null or a null Geomorphs property all give an empty list,
                // which turns merging off.
                s_geomorphs = File.Exists(ConfigPath)
                    ? (JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json)
                        ?.Geomorphs ?? new())
                    : new();
                EntryPoint.L.LogInfo($"AreaMerge: {s_geomorphs.Count} geomorph(s)");
            }
            catch (Exception ex)
            {
                // Any read or parse error resets the list to empty rather than keeping the
                // previous one.
                s_geomorphs = new();
                EntryPoint.L.LogError($"AreaMerge: 설정 읽기 실패 ({ConfigPath}): {ex.Message}");
            }
        }

        private class Config
        {
            public List<string> Geomorphs { get; set; } = new();
        }

        private static string ConfigPath => Path.Combine(
            Path.GetDirectoryName(typeof(AreaMerge).Assembly.Location) ?? "",
            "WorldEventAnimControl", "AreaMerge.json"
        );

        [HarmonyPrefix]
        private static void Prefix(LG_Geomorph __instance)
        {
            if (__instance == null || s_geomorphs.Count == 0) return;

            // Stripping "(Clone)" lets the config use the prefab name, and the match must then be
            // exact and case-sensitive.
            string geomorphName = __instance.name.Replace("(Clone)", "").Trim();
            if (!s_geomorphs.Contains(geomorphName)) return;

            try
            {
                var areas = __instance.GetComponentsInChildren<LG_Area>(includeInactive: true);
                // With zero or one area nothing is merged, and the internal gates are left in
                // place too.
                if (areas.Length < 2) return;

                // 보존할 area: "Area A" 우선, 없으면 첫번째
                LG_Area? keeper = null;
                foreach (var a in areas)
                {
                    if (a.name == "Area A") { keeper = a; break; }
                }
                keeper ??= areas[0];

                int moved = 0;
                foreach (var area in areas)
                {
                    if (area == keeper) continue;

                    // 리스트 복사 후 이동 (SetParent 중 순회 문제 방지)
                    var t = area.transform;
                    var children = new List<Transform>();
                    for (int i = 0; i < t.childCount; i++) children.Add(t.GetChild(i));
                    foreach (var child in children)
                    {
                        // Because worldPositionStays is true, moved objects keep their world
                        // position under the new parent.
                        child.SetParent(keeper.transform, worldPositionStays: true);
                        moved++;
                    }

                    // Only the LG_Area component is destroyed; its now-empty GameObject stays in
                    // the hierarchy.
                    UnityEngine.Object.DestroyImmediate(area);
                }

                // 내부 게이트 제거
                int gateCount = 0;
                // The search covers the whole geomorph, including inactive objects, not only the
                // merged areas.
                foreach (var gate in __instance.GetComponentsInChildren<LG_InternalGate>(true))
                {
                    UnityEngine.Object.DestroyImmediate(gate);
                    gateCount++;
                }

                EntryPoint.L.LogWarning(
                    $"AreaMerge: '{geomorphName}' Area {areas.Length}개 → 1개로 합침 " +
                    $"(오브젝트 {moved}개 이동, 내부 게이트 {gateCount}개 제거)");
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError($"AreaMerge '{geomorphName}' 실패: {ex.Message}");
            }
        }
    }
}
