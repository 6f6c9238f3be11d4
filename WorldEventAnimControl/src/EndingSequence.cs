/*
 * Builds a two-scan chained puzzle from a JSON config once a level has finished building, then
 * drives the finale from it. OnBuildDone reads the config, finds the area, creates the puzzle and
 * places its first two bioscan cores. The static fields it fills are the state that OnEvent, Tick
 * and Debug read, and Clear resets them. OnEvent activates or solves the puzzle on the master, and
 * EndingSequenceTicker calls Tick every frame to poll the scans, lower the elevator and fire the
 * configured event lists through Fire; OnEvent and Tick do nothing until OnBuildDone has stored a
 * puzzle instance.
 */
using System.Text.Json;
using GameData;
using LevelGeneration;
using UnityEngine;
using ChainedPuzzles;
using SNetwork;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using JSON = System.Text.Json.JsonSerializer;

namespace WorldEventAnimControl;

// Level finale: a chained puzzle with two bio-scans is built in the configured
// zone/area when the level finishes building. A world event starts it. While the
// FIRST (zone) scan runs, the exit elevator is sent down near its end and the
// EventsOnElevatorLand list fires once it completes; the SECOND scan completing
// fires EventsOnGotoWin.
internal static class EndingSequence {
    /// <summary>
    /// In this class the id appears only in log text; OnEvent itself does not compare the incoming
    /// event against it.
    /// </summary>
    public const uint EVENT_ID = 8669u;

    private sealed class V3 { public float x { get; set; } public float y { get; set; } public float z { get; set; } }
    // config: WorldEventAnimControl/EndingSequence.json next to the plugin
    private sealed class Config {
        /// <summary>
        /// A missing file, Enabled false or a Puzzle of 0 all make OnBuildDone return without
        /// building anything.
        /// </summary>
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// A value of 0 accepts any layout; any other value must equal the active expedition's
        /// LevelLayoutData.
        /// </summary>
        public uint LevelLayout { get; set; }
        /// <summary>
        /// Matched against the zone's Alias, and only zones on the main layer are considered.
        /// </summary>
        public int Zone { get; set; } = 14;            // Area C (layer 0)
        public string Area { get; set; } = "Area C";   // list the scans in this area
        public uint Puzzle { get; set; }               // chained puzzle id
        public V3 ZonePos { get; set; } = new();       // scan centre (world)
        public V3 FinalPos { get; set; } = new();      // last scan centre
        /// <summary>
        /// Only used to turn ElevatorLeadSeconds into a fraction of scan progress, and it is
        /// floored at 1 s before dividing.
        /// </summary>
        public float ZoneSeconds { get; set; } = 120;
        public float ElevatorLeadSeconds { get; set; } = 18;  // elevator is sent down with these seconds of the zone scan left
        public uint EventsBlock { get; set; }          // warden objective block whose EventsOnElevatorLand / EventsOnGotoWin lists are fired
        public float BorderHalf { get; set; } = 31f;
    }
    /// <summary>
    /// Comments are skipped and trailing commas are allowed, and property names match regardless of
    /// case, so "zonepos" fills ZonePos.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new() { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// These fields carry one level's finale from OnBuildDone to OnEvent, Tick and Debug; s_inst
    /// and s_cfg are set last, so a half-finished setup leaves them null.
    /// </summary>
    private static Config? s_cfg;
    private static ChainedPuzzleInstance? s_inst;
    private static CP_Bioscan_Core? s_zone, s_final;
    private static bool s_elevator, s_zoneDone, s_finalDone;
    private static float s_next;
    private static float s_logNext;

    /// <summary>
    /// If the assembly directory cannot be found, the empty string makes the path relative to the
    /// working directory.
    /// </summary>
    private static string ConfigPath => System.IO.Path.Combine(
        System.IO.Path.GetDirectoryName(typeof(EndingSequence).Assembly.Location) ?? "",
        "WorldEventAnimControl", "EndingSequence.json");

    // drop everything left over from the previous level
    public static void Clear() { s_cfg = null; s_inst = null; s_final = null; s_zone = null; s_finalDone = s_zoneDone = s_elevator = false; }

    private static Vector3 P(V3 v) => new(v.x, v.y, v.z);

