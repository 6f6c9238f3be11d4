/*
 * Loads door-opening rules from a JSON file next to the plugin. It then polls four times a second
 * for a live human player standing in each rule's zone and area. The first such player opens the
 * security door of the rule's door zone through the door's sync object, and that rule is dropped.
 * Setup belongs to a level whose expedition is known, since a non-zero LevelLayout that differs
 * from the active expedition's layout loads no rules. Clear empties the rules and resets the poll
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using LevelGeneration;
using Player;
using UnityEngine;

namespace WorldEventAnimControl
{
    // 플레이어가 정해 둔 구역(존 번호 + area 이름)에 처음 들어가면 DoorZone 번 존의 보안문을 연다.
    // 설정: 플러그인 폴더의 WorldEventAnimControl/AreaDoorOpen.json (AreaIntel 과 같은 조건 방식)
    internal static class AreaDoorOpen
    {
        /// <summary>
        /// Comments and trailing commas are accepted in the file, and property names match in any
        /// letter case.
        /// </summary>
        private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
        };
        private static string ConfigPath => Path.Combine(Path.GetDirectoryName(typeof(AreaDoorOpen).Assembly.Location) ?? "", "WorldEventAnimControl", "AreaDoorOpen.json");

        private class Config
        {
            /// <summary>
            /// Zero means the rules apply on every level layout.
            /// </summary>
            public uint LevelLayout { get; set; } = 0;
            public bool Enabled { get; set; } = true;
            public List<Rule> Rules { get; set; } = new List<Rule>();
        }
        private class Rule
        {
            public string Name { get; set; } = "";
            /// <summary>
            /// -1 means any zone, and an empty Area means any area; Setup drops a rule that leaves
            /// both open.
            /// </summary>
            public int Zone { get; set; } = -1;
            public string Area { get; set; } = "";
            public int DoorZone { get; set; } = -1;
        }

        private static readonly List<Rule> s_rules = new List<Rule>();
        /// <summary>
        /// Next Time.time at which Tick polls; Clear sets it to 0 so the first tick afterwards
        /// polls at once.
        /// </summary>
        private static float s_next;

        public static void Setup()
        {
            // Starting with Clear means a second Setup replaces the old rules instead of adding to
            // them.
            Clear();
            try
            {
                // A missing file leaves no rules, so Tick returns immediately.
                if (!File.Exists(ConfigPath)) return;
                var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                var exp = RundownManager.ActiveExpedition;
                if (cfg == null || !cfg.Enabled || exp == null
                    || (cfg.LevelLayout != 0 && cfg.LevelLayout != exp.LevelLayoutData)) return;
                foreach (var r in cfg.Rules)
                {
                    // Without a zone or area, every player would be inside at once.
                    if (r == null || r.DoorZone < 0 || (r.Zone < 0 && string.IsNullOrEmpty(r.Area)))
                    {
                        EntryPoint.L.LogWarning($"AREADOOR '{r?.Name}': 구역이나 문 존이 없음 - 안 씀");
                        continue;
                    }
                    s_rules.Add(r);
                }
                EntryPoint.L.LogInfo($"AREADOOR 준비: 진입 문 열기 {s_rules.Count}개");
            }
            catch (Exception ex) { EntryPoint.L.LogError($"AREADOOR 설정 읽기 실패: {ex.Message}"); s_rules.Clear(); }
        }

        public static void Clear() { s_rules.Clear(); s_next = 0f; }

        private static bool Inside(PlayerAgent p, Rule r)
        {
            var node = p.CourseNode;
            if (node == null) return false;
            // Zones match by Alias and only in the main layer, so a zone with the same alias in
            // another layer never counts.
            if (r.Zone >= 0)
            {
                var z = node.m_zone;
                if (z == null || z.Alias != r.Zone || z.Layer == null || z.Layer.m_type != LG_LayerType.MainLayer) return false;
            }
            // Area is a substring test on the area object's name, so a rule Area of "B" matches
            // every area whose name contains "B".
            return r.Area.Length == 0 || (node.m_area != null && node.m_area.gameObject.name.Contains(r.Area));
        }

        internal static void Tick()
        {
            if (s_rules.Count == 0 || Time.time < s_next) return;
            // s_next is set before the try, so the 0.25 s spacing holds even when a poll throws.
            s_next = Time.time + 0.25f;
            try
            {
                var players = PlayerManager.PlayerAgentsInLevel;
                if (players == null) return;
                // Walking the rules backwards lets RemoveAt drop the current rule without shifting
                // the rules still to visit.
                for (int i = s_rules.Count - 1; i >= 0; i--)
                {
                    var r = s_rules[i];
                    for (int k = 0; k < players.Count; k++)
                    {
                        var p = players[k];
                        if (p == null || p.Owner == null || p.Owner.IsBot || !p.Alive || !Inside(p, r)) continue;
                        // Each rule fires once, for the first live human player found inside.
                        s_rules.RemoveAt(i);
                        // The rule is removed before Open runs, so a door that fails to open or is
                        // missing is not tried again.
                        Open(r, p);
                        break;
                    }
                }
            }
            catch (Exception ex) { EntryPoint.L.LogWarning($"AREADOOR 갱신 실패: {ex.Message}"); }
        }

        private static void Open(Rule r, PlayerAgent p)
        {
            foreach (var z in Builder.CurrentFloor.allZones)
            {
                // DoorZone also matches by Alias in the main layer; the door taken is the one
                // spawned at that zone's source gate.
                if (z == null || z.Alias != r.DoorZone || z.Layer == null || z.Layer.m_type != LG_LayerType.MainLayer) continue;
                var door = z.m_sourceGate != null && z.m_sourceGate.SpawnedDoor != null
                    ? z.m_sourceGate.SpawnedDoor.TryCast<LG_SecurityDoor>() : null;
                // The search stops at the first matching zone even when it has no security door,
                // and the warning below is logged.
                if (door == null) break;
                door.m_sync.AttemptDoorInteraction(eDoorInteractionType.Open, 0f, 0f, door.transform.position, null);
                EntryPoint.L.LogInfo($"AREADOOR '{r.Name}': '{p.PlayerName}' 진입 - ZONE {r.DoorZone} 문 열기");
                return;
            }
            EntryPoint.L.LogWarning($"AREADOOR '{r.Name}': ZONE {r.DoorZone} 보안문 없음");
        }
    }
}
