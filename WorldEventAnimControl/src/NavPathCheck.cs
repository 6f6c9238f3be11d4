/*
 * Logs navigation diagnostics for enemies without changing the game, and only when a JSON config
 * next to the plugin assembly exists, is enabled and matches the active expedition's layout.
 * OnEnterLevel must run first. It loads that config into shared static state, dumps the course
 * nodes and portals of the configured main-layer zones, and measures NavMesh paths between the
 * configured point pairs. Tick then runs on a throttled interval and compares each awake enemy's
 * position with the one stored on the previous tick. When enemies far from every player have
 * barely moved, it logs them with Detail, player and node distance data, and the current portal
 * states, while Clear drops the config and stored positions, which stops Tick.
 */
using AIGraph;
using Agents;
using Enemies;
using GameData;
using HarmonyLib;
using LevelGeneration;
using Player;
using System.Text;
using System.Text.Json;
using UnityEngine;
using UnityEngine.AI;

namespace WorldEventAnimControl
{
    /// <summary>Diagnostics for enemies that get stuck on their way through the level, driven by
    /// a json file in the plugin's folder. Everything is logged, nothing is changed, and without
    /// the file nothing runs at all: it measures the NavMesh path on the whole mesh between
    /// configured points, prints which zones the level graph contains with their portals and
    /// doors, and lists awake enemies that do not move. Which level the numbers belong to, and
    /// which zones and points to use, all come from the file.</summary>
    internal static class NavPathCheck
    {
        /// <summary>
        /// One named pair of points to measure. From and To are read as x, y, z from their first
        /// three entries, and a pair with a null or shorter array is skipped.
        /// </summary>
        private class PathDef
        {
            public string Name { get; set; } = "";
            public float[]? From { get; set; }
            public float[]? To { get; set; }
        }

        /// <summary>
        /// Deserialized from the JSON file, with property names matched case-insensitively. An
        /// absent Enabled stays true, and a LevelLayout of 0 accepts any level.
        /// </summary>
        private class Config
        {
            public bool Enabled { get; set; } = true;
            public uint LevelLayout { get; set; }
            /// <summary>
            /// Zone aliases to inspect. Only main-layer zones whose alias is listed are used, so an
            /// empty list leaves the dumps and the enemy counts with nothing to show.
            /// </summary>
            public List<int> Zones { get; set; } = new();
            /// <summary>Seconds between two enemy count lines.</summary>
            public float Every { get; set; } = 10f;
            /// <summary>
            /// An enemy that is awake, on the level graph and not moved this many meters over
            /// <see cref="Every"/> seconds while no player is within 6 m is listed as stuck.
            /// </summary>
            public float StuckMeters { get; set; } = 1f;
            public List<PathDef> Paths { get; set; } = new();
        }

        /// <summary>
        /// Lets the file carry comments and trailing commas, which strict JSON parsing would
        /// reject.
        /// </summary>
        private static readonly JsonSerializerOptions s_json = new()
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Non-null only after OnEnterLevel accepted a config. Tick, Zones and PortalsNow depend on
        /// it, and any failure while loading sets it back to null so the periodic checks stay off.
        /// </summary>
        private static Config? s_cfg;
        /// <summary>
        /// Game time in seconds at which Tick does its next check.
        /// </summary>
        private static float s_next;
        /// <summary>
        /// Last position seen per living enemy, keyed by its Pointer, so movement can be measured
        /// between two ticks. Entries for enemies not seen on a tick are removed at the end of that
        /// tick.
        /// </summary>
        private static readonly Dictionary<IntPtr, Vector3> s_lastPos = new();
        /// <summary>
        /// Points into a WorldEventAnimControl subfolder next to the plugin assembly. If the
        /// directory name is null, the path becomes relative.
        /// </summary>
        private static string ConfigPath => Path.Combine(
            Path.GetDirectoryName(typeof(NavPathCheck).Assembly.Location) ?? "",
            "WorldEventAnimControl", "NavPathCheck.json");

        /// <summary>
        /// Turns the checks off until the next successful OnEnterLevel, and forgets stored
        /// positions so no old position is compared with a new one.
        /// </summary>
        public static void Clear()
        {
            s_cfg = null;
            s_lastPos.Clear();
        }

        /// <summary>Compact vector for the log lines.</summary>
        private static string V(Vector3 v) => $"({v.x:F1},{v.y:F1},{v.z:F1})";

