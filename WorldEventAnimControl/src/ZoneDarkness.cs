using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BepInEx;
using Il2CppInterop.Runtime;
using HarmonyLib;
using UnityEngine;

namespace WorldEventAnimControl
{
    /// <summary>
    /// Manages per-level darkness. Setup collects the lights, the event handlers start or undo
    /// darkness, and Tick plus the SetEnabled postfix keep killed lights off.
    /// </summary>
    [HarmonyPatch]
    internal static class ZoneDarkness
    {
        public const uint EVENT_ID = 8664;         // 8664 = 새 기믹: 이 존 조명 끔
        public const uint RELEASE_EVENT_ID = 8673; // 8673 = 이 존 어둠 해제 - 8664로 끈 조명 다시 켬 (레벨 시작 상태로)

        // 레벨 시작 시(Setup) 꺼서 EVENT_ID 이벤트까지 유지할 조명 목록
        // 다른 기능(램프 등)이 켜도 즉시 다시 끔 (Tick + SetEnabled 패치)
        private static List<LevelGeneration.LG_Light> s_lights;
        // 정적 디밍: 항상 이 밝기로 어둡게 유지 (ZoneDarkness.json 옵션 DimIntensity)
        private static readonly List<(LevelGeneration.LG_Light light, float intensity)> s_dim = new List<(LevelGeneration.LG_Light light, float intensity)>();
        // 어떤 다른 기능도 절대 다시 켜지 않도록 '주인'으로 등록할 조명 포인터
        private static readonly HashSet<nint> s_lightPtrs = new HashSet<nint>();
        // 항상 어둡게 유지되는 조명의 포인터
        private static readonly HashSet<nint> s_dimPtrs = new HashSet<nint>();
        // 이 레벨에서 건드려진(원래 상태가 저장된) 존
        private static readonly Dictionary<int, List<(LevelGeneration.LG_Light, bool, float)>> s_orig = new Dictionary<int, List<(LevelGeneration.LG_Light, bool, float)>>();
        /// <summary>
        /// Zones restored by RELEASE_EVENT_ID in this level.
        /// </summary>
        private static readonly HashSet<int> s_released = new HashSet<int>();
        // StartOnEvent 규칙은 EVENT_ID 이벤트까지 켜져 있어야 하므로 대기 목록에 둠
        private static readonly Dictionary<int, (List<LevelGeneration.LG_Light>, List<(LevelGeneration.LG_Light, float)>)> s_held = new Dictionary<int, (List<LevelGeneration.LG_Light>, List<(LevelGeneration.LG_Light, float)>)>();
        /// <summary>
        /// Config files may contain comments and trailing commas, and property names match
        /// regardless of case.
        /// </summary>
        private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true };

        // true이면 꺼진 상태가 유지되어야 하는 데이터가 있음
        private static bool s_dirty = false;
        /// <summary>
        /// While this is true, PostSetEnabled ignores SetEnabled calls, so this class's own calls
        /// are never queued back into s_pending.
        /// </summary>
        private static bool s_sweeping = false;
        // SetEnabled 패치로 켜진 조명은 여기에 모아두고 다음 Tick에 한꺼번에 다시 끔
        private static readonly List<LevelGeneration.LG_Light> s_pending = new List<LevelGeneration.LG_Light>();
        /// <summary>
        /// Starting at 0 lets the first Tick with managed lights sweep at once. Clear does not
        /// reset this value.
        /// </summary>
        private static float s_nextSweep = 0f;
        private const float FULL_SWEEP_INTERVAL = 10f; // 전수 점검 주기 - AreaTrigger 배회 등으로 조명을 다시 켜는 다른 경로 대비

