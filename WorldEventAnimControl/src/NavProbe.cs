/*
 * Writes a diagnostic report on the AI node graph and the Unity navmesh around one zone, and logs
 * the steps that build them. Everything runs only when a JSON settings file sits in a folder
 * beside the plugin assembly. Dump and ApplyOverrides each read that file again on every call.
 * Dump builds the report in sections, most in their own try, so a failing section adds a failure
 * line and the later sections still run; the file is written once at the end. ApplyOverrides logs
 * build statics and writes positive settings into them. The three Harmony patch classes log the
 * voxel gather, the navmesh source collection and the Unity graph build job as they run; MaskNames
 * and Path3 format values for the report and the logs.
 */
using System.Text;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Experimental.AI;
using Object = UnityEngine.Object;

namespace WorldEventAnimControl;

/// <summary>
/// NAVPROBE — navmesh and node graph diagnostics (DEBUG ONLY). Enabled only when
/// WorldEventAnimControl/NavProbe.json exists next to the plugin; the dump writes NavProbe.txt.
/// </summary>
internal static class NavProbe
{
    /// <summary>
    /// Settings deserialized from NavProbe.json. The first four values are read only by
    /// ApplyOverrides, and only when they are above zero. Zone and the boxes are read only by Dump.
    /// Properties that are missing from the JSON keep the defaults set here.
    /// </summary>
    private class Config
    {
        /// <summary>
        /// Written to LG_BuildNodeCluster.MIN_ITERATION only when it is above zero, so the default
        /// 0 leaves the static as it is.
        /// </summary>
        public int MinIteration { get; set; }
        /// <summary>
        /// Written to LG_BuildNodeCluster.MaxPillarNodeCount only when it is above zero.
        /// </summary>
        public int MaxPillarNodeCount { get; set; }
        /// <summary>
        /// Written to AIG_VoxelVolume.m_iterationCount only when it is above zero.
        /// </summary>
        public int VoxelIterationCount { get; set; }
        /// <summary>
        /// Written to AIG_VoxelVolume.m_preferredTimeMeasure only when it is above zero.
        /// </summary>
        public float VoxelPreferredTime { get; set; }
        /// <summary>
        /// Matched against each zone's Alias. Every graph section of Dump handles only the zones
        /// whose Alias equals this value.
        /// </summary>
        public int Zone { get; set; } = 14;
        /// <summary>
        /// Subtracted from world z to print the "tile-local z" used throughout the report, and
        /// added back when box coordinates become world points. A world z of 424 with the default
        /// prints as 40.0.
        /// </summary>
        public float TileZ { get; set; } = 384f;
        /// <summary>
        /// An empty list skips every per-box section (unreachable nodes, triangle counts, sampling
        /// grids, pillars and raycasts) but leaves the rest of the report intact.
        /// </summary>
        public List<Box> Boxes { get; set; } = new();
    }

    /// <summary>
    /// One region to probe. Min and Max must each hold three values: index 0 is world x, index 1 is
    /// world y and index 2 is tile-local z. The checks index up to 2 and do not test the array
    /// length.
    /// </summary>
    private class Box
    {
        /// <summary>
        /// Label that is printed beside every line the box produces.
        /// </summary>
        public string Name { get; set; } = "";
        public float[] Min { get; set; } = new float[3];
        public float[] Max { get; set; } = new float[3];
        /// <summary>
        /// Grid spacing in x and tile-local z for every per-box grid loop. It must be positive,
        /// because each loop advances only by this amount.
        /// </summary>
        public float Step { get; set; } = 0.5f;
        /// <summary>
        /// Upper limit on how many stacked floor surfaces the downward raycast loop records for one
        /// grid cell.
        /// </summary>
        public int MaxHits { get; set; } = 4;
    }

    /// <summary>
    /// Lets the settings file contain comments and trailing commas, and matches property names
    /// regardless of case, so "tileZ" fills TileZ.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Reads the settings and writes NavProbe.txt to the BepInEx root. It returns quietly when the
    /// file is absent or deserializes to null. The volume and cluster sections and the raycast
    /// section have no try of their own, so an exception there reaches the outer catch and no file
    /// is written.
    /// </summary>
    public static void Dump()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return;
            var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            if (cfg == null) return;

            // Tests whether a node position counts as "B territory" for the leak search. A point
            // above y -30 always passes. Below that, it passes when x < 46.9 and local z > 30, or
            // when x < 50 and local z < 44. For example, (48, -35, local 40) fails the second test
            // on x but passes the third.
            bool InB(Vector3 p)
            {
                float z = p.z - cfg.TileZ;
                return (p.y > -30f) || (p.x < 46.9f && p.y < -30f && z > 30f) || (p.x < 50f && z < 44f && p.y < -30f);
            }

            // Collects the whole report in memory. Nothing reaches disk until the final
            // WriteAllText, so the sections can append in any order.
            var sb = new StringBuilder();

