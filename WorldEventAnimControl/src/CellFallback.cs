/*
 * Patches the game's geomorph node-volume lookup so that positions in grid cells holding no tile
 * are resolved by a plain bounds test, and adds map and player diagnostics around it. Setup clears
 * and refills the static volume list and the occupied-cell set, then either runs the map dumps or
 * only the layout-specific map rebuild. The Harmony prefix and Tick both read that shared state
 * and do nothing while it holds no volumes; Clear empties it again. Cells come from CellOf and are
 * packed by Key, and that packed form also keys s_logged, which holds negative sentinels as well
 * so that each failure kind is logged only once. Every diagnostic catches its own exceptions and
 * writes to EntryPoint.L.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Player;
using UnityEngine;
using UnityEngine.AI;
using AIGraph;
using Il2CppInterop.Runtime;

namespace WorldEventAnimControl;

// Geomorph node-volume fallback and map diagnostics.
//   Level load  CELLFALLBACK collects every AIG_GeomorphNodeVolume and marks the grid cells
//               that hold a tile. A TryGetGeomorphVolume lookup in a cell without a tile
//               falls back to the first node volume whose bounds contain the point.
//   Each second PLAYERNODE readout (DevTools), logged only when the player's node changes.
//   Level enter MAPINFO / MAPPIX / MAPCOVER dumps (LevelDumps); on layout 100017 the map
//               basis is rebuilt from the live navmesh (MAPREBUILD).
//   Extract     MAPEXTRACT counts the extracted navmesh vertices in two boxes (log-only).
//   Hotkey      Ctrl+Shift+M toggles the map's full-visibility debug.
[HarmonyPatch]
internal static class CellFallback
{
    /// <summary>
    /// Filled by Setup in the order FindObjectsOfType returns the volumes; the prefix scans this
    /// list front to back, so when volumes overlap, the earlier one wins.
    /// </summary>
    private static readonly List<AIGraph.AIG_GeomorphNodeVolume> s_vols = new List<AIGraph.AIG_GeomorphNodeVolume>();
    
    // cells (per dimension) that hold a tile's geomorph; key = dim << 40 ^ cx << 20 ^ cz
    private static readonly HashSet<long> s_occupied = new HashSet<long>();
    /// <summary>
    /// Packed cell keys already reported by the prefix, plus the sentinels -1, -2 and -3 that limit
    /// the prefix, PLAYERNODE and MAPDEBUG error logs to one line each.
    /// </summary>
    private static readonly HashSet<long> s_logged = new HashSet<long>();
    /// <summary>
    /// Placeholders until Setup reads the real cell size; with 64 m cells the half-grid is 20.5 ×
    /// 64 = 1312 m.
    /// </summary>
    private static float s_cell = 64f, s_half = 1312f;
    /// <summary>
    /// The dimension sits in bits 40 and up, cx in bits 20–39 and cz in bits 0–19, so the XOR never
    /// mixes fields and acts as an OR. Negative cells wrap to 20-bit two's complement: dim 1, cx
    /// -1, cz 2 gives (1&lt;&lt;40) | (0xFFFFF&lt;&lt;20) | 2. Keys from non-negative dimension
    /// indices are non-negative, so they cannot collide with the sentinels.
    /// </summary>
    private static long Key(int dim, int cx, int cz) => ((long)dim << 40) ^ ((long)(cx & 0xFFFFF) << 20) ^ (uint)(cz & 0xFFFFF);
    private static bool CellOf(LevelGeneration.Dimension dim, Vector3 p, out int cx, out int cz)
    {
        // Out parameters must be assigned even when a null dimension makes the method return
        // false.
        cx = cz = 0;
        if (dim == null) return false;
        Vector3 o = dim.Position;
        // The half-grid offset places the dimension origin mid-cell. With 64 m cells an offset of
        // 0 gives (0+1312)/64 = 20.5, which floors to cell 20; offsets from -1312 to just under
        // 1312 map to cells 0–40. Points beyond that get negative or larger indices, with no
        // clamping.
        cx = Mathf.FloorToInt((p.x - o.x + s_half) / s_cell);
        cz = Mathf.FloorToInt((p.z - o.z + s_half) / s_cell);
        return true;
    }
    public static void Setup()
    {
        // Empties the previous level's volumes, cells and log keys so a second Setup does not add
        // to them.
        Clear();
        try
        {
            // Falls back to 64 m if reading the game constant throws.
            try { s_cell = LevelGeneration.Dimension.DIMENSION_CELL_SIZE; } catch { s_cell = 64f; }
            // The half-grid spans 20.5 cells, which matches the origin-centred 41-cell layout used
            // in CellOf.
            s_half = 20.5f * s_cell;
            var floor = LevelGeneration.Builder.CurrentFloor;
            // Only dimensions that contain at least one node volume have their tiles scanned
            // below.
            var dims = new HashSet<int>();
            // every geomorph node volume; the "Warren" ones are logged
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<AIGraph.AIG_GeomorphNodeVolume>()))
            {
                // FindObjectsOfType with an Il2Cpp type returns base objects, so each one is cast
                // back; failed casts are skipped.
                var v = o.TryCast<AIGraph.AIG_GeomorphNodeVolume>();
                if (v == null) continue;
                s_vols.Add(v);
                dims.Add((int)v.DimensionIndex);
                if (v.gameObject.name.Contains("Warren"))
                {
                    var b0 = v.m_bounds;
                    EntryPoint.L.LogInfo($"CELLFALLBACK volume '{v.gameObject.name}' dim {v.DimensionIndex} bounds min {b0.min} max {b0.max}");
                }
            }
            // Counts tiles, not cells: two tile roots in one cell add 2 here but only 1 to
            // s_occupied, so nTiles can exceed the cell count.
            int nTiles = 0;
            if (floor != null)
                foreach (int d in dims)
                    if (floor.GetDimension((eDimensionIndex)d, out var dimObj) && dimObj != null && dimObj.Tiles != null)
                        foreach (var tile in dimObj.Tiles)
                        {
                            if (tile?.m_geoRoot == null) continue;
                            if (!CellOf(dimObj, tile.m_geoRoot.transform.position, out var cx, out var cz)) continue;
                            s_occupied.Add(Key(d, cx, cz)); nTiles++;
                            if (tile.m_geoRoot.name.Contains("Warren"))
                                EntryPoint.L.LogInfo($"CELLFALLBACK tile '{tile.m_geoRoot.name}' at {tile.m_geoRoot.transform.position} -> cell ({cx},{cz})");
                        }
            EntryPoint.L.LogInfo($"CELLFALLBACK: node volumes {s_vols.Count}, tiles {nTiles} in {s_occupied.Count} cells (cell {s_cell} m, half-grid {s_half})");
        }
        catch (Exception e) { EntryPoint.L.LogError($"CELLFALLBACK 설정 실패: {e.Message}"); }
        // Sits outside the try, so the dumps or the rebuild still run when collecting volumes
        // threw part way.
        if (EntryPoint.LevelDumps)
            DumpMapInfo();
        else
            RebuildOnly();
    }
    // rebuilds the map basis on layout 100017 only, without the dumps
    private static void RebuildOnly()
    {
        try
        {
            var expedition = RundownManager.ActiveExpedition;
            // Nothing happens on any other layout or when no expedition is active.
            if (expedition != null && expedition.LevelLayoutData == 100017u)
                RebuildMapBasis();
        }
        catch (Exception e) { EntryPoint.L.LogError($"MAPREBUILD 실패: {e.Message}"); }
    }
    private static void DumpMapInfo()
    {
        try
        {
            var md = MapDetails.Current;
            // This return and the triangulation one below leave the whole method, so the pixel,
            // coverage and rebuild steps that follow are skipped too.
            if (md == null) { EntryPoint.L.LogInfo("MAPINFO MapDetails.Current null"); return; }
            var cam = md.m_camera;
            var b = md.m_bounds;
            EntryPoint.L.LogInfo($"MAPINFO bounds min {b.min} max {b.max}; camera {(cam == null ? "null" : $"pos {cam.transform.position} near {cam.nearClipPlane} far {cam.farClipPlane} ortho {cam.orthographicSize} (sees y {cam.transform.position.y - cam.farClipPlane:F1}..{cam.transform.position.y - cam.nearClipPlane:F1})")}");
            // Vertices of the whole live navmesh in world space, tested against each box in a full
            // pass per box.
            var tris = NavMesh.CalculateTriangulation().vertices;
            if (tris == null) { EntryPoint.L.LogInfo("MAPINFO triangulation null"); return; }
            // histogram of navmesh vertex heights per known XZ box
            var boxes = new[] {
                ("A_hall", -32f, 32f, 352f, 416f), ("B_silos", 32f, 100f, 394f, 414f),
                ("pit_tube", 74f, 92f, 396f, 430f), ("donut", 40f, 125f, 430f, 505f) };
            // Six bins from consecutive edges, lower bound inclusive: y -36 lands in -60..-30, y
            // 0.1 in -5..15. Vertices below -60 or at 200 and above are counted in n but fall in
            // no bin, so the bin sum can be less than n.
            float[] edges = { -60, -30, -20, -5, 15, 30, 200 };
            foreach (var (name, x0, x1, z0, z1) in boxes)
            {
                var bins = new int[edges.Length - 1];
                int n = 0;
                for (int i = 0; i < tris.Length; i++)
                {
                    var v = tris[i];
                    // Box limits are inclusive here, unlike the strict comparisons in PostExtract.
                    if (v.x < x0 || v.x > x1 || v.z < z0 || v.z > z1) continue;
                    n++;
                    for (int k = 0; k < bins.Length; k++)
                        if (v.y >= edges[k] && v.y < edges[k + 1]) { bins[k]++; break; }
                }
                var parts = new List<string>();
                // Each part reads like "y-60..-30:12", in bin order.
                for (int k = 0; k < bins.Length; k++) parts.Add($"y{edges[k]:F0}..{edges[k + 1]:F0}:{bins[k]}");
                EntryPoint.L.LogInfo($"MAPINFO {name} verts {n} [{string.Join(" ", parts)}]");
            }
        }
        catch (Exception e) { EntryPoint.L.LogError($"MAPINFO 실패: {e.Message}"); }
        SampleMapTexture("level enter");
        MapCoverage("level enter");
        try
        {
            var expedition = RundownManager.ActiveExpedition;
            if (expedition != null && expedition.LevelLayoutData == 100017u)
            {
                RebuildMapBasis();
                // Logged a second time so the coverage before and after the rebuild can be
                // compared.
                MapCoverage("after rebuild");
            }
        }
        catch (Exception e) { EntryPoint.L.LogError($"MAPREBUILD 실패: {e.Message}"); }
    }
    // log-only: counts the extracted navmesh's vertices in the A box and the B/C box
    [HarmonyPatch(typeof(MapDetails), "Extract")]
    [HarmonyPostfix]
    private static void PostExtract(MapDetails __instance)
    {
        try
        {
            // The DevTools check is inside the try, so with it off the postfix only returns.
            if (!EntryPoint.DevTools) return;
            var mesh = __instance?.m_navmesh;
            var verts = mesh?.vertices;
            if (verts == null) { EntryPoint.L.LogInfo("MAPEXTRACT mesh null"); return; }
            // count extracted vertices inside both boxes
            int cTun = 0, cB = 0;
            for (int i = 0; i < verts.Length; i++)
            {
                var v = verts[i];
                // The B/C box needs x > 32 and the A box x < 32, so no vertex can fall in both;
                // the else-if only saves the second test.
                if (v.x > 32 && v.x < 125 && v.z > 394 && v.z < 505) cB++;
                else if (v.x > -32 && v.x < 32 && v.z > 352 && v.z < 416) cTun++;
            }
            EntryPoint.L.LogInfo($"MAPEXTRACT t={Time.time:F1} verts {verts.Length}: ZONE 14 A box {cTun}, B/C box {cB}");
        }
        catch (Exception e) { EntryPoint.L.LogError($"MAPEXTRACT 실패: {e.Message}"); }
    }
    private static void RebuildMapBasis()
    {
        MapDetails md = MapDetails.Current;
        // All four fields are needed: the material for the renderer, and the texture and camera
        // that the map drawing relies on.
        if (md == null || md.m_navmeshMaterial == null || md.m_mapTexture == null || md.m_camera == null)
        {
            EntryPoint.L.LogInfo("MAPREBUILD 준비 안 됨");
            return;
        }
        NavMeshTriangulation t = NavMesh.CalculateTriangulation();
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> vertices = t.vertices;
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int> indices = t.indices;
        // An empty navmesh leaves the existing map basis untouched.
        if (vertices == null || indices == null || vertices.Length == 0)
        {
            EntryPoint.L.LogInfo("MAPREBUILD 네비메시 없음");
            return;
        }
        Mesh m = new Mesh();
        m.name = "NavMesh";
        // 32-bit indices lift the 65535-vertex limit of the default 16-bit format, which a
        // whole-level navmesh can exceed.
        m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        m.vertices = vertices;
        m.triangles = indices;
        // Every normal points straight up, so the flat navmesh shades evenly when viewed from
        // above.
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> normals = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>((long)vertices.Length);
        for (int i = 0; i < normals.Length; i++)
        {
            normals[i] = Vector3.up;
        }
        m.normals = normals;
        // A new GameObject is created on every call; nothing here removes an earlier one.
        GameObject go = new GameObject("MapNavmesh");
        MeshFilter mf = go.AddComponent<MeshFilter>();
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mf.mesh = m;
        mr.sharedMaterial = md.m_navmeshMaterial;
        // The MapDetails mesh and renderer fields are replaced before DrawMapBasis is called.
        md.m_navmesh = m;
        md.m_mapMeshRenderer = mr;
        md.DrawMapBasis();
        // Triangle count is the index count divided by 3.
        EntryPoint.L.LogInfo("MAPREBUILD 지도 바탕 다시 그림: 정점 " + vertices.Length + ", 삼각형 " + (indices.Length / 3));
    }
    // per course node of main-layer zones 11 and 14: how the map texture looks at its
    // nodes (alpha > 0.5, rgb > 0.05, mean colour) and which navmesh areas lie in its box
    private static void MapCoverage(string why)
    {
        // Declared outside the try so the outer finally can destroy the readback texture on every
        // path.
        Texture2D rgb = null;
        try
        {
            MapDetails md = MapDetails.Current;
            RenderTexture tex = md == null ? null : md.m_mapTexture;
            Camera cam = md == null ? null : md.m_camera;
            LevelGeneration.LG_Floor lf = LevelGeneration.Builder.CurrentFloor;
            if (tex == null || cam == null || lf == null) return;
            // Quarter resolution, at least 1 pixel: a 1024×1024 map texture gives a 256×256 grid.
            int gw = Math.Max(1, tex.width / 4), gh = Math.Max(1, tex.height / 4);
            // Blit scales the map texture down into this temporary half-float target, which is
            // released in the inner finally.
            RenderTexture grid = RenderTexture.GetTemporary(gw, gh, 0, RenderTextureFormat.ARGBHalf);
            // The active render target is restored afterwards so other rendering is not left
            // reading from the grid.
            var prevRT = RenderTexture.active;
            try
            {
                Graphics.Blit(tex, grid);
                RenderTexture.active = grid;
                rgb = new Texture2D(gw, gh, TextureFormat.RGBAHalf, false);
                // ReadPixels copies from the currently active target, which is why the grid is
                // made active first.
                rgb.ReadPixels(new Rect(0, 0, gw, gh), 0, 0);
                rgb.Apply(false);
            }
            finally { RenderTexture.active = prevRT; RenderTexture.ReleaseTemporary(grid); }
            NavMeshTriangulation t = NavMesh.CalculateTriangulation();
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3> verts = t.vertices;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int> idx = t.indices;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int> ar = t.areas;
            foreach (var zone in lf.allZones)
            {
                if (zone == null || zone.Layer == null || zone.Layer.m_type != LevelGeneration.LG_LayerType.MainLayer) continue;
                // Only main-layer zones with alias 11 or 14 are measured.
                if (zone.Alias != 11 && zone.Alias != 14) continue;
                foreach (var cn in zone.m_courseNodes)
                {
                    var cluster = cn?.m_nodeCluster;
                    if (cluster == null) continue;
                    var nodes = cluster.m_nodes;
                    if (nodes == null || nodes.Count == 0) continue;
                    int inBox = 0, aboveHalf = 0, aboveDim = 0;
                    Color sum = Color.clear;
                    // Starting at the opposite extremes makes the first node set both corners.
                    Vector3 lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
                    for (int ni = 0; ni < nodes.Count; ni++)
                    {
                        AIG_INode node = nodes[ni];
                        if (node == null || node.BelongsToGate) continue;
                        Vector3 wp = node.Position;
                        // The box grows before the viewport test, so it also covers nodes that
                        // fall off the texture.
                        lo = Vector3.Min(lo, wp); hi = Vector3.Max(hi, wp);
                        Vector3 vp = cam.WorldToViewportPoint(wp);
                        // Viewport coordinates run 0–1 across the camera view: vp.x 0.5 on a
                        // 256-wide grid gives column 128. Nodes outside the grid are skipped
                        // without a sample.
                        int px = (int)(vp.x * gw), py = (int)(vp.y * gh);
                        if (px < 0 || py < 0 || px >= gw || py >= gh) continue;
                        Color q = rgb.GetPixel(px, py);
                        inBox++;
                        sum += q;
                        if (q.a > 0.5f) aboveHalf++;
                        if (Mathf.Max(q.r, Mathf.Max(q.g, q.b)) > 0.05f) aboveDim++;
                    }
                    // With no sampled node there is nothing to average, and the percentages below
                    // would divide by zero.
                    if (inBox == 0) continue;
                    var vc = new SortedDictionary<int, int>();
                    if (verts != null && idx != null && ar != null)
                        for (int i = 0; i < ar.Length; i++)
                        {
                            Vector3 cen = (verts[idx[i * 3]] + verts[idx[i * 3 + 1]] + verts[idx[i * 3 + 2]]) / 3f;
                            // Keeps triangles whose centroid lies inside the course node's node
                            // box grown by 1 m on every axis.
                            if (cen.x < lo.x - 1f || cen.x > hi.x + 1f || cen.y < lo.y - 1f || cen.y > hi.y + 1f || cen.z < lo.z - 1f || cen.z > hi.z + 1f) continue;
                            // Counts triangles per navmesh area; the sorted dictionary makes the
                            // log list areas in ascending order.
                            vc.TryGetValue(ar[i], out int c); vc[ar[i]] = c + 1;
                        }
                    Color mean = sum / inBox;
                    // Percentages use integer division: 7 of 9 nodes gives 77%.
                    EntryPoint.L.LogInfo($"MAPCOVER ({why}) ZONE {zone.Alias} {cn.m_area?.name}: nodes {inBox}, alpha>0.5 {aboveHalf * 100 / inBox}%, rgb>0.05 {aboveDim * 100 / inBox}%, mean ({mean.r:F2},{mean.g:F2},{mean.b:F2},{mean.a:F2}); navmesh tri areas [{string.Join(" ", vc.Select(kv => $"{kv.Key}:{kv.Value}"))}]");
                }
            }
        }
        catch (Exception e) { EntryPoint.L.LogError($"MAPCOVER 실패: {e.Message}"); }
        finally { if (rgb != null) UnityEngine.Object.Destroy(rgb); }
    }
    // single-pixel reads of the live map texture at known world points
    private static void SampleMapTexture(string why)
    {
        try
        {
            MapDetails md = MapDetails.Current;
            RenderTexture tex = md == null ? null : md.m_mapTexture;
            Camera cam = md == null ? null : md.m_camera;
            if (tex == null || cam == null)
            {
                EntryPoint.L.LogInfo($"MAPPIX ({why}) texture {(tex == null ? "null" : "ok")} camera {(cam == null ? "null" : "ok")}");
                return;
            }
            var samples = new (string name, Vector3 world)[] {
                ("A_hall", new Vector3(0, 0, 384)), ("A_tunnel", new Vector3(15, 0, 400)),
                ("B_silo", new Vector3(50, 0.1f, 404)), ("B_bridge", new Vector3(70, 5, 404)),
                ("pit", new Vector3(85, -36, 406)), ("tube", new Vector3(80, -36, 420)),
                ("donut", new Vector3(80, -36, 462)), ("roomN", new Vector3(79, -36, 501)),
                ("void", new Vector3(150, 0, 300)) };
            RenderTexture prevRT = RenderTexture.active;
            // One 1×1 float texture is reused for every sample and destroyed in the finally.
            Texture2D px = new Texture2D(1, 1, TextureFormat.RGBAFloat, false);
            var sb = new System.Text.StringBuilder();
            try
            {
                // Makes the map texture the source for ReadPixels; the previous target is restored
                // in the finally.
                RenderTexture.active = tex;
                foreach (var (name, w) in samples)
                {
                    Vector3 vp = cam.WorldToViewportPoint(w);
                    // Clamping makes points outside the camera view, such as the "void" sample,
                    // read the nearest edge pixel instead of failing.
                    int px2 = Mathf.Clamp((int)(vp.x * tex.width), 0, tex.width - 1);
                    int py2 = Mathf.Clamp((int)(vp.y * tex.height), 0, tex.height - 1);
                    px.ReadPixels(new Rect(px2, py2, 1, 1), 0, 0);
                    Color c = px.GetPixel(0, 0);
                    sb.Append($" {name}@({px2},{py2})=({c.r:F2},{c.g:F2},{c.b:F2},{c.a:F2})");
                }
            }
            finally { RenderTexture.active = prevRT; UnityEngine.Object.Destroy(px); }
            // The texture size and format are logged with the samples because the pixel positions
            // depend on them.
            EntryPoint.L.LogInfo($"MAPPIX ({why}) {tex.width}x{tex.height} fmt {tex.format}:{sb}");
        }
        catch (Exception e) { EntryPoint.L.LogError($"MAPPIX 실패: {e.Message}"); }
    }
    public static void Clear()
    {
        s_vols.Clear(); s_occupied.Clear(); s_logged.Clear();
        // s_nextTick and s_mapDebug keep their values across Clear.
        s_hits = 0; s_lastNode = null;
    }
    /// <summary>
    /// Number of lookups answered by the fallback since the last Clear, shown in the PLAYERNODE
    /// line.
    /// </summary>
    private static int s_hits;
    /// <summary>
    /// Time.time at which the next PLAYERNODE check may run.
    /// </summary>
    private static float s_nextTick;
    /// <summary>
    /// Last logged node string; PLAYERNODE is written only when it changes.
    /// </summary>
    private static string s_lastNode;
    private static bool s_mapDebug; // Ctrl+Shift+M toggle: map full-visibility debug state
    // runs before the native TryGetGeomorphVolume: for a point in a cell without a tile,
    // the first node volume whose bounds contain it is returned and the native lookup skipped
    [HarmonyPatch(typeof(AIGraph.AIG_GeomorphNodeVolume), nameof(AIGraph.AIG_GeomorphNodeVolume.TryGetGeomorphVolume))]
    [HarmonyPrefix]
    private static bool Prefix(eDimensionIndex __1, Vector3 __2, ref AIGraph.AIG_GeomorphNodeVolume __3, ref bool __result)
    {
        // Before Setup, or in a level with no volumes or tiles, the native lookup always runs.
        if (s_vols.Count == 0 || s_occupied.Count == 0) return true;
        try
        {
            var lf = LevelGeneration.Builder.CurrentFloor;
            // Returning true lets the native TryGetGeomorphVolume run; any case this prefix cannot
            // resolve is handed back to it.
            if (lf == null || !lf.GetDimension(__1, out var dim) || dim == null) return true;
            if (!CellOf(dim, __2, out int cx, out int cz)) return true;
            // cells that hold a tile stay with the native lookup; only empty cells
            // get the bounds fallback
            if (s_occupied.Contains(Key((int)__1, cx, cz))) return true;
            // Takes the first volume in the same dimension whose bounds contain the point, in
            // s_vols order.
            foreach (var vol in s_vols)
            {
                if (vol == null || vol.DimensionIndex != __1) continue;
                if (!vol.m_bounds.Contains(__2)) continue;
                // Sets the out volume and the return value that Harmony hands to the caller in
                // place of the native result.
                __3 = vol; __result = true; s_hits++;
                // HashSet.Add returns false for a cell it already holds, so each empty cell is
                // logged once until Clear.
                if (s_logged.Add(Key((int)__1, cx, cz)))
                    EntryPoint.L.LogInfo($"CELLFALLBACK 격자 칸 ({cx},{cz}) 에 타일 없음 -> '{vol.gameObject.name}' 노드 볼륨 사용 (pos {__2})");
                return false; // bounds hit -> skip the native lookup
            }
        }
        catch (Exception e) { if (s_logged.Add(-1)) EntryPoint.L.LogError($"CELLFALLBACK 실패: {e.Message}"); }
        // Also reached when no volume contains the point, so an empty cell with no bounds hit
        // still gets the native answer.
        return true;
    }
    public static void Tick()
    {
        // Until Setup has found volumes, both the hotkey and the PLAYERNODE readout stay inactive.
        if (s_vols.Count == 0) return;
        try
        {
            // Ctrl+Shift+M toggles the map's full-visibility debug; the map texture is
            // sampled before each toggle
            if (EntryPoint.TearTestKey != null && EntryPoint.TearTestKey.Value && Input.GetKeyDown(KeyCode.M))
            {
                if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) &&
                    (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
                {
                    var md = MapDetails.Current;
                    if (md != null)
                    {
                        // Sampling before the flip records the state being left, and the reason
                        // text names the direction.
                        SampleMapTexture(s_mapDebug ? "before toggle off" : "before toggle on");
                        MapCoverage(s_mapDebug ? "before toggle off" : "before toggle on");
                        s_mapDebug = !s_mapDebug;
                        MapDetails.SetFullVisibilityDebug(s_mapDebug);
                        var b = md.m_bounds;
                        EntryPoint.L.LogInfo($"MAPDEBUG full visibility {s_mapDebug}, map bounds min {b.min} max {b.max}, texture {(md.m_mapTexture == null ? "null" : $"{md.m_mapTexture.width}x{md.m_mapTexture.height}")}");
                    }
                    else EntryPoint.L.LogInfo("MAPDEBUG MapDetails.Current null");
                }
            }
        }
        catch (Exception e) { if (s_logged.Add(-3)) EntryPoint.L.LogError($"MAPDEBUG 실패: {e.Message}"); }
        // Throttled to one check per second. s_nextTick moves forward before the work, so a
        // failing check also waits a second.
        if (!EntryPoint.DevTools || Time.time < s_nextTick) return;
        s_nextTick = Time.time + 1.0f;
        try
        {
            if (!PlayerManager.TryGetLocalPlayerAgent(out var pa) || pa == null) return;
            var cn = pa.CourseNode;
            // The node is named as "parent/area", or "null" when the player has no course node or
            // area.
            string node = cn?.m_area != null ? cn.m_area.transform.parent?.name + "/" + cn.m_area.name : "null";
            // With an unchanged node nothing is logged, so the fallback hit count appears only on
            // node changes.
            if (node == s_lastNode) return;
            s_lastNode = node;
            Vector3 pos = pa.Position;
            string cell = "?";
            var curF = LevelGeneration.Builder.CurrentFloor;
            if (curF != null && curF.GetDimension(pa.DimensionIndex, out var pd) && CellOf(pd, pos, out int cx, out int cz))
                cell = $"({cx},{cz}) {(s_occupied.Contains(Key((int)pa.DimensionIndex, cx, cz)) ? "tile" : "EMPTY")}";
            string mapTime = pa.m_mapVisibilityTrans != null
                ? $"{pa.m_mapVisibilityTrans.position} active {pa.m_mapVisibilityTrans.gameObject.activeInHierarchy}"
                : "null";
            EntryPoint.L.LogInfo($"PLAYERNODE {node} pos {pos} cell {cell} goodVol {(pa.m_goodNodeVolume == null ? "null" : "ok")} goodCluster {(pa.m_goodNodeCluster == null ? "null" : "ok")} fallback hits {s_hits} mapCone {mapTime}");
        }
        catch (Exception e) { if (s_logged.Add(-2)) EntryPoint.L.LogError($"PLAYERNODE 실패: {e.Message}"); }
    }
}
