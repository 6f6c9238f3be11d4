/*
 * Reassigns portal node lists and, optionally, hands aggressive enemies across same-zone portals.
 * PortalSideFixTicker.Update calls Tick every frame, but Tick works at most once per second and
 * only while the game state is InLevel. The config is read lazily once, after each Clear, and kept
 * only if it is enabled and its LevelLayout matches. Each pass walks the course nodes of
 * configured main-layer zones and their portals. On the master, HandOver runs on every pass for
 * every portal, while Fix runs at most once per portal because s_done records portals already
 * handled.
 */
using BepInEx.Logging;
using HarmonyLib;
using LevelGeneration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;
using AIGraph;
using SNetwork;
using GameData;
using Enemies;
using Agents;
using GTFO.API.Utilities;

namespace WorldEventAnimControl;

/// <summary>
/// 설정된 구역의 같은 구역 안 포털에 대해 aNodes / bNodes 목록을 다시 나눔:
/// 포털 축 (nodeA → nodeB, 수평) 위에서 포털 위치보다 앞쪽 노드는 bNodes, 뒤쪽은 aNodes.
/// 축에 아주 가까운 노드는 원래 목록을 따름.
/// 옮길 노드가 있고 두 목록이 모두 비지 않을 때만 목록을 바꿈.
/// </summary>
internal static class PortalSideFix
{
    /// <summary>
    /// LevelLayout 0 matches any expedition, and Zones holds zone aliases.
    /// </summary>
    private class Config
    {
        public bool Enabled { get; set; } = true;
        public uint LevelLayout { get; set; }
        public List<int> Zones { get; set; } = [];
        /// <summary>포털에서 이 거리(m) 안에 있는 적을 건너편 노드로 넘김; 0 은 끔.</summary>
        public float HandOver { get; set; }
    }

    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Null means no work this level; s_loaded keeps a missing or rejected file from being reread
    /// until Clear.
    /// </summary>
    private static Config s_cfg;
    private static bool s_loaded;
    /// <summary>
    /// Time.time before which Tick returns at once.
    /// </summary>
    private static float s_next;
    private static readonly HashSet<nint> s_done = [];
    /// <summary>
    /// Running total of hand-overs, logged no more than once per 10 seconds, with s_handLog holding
    /// the next allowed log time; Clear does not reset it.
    /// </summary>
    private static int s_handed;
    private static float s_handLog;

    private static string ConfigPath => Path.Combine(
        Path.GetDirectoryName(typeof(PortalSideFix).Assembly.Location) ?? "",
        "WorldEventAnimControl", "PortalSideFix.json");

    /// <summary>
    /// After this, the next in-level tick rereads the file and re-examines every portal.
    /// </summary>
    public static void Clear() { s_cfg = null; s_loaded = false; s_done.Clear(); }

