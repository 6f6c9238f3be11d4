/*
 * Reads a JSON config found beside the plugin assembly and, as a Harmony prefix on the zone
 * marker-population job's Build, changes where a main-layer zone's resources go before the job
 * places them. PreBuild first removes marker spawners near configured NoMarkers points. It then
 * looks up the Rule for the zone's alias and reassigns queued containers and pickups from excluded
 * areas to the least-loaded allowed course nodes, spills containers above per-area caps into
 * overflow areas, and can rebalance pack amounts per area through BestSubset. Rules and NoMarkers
 * are cached statically and filtered by the active layout; Clear resets these caches and the
 * once-only log sets.
 */
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using LevelGeneration;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace WorldEventAnimControl;

// 구역별 자원 균등화:
//  설정(AreaNoResources.json)의 규칙에 따라 ZONE의 보관함·줍는 아이템을 지정 구역 밖으로 옮기고 구역별 개수·팩 양을 맞춤.
[HarmonyPatch]
internal static class AreaNoResources
{
    /// <summary>
    /// One config entry. The first rule in file order whose Zone equals the building zone's alias
    /// is the one applied.
    /// </summary>
    private class Rule
    {
        /// <summary>
        /// Zero matches any layout; any other value must equal the active expedition's
        /// LevelLayoutData at load time.
        /// </summary>
        public uint LevelLayout { get; set; }
        public int Zone { get; set; }
        /// <summary>
        /// Area letters in the form Letter returns. Nodes in these areas are never targets, and
        /// items assigned to them are moved out. If no course node or every course node falls in
        /// these areas, PreBuild returns before any moves, so the caps, disinfection and KeepPacks
        /// settings then have no effect either.
        /// </summary>
        public List<string> ExcludeAreas { get; set; } = new List<string>();
        /// <summary>
        /// When true, pickup items in excluded areas are also moved. They are spread over all
        /// allowed nodes, never only over overflow.
        /// </summary>
        public bool Pickups { get; set; } = true;
        // MaxContainers: 구역별 보관함 목표 개수. 목표를 넘는 보관함은 OverflowTo 구역(비어 있으면 목표가 없는 구역)으로 옮김.
        public Dictionary<string, int> MaxContainers { get; set; } = new Dictionary<string, int>();
        /// <summary>
        /// When this has entries, only these areas form the overflow set. When caps exist and the
        /// overflow set is non-empty, containers leaving excluded areas are also sent only to
        /// overflow nodes.
        /// </summary>
        public List<string> OverflowTo { get; set; } = new List<string>();
        // PackDisinfection은 이 구역들 보관함으로만
        public List<string> DisinfectionOnlyIn { get; set; } = new List<string>();
        // KeepPacks: 구역별 목표(메디/아모/툴, ZONE당 배분량의 배수). 그 구역에는 목표에 가장 가까운 팩 묶음만 남기고
        // 나머지 팩은 다른 구역 보관함으로 옮김
        public Dictionary<string, float[]> KeepPacks { get; set; } = new Dictionary<string, float[]>();
        // KeepWholePacks: 팩을 쪼개지 않음
        public bool KeepWholePacks { get; set; }
        /// <summary>
        /// Parameterless constructor that System.Text.Json uses to create each entry before it
        /// fills the properties.
        /// </summary>
        public Rule()
        {
        }
    }

    /// <summary>
    /// A point and radius. Any marker spawner within Radius horizontally and within 2 units
    /// vertically of Pos is removed before the zone is populated.
    /// </summary>
    private class NoMarker
    {
        public uint LevelLayout { get; set; }
        /// <summary>
        /// World x, y, z. Entries whose array is null or has fewer than three values are dropped at
        /// load, and values past the third are ignored.
        /// </summary>
        public float[]? Pos { get; set; }
        /// <summary>
        /// Limit on distance in the x/z plane only; height is checked separately.
        /// </summary>
        public float Radius { get; set; } = 1.2f;
        /// <summary>
        /// Optional text appended to the removal log line.
        /// </summary>
        public string Note { get; set; } = "";
        public NoMarker()
        {
        }
    }

    /// <summary>
    /// Root JSON object. A missing key leaves its list empty.
    /// </summary>
    private class Config
    {
        public List<Rule> Rules { get; set; } = new List<Rule>();
        public List<NoMarker> NoMarkers { get; set; } = new List<NoMarker>();
        public Config()
        {
        }
    }

    /// <summary>
    /// Null means not yet loaded. NoMarkers fills it on first use.
    /// </summary>
    private static List<NoMarker>? s_noMarkers;
    /// <summary>
    /// Null means not yet loaded. Rules fills it on first use.
    /// </summary>
    private static List<Rule>? s_rules;

    /// <summary>
    /// Folder of this assembly, then a WorldEventAnimControl subfolder, then the file. A null
    /// directory becomes "", which leaves a relative path.
    /// </summary>
    private static string ConfigPath =>
        Path.Combine(Path.GetDirectoryName(typeof(AreaNoResources).Assembly.Location) ?? "", "WorldEventAnimControl", "AreaNoResources.json");

    // 재로드 대비: 정적 캐시 비우기
    public static void Clear()
    {
        // The layout filter is applied when the file is read, so both caches must be dropped for
        // the next level to be filtered against its own layout.
        s_rules = null;
        s_noMarkers = null;
        s_logged.Clear(); // 실패/정보 로그 1회 제한은 재로드마다 다시
        // Zones already handled are keyed by native pointer, so emptying this lets KeepPacks run
        // again for zones built after the reset.
        s_keepDone.Clear();
    }