    public static void OnBuildDone()
    {
        // Clearing first means a level whose config is missing or rejected leaves no scans from
        // the previous level for Tick to poll.
        Clear();
        try
        {
            if (!System.IO.File.Exists(ConfigPath)) return;
            var cfg = JSON.Deserialize<Config>(System.IO.File.ReadAllText(ConfigPath), s_json);
            var expedition = RundownManager.ActiveExpedition;
            var floor = Builder.CurrentFloor;
            if (cfg == null || !cfg.Enabled || cfg.Puzzle == 0 || expedition == null || floor == null
                || (cfg.LevelLayout != 0 && cfg.LevelLayout != expedition.LevelLayoutData)) return;   // layout guard

            // the area - first in the configured zone whose name contains cfg.Area (or the first zone)
            LG_Area? area = null;
            foreach (var z in floor.allZones)
            {
                if (z == null || z.Layer?.m_type != LG_LayerType.MainLayer) continue;
                if (z.Alias != cfg.Zone) continue;
                // The zone's first area is the fallback, and each later area whose object name
                // contains cfg.Area replaces it, so the last match in the list is kept; an empty
                // Area keeps the first area.
                for (int i = 0; i < z.m_areas?.Count; i++)
                    if (area == null || (cfg.Area.Length > 0 && z.m_areas[i].gameObject.name.Contains(cfg.Area))) area = z.m_areas[i];
            }
            if (area == null) { EntryPoint.L.LogWarning($"ENDING ZONE {cfg.Zone} 구역 없음 - 스캔 안 만듦"); return; }
            if (GameDataBlockBase<ChainedPuzzleDataBlock>.GetBlock(cfg.Puzzle) == null) { EntryPoint.L.LogWarning($"ENDING ChainedPuzzleDataBlock {cfg.Puzzle} 없음"); return; }

            var zonePos = P(cfg.ZonePos);
            var finalPos = P(cfg.FinalPos);

            // root the puzzle in the area
            var inst = ChainedPuzzleManager.CreatePuzzleInstance(cfg.Puzzle, area, zonePos, area.transform);
            if (inst == null) { EntryPoint.L.LogWarning("ENDING 퍼즐 생성 실패"); return; }

            var cores = inst.m_chainedPuzzleCores;
            int n = cores?.Length ?? 0;
            // TryCast yields null when a core is not a bioscan; Tick then treats the missing zone
            // scan as already done.
            if (n > 0) s_zone = cores![0]?.TryCast<CP_Bioscan_Core>();
            if (n > 1) s_final = cores![1]?.TryCast<CP_Bioscan_Core>();

            // The transform and m_position are both set so that the moved object and the core's
            // stored position agree.
            if (s_zone != null) { s_zone.transform.SetPositionAndRotation(zonePos, Quaternion.identity); s_zone.m_position = zonePos; Border(s_zone.transform, cfg.BorderHalf); }
            if (s_final != null)
            {
                s_final.transform.SetPositionAndRotation(finalPos, Quaternion.identity);
                s_final.m_position = finalPos;
                try
                {
                    // redraw the holopath from the zone scan to the last scan
                    var spline = s_final.GetComponentInChildren<CP_Holopath_Spline>(true);
                    if (spline != null) spline.GeneratePath(zonePos, finalPos);
                    else EntryPoint.L.LogInfo("ENDING 두 번째 스캔에 경로선(spline) 없음");
                }
                catch (System.Exception e) { EntryPoint.L.LogWarning($"ENDING 경로선 다시 깔기 실패: {e.Message}"); }
            }

            s_cfg = cfg; s_inst = inst;
            EntryPoint.L.LogInfo($"ENDING 준비: 퍼즐 {cfg.Puzzle} (스캔 {n}개) - 존 스캔 ({zonePos.x:F1},{zonePos.y:F1},{zonePos.z:F1}), 마지막 스캔 ({finalPos.x:F1},{finalPos.y:F1},{finalPos.z:F1}), 구역 '{area.gameObject.name}', 존 스캔 코어 {(s_zone != null ? "있음" : "없음")}, 마지막 코어 {(s_final != null ? "있음" : "없음")} - 이벤트 {EVENT_ID} 로 시작");
        }
        catch (System.Exception e) { EntryPoint.L.LogError($"ENDING 준비 실패: {e}"); }
    }

