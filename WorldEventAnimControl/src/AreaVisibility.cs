/*
 * Reads rules from a JSON file at level setup and, while a culling camera sits in certain zone
 * nodes, forces other zones' nodes, cullables and lights to render. Setup turns each rule into
 * either a plain node-to-nodes link in s_links or a BoxLink in s_boxLinks. Postfixes on both
 * camera visibility passes call ShowLinked, which runs the box logic first, then shows linked
 * nodes and moves their lights onto the camera node. The SortAndUpdateLights prefix and postfix
 * then read s_active, set by ShowLinked, to show those lights and add them to the visible light
 * lists. For box rules, cullables touching the box are cached once, tested against the main camera
 * frustum each pass, and can be kept on by a Hide prefix that is patched in and out at runtime.
 */
using BepInEx.Logging;
using CullingSystem;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace WorldEventAnimControl;

/// <summary>
/// 설정 파일(WorldEventAnimControl/AreaVisibility.json)의 규칙에 따라, 카메라가 있는 구역에서
/// 다른 구역의 조각과 조명을 함께 렌더링한다. 상자가 적힌 규칙은 카메라가 그 상자 안일 때
/// 상자 안 조각 중 화면에 걸리는 것만 보여준다.
/// </summary>
[HarmonyPatch]
internal static class AreaVisibility
{
    /// <summary>
    /// One deserialized JSON entry. FromZone and ShowZones are matched against zone Alias values in
    /// Setup, and ShowZones entries with no matching zone are skipped without a message. Box takes
    /// effect only when it holds exactly two three-element arrays; any other shape makes the rule a
    /// plain link.
    /// </summary>
    private class Rule
    {
        public uint LevelLayout { get; set; }       // 이 모양에서만 적용(0이면 어디서나)
        public int FromZone { get; set; }
        public List<int> ShowZones { get; set; } = new();
        // 상자의 모서리 둘 [[x,y,z],[x,y,z]]. 있으면 이 규칙은 상자 방식으로 동작한다
        // (카메라가 상자 안일 때만 그 안 조각을 보여준다).
        public List<float[]>? Box { get; set; }
    }
    /// <summary>
    /// Runtime form of a box rule. From holds the camera-side node pointers that can activate it,
    /// and Targets holds the nodes searched for cullables. Cached, CachedNode and CachedBounds are
    /// filled together and indexed in parallel, so entry i of each describes one cullable.
    /// CachedNodes lists nodes instead. A null Cached means the cache still has to be built.
    /// </summary>
    private class BoxLink
    {
        public string Name = "";
        public readonly HashSet<nint> From = new(); // C_Node 포인터(값으로 비교하지 않음)
        public readonly List<CullingSystem.C_Node> Targets = new();
        public Bounds Box;
        public List<CullingSystem.C_Cullable>? Cached;     // 상자에 걸리는 조각, 처음 한 번만 계산
        public List<CullingSystem.C_Node>? CachedNodes;    // 조각이 든 노드(상자가 켜지면 보여줌)
        public List<nint>? CachedNode;                     // 조각별 소속 노드 포인터
        public List<Bounds>? CachedBounds;                 // 조각별 그림 경계 상자(화면 시험용)
        /// <summary>
        /// Only used to log a line when the active state changes, not on every pass.
        /// </summary>
        public bool WasActive;
    }
    private class Config { public List<Rule> Rules { get; set; } = new(); }

    /// <summary>
    /// Side output of TouchesBox: the bounds of the cullable tested last. BuildBoxCache reads it
    /// right after each call, so no other TouchesBox call may come between the two.
    /// </summary>
    private static Bounds s_lastUnion;
    private static readonly List<BoxLink> s_boxLinks = new();
    // 본 게임이 조각을 끄는 처리(Hide)를 막아, 화면에 걸린 다른 노드 조각을 켜 둔 채 지킨다.
    // 지키는 조각의 렌더러가 꺼진 것이 보이면 예전 방식으로 돌아간다.
    private static readonly HashSet<nint> s_keep = new();                      // Hide 를 막을 조각 포인터
    /// <summary>
    /// Cleared at the start of each ShowBoxes pass; ReleaseKept frees every kept pointer that is
    /// not in it.
    /// </summary>
    private static readonly HashSet<nint> s_wantNow = new();                   // 지금 시험 통과한 조각들
    /// <summary>
    /// Keeps the object and its owning node pointer for each kept cullable, because ReleaseKept
    /// needs the node to decide whether to hide it.
    /// </summary>
    private static readonly Dictionary<nint, (CullingSystem.C_Cullable obj, nint node)> s_keepObj = new();
    /// <summary>
    /// Set to false once a kept renderer is found disabled, and back to true only by Clear. While
    /// it is false, ShowBoxes just calls Show on every pass.
    /// </summary>
    private static bool s_keepOn = true;
    // ReleaseKept 에서 쓰는 임시 목록
    private static readonly List<nint> s_tmp = new();

