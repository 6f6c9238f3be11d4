/*
 * Moves carry-item pickups to new spots according to rules read from a JSON file next to the
 * plugin assembly. Apply reads the rules, finds pickups in the active expedition whose item ID and
 * spawn-zone alias match, and hands each one to Move. Move builds a list of candidate spots,
 * either given in the rule or computed by FarthestPoints, and picks one from a hash of the item's
 * position and the session seed. It then rewrites the pickup's sync placement, transform and
 * culling node, and MoveSounds carries nearby sound objects along by the same offset. Only objects
 * that already exist when Apply runs are found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace WorldEventAnimControl;

/// <summary>
/// 스테이지에 놓인 아이템 위치를 바꾼다 (예: 목표 아이템 zone 13 → zone 5).
/// PickupRelocate.json 의 규칙 목록을 적용. 스테이지에 놓인 아이템 오브젝트를
/// 레벨 로드 후 직접 옮기고, 오브젝트 culling이 숨겨 버리지 않도록 culling 노드도 옮긴다.
/// </summary>
internal static class PickupRelocate
{
    /// <summary>
    /// Returns the first zone on the current floor with this alias whose layer is the main layer,
    /// or null if no floor is built yet or nothing matches.
    /// </summary>
    private static LevelGeneration.LG_Zone FindMainZone(int alias)
    {
        var floor = LevelGeneration.Builder.CurrentFloor;
        if (floor == null || floor.allZones == null) return null;
        foreach (var z in floor.allZones)
            if (z != null && z.Alias == alias && z.Layer != null &&
                z.Layer.m_type == LevelGeneration.LG_LayerType.MainLayer)
                return z;
        return null;
    }

    /// <summary>PickupRelocate.json 경로.</summary>
    private static string ConfigPath =>
        Path.Combine(Path.GetDirectoryName(typeof(PickupRelocate).Assembly.Location) ?? "",
            "WorldEventAnimControl", "PickupRelocate.json");

    public static void Apply()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return;
            // A missing file means nothing to do; any read or parse error falls to the catch below
            // and only logs.
            var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            var exp = RundownManager.ActiveExpedition;
            if (cfg == null || exp == null) return;

            foreach (var r in cfg.Rules)
            {
                // A LevelLayout of 0 matches every layout; otherwise it must equal the active
                // expedition's layout.
                if (r.LevelLayout != 0 && r.LevelLayout != exp.LevelLayoutData) continue;
                // The scene is searched again for each rule, so a pickup moved by one rule can
                // still match a later rule with the same item and zone.
                var objs = UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CarryItemPickup_Core>());
                foreach (var o in objs)
                {
                    var core = o.TryCast<CarryItemPickup_Core>();
                    if (core == null) continue;
                    if (core.ItemDataBlock == null ||
                        core.ItemDataBlock.persistentID != r.ItemID) continue;
                    {
                        // The zone test uses the alias of the zone the item spawned in, with no
                        // layer check, unlike FindMainZone.
                        var zone = core.SpawnNode?.m_zone;
                        if (zone == null || zone.Alias != r.Zone) continue;
                        Move(core, r);
                    }
                }
            }
        }
        catch (Exception e)
        {
            EntryPoint.L.LogError($"PickupRelocate 실패: {e.Message}");
        }
    }

    /// <summary>
    /// 아이템을 규칙의 지점 중 하나로 옮긴다.
    /// Positions 가 있으면 직접 지정한 좌표, 없으면 AutoFarthest 개의 자동 지점
    /// (입구에서 먼 순). 고르는 지점은 세션 시드와 아이템 원래 위치로 정해진다.
    /// </summary>
    private static void Move(CarryItemPickup_Core core, Rule r)
    {
        // The original position is kept for the hash, the log and the sound offset, because the
        // transform is overwritten below.
        var origPos = core.transform.position;

        var spots = new List<Pos>();
        // Explicit positions take priority; AutoFarthest is used only when the list is null or
        // empty.
        if (r.Positions != null && r.Positions.Count > 0) spots.AddRange(r.Positions);
        else if (r.AutoFarthest > 0)
        {
            // With ToZone 0, spots are taken from the item's own spawn zone; the last argument
            // below is only the alias shown in the log.
            var zone = r.ToZone != 0 ? FindMainZone(r.ToZone) : core.SpawnNode.m_zone;
            if (zone == null)
            {
                EntryPoint.L.LogWarning($"PICKUPMOVE ZONE {r.ToZone} 를 못 찾음");
            }
            else
                spots.AddRange(FarthestPoints(zone, r.AutoFarthest, r.MinSpacing, r.ToZone != 0 ? r.ToZone : r.Zone));
        }
        if (spots.Count == 0)
        {
            EntryPoint.L.LogWarning($"PICKUPMOVE ZONE {r.Zone} item {r.ItemID} '{core.PublicName}' 원래 위치 {origPos.x:F2},{origPos.y:F2},{origPos.z:F2} (지점 없음 → 안 옮김)");
            return;
        }

        // 세션 시드가 같으면 같은 지점을 고른다.
        int sessionSeed = 0;
        // If the expedition data cannot be read, the seed stays 0 and the choice depends on
        // position alone.
        try { sessionSeed = RundownManager.GetActiveExpeditionData().sessionSeed; } catch { }
        // Coordinates are rounded to 0.1 units before mixing (x = 12.34 gives 123), so tiny float
        // differences in the spawn position do not change the chosen spot.
        int h = ((int)Math.Round(origPos.x * 10f) * 73856093)
              ^ ((int)Math.Round(origPos.y * 10f) * 19349663)
              ^ ((int)Math.Round(origPos.z * 10f) * 83492791)
              ^ (sessionSeed * unchecked((int)0x9E3779B1u));
        // The high bits are folded in, the value is multiplied and folded again, and it is cast to
        // uint so the modulo is never negative; with 3 spots h is 0, 1 or 2 and is logged as 1 to
        // 3.
        h = (int)(((uint)((h ^ (int)((uint)h >> 16)) * 0x45d9f3b) ^ ((uint)((h ^ (int)((uint)h >> 16)) * 0x45d9f3b) >> 16)) % (uint)spots.Count);
        EntryPoint.L.LogInfo($"PICKUPMOVE 지점 선택: 세션 시드 {sessionSeed} → {h + 1}/{spots.Count}");
        var pos = spots[h];
        var newPos = new Vector3(pos.x, pos.y, pos.z);
        // Only yaw is applied, so the item stays upright.
        var newRot = Quaternion.Euler(0f, pos.RotY, 0f);

        // 동기화 상태의 배치 위치도 새 위치로 바꾼다.
        var pickupSync = core.m_sync?.TryCast<LevelGeneration.LG_PickupItem_Sync>();
        if (pickupSync != null)
        {
            var st = pickupSync.GetCurrentState();
            st.placement.position = newPos;
            st.placement.rotation = newRot;
            pickupSync.SetCurrentState_NoSync(st);
        }

        core.transform.SetPositionAndRotation(newPos, newRot);
        try
        {
            var culler = core.ItemCuller;
            AIGraph.AIG_CourseNode node = null;
            // 새 위치의 코스 노드를 찾고, 없으면 SpawnNode 를 쓴다.
            if (!AIGraph.AIG_CourseNode.TryGetCourseNode(core.SpawnNode.m_dimension.DimensionIndex, newPos, 5f, out node) || node == null)
                node = core.SpawnNode;
            var newNode = node?.m_cullNode;
            if (culler != null && newNode != null)
            {
                // Re-registers the culler under the new node's cull node, so the item is not
                // hidden by culling that still uses the old area.
                culler.MoveToNode(newNode, newPos);
                culler.UpdateBounds();
            }
            else EntryPoint.L.LogWarning($"PICKUPMOVE 컬링 이동 못 함 (culler {(culler == null ? "없음" : "있음")}, node {(newNode == null ? "없음" : "있음")})");
        }
        catch (Exception e) { EntryPoint.L.LogError($"PICKUPMOVE 컬링 이동 실패: {e.Message}"); }

        MoveSounds(core, origPos, newPos);

        EntryPoint.L.LogInfo($"PICKUPMOVE ZONE {r.Zone}{(r.ToZone != 0 ? $" → ZONE {r.ToZone}" : "")} item {r.ItemID} '{core.PublicName}' {origPos.x:F2},{origPos.y:F2},{origPos.z:F2} → 지점 {h + 1}/{spots.Count} ({newPos.x:F2},{newPos.y:F2},{newPos.z:F2})");
    }

    /// <summary>
    /// 아이템 안이나 원래 위치 옆(1.5m 이내)에 있는 소리 오브젝트(CellSoundEmitter,
    /// SimpleSoundPlayer)를 새 위치로 옮기고 사운드 위치를 갱신한다.
    /// </summary>
    private static void MoveSounds(CarryItemPickup_Core core, Vector3 orig, Vector3 pos)
    {
        try
        {
            // Nearby sounds are moved by the same offset as the item, which keeps their position
            // relative to it.
            var delta = pos - orig;
            int found = 0;
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CellSoundEmitter>()))
            {
                var snd = o.TryCast<CellSoundEmitter>();
                if (snd == null) continue;
                // Children of the item already moved with its transform, so they only need their
                // sound position refreshed.
                bool inside = snd.transform.IsChildOf(core.transform);
                if (!inside)
                {
                    // Sounds not parented to the item are taken only if they sit within 1.5 units
                    // of the old position.
                    if (Vector3.Distance(snd.transform.position, orig) > 1.5f) continue;
                    snd.transform.position += delta;
                }
                var sp = snd.m_sound;
                if (sp != null) sp.UpdatePosition(snd.transform.position);
                found++;
                var sp2 = snd.transform.position;
                EntryPoint.L.LogInfo($"PICKUPMOVE 소리 '{snd.name}' ({(inside ? "아이템 안" : "아이템 옆, 같이 옮김")}, 사운드 {(sp == null ? "아직 없음" : "위치 갱신")}) → {sp2.x:F2},{sp2.y:F2},{sp2.z:F2}");
            }
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<SimpleSoundPlayer>()))
            {
                var snd = o.TryCast<SimpleSoundPlayer>();
                if (snd == null) continue;
                // Here a sound object that is a parent of the item also counts as inside and is
                // not shifted.
                bool inside = snd.transform.IsChildOf(core.transform) || core.transform.IsChildOf(snd.transform);
                if (!inside)
                {
                    if (Vector3.Distance(snd.transform.position, orig) > 1.5f) continue;
                    snd.transform.position += delta;
                }
                var sp = snd.m_sound;
                if (sp != null) sp.UpdatePosition(snd.transform.position);
                found++;
                var sp2 = snd.transform.position;
                EntryPoint.L.LogInfo($"PICKUPMOVE 소리 '{snd.name}' SimpleSoundPlayer ({(inside ? "아이템 안" : "아이템 옆, 같이 옮김")}, 사운드 {(sp == null ? "아직 없음" : "위치 갱신")}) → {sp2.x:F2},{sp2.y:F2},{sp2.z:F2}");
            }
            // found counts matches of both sound types.
            if (found == 0) EntryPoint.L.LogWarning($"PICKUPMOVE '{core.PublicName}' 옮길 소리(CellSoundEmitter) 없음");
        }
        catch (Exception e) { EntryPoint.L.LogError($"PICKUPMOVE 소리 이동 실패: {e.Message}"); }
    }

    /// <summary>
    /// 존의 코스 노드들에서 내비 지점(정문 지점 제외)을 모아 입구에서 먼 순으로,
    /// 지점 간 최소 간격 spacing 을 지키며 count 개까지 고른다.
    /// 각 지점은 입구 쪽을 바라보게 회전한다.
    /// </summary>
    private static List<Pos> FarthestPoints(LevelGeneration.LG_Zone zone, int count, float spacing, int alias)
    {
        var picked = new List<Pos>();
        if (zone == null) return picked;

        // The source gate's position is the entrance; without one, the zone centre stands in for
        // it.
        var entry = zone.m_sourceGate != null ? zone.m_sourceGate.transform.position : zone.CenterPosition;

        var list = new List<Vector3>();
        foreach (var courseNode in zone.m_courseNodes)
        {
            var cluster = courseNode?.m_nodeCluster;
            if (cluster == null) continue;
            // Reachable nodes are preferred, and each cluster falls back to all of its nodes when
            // that list is null or empty.
            var nodes = cluster.m_reachableNodes != null && cluster.m_reachableNodes.Count > 0
                ? cluster.m_reachableNodes : cluster.m_nodes;
            if (nodes == null) continue;
            for (int i = 0; i < nodes.Count; i++)
            {
                var n = nodes[i];
                // Nodes that belong to gates are excluded, so no spot lands in a doorway.
                if (n == null || n.BelongsToGate) continue;
                list.Add(n.Position);
            }
        }
        // 입구에서 먼 순
        list.Sort((a, b) => Vector3.Distance(b, entry).CompareTo(Vector3.Distance(a, entry)));
        // Greedy pick with spacing 8: if nodes lie 40, 38 and 30 units from the entrance and the
        // 38 one is 3 units from the 40 one, the result is 40 then 30.
        foreach (var p in list)
        {
            bool ok = true;
            foreach (var q in picked)
                if (Vector3.Distance(p, new Vector3(q.x, q.y, q.z)) < spacing) { ok = false; break; }
            if (!ok) continue;
            var dir = entry - p;
            dir.y = 0f;
            // Each spot faces the entrance on the horizontal plane; when the entrance is within
            // 0.1 units horizontally, the direction is too short and the yaw is 0.
            float rotY = dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir).eulerAngles.y : 0f;
            picked.Add(new Pos { x = p.x, y = p.y, z = p.z, RotY = rotY });
            if (picked.Count >= count) break;
        }
        EntryPoint.L.LogInfo($"PICKUPMOVE ZONE {alias} 자동 지점 {picked.Count}개 (내비 지점 {list.Count}개, 입구 {entry.x:F1},{entry.y:F1},{entry.z:F1}): " +
            string.Join(" / ", picked.ConvertAll(q => $"{q.x:F2},{q.y:F2},{q.z:F2} rotY {q.RotY:F0} (거리 {UnityEngine.Vector3.Distance(new UnityEngine.Vector3(q.x, q.y, q.z), entry):F1})")));
        return picked;
    }

    /// <summary>
    /// The JSON may contain comments and trailing commas, and property names match in any case, so
    /// "itemid" fills ItemID.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
    };

    private class Pos { public float x { get; set; } public float y { get; set; } public float z { get; set; } public float RotY { get; set; } }

    private class Rule
    {
        /// <summary>
        /// Compared with the active expedition's LevelLayoutData; 0 means any layout.
        /// </summary>
        public uint LevelLayout { get; set; }
        /// <summary>
        /// Alias of the zone the item must have spawned in.
        /// </summary>
        public int Zone { get; set; }
        /// <summary>
        /// Matched against the persistentID of the pickup's item datablock.
        /// </summary>
        public uint ItemID { get; set; }
        public List<Pos> Positions { get; set; } = new();
        public int AutoFarthest { get; set; } = 0; // >0 이면 위치 목록 대신 내비 지점 중 입구에서 먼 쪽
        public float MinSpacing { get; set; } = 8f; // 자동으로 고를 때 지점 간 최소 간격 (m)
        public int ToZone { get; set; } = 0; // 옮겨 갈 존 (0 이면 아이템 원래 존)
    }

    private class Config { public List<Rule> Rules { get; set; } = new(); }
}
