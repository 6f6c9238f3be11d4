/*
 * Writes a one-shot diagnostic snapshot of the current floor to the BepInEx log, with every line
 * prefixed "BHDUMP". It first builds a map from each area's native pointer to its zone alias. It
 * then uses that map to label objects by the zone of their nearest parent LG_Area. It logs
 * bulkhead door controllers with their linked door keys and required key item, key item pickups
 * with their container and its ancestors, marker producers near one fixed point, and zone 10
 * containers. An exception in any section skips all later sections and logs a single error line.
 */
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using LevelGeneration;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace WorldEventAnimControl;

/// <summary>
/// 전 격벽 문짝(LG_BulkheadDoorController_Core)의 연결 문(m_connectedBulkheadDoors)과
/// 게이트 키(m_intUseKeyItem), 전 열쇠 아이템(KeyItemPickup_Core: 이름·아이템ID·구역·컨테이너),
/// 격벽 근처 배치 마커, 그리고 ZONE 10 컨테이너(LG_WeakResourceContainer) 좌표를 BepInEx 로그에 덤프한다.
/// </summary>
internal static class BulkheadDump
{
    /// <summary>
    /// Keys by the native Pointer rather than the managed wrapper, because wrappers returned later
    /// by GetComponentInParent need not be the same managed object. Null zones and areas are
    /// skipped. An area listed under two zones keeps the alias of the later zone.
    /// </summary>
    private static Dictionary<IntPtr, int> AreaZones()
    {
        var areaZone = new Dictionary<IntPtr, int>();
        foreach (var zone in Builder.CurrentFloor.allZones)
            if (zone?.m_areas != null)
                foreach (var area in zone.m_areas)
                    if (area != null) areaZone[area.Pointer] = zone.Alias;
        return areaZone;
    }

    private static string Zone(Component c, Dictionary<IntPtr, int> map)
    {
        var a = c.GetComponentInParent<LG_Area>();
        // Returns "ZONE ?" when there is no LG_Area above the component or its area is not in the
        // map. The "ZONE n" format is matched literally in the zone 10 filter below.
        return a != null && map.TryGetValue(a.Pointer, out int z) ? $"ZONE {z}" : "ZONE ?";
    }

    /// <summary>
    /// Only the Y Euler angle is printed, so pitch and roll are not shown.
    /// </summary>
    private static string Pose(Transform t)
        => $"pos {t.position.x:F3},{t.position.y:F3},{t.position.z:F3} rotY {t.eulerAngles.y:F1}";

    public static void Dump()
    {
        try
        {
            var areaZone = AreaZones();

            // ---- 전 격벽 문짝: 연결 문과 게이트 키 ----
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<LG_BulkheadDoorController_Core>()))
            {
                var c = o.TryCast<LG_BulkheadDoorController_Core>();
                if (c == null) continue;
                var links = new List<string>();
                // If enumerating the linked doors throws, the error is swallowed and the door is
                // still logged with whatever keys were collected before the failure.
                try
                {
                    if (c.m_connectedBulkheadDoors != null)
                        foreach (var kv in c.m_connectedBulkheadDoors)
                            links.Add(kv.Key.ToString());
                }
                catch { }
                // 0 stands for a door with no key item interaction component.
                uint key = c.m_intUseKeyItem != null ? c.m_intUseKeyItem.m_keyItemDatablockId : 0;
                EntryPoint.L.LogInfo($"BHDUMP DC {Zone(c, areaZone)} {Pose(c.transform)} needs key item {key} doors [{string.Join(",", links)}]");
            }

            // ---- 전 열쇠 아이템: 이름·아이템ID·구역·컨테이너 ----
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<KeyItemPickup_Core>()))
            {
                var kp = o.TryCast<KeyItemPickup_Core>();
                if (kp == null) continue;
                var holder = kp.GetComponentInParent<LG_WeakResourceContainer>();
                // Falls back to the GameObject name when there is no KeyItem or it has no public
                // name.
                string nm = kp.KeyItem?.PublicName ?? kp.name;
                EntryPoint.L.LogInfo($"BHDUMP KEY '{nm}' item {kp.KeyItem?.DataBlockID} spawnZone {kp.KeyItem?.SpawnZone?.Alias} {Pose(kp.transform)} container {(holder == null ? "none" : holder.name + " " + Pose(holder.transform))}");
                // 컨테이너의 부모 체인 덤프(배치 마커 여부 포함)
                if (holder != null)
                {
                    var ch = new List<string>();
                    Transform p = holder.transform.parent;
                    // Walks at most six ancestors, starting at the container's parent. Empty
                    // brackets mean that ancestor has no LG_MarkerProducer.
                    for (int d = 0; p != null && d < 6; d++, p = p.parent)
                        ch.Add($"{p.name}[{(p.GetComponent<LG_MarkerProducer>() != null ? "MarkerProducer" : "")}] {Pose(p)}");
                    EntryPoint.L.LogInfo($"BHDUMP KEY '{nm}' container parents: {string.Join(" <- ", ch)}");
                }
            }

            // ---- 보조: 격벽(0.013,1,233.77) 근처(수평 5 m, 수직 4 m 안)의 배치 마커·자식 이름 ----
            var cp = new Vector3(0.013f, 1f, 233.77f);
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<LG_MarkerProducer>()))
            {
                var mk = o.TryCast<LG_MarkerProducer>();
                if (mk == null) continue;
                var d = mk.transform.position - cp;
                // Keeps markers within 5 m in the XZ plane and 4 m vertically. Example: a marker
                // at (3, 1, 237.77) gives d = (2.987, 0, 4), horizontal ≈ 4.99, so it is kept.
                if (new Vector2(d.x, d.z).magnitude > 5f || Mathf.Abs(d.y) > 4f) continue;
                var ch = new List<string>();
                // Lists only the first six direct children.
                for (int i = 0; i < mk.transform.childCount && i < 6; i++) ch.Add(mk.transform.GetChild(i).name);
                EntryPoint.L.LogInfo($"BHDUMP NEARMARKER '{mk.name}' {Pose(mk.transform)} dist {new Vector2(d.x, d.z).magnitude:F2} children [{string.Join(", ", ch)}]");
            }

            // ---- ZONE 10 컨테이너 좌표 ----
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<LG_WeakResourceContainer>()))
            {
                var c = o.TryCast<LG_WeakResourceContainer>();
                if (c == null) continue;
                string zn = Zone(c, areaZone);
                // Relies on Zone returning exactly "ZONE 10". An unmapped container yields "ZONE
                // ?" and is skipped.
                if (zn != "ZONE 10") continue;
                EntryPoint.L.LogInfo($"BHDUMP CONTAINER {zn} '{c.name}' {Pose(c.transform)}");
            }
        }
        catch (Exception e)
        {
            // Only the message is logged, not the stack trace.
            EntryPoint.L.LogError($"BHDUMP 실패: {e.Message}");
        }
    }
}