    /// <summary>
    /// Camera node pointer that lights were last moved to, or Zero when none are moved;
    /// MoveLightsTo returns early on a match, so lights move once per node entry.
    /// </summary>
    private static nint s_movedTo;
    /// <summary>
    /// Target list of the current linked camera node, read by both SortAndUpdateLights patches;
    /// null turns those patches off.
    /// </summary>
    private static List<CullingSystem.C_Node>? s_active;
    /// <summary>
    /// Next unscaled time at which a box summary is logged, every 20 seconds, shared by all boxes.
    /// </summary>
    private static float s_nextBoxLog;
    /// <summary>
    /// Next unscaled time for the one-second check of kept renderers.
    /// </summary>
    private static float s_nextKeepCheck;
    private static float s_lastActive = -99f;
    /// <summary>
    /// Reused buffers for the six frustum plane normals and distances, filled once per active box
    /// rather than once per cullable.
    /// </summary>
    private static readonly Vector3[] s_pn = new Vector3[6];
    private static readonly float[] s_pd = new float[6];

    /// <summary>
    /// Renderers come from a C_CullBucket list or else a C_CullingCluster array. Returns true if
    /// any non-null renderer overlaps the box, while the union covers all of them. Example: with
    /// three renderers where only the second overlaps, rendTotal grows by 3, rendIn by 1, and the
    /// result is true. rendTotal and rendIn add up across calls and are used only for the
    /// BuildBoxCache log.
    /// </summary>
    private static bool TouchesBox(CullingSystem.C_Cullable c, Bounds box, ref int rendTotal, ref int rendIn)
    {
        // Reset first, so a cullable whose renderers are all null leaves default bounds rather
        // than a stale union from the previous call.
        s_lastUnion = default;
        bool any = false;
        bool hit = false;
        var L = c.TryCast<C_CullBucket>()?.Renderers;
        Il2CppReferenceArray<Renderer>? A = null;
        if (L is null)
        {
            var cl = c.TryCast<C_CullingCluster>();
            if (cl is not null) A = cl.Renderers;
        }
        // If the cullable is neither type, n is 0 and the cullable's own Bounds is used.
        int n = L is not null ? L.Count : (A is not null ? A.Length : 0);
        if (n == 0)
        {
            // 렌더러가 없으면 본 게임이 준비해 둔 조각 경계 상자를 기준으로 한다.
            // 크기가 0인 상자는 원점에 있어 가까운 방에 잘못 묶일 수 있어 뺀다.
            s_lastUnion = c.Bounds;
            return c.Bounds.size != Vector3.zero && c.Bounds.Intersects(box);
        }
        for (int i = 0; i < n; i++)
        {
            var r = L is not null ? L[i] : A![i];
            // Null renderers are skipped and not counted in rendTotal.
            if (r == null) continue;
            rendTotal++;
            var b = r.bounds;
            // The first renderer seeds the union, because encapsulating into default bounds would
            // stretch it to the origin.
            if (!any) { s_lastUnion = b; any = true; }
            else s_lastUnion.Encapsulate(b);
            // 빈 그림 경계 상자는 0,0,0에 있으므로, 그때는 렌더러 위치로 시험한다.
            var hit_r = b.size != Vector3.zero ? b.Intersects(box)
                                               : box.Contains(r.transform.position);
            // One hit is enough, but the loop continues so that the union and counters cover every
            // renderer.
            if (hit_r)
            {
                rendIn++;
                hit = true;
            }
        }
        return hit;
    }

