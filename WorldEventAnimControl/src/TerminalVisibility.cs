/*
 * Keeps chosen terminals drawn when the culling system hides them. Setup needs an active
 * expedition and a built floor. It reads rules from a JSON file beside the plugin assembly and
 * finds terminals in matching main-layer zones. It can drop each terminal onto the floor, then
 * records an Entry with the renderers under its prefab root, and entries added in code through
 * AddExtra are carried over. Two Harmony postfixes on the camera's visibility passes call CullShow
 * on culled renderers of every entry within range, and Clear empties the active list so the
 * postfixes do nothing.
 */
using BepInEx.Logging;
using CullingSystem;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using UnityEngine;

namespace WorldEventAnimControl
{
    /// <summary>
    /// 터미널이 컬링으로 숨겨지면 카메라 가시성 계산 직후 다시 보이게 한다.
    /// 지정한 구역의 터미널만 "항상 보임"으로 표시한다. 원복: TerminalVisibility.Clear().
    /// 설정은 플러그인 폴더의 WorldEventAnimControl/TerminalVisibility.json.
    /// </summary>
    [HarmonyPatch]
    internal static class TerminalVisibility
    {
        /// <summary>
        /// Lenient parsing: comments and trailing commas are allowed, and property names match
        /// regardless of case.
        /// </summary>
        private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// Entries the postfixes walk on each visibility pass; Setup rebuilds this list and Clear
        /// empties it.
        /// </summary>
        private static readonly List<Entry> s_entries = new List<Entry>();
        /// <summary>
        /// Code-registered entries are kept apart so that Setup and Clear don't lose them; Setup
        /// copies them back into s_entries.
        /// </summary>
        private static readonly List<Entry> s_extra = new List<Entry>();

        private class Config
        {
            public List<Rule> Rules { get; set; } = new List<Rule>();
        }

        private class Rule
        {
            /// <summary>
            /// 0 matches any level layout; otherwise it must equal the active expedition's
            /// LevelLayoutData.
            /// </summary>
            public uint LevelLayout { get; set; }
            /// <summary>
            /// Zone aliases to match; an empty list matches no zone.
            /// </summary>
            public List<int> Zones { get; set; } = new List<int>();
            /// <summary>
            /// Camera range in world units for forcing renderers visible; ShowNear compares it
            /// squared.
            /// </summary>
            public float Distance { get; set; } = 60f;
            public bool SnapToFloor { get; set; }
            /// <summary>
            /// Longest downward search for a floor below the terminal, used by SnapToFloor.
            /// </summary>
            public float SnapMaxDrop { get; set; } = 3f;
        }

        private class Entry
        {
            public Transform Terminal;
            public float Distance;
            public List<Renderer> Renderers;
            /// <summary>
            /// Marks entries from AddExtra, so that ClearExtra and re-registration remove only
            /// those.
            /// </summary>
            public bool Extra;
        }

        /// <summary>
        /// 코드로 등록 — 설정 파일을 건드리지 않도록.
        /// </summary>
        internal static void AddExtra(Transform terminal, List<Renderer> renderers, float distance)
        {
            // An entry without renderers would do nothing in ShowNear, so it is not stored.
            if (terminal == null || renderers == null || renderers.Count == 0) return;
            // Registering the same terminal again replaces its earlier extra entry in both lists,
            // while config entries for that terminal stay.
            s_extra.RemoveAll(e => e.Terminal == terminal);
            s_entries.RemoveAll(e => e.Terminal == terminal && e.Extra);
            Entry e2 = new Entry { Terminal = terminal, Distance = distance, Renderers = renderers, Extra = true };
            s_extra.Add(e2);
            s_entries.Add(e2);
        }

        internal static void ClearExtra()
        {
            s_entries.RemoveAll(e => e.Extra);
            s_extra.Clear();
        }

        private static string ConfigPath
        {
            get
            {
                // Resolves relative to the folder that holds this plugin's assembly.
                string dir = Path.GetDirectoryName(typeof(TerminalVisibility).Assembly.Location) ?? "";
                return Path.Combine(dir, "WorldEventAnimControl", "TerminalVisibility.json");
            }
        }