        /// <summary>The interesting part of a node name, e.g. "... Area A ..." to "Area A";
        /// a null or empty name gives "?".</summary>
        private static string Short(string n)
        {
            if (string.IsNullOrEmpty(n)) return "?";
            int i = n.IndexOf("Area ");
            // Takes "Area " plus the one character after it. For "Tunnel Area C_01" the index is 7
            // and the result is "Area C". When "Area " is absent, or ends the name with nothing
            // after it, the whole name is returned.
            return i < 0 || i + 6 > n.Length ? n : n.Substring(i, 6);
        }

        /// <summary>
        /// Yields the configured main-layer zones of the current floor, or nothing when no floor
        /// exists. It requires s_cfg to be set because the alias filter reads it, and every caller
        /// runs only after s_cfg was assigned.
        /// </summary>
        private static IEnumerable<LG_Zone> Zones()
        {
            LG_Floor floor = Builder.CurrentFloor;
            if (floor == null || floor.allZones == null) yield break;
            foreach (LG_Zone zone in floor.allZones)
                if (zone != null && zone.Layer != null && zone.Layer.m_type == LG_LayerType.MainLayer
                    && s_cfg!.Zones.Contains(zone.Alias))
                    yield return zone;
        }

        /// <summary>Reads the config for the level that was just entered, dumps the graph and
        /// measures the paths once. Resets the periodic state too. Never throws into the game,
        /// a broken config only results in a log line.</summary>
        public static void OnEnterLevel()
        {
            // State is reset before anything can fail, so a missing, disabled or mismatched config
            // leaves Tick inactive.
            s_cfg = null;
            s_lastPos.Clear();
            // Describes the course node within 2 m of a point as zone alias and area. It gives "-"
            // when none is found and "?" when the lookup throws, so a bad point never breaks a
            // path line.
            string area(Vector3 point)
            {
                try
                {
                    return AIG_CourseNode.TryGetCourseNode(eDimensionIndex.Reality, point, 2f, out var gn)
                        && gn != null ? $"ZONE {gn.m_zone?.Alias} {Short(gn.m_area?.name)}" : "-";
                }
                catch { return "?"; }
            }
            try
            {
                // Without the file the whole feature stays off for this level.
                if (!File.Exists(ConfigPath)) return;
                Config? cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                ExpeditionInTierData expedition = RundownManager.ActiveExpedition;
                // A LevelLayout of 0 accepts any expedition; any other value must equal the active
                // expedition's layout id, otherwise nothing is logged.
                if (cfg == null || !cfg.Enabled || expedition == null
                    || (cfg.LevelLayout != 0 && cfg.LevelLayout != expedition.LevelLayoutData)) return;
                s_cfg = cfg;
                // The first enemy check is at least 2 seconds away, because an Every of 2 or less
                // is raised to 2.
                s_next = Time.time + Mathf.Max(2f, cfg.Every);
                // Graph dump: every node, its portals, which door status and where the portal is
                foreach (LG_Zone zone in Zones())
                    if (zone.m_courseNodes != null)
                        foreach (var node in zone.m_courseNodes)
                        {
                            if (node == null) continue;
                            var line = new StringBuilder();
                            // cluster tells whether the node has a node cluster, and NONE marks a
                            // node without one.
                            line.Append($"NAVCHECK ZONE {zone.Alias} {Short(node.m_area?.name)}: cluster {(node.m_nodeCluster != null ? "ok" : "NONE")}, portals");
                            if (node.m_portals != null)
                                foreach (var portal in node.m_portals)
                                {
                                    if (portal == null) continue;
                                    // A portal joins two nodes, and comparing Pointers picks the
                                    // end that is not this node. If m_nodeA is null, the far side
                                    // prints as "?".
                                    var other = portal.m_nodeA != null && portal.m_nodeA.Pointer == node.Pointer ? portal.m_nodeB : portal.m_nodeA;
                                    string door = "-";
                                    try
                                    {
                                        if (portal.m_door != null)
                                        {
                                            // TryCast gives null for the wrong type, so a weak
                                            // door and a security door are told apart by which
                                            // cast succeeds. Any other door shows just "door", and
                                            // an exception during the check shows "?".
                                            var weak = portal.m_door.TryCast<LG_WeakDoor>();
                                            var sec = portal.m_door.TryCast<LG_SecurityDoor>();
                                            door = weak != null ? $"weak {weak.LastStatus}" : sec != null ? $"security {sec.LastStatus}" : "door";
                                        }
                                    }
                                    catch { door = "?"; }
                                    string to = other == null ? "?" : $"ZONE {other.m_zone?.Alias} {Short(other.m_area?.name)}";
                                    // Each portal appends one bracketed entry with its far node,
                                    // traversability, door, position and the node counts from
                                    // PortalNodes, giving one log line per course node.
                                    line.Append($" [-> {to} traversable {portal.IsTraversable} door {door} at {(portal.m_hasPosition ? V(portal.m_position) : "?")} {PortalNodes(portal)}]");
                                }
                            EntryPoint.L.LogInfo(line.ToString());
                        }
                foreach (PathDef path in cfg.Paths)
                {
                    // Incomplete entries are skipped without a log line, and coordinates beyond
                    // the third are ignored.
                    if (path == null || path.From == null || path.To == null || path.From.Length < 3 || path.To.Length < 3) continue;
                    Vector3 a = new(path.From[0], path.From[1], path.From[2]);
                    Vector3 b = new(path.To[0], path.To[1], path.To[2]);
                    string result;
                    try
                    {
                        // Both ends are snapped to the nearest NavMesh point within 3 m. If either
                        // end finds no hit, no path is requested.
                        bool sa = NavMesh.SamplePosition(a, out NavMeshHit ha, 3f, NavMesh.AllAreas);
                        bool sb = NavMesh.SamplePosition(b, out NavMeshHit hb, 3f, NavMesh.AllAreas);
                        if (!sa || !sb) result = $"start on NavMesh {sa}, end on NavMesh {sb} - no path";
                        else
                        {
                            NavMeshPath p = new();
                            // The search covers all area types. A false return is reported as
                            // FAILED instead of the path status.
                            bool ok = NavMesh.CalculatePath(ha.position, hb.position, NavMesh.AllAreas, p);
                            var c = p.corners;
                            int n = c != null ? c.Length : 0;
                            float len = 0f;
                            // Path length is the sum of corner-to-corner segments: corners
                            // (0,0,0), (3,0,4), (3,0,10) give 5 + 6 = 11 m. Fewer than two corners
                            // give 0.
                            for (int i = 1; i < n; i++) len += (c[i] - c[i - 1]).magnitude;
                            // The last corner is where the computed path ends. With no corners,
                            // the snapped start is used as the end.
                            Vector3 end = n > 0 ? c[n - 1] : ha.position;
                            // The gap between that end and the snapped target shows how far the
                            // path falls short of reaching it.
                            result = $"{(ok ? p.status.ToString() : "FAILED")}, {n} corners, {len:F1} m, start {V(ha.position)} {area(ha.position)}, end {V(end)} {area(end)}, {(end - hb.position).magnitude:F1} m short of the target {V(hb.position)} {area(hb.position)}";
                            // Corner positions are listed only when the path is not complete, to
                            // show where it stops.
                            if (p.status != NavMeshPathStatus.PathComplete && n > 0)
                                result += " | corners " + string.Join(" ", Enumerable.Range(0, n).Select(i => V(c[i])));
                        }
                    }
                    catch (Exception exp) { result = "failed: " + exp.Message; }
                    EntryPoint.L.LogInfo($"NAVCHECK path '{path.Name}': {result}");
                }
            }
            catch (Exception e)
            {
                // A read, parse or query failure is logged as a warning and disables the periodic
                // checks for this level, even if s_cfg was already assigned.
                EntryPoint.L.LogWarning("NAVCHECK: " + e.Message);
                s_cfg = null;
            }
        }