    // 상자에 걸리는 조각을 한 번만 구해 저장한다(걸린 조각이 하나라도 있으면 그 조각이 든 노드도 저장).
    private static void BuildBoxCache(BoxLink bl)
    {
        // Allocating all four lists first makes Cached non-null, which ShowBoxes treats as built.
        // If a step then throws during Setup, the catch there resets Cached to null so that the
        // build is retried when the box turns on.
        bl.Cached = new();
        bl.CachedNodes = new();
        bl.CachedNode = new();
        bl.CachedBounds = new();
        int all = 0, rendTotal = 0, rendIn = 0;
        var start = DateTime.Now;
        foreach (var n in bl.Targets)
        {
            if (n == null) continue;
            // The count before this node's cullables decides at the end whether the node itself
            // goes into CachedNodes.
            int before = bl.Cached.Count;
            var buckets = n.CullBucketsInTree_List;
            if (buckets is not null)
                for (int i = 0; i < buckets.Count; i++)
                {
                    var c = buckets[i]; all++;
                    if (c != null && TouchesBox(c, bl.Box, ref rendTotal, ref rendIn))
                    {
                        bl.Cached.Add(c);
                        bl.CachedNode.Add(n.Pointer);
                        // s_lastUnion is still the value from the TouchesBox call just above.
                        bl.CachedBounds.Add(s_lastUnion);
                    }
                }
            // 노드의 정적 조각 목록.
            var sl = n.m_staticCullables;
            if (sl is not null)
                for (int i = 0; i < sl.Count; i++)
                {
                    var c = sl[i]; all++;
                    if (c != null && TouchesBox(c, bl.Box, ref rendTotal, ref rendIn))
                    {
                        bl.Cached.Add(c);
                        bl.CachedNode.Add(n.Pointer);
                        bl.CachedBounds.Add(s_lastUnion);
                    }
                }
            // Only nodes that gave at least one cullable are recorded, so ShowBoxes shows no node
            // with nothing in the box.
            if (bl.Cached.Count > before) bl.CachedNodes.Add(n);
        }
        // The log reports hits against all cullables tested, renderer hits, contributing nodes and
        // the build time.
        EntryPoint.L.LogInfo($"AreaVisibility: {bl.Name} 상자 안 조각 {bl.Cached.Count}/{all}개 " +
                             $"(렌더러 {rendIn}/{rendTotal}, 노드 {bl.CachedNodes.Count}개, " +
                             $"{(DateTime.Now - start).TotalMilliseconds:F0} ms)");
    }

