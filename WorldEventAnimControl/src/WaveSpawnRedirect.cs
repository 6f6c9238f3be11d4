/*
 * Moves survival-wave enemy spawn points according to rules in a JSON file, and can swap a wave
 * group's enemy population. Rules() loads the file, keeps the rules for the active level layout
 * and caches them. Postfixes on GetScoredSpawnPoint and its directional variant pass the chosen
 * point to Redirect. Redirect tries fixed points first, for outer waves only, then pinned zone,
 * rearmost, zone and area rules in file order. On master, a postfix on EnemyGroup.OnSpawn may
 * replace the group's population, while SpawnGroup's prefix and postfix bracket each group spawn
 * so a spawn type changed by PinFixed is put back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using HarmonyLib;
using UnityEngine;
using SNetwork;
using GameData;
using LevelGeneration;
using Enemies;

namespace WorldEventAnimControl;

// Config-driven redirection of survival wave spawn points.
// Rule families: fixed points (FixedAt), population mixing (MixPopulation), pinned spawn zone (SpawnAt),
// spawning behind the rearmost player (RearmostAreas), zone redirect (ToZones) and area redirect (Zone/FromArea/ToArea).
[HarmonyPatch]
internal static class WaveSpawnRedirect
{
    // --- Config ---------------------------------------------------------
    private static readonly JsonSerializerOptions s_json = new() { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Resolves to the plugin assembly's folder, then WorldEventAnimControl/WaveSpawnRedirect.json.
    /// </summary>
    private static string ConfigPath => Path.Combine(Path.GetDirectoryName(typeof(WaveSpawnRedirect).Assembly.Location) ?? "", "WorldEventAnimControl", "WaveSpawnRedirect.json");

    /// <summary>
    /// One JSON rule. The fields that are set decide its family. Redirect checks FixedAt first,
    /// then SpawnAtZone with SpawnAt, then RearmostAreas, then ToZones, and the area redirect last.
    /// </summary>
    private class Rule
    {
        // 0 = applies to all layouts / else restrict to this LevelLayout
        public uint LevelLayout { get; set; } = 0;
        // Area redirect: in zone Zone, a spawn in area FromArea is moved to area ToArea
        public int Zone { get; set; }
        /// <summary>
        /// IsArea matches this as the letter after "Area " in a course node's area name.
        /// </summary>
        public string FromArea { get; set; } = "";
        public string ToArea { get; set; } = "";
        // If non-empty, the rule only applies to these wave settings
        public List<uint> WaveSettings { get; set; } = new();
        // Pinned spawn: spawns falling into zone SpawnAtZone are moved to the node nearest one of the SpawnAt points [x,y,z]
        public int SpawnAtZone { get; set; } = 0;
        /// <summary>
        /// Each entry needs at least three floats. A null or shorter entry picked by PinSpawn makes
        /// that rule skip this spawn.
        /// </summary>
        public List<float[]> SpawnAt { get; set; } = new();
        // Fixed points: outer-wave spawns always go to one of these [x,y,z] points (taken in turn). Scatter = radius (m) around the point.
        public List<float[]> FixedAt { get; set; } = new();
        /// <summary>
        /// PinFixed clamps negative values to 0. At 0 the pool is just the single nearest node.
        /// </summary>
        public float Scatter { get; set; } = 2f;
        /// <summary>
        /// Only appended to log lines.
        /// </summary>
        public string Note { get; set; } = "";
        // Population mix: {"popId": chance}, rolled once per spawned wave group; the remaining chance keeps the original population.
        public Dictionary<string, float> MixPopulation { get; set; } = new();
        // Rearmost: spawn this many course-node hops away from the rearmost living player. 0 = disabled.
        public int RearmostAreas { get; set; } = 0;
        // Zone redirect: spawns outside ToZones (optionally only from FromZones) are moved into an open zone of ToZones
        public List<int> ToZones { get; set; } = new();
        /// <summary>
        /// Empty means a spawn from any zone outside ToZones may be moved.
        /// </summary>
        public List<int> FromZones { get; set; } = new();
        /// <summary>
        /// True when the population mix is the only thing set, judged by an empty FromArea and no
        /// other family. Redirect skips such rules because the mix happens in PostGroupOnSpawn. A
        /// rule that also sets another family still mixes there.
        /// </summary>
        public bool MixOnly() => MixPopulation is { Count: > 0 } && (FixedAt is not { Count: > 0 }) && RearmostAreas <= 0 && (ToZones is not { Count: > 0 }) && SpawnAtZone <= 0 && string.IsNullOrEmpty(FromArea);
    }

    /// <summary>
    /// Root JSON object. s_json lets property names match in any case and allows comments and
    /// trailing commas.
    /// </summary>
    private class Config { public List<Rule> Rules { get; set; } = new(); }

    /// <summary>
    /// Resolved form of one FixedAt point, built and cached by ResolveFixed. When Ok is false no
    /// node was found and Cn stays unset.
    /// </summary>
    private class FixedPoint
    {
        public AIGraph.AIG_CourseNode Cn = null!;
        public AIGraph.AIG_INode? Nearest;
        public Vector3 Want;
        public bool Ok;
        /// <summary>
        /// Scatter pool for PinFixed. Once Ok is set it holds at least the nearest node.
        /// </summary>
        public List<AIGraph.AIG_INode> Nodes = new();
    }

    /// <summary>
    /// Null means not yet loaded. s_layout records which layout the cached list was filtered for.
    /// </summary>
    private static List<Rule>? s_rules;
    private static uint s_layout;

    // Rules for the active level layout, reloaded when the layout changes (LevelLayout == 0 = all layouts).
    private static List<Rule> Rules()
    {
        // 0 when there is no active expedition.
        uint lay = RundownManager.ActiveExpedition?.LevelLayoutData ?? 0;
        // The file is read again only when the layout changes or after Clear nulls s_rules.
        if (s_rules != null && s_layout == lay) return s_rules;
        s_layout = lay;
        s_rules = new List<Rule>();
        // Area targets found under the previous rules are dropped with them.
        s_targetCache.Clear();
        // On a read or parse error the error is logged. The empty list stays cached for this
        // layout, so no rule acts until the next reload.
        try
        {
            if (File.Exists(ConfigPath))
            {
                var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                // LevelLayout 0 keeps a rule for every layout.
                if (cfg != null) foreach (var r in cfg.Rules) if (r.LevelLayout == 0 || r.LevelLayout == lay) s_rules.Add(r);
            }
        }
        catch (Exception ex) { EntryPoint.L.LogError($"WaveSpawnRedirect 설정 읽기 실패: {ex.Message}"); }
        return s_rules;
    }

    /// <summary>
    /// Puts back any spawn type left over from an earlier group. It then records the wave now
    /// spawning, so PinFixed changes that wave's spawn type only inside its own SpawnGroup call.
    /// </summary>
    [HarmonyPatch(typeof(SurvivalWave), nameof(SurvivalWave.SpawnGroup)), HarmonyPrefix]
    private static void PreSpawnGroup(SurvivalWave __instance) { RestoreSpawnType(); s_inGroup = __instance != null ? __instance.Pointer : IntPtr.Zero; }
    /// <summary>
    /// Restores the type and clears the marker, so spawn-point queries outside a group never change
    /// a wave's spawn type.
    /// </summary>
    [HarmonyPatch(typeof(SurvivalWave), nameof(SurvivalWave.SpawnGroup)), HarmonyPostfix]
    private static void PostSpawnGroup() { RestoreSpawnType(); s_inGroup = IntPtr.Zero; }

    // Population mix: on master, when a wave's enemy group spawns, roll a weighted swap to another population.
    // Only the first matching mix rule is used.
    [HarmonyPatch(typeof(EnemyGroup), nameof(EnemyGroup.OnSpawn)), HarmonyPostfix]
    private static void PostGroupOnSpawn(EnemyGroup __instance)
    {
        try
        {
            // Rolls only on the master.
            if (__instance == null || !SNet.IsMaster) return;
            var wave = __instance.SurvivalWave; if (wave == null) return;
            var rules = Rules(); if (rules.Count == 0) return;
            // The persistent ID of the wave settings, or 0 when the wave has none. It is matched
            // against WaveSettings.
            uint settings = wave.m_settings != null ? wave.m_settings.persistentID : 0;
            foreach (var r in rules)
            {
                if (r.MixPopulation is not { Count: > 0 }) continue;
                // An empty WaveSettings list matches every wave.
                if (r.WaveSettings is not { Count: > 0 } || r.WaveSettings.Contains(settings))
                {
                    s_mixGroups++;
                    // Weighted pick with one roll in [0,1]. The chances are added in dictionary
                    // order, and the first entry whose running sum exceeds the roll wins. For
                    // {"12":0.3,"15":0.2}, a roll of 0.1 picks 12, 0.4 picks 15 (sum 0.5), and 0.7
                    // picks neither, so the population is kept.
                    var roll = UnityEngine.Random.value; float cum = 0f; string? pick = null;
                    foreach (var kv in r.MixPopulation)
                    {
                        // Negative chances count as 0.
                        cum += Math.Max(0f, kv.Value); if (roll >= cum) continue;
                        // A key that is not a number ends the roll with no swap.
                        if (!uint.TryParse(kv.Key, out uint popId)) break;
                        var pop = SurvivalWavePopulationDataBlock.GetBlock(popId);
                        // A missing population block is warned about once until Clear resets the
                        // flag, and the group keeps its own population.
                        if (pop == null) { if (!s_mixErrLogged) { s_mixErrLogged = true; EntryPoint.L.LogWarning($"WAVEMIX 웨이브 구성 {popId} 없음 (설정 {settings})"); } break; }
                        // The swap replaces the group's population data in place.
                        __instance.m_wavePopulationData = pop; s_mixSwapped++; pick = pop.name; break;
                    }
                    // At most one mix log every 5 seconds. The counters show totals since the last
                    // Clear.
                    if (Time.time >= s_nextMixLog) { s_nextMixLog = Time.time + 5f; EntryPoint.L.LogInfo($"WAVEMIX 웨이브 설정 {settings}: 이 묶음 {(pick != null ? "-> " + pick : "그대로")} (지금까지 묶음 {s_mixGroups}개 중 바뀐 것 {s_mixSwapped}개){(string.IsNullOrEmpty(r.Note) ? "" : " - " + r.Note)}"); }
                    // Stops after the first rule whose WaveSettings match, swapped or not.
                    return; // first matching rule only
                }
            }
        }
        catch (Exception ex) { if (!s_mixErrLogged) { s_mixErrLogged = true; EntryPoint.L.LogError($"WAVEMIX 실패: {ex.Message}"); } }
    }

    /// <summary>
    /// FindTarget results keyed "Zone:ToArea". Cleared when rules reload and by Clear.
    /// </summary>
    private static readonly Dictionary<string, AIGraph.AIG_CourseNode?> s_targetCache = new();
    /// <summary>
    /// Native pointer of the wave currently inside SpawnGroup, or IntPtr.Zero outside one.
    /// </summary>
    private static IntPtr s_inGroup;
    /// <summary>
    /// Shared 5-second throttle for the pinned, rearmost, zone and area redirect logs.
    /// </summary>
    private static float s_nextLog;
    /// <summary>
    /// The wave whose m_spawnType PinFixed overrode, with its earlier value. Only the first
    /// override in a group is saved, so the forced value never replaces the saved original.
    /// </summary>
    private static SurvivalWave? s_typeWave; private static SurvivalWaveSpawnType s_typeOrig; private static float s_nextFixedLog;
    private static float s_nextMixLog; private static int s_mixGroups; private static int s_mixSwapped; private static bool s_mixErrLogged;
    private static float s_nextNullLog;
    /// <summary>
    /// Grows by one on each PinSpawn call.
    /// </summary>
    private static int s_pinRound;

    /// <summary>
    /// Drops all level-bound caches and counters. Nulling s_rules forces Rules() to reread the
    /// file. s_layout, s_pinRound and the log timers are left as they are.
    /// </summary>
    public static void Clear()
    {
        s_rules = null; s_targetCache.Clear(); s_elevDist = null; s_fixedCache.Clear(); s_fixedTurn.Clear();
        RestoreSpawnType(); s_inGroup = IntPtr.Zero; s_mixGroups = 0; s_mixSwapped = 0; s_mixErrLogged = false;
    }

    // Fixed points: each configured point is resolved once to its nearest pathfinding node
    // plus the nodes on the same level within Scatter metres, which form the spawn pool.
    private static readonly Dictionary<string, FixedPoint> s_fixedCache = new();
    /// <summary>
    /// Per rule instance, the FixedAt index to try next. A reload creates new Rule objects, so the
    /// rotation starts again at a random point.
    /// </summary>
    private static readonly Dictionary<Rule, int> s_fixedTurn = new();

    /// <summary>
    /// The cache key rounds the point to 2 decimals and the scatter to 1 decimal. The entry is
    /// stored before searching, so a point that fails stays failed until Clear.
    /// </summary>
    private static FixedPoint ResolveFixed(float[] p, float scatter)
    {
        string key = $"{p[0]:F2},{p[1]:F2},{p[2]:F2}|{scatter:F1}";
        if (s_fixedCache.TryGetValue(key, out var fp)) return fp;
        fp = new FixedPoint { Want = new Vector3(p[0], p[1], p[2]) };
        s_fixedCache[key] = fp;
        try
        {
            // 1) Course node within 2 m of the wanted point.
            AIGraph.AIG_CourseNode? nearCn = null;
            // Looks up a Reality-dimension course node within 2 m. An exception counts as no hit.
            try { if (!AIGraph.AIG_CourseNode.TryGetCourseNode(eDimensionIndex.Reality, fp.Want, 2f, out nearCn)) nearCn = null; } catch { nearCn = null; }
            AIGraph.AIG_INode? best = null; AIGraph.AIG_CourseNode? bestCn = null; float bestD = float.MaxValue;
            // Keeps the node nearest to the wanted point, in squared distance, across every
            // cluster scanned. It uses reachable nodes when that list is non-empty, else all
            // nodes, and ignores nodes more than 2.5 m above or below.
            void Scan(AIGraph.AIG_CourseNode? c)
            {
                var cl = c?.m_nodeCluster; if (cl == null) return;
                var nodes = cl.m_reachableNodes is { Count: > 0 } ? cl.m_reachableNodes : cl.m_nodes; if (nodes == null) return;
                for (int i = 0; i < nodes.Count; i++)
                {
                    var n = nodes[i]; if (n == null) continue;
                    var pos = n.Position;
                    if (Mathf.Abs(pos.y - fp.Want.y) > 2.5f) continue; // skip nodes on another floor
                    float d = (pos - fp.Want).sqrMagnitude; if (d < bestD) { bestD = d; best = n; bestCn = c; }
                }
            }
            if (nearCn != null) Scan(nearCn);
            // 2) Nothing within 3 m: search every course node of the current floor.
            if (best == null || bestD > 9f)
            {
                // 9 is 3 m squared. When the local course node gives nothing that close, every
                // Reality course node on the floor is scanned. The best found so far is kept, so
                // the local candidate still wins if it is nearest.
                var floor = Builder.CurrentFloor;
                if (floor?.allZones != null)
                {
                    foreach (var z in floor.allZones)
                        if (z?.m_courseNodes != null && z.DimensionIndex == eDimensionIndex.Reality)
                            foreach (var c in z.m_courseNodes) Scan(c);
                }
            }
            // Ok stays false, so PinFixed skips this point.
            if (best == null) { EntryPoint.L.LogWarning($"WAVEFIXED 좌표 ({fp.Want.x:F1},{fp.Want.y:F1},{fp.Want.z:F1}) 근처에 길찾기 노드 없음 - 이 점은 안 씀"); return fp; }
            fp.Cn = bestCn!; fp.Nearest = best;
            var cl2 = bestCn!.m_nodeCluster;
            var list = cl2.m_reachableNodes is { Count: > 0 } ? cl2.m_reachableNodes : cl2.m_nodes;
            // Squared scatter radius, for example Scatter 2 gives 4, compared against squared
            // distances from the nearest node.
            float r2 = scatter * scatter;
            if (scatter > 0f && list != null)
                for (int i = 0; i < list.Count; i++)
                {
                    var n = list[i]; if (n == null) continue;
                    var pos = n.Position;
                    // Pool nodes must lie within 0.8 m of the nearest node's height, which is
                    // tighter than the 2.5 m used to find it.
                    if (Mathf.Abs(pos.y - best.Position.y) > 0.8f) continue; // filter floor/ceiling mixing
                    var d = pos - best.Position; if (d.sqrMagnitude > r2) continue;
                    fp.Nodes.Add(n);
                }
            // With Scatter 0, or no other node in range, the pool is the nearest node alone.
            if (fp.Nodes.Count == 0) fp.Nodes.Add(best);
            fp.Ok = true;
            var at = best.Position; EntryPoint.L.LogInfo($"WAVEFIXED 좌표 ({fp.Want.x:F1},{fp.Want.y:F1},{fp.Want.z:F1}) -> ZONE {bestCn.m_zone?.Alias} {bestCn.m_area?.name} 노드 ({at.x:F1},{at.y:F1},{at.z:F1}) 거리 {Mathf.Sqrt(bestD):F1} m, 흩뿌림 후보 {fp.Nodes.Count}개");
        }
        catch (Exception ex) { EntryPoint.L.LogError($"WAVEFIXED 좌표 찾기 실패: {ex.Message}"); }
        return fp;
    }

    /// <summary>
    /// Uses the rule's next usable point in rotation, starting at a random index the first time.
    /// With 3 points and a start of 1 it tries 1, 2, then 0; if it uses 2, the next call starts at
    /// 0. It returns false when no point resolves, so Redirect moves on to the next fixed rule.
    /// </summary>
    private static bool PinFixed(SurvivalWave wave, ref SurvivalWave.ScoredSpawnPoint? sp, Rule r, uint settings)
    {
        int n = r.FixedAt.Count; if (!s_fixedTurn.TryGetValue(r, out int start)) start = UnityEngine.Random.Range(0, n);
        FixedPoint? fp = null;
        for (int i = 0; i < n; i++)
        {
            var p = r.FixedAt[(start + i) % n]; if (p == null || p.Length < 3) continue;
            var f = ResolveFixed(p, Mathf.Max(0f, r.Scatter)); if (!f.Ok) continue;
            fp = f; s_fixedTurn[r] = (start + i + 1) % n; break;
        }
        if (fp == null) return false;
        // One random node from the scatter pool per spawn.
        var node = fp.Nodes[UnityEngine.Random.Range(0, fp.Nodes.Count)];
        // Creates a point when the game's search found none.
        if (sp == null) sp = new SurvivalWave.ScoredSpawnPoint();
        sp.courseNode = fp.Cn; sp.node = node;
        // Fills the first portal from the course node's first portal, but only when the point has
        // none yet.
        if (sp.firstCoursePortal == null && fp.Cn.m_portals is { Count: > 0 }) sp.firstCoursePortal = fp.Cn.m_portals[0];
        // The spawn type is forced only while this wave is inside SpawnGroup. RestoreSpawnType
        // undoes it at the group's next prefix or postfix.
        if (s_inGroup == wave.Pointer)
        {
            if (s_typeWave == null) { s_typeWave = wave; s_typeOrig = wave.m_spawnType; }
            wave.m_spawnType = SurvivalWaveSpawnType.InSuppliedCourseNode_OnPosition;
        }
        if (Time.time >= s_nextFixedLog)
        {
            s_nextFixedLog = Time.time + 5f;
            var at = node.Position;
            EntryPoint.L.LogInfo($"WAVEFIXED 웨이브 설정 {settings} -> 고정 지점 ({at.x:F1},{at.y:F1},{at.z:F1}) ZONE {fp.Cn.m_zone?.Alias} {fp.Cn.m_area?.name}{(string.IsNullOrEmpty(r.Note) ? "" : " - " + r.Note)}");
        }
        return true;
    }

    /// <summary>
    /// Writes back the saved spawn type and forgets the wave, so the next override saves a fresh
    /// original. Errors while writing are ignored.
    /// </summary>
    private static void RestoreSpawnType()
    {
        if (s_typeWave == null) return;
        try { s_typeWave.m_spawnType = s_typeOrig; } catch { }
        s_typeWave = null;
    }

    /// <summary>
    /// Outer-wave queries, the only ones on which fixed-point rules can move a spawn.
    /// </summary>
    [HarmonyPatch(typeof(SurvivalWave), nameof(SurvivalWave.GetScoredSpawnPoint)), HarmonyPostfix]
    private static void PostGetScoredSpawnPoint(SurvivalWave __instance, ref SurvivalWave.ScoredSpawnPoint? __result)
        => Redirect(__instance, ref __result, outer: true);

    /// <summary>
    /// Directional queries. A matching fixed rule makes Redirect leave these untouched.
    /// </summary>
    [HarmonyPatch(typeof(SurvivalWave), nameof(SurvivalWave.GetScoredSpawnPoint_DirectionalWeight)), HarmonyPostfix]
    private static void PostGetScoredSpawnPointDirectional(SurvivalWave __instance, ref SurvivalWave.ScoredSpawnPoint? __result)
        => Redirect(__instance, ref __result, outer: false);

    // Hop distances from the first course node of the main layer's first zone, computed once per level.
    private static Dictionary<int, int>? s_elevDist;

    /// <summary>
    /// Breadth-first hop counts from the first course node of main-layer Zone_0 in Reality, keyed
    /// by NodeID. All portals are followed whether or not they are traversable. Returns null,
    /// without caching, when the floor or root is missing, so it is retried later.
    /// </summary>
    private static Dictionary<int, int>? ElevatorDistances()
    {
        if (s_elevDist != null) return s_elevDist;
        var floor = Builder.CurrentFloor;
        if (floor == null || floor.allZones == null) return null;
        AIGraph.AIG_CourseNode? root = null;
        foreach (var z in floor.allZones) { if (z == null || z.m_layer == null || z.m_layer.m_type != LG_LayerType.MainLayer || z.LocalIndex != eLocalZoneIndex.Zone_0 || z.m_courseNodes == null || z.m_courseNodes.Count == 0 || z.DimensionIndex != eDimensionIndex.Reality) continue; root = z.m_courseNodes[0]; break; }
        if (root == null) return null;
        var dist = new Dictionary<int, int> { [root.NodeID] = 0 };
        var q = new Queue<AIGraph.AIG_CourseNode>(); q.Enqueue(root);
        while (q.Count > 0)
        {
            var node = q.Dequeue(); int d = dist[node.NodeID]; // current node has stored distance already
            var portals = node.m_portals; if (portals == null) continue;
            // A node's first discovery is its shortest hop count, so already-seen nodes are
            // skipped.
            foreach (var portal in portals) { var o = portal?.GetOppositeNode(node); if (o == null || dist.ContainsKey(o.NodeID)) continue; dist[o.NodeID] = d + 1; q.Enqueue(o); }
        }
        s_elevDist = dist; return dist;
    }

    // Rearmost: move the spawn point to a course node r.RearmostAreas hops behind the rearmost living player,
    // chosen at random among the candidates.
    private static bool RedirectRearmost(SurvivalWave.ScoredSpawnPoint sp, Rule r, uint settings)
    {
        // Without hop counts from the start, nothing is redirected.
        var dist = ElevatorDistances(); if (dist == null) return false;
        // Living player with the fewest hops from the start
        AIGraph.AIG_CourseNode? rear = null; int rearD = int.MaxValue;
        var players = Player.PlayerManager.PlayerAgentsInLevel; if (players == null) return false;
        // The rearmost player is the living player whose course node has the fewest hops from the
        // start. Players on nodes missing from the map are ignored.
        foreach (var pa in players)
        {
            if (pa == null || !pa.Alive) continue;
            var cn = pa.CourseNode; if (cn == null) continue;
            if (dist.TryGetValue(cn.NodeID, out int d) && d < rearD) { rearD = d; rear = cn; }
        }
        if (rear == null) return false;
        // Flood-fill from that player's node over traversable portals, skipping nodes occupied by living players
        var pSet = new HashSet<int>();
        // Nodes with a living player. They are never chosen as spawn targets or passed through.
        foreach (var pa in players) { if (pa == null || !pa.Alive) continue; var cn = pa.CourseNode; if (cn != null) pSet.Add(cn.NodeID); }
        var vis = new Dictionary<int, int> { [rear.NodeID] = 0 };
        var q = new Queue<AIGraph.AIG_CourseNode>(); q.Enqueue(rear);
        var outer = new List<AIGraph.AIG_CourseNode>(); var inner = new List<AIGraph.AIG_CourseNode>();
        while (q.Count > 0)
        {
            var node = q.Dequeue(); int d = vis[node.NodeID];
            // Nodes at the target depth are not expanded.
            if (d >= r.RearmostAreas) continue;
            var portals = node.m_portals; if (portals == null) continue;
            foreach (var portal in portals)
            {
                // Unlike ElevatorDistances, only traversable portals are followed.
                if (portal == null || !portal.IsTraversable) continue;
                var o = portal.GetOppositeNode(node); if (o == null || vis.ContainsKey(o.NodeID)) continue;
                // First step only goes towards the start (nodes with fewer hops than the rearmost player)
                if (d == 0 && (!dist.TryGetValue(o.NodeID, out int od) || od >= rearD)) continue;
                // Player-occupied nodes are marked visited so no other path reaches them.
                vis[o.NodeID] = d + 1; if (pSet.Contains(o.NodeID)) continue;
                // For example, with RearmostAreas 2 and the rearmost player at hop 5, a first step
                // to a node at hop 4 goes to inner. That node's unvisited neighbours land in outer
                // at depth 2.
                if (d + 1 == r.RearmostAreas) outer.Add(o); else { inner.Add(o); q.Enqueue(o); }
            }
        }
        // Falls back to nearer nodes only when no node at exactly RearmostAreas hops is free.
        var pool = outer.Count > 0 ? outer : inner; // prefer nodes at exactly RearmostAreas hops, else nearer ones
        if (pool.Count == 0) return false;
        var target = pool[UnityEngine.Random.Range(0, pool.Count)];
        // Node of the target's cluster nearest to the target's position
        AIGraph.AIG_INode? node2 = null; float nd = float.MaxValue;
        var cl = target.m_nodeCluster;
        var ns = cl?.m_reachableNodes is { Count: > 0 } ? cl.m_reachableNodes : cl?.m_nodes;
        var anchor = target.Position;
        // Snaps to the target cluster's node nearest the course node's own position. If the
        // cluster has no nodes, sp.node keeps its old value.
        if (ns != null) for (int i = 0; i < ns.Count; i++) { var n = ns[i]; if (n == null) continue; float d2 = (n.Position - anchor).sqrMagnitude; if (d2 < nd) { nd = d2; node2 = n; } }
        // Read before the move, only for the log.
        var prevZone = sp.courseNode.m_zone; // originally matched zone
        sp.courseNode = target;
        if (node2 != null) sp.node = node2;
        if (Time.time >= s_nextLog)
        {
            s_nextLog = Time.time + 5f;
            var at = node2 != null ? node2.Position : target.Position;
            EntryPoint.L.LogInfo($"WAVEREDIRECT 가장 뒤 사람 ZONE {rear.m_zone?.Alias} {rear.m_area?.name} 기준 {(outer.Count > 0 ? r.RearmostAreas : 1)}칸 뒤 → ZONE {target.m_zone?.Alias} {target.m_area?.name} (후보 {pool.Count}개, 원래 ZONE {prevZone?.Alias}, 웨이브 설정 {settings}) 젠 위치 {at.x:F1},{at.y:F1},{at.z:F1}");
        }
        return true;
    }

    /// <summary>
    /// The zone alias must match and the zone must be on the main layer. The area name must contain
    /// "Area X " or end with "Area X", so letter B matches "Area B" but not "Area BC".
    /// </summary>
    private static bool IsArea(AIGraph.AIG_CourseNode? node, int zone, string letter)
    {
        var area = node?.m_area; var z = node?.m_zone; if (area == null || z == null) return false;
        if (z.Alias != zone) return false;
        if (z.Layer == null || z.Layer.m_type != LG_LayerType.MainLayer) return false;
        return area.name.Contains("Area " + letter + " ") || area.name.EndsWith("Area " + letter);
    }

    /// <summary>
    /// Returns the first course node of the source node's zone that is in the rule's Zone and
    /// ToArea. Hits are cached by key, but misses are not, so they are searched again on each call.
    /// </summary>
    private static AIGraph.AIG_CourseNode? FindTarget(AIGraph.AIG_CourseNode from, Rule r)
    {
        var key = $"{r.Zone}:{r.ToArea}";
        if (s_targetCache.TryGetValue(key, out var cached) && cached != null) return cached;
        var z = from.m_zone; if (z?.m_courseNodes == null) return null;
        foreach (var cn in z.m_courseNodes) if (IsArea(cn, r.Zone, r.ToArea)) { s_targetCache[key] = cn; return cn; }
        return null;
    }

    /// <summary>
    /// Changes sp in place or replaces it. Any exception is logged and leaves whatever was already
    /// set.
    /// </summary>
    private static void Redirect(SurvivalWave wave, ref SurvivalWave.ScoredSpawnPoint? sp, bool outer)
    {
        try
        {
            if (wave == null) return;
            var rules = Rules(); if (rules.Count == 0) return;
            uint settings = wave.m_settings != null ? wave.m_settings.persistentID : 0;
            // Fixed points: a matching fixed rule takes over outer-wave spawns, even when no spawn point was found.
            foreach (var r in rules)
                if (r.FixedAt is { Count: > 0 } && (r.WaveSettings is not { Count: > 0 } || r.WaveSettings.Contains(settings)))
                {
                    // For a directional query, the first matching fixed rule ends all redirection.
                    if (!outer) return;
                    // If none of this rule's points resolve, the next fixed rule is tried. If
                    // every fixed rule fails, the other families run as normal.
                    if (!PinFixed(wave, ref sp, r, settings)) continue;
                    return;
                }
            // No spawn point: build one from the wave's course node (or a living player's) with the first matching rearmost rule.
            if (sp is not { courseNode: not null })
            {
                // With no usable spawn point, only a rearmost rule can create one. The other
                // families need an existing course node, so the method returns after this loop.
                foreach (var r in rules)
                {
                    if (r.RearmostAreas <= 0) continue;
                    if (r.WaveSettings is not { Count: > 0 } || r.WaveSettings.Contains(settings))
                    {
                        var rs = new SurvivalWave.ScoredSpawnPoint();
                        // The search starts at the wave's course node, or else at the first living
                        // player's.
                        rs.courseNode = wave.m_courseNode;
                        if (rs.courseNode == null)
                        {
                            var p = Player.PlayerManager.PlayerAgentsInLevel;
                            if (p != null) foreach (var pa in p) if (pa != null && pa.Alive && pa.CourseNode != null) { rs.courseNode = pa.CourseNode; break; }
                        }
                        // One failed rearmost attempt stops the search, and sp stays as it was.
                        if (rs.courseNode == null || !RedirectRearmost(rs, r, settings)) break;
                        if (rs.courseNode.m_portals is { Count: > 0 }) rs.firstCoursePortal = rs.courseNode.m_portals[0];
                        sp = rs;
                        if (Time.time >= s_nextNullLog)
                        {
                            s_nextNullLog = Time.time + 5f; // only one log per 5 sec
                            EntryPoint.L.LogInfo($"WAVEREDIRECT 원래 젠 위치 없음(null) → 직접 만듦 (웨이브 설정 {settings})");
                        }
                        break;
                    }
                }
                return;
            }
            // For the remaining families the first rule that succeeds wins. Each rule tries just
            // one family, in this order: pinned, rearmost, zone, area.
            foreach (var r in rules)
            {
                // Fixed-point and mix-only rules are handled elsewhere
                if (r.FixedAt is { Count: > 0 } || r.MixOnly()) continue;
                if (r.WaveSettings is { Count: > 0 } && !r.WaveSettings.Contains(settings)) continue;
                if (r.SpawnAtZone > 0 && r.SpawnAt is { Count: > 0 })
                {
                    // False means the spawn is outside SpawnAtZone or has no node, so later rules
                    // get a chance.
                    if (!PinSpawn(sp, r, settings)) continue;
                    return;
                }
                // Rearmost: spawn behind the rearmost living player
                if (r.RearmostAreas > 0)
                {
                    if (!RedirectRearmost(sp, r, settings)) continue;
                    return;
                }
                if (r.ToZones is { Count: > 0 })
                {
                    if (!RedirectToZones(sp, r, settings)) continue;
                    return;
                }
                if (IsArea(sp.courseNode, r.Zone, r.FromArea))
                {
                    // A missing target area ends all redirection for this spawn, not just this
                    // rule.
                    var target = FindTarget(sp.courseNode, r); if (target == null) return;
                    // snap to the node of the target area nearest to the original position
                    AIGraph.AIG_INode? node = null; float best = float.MaxValue;
                    // Snaps to the target area's node nearest the original node, or to the
                    // original course node when there is no node.
                    var origPos = sp.node != null ? sp.node.Position : sp.courseNode.Position;
                    var cl = target.m_nodeCluster;
                    var nodes = cl?.m_reachableNodes is { Count: > 0 } ? cl.m_reachableNodes : cl?.m_nodes;
                    if (nodes != null)
                        for (int i = 0; i < nodes.Count; i++)
                        {
                            var n = nodes[i]; if (n == null) continue;
                            float d = (n.Position - origPos).sqrMagnitude;
                            if (d < best) { best = d; node = n; }
                        }
                    sp.courseNode = target;
                    if (node != null) sp.node = node;
                    if (Time.time >= s_nextLog)
                    {
                        s_nextLog = Time.time + 5f;
                        var at = node != null ? node.Position : target.Position;
                        EntryPoint.L.LogInfo($"WAVEREDIRECT ZONE {r.Zone} Area {r.FromArea} → Area {r.ToArea} (웨이브 설정 {settings}) 젠 위치 {at.x:F1},{at.y:F1},{at.z:F1}");
                    }
                    return;
                }
            }
        }
        catch (Exception ex) { EntryPoint.L.LogError($"WaveSpawnRedirect 실패: {ex.Message}"); }
    }

    // Pinned spawn: a spawn in zone SpawnAtZone is moved to the node of that zone nearest to one of the SpawnAt points.
    private static bool PinSpawn(SurvivalWave.ScoredSpawnPoint sp, Rule r, uint settings)
    {
        // Acts only on spawns whose zone alias equals SpawnAtZone.
        var zone = sp.courseNode?.m_zone; if (zone == null || zone.Alias != r.SpawnAtZone) return false;
        // Index = (counter + random) mod count. With 3 points, counter 4 and random 1, it gives 5
        // % 3 = 2.
        float[] wp = r.SpawnAt[(s_pinRound++ + UnityEngine.Random.Range(0, r.SpawnAt.Count)) % r.SpawnAt.Count];
        if (wp == null || wp.Length < 3) return false;
        var want = new Vector3(wp[0], wp[1], wp[2]);
        AIGraph.AIG_INode? node = null; AIGraph.AIG_CourseNode? cn = null; float best = float.MaxValue;
        // Searches every course node of the zone for the node nearest the target point, with no
        // height filter.
        foreach (var c in zone.m_courseNodes)
        {
            var cl = c?.m_nodeCluster; if (cl == null) continue;
            var nodes = cl.m_reachableNodes is { Count: > 0 } ? cl.m_reachableNodes : cl.m_nodes; if (nodes == null) continue;
            for (int i = 0; i < nodes.Count; i++) { var n = nodes[i]; if (n == null) continue; float d = (n.Position - want).sqrMagnitude; if (d < best) { best = d; node = n; cn = c; } }
        }
        if (node == null || cn == null) return false;
        sp.courseNode = cn; sp.node = node;
        if (Time.time >= s_nextLog)
        {
            s_nextLog = Time.time + 5f;
            EntryPoint.L.LogInfo($"WAVEREDIRECT 젠방 고정 ZONE {r.SpawnAtZone} {cn.m_area?.name} 목표 {want.x:F1},{want.y:F1},{want.z:F1} → 노드 {node.Position.x:F1},{node.Position.y:F1},{node.Position.z:F1} (거리 {Mathf.Sqrt(best):F1} m, 웨이브 설정 {settings})");
        }
        return true;
    }

    // Zone redirect: pick a random open zone from ToZones (same dimension, source gate traversable)
    // and move the spawn to its course node and node nearest to the original position.
    private static bool RedirectToZones(SurvivalWave.ScoredSpawnPoint sp, Rule r, uint settings)
    {
        // -1 stands for a spawn whose course node has no zone.
        var curZone = sp.courseNode.m_zone; int ca = curZone != null ? curZone.Alias : -1;
        // A spawn already inside a target zone is left alone, and the next rule is tried.
        if (r.ToZones.Contains(ca)) return false;
        // When FromZones is set, only spawns from those zones move.
        if (r.FromZones is { Count: > 0 } && !r.FromZones.Contains(ca)) return false;
        var floor = Builder.CurrentFloor; if (floor == null || floor.allZones == null) return false;
        var cands = new List<LG_Zone>();
        foreach (var z in floor.allZones)
        {
            if (z == null || !r.ToZones.Contains(z.Alias) || z.m_courseNodes == null || z.m_courseNodes.Count == 0) continue;
            if (curZone != null && z.DimensionIndex != curZone.DimensionIndex) continue;
            // A zone whose source gate is not traversable is skipped. A zone with no source gate
            // stays a candidate.
            var gate = z.m_sourceGate; if (gate != null && !gate.IsTraversable) continue; // skip zone with closed door
            cands.Add(z);
        }
        if (cands.Count == 0) return false;
        // Every open candidate zone is equally likely.
        var zone = cands[UnityEngine.Random.Range(0, cands.Count)];
        var orig = sp.node != null ? sp.node.Position : sp.courseNode.Position;
        AIGraph.AIG_CourseNode? ncn = null; float nd = float.MaxValue;
        // Takes the chosen zone's course node nearest the original position, then that node's
        // cluster node nearest the same position.
        foreach (var c in zone.m_courseNodes) { if (c == null) continue; float d = (c.Position - orig).sqrMagnitude; if (d < nd) { nd = d; ncn = c; } }
        if (ncn == null) return false;
        AIGraph.AIG_INode? node = null; float nd2 = float.MaxValue;
        var cl = ncn.m_nodeCluster;
        var nodes = cl?.m_reachableNodes is { Count: > 0 } ? cl.m_reachableNodes : cl?.m_nodes;
        if (nodes != null) for (int i = 0; i < nodes.Count; i++) { var n = nodes[i]; if (n == null) continue; float d = (n.Position - orig).sqrMagnitude; if (d < nd2) { nd2 = d; node = n; } }
        sp.courseNode = ncn; if (node != null) sp.node = node;
        if (Time.time >= s_nextLog)
        {
            s_nextLog = Time.time + 5f;
            var at = node != null ? node.Position : ncn.Position;
            EntryPoint.L.LogInfo($"WAVEREDIRECT ZONE {ca} → ZONE {zone.Alias} (웨이브 설정 {settings}, 열린 목표 존 {cands.Count}개) 젠 위치 {at.x:F1},{at.y:F1},{at.z:F1}");
        }
        return true;
    }
}