        /// <summary>Everything known at this instant about one enemy: its behaviour and
        /// locomotion state, where its course navigation points it, whether the NavMesh reaches
        /// those points, what stands between it and the portal, and its NavMeshAgent.</summary>
        private static string Detail(Enemies.EnemyAgent e, Vector3 pos)
        {
            // Parts are appended in order: id and position, behaviour and locomotion, course
            // navigation with path checks to its two points, level rays toward the portal point,
            // and the NavMeshAgent. Each part sits in its own try block, so one failing read only
            // drops that part.
            var r = new StringBuilder();
            r.Append($"{e.EnemyDataID} at {V(pos)}");
            try { r.Append($" behaviour {e.AI.m_behaviour.m_currentStateName}"); } catch { }
            try { r.Append($" loco {e.Locomotion.CurrentStateEnum}"); } catch { }
            try
            {
                var nav = e.AI.m_courseNavigation;
                if (nav != null)
                {
                    r.Append($" | nav mode {nav.m_navigationalMode}, node {Short(nav.m_courseNode?.m_area?.name)} (zone {nav.m_courseNode?.m_zone?.Alias})");
                    r.Append($", next {Short(nav.m_navNode?.m_area?.name)}, portal {(nav.m_hasNavPortal && nav.m_navPortal != null ? (nav.m_navPortal.m_hasPosition ? V(nav.m_navPortal.m_position) : "?") + " traversable " + nav.m_navPortal.IsTraversable : "none")}");
                    r.Append($", on-portal point {V(nav.m_onPortalPosition)}, inside-node point {V(nav.m_insideNavNodePosition)}, same node as player {nav.m_isInSameNodeAsPlayer}, target player {nav.m_targetPlayerID}");
                    // Both course navigation goals are tested the same way: the enemy and the goal
                    // are each snapped to the NavMesh within 2 m, then a path is computed between
                    // them.
                    foreach ((string label, Vector3 goal) in new[] { ("on-portal", nav.m_onPortalPosition), ("inside-node", nav.m_insideNavNodePosition) })
                    {
                        try
                        {
                            // If the enemy itself is more than 2 m from the NavMesh, that goal
                            // cannot be measured, and continue moves on to the next goal.
                            if (!NavMesh.SamplePosition(pos, out NavMeshHit sp, 2f, NavMesh.AllAreas))
                            {
                                r.Append($" | {label}: enemy not on NavMesh");
                                continue;
                            }
                            if (!NavMesh.SamplePosition(goal, out NavMeshHit sg, 2f, NavMesh.AllAreas))
                            {
                                r.Append($" | {label}: point not on NavMesh (2 m)");
                                continue;
                            }
                            NavMeshPath p = new();
                            NavMesh.CalculatePath(sp.position, sg.position, NavMesh.AllAreas, p);
                            var c = p.corners;
                            int n = c != null ? c.Length : 0;
                            Vector3 end = n > 0 ? c[n - 1] : sp.position;
                            // "short" is the gap between the path's last corner and the snapped
                            // goal. "snapped" is how far snapping moved the goal, so a large value
                            // means the goal lies off the NavMesh.
                            r.Append($" | {label}: {p.status}, {n} corners, end {(end - sg.position).magnitude:F1} m short, point snapped {(sg.position - goal).magnitude:F1} m");
                        }
                        catch (Exception z) { r.Append($" | {label}: {z.Message}"); }
                    }
                }
            }
            catch (Exception k) { r.Append(" | nav ? " + k.Message); }
            // Is the route forward even open from where the enemy stands?
            try
            {
                var nav = e.AI.m_courseNavigation;
                if (nav != null)
                {
                    // Horizontal direction to the on-portal point. y is zeroed so the rays run
                    // level from the enemy's position.
                    var d = nav.m_onPortalPosition - pos;
                    d.y = 0;
                    float len = d.magnitude;
                    // Rays are cast only when the portal point is between 0.3 m and 12 m away
                    // horizontally.
                    if (len > 0.3f && len < 12f)
                    {
                        d /= len;
                        foreach (float h in new[] { 0.3f, 1f, 1.7f })
                        {
                            // Three level rays are cast at 0.3, 1 and 1.7 m above the enemy, each
                            // 1.5 m longer than the distance, against every layer and including
                            // triggers. For a point 10 m away they reach 11.5 m.
                            var hits = Physics.RaycastAll(pos + Vector3.up * h, d, len + 1.5f, -1, QueryTriggerInteraction.Collide);
                            var parts = new List<(float d, string s)>();
                            foreach (var hit in hits)
                            {
                                var col = hit.collider;
                                if (col == null) continue;
                                // Colliders belonging to the enemy's own hierarchy are dropped.
                                try { if (col.transform.IsChildOf(e.transform)) continue; } catch { }
                                string name = col.name;
                                try
                                {
                                    var pr = col.transform.parent;
                                    // Prefixes up to three ancestor names, as in
                                    // Room/Door/Frame/Collider, so the object can be located in
                                    // the scene.
                                    for (int i = 0; i < 3 && pr != null; i++, pr = pr.parent) name = pr.name + "/" + name;
                                }
                                catch { }
                                parts.Add((hit.distance, $"{hit.distance:F1} m '{name}' layer {col.gameObject.layer}{(col.isTrigger ? " trigger" : "")}"));
                            }
                            // RaycastAll does not order its hits, so they are sorted by distance
                            // and the four nearest are printed.
                            parts.Sort((x, y) => x.d.CompareTo(y.d));
                            r.Append($" | ray h {h:0.#}: {(parts.Count == 0 ? "nothing" : string.Join("; ", parts.Take(4).Select(x => x.s)))}");
                        }
                    }
                }
            }
            catch (Exception k) { r.Append(" | ray ? " + k.Message); }
            try
            {
                // Inactive children are searched too, so an agent on a disabled object still shows
                // up.
                NavMeshAgent ag = e.GetComponentInChildren<NavMeshAgent>(true);
                // isStopped is read only when the agent is on the NavMesh, since Unity reports an
                // error for it otherwise.
                if (ag != null)
                    r.Append($" | agent enabled {ag.enabled} onNavMesh {ag.isOnNavMesh} stopped {(ag.isOnNavMesh ? ag.isStopped.ToString() : "?")} hasPath {ag.hasPath} status {ag.pathStatus} dest {V(ag.destination)} vel {ag.velocity.magnitude:F2} next {V(ag.nextPosition)} radius {ag.radius:F2}");
                else r.Append(" | no NavMeshAgent");
            }
            catch (Exception k) { r.Append(" | agent ? " + k.Message); }
            return r.ToString();
        }