        // 제외 구역(ExcludeAreas) 판정: 조명의 가장 가까운 상위 LG_Area 이름이 "Area A1 ..." 또는 정확히 "Area A1" 형태면 제외
        private static bool IsExcludedArea(LevelGeneration.LG_Area area, Rule r)
        {
            if (area == null || r.ExcludeAreas == null || r.ExcludeAreas.Count == 0) return false;
            string nm = area.name ?? "";
            foreach (string ex in r.ExcludeAreas)
            {
                if (string.IsNullOrEmpty(ex)) continue;
                // "B1" matches "Area B1 (x)" and a name ending in "Area B1", but not "Area B12".
                if (nm.Contains("Area " + ex + " ") || nm.EndsWith("Area " + ex)) return true;
            }
            return false;
        }

        /// <summary>
        /// True for lights that are held dim rather than switched off.
        /// </summary>
        internal static bool IsKeptDim(nint p) => s_dimPtrs.Contains(p);

        /// <summary>
        /// Builds up to six transform names from the light upward, joined root-first with "/".
        /// </summary>
        static string PathOf(Transform t, int depth = 6)
        {
            var parts = new List<string>();
            while (depth-- > 0 && t != null) { parts.Add(t.name); t = t.parent; }
            parts.Reverse();
            return string.Join("/", parts);
        }


        // 설정 파일 경로 (플러그인 DLL 옆 폴더)
        static string ConfigPath => Path.Combine(Path.GetDirectoryName(typeof(ZoneDarkness).Assembly.Location) ?? "", "WorldEventAnimControl", "ZoneDarkness.json");

        class Rule
        {
            public List<int> Zones { get; set; } = new List<int>(); // 이 레벨에서 어둠 구역으로 바꿀 zone 번호 목록
            /// <summary>
            /// 0 matches every level layout.
            /// </summary>
            public uint LevelLayout { get; set; } = 0;              // 0 = 모든 레벨 레이아웃에 적용
            public int KeepEvery { get; set; } = 0;                 // N개마다 1개씩 어둡게 남김 (0 = 전부 끔)
            public float DimIntensity { get; set; } = 0.3f;         // KeepEvery로 남기는 조명의 밝기 배율 (원래 밝기 × DimIntensity)
            public bool StartOnEvent { get; set; } = false;         // true: 레벨 시작 때는 켜 두고, EVENT_ID 이벤트 때 어둡게 시작
            public List<string> ExcludeAreas { get; set; } = new List<string>(); // 어둡게 바꾸지 않을 구역 번호 목록 (예: 킬 우물이 있는 B 존은 ["B1"])
        }
        class LightSel // 존 번호가 아닌 조명 개별 좌표로 골라 끝까지 꺼 두는 선택
        {
            public uint LevelLayout { get; set; } = 0;
            public float[] Pos { get; set; }                   // [X,Y,Z] (LG_Light transform.position)
            public float Radius { get; set; } = 0.75f;         // 이 거리 안에 있는 조명을 찾음
            public string NameContains { get; set; } = "";     // 비우지 않으면 조명 트랜스폼 경로에 이 문자열이 포함되어야 함 (예: "FeedStation")
            public string Note { get; set; } = "";             // 로그에 함께 출력할 메모
        }
        class Config
        {
            public List<Rule> Rules { get; set; } = new List<Rule>();
            public List<LightSel> Lights { get; set; } = new List<LightSel>();
        }

