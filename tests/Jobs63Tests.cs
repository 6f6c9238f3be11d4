// Tests for jobs J63-J80 of plugin 001 (see /work/shared/JOBS.md).
using Host;
using LevelGeneration;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// Each test starts from Level.Fresh(), builds a small scene, writes any config with Level.Cfg,
/// drives the host through BuildDone, EnterLevel or Frames, and then checks object state and lines
/// in Game.Log. Tests that set shared statics or start level-wide behaviour undo them in finally
/// blocks.
/// </summary>
public class Jobs63Tests
{
    /// <summary>
    /// Gets the zone for the alias from Level.Zone and attaches one new LG_Area, linked both ways
    /// through area.m_zone and z.m_areas. The area comes back through the out parameter so tests
    /// can parent objects to it or point gates at it.
    /// </summary>
    static LG_Zone Zone(int alias, out LG_Area area)
    {
        var z = Level.Zone(alias);
        area = new GameObject("Area" + alias).AddComponent<LG_Area>();
        area.m_zone = z;
        z.m_areas.Add(area);
        return z;
    }

    /// <summary>
    /// Both doors start mirrored at x scale -1. The rule for zone 5 uses LevelLayout 0 and the rule
    /// for zone 6 uses 999, and the assertions expect only the door leading into zone 5 to end at
    /// +1. The mirrored ExitSign under area 5 is also expected to read +1 after the build.
    /// </summary>
    [Fact]
    public void J63_DoorFlip_UnmirrorsDoorsIntoWantedZone()
    {
        Level.Fresh();
        Zone(5, out var a5);
        Zone(6, out var a6);
        var sign = new GameObject("ExitSign");
        sign.transform.SetParent(a5.transform, false);
        sign.transform.localScale = new Vector3(-1, 1, 1);
        // Local factory that builds a door whose Gate links to the given area, already mirrored,
        // so a door the rule skips stays at -1.
        LG_SecurityDoor Door(LG_Area to)
        {
            var d = new GameObject("Door").AddComponent<LG_SecurityDoor>();
            d.Gate = new GameObject("Gate").AddComponent<LG_Gate>();
            d.Gate.m_linksTo = to;
            d.transform.localScale = new Vector3(-1, 1, 1);
            return d;
        }
        var d5 = Door(a5);
        var d6 = Door(a6);
        // The config has to exist before BuildDone, because the flip is only checked after the
        // build.
        Level.Cfg("DoorFlip.json", "{ \"Rules\": [ { \"LevelLayout\": 0, \"Zones\": [5] }, { \"LevelLayout\": 999, \"Zones\": [6] } ] }");
        GameHost.BuildDone();
        Assert.Equal(1f, d5.transform.localScale.x);
        Assert.Equal(-1f, d6.transform.localScale.x);
        Assert.Equal(1f, sign.transform.localScale.x);
        Assert.Contains("DoorFlip: ZONE 5 보안문", Game.Log);
    }

    /// <summary>
    /// The key's SpawnZone is zone 3, so the zone 3 rule applies to the container holding it. The
    /// box is moved to (10,0,20), and the key follows as its child. The crate under the other
    /// marker is hidden, while the box itself stays active.
    /// </summary>
    [Fact]
    public void J64_KeyContainerPin_MovesContainerAndHidesNearbyProps()
    {
        Level.Fresh();
        var zone = Zone(3, out _);
        var producer = new GameObject("Marker").AddComponent<LG_MarkerProducer>();
        var box = new GameObject("KeyBox").AddComponent<LG_WeakResourceContainer>();
        box.transform.SetParent(producer.transform, false);
        var key = new GameObject("Key").AddComponent<KeyItemPickup_Core>();
        key.transform.SetParent(box.transform, false);
        key.KeyItem = new KeyItem { PublicName = "KEY_RED", SpawnZone = zone };
        var near = new GameObject("NearMarker").AddComponent<LG_MarkerProducer>();
        // This marker sits 1 m along x from the pinned position, close enough that the test
        // expects its child prop to be hidden.
        near.transform.position = new Vector3(11, 0, 20);
        var prop = new GameObject("Crate");
        prop.transform.SetParent(near.transform, false);
        Level.Cfg("KeyContainerPin.json", "{ \"Rules\": [ { \"Zone\": 3, \"Position\": { \"X\": 10, \"Y\": 0, \"Z\": 20 }, \"RotY\": 90 } ] }");
        GameHost.BuildDone();
        Assert.Equal(new Vector3(10, 0, 20), box.transform.position);
        Assert.Equal(new Vector3(10, 0, 20), key.transform.position);
        Assert.False(prop.activeSelf);
        Assert.True(box.gameObject.activeSelf);
        Assert.Contains("주변 소품 1개 숨김", Game.Log);
    }

