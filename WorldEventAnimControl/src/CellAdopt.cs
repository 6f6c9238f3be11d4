/*
 * Finds geomorph node volumes wider than one grid cell and assigns the empty grid cells under each
 * one to that volume's tile. It also links navigation clusters that lack a course node or a node
 * volume. Apply drives the work: it empties s_big, runs FixClusters, then for each wide volume
 * fills cells, logs the result and calls LinkClusterVolumes. Each handled volume is recorded in
 * s_big so SimAll can rerun Sim later. Sim and Lookup replay the cell, tile, volume, voxel,
 * cluster and course node chain over NavMesh triangle centroids, while ProbeLine and ClustersLine
 * build diagnostic strings. Exceptions are caught and logged or appended rather than thrown to
 * callers.
 */
using System;
using System.Collections.Generic;
using AIGraph;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using UnityEngine;
using UnityEngine.AI;

namespace WorldEventAnimControl;

internal static class CellAdopt
{
    // (volume, dimension) of the wide tiles handled in Apply, re-simulated by SimAll
    private static readonly List<(AIG_GeomorphNodeVolume vol, Dimension dim)> s_big = new();

    /// <summary>
    /// Apply calls this first, so SimAll never re-simulates volumes recorded by an earlier Apply.
    /// </summary>
    public static void Clear()
    {
        s_big.Clear();
    }

    /// <summary>
    /// Converts a world x/z position to cell indices by subtracting the grid origin and half a
    /// cell, dividing by the cell size and rounding to the nearest integer. For example, with
    /// origin x 0 and cell size 64, p.x 100 gives (100 - 32) / 64 = 1.06, which is cell 1. The out
    /// values are set even when the method returns false, so callers can clamp them. It returns
    /// true only when both indices lie in [0, size).
    /// </summary>
    private static bool CellIndex(LG_Grid grid, Vector3 p, out int cx, out int cz)
    {
        {
            var o = grid.m_gridPosition; var cd = grid.m_cellDim; var hc = grid.m_cellDimHalf;
            cx = Mathf.RoundToInt((p.x - o.x - hc) / cd); cz = Mathf.RoundToInt((p.z - o.z - hc) / cd);
        }
        return cx >= 0 && cz >= 0 && cx < grid.m_sizeX && cz < grid.m_sizeZ;
    }

    // Navigation-cluster fix: links a node cluster that has no course node back to the course node that owns it.
    public static int FixClusters(string when)
    {
        // Walks every course node in every zone of the current floor and counts the writes it
        // makes. An exception ends the walk, and the count made so far is still returned.
        int fixed_ = 0;
        try
        {
            var floor = LevelGeneration.Builder.CurrentFloor;
            if (floor == null || floor.allZones == null) return 0;
            foreach (var zone in floor.allZones)
            {
                if (zone == null || zone.m_courseNodes == null) continue;
                foreach (var cn in zone.m_courseNodes)
                {
                    var nc = cn?.m_nodeCluster;
                    // Only clusters whose CourseNode reads null are written. The log reads
                    // CourseNode back afterwards to show whether the direct field write took
                    // effect.
                    if (nc == null || nc.CourseNode != null) continue;
                    nc.m_courseNode = cn;
                    fixed_++;
                    EntryPoint.L.LogInfo($"CLUSTERFIX ({when}) ZONE {zone.Alias} {cn.m_area?.name}: node cluster {nc.ID} ({nc.m_nodes?.Count ?? 0} nodes) had no course node -> {(nc.CourseNode != null ? "linked" : "STILL NULL")}");
                }
            }
        }
        catch (Exception e)
        {
            EntryPoint.L.LogError($"CLUSTERFIX ({when}) 실패: {e.Message}");
        }
        return fixed_;
    }

