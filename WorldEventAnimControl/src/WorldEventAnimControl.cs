/*
 * Adds three pieces of level behaviour driven by the game's own objects. A per-frame ticker runs
 * AreaDoorOpen.Tick under timing. A Harmony prefix on LG_Area.Setup gives each area without an
 * LG_AreaAIGraphSource one, placed near its floor. AreaIntel reads a JSON list of entry triggers
 * once per expedition through Setup, then polls living human players four times a second in Tick.
 * The first entry into a trigger shows intel lines, sets a sub-objective and queues a nav marker.
 * The queued and placed markers stay in static lists until DropMarkers or Clear removes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Localization;
using LevelGeneration;
using Player;
using UnityEngine;

namespace WorldEventAnimControl
{
    /// <summary>
    /// Unity calls Update once per frame while this component is enabled. The start stamp from
    /// Prof.Now is handed to Prof.Add under the "AreaDoorOpen" label after each tick.
    /// </summary>
    internal class AreaDoorOpenTicker : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop needs this pointer constructor for managed MonoBehaviour types used inside
        /// the IL2CPP runtime.
        /// </summary>
        public AreaDoorOpenTicker(IntPtr ptr) : base(ptr) { }

        private void Update()
        {
            long start = Prof.Now();
            AreaDoorOpen.Tick();
            Prof.Add("AreaDoorOpen", start);
        }
    }

    // LG_AreaAIGraphSource 가 없는 area에 AIGraphSource 를 붙인다. 위치는 바닥 오브젝트들의 무게중심 (+0.5 위).

    [HarmonyPatch(typeof(LG_Area), nameof(LG_Area.Setup))]
    internal static class AreaGraphSourceFix
    {
        /// <summary>
        /// This runs before the original Setup, so the area already holds a graph source when Setup
        /// runs. The search includes inactive children. Every exception is caught here so it cannot
        /// escape the patch.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(LG_Area __instance) { try {
            if (__instance == null) return;
            if (__instance.GetComponentInChildren<LG_AreaAIGraphSource>(true) != null) return;
            var pos = EstimateFloorCenter(__instance.transform);
            var go = new GameObject("AIGraphSource (auto)");
            go.transform.SetParent(__instance.transform, false);
            go.transform.position = pos;
            go.AddComponent<LG_AreaAIGraphSource>();
            // The geomorph name is used only in the log line, with "?" when no parent geomorph is
            // found.
            var geo = __instance.GetComponentInParent<LG_Geomorph>()?.name ?? "?";
            EntryPoint.L.LogWarning($"AreaGraphSourceFix: '{geo}/{__instance.name}' 에 AIGraphSource 가 없어서 추가함 (위치 {pos})");
        } catch (Exception ex) { EntryPoint.L.LogError($"AreaGraphSourceFix 실패: {ex.Message}"); } }
        /// <summary>
        /// Averages the world positions of every descendant whose name contains "Floor", ignoring
        /// case, and lifts the result by 0.5. If no name matches, it averages all descendants; with
        /// none at all it uses the area's own position. For example, floors at (0,0,0) and (4,0,2)
        /// give (2,0,1), which is returned as (2,0.5,1).
        /// </summary>
        private static Vector3 EstimateFloorCenter(Transform area)
        {
            var floorSum = Vector3.zero; int floorN = 0;
            var allSum = Vector3.zero; int allN = 0;
            foreach (var t in area.GetComponentsInChildren<Transform>(true))
            {
                if (t == area) continue;
                allSum += t.position; allN++;
                if (t.name.IndexOf("Floor", StringComparison.OrdinalIgnoreCase) >= 0)
                { floorSum += t.position; floorN++; }
            }
            Vector3 c = floorN > 0 ? floorSum / floorN : (allN > 0 ? allSum / allN : area.position);
            return c + Vector3.up * 0.5f;
        }
    }

    internal static class AreaIntel
    {
        /// <summary>
        /// The JSON is read leniently: comments are skipped, trailing commas are allowed, and
        /// property names match regardless of case.
        /// </summary>
        private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
        };
        /// <summary>
        /// The path is relative to the plugin assembly's folder. If that folder is null, it becomes
        /// a relative path.
        /// </summary>
        private static string ConfigPath => Path.Combine(Path.GetDirectoryName(typeof(AreaIntel).Assembly.Location) ?? "", "WorldEventAnimControl", "AreaIntel.json");

        private class Config
        {
            /// <summary>
            /// A value of 0 matches any level layout; any other value must equal the active
            /// expedition's LevelLayoutData or the whole file is ignored.
            /// </summary>
            public uint  LevelLayout { get; set; } = 0;
            public bool  Enabled     { get; set; } = true;
            public List<TrigDef> Triggers { get; set; } = new List<TrigDef>();
        }
        private class TrigDef
        {
            public string Name  { get; set; } = "";
            /// <summary>
            /// When Zone, Area and the Center/Half box are set, Inside requires all of them
            /// together. A trigger with none of them is disabled in Setup.
            /// </summary>
            public int    Zone  { get; set; } = -1;
            public string Area  { get; set; } = "";
            public V3 Center { get; set; } = null;
            public V3 Half   { get; set; } = null;
            public List<LineDef> Lines { get; set; } = new List<LineDef>();
            public MarkerDef Marker { get; set; } = null;
            public SubObjDef SubObjective { get; set; } = null;
        }
        private class V3 { public float x { get; set; } public float y { get; set; } public float z { get; set; } public Vector3 V => new Vector3(x, y, z); }
        private class LineDef { public float Delay { get; set; } = 0; public string Text { get; set; } = ""; }
        private class MarkerDef
        {
            public V3 Pos { get; set; } = new V3();
            public string Title { get; set; } = "";
            public List<float> Color { get; set; } = new List<float>();
            public bool DropOnEnding { get; set; } = true;
            /// <summary>
            /// A negative Style places a generic marker in the PlayerPing style. A value of 0 or
            /// more is cast to NavMarkerOption.
            /// </summary>
            public int Style { get; set; } = -1;
            /// <summary>
            /// DropOn is a name that DropMarkers can be called with to remove only the markers
            /// carrying it.
            /// </summary>
            public string DropOn { get; set; } = "";
            public float Delay { get; set; } = 0;     // 진입 후 이 초 뒤에 만든다
        }
        private class SubObjDef
        {
            /// <summary>
            /// These are kept as raw JSON so either a text id number or a string works. A missing
            /// property stays Undefined, which MakeText turns into empty text.
            /// </summary>
            public System.Text.Json.JsonElement Header { get; set; }
            public System.Text.Json.JsonElement Text   { get; set; }
            public float Delay { get; set; } = 0;
        }
        private class Live
        {
            /// <summary>
            /// Holds a placed marker with its anchor object so that DropMarkers can remove both.
            /// </summary>
            public NavMarker M;
            public GameObject Go;
            public bool DropOnEnding;
            public string DropOn = "";
        }

        private static Config s_cfg = null;
        /// <summary>
        /// Indexed in step with Triggers; true means the trigger is spent, either fired or
        /// disabled.
        /// </summary>
        private static bool[] s_fired = null;
        /// <summary>
        /// Counts triggers not yet spent, so Tick can stop polling players at zero.
        /// </summary>
        private static int s_left = 0;
        private static float s_next = 0f;
        /// <summary>
        /// Markers waiting for their due time in Time.time seconds; Tick creates them and
        /// DropMarkers can cancel them.
        /// </summary>
        private static readonly List<(float due, MarkerDef def)> s_markerLater = new List<(float, MarkerDef)>();

        public static void Setup()
        {
            // Clearing first removes the previous run's markers. Every early return below then
            // leaves s_cfg null, so Tick does nothing.
            Clear();
            try
            {
                if (!File.Exists(ConfigPath)) return;
                var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                var exp = RundownManager.ActiveExpedition;
                if (cfg == null || !cfg.Enabled || cfg.Triggers.Count == 0 || exp == null
                    || (cfg.LevelLayout != 0 && cfg.LevelLayout != exp.LevelLayoutData)) return;
                s_cfg = cfg;
                s_fired = new bool[cfg.Triggers.Count];
                s_left = cfg.Triggers.Count;
                for (int i = 0; i < cfg.Triggers.Count; i++)
                {
                    var t = cfg.Triggers[i];
                    // A trigger with no zone, no area and no full box could never be tested, so it
                    // is marked spent up front and excluded from s_left.
                    if (t.Zone < 0 && t.Area.Length == 0 && (t.Center == null || t.Half == null))
                    {
                        s_fired[i] = true;
                        s_left--;
                        EntryPoint.L.LogWarning($"AREAINTEL '{t.Name}': 구역도 상자도 없음 - 안 씀");
                    }
                }
                EntryPoint.L.LogInfo($"AREAINTEL 준비: 진입 인텔 {s_left}개");
            }
            catch (Exception ex) { EntryPoint.L.LogError($"AREAINTEL 설정 읽기 실패: {ex.Message}"); s_cfg = null; }
        }

        /// <summary>
        /// "cleanup" removes every pending and live marker without needing the config, so it still
        /// works before s_cfg is nulled. s_next is not reset.
        /// </summary>
        public static void Clear() { DropMarkers("cleanup"); s_cfg = null; s_fired = null; s_left = 0; }

        internal static void Show(string text, float delay = 0f)
        {
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                // A single event with Type None carries only the intel text and is run right away
                // through the objective manager. Negative delays are clamped to 0.
                var ev = new WardenObjectiveEventData();
                ev.Type = eWardenObjectiveEventType.None;
                ev.Trigger = eWardenObjectiveEventTrigger.None;
                ev.Delay = Mathf.Max(0f, delay);
                ev.WardenIntel = Loc.Make(text);
                var l = new Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData>();
                l.Add(ev);
                WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(
                    l, eWardenObjectiveEventTrigger.None, true, 0f, null);
            }
            catch (Exception ex) { EntryPoint.L.LogWarning($"AREAINTEL 인텔 표시 실패: {ex.Message}"); }
        }

        // 진행 소단계 글자. JSON 문자열이나 숫자 텍스트 ID 를 받는다.
        internal static Localization.LocalizedText MakeText(System.Text.Json.JsonElement v, out string shown)
        {
            // A JSON number becomes a text id. A string becomes an id if Loc.TryId accepts it, and
            // otherwise untranslated text. Any other kind leaves an empty text. For 123 the log
            // text is "#123 " followed by the looked-up string. A negative or fractional number
            // throws inside GetUInt32; the error is logged, and the text comes back with no id.
            var t = Loc.NewText();
            shown = "";
            try
            {
                if (v.ValueKind == System.Text.Json.JsonValueKind.Number) { t.Id = v.GetUInt32(); shown = $"#{t.Id} " + (t.Id != 0 ? Localization.Text.Get(t.Id) : ""); }
                else if (v.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var s = v.GetString() ?? "";
                    uint id;
                    if (Loc.TryId(s, out id)) { t.Id = id; shown = $"#{id} " + Localization.Text.Get(id); }
                    else { t.UntranslatedText = s; shown = s; }
                }
            }
            catch (Exception ex) { EntryPoint.L.LogWarning($"AREAINTEL 진행 줄 글자 읽기 실패: {ex.Message}"); }
            return t;
        }
        internal static void SetSubObjective(System.Text.Json.JsonElement header, System.Text.Json.JsonElement text, float delay = 0f)
        {
            try
            {
                string h, t;
                var sh = MakeText(header, out h);
                var st = MakeText(text, out t);
                // Nothing is sent when both header and body resolve to no id and no text.
                if (sh.Id == 0 && string.IsNullOrEmpty(sh.UntranslatedText) && st.Id == 0 && string.IsNullOrEmpty(st.UntranslatedText)) return;
                var ev = new WardenObjectiveEventData();
                ev.Type = eWardenObjectiveEventType.UpdateCustomSubObjective;
                ev.Trigger = eWardenObjectiveEventTrigger.None;
                ev.Delay = Mathf.Max(0f, delay);
                ev.Layer = LG_LayerType.MainLayer;
                ev.CustomSubObjectiveHeader = sh;
                ev.CustomSubObjective = st;
                var l = new Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData>();
                l.Add(ev);
                WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(
                    l, eWardenObjectiveEventTrigger.None, true, 0f, null);
                // Newlines are shown as '/' so the log entry stays on one line.
                EntryPoint.L.LogInfo($"AREAINTEL 진행 줄 {delay:0.#}초 뒤: {h.Replace('\n', '/')} | {t.Replace('\n', '/')}");
            }
            catch (Exception ex) { EntryPoint.L.LogWarning($"AREAINTEL 진행 줄 실패: {ex.Message}"); }
        }

        /// <summary>
        /// Every condition the trigger sets must hold. The box test compares the offset on each
        /// axis with the half extents. With Center (10,0,5) and Half (2,1,2), a player at
        /// (11.5,0.5,6) is inside, while one at x = 12.5 is outside. The zone must match by alias
        /// and sit in the main layer. The area test is a case-sensitive substring match on the area
        /// object's name.
        /// </summary>
        private static bool Inside(PlayerAgent p, TrigDef t)
        {
            if (t.Center != null && t.Half != null)
            {
                var o = p.Position - t.Center.V;
                if (Mathf.Abs(o.x) > t.Half.x || Mathf.Abs(o.y) > t.Half.y || Mathf.Abs(o.z) > t.Half.z) return false;
            }
            if (t.Zone >= 0 || t.Area.Length > 0)
            {
                var node = p.CourseNode;
                if (node == null) return false;
                if (t.Zone >= 0)
                {
                    var z = node.m_zone;
                    if (z == null || z.Alias != t.Zone || z.Layer == null || z.Layer.m_type != LG_LayerType.MainLayer) return false;
                }
                if (t.Area.Length > 0)
                {
                    if (node.m_area == null || !node.m_area.gameObject.name.Contains(t.Area)) return false;
                }
            }
            return true;
        }

        internal static void Tick()
        {
            if (s_cfg == null) return;
            try
            {
                // Pending markers are checked every frame, even after all triggers are spent.
                // Walking backwards keeps RemoveAt from skipping entries.
                for (int i = s_markerLater.Count - 1; i >= 0; i--)
                {
                    if (UnityEngine.Time.time >= s_markerLater[i].due) { var md = s_markerLater[i].def; s_markerLater.RemoveAt(i); MakeMarker(md); }
                }
                if (s_left <= 0 || UnityEngine.Time.time < s_next) return;
                // Player polling is throttled to once every 0.25 seconds.
                s_next = UnityEngine.Time.time + 0.25f;
                var players = Player.PlayerManager.PlayerAgentsInLevel;
                if (players == null) return;
                for (int i = 0; i < s_cfg.Triggers.Count; i++)
                {
                    if (s_fired[i]) continue;
                    var t = s_cfg.Triggers[i];
                    for (int k = 0; k < players.Count; k++)
                    {
                        var p = players[k];
                        // Bots, dead agents and agents without an owner never trigger.
                        if (p == null || p.Owner == null || p.Owner.IsBot || !p.Alive) continue;
                        if (!Inside(p, t)) continue;
                        s_fired[i] = true; s_left--;
                        var pos = p.Position;
                        EntryPoint.L.LogInfo($"AREAINTEL '{t.Name}': '{p.PlayerName}' 진입 ({pos.x:F1},{pos.y:F1},{pos.z:F1}) - 인텔 {(t.Lines?.Count ?? 0)}줄{(t.Marker != null ? ", 내비 마커" : "")}{(t.SubObjective != null ? ", 진행 줄" : "")}");
                        if (t.Lines != null) foreach (var ln in t.Lines) Show(ln.Text, ln.Delay);
                        if (t.SubObjective != null) SetSubObjective(t.SubObjective.Header, t.SubObjective.Text, t.SubObjective.Delay);
                        // The marker is only queued here; a later Tick creates it once the delay,
                        // clamped to at least 0, has passed.
                        if (t.Marker != null) s_markerLater.Add((UnityEngine.Time.time + Mathf.Max(0f, t.Marker.Delay), t.Marker));
                        // One triggering player is enough; the remaining players are not checked
                        // for this trigger.
                        break;
                    }
                }
            }
            catch (Exception ex) { EntryPoint.L.LogWarning($"AREAINTEL 갱신 실패: {ex.Message}"); }
        }

        private static readonly List<Live> s_live = new List<Live>();
        /// <summary>
        /// Creates an anchor object at Pos and attaches either a custom or a generic marker to it.
        /// If no marker comes back, the anchor is destroyed. Fewer than three colour values fall
        /// back to (1, 0.82, 0.2); alpha is always 1.
        /// </summary>
        private static void MakeMarker(MarkerDef d)
        {
            try
            {
                var go = new GameObject("WarrenAreaIntelMarker");
                go.transform.position = d.Pos.V;
                NavMarker m;
                var _t = Loc.T(d.Title ?? "");
                if (d.Style >= 0) m = GuiManager.NavMarkerLayer.PlaceCustomMarker((NavMarkerOption)d.Style, go, _t, 0f, false);
                else { m = GuiManager.NavMarkerLayer.PrepareGenericMarker(go); if (m != null) { m.SetStyle(eNavMarkerStyle.PlayerPing); m.SetTitle(_t); } }
                if (m == null) { UnityEngine.Object.Destroy(go); EntryPoint.L.LogWarning("AREAINTEL 내비 마커 생성 실패"); return; }
                var col = d.Color != null && d.Color.Count >= 3 ? new Color(d.Color[0], d.Color[1], d.Color[2], 1f) : new Color(1f, 0.82f, 0.2f, 1f);
                m.SetColor(col); m.SetPinEnabled(true); m.SetAlpha(1f); m.SetVisible(true);
                s_live.Add(new Live { M = m, Go = go, DropOnEnding = d.DropOnEnding, DropOn = d.DropOn ?? "" });
                EntryPoint.L.LogInfo($"AREAINTEL 내비 마커 ({d.Pos.x:F1},{d.Pos.y:F1},{d.Pos.z:F1}) '{d.Title}'");
            }
            catch (Exception ex) { EntryPoint.L.LogWarning($"AREAINTEL 내비 마커 실패: {ex.Message}"); }
        }
        internal static void DropMarkers(string why)     // "ending" 이면 DropOnEnding 인 것만, DropOn 이름이면 그것만, "cleanup" 이면 전부
        {
            bool ending = why == "ending";
            // A name only counts if some marker in the current config uses it as DropOn. Any other
            // value except "cleanup" returns without touching anything.
            bool named = !ending && s_cfg != null && s_cfg.Triggers.Exists(t => t.Marker != null && t.Marker.DropOn == why);
            if (!ending && !named && why != "cleanup") return;
            for (int i = s_markerLater.Count - 1; i >= 0; i--)
                if (ending ? s_markerLater[i].def.DropOnEnding : named ? (s_markerLater[i].def.DropOn ?? "") == why : true) s_markerLater.RemoveAt(i);
            int n = 0;
            for (int i = s_live.Count - 1; i >= 0; i--)
            {
                var m = s_live[i];
                if (ending ? m.DropOnEnding : named ? m.DropOn == why : true)
                {
                    // Each removal step has its own try, so a failure to hide or remove the marker
                    // still lets the anchor be destroyed and the entry be removed.
                    try { if (m.M != null) { m.M.SetVisible(false); GuiManager.NavMarkerLayer.RemoveMarker(m.M); } } catch { }
                    try { if (m.Go != null) UnityEngine.Object.Destroy(m.Go); } catch { }
                    s_live.RemoveAt(i); n++;
                }
            }
            if (n > 0) EntryPoint.L.LogInfo($"AREAINTEL 내비 마커 {n}개 지움 ({why})");
        }
    }
}