    /// <summary>
    /// The test starts with vSync on and no frame cap (-1). Entering the level is expected to turn
    /// vSync off and set the target to 30. Unity ignores targetFrameRate while vSync is on, so both
    /// settings are checked.
    /// </summary>
    [Fact]
    public void J80_DevFrameCap_CapsFrameRateOnEnter()
    {
        Level.Fresh();
        QualitySettings.vSyncCount = 1;
        Application.targetFrameRate = -1;
        GameHost.EnterLevel();
        Assert.Equal(0, QualitySettings.vSyncCount);
        Assert.Equal(30, Application.targetFrameRate);
        Assert.Contains("DEVCAP 프레임 제한 30", Game.Log);
    }

    [Fact]
    public void J65_SoundTester_PagesThroughSoundsAndVoices()
    {
        Level.Fresh();
        // the tester reads its file once, on the first key: start it over for this test
        var tester = UnityEngine.Object.FindObjectsOfType<WorldEventAnimControl.SoundTester>()[0];
        // Sets the private m_loaded field back to false through reflection, so the next key press
        // reads the SoundTest.json written below and not a list loaded earlier.
        typeof(WorldEventAnimControl.SoundTester).GetField("m_loaded", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(tester, false);
        Level.Cfg("SoundTest.json", "{ \"Enabled\": true, \"Sounds\": [\"ALARM_A\", \"ALARM_B\"], \"Voices\": [ { \"Id\": 77, \"Name\": \"hey\" } ] }");
        // Each call is one press, one frame and one release, so the tester sees a single key-down.
        void Key(KeyCode k) { Input.Press(k); GameHost.Frames(1); Input.Release(k); }
        // The second PageDown reaches [2/2] ALARM_B, and the PageUp after it steps back, so the
        // last sound line must end in [1/2] ALARM_A.
        Key(KeyCode.PageDown);
        Key(KeyCode.PageDown);
        Key(KeyCode.PageUp);
        Assert.Contains("SOUNDTEST 소리 [2/2] ALARM_B", Game.Log);
        Assert.EndsWith("[1/2] ALARM_A", Game.Log.Split('\n').Last(l => l.Contains("SOUNDTEST 소리")));
        // With Shift held, PageDown pages through Voices instead. The only voice, id 77, is
        // expected as a forced dialog with the local player as source.
        Input.Press(KeyCode.LeftShift);
        Key(KeyCode.PageDown);
        Input.Release(KeyCode.LeftShift);
        Assert.Contains(Player.PlayerDialogManager.ForcedDialogs, d => d.DialogID == 77 && d.Source == GameHost.LocalPlayer);
        // End is expected to stop playback and log the stop line.
        Key(KeyCode.End);
        Assert.Contains("SOUNDTEST 정지", Game.Log);
    }

    /// <summary>
    /// There are three positions, m_amountOfPositions is 2, and LerpAmount starts out of range at
    /// 5.25. After one UpdateMovementRoutine the guard must have brought it within 0 to 3. It must
    /// also have placed the scan at x 0.25, between the first two positions, and logged the
    /// object's name.
    /// </summary>
    [Fact]
    public void J73_MovableLerpGuard_KeepsLerpInRange()
    {
        Level.Fresh();
        var scan = new GameObject("TScan").AddComponent<ChainedPuzzles.CP_BasicMovable>();
        scan.m_typeOfMovement = ChainedPuzzles.MovementType.Lerp;
        foreach (var x in new[] { 0f, 1f, 2f }) scan.ScanPositions.Add(new Vector3(x, 0, 0));
        scan.m_amountOfPositions = 2;
        scan.LerpAmount = 5.25f;
        scan.UpdateMovementRoutine();
        Assert.InRange(scan.LerpAmount, 0f, 3f);
        Assert.Equal(0.25f, scan.transform.position.x, 3);
        Assert.Contains("MOVEGUARD 'TScan'", Game.Log);
    }

    [Fact]
    public void J74_ReloadClipFix_FillsTheClip()
    {
        Level.Fresh();
        // The slot holds 0.9 ammo at a cost of 0.3 per bullet, which should be 3 bullets. In
        // floating point 0.9/0.3 comes out just under 3, so the int cast gives 2.
        var ammo = new Player.PlayerAmmoStorage();
        var slot = ammo.StandardAmmo;
        slot.CostOfBullet = 0.3f;
        slot.BulletClipSize = 10;
        slot.AmmoInPack = 0.9f;
        Assert.True((int)(slot.AmmoInPack / slot.CostOfBullet) < 3); // the game's rounding is one short here
        // Called with 0 bullets currently in the clip, the patched call must return the full 3.
        // ShownClip for the slot must also show 3.
        int clip = ammo.GetClipBulletsFromPack(0, Player.AmmoType.Standard);
        Assert.Equal(3, clip);
        Assert.Equal(3, ammo.ShownClip[slot]);
        Assert.Contains("RELOADFIX Standard", Game.Log);
    }

    /// <summary>
    /// TraceFlashlight is a shared static switch, so the finally block turns it off again.
    /// Switching an unrelated lamp off, or the flashlight on, must log nothing. Only switching off
    /// the inventory's own m_flashlightCLight produces a trace line.
    /// </summary>
    [Fact]
    public void J79_FlashlightTrace_LogsLocalFlashlightSwitchOff()
    {
        Level.Fresh();
        var inv = GameHost.LocalPlayer.gameObject.AddComponent<Player.PlayerInventoryBase>();
        inv.m_flashlightCLight = new GameObject("Flashlight").AddComponent<CullingSystem.C_Light>();
        inv.FlashlightEnabled = true;
        var other = new GameObject("Lamp").AddComponent<CullingSystem.C_Light>();
        WorldEventAnimControl.EntryPoint.TraceFlashlight.Value = true;
        try
        {
            other.SetOn(false);
            inv.m_flashlightCLight.SetOn(true);
            Assert.DoesNotContain("FLTRACE", Game.Log);
            inv.m_flashlightCLight.SetOn(false);
            Assert.Contains("flashlight SetOn(false)", Game.Log);
        }
        finally { WorldEventAnimControl.EntryPoint.TraceFlashlight.Value = false; GameHost.Cleanup(); }
    }

    [Fact]
    public void J66_NadirClear_CountsEachDownOnce()
    {
        Level.Fresh();
        // Layout 12 matches the Levels list in the config, so the counter becomes active on
        // BuildDone.
        RundownManager.ActiveExpedition.LevelLayoutData = 12;
        var loco = GameHost.LocalPlayer.gameObject.AddComponent<Player.PlayerLocomotion>();
        Level.Cfg("NadirClear.json", "{ \"FailAt\": 2, \"Levels\": [12] }");
        GameHost.BuildDone();
        Assert.Contains("NADIRCLEAR level 12: active True, fail at 2 downs", Game.Log);
        // The sequence is Downed, Stand, Downed, with three frames for each state. The standing
        // phase in between lets the second fall count as a new down, giving 2, not 1 or 3
        // frame-by-frame counts.
        foreach (var state in new[] { Player.PlayerLocomotion.PLOC_State.Downed, Player.PlayerLocomotion.PLOC_State.Stand, Player.PlayerLocomotion.PLOC_State.Downed })
        {
            loco.m_currentStateEnum = state;
            GameHost.Frames(3);
        }
        Assert.Equal(2, WorldEventAnimControl.NadirClear.Downs);
        Assert.Contains("NADIRCLEAR down #2: Player (slot 0)", Game.Log);
        // LocalProgression's clear check: a clean clear is withheld past FailAt downs
        Assert.False(LocalProgression.LocalProgressionManager.AllSectorCompletedWithoutBoosterAndCheckpoint(true, true, true, false, false));
        Assert.Contains("NADIRCLEAR clear without booster/checkpoint, but 2 downs (>= 2) -> NADIR not recorded", Game.Log);
        // another level layout: not counted
        RundownManager.ActiveExpedition.LevelLayoutData = 13;
        GameHost.BuildDone();
        loco.m_currentStateEnum = Player.PlayerLocomotion.PLOC_State.Stand;
        GameHost.Frames(1);
        loco.m_currentStateEnum = Player.PlayerLocomotion.PLOC_State.Downed;
        GameHost.Frames(1);
        Assert.Equal(0, WorldEventAnimControl.NadirClear.Downs);
    }

    [Fact]
    public void J67_WeaponSpeed_SetsMoveSpeedForWieldedWeapon()
    {
        Level.Fresh();
        var me = GameHost.LocalPlayer;
        // The run speed starts at 4 and the crouch speed at 1, so a 0.5 factor should give 2 and
        // 0.5.
        me.PlayerData = new GameData.PlayerDataBlock { walkMoveSpeed = 2, runMoveSpeed = 4, airMoveSpeed = 3, crouchMoveSpeed = 1 };
        var inv = me.gameObject.AddComponent<Player.PlayerInventoryBase>();
        inv.WieldedItem = new GameObject("Hammer").AddComponent<ItemEquippable>();
        inv.WieldedItem.ArchetypeData = new GameData.ArchetypeDataBlock { persistentID = 42 };
        Level.Cfg("WeaponSpeed.json", "{ \"Rules\": [ { \"Name\": \"Hammer\", \"ArchetypeIDs\": [42], \"Speed\": 0.5 } ] }");
        // The wielded item's archetype persistentID 42 matches the rule. After these frames, every
        // speed in PlayerData is expected to be scaled.
        GameHost.Frames(3, 0.6f);
        Assert.Equal(2f, me.PlayerData.runMoveSpeed);
        Assert.Equal(0.5f, me.PlayerData.crouchMoveSpeed);
        Assert.Contains("WEAPONSPEED move speed x0.50 while holding Hammer (archetype 42)", Game.Log);
        File.Delete(Path.Combine(Level.CfgDir, "WeaponSpeed.json"));
        // With the config file deleted, the same frames must restore the original run speed of 4.
        GameHost.Frames(3, 0.6f);
        Assert.Equal(4f, me.PlayerData.runMoveSpeed);
    }

    [Fact]
    public void J71_DropLog_LogsStateJumpAndFallBelowLanding()
    {
        Level.Fresh();
        // ElevatorShaftLanding.Current is a shared static, so it is cleared in finally together
        // with GameHost.Cleanup.
        var landing = new GameObject("Landing").AddComponent<ElevatorShaftLanding>();
        landing.transform.position = new Vector3(0, 10, 0);
        ElevatorShaftLanding.Current = landing;
        GameHost.LocalPlayer.transform.position = new Vector3(0, 10, 0);
        try
        {
            GameHost.EnterLevel();
            Assert.Contains("DROPLOG level enter: master True, players 1, cage none, landing (0.0,10.0,0.0)", Game.Log);
            GameHost.Frames(1);
            // The player drops from y 10 to y 2, which is 8 m below the landing. The next frame
            // must log the jump and the player's new position.
            GameHost.LocalPlayer.transform.position = new Vector3(0, 2, 0);
            GameHost.Frames(1);
            Assert.Contains("DROPLOG +", Game.Log);
            Assert.Contains("BELOW THE LANDING JUMP 8.0 m from (0.0,10.0,0.0)", Game.Log);
            Assert.Contains("| me Player (0.0,2.0,0.0)", Game.Log);
        }
        finally { ElevatorShaftLanding.Current = null; GameHost.Cleanup(); }
    }

    [Fact]
    public void J76_Hallucination_TestKeyPlaysPhantomSoundCloserEachRepeat()
    {
        Level.Fresh();
        // StartDelay 999 keeps timed playback out of the test, so only the Keypad5 test key
        // triggers a sound. The one sound is played 10 m in front, repeated twice, with Approach 4
        // for each repeat.
        Level.Cfg("Hallucination.json", "{ \"StartDelay\": 999, \"TestKey\": \"Keypad5\", \"Sounds\": [ { \"Name\": \"WHISPER\", \"Where\": \"front\", \"Dist\": [10], \"Repeat\": 2, \"Approach\": 4 } ] }");
        try
        {
            GameHost.EnterLevel();
            Assert.Contains("HALLU 환청 켜짐: 소리 1종", Game.Log);
            Assert.Contains("시험 키 Keypad5", Game.Log);
            Input.Press(KeyCode.Keypad5);
            GameHost.Frames(1);
            Input.Release(KeyCode.Keypad5);
            // These thirty frames give both repeats time to play before the summary line is
            // checked.
            GameHost.Frames(30);
            Assert.Contains("HALLU 환청 'WHISPER' 앞 10 m x2 (시험 키 1/1)", Game.Log);
        }
        finally { GameHost.Cleanup(); }
    }

    [Fact]
    public void J77_ItemPlace_CachesBigPickupsAndPlacesThem()
    {
        Level.Fresh();
        var item = new GameObject("Cell").AddComponent<CarryItemPickup_Core>();
        item.ItemDataBlock = new GameData.ItemDataBlock { persistentID = 131 };
        item.PublicName = "CELL";
        item.m_sync = item.gameObject.AddComponent<LG_PickupItem_Sync>();
        // The build must cache the one carry pickup, and FindAll(131) must return exactly that
        // object from the cache.
        GameHost.BuildDone();
        Assert.Contains("ITEMPLACE 큰 아이템 1개 기억해 둠", Game.Log);
        var found = WorldEventAnimControl.ItemPlace.FindAll(131);
        Assert.Same(item, Assert.Single(found));
        // Place must succeed and move the item from the origin to (5,0,7). It must also report the
        // item as loose and log the old and new positions.
        Assert.True(WorldEventAnimControl.ItemPlace.Place(found[0], new Vector3(5, 0, 7), 90f, "test"));
        Assert.Equal(new Vector3(5, 0, 7), item.transform.position);
        Assert.True(WorldEventAnimControl.ItemPlace.IsLoose(item));
        Assert.Contains("ITEMPLACE 'CELL' (0.00,0.00,0.00) -> (5.00,0.00,7.00)", Game.Log);
        // after cleanup the cache is dropped: the next look-up scans the level again
        GameHost.Cleanup();
        WorldEventAnimControl.ItemPlace.FindAll(131);
        Assert.Contains("ITEMPLACE 아이템 131: 기억한 목록에 없어 레벨 전체에서 찾음 -> 1개", Game.Log);
    }

    [Fact]
    public void J75_LpExcludeFix_ExcludedExpeditionsSkippedByTierCount()
    {
        Level.Fresh();
        var db = new GameData.RundownDataBlock { name = "RD_TEST" };
        var kept = new GameData.ExpeditionInTierData();
        var excluded = new GameData.ExpeditionInTierData { ExcludeFromProgression = true };
        var off = new GameData.ExpeditionInTierData { Enabled = false, ExcludeFromProgression = true };
        // Only kept counts toward the tier, so the result is 1. Excluded is counted as left out
        // but stays enabled afterwards. Off was already disabled and is not counted as left out.
        db.TierB.Add(kept); db.TierB.Add(excluded); db.TierB.Add(off);
        int n = LocalProgression.LocalProgressionManager.AccumulateTierClearance(db, GameData.eRundownTier.TierB);
        Assert.Equal(1, n);
        Assert.True(excluded.Enabled);
        Assert.False(off.Enabled);
        Assert.Contains("LPEXCLUDE RD_TEST TierB: 1 expedition(s) left out", Game.Log);
    }

    [Fact]
    public void J78_LegacyTargetGuard_SkipsIncompleteCallsAndPassesCompleteOnes()
    {
        Level.Fresh();
        GameHost.BuildDone();
        var m = typeof(LEGACY.LegacyOverride.Patches.PrioritizeEnemyTargeting).GetMethod("UpdateTracking")!;
        // After the build, UpdateTracking must carry a prefix declared by a type named
        // LegacyTargetGuard.
        Assert.Contains(HarmonyLib.Harmony.GetPatchInfo(m)!.Prefixes, p => p.PatchMethod.DeclaringType!.Name == "LegacyTargetGuard");
        // a navigation without owner: LEGACY would throw, the guard skips it
        LEGACY.LegacyOverride.Patches.PrioritizeEnemyTargeting.UpdateTracking(new Enemies.EnemyCourseNavigation());
        Assert.Contains("LegacyTargetGuard: 빈 값이라 LEGACY 적 추적 건너뜀", Game.Log);
        // complete data goes through: LEGACY turns the enemy to the living player in its own node
        var here = Level.Zone(1).m_courseNodes[0];
        var nav = Level.Enemy(here.m_zone, Agents.AgentMode.Agressive).AI.m_courseNavigation;
        var far = new GameObject("Far").AddComponent<Player.PlayerAgent>();
        far.CourseNode = Level.Zone(2).m_courseNodes[0];
        // The enemy's current target stands in a zone 2 node, while the local player is placed in
        // the enemy's own zone 1 node.
        nav.m_targetRef = new Agents.AgentTarget { m_agent = far };
        GameHost.LocalPlayer.CourseNode = here;
        LEGACY.LegacyOverride.Patches.PrioritizeEnemyTargeting.UpdateTracking(nav);
        Assert.Same(GameHost.LocalPlayer, nav.m_targetRef.m_agent);
        // a target without a course node is incomplete: skipped, the target stays
        far.CourseNode = null!;
        nav.m_targetRef.m_agent = far;
        LEGACY.LegacyOverride.Patches.PrioritizeEnemyTargeting.UpdateTracking(nav);
        Assert.Same(far, nav.m_targetRef.m_agent);
    }

    [Fact]
    public void J68_RundownHolo_MovesTheRundownMapLayers()
    {
        Level.Fresh();
        // The hierarchy is PageRundown, then MovingContent, then Rundown, then the two GUIX
        // layers. The second layer starts at y -1, and both start at x 0 with scale 1.
        var menu = new GameObject("MainMenu").AddComponent<MainMenuGuiLayer>();
        menu.PageRundownNew = new GameObject("PageRundown").AddComponent<CellMenu.CM_PageRundown_New>();
        var root = new GameObject("Rundown").transform;
        var moving = new GameObject("MovingContent").transform;
        moving.SetParent(menu.PageRundownNew.transform, false);
        root.SetParent(moving, false);
        var layers = new[] { "GUIX_layer_1", "GUIX_layer_2" }.Select((n, i) =>
        {
            var t = new GameObject(n).transform;
            t.SetParent(root, false);
            t.localPosition = new Vector3(0, -i, 0);
            return t;
        }).ToArray();
        MainMenuGuiLayer.Current = menu;
        // WaitSeconds 0, BlendIn 0 and MoveAfterIntroOnly false let the offset of 5 and the scale
        // of 2 apply within these few frames.
        Level.Cfg("RundownHolo.json", "{ \"WaitSeconds\": 0, \"Dump\": false, \"MoveAfterIntroOnly\": false, \"BlendIn\": 0, \"OffsetX\": 5, \"Scale\": 2 }");
        try
        {
            GameHost.Frames(4, 0.6f);
            Assert.Contains("RUNDOWNHOLO config: Enabled True Offset (5,0) Scale 2", Game.Log);
            Assert.Equal(5f, layers[0].localPosition.x, 3);
            Assert.Equal(2f, layers[0].localScale.x, 3);
            // Once the config file is gone, the layer must return to its original x of 0. The
            // finally block clears the shared MainMenuGuiLayer.Current.
            File.Delete(Path.Combine(Level.CfgDir, "RundownHolo.json"));
            GameHost.Frames(4, 0.6f);
            Assert.Equal(0f, layers[0].localPosition.x, 3);
        }
        finally { MainMenuGuiLayer.Current = null; }
    }
}
