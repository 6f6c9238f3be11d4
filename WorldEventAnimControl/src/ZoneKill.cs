/*
 * A host-only cleanup started by a warden event. OnEvent takes a snapshot of the living aggressive
 * enemies outside the event's zone (zone alias equal to Count on the main layer) and queues them.
 * Tick, run every frame by ZoneKillTicker, kills up to two of them per call through
 * BridgeCollapse.KillOne. When the queue empties, a half-second timer starts, and any enemy that
 * survived the damage is then despawned. The queue, the killed list and the zone number are static
 * state shared by these calls.
 */
using System;
using System.Collections.Generic;
using Agents;
using Enemies;
using GameData;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace WorldEventAnimControl
{
    // =====================================================================
    //  이벤트 8674 KillAwakeOutsideZone - 방장만
    //  깨어 있는 적 가운데 Count 번 존(주 레이어) 밖에 있는 적을 죽인다.
    //  BridgeCollapse 의 낙하 뒤 정리처럼 프레임당 두 마리씩 죽이고, 0.5초 뒤에도 살아 있으면 없앤다.
    // =====================================================================
    internal static class ZoneKill
    {
        private const int KillPerFrame = 2;
        /// <summary>
        /// Enemies still to be killed, filled by OnEvent and drained by Tick. A new event clears
        /// it, so enemies that an earlier event queued but never reached are dropped.
        /// </summary>
        private static readonly Queue<EnemyAgent> s_queue = new Queue<EnemyAgent>();
        /// <summary>
        /// Enemies already hit by KillOne, kept so the timed pass can despawn any that are still
        /// alive. OnEvent does not clear it.
        /// </summary>
        private static readonly List<EnemyAgent> s_left = new List<EnemyAgent>();
        private static float s_checkAt;
        private static int s_killed;
        private static int s_zone = -1;

        public static void OnEvent(WardenObjectiveEventData e)
        {
            try
            {
                if (!SNet.IsMaster) return;
                s_queue.Clear();
                s_killed = 0;
                s_zone = e.Count;
                int kept = 0;
                foreach (EnemyAgent en in PerfExp.AllEnemies())
                {
                    if (en == null || !en.Alive || en.AI == null || en.AI.Mode != AgentMode.Agressive) continue;
                    if (InZone(en, e.Count)) { kept++; continue; }
                    s_queue.Enqueue(en);
                }
                EntryPoint.L.LogInfo($"ZONEKILL ZONE {e.Count} 밖 깨어 있는 적 {s_queue.Count}마리 정리 시작 (안쪽 {kept}마리는 그대로)");
            }
            catch (Exception ex) { EntryPoint.L.LogError($"ZONEKILL 이벤트 실패: {ex.Message}"); }
        }

        /// <summary>
        /// True only when the enemy's course node has a zone with this alias on the main layer. A
        /// missing node, zone or layer, or an exception, counts as outside, so that enemy is
        /// queued.
        /// </summary>
        private static bool InZone(EnemyAgent e, int alias)
        {
            try
            {
                LG_Zone zone = e.CourseNode?.m_zone;
                return zone != null && zone.Alias == alias && zone.Layer != null && zone.Layer.m_type == LG_LayerType.MainLayer;
            }
            catch { return false; }
        }

        public static void Tick()
        {
            if (s_queue.Count > 0)
            {
                PlayerAgent me = null;
                try { me = PlayerManager.GetLocalPlayerAgent(); } catch { }
                // At most KillPerFrame enemies per call. For example, 5 queued enemies take three
                // frames: 2, 2, then 1.
                for (int i = 0; i < KillPerFrame && s_queue.Count > 0; i++)
                {
                    EnemyAgent en = s_queue.Dequeue();
                    try
                    {
                        // Checked again at dequeue: the enemy may have died or walked into the zone since.
                        if (en == null || !en.Alive || InZone(en, s_zone)) continue;
                        BridgeCollapse.KillOne(en, me);
                        s_left.Add(en);
                        s_killed++;
                    }
                    catch { }
                }
                // The timer starts on the frame the queue empties. The return below it keeps the
                // despawn pass for a later frame, at least half a second on.
                if (s_queue.Count == 0)
                {
                    s_checkAt = Time.time + 0.5f;
                    EntryPoint.L.LogInfo($"ZONEKILL 적 {s_killed}마리 죽임");
                }
                return;
            }
            // 큐가 비고 0.5초 뒤, 피해로 안 죽은 적은 없앤다
            if (s_left.Count > 0 && Time.time >= s_checkAt)
            {
                int n = 0;
                foreach (EnemyAgent en in s_left)
                {
                    try { if (en != null && en.Alive) { en.m_replicator.Despawn(); n++; } }
                    catch { }
                }
                if (n > 0) EntryPoint.L.LogInfo($"ZONEKILL 안 죽은 적 {n}마리 제거");
                s_left.Clear();
            }
        }

        /// <summary>
        /// Empties both lists without despawning anyone; s_zone and s_checkAt keep their values.
        /// </summary>
        public static void Clear()
        {
            s_queue.Clear();
            s_left.Clear();
            s_killed = 0;
        }
    }

    // Drives ZoneKill.Tick every frame.
    internal class ZoneKillTicker : MonoBehaviour
    {
        public ZoneKillTicker(IntPtr ptr) : base(ptr) { }

        private void Update()
        {
            long t = Prof.Now();
            ZoneKill.Tick();
            Prof.Add("ZoneKill", t);
        }
    }
}