            // ---------- graph volumes ----------
            var floor = LevelGeneration.Builder.CurrentFloor;
            // When the current floor is null, the volume, cluster, portal and leak sections print
            // nothing. The navmesh and raycast sections still run.
            if (floor != null)
            {
                foreach (var z in floor.allZones)
                {
                    if (z == null || z.Alias != cfg.Zone) continue;
                    // Several course nodes can share one geomorph. Keying on the native pointer
                    // makes each volume print once per zone.
                    var seen = new HashSet<IntPtr>();
                    foreach (var cn in z.m_courseNodes)
                    {
                        var geo = cn?.m_area?.m_geomorph;
                        if (geo == null || !seen.Add(geo.Pointer)) continue;
                        var vol = geo.GetComponent<AIGraph.AIG_GeomorphNodeVolume>();
                        if (vol == null)
                        {
                            sb.AppendLine($"VOLUME {geo.name}: no AIG_GeomorphNodeVolume");
                            continue;
                        }

                        // Prints the bounds in world coordinates and again with z shifted by
                        // TileZ, so they can be compared with the box coordinates in the settings.
                        Bounds b = vol.m_bounds;
                        sb.AppendLine(
                            $"VOLUME {geo.name}: pos {vol.Position} size {vol.Size} bounds c {b.center} s {b.size} (world) -> tile-local z {b.min.z - cfg.TileZ:F1}..{b.max.z - cfg.TileZ:F1}, x {b.min.x:F1}..{b.max.x:F1}, y {b.min.y:F1}..{b.max.y:F1}; voxelSize {vol.m_voxelSize}; override {(vol.m_sizeOverrideTransform != null ? $"{vol.m_sizeOverrideTransform.name} @ {vol.m_sizeOverrideTransform.position} scale {vol.m_sizeOverrideTransform.lossyScale}" : "null")}");

                        // Voxel sampling parameters (diagnostic — not patched)
                        try
                        {
                            // A fresh AIG_VoxelVolume is set up from this node volume only so that
                            // the parameters Setup derives can be read. The object is not kept
                            // after the line is printed.
                            var vs = new AIG_Voxelation.AIG_VoxelVolume();
                            vs.Setup(vol);
                            sb.AppendLine($"VOXELPARAMS: halfExtents {vs.m_halfExtents} groundOffset {vs.m_groundOffset} slopeSens {vs.m_slopeSens} edgeSens {vs.m_edgeSens} edgePadding {vs.m_edgePadding} diamondExtents {vs.m_diamondExtents} voxel {vs.m_voxelSize} blockingLayer {vs.m_blockingLayer} moverHelperLayer {vs.m_moverHelperLayer} minY {vs.m_minY} maxY {vs.m_maxY} count {vs.m_countX}x{vs.m_countZ} corner {vs.m_cornerPosition}");
                        }
                        catch (Exception ex2) { sb.AppendLine($"VOXELPARAMS failed: {ex2.Message}"); }

                        var volx = vol.m_voxelNodeVolume;
                        if (volx != null)
                        {
                            // The covered range is the corner offset plus count × voxel size on
                            // each axis. For example, corner x 10, 200 voxels of 0.5 gives x
                            // 10.0..110.0.
                            sb.AppendLine(
                                $"VOXELGRID {geo.name}: count {volx.m_countX}x{volx.m_countZ} voxel {volx.m_voxelSize} volumeSize {volx.m_volumeSize} minY {volx.m_minY} maxY {volx.m_maxY} corner {volx.m_cornerOffset} cornerRound {volx.m_cornerOffsetRound} -> covers x {volx.m_cornerOffset.x:F1}..{volx.m_cornerOffset.x + volx.m_countX * volx.m_voxelSize:F1}, tile-local z {volx.m_cornerOffset.z - cfg.TileZ:F1}..{volx.m_cornerOffset.z + volx.m_countZ * volx.m_voxelSize - cfg.TileZ:F1}; edgeSens {volx.m_edgeSens} slopeSens {volx.m_slopeSens}");
                        }
                        else
                        {
                            sb.AppendLine($"VOXELGRID {geo.name}: m_voxelNodeVolume null");
                        }
                    }

                    foreach (var cn in z.m_courseNodes)
                    {
                        // Second pass over the same course nodes, this time per node cluster. A
                        // missing node or reachable list prints its count as -1.
                        var cluster = cn?.m_nodeCluster;
                        if (cluster == null) continue;
                        int nodeCount = cluster.m_nodes != null ? cluster.m_nodes.Count : -1;
                        int reachable = cluster.m_reachableNodes != null ? cluster.m_reachableNodes.Count : -1;
                        // node bounds
                        var min = new Vector3(1e9f, 1e9f, 1e9f);
                        // The min and max start at ±1e9 sentinels. A cluster with no non-null
                        // nodes prints those sentinels as its bounds.
                        var max = new Vector3(-1e9f, -1e9f, -1e9f);
                        if (cluster.m_nodes != null)
                        {
                            for (int i = 0; i < cluster.m_nodes.Count; i++)
                            {
                                var n = cluster.m_nodes[i];
                                if (n == null) continue;
                                var p = n.Position;
                                min = Vector3.Min(min, p);
                                max = Vector3.Max(max, p);
                            }
                        }

                        sb.AppendLine(
                            $"CLUSTER {cn.m_area?.name}: nodes {nodeCount}, reachable {reachable}, nodes bounds min ({min.x - 0f:F1},{min.y:F1},{min.z - cfg.TileZ:F1}) max ({max.x:F1},{max.y:F1},{max.z - cfg.TileZ:F1}) [tile-local z]");

                        // area placement and bounds
                        try
                        {
                            // Kept in its own try so that an exception while reading the area does
                            // not drop the unreachable-node listing that follows.
                            var area = cn.m_area;
                            Bounds ab = area.m_bounds;
                            sb.AppendLine(
                                $"  AREA {area.name}: Position {area.Position} (local z {area.Position.z - cfg.TileZ:F1}), transform {area.transform.position}, m_bounds c ({ab.center.x:F1},{ab.center.y:F1},{ab.center.z - cfg.TileZ:F1}) s ({ab.size.x:F1},{ab.size.y:F1},{ab.size.z:F1}) -> local z {ab.min.z - cfg.TileZ:F1}..{ab.max.z - cfg.TileZ:F1} x {ab.min.x:F1}..{ab.max.x:F1} y {ab.min.y:F1}..{ab.max.y:F1}; size {area.m_size} coverage {area.GetCoverage()} voxelCoverage {area.m_voxelCoverage}; source {(area.m_groupSource != null ? area.m_groupSource.transform.position.ToString() : "null")}; cluster pos {cluster.Position}; courseNode pos {cn.Position}");
                        }
                        catch (Exception ex3) { sb.AppendLine($"  AREA info failed: {ex3.Message}"); }

                        // unreachable nodes inside the boxes
                        if (cluster.m_nodes != null && cluster.m_reachableNodes != null)
                        {
                            // Reachable nodes are keyed by native pointer, so managed wrappers of
                            // the same node compare equal.
                            var reach = new HashSet<IntPtr>();
                            for (int i = 0; i < cluster.m_reachableNodes.Count; i++)
                            {
                                var n = cluster.m_reachableNodes[i];
                                if (n != null) reach.Add(n.Pointer);
                            }

                            int dropped = 0;
                            // Lists at most 60 unreachable nodes per cluster, and only those
                            // inside some box. A node inside several boxes is printed once, under
                            // the first box, because of the break.
                            for (int i = 0; i < cluster.m_nodes.Count && dropped < 60; i++)
                            {
                                var n = cluster.m_nodes[i];
                                if (n == null || reach.Contains(n.Pointer)) continue;
                                var p = n.Position;
                                float lz = p.z - cfg.TileZ;
                                foreach (var box in cfg.Boxes)
                                {
                                    // The y test uses world y, while the z test uses tile-local z.
                                    // Both bounds are inclusive.
                                    if (p.x >= box.Min[0] && p.x <= box.Max[0]
                                        && p.y >= box.Min[1] && p.y <= box.Max[1]
                                        && lz >= box.Min[2] && lz <= box.Max[2])
                                    {
                                        sb.AppendLine($"  UNREACHABLE node ({p.x:F1},{p.y:F2},{lz:F1}) in {box.Name}");
                                        dropped++;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // ---------- gates in test-room area ----------
            try
            {
                // This section repeats the zone filter and lists every portal of each course node.
                // The nested try reads the gate name so that an exception there leaves "-" and the
                // portal line is still printed.
                if (floor != null)
                {
                    foreach (var z in floor.allZones)
                    {
                        if (z == null || z.Alias != cfg.Zone) continue;
                        // portal linkage from course nodes
                        foreach (var cn in z.m_courseNodes)
                        {
                            if (cn == null) continue;
                            sb.AppendLine($"COURSENODE {cn.m_area?.name}: portals {(cn.m_portals != null ? cn.m_portals.Count : -1)}");
                            if (cn.m_portals == null) continue;
                            foreach (var p in cn.m_portals)
                            {
                                if (p == null) continue;
                                string gate = "-";
                                try { gate = p.m_gate != null ? p.m_gate.name : "-"; } catch { }
                                sb.AppendLine($"  PORTAL {p.m_nodeA?.m_area?.name} <-> {p.m_nodeB?.m_area?.name} hasGate {p.m_hasGate} gate {gate} door {(p.m_door != null)} checked {p.checkedForNodes} hasNodes {p.hasNodes} aNodes {(p.aNodes != null ? p.aNodes.Count : -1)} bNodes {(p.bNodes != null ? p.bNodes.Count : -1)} traversable {p.IsTraversable} zonePortal {p.IsZonePortal} pos {p.Position}");
                            }
                        }
                    }
                }

                // gates around the tile
                foreach (var o in Object.FindObjectsOfType(Il2CppType.Of<LevelGeneration.LG_InternalGate>()))
                {
                    // FindObjectsOfType returns base objects, so each one is cast. Objects that
                    // are not LG_InternalGate are skipped.
                    var gate = o.TryCast<LevelGeneration.LG_InternalGate>();
                    if (gate == null) continue;
                    var p = gate.transform.position;
                    // Keeps gates with tile-local z from -50 to 130 and world x from -40 to 170.
                    // For example, a local z of 140 gives |140 − 40| = 100 > 90, so that gate is
                    // skipped.
                    if (Mathf.Abs(p.z - cfg.TileZ - 40f) > 90f || p.x < -40f || p.x > 170f) continue;
                    string nc = "-";
                    try
                    {
                        if (gate.m_nodeCollider != null)
                        {
                            // Collider bounds are printed with z shifted to tile-local. An
                            // exception while reading them replaces the text with the error
                            // message.
                            var b = ((Collider)gate.m_nodeCollider).bounds;
                            nc = $"c ({b.center.x:F1},{b.center.y:F1},{b.center.z - cfg.TileZ:F1}) s ({b.size.x:F1},{b.size.y:F1},{b.size.z:F1}) enabled {((Collider)gate.m_nodeCollider).enabled}";
                        }
                    }
                    catch (Exception ex) { nc = $"err {ex.Message}"; }
                    string obstacle = "-";
                    try
                    {
                        if (gate.m_navmeshObstacle != null)
                            obstacle = $"carving {gate.m_navmeshObstacle.carving} size {gate.m_navmeshObstacle.size} center {gate.m_navmeshObstacle.center} enabled {((Behaviour)gate.m_navmeshObstacle).enabled}";
                    }
                    catch { }
                    sb.AppendLine(
                        $"GATE {gate.name} type {gate.m_type} pos ({p.x:F1},{p.y:F1},{p.z - cfg.TileZ:F1}) fwd {gate.transform.forward} from {gate.m_linksFrom?.name} to {gate.m_linksTo?.name} traversable {gate.IsTraversable} nodesCollected {gate.m_nodesCollected} nodes {(gate.m_nodes != null ? gate.m_nodes.Count : -1)} door {(gate.SpawnedDoor != null)} portal {(gate.CoursePortal != null)} nodeCollider {nc} obstacle {obstacle}");
                }
            }
            catch (Exception gx) { sb.AppendLine($"GATES failed: {gx}"); }

            // ---------- route leak: Area C start node -> any B-territory node, not via gate nodes ----------
            try
            {
                // Breadth-first search over node links from a start node in the "Area C" course
                // node. It looks for the nearest node that InB accepts, without passing through
                // gate nodes. Every break in this loop leaves the zone loop, so only the first
                // zone matching Zone is searched.
                if (floor != null)
                {
                    foreach (var z in floor.allZones)
                    {
                        if (z == null || z.Alias != cfg.Zone) continue;
                        AIGraph.AIG_CourseNode cNode = null;
                        AIGraph.AIG_GeomorphNodeVolume vol = null;
                        foreach (var cn in z.m_courseNodes)
                        {
                            // Takes the first course node whose area name starts with "20_" or
                            // contains "Area C".
                            if (cn?.m_area != null && cn.m_area.name.StartsWith("20_") || cn?.m_area != null && cn.m_area.name.Contains("Area C"))
                            {
                                cNode = cn;
                                break;
                            }
                        }

                        if (cNode == null) { sb.AppendLine("LEAK: no Area C course node"); break; }
                        var geo = cNode.m_area.m_geomorph;
                        vol = geo != null ? geo.GetComponent<AIGraph.AIG_GeomorphNodeVolume>() : null;
                        AIGraph.AIG_INode mStart = null;
                        // The start point is the area's group source position when one exists,
                        // otherwise the course node position. TryGetCloseNode fills mStart through
                        // ref and leaves it null when nothing is found.
                        if (vol != null) vol.TryGetCloseNode(cNode.m_area.m_groupSource != null ? cNode.m_area.m_groupSource.transform.position : cNode.Position, ref mStart, false);
                        if (mStart == null) { sb.AppendLine("LEAK: no start node"); break; }

                        // BFS from a C node through plain links only; parents kept to print the path
                        var par = new Dictionary<IntPtr, AIGraph.AIG_INode>();
                        var q = new Queue<AIGraph.AIG_INode>();
                        q.Enqueue(mStart);
                        // Marking the start with a null parent also ends the backward walk that
                        // rebuilds the path.
                        par[mStart.Pointer] = null;
                        AIGraph.AIG_INode leak = null;
                        int visited = 0, gateSkipped = 0;
                        // The search stops at the first node that InB accepts, when the queue
                        // empties, or after 20000 dequeued nodes.
                        while (q.Count > 0 && leak == null && visited < 20000)
                        {
                            var cur = q.Dequeue();
                            visited++;
                            var ls = cur.Links;
                            if (ls == null) continue;
                            for (int i = 0; i < ls.Count; i++)
                            {
                                var nx = ls[i];
                                if (nx == null || par.ContainsKey(nx.Pointer)) continue;
                                // The parent is recorded before the gate test, so a gate node is
                                // marked as seen and counted once. It is never enqueued, so no
                                // path goes through it.
                                par[nx.Pointer] = cur;
                                if (nx.BelongsToGate) { gateSkipped++; continue; }
                                if (InB(nx.Position)) { leak = nx; break; }
                                q.Enqueue(nx);
                            }
                        }

                        sb.AppendLine($"LEAK: BFS from C source node ({mStart.Position.x:F1},{mStart.Position.y:F2},{mStart.Position.z - cfg.TileZ:F1}) visited {visited}, gate nodes skipped {gateSkipped}, reached B territory: {leak != null}");
                        if (leak != null)
                        {
                            // Walks parents back from the leak node until it reaches the start's
                            // null parent, then reverses the list to start-first order. With the
                            // 40-node cap, a longer path shows only its last 40 nodes.
                            var chain = new List<AIGraph.AIG_INode>();
                            var cur = leak;
                            while (cur != null && chain.Count < 40) { chain.Add(cur); cur = par[cur.Pointer]; }
                            chain.Reverse();
                            foreach (var n in chain)
                                sb.AppendLine($"  LEAKPATH ({n.Position.x:F1},{n.Position.y:F2},{n.Position.z - cfg.TileZ:F1}) gate {n.BelongsToGate} cl {n.ClusterID} links {(n.Links != null ? n.Links.Count : -1)}");
                        }

                        // gate nodes in the lower region
                        var vol2 = vol?.m_voxelNodeVolume;
                        if (vol2 == null) break;
                        // Probes the pillars at 7 × 17 fixed points (x 44..50 and local z 70..86,
                        // 1 m apart, y -34). It lists the gate nodes at or below y -30 that each
                        // pillar holds.
                        for (float rx = 44f; rx <= 50f; rx += 1f)
                            for (float rz = 70f; rz <= 86f; rz += 1f)
                                if (vol2.TryGetPillar(new Vector3(rx, -34f, rz + cfg.TileZ), out var pil) && pil?.m_nodes != null)
                                    for (int i = 0; i < pil.m_nodes.Count; i++)
                                    {
                                        var n = pil.m_nodes[i];
                                        if (n != null && n.Position.y <= -30f && n.BelongsToGate)
                                            sb.AppendLine($"  GATENODE ({n.Position.x:F1},{n.Position.y:F2},{n.Position.z - cfg.TileZ:F1}) cl {n.ClusterID} links {(n.Links != null ? n.Links.Count : -1)}");
                                    }
                        break;
                    }
                }
            }
            catch (Exception lx) { sb.AppendLine($"LEAK failed: {lx}"); }

            // ---------- navmesh ----------
            try
            {
                // The settings count is reused later to build the agent list for the navquery
                // votes.
                int settingsCount = NavMesh.GetSettingsCount();
                for (int i = 0; i < settingsCount; i++)
                {
                    var s = NavMesh.GetSettingsByIndex(i);
                    string name = "";
                    // Resolving the name is in its own try; a failure leaves the name empty while
                    // the rest of the settings line still prints.
                    try { name = NavMesh.GetSettingsNameFromID(s.agentTypeID); } catch { }
                    sb.AppendLine($"NAVMESH settings[{i}] id {s.agentTypeID} '{name}': radius {s.agentRadius} height {s.agentHeight} slope {s.agentSlope} climb {s.agentClimb} voxel {s.voxelSize} (override {s.overrideVoxelSize}) tile {s.tileSize} (override {s.overrideTileSize}) minRegionArea {s.minRegionArea}");
                }
                try
                {
                    // MaskNames expands each mask into "bit:layer" pairs. The single-layer
                    // constants are printed as plain numbers.
                    sb.AppendLine($"NAVMESH masks: UNITY_NAVMESH_GENERATION {LayerManager.MASK_UNITY_NAVMESH_GENERATION} [{MaskNames(LayerManager.MASK_UNITY_NAVMESH_GENERATION)}], NODE_GENERATION {LayerManager.MASK_NODE_GENERATION} [{MaskNames(LayerManager.MASK_NODE_GENERATION)}], AIG_VOLUMESCAN {LayerManager.MASK_AIG_VOLUMESCAN} [{MaskNames(LayerManager.MASK_AIG_VOLUMESCAN)}], LAYER_MOVER_HELPER {LayerManager.LAYER_MOVER_HELPER}, LAYER_DEFAULT_NOGRAPH {LayerManager.LAYER_DEFAULT_NOGRAPH}, LAYER_DEFAULT_BLOCKGRAPH {LayerManager.LAYER_DEFAULT_BLOCKGRAPH}, LAYER_NOCOLLISION_BLOCKGRAPH {LayerManager.LAYER_NOCOLLISION_BLOCKGRAPH}");
                }
                catch (Exception mx) { sb.AppendLine($"NAVMESH masks failed: {mx.Message}"); }
                try
                {
                    var dim = floor != null ? floor.MainDimension : null;
                    if (dim == null) sb.AppendLine("NAVMESH dimension: null");
                    else
                    {
                        // The navmesh source bounds are printed with z shifted to tile-local, for
                        // comparison with the graph volumes above.
                        var data = dim.NavmeshData;
                        string src = "null";
                        if (data != null)
                        {
                            var b = data.sourceBounds;
                            src = $"sourceBounds c {b.center} s {b.size} -> x {b.min.x:F1}..{b.max.x:F1} y {b.min.y:F1}..{b.max.y:F1} tile-local z {b.min.z - cfg.TileZ:F1}..{b.max.z - cfg.TileZ:F1}; position {data.position}";
                        }
                        sb.AppendLine($"NAVMESH dimension {dim.DimensionIndex}: BoundsYUp {dim.BoundsYUp} BoundsYDown {dim.BoundsYDown} REALITY_EXTENTS_UP {LevelGeneration.Dimension.DIMENSION_REALITY_VERTICAL_EXTENTS_UP}; NavmeshData {src}");
                    }
                }
                catch (Exception dx) { sb.AppendLine($"NAVMESH dimension failed: {dx.Message}"); }
                // The vertex and index arrays are read here once and reused by the per-box
                // triangle counts and by the triangle file dump further down. Null arrays count as
                // zero, so those loops do not run.
                var tri = NavMesh.CalculateTriangulation();
                var verts = tri.vertices;
                var inds = tri.indices;
                int vertexCount = verts != null ? verts.Length : 0;
                int indexCount = inds != null ? inds.Length : 0;
                var bmin = new Vector3(1e9f, 1e9f, 1e9f);
                var bmax = new Vector3(-1e9f, -1e9f, -1e9f);
                for (int i = 0; i < vertexCount; i++)
                {
                    var v = verts[i];
                    bmin = Vector3.Min(bmin, v);
                    bmax = Vector3.Max(bmax, v);
                }

                sb.AppendLine(
                    $"NAVMESH triangulation: {vertexCount} verts, {indexCount / 3} tris, bounds x {bmin.x:F1}..{bmax.x:F1} y {bmin.y:F1}..{bmax.y:F1} tile-local z {bmin.z - cfg.TileZ:F1}..{bmax.z - cfg.TileZ:F1}");
                foreach (var box in cfg.Boxes)
                {
                    int tris = 0;
                    float minY = 1e9f, maxY = -1e9f;
                    var hits = new StringBuilder();
                    // Works with triangle centroids. Stopping at t + 2 < indexCount processes
                    // whole triangles only.
                    for (int t = 0; t + 2 < indexCount; t += 3)
                    {
                        var c = (verts[inds[t]] + verts[inds[t + 1]] + verts[inds[t + 2]]) / 3f;
                        float lz = c.z - cfg.TileZ;
                        // x and z allow a 1 m margin beyond the box, while y must lie strictly
                        // within the box. Only the first 14 matching centroids are listed,
                        // although all of them are counted.
                        if (c.x < box.Min[0] - 1f || c.x > box.Max[0] + 1f) continue;
                        if (lz < box.Min[2] - 1f || lz > box.Max[2] + 1f) continue;
                        if (c.y < box.Min[1] || c.y > box.Max[1]) continue;
                        tris++;
                        minY = Math.Min(minY, c.y);
                        maxY = Math.Max(maxY, c.y);
                        if (tris <= 14) hits.Append($" ({c.x:F1},{c.y:F2},{lz:F1})");
                    }

                    sb.AppendLine(
                        $"NAVMESH tris in {box.Name} (+1 m margin): {tris}{(tris > 0 ? $" y {minY:F2}..{maxY:F2}" : "")}{hits}");
                }

                foreach (var box in cfg.Boxes)
                {
                    sb.AppendLine($"NAVMESH sample {box.Name} (SamplePosition at mid-y, radius {(box.Max[1] - box.Min[1]) * 0.5f:F1}):");
                    // The 0.001 tolerance keeps Max in the grid despite float rounding. With Min
                    // 0, Max 1 and Step 0.5, the loop visits 0, 0.5 and 1.0.
                    for (float lz = box.Min[2]; lz <= box.Max[2] + 0.001f; lz += box.Step)
                    {
                        var line = new StringBuilder($"  z {lz:F1}:");
                        for (float lx = box.Min[0]; lx <= box.Max[0] + 0.001f; lx += box.Step)
                        {
                            // Samples from the box's middle height with a radius of half its
                            // height. A box from y -40 to -30 samples at -35 with radius 5.
                            if (NavMesh.SamplePosition(new Vector3(lx, (box.Min[1] + box.Max[1]) * 0.5f, lz + cfg.TileZ),
                                    out var hit, (box.Max[1] - box.Min[1]) * 0.5f, NavMesh.AllAreas))
                                line.Append($" x{lx:F0}:({hit.position.x:F1},{hit.position.y:F2},{hit.position.z - cfg.TileZ:F1})");
                            else
                                line.Append($" x{lx:F0}:-");
                        }

                        sb.AppendLine(line.ToString());
                    }
                }

                // ---------- direct navquery votes at sampler cells ----------
                try
                {
                    // Takes the first voxel node volume in each zone matching Zone. The break
                    // leaves only the course node loop, so when several zones match, the last
                    // one's volume wins.
                    AIGraph.AIG_VoxelNodeVolume voxelVol = null;
                    if (floor != null)
                    {
                        foreach (var zone in floor.allZones)
                        {
                            if (zone == null || zone.Alias != cfg.Zone) continue;
                            foreach (var c2 in zone.m_courseNodes)
                            {
                                var g2 = c2?.m_area?.m_geomorph;
                                var v2 = g2 != null ? g2.GetComponent<AIGraph.AIG_GeomorphNodeVolume>() : null;
                                if (v2 != null && v2.m_voxelNodeVolume != null)
                                {
                                    voxelVol = v2.m_voxelNodeVolume;
                                    break;
                                }
                            }
                        }
                    }

                    if (voxelVol == null) sb.AppendLine("NAVQUERY: no voxel node volume");
                    else
                    {
                        // One entry per navmesh agent type, so every grid point is queried once
                        // per agent.
                        var agents = new List<(int id, string name)>();
                        for (int i = 0; i < settingsCount; i++)
                        {
                            var s = NavMesh.GetSettingsByIndex(i);
                            string nm = "";
                            try { nm = NavMesh.GetSettingsNameFromID(s.agentTypeID); } catch { }
                            agents.Add((s.agentTypeID, nm));
                        }

                        var world = NavMeshWorld.GetDefaultWorld();
                        // A NavMeshQuery is created on the default world and released with Destroy
                        // after all the boxes are done.
                        var q = NavMeshQuery.Create(world, 64);
                        float scanTop = voxelVol.m_maxY, scanBottom = voxelVol.m_minY;
                        sb.AppendLine($"NAVQUERY: world valid {world.IsValid()}, scan {scanBottom}..{scanTop}, agents {string.Join("/", agents.Select(a => $"{a.name}:{a.id}"))}");
                        foreach (var box in cfg.Boxes)
                        {
                            sb.AppendLine($"NAVQUERY {box.Name}:");
                            for (float lz = box.Min[2]; lz <= box.Max[2] + 0.001f; lz += box.Step)
                            {
                                for (float lx = box.Min[0]; lx <= box.Max[0] + 0.001f; lx += box.Step)
                                {
                                    var pos = new Vector3(lx, (box.Min[1] + box.Max[1]) * 0.5f, lz + cfg.TileZ);
                                    int px = 0, pz = 0;
                                    // Snaps the box grid point to its voxel pillar, and the
                                    // queries then run at that pillar's centre. Grid points closer
                                    // together than a voxel can therefore report the same pillar.
                                    voxelVol.GetGridPosition(pos, ref px, ref pz);
                                    var pc = voxelVol.GetWorldPosition_Pillar(px, pz);
                                    var line = new StringBuilder($"  ({lx:F1},{lz:F1}) -> pillar [{px},{pz}] centre ({pc.x:F2},{pc.z - cfg.TileZ:F2}):");
                                    foreach (var a in agents)
                                    {
                                        // One query whose vertical half extent covers the whole
                                        // scan range, giving a single best location for the
                                        // column. "-" means no polygon was found.
                                        var whole = NavMeshQuery.MapLocation(q, new Vector3(pc.x, (scanBottom + scanTop) * 0.5f, pc.z),
                                            new Vector3(0.5f, (scanTop - scanBottom) * 0.5f, 0.5f), a.id, NavMesh.AllAreas);
                                        string wholeS = !whole.polygon.IsNull() ? $"{whole.position.y:F2}@({whole.position.x:F2},{whole.position.z - cfg.TileZ:F2})" : "-";
                                        var ys = new List<string>();
                                        float prev = 1e9f;
                                        // Scans down the column in 1 m steps with a 1 m query box.
                                        // A height is listed only when it lies within 1 m of the
                                        // box's y range and differs by more than 0.3 from the
                                        // previous result. Because prev starts at 1e9, the first
                                        // height in range is always listed.
                                        for (float y = scanTop; y >= scanBottom - 0.001f; y -= 1f)
                                        {
                                            var loc = NavMeshQuery.MapLocation(q, new Vector3(pc.x, y, pc.z),
                                                new Vector3(0.5f, 0.5f, 0.5f), a.id, NavMesh.AllAreas);
                                            if (loc.polygon.IsNull()) continue;
                                            float py = loc.position.y;
                                            // Out-of-range results still update prev, so they
                                            // affect whether the next in-range height counts as
                                            // new.
                                            if (py < box.Min[1] - 1f || py > box.Max[1] + 1f) { prev = py; continue; }
                                            if (Math.Abs(prev - py) > 0.3f) ys.Add($"{py:F2}");
                                            prev = py;
                                        }

                                        string sampled = "-";
                                        try
                                        {
                                            // The same middle-height sample as the grid above, but
                                            // filtered to this agent type. An exception is written
                                            // into the line in place of the height.
                                            if (NavMesh.SamplePositionFilter(pos, out var hit, (box.Max[1] - box.Min[1]) * 0.5f, a.id, NavMesh.AllAreas))
                                                sampled = $"{hit.position.y:F2}";
                                        }
                                        catch (Exception ex) { sampled = $"err {ex.Message}"; }

                                        line.Append($" | {a.name}: whole {wholeS} step [{string.Join(",", ys)}] sample {sampled}");
                                    }

                                    sb.AppendLine(line.ToString());
                                }
                            }
                        }

                        NavMeshQuery.Destroy(q);
                    }
                }
                catch (Exception ex) { sb.AppendLine($"NAVQUERY failed: {ex}"); }

                // geometry dump: triangle centres with x/z near the region
                try
                {
                    // Writes every triangle centroid with world x 30..100 and tile-local z 5..100
                    // to NavMeshTris.txt, as "x y z a<area>". The area is -1 when the areas array
                    // is missing or shorter than the triangle index.
                    var triSb = new StringBuilder();
                    int found = 0;
                    for (int t = 0; t + 2 < indexCount; t += 3)
                    {
                        var c = (verts[inds[t]] + verts[inds[t + 1]] + verts[inds[t + 2]]) / 3f;
                        float lz = c.z - cfg.TileZ;
                        if (c.x < 30f || c.x > 100f || lz < 5f || lz > 100f) continue;
                        triSb.AppendLine($"{c.x:F2} {c.y:F2} {lz:F2} a{(tri.areas != null && t / 3 < tri.areas.Length ? tri.areas[t / 3] : -1)}");
                        found++;
                    }

                    // This file is written separately from the report and is overwritten on every
                    // Dump.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "NavMeshTris.txt"), triSb.ToString());
                    sb.AppendLine($"NAVMESH tris in x 30..100, tile-local z 5..100: {found} -> BepInEx/NavMeshTris.txt (x y z area)");
                }
                catch (Exception tx) { sb.AppendLine($"NAVMESH tris dump failed: {tx.Message}"); }
            }
            catch (Exception nx) { sb.AppendLine($"NAVMESH failed: {nx}"); }

            // ---------- voxel pillars at region cells ----------
            try
            {
                // Picks the voxel volume the same way as the navquery section, so both sections
                // normally read the same volume.
                AIGraph.AIG_VoxelNodeVolume volx = null;
                if (floor != null)
                    foreach (var zone in floor.allZones)
                    {
                        if (zone == null || zone.Alias != cfg.Zone) continue;
                        foreach (var c2 in zone.m_courseNodes)
                        {
                            var g2 = c2?.m_area?.m_geomorph;
                            var v2 = g2 != null ? g2.GetComponent<AIGraph.AIG_GeomorphNodeVolume>() : null;
                            if (v2 != null && v2.m_voxelNodeVolume != null)
                            {
                                volx = v2.m_voxelNodeVolume;
                                break;
                            }
                        }
                    }

                if (volx == null)
                {
                    sb.AppendLine("PILLARS: no voxel node volume");
                }
                else
                {
                    foreach (var box in cfg.Boxes)
                    {
                        sb.AppendLine($"PILLARS {box.Name}:");
                        for (float lz = box.Min[2]; lz <= box.Max[2] + 0.001f; lz += box.Step)
                        {
                            for (float lx = box.Min[0]; lx <= box.Max[0] + 0.001f; lx += box.Step)
                            {
                                var p = new Vector3(lx, (box.Min[1] + box.Max[1]) * 0.5f, lz + cfg.TileZ);
                                // A grid point outside the voxel grid, or with no pillar, gets its
                                // own "no pillar" line.
                                if (!volx.TryGetPillar(p, out var pil) || pil == null)
                                {
                                    sb.AppendLine($"  ({lx:F1},{lz:F1}) no pillar");
                                    continue;
                                }

                                var nodes = pil.m_nodes;
                                // The count includes every node in the pillar. Only the nodes
                                // whose y lies inside the box are listed after it.
                                int count = nodes != null ? nodes.Count : 0;
                                var line = new StringBuilder($"  ({lx:F1},{lz:F1}) nodes {count}:");
                                for (int i = 0; i < count; i++)
                                {
                                    var n = nodes[i];
                                    if (n == null) continue;
                                    var np = n.Position;
                                    int links = n.m_links != null ? n.m_links.Count : -1;
                                    if (np.y < box.Min[1] || np.y > box.Max[1]) continue;
                                    line.Append($" [y {np.y:F2} cl {n.ClusterID} links {links} surf {n.SurfaceType} trav {n.IsTraversable}]");
                                }

                                sb.AppendLine(line.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception px) { sb.AppendLine($"PILLARS failed: {px}"); }

            // ---------- geometry raycasts ----------
            foreach (var box in cfg.Boxes)
            {
                sb.AppendLine(
                    $"BOX {box.Name}: x {box.Min[0]}..{box.Max[0]} y {box.Min[1]}..{box.Max[1]} z {box.Min[2]}..{box.Max[2]} (tile-local z, TileZ {cfg.TileZ})");
                for (float lz = box.Min[2]; lz <= box.Max[2] + 0.001f; lz += box.Step)
                {
                    for (float lx = box.Min[0]; lx <= box.Max[0] + 0.001f; lx += box.Step)
                    {
                        // start high, pass through every floor slab until reaching the box bottom,
                        // so nav-usable surfaces (platform tops under higher geometry) aren't missed
                        string row = $"  ({lx:F1},{lz:F1})";
                        // Casts downward from the box top, and after each hit starts again just
                        // below that surface. This collects up to MaxHits stacked floors per cell,
                        // down to the box bottom.
                        float y = box.Max[1];
                        int floorsFound = 0;
                        while (floorsFound < box.MaxHits)
                        {
                            // The ray length y − Min[1] stops each cast at the box bottom. When
                            // nothing is hit before that, the column is finished.
                            if (!Physics.Raycast(new Vector3(lx, y, lz + cfg.TileZ), Vector3.down, out var hit,
                                    y - box.Min[1], Physics.AllLayers, QueryTriggerInteraction.Ignore))
                                break;
                            var col = hit.collider;
                            string p = Path3(col.transform);
                            string head = "open";
                            // Head clearance comes from an upward ray starting 0.25 m above the
                            // floor, with 0.25 added back. A hit 2.00 m up reports 2.25 m from the
                            // floor, and no hit within 6 m reports "open".
                            if (Physics.Raycast(hit.point + Vector3.up * 0.25f, Vector3.up, out var hd, 6f,
                                    Physics.AllLayers, QueryTriggerInteraction.Ignore))
                                head = $"{hd.distance + 0.25f:F2}m {hd.collider.name}[L{hd.collider.gameObject.layer}]";
                            row += $" | floor y {hit.point.y:F2} n.y {hit.normal.y:F2} {col.name}[L{col.gameObject.layer}]" +
                                   $"{(col is MeshCollider ? "M" : col is BoxCollider ? "B" : "?")} <{p}> head {head}";
                            // Moving 5 cm below the hit makes the next cast start under this
                            // surface instead of at it.
                            y = hit.point.y - 0.05f;
                            floorsFound++;
                            if (y <= box.Min[1]) break;
                        }

                        if (floorsFound == 0) row += " | NO FLOOR";

                        // agent-box probe at the probe cell: is a collider occupying it?
                        if (floorsFound > 0)
                        {
                            try
                            {
                                // After the loop, y is 5 cm below the lowest floor recorded, so y
                                // + 0.05 is that floor and the probe centre sits 0.5 m above it.
                                var game = new Vector3(lx, y + 0.05f + 0.5f, lz + cfg.TileZ);
                                // The extra 0.06 lifts the box so that it spans from 0.12 m to
                                // 1.00 m above the floor, which keeps the floor itself out of the
                                // overlap. At most six collider names are listed.
                                var hits = Physics.OverlapBox(game + Vector3.up * 0.06f,
                                    new Vector3(0.5f, 0.44f, 0.5f), Quaternion.identity, Physics.AllLayers,
                                    QueryTriggerInteraction.Ignore);
                                var names = new List<string>();
                                for (int i = 0; i < hits.Length; i++)
                                {
                                    var h = hits[i];
                                    if (h == null) continue;
                                    names.Add($"{h.name}[L{h.gameObject.layer}]");
                                    if (names.Count >= 6) break;
                                }

                                row += $" | agentbox@{game.y:F2}: {(names.Count == 0 ? "clear" : string.Join(", ", names))}";

                                // side clearance: distance to geometry in four directions at two heights above the floor
                                foreach (float h in new[] { 0.5f, 1.5f })
                                {
                                    // Casts 3 m along ±x and ±z at 0.5 m and 1.5 m above the
                                    // lowest floor. Hit collider names lose the "c_BuildingPart_"
                                    // prefix and are cut to 18 characters.
                                    var so = new Vector3(lx, y + 0.05f + h, lz + cfg.TileZ);
                                    var dirs = new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
                                    var ds = new[] { "+x", "-x", "+z", "-z" };
                                    var hp = new List<string>();
                                    for (int di = 0; di < 4; di++)
                                    {
                                        if (Physics.Raycast(so, dirs[di], out var rh, 3f, Physics.AllLayers,
                                                QueryTriggerInteraction.Ignore))
                                            hp.Add($"{ds[di]} {rh.distance:F2} {rh.collider.name.Replace("c_BuildingPart_", "")[..Math.Min(18, rh.collider.name.Replace("c_BuildingPart_", "").Length)]}" +
                                                   $"[L{rh.collider.gameObject.layer}]");
                                        else
                                            hp.Add(ds[di] + " >3");
                                    }

                                    row += $" | side@{h}: {string.Join(", ", hp)}";
                                }
                            }
                            catch (Exception ox) { row += $" | agentbox failed {ox.Message}"; }
                        }

                        sb.AppendLine(row);
                    }
                }
            }

            // The report overwrites NavProbe.txt on each Dump, and the log line gives the report's
            // character count.
            string outPath = Path.Combine(BepInEx.Paths.BepInExRootPath, "NavProbe.txt");
            File.WriteAllText(outPath, sb.ToString());
            EntryPoint.L.LogInfo($"NAVPROBE written {outPath} ({sb.Length} chars)");
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogError($"NAVPROBE 실패: {ex}");
        }
    }

    private static string MaskNames(int mask)
    {
        var names = new List<string>();
        // Lists every set bit of the 32-bit mask with its layer name. A mask of 5 yields entries
        // for layers 0 and 2.
        for (int i = 0; i < 32; i++)
            if ((mask & (1 << i)) != 0)
                names.Add($"{i}:{LayerMask.LayerToName(i)}");
        return string.Join(",", names);
    }

    /// <summary>Probe settings and ON switch; absent file = disabled.</summary>
    private static string ConfigPath => Path.Combine(
        Path.GetDirectoryName(typeof(NavProbe).Assembly.Location) ?? "",
        "WorldEventAnimControl", "NavProbe.json");

    /// <summary>
    /// Logs the node-cluster job statics and the voxel gather statics, and applies the
    /// optional overrides from NavProbe.json.
    /// </summary>
    public static void ApplyOverrides()
    {
        // The cluster-job statics are logged before the settings file is checked, so they appear
        // in the log on every call, even when probing is off.
        try
        {
            var job = $"MIN_ITERATION {AIGraph.LG_BuildNodeCluster.MIN_ITERATION}, MaxPillarNodeCount {AIGraph.LG_BuildNodeCluster.MaxPillarNodeCount}, MaxLinkCount {AIGraph.LG_BuildNodeCluster.MaxLinkCount}, LinkTolerance {AIGraph.LG_BuildNodeCluster.LinkTolerance}, VoxelSize {AIGraph.LG_BuildNodeCluster.VoxelSize}, MAX_PLACEMENT {AIGraph.AIG_NodeCluster.MAX_PLACEMENT}";
            EntryPoint.L.LogInfo($"NAVPROBE cluster job statics: {job}");

            if (!File.Exists(ConfigPath))
                return;
            var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            if (cfg == null)
                return;
            // Each override is applied and logged only when its setting is above zero. Zero,
            // negative or missing values leave the static unchanged.
            if (cfg.MinIteration > 0)
            {
                AIGraph.LG_BuildNodeCluster.MIN_ITERATION = cfg.MinIteration;
                EntryPoint.L.LogInfo($"NAVPROBE MIN_ITERATION -> {AIGraph.LG_BuildNodeCluster.MIN_ITERATION}");
            }
            if (cfg.MaxPillarNodeCount > 0)
            {
                AIGraph.LG_BuildNodeCluster.MaxPillarNodeCount = cfg.MaxPillarNodeCount;
                EntryPoint.L.LogInfo($"NAVPROBE MaxPillarNodeCount -> {AIGraph.LG_BuildNodeCluster.MaxPillarNodeCount}");
            }

            // The voxel statics are logged before their overrides, so the log shows the values
            // before and after.
            EntryPoint.L.LogInfo($"NAVPROBE voxel gather statics: m_iterationCount {AIG_Voxelation.AIG_VoxelVolume.m_iterationCount}, m_preferredTimeMeasure {AIG_Voxelation.AIG_VoxelVolume.m_preferredTimeMeasure}, yStep {AIG_Voxelation.AIG_VoxelVolume.yStep}");
            if (cfg.VoxelIterationCount > 0)
            {
                AIG_Voxelation.AIG_VoxelVolume.m_iterationCount = cfg.VoxelIterationCount;
                EntryPoint.L.LogInfo($"NAVPROBE m_iterationCount -> {AIG_Voxelation.AIG_VoxelVolume.m_iterationCount}");
            }
            if (cfg.VoxelPreferredTime > 0f)
            {
                AIG_Voxelation.AIG_VoxelVolume.m_preferredTimeMeasure = cfg.VoxelPreferredTime;
                EntryPoint.L.LogInfo($"NAVPROBE m_preferredTimeMeasure -> {AIG_Voxelation.AIG_VoxelVolume.m_preferredTimeMeasure}");
            }
        }
        catch (Exception ex)
        {
            EntryPoint.L.LogError($"NAVPROBE ApplyOverrides 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Logs the voxel gather volume on its first step, then progress and timing of the
    /// gather steps until it reports done.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(AIG_Voxelation.AIG_VoxelVolume), nameof(AIG_Voxelation.AIG_VoxelVolume.GatherVoxelsUpdate))]
    internal static class VoxelVolumeLog
    {
        /// <summary>
        /// Counts GatherVoxelsUpdate calls since the last finished gather. Prefix and Postfix share
        /// it, and it is static, not per instance.
        /// </summary>
        private static int s_calls;
        /// <summary>
        /// The real time at the first call of a gather. Postfix measures the elapsed time shown as
        /// t+ from it.
        /// </summary>
        private static float s_t0;

        [HarmonyLib.HarmonyPrefix]
        private static void Prefix(AIG_Voxelation.AIG_VoxelVolume __instance)
        {
            try
            {
                // The volume parameters are logged only on a gather's first call, because Postfix
                // sets the counter back to zero when a gather reports done.
                if (s_calls == 0)
                {
                    s_t0 = Time.realtimeSinceStartup;
                    EntryPoint.L.LogInfo($"NAVPROBE VoxelVolume: pos {__instance.m_position} corner {__instance.m_cornerPosition} size {__instance.m_size} count {__instance.m_countX}x{__instance.m_countZ} voxel {__instance.m_voxelSize} minY {__instance.m_minY} maxY {__instance.m_maxY} blockingLayer {__instance.m_blockingLayer} moverHelperLayer {__instance.m_moverHelperLayer} halfExtents {__instance.m_halfExtents} groundOffset {__instance.m_groundOffset} slopeSens {__instance.m_slopeSens} edgeSens {__instance.m_edgeSens} edgePadding {__instance.m_edgePadding} diamondExtents {__instance.m_diamondExtents} preferredTime {AIG_Voxelation.AIG_VoxelVolume.m_preferredTimeMeasure} iterationCount {AIG_Voxelation.AIG_VoxelVolume.m_iterationCount}");
                }

                s_calls++;
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError($"NAVPROBE gather prefix 실패: {ex.Message}");
            }
        }

        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(AIG_Voxelation.AIG_VoxelVolume __instance, bool __result)
        {
            try
            {
                // Logs calls 1 to 3, every 25th call, the call that returns done, and any call
                // where currentZ has reached the last row. Call 26 is skipped, while call 50 is
                // logged.
                if (s_calls <= 3 || s_calls % 25 == 0 || __result || __instance.m_currentZ >= __instance.m_countZ - 1)
                    EntryPoint.L.LogInfo($"NAVPROBE gather call {s_calls} t+{Time.realtimeSinceStartup - s_t0:F2}s: done {__result}, currentX {__instance.m_currentX} currentZ {__instance.m_currentZ} / {__instance.m_countX}x{__instance.m_countZ}, it {__instance.it} currentIt {__instance.currentIt} iterationCount {AIG_Voxelation.AIG_VoxelVolume.m_iterationCount} totalCount {__instance.totalCount} timeMeasure {__instance.m_timeMeasure:F4} oneIt {__instance.m_oneItMeasure:F5} preferred {AIG_Voxelation.AIG_VoxelVolume.m_preferredTimeMeasure:F4}");
                // Resetting the counter here lets the next gather log its volume and restart its
                // timer.
                if (__result)
                    s_calls = 0;
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError($"NAVPROBE gather postfix 실패: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Logs what the navmesh source collector gathered: roots, layer mask, rejection counters,
    /// source kinds, approximate union bounds and the sources inside the corridor-B region.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(NavmeshUtils.NavMeshSourceCollector), nameof(NavmeshUtils.NavMeshSourceCollector.CollectNavMeshSources))]
    internal static class SourceCollectorLog
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(NavmeshUtils.NavMeshSourceCollector __instance, Il2CppObjectBase roots, Il2CppSystem.Collections.Generic.List<NavMeshBuildSource> resultingSources)
        {
            try
            {
                string rootKind = "?";
                try
                {
                    // roots may arrive as either a GameObject array or a Transform array, so both
                    // casts are tried. Up to 12 names are printed, and any other type leaves "?".
                    var go = roots?.TryCast<Il2CppReferenceArray<GameObject>>();
                    if (go != null)
                    {
                        var names = new List<string>();
                        for (int i = 0; i < go.Length && i < 12; i++) names.Add(go[i] != null ? go[i].name : "null");
                        rootKind = $"{go.Length} GameObjects [{string.Join(", ", names)}]";
                    }
                    else
                    {
                        var tf = roots?.TryCast<Il2CppReferenceArray<Transform>>();
                        if (tf != null)
                        {
                            var names = new List<string>();
                            for (int i = 0; i < tf.Length && i < 12; i++) names.Add(tf[i] != null ? tf[i].name : "null");
                            rootKind = $"{tf.Length} Transforms [{string.Join(", ", names)}]";
                        }
                    }
                }
                catch (Exception tx) { rootKind = "roots? " + tx.Message; }
                // A null result list is counted as -1 and ends the method after the summary line.
                int count = resultingSources != null ? resultingSources.Count : -1;
                EntryPoint.L.LogInfo(
                    $"NAVPROBE NavMeshSourceCollector: roots {rootKind}; layerMask {__instance.m_layerMask.value} [{MaskNames(__instance.m_layerMask.value)}]; sources {count}; rejected notStatic {__instance.m_notStatic} notActive {__instance.m_notActive} wrongLayer {__instance.m_wrongLayer} noCollider {__instance.m_noCollider} wasTrigger {__instance.m_wasTrigger} missingMesh {__instance.m_missingMesh} badColliderType {__instance.m_badColliderType}");
                if (resultingSources == null) return;
                var min = new Vector3(1e9f, 1e9f, 1e9f);
                var max = new Vector3(-1e9f, -1e9f, -1e9f);
                int inB = 0, meshCount = 0, boxCount = 0, otherCount = 0;
                var sb = new StringBuilder();
                for (int i = 0; i < count; i++)
                {
                    var s = resultingSources[i];
                    var m = s.transform;
                    // The source's position starts as the translation column of its transform
                    // matrix. Mesh sources replace it with the transformed centre of the mesh
                    // bounds.
                    var pos = new Vector3(m.m03, m.m13, m.m23);
                    var extent = Vector3.zero;
                    string kind = s.shape.ToString();
                    if (s.shape == NavMeshBuildSourceShape.Mesh)
                    {
                        meshCount++;
                        var mesh = s.sourceObject != null ? ((Il2CppObjectBase)s.sourceObject).TryCast<Mesh>() : null;
                        if (mesh != null)
                        {
                            Bounds mb = mesh.bounds;
                            // Scales the mesh extents by the length of each matrix column, which
                            // is that axis's scale. A 1 m extent under a scale of 2 becomes 2 m.
                            extent = Vector3.Scale(mb.extents, new Vector3(m.GetColumn(0).magnitude, m.GetColumn(1).magnitude, m.GetColumn(2).magnitude));
                            pos = m.MultiplyPoint3x4(mb.center);
                        }
                    }
                    else if (s.shape == NavMeshBuildSourceShape.Box)
                    {
                        boxCount++;
                        extent = Vector3.Scale(s.size * 0.5f, new Vector3(m.GetColumn(0).magnitude, m.GetColumn(1).magnitude, m.GetColumn(2).magnitude));
                    }
                    else otherCount++;
                    // Each source is widened by the length of its half extent on every axis, which
                    // gives a cube that contains it. The union bounds therefore come out larger
                    // than the true bounds.
                    float r = extent.magnitude;
                    min = Vector3.Min(min, pos - Vector3.one * r);
                    max = Vector3.Max(max, pos + Vector3.one * r);
                    // A fixed world-space region. Sources inside it are counted, and the first 80
                    // are listed with z printed relative to 384.
                    if (pos.x > 33f && pos.x < 49f && pos.z > 416f && pos.z < 470f && pos.y > -42f && pos.y < 5f)
                    {
                        inB++;
                        if (inB <= 80)
                        {
                            string nm = "?";
                            // Prefers the name of the component's GameObject and falls back to the
                            // source object's name. A failure leaves "?".
                            try { nm = s.component != null ? s.component.gameObject.name : (s.sourceObject != null ? s.sourceObject.name : "?"); } catch { }
                            sb.AppendLine($"    src {kind} '{nm}' pos ({pos.x:F1},{pos.y:F2},{pos.z - 384f:F1}) half ({extent.x:F2},{extent.y:F2},{extent.z:F2}) area {s.area}");
                        }
                    }
                }
                EntryPoint.L.LogInfo($"NAVPROBE NavMeshSourceCollector: meshes {meshCount} boxes {boxCount} other {otherCount}; union bounds (approx) x {min.x:F1}..{max.x:F1} y {min.y:F1}..{max.y:F1} z {min.z:F1}..{max.z:F1}; sources in corridor-B region {inB}:\n{sb}");
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError($"NAVPROBE NavMeshSourceCollector postfix 실패: {ex}");
            }
        }
    }

    /// <summary>
    /// Logs the dimension bounds when a Unity graph build job first runs, and the resulting
    /// navmesh data and build operation once it reports done.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(LG_BuildUnityGraphJob), nameof(LG_BuildUnityGraphJob.Build))]
    internal static class UnityGraphJobLog
    {
        /// <summary>
        /// Holds the native pointer of every job seen, so the start line logs once per job
        /// instance. The set is never cleared.
        /// </summary>
        private static readonly HashSet<IntPtr> s_seen = new();

        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(LG_BuildUnityGraphJob __instance, bool __result)
        {
            try
            {
                var dim = __instance.m_dimension;
                // HashSet.Add returns true only the first time a pointer is added, which makes
                // this the start line.
                if (s_seen.Add(__instance.Pointer))
                    EntryPoint.L.LogInfo($"NAVPROBE UnityGraphJob start: dim {(dim != null ? dim.DimensionIndex.ToString() : "null")} BoundsYUp {(dim != null ? dim.BoundsYUp : 0)} BoundsYDown {(dim != null ? dim.BoundsYDown : 0)} IgnoreUnityBuildJob {LG_BuildUnityGraphJob.IgnoreUnityBuildJob} REALITY_EXTENTS_UP {LevelGeneration.Dimension.DIMENSION_REALITY_VERTICAL_EXTENTS_UP}");
                // A true result from Build is taken as done, and the finished navmesh data and the
                // build operation are then logged.
                if (__result)
                {
                    var data = dim?.NavmeshData;
                    string src = "null";
                    if (data != null)
                    {
                        var b = data.sourceBounds;
                        src = $"sourceBounds c {b.center} s {b.size} -> y {b.min.y:F1}..{b.max.y:F1}, x {b.min.x:F1}..{b.max.x:F1}, z {b.min.z:F1}..{b.max.z:F1}";
                    }
                    EntryPoint.L.LogInfo($"NAVPROBE UnityGraphJob done: NavmeshData {src}; operation {(dim?.NavmeshOperation != null ? (dim.NavmeshOperation.isDone ? "done" : $"progress {dim.NavmeshOperation.progress:F2}") : "null")}");
                }
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError($"NAVPROBE UnityGraphJob postfix 실패: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Joins up to four names from the transform up through its parents, in root-first order. A
    /// transform "a" with parent "b" and grandparent "c" yields "c/b/a".
    /// </summary>
    private static string Path3(Transform t)
    {
        var parts = new List<string>();
        int d = 0;
        var cur = t;
        while (cur != null && d < 4)
        {
            parts.Add(cur.name);
            cur = cur.parent;
            d++;
        }

        parts.Reverse();
        return string.Join("/", parts);
    }
}
