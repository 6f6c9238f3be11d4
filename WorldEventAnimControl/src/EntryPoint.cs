/*
 * Wires the whole plugin together at load time. It reads the Debug, Fix and Performance options,
 * registers custom warden event ids with the ExtraObjectiveSetup event manager, applies Harmony
 * patch classes one at a time and attaches session-long ticker components. It also subscribes
 * per-level handlers to the GTFO-API build-done, enter-level, after-build-batch and cleanup
 * events. Most features share one shape: an event handler or a patch class, a Setup or OnBuildDone
 * hook wrapped by LevelTimer.Wrap, a Clear hook on cleanup, and a ticker. Subsystems gated by an
 * option are not hooked at all when it is off. Handlers are appended to each level event in the
 * order written, so that order is also the order in which this plugin's hooks run on each event.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using ExtendedWardenEvents = ExtraObjectiveSetup.ExtendedWardenEvents;

namespace WorldEventAnimControl;

/// <summary>
/// Plugin entry. Registers the custom warden events (e.g. stopping / resuming world-event
/// animations), the Harmony patches and the per-level build / enter / cleanup hooks.
/// </summary>
[BepInPlugin("Bridetia.WorldEventAnimControl", "WorldEventAnimControl", "1.20.308")]
[BepInDependency("dev.gtfomodding.gtfo-api", BepInDependency.DependencyFlags.HardDependency)]
// The custom warden events below are registered through the ExtraObjectiveSetup API -> it must
// load first.
[BepInDependency("Inas.ExtraObjectiveSetup", BepInDependency.DependencyFlags.HardDependency)]
// Soft dependency, so it is optional at runtime.
[BepInDependency("Inas.EOSExt.SecuritySensor", BepInDependency.DependencyFlags.SoftDependency)]
public class EntryPoint : BasePlugin
{
    /// <summary>Warden event id of StopWorldEventAnimation.</summary>
    public const uint STOP_EVENT_ID = 8651;
    /// <summary>Warden event id of StartWorldEventAnimation.</summary>
    public const uint START_EVENT_ID = 8652;
    /// <summary>Warden event id of StartLoopSound.</summary>
    public const uint LOOP_SOUND_START_ID = 8653;
    /// <summary>Warden event id of StopLoopSound.</summary>
    public const uint LOOP_SOUND_STOP_ID = 8654;

    /// <summary>
    /// Logger shared by the other classes. It is null until Load assigns it, which is the first
    /// thing Load does.
    /// </summary>
    internal static ManualLogSource L = null!;
    /// <summary>
    /// The plugin's Harmony instance, published so code elsewhere can reach the same Harmony id
    /// used by every PatchAll in Load. It is null until the patching step.
    /// </summary>
    internal static Harmony H = null!;
    /// <summary>
    /// Kept as a ConfigEntry rather than a copied bool, so readers see the entry's current Value
    /// instead of a snapshot taken at load.
    /// </summary>
    internal static ConfigEntry<bool> TraceFlashlight = null!;
    /// <summary>
    /// Like TraceFlashlight, this stays an entry. It is bound only partway through Load, in the
    /// penalty-roulette section, and is null before that step.
    /// </summary>
    internal static ConfigEntry<bool> TearTestKey = null!;

    /// <summary>
    /// Developer tooling (Debug.DevTools). When false, level entry skips the diagnostic
    /// listings and dev-only instrumentation. Read once at plugin start.
    /// </summary>
    internal static bool DevTools;

    /// <summary>
    /// Level listing dumps specifically (Debug.LevelDumps; requires DevTools): zone list,
    /// big-pickup list, generator list, resource-container list per level. They cost 2+ seconds
    /// of level start.
    /// </summary>
    internal static bool LevelDumps;

    /// <summary>
    /// Runs once when BepInEx loads the plugin. Options read through .Value into plain bools or
    /// locals are snapshots, so later edits to those options are not seen by the code below until
    /// the next load.
    /// </summary>
    public override void Load()
    {
        // Assigned before anything else, because the key-name warning and the final load message
        // below both log through L.
        L = Log;

        // Level objects are per-level; cleared on build-done, level entry and cleanup.
        GTFO.API.LevelAPI.OnBuildDone += LevelObjects.Clear;
        // Subscribed before every other enter-level handler in this method, so per-level objects
        // are emptied before CaptureAll and the Setup hooks below run. Together with the
        // build-done and cleanup subscriptions, the store is reset up to three times per level.
        GTFO.API.LevelAPI.OnEnterLevel += LevelObjects.Clear;
        // Cleanup is the third reset point, so nothing from a finished level is left over if the
        // next level's hooks fire late.
        GTFO.API.LevelAPI.OnLevelCleanup += LevelObjects.Clear;

        // A plain bool read once. It gates WeaponTune, DramaWatch, NavPathCheck, NavProbe and the
        // GeneratorDump patch further down, and is required by LevelDumps.
        DevTools = Config.Bind("Debug", "DevTools", false,
            "개발용 기록·점검 (레벨 진입 때 존/스캔/발전기 등 목록 로그, 내비 진단, 10초마다 프레임 요약, 무기 수치 시트 감시). 플레이에는 필요 없음. 평소에는 false").Value;
        // The && short-circuits: with DevTools false the LevelDumps option is never bound and the
        // flag stays false, so enabling LevelDumps alone has no effect. Every dump subscription
        // below checks only this flag.
        LevelDumps = DevTools && Config.Bind("Debug", "LevelDumps", false,
            "레벨 진입 때 개발용 목록 기록 (존/구역, 스캔 번호 CPDUMP, 큰 아이템 BIGPICKDUMP, 발전기, 자원 보관함, 내비 진단, 지도 진단). 레벨 시작이 2초 이상 느려짐. DevTools 가 true 일 때만 의미 있음. 평소에는 false").Value;
        // Only the entry is stored here. The FlashlightTrace patch class is applied further down
        // whatever this option says, and FlashlightTrace.Reset is hooked to cleanup
        // unconditionally.
        TraceFlashlight = Config.Bind("Debug", "TraceFlashlight", false,
            "로컬 플레이어 손전등이 SetOn(false)로 꺼질 때 호출 스택을 로그에 남김 (FLTRACE)");

        // Registers the event name and the STOP_EVENT_ID constant with AnimationControl.Stop as
        // its handler. The start event below pairs the same class with the next id.
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "StopWorldEventAnimation", STOP_EVENT_ID, AnimationControl.Stop);
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "StartWorldEventAnimation", START_EVENT_ID, AnimationControl.Start);
        // CaptureAll is not called at load; it runs on every level entry through LevelTimer.Wrap.
        // Throughout this method the third Wrap argument is false for each OnEnterLevel wrapper
        // and true for each OnBuildDone wrapper.
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("AnimationControl.CaptureAll",
            AnimationControl.CaptureAll, false);
        // The WeaponTuneTicker component and the weapon-number load on entry exist only when
        // DevTools is on; otherwise neither is registered for the session.
        if (DevTools)
        {
            // Watch the weapon-numbers sheet.
            AddComponent<WeaponTuneTicker>();
            // Load weapon numbers on level enter.
            GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("WeaponTune.OnEnterLevel",
                WeaponTune.OnEnterLevel, false);
        }
        // AnimationControl has no build-done hook. Its state is captured on entry and dropped here
        // on cleanup.
        GTFO.API.LevelAPI.OnLevelCleanup += AnimationControl.Clear;
        // The flashlight trace is reset per level here, even when TraceFlashlight is off.
        GTFO.API.LevelAPI.OnLevelCleanup += FlashlightTrace.Reset;

        // ---- loop sound -------------------------------------------------------------------
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "StartLoopSound", LOOP_SOUND_START_ID, LoopSound.Start);
        // The start and stop events use the same LoopSound class under consecutive ids. StopAll is
        // its only cleanup hook, and LoopSoundFollower is attached once for the session further
        // down.
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "StopLoopSound", LOOP_SOUND_STOP_ID, LoopSound.Stop);
        GTFO.API.LevelAPI.OnLevelCleanup += LoopSound.StopAll;

        // ---- persistent darkness ----------------------------------------------------------
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "PersistentDarkness", PersistentDarkness.EVENT_ID, PersistentDarkness.OnEvent);
        // PersistentDarkness is wired in three ways: a warden event here, a cleanup hook, and a
        // Harmony patch class applied later in the area-visibility section.
        GTFO.API.LevelAPI.OnLevelCleanup += PersistentDarkness.Clear;
        // AddComponent on an IL2CPP BasePlugin attaches the ticker once for the whole session, not
        // per level. Per-level state goes away only through the Clear hook above.
        AddComponent<PersistentDarknessTicker>();
        // ---- held loop sound ----------------------------------------------------------------
        AddComponent<LoopSoundFollower>();

        // ---- screen overlays ----------------------------------------------------------------
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "ScreenOverlay", ScreenOverlay.EVENT_ID, ScreenOverlay.OnEvent);
        // ScreenOverlay follows the event, cleanup and ticker pattern without any level-start
        // hook.
        GTFO.API.LevelAPI.OnLevelCleanup += ScreenOverlay.Clear;
        // Session-long ticker for ScreenOverlay, added after its cleanup hook.
        AddComponent<ScreenOverlayTicker>();

        // ---- penalty roulette ---------------------------------------------------------------
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "PenaltyRoulette", PenaltyRoulette.EVENT_ID, PenaltyRoulette.OnEvent);
        // PenaltyRoulette state is cleared per level. Its ticker is attached after TearTestKey is
        // bound, and TearTestKey is read elsewhere.
        GTFO.API.LevelAPI.OnLevelCleanup += PenaltyRoulette.Clear;
        // Test keys (TearTestKey): F7/Shift+F7 = brighten/darken the aimed light set,
        // Ctrl+F7 = exit elevator lower, F10/Shift+F10 = sirens, F9 = remove aimed siren,
        // F11 = nearby debug dump (SirenPlaced.json)
        TearTestKey = Config.Bind("Debug", "TearTestKey", false,
            "시험 키: F7 / Shift+F7 조준한 도넛방 등 하나만 밝게 / 어둡게, Ctrl+F7 탈출 엘리베이터 하강 (내 화면만), F10/Shift+F10 경광등 붙이기, F9 바라보는 경광등 삭제, F11 근처 오브젝트 기록 (위치는 WorldEventAnimControl/SirenPlaced.json)");
        // Added after the TearTestKey entry exists, so the entry is set before this component is
        // created.
        AddComponent<PenaltyRouletteTicker>();

        // ---- screen tear --------------------------------------------------------------------
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "ScreenTear", ScreenTear.EVENT_ID, ScreenTear.OnEvent);

        // ---- direct condition set -----------------------------------------------------------
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "SetConditionDirect", ConditionSet.EVENT_ID, ConditionSet.OnEvent);
        // ScreenTear's cleanup is subscribed after the SetConditionDirect registration.
        // ConditionSet gets neither a cleanup hook nor a ticker in this method.
        GTFO.API.LevelAPI.OnLevelCleanup += ScreenTear.Clear;

        // ---- flashlight trace (Debug.TraceFlashlight) ----------------------------------
        var harmony = new Harmony("Bridetia.WorldEventAnimControl");
        // H is assigned before any patch class is applied, so it is set by the time any patch
        // below is installed.
        H = harmony;
        // Harmony's PatchAll(Type) processes only the patch attributes on that one class. Each
        // feature's class is therefore applied by its own call, and a class left out of these
        // calls is never patched.
        harmony.PatchAll(typeof(FlashlightTrace));

        // The lambda captures the local harmony, so LegacyTargetGuard.Apply receives this plugin's
        // instance each time a level finishes building, not once at load.
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("LegacyTargetGuard.Apply",
            () => LegacyTargetGuard.Apply(harmony), true);

        // AreaRename has both a patch class and build-done and cleanup hooks, set up just below.
        harmony.PatchAll(typeof(AreaRename));

        // The WaveAliveCap patch stays installed for the whole session; only its per-level state
        // is cleared on cleanup below.
        harmony.PatchAll(typeof(WaveAliveCap));

        // The five SprintReload classes are separate patch classes, each applied by its own call.
        harmony.PatchAll(typeof(SprintReload));
        harmony.PatchAll(typeof(SprintReloadBusy));
        harmony.PatchAll(typeof(SprintReloadMove));
        harmony.PatchAll(typeof(SprintReloadLocoStand));
        harmony.PatchAll(typeof(SprintReloadLocoCrouch));

        // Applied unconditionally at load.
        harmony.PatchAll(typeof(LocSetMessage));

        // KnockbackPatch pairs with KnockbackTicker, which is attached near the end of Load.
        harmony.PatchAll(typeof(KnockbackPatch));

        // The fire patch and the synced-fire patch are separate classes applied one after the
        // other; WeaponWavTicker is added later.
        harmony.PatchAll(typeof(WeaponWavFirePatch));
        harmony.PatchAll(typeof(WeaponWavSyncedFirePatch));

        // GearPartFixHandPatch pairs with GearPartFixTicker, which is added near the end of Load.
        harmony.PatchAll(typeof(GearPartFixHandPatch));

        GTFO.API.LevelAPI.OnLevelCleanup += WaveAliveCap.Clear;

        // AreaRename.OnBuildDone runs through LevelTimer on each build-done, and its state is
        // cleared on cleanup.
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("AreaRename.OnBuildDone",
            AreaRename.OnBuildDone, true);
        GTFO.API.LevelAPI.OnLevelCleanup += AreaRename.Clear;

        // ---- Enemy spawn count intel -------------------------------------------------------
        harmony.PatchAll(typeof(EnemySpawnIntel));

        // ---- enemy variant spawn -----------------------------------------------------------
        EnemyCharge.TestKey = Config.Bind("Debug", "EnemyChargeTestKey", false,
            "시험 키: EnemyChargeTestKeyName 의 키 = EnemyCharge.json 첫 규칙의 적을 9 m 앞에 소환 (방장만), Shift+그 키 = 22 m 앞. 평소에는 false").Value;
        // Default RightBracket. Enum.TryParse with ignoreCase true accepts "rightbracket" as well,
        // and it also accepts a numeric string, which becomes that KeyCode value.
        string testKeyName = Config.Bind("Debug", "EnemyChargeTestKeyName", "RightBracket",
            "EnemyChargeTestKey 가 켜져 있을 때 쓰는 키 (Unity KeyCode 이름: RightBracket = ], Backslash, Keypad0, F12 ...)").Value;
        // Assigned only on a successful parse.
        if (System.Enum.TryParse<KeyCode>(testKeyName, true, out var tk))
        {
            EnemyCharge.TestKeyCode = tk;
        }
        else
        {
            // On a bad name the warning is logged and TestKeyCode is left at whatever value
            // EnemyCharge already holds; Load carries on.
            L.LogWarning("EnemyChargeTestKeyName '" + testKeyName + "' 은 KeyCode 이름이 아님 - ] 키를 씀");
        }
        // Extra spawn-test keys "KeyCode=enemyId, ...".
        // Press = 9 m ahead (host), shift = 22 m ahead.
        string keysDef = Config.Bind("Debug", "EnemyTestSpawnKeys",
            "RightBracket=1045",
            "EnemyChargeTestKey 가 켜져 있을 때 적 소환 키 목록 (Unity KeyCode 이름=적 번호, 쉼표로 구분). 누르면 9 m 앞, Shift+키 = 22 m 앞 (방장만)").Value;
        // Each comma-separated item is one key pair. The default "RightBracket=1045" gives the
        // single item "RightBracket=1045", which splits into "RightBracket" and "1045" and adds
        // (KeyCode.RightBracket, 1045).
        foreach (string pair in keysDef.Split(','))
        {
            // An item without '=', one with two '=' such as "F1=2=3", a name that is not a
            // KeyCode, and an id that is not a non-negative integer within uint range are all
            // skipped without a warning. An empty option gives one empty item, which is also
            // skipped.
            var parts = pair.Split('=');
            if (parts.Length == 2
                && System.Enum.TryParse<KeyCode>(parts[0].Trim(), true, out var k)
                && uint.TryParse(parts[1].Trim(), out var id))
            {
                // Pairs are appended without deduplication, so "F1=5,F1=6" adds two entries for
                // F1. This step only adds to whatever TestKeys already holds.
                EnemyCharge.TestKeys.Add(new KeyValuePair<KeyCode, uint>(k, id));
            }
        }
        // Runs after TestKeyCode and TestKeys are filled in, then the other two enemy variants
        // register in turn.
        EnemyCharge.Register();
        EnemyLightShy.Register();
        EnemyLatch.Register();
        harmony.PatchAll(typeof(EnemyVariantSpawnPatch));
        // Six cleanup hooks for the creature subsystems. CreatureShared.Clear is subscribed last,
        // so it runs after the per-variant clears.
        GTFO.API.LevelAPI.OnLevelCleanup += EnemyCharge.Clear;
        GTFO.API.LevelAPI.OnLevelCleanup += EnemyBlood.Clear;
        GTFO.API.LevelAPI.OnLevelCleanup += EnemyBody.Clear;
        GTFO.API.LevelAPI.OnLevelCleanup += EnemyLightShy.Clear;
        GTFO.API.LevelAPI.OnLevelCleanup += EnemyLatch.Clear;
        GTFO.API.LevelAPI.OnLevelCleanup += CreatureShared.Clear;
        // One session-long ticker for the enemy variants, added after their cleanup hooks.
        AddComponent<EnemyVariantTicker>();
        harmony.PatchAll(typeof(ChargerAnim));
        // Patch_SetFPSRendering is nested inside ChargerAnim. PatchAll(typeof(ChargerAnim)) does
        // not include nested types, so it needs its own call.
        harmony.PatchAll(typeof(ChargerAnim.Patch_SetFPSRendering));
        harmony.PatchAll(typeof(SentryIntel));
        // SentryIntel reloads on every level entry rather than once at load.
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("SentryIntel.Reload", SentryIntel.Reload, false);
        // LightPicker has only this cleanup hook in Load.
        GTFO.API.LevelAPI.OnLevelCleanup += LightPicker.Clear;

        // ---- area visibility / darkness ----------------------------------------------------
        harmony.PatchAll(typeof(AreaGraphSourceFix));
        // These area and darkness patch classes are applied before the Reload calls below, so the
        // patches are already in place when each Reload runs at load.
        harmony.PatchAll(typeof(AreaMerge));
        harmony.PatchAll(typeof(AreaVisibility));
        harmony.PatchAll(typeof(GlassShaderSwap));
        harmony.PatchAll(typeof(PortalDividerFix));
        harmony.PatchAll(typeof(MaterialRelink));
        harmony.PatchAll(typeof(PersistentDarkness));
        harmony.PatchAll(typeof(ZoneDarkness));
        // MaterialRelink, PortalDividerFix and GlassShaderSwap each reload once at load and are
        // cleared on every cleanup. Nothing here reloads them per level.
        MaterialRelink.Reload();
        GTFO.API.LevelAPI.OnLevelCleanup += MaterialRelink.Clear;
        PortalDividerFix.Reload();
        GTFO.API.LevelAPI.OnLevelCleanup += PortalDividerFix.Clear;
        GlassShaderSwap.Reload();
        GTFO.API.LevelAPI.OnLevelCleanup += GlassShaderSwap.Clear;
        // AreaVisibility is set up on build-done and cleared on cleanup.
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("AreaVisibility.Setup",
            AreaVisibility.Setup, true);
        GTFO.API.LevelAPI.OnLevelCleanup += AreaVisibility.Clear;
        // LightListGuard has the same build-done, cleanup and ticker shape as AreaVisibility.
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("LightListGuard.Setup",
            LightListGuard.Setup, true);
        GTFO.API.LevelAPI.OnLevelCleanup += LightListGuard.Clear;
        AddComponent<LightListGuardTicker>();
        // AreaMerge reloads once at load, after its patch class is applied, and has no cleanup
        // hook.
        AreaMerge.Reload();

        // ---- Enemy spawn count intel -------------------------------------------------------
        EnemySpawnIntel.Reload();
        // EnemySpawnIntel is reloaded both at load, just above, and on each level entry.
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("EnemySpawnIntel.Reload",
            EnemySpawnIntel.Reload, false);

        // This and the next block are both gated on LevelDumps alone, which already implies
        // DevTools.
        if (LevelDumps)
        {
            // Dev dump: zone list per level.
            GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("ZoneAreaDump.Dump",
                ZoneAreaDump.Dump, false);
        }

        if (LevelDumps)
        {
            // NavDump runs on entry after ZoneAreaDump, following subscription order.
            GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("NavDump.Dump", NavDump.Dump, false);
        }

        // These three Setup steps run on entry in the order PickupRelocate, TriggerOff, then
        // ZoneDarkness.
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("PickupRelocate.Apply", PickupRelocate.Apply, false);
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("TriggerOff.Apply", TriggerOff.Apply, false);
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("ZoneDarkness.Setup", ZoneDarkness.Setup, false);
        // ZoneDarknessOn / ZoneDarknessRelease: manual lights-off event.
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "ZoneDarknessOn", ZoneDarkness.EVENT_ID, ZoneDarkness.OnEvent);
        // ZoneDarkness has two events, on and release, with separate handlers and ids; its cleanup
        // and ticker follow.
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "ZoneDarknessRelease", ZoneDarkness.RELEASE_EVENT_ID, ZoneDarkness.OnReleaseEvent);
        GTFO.API.LevelAPI.OnLevelCleanup += ZoneDarkness.Clear;
        AddComponent<ZoneDarknessTicker>();

        // Only the event is registered here. ForceCameraShake's patch, cleanup and ticker are set
        // up much later in Load.
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "ForceCameraShake", ForceCameraShake.EVENT_ID, ForceCameraShake.OnEvent);

        // ---- bridge collapse ----------------------------------------------------------------
        harmony.PatchAll(typeof(BridgeCollapse));
        // BridgeCollapse splits its hooks: Setup on entry and OnBuildDone on build-done, plus two
        // cleanup hooks, Clear and ClearScan, with the scan event registered last.
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("BridgeCollapse.Setup", BridgeCollapse.Setup, false);
        GTFO.API.LevelAPI.OnLevelCleanup += BridgeCollapse.Clear;
        AddComponent<BridgeCollapseTicker>();
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("BridgeCollapse.OnBuildDone",
            BridgeCollapse.OnBuildDone, true);
        // ClearScan is a second cleanup hook that runs after Clear.
        GTFO.API.LevelAPI.OnLevelCleanup += BridgeCollapse.ClearScan;
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "BridgeScan", BridgeCollapse.SCAN_EVENT_ID, BridgeCollapse.OnScanEvent);

        // ---- twin sync ----------------------------------------------------------------------
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("TwinSync.OnBuildDone", TwinSync.OnBuildDone, true);
        // TwinSync has hooks on both build-done and entry, plus cleanup, an event and a ticker.
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("TwinSync.OnEnterLevel", TwinSync.OnEnterLevel, false);
        GTFO.API.LevelAPI.OnLevelCleanup += TwinSync.Clear;
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "TwinSync", TwinSync.EVENT_ID, TwinSync.OnEvent);
        AddComponent<TwinSyncTicker>();

        // ---- exit scan ----------------------------------------------------------------------
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("ExitScanS.OnBuildDone", ExitScanS.OnBuildDone, true);
        // ExitScanS is set up on build-done and cleared on cleanup; it has no ticker.
        GTFO.API.LevelAPI.OnLevelCleanup += ExitScanS.Clear;
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "ExitScanS", ExitScanS.EVENT_ID, ExitScanS.OnEvent);

        // ---- extraction elevator / holo gate ----------------------------------------------
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "ExtractionElevator", ExtractionElevator.EVENT_ID, ExtractionElevator.OnEvent);
        // ExtractionElevator and HoloGate are both set up on entry. HoloGate's cleanup and ticker
        // are registered before ExtractionElevator's.
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("ExtractionElevator.Setup",
            ExtractionElevator.Setup, false);
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "HoloGate", HoloGate.EVENT_ID, HoloGate.OnEvent);
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("HoloGate.Setup", HoloGate.Setup, false);
        GTFO.API.LevelAPI.OnLevelCleanup += HoloGate.Clear;
        AddComponent<HoloGateTicker>();
        GTFO.API.LevelAPI.OnLevelCleanup += ExtractionElevator.Clear;
        AddComponent<ExtractionElevatorTicker>();

        // ---- elevator drop ------------------------------------------------------------------
        harmony.PatchAll(typeof(ElevatorDrop));
        // ElevatorDrop has a patch class, a build-done hook, an entry hook and a cleanup hook, but
        // no ticker.
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("ElevatorDrop.OnBuildDone",
            ElevatorDrop.OnBuildDone, true);
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("ElevatorDrop.OnEnterLevel",
            ElevatorDrop.OnEnterLevel, false);
        GTFO.API.LevelAPI.OnLevelCleanup += ElevatorDrop.Clear;

        // ---- ending sequence ----------------------------------------------------------------
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("EndingSequence.OnBuildDone",
            EndingSequence.OnBuildDone, true);
        // EndingSequence's section also carries FinaleWaves and HudAmmoGlitch; each has its own
        // cleanup hook.
        GTFO.API.LevelAPI.OnLevelCleanup += EndingSequence.Clear;
        harmony.PatchAll(typeof(FinaleWaves));
        GTFO.API.LevelAPI.OnLevelCleanup += FinaleWaves.Clear;
        GTFO.API.LevelAPI.OnLevelCleanup += HudAmmoGlitch.Clear;
        AddComponent<HudAmmoGlitchTicker>();
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "EndingSequence", EndingSequence.EVENT_ID, EndingSequence.OnEvent);
        // The EndingSequence ticker is added after its event registration.
        AddComponent<EndingSequenceTicker>();

        // ---- area intel ---------------------------------------------------------------------
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("AreaIntel.Setup", AreaIntel.Setup, false);
        // AreaIntel is set up on entry, cleared on cleanup and ticked for the session.
        GTFO.API.LevelAPI.OnLevelCleanup += AreaIntel.Clear;
        AddComponent<AreaIntelTicker>();

        // ---- split fail ---------------------------------------------------------------------
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "SplitFail", SplitFail.EVENT_ID, SplitFail.OnEvent);
        // SplitFail combines an event, a patch class, a cleanup hook and a ticker.
        harmony.PatchAll(typeof(SplitFail));
        GTFO.API.LevelAPI.OnLevelCleanup += SplitFail.Clear;
        AddComponent<SplitFailTicker>();

        // ---- kill awake enemies outside a zone ---------------------------------------------
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "KillAwakeOutsideZone", 8674, ZoneKill.OnEvent);
        // ZoneKill's per-level state is cleared on cleanup, and its ticker runs for the session.
        GTFO.API.LevelAPI.OnLevelCleanup += ZoneKill.Clear;
        AddComponent<ZoneKillTicker>();

        if (DevTools)
        {
            // DramaWatch exists only with DevTools on; it has a cleanup hook and a ticker but no
            // setup hook.
            GTFO.API.LevelAPI.OnLevelCleanup += DramaWatch.Clear;
            AddComponent<DramaWatchTicker>();
        }

        // ---- music force --------------------------------------------------------------------
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "MusicForce", MusicForce.EVENT_ID, MusicForce.OnEvent);
        // MusicForce's patch class is applied right after its event registration, and its cleanup
        // follows.
        harmony.PatchAll(typeof(MusicForce));
        GTFO.API.LevelAPI.OnLevelCleanup += MusicForce.Clear;

        // ---- birth cap / spawner preview cleanup --------------------------------------------
        harmony.PatchAll(typeof(BirthCap));
        // BirthCap's patch stays for the session while its state is cleared per level.
        // SpawnerPreviewCleanup has a patch class only.
        GTFO.API.LevelAPI.OnLevelCleanup += BirthCap.Clear;
        harmony.PatchAll(typeof(SpawnerPreviewCleanup));

        // ---- event scan HUD -----------------------------------------------------------------
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("EventScanHud.Setup", EventScanHud.Setup, false);
        // EventScanHud is set up on entry and cleared on cleanup.
        GTFO.API.LevelAPI.OnLevelCleanup += EventScanHud.Clear;
        AddComponent<EventScanHudTicker>();

        // ---- portal side fix ----------------------------------------------------------------
        GTFO.API.LevelAPI.OnLevelCleanup += PortalSideFix.Clear;
        // PortalSideFix has only a cleanup hook and a ticker.
        AddComponent<PortalSideFixTicker>();

        // ---- music tester (Debug.MusicTester) -----------------------------------------------
        MusicTester.Enabled = Config.Bind("Debug", "MusicTester", false,
            "Insert / Shift+Insert = 게임 음악 종류를 차례로 바꿔 들어 봄, Home = 게임에 돌려줌 (MUSICTEST)").Value;
        // Enabled is assigned before this check, so MusicTester can read it. With the option off,
        // neither its patch class nor its ticker exists.
        if (MusicTester.Enabled)
        {
            harmony.PatchAll(typeof(MusicTester));
            AddComponent<MusicTesterTicker>();
        }

        // ---- lamp lights --------------------------------------------------------------------
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("LampLights.Setup", LampLights.Setup, false);
        // LampLights is set up on entry and ticked for the session.
        GTFO.API.LevelAPI.OnLevelCleanup += LampLights.Clear;
        AddComponent<LampLightsTicker>();

        // ---- cell fallback / adopt ----------------------------------------------------------
        harmony.PatchAll(typeof(CellFallback));
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("CellFallback.Setup", CellFallback.Setup, false);
        GTFO.API.LevelAPI.OnLevelCleanup += CellFallback.Clear;
        AddComponent<CellFallbackTicker>();
        // CellAdopt.Apply runs on build-done, after CellFallback.Setup has been subscribed to
        // entry.
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("CellAdopt.Apply", CellAdopt.Apply, true);
        // Not wrapped by LevelTimer. Each build batch passes its value b into the label, so batch
        // 3 logs "after batch 3".
        GTFO.API.LevelAPI.OnAfterBuildBatch += b => CellAdopt.FixClusters("after batch " + b);
        if (LevelDumps)
        {
            // SimAll needs LevelDumps and is labelled "level enter".
            GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("CellAdopt.SimAll",
                () => CellAdopt.SimAll("level enter"), false);
        }
        // CellAdopt's cleanup is unconditional, even though SimAll is gated.
        GTFO.API.LevelAPI.OnLevelCleanup += CellAdopt.Clear;
        if (LevelDumps)
        {
            GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("AreaNoResources.Dump",
                AreaNoResources.Dump, false);
        }

        // These patch classes are applied unconditionally at load.
        harmony.PatchAll(typeof(WatermarkName));
        harmony.PatchAll(typeof(WeaponTraits));
        harmony.PatchAll(typeof(EndingCredits));
        harmony.PatchAll(typeof(SkipPreSuccessFade));
        GTFO.API.LevelAPI.OnLevelCleanup += SkipPreSuccessFade.Clear;
        // SkipPreSuccessFade.Clear is hooked to both cleanup and build-done, so its state is also
        // reset when a new level finishes building.
        GTFO.API.LevelAPI.OnBuildDone += SkipPreSuccessFade.Clear;
        // AreaNoResources's patch and cleanup are unconditional; only its entry dump needs
        // LevelDumps.
        harmony.PatchAll(typeof(AreaNoResources));
        GTFO.API.LevelAPI.OnLevelCleanup += AreaNoResources.Clear;

        // AreaDoorOpen is set up on entry, cleared on cleanup and ticked. BloodFallTicker is added
        // with no level hooks here.
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("AreaDoorOpen.Setup", AreaDoorOpen.Setup, false);
        GTFO.API.LevelAPI.OnLevelCleanup += AreaDoorOpen.Clear;
        AddComponent<AreaDoorOpenTicker>();
        AddComponent<BloodFallTicker>();

        // ---- particle sleep (Performance.FxSleep) -------------------------------------------
        FxSleep.Enabled = Config.Bind("Performance", "FxSleep", true,
            "커스텀 타일(도넛방 피 폭포 등)의 파티클을 멀리 있거나 화면에 안 보일 때 멈춤").Value;
        // FxSleep.Setup, its cleanup and its ticker are registered whatever the option says; only
        // FxSleep.Enabled carries the option, which defaults to true.
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("FxSleep.Setup", FxSleep.Setup, false);
        GTFO.API.LevelAPI.OnLevelCleanup += FxSleep.Clear;
        AddComponent<FxSleepTicker>();

        // SpinProps is set up on entry, cleared on cleanup and ticked.
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("SpinProps.Setup", SpinProps.Setup, false);
        GTFO.API.LevelAPI.OnLevelCleanup += SpinProps.Clear;
        AddComponent<SpinPropsTicker>();

        // ---- performance lab (Debug.PerfLab) ------------------------------------------------
        PerfLab.Enabled = Config.Bind("Debug", "PerfLab", false,
            "성능 측정용: BepInEx/perflab_cmd.txt 의 명령(순간이동/측정/렌더러 묶음 끄기/스크린샷)을 실행. 평소에는 false").Value;
        // The PerfLab ticker, cleanup, JIT map and spawn-log patch are all skipped when the option
        // is off.
        if (PerfLab.Enabled)
        {
            AddComponent<PerfLabTicker>();
            GTFO.API.LevelAPI.OnLevelCleanup += PerfLab.Clear;
            // EnableJitMap is called at load, before any level is entered.
            StackProf.EnableJitMap();
        }
        if (PerfLab.Enabled)
        {
            harmony.PatchAll(typeof(PerfLabSpawnLog));
        }

        if (DevTools)
        {
            // NavPathCheck hooks exist only with DevTools on.
            GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("NavPathCheck.OnEnterLevel",
                NavPathCheck.OnEnterLevel, false);
            GTFO.API.LevelAPI.OnLevelCleanup += NavPathCheck.Clear;
            AddComponent<NavPathCheckTicker>();
        }
        if (DevTools)
        {
            if (LevelDumps)
            {
                // The NavProbe dump also needs LevelDumps. The overrides and the three nested log
                // patch classes need only DevTools, and each nested class is applied separately.
                GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("NavProbe.Dump", NavProbe.Dump, false);
            }
            // ApplyOverrides runs at load, before the NavProbe patches are applied.
            NavProbe.ApplyOverrides();
            harmony.PatchAll(typeof(NavProbe.VoxelVolumeLog));
            harmony.PatchAll(typeof(NavProbe.SourceCollectorLog));
            harmony.PatchAll(typeof(NavProbe.UnityGraphJobLog));
        }

        // These four features keep their patch classes for the session and reset per level through
        // their cleanup hooks.
        harmony.PatchAll(typeof(ForceCameraShake));
        GTFO.API.LevelAPI.OnLevelCleanup += ForceCameraShake.Clear;
        AddComponent<ForceCameraShakeTicker>();
        harmony.PatchAll(typeof(WaveSpawnRedirect));
        GTFO.API.LevelAPI.OnLevelCleanup += WaveSpawnRedirect.Clear;
        harmony.PatchAll(typeof(SensorHide));
        GTFO.API.LevelAPI.OnLevelCleanup += SensorHide.Clear;
        harmony.PatchAll(typeof(TerminalVisibility));
        // TerminalVisibility is set up on entry after its patch class is applied at load.
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("TerminalVisibility.Setup",
            TerminalVisibility.Setup, false);
        GTFO.API.LevelAPI.OnLevelCleanup += TerminalVisibility.Clear;

        if (LevelDumps)
        {
            // Four more dumps run on entry in this order, all gated on LevelDumps.
            GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("BulkheadDump.Dump", BulkheadDump.Dump, false);
            GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("PuzzleDump.Dump", PuzzleDump.Dump, false);
            GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("BigPickupDump.Dump", BigPickupDump.Dump, false);
            GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("GeneratorDump.Dump", GeneratorDump.Dump, false);
        }
        if (DevTools)
        {
            // The GeneratorDump patch class needs only DevTools, while the generator dump on entry
            // also needs LevelDumps.
            harmony.PatchAll(typeof(GeneratorDump));  // generator state log (dev)
        }

        harmony.PatchAll(typeof(ChargerDock));
        // Three events are registered together here: ChargerDockRelease, HealAllPlayers and
        // RunEventList.
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "ChargerDockRelease", ChargerDock.EVENT_ID, ChargerDock.OnEvent);
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "HealAllPlayers", HealAll.EVENT_ID, HealAll.OnEvent);
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "RunEventList", RunEventList.EVENT_ID, RunEventList.OnEvent);
        // HealAll.Register runs after its event definition has been added.
        HealAll.Register();
        GTFO.API.LevelAPI.OnLevelCleanup += HealAll.Clear;
        AddComponent<HealAllTicker>();
        // ChargerDock reloads once at load. On each cleanup, Clear runs first and Reload second,
        // because Reload is subscribed after Clear, so the next level starts from freshly reloaded
        // data.
        ChargerDock.Reload();
        GTFO.API.LevelAPI.OnLevelCleanup += ChargerDock.Clear;
        GTFO.API.LevelAPI.OnLevelCleanup += ChargerDock.Reload;
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("ChargerDock.OnBuildDone",
            ChargerDock.OnBuildDone, true);
        // ChargerAnim is set up on entry and again through OnBuildDone on build-done.
        // CustomTileMats.OnBuildDone is subscribed between those build-done hooks and
        // ChargerAnim's cleanup.
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("ChargerAnim.Setup", ChargerAnim.Setup, false);
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("ChargerAnim.OnBuildDone",
            ChargerAnim.OnBuildDone, true);
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("CustomTileMats.OnBuildDone",
            CustomTileMats.OnBuildDone, true);
        GTFO.API.LevelAPI.OnLevelCleanup += ChargerAnim.Clear;
        AddComponent<ChargerAnimTicker>();

        // Position marker (F8) - debug, off by default.
        if (Config.Bind("Debug", "PositionMarker", false,
                        "F8 을 누르면 카메라 위치와 바라보는 지점을 로그에 남김 (POSMARK)").Value)
        {
            // Added only when the option is on. The option's value is not kept anywhere.
            AddComponent<PositionMarker>();
        }

        // ---- door orientation ---------------------------------------------------------------
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("DoorFlip.Apply", DoorFlip.Apply, true);

        // ---- siren prop ---------------------------------------------------------------------
        ExtendedWardenEvents.EOSWardenEventManager.Current.AddEventDefinition(
            "SirenProp", SirenProp.EVENT_ID, SirenProp.OnEvent);
        // SirenProp is set up on build-done rather than on entry, and has an event, a cleanup hook
        // and a ticker.
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("SirenProp.Setup", SirenProp.Setup, true);
        GTFO.API.LevelAPI.OnLevelCleanup += SirenProp.Clear;
        AddComponent<SirenPropTicker>();

        // KeyContainerPin has only a build-done hook.
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("KeyContainerPin.Apply",
            KeyContainerPin.Apply, true);

        // ---- sound test ---------------------------------------------------------------------
        AddComponent<SoundTester>();

        // NadirClear has a build-done hook and a ticker but no cleanup hook.
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("NadirClear.OnBuildDone",
            NadirClear.OnBuildDone, true);
        AddComponent<NadirClearTicker>();

        // These tickers are added unconditionally and have no level hooks in Load.
        AddComponent<KnockbackTicker>();
        AddComponent<WeaponWavTicker>();
        AddComponent<WeaponSpeedTicker>();
        AddComponent<GearPartFixTicker>();

        AddComponent<RundownHoloTicker>();

        AddComponent<LssHudFixTicker>();

        // EmpSightSync: scope state synced right away on wield during / after EMP.
        // EmpSightSyncOnWield = false keeps the EOSExt.EMP default.
        EmpSightSync.Enabled = Config.Bind("Fix", "EmpSightSyncOnWield", true,
            "EMP(스코프 패널티 등) 중이나 끝난 뒤 무기를 꺼낼 때 조준경이 늦게 꺼지거나 1~1.5초 죽어 있던 것을 꺼내는 순간 현재 상태로 바로 맞춤. false = EOSExt.EMP 원래 동작").Value;
        // With the option off, neither the ticker nor the cleanup hook is added.
        // EmpSightSync.Enabled is still set to false first.
        if (EmpSightSync.Enabled)
        {
            AddComponent<EmpSightSyncTicker>();
            GTFO.API.LevelAPI.OnLevelCleanup += EmpSightSync.Clear;
        }

        // ---- drop log -----------------------------------------------------------------------
        GTFO.API.LevelAPI.OnEnterLevel += DropLog.OnEnterLevel;
        // DropLog.OnEnterLevel is subscribed directly, not through LevelTimer.Wrap.
        GTFO.API.LevelAPI.OnLevelCleanup += DropLog.Clear;
        AddComponent<DropLogTicker>();

        // ---- AWO EMP light link fix (AwoEmpLightLink) ---------------------------------------
        AwoEmpLightLink.Enabled = Config.Bind("Fix", "AwoEmpLightLink", true,
            "EMP(정전)가 끝날 때 조명을 AWO 이벤트로 바꾼 색 그대로 되돌림 (EOSExt.EMP 가 AWO 연결에 실패해서 처음 색으로 되돌리던 것, 예: 존 3 회색 조명이 빨갛게 깜빡임). false = 원래 동작").Value;
        // With the option on, AwoEmpLightLink runs on build-done and is cleared on cleanup. With
        // it off, neither hook is added.
        if (AwoEmpLightLink.Enabled)
        {
            GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("AwoEmpLightLink.OnBuildDone",
                AwoEmpLightLink.OnBuildDone, true);
            GTFO.API.LevelAPI.OnLevelCleanup += AwoEmpLightLink.Clear;
        }

        // ---- moving scan lerp freeze fix (MovableLerpGuard) --------------------------------
        // MovableLerpGuard = false restores pure game behavior.
        MovableLerpGuard.Enabled = Config.Bind("Fix", "MovableLerpGuard", true,
            "움직이는 스캔(T스캔)·움직이는 보안센서가 아주 짧은 구간을 지날 때 프레임이 한 번 끊기면 게임 원래 코드가 오류를 내고 그 자리에 영원히 멈추던 것을 막음 (진행값만 한 바퀴 돈 위치로 되돌림). false = 원래 동작").Value;
        // With the option off, the MovableLerpGuard patch class is never applied, so the game's
        // own method runs unpatched.
        if (MovableLerpGuard.Enabled)
        {
            harmony.PatchAll(typeof(MovableLerpGuard));
            GTFO.API.LevelAPI.OnLevelCleanup += MovableLerpGuard.Clear;
        }

        // ---- reload one-round-short fix (ReloadClipFix) ------------------------------------
        // ReloadClipFix = false restores pure game behavior.
        ReloadClipFix.Enabled = Config.Bind("Fix", "ReloadClipFix", true,
            "장전했을 때 탄창이 1발 덜 차는 게임 버그 수정 (탄 계산의 소수 내림 오차). false = 원래 동작").Value;
        // With the option off, the ReloadClipFix patch class is never applied and no cleanup hook
        // is added.
        if (ReloadClipFix.Enabled)
        {
            harmony.PatchAll(typeof(ReloadClipFix));
            GTFO.API.LevelAPI.OnLevelCleanup += ReloadClipFix.Clear;
        }
        // LpExcludeFix receives the plugin's Harmony instance and runs at load regardless of any
        // option.
        LpExcludeFix.Apply(harmony);

        // ---- frame-rate cap (development) ---------------------------------------------------
        int devCap = Config.Bind("Debug", "DevFrameCap", 0,
            "개발용: 레벨에 들어갈 때 프레임을 이 값으로 제한 (0 = 제한 안 함, 게임 설정 그대로). 배포판은 0").Value;
        // Only positive values add a hook. Zero and negative values leave the frame settings
        // untouched.
        if (devCap > 0)
        {
            // The lambda captures devCap from load and runs on every level entry, reapplying the
            // cap each time. It is not wrapped by LevelTimer.
            GTFO.API.LevelAPI.OnEnterLevel += () =>
            {
                // Any exception is swallowed, so a failure here does not propagate out of the
                // enter-level event.
                try
                {
                    // Unity ignores targetFrameRate while vSyncCount is non-zero, so vSync is
                    // turned off before the cap is set. Neither setting is restored afterward.
                    QualitySettings.vSyncCount = 0;
                    Application.targetFrameRate = devCap;
                    L.LogInfo($"DEVCAP 프레임 제한 {devCap}");
                }
                catch { }
            };
        }

        // Hallucination is set up on entry, cleared on cleanup and ticked for the session.
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("Hallucination.Setup", Hallucination.Setup, false);
        GTFO.API.LevelAPI.OnLevelCleanup += Hallucination.Clear;
        AddComponent<HallucinationTicker>();

        // ItemPlace runs on build-done; WorldDetach runs on entry. Each has its own cleanup hook.
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.Wrap("ItemPlace.OnBuildDone",
            ItemPlace.OnBuildDone, true);
        GTFO.API.LevelAPI.OnLevelCleanup += ItemPlace.Clear;
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.Wrap("WorldDetach.Setup", WorldDetach.Setup, false);
        GTFO.API.LevelAPI.OnLevelCleanup += WorldDetach.Clear;

        // Subscribed after every other entry handler in Load, so ReportEnter runs after all of
        // them, including the ones not wrapped by LevelTimer.
        GTFO.API.LevelAPI.OnEnterLevel += LevelTimer.ReportEnter;
        // The last build-done subscription, so ReportBuild runs after every build-done hook added
        // above.
        GTFO.API.LevelAPI.OnBuildDone += LevelTimer.ReportBuild;

        // Logged only after all registrations above have completed.
        L.LogInfo("WorldEventAnimControl 1.20.2 loaded.");
    }
}
