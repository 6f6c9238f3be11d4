/*
 * Reads TwinSync.json once per build and, only when it names exactly two main-layer zones, sets up
 * each room. Setup finds the start terminal and helper terminals, moves helper units to configured
 * spots, builds all scans up front and creates a session-lifetime replicator. After that,
 * OnEnterLevel must run to re-resolve terminals, and Tick must run every frame. Every decision
 * goes through HostStart, HostSync, HostFail or Tick, which copy the replicated struct, edit it
 * and Push it back. OnStateChanged and the half-second ApplyTerminals pass turn that struct into
 * terminal on/off states, markers, intel lines and the HUD timer. Clear drops all static state, so
 * nothing carries over into a later level.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using AIGraph;
using BepInEx;
using ChainedPuzzles;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using FloLib.Networks.Replications;
using GameData;
using LevelGeneration;
using SNetwork;
using UnityEngine;
using Random = UnityEngine.Random;

namespace WorldEventAnimControl;

// =====================================================================
// 이벤트 8667 - 동기화
//
//   준비  각 방 첫 터미널에서 시작 명령을 넣으면 그 방의 보안 스캔이 켜진다.
//         스캔이 풀리면 그 방의 보조 터미널 1대를 켠다.
//   턴    한쪽 보조에 동기화 명령을 넣으면 반대편 보조에서 `SyncSeconds` 초 안에 같은 명령을 넣어야 한다.
//         반대편 보조가 아직 안 켜져 있으면 켜질 때까지 시간을 세지 않는다.
//   보상  `Rounds` 번 성공하면 완료 이벤트를 실행한다. 시간 안에 못 넣으면 처음부터 다시 한다.
//
// 판정은 방장만 하고, 상태는 FloLib 의 StateReplicator<TwinSyncState> 로 모든 클라이언트에 복제한다.
// 각 클라이언트는 OnStateChanged 로 받아 보조 터미널 화면, 인텔 문구, 타이머를 바꾼다.
// =====================================================================

/// <summary>
/// 둘이 동시에 입력해야 넘어가는 기믹.
/// 모든 클라이언트가 같은 WorldEventAnimControl/TwinSync.json 을 읽고, 방장만 판정한다.
/// 상태는 FloLib 의 StateReplicator 하나에 얹는다.
/// </summary>
internal static class TwinSync
{
    /// <summary>
    /// Events whose WorldEventObjectFilter names one of the two rooms, with this id, are routed to
    /// OnEvent, which treats Count zero as the start command and any other Count as the sync
    /// command.
    /// </summary>
    public const uint EVENT_ID = 8667;

    /// <summary>
    /// Codes written into TwinSyncState.Last by Push. OnStateChanged switches on them to choose
    /// which intel text, timer action or event list to run, so each value must stay distinct.
    /// </summary>
    private const byte EV_START = 1;
    private const byte EV_SCANS_DONE = 2;
    private const byte EV_FIRST_INPUT = 3;
    private const byte EV_ROUND_OK = 4;
    private const byte EV_FAIL = 5;
    private const byte EV_DONE = 6;
    private const byte EV_HELD = 7;

    /// <summary>
    /// Stays null until both zones are found, and is set back to null by Clear or when the
    /// replicator cannot be created; s_ready is the flag the entry points actually test.
    /// </summary>
    private static Config? s_cfg;
    private static StateReplicator<TwinSyncState>? s_rep;
    private static bool s_ready;
    /// <summary>
    /// Local Time.time when the first input's window runs out. The host's Tick compares against it,
    /// HostSync sets it to float.MaxValue while the other room is not yet lit, and a recall on a
    /// client rebuilds it from the stored Window.
    /// </summary>
    private static float s_deadline;
    /// <summary>
    /// Next Time.time at which Tick re-applies terminal states, which gives a half-second throttle.
    /// </summary>
    private static float s_nextApply;
    /// <summary>
    /// End time and full length used by the objective timer HUD. s_timerOn gates UpdateTimerHud, so
    /// these are only read while a timer is shown.
    /// </summary>
    private static float s_timerEnd;
    private static float s_timerTotal;
    private static bool s_timerOn;

    /// <summary>
    /// Resolves to a WorldEventAnimControl subfolder beside the plugin's own assembly. If the
    /// directory name comes back null, the path becomes relative to the working directory.
    /// </summary>
    private static string ConfigPath => Path.Combine(
        Path.GetDirectoryName(typeof(TwinSync).Assembly.Location) ?? "", "WorldEventAnimControl", "TwinSync.json");

    /// <summary>
    /// Lets the JSON carry comments and trailing commas, and matches property names regardless of
    /// case, so "rounds" and "Rounds" both bind.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
    };

    // ---------------- 설정 ----------------

    private class RoomDef
    {
        /// <summary>
        /// Name is matched case-insensitively against the event's WorldEventObjectFilter by
        /// RoomIndex. Label replaces "ZONE n" wherever the room is shown to players.
        /// </summary>
        public string Name { get; set; } = "";
        public string Label { get; set; } = "";
        public int Zone { get; set; }
        public string StartCommand { get; set; } = "INIT_OVERRIDE";
        public string SyncCommand { get; set; } = "SYNC_OVERRIDE";
        /// <summary>
        /// ChainedPuzzleDataBlock ids. A value of 0 builds no scan for that slot, and the following
        /// scans then move down one index in Room.Scans.
        /// </summary>
        public uint FirstScan { get; set; }
        public uint RetryScan { get; set; }
        /// <summary>
        /// Clamped into the zone's area list by MakeScans; for example, 5 with three areas picks
        /// area 2, and a negative value picks area 0.
        /// </summary>
        public int AreaIndex { get; set; }
        /// <summary>
        /// Read only when it has at least three values (x, y, z). It then overrides both the entry
        /// terminal and the room-centre node as the scan position.
        /// </summary>
        public float[]? ScanCenter { get; set; }
        /// <summary>
        /// Each Spot moves one helper terminal unit once, at build time; the index refers to
        /// Room.Extras, which excludes the start terminal.
        /// </summary>
        public List<Spot> Extras { get; set; } = new();
    }
    private class Spot
    {
        /// <summary>
        /// Index into Room.Extras; an index outside that list is logged and skipped by PlaceExtras.
        /// </summary>
        public int Index { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float Yaw { get; set; }
        /// <summary>
        /// When true, PlaceUnit pushes the unit forward so its rear edge sits 2 cm in front of the
        /// given point, instead of centring the terminal on it.
        /// </summary>
        public bool Wall { get; set; } = true;
    }
    /// <summary>
    /// Block is a WardenObjectiveDataBlock id and List names one of its event lists; Fire accepts
    /// only EventsOnActivate, EventsOnElevatorLand and EventsOnGotoWin.
    /// </summary>
    private class EventRef { public uint Block { get; set; } public string List { get; set; } = ""; }
    private class Texts
    {
        /// <summary>
        /// Each text goes through Loc.T and then through placeholder replacement in Intel: {room},
        /// {other}, {sec}, {round}, {rounds}, {cmd} and {start}. An empty string suppresses that
        /// message entirely.
        /// </summary>
        public string Start { get; set; } = "<color=orange>{room}</color> 보안 스캔 가동";
        public string ScansDone { get; set; } = "<color=orange>{room}</color> 보조 터미널 1대 가동\n: // {cmd} 입력 대기";
        public string FirstInput { get; set; } = "<color=orange>{room}</color> 입력 확인\n: // <color=red>{sec}초</color> 안에 <color=orange>{other}</color> 에서 {cmd} 입력";
        public string RoundOk { get; set; } = "동기화 성공 ({round}/{rounds})\n: // 다음 보조 터미널 가동";
        public string Fail { get; set; } = "<color=red>동기화 실패</color> - 절차 초기화\n: // 각 구역 첫 터미널에서 {start} 재입력";
        public string Done { get; set; } = "동기화 {rounds}회 완료\n: // <color=orange>ZONE 14</color> 비상 폐쇄 해제";
        public string TimerTitle { get; set; } = "동기화 입력 대기";
        /// <summary>
        /// Empty by default, so nothing extra is posted after a failure; when set, it is posted
        /// FailAfterDelay seconds later, with negative delays raised to zero.
        /// </summary>
        public string FailAfter { get; set; } = "";
        public float FailAfterDelay { get; set; } = 5f;
        /// <summary>보조 터미널 화면: 이쪽이 먼저 입력하고 반대편 입력을 기다릴 때 (한 줄, 비우면 안 씀)</summary>
        public string TerminalWait { get; set; } = "<color=orange>{other}</color> 보안 승인 대기중";
        /// <summary>내비 마커 문구 ({room}, {cmd} 치환)</summary>
        public string MarkerTitle { get; set; } = "";
        /// <summary>인텔 문구: 먼저 입력했는데 반대편 터미널이 아직 안 켜짐</summary>
        public string Held { get; set; } = "<color=orange>{room}</color> 입력 확인\n: // <color=orange>{other}</color> 터미널 <color=red>미가동</color> - 동기화 대기";
        /// <summary>보조 터미널 화면: 먼저 입력했는데 반대편 터미널이 아직 안 켜짐 (한 줄)</summary>
        public string TerminalHeld { get; set; } = "<color=orange>{other}</color> 터미널 <color=red>미가동</color> - 반대편 터미널 가동 대기중";
    }
    /// <summary>
    /// Deserialised straight from TwinSync.json. Only a document with Enabled true and exactly two
    /// Rooms turns the puzzle on, and a missing Rooms list leaves Rooms null, so setup ends in its
    /// catch.
    /// </summary>
    private class Config
    {
        public bool Enabled { get; set; }
        public uint LevelLayout { get; set; }
        /// <summary>
        /// Number of successful syncs needed. HostSync sets phase 2 once Round reaches it, so a
        /// value of 0 or 1 finishes on the first success.
        /// </summary>
        public int Rounds { get; set; }
        public float SyncSeconds { get; set; }
        /// <summary>
        /// How many retry scans are built per room after the first scan; negative values are
        /// treated as zero.
        /// </summary>
        public int RetryScanSets { get; set; }
        public List<RoomDef> Rooms { get; set; } = null!;
        public EventRef? OnFail { get; set; }
        public EventRef? OnRound { get; set; }
        public EventRef? OnDone { get; set; }
        public Texts Text { get; set; } = new();
        /// <summary>입력을 기다리는 보조 터미널 자리에 내비 마커를 붙인다 (방 하나당 하나)</summary>
        public bool Markers { get; set; }
        /// <summary>마커 높이 - 터미널 위치 기준 m</summary>
        public float MarkerHeight { get; set; }
        /// <summary>마커 종류 - 게임 NavMarkerOption 번호. 음수면 평범한 마커</summary>
        public int MarkerStyle { get; set; }
        /// <summary>내비 기호 색 [r,g,b] (0~1) - 비우면 보라색(0.702,0.435,0.965)</summary>
        public List<float>? MarkerColor { get; set; }
    }

    // ---------------- 기믹 상태 ----------------

    private class Room
    {
        /// <summary>
        /// Runtime data for one configured room, rebuilt on every build. Index 0 or 1 in s_rooms
        /// matches the R0/R1, Lit0/Lit1, Used0/Used1 and ScanN0/ScanN1 fields of the shared state.
        /// </summary>
        public RoomDef Def = null!;
        public LG_Zone Zone = null!;
        /// <summary>시작 명령을 받는 첫 터미널</summary>
        public LG_ComputerTerminal? First;
        /// <summary>보조 터미널(명령을 받는 쪽)</summary>
        public List<LG_ComputerTerminal> Extras = new();
        /// <summary>이 방에 미리 만들어 둔 보안 스캔들 - 시작할 때마다 번호로 하나를 켠다</summary>
        public List<ChainedPuzzleInstance> Scans = new();
    }

    /// <summary>
    /// Slot order follows Config.Rooms, so the first JSON room is room 0 everywhere, including the
    /// LastRoom value sent with each event.
    /// </summary>
    private static readonly Room?[] s_rooms = new Room?[2];
    /// <summary>
    /// Last on/off value pushed to each helper terminal, keyed by its native pointer, so
    /// SetTerminal only re-toggles when the wanted state changes.
    /// </summary>
    private static readonly Dictionary<IntPtr, bool> s_applied = new();

    /// <summary>방별 내비 마커</summary>
    private static readonly NavMarker?[] s_marker = new NavMarker?[2];
    /// <summary>
    /// Empty GameObject placed above the helper terminal as the marker's anchor; DropMarker
    /// destroys it together with the marker.
    /// </summary>
    private static readonly GameObject?[] s_markerGo = new GameObject?[2];
    /// <summary>방별 "보이는" 마커 대상 번호: -2 모름(새로 찾음), -1 없음, 0+ 그 번호의 보조 터미널</summary>
    private static readonly int[] s_markerFor = { -2, -2 };

    /// <summary>
    /// Both rooms start at state 0 with no lit terminal. Lit must start at -1 rather than 0,
    /// because 0 would name helper #0.
    /// </summary>
    private static TwinSyncState Initial() => new TwinSyncState { Lit0 = -1, Lit1 = -1 };

    /// <summary>
    /// Getters treat any non-zero index as room 1, while setters treat only 0 as room 0. Callers
    /// keep r to 0 or 1, so the two agree.
    /// </summary>
    private static byte RP(TwinSyncState s, int r) => r != 0 ? s.R1 : s.R0;
    private static void SetRP(ref TwinSyncState s, int r, byte v) { if (r == 0) s.R0 = v; else s.R1 = v; }
    private static int Lit(TwinSyncState s, int r) => r != 0 ? s.Lit1 : s.Lit0;
    private static void SetLit(ref TwinSyncState s, int r, int v) { if (r == 0) s.Lit0 = (sbyte)v; else s.Lit1 = (sbyte)v; }
    private static byte Used(TwinSyncState s, int r) => r != 0 ? s.Used1 : s.Used0;
    private static void SetUsed(ref TwinSyncState s, int r, byte v) { if (r == 0) s.Used0 = v; else s.Used1 = v; }
    private static byte ScanN(TwinSyncState s, int r) => r != 0 ? s.ScanN1 : s.ScanN0;
    private static void SetScanN(ref TwinSyncState s, int r, byte v) { if (r == 0) s.ScanN0 = v; else s.ScanN1 = v; }

    /// <summary>
    /// Each step has its own try so that a failure removing the marker still destroys its holder,
    /// and both slots always end up null.
    /// </summary>
    private static void DropMarker(int r)
    {
        try
        {
            if (s_marker[r] != null) { s_marker[r]!.SetVisible(false); GuiManager.NavMarkerLayer.RemoveMarker(s_marker[r]); }
        }
        catch { }
        s_marker[r] = null;
        try { if (s_markerGo[r] != null) GameObject.Destroy(s_markerGo[r]); } catch { }
        s_markerGo[r] = null;
    }

    /// <summary>입력을 기다리는 보조 터미널 자리에 내비 마커를 붙이고, 대상이 바뀌면 이전 마커를 치운다</summary>
    private static void ApplyMarkers(TwinSyncState s)
    {
        // Markers are optional. Without a config, or with Markers false, no marker is ever
        // created, and DropMarker is then only reached through Clear.
        if (s_cfg == null || !s_cfg.Markers) return;
        for (int r = 0; r < 2; r++)
        {
            Room? room = s_rooms[r];
            if (room == null) continue;
            // 대기 중(2)일 때만 보이게 한다.
            int want = RP(s, r) == 2 ? Lit(s, r) : -1;
            // A lit index past the helper list, such as -1 from Light with no helpers, means no
            // marker.
            if (want >= room.Extras.Count) want = -1;
            // ApplyTerminals runs every half second, so a marker is only rebuilt when its wanted
            // target actually changes. A failed creation below is therefore not retried until the
            // target changes again.
            if (want == s_markerFor[r]) continue;
            DropMarker(r);
            s_markerFor[r] = want;
            if (want < 0) continue;
            try
            {
                LG_ComputerTerminal t = room.Extras[want];
                if (t == null) continue;
                // The holder sits MarkerHeight metres straight above the terminal's pivot; the
                // marker follows this object, not the terminal.
                GameObject holder = new GameObject("BridetiaTwinMarker_" + room.Def.Name);
                holder.transform.position = t.transform.position + Vector3.up * s_cfg.MarkerHeight;

                string zone = string.IsNullOrEmpty(room.Def.Label) ? $"ZONE {room.Def.Zone}" : room.Def.Label;
                string title = Loc.T(s_cfg.Text.MarkerTitle ?? "").Replace("{room}", zone).Replace("{cmd}", room.Def.SyncCommand);

                NavMarker? marker;
                // A non-negative MarkerStyle is cast directly to the game's NavMarkerOption. A
                // negative value uses a generic marker styled as an objective item, with the same
                // title.
                if (s_cfg.MarkerStyle >= 0)
                {
                    marker = GuiManager.NavMarkerLayer.PlaceCustomMarker((NavMarkerOption)s_cfg.MarkerStyle, holder, title, 0f, false);
                }
                else
                {
                    marker = GuiManager.NavMarkerLayer.PrepareGenericMarker(holder);
                    if (marker != null) { marker.SetStyle(eNavMarkerStyle.ObjectiveItem); marker.SetTitle(title); }
                }
                // Destroys the unused holder so no orphan object stays in the scene; s_markerFor
                // already records the target, so this slot stays empty for now.
                if (marker == null) { UnityEngine.Object.Destroy(holder); EntryPoint.L.LogWarning($"TWIN 내비 마커 생성 실패"); continue; }

                List<float>? color = s_cfg.MarkerColor;
                // Needs at least three components; for example [1,0,0] gives opaque red, while a
                // list of two values falls back to the built-in purple.
                Color c = (color != null && color.Count >= 3) ? new Color(color[0], color[1], color[2], 1f) : new Color(0.702f, 0.435f, 0.965f, 1f);
                marker.SetColor(c);
                marker.SetPinEnabled(true);
                marker.SetAlpha(1f);
                marker.SetVisible(true);
                s_marker[r] = marker;
                s_markerGo[r] = holder;
                EntryPoint.L.LogInfo($"TWIN 방 '{room.Def.Name}' 내비 마커: 보조 #{want} {t.PublicName}");
            }
            catch (Exception ex) { EntryPoint.L.LogWarning($"TWIN 내비 마커 실패: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Order matters only so far as markers are removed while s_marker still holds them.
    /// s_markerFor is set back to -2 so the first ApplyMarkers after a rebuild always recreates
    /// markers.
    /// </summary>
    public static void Clear()
    {
        // Resets the marker target to "unknown" so a marker that matches the old target is still
        // rebuilt for the new level.
        for (int r = 0; r < 2; r++) { DropMarker(r); s_markerFor[r] = -2; }
        s_ready = false;
        s_cfg = null;
        s_rooms[0] = s_rooms[1] = null;
        s_applied.Clear();
        TerminalVisibility.ClearExtra();
        StopTimer();
        try { s_rep?.Unload(); } catch { }
        s_rep = null;
    }

    /// <summary>레벨 데이터(층)가 만들어진 뒤 - Builder.CurrentFloor 가 채워진 상태</summary>
    public static void OnBuildDone()
    {
        Clear();   // 이전 판의 잔여물이 새 판에 남지 않게
        // Without the file the puzzle stays off for this level, and every entry point returns
        // early on s_ready.
        if (!File.Exists(ConfigPath)) return;
        try
        {
            Config? cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            // Needs the deserialised config, Enabled true and exactly two rooms; anything else
            // leaves the puzzle off without logging.
            if (cfg == null || !cfg.Enabled || cfg.Rooms.Count != 2) return;

            ExpeditionInTierData? exp = RundownManager.ActiveExpedition;
            LG_Floor? floor = Builder.CurrentFloor;
            if (exp == null || floor == null) return;
            // LevelLayout 0 means any layout; otherwise the config only applies when the active
            // expedition uses that layout id.
            if (cfg.LevelLayout != 0 && cfg.LevelLayout != exp.LevelLayoutData) return;

            for (int r = 0; r < 2; r++)
            {
                RoomDef def = cfg.Rooms[r];
                LG_Zone? zone = null;
                foreach (var z in floor.allZones)
                {
                    if (z != null && z.Layer != null && z.Layer.m_type == LG_LayerType.MainLayer && z.Alias == def.Zone)
                    {
                        zone = z;
                        break;
                    }
                }
                // Leaves s_cfg null and s_ready false. s_rooms[0] may already be filled, but
                // nothing reads it until the next Clear.
                if (zone == null) { EntryPoint.L.LogError($"TWIN 방 '{def.Name}': ZONE {def.Zone} 없음 - 기믹 꺼짐"); return; }
                s_rooms[r] = new Room { Def = def, Zone = zone };
            }

            // Set before the loop below because MakeScans reads RetryScanSets from s_cfg and
            // FindTerminals reads Rounds for its warning.
            s_cfg = cfg;
            for (int r = 0; r < 2; r++)
            {
                FindTerminals(s_rooms[r]!, log: true);
                PlaceExtras(s_rooms[r]!);
                MakeScans(s_rooms[r]!);
            }
            // Created with id 1 and session lifetime. If a second replicated feature used the same
            // id in this session, the two states would collide.
            s_rep = StateReplicator<TwinSyncState>.Create(1u, Initial(), LifeTimeType.Session, null)!;
            if (s_rep == null) { EntryPoint.L.LogError("TWIN 상태 복제기 생성 실패 - 기믹 꺼짐"); s_cfg = null; return; }
            s_rep.OnStateChanged += OnStateChanged;
            s_ready = true;
            // Initial state has both rooms at 0, so this pass switches every helper terminal off
            // and draws no markers.
            ApplyTerminals(s_rep.State, true);
            EntryPoint.L.LogInfo($"TWIN 준비 끝: {cfg.Rounds}회, 제한 {cfg.SyncSeconds:F0}초, 방 [{Describe(0)}] [{Describe(1)}] (방장 {SNet.IsMaster})");
        }
        catch (Exception ex) { EntryPoint.L.LogError($"TWIN 준비 실패: {ex}"); s_ready = false; }
    }

    /// <summary>레벨에 들어간 뒤 - 터미널을 다시 찾고 상태를 다시 그린다</summary>
    public static void OnEnterLevel()
    {
        // Relies on OnBuildDone having completed; s_ready guarantees both rooms and the replicator
        // exist.
        if (!s_ready) return;
        try
        {
            // Rebuilds First and Extras from the zone's current terminal list using the same
            // selection rule, so helper indices stored in the state keep meaning the same
            // terminals as long as that list keeps its order.
            for (int r = 0; r < 2; r++) FindTerminals(s_rooms[r]!, log: false);
            s_applied.Clear();   // 새 판이니까 다시 그림
            ApplyTerminals(s_rep!.State, true);
            EntryPoint.L.LogInfo($"TWIN 레벨 진입: 방 [{Describe(0)}] [{Describe(1)}]");
        }
        catch (Exception ex) { EntryPoint.L.LogError($"TWIN 레벨 진입 처리 실패: {ex}"); }
    }

    // ---------------- 터미널/스캔 찾기 ----------------

    private static string Describe(int r)
    {
        Room? room = s_rooms[r];
        if (room == null) return "?";
        return $"{room.Def.Name} ZONE {room.Def.Zone}: 첫 터미널 {(room.First != null ? room.First.PublicName : "없음")}, 보조 {room.Extras.Count}대, 스캔 {room.Scans.Count}벌";
    }

    /// <summary>터미널에 그 명령이 있는가(소문자, 그대로, 대문자로 확인)</summary>
    private static bool HasCommand(LG_ComputerTerminal t, string cmd)
    {
        try
        {
            // Looks up the terminal's command table by string. Any failure in this chain,
            // including an exception, counts as the command being absent.
            Il2CppSystem.Collections.Generic.Dictionary<string, TERM_Command>? map = t.m_command?.m_commandsPerString;
            if (map == null || string.IsNullOrEmpty(cmd)) return false;
            // Tries lower-case, then the exact text, then upper-case, so a start command
            // configured as "init_override" still matches a table holding "INIT_OVERRIDE".
            return map.ContainsKey(cmd.ToLowerInvariant()) || map.ContainsKey(cmd) || map.ContainsKey(cmd.ToUpperInvariant());
        }
        catch { return false; }
    }

    /// <summary>구역에 스폰된 터미널 목록에서 첫 터미널을 고르고(시작 명령으로, 없으면 0번) 나머지를 보조로 둔다</summary>
    private static void FindTerminals(Room room, bool log)
    {
        // Clears both lists first because this runs again on level entry and must not keep
        // references from the build pass.
        room.First = null;
        room.Extras.Clear();
        var list = room.Zone.TerminalsSpawnedInZone;
        if (list == null) return;
        int firstIndex = -1;
        for (int i = 0; i < list.Count; i++)
        {
            // The first terminal in spawn order that already carries StartCommand becomes the
            // start terminal; later ones with it become helpers.
            if (list[i] != null && HasCommand(list[i], room.Def.StartCommand)) { firstIndex = i; break; }
        }
        bool found = firstIndex >= 0;
        // With no match, spawn index 0 is taken as the start terminal. For example, with [A,B,C]
        // and no match, First is A and Extras are [B,C]; if B matched, Extras would be [A,C].
        if (firstIndex < 0 && list.Count > 0) firstIndex = 0;
        for (int i = 0; i < list.Count; i++)
        {
            LG_ComputerTerminal t = list[i];
            if (t == null) continue;
            // A null entry at firstIndex leaves First null, while the other non-null terminals all
            // become helpers in spawn order. That order defines Spot.Index, Lit and the Used bits.
            if (i == firstIndex) room.First = t;
            else room.Extras.Add(t);
        }
        if (!log) return;
        var desc = new System.Text.StringBuilder();
        for (int i = 0; i < list.Count; i++)
        {
            var t = list[i];
            if (t == null) continue;
            Vector3 p = t.transform.position;
            desc.Append($" #{i} {t.PublicName} ({p.x:F1},{p.y:F1},{p.z:F1}){(i == firstIndex ? " [첫]" : "")}{(HasCommand(t, room.Def.SyncCommand) ? " [동기화 명령]" : "")}");
        }
        EntryPoint.L.LogInfo($"TWIN 방 '{room.Def.Name}' ZONE {room.Def.Zone} 터미널 {list.Count}대 (첫 터미널 {(found ? "명령으로 찾음" : "0번으로 가정")}):{desc}");
        // Only a warning: Light clears the used-bits when it runs out, so fewer helpers than
        // Rounds just means terminals repeat.
        if (room.Extras.Count < (s_cfg?.Rounds ?? 3))
            EntryPoint.L.LogWarning($"TWIN 방 '{room.Def.Name}': 보조 터미널이 {room.Extras.Count}대뿐 (필요 {s_cfg?.Rounds ?? 3}) - 쓴 터미널을 다시 씀");
    }

    /// <summary>터미널이 붙어 있는 한 묶음(터미널 + 콘솔 + 받침대 등) 찾기 - 이름에 func:Terminal 이 든 부모, 없으면 터미널 자신</summary>
    private static Transform Unit(LG_ComputerTerminal t)
    {
        Transform? unit = null;
        // Walks up from the terminal's parent and stops at the first area or geomorph root, so a
        // unit is never taken from the room geometry itself.
        for (var p = t.transform.parent; p != null; p = p.parent)
        {
            // Reaching an LG_Area or LG_Geomorph ends the search, and the terminal's own transform
            // is then used as the unit.
            if (p.GetComponent<LG_Area>() != null || p.GetComponent<LG_Geomorph>() != null) break;
            if (p.name.Contains("func:Terminal")) { unit = p; break; }
        }
        return unit ?? t.transform;
    }

    /// <summary>묶음 아래 모든 MeshRenderer 의 범위를 터미널 로컬 좌표로 (월드 8모서리를 변환해서 넓힘)</summary>
    private static void UnitBounds(LG_ComputerTerminal t, Transform unit, out Vector3 min, out Vector3 max, out float worldMinY, out int renderers)
    {
        // Sentinels that any real corner replaces; if no renderer qualifies they are overwritten
        // below with zero bounds.
        min = Vector3.one * 999f; max = Vector3.one * -999f;
        worldMinY = 99999f; renderers = 0;
        foreach (var r in unit.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (r == null) continue;
            Bounds b = r.bounds;
            // Renderers with effectively zero size are ignored so they neither count nor pull the
            // bounds toward their pivot.
            if (b.size.sqrMagnitude < 1e-6f) continue;
            renderers++;
            worldMinY = Mathf.Min(worldMinY, b.min.y);
            for (int k = 0; k < 8; k++)
            {
                // Bits 0, 1 and 2 of k choose the minus or plus extent on x, y and z, so k from 0
                // to 7 visits all eight corners of the world-space box before they are moved into
                // terminal-local space.
                Vector3 w = b.center + Vector3.Scale(b.extents, new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                Vector3 loc = t.transform.InverseTransformPoint(w);
                min = Vector3.Min(min, loc); max = Vector3.Max(max, loc);
            }
        }
        // With no usable renderer the unit is treated as a point at the terminal, so PlaceUnit
        // applies no wall pull and keeps the terminal's own height.
        if (renderers == 0) { min = max = Vector3.zero; worldMinY = t.transform.position.y; }
    }

    /// <summary>이 터미널이 붙어 있는 묶음을 pos 로 옮기고 yaw 로 돌린다. wall 이면 뒤쪽 가장자리를 벽 쪽에 붙이고,
    /// 바닥은 pos.y 에 맞춘다. 묶음의 렌더러는 TerminalVisibility 에 넘긴다.</summary>
    private static string PlaceUnit(LG_ComputerTerminal t, Vector3 pos, float yaw, bool wall)
    {
        Transform unit = Unit(t);

        // 터미널이 yaw 를 바라보도록 묶음을 돌린다
        Quaternion wantRot = Quaternion.Euler(0f, yaw, 0f);
        // Rotation of the terminal relative to its unit; the unit's new rotation below is wantRot
        // times its inverse, which leaves the terminal itself at yaw with the same offset to its
        // unit.
        Quaternion currentOwn = Quaternion.Inverse(unit.rotation) * t.transform.rotation;   // 묶음 → 터미널 자세
        // The yaw is absolute: 90 makes the terminal's forward point along world +x, whatever the
        // unit's earlier rotation was.
        unit.rotation = wantRot * Quaternion.Inverse(currentOwn);

        Vector3 mn, mx; float worldMinY; int n;
        UnitBounds(t, unit, out mn, out mx, out worldMinY, out n);

        // 뒤쪽(로컬 z) 가장자리가 벽 쪽에 닿게
        Vector3 fwd = wantRot * Vector3.forward;
        // mn.z is how far the unit reaches behind the terminal in its local space, so -mn.z + 0.02
        // puts the rear edge 2 cm in front of pos. For example, mn.z = -0.4 gives a pull of 0.42
        // m.
        float pull = wall ? -mn.z + 0.02f : 0f;
        Vector3 desired = new Vector3(pos.x, t.transform.position.y, pos.z) + fwd * pull;
        // Moves the whole unit by the terminal's offset, so screen, console and stand move
        // together and keep their relative layout.
        unit.position += desired - t.transform.position;

        // 묶음의 바닥을 pos.y 에 맞춘다
        UnitBounds(t, unit, out mn, out mx, out worldMinY, out n);
        // Bounds are measured again after the horizontal move, and the unit is then lifted or
        // lowered so its lowest renderer sits exactly at pos.y.
        unit.position += Vector3.up * (pos.y - worldMinY);

        // 이 묶음의 렌더러를 TerminalVisibility 에 넘긴다
        var renderers = new List<Renderer>();
        foreach (var r in unit.GetComponentsInChildren<Renderer>(true))
            if (r != null) renderers.Add(r);
        // Registers every renderer under the unit, enabled or not, with TerminalVisibility for the
        // moved terminal; Clear later calls TerminalVisibility.ClearExtra.
        TerminalVisibility.AddExtra(t.transform, renderers, 60f);
        return $"{t.PublicName} -> ({t.transform.position.x:F2},{t.transform.position.y:F2},{t.transform.position.z:F2}) yaw {yaw:F0} (묶음 '{(unit.name.Length > 48 ? unit.name.Substring(0, 48) : unit.name)}' 렌더러 {n}, 폭 {mx.x - mn.x:F2} 높이 {mx.y - mn.y:F2} 깊이 {mx.z - mn.z:F2}, 벽에서 {pull:F2} m)";
    }

    private static void PlaceExtras(Room room)
    {
        foreach (Spot sp in room.Def.Extras)
        {
            try
            {
                // Spots refer to helper indices, so one out of range is skipped without stopping
                // the other spots.
                if (sp.Index < 0 || sp.Index >= room.Extras.Count)
                {
                    EntryPoint.L.LogWarning($"TWIN 방 '{room.Def.Name}': 보조 터미널 #{sp.Index} 없음 (있는 것 {room.Extras.Count}대) - 자리 옮기기 건너뜀");
                    continue;
                }
                EntryPoint.L.LogInfo($"TWIN 방 '{room.Def.Name}' 보조 #{sp.Index} 자리: {PlaceUnit(room.Extras[sp.Index], new Vector3(sp.X, sp.Y, sp.Z), sp.Yaw, sp.Wall)}");
            }
            catch (Exception ex) { EntryPoint.L.LogError($"TWIN 방 '{room.Def.Name}' 보조 #{sp.Index} 자리 옮기기 실패: {ex.Message}"); }
        }
    }

    /// <summary>방의 보안 스캔을 미리 만들어 둔다(첫 스캔 1벌 + 재시도 스캔 RetryScanSets 벌).
    /// 기준 위치는 입구 터미널, 노드가 20개를 넘으면 노드들의 한가운데에 가장 가까운 노드,
    /// ScanCenter 가 있으면 그 좌표와 높이가 비슷한 가장 가까운 노드.</summary>
    private static void MakeScans(Room room)
    {
        room.Scans.Clear();
        var areas = room.Zone.m_areas;   // Il2Cpp 프로퍼티는 호출할 때마다 리스트를 새로 감싸므로 한 번만 받는다
        if (areas == null || areas.Count == 0) { EntryPoint.L.LogError($"TWIN 방 '{room.Def.Name}': 구역 없음 - 스캔 못 만듦"); return; }
        var desc = new System.Text.StringBuilder();
        for (int a = 0; a < areas.Count; a++) desc.Append($" [{a}] {areas[a].gameObject.name}");
        // Picks the configured area of the zone; scans are created in it and parented to its
        // transform whatever position is chosen below.
        LG_Area area = areas[Mathf.Clamp(room.Def.AreaIndex, 0, areas.Count - 1)];
        // Default scan position: the start terminal, or the area's own position when the room has
        // no start terminal.
        Vector3 pos = room.First != null ? room.First.transform.position : area.transform.position;

        void Make(uint block, string what)
        {
            // Runs after the position logic below, so every scan of the room is created at the
            // final pos; a block id of 0 or an unknown block adds nothing.
            if (block == 0) return;
            if (GameDataBlockBase<ChainedPuzzleDataBlock>.GetBlock(block) == null)
            { EntryPoint.L.LogError($"TWIN 방 '{room.Def.Name}': ChainedPuzzleDataBlock {block} 없음 ({what})"); return; }
            // Instances are created now but not activated; HostStart activates one of them later
            // by its index in Scans.
            var inst = ChainedPuzzleManager.CreatePuzzleInstance(block, area, pos, area.transform);
            if (inst == null) { EntryPoint.L.LogError($"TWIN 방 '{room.Def.Name}': 퍼즐 {block} 생성 실패 ({what})"); return; }
            room.Scans.Add(inst);
        }

        string basis = "입구 터미널";
        try
        {
            Vector3 sum = Vector3.zero;
            int count = 0;
            var points = new List<Vector3>();
            // Collects non-gate nodes from every course node cluster in the zone; they are used
            // only when there are more than 20.
            foreach (AIG_CourseNode node in room.Zone.m_courseNodes)
            {
                Il2CppSystem.Collections.Generic.List<AIG_INode>? list = node?.m_nodeCluster?.m_nodes;
                if (list == null) continue;
                for (int i = 0; i < list.Count; i++)
                {
                    AIG_INode? nd = list[i];
                    // Gate nodes are skipped so a doorway cannot be chosen as the room centre.
                    if (nd == null || nd.BelongsToGate) continue;
                    Vector3 p = nd.Position;
                    points.Add(p);
                    sum += p;
                    count++;
                }
            }
            // With more than 20 nodes, the node nearest their average is used. For example, nodes
            // spread evenly through a rectangular room put the scan near its middle, but always on
            // a real node.
            if (count > 20)
            {
                Vector3 avg = sum / count;
                float best = float.MaxValue;
                foreach (Vector3 p in points)
                {
                    Vector3 d = p - avg;
                    float dist = d.sqrMagnitude;
                    if (dist < best)
                    {
                        best = dist;
                        pos = p;
                    }
                }
                basis = $"방 가운데 (노드 {count}개)";
            }
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"TWIN 방 '{room.Def.Name}': 방 가운데 계산 실패 ({ex.Message}) - 입구 터미널 기준"); }
        // 설정 좌표가 있으면 높이 차이 2.5 m 이하인 노드 가운데 가장 가까운 것을 쓴다
        float[]? sc = room.Def.ScanCenter;
        // A configured ScanCenter replaces whatever the centre search chose above.
        if (sc != null && sc.Length >= 3)
        {
            Vector3 want = new Vector3(sc[0], sc[1], sc[2]);
            Vector3 chosen = want;
            float chosenDist = float.MaxValue;
            try
            {
                foreach (AIG_CourseNode node in room.Zone.m_courseNodes)
                {
                    Il2CppSystem.Collections.Generic.List<AIG_INode>? list = node?.m_nodeCluster?.m_nodes;
                    if (list == null) continue;
                    for (int i = 0; i < list.Count; i++)
                    {
                        AIG_INode? nd = list[i];
                        if (nd == null || nd.BelongsToGate) continue;
                        Vector3 cand = nd.Position;
                        // Nodes more than 2.5 m above or below the wanted point are skipped, so a
                        // node on another floor level is not chosen just because it is closer.
                        if (Mathf.Abs(cand.y - want.y) > 2.5f) continue;
                        float dist = (cand - want).sqrMagnitude;
                        if (dist < chosenDist) { chosenDist = dist; chosen = cand; }
                    }
                }
            }
            catch { }
            pos = chosen;
            // chosenDist still at float.MaxValue means no node qualified, so the raw configured
            // coordinate is used as is.
            basis = chosenDist < float.MaxValue
                ? $"설정 좌표 ScanCenter ({want.x:F1},{want.y:F1},{want.z:F1}) 의 가장 가까운 노드, 거리 {Mathf.Sqrt(chosenDist):F1} m"
                : $"설정 좌표 ScanCenter 그대로 (노드 못 찾음)";
        }

        // The first scan goes in at index 0 and the retries at 1..RetryScanSets. HostStart relies
        // on that order: index 0 on the first attempt, then the next index after each failure.
        Make(room.Def.FirstScan, "첫 스캔");
        // Each retry set uses the same RetryScan block; with RetryScanSets 2 and both ids valid,
        // Scans ends up holding three instances.
        for (int i = 0; i < Math.Max(0, s_cfg!.RetryScanSets); i++)
            Make(room.Def.RetryScan, $"재시도 {i + 1}");

        EntryPoint.L.LogInfo($"TWIN 방 '{room.Def.Name}' 스캔 {room.Scans.Count}벌 만듦 (구역 '{area.gameObject.name}', 기준 위치 ({pos.x:F1},{pos.y:F1},{pos.z:F1}) = {basis}). 존의 구역들:{desc}");
    }

    // ---------------- 방장 판정 (틱) ----------------

    private static int RoomIndex(string name)
    {
        // Case-insensitive match on RoomDef.Name; -1 when the name matches neither room, and
        // callers treat that as an unknown room.
        for (int i = 0; i < 2; i++)
            if (s_rooms[i] != null && string.Equals(s_rooms[i]!.Def.Name, name, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>이벤트 8667 처리. WorldEventObjectFilter 는 방 이름, Count 가 0 이 아니면 동기화 명령, 0 이면 시작 명령</summary>
    public static void OnEvent(WardenObjectiveEventData e)
    {
        try
        {
            if (!s_ready) { EntryPoint.L.LogWarning($"TWIN 이벤트 {EVENT_ID}: 기믹이 준비되지 않음"); return; }
            string room = (e.WorldEventObjectFilter ?? "").Trim();
            int r = RoomIndex(room);
            if (r < 0) { EntryPoint.L.LogWarning($"TWIN 이벤트 {EVENT_ID}: 방 '{room}' 모름"); return; }
            // Count picks the command: 0 is start and anything else is sync. Both commands are
            // logged on every client before the host check.
            bool sync = e.Count != 0;
            EntryPoint.L.LogInfo($"TWIN 명령 수신: 방 '{room}' {(sync ? "동기화" : "시작")} (방장 {SNet.IsMaster})");
            if (!SNet.IsMaster) return;   // 판정은 방장만 - 상태는 StateReplicator 복제로 모든 클라이언트가 받는다
            if (sync) HostSync(r);
            else HostStart(r);
        }
        catch (Exception ex) { EntryPoint.L.LogError($"TWIN 이벤트 실패: {ex}"); }
    }

    /// <summary>
    /// The state arrives as a copy, so Seq, Last and LastRoom are stamped on that copy and then
    /// sent. Seq is what lets OnStateChanged tell a new event from a repeat.
    /// </summary>
    private static void Push(TwinSyncState s, byte ev, int room)
    {
        // Increments on every push; clients ignore a non-recall change whose Seq equals the
        // previous one.
        s.Seq++;
        s.Last = ev;
        s.LastRoom = (byte)Mathf.Clamp(room, 0, 1);
        s_rep!.SetState(s);
    }

    /// <summary>그 방에서 지금 켜진 스캔(없으면 null)</summary>
    private static ChainedPuzzleInstance? CurrentScan(TwinSyncState s, int r)
    {
        // ScanN stores the active scan index plus one, so 0 means no scan has been started in this
        // room and gives null.
        int n = ScanN(s, r) - 1;
        Room room = s_rooms[r]!;
        return n >= 0 && n < room.Scans.Count ? room.Scans[n] : null;
    }

    /// <summary>그 방에서 쓴 적 없는 보조 터미널 하나를 무작위로 골라 켠다(모두 썼으면 새로 시작)</summary>
    private static void Light(ref TwinSyncState s, int r)
    {
        Room room = s_rooms[r]!;
        int count = room.Extras.Count;
        // With no helpers the room still moves to waiting (2), but with Lit -1, so no terminal is
        // switched on and no marker is shown.
        if (count == 0)
        {
            EntryPoint.L.LogError($"TWIN 방 '{room.Def.Name}': 보조 터미널이 없어서 첫 터미널을 대신 씀 - 레벨 데이터 확인 필요");
            SetLit(ref s, r, -1); SetRP(ref s, r, 2); return;
        }
        var free = new List<int>();
        byte used = Used(s, r);
        // Used is one byte, so only the first 8 helpers are ever candidates; extra helpers beyond
        // that are never lit.
        for (int i = 0; i < count && i < 8; i++)
            if ((used & (1 << i)) == 0) free.Add(i);
        // Once every candidate has been used the mask is cleared. For example, with 3 helpers and
        // Used 0b111 all three become candidates again, while Used 0b101 leaves only #1.
        if (free.Count == 0)
        {
            SetUsed(ref s, r, 0);
            for (int i = 0; i < count && i < 8; i++) free.Add(i);
        }
        // UnityEngine's integer Random.Range excludes its upper bound, so any index of free can be
        // drawn.
        int pick = free[Random.Range(0, free.Count)];
        SetLit(ref s, r, pick);
        SetRP(ref s, r, 2);   // 대기
        EntryPoint.L.LogInfo($"TWIN 방 '{room.Def.Name}': 보조 터미널 #{pick} ({room.Extras[pick].PublicName}) 켬 (남은 후보 {free.Count})");
    }

    /// <summary>반대편이 먼저 입력한 채 기다리고 있으면 이쪽 터미널이 켜진 지금부터 시간을 잰다</summary>
    private static void StartHeldWindow(ref TwinSyncState s, int litRoom)
    {
        // Opens the window only when an input is held, no window is open yet, and the room just
        // lit is not the one that gave the input. For example, room 0 typed while room 1 was still
        // scanning, and room 1's terminal has just lit.
        if (s.Waiting == 0 || s.Window > 0f || s.Waiting == litRoom + 1) return;
        s.Window = s_cfg!.SyncSeconds;
        s_deadline = Time.time + s_cfg.SyncSeconds;
        EntryPoint.L.LogInfo($"TWIN 방 '{s_rooms[litRoom]!.Def.Name}' 터미널 켜짐 - 대기 중이던 입력의 {s_cfg.SyncSeconds:F0}초 시작");
    }

    /// <summary>동기화 실패 - 라운드 0 으로 되돌린다</summary>
    private static void HostFail(TwinSyncState s)
    {
        // The count is capped at 250 so the byte cannot wrap back to 0, which HostStart would read
        // as the first attempt.
        if (s.Attempt < 250) s.Attempt++;
        s.Round = 0;
        s.Waiting = 0;
        s.Window = 0f;
        // Both used-masks are cleared, so after a failure any helper may be lit again.
        s.Used0 = s.Used1 = 0;
        // Rooms in state 1 keep their running scan and ScanN. Other rooms go back to 0 and must
        // receive the start command again, which then picks the next retry scan.
        for (int r = 0; r < 2; r++)
        {
            if (RP(s, r) != 1)   // 스캔이 돌고 있는 방은 그대로 둔다
            {
                SetRP(ref s, r, 0);
                SetLit(ref s, r, -1);
            }
        }
        EntryPoint.L.LogInfo($"TWIN 동기화 실패 (실패 {s.Attempt}회) - 처음부터");
        Push(s, EV_FAIL, 0);
    }

    // ---------------- 틱: 방장만 기다림 만료/스캔 완료 판정 ----------------

    internal static void Tick()
    {
        // Runs on every client; the HUD and terminal re-application below are local, and only the
        // part after the master check changes state.
        if (!s_ready || s_rep == null) return;
        try
        {
            UpdateTimerHud();
            // Re-applies terminal states twice a second so a helper screen that the game switched
            // back on is hidden again.
            if (Time.time >= s_nextApply) { s_nextApply = Time.time + 0.5f; ApplyTerminals(s_rep.State, false); }
            if (!SNet.IsMaster) return;
            TwinSyncState s = s_rep.State;
            // Only phase 1 needs judging: nothing is pending before the first start, and a
            // finished puzzle ignores everything.
            if (s.Phase != 1) return;
            // The timeout is checked before scan completion, so a window that has expired on this
            // frame fails the round even if a scan also finished.
            if (s.Waiting != 0 && Time.time > s_deadline) { HostFail(s); return; }
            for (int r = 0; r < 2; r++)
            {
                if (RP(s, r) != 1) continue;
                ChainedPuzzleInstance? sc = CurrentScan(s, r);
                // The scan's own IsSolved flag is polled; this loop is where a room moves from
                // scanning (1) to waiting with a lit helper (2).
                if (sc == null || !sc.IsSolved) continue;   // 풀린 스캔만
                EntryPoint.L.LogInfo($"TWIN 방 '{s_rooms[r]!.Def.Name}' 스캔 #{ScanN(s, r) - 1} 완료");
                Light(ref s, r);
                StartHeldWindow(ref s, r);   // 대기하던 쪽이 없으면 창은 첫 입력에서 연다
                Push(s, EV_SCANS_DONE, r);
                // Only one completion is pushed per tick; if both rooms finish in the same frame,
                // the second is handled on the next tick from the updated state.
                return;
            }
        }
        catch (Exception ex) { EntryPoint.L.LogError($"TWIN 틱 실패: {ex}"); s_ready = false; }
    }

    /// <summary>
    /// Host-only. It sets phase 1 and either activates the room's next scan or, when none is left,
    /// lights a helper straight away.
    /// </summary>
    private static void HostStart(int r)
    {
        TwinSyncState s = s_rep!.State;
        Room room = s_rooms[r]!;
        if (s.Phase == 2) { EntryPoint.L.LogInfo("TWIN 시작 명령 무시: 이미 완료"); return; }
        // The start command is accepted only in state 0, so repeating it while a scan runs or a
        // helper is lit does nothing.
        if (RP(s, r) != 0) { EntryPoint.L.LogInfo($"TWIN 방 '{room.Def.Name}' 시작 명령 무시 (방 상태 {RP(s, r)})"); return; }
        // First attempt: n = 0. After a failure, ScanN holds the last used index plus one, which
        // is the next index; for example, ScanN 1 gives n = 1, the first retry. A room that never
        // started has ScanN 0, which is raised to 1.
        int n = s.Attempt == 0 ? 0 : Math.Max((int)ScanN(s, r), 1);   // 첫 시도만 0번(첫 스캔)부터, 실패 뒤에는 재시도 스캔 중 다음 것
        s.Phase = 1;
        // A scan is activated only if it exists and is not already solved; otherwise the else
        // branch lights a helper directly.
        if (n < room.Scans.Count && !room.Scans[n].IsSolved)
        {
            SetScanN(ref s, r, (byte)(n + 1));   // 켠 스캔 번호 + 1
            SetRP(ref s, r, 1);
            SetLit(ref s, r, -1);
            room.Scans[n].AttemptInteract(eChainedPuzzleInteraction.Activate);
            EntryPoint.L.LogInfo($"TWIN 방 '{room.Def.Name}' 시작: 스캔 #{n} 켬 (실패 {s.Attempt}회째 뒤)");
            Push(s, EV_START, r);
        }
        else
        {
            // 만들어 둔 스캔이 모자라거나 이미 풀렸으면 스캔 없이 보조 터미널을 바로 켠다
            EntryPoint.L.LogInfo($"TWIN 방 '{room.Def.Name}' 시작: 스캔 없이 보조 터미널을 바로 켬 (실패 {s.Attempt}회 뒤, 스캔 #{n} / 만들어 둔 {room.Scans.Count}벌)");
            Light(ref s, r);
            StartHeldWindow(ref s, r);
            Push(s, EV_SCANS_DONE, r);
        }
    }

    /// <summary>
    /// Host-only. It checks for a first input or a matching second input; a success either finishes
    /// the puzzle or relights both rooms for the next round.
    /// </summary>
    private static void HostSync(int r)
    {
        TwinSyncState s = s_rep!.State;
        Room room = s_rooms[r]!;
        int other = 1 - r;
        // Requires phase 1 and this room waiting with a lit helper. A room in state 3 has already
        // typed, so repeated input from the same side stops here.
        if (s.Phase != 1 || RP(s, r) != 2) { EntryPoint.L.LogInfo($"TWIN 방 '{room.Def.Name}' 동기화 명령 무시 (단계 {s.Phase}, 방 상태 {RP(s, r)})"); return; }
        if (s.Waiting == 0)
        {
            // The other room has no lit helper yet, whether it is idle, scanning or in state 0
            // after a failure. The input is held with no time limit, and StartHeldWindow later
            // opens the window.
            if (RP(s, other) != 2)
            {
                s.Waiting = (byte)(r + 1);
                s.Window = 0f;   // 반대편이 안 켜져서 시간이 돌지 않음
                SetRP(ref s, r, 3);
                s_deadline = float.MaxValue;   // 켜질 때까지 만료 없음
                EntryPoint.L.LogInfo($"TWIN 방 '{room.Def.Name}' 먼저 입력 - 반대편 '{s_rooms[other]!.Def.Name}' 터미널이 아직 안 켜짐 (방 상태 {RP(s, other)}) -> 시간 안 셈, 켜질 때까지 대기");
                Push(s, EV_HELD, r);
                return;
            }
            // Both helpers are lit, so the window starts at once; Tick fails the round if the
            // other room does not answer before s_deadline.
            s.Waiting = (byte)(r + 1);
            s.Window = s_cfg!.SyncSeconds;
            SetRP(ref s, r, 3);
            s_deadline = Time.time + s_cfg.SyncSeconds;
            EntryPoint.L.LogInfo($"TWIN 방 '{room.Def.Name}' 먼저 입력 - 반대편 {s_cfg.SyncSeconds:F0}초 대기");
            Push(s, EV_FIRST_INPUT, r);
        }
        else if (s.Waiting == other + 1)
        {
            // 성공 - 지금 켜진 보조 터미널을 쓴 것으로 표시
            for (int i = 0; i < 2; i++)
            {
                int lit = Lit(s, i);
                // Marks the helper lit in each room as used; indices 8 and above, and -1, have no
                // bit and are left out.
                if (lit >= 0 && lit < 8) SetUsed(ref s, i, (byte)(Used(s, i) | (1 << lit)));
            }
            s.Round++;
            s.Waiting = 0;
            s.Window = 0f;
            // Example: with Rounds 3, the third success sets phase 2, moves both rooms to state 4
            // and clears Lit, so ApplyTerminals switches every helper off.
            if (s.Round >= s_cfg!.Rounds)
            {
                s.Phase = 2;
                s.R0 = s.R1 = 4; s.Lit0 = s.Lit1 = -1;
                EntryPoint.L.LogInfo($"TWIN 동기화 {s.Round}회 완료 - 끝");
                Push(s, EV_DONE, r);
            }
            else
            {
                EntryPoint.L.LogInfo($"TWIN 동기화 성공 {s.Round}/{s_cfg.Rounds} ({s_deadline - Time.time:F1}초 남기고) - 다음 터미널");
                // Both rooms get a new helper at once and go back to state 2; the window for the
                // next round opens only with the next first input.
                Light(ref s, 0);
                Light(ref s, 1);
                Push(s, EV_ROUND_OK, r);
            }
        }
        // 같은 쪽 두 번 - 무시
    }

    // ---------------- 클라이언트: OnStateChanged 로 반영 ----------------

    private static string Short(TwinSyncState s) => $"단계 {s.Phase} 성공 {s.Round} 실패 {s.Attempt} 대기 {s.Waiting} 방0(상태 {s.R0} 켜짐 {s.Lit0} 쓴것 {s.Used0} 스캔 {s.ScanN0}) 방1(상태 {s.R1} 켜짐 {s.Lit1} 쓴것 {s.Used1} 스캔 {s.ScanN1}) 사건 {s.Last}/{s.LastRoom} #{s.Seq}";

    /// <summary>
    /// Each client receiving the replicated state runs this. Terminal visibility is always redrawn
    /// first, and messages and event lists only follow for a new Seq.
    /// </summary>
    private static void OnStateChanged(TwinSyncState old, TwinSyncState cur, bool isRecall)
    {
        try
        {
            if (!s_ready) return;
            // Runs before any early return, so even a recall or a repeated Seq leaves terminals
            // and markers matching cur.
            ApplyTerminals(cur, true);
            if (isRecall)
            {
                // 되돌림 - 알림은 다시 띄우지 않고 타이머만 되살린다
                StopTimer();
                // The state stores the window's length, not the time left, so after a recall the
                // timer and deadline count the full Window again from now.
                if (cur.Waiting != 0 && cur.Window > 0f) { s_deadline = Time.time + cur.Window; StartTimer(cur.Window); }
                else if (cur.Waiting != 0) s_deadline = float.MaxValue;   // 기한 없이 대기 중
                EntryPoint.L.LogInfo($"TWIN 상태 되돌림/받음: {Short(cur)}");
                return;
            }
            // Same Seq means no new event, so nothing is announced twice.
            if (cur.Seq == old.Seq) return;
            Texts t = s_cfg!.Text;
            int room = cur.LastRoom;
            EntryPoint.L.LogInfo($"TWIN 상태: {Short(cur)}");
            switch (cur.Last)
            {
                case EV_START:
                    Intel(t.Start, room, cur);
                    break;
                case EV_SCANS_DONE:
                    Intel(t.ScansDone, room, cur);
                    // Shows the first-input notice only when this lighting has just opened a held
                    // window (old.Window was 0 and the new one is positive), and names the room
                    // that typed first.
                    if (cur.Waiting != 0 && cur.Window > 0f && old.Window <= 0f)
                    {
                        Intel(t.FirstInput, cur.Waiting - 1, cur);   // 반대편에서 이미 입력 있음
                        StartTimer(cur.Window);
                    }
                    break;
                case EV_FIRST_INPUT:
                    Intel(t.FirstInput, room, cur);
                    StartTimer(cur.Window);
                    // Writes the waiting line onto the helper that received the input, using
                    // TerminalWait.
                    TerminalLine(room, cur);
                    break;
                case EV_ROUND_OK:
                    StopTimer();
                    Intel(t.RoundOk, room, cur);
                    Fire(s_cfg.OnRound, "1회 성공");
                    break;
                case EV_FAIL:
                    StopTimer();
                    Intel(t.Fail, room, cur);
                    // FailAfter is queued with its delay in the same call; an empty FailAfter
                    // posts nothing.
                    Intel(t.FailAfter, room, cur, Mathf.Max(0f, t.FailAfterDelay));
                    // Event lists run wherever this state change is handled, in the same pass as
                    // the intel text.
                    Fire(s_cfg.OnFail, "실패");
                    break;
                case EV_DONE:
                    StopTimer();
                    Intel(t.Done, room, cur);
                    Fire(s_cfg.OnDone, "완료");
                    break;
                case EV_HELD:
                    Intel(t.Held, room, cur);
                    TerminalLine(room, cur, t.TerminalHeld);   // 보조 터미널 화면에도 적는다
                    break;
            }
        }
        catch (Exception ex) { EntryPoint.L.LogError($"TWIN 상태 적용 실패: {ex}"); }
    }

    /// <summary>그 방에서 켜진 보조 터미널 화면에 한 줄을 찍는다 (fmt 가 없으면 TerminalWait)</summary>
    private static void TerminalLine(int r, TwinSyncState s, string? fmt = null)
    {
        // 화면에 찍히는 구역 이름(라벨이 없으면 ZONE N)
        string Label(Room x) => !string.IsNullOrEmpty(x.Def.Label) ? x.Def.Label : $"ZONE {x.Def.Zone}";
        try
        {
            // A null fmt falls back to TerminalWait; a result that is empty after Loc.T writes
            // nothing.
            string displayFmt = Loc.T(fmt ?? s_cfg!.Text.TerminalWait);
            if (string.IsNullOrEmpty(displayFmt)) return;
            Room own = s_rooms[Mathf.Clamp(r, 0, 1)]!;
            Room other = s_rooms[1 - Mathf.Clamp(r, 0, 1)]!;
            int lit = Lit(s, r);
            // Writes only when room r has a valid lit helper with a live command object, so a room
            // lit with Lit -1 gets no line.
            if (lit < 0 || lit >= own.Extras.Count || own.Extras[lit] == null || own.Extras[lit].m_command == null) return;
            string disp = displayFmt
                .Replace("{room}", Label(own))
                .Replace("{other}", Label(other))
                .Replace("{cmd}", own.Def.SyncCommand);
            // Adds the line to the lit helper's terminal output with no sound; {room} is this
            // room's label and {other} the opposite room's.
            own.Extras[lit].m_command.AddOutput(TerminalLineType.Normal, disp, 0.8f, TerminalSoundType.None, TerminalSoundType.None);
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"TWIN 터미널 표기 실패: {ex.Message}"); }
    }

    // ---------------- 보조 터미널 표시/조작 차단 ----------------

    /// <summary>보조 터미널을 상태에 맞춰 켜거나 끄고 마커를 갱신한다 (log 면 바뀐 것을 적는다)</summary>
    private static void ApplyTerminals(TwinSyncState s, bool log)
    {
        // Clients and the host reach the same display from the same state; no local flags decide
        // which helper is active.
        for (int r = 0; r < 2; r++)
        {
            Room? room = s_rooms[r];
            if (room == null) continue;
            for (int i = 0; i < room.Extras.Count; i++)
            {
                var t = room.Extras[i];
                if (t == null) continue;
                // A helper is on only while its room is waiting (2) or has already typed (3), and
                // only if it is the lit index; in every other state all helpers are off.
                bool on = (RP(s, r) == 2 || RP(s, r) == 3) && Lit(s, r) == i;
                SetTerminal(t, on, log ? $"방 '{room.Def.Name}' 보조 #{i}" : null);
            }
        }
        ApplyMarkers(s);
    }

    private static void SetTerminal(LG_ComputerTerminal t, bool on, string? logAs)
    {
        try
        {
            // A repeated off request does not toggle everything again; it only hides an interface
            // screen that has become active.
            if (s_applied.TryGetValue(t.Pointer, out bool was) && was == on)
            {
                // 꺼 둔 화면이 다시 켜져 있으면 한 번 더 끈다
                if (!on && t.m_interfaceScreen != null && t.m_interfaceScreen.activeSelf) Toggle(t, false);
                return;
            }
            Toggle(t, on);
            // The wanted state is recorded only after Toggle returns; if Toggle throws, the next
            // call tries again.
            s_applied[t.Pointer] = on;
            if (logAs != null) EntryPoint.L.LogInfo($"TWIN {logAs} {t.PublicName} {(on ? "켬" : "끔")}");
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"TWIN 터미널 켜기/끄기 실패: {ex.Message}"); }
    }

    private static void Toggle(LG_ComputerTerminal t, bool on)
    {
        // Proximity exit runs first, whether switching on or off, before the interaction component
        // and screens change.
        t.OnProximityExit();
        // 비활성일 수 있으므로 true 로 찾는다
        var interact = t.GetComponentInChildren<Interact_ComputerTerminal>(true);
        // Disabling both the component and its active state stops players from using the helper at
        // all, not just hides it.
        if (interact != null) { interact.enabled = on; interact.SetActive(on); }
        if (t.m_interfaceScreen != null) t.m_interfaceScreen.SetActive(on);
        if (t.m_loginScreen != null) t.m_loginScreen.SetActive(on);
        if (t.m_text != null) t.m_text.enabled = on;
        if (!on)
        {
            // 그 터미널을 쓰고 있으면 화면에서 빠져나온다
            var agent = t.m_localInteractionSource;
            // Only the local player is checked: if they are inside this terminal's view when it is
            // switched off, they are pushed out of it.
            if (agent != null && agent.FPItemHolder != null && agent.FPItemHolder.InTerminalTrigger)
                t.ExitFPSView();
        }
    }

    // ---------------- 인텔 출력 ----------------

    private static void Intel(string fmt, int r, TwinSyncState s, float delay = 0f)
    {
        string Label(Room x) => !string.IsNullOrEmpty(x.Def.Label) ? x.Def.Label : $"ZONE {x.Def.Zone}";
        if (string.IsNullOrEmpty(fmt)) return;   // 빈 문구 = 출력 안 함
        Room own = s_rooms[Mathf.Clamp(r, 0, 1)]!;
        Room other = s_rooms[1 - Mathf.Clamp(r, 0, 1)]!;
        // {sec} is SyncSeconds rounded to a whole number, so 12.6 shows "13". {cmd} and {start}
        // come from the room given by r, and {other} from the opposite room.
        string inner = Loc.T(fmt)
            .Replace("{room}", Label(own))
            .Replace("{other}", Label(other))
            .Replace("{sec}", ((int)Mathf.Round(s_cfg!.SyncSeconds)).ToString())
            .Replace("{round}", s.Round.ToString())
            .Replace("{rounds}", s_cfg.Rounds.ToString())
            .Replace("{cmd}", own.Def.SyncCommand)
            .Replace("{start}", own.Def.StartCommand);
        // The text is delivered as a warden event of type None whose only payload is WardenIntel,
        // so the game's own event runner posts it after Delay.
        var text = Loc.NewText();
        text.UntranslatedText = inner;
        var ev = new WardenObjectiveEventData
        {
            Type = eWardenObjectiveEventType.None,
            Trigger = eWardenObjectiveEventTrigger.None,
            Delay = delay,
            WardenIntel = text,
        };
        var list = new Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData>();
        list.Add(ev);
        // Executes the one-item list immediately; the message delay comes from the event's Delay
        // field, not from this call.
        WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(list, eWardenObjectiveEventTrigger.None, true, 0f, null);
    }

    /// <summary>설정의 이벤트 목록(블록 번호 + 목록 이름)을 실행한다</summary>
    private static void Fire(EventRef? r, string why)
    {
        // A null reference, block 0 or empty list name means "no events configured", and this
        // returns silently.
        if (r == null || r.Block == 0 || string.IsNullOrEmpty(r.List)) return;
        try
        {
            WardenObjectiveDataBlock? block = GameDataBlockBase<WardenObjectiveDataBlock>.GetBlock(r.Block);
            if (block == null) { EntryPoint.L.LogWarning($"TWIN 이벤트 블록 {r.Block} 없음 ({why})"); return; }
            Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData>? list = null;
            // Only these three list names are recognised; any other name leaves list null and logs
            // a warning.
            switch (r.List)
            {
                case "EventsOnActivate": list = block.EventsOnActivate; break;
                case "EventsOnElevatorLand": list = block.EventsOnElevatorLand; break;
                case "EventsOnGotoWin": list = block.EventsOnGotoWin; break;
            }
            if (list == null) { EntryPoint.L.LogWarning($"TWIN 이벤트 목록 '{r.List}' 모름"); return; }
            EntryPoint.L.LogInfo($"TWIN {why} 이벤트 {list.Count}개 실행 (블록 {r.Block} {r.List})");
            // An empty list is only logged, and nothing is executed.
            if (list.Count > 0)
                WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(list, eWardenObjectiveEventTrigger.None, true, 0f, null);
        }
        catch (Exception ex) { EntryPoint.L.LogError($"TWIN 이벤트 실행 실패: {ex.Message}"); }
    }

    // ---------------- 단계 타이머(목표 타이머 HUD) ----------------

    private static void StartTimer(float sec)
    {
        // Times are Time.time based, so the local timer and the host's s_deadline are measured on
        // separate clocks.
        s_timerEnd = Time.time + sec;
        // The total passed to the HUD is never below 0.1, so a zero or negative window still draws
        // a valid timer.
        s_timerTotal = Mathf.Max(0.1f, sec);
        s_timerOn = true;
        try
        {
            PUI_ObjectiveTimer ht = GuiManager.PlayerLayer.m_objectiveTimer;
            ht.SetTimerActive(true, true);
            ht.UpdateTimerTitle(Loc.T(s_cfg!.Text.TimerTitle));
            ht.SetTimerTextEnabled(true);
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"TWIN 타이머 표시 실패: {ex.Message}"); }
    }
    private static void UpdateTimerHud()
    {
        if (!s_timerOn) return;
        float remain = s_timerEnd - Time.time;
        // The remaining time is clamped at 0 for display and turns red in the last 5 seconds.
        try { GuiManager.PlayerLayer.m_objectiveTimer.UpdateTimerText(Mathf.Max(0f, remain), s_timerTotal, remain < 5f ? Color.red : Color.white); }
        catch { }
        // The HUD is cleared 2 seconds after the window ends even if the fail state has not
        // arrived yet.
        if (remain < -2f) StopTimer();   // 실제 실패는 방장이 보냄 - 여기는 표시만 치움
    }
    private static void StopTimer()
    {
        // Safe to call repeatedly; a second call finds s_timerOn false and returns.
        if (!s_timerOn) return;
        s_timerOn = false;
        try { GuiManager.PlayerLayer.m_objectiveTimer.SetTimerActive(false, false); } catch { }
    }

    // ---------------- 진단 ----------------

    internal static string Debug(string[] a)
    {
        // Any exception, including a number that fails to parse, is returned as "error: ..."
        // rather than thrown.
        try
        {
            if (!s_ready) return "not ready";
            // a[1] is the subcommand (default "state") and a[2] is usually a room name resolved
            // with RoomIndex; -1 there makes room commands answer "room?".
            string sub = a.Length > 1 ? a[1] : "state";
            int r = a.Length > 2 ? RoomIndex(a[2]) : -1;
            switch (sub)
            {
                case "state":
                {
                    TwinSyncState s = s_rep!.State;
                    var sb = new System.Text.StringBuilder(Short(s));
                    for (int i = 0; i < 2; i++)
                    {
                        Room rm = s_rooms[i]!;
                        sb.Append($"\n  방 {rm.Def.Name}: 스캔 해결 [");
                        // Per scan: O solved, a active, . neither.
                        for (int k = 0; k < rm.Scans.Count; k++) sb.Append(rm.Scans[k].IsSolved ? "O" : rm.Scans[k].IsActive ? "a" : ".");
                        sb.Append("] 보조 화면 [");
                        foreach (var t in rm.Extras) sb.Append(t != null && t.m_interfaceScreen != null && t.m_interfaceScreen.activeSelf ? "O" : ".");
                        sb.Append("]");
                    }
                    sb.Append($"\n  기한까지 {(s.Waiting != 0 ? (s_deadline - Time.time).ToString("F1") : "-")}초, {DoorInfo()}");
                    return sb.ToString();
                }
                case "terms":
                {
                    var sb = new System.Text.StringBuilder();
                    for (int i = 0; i < 2; i++)
                    {
                        Room rm = s_rooms[i]!;
                        var list = rm.Zone.TerminalsSpawnedInZone;
                        for (int k = 0; k < list.Count; k++)
                        {
                            LG_ComputerTerminal? t = list[k];
                            if (t == null) continue;
                            Vector3 p = t.transform.position;
                            Vector3 fwd = t.transform.forward;
                            // This bound covers only the terminal's own renderers; the line after
                            // it measures the whole unit as PlaceUnit sees it.
                            Vector3 min = Vector3.one * 99f, max = Vector3.one * -99f;
                            foreach (var rr in t.GetComponentsInChildren<Renderer>(true))
                            {
                                if (rr == null) continue;
                                Bounds b = rr.bounds;
                                for (int c = 0; c < 8; c++)
                                {
                                    Vector3 w = b.center + Vector3.Scale(b.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                                    Vector3 loc = t.transform.InverseTransformPoint(w);
                                    min = Vector3.Min(min, loc); max = Vector3.Max(max, loc);
                                }
                            }
                            sb.Append($"\nT|{rm.Def.Name}|{k}|{t.PublicName}|{p.x:F3}|{p.y:F3}|{p.z:F3}|yaw {t.transform.eulerAngles.y:F1}|fwd {fwd.x:F2},{fwd.z:F2}|{(t == rm.First ? "first" : "extra")}|start {HasCommand(t, rm.Def.StartCommand)} sync {HasCommand(t, rm.Def.SyncCommand)}|local min {min.x:F2},{min.y:F2},{min.z:F2} max {max.x:F2},{max.y:F2},{max.z:F2}");

                            // Reports the unit and its bounds exactly as PlaceUnit would compute
                            // them, to help choose Spot values.
                            Transform unit = Unit(t);
                            Vector3 mn, mx; float worldMinY; int n;
                            UnitBounds(t, unit, out mn, out mx, out worldMinY, out n);
                            sb.Append($"\n   묶음 '{(unit.name.Length > 60 ? unit.name.Substring(0, 60) : unit.name)}' 렌더러 {n} 터미널 기준 min {mn.x:F2},{mn.y:F2},{mn.z:F2} max {mx.x:F2},{mx.y:F2},{mx.z:F2} 바닥 y {worldMinY:F2}");
                        }
                    }
                    return sb.ToString();
                }
                case "start":
                {
                    if (r < 0) return "room?";
                    if (!SNet.IsMaster) return "not master";
                    HostStart(r);
                    return "start " + a[2];
                }
                case "sync":
                {
                    if (r < 0) return "room?";
                    if (!SNet.IsMaster) return "not master";
                    HostSync(r);
                    return "sync " + a[2];
                }
                case "solve":
                {
                    // 지금 켜진 스캔을 강제로 푼다(퍼즐 완료 경로 점검용). 상태는 방장만 바꿀 수 있다
                    if (r < 0) return "room?";
                    if (!SNet.IsMaster) return "not master";
                    // Solves the scan named by ScanN. The next host Tick then sees IsSolved and
                    // lights a helper as in normal play.
                    ChainedPuzzleInstance? sc = CurrentScan(s_rep!.State, r);
                    if (sc == null) return "no current scan";
                    sc.AttemptInteract(eChainedPuzzleInteraction.Solve);
                    return "solve sent " + a[2];
                }
                case "fail":
                {
                    if (!SNet.IsMaster) return "not master";
                    // Runs the same reset as a timeout, on the current state.
                    HostFail(s_rep!.State);
                    return "fail";
                }
                case "door":
                    return DoorInfo();
                case "cmds":
                {
                    // 특정 구역의 터미널을 찍기 - a[2] 구역 번호, a[3] 확인할 명령어
                    int zone = int.Parse(a[2]);
                    // a[2] must be a zone alias; a missing or non-numeric value ends in the catch
                    // above. The command argument is optional, and an empty one makes every
                    // HasCommand check false.
                    string cmd = a.Length > 3 ? a[3] : "";
                    var sb = new System.Text.StringBuilder();
                    foreach (var z in Builder.CurrentFloor.allZones)
                    {
                        if (z == null || z.Layer == null || z.Layer.m_type != LG_LayerType.MainLayer || z.Alias != zone) continue;
                        if (z.TerminalsSpawnedInZone == null) continue;
                        for (int i = 0; i < z.TerminalsSpawnedInZone.Count; i++)
                        {
                            LG_ComputerTerminal? t = z.TerminalsSpawnedInZone[i];
                            if (t == null) continue;
                            Vector3 p = t.transform.position;
                            sb.Append($"\nZONE {zone} #{i} {t.PublicName} ({p.x:F2},{p.y:F2},{p.z:F2}) yaw {t.transform.eulerAngles.y:F0} '{cmd}' {HasCommand(t, cmd)}");
                        }
                    }
                    return sb.Length == 0 ? "no terminals" : sb.ToString();
                }
                case "scanpos":
                {
                    // a[2] 방: 현재 스캔의 바이오스캔 위치
                    if (r < 0) return "room?";
                    ChainedPuzzleInstance? inst = CurrentScan(s_rep!.State, r);
                    if (inst == null) return "no current scan";
                    Il2CppReferenceArray<iChainedPuzzleCore> cores = inst.m_chainedPuzzleCores;
                    var sb = new System.Text.StringBuilder($"scan cores {cores.Length} solved {inst.IsSolved}");
                    // Each bioscan core is listed once even when it is reached through several of
                    // the paths below.
                    var seen = new System.Collections.Generic.HashSet<IntPtr>();
                    void CollectBio(CP_Bioscan_Core? bio)
                    {
                        // HashSet.Add returns false for a pointer already seen, which skips
                        // duplicates.
                        if (bio == null || !seen.Add(bio.Pointer)) return;
                        Vector3 p = bio.transform.position;
                        sb.Append(FormattableString.Invariant($"\nP|{p.x:F2}|{p.y:F2}|{p.z:F2}|{(bio.IsFinished() ? 1 : 0)}"));
                    }
                    for (int i = 0; i < cores.Length; i++)
                    {
                        iChainedPuzzleCore? c = cores[i];
                        if (c == null) { sb.Append("\ncore null"); continue; }
                        CollectBio(c.TryCast<CP_Bioscan_Core>());
                        CP_Cluster_Core? cl = c.TryCast<CP_Cluster_Core>();
                        if (cl != null)
                        {
                            var kids = cl.m_childCores;
                            sb.Append($"\ncluster: childCores {(kids == null ? -1 : kids.Length)}, amount {cl.m_amountOfPuzzles}");
                            if (kids != null)
                                for (int k = 0; k < kids.Length; k++)
                                    if (kids[k] != null) CollectBio(kids[k].TryCast<CP_Bioscan_Core>());
                            // Also searches the cluster's child objects, in case a bioscan is
                            // there but not in m_childCores.
                            foreach (var bio in cl.GetComponentsInChildren<CP_Bioscan_Core>(true)) CollectBio(bio);
                        }
                    }
                    // A final sweep over every bioscan under the instance catches cores reached by
                    // none of the paths above.
                    foreach (var bio in inst.GetComponentsInChildren<CP_Bioscan_Core>(true)) CollectBio(bio);
                    return sb.ToString();
                }
                case "place":
                {
                    // 보조 터미널 묶음을 (x,y,z) 로 옮기고 바라보는 방향 고쳐 세우기:
                    // a[2] 방, a[3] 보조 번호(-1이면 첫 터미널), a[4..6] x y z, a[7] yaw(도), a[8] = wall
                    if (r < 0) return "room?";
                    var c = System.Globalization.CultureInfo.InvariantCulture;
                    Room rm = s_rooms[r]!;
                    // -1 moves the start terminal, any other value indexes Extras; coordinates and
                    // yaw are parsed with invariant culture so "1.5" always reads as one and a
                    // half.
                    int spot = int.Parse(a[3]);
                    LG_ComputerTerminal? t = spot < 0 ? rm.First : rm.Extras[spot];
                    Vector3 pos = new Vector3(float.Parse(a[4], c), float.Parse(a[5], c), float.Parse(a[6], c));
                    return "placed " + PlaceUnit(t!, pos, float.Parse(a[7], c), a.Length > 8 && a[8] == "wall");
                }
                case "nodes":
                {
                    // 노드(도달 가능한 것 우선)를 파일에 쓴다 - 놓을 자리 찾기용
                    if (r < 0) return "room?";
                    var sb = new System.Text.StringBuilder();
                    int wrote = 0;
                    foreach (AIG_CourseNode? node in s_rooms[r]!.Zone.m_courseNodes)
                    {
                        AIG_NodeCluster? cluster = node?.m_nodeCluster;
                        if (cluster == null) continue;
                        var list = cluster.m_reachableNodes;
                        // Reachable nodes are preferred; a cluster without them falls back to all
                        // its nodes.
                        if (list == null || list.Count == 0) list = cluster.m_nodes;
                        if (list == null) continue;
                        for (int i = 0; i < list.Count; i++)
                        {
                            AIG_INode? nd = list[i];
                            if (nd == null) continue;
                            Vector3 p = nd.Position;
                            // One line per node, "x,y,z,g", with g 1 for gate nodes; invariant
                            // culture keeps the comma as the only separator.
                            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2},{1:F2},{2:F2},{3}", p.x, p.y, p.z, nd.BelongsToGate ? 1 : 0));
                            wrote++;
                        }
                    }
                    // Written to the BepInEx root with the room name from a[2] in the file name,
                    // replacing any previous file.
                    string path = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "twin_nodes_" + a[2] + ".txt");
                    System.IO.File.WriteAllText(path, sb.ToString());
                    return $"nodes {a[2]}: {wrote} -> {path}";
                }
                case "suggest":
                {
                    // a[2] 방, a[3] 개수, a[4] 간격(m), a[5] 벽에서 띄울 거리(m).
                    // 보조 터미널을 둘 벽 자리 후보를 적는다(옮기지는 않음)
                    if (r < 0) return "room?";
                    // Defaults: three spots, at least 9 m apart, 0.45 m out from the wall.
                    int count = a.Length > 3 ? int.Parse(a[3]) : 3;
                    float spacing = a.Length > 4 ? float.Parse(a[4], System.Globalization.CultureInfo.InvariantCulture) : 9f;
                    float backSpan = a.Length > 5 ? float.Parse(a[5], System.Globalization.CultureInfo.InvariantCulture) : 0.45f;
                    return Suggest(s_rooms[r]!, count, spacing, backSpan);
                }
                default:
                    return "unknown: " + sub;
            }
        }
        catch (Exception ex) { return "error: " + ex.Message; }
    }

    private static string DoorInfo()
    {
        // Lists only main-layer zones with alias 12, 13 or 14, each with its source gate's
        // security door state or "없음" when there is no such door.
        var sb = new System.Text.StringBuilder("문:");
        try
        {
            foreach (var z in Builder.CurrentFloor.allZones)
            {
                if (z == null || z.Layer == null || z.Layer.m_type != LG_LayerType.MainLayer) continue;
                if (z.Alias != 12 && z.Alias != 13 && z.Alias != 14) continue;   // ZONE 12~14 의 문
                var door = z.m_sourceGate != null && z.m_sourceGate.SpawnedDoor != null
                    ? z.m_sourceGate.SpawnedDoor.TryCast<LG_SecurityDoor>() : null;
                if (door == null) { sb.Append($" ZONE {z.Alias} 없음"); continue; }
                string status = "?";
                try
                {
                    // Reads the door's current replicated status; if that fails, "?" is shown
                    // instead.
                    status = door.m_sync.GetCurrentSyncState().status.ToString();
                }
                catch { }
                sb.Append($" ZONE {z.Alias} {status}");
            }
        }
        catch (Exception ex) { return "door error: " + ex.Message; }
        return sb.ToString();
    }

    /// <summary>보이는 벽인가: 이름으로 보이지 않는 충돌체를 거르고, 맞은 점 근처(0.35 m)에 렌더러가 있어야 한다</summary>
    private static bool VisibleWall(Collider? c, Vector3 point)
    {
        if (c == null) return false;
        string name = c.gameObject.name.ToLowerInvariant();
        // Colliders whose lower-cased name contains any of these fragments are rejected outright,
        // however they look.
        if (name.Contains("inv") || name.Contains("block") || name.Contains("collis") || name.Contains("trigger") || name.Contains("nav"))
            return false;
        int depth = 0;
        // Checks the collider's object and up to three ancestors, stopping at an LG_Area, for a
        // mesh whose bounds, grown by 0.35 m, contain the hit point.
        for (Transform? tr = c.transform; tr != null && depth < 4; tr = tr.parent, depth++)
        {
            if (tr.GetComponent<LG_Area>() != null) break;
            MeshRenderer? mr = tr.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                Bounds b = mr.bounds;
                b.Expand(0.35f);
                if (b.Contains(point)) return true;
            }
        }
        // Then checks meshes below the collider; without any mesh near the point the surface
        // counts as invisible.
        foreach (var mr in c.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (mr == null) continue;
            Bounds b = mr.bounds;
            b.Expand(0.35f);
            if (b.Contains(point)) return true;
        }
        return false;
    }

    /// <summary>보조 터미널을 붙일 벽 자리 후보 찾기(옮기지는 않음) - 노드에서 16방향으로 레이캐스트해
    /// 평평하고 보이는 벽, 그 앞의 바닥과 빈 공간을 확인한 뒤, 입구 터미널에서 먼 것부터 간격을 두고 고른다</summary>
    private static string Suggest(Room room, int count, float spacing, float back)
    {
        // 노드 위치를 모은다(도달 가능한 것 우선)
        var nodes = new List<Vector3>();
        // Gate nodes are skipped here too, so no candidate is taken from a doorway.
        foreach (AIG_CourseNode? node in room.Zone.m_courseNodes)
        {
            AIG_NodeCluster? cluster = node?.m_nodeCluster;
            if (cluster == null) continue;
            var list = cluster.m_reachableNodes;
            if (list == null || list.Count == 0) list = cluster.m_nodes;
            if (list == null) continue;
            for (int i = 0; i < list.Count; i++)
            {
                AIG_INode? nd = list[i];
                if (nd == null || nd.BelongsToGate) continue;
                nodes.Add(nd.Position);
            }
        }
        // Candidates are ranked by distance from the start terminal, or from the first node, or
        // from the world origin when there are neither.
        Vector3 anchor = room.First != null ? room.First.transform.position : (nodes.Count > 0 ? nodes[0] : Vector3.zero);

        var raw = new List<(Vector3 At, float Yaw, float Dist, string Wall)>();
        foreach (Vector3 node in nodes)
        {
            // 16 horizontal directions, 22.5 degrees apart, starting along +z.
            for (int k = 0; k < 16; k++)
            {
                float rad = k * 22.5f * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));
                RaycastHit hit;
                // The ray starts 1 m above the node and reaches at most 2.6 m; it tests all layers
                // but ignores triggers.
                if (!Physics.Raycast(node + Vector3.up * 1f, dir, out hit, 2.6f, ~0, QueryTriggerInteraction.Ignore))
                    continue;
                // Surfaces whose normal has a vertical part above 0.25 are treated as floor or
                // ceiling and skipped.
                if (Mathf.Abs(hit.normal.y) > 0.25f || !VisibleWall(hit.collider, hit.point)) continue;   // 바닥/천장 아니고 보이는 벽
                // 그 벽이 평평한지 - 주변 8점이 같은 거리(0.6 m ± 0.12)에서 보이는 벽에 맞아야 한다
                Vector3 wallNormal = hit.normal;
                wallNormal.y = 0f;
                if (wallNormal.sqrMagnitude < 0.0001f) continue;
                wallNormal.Normalize();
                Vector3 right = Vector3.Cross(Vector3.up, wallNormal);
                bool flat = true;
                // Grid around the hit point: -0.75, 0 and 0.9 m vertically by -0.6, 0 and 0.6 m
                // sideways, leaving out the centre. All 8 probes, cast from 0.6 m out, must meet a
                // visible wall between 0.48 and 0.72 m away.
                foreach (float hz in new[] { -0.75f, 0f, 0.9f })
                foreach (float hr in new[] { -0.6f, 0f, 0.6f })
                {
                    if (hz == 0f && hr == 0f) continue;
                    RaycastHit probe;
                    if (!Physics.Raycast(hit.point + wallNormal * 0.6f + Vector3.up * hz + right * hr, -wallNormal,
                        out probe, 1f, ~0, QueryTriggerInteraction.Ignore) || Mathf.Abs(probe.distance - 0.6f) > 0.12f || !VisibleWall(probe.collider, probe.point))
                    { flat = false; break; }
                }
                if (!flat) continue;
                // The candidate stands back metres off the wall, along the wall's horizontal
                // normal.
                Vector3 at = hit.point + wallNormal * back;   // 벽에서 back 만큼 띄움
                if (!Physics.Raycast(at + Vector3.up * 1.2f, Vector3.down, out RaycastHit down, 2.2f, ~0, QueryTriggerInteraction.Ignore)) continue;
                // The floor under the spot must be within 0.45 m of the node's height and nearly
                // level (normal.y at least 0.9).
                if (Mathf.Abs(down.point.y - node.y) > 0.45f || down.normal.y < 0.9f) continue;   // 노드 바닥과 이어져 있는가
                at.y = down.point.y;
                // The rotation faces away from the wall; the two boxes below, one over the spot
                // itself and one 1 m further out, must touch no collider.
                Quaternion placeRot = Quaternion.LookRotation(wallNormal, Vector3.up);
                // 놓을 자리와 그 앞 공간이 비어 있는가
                if (Physics.CheckBox(at + Vector3.up * 1.15f + wallNormal * 0.08f,
                    new Vector3(0.55f, 0.9f, Mathf.Max(0.12f, back - 0.12f)), placeRot, ~0, QueryTriggerInteraction.Ignore)) continue;
                if (Physics.CheckBox(at + Vector3.up * 1.15f + wallNormal * 1.0f,
                    new Vector3(0.45f, 0.9f, 0.45f), placeRot, ~0, QueryTriggerInteraction.Ignore)) continue;
                // Yaw is the heading of the wall normal; for example, a normal along +x gives 90.
                // That is the yaw PlaceUnit needs to turn the terminal to face out of the wall.
                raw.Add((at, Mathf.Atan2(wallNormal.x, wallNormal.z) * Mathf.Rad2Deg, (at - anchor).magnitude,
                    hit.collider != null ? hit.collider.gameObject.name : "?"));
            }
        }

        // Farthest candidates from the anchor come first, so they win the spacing contest.
        raw.Sort((x, y) => y.Dist.CompareTo(x.Dist));   // 입구에서 먼 쪽부터
        var picked = new List<(Vector3 At, float Yaw, float Dist, string Wall)>();
        float sp = spacing;
        // Up to 6 greedy passes; each takes candidates at least sp from everything already picked,
        // then shrinks sp. For example, 9 m becomes 6.75 m and then about 5.06 m.
        for (int round = 0; round < 6 && picked.Count < count; round++)
        {
            foreach (var cand in raw)
            {
                if (picked.Count >= count) break;
                bool far = true;
                // A candidate already picked is 0 m from itself, so a later pass never adds it
                // twice.
                foreach (var p in picked) if ((p.At - cand.At).magnitude < sp) { far = false; break; }
                if (far) picked.Add(cand);
            }
            sp *= 0.75f;
        }

        // sp has been shrunk once more after the last pass, so sp / 0.75 is the spacing that pass
        // actually used.
        var sb = new System.Text.StringBuilder($"suggest {room.Def.Name}: 노드 {nodes.Count}, 후보 {raw.Count}, 입구 터미널 ({anchor.x:F1},{anchor.y:F1},{anchor.z:F1}), 고른 것 {picked.Count} (간격 {sp / 0.75f:F1} m 이상)");
        for (int i = 0; i < picked.Count; i++)
        {
            var c = picked[i];
            // Normalises yaw into 0..360; for example, -90 becomes 270.
            float yaw = (c.Yaw % 360f + 360f) % 360f;
            sb.Append($"\nS|{room.Def.Name}|{i}|{c.At.x:F3}|{c.At.y:F3}|{c.At.z:F3}|{yaw:F1}|입구에서 {c.Dist:F1} m|{c.Wall}");
        }
        return sb.ToString();
    }
}