        // 레벨 시작 시 호출: 설정에 있는 구역의 조명을 찾아 기억해 두고 즉시 끔
        public static void Setup()
        {
            // Clearing first keeps a previous level's lights from being enforced here. The catch
            // below clears again so a half-built state is never enforced.
            Clear();
            try
            {
                if (!File.Exists(ConfigPath)) return;
                var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                var expedition = RundownManager.ActiveExpedition;
                if (cfg == null || expedition == null) return;

                // 적용할 규칙 표 만들기 (zone 번호 => 규칙)
                var ruleByZone = new Dictionary<int, Rule>();
                foreach (var r in cfg.Rules)
                {
                    if (r.LevelLayout != 0 && r.LevelLayout != expedition.LevelLayoutData) continue;
                    // If two rules list the same zone, the later rule wins.
                    foreach (int z in r.Zones) ruleByZone[z] = r;
                }

                // 조명 개별 좌표 선택도 레벨 레이아웃으로 거름
                var lightSels = new List<LightSel>();
                foreach (var sl in cfg.Lights ?? new List<LightSel>())
                {
                    // Entries with no Pos or fewer than three coordinates are ignored.
                    if (sl == null || sl.Pos == null || sl.Pos.Length < 3) continue;
                    if (sl.LevelLayout != 0 && sl.LevelLayout != expedition.LevelLayoutData) continue;
                    lightSels.Add(sl);
                }
                if (ruleByZone.Count == 0 && lightSels.Count == 0) return;

                // 레벨에 있는 모든 LG_Light를 훑어 zone 번호가 설정 대상이면 선택
                var byZone = new Dictionary<int, List<LevelGeneration.LG_Light>>();
                var excludedCount = new Dictionary<int, int>();

                // 개별 좌표 선택에 걸린 조명 (조명, 선택, 거리)
                var picked = new List<(LevelGeneration.LG_Light light, LightSel sel, float dist)>();
                foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<LevelGeneration.LG_Light>()))
                {
                    var light = o.TryCast<LevelGeneration.LG_Light>();
                    if (light == null) continue;

                    // 개별 좌표 선택
                    if (lightSels.Count > 0)
                    {
                        Vector3 lp = light.transform.position;
                        foreach (var sl in lightSels)
                        {
                            Vector3 d = lp - new Vector3(sl.Pos[0], sl.Pos[1], sl.Pos[2]);
                            float dist = d.magnitude;
                            // The radius is floored at 0.05, so a zero or negative Radius still
                            // matches a light at almost exactly Pos.
                            if (dist > Mathf.Max(0.05f, sl.Radius)) continue;
                            if (!string.IsNullOrEmpty(sl.NameContains) &&
                                PathOf(light.transform, 6).IndexOf(sl.NameContains, StringComparison.OrdinalIgnoreCase) < 0)
                                continue;
                            picked.Add((light, sl, dist));
                            break;
                        }
                    }

                    var area = light.GetComponentInParent<LevelGeneration.LG_Area>();
                    var zone = area?.m_zone;
                    // Only main-layer zones are matched, keyed by zone.Alias.
                    if (zone == null || zone.Layer == null || zone.Layer.m_type != LevelGeneration.LG_LayerType.MainLayer) continue;
                    if (!ruleByZone.TryGetValue(zone.Alias, out var rule)) continue;
                    if (IsExcludedArea(area, rule)) // 어둡게 하지 않을 구역 (예: 킬 우물이 있는 B 존)
                    {
                        excludedCount.TryGetValue(zone.Alias, out int ec);
                        excludedCount[zone.Alias] = ec + 1;
                        continue;
                    }
                    if (!byZone.TryGetValue(zone.Alias, out var lst)) byZone[zone.Alias] = lst = new List<LevelGeneration.LG_Light>();
                    lst.Add(light);
                }