        /// <summary>The nodes known on the A side and the B side of a portal, and the state of
        /// its gate.</summary>
        private static string PortalNodes(AIG_CoursePortal p)
        {
            try
            {
                // Counts of nodes on each side. "null" tells an absent list apart from an empty
                // one.
                string a = p.aNodes == null ? "null" : p.aNodes.Count.ToString();
                string b = p.bNodes == null ? "null" : p.bNodes.Count.ToString();
                string gate = "-";
                try
                {
                    var g = p.m_gate;
                    // The gate's node box is shown as on, OFF or none, together with its size.
                    if (g != null) gate = $"gate nodes {(g.m_nodes == null ? "null" : g.m_nodes.Count.ToString())} collected {g.m_nodesCollected} traversable {g.m_isTraversable} node box {(g.m_nodeCollider != null ? (g.m_nodeCollider.enabled ? "on" : "OFF") + " size " + V(g.m_nodeCollider.size) : "none")}";
                }
                catch { gate = "gate ?"; }
                return $"portal nodes checked {p.checkedForNodes} has {p.hasNodes} A {a} B {b}, {gate}";
            }
            catch (Exception e) { return "portal nodes ? " + e.Message; }
        }

        /// <summary>Every portal in the graph and whether it is traversable, called when stuck
        /// enemies were listed.</summary>
        private static string PortalsNow()
        {
            var line = new System.Text.StringBuilder();
            try
            {
                // Each portal is printed only from the node that is its m_nodeA, so a portal seen
                // from both sides appears once. A portal whose A node lies outside the configured
                // zones is not printed.
                foreach (LG_Zone zone in Zones())
                    if (zone.m_courseNodes != null)
                        foreach (var node in zone.m_courseNodes)
                            if (node?.m_portals != null)
                                foreach (var portal in node.m_portals)
                                    if (portal != null && portal.m_nodeA != null && portal.m_nodeA.Pointer == node.Pointer)
                                    {
                                        string door = "-";
                                        try
                                        {
                                            if (portal.m_door != null)
                                            {
                                                var w = portal.m_door.TryCast<LG_WeakDoor>();
                                                var s = portal.m_door.TryCast<LG_SecurityDoor>();
                                                door = w != null ? $"weak {w.LastStatus}" : s != null ? $"security {s.LastStatus}" : "door";
                                            }
                                        }
                                        catch { door = "?"; }
                                        // All entries go into one space-separated string for a
                                        // single log line.
                                        line.Append($"[{Short(portal.m_nodeA.m_area?.name)} <-> ZONE {portal.m_nodeB?.m_zone?.Alias} {Short(portal.m_nodeB?.m_area?.name)} traversable {portal.IsTraversable} door {door} {PortalNodes(portal)}] ");
                                    }
            }
            catch (Exception e) { line.Append("? " + e.Message); }
            return line.ToString();
        }

