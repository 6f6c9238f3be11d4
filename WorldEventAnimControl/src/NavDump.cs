/*
 * Writes text files listing navigation node positions for selected main-layer zones of the current
 * floor. Dump reads a JSON config next to the assembly that lists zone aliases and a grid size. It
 * then walks each listed zone's course nodes and keeps at most one node per grid cell. It writes
 * one tab-separated file per zone under the BepInEx root. Any exception is caught and logged, so a
 * bad config or a missing floor only produces a log line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using LevelGeneration;
using AIGraph;
using UnityEngine;

namespace WorldEventAnimControl
{
    internal static class NavDump
    {
        private static string ConfigPath => Path.Combine(Path.GetDirectoryName(typeof(NavDump).Assembly.Location) ?? "", "WorldEventAnimControl", "NavDump.json");
        /// <summary>
        /// Comments and trailing commas are allowed and property names match in any case, so a
        /// hand-edited config still parses.
        /// </summary>
        private static readonly JsonSerializerOptions s_json = new() { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true };
        private class Config { public List<int> Zones { get; set; } = new(); public float Grid { get; set; } = 3f; }

        public static void Dump()
        {
            try
            {
                if (!File.Exists(ConfigPath)) return;
                var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                if (cfg == null || cfg.Zones.Count == 0) return;
                // The grid size is clamped to at least 0.5, so the cell division below never uses
                // a zero or negative size.
                float grid = Math.Max(0.5f, cfg.Grid);
                var floor = Builder.CurrentFloor;
                if (floor == null) return;

                foreach (var z in floor.allZones)
                {
                    if (z == null || z.Layer == null || z.Layer.m_type != LG_LayerType.MainLayer) continue;
                    if (!cfg.Zones.Contains(z.Alias)) continue;

                    var sb = new StringBuilder();
                    sb.AppendLine($"# {z.AliasName} nav points (grid {grid}m) - area x y z");
                    var seen = new HashSet<(int, int, int)>();
                    int written = 0;
                    foreach (var cn in z.m_courseNodes)
                    {
                        var cluster = cn?.m_nodeCluster;
                        if (cluster == null) continue;
                        string area = cn.m_area != null ? cn.m_area.name : "?";
                        // Reachable nodes are preferred, and the full node list is used only when
                        // that list is null or empty.
                        var nodes = (cluster.m_reachableNodes != null && cluster.m_reachableNodes.Count > 0) ? cluster.m_reachableNodes : cluster.m_nodes;
                        if (nodes == null) continue;
                        for (int i = 0; i < nodes.Count; i++)
                        {
                            var n = nodes[i]; if (n == null) continue;
                            if (n.BelongsToGate) continue; // exclude nodes that belong to gates
                            var p = n.Position;
                            // Vertical cells are a fixed 2 units tall whatever the grid size. With
                            // grid 3, points (4.0, 1.0, 7.5) and (5.9, 1.9, 8.9) both map to (1,
                            // 0, 2), so only the first is written.
                            var key = ((int)Math.Floor(p.x / grid), (int)Math.Floor(p.y / 2f), (int)Math.Floor(p.z / grid));
                            if (!seen.Add(key)) continue;
                            sb.AppendLine($"{area}\t{p.x:F2}\t{p.y:F2}\t{p.z:F2}");
                            written++;
                        }
                    }
                    // Each run overwrites the file for that zone alias.
                    string outPath = Path.Combine(BepInEx.Paths.BepInExRootPath, $"NavDump_ZONE_{z.Alias}.txt");
                    File.WriteAllText(outPath, sb.ToString());
                    EntryPoint.L.LogInfo($"NAVDUMP {z.AliasName}: 바닥 지점 {written}개 → {outPath}");
                }
            }
            catch (Exception e) { EntryPoint.L.LogError($"NAVDUMP 실패: {e.Message}"); }
        }
    }
}