    internal static void Tick()
    {
        if (Time.time < s_next) return;
        s_next = Time.time + 1f;
        try
        {
            // Checked before loading, so the config is only read once a level is running.
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel) return;
            if (!s_loaded)
            {
                s_loaded = true;
                s_cfg = null;
                if (File.Exists(ConfigPath))
                {
                    var c = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                    var cur = RundownManager.ActiveExpedition;
                    if (c != null && c.Enabled && cur != null && (c.LevelLayout == 0 || c.LevelLayout == cur.LevelLayoutData)) s_cfg = c;
                }
            }
            if (s_cfg == null) return;
            var floor = Builder.CurrentFloor;
            if (floor == null || floor.allZones == null) return;
            for (var zi = floor.allZones.GetEnumerator(); zi.MoveNext();)
            {
                var zone = zi.Current;
                if (zone == null || zone.Layer == null || zone.Layer.m_type != LG_LayerType.MainLayer) continue;
                if (!s_cfg.Zones.Contains(zone.Alias) || zone.m_courseNodes == null) continue;
                for (var ni = zone.m_courseNodes.GetEnumerator(); ni.MoveNext();)
                {
                    var cn = ni.Current;
                    if (cn?.m_portals == null) continue;
                    for (var pi = cn.m_portals.GetEnumerator(); pi.MoveNext();)
                    {
                        var port = pi.Current;
                        // HandOver does not depend on s_done, so enemy hand-over keeps running for
                        // portals that Fix has already handled.
                        if (port != null && s_cfg.HandOver > 0 && SNet.IsMaster) HandOver(cn, port);
                        // Portals whose nodes are not yet checked or positioned are not marked
                        // done, so they are retried on a later pass.
                        if (port == null || s_done.Contains(port.Pointer) || !port.checkedForNodes || port.m_nodeA == null || port.m_nodeB == null || !port.m_hasPosition) continue;
                        // 같은 구역 안의 포털만 고침
                        if (port.m_nodeA.m_zone == null || port.m_nodeB.m_zone == null || port.m_nodeA.m_zone.Pointer != port.m_nodeB.m_zone.Pointer) { s_done.Add(port.Pointer); continue; }
                        s_done.Add(port.Pointer);
                        Fix(port);
                    }
                }
            }
        }
        catch (Exception ex) { EntryPoint.L.LogWarning("PORTALFIX: " + ex.Message); s_next = Time.time + 10f; }
    }

    // cn 의 적 목록에 있지만 이미 건너편 노드로 길을 찾는 공격 상태 적 중 포털 가까이 있는 적을 건너편 노드에 등록함.
    private static void HandOver(AIG_CourseNode cn, AIG_CoursePortal p)
    {
        try
        {
            if (p.m_nodeA == null || p.m_nodeB == null || !p.m_hasPosition || !p.IsTraversable) { return; }
            if (p.m_nodeA.m_zone == null || p.m_nodeB.m_zone == null || p.m_nodeA.m_zone.Pointer != p.m_nodeB.m_zone.Pointer) { return; }
            // The node on the other side of the portal from cn.
            var far = p.m_nodeA.Pointer == cn.Pointer ? p.m_nodeB : p.m_nodeA;
            var enemies = cn.m_enemiesInNode;
            if (enemies == null || enemies.Count == 0) { return; }
            // Moves are collected first and applied after the scan of m_enemiesInNode has
            // finished.
            var mv = new List<EnemyAgent>();
            for (int i = 0; i < enemies.Count; i++)
            {
                var en = enemies[i];
                if (en == null) { continue; }
                try
                {
                    if (!en.Alive) { continue; }
                    if (en.AI == null || en.AI.Mode != AgentMode.Agressive) { continue; }
                    var cnav = en.AI.m_courseNavigation;
                    if (cnav == null || cnav.m_navNode == null || cnav.m_navNode.Pointer != far.Pointer) { continue; }
                    // For example, with HandOver 4 and an offset of (3, 1, 2) from the portal, |y|
                    // = 1 passes the 3 m height check and the horizontal length sqrt(13) ≈ 3.61 ≤
                    // 4, so the enemy moves.
                    var hv = en.Position - p.m_position;
                    if (Mathf.Abs(hv.y) > 3f) { continue; }
                    hv.y = 0;
                    if (hv.magnitude <= s_cfg.HandOver) { mv.Add(en); }
                }
                catch { }
            }
            foreach (var en in mv)
            {
                // Writing CourseNode registers the enemy with the far node, and the counter only
                // rises if that write succeeds.
                try { en.CourseNode = far; s_handed++; }
                catch { }
            }
            if (s_handed > 0 && Time.time >= s_handLog) { s_handLog = Time.time + 10f; EntryPoint.L.LogInfo($"PORTALFIX 통로 앞에서 맴도는 적을 건너편 구역으로 넘겨 등록: 지금까지 {s_handed}번"); }
        }
        catch (Exception ex) { EntryPoint.L.LogWarning("PORTALFIX 넘기기: " + ex.Message); }
    }

    private static void Fix(AIG_CoursePortal p)
    {
        var ls = p.aNodes;
        var rs = p.bNodes;
        if (ls == null || rs == null) { EntryPoint.L.LogInfo("PORTALFIX 포털 노드 목록 없음 - 건너뜀"); return; }
        // 포털 축 (nodeA → nodeB, 수평)
        var ax = p.m_nodeB.Position - p.m_nodeA.Position;
        ax.y = 0;
        // Ends less than 0.1 m apart horizontally give no usable axis, and the portal stays marked
        // done.
        if (ax.sqrMagnitude < 0.01f) { return; }
        ax.Normalize();
        // Each node is tagged with its original list, with aNodes as false and bNodes as true.
        var all = new List<(AIG_INode n, bool r)>();
        for (int i = 0; i < ls.Count; i++)
        {
            if (ls[i] != null) all.Add((ls[i], false));
        }
        for (int i = 0; i < rs.Count; i++)
        {
            if (rs[i] != null) all.Add((rs[i], true));
        }
        int movedToA = 0, movedToB = 0, L0 = ls.Count, R0 = rs.Count;
        var A = new List<AIG_INode>();
        var B = new List<AIG_INode>();
        var seen = new HashSet<nint>();
        foreach (var (n, isR) in all)
        {
            // A node found in both lists is judged once, using its aNodes tag.
            if (!seen.Add(n.Pointer)) { continue; }
            var dv = Vector3.Dot(n.Position - p.m_position, ax);
            // dv is the signed distance along the axis. Within 0.25 m the node keeps its side;
            // otherwise positive goes to B. For example, with the axis (1,0,0) and the portal at x
            // = 5, an aNodes node at x = 7 gives dv = 2 and moves to B, while a bNodes node at x =
            // 5.1 stays in B.
            if (Mathf.Abs(dv) < 0.25f ? isR : dv > 0)
            {
                // movedToB counts aNodes moved to B, and movedToA counts bNodes moved to A.
                B.Add(n); if (!isR) { movedToB++; }
            }
            else
            {
                A.Add(n); if (isR) { movedToA++; }
            }
        }
        // Area names are used only in the log lines.
        var za = p.m_nodeA.m_area != null ? p.m_nodeA.m_area.name : "?";
        var zb = p.m_nodeB.m_area != null ? p.m_nodeB.m_area.name : "?";
        // 옮길 노드가 없거나 한쪽이 비면 그대로 둠
        if (movedToA + movedToB == 0 || A.Count == 0 || B.Count == 0)
        {
            EntryPoint.L.LogInfo($"PORTALFIX ZONE {p.m_nodeA.m_zone.Alias} 포털 ({p.m_position.x:F1},{p.m_position.y:F1},{p.m_position.z:F1}) '{za}' {L0} / '{zb}' {R0}: 그대로 둠 (옮길 노드 {movedToA + movedToB}, 나눈 결과 {A.Count} / {B.Count})");
            return;
        }
        // The portal's own list objects are refilled in place rather than replaced.
        ls.Clear();
        for (int i = 0; i < A.Count; i++) { ls.Add(A[i]); }
        rs.Clear();
        for (int i = 0; i < B.Count; i++) { rs.Add(B[i]); }
        p.hasNodes = true;
        EntryPoint.L.LogInfo($"PORTALFIX ZONE {p.m_nodeA.m_zone.Alias} 포털 ({p.m_position.x:F1},{p.m_position.y:F1},{p.m_position.z:F1}) '{za}' {L0} -> {A.Count} / '{zb}' {R0} -> {B.Count} (반대쪽 목록에 있던 노드 {movedToA + movedToB}개를 제 쪽으로)");
    }
}

/// <summary>매 프레임 <see cref="PortalSideFix.Tick"/> 를 부름.</summary>
internal class PortalSideFixTicker : MonoBehaviour
{
    public PortalSideFixTicker(nint ptr) : base(ptr) { }

    private void Update()
    {
        PortalSideFix.Tick();
    }
}