                // 레벨 시작 때 비활성이라 위 검색에서 놓친 지정 조명은 비활성 조명 중에서 다시 찾음
                var missing = lightSels.FindAll(sl => !picked.Exists(x => x.sel == sl));
                if (missing.Count > 0)
                {
                    // FindObjectsOfTypeAll also returns inactive objects and assets. The scene
                    // check below drops objects that are not in a loaded scene.
                    foreach (var o in UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.Of<LevelGeneration.LG_Light>()))
                    {
                        var light = o.TryCast<LevelGeneration.LG_Light>();
                        if (light == null) continue;
                        GameObject go = null;
                        try { go = light.gameObject; } catch { }
                        if (go == null || go.activeInHierarchy) continue; // 아직 꺼진 것만
                        if (!go.scene.IsValid()) continue;
                        Vector3 lp = light.transform.position;
                        foreach (var sl in missing)
                        {
                            Vector3 d = lp - new Vector3(sl.Pos[0], sl.Pos[1], sl.Pos[2]);
                            float dist = d.magnitude;
                            if (dist > Mathf.Max(0.05f, sl.Radius)) continue;
                            if (!string.IsNullOrEmpty(sl.NameContains) &&
                                PathOf(light.transform, 6).IndexOf(sl.NameContains, StringComparison.OrdinalIgnoreCase) < 0)
                                continue;
                            // In this pass each selection takes at most one light. In the first
                            // pass, every active light within the radius can be picked.
                            if (picked.Exists(x => x.sel == sl)) continue; // 이미 다른 후보가 채움
                            picked.Add((light, sl, dist));
                            EntryPoint.L.LogInfo($"ZoneDarkness: 지정 조명이 레벨 시작 때 꺼져(비활성) 있어서 비활성 조명 중에서 찾음 ({dist:F2} m)");
                            break;
                        }
                    }
                }

                // 제외 구역 로그
                foreach (var (zone, cnt) in excludedCount)
                    EntryPoint.L.LogInfo($"ZoneDarkness: ZONE {zone} 제외 구역(Area {string.Join("/", ruleByZone[zone].ExcludeAreas)}) 조명 {cnt}개는 켜 둠");

                // 존별로 레벨 시작 상태를 저장하고 (시작 시 켜는 규칙은 켜 둠, 이벤트 때 어둡게 하는 규칙은 대기 목록에 둠)
                // 일부 조명은 어둡게 유지하고 나머지는 끔 (KeepEvery)
                s_lights = new List<LevelGeneration.LG_Light>();
                foreach (var (zone, lights) in byZone)
                {
                    var rule = ruleByZone[zone];
                    // StartOnEvent rules collect into their own lists, which OnEvent later merges.
                    // Other rules write straight into s_lights and s_dim.
                    var toKill = rule.StartOnEvent ? new List<LevelGeneration.LG_Light>() : s_lights;   // 끌 대상
                    var toDim = rule.StartOnEvent ? new List<(LevelGeneration.LG_Light, float)>() : s_dim; // 항상 어둡게 유지되는 대상
                    // The order is by x, then z, then y, so KeepEvery picks the same lights
                    // whatever order FindObjectsOfType returns them in. With KeepEvery 3 and 7
                    // lights, indices 0, 3 and 6 stay dim and the other 4 are switched off.
                    lights.Sort((a, b) =>
                    {
                        Vector3 pa = a.transform.position, pb = b.transform.position;
                        int c = pa.x.CompareTo(pb.x);
                        if (c == 0) c = pa.z.CompareTo(pb.z);
                        if (c == 0) c = pa.y.CompareTo(pb.y);
                        return c;
                    });
                    var orig = new List<(LevelGeneration.LG_Light, bool, float)>();
                    foreach (var l0 in lights)
                    {
                        bool en = false; float inten = 0f;
                        // This state is captured before anything is changed. If reading it fails,
                        // the light is recorded as off with intensity 0, and release then leaves
                        // it alone.
                        try { en = l0.gameObject.activeSelf; inten = l0.GetIntensity(); } catch { }
                        orig.Add((l0, en, inten));
                    }
                    s_orig[zone] = orig;
                    int dimmed = 0;
                    for (int i = 0; i < lights.Count; i++)
                    {
                        var l = lights[i];
                        if (rule.KeepEvery > 0 && i % rule.KeepEvery == 0)
                        {
                            // The dim brightness comes from the intensity read during Setup, even
                            // for StartOnEvent rules. For example, 2.0 × DimIntensity 0.3 = 0.6.
                            toDim.Add((l, l.GetIntensity() * rule.DimIntensity));
                            // Pointers are registered only for rules that darken at once. Held
                            // lights get their pointers in OnEvent.
                            if (!rule.StartOnEvent) s_dimPtrs.Add(l.Pointer);
                            dimmed++;
                        }
                        else
                        {
                            toKill.Add(l);
                            if (!rule.StartOnEvent) s_lightPtrs.Add(l.Pointer);
                        }
                    }
                    if (rule.StartOnEvent)
                    {
                        s_held[zone] = (toKill, toDim);
                        EntryPoint.L.LogInfo($"ZoneDarkness: ZONE {zone} 조명 {lights.Count}개는 이벤트 {EVENT_ID} (Count {zone}) 전까지 켜 둠");
                    }
                    else
                        EntryPoint.L.LogInfo($"ZoneDarkness: ZONE {zone} 조명 {lights.Count}개 중 {lights.Count - dimmed}개 끝까지 꺼둠, {dimmed}개는 밝기 {rule.DimIntensity:P0}로 남김");
                }

                // 개별 좌표로 고른 조명은 끝까지 꺼둠 (디밍 대상이었으면 디밍에서 뺌)
                foreach (var (l, sl, dist) in picked)
                {
                    // A picked light that is already on a zone kill list is skipped. A picked
                    // light on the dim list is moved to the kill list, because the selection means
                    // it stays off to the end.
                    if (l == null || s_lightPtrs.Contains(l.Pointer)) continue; // 이미 존 대상에 포함됨
                    s_dim.RemoveAll(x => x.light != null && (IntPtr)x.light.Pointer == (IntPtr)l.Pointer); // 디밍 등록 조명은 끝까지 끄기
                    s_dimPtrs.Remove(l.Pointer);
                    s_lights.Add(l);
                    s_lightPtrs.Add(l.Pointer);
                    EntryPoint.L.LogInfo($"ZoneDarkness: 지정 조명 끝까지 꺼둠 ({dist:F2} m) '{PathOf(l.transform, 6)}'{(string.IsNullOrEmpty(sl.Note) ? "" : " - " + sl.Note)}");
                }

                // 조명 개별 좌표 선택에 잡힌 것 없음 - 원인 추적용
                foreach (var sl in lightSels)
                {
                    if (!picked.Exists(x => x.sel == sl))
                        EntryPoint.L.LogWarning($"ZoneDarkness: 지정 조명 못 찾음 ({sl.Pos[0]:F2},{sl.Pos[1]:F2},{sl.Pos[2]:F2}) 반경 {sl.Radius} '{sl.NameContains}'{(string.IsNullOrEmpty(sl.Note) ? "" : " - " + sl.Note)}");
                }

                // Lights are switched off immediately, in case something else has already switched
                // them on.
                Sweep(); // 다른 기능이 불을 켰어도 즉시 다시 꺼둠
            }
            catch (Exception e)
            {
                EntryPoint.L.LogError($"ZoneDarkness 설정 실패: {e.Message}");
                Clear();
            }
        }

        // world event 콜백: EVENT_ID이면 대기 중이던 규칙의 조명을 끔
        public static void OnEvent(GameData.WardenObjectiveEventData e)
        {
            try
            {
                // Count carries the zone number for this event.
                int zone = e.Count;
                if (!s_held.TryGetValue(zone, out var held)) { EntryPoint.L.LogWarning($"ZoneDarkness: 이벤트 {EVENT_ID} ZONE {zone} 대기 중인 규칙 없음"); return; }
                // The entry is removed before the released check, so a repeated EVENT_ID for the
                // same zone finds nothing and only logs a warning.
                s_held.Remove(zone);
                if (s_released.Contains(zone)) { EntryPoint.L.LogInfo($"ZoneDarkness: ZONE {zone} 은 이미 어둠 해제됨 (8673) - 이벤트 {EVENT_ID} 무시"); return; }
                if (s_lights == null) s_lights = new List<LevelGeneration.LG_Light>();
                foreach (var l in held.Item1) { s_lights.Add(l); if (l != null) s_lightPtrs.Add(l.Pointer); }
                s_dim.AddRange(held.Item2);
                foreach (var (l, _) in held.Item2) if (l != null) s_dimPtrs.Add(l.Pointer);
                EntryPoint.L.LogInfo($"ZoneDarkness: 이벤트로 ZONE {zone} 조명 {held.Item1.Count}개 끔");
                Sweep();
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError($"ZoneDarkness 이벤트 실패: {ex.Message}");
            }
        }

        // world event 콜백: 해제 이벤트면 8664로 끈 조명을 다시 켜고 이후에도 켜진 상태로 둠
        public static void OnReleaseEvent(GameData.WardenObjectiveEventData e)
        {
            try
            {
                int zone = e.Count;
                // Add returns false for a zone that was already released. The zone counts as
                // released even when it has no saved state, and stays that way until Clear.
                if (!s_released.Add(zone)) { EntryPoint.L.LogInfo($"ZoneDarkness: ZONE {zone} 은 이미 어둠 해제됨"); return; }
                s_held.Remove(zone); // EVENT_ID가 오지 않은 존의 해제 이벤트는 대기 목록도 정리
                if (!s_orig.TryGetValue(zone, out var orig)) { EntryPoint.L.LogWarning($"ZoneDarkness: 이벤트 {RELEASE_EVENT_ID} ZONE {zone} 규칙 없음 (이 레벨에서 어둡게 한 존이 아님)"); return; }
                // 이 존의 조명은 다시 우리 관리 대상이 아니므로 감시 목록에서 제외
                var ptrs = new HashSet<nint>();
                foreach (var (l0, _, _) in orig) if (l0 != null) ptrs.Add(l0.Pointer);
                // The zone's lights leave every watch list before they are switched on, so neither
                // Sweep nor the SetEnabled postfix turns them off again.
                s_lights?.RemoveAll(l => l == null || ptrs.Contains(l.Pointer));
                s_dim.RemoveAll(x => x.light == null || ptrs.Contains(x.light.Pointer));
                s_pending.RemoveAll(l => l == null || ptrs.Contains(l.Pointer));
                foreach (var p in ptrs) { s_lightPtrs.Remove(p); s_dimPtrs.Remove(p); }
                int restored = 0, failed = 0;
                s_sweeping = true;
                try
                {
                    foreach (var (l, en, inten) in orig)
                    {
                        if (l == null) continue;
                        // Only lights that were active at level start are switched back on.
                        // Lamp-owned lights are skipped in both cases.
                        if (!en || LampLights.Owned.Contains(l.Pointer)) continue; // 원래 꺼져 있던 조명은 그대로 둠 (램프가 관리하는 것도 제외)
                        try
                        {
                            l.SetEnabled(true);
                            // The 0.001 tolerance skips ChangeIntensity when the brightness
                            // already matches.
                            if (System.Math.Abs(l.GetIntensity() - inten) > 0.001f) l.ChangeIntensity(inten);
                            restored++;
                        }
                        catch { failed++; }
                    }
                }
                finally { s_sweeping = false; }
                EntryPoint.L.LogInfo($"ZoneDarkness: 이벤트 {RELEASE_EVENT_ID} 로 ZONE {zone} 어둠 해제 - 조명 {restored}개 다시 켬 (레벨 시작 때 상태, 원래 꺼져 있던 {orig.Count - restored - failed}개는 그대로{(failed > 0 ? $", 실패 {failed}" : "")})");
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError($"ZoneDarkness 해제 이벤트 실패: {ex.Message}");
            }
        }

        // 다른 기능(EventTheme 등)이 조명을 켜는 시점 직후에 다시 끄도록 다음 점검을 앞당김
        internal static void RequestSweepSoon(float delay)
        {
            if (s_lights == null && s_dim.Count == 0) return;
            float t = UnityEngine.Time.time + delay;
            // This only moves the next sweep earlier and never delays one already due.
            if (t < s_nextSweep) s_nextSweep = t;
        }

        // 레벨이 바뀌거나 맵이 리셋될 때 정리
        public static void Clear()
        {
            s_orig.Clear();
            s_dimPtrs.Clear();
            s_released.Clear();
            s_held.Clear();
            s_lights = null;
            s_lightPtrs.Clear();
            s_dim.Clear();
            s_pending.Clear();
            s_dirty = false;
        }

        // === SetEnabled 패치로 켜진 것과 주기 점검분 처리 ===

        // 대상 조명을 다시 끄고, 디밍 조명은 지정 밝기로 켜 둠
        private static void Sweep()
        {
            if (s_lights == null) return;
            s_sweeping = true;
            try
            {
                foreach (var l in s_lights)
                {
                    if (l == null) continue;
                    if (LampLights.Owned.Contains(l.Pointer)) continue; // 던전 조명 시스템(Lampposts) 소유: 강제로 끄지 않음 (깜빡임 방지)
                    l.SetEnabled(false);
                }
                foreach (var (light, intensity) in s_dim)
                {
                    if (light == null) continue;
                    // 항상 어둡게 유지: 꺼져 있으면 다시 켜고, 밝기도 원래 값의 비율로 유지
                    try
                    {
                        // A dim light is switched back on each sweep, so something switching it
                        // off only lasts until the next sweep.
                        light.SetEnabled(true);
                        if (System.Math.Abs(light.GetIntensity() - intensity) > 0.001f) light.ChangeIntensity(intensity);
                    }
                    catch { }
                }
            }
            catch (Exception e)
            {
                EntryPoint.L.LogError($"ZoneDarkness 조명 끄기 실패: {e.Message}");
            }
            finally
            {
                s_sweeping = false;
                s_dirty = false;
            }
        }

        // 매 프레임(EventTheme 등 다른 기능 패치보다 나중): 점검 주기가 됐거나 꺼진 상태 유지가 필요한 때만 한 번에 끔
        public static void Tick()
        {
            // When nothing is managed, this returns without touching the queue or the timer.
            if (s_lights == null && s_dim.Count == 0) return;

            // EventTheme 등의 패치로 켜진 조명 - 다음 점검 주기를 기다리지 않고 즉시 다시 끔
            if (s_pending.Count > 0)
            {
                s_sweeping = true;
                try
                {
                    foreach (var l in s_pending) if (l != null) l.SetEnabled(false);
                }
                catch (Exception e)
                {
                    EntryPoint.L.LogError($"ZoneDarkness 조명 끄기 실패: {e.Message}");
                }
                finally
                {
                    s_sweeping = false;
                    // The queue is emptied even if switching off throws, so a failing light is not
                    // retried every frame.
                    s_pending.Clear();
                }
            }

            // A full sweep runs at most every FULL_SWEEP_INTERVAL seconds unless RequestSweepSoon
            // has brought it forward.
            if (!s_dirty && Time.time < s_nextSweep) return;
            s_nextSweep = Time.time + FULL_SWEEP_INTERVAL;
            Sweep();
        }

        // 다른 기능이 대상 조명을 켜면 다음 Tick에 다시 끄도록 대기 목록에 둠
        [HarmonyPatch(typeof(LevelGeneration.LG_Light), "SetEnabled", new Type[] { typeof(bool) })]
        [HarmonyPostfix]
        private static void PostSetEnabled(LevelGeneration.LG_Light __instance, bool enabled)
        {
            // Only kill-list lights being switched on are queued. Dim lights are meant to stay on,
            // and lamp-owned lights are left alone.
            if (enabled && !s_sweeping && s_lights != null && __instance != null && s_lightPtrs.Contains(__instance.Pointer)
                && !LampLights.Owned.Contains(__instance.Pointer)) // 던전 조명 시스템(Lampposts) 소유는 건드리지 않음
                s_pending.Add(__instance);
        }
    }
}
