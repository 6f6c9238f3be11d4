/*
 * Runs a scripted bridge collapse in one level tile, configured from a JSON file next to the
 * plugin assembly. OnBuildDone builds a bioscan puzzle at a configured spot, OnScanEvent turns it
 * on or off, and Setup finds the tile, the tilting bridge groups and the debris pieces, then arms
 * the collapse. Tick runs every frame: first the trigger-box and scan-progress checks, then, once
 * fired, the timeline of sag, snap, swing, warp and falling debris. Players on the bridge at warp
 * time are teleported into a chute, the local one plays a lie-down camera sequence, and follow-up
 * work (health caps, voice lines, enemy cleanup, item moves, infection clearing) is scheduled
 * through shared static timestamps that Tick polls. Harmony prefixes cancel fall damage for a
 * window after firing and inside the chute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BepInEx.Logging;
using GameData;
using HarmonyLib;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace WorldEventAnimControl
{
    /// <summary>
    /// Every field is static, so there is one collapse per loaded level; Setup and Clear reset it
    /// between levels and ClearScan resets the scan side.
    /// </summary>
    [HarmonyPatch]
    internal static class BridgeCollapse
    {
        // ── config classes ──────────────────────────────────────────────
        private class V3
        {
            public float x { get; set; }
            public float y { get; set; }
            public float z { get; set; }
            /// <summary>
            /// Plain settable x/y/z properties let the JSON serializer bind the object; V builds a
            /// Unity vector, which most callers read as tile-local and convert with World.
            /// </summary>
            public Vector3 V => new Vector3(x, y, z);
        }

        /// <summary>
        /// One tilting part of the bridge, found by exact transform name anywhere under the tile.
        /// </summary>
        private class GroupDef
        {
            public string Name { get; set; } = "";
            public float Angle { get; set; }   // final tilt in degrees
            /// <summary>
            /// Degrees of droop before the snap. It is applied with the sign of Angle, and
            /// Mathf.Sign returns 1 for zero, so a zero Angle still sags in the positive direction.
            /// </summary>
            public float Sag   { get; set; } = 2f;
        }

        /// <summary>
        /// Property names match case-insensitively and comments and trailing commas are accepted
        /// (see s_json); any field missing from the file keeps the initializer shown here.
        /// </summary>
        private class Config
        {
            public string Tile { get; set; } = "dig_site_HA_03_Bridetia";
            /// <summary>
            /// Tile-local box, compared inclusively by In; a living player inside it fires the
            /// collapse when TriggerByBox is set. If Min is greater than Max on any axis, no point
            /// can be inside.
            /// </summary>
            public V3 TriggerMin { get; set; } = new V3();
            public V3 TriggerMax { get; set; } = new V3();
            /// <summary>
            /// Tile-local box tested at warp time to choose who gets teleported; BridgeMin.y also
            /// sets the height limit used to pick up remote players below the bridge.
            /// </summary>
            public V3 BridgeMin { get; set; } = new V3();
            public V3 BridgeMax { get; set; } = new V3();
            public List<GroupDef> Groups { get; set; } = new List<GroupDef>();
            /// <summary>
            /// Only the direct children of this transform become debris pieces, not deeper
            /// descendants.
            /// </summary>
            public string Debris { get; set; } = "BridgeDebris";
            // 경사 난간 막이(navLinkBlockRail_) 중 윗끝이 가장 높은 것에서 0.3 m 안에 드는 것은
            // 윗쪽을 이 값(m)만큼 잘라낸다. 0 = 자르지 않음
            public float RailBlockTopCut { get; set; } = 0.65f;

            // 한 번에 붕괴 (이벤트 / 트리거)
            public V3 ChuteTop { get; set; } = new V3();
            /// <summary>
            /// Used three ways: the scatter radius at the chute top (0.4 times this, capped at 1
            /// m), the pull stop radius when ScanPullRadius is unset, and the chute cylinder in
            /// NoFall (this plus 0.5 m).
            /// </summary>
            public float ChuteRadius { get; set; } = 2.6f;
            /// <summary>
            /// ChuteBottomY and FloorY are tile-local heights; FloorY is where debris stops and
            /// where moved items are dropped.
            /// </summary>
            public float ChuteBottomY { get; set; } = -40f;
            public float FloorY { get; set; } = -35.5f;

            /// <summary>
            /// PreShake is the seconds of sag before the snap, and Swing is the seconds the groups
            /// take to reach Angle after it; both are measured on the clock that starts at s_t0.
            /// </summary>
            public float PreShake { get; set; } = 1.6f;
            public float Swing { get; set; } = 0.9f;
            /// <summary>
            /// Also measured from s_t0, so with the defaults players are teleported at 1.75 s, 0.15
            /// s after the snap at 1.6 s.
            /// </summary>
            public float WarpAt { get; set; } = 1.75f;
            /// <summary>
            /// Fall damage is ignored for this many seconds; when the box fires, the window starts
            /// after PreShake instead.
            /// </summary>
            public float NoFallSeconds { get; set; } = 20f;
            public List<string> SoundsStart { get; set; } = new List<string>();
            public List<string> SoundsSnap { get; set; } = new List<string>();
            public List<string> SoundsDebris { get; set; } = new List<string>();
            /// <summary>
            /// When false, the bioscan is the only way to fire the collapse.
            /// </summary>
            public bool TriggerByBox { get; set; } = true;

            // 바이오스캔 진행도
            public uint ScanPuzzle { get; set; } = 0;
            /// <summary>
            /// Tile-local spot for the puzzle built when ScanPuzzle is non-zero (zero means no
            /// scan); it is also the centre the pull draws the local player toward.
            /// </summary>
            public V3 ScanPos { get; set; } = new V3();
            public string ScanArea { get; set; } = "Area B";
            /// <summary>
            /// Fraction of bioscan progress (0 to 1) at which the creak sound plays and the
            /// pre-snap sag begins.
            /// </summary>
            public float ScanCreakAt { get; set; } = 0.9f;
            /// <summary>
            /// When empty, SoundsStart plays at the creak instead.
            /// </summary>
            public List<string> SoundsCreak { get; set; } = new List<string>();

            // 스캔 중인 사람 끌어당기기
            public float ScanPullAt { get; set; } = 1f;
            /// <summary>
            /// The pull only runs when ScanPullAt is below 0.999, so the default of 1 turns it off.
            /// A radius of 0.01 or less falls back to ChuteRadius.
            /// </summary>
            public float ScanPullRadius { get; set; } = 0f;
            /// <summary>
            /// The pull ring shrinks toward this radius (never wider than the start radius) while
            /// ScanPullSpeed caps the move in metres per second, with a floor of 1.
            /// </summary>
            public float ScanPullEndRadius { get; set; } = 0.6f;
            public float ScanPullSpeed { get; set; } = 12f;

            // 다리에서 떨어지면 제자리에 눕히기
            public FallLieDef FallLie { get; set; } = new FallLieDef();
            /// <summary>
            /// Fractions: the health ceiling as a share of max health, and the move speed factor.
            /// If both are 0.999 or more, Injure does nothing.
            /// </summary>
            public float AfterFallHealCap { get; set; } = 1f;
            public float AfterFallMoveSpeed { get; set; } = 1f;

            // 일어날 때 감염 지우기
            public bool ClearInfectionOnRise { get; set; } = true;
            /// <summary>
            /// Only the local human player gets the disinfection-pack effect; bots are cleared with
            /// no effect.
            /// </summary>
            public bool UseDisinfectionEffect { get; set; } = true;
            /// <summary>
            /// Seconds after warp before infection is cleared on a timer (minimum 1), on top of the
            /// clear done when the local player stands up.
            /// </summary>
            public float ClearInfectionFallback { get; set; } = 8f;

            // 감염을 지울 때 내 플레이어에게 내는 소리 (0 = 없음)
            public uint RiseSound { get; set; }

            public List<string> SoundsLand { get; set; } = new List<string>();
            public List<string> SoundsFall { get; set; } = new List<string>();
            /// <summary>
            /// Upper limit in seconds on the falling sound, with a floor of 0.5.
            /// </summary>
            public float FallSoundMax { get; set; } = 8f;

            // 착지 뒤 적 정리
            public float KillOutsideDelay { get; set; } = 5f;
            /// <summary>
            /// Enemies count as kept only in the main-layer zone with this alias and an area whose
            /// name contains KillKeepArea; an empty KillKeepArea matches any area of that zone. A
            /// KillOutsideDelay of zero or less turns the cleanup off.
            /// </summary>
            public int KillKeepZone { get; set; } = 14;
            public string KillKeepArea { get; set; } = "Area C";
            public bool StopWavesOnFall { get; set; } = true;
            /// <summary>
            /// Each ID is passed to LoopSound.StopSound at the snap.
            /// </summary>
            public List<uint> StopLoopSoundsOnFall { get; set; } = new List<uint>();

            // 다리가 끊어지는 순간 착지 구역의 적 제거
            public bool ClearKeepAreaOnFall { get; set; }

            // 위에 남은 큰 아이템을 착지점 옆으로
            public List<uint> FollowItemIDs { get; set; } = new List<uint>();
            /// <summary>
            /// A zero vector means no drop point is set and one is found near the chute floor; a
            /// FollowItemDelay of zero moves the items during warp itself.
            /// </summary>
            public V3 FollowItemDrop { get; set; } = new V3();
            public float FollowItemDelay { get; set; } = 0f;
            // ScanRequiredItemID = 스캔을 켤 때 필수 아이템으로 거는 아이템
            public uint ScanRequiredItemID { get; set; } = 0;
            /// <summary>
            /// When true, a listed item held by the local side may be moved too; items held by
            /// another person are always left in hand.
            /// </summary>
            public bool FollowCarried { get; set; }

            // 음성 대사
            public uint LandVoiceDialog { get; set; }
            /// <summary>
            /// Each voice line waits a random time between min and max; min is clamped to zero or
            /// more, and max is raised to min if it is smaller.
            /// </summary>
            public float LandVoiceDelayMin { get; set; } = 0.15f;
            public float LandVoiceDelayMax { get; set; } = 1.4f;
            public uint FallVoiceDialog { get; set; }
            public float FallVoiceDelayMin { get; set; }
            public float FallVoiceDelayMax { get; set; } = 0.35f;

            // 착지 뒤 인텔 / 보조 목표
            public string LandIntel { get; set; } = "";
            public float LandIntelDelay { get; set; } = 3f;
            public JsonElement LandSubObjectiveHeader { get; set; }
            /// <summary>
            /// Kept as raw JSON elements so any JSON shape is passed unchanged to
            /// AreaIntel.SetSubObjective.
            /// </summary>
            public JsonElement LandSubObjectiveText { get; set; }
            public float LandSubObjectiveDelay { get; set; } = 3f;

            public HudAmmoGlitch.Def AmmoGlitch { get; set; } = new HudAmmoGlitch.Def();
        }

        /// <summary>
        /// With Enabled false the lie-down camera sequence is skipped and the landing only applies
        /// the injury.
        /// </summary>
        private class FallLieDef
        {
            public bool Enabled { get; set; }
            /// <summary>
            /// Roll and Pitch are degrees added to the camera holder's rotation about local Z and X
            /// while lying; LieHeight is the camera's lowered offset height.
            /// </summary>
            public float Roll { get; set; } = 90f;
            public float Pitch { get; set; }
            public float LieHeight { get; set; } = 0.45f;
            /// <summary>
            /// Phase lengths in seconds; tilt and stand-up have a floor of 0.05 s when used.
            /// </summary>
            public float TiltSeconds { get; set; } = 0.6f;
            public float LieSeconds { get; set; } = 2.5f;
            public float StandUpSeconds { get; set; } = 1f;
        }

        /// <summary>
        /// Gives the ammo glitch settings to callers that may run before or without Setup: the
        /// loaded config if there is one, else a fresh read of the file with any error swallowed,
        /// else the defaults.
        /// </summary>
        internal static HudAmmoGlitch.Def GlitchDef()
        {
            if (s_cfg?.AmmoGlitch != null) return s_cfg.AmmoGlitch;
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var c = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                    if (c?.AmmoGlitch != null) return c.AmmoGlitch;
                }
            }
            catch { }
            return new HudAmmoGlitch.Def();
        }
        // ── config ──────────────────────────────────────────────────────
        private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
        };
        /// <summary>
        /// Event ID that the scan is tied to; it appears in the log lines here.
        /// </summary>
        public const uint SCAN_EVENT_ID = 8666u;
        /// <summary>
        /// Resolves to a WorldEventAnimControl folder beside the plugin DLL; if the directory can't
        /// be found, the path becomes relative to the working directory.
        /// </summary>
        private static string ConfigPath => Path.Combine(
            Path.GetDirectoryName(typeof(BridgeCollapse).Assembly.Location) ?? "",
            "WorldEventAnimControl", "BridgeCollapse.json");

        // ── state ───────────────────────────────────────────────────────
        private static Config s_cfg;
        private static Transform s_tile;
        private static bool s_armed;              // tile and groups found
        /// <summary>
        /// Set either by Fire (trigger box) or by ScanTick (scan finished); once set, Tick runs the
        /// collapse timeline instead of the trigger checks.
        /// </summary>
        private static bool s_fired;
        private static bool s_snapped;
        private static bool s_warped;
        /// <summary>
        /// Makes sure the debris landing sound plays only once, on the first piece that lands.
        /// </summary>
        private static bool s_debrisSound;
        /// <summary>
        /// Start of the collapse clock. ScanTick sets it PreShake seconds in the past so the snap
        /// happens at once.
        /// </summary>
        private static float s_t0;
        private static float s_noFallUntil;
        private static readonly List<Group> s_groups = new List<Group>();
        private static readonly List<Piece> s_debris = new List<Piece>();

        /// <summary>
        /// Base is the local rotation captured at Setup. Every frame sets Base times a fresh angle,
        /// so angles never build up across frames.
        /// </summary>
        private class Group { public Transform T; public GroupDef Def; public Quaternion Base; }
        /// <summary>
        /// Vel and the spin are set at the snap; Landed stops the motion and is also what disarming
        /// waits for.
        /// </summary>
        private class Piece { public Transform T; public Vector3 Vel; public Vector3 AngAxis; public float AngSpeed; public bool Landed; }

        private static ChainedPuzzles.ChainedPuzzleInstance s_scan;
        private static ChainedPuzzles.CP_Bioscan_Sync s_scanSync;
        private static bool s_scanStarted;
        private static bool s_creaked;
        private static float s_creakT0;
        /// <summary>
        /// Next time the bioscan state may be read; reads are throttled to one per 0.05 s.
        /// </summary>
        private static float s_scanNext;

        /// <summary>
        /// Order of the local camera sequence: None, then Falling after teleport, Lying on the
        /// ground, Rising while standing up, then None again.
        /// </summary>
        private enum FallPhase { None, Falling, Lying, Rising }
        private static FallPhase s_fall = FallPhase.None;
        private static float s_fallT0, s_phaseT0;
        private static Player.PlayerAgent s_fallPlayer;
        private static FPSCamera s_fallCam;
        /// <summary>
        /// Camera offset and holder rotation before the fall, restored when the sequence ends or
        /// aborts.
        /// </summary>
        private static Vector3 s_camOffset0;
        private static Quaternion s_holderRot0;

        /// <summary>
        /// Tells whether an enemy stands in the area to be kept. Any null node, zone or area, or
        /// any exception, counts as not kept.
        /// </summary>
        private static bool KeepEnemy(Enemies.EnemyAgent e)
        {
            try
            {
                AIGraph.AIG_CourseNode node = e.CourseNode;
                LG_Area area = node?.m_area;
                LG_Zone zone = node?.m_zone;
                if (zone == null || area == null) return false;
                return zone.Alias == s_cfg.KillKeepZone && zone.Layer != null && zone.Layer.m_type == LG_LayerType.MainLayer
                       && (string.IsNullOrEmpty(s_cfg.KillKeepArea) || area.gameObject.name.Contains(s_cfg.KillKeepArea));
            }
            catch { return false; }
        }

        /// <summary>
        /// Players are recorded by native pointer so each is disinfected at most once per level;
        /// Clear empties the set.
        /// </summary>
        private static readonly HashSet<IntPtr> s_disinfected = new HashSet<IntPtr>();

        private static readonly List<Enemies.EnemyAgent> s_killLeft = new List<Enemies.EnemyAgent>();
        private static readonly Queue<Enemies.EnemyAgent> s_killQueue = new Queue<Enemies.EnemyAgent>();
        /// <summary>
        /// Remote human players the host will cap once s_hostCapAt passes.
        /// </summary>
        private static readonly List<Player.PlayerAgent> s_fallenRemote = new List<Player.PlayerAgent>();

        /// <summary>
        /// Host-only time, 6 s after warp, from which InjuryTick picks up remote players and caps
        /// them; Tick also runs InjuryTick once it passes.
        /// </summary>
        private static float s_hostCapAt;
        private static GameData.PlayerDataBlock s_pd;
        private static float s_walk0, s_run0, s_air0, s_crouch0;
        private static bool s_speedTouched;
        private static bool s_scanItemsSet;
        /// <summary>
        /// Time for the delayed item move; zero means none is pending.
        /// </summary>
        private static float s_followAt;

        private static float s_pullU;       // 0..1
        private static bool s_pullOn;
        private static bool s_pullCaught;
        /// <summary>
        /// Eased copy of s_pullU that the pull actually uses, so the ring shrinks smoothly instead
        /// of in 0.05 s steps.
        /// </summary>
        private static float s_pullShown;

        private static bool s_attached;
        private static float s_clearAt;
        private static int s_capLogs;
        private static int s_noFallLogs;

        /// <summary>
        /// Reparents terminals that sit on a collapsing group so they tilt and fall with it. The
        /// flag is set before the work, so a failure is not retried until ClearScan; an empty group
        /// list returns before setting it, so a later call can still try.
        /// </summary>
        private static void AttachTerminals()
        {
            if (s_attached || s_groups.Count == 0) return;
            s_attached = true;
            try
            {
                var floor = Builder.CurrentFloor;
                if (floor == null) return;
                int attached = 0;
                foreach (LG_Zone zone in floor.allZones)
                {
                    // Only terminals of the main-layer zone with alias 14 are checked.
                    if (zone == null || zone.Alias != 14 || zone.Layer == null
                        || zone.Layer.m_type != LG_LayerType.MainLayer) continue;
                    if (zone.TerminalsSpawnedInZone == null) continue;
                    for (int i = 0; i < zone.TerminalsSpawnedInZone.Count; i++)
                    {
                        LG_ComputerTerminal term = zone.TerminalsSpawnedInZone[i];
                        if (term == null) continue;
                        Transform attach = term.transform;
                        Transform up = term.transform.parent;
                        // Climbs to the nearest "func:Terminal" ancestor so the whole terminal
                        // prefab moves; the climb stops at an area or geomorph, leaving the
                        // terminal itself as the part to move.
                        while (up != null)
                        {
                            if (up.GetComponent<LG_Area>() != null || up.GetComponent<LG_Geomorph>() != null) break;
                            if (up.name.Contains("func:Terminal")) { attach = up; break; }
                            up = up.parent;
                        }
                        // Casts 2.5 m down from half a metre above the terminal. RaycastAll does
                        // not sort hits by distance, so the first hit in array order that belongs
                        // to a group wins.
                        var downHits = Physics.RaycastAll(term.transform.position + Vector3.up * 0.5f, Vector3.down, 2.5f);
                        for (int h = 0; h < downHits.Length; h++)
                        {
                            RaycastHit hit = downHits[h];
                            if (hit.collider == null) continue;
                            Transform node = hit.collider.transform;
                            // Skips the terminal's own colliders so it is not counted as standing
                            // on itself.
                            if (node.IsChildOf(attach)) continue;
                            Group owner = null;
                            foreach (Group g in s_groups)
                            {
                                if (node.IsChildOf(g.T)) { owner = g; break; }
                            }
                            if (owner == null) continue;
                            // worldPositionStays keeps the terminal where it is; from then on
                            // group rotations carry it, and Snap turns off its colliders along
                            // with the group's.
                            attach.SetParent(owner.T, true);
                            attached++;
                            EntryPoint.L.LogInfo($"BRIDGE 터미널 '{term.PublicName}' ({term.transform.position.x:F1},{term.transform.position.y:F1},{term.transform.position.z:F1}) 이 무너지는 그룹 '{owner.Def.Name}' 에 붙음 - 다리와 같이 떨어짐");
                            break;
                        }
                    }
                }
                if (attached == 0) EntryPoint.L.LogInfo("BRIDGE 무너지는 구간 위에 터미널 없음");
            }
            catch (Exception e) { EntryPoint.L.LogWarning($"BRIDGE 터미널 붙이기 실패: {e.Message}"); }
        }

        // ── setup ───────────────────────────────────────────────────────
        public static void OnBuildDone()
        {
            // Drops any scan from an earlier level first. The config is read into a local copy, so
            // the puzzle is built even if Setup has not run; a ScanPuzzle of zero means no scan.
            ClearScan();
            try
            {
                if (!File.Exists(ConfigPath)) return;
                Config cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                if (cfg == null || cfg.ScanPuzzle == 0) return;
                Transform tile = null;
                foreach (LG_Geomorph geo in LevelObjects.Geomorphs())
                {
                    if (geo != null && geo.gameObject.name.Contains(cfg.Tile)) { tile = geo.transform; break; }
                }
                if (tile == null) return;
                LG_Area area = null;
                // Includes inactive children; the first area whose name contains ScanArea is used.
                foreach (LG_Area a in tile.GetComponentsInChildren<LG_Area>(true))
                {
                    if (a != null && a.gameObject.name.Contains(cfg.ScanArea)) { area = a; break; }
                }
                if (area == null)
                {
                    EntryPoint.L.LogWarning($"BRIDGE 스캔: 구역 '{cfg.ScanArea}' 없음 - 스캔 안 만듦");
                    return;
                }
                if (GameDataBlockBase<ChainedPuzzleDataBlock>.GetBlock(cfg.ScanPuzzle) == null)
                {
                    EntryPoint.L.LogWarning($"BRIDGE 스캔: ChainedPuzzleDataBlock {cfg.ScanPuzzle} 없음");
                    return;
                }
                // ScanPos is tile-local; the same world point is used for the puzzle and for every
                // bioscan core.
                Vector3 pos = tile.TransformPoint(cfg.ScanPos.V);
                ChainedPuzzles.ChainedPuzzleInstance scan = ChainedPuzzles.ChainedPuzzleManager.CreatePuzzleInstance(cfg.ScanPuzzle, area, pos, area.transform);
                if (scan == null)
                {
                    EntryPoint.L.LogWarning("BRIDGE 스캔: 퍼즐 생성 실패");
                    return;
                }
                int cores = 0;
                var list = scan.m_chainedPuzzleCores;
                if (list != null)
                {
                    for (int i = 0; i < list.Length; i++)
                    {
                        // Only bioscan cores are moved: each to the same point with identity
                        // rotation, with its stored position updated too.
                        ChainedPuzzles.CP_Bioscan_Core core = list[i]?.TryCast<ChainedPuzzles.CP_Bioscan_Core>();
                        if (core == null) continue;
                        core.transform.SetPositionAndRotation(pos, Quaternion.identity);
                        core.m_position = pos;
                        cores++;
                        // Progress is read from the sync component of the first core that has one;
                        // without it ScanTick never runs.
                        if (s_scanSync == null) s_scanSync = core.gameObject.GetComponent<ChainedPuzzles.CP_Bioscan_Sync>();
                    }
                }
                s_scan = scan;
                EntryPoint.L.LogInfo($"BRIDGE 스캔 준비: 퍼즐 {cfg.ScanPuzzle} 을 {pos} ({area.gameObject.name}) 에 만들어 둠 (스캔 {cores}개, 진행도 읽기 {(s_scanSync != null ? "가능" : "불가")}) - 이벤트 {SCAN_EVENT_ID} 로 켜짐");
            }
            catch (Exception x) { EntryPoint.L.LogError($"BRIDGE 스캔 준비 실패: {x}"); }
        }

        /// <summary>
        /// Resets only the scan, pull and terminal state; collapse state is reset by Clear.
        /// </summary>
        public static void ClearScan()
        {
            s_attached = false;
            s_scanItemsSet = false;
            s_followAt = 0f;
            s_scan = null; s_scanSync = null; s_scanStarted = s_creaked = false; s_pullOn = s_pullCaught = false; s_pullU = s_pullShown = 0f;
        }

        /// <summary>
        /// Disabling stops ScanTick on every machine, but only the host deactivates the puzzle.
        /// Enabling drops the area markers, attaches terminals and sets required items, all before
        /// the host activates the puzzle.
        /// </summary>
        public static void OnScanEvent(GameData.WardenObjectiveEventData e)
        {
            try
            {
                if (s_scan == null) { EntryPoint.L.LogWarning($"BRIDGE 이벤트 {SCAN_EVENT_ID}: 스캔이 없음 (BridgeCollapse.json ScanPuzzle 확인)"); return; }
                if (!e.Enabled)
                {
                    s_scanStarted = false;
                    if (SNet.IsMaster) s_scan.AttemptInteract(ChainedPuzzles.eChainedPuzzleInteraction.Deactivate);
                    EntryPoint.L.LogInfo("BRIDGE 스캔 끔");
                    return;
                }
                s_scanStarted = true;
                AreaIntel.DropMarkers("bridge");
                AttachTerminals();
                SetScanItems();
                if (SNet.IsMaster) s_scan.AttemptInteract(ChainedPuzzles.eChainedPuzzleInteraction.Activate);
                EntryPoint.L.LogInfo($"BRIDGE 스캔 켬 (호스트 {SNet.IsMaster})");
            }
            catch (Exception x) { EntryPoint.L.LogError($"BRIDGE 스캔 이벤트 실패: {x}"); }
        }

        private static void SetScanItems()
        {
            // Returns without marking done when Setup has not loaded the config yet or no item is
            // found, so a later enable event tries again.
            if (s_scanItemsSet || s_cfg == null || s_cfg.ScanRequiredItemID == 0 || s_scan == null) return;
            try
            {
                var items = new List<iWardenObjectiveItem>();
                var names = new List<string>();
                foreach (CarryItemPickup_Core core in ItemPlace.FindAll(s_cfg.ScanRequiredItemID))
                {
                    iWardenObjectiveItem wi = core.TryCast<iWardenObjectiveItem>();
                    if (wi == null) continue;
                    items.Add(wi);
                    // Falls back to the object name when the public name can't be read.
                    try { names.Add(wi.PublicName); } catch { names.Add(core.name); }
                }
                if (items.Count == 0)
                {
                    EntryPoint.L.LogWarning($"BRIDGE 스캔 필수 아이템 {s_cfg.ScanRequiredItemID} 가 레벨에 없음 - 필수 아이템 없이 켬");
                    return;
                }
                s_scan.AddRequiredItems(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<iWardenObjectiveItem>(items.ToArray()));
                s_scanItemsSet = true;
                EntryPoint.L.LogInfo($"BRIDGE 스캔 필수 아이템 {items.Count}개: {string.Join(", ", names)}");
            }
            catch (Exception x) { EntryPoint.L.LogError($"BRIDGE 스캔 필수 아이템 설정 실패: {x.Message}"); }
        }

        /// <summary>
        /// Runs every frame while the scan is on and not yet fired. The sag animation runs each
        /// frame after the creak, while the bioscan state is polled every 0.05 s.
        /// </summary>
        private static void ScanTick()
        {
            if (s_scan == null || !s_scanStarted || s_scanSync == null) return;

            // u rises from 0 to 1 over PreShake seconds after the creak; the 0.1 s floor avoids
            // dividing by zero.
            if (s_creaked) AnimatePre(Mathf.Clamp01((Time.time - s_creakT0) / Mathf.Max(0.1f, s_cfg.PreShake)));

            if (Time.time < s_scanNext) return;
            s_scanNext = Time.time + 0.05f;
            var st = s_scanSync.GetCurrentState();

            // Fires once, the first time progress reaches ScanCreakAt while scanning.
            if (!s_creaked && st.status == ChainedPuzzles.eBioscanStatus.Scanning && st.progress >= s_cfg.ScanCreakAt)
            {
                s_creaked = true;
                s_creakT0 = Time.time;
                Sounds(s_cfg.SoundsCreak.Count > 0 ? s_cfg.SoundsCreak : s_cfg.SoundsStart, World(s_cfg.ChuteTop.V));
                Shake(1.6f, 1.3f, 14f);
                EntryPoint.L.LogInfo($"BRIDGE 스캔 {st.progress * 100f:F0}% - 삐걱임");
            }

            if (s_cfg.ScanPullAt < 0.999f && st.status == ChainedPuzzles.eBioscanStatus.Scanning && st.progress >= s_cfg.ScanPullAt)
            {
                if (!s_pullOn) { s_pullOn = true; s_pullShown = 0f; EntryPoint.L.LogInfo($"BRIDGE 스캔 {st.progress * 100f:F0}% - 스캔 안 사람을 배기관 가운데로 끌어당기기 시작"); }
                // Maps progress between ScanPullAt and 1 onto 0 to 1; for example ScanPullAt 0.5
                // and progress 0.75 give 0.5.
                s_pullU = Mathf.Clamp01((st.progress - s_cfg.ScanPullAt) / Mathf.Max(0.001f, 1f - s_cfg.ScanPullAt));
            }

            // Progress of 0.999 is treated as done, so the collapse still fires if the Finished
            // status is missed between polls.
            if (st.status == ChainedPuzzles.eBioscanStatus.Finished || st.progress >= 0.999f)
            {
                if (s_pullOn) s_pullU = 1f;
                s_fired = true;
                // Back-dating the clock by PreShake means the next Animate starts at the sag end
                // and Snap runs on the next frame. The no-fall window starts now, without the
                // PreShake added in Fire.
                s_t0 = Time.time - s_cfg.PreShake;
                s_noFallUntil = Time.time + s_cfg.NoFallSeconds;
                EntryPoint.L.LogInfo("BRIDGE 스캔 완료 - 바로 붕괴");
            }
        }

        /// <summary>
        /// Draws only the local living player, and only in the horizontal plane, toward the scan
        /// centre.
        /// </summary>
        private static void PullTick()
        {
            if (!PlayerManager.TryGetLocalPlayerAgent(out PlayerAgent me) || me == null || !me.Alive
                || me.PlayerCharacterController == null) return;

            float stop = s_cfg.ScanPullRadius > 0.01f ? s_cfg.ScanPullRadius : s_cfg.ChuteRadius;
            Vector3 center = World(s_cfg.ScanPos.V);
            Vector3 toMe = me.Position - center;
            float dy = toMe.y;
            toMe.y = 0f;
            float d = toMe.magnitude;

            if (!s_pullCaught)
            {
                // The player is caught once, when within 0.3 m beyond the stop radius and 3 m
                // vertically; after that the pull keeps going wherever they move.
                if (d > stop + 0.30f || Mathf.Abs(dy) > 3f) return;
                s_pullCaught = true;
                EntryPoint.L.LogInfo($"BRIDGE 끌어당김: 내 플레이어 잡힘 (가운데에서 {d:F1} m)");
            }

            // The eased value moves at 4 units per second toward s_pullU, so a full shrink takes
            // at least a quarter second.
            s_pullShown = Mathf.MoveTowards(s_pullShown, s_pullU, Time.deltaTime * 4f);
            // The target radius shrinks from stop toward the end radius; with stop 2.6, end 0.6
            // and 0.5 eased, the target is 1.6 m.
            float targetStop = Mathf.Lerp(stop, Mathf.Min(stop, s_cfg.ScanPullEndRadius), s_pullShown);
            if (d <= targetStop || d < 0.01f) return;

            // Moves by at most ScanPullSpeed times the frame time and never past the target ring.
            float pulled = Mathf.Min(d - targetStop, Mathf.Max(1f, s_cfg.ScanPullSpeed) * Time.deltaTime);
            me.PlayerCharacterController.Move(-toMe / d * pulled);
        }

        /// <summary>
        /// Same curve as the pre-snap part of Animate, with u given by the caller: a squared sag in
        /// the sign of Angle plus two sine wobbles whose size grows with u (up to 0.35 and 0.25
        /// degrees).
        /// </summary>
        private static void AnimatePre(float u)
        {
            float now = Time.time;
            foreach (Group g in s_groups)
            {
                float deg = Mathf.Sign(g.Def.Angle) * g.Def.Sag * u * u
                            + Mathf.Sin(now * 41f) * 0.35f * u
                            + Mathf.Sin(now * 23f + 1.3f) * 0.25f * u;
                g.T.localRotation = g.Base * Quaternion.AngleAxis(deg, Vector3.forward);
            }
        }

        public static void Setup()
        {
            // Clear runs first so nothing from an earlier level remains. The config is stored in
            // s_cfg, which SetScanItems and Tick read; if the tile is missing, s_tile stays null
            // and Tick does nothing for the level.
            Clear();
            try
            {
                if (!File.Exists(ConfigPath)) return;
                s_cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                if (s_cfg == null) return;
                foreach (LG_Geomorph geo in LevelObjects.Geomorphs())
                {
                    if (geo != null && geo.gameObject.name.Contains(s_cfg.Tile)) { s_tile = geo.transform; break; }
                }
                if (s_tile == null)
                {
                    EntryPoint.L.LogInfo($"BRIDGE 타일 '{s_cfg.Tile}' 없음 (이 레벨 아님)");
                    return;
                }

                int blocks = 0;
                var rails = new List<BoxCollider>();
                foreach (BoxCollider bc in s_tile.GetComponentsInChildren<BoxCollider>(true))
                {
                    // Turns on every box collider under the tile whose object name starts with
                    // navLinkBlock, including those on inactive objects.
                    if (bc == null || !bc.gameObject.name.StartsWith("navLinkBlock")) continue;
                    bc.enabled = true;
                    blocks++;
                    if (bc.gameObject.name.StartsWith("navLinkBlockRail_")) rails.Add(bc);
                }
                int trimmed = 0;
                // A failed trim is logged and the rest of setup goes on.
                try { trimmed = TrimRailBlockers(rails, s_cfg.RailBlockTopCut); }
                catch (Exception e) { EntryPoint.L.LogWarning($"BRIDGE 난간 막이 자르기 실패: {e.Message}"); }
                EntryPoint.L.LogInfo($"BRIDGE nav link 플레이어 차단벽 {blocks}개 켬 (경사 난간 막이 {rails.Count}개 중 2층 발판에 닿는 {trimmed}개는 윗끝 {s_cfg.RailBlockTopCut:0.##} m 잘라냄)");

                foreach (GroupDef def in s_cfg.Groups)
                {
                    // A group whose name isn't found is logged and left out; the others still
                    // animate.
                    Transform t = FindDeep(s_tile, def.Name);
                    if (t == null)
                    {
                        EntryPoint.L.LogWarning($"BRIDGE 그룹 '{def.Name}' 없음");
                        continue;
                    }
                    s_groups.Add(new Group { T = t, Def = def, Base = t.localRotation });
                }

                Transform debris = FindDeep(s_tile, s_cfg.Debris);
                if (debris != null)
                {
                    for (int i = 0; i < debris.childCount; i++)
                        s_debris.Add(new Piece { T = debris.GetChild(i) });
                }

                // The collapse is armed only when at least one group was found; debris alone isn't
                // enough.
                s_armed = s_groups.Count > 0;
                EntryPoint.L.LogInfo($"BRIDGE 준비: 타일 '{s_tile.name}', 그룹 {s_groups.Count} ({string.Join(", ", s_groups.ConvertAll(g => $"{g.Def.Name} 자식 {g.T.childCount}"))}), 파편 {s_debris.Count}");
            }
            catch (Exception e) { EntryPoint.L.LogError($"BRIDGE 설정 실패: {e}"); }
        }

        /// <summary>
        /// Resets collapse, fall, injury, voice and cleanup state. EndFall(true) restores the
        /// camera and movement if a sequence was running, and SpeedScale(1) removes the speed
        /// change. Scan state and s_cfg are left as they are.
        /// </summary>
        public static void Clear()
        {
            s_groups.Clear();
            s_debris.Clear();
            s_tile = null;
            s_armed = s_fired = s_snapped = s_warped = s_debrisSound = false;
            s_noFallUntil = 0f;
            s_noFallLogs = 0;
            EndFall(true);
            s_fallen.Clear();
            s_fallenRemote.Clear();
            s_hostCapAt = 0f;
            s_injured = false;
            SpeedScale(1f);
            s_pd = null;
            s_speedTouched = false;
            InjuryHud.Clear();
            s_capLogs = 0;
            s_voiceLater.Clear();
            s_killAt = s_killFallbackAt = 0f;
            s_killDone = false;
            s_killLeft.Clear();
            s_killQueue.Clear();
            s_disinfected.Clear();
            s_clearAt = 0f;
        }

        /// <summary>
        /// Clears infection for players this machine controls: the local player, and bots when
        /// hosting. It can be called twice (the timer after warp and standing up) because
        /// s_disinfected lets each player through only once.
        /// </summary>
        private static void ClearInfection(string why)
        {
            if (s_cfg == null || !s_cfg.ClearInfectionOnRise) return;
            bool localCleared = false;
            var all = PlayerManager.PlayerAgentsInLevel;
            for (int i = 0; i < all.Count; i++)
            {
                Player.PlayerAgent p = all[i];
                if (p == null || p.Owner == null || !p.Alive) continue;
                if (!(p.Owner.IsLocal || (p.Owner.IsBot && SNet.IsMaster))) continue;
                // The local human is skipped during the camera sequence, so the timer can't clear
                // them mid-lie; the stand-up call comes after EndFall has set the phase to None.
                if (s_fall != FallPhase.None && p.Owner.IsLocal && !p.Owner.IsBot) continue;
                // The pointer is recorded before the infection call, so a player whose clear
                // throws is not tried again.
                if (!s_disinfected.Add(p.Pointer)) continue;
                Dam_PlayerDamageBase dam = p.Damage;
                if (dam == null) continue;
                float before = 0f;
                try { before = dam.Infection; } catch { }
                pInfectionEffect fx = p.Owner.IsLocal && !p.Owner.IsBot && s_cfg.UseDisinfectionEffect
                    ? pInfectionEffect.DesinfectionPack
                    : pInfectionEffect.None;
                try
                {
                    // Set mode with amount 0 puts infection straight to zero whatever its current
                    // value.
                    dam.ModifyInfection(new pInfection { amount = 0f, mode = pInfectionMode.Set, effect = fx }, true, true);
                }
                catch (Exception e)
                {
                    EntryPoint.L.LogWarning($"BRIDGE '{p.PlayerName}' 감염 지우기 실패: {e.Message}");
                    continue;
                }
                if (p.Owner.IsLocal && !p.Owner.IsBot) localCleared = true;
                EntryPoint.L.LogInfo($"BRIDGE '{p.PlayerName}' 감염 {before * 100f:F0}% -> 0% ({why}){(p.Owner.IsBot ? " (봇)" : "")}");
            }
            if (localCleared && s_cfg.RiseSound != 0u)
            {
                try
                {
                    if (PlayerManager.TryGetLocalPlayerAgent(out Player.PlayerAgent me) && me != null)
                    {
                        Vector3 at = me.EyePosition;
                        new CellSoundPlayer(at).Post(s_cfg.RiseSound, at);
                    }
                }
                catch (Exception e) { EntryPoint.L.LogWarning($"BRIDGE 주사기 소리 실패: {e.Message}"); }
            }
        }

        /// <summary>
        /// Returns the world height of the rail's upper end, measured at the bottom face of the
        /// box. If the box's forward axis points down, the -Z end is higher, so sign picks that
        /// end.
        /// </summary>
        private static float RailHiY(BoxCollider bc, out float sign)
        {
            Transform t = bc.transform;
            sign = t.forward.y < 0f ? -1f : 1f;
            return t.TransformPoint(bc.center + new Vector3(0f, -bc.size.y * 0.5f, sign * bc.size.z * 0.5f)).y;
        }

        /// <summary>
        /// Trims the tops of the rail blockers whose upper end is within 0.3 m of the highest one.
        /// Boxes shorter than 2.2 m, or that would be left under 0.5 m, are left whole.
        /// </summary>
        private static int TrimRailBlockers(List<BoxCollider> rails, float cut)
        {
            if (cut <= 0.01f || rails.Count == 0) return 0;
            float top = float.MinValue;
            foreach (BoxCollider bc in rails) top = Mathf.Max(top, RailHiY(bc, out _));
            int n = 0;
            foreach (BoxCollider bc in rails)
            {
                if (RailHiY(bc, out float sign) < top - 0.3f) continue;
                Vector3 size = bc.size;
                if (size.z < 2.2f || size.z - cut < 0.5f) continue;
                Vector3 c = bc.center;
                bc.size = new Vector3(size.x, size.y, size.z - cut);
                // Shrinking by cut and shifting the centre by half of it keeps the lower end
                // fixed; for example size.z 3 and cut 0.65 with sign 1 give length 2.35 and centre
                // -0.325, so the lower end stays at -1.5 and the upper end moves from 1.5 to 0.85.
                bc.center = new Vector3(c.x, c.y, c.z - sign * cut * 0.5f);
                n++;
            }
            return n;
        }

        /// <summary>
        /// Depth-first search by exact name, root included; the first match in child order wins.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform r = FindDeep(t.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }

        /// <summary>
        /// Both helpers need s_tile, which every caller checks first through Tick or NoFall.
        /// </summary>
        private static Vector3 Local(Vector3 world) => s_tile.InverseTransformPoint(world);
        private static Vector3 World(Vector3 local) => s_tile.TransformPoint(local);

        /// <summary>
        /// Inclusive on all six faces, comparing a tile-local point with a tile-local box.
        /// </summary>
        private static bool In(Vector3 p, V3 a, V3 b)
        {
            return p.x >= a.x && p.x <= b.x && p.y >= a.y && p.y <= b.y && p.z >= a.z && p.z <= b.z;
        }

        // ── tick ────────────────────────────────────────────────────────
        internal static void Tick()
        {
            // Two separate stages. The first runs the scheduled follow-ups even after the collapse
            // is disarmed, and an error there aborts the camera sequence. The second runs the
            // trigger and collapse timeline only while armed, and an error there disarms it.
            if (s_tile == null || s_cfg == null) return;
            try
            {
                if (s_fall != FallPhase.None) FallTick();
                // The host runs InjuryTick once s_hostCapAt passes even if it was not injured
                // itself, so it can cap other players.
                if (s_injured || (s_hostCapAt > 0f && Time.time >= s_hostCapAt)) InjuryTick();
                if (s_voiceLater.Count > 0) VoiceTick();
                if (s_snapped) KillTick(Time.time);
                if (s_followAt > 0f && Time.time >= s_followAt)
                {
                    s_followAt = 0f;
                    FollowItems();
                }
                if (s_clearAt > 0f && Time.time >= s_clearAt)
                {
                    s_clearAt = 0f;
                    ClearInfection("낙하 뒤 시간");
                }
            }
            catch (Exception e)
            {
                EntryPoint.L.LogError($"BRIDGE 낙하 연출 실패: {e}");
                EndFall(true);
            }

            if (!s_armed) return;
            try
            {
                // The pull stops at warp, since the teleport takes the caught player away.
                if (s_pullOn && !s_warped) PullTick();
                if (!s_fired)
                {
                    if (s_cfg.TriggerByBox)
                    {
                        var all = PlayerManager.PlayerAgentsInLevel;
                        for (int i = 0; i < all.Count; i++)
                        {
                            Player.PlayerAgent p = all[i];
                            if (p == null || !p.Alive) continue;
                            if (In(Local(p.Position), s_cfg.TriggerMin, s_cfg.TriggerMax))
                            {
                                Fire(p.PlayerName);
                                break;
                            }
                        }
                    }
                    // The scan is only polled on frames when the box did not fire.
                    if (!s_fired) ScanTick();
                    return;
                }
                float t = Time.time - s_t0;
                Animate(t);
                if (!s_snapped && t >= s_cfg.PreShake) Snap();
                if (!s_warped && t >= s_cfg.WarpAt) Warp();
                UpdateDebris(t);
                // Disarms once the timeline passes PreShake plus Swing plus 12 s (14.5 s with the
                // defaults) and every piece has landed; an empty debris list counts as all landed.
                // The groups keep their last rotation.
                if (t > s_cfg.PreShake + s_cfg.Swing + 12f && s_debris.TrueForAll(d => d.Landed))
                    s_armed = false;
            }
            catch (Exception e)
            {
                EntryPoint.L.LogError($"BRIDGE 실패: {e}");
                s_armed = false;
            }
        }

        /// <summary>
        /// The no-fall window covers the whole pre-shake plus NoFallSeconds after it; with the
        /// defaults that is 21.6 s from now.
        /// </summary>
        private static void Fire(string who)
        {
            s_fired = true;
            s_t0 = Time.time;
            s_noFallUntil = Time.time + s_cfg.PreShake + s_cfg.NoFallSeconds;
            EntryPoint.L.LogInfo($"BRIDGE 붕괴 시작 ('{who}' 이(가) 트리거 진입)");
            Sounds(s_cfg.SoundsStart, World(s_cfg.ChuteTop.V));
            Shake(s_cfg.PreShake + 0.3f, 1.5f, 14f);
        }

        /// <summary>
        /// Sets each group's angle about its local Z for time t since s_t0. If PreShake or Swing is
        /// zero, the branch that would divide by it is never reached.
        /// </summary>
        private static void Animate(float t)
        {
            foreach (Group g in s_groups)
            {
                float sign = Mathf.Sign(g.Def.Angle);
                float deg;
                if (t < s_cfg.PreShake)
                {
                    float u = t / s_cfg.PreShake;
                    deg = sign * g.Def.Sag * u * u + Mathf.Sin(t * 41f) * 0.35f * u + Mathf.Sin(t * 23f + 1.3f) * 0.25f * u;
                }
                else
                {
                    float s = t - s_cfg.PreShake;
                    float sag = sign * g.Def.Sag;
                    if (s < s_cfg.Swing)
                    {
                        float u = s / s_cfg.Swing;
                        // Squared ease from the sag angle to Angle, slow at first and fast at the
                        // end.
                        deg = Mathf.Lerp(sag, g.Def.Angle, u * u);
                    }
                    else
                    {
                        float r = s - s_cfg.Swing;
                        // Settles as a damped wobble around Angle: 9% of Angle decaying by
                        // e^(-3.5r) at 13 rad/s. With Angle 30 and r = 0.12, about 28.2 degrees.
                        deg = g.Def.Angle - g.Def.Angle * 0.09f * Mathf.Exp(-3.5f * r) * Mathf.Sin(r * 13f);
                    }
                }
                g.T.localRotation = g.Base * Quaternion.AngleAxis(deg, Vector3.forward);
            }
        }

        /// <summary>
        /// Runs once at t = PreShake. It resets the enemy cleanup, stops waves and loop sounds,
        /// turns off every collider under the groups and debris so players and items fall, sets the
        /// debris velocities, then plays the snap sound and shake.
        /// </summary>
        private static void Snap()
        {
            s_snapped = true;
            s_killDone = false;
            s_killAt = 0f;
            s_killLeft.Clear();
            s_killQueue.Clear();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            double msStop = 0d, msSound = 0d, msColliders = 0d;

            if (s_cfg.StopWavesOnFall)
            {
                try
                {
                    // A one-event list of type StopEnemyWaves with no trigger and no delay, run at
                    // once through the objective manager.
                    var ev = new WardenObjectiveEventData();
                    ev.Type = eWardenObjectiveEventType.StopEnemyWaves;
                    ev.Trigger = eWardenObjectiveEventTrigger.None;
                    ev.Delay = 0f;
                    var evs = new Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData>();
                    evs.Add(ev);
                    WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(evs, eWardenObjectiveEventTrigger.None, true, 0f,
                        (Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<eWardenObjectiveEventType>)null);
                    EntryPoint.L.LogInfo("BRIDGE 끊어짐 - 웨이브 전부 멈춤 (이벤트 10)");
                }
                catch (Exception e) { EntryPoint.L.LogWarning($"BRIDGE 웨이브 멈춤 실패: {e.Message}"); }
            }
            if (s_cfg.StopLoopSoundsOnFall != null)
            {
                foreach (uint id in s_cfg.StopLoopSoundsOnFall)
                {
                    try
                    {
                        LoopSound.StopSound(id);
                        EntryPoint.L.LogInfo($"BRIDGE 끊어짐 - 반복 소리 {id} 정지");
                    }
                    catch (Exception e) { EntryPoint.L.LogWarning($"BRIDGE 반복 소리 {id} 정지 실패: {e.Message}"); }
                }
            }
            msStop = sw.Elapsed.TotalMilliseconds;
            sw.Restart();

            // A fallback so enemy cleanup still starts 15 s after the snap when no local landing
            // sets s_killAt.
            s_killFallbackAt = s_cfg.KillOutsideDelay > 0f ? Time.time + 15f : 0f;
            int off = 0;
            foreach (Group g in s_groups)
            {
                foreach (Collider c in g.T.GetComponentsInChildren<Collider>(true))
                {
                    // Includes colliders of terminals reparented by AttachTerminals, since they
                    // are now children of the group.
                    c.enabled = false;
                    off++;
                }
            }
            // The fixed seed makes the tile-local launch velocities the same on every run: x and z
            // in -2 to 2, y in 0 to 2.5. The spin axis comes from Unity's random and differs.
            var rng = new System.Random(1717);
            foreach (Piece p in s_debris)
            {
                // Missing pieces are marked landed so the disarm check can still pass.
                if (p.T == null) { p.Landed = true; continue; }
                foreach (Collider c in p.T.GetComponentsInChildren<Collider>(true))
                {
                    c.enabled = false;
                    off++;
                }
                p.Vel = s_tile.TransformDirection(new Vector3((float)(rng.NextDouble() * 4d - 2d), (float)(rng.NextDouble() * 2.5), (float)(rng.NextDouble() * 4d - 2d)));
                p.AngAxis = UnityEngine.Random.onUnitSphere;
                p.AngSpeed = 120f + (float)rng.NextDouble() * 360f;
            }
            msColliders = sw.Elapsed.TotalMilliseconds;
            sw.Restart();

            Sounds(s_cfg.SoundsSnap, World(s_cfg.ChuteTop.V));
            Shake(2.8f, 9f, 22f);
            msSound = sw.Elapsed.TotalMilliseconds;

            EntryPoint.L.LogInfo($"BRIDGE 끊어짐: 충돌체 {off}개 끔, 파편 {s_debris.Count}");
            EntryPoint.L.LogInfo($"BRIDGE 끊어짐 시간: 웨이브 멈춤·반복 소리 정지 {msStop:F1} ms, 충돌체 끄기 {msColliders:F1} ms, 소리·흔들림 {msSound:F1} ms");
        }

        /// <summary>
        /// Simple per-frame Euler steps of gravity, position and spin; a piece stops and is marked
        /// landed when it reaches the tile-local FloorY height.
        /// </summary>
        private static void UpdateDebris(float t)
        {
            if (!s_snapped) return;
            float dt = Time.deltaTime;
            float floorY = World(new Vector3(0f, s_cfg.FloorY, 0f)).y;
            foreach (Piece p in s_debris)
            {
                if (p.Landed || p.T == null) continue;
                p.Vel += Physics.gravity * dt;
                p.T.position += p.Vel * dt;
                p.T.rotation = Quaternion.AngleAxis(p.AngSpeed * dt, p.AngAxis) * p.T.rotation;
                if (p.T.position.y <= floorY)
                {
                    p.T.position = new Vector3(p.T.position.x, floorY, p.T.position.z);
                    p.Landed = true;
                    if (!s_debrisSound)
                    {
                        s_debrisSound = true;
                        Sounds(s_cfg.SoundsDebris, p.T.position);
                    }
                }
            }
        }

        /// <summary>
        /// Runs once at WarpAt. Players this machine controls who are on the bridge, or the local
        /// player caught by the pull, are teleported to the chute top; the host also notes remote
        /// humans on the bridge for health caps.
        /// </summary>
        private static void Warp()
        {
            s_warped = true;
            ExitScanS.Off("다리 붕괴");
            var all = PlayerManager.PlayerAgentsInLevel;
            int moved = 0;
            for (int i = 0; i < all.Count; i++)
            {
                Player.PlayerAgent p = all[i];
                if (p == null || p.Owner == null || !p.Alive) continue;
                bool mine = p.Owner.IsLocal || (p.Owner.IsBot && SNet.IsMaster);
                Vector3 lp = Local(p.Position);
                if (!mine)
                {
                    if (SNet.IsMaster && !p.Owner.IsBot && In(lp, s_cfg.BridgeMin, s_cfg.BridgeMax) && !s_fallenRemote.Contains(p))
                    {
                        s_fallenRemote.Add(p);
                        EntryPoint.L.LogInfo($"BRIDGE '{p.PlayerName}' (다른 사람) 다리 위 - 착지 뒤 체력 한도는 방장이 걸어 줌");
                    }
                    continue;
                }
                if (!((s_pullCaught && p.Owner.IsLocal && !p.Owner.IsBot) || In(lp, s_cfg.BridgeMin, s_cfg.BridgeMax))) continue;

                // Random scatter in a disc of radius min(1, 0.4 × ChuteRadius); the default 2.6
                // gives 1.04, which is capped to 1 m.
                Vector2 r = UnityEngine.Random.insideUnitCircle * Mathf.Min(1f, s_cfg.ChuteRadius * 0.4f);
                Vector3 to = World(s_cfg.ChuteTop.V + new Vector3(r.x, 0f, r.y));
                p.TeleportTo(to);
                moved++;
                s_fallen.Add(p);
                // Only the local human gets the camera sequence; bots are teleported and added to
                // s_fallen only.
                if (p.Owner.IsLocal && !p.Owner.IsBot) StartFall(p);
                bool voice = s_cfg.FallVoiceDialog != 0u;
                if (voice)
                {
                    float dMin = Mathf.Max(0f, s_cfg.FallVoiceDelayMin);
                    float dMax = Mathf.Max(dMin, s_cfg.FallVoiceDelayMax);
                    s_voiceLater.Add((Time.time + UnityEngine.Random.Range(dMin, dMax), p, s_cfg.FallVoiceDialog));
                }
                EntryPoint.L.LogInfo($"BRIDGE '{p.PlayerName}' 다리 위 ({lp.x:F1},{lp.y:F1},{lp.z:F1}) -> 배기관 입구로{(p.Owner.IsBot ? " (봇)" : "")}{(voice ? $", 비명 대사 {s_cfg.FallVoiceDialog} 예약" : "")}");
            }
            if (moved == 0) EntryPoint.L.LogInfo("BRIDGE 다리 위에 있던 내 플레이어/봇 없음");

            // Item moves, landing-area clearing and remote health caps are host-only; the
            // infection timer is set on every machine.
            if (SNet.IsMaster)
            {
                if (s_cfg.FollowItemDelay > 0f) s_followAt = Time.time + s_cfg.FollowItemDelay;
                else FollowItems();
            }
            if (SNet.IsMaster && s_cfg.ClearKeepAreaOnFall) ClearKeepArea();
            if (SNet.IsMaster) s_hostCapAt = Time.time + 6f;
            if (s_cfg.ClearInfectionOnRise) s_clearAt = Time.time + Mathf.Max(1f, s_cfg.ClearInfectionFallback);
        }

        /// <summary>
        /// If the sequence is off or the camera has no holder, only the injury is applied.
        /// Otherwise it stores the camera state for restoring, lowers the camera to LieHeight and
        /// starts the falling sound.
        /// </summary>
        private static void StartFall(Player.PlayerAgent p)
        {
            try
            {
                FallLieDef lie = s_cfg.FallLie;
                if (lie == null || !lie.Enabled) { Injure(); return; }
                FPSCamera cam = p.FPSCamera;
                if (cam == null || cam.HolderTransform == null) { Injure(); return; }
                s_fallPlayer = p;
                s_fallCam = cam;
                s_fall = FallPhase.Falling;
                s_fallT0 = s_phaseT0 = Time.time;
                s_camOffset0 = cam.m_posOffsetTarget;
                s_holderRot0 = cam.HolderTransform.localRotation;
                cam.SetNewPosOffset(new Vector3(s_camOffset0.x, lie.LieHeight, s_camOffset0.z));
                FallSoundStart(s_fallPlayer);
                EntryPoint.L.LogInfo($"BRIDGE 낙하 연출 시작 (카메라 높이 {s_camOffset0.y:F2} -> {lie.LieHeight:F2}, 기울기 {lie.Roll:F0}도)");
            }
            catch (Exception e)
            {
                EntryPoint.L.LogError($"BRIDGE 낙하 연출 시작 실패: {e}");
                // On error the camera is restored and the injury is still applied.
                EndFall(true);
                Injure();
            }
        }

        /// <summary>
        /// Runs each frame during the sequence; a missing player, setting or camera holder ends it
        /// as an abort.
        /// </summary>
        private static void FallTick()
        {
            PlayerAgent p = s_fallPlayer;
            FallLieDef lie = s_cfg.FallLie;
            if (p == null || lie == null) { EndFall(true); return; }
            FPSCamera cam = p.FPSCamera;
            Transform holder = cam != null ? cam.HolderTransform : null;
            if (holder == null) { EndFall(true); return; }
            float now = Time.time;
            FallSoundFollow(p, now);

            // Being downed ends the sequence at once with the camera and movement restored. If
            // this happened before landing, the landing work runs here, since the Lying switch
            // never will.
            if (p.Locomotion != null && p.Locomotion.m_currentStateEnum == Player.PlayerLocomotion.PLOC_State.Downed)
            {
                EntryPoint.L.LogInfo("BRIDGE 낙하 연출 중 다운됨 - 연출 중단");
                bool wasFalling = s_fall == FallPhase.Falling;
                s_fall = FallPhase.None;
                s_fallPlayer = null;
                s_fallCam = null;
                FallSoundStop("다운");
                try { holder.localRotation = s_holderRot0; cam.SetNewPosOffset(s_camOffset0); } catch { }
                try { cam.PlayerMoveEnabled = true; } catch { }
                if (wasFalling) { Injure(); Landed(p); }
                SpeedScale(s_injured ? s_cfg.AfterFallMoveSpeed : 1f);
                return;
            }

            // Lying rotation: the configured pitch (X) and roll (Z) on top of the holder's
            // rotation before the fall.
            Quaternion rollq = s_holderRot0 * Quaternion.Euler(lie.Pitch, 0f, lie.Roll);

            // Before Rising, the lowered offset is put back whenever the camera's target moves
            // more than 0.01 m from LieHeight.
            if (s_fall != FallPhase.Rising
                && Mathf.Abs(cam.m_posOffsetTarget.y - lie.LieHeight) > 0.01f)
                cam.SetNewPosOffset(new Vector3(s_camOffset0.x, lie.LieHeight, s_camOffset0.z));

            switch (s_fall)
            {
                case FallPhase.Falling:
                    {
                        float t = Mathf.Clamp01((now - s_phaseT0) / Mathf.Max(0.05f, lie.TiltSeconds));
                        // Smoothstep: t = 0.25 gives 0.156 and t = 0.5 gives 0.5, so the tilt
                        // starts and ends gently.
                        t = t * t * (3f - 2f * t);   // smooth step
                        holder.localRotation = Quaternion.Slerp(s_holderRot0, rollq, t);
                        bool grounded = false;
                        try { grounded = p.PlayerCharacterController != null && p.PlayerCharacterController.IsGrounded; }
                        catch { }
                        // Landing counts when grounded after at least 0.7 s of falling, or after a
                        // 14 s timeout.
                        if ((now - s_fallT0 > 0.7f && grounded) || now - s_fallT0 > 14f)
                        {
                            s_fall = FallPhase.Lying;
                            s_phaseT0 = now;
                            holder.localRotation = rollq;
                            try { cam.PlayerMoveEnabled = false; } catch { }
                            // Speed is scaled to 0.02 and the camera is locked while lying;
                            // EndFall later sets the injured speed.
                            SpeedScale(0.02f);
                            Shake(0.7f, 6f, 18f);
                            Injure();
                            Landed(p);
                            EntryPoint.L.LogInfo($"BRIDGE 착지 ({now - s_fallT0:F1}초 낙하{(grounded ? "" : ", 시간 초과")}) - {lie.LieSeconds:F1}초 누워 있음");
                        }
                        break;
                    }
                case FallPhase.Lying:
                    holder.localRotation = rollq;
                    if (now - s_phaseT0 >= lie.LieSeconds)
                    {
                        s_fall = FallPhase.Rising;
                        s_phaseT0 = now;
                        // Putting the original offset back here lets the camera rise while the
                        // holder rotates back.
                        cam.SetNewPosOffset(s_camOffset0);
                    }
                    break;
                case FallPhase.Rising:
                    {
                        float t = Mathf.Clamp01((now - s_phaseT0) / Mathf.Max(0.05f, lie.StandUpSeconds));
                        float u = t * t * (3f - 2f * t);
                        holder.localRotation = Quaternion.Slerp(rollq, s_holderRot0, u);
                        if (t >= 1f)
                        {
                            // EndFall runs before ClearInfection because ClearInfection skips the
                            // local player while any phase is active.
                            EndFall(false);
                            EntryPoint.L.LogInfo("BRIDGE 일어남 - 낙하 연출 끝");
                            ClearInfection("일어남");
                        }
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Queues every living enemy outside the kept area for KillTick to kill over later frames,
        /// and resets the kill counters.
        /// </summary>
        private static void KillOutside()
        {
            int queued = 0;
            int kept = 0;
            s_killQueue.Clear();
            s_killN = 0;
            s_killStart = Time.time;
            try
            {
                foreach (Enemies.EnemyAgent en in PerfExp.AllEnemies())
                {
                    try
                    {
                        if (en == null || !en.Alive) continue;
                        if (KeepEnemy(en)) { kept++; continue; }
                        s_killQueue.Enqueue(en);
                        queued++;
                    }
                    catch { }
                }
            }
            catch (Exception e) { EntryPoint.L.LogWarning($"BRIDGE 낙하 뒤 정리 실패: {e.Message}"); }
            s_killCheckAt = Time.time + 0.5f;
            EntryPoint.L.LogInfo($"BRIDGE 낙하 뒤 정리 시작: 도넛방 밖 적 {queued}마리, 도넛방(ZONE {s_cfg.KillKeepZone} '{s_cfg.KillKeepArea}') {kept}마리는 그대로");
        }

        private static float s_killCheckAt;
        private const int KillPerFrame = 2;
        private static int s_killN;
        private static float s_killStart;

        /// <summary>
        /// Host only. It waits for the landing time or the 15 s fallback, queues enemies once,
        /// kills KillPerFrame each frame (40 enemies take 20 frames), and half a second after the
        /// queue empties despawns any that are still alive.
        /// </summary>
        private static void KillTick(float now)
        {
            if (!SNet.IsMaster || s_cfg == null || s_cfg.KillOutsideDelay <= 0f) return;
            if (!s_killDone)
            {
                if ((s_killAt > 0f && now >= s_killAt) || (s_killFallbackAt > 0f && now >= s_killFallbackAt))
                {
                    s_killDone = true;
                    KillOutside();
                }
                return;
            }
            if (s_killQueue.Count > 0)
            {
                PlayerAgent me = null;
                try { me = PlayerManager.GetLocalPlayerAgent(); } catch { }
                for (int i = 0; i < KillPerFrame && s_killQueue.Count > 0; i++)
                {
                    Enemies.EnemyAgent en = s_killQueue.Dequeue();
                    try
                    {
                        // Enemies are checked again when dequeued, since they may have died or
                        // moved into the kept area while waiting.
                        if (en == null || !en.Alive || KeepEnemy(en)) continue;
                        KillOne(en, me);
                        s_killLeft.Add(en);
                        s_killN++;
                    }
                    catch { }
                }
                if (s_killQueue.Count == 0)
                {
                    s_killCheckAt = now + 0.5f;
                    EntryPoint.L.LogInfo($"BRIDGE 낙하 뒤 정리: 도넛방 밖 적 {s_killN}마리 죽임 (프레임당 {KillPerFrame}마리씩, {now - s_killStart:0.00}초 걸림)");
                }
                return;
            }
            if (s_killLeft.Count > 0 && now >= s_killCheckAt)
            {
                int n = 0;
                foreach (Enemies.EnemyAgent en in s_killLeft)
                {
                    try { if (en != null && en.Alive) { en.m_replicator.Despawn(); n++; } }
                    catch { }
                }
                if (n > 0) EntryPoint.L.LogInfo($"BRIDGE 낙하 뒤 정리: 안 죽은 적 {n}마리 제거");
                s_killLeft.Clear();
            }
        }

        /// <summary>
        /// Picks the first limb, preferring the first weakspot, and deals HealthMax × 20 + 1000
        /// bullet damage there (3000 for 100 max health). The damage comes from the local player
        /// when there is one, aimed from them to the enemy, else straight down.
        /// </summary>
        internal static void KillOne(Enemies.EnemyAgent e, PlayerAgent me)
        {
            Dam_EnemyDamageBase dam = e.Damage;
            int limb = 0;
            try
            {
                var limbs = dam.DamageLimbs;
                if (limbs != null && limbs.Length > 0)
                {
                    limb = limbs[0].m_limbID;
                    foreach (Dam_EnemyDamageLimb lb in limbs)
                        if (lb != null && lb.m_type == eLimbDamageType.Weakspot) { limb = lb.m_limbID; break; }
                }
            }
            catch { }
            Vector3 dir = me != null ? (e.Position - me.Position).normalized : Vector3.down;
            dam.BulletDamage(dam.HealthMax * 20f + 1000f, me, e.Position + Vector3.up, dir, -dir, false, limb, 1f, 1f, 0u);
        }

        /// <summary>
        /// Host only, at warp: despawns the enemies KeepEnemy accepts, clearing the landing area
        /// that KillOutside later spares.
        /// </summary>
        private static void ClearKeepArea()
        {
            int cleared = 0;
            try
            {
                foreach (Enemies.EnemyAgent en in PerfExp.AllEnemies())
                {
                    try
                    {
                        if (en == null || !en.Alive) continue;
                        if (!KeepEnemy(en)) continue;
                        en.m_replicator.Despawn();
                        cleared++;
                    }
                    catch { }
                }
            }
            catch (Exception e) { EntryPoint.L.LogWarning($"BRIDGE 착지 구역 비우기 실패: {e.Message}"); }
            EntryPoint.L.LogInfo($"BRIDGE 다리 끊어지는 순간 착지 구역(ZONE {s_cfg.KillKeepZone} '{s_cfg.KillKeepArea}')에 있던 적 {cleared}마리 제거");
        }

        /// <summary>
        /// Moves listed items to the landing point: the configured drop point, or a floor spot
        /// found near the chute floor. Loose items within 12 m of that point stay where they are.
        /// </summary>
        private static void FollowItems()
        {
            if (s_cfg.FollowItemIDs == null || s_cfg.FollowItemIDs.Count == 0) return;
            try
            {
                Vector3 top = World(new Vector3(s_cfg.ChuteTop.x, s_cfg.FloorY, s_cfg.ChuteTop.z));
                Vector3 drop = s_cfg.FollowItemDrop != null && s_cfg.FollowItemDrop.V != Vector3.zero
                    ? World(s_cfg.FollowItemDrop.V)
                    : ItemPlace.FloorNear(top, 1.5f, 4f);
                int moved = 0;
                foreach (uint want in s_cfg.FollowItemIDs)
                {
                    foreach (CarryItemPickup_Core core in ItemPlace.FindAll(want))
                    {
                        bool carried = s_cfg.FollowCarried && ItemPlace.IsCarried(core);
                        if (carried && ItemPlace.CarriedByOtherPerson(core))
                        {
                            EntryPoint.L.LogInfo($"BRIDGE 아이템 {want} 다른 사람이 들고 있음 - 손에 든 채로 둠: {ItemPlace.Describe(core)}");
                            continue;
                        }
                        if (!carried && !ItemPlace.IsLoose(core))
                        {
                            EntryPoint.L.LogInfo($"BRIDGE 아이템 {want} 그대로 둠: {ItemPlace.Describe(core)}");
                            continue;
                        }
                        Vector3 from = core.transform.position;
                        if (!carried && (from - top).magnitude < 12f) continue; // already near the landing point
                        // Each moved item is placed 0.7 m further along world X; the third goes to
                        // drop + (1.4, 0, 0).
                        Vector3 to = drop + new Vector3(moved * 0.7f, 0f, 0f);
                        if (ItemPlace.Place(core, to, 0f, "다리 붕괴 - 위에 남은 큰 아이템을 착지점 옆으로")) moved++;
                    }
                }
                EntryPoint.L.LogInfo($"BRIDGE 위에 남아 있던 큰 아이템 {moved}개를 착지점 옆 ({drop.x:F2},{drop.y:F2},{drop.z:F2}) 으로 옮김");
            }
            catch (Exception e) { EntryPoint.L.LogError($"BRIDGE 큰 아이템 옮기기 실패: {e}"); }
        }

        /// <summary>
        /// Called only for the local player's landing, from FallTick. It plays the land sound,
        /// starts the host's cleanup timer once, schedules voice lines for the player and, on the
        /// host, for each fallen bot, then starts the intel, sub-objective and ammo glitch.
        /// </summary>
        private static void Landed(Player.PlayerAgent p)
        {
            try
            {
                Sounds(s_cfg.SoundsLand, ((Agents.Agent)p).Position);
                // Only the first landing sets the timer, and none after the cleanup has run.
                if (SNet.IsMaster && s_cfg.KillOutsideDelay > 0f && s_killAt <= 0f && !s_killDone)
                {
                    s_killAt = Time.time + s_cfg.KillOutsideDelay;
                    EntryPoint.L.LogInfo($"BRIDGE 착지 - {s_cfg.KillOutsideDelay:0.#}초 뒤 도넛방 밖 적 정리");
                }
                if (s_cfg.LandVoiceDialog != 0u)
                {
                    float dMin = Mathf.Max(0f, s_cfg.LandVoiceDelayMin);
                    float dMax = Mathf.Max(dMin, s_cfg.LandVoiceDelayMax);
                    s_voiceLater.Add((Time.time + UnityEngine.Random.Range(dMin, dMax), p, s_cfg.LandVoiceDialog));
                    if (SNet.IsMaster)
                        foreach (Player.PlayerAgent o in s_fallen)
                            if (o != null && o.Owner != null && o.Owner.IsBot)
                                s_voiceLater.Add((Time.time + UnityEngine.Random.Range(dMin, dMax), o, s_cfg.LandVoiceDialog));
                }
                AreaIntel.Show(s_cfg.LandIntel, s_cfg.LandIntelDelay);
                AreaIntel.SetSubObjective(s_cfg.LandSubObjectiveHeader, s_cfg.LandSubObjectiveText, s_cfg.LandSubObjectiveDelay);
                HudAmmoGlitch.Start(s_cfg.AmmoGlitch);
                EntryPoint.L.LogInfo($"BRIDGE 착지 소리 {s_cfg.SoundsLand.Count}개, 음성 대사 {s_cfg.LandVoiceDialog} ({s_voiceLater.Count}명 예약), 인텔 {(string.IsNullOrEmpty(s_cfg.LandIntel) ? "없음" : $"{s_cfg.LandIntelDelay:0.#}초 뒤")}");
            }
            catch (Exception e) { EntryPoint.L.LogWarning($"BRIDGE 착지 소리 실패: {e.Message}"); }
        }

        /// <summary>
        /// Each entry in s_voiceLater holds a due time, a player and a dialog ID. The loop runs
        /// backwards so RemoveAt doesn't skip entries; an entry is removed before it is played, so
        /// a failed line is not retried.
        /// </summary>
        private static void VoiceTick()
        {
            for (int i = s_voiceLater.Count - 1; i >= 0; i--)
            {
                if (Time.time < s_voiceLater[i].at) continue;
                Player.PlayerAgent p = s_voiceLater[i].p;
                uint d = s_voiceLater[i].id;
                s_voiceLater.RemoveAt(i);
                try
                {
                    if (p != null && p.Alive && d != 0u)
                    {
                        Player.PlayerDialogManager.WantToStartDialogForced(d, p);
                        EntryPoint.L.LogInfo($"BRIDGE 음성 대사 {d} -> '{p.PlayerName}'");
                    }
                }
                catch (Exception e) { EntryPoint.L.LogWarning($"BRIDGE 음성 대사 {d} 실패: {e.Message}"); }
            }
        }

        /// <summary>
        /// Clears the sequence state before restoring, so a later call finds nothing running; the
        /// falling sound always stops. Only an abort restores the camera offset, since Rising has
        /// already done it.
        /// </summary>
        private static void EndFall(bool abort)
        {
            Player.PlayerAgent p = s_fallPlayer;
            bool wasRunning = s_fall != FallPhase.None;
            FPSCamera cam = s_fallCam;
            s_fall = FallPhase.None;
            s_fallPlayer = null;
            s_fallCam = null;
            FallSoundStop(abort ? "중단" : "일어남");
            if (!wasRunning || (p == null && cam == null)) { return; }
            try
            {
                FPSCamera c = p != null ? p.FPSCamera : cam;
                if (c != null)
                {
                    c.PlayerMoveEnabled = true;
                    if (c.HolderTransform != null) c.HolderTransform.localRotation = s_holderRot0;
                    if (abort) c.SetNewPosOffset(s_camOffset0);
                }
            }
            catch { }
            // Applies the injured speed if Injure ran, else full speed.
            SpeedScale(s_injured && s_cfg != null ? s_cfg.AfterFallMoveSpeed : 1f);
        }

        private static readonly List<Player.PlayerAgent> s_fallen = new List<Player.PlayerAgent>();
        private static bool s_injured;
        private static float s_injuryNext;

        // ── injury: slower movement + low recovery cap ──────────────────
        private static void HoldCap(Player.PlayerAgent p, float cap)
        {
            // Lowers health to HealthMax × cap when it is more than 0.05 above that; with 25 max
            // and cap 0.5, health 20 is set to 12.5. The log is limited to the first 12 caps.
            if (p == null || p.Owner == null) return;
            Dam_PlayerDamageBase dam = p.Damage;
            if (dam == null || !p.Alive) return;
            float hmax = dam.HealthMax;
            float ceil = hmax * cap;
            if (dam.Health <= ceil + 0.05f) return;
            float before = dam.Health;
            try { dam.SendSetHealth(ceil); }
            catch (Exception e) { EntryPoint.L.LogWarning($"BRIDGE 체력 한도 실패: {e.Message}"); }
            if (s_capLogs++ < 12)
                EntryPoint.L.LogInfo($"BRIDGE '{p.PlayerName}' 체력 한도: {before:F1} -> {ceil:F1} / {hmax:F1}{(p.Owner.IsLocal ? "" : " (다른 사람)")}");
        }

        private static void Injure()
        {
            if (s_injured || s_cfg == null) return;
            // Does nothing when both the heal cap and the speed are at full.
            if (s_cfg.AfterFallHealCap >= 0.999f && s_cfg.AfterFallMoveSpeed >= 0.999f) return;
            s_injured = true;
            s_injuryNext = 0f;
            // During the camera sequence the speed is left alone; EndFall applies it when the
            // sequence finishes.
            if (s_fall == FallPhase.None) SpeedScale(s_cfg.AfterFallMoveSpeed);
            EntryPoint.L.LogInfo($"BRIDGE 낙하 부상 적용: 회복 한도 {s_cfg.AfterFallHealCap * 100f:F0}%, 이동 속도 x{s_cfg.AfterFallMoveSpeed:F2} (대상 {s_fallen.Count}명)");
        }

        /// <summary>
        /// Every 0.2 s while the cap is below full: the host adds remote humans it finds below the
        /// bridge, caps fallen players it controls and, once s_hostCapAt passes, the remote ones.
        /// Clients only update the HUD, and InjuryHud.Tick runs every frame.
        /// </summary>
        private static void InjuryTick()
        {
            float cap = Mathf.Clamp01(s_cfg.AfterFallHealCap);
            bool held = false;

            if (Time.time >= s_injuryNext && cap < 0.999f)
            {
                s_injuryNext = Time.time + 0.2f;
                bool host = SNet.IsMaster;

                bool enumThem = host && s_hostCapAt > 0f && Time.time >= s_hostCapAt;
                if (enumThem)
                {
                    try
                    {
                        var all = PlayerManager.PlayerAgentsInLevel;
                        for (int i = 0; i < all.Count; i++)
                        {
                            Player.PlayerAgent p = all[i];
                            if (p == null || p.Owner == null) { continue; }
                            if (p.Owner.IsLocal || p.Owner.IsBot) { continue; }
                            if (!p.Alive || s_fallenRemote.Contains(p)) { continue; }
                            Vector3 lp = Local(p.Position);
                            // A remote player is added only at least 4 m below BridgeMin.y and no
                            // more than 10 m above FloorY, both tile-local.
                            if (lp.y > s_cfg.BridgeMin.y - 4f) { continue; }
                            if (lp.y > s_cfg.FloorY + 10f) { continue; }
                            s_fallenRemote.Add(p);
                            EntryPoint.L.LogInfo($"BRIDGE '{p.PlayerName}' (다른 사람) 다리 아래에 있음 - 체력 한도 대상에 넣음");
                        }
                    }
                    catch { }
                }

                for (int i = 0; i < s_fallen.Count; i++)
                {
                    Player.PlayerAgent p = s_fallen[i];
                    if (p == null || p.Owner == null) { continue; }
                    if (!(p.Owner.IsLocal || (p.Owner.IsBot && SNet.IsMaster))) { continue; }
                    // The HUD shows the cap only when the local human is among the fallen players.
                    if (p.Owner.IsLocal && !p.Owner.IsBot) held = true;
                    if (host) HoldCap(p, cap);
                }
                if (enumThem)
                {
                    for (int i = 0; i < s_fallenRemote.Count; i++) HoldCap(s_fallenRemote[i], cap);
                }

                InjuryHud.Show(held, cap);
            }
            InjuryHud.Tick();
        }

        // ── speed ───────────────────────────────────────────────────────
        private static void SpeedScale(float k)
        {
            // Factor clamped to between 0.01 and 1 and stored under the key "bridge".
            SpeedMods.Set("bridge", Mathf.Clamp(k, 0.01f, 1f));
        }

        // ── effects ─────────────────────────────────────────────────────
        private static readonly List<(float at, Player.PlayerAgent p, uint id)> s_voiceLater = new List<(float at, Player.PlayerAgent p, uint id)>();
        /// <summary>
        /// Shakes only the local player's camera, calling ForceCameraShake.Pulse for half a second
        /// longer than the shake itself.
        /// </summary>
        private static void Shake(float duration, float amplitude, float frequency)
        {
            try
            {
                if (!PlayerManager.TryGetLocalPlayerAgent(out Player.PlayerAgent me) || me == null || me.FPSCamera == null) return;
                ForceCameraShake.Pulse(duration + 0.5f);
                me.FPSCamera.Shake(duration, amplitude, frequency);
            }
            catch (Exception e) { EntryPoint.L.LogWarning($"BRIDGE 흔들림 실패: {e.Message}"); }
        }

        /// <summary>
        /// Stops any earlier falling sound, then posts every configured name on one emitter 1.5 m
        /// above the player and sets an end time of at least 0.5 s.
        /// </summary>
        private static void FallSoundStart(Player.PlayerAgent p)
        {
            try
            {
                FallSoundStop("새 낙하");
                if (s_cfg?.SoundsFall == null || s_cfg.SoundsFall.Count == 0 || p == null) return;
                Vector3 at = p.Position + Vector3.up * 1.5f;
                s_fallSnd = new CellSoundPlayer(at);
                foreach (string name in s_cfg.SoundsFall)
                {
                    uint id = 0;
                    try { id = s_fallSnd.Post(name, at); }
                    catch (Exception e) { EntryPoint.L.LogWarning($"BRIDGE 낙하 소리 '{name}' 실패: {e.Message}"); }
                    EntryPoint.L.LogInfo($"BRIDGE 낙하 소리 '{name}' 재생 (id {id})");
                }
                s_fallSndEnd = Time.time + Mathf.Max(0.5f, s_cfg.FallSoundMax);
            }
            catch (Exception e) { EntryPoint.L.LogWarning($"BRIDGE 낙하 소리 실패: {e.Message}"); }
        }

        /// <summary>
        /// Moves the emitter with the player each frame and stops it when the end time passes.
        /// </summary>
        private static void FallSoundFollow(Player.PlayerAgent p, float now)
        {
            if (s_fallSnd == null) return;
            if (now >= s_fallSndEnd) { FallSoundStop("시간"); return; }
            try { if (p != null) s_fallSnd.UpdatePosition(p.Position + Vector3.up * 1.5f); }
            catch { }
        }

        /// <summary>
        /// Stop and Recycle are each guarded on their own, so the emitter reference is always
        /// dropped.
        /// </summary>
        private static void FallSoundStop(string why)
        {
            if (s_fallSnd == null) return;
            try { s_fallSnd.Stop(); } catch { }
            try { s_fallSnd.Recycle(); } catch { }
            s_fallSnd = null;
            EntryPoint.L.LogInfo($"BRIDGE 낙하 소리 멈춤 ({why})");
        }

        private static CellSoundPlayer s_fallSnd;
        private static float s_fallSndEnd;
        private static float s_killAt;
        private static float s_killFallbackAt;
        private static bool s_killDone;

        /// <summary>
        /// A new emitter for each name, so the sounds play independently and one failing doesn't
        /// stop the rest.
        /// </summary>
        private static void Sounds(List<string> names, Vector3 pos)
        {
            foreach (string n in names)
            {
                try { new CellSoundPlayer(pos).Post(n, pos); }
                catch (Exception e) { EntryPoint.L.LogWarning($"BRIDGE 소리 '{n}' 실패: {e.Message}"); }
            }
        }
        // ── damage patch ────────────────────────────────────────────────
        [HarmonyPatch(typeof(Dam_PlayerDamageLocal), "ReceiveFallDamage")]
        [HarmonyPrefix]
        private static bool PreFallDamage(Dam_PlayerDamageLocal __instance)
        {
            // Returning false skips the game's fall damage method, so damage is cancelled whenever
            // NoFall says so.
            return !NoFall(__instance.Owner, "내 캐릭터");
        }

        [HarmonyPatch(typeof(Dam_SyncedDamageBase), "FallDamage")]
        [HarmonyPrefix]
        private static bool PreSendFallDamage(Dam_SyncedDamageBase __instance)
        {
            try
            {
                // Only player damage is checked; any other damage type, or an error, lets the fall
                // damage through.
                Dam_PlayerDamageBase dam = __instance.TryCast<Dam_PlayerDamageBase>();
                if (dam == null) return true;
                return !NoFall(dam.Owner, "보내기 전");
            }
            catch { return true; }
        }

        [HarmonyPatch(typeof(Dam_PlayerDamageBase), "ReceiveFallDamage")]
        [HarmonyPrefix]
        private static bool PreReceiveFallDamage(Dam_PlayerDamageBase __instance)
        {
            try
            {
                // Host-side receive path; on error the damage goes ahead.
                return !NoFall(__instance.Owner, "방장이 받은 것");
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Returns true inside the time window after firing, or when the owner is inside the chute
        /// cylinder: horizontal distance to ChuteTop within ChuteRadius + 0.5 (3.1 m with the
        /// defaults) and height between ChuteBottomY and ChuteTop.y, all tile-local. The log is
        /// limited to 20 lines across both cases.
        /// </summary>
        private static bool NoFall(Player.PlayerAgent owner, string where)
        {
            try
            {
                if (s_tile == null || s_cfg == null) return false;
                if (Time.time < s_noFallUntil)
                {
                    if (s_noFallLogs++ < 20)
                        EntryPoint.L.LogInfo($"BRIDGE 낙하 피해 무시 (붕괴 직후, {where}{(owner != null ? ", " + owner.PlayerName : "")})");
                    return true;
                }
                if (owner != null)
                {
                    Vector3 p = Local(owner.Position);
                    var rp = new Vector2(p.x - s_cfg.ChuteTop.x, p.z - s_cfg.ChuteTop.z);
                    if (rp.magnitude <= s_cfg.ChuteRadius + 0.5f && p.y < s_cfg.ChuteTop.y && p.y > s_cfg.ChuteBottomY)
                    {
                        if (s_noFallLogs++ < 20)
                            EntryPoint.L.LogInfo($"BRIDGE 낙하 피해 무시 (배기관 안, {where}, {owner.PlayerName})");
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }
    }
}