    // 구역의 모든 마커 스포너 중 noMarkers 범위(수평 반경, 높이 차 2m 이내) 안에 있는 것을 LG_Area.RemoveMarkerSpawner로 지운다.
    private static void RemoveNoMarkers(LG_Zone zone)
    {
        // May read and parse the file on the first call after a reset.
        List<NoMarker> no = NoMarkers();
        if (no.Count == 0 || zone == null || zone.m_areas == null)
        {
            return;
        }
        // Walks the Il2Cpp list with its own enumerator. Each area is processed in full,
        // collection and then removal, before the next one.
        Il2CppSystem.Collections.Generic.List<LG_Area>.Enumerator ag = zone.m_areas.GetEnumerator();
        while (ag.MoveNext())
        {
            LG_Area area = ag.Current;
            if (area == null || area.m_markerSpawnerGroups == null)
            {
                continue;
            }
            // 좌표 범위 안의 스포너를 모아둠(순회 중 지우기 방지)
            var hits = new List<(LG_MarkerSpawner sp, NoMarker mk, Vector3 pos, float dist)>();
            {
                // Keyed by native pointer, so a spawner listed in several groups is checked once.
                // It can therefore be added to hits, and removed, at most once.
                var done = new HashSet<nint>();
                foreach (LG_MarkerSpawnerGroup smg in area.m_markerSpawnerGroups)
                {
                    Il2CppSystem.Collections.Generic.List<LG_MarkerSpawner>? sms = smg?.m_spawners;
                    if (sms == null)
                    {
                        continue;
                    }
                    for (int si = 0; si < sms.Count; si++)
                    {
                        var sp = sms[si];
                        if (sp == null || !done.Add(sp.Pointer))
                        {
                            continue;
                        }
                        Vector3 mpos;
                        try
                        {
                            // Position comes from the producer source transform if there is one,
                            // otherwise from the parent transform applied to the local position.
                            // Any exception while reading it skips the spawner.
                            mpos = sp.m_producerSource != null ? sp.m_producerSource.transform.position
                                 : sp.m_parent != null ? sp.m_parent.transform.TransformPoint(sp.m_localPosition)
                                 : default;
                            // The default value only satisfies definite assignment. A spawner with
                            // neither a producer source nor a parent is skipped here.
                            if (sp.m_producerSource == null && sp.m_parent == null)
                            {
                                continue;
                            }
                        }
                        catch
                        {
                            continue;
                        }
                        // The first NoMarker that covers the spawner wins. Example: spawner
                        // (10,0,10), marker (10.5,1,10.8), radius 1.2 gives a horizontal distance
                        // of √0.89 ≈ 0.94 and a height gap of 1, so it is a hit.
                        foreach (NoMarker nm in no)
                        {
                            // The null-forgiving Pos is backed by the load filter, which keeps
                            // only entries with three or more values.
                            Vector3 np = new Vector3(nm.Pos![0], nm.Pos[1], nm.Pos[2]);
                            float d = new Vector2(mpos.x - np.x, mpos.z - np.z).magnitude;
                            if (d <= nm.Radius && Mathf.Abs(mpos.y - np.y) <= 2f)
                            {
                                hits.Add((sp, nm, mpos, d));
                                break;
                            }
                        }
                    }
                }
            }
            // Removal happens only after collection has finished, so the group lists are not
            // changed while they are being walked.
            foreach (var (sp, nm, mpos, d) in hits)
            {
                // 지우기 전에 부모 이름을 캡처(로그용)
                string sppar = "?";
                // If even the name cannot be read, the log line shows "?".
                try
                { sppar = sp.m_producerSource != null ? sp.m_producerSource.gameObject.name : (sp.m_parent != null ? sp.m_parent.name : "?"); }
                catch
                {
                }
                try
                {
                    // A failed removal is logged and skipped, and the remaining hits are still
                    // processed.
                    area.RemoveMarkerSpawner(sp);
                }
                catch (System.Exception ex)
                {
                    EntryPoint.L.LogWarning($"AREANORES 마커 비우기 실패 '{sppar}': {ex.Message}");
                    continue;
                }
                EntryPoint.L.LogInfo($"AREANORES 마커 비움: ZONE {zone.Alias} {AreaNoResources.Letter(area)} '{sppar}' ({mpos.x:F2},{mpos.y:F2},{mpos.z:F2}) {d:F2} m{(string.IsNullOrEmpty(nm.Note) ? "" : " - " + nm.Note)}");
            }
        }
    }

