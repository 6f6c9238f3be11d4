/*
 * Keeps the culling system's per-node light lists free of destroyed lights. Setup gathers the cull
 * nodes of every area on the current floor. LightListGuardTicker calls Tick every frame, but Tick
 * does real work only once per five seconds: it removes entries whose light or Unity light is
 * gone, and warns once about entries that look half-broken but are kept. Clear empties the node
 * list, so Tick returns at once until Setup runs again.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using LevelGeneration;
using UnityEngine;


namespace WorldEventAnimControl;

// 노드 조명 목록(C_Node.m_cLights)에서 죽은 조명(파괴됨)을 제거한다.
internal static class LightListGuard
{
    private static readonly List<CullingSystem.C_Node> s_nodes = new();
    /// <summary>
    /// Native pointers of lights already warned about, so each suspect light that is kept is
    /// reported only once; Clear empties it.
    /// </summary>
    private static readonly HashSet<IntPtr> s_reported = new();
    private static float s_nextScan;
    private static int s_removedTotal;

    public static void Setup()
    {
        s_nodes.Clear();
        s_removedTotal = 0;
        try
        {
            // Areas can share a cull node, so the native pointer decides uniqueness and each node
            // is scanned once per Tick.
            var seen = new HashSet<IntPtr>();
            foreach (var zone in Builder.CurrentFloor.allZones)
            {
                if (zone?.m_areas == null) continue;
                foreach (var area in zone.m_areas)
                {
                    var node = area?.m_courseNode?.m_cullNode;
                    if (node != null && seen.Add(node.Pointer))
                        s_nodes.Add(node);
                }
            }
            EntryPoint.L.LogInfo($"LightListGuard: 컬링 노드 {s_nodes.Count}개 감시");
        }
        catch (Exception e)
        {
            // A partially built list is dropped on failure, which leaves Tick idle instead of
            // scanning only some nodes.
            s_nodes.Clear();
            EntryPoint.L.LogError($"LightListGuard 설정 실패: {e.Message}");
        }
    }

    public static void Clear()
    {
        s_nodes.Clear();
        s_reported.Clear();
    }

    public static void Tick()
    {
        if (s_nodes.Count == 0 || Time.time < s_nextScan) return;
        s_nextScan = Time.time + 5f;
        try
        {
            foreach (var node in s_nodes)
            {
                var lights = node?.m_cLights;
                if (lights == null) continue;
                // Walks backward so RemoveAt only shifts entries already checked. With three
                // entries and index 1 broken, index 2 is seen first, then index 1 is removed, and
                // index 0 still sits at 0.
                for (var i = lights.Count - 1; i >= 0; i--)
                {
                    var cl = lights[i];
                    string why = null;
                    if (cl == null) why = "조명 자체가 파괴됨";
                    else if (cl.m_unityLight == null) why = "Unity Light 가 파괴됨";
                    if (why == null)
                    {
                        // 안 지우고 알림만 한다
                        if ((cl.gameObject == null || cl.m_clusterLight == null) && s_reported.Add(cl.Pointer))
                            EntryPoint.L.LogWarning($"LIGHTGUARD 확인 필요 (안 지움): gameObject {(cl.gameObject == null ? "없음" : cl.gameObject.name)}, clusterLight {(cl.m_clusterLight == null ? "없음" : "있음")}, spot {cl.m_isSpot}, static {cl.m_isStatic}, 노드 {node.CourseNode?.m_area?.name ?? "?"}");
                        continue;
                    }
                    lights.RemoveAt(i);
                    s_removedTotal++;
                    var area = node.CourseNode?.m_area;
                    var zone = area?.m_zone != null ? $"ZONE {area.m_zone.Alias}" : "ZONE ?";
                    EntryPoint.L.LogWarning($"LIGHTGUARD {zone} {area?.name ?? "?"} 노드 조명 목록에서 깨진 조명 제거 ({why}, index {i}, 누적 {s_removedTotal}) t={Time.time:F1}");
                }
            }
        }
        catch (Exception e)
        {
            EntryPoint.L.LogError($"LightListGuard 검사 실패: {e.Message}");
            s_nextScan = Time.time + 5f;
        }
    }
}

// 메인 스레드 주기 실행기
internal class LightListGuardTicker : MonoBehaviour
{
    public LightListGuardTicker(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        var t0 = Prof.Now();
        LightListGuard.Tick();
        Prof.Add("LightListGuard", t0);
    }
}
