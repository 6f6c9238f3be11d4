/*
 * Writes a diagnostic dump of the current floor to the plugin log, with every line prefixed
 * "ZONEDUMP". For each zone it logs its areas (parent tile, size, coverage), then the first area's
 * tile transform, the entry gate transform, renderers that look like glass or windows, and spawned
 * terminal positions. The outer try keeps any failure inside Dump. The inner try around the
 * transform, glass and terminal section logs a zone's error and moves on to the next zone.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace WorldEventAnimControl;

// 진단 전용: 각 층 존 이름 + 소속 LG_Area 목록 로그.
internal static class ZoneAreaDump
{
    public static void Dump()
    {
        try
        {
            var floor = LevelGeneration.Builder.CurrentFloor;
            // With no current floor or zone list, nothing is logged at all.
            if (floor == null || floor.allZones == null) return;
            foreach (var zone in floor.allZones)
            {
                if (zone == null) continue;
                var names = new List<string>();
                if (zone.m_areas != null)
                    foreach (var area in zone.m_areas)
                    {
                        if (area == null) continue;
                        // The "(Clone)" suffix is removed, so a parent named "Tile(Clone)" logs as
                        // "Tile"; an area with no parent logs "?".
                        var parent = area.transform.parent != null ? area.transform.parent.name.Replace("(Clone)", "") : "?";
                        // Coverage stays -1 when GetCoverage throws, so the area still logs as
                        // "coverage -1.0" instead of being dropped.
                        float cov = -1f;
                        try { cov = area.GetCoverage(); } catch { }
                        names.Add($"{parent}/{area.name}(size {area.m_size}, coverage {cov:F1})");
                    }
                // A null Layer leaves the layer field empty in the message instead of throwing.
                EntryPoint.L.LogInfo($"ZONEDUMP {zone.AliasName} (layer {zone.Layer?.m_type}, local {zone.LocalIndex}): {string.Join(", ", names)}");
                // 좌표계 추정용: 최초 타일 부모(LG_Floor_Lock 등) 위치/회전, 입구 게이트 위치 (랜드마크 상대좌표 계산 근거)
                try
                {
                    if (zone.m_areas != null && zone.m_areas.Count > 0 && zone.m_areas[0] != null
                        && zone.m_areas[0].transform.parent != null)
                    {
                        // The parent of the first area is taken as the zone's tile; the checks
                        // above avoid an empty list or missing parent.
                        var tile = zone.m_areas[0].transform.parent;
                        EntryPoint.L.LogInfo($"ZONEDUMP {zone.AliasName} tile pos {tile.position.x:F3},{tile.position.y:F3},{tile.position.z:F3} rotY {tile.eulerAngles.y:F1}");
                    }
                    var gate = zone.m_sourceGate;
                    if (gate != null)
                        EntryPoint.L.LogInfo($"ZONEDUMP {zone.AliasName} entry gate pos {gate.transform.position.x:F3},{gate.transform.position.y:F3},{gate.transform.position.z:F3} rotY {gate.transform.eulerAngles.y:F1}");
                    if (zone.m_areas != null)
                        foreach (var area in zone.m_areas)
                        {
                            if (area == null) continue;
                            // Passing true includes inactive children, which is why both enabled
                            // and activeInHierarchy are logged.
                            foreach (var r in area.GetComponentsInChildren<Renderer>(true))
                            {
                                var mat = r?.sharedMaterial;
                                var sn = mat?.shader?.name ?? "";
                                // Shader names are matched case-sensitively on "Glass". Material
                                // and renderer names are lowercased first, so "Window_01" also
                                // matches.
                                bool isGlass = sn.Contains("Glass") || (mat?.name ?? "").ToLower().Contains("glass") || r.name.ToLower().Contains("glass") || r.name.ToLower().Contains("window");
                                if (!isGlass) continue;
                                var b = r.bounds;
                                EntryPoint.L.LogInfo($"ZONEDUMP {zone.AliasName} glass '{r.name}' mat '{mat?.name}' shader '{sn}' queue {mat?.renderQueue} enabled {r.enabled}/{r.gameObject.activeInHierarchy} center {b.center.x:F1},{b.center.y:F1},{b.center.z:F1} size {b.size.x:F1},{b.size.y:F1},{b.size.z:F1}");
                            }
                        }
                    var terms = zone.TerminalsSpawnedInZone;
                    if (terms != null)
                        for (int ti = 0; ti < terms.Count; ti++)
                        {
                            var term = terms[ti];
                            if (term == null) continue;
                            var tp = term.transform.position;
                            // Terminal positions use four decimals, while glass bounds use one.
                            EntryPoint.L.LogInfo($"ZONEDUMP {zone.AliasName} terminal[{ti}] {term.PublicName} pos {tp.x:F4},{tp.y:F4},{tp.z:F4} rotY {term.transform.eulerAngles.y:F1}");
                        }
                }
                catch (Exception ex) { EntryPoint.L.LogError($"ZONEDUMP 좌표 실패 {zone.AliasName}: {ex.Message}"); }
            }
        }
        catch (Exception ex) { EntryPoint.L.LogError($"ZONEDUMP 실패: {ex.Message}"); }
    }
}