    // Fit the scan visual to the zone: set the Zone object's x/z scale to
    // `half`, and scale the door frame's local z by half / 32.
    private static void Border(Transform core, float half)
    {
        try
        {
            // A half-width of 1 or less leaves the visual at its built size.
            if (half <= 1f) return;                                                 // disabled
            int nz = 0, nd = 0;
            string log = "";
            foreach (var t in core.GetComponentsInChildren<Transform>(true))
            {
                if (t == null) continue;
                var nm = t.name;
                if (nm == "Zone")
                {
                    var s = t.localScale; log += $" Zone {s.x:F1},{s.y:F1},{s.z:F1}";
                    t.localScale = new Vector3(half, s.y, half); nz++;
                }
                else if (nm == "ZoneDoorFrame")
                {   // the model is ~32 m deep in z; keep its depth ratio
                    var p = t.localPosition; log += $" DoorFrame z {p.z:F1}";
                    // The frame's local z is scaled by half / 32, so a half of 31 multiplies it by
                    // about 0.969 and a half of 64 doubles it.
                    t.localPosition = new Vector3(p.x, p.y, p.z * (half / 32f)); nd++;
                }
            }
            EntryPoint.L.LogInfo($"ENDING 존 스캔 테두리: 반폭 {half:F1} m 로 맞춤 (Zone {nz}개, 문틀 {nd}개; 원래 값{log})");
        }
        catch (System.Exception e) { EntryPoint.L.LogWarning($"ENDING 테두리 맞추기 실패: {e.Message}"); }
    }

    public static void OnEvent(WardenObjectiveEventData e)
    {
        try
        {
            if (s_inst == null) { EntryPoint.L.LogWarning($"ENDING 이벤트 {EVENT_ID}: 스캔이 없음"); return; }
            if (e.Enabled)
            {
                // Only the master sends Activate, but markers and waves start on every client that
                // receives the event.
                if (SNet.IsMaster) s_inst.AttemptInteract(eChainedPuzzleInteraction.Activate);
                AreaIntel.DropMarkers("ending");
                FinaleWaves.ZoneStart();
                EntryPoint.L.LogInfo($"ENDING 존 스캔 시작 (방장 {SNet.IsMaster})");
            }
            else
            {
                // A disabled event forces the puzzle solved on the master, so Tick's solved branch
                // can run the remaining finale steps once IsSolved reports true.
                if (SNet.IsMaster && !s_inst.IsSolved) s_inst.AttemptInteract(eChainedPuzzleInteraction.Solve);
                EntryPoint.L.LogInfo("ENDING 끔");
            }
        }
        catch (System.Exception ex) { EntryPoint.L.LogError($"ENDING 이벤트 실패: {ex}"); }
    }

    /// <summary>
    /// Returns false, with progress 0 and finished false, when the core has no CP_Bioscan_Sync or
    /// reading it throws; the callers then skip that scan for this poll.
    /// </summary>
    private static bool State(CP_Bioscan_Core core, out float progress, out bool finished)
    {
        progress = 0; finished = false;
        try
        {
            var sync = core.gameObject.GetComponent<CP_Bioscan_Sync>();
            if (sync == null) return false;                                 // this scan has no live state
            var st = sync.GetCurrentState();
            progress = st.progress; finished = st.status == eBioscanStatus.Finished;
            return true;
        }
        catch { return false; }
    }