        public static void Setup()
        {
            // Starts from an empty list plus the code-registered extras, so calling Setup again
            // never duplicates config entries.
            Clear();
            s_entries.AddRange(s_extra);
            try
            {
                // A missing file leaves only the extras active.
                if (!File.Exists(ConfigPath)) return;
                Config config = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                ExpeditionInTierData expedition = RundownManager.ActiveExpedition;
                LG_Floor floor = Builder.CurrentFloor;
                if (config == null || expedition == null || floor == null) return;
                foreach (Rule rule in config.Rules)
                {
                    if (rule.LevelLayout != 0u && rule.LevelLayout != expedition.LevelLayoutData) continue;
                    foreach (LG_Zone zone in floor.allZones)
                    {
                        // Only main-layer zones count, so an alias that appears in other layers is
                        // not matched there.
                        if (zone == null || zone.Layer == null || zone.Layer.m_type != LG_LayerType.MainLayer) continue;
                        if (!rule.Zones.Contains(zone.Alias)) continue;
                        Il2CppSystem.Collections.Generic.List<LG_ComputerTerminal> terms = zone.TerminalsSpawnedInZone;
                        if (terms == null) continue;
                        for (int i = 0; i < terms.Count; i++)
                        {
                            LG_ComputerTerminal term = terms[i];
                            if (term == null) continue;
                            // 마커·영역·지오모프 바로 아래의 프리팹 루트까지 올라간다.
                            Transform root = term.transform;
                            // With none of those components on any ancestor, the walk ends at the
                            // top-level transform.
                            for (; root.parent != null && root.parent.GetComponent<LG_MarkerProducer>() == null
                                 && root.parent.GetComponent<LG_Area>() == null
                                 && root.parent.GetComponent<LG_Geomorph>() == null; root = root.parent) { }
                            // 그 루트가 충분히 작으면 그대로 쓰고, 너무 큰 경우만 터미널 본체로 좁힌다.
                            int rcount = root.GetComponentsInChildren<Renderer>(true).Length;
                            // Example: a root with 120 renderers falls back to the terminal's own
                            // subtree, while a root with 40 or fewer is kept.
                            if (root != term.transform && rcount > 40)
                            {
                                EntryPoint.L.LogWarning($"TERMVIS ZONE {zone.Alias} 터미널 #{i}: 프리팹 루트 '{root.name}' 렌더러 {rcount}개라 너무 큼 → 터미널 본체만 사용");
                                root = term.transform;
                            }
                            // Snapping happens before renderers are collected and moves the whole
                            // root, so furniture under it keeps its place relative to the
                            // terminal.
                            if (rule.SnapToFloor) SnapToFloor(term.transform, root, rule.SnapMaxDrop, zone.Alias, i);
                            var rs = new List<Renderer>();
                            // Inactive children are included, so renderers that become active
                            // later are also forced visible.
                            foreach (Renderer rr in root.GetComponentsInChildren<Renderer>(true))
                                if (rr != null) rs.Add(rr);
                            s_entries.Add(new Entry { Terminal = term.transform, Distance = rule.Distance, Renderers = rs });
                            Vector3 tp = term.transform.position;
                            EntryPoint.L.LogInfo($"TERMVIS ZONE {zone.Alias} 터미널 #{i} '{term.PublicName}' ({tp.x:F2},{tp.y:F2},{tp.z:F2}) 렌더러 {rs.Count}개 → 컬링으로 안 숨김");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure drops every entry, including the extras already copied in.
                EntryPoint.L.LogError($"TerminalVisibility 실패: {ex.Message}");
                Clear();
            }
        }

        /// <summary>
        /// 터미널 아래 가까운 바닥을 찾아 그 위에 놓는다.
        /// </summary>
        private static void SnapToFloor(Transform term, Transform root, float maxDrop, int alias, int index)
        {
            Vector3 tp = term.position;
            // The ray starts 0.5 above the terminal and is 0.5 longer than maxDrop, so it reaches
            // exactly maxDrop below; with y 10 and maxDrop 3 it casts from 10.5 down to 7.
            Vector3 start = tp + Vector3.up * 0.5f;
            float best = float.MaxValue;
            Vector3 hit = tp;
            // Tests all layers and ignores triggers.
            Il2CppStructArray<RaycastHit> hits = Physics.RaycastAll(start, Vector3.down, maxDrop + 0.5f, ~0, QueryTriggerInteraction.Ignore);
            for (int k = 0; k < hits.Length; k++)
            {
                RaycastHit h = hits[k];
                if (h.collider == null) continue;
                if (h.collider.transform.IsChildOf(root)) continue; // 자기 몸(가구·터미널) 제외
                // Keeps the nearest qualifying hit, so the order of the RaycastAll results does
                // not matter.
                if (h.distance < best) { best = h.distance; hit = h.point; }
            }
            // If best still holds its start value, there was no hit, or every hit belonged to the
            // root.
            if (best == float.MaxValue)
            {
                EntryPoint.L.LogWarning($"TERMSNAP ZONE {alias} 터미널 #{index}: 아래 {maxDrop:F1}m 안에 바닥 없음 → 그대로 둠 ({tp.x:F2},{tp.y:F2},{tp.z:F2})");
                return;
            }
            // Only the vertical offset is applied, and a floor hit up to 0.5 above the terminal
            // origin lifts it.
            Vector3 delta = new Vector3(0f, hit.y - tp.y, 0f);
            // 터미널 본체 밖 렌더러 보고
            int stray = 0;
            foreach (Renderer sr in root.transform.GetComponentsInChildren<Renderer>(true))
            {
                if (sr == null) continue;
                if (sr.transform.IsChildOf(term)) continue; // 터미널 본체
                stray++;
                EntryPoint.L.LogInfo($"TERMSNAP  터미널 본체 밖 렌더러 '{sr.name}' 그림자 {sr.shadowCastingMode} 켜짐 {sr.enabled} → 같이 내림");
            }
            // 루트 밖에 있는 터미널은 따로 옮긴다
            if (root != term && !term.IsChildOf(root)) term.position += delta;
            // Moving the root carries the terminal and every renderer under it.
            root.position += delta;
            EntryPoint.L.LogInfo($"TERMSNAP ZONE {alias} 터미널 #{index}: y {tp.y:F3} → {hit.y:F3} (바닥에 붙임)");
        }

        public static void Clear()
        {
            // Extras remain in s_extra and return on the next Setup.
            s_entries.Clear();
        }

        /// <summary>
        /// 카메라 가시성 계산 직후, 가까운 등록 터미널의 컬링된 렌더러를 다시 보이게 한다.
        /// </summary>
        [HarmonyPatch(typeof(C_Camera), nameof(C_Camera.RunVisibility)), HarmonyPostfix]
        private static void PostRunVisibility(C_Camera __instance)
        {
            ShowNear(__instance);
        }

        /// <summary>
        /// Both visibility paths are patched, so terminals stay shown whichever one the camera
        /// runs.
        /// </summary>
        [HarmonyPatch(typeof(C_Camera), nameof(C_Camera.RunVisibilityOnPreCull)), HarmonyPostfix]
        private static void PostRunVisibilityOnPreCull(C_Camera __instance)
        {
            ShowNear(__instance);
        }

        private static void ShowNear(C_Camera cam)
        {
            // Quick exit when nothing is registered.
            if (s_entries.Count == 0 || cam == null) return;
            try
            {
                int n = 0;
                Vector3 p = cam.transform.position;
                foreach (Entry e in s_entries)
                {
                    if (e.Terminal == null) continue;
                    Vector3 d = e.Terminal.position - p;
                    // The squared comparison avoids a square root; with the default 60, terminals
                    // whose squared distance exceeds 3600 are skipped.
                    if (d.sqrMagnitude > e.Distance * e.Distance) continue;
                    foreach (Renderer r in e.Renderers)
                    {
                        // Only renderers the culling system has marked as culled are touched, and
                        // destroyed ones compare equal to null and are skipped.
                        if (r == null || !r.IsCulled()) continue;
                        r.CullShow();
                        n++;
                    }
                }

                // Logging is limited to once per 10 seconds of game time; s_nextLog starts at 0,
                // so the first reveal logs at once.
                if (n > 0 && Time.time >= s_nextLog)
                {
                    s_nextLog = Time.time + 10f;
                    EntryPoint.L.LogInfo($"TERMVIS 컬링으로 숨겨진 터미널 렌더러 {n}개 다시 보이게 함");
                }
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError($"TerminalVisibility 표시 실패: {ex.Message}");
                // Clearing on error stops this postfix from failing every frame until the next
                // Setup.
                Clear();
            }
        }

        private static float s_nextLog;
    }
}