    /// <summary>
    /// The file sits in a WorldEventAnimControl folder beside the plugin assembly; if the directory
    /// cannot be read, the path becomes relative.
    /// </summary>
    private static string ConfigPath
        => System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(typeof(AreaVisibility).Assembly.Location) ?? "",
            "WorldEventAnimControl", "AreaVisibility.json");

    /// <summary>
    /// Comments and trailing commas are allowed, and property names ignore case, so "fromZone"
    /// fills FromZone.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
    };

    // 노드 포인터 -> 이어서 보여줄 노드들
    private static readonly Dictionary<nint, List<CullingSystem.C_Node>> s_links = new();

    // 본 게임이 꺼 둔 조명(값으로 비교하지 않고 포인터로 기록).
    private static readonly HashSet<nint> s_lightsOff = new();
    // 노드에서 꺼내 카메라 노드로 옮긴 조명 -> 원래 노드(카메라가 떠나면 되돌림)
    private static readonly Dictionary<nint, (CullingSystem.C_Light light, CullingSystem.C_Node home)> s_movedLights = new();

    /// <summary>
    /// Drops every rule and runtime record and turns keeping back on. SetBlock(false) removes the
    /// Hide prefix if it was applied.
    /// </summary>
    public static void Clear()
    {
        s_links.Clear(); s_boxLinks.Clear();
        s_keep.Clear(); s_keepObj.Clear(); s_wantNow.Clear(); s_keepOn = true;
        s_active = null;
        s_movedLights.Clear(); s_movedTo = nint.Zero; s_lightsOff.Clear();
        SetBlock(false);
    }

    /// <summary>
    /// Needs the floor to be built, because it reads CurrentFloor. It rebuilds both rule sets on
    /// each call. A missing file leaves them empty, and any exception is logged and empties
    /// s_links.
    /// </summary>
    public static void Setup()
    {
        s_links.Clear(); s_boxLinks.Clear();
        try
        {
            if (!File.Exists(ConfigPath)) return;
            var cfg = System.Text.Json.JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            var ExpeditionInTierData = RundownManager.ActiveExpedition;
            if (cfg == null || ExpeditionInTierData == null) return;

            var zoneNodes = new Dictionary<int, List<CullingSystem.C_Node>>();
            // Maps each zone alias to the cull nodes of its areas; if two zones share an alias,
            // the later one replaces the earlier.
            foreach (var zone in LevelGeneration.Builder.CurrentFloor.allZones)
            {
                if (zone?.m_areas is null) continue;
                var L = new List<CullingSystem.C_Node>();
                foreach (var area in zone.m_areas)
                    if (area?.m_courseNode?.m_cullNode is { } n) L.Add(n);
                zoneNodes[zone.Alias] = L;
            }

            foreach (var rule in cfg.Rules)
            {
                // LevelLayout 0 matches any layout; any other value must equal the active
                // expedition's LevelLayoutData.
                if (rule.LevelLayout != 0 && rule.LevelLayout != ExpeditionInTierData.LevelLayoutData) continue;
                // A rule whose FromZone has no zone is dropped whole.
                if (!zoneNodes.TryGetValue(rule.FromZone, out var from)) continue;
                var targets = new List<CullingSystem.C_Node>();
                foreach (var z in rule.ShowZones)
                    if (zoneNodes.TryGetValue(z, out var l)) targets.AddRange(l);
                if (rule.Box is { Count: 2 } bx && bx[0]?.Length == 3 && bx[1]?.Length == 3)
                {
                    var bl = new BoxLink { Name = $"ZONE {rule.FromZone} -> {string.Join(",", rule.ShowZones)}" };
                    var b = new Bounds();
                    // The first array is used as the minimum corner and the second as the maximum.
                    b.SetMinMax(new Vector3(bx[0][0], bx[0][1], bx[0][2]), new Vector3(bx[1][0], bx[1][1], bx[1][2]));
                    bl.Box = b;
                    foreach (var n in from) bl.From.Add(n.Pointer);
                    bl.Targets.AddRange(targets);
                    s_boxLinks.Add(bl);
                    EntryPoint.L.LogInfo($"AreaVisibility: {bl.Name} 상자 규칙 (카메라가 {b.min}~{b.max} 안일 때 그 상자 안 조각만, 노드 {from.Count} → {targets.Count})");
                    // 상자 안 조각을 미리 구한다. 실패하면 상자가 켜질 때 다시 구한다.
                    try { BuildBoxCache(bl); }
                    catch (Exception ce) { bl.Cached = null; EntryPoint.L.LogWarning($"AreaVisibility: " +
                        $"상자 캐시는 나중에 ({ce.Message})"); }
                    // Box rules never add entries to s_links, so they do not move lights or set
                    // s_active.
                    continue;
                }
                // Several rules from the same zone append to one list per node, so a target node
                // can appear more than once; the Show calls are skipped when a node is already
                // shown.
                foreach (var n in from)
                {
                    if (!s_links.TryGetValue(n.Pointer, out var list)) s_links[n.Pointer] = list = new List<CullingSystem.C_Node>();
                    list.AddRange(targets);
                }
                EntryPoint.L.LogInfo($"AreaVisibility: ZONE {rule.FromZone} 에서 ZONE {string.Join(",", rule.ShowZones)} 같이 렌더링 (노드 {from.Count} → {targets.Count})");
            }
            // The Hide prefix is only installed when at least one box rule exists.
            SetBlock(s_boxLinks.Count > 0);
        }
        catch (Exception e)
        {
            s_links.Clear();
            EntryPoint.L.LogError($"AreaVisibility 설정 실패: {e.Message}");
        }
    }

    // 조명 꺼짐/켜짐 기록(값으로 비교하지 않음)
    [HarmonyPatch(typeof(CullingSystem.C_Light), nameof(CullingSystem.C_Light.SetOn))]
    [HarmonyPrefix]
    private static void PreLightSetOn(CullingSystem.C_Light __instance, bool mode)
    {
        // Runs before SetOn, so the record matches the requested state; lights that never passed
        // through SetOn count as on.
        if (__instance is null) return;
        if (mode) s_lightsOff.Remove(__instance.Pointer);
        else s_lightsOff.Add(__instance.Pointer);
    }

    private static bool IsOff(CullingSystem.C_Light l) => s_lightsOff.Contains(l.Pointer);

    // 이어진 노드들의 조명을 임시로 카메라 노드로 옮겨 그 노드가 처리하게 한다(끝나면 되돌림)
    private static void MoveLightsTo(CullingSystem.C_Node viewer, List<CullingSystem.C_Node> targets)
    {
        // Moving to a new node first returns the previous node's lights. Example: when the camera
        // goes from linked node A to linked node B, A's moved lights go home, then B's targets'
        // lights move to B.
        if (s_movedTo == viewer.Pointer) return;
        RestoreLights();
        foreach (var t in targets)
        {
            var l = t?.m_cLights;
            if (l is null) continue;
            // The lights are copied out before any SetSourceNode call, so the loop over m_cLights
            // finishes before any light's source node changes.
            var batch = new List<CullingSystem.C_Light>();
            for (int i = 0; i < l.Count; i++) if (l[i] != null) batch.Add(l[i]);
            foreach (var x in batch)
            {
                // The target node is stored as the light's home for RestoreLights; a light listed
                // under two targets keeps the last one.
                s_movedLights[x.Pointer] = (x, t!);
                x.SetSourceNode(viewer);
            }
        }
        s_movedTo = viewer.Pointer;
        EntryPoint.L.LogInfo($"AreaVisibility: 조명 {s_movedLights.Count}개를 카메라 노드로 옮김");
    }

    private static void RestoreLights()
    {
        // Even with nothing moved, s_movedTo is reset so that the next MoveLightsTo does not
        // return early.
        if (s_movedLights.Count == 0) { s_movedTo = nint.Zero; return; }
        foreach (var kv in s_movedLights.Values)
            try { if (kv.light != null && kv.home != null) kv.light.SetSourceNode(kv.home); } catch {/*이미 치워진 것*/}
        EntryPoint.L.LogInfo($"AreaVisibility: 조명 {s_movedLights.Count}개 원래 노드로 되돌림");
        s_movedLights.Clear();
        s_movedTo = nint.Zero;
    }

    [HarmonyPatch(typeof(CullingSystem.C_Camera), nameof(CullingSystem.C_Camera.RunVisibility))]
    [HarmonyPostfix]
    private static void PostRunVisibility(CullingSystem.C_Camera __instance)
    {
        ShowLinked(__instance);
    }

    // RunVisibility 대신 RunVisibilityOnPreCull 을 도는 카메라에도 건다.
    [HarmonyPatch(typeof(CullingSystem.C_Camera), nameof(CullingSystem.C_Camera.RunVisibilityOnPreCull))]
    [HarmonyPostfix]
    private static void PostRunVisibilityOnPreCull(CullingSystem.C_Camera __instance)
    {
        ShowLinked(__instance);
    }

    // 본 게임 조명 정리 전에, 이어진 노드의 꺼지지 않은 조명을 보이게 한다.
    [HarmonyPatch(typeof(CullingSystem.C_CullingManager), "SortAndUpdateLights")]
    [HarmonyPrefix]
    private static void PreSortAndUpdateLights()
    {
        // Reads s_active into a local, so it does not matter that the catch sets the field to
        // null.
        var a = s_active;
        if (a == null) return;
        // An exception sets s_active to null, which stops both light patches until ShowLinked
        // assigns it again on a later pass.
        try
        {
            foreach (var n in a) { var l = n?.m_cLights; if (l == null) continue;
                // Lights recorded as off through SetOn are left hidden.
                for (int i = 0; i < l.Count; i++) { var x = l[i]; if (x != null && !x.IsShown && !IsOff(x)) x.Show(); } }
        }
        catch (Exception e) { EntryPoint.L.LogError($"AreaVisibility 조명 실패: {e.Message}"); s_active = null; }
    }

    // 본 게임 조명 정리 뒤, 이어진 노드의 조명을 화면 조명 목록(스팟/포인트)에 넣는다.
    [HarmonyPatch(typeof(CullingSystem.C_CullingManager), "SortAndUpdateLights")]
    [HarmonyPostfix]
    private static void PostSortAndUpdateLights()
    {
        var a = s_active;
        if (a == null) return;
        try
        {
            // Contains is checked before Add, so no light is listed twice in the shared visible
            // lists.
            var spot = C_CullingManager.VisibleSpotLights;
            var point = C_CullingManager.VisiblePointLights;
            foreach (var n in a)
            {
                var l = n?.m_cLights;
                if (l == null) continue;
                for (int i = 0; i < l.Count; i++)
                {
                    var x = l[i];
                    if (x == null || IsOff(x)) continue;   // 본 게임이 꺼 둔 조명은 붙이지 않음
                    // m_isSpot decides which list gets the light.
                    var list = x.m_isSpot ? spot : point;
                    if (list != null && !list.Contains(x)) list.Add(x);
                }
            }
        }
        catch (Exception e) { EntryPoint.L.LogError($"AreaVisibility 조명 목록 실패: {e.Message}"); s_active = null; }
    }

    /// <summary>
    /// A Harmony prefix returning false skips the original method, so Hide and HideSafe do nothing
    /// for kept pointers; a null instance passes through to the original.
    /// </summary>
    private static bool PreHideBlock(CullingSystem.C_Cullable __instance)
    {
        return __instance == null || !s_keep.Contains(__instance.Pointer);
    }

    /// <summary>
    /// The patch method and targets are looked up once and reused when patching in and out.
    /// </summary>
    private static MethodInfo? s_preHide;
    private static MethodInfo?[]? s_hideTargets;
    /// <summary>
    /// s_blockPatched is the current patch state, and s_blockFailed, once set, stops all further
    /// patching.
    /// </summary>
    private static bool s_blockPatched, s_blockFailed;

    private static void SetBlock(bool on)
    {
        // Nothing is done when the state already matches or patching has failed before.
        if (on == s_blockPatched || s_blockFailed) return;
        try
        {
            if (s_hideTargets == null)
            {
                // AccessTools returns null for a missing method, and those entries are skipped in
                // the loop, so count shows how many were found.
                s_hideTargets = new[]
                {
                    AccessTools.Method(typeof(CullingSystem.C_CullBucket), "Hide"),
                    AccessTools.Method(typeof(CullingSystem.C_CullBucket), "HideSafe"),
                    AccessTools.Method(typeof(CullingSystem.C_CullingCluster), "Hide"),
                    AccessTools.Method(typeof(CullingSystem.C_CullingCluster), "HideSafe"),
                };
                s_preHide = AccessTools.Method(typeof(AreaVisibility), nameof(PreHideBlock));
            }
            int count = 0;
            foreach (var m in s_hideTargets)
            {
                if (m == null) continue;
                if (on) EntryPoint.H.Patch(m, prefix: new HarmonyMethod(s_preHide));
                else EntryPoint.H.Unpatch(m, s_preHide!);
                count++;
            }
            s_blockPatched = on;
            EntryPoint.L.LogInfo($"AreaVisibility: 켠 조각 지키기 {(on ? "켬" : "끔")} (Hide 계열 {count}개)");
        }
        catch (Exception e)
        {
            // 손을 대지 못하면 아예 꺼 두고 예전 방식만 쓴다.
            s_blockFailed = true;
            s_keep.Clear(); s_keepObj.Clear();
            EntryPoint.L.LogWarning($"AreaVisibility: 켠 조각 지키기 실패 - 예전 방식으로 계속: {e.Message}");
        }
    }

    // 지키는 조각 중 이번에 화면 시험을 통과하지 못한 것(all 이면 전부)을 푼다.
    private static void ReleaseKept(nint own, bool all)
    {
        if (s_keep.Count == 0) return;
        s_tmp.Clear();
        // Pointers are collected into s_tmp first, because s_keep cannot be changed while it is
        // being enumerated.
        foreach (nint r in s_keep) if (all || !s_wantNow.Contains(r)) s_tmp.Add(r);
        foreach (nint r in s_tmp)
        {
            s_keep.Remove(r);
            if (!s_keepObj.TryGetValue(r, out var o)) continue;
            s_keepObj.Remove(r);
            try
            {
                if (o.obj != null)
                {
                    // ShowBoxes left IsShown false on kept cullables after showing them; it is set
                    // back to true before the hide. Cullables of the camera's own node stay shown.
                    o.obj.IsShown = true;
                    if (o.node != own) o.obj.HideSafe();
                }
            }
            catch {/*이미 치워짐*/}
        }
    }

    // 카메라가 상자 안일 때 상자 안 조각 중 화면에 걸리는 것을 보여준다. 상자 안에 걸리는
    // 조각은 한 번 구해 기억해 둔다.
    private static void ShowBoxes(CullingSystem.C_Camera cam)
    {
        // Any exception drops all box rules and kept records for the rest of the level.
        try
        {
            var node = cam.m_cullAgent?.CurrentNode;
            var camPos = cam.transform.position;
            // own is Zero when the camera has no node, so no cached entry is skipped as the
            // camera's own.
            var own = node != null ? node.Pointer : nint.Zero;
            bool any = false;
            s_wantNow.Clear();
            foreach (var bl in s_boxLinks)
            {
                // Example: with the camera node in From at (5,0,5) and a box from (0,-1,0) to
                // (10,3,10), the box is active; at (12,0,5) it is not.
                bool active = node != null && bl.From.Contains(node.Pointer) && bl.Box.Contains(camPos);
                if (active != bl.WasActive)
                {
                    bl.WasActive = active;
                    EntryPoint.L.LogInfo($"AreaVisibility: {bl.Name} 상자 {(active ? "켬" : "끔")} (카메라 {camPos})");
                }
                if (!active) continue;
                // An exception from this build reaches the outer catch, which clears every box
                // rule.
                if (bl.Cached == null) BuildBoxCache(bl); // 설정 때 미리 못 구한 경우 실행 때 시도
                // The contributing nodes are shown before their cullables.
                foreach (var u in bl.CachedNodes!)
                    if (u != null && !u.IsShown) u.Show();
                // The frustum comes from Camera.main, not from cam. Without a main camera, nodes
                // are still shown but any stays false, so every kept cullable is released.
                var testCam = Camera.main;
                if (testCam == null) continue;
                any = true;
                s_lastActive = Time.unscaledTime;
                var fp = GeometryUtility.CalculateFrustumPlanes(testCam);
                for (int i = 0; i < 6 && i < fp.Length; i++) { s_pn[i] = fp[i].normal; s_pd[i] = fp[i].distance; }
                int shown = 0, seen = 0;
                for (int i = 0; i < bl.Cached.Count; i++)
                {
                    // Cullables of the camera's own node are not tested or kept.
                    if (bl.CachedNode![i] == own) continue;
                    seen++;
                    // 조각 렌더러 경계를 합친 상자를 화면 뼈대와 시험한다(2m 여유).
                    var bd = bl.CachedBounds![i];
                    var bc = bd.center; var be = bd.extents;
                    bool out_ = false;
                    for (int e = 0; e < 6; e++)
                    {
                        var p = s_pn[e];
                        // rr is the box's extent along the plane normal plus a 2 m margin, and the
                        // box is out only when its centre lies further than rr behind a plane.
                        // Example: extents (1,1,1) and normal (0,0,1) give rr = 3, so a signed
                        // distance of -4 culls the box and -2 keeps it.
                        float rr = be.x * Mathf.Abs(p.x) + be.y * Mathf.Abs(p.y) + be.z * Mathf.Abs(p.z) + 2.0f;
                        if ((p.x * bc.x + p.y * bc.y + p.z * bc.z + s_pd[e]) < -rr) { out_ = true; break; }
                    }
                    if (out_) continue;
                    var c = bl.Cached[i];
                    if (c == null) continue;
                    nint r = c.Pointer;
                    s_wantNow.Add(r);
                    if (s_keepOn)
                    {
                        // Only a newly kept cullable is shown; its flag is then set to false, and
                        // shown counts only new entries.
                        if (s_keep.Add(r))
                        {
                            s_keepObj[r] = (c, bl.CachedNode[i]);
                            if (!c.IsShown) c.Show();
                            c.IsShown = false;
                            shown++;
                        }
                    }
                    else if (!c.IsShown)
                    {
                        // Without keeping, Show is called again on each pass for any cullable that
                        // is no longer flagged as shown.
                        c.Show(); shown++;
                    }
                }
                // Because the timer is shared, only the first active box after each 20-second
                // interval logs.
                if (Time.unscaledTime >= s_nextBoxLog)
                {
                    s_nextBoxLog = Time.unscaledTime + 20f;
                    EntryPoint.L.LogInfo($"AreaVisibility: {bl.Name} 상자 - 다른 노드 조각 {seen}개 중 이번에 켠 것 {shown}개, 지키는 중 {s_keep.Count}개 (전체 캐시 {bl.Cached.Count})");
                }
            }
            // 지키는 조각(렌더러가 있는 앞의 6개)의 렌더러가 실제로 켜져 있는지 1초마다 확인해,
            // 꺼진 것이 있으면 지키기를 끄고 예전 방식으로 되돌아간다.
            if (any && s_keepOn && s_keep.Count > 0 && Time.unscaledTime >= s_nextKeepCheck)
            {
                s_nextKeepCheck = Time.unscaledTime + 1.0f;
                int kept = 0, off = 0;
                foreach (var o in s_keepObj.Values)
                {
                    // Looks at the first renderer of up to six kept cullables that have one.
                    if (kept >= 6) break;
                    Renderer? rd = null;
                    var b = o.obj.TryCast<C_CullBucket>();
                    if (b is not null) { var L = b.Renderers; if (L is not null && L.Count > 0) rd = L[0]; }
                    else
                    {
                        var cl = o.obj.TryCast<C_CullingCluster>();
                        if (cl is not null) { var A = cl.Renderers; if (A is not null && A.Length > 0) rd = A[0]; }
                    }
                    if (rd == null) continue;
                    kept++;
                    if (!rd.enabled) off++;
                }
                if (off > 0)
                {
                    EntryPoint.L.LogWarning($"AreaVisibility: 지키는 조각 {kept}개 중 {off}개의 렌더러가 꺼져 있음 -> 지키기 끄고 예전 방식으로");
                    // Each kept cullable has its flag cleared and Show called so that it is shown
                    // again, then keeping is turned off for good.
                    foreach (var o in s_keepObj.Values) try { if (o.obj != null) { o.obj.IsShown = false; o.obj.Show(); } } catch {/*ignore*/}
                    s_keep.Clear(); s_keepObj.Clear(); s_keepOn = false;
                }
            }
            // With no active box under a main camera, all kept cullables are released; otherwise
            // only those that failed this pass's test.
            ReleaseKept(own, !any);
        }
        catch (Exception e) { EntryPoint.L.LogError($"AreaVisibility 상자 규칙 실패: {e.Message}"); s_boxLinks.Clear(); s_keep.Clear(); s_keepObj.Clear(); }
    }

    // 카메라 노드에 이어진 노드들(조각·정적 조각·조명)을 함께 보여준다. 상자 규칙도 여기서 처리한다.
    private static void ShowLinked(CullingSystem.C_Camera cam)
    {
        // Box rules run first and on their own, even when there are no plain links.
        if (cam != null && s_boxLinks.Count > 0) ShowBoxes(cam);
        if (s_links.Count == 0 || cam == null) return;
        // An exception clears s_links, so later passes stop at the early return above.
        try
        {
            var node = cam.m_cullAgent?.CurrentNode;
            // Leaving linked nodes clears s_active, which stops the light patches, and returns
            // moved lights.
            if (node == null || !s_links.TryGetValue(node.Pointer, out var targets))
            {
                // 이어지지 않은 노드로 가면 옮겨 둔 조명을 되돌린다
                s_active = null;
                RestoreLights();
                return;
            }
            s_active = targets;
            // 이어진 노드의 조명을 카메라 노드로 옮겨 그 조명들이 화면 처리(본 게임 전역 조명 출력)에 참여하게 한다
            MoveLightsTo(node, targets);
            foreach (var t in targets)
            {
                if (t == null) continue;
                // 이어진 노드를 켠다.
                if (!t.IsShown) t.Show();
                var buckets = t.CullBucketsInTree_List;
                if (buckets is not null)
                    for (int i = 0; i < buckets.Count; i++)
                    {
                        var b = buckets[i]; if (b == null) continue;
                        if (!b.IsShown) b.Show();
                    }
                // 노드의 정적 조각도 켠다.
                var sl = t.m_staticCullables;
                if (sl is not null)
                    for (int i = 0; i < sl.Count; i++)
                    {
                        var c = sl[i]; if (c == null) continue;
                        if (!c.IsShown) c.Show();
                    }
                var lights = t.m_cLights;
                if (lights is not null)
                    for (int i = 0; i < lights.Count; i++)
                    {
                        var l = lights[i]; if (l == null) continue;
                        // Lights recorded as off through SetOn are not turned on.
                        if (!l.IsShown && !IsOff(l)) l.Show();   // 본 게임이 꺼 둔 조명은 켜지 않음
                    }
            }
        }
        catch (Exception e) { EntryPoint.L.LogError($"AreaVisibility 렌더링 실패: {e.Message}"); s_links.Clear(); }
    }
}