    internal static void Tick()
    {
        // Once the final scan is handled nothing more runs, and between polls the method returns
        // until 0.2 s have passed.
        if (s_inst == null || s_cfg == null || s_finalDone || Time.time < s_next) return;
        s_next = Time.time + 0.2f;
        try
        {
            // zone scan progress -> lower the exit elevator late in it
            if (!s_zoneDone && s_zone != null && State(s_zone, out var zp, out var zdone))
            {
                // The lead time becomes a progress fraction: 18 s of a 120 s scan gives 0.15, so
                // the elevator goes down at 85 % progress; a lead longer than the scan clamps to 1
                // and sends it down at any progress.
                float lead = Mathf.Clamp01(s_cfg.ElevatorLeadSeconds / Mathf.Max(1f, s_cfg.ZoneSeconds));
                // A finished scan also sends the elevator down in case a 0.2 s poll never saw
                // progress past the threshold; s_elevator keeps Descend to one call.
                if (!s_elevator && (zdone || zp >= 1f - lead))
                {
                    s_elevator = true;
                    EntryPoint.L.LogInfo($"ENDING 존 스캔 {zp * 100f:F0}% - 탈출 엘리베이터 내려보냄");
                    ExtractionElevator.Descend();
                }
                if (zdone)
                {
                    s_zoneDone = true;
                    EntryPoint.L.LogInfo("ENDING 존 스캔 완료");
                    Fire("EventsOnElevatorLand");
                    FinaleWaves.ZoneDone();
                    HudAmmoGlitch.Stop("존 14 존 스캔 완료 - 탈출 스캔만 남음");
                }
                else if (zp > 0.001f && Time.time >= s_logNext)
                {
                    s_logNext = Time.time + 15f;
                    EntryPoint.L.LogInfo($"ENDING 존 스캔 {zp * 100f:F0}%");
                }
            }
            // Without a zone core the zone step is marked done with no EventsOnElevatorLand, and
            // the solved branch below then skips that list too.
            if (s_zone == null && !s_zoneDone) s_zoneDone = true;                    // no zone scan - go
            // final scan complete -> the level is done
            if (s_inst.IsSolved)
            {
                s_finalDone = true;
                // These guards make sure the elevator and EventsOnElevatorLand still happen once
                // each when the puzzle is solved before the zone scan was seen finishing.
                if (!s_elevator) { s_elevator = true; ExtractionElevator.Descend(); }
                if (!s_zoneDone) { s_zoneDone = true; Fire("EventsOnElevatorLand"); }
                HudAmmoGlitch.Stop("마지막 스캔 완료");
                FinaleWaves.Finish();
                EntryPoint.L.LogInfo("ENDING 마지막 스캔 완료");
                Fire("EventsOnGotoWin");
            }
        }
        catch (System.Exception e) { EntryPoint.L.LogWarning($"ENDING 갱신 실패: {e.Message}"); }
    }

    // fire a list on the configured events block
    private static void Fire(string listName)
    {
        try
        {
            // An EventsBlock of 0 turns event firing off.
            if (s_cfg == null || s_cfg.EventsBlock == 0) return;
            var blk = GameDataBlockBase<WardenObjectiveDataBlock>.GetBlock(s_cfg.EventsBlock);
            if (blk == null) { EntryPoint.L.LogWarning($"ENDING 이벤트 블록 {s_cfg.EventsBlock} 없음"); return; }
            // Any list name other than the two handled here selects EventsOnActivate.
            var list = listName == "EventsOnGotoWin" ? blk.EventsOnGotoWin : listName == "EventsOnElevatorLand" ? blk.EventsOnElevatorLand : blk.EventsOnActivate;
            if (list == null || list.Count == 0) return;
            EntryPoint.L.LogInfo($"ENDING 이벤트 {list.Count}개 실행 (블록 {s_cfg.EventsBlock} {listName})");
            // The list runs with trigger None.
            WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(list,
                eWardenObjectiveEventTrigger.None, true, 0f, null);
        }
        catch (System.Exception e) { EntryPoint.L.LogError($"ENDING 이벤트 실행 실패: {e.Message}"); }
    }

    internal static string Debug()
    {
        if (s_inst == null) return "no ending puzzle";
        string a = "?", b = "?";
        // A scan whose state cannot be read shows as "?".
        if (s_zone != null && State(s_zone, out var zp, out var zf)) a = $"{zp * 100f:F0}%{(zf ? " done" : "")}";
        if (s_final != null && State(s_final, out var fp, out var ff)) b = $"{fp * 100f:F0}%{(ff ? " done" : "")}";
        return $"zone {a}, final {b}, elevator {s_elevator}, solved {s_inst.IsSolved}";
    }
}

internal class EndingSequenceTicker : MonoBehaviour {
    /// <summary>
    /// Il2CppInterop creates injected MonoBehaviours through this pointer constructor.
    /// </summary>
    public EndingSequenceTicker(System.IntPtr ptr) : base(ptr) { }
    /// <summary>
    /// Both the ending and the finale waves are advanced from this one Update, and the time taken
    /// is added to the "EndingSequence" profile entry.
    /// </summary>
    private void Update() { long t0 = Prof.Now(); EndingSequence.Tick(); FinaleWaves.Tick(); Prof.Add("EndingSequence", t0); }
}