    public static void Apply()
    {
        // Runs once per Apply, before any cell is touched, so the "before" simulation already sees
        // these cluster links.
        Clear();
        FixClusters("build done");
        try
        {
            var floor = LevelGeneration.Builder.CurrentFloor;
            if (floor == null) return;
            // Falls back to 64 if reading the game constant throws.
            float cell; try { cell = Dimension.DIMENSION_CELL_SIZE; } catch { cell = 64f; }
            // Objects come back as the base Unity type, and TryCast keeps only the geomorph node
            // volumes.
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<AIG_GeomorphNodeVolume>()))
            {
                var v = o.TryCast<AIG_GeomorphNodeVolume>();
                if (v == null) continue;
                var b = v.m_bounds;
                // A volume is skipped only when both its x and z extents are at most one cell plus
                // 2. With 64-unit cells, a 66 x 66 volume is skipped, while a 130 x 64 volume is
                // processed.
                if (b.size.x <= cell + 2f && b.size.z <= cell + 2f) continue; // no larger than a single cell: nothing to adopt
                if (!floor.GetDimension((eDimensionIndex)v.DimensionIndex, out var dim) || dim == null || dim.Grid == null || dim.Tiles == null) continue;
                // the tile whose geomorph is this volume's game object
                LG_Tile tile = null;
                // Compares native pointers, so two wrapper objects for the same game object still
                // count as equal.
                foreach (var t in dim.Tiles) { var root = t?.m_geoRoot; if (root != null && root.gameObject.Pointer == v.gameObject.Pointer) { tile = t; break; } }
                if (tile == null) { EntryPoint.L.LogWarning($"CELLADOPT '{v.gameObject.name}': its tile was not found in the dimension - nothing done"); continue; }
                // The volume is recorded before any cell work, so SimAll covers it even if every
                // cell later fails.
                s_big.Add((v, dim));

                if (EntryPoint.DevTools) Sim("before", v, dim);
                var grid = dim.Grid;
                // the volume's own bounds as a cell index range, clamped to the grid
                if (!CellIndex(grid, new Vector3(b.min.x + 4.5f, 0, b.min.z + 4.5f), out int cxMin, out int czMin)) { cxMin = Mathf.Max(0, cxMin); czMin = Mathf.Max(0, czMin); }
                if (!CellIndex(grid, new Vector3(b.max.x - 4.5f, 0, b.max.z - 4.5f), out int cxMax, out int czMax)) { cxMax = Mathf.Min(grid.m_sizeX - 1, cxMax); czMax = Mathf.Min(grid.m_sizeZ - 1, czMax); }
                int adopted = 0, kept = 0, otherTile = 0, failed = 0;
                var detail = new System.Collections.Generic.List<string>();
                // Every cell in the rectangle falls into one bucket. Cells already owned by this
                // tile count as own. Cells owned by another tile are left untouched. Only cells
                // with no grouping are written.
                for (int cx = cxMin; cx <= cxMax; cx++)
                    for (int cz = czMin; cz <= czMax; cz++)
                    {
                        try
                        {
                            var cell_ = grid.GetCell(cx, cz);
                            if (cell_ == null) { failed++; detail.Add($"({cx},{cz}) no cell"); continue; }
                            var cur = cell_.m_grouping;
                            if (cur != null)
                            {
                                if (cur.Pointer == tile.Pointer) { kept++; detail.Add($"({cx},{cz}) own"); }
                                else { otherTile++; detail.Add($"({cx},{cz}) OTHER TILE '{cur.m_geoRoot?.gameObject.name}'"); }
                            }
                            else
                            {
                                // The value is read back after the write, and a cell counts as
                                // adopted only if it now points at the same native tile.
                                cell_.m_grouping = tile;
                                var after = cell_.m_grouping;
                                if (after != null && after.Pointer == tile.Pointer) { adopted++; detail.Add($"({cx},{cz}) adopted"); }
                                else { failed++; detail.Add($"({cx},{cz}) write did not stick"); }
                            }
                        }
                        catch (Exception e) { failed++; detail.Add($"({cx},{cz}) {e.GetType().Name}: {e.Message}"); }
                    }
                // Writes one log line per volume, holding the cell range, the four counters and
                // the detail for every cell.
                EntryPoint.L.LogInfo($"CELLADOPT '{v.gameObject.name}' volume x {b.min.x:F0}..{b.max.x:F0} z {b.min.z:F0}..{b.max.z:F0} -> cells ({cxMin}..{cxMax}, {czMin}..{czMax}): adopted {adopted}, own {kept}, other tile {otherTile}, failed {failed} | " + string.Join(", ", detail));
                if (EntryPoint.DevTools) Sim("after", v, dim);
                // Runs after the cells are adopted, once per wide volume.
                LinkClusterVolumes(v, floor);
            }
        }
        catch (Exception e) { EntryPoint.L.LogError("CELLADOPT 실패: " + e); }
    }

    // Links node clusters that have no node volume and lie within this volume's bounds to this volume.
    private static void LinkClusterVolumes(AIG_GeomorphNodeVolume v, LevelGeneration.LG_Floor floor)
    {
        // Every course node cluster on the floor that has no node volume, lies in the same
        // dimension and has its first node inside these bounds gets this volume. The cluster is
        // also appended to the volume's cluster list. A cluster taken by an earlier volume in
        // Apply's loop has a volume by then and is not linked again.
        try
        {
            var b = v.m_bounds;
            // m_nodeVolume holds the base node volume type, so the geomorph volume is cast down
            // before it is assigned.
            var baseVolume = v.Cast<AIG_NodeVolume>();
            var list = v.m_nodeClusters;
            var names = new List<string>();
            int linked = 0;
            foreach (var zone in floor.allZones)
            {
                if (zone == null || zone.m_courseNodes == null) continue;
                foreach (var cn in zone.m_courseNodes)
                {
                    var nc = cn?.m_nodeCluster;
                    if (nc == null || nc.m_nodeVolume != null) continue; // cluster already has a volume
                    // A course node with no dimension is not filtered out here.
                    if (cn.m_dimension != null && cn.m_dimension.DimensionIndex != v.DimensionIndex) continue;
                    var nodes = nc.m_nodes;
                    if (nodes == null || nodes.Count == 0) continue;
                    // Only the first node's position is tested, and only its x and z, so the
                    // cluster's height does not matter.
                    var pos = nodes[0].Position;
                    if (pos.x < b.min.x || pos.x > b.max.x || pos.z < b.min.z || pos.z > b.max.z) continue; // cluster in another room
                    nc.m_nodeVolume = baseVolume;
                    bool dup = false;
                    if (list != null)
                    {
                        // Presence is checked by native pointer, so a cluster already in the list
                        // is not added twice. It is still counted as linked.
                        for (int k = 0; k < list.Count; k++)
                            if (list[k] != null && list[k].Pointer == nc.Pointer) { dup = true; break; }
                        if (!dup) list.Add(nc); // the volume's node cluster list
                    }
                    linked++;
                    names.Add($"ZONE {zone.Alias} {cn.m_area?.name} (cluster {nc.ID}, {nodes.Count} nodes{(dup ? "" : ", added to the volume's list")})");
                }
            }
            EntryPoint.L.LogInfo($"CLUSTERVOL '{v.gameObject.name}': {linked} node cluster(s) had no node volume -> linked to this tile's volume" + (linked > 0 ? ": " + string.Join(" | ", names) : ""));
        }
        catch (Exception e) { EntryPoint.L.LogError("CLUSTERVOL 실패: " + e.Message); }
    }

    // ---------------------------------------------------------------------------------------
    // SIM: whether the cell lookup agrees with the navigation data comes out as a log line.
    public static void SimAll(string when)
    {
        // Each volume is simulated in its own try block, so a failure on one volume does not stop
        // the others.
        foreach (var (vol, dim) in s_big)
        {
            try
            {
                if (vol == null) continue;
                Sim(when, vol, dim);
            }
            catch (Exception e) { EntryPoint.L.LogError($"GIZMOSIM 실패: {e.Message}"); }
        }
    }

    // Lookup chain cell -> tile -> geomorph volume -> voxel pillar -> voxel node -> cluster -> course node;
    // returns null on success (area set), otherwise the step that failed.
    private static string Lookup(Dimension dim, Vector3 c, float tol, out string area)
    {
        // Each step returns a short reason string on failure. On success it returns null and sets
        // area to the course node's area name, or "?" when there is no area. tol is the
        // half-height of the vertical window used to search the pillar for a voxel node.
        area = null;
        var grid = dim.Grid;
        if (!CellIndex(grid, c, out int cx, out int cz)) return "outside the grid";
        var cell = grid.GetCell(cx, cz);
        if (cell == null) return "no cell";
        var tile = cell.m_grouping;
        if (tile == null) return "empty cell";
        var root = tile.m_geoRoot;
        if (root == null) return "tile without geomorph";
        var nodeVolume = root.m_nodeVolume;
        var vol = nodeVolume != null ? nodeVolume.TryCast<AIG_GeomorphNodeVolume>() : null;
        if (vol == null) return "no node volume";
        var voxVol = vol.m_voxelNodeVolume;
        if (voxVol == null) return "no voxel volume";
        if (!voxVol.TryGetPillar(c, out var pillar) || pillar == null) return "no pillar";
        if (!pillar.TryGetVoxelNode(c.y - tol, c.y + tol, out var node) || node == null) return "no voxel node";
        if (!AIG_NodeCluster.TryGetNodeCluster(node.ClusterID, out var cluster) || cluster == null) return "no cluster";
        var course = cluster.CourseNode;
        if (course == null) return "no course node";
        area = course.m_area != null ? course.m_area.name : "?";
        return null;
    }

    /// <summary>
    /// Works only in the Reality dimension. It follows the cell chain by hand and records the
    /// game's own volume and course node lookups beside it, so both results for point p appear in
    /// one line.
    /// </summary>
    public static string ProbeLine(Vector3 p)   // node probe: cell -> volume -> voxel column -> voxel node -> cluster -> course node
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            var floor = LevelGeneration.Builder.CurrentFloor;
            if (floor == null || !floor.GetDimension(eDimensionIndex.Reality, out var dim) || dim == null) return "no dimension";
            var grid = dim.Grid;
            bool inside = CellIndex(grid, p, out int cx, out int cz);
            sb.Append($"cell ({cx},{cz}){(inside ? "" : " OUTSIDE")}");
            AIG_GeomorphNodeVolume allVol = null;
            if (inside)
            {
                var cell = grid.GetCell(cx, cz);
                var tile = cell?.m_grouping;
                var root = tile?.m_geoRoot;
                sb.Append($" tile {(root != null ? $"'{root.gameObject.name}'" : (tile != null ? "(no geomorph)" : "EMPTY"))}");
                var v = root?.m_nodeVolume;
                // allVol stays null when the point is outside the grid or the cell has no tile,
                // geomorph or volume.
                allVol = v != null ? v.TryCast<AIG_GeomorphNodeVolume>() : null;
            }
            // the game's own volume lookup as the reference
            bool gotIt = false; AIG_GeomorphNodeVolume gvol = null;
            try { gotIt = AIG_GeomorphNodeVolume.TryGetGeomorphVolume(0, eDimensionIndex.Reality, p, ref gvol); } catch (Exception e) { sb.Append($" | game volume lookup threw {e.GetType().Name}"); }
            sb.Append($" | game TryGetGeomorphVolume {(gotIt && gvol != null ? "ok" : "FAIL")}");
            // If the cell path yields no volume, the game's own lookup result is used instead, so
            // the pillar and node checks can still run.
            if (allVol == null) allVol = gvol;
            if (allVol == null) return sb.Append(" | no node volume").ToString();
            var voxVol = allVol.m_voxelNodeVolume;
            if (voxVol == null || !voxVol.TryGetPillar(p, out var pillar) || pillar == null) return sb.Append(" | NO PILLAR").ToString();
            var pillarList = pillar.m_nodes; // the pillar's node list
            sb.Append($" | pillar {(pillarList != null ? pillarList.Count : 0)} node(s) [");
            // Lists at most the first 8 pillar nodes with their heights and cluster IDs.
            if (pillarList != null) for (int i = 0; i < pillarList.Count && i < 8; i++) { var n = pillarList[i]; if (n != null) sb.Append($"y {n.Position.y:F2} cluster {n.ClusterID}; "); }
            sb.Append("]");
            // Searches for a voxel node within 2 units above and below the point's height.
            if (!pillar.TryGetVoxelNode(p.y - 2f, p.y + 2f, out var node) || node == null) return sb.Append(" | NO NODE within 2 m of y").ToString();
            sb.Append($" | node y {node.Position.y:F2} cluster {node.ClusterID}");
            if (!AIG_NodeCluster.TryGetNodeCluster(node.ClusterID, out var cl) || cl == null) sb.Append(" | TryGetNodeCluster FAIL");
            else sb.Append($" | cluster ID {cl.ID} nodes {(cl.m_nodes != null ? cl.m_nodes.Count : 0)} course node {(cl.CourseNode != null && cl.CourseNode.m_area != null ? cl.CourseNode.m_area.name : "NULL")}");
            bool okCN = false; AIG_CourseNode cn = null;
            try { okCN = AIG_CourseNode.TryGetCourseNode(eDimensionIndex.Reality, p, 2f, out cn); } catch (Exception e) { sb.Append($" | game course lookup threw {e.GetType().Name}"); }
            sb.Append($" | game TryGetCourseNode {(okCN && cn != null ? $"ok {(cn.m_area != null ? cn.m_area.name : "?")}" : "FAIL")}");
        }
        catch (Exception e) { sb.Append($" | EXCEPTION {e.GetType().Name}: {e.Message}"); }
        return sb.ToString();
    }

    /// <summary>
    /// Reports only the main-layer zone whose alias is 14. The registered cluster count is shown as
    /// -1 when reading it throws.
    /// </summary>
    public static string ClustersLine()   // cluster count + lookup check for each course node's cluster in one zone
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            // -1 stays in the line when GetAllNodeClustersCount throws, so a failed call is
            // visible in the output.
            int all = -1;
            try { all = AIG_NodeCluster.GetAllNodeClustersCount(); } catch { }
            sb.Append($"registered clusters {all}");
            var floor = LevelGeneration.Builder.CurrentFloor;
            if (floor == null) return sb.ToString();
            foreach (var zone in floor.allZones)
            {
                if (zone == null || zone.Layer == null || zone.Layer.m_type != LevelGeneration.LG_LayerType.MainLayer || zone.Alias != 14) continue;
                foreach (var cn in zone.m_courseNodes)
                {
                    var cl = cn?.m_nodeCluster;
                    if (cl == null) { sb.Append($" | {cn?.m_area?.name}: NO CLUSTER"); continue; }
                    var nodes = cl.m_nodes;
                    string foreign = ""; // cluster IDs of the nodes in this cluster, with counts
                    if (nodes != null)
                    {
                        // Tallies the ClusterID of each node in the cluster. The sorted keys print
                        // as "IDxcount", so a cluster holding 3 nodes tagged 5 and 1 tagged 7
                        // prints "5x3,7x1".
                        var byCluster = new System.Collections.Generic.SortedDictionary<int, int>();
                        for (int i = 0; i < nodes.Count; i++)
                        {
                            var n = nodes[i];
                            if (n == null) continue;
                            byCluster.TryGetValue(n.ClusterID, out var c); byCluster[n.ClusterID] = c + 1;
                        }
                        foreign = string.Join(",", System.Linq.Enumerable.Select(byCluster, k => $"{k.Key}x{k.Value}"));
                    }
                    // Looks the cluster up by its own ID and counts it as ok only if the game
                    // returns the same native object.
                    bool okByID = AIG_NodeCluster.TryGetNodeCluster(cl.ID, out var back) && back != null && back.Pointer == cl.Pointer;
                    sb.Append($" | {cn.m_area?.name}: cluster ID {cl.ID}, nodes {(nodes != null ? nodes.Count : 0)} with node cluster IDs [{foreign}], lookup by its ID {(okByID ? "ok" : "FAIL")}, cluster.CourseNode {(cl.CourseNode != null ? "set" : "NULL")}");
                }
            }
        }
        catch (Exception e) { sb.Append(" | EXCEPTION " + e.GetType().Name + ": " + e.Message); }
        return sb.ToString();
    }

    // A wide tile's volume, tested with the NavMesh triangles: how many triangle centroids lie INSIDE the volume, for how many
    // the cell lookup finds a course node (grouped by area), and why it fails for the rest.
    private static void Sim(string when, AIG_GeomorphNodeVolume vol, LevelGeneration.Dimension dim)
    {
        try
        {
            // Triangulates the whole NavMesh on every call, then keeps only the triangles whose
            // centroids fall inside the volume's bounds, height included.
            var tri = NavMesh.CalculateTriangulation();
            var verts = tri.vertices; var idx = tri.indices;
            if (verts == null || idx == null) { EntryPoint.L.LogInfo($"GIZMOSIM ({when}) no NavMesh yet"); return; }
            var b = vol.m_bounds;
            int inside = 0, found = 0;                                          // triangles within the volume / the lookup found their area
            var naOk = new System.Collections.Generic.SortedDictionary<string, int>(); var naNo = new System.Collections.Generic.SortedDictionary<string, int>();
            for (int i = 0; i + 2 < idx.Length; i += 3)
            {
                var a = verts[idx[i]]; var bV = verts[idx[i + 1]]; var cV = verts[idx[i + 2]];
                // 0.333333 approximates one third, so cen is the triangle's centroid.
                var cen = (a + bV + cV) * 0.333333f;
                if (!b.Contains(cen)) continue;
                inside++;
                float minY = Mathf.Min(a.y, Mathf.Min(bV.y, cV.y)), maxY = Mathf.Max(a.y, Mathf.Max(bV.y, cV.y));
                // The window is at least 1.5 units. A triangle spanning y 0 to 2 gets a tolerance
                // of 3.
                float tol = Mathf.Max(1.5f, (maxY - minY) * 1.5f); // a sloping triangle's corners sit further from the centroid's y
                string area; string err = null;
                try
                {
                    err = Lookup(dim, cen, tol, out area);
                    // Area names containing "Area " are shortened to the six characters starting
                    // there, so "Zone Area B_1" is counted under "Area B". Other names are counted
                    // as they are.
                    if (err == null) { found++; var key = area.Contains("Area ") ? area.Substring(area.IndexOf("Area "), 6) : area; naOk.TryGetValue(key, out var c); naOk[key] = c + 1; continue; }
                }
                catch (Exception e) { err = e.GetType().Name; }
                // Failures are grouped by the step Lookup reported. An exception is grouped by its
                // type name instead.
                naNo.TryGetValue(err, out var c2); naNo[err] = c2 + 1;
            }
            // The failure count is logged as inside minus okCount, so every triangle inside the
            // volume appears in exactly one of the two groups.
            int okCount = System.Linq.Enumerable.Sum(naOk.Values);
            EntryPoint.L.LogInfo($"GIZMOSIM ({when}) '{vol.gameObject.name}': NavMesh triangles in the volume {inside}; the gizmo's lookup finds a course node for {okCount} [{string.Join(", ", System.Linq.Enumerable.Select(naOk, k => $"{k.Key} {k.Value}"))}], not for {inside - okCount} [{string.Join(", ", System.Linq.Enumerable.Select(naNo, k => $"{k.Key} {k.Value}"))}]");
        }
        catch (Exception e) { EntryPoint.L.LogError($"GIZMOSIM ({when}) 실패: {e.Message}"); }
    }
}