        internal static void Tick()
        {
            // Does nothing until OnEnterLevel accepted a config, and runs at most once per
            // interval.
            if (s_cfg == null || Time.time < s_next) return;
            // The next slot is set before the work, so a tick that throws still waits a full
            // interval before the next try.
            s_next = Time.time + Mathf.Max(2f, s_cfg.Every);
            try
            {
                List<Vector3> players = new();
                var pl = PlayerManager.PlayerAgentsInLevel;
                if (pl != null)
                    for (int i = 0; i < pl.Count; i++)
                    {
                        PlayerAgent? pa = pl[i];
                        // Only living players count as nearby in the stuck test.
                        if (pa != null && pa.Alive) players.Add(pa.Position);
                    }
                var line = new StringBuilder();
                var stuck = new List<(string s, float d)>();
                int total = 0, awakeTotal = 0;
                var stuckDetail = new List<string>();
                // Collects every living enemy seen this tick, and is used afterwards to prune
                // s_lastPos.
                HashSet<IntPtr> seen = new();
                foreach (LG_Zone zone in Zones())
                    if (zone.m_courseNodes != null)
                        foreach (var node in zone.m_courseNodes)
                        {
                            var list = node?.m_enemiesInNode;
                            if (list == null || list.Count == 0) continue;
                            int alive = 0, awake = 0;
                            for (int i = 0; i < list.Count; i++)
                            {
                                Enemies.EnemyAgent? e = list[i];
                                if (e == null) continue;
                                bool isAlive = false;
                                try { isAlive = e.Alive; } catch { }
                                // Dead enemies are neither counted nor kept in s_lastPos.
                                if (!isAlive) continue;
                                alive++;
                                seen.Add(e.Pointer);
                                bool isAwake = false;
                                try { isAwake = e.AI != null && e.AI.Mode == AgentMode.Agressive; } catch { }
                                // Enemies that are not aggressive only get their position stored.
                                // On the first tick after waking, they are compared with where
                                // they were on the tick before.
                                if (!isAwake) { s_lastPos[e.Pointer] = e.Position; continue; }
                                awake++;
                                Vector3 pos = e.Position;
                                // An enemy with no stored position is only recorded on this tick,
                                // because a stuck verdict needs two samples.
                                if (s_lastPos.TryGetValue(e.Pointer, out Vector3 last))
                                {
                                    Vector3 move = pos - last;
                                    // Movement is the straight distance between the two samples,
                                    // height included. With StuckMeters 1, an enemy that moved 0.8
                                    // m during the interval counts as not moving.
                                    if (move.magnitude < s_cfg.StuckMeters)
                                    {
                                        // With no living player the distance is -1, which fails
                                        // the 6 m test, so no enemy is listed as stuck then.
                                        float playerDist = players.Count > 0 ? players.Min(pp => (pp - pos).magnitude) : -1f;
                                        if (playerDist > 6f)
                                        {
                                            stuck.Add(($"{e.EnemyDataID} {V(pos)} {Short(node.m_area?.name)} player {playerDist:F0} m", playerDist));
                                            // Full details are built for at most four stuck
                                            // enemies per tick, in the order they are found.
                                            if (stuckDetail.Count < 4) stuckDetail.Add(Detail(e, pos));
                                        }
                                    }
                                }
                                // The position is stored on every tick, so each check compares
                                // only with the previous tick.
                                s_lastPos[e.Pointer] = pos;
                            }
                            total += alive;
                            awakeTotal += awake;
                            // One entry per occupied node: its area, living enemies and how many
                            // of them are awake.
                            line.Append($" {Short(node.m_area?.name)} {alive} ({awake} awake)");
                        }
                // Drop enemies that died or were removed
                foreach (IntPtr k in s_lastPos.Keys.Where(k => !seen.Contains(k)).ToList()) s_lastPos.Remove(k);
                // Every stuck entry is an awake enemy, so this returns exactly when no counted
                // enemy is awake.
                if (awakeTotal == 0 && stuck.Count == 0) return;
                // Stuck entries are ordered by distance to the nearest player, nearest first, and
                // cut to twelve.
                EntryPoint.L.LogInfo($"NAVCHECK enemies in ZONE {string.Join(",", s_cfg.Zones)}: {total} ({awakeTotal} awake) -{line} | not moved {s_cfg.StuckMeters:0.#} m in {s_cfg.Every:0} s while awake and > 6 m from a player: {stuck.Count}" + (stuck.Count > 0 ? " -> " + string.Join(" | ", stuck.OrderBy(s => s.d).Take(12).Select(s => s.s)) : ""));
                foreach (var sd in stuckDetail) EntryPoint.L.LogInfo("NAVCHECK stuck detail: " + sd);
                try
                {
                    // Where the players are on the level graph, and how far each node is from a player.
                    var pinfo = new StringBuilder("NAVCHECK players:");
                    // Downed players are listed too, marked "down", unlike the living-only list
                    // used for the stuck test.
                    if (pl != null)
                        for (int i = 0; i < pl.Count; i++)
                        {
                            PlayerAgent? pa = pl[i];
                            if (pa == null) continue;
                            string nz = "?";
                            try { nz = $"ZONE {pa.CourseNode?.m_zone?.Alias} {Short(pa.CourseNode?.m_area?.name)}"; } catch { }
                            string extra = "?";
                            try
                            {
                                extra = $" good {V(pa.m_goodPosition)} nav {V(pa.m_navigationPosition)} goodNode {(pa.m_goodNode != null ? V(pa.m_goodNode.Position) : "null")} volume {(pa.m_goodNodeVolume != null ? pa.m_goodNodeVolume.name : "null")}";
                            }
                            catch { }
                            pinfo.Append($" [{pa.PlayerName} {V(pa.Position)} node {nz}{extra}{(pa.Alive ? "" : " down")}]");
                        }
                    pinfo.Append(" | node distance to a player:");
                    foreach (LG_Zone zone in Zones())
                        if (zone.m_courseNodes != null)
                            foreach (var node in zone.m_courseNodes)
                                if (node != null)
                                {
                                    string v = "?";
                                    // Each node's distance to a player as its player coverage
                                    // reports it, or "?" if that throws.
                                    try { v = node.m_playerCoverage.GetNodeDistanceToPlayer().ToString(); } catch { }
                                    pinfo.Append($" {Short(node.m_area?.name)} {v}");
                                }
                    EntryPoint.L.LogInfo(pinfo.ToString());
                    // Awake enemies close to the door at this position, with the target they hold.
                    Vector3 portal = new(32f, 0, 403.8f);
                    {
                        // A fixed world position. Awake enemies within 8 m of it are gathered from
                        // PerfExp.AllEnemies, and the three nearest are logged with Detail and
                        // their target.
                        var near = new List<(float d, Enemies.EnemyAgent e)>();
                        foreach (Enemies.EnemyAgent? e in PerfExp.AllEnemies())
                        {
                            try
                            {
                                // Only living, aggressive enemies with an AI are considered, and
                                // an enemy that throws while being checked is skipped.
                                if (e == null || !e.Alive || e.AI == null || e.AI.Mode != AgentMode.Agressive) continue;
                                float dist = (e.Position - portal).magnitude;
                                if (dist < 8f) near.Add((dist, e));
                            }
                            catch { }
                        }
                        near.Sort((a, b) => a.d.CompareTo(b.d));
                        foreach ((float dist, Enemies.EnemyAgent e) in near.Take(3))
                        {
                            string nz = "?";
                            try { nz = $"ZONE {e.CourseNode?.m_zone?.Alias} {Short(e.CourseNode?.m_area?.name)}"; } catch { }
                            string tg = "";
                            try
                            {
                                var t = e.AI.Target;
                                if (t != null) tg = $" | target {(t.m_agent != null ? t.m_agent.name : "null")} pos {V(t.m_position)} navPos {V(t.m_navigationPosition)} nodeDist {t.m_nodeDistance} offGraph {t.m_offGraphBuildup:F1}";
                                else tg = " | target null";
                            }
                            catch { }
                            // The course node here comes from the enemy itself, not from the node
                            // lists used for counting.
                            EntryPoint.L.LogInfo($"NAVCHECK near door ({dist:F1} m, registered in {nz}): " + Detail(e, e.Position) + tg);
                        }
                    }
                }
                catch (Exception e) { EntryPoint.L.LogWarning("NAVCHECK players: " + e.Message); }
                // The full portal state is added only on ticks that listed stuck enemies.
                if (stuck.Count > 0) EntryPoint.L.LogInfo("NAVCHECK portals now: " + PortalsNow());
            }
            catch (Exception e) { EntryPoint.L.LogWarning("NAVCHECK tick: " + e.Message); }
        }
    }
}