    /// <summary>
    /// Allows comments and trailing commas in the file, and binds property names regardless of
    /// case.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions s_json = new System.Text.Json.JsonSerializerOptions
    {
        ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Loads lazily. The cache is set to an empty list before reading, so a missing file or a parse
    /// error caches the empty list and is not retried until Clear.
    /// </summary>
    private static List<NoMarker> NoMarkers()
    {
        if (s_noMarkers != null)
        {
            return s_noMarkers;
        }
        s_noMarkers = new List<NoMarker>();
        try
        {
            {
                // With no active expedition the layout is 0, and then only entries with
                // LevelLayout 0 match.
                uint layout = RundownManager.ActiveExpedition?.LevelLayoutData ?? 0;
                if (!File.Exists(ConfigPath))
                {
                    return s_noMarkers;
                }
                // Parses the whole file independently of Rules, which reads the same file again.
                Config? cfg = System.Text.Json.JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                if (cfg?.NoMarkers != null)
                {
                    foreach (NoMarker nm in cfg.NoMarkers)
                    {
                        // Null entries and entries with a short Pos are dropped, and the rest are
                        // filtered by layout.
                        if (nm != null && nm.Pos != null && nm.Pos.Length >= 3)
                        {
                            if (nm.LevelLayout == 0u || nm.LevelLayout == layout)
                            {
                                s_noMarkers.Add(nm);
                            }
                        }
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            EntryPoint.L.LogError($"AREANORES NoMarkers 읽기 실패: {ex.Message}");
        }
        return s_noMarkers;
    }

    /// <summary>
    /// Same lazy pattern as NoMarkers. The list is cached before reading, so a failure leaves
    /// whatever was added before the exception, and that result stays until Clear.
    /// </summary>
    private static List<Rule> Rules()
    {
        if (s_rules != null)
        {
            return s_rules;
        }
        s_rules = new List<Rule>();
        try
        {
            {
                uint layout = RundownManager.ActiveExpedition?.LevelLayoutData ?? 0;
                if (!File.Exists(ConfigPath))
                {
                    return s_rules;
                }
                Config? cfg = System.Text.Json.JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                if (cfg != null)
                {
                    foreach (Rule r in cfg.Rules)
                    {
                        if (r.LevelLayout == 0u || r.LevelLayout == layout)
                        {
                            s_rules.Add(r);
                        }
                    }
                }
                // Logged once per load, with the layout the rules were filtered against.
                EntryPoint.L.LogInfo($"AREANORES: {s_rules.Count} rule(s) for layout {layout}");
            }
        }
        catch (System.Exception ex)
        {
            EntryPoint.L.LogError($"AREANORES 설정 읽기 실패: {ex.Message}");
        }
        return s_rules;
    }

    /// <summary>
    /// Takes the single character after the last "Area " in the object name, or after the last
    /// "Area_" only if "Area " does not occur. For example, "… Area B" gives "B" and "Area_C_x"
    /// gives "C".
    /// </summary>
    private static string Letter(LG_Area? area)
    {
        if (area == null)
        {
            return "";
        }
        string nm = area.name;
        int i = nm.LastIndexOf("Area ");
        if (i < 0)
        {
            i = nm.LastIndexOf("Area_");
        }
        // Returns "" for a null area, a name with neither prefix, or a prefix at the very end of
        // the name. The i + 5 < Length test makes sure one character follows.
        return (i >= 0 && i + 5 < nm.Length) ? nm.Substring(i + 5, 1) : "";
    }

    // 진단: 레이아웃 100017에서 대상 ZONE(14와 규칙의 ZONE)들의 구역별 자원 보관함 좌표·부모 이름을 한 줄씩 로그로 남김.
    public static void Dump()
    {
        // Returns at once unless the active expedition's layout is 100017. Errors are logged
        // rather than thrown.
        try
        {
            ExpeditionInTierData? b = RundownManager.ActiveExpedition;
            if (b == null || b.LevelLayoutData != 100017u)
            {
                return;
            }
            // Zone 14 is always included, together with every positive rule zone.
            var zones = new HashSet<int> { 14 };
            foreach (Rule r in Rules())
            {
                if (r.Zone > 0)
                {
                    zones.Add(r.Zone);
                }
            }
            // Sorted by key string, so the output is grouped and ordered by zone and area text.
            var lines = new SortedDictionary<string, List<string>>();
            // Scans every loaded LG_WeakResourceContainer. TryCast turns the generic
            // UnityEngine.Object back into the concrete wrapper.
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.Of<LG_WeakResourceContainer>()))
            {
                var wc = o.TryCast<LG_WeakResourceContainer>();
                if (wc == null)
                {
                    continue;
                }
                LG_Area? area = wc.gameObject.GetComponentInParent<LG_Area>();
                if (area == null)
                {
                    continue;
                }
                LG_Zone z = area.m_zone;
                // Only main-layer zones from the set are reported. Containers with no parent
                // LG_Area are skipped.
                if (z == null || !zones.Contains(z.Alias) || z.Layer == null || z.Layer.m_type != LG_LayerType.MainLayer)
                {
                    continue;
                }
                string key = $"ZONE {z.Alias} Area {Letter(area)}";
                string spawn = "?", tpl = "?";
                // Climbs parents up to, but not including, the area. The first transform whose
                // parent's name starts with "Markers" gives the marker name, and its grandparent
                // gives the holder name. If there is no such transform, both stay "?".
                for (Transform tr = wc.transform; tr != null && tr != area.transform; tr = tr.parent)
                {
                    if (tr.parent != null && tr.parent.name.StartsWith("Markers"))
                    {
                        spawn = tr.name;
                        tpl = tr.parent.parent != null ? tr.parent.parent.name : "?";
                        break;
                    }
                }
                Vector3 p = wc.transform.position;
                if (!lines.TryGetValue(key, out List<string>? lst))
                {
                    lines[key] = lst = new List<string>();
                }
                // For zone 14 the z value is shown minus 384 and tagged "tile". Other zones show
                // raw world coordinates.
                lst.Add(z.Alias == 14
                    ? $"(tile {p.x:F1},{p.y:F1},{p.z - 384f:F1}) {tpl}/{spawn}"
                    : $"({p.x:F1},{p.y:F1},{p.z:F1}) {tpl}/{spawn}");
            }
            foreach (KeyValuePair<string, List<string>> kv in lines)
            {
                EntryPoint.L.LogInfo($"RESCONT {kv.Key} (prefab letter): {kv.Value.Count} resource container(s) [x,y,z holder/marker]: {string.Join(" | ", kv.Value)}");
            }
            // Logged only when no container matched any of the zones.
            if (lines.Count == 0)
            {
                EntryPoint.L.LogInfo($"RESCONT ZONE {string.Join("/", zones)}: no resource containers found");
            }
        }
        catch (System.Exception ex)
        {
            EntryPoint.L.LogError($"RESCONT 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// Keys of messages already logged ("nomark", "q1" to "q3", "pre", "keep"/"first" plus alias).
    /// Each such message is written once until Clear.
    /// </summary>
    private static readonly HashSet<string> s_logged = new();
    // keepPacks 처리한 ZONE(잡이 여러 번 불려도 한 번만)
    private static readonly HashSet<nint> s_keepDone = new();

    /// <summary>
    /// Prefix with a void return, so the original Build always runs afterwards and sees the
    /// reassigned items and packs.
    /// </summary>
    [HarmonyPatch(typeof(LG_PopulateFunctionMarkersInZoneJob), nameof(LG_PopulateFunctionMarkersInZoneJob.Build))]
    [HarmonyPrefix]
    private static void PreBuild(LG_PopulateFunctionMarkersInZoneJob __instance)
    {
        try
        {
            LG_Zone? zone = __instance?.m_zone;
            // Runs for every zone in every layer, before the layer and rule checks. A null zone is
            // handled by the early return inside.
            try { RemoveNoMarkers(zone!); } catch (System.Exception ex) { if (s_logged.Add("nomark")) EntryPoint.L.LogError($"AREANORES 마커 비우기 실패: {ex.Message}"); }
            // Everything after this point applies only to main-layer zones.
            if (zone == null || zone.Layer == null || zone.Layer.m_type != LG_LayerType.MainLayer)
            {
                return;
            }
            Rule? rule = null;
            foreach (Rule r in Rules())
            {
                if (r.Zone == zone.Alias)
                {
                    rule = r;
                    break;
                }
            }
            if (rule == null)
            {
                return;
            }
            // all holds every non-null course node. allowed holds those whose area letter is not
            // excluded.
            var all = new List<AIGraph.AIG_CourseNode>();
            var allowed = new List<AIGraph.AIG_CourseNode>();
            {
                Il2CppSystem.Collections.Generic.List<AIGraph.AIG_CourseNode>.Enumerator e = zone.m_courseNodes.GetEnumerator();
                while (e.MoveNext())
                {
                    AIGraph.AIG_CourseNode n = e.Current;
                    if (n != null)
                    {
                        all.Add(n);
                        if (!rule.ExcludeAreas.Contains(Letter(n.m_area)))
                        {
                            allowed.Add(n);
                        }
                    }
                }
            }
            // An empty allowed list would leave nothing to index. If every node is allowed, no
            // item is in an excluded area.
            if (allowed.Count == 0 || allowed.Count == all.Count)
            {
                return;
            }
            // moved counts containers taken out of excluded areas, ti counts containers spilled
            // over a cap, and tot counts containers seen.
            int moved = 0, tot = 0, ti = 0;
            // 카운트는 인스턴스가 아니라 노드 포인터로 셈
            var count = new Dictionary<nint, int>();
            foreach (AIGraph.AIG_CourseNode n in allowed)
            {
                // Only allowed nodes get an entry. hit and spill use membership in this map to
                // tell an allowed node from an excluded one.
                count[n!.Pointer] = 0;
            }
            int moved0 = 0, tot0 = 0;
            // Per destination area letter, the number of items moved there, used for the summary
            // log.
            var to = new SortedDictionary<string, int>();
            // kept: 구역별로 목표까지 제자리에 남긴 보관함 수
            var kept = new Dictionary<string, int>();
            int disMoved = 0; // 소독팩 보관함 이동 수
            // Example: OverflowTo empty, MaxContainers {A:2}, allowed areas A, B and C. Overflow
            // is then every node in B and C.
            var overflow = new List<AIGraph.AIG_CourseNode>();
            foreach (AIGraph.AIG_CourseNode n in allowed)
            {
                string l = Letter(n!.m_area);
                if (rule.OverflowTo.Count > 0 ? rule.OverflowTo.Contains(l) : !rule.MaxContainers.ContainsKey(l))
                {
                    overflow.Add(n);
                }
            }
            // Pickups always use allowed, whatever this picks.
            var targets = (rule.MaxContainers.Count > 0 && overflow.Count > 0) ? overflow : allowed;
            // Returns false when the item has no node or already sits on an allowed node.
            // Otherwise it moves the item to the target with the lowest count, ties going to the
            // earliest in the list. Example: counts 3, 1, 1 send it to the second node, which
            // becomes 2.
            bool hit(LevelGeneration.LG_DistributeItem item, List<AIGraph.AIG_CourseNode> tgts)
            {
                var an = item.m_assignedNode;
                if (an == null || count.ContainsKey(an.Pointer))
                {
                    return false;
                }
                // tgts is never empty here. allowed was checked above, and overflow is used only
                // when it is non-empty.
                AIGraph.AIG_CourseNode best = tgts[0];
                foreach (AIGraph.AIG_CourseNode t in tgts)
                {
                    if (count[t.Pointer] < count[best.Pointer])
                    {
                        best = t;
                    }
                }
                item.m_assignedNode = best;
                count[best.Pointer]++;
                string l = Letter(best.m_area);
                to.TryGetValue(l, out int cnt0);
                to[l] = cnt0 + 1;
                return true;
            }
            // Called only for containers hit left in place. Caps are filled in queue order: with
            // MaxContainers {A:2} and three containers in A, the first two stay (kept[A] becomes
            // 1, then 2) and the third goes to the least-filled overflow node.
            bool spill(LevelGeneration.LG_DistributeItem item)
            {
                var an = item.m_assignedNode;
                if (an == null || overflow.Count == 0)
                {
                    return false;
                }
                string l = Letter(an.m_area);
                // 소독팩이 든 보관함은 DisinfectionOnlyIn 밖 구역에 있으면 DisinfectionOnlyIn 구역으로 보냄
                bool disOnly = false;
                // A container holding PackDisinfection outside DisinfectionOnlyIn is moved to the
                // least-filled DisinfectionOnlyIn node whatever the cap is, and it does not use up a
                // kept slot. With no such node it stays.
                if (rule.DisinfectionOnlyIn != null && rule.DisinfectionOnlyIn.Count > 0 && !rule.DisinfectionOnlyIn.Contains(l))
                {
                    try
                    {
                        // Items are typed as LG_DistributeItem, so the cast finds the packs. Any
                        // exception while scanning leaves disOnly false.
                        LevelGeneration.LG_DistributeResourceContainer? rc = item.TryCast<LevelGeneration.LG_DistributeResourceContainer>();
                        if (rc != null && rc.m_packs != null)
                        {
                            var pit = rc.m_packs.GetEnumerator();
                            while (pit.MoveNext())
                            {
                                LevelGeneration.ResourceContainerSpawnData? pk = pit.Current;
                                if (pk != null && pk.m_type == eResourceContainerSpawnType.PackDisinfection)
                                {
                                    disOnly = true;
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                var dst = overflow;
                if (!disOnly)
                {
                    // 목표가 있는 구역만: 목표(cap)까지는 제자리에 남기고 나머지를 넘침 구역으로
                    if (!rule.MaxContainers.TryGetValue(l, out int cap))
                    {
                        // An area without a cap keeps all its containers.
                        return false;
                    }
                    kept.TryGetValue(l, out int n);
                    if (n < cap) // 목표(cap)까지는 허용 구역에 남김
                    {
                        kept[l] = n + 1;
                        return false;
                    }
                }
                else
                {
                    // Built from allowed nodes only, so an excluded area listed in
                    // DisinfectionOnlyIn is never chosen.
                    dst = allowed.Where(t => rule.DisinfectionOnlyIn!.Contains(Letter(t.m_area))).ToList();
                    if (dst.Count == 0)
                    {
                        return false;
                    }
                    disMoved++;
                }
                AIGraph.AIG_CourseNode best = dst[0];
                foreach (AIGraph.AIG_CourseNode t in dst)
                {
                    if (count[t.Pointer] < count[best.Pointer])
                    {
                        best = t;
                    }
                }
                // Only allowed nodes are counted. This keeps each entry equal to the number of
                // containers on that node.
                if (count.ContainsKey(an.Pointer))
                {
                    count[an.Pointer]--;
                }
                item.m_assignedNode = best;
                count[best.Pointer]++;
                string l0 = Letter(best.m_area);
                to.TryGetValue(l0, out int n0);
                to[l0] = n0 + 1;
                return true;
            }
            // Both the primary and the fallback distribution are processed. Node counts, kept
            // slots and the to map are shared across the two.
            var qs = new[]
            {
                zone.DistributionData,
                zone.DistributionDataFallback
            };
            // 옮기기 전: 이미 허용 구역에 배정된 보관함 수를 셈
            foreach (LevelGeneration.LG_ZoneDistribution? dist in qs)
            {
                if (dist == null)
                {
                    continue;
                }
                try
                {
                    {
                        Il2CppSystem.Collections.Generic.Queue<LevelGeneration.LG_DistributeResourceContainer>? crq = dist.ResourceContainerItems?.m_itemQueue;
                        if (crq != null)
                        {
                            foreach (LevelGeneration.LG_DistributeResourceContainer rc in Items<LevelGeneration.LG_DistributeResourceContainer>(crq))
                            {
                                AIGraph.AIG_CourseNode? an = rc?.m_assignedNode;
                                // Seeds the counts with the existing load, so balancing weighs
                                // containers already present. Example: node X holding 4 and node Y
                                // holding 0 means the first moved container goes to Y.
                                if (an != null && count.ContainsKey(an.Pointer))
                                {
                                    count[an.Pointer]++;
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex) { if (s_logged.Add("q1")) EntryPoint.L.LogError($"AREANORES 보관함 목록 읽기 실패: {ex.Message}"); }
            }
            // For each distribution, containers are handled first and pickups second.
            foreach (LevelGeneration.LG_ZoneDistribution? dist in qs)
            {
                if (dist == null)
                {
                    continue;
                }
                try
                {
                    {
                        Il2CppSystem.Collections.Generic.Queue<LevelGeneration.LG_DistributeResourceContainer>? crq = dist.ResourceContainerItems?.m_itemQueue;
                        if (crq != null)
                        {
                            foreach (LevelGeneration.LG_DistributeResourceContainer rc in Items<LevelGeneration.LG_DistributeResourceContainer>(crq))
                            {
                                if (rc != null)
                                {
                                    tot++;
                                    // hit is tried first, and spill only when hit did not move the
                                    // container. A container therefore moves at most once in this
                                    // pass.
                                    if (hit(rc, targets))
                                    {
                                        moved++;
                                    }
                                    else if (spill(rc))
                                    {
                                        ti++;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (System.Exception ex) { if (s_logged.Add("q2")) EntryPoint.L.LogError($"AREANORES 보관함 옮기기 실패: {ex.Message}"); }
                if (rule.Pickups)
                {
                    try
                    {
                        {
                            Il2CppSystem.Collections.Generic.Queue<LevelGeneration.LG_DistributePickUpItem>? pq = dist.PickupItems?.m_itemQueue;
                            if (pq != null)
                            {
                                foreach (LevelGeneration.LG_DistributePickUpItem it in Items<LevelGeneration.LG_DistributePickUpItem>(pq))
                                {
                                    if (it != null)
                                    {
                                        tot0++;
                                        // Pickups share the count map with containers, so moved
                                        // pickups add to a node's load. They were not part of the
                                        // seeding pass.
                                        if (hit(it, allowed))
                                        {
                                            moved0++;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (System.Exception ex) { if (s_logged.Add("q3")) EntryPoint.L.LogError($"AREANORES 줍는 아이템 옮기기 실패: {ex.Message}"); }
                }
            }
            // KeepPacks: 구역별 목표에 가장 가까운 팩 묶음만 그 구역에 남기고 나머지 팩은 다른 구역 보관함으로
            {
                {
                    {
                        // Runs once per zone pointer, after the moves above, so area letters come
                        // from the updated node assignments.
                        if (rule.KeepPacks != null && rule.KeepPacks.Count > 0 && zone != null && s_keepDone.Add(zone.Pointer))
                        {
                            try
                            {
                                // Containers from both queues that have a pack list and an
                                // assigned node.
                                var hrs = new List<LevelGeneration.LG_DistributeResourceContainer>();
                                foreach (LevelGeneration.LG_ZoneDistribution? dist in qs)
                                {
                                    if (dist == null)
                                    {
                                        continue;
                                    }
                                    var crq = dist.ResourceContainerItems?.m_itemQueue;
                                    if (crq == null)
                                    {
                                        continue;
                                    }
                                    foreach (LevelGeneration.LG_DistributeResourceContainer x in Items<LevelGeneration.LG_DistributeResourceContainer>(crq))
                                    {
                                        LevelGeneration.LG_DistributeResourceContainer? rc = x?.TryCast<LevelGeneration.LG_DistributeResourceContainer>();
                                        if (rc != null && rc.m_packs != null && rc.m_assignedNode != null)
                                        {
                                            hrs.Add(rc);
                                        }
                                    }
                                }
                                GameData.ExpeditionBalanceDataBlock bal = RundownManager.ActiveExpeditionBalanceData;
                                // Per-zone amounts indexed 0 health, 1 weapon ammo, 2 tool ammo.
                                // Packs are matched by casting m_type to int and comparing it with
                                // this index.
                                float[] per = { bal.HealthPerZone, bal.WeaponAmmoPerZone, bal.ToolAmmoPerZone };
                                // 보여주기용: 자원 양을 회분으로 바꿈(ZONE당 배분량 = 6회분)
                                float U(int i, float v)
                                {
                                    // Example: per 0.5 and amount 0.25 give 0.25 / 0.5 × 6 = 3.
                                    // The Max call keeps a zero per-zone value from dividing by
                                    // zero.
                                    return v / Mathf.Max(0.0001f, per[i]) * 6f;
                                }
                                string Uses(float[] a)
                                {
                                    return $"메디 {U(0, a[0]):0.#} / 아모 {U(1, a[1]):0.#} / 툴 {U(2, a[2]):0.#}회분";
                                }
                                var doneL = new HashSet<string>();
                                // Areas are handled in dictionary order, and each one narrows toc
                                // for those after it.
                                foreach (KeyValuePair<string, float[]> kv in rule.KeepPacks)
                                {
                                    string L = kv.Key;
                                    float[] goal = kv.Value;
                                    if (goal == null)
                                    {
                                        continue;
                                    }
                                    // Other areas exclude L, every excluded area and every area already
                                    // balanced. Both lists use node assignments made by the moves above.
                                    var from = hrs.Where(c => Letter(c.m_assignedNode.m_area) == L).ToList();
                                    var toc = hrs.Where(c => { string l = Letter(c.m_assignedNode.m_area); return l != L && !rule.ExcludeAreas.Contains(l) && !doneL.Contains(l); }).ToList();
                                    doneL.Add(L);
                                    // The area is still marked as done, so it is excluded from
                                    // later toc lists.
                                    if (from.Count == 0 || toc.Count == 0)
                                    {
                                        EntryPoint.L.LogWarning($"AREANORES ZONE {zone!.Alias} 자원 맞춤: 구역 {L} 보관함 {from.Count}개, 다른 구역 {toc.Count}개 - 못 맞춤");
                                        continue;
                                    }
                                    // 3가지(메디, 아모, 툴) 각각 목표에 가장 가까운 '팩 묶음'을 고른다.
                                    // 모자라면 남은 팩 중 부족분보다 큰 가장 작은 팩을 쪼개서 채운다(KeepWholePacks면 쪼개지 않음).
                                    var pickT = new float[3];
                                    var moveAmt = new float[3];
                                    var toList = new List<string>();
                                    for (int t = 0; t < 3; t++)
                                    {
                                        // Example: goal 1.5 with HealthPerZone 0.4 gives 0.6. A
                                        // goal array shorter than three treats the missing types
                                        // as 0.
                                        float goalT = (t < goal.Length ? goal[t] : 0f) * per[t];
                                        // Pool indices are what BestSubset returns. This area's
                                        // packs come first, then other areas' non-empty packs.
                                        var pool = new List<(LevelGeneration.ResourceContainerSpawnData, LevelGeneration.LG_DistributeResourceContainer)>();
                                        foreach (LevelGeneration.LG_DistributeResourceContainer c in from)
                                        {
                                            var it0 = c.m_packs.GetEnumerator();
                                            while (it0.MoveNext())
                                            {
                                                LevelGeneration.ResourceContainerSpawnData? p = it0.Current;
                                                if (p != null && (int)p.m_type == t)
                                                {
                                                    pool.Add((p, c));
                                                    // Sum of this area's original amount, shown as the
                                                    // "before" figure in the log.
                                                    pickT[t] += p.m_ammo;
                                                }
                                            }
                                        }
                                        // 다른 구역에 이미 있는 같은 종류 팩도 후보에 넣음
                                        foreach (LevelGeneration.LG_DistributeResourceContainer c in toc)
                                        {
                                            var it0 = c.m_packs.GetEnumerator();
                                            while (it0.MoveNext())
                                            {
                                                LevelGeneration.ResourceContainerSpawnData? p = it0.Current;
                                                if (p != null && (int)p.m_type == t && p.m_ammo > 0f)
                                                {
                                                    pool.Add((p, c));
                                                    // 합계(pickT)에는 넣지 않음
                                                }
                                            }
                                        }
                                        // 이 구역 보관함에서 이 종류 팩을 모두 뺌(골라서 다시 넣음)
                                        foreach (LevelGeneration.LG_DistributeResourceContainer c in from)
                                        {
                                            // Walks backwards so that RemoveAt does not shift
                                            // entries not yet visited.
                                            for (int i = c.m_packs.Count - 1; i >= 0; i--)
                                            {
                                                LevelGeneration.ResourceContainerSpawnData? p = c.m_packs[i];
                                                if (p != null && (int)p.m_type == t)
                                                {
                                                    c.m_packs.RemoveAt(i);
                                                }
                                            }
                                        }
                                        List<int> pick = BestSubset(pool.Select(p => p.Item1.m_ammo).ToList(), goalT);
                                        // With whole packs, a goal smaller than every pack would
                                        // otherwise leave the area empty of this type.
                                        if (rule.KeepWholePacks && pick.Count == 0 && goalT > 0.001f && pool.Count > 0)
                                        {
                                            // KeepWholePacks: 목표 안에 드는 묶음이 없으면 가장 작은 팩 하나를 남김
                                            int best0 = 0;
                                            for (int i = 1; i < pool.Count; i++)
                                            {
                                                if (pool[i].Item1.m_ammo < pool[best0].Item1.m_ammo)
                                                {
                                                    best0 = i;
                                                }
                                            }
                                            pick.Add(best0);
                                        }
                                        var pickSet = new HashSet<int>(pick);
                                        float pickedSum = 0f;
                                        foreach (int ix in pick)
                                        {
                                            pickedSum += pool[ix].Item1.m_ammo;
                                        }
                                        // 못 채운 부족분: 고르지 않은 팩 중 부족분보다 큰 가장 작은 팩을 쪼개서 채운다
                                        LevelGeneration.ResourceContainerSpawnData? remF = null;
                                        int remI = -1;
                                        // Example: goal 0.6, picked 0.5, deficit 0.1. Unpicked
                                        // packs of 0.3 and 0.15 lead to choosing 0.15, the
                                        // smallest above 0.101. A new 0.1 pack is made and the
                                        // source drops to 0.05.
                                        float deficit = goalT - pickedSum;
                                        if (!rule.KeepWholePacks && deficit > 0.001f)
                                        {
                                            for (int i = 0; i < pool.Count; i++)
                                            {
                                                if (pickSet.Contains(i))
                                                {
                                                    continue;
                                                }
                                                if (pool[i].Item1.m_ammo > deficit + 0.001f && (remI < 0 || pool[i].Item1.m_ammo < pool[remI].Item1.m_ammo))
                                                {
                                                    remI = i;
                                                }
                                            }
                                            if (remI >= 0)
                                            {
                                                var src0 = pool[remI].Item1;
                                                // The new pack copies type and comType. The source
                                                // stays in its container with the reduced amount.
                                                remF = new LevelGeneration.ResourceContainerSpawnData();
                                                remF.m_type = src0.m_type;
                                                remF.m_comType = src0.m_comType;
                                                remF.m_ammo = deficit;
                                                src0.m_ammo -= deficit;
                                            }
                                        }
                                        var mvT = new List<LevelGeneration.ResourceContainerSpawnData>();
                                        foreach (int i in pick)
                                        {
                                            var p = pool[i];
                                            // 다른 구역 보관함에서 고른 팩은 그 보관함에서 뺌(이 구역 것은 이미 빠짐)
                                            if (!from.Contains(p.Item2))
                                            {
                                                // Removed by reference from the other area's
                                                // container. This area's packs were already cleared
                                                // above.
                                                p.Item2.m_packs.Remove(p.Item1);
                                            }
                                            mvT.Add(p.Item1);
                                        }
                                        if (remF != null)
                                        {
                                            // 쪼갠 부족분은 고른 팩 중 한 팩(1.001 이하)에 합칠 수 있으면 합친다
                                            LevelGeneration.ResourceContainerSpawnData? mf = null;
                                            foreach (LevelGeneration.ResourceContainerSpawnData m in mvT)
                                            {
                                                // Merges into the first picked pack whose total
                                                // stays at most 1.001. Otherwise the split part is
                                                // added as a separate pack.
                                                if (m.m_ammo + remF.m_ammo <= 1.001f)
                                                {
                                                    mf = m;
                                                    break;
                                                }
                                            }
                                            if (mf != null)
                                            {
                                                mf.m_ammo += remF.m_ammo;
                                            }
                                            else
                                            {
                                                mvT.Add(remF);
                                            }
                                        }
                                        foreach (LevelGeneration.ResourceContainerSpawnData p in mvT)
                                        {
                                            // 이 구역에서 팩이 가장 적은 보관함에 넣음
                                            LevelGeneration.LG_DistributeResourceContainer tgt = from[0];
                                            // Each pack goes to the container with the fewest
                                            // packs at that moment, ties going to the earliest, so
                                            // packs spread across this area.
                                            foreach (LevelGeneration.LG_DistributeResourceContainer c in from)
                                                if (c.m_packs.Count < tgt.m_packs.Count) tgt = c;
                                            tgt.m_packs.Add(p);
                                            moveAmt[t] += p.m_ammo;
                                            // Indexing "MAT" by type gives the letter M, A or T
                                            // for the log.
                                            toList.Add($"{"MAT"[t]}{U(t, p.m_ammo):0.#}");
                                        }
                                        // 고르지 않은 이 구역 팩은 다른 구역에서 팩이 가장 적은 보관함으로
                                        for (int i = 0; i < pool.Count; i++) if (!pickSet.Contains(i) && from.Contains(pool[i].Item2)) { LevelGeneration.LG_DistributeResourceContainer tgt = toc[0]; foreach (LevelGeneration.LG_DistributeResourceContainer c in toc) if (c.m_packs.Count < tgt.m_packs.Count) tgt = c; tgt.m_packs.Add(pool[i].Item1); }
                                        // 쪼개고 남은 원래 팩이 아주 작으면(0.399 미만) 다른 구역의 같은 종류 팩에 합침
                                        if (remI >= 0)
                                        {
                                            // By now the split source is in a toc container:
                                            // either it started there, or it came from this area
                                            // and was moved by the previous line.
                                            LevelGeneration.ResourceContainerSpawnData rest = pool[remI].Item1;
                                            if (rest.m_ammo < 0.399f)
                                            {
                                                foreach (LevelGeneration.LG_DistributeResourceContainer c in toc)
                                                {
                                                    LevelGeneration.ResourceContainerSpawnData? tgt0 = null;
                                                    foreach (LevelGeneration.ResourceContainerSpawnData p in c.m_packs)
                                                    {
                                                        if (p != null && p != rest && (int)p.m_type == t && p.m_ammo + rest.m_ammo <= 1.001f) { tgt0 = p; break; }
                                                    }
                                                    // After merging, the leftover is removed from every
                                                    // toc container. If no same-type pack has room, it
                                                    // stays as it is.
                                                    if (tgt0 != null) { tgt0.m_ammo += rest.m_ammo; foreach (LevelGeneration.LG_DistributeResourceContainer c2 in toc) c2.m_packs.Remove(rest); break; }
                                                }
                                            }
                                        }
                                    }
                                    // 나머지 구역 보관함의 결과 합계
                                    var tgT = new float[3];
                                    var gotT = new List<string>();
                                    foreach (LevelGeneration.LG_DistributeResourceContainer c in toc)
                                    {
                                        var it0 = c.m_packs.GetEnumerator();
                                        while (it0.MoveNext())
                                        {
                                            LevelGeneration.ResourceContainerSpawnData? p = it0.Current;
                                            if (p != null)
                                            {
                                                int i = (int)p!.m_type;
                                                // Only types 0 to 2 are tallied and listed.
                                                if (i >= 0 && i <= 2) { tgT[i] += p.m_ammo; gotT.Add($"{"MAT"[i]}{U(i, p.m_ammo):0.#}"); }
                                            }
                                        }
                                    }
                                    EntryPoint.L.LogInfo($"AREANORES ZONE {zone!.Alias} 자원 맞춤 구역 {L} (보관함 {from.Count}개): {Uses(pickT)} -> {Uses(moveAmt)} [{string.Join(" ", toList)}] | 나머지 구역 (보관함 {toc.Count}개): {Uses(tgT)} [{string.Join(" ", gotT)}]  (M 메디 A 아모 T 툴, 숫자 = 그 팩 회분)");
                                }
                            }
                            catch (System.Exception ex)
                            {
                                // Logged once per alias. The zone stays in s_keepDone, so it is
                                // not retried on a later build.
                                if (s_logged.Add("keep" + zone.Alias)) EntryPoint.L.LogError($"AREANORES 자원 맞춤 실패: {ex}");
                            }
                        }
                    }
                }
                // Logs when anything moved, or the first time this alias is seen. Spilled
                // disinfection containers are counted in ti as well as in disMoved.
                if (moved + moved0 + ti > 0 || s_logged.Add("first" + zone!.Alias))
                {
                    EntryPoint.L.LogInfo($"AREANORES ZONE {zone!.Alias} (fallback job {__instance!.m_fallbackMode}): resource containers {tot}, moved out of area(s) {string.Join(",", rule!.ExcludeAreas)}: {moved}, over the area cap ({string.Join(",", rule.MaxContainers.Select(k => k.Key + " max " + k.Value))}): {ti}; disinfection containers sent to {string.Join(",", (rule.DisinfectionOnlyIn ?? new List<string>()))}: {disMoved}; pickup items {tot0}, moved {moved0}; now in [{string.Join(", ", to.Select(k => $"{k.Key} +{k.Value}"))}]");
                }
            }
        }
        catch (System.Exception ex) { if (s_logged.Add("pre")) EntryPoint.L.LogError($"AREANORES 실패: {ex}"); }
    }

    // 목표 수량을 넘지 않으면서 가장 가까운 팩 묶음(부분합). 합이 같으면 팩 수가 적은 쪽
    private static List<int> BestSubset(List<float> amounts, float target)
    {
        // Returns pool indices, not amounts. An empty input gives an empty list.
        int n = amounts.Count;
        var best = new List<int>();
        if (n == 0)
        {
            return best;
        }
        if (n > 16)
        {
            // 탐색(2^n)이 너무 클 때만 큰 팩부터 쌓아 넘치지 않는 선까지
            var bo = Enumerable.Range(0, n).OrderByDescending(i => amounts[i]).ToList();
            float sum = 0f;
            foreach (int i in bo)
            {
                if (sum + amounts[i] <= target + 0.001f)
                {
                    sum += amounts[i];
                    best.Add(i);
                }
            }
            return best;
        }
        float bestSum = 0f;
        int bestMask = 0;
        int bestCnt = int.MaxValue;
        // Tries every non-empty subset, at most 65,535 for 16 items. Example: [0.5, 0.3, 0.25]
        // with target 0.55 gives {1, 2}, which sums to 0.55. If every single amount is over the
        // target, bestMask stays 0 and the result is empty.
        for (int mask = 1; mask < (1 << n); mask++)
        {
            float s = 0f;
            int cnt = 0;
            for (int i = 0; i < n; i++)
            {
                if ((mask & (1 << i)) != 0)
                {
                    s += amounts[i];
                    cnt++;
                }
            }
            if (s > target + 0.001f)
            {
                continue;
            }
            // 합이 큰 조합 우선, 같으면 팩 수가 적은 쪽
            if (s > bestSum + 0.001f || (Mathf.Abs(s - bestSum) <= 0.001f && cnt < bestCnt))
            {
                bestSum = s;
                bestMask = mask;
                bestCnt = cnt;
            }
        }
        for (int i = 0; i < n; i++)
        {
            if ((bestMask & (1 << i)) != 0)
            {
                best.Add(i);
            }
        }
        return best;
    }

    /// <summary>
    /// Copies the queue's items in dequeue order without changing the queue, so the game later
    /// dequeues the same items. Changes made to the returned items apply to the objects held in the
    /// queue.
    /// </summary>
    private static List<T> Items<T>(Il2CppSystem.Collections.Generic.Queue<T>? q) where T : Il2CppObjectBase
    {
        var l = new List<T>();
        if (q == null)
        {
            return l;
        }
        // Il2CppSystem.Queue의 내부 원형 배열(_head/_size/_array)에서 순서대로 직접 꺼냄
        Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T>? arr = q._array;
        // Reads the ring buffer's backing fields directly instead of enumerating the queue.
        int size = q._size, head = q._head;
        if (arr == null)
        {
            return l;
        }
        int cap = arr.Length;
        if (cap == 0)
        {
            return l;
        }
        for (int i = 0; i < size; i++)
        {
            // Example: capacity 8, head 6, size 4 read slots 6, 7, 0, 1. Null slots are skipped.
            T? it = arr[(head + i) % cap];
            if (it != null)
            {
                l.Add(it);
            }
        }
        return l;
    }
}
