// Tests for jobs J01-J11 of plugin 001 (see /work/shared/JOBS.md).
using System.Reflection;
using CellSound;
using Host;
using LevelGeneration;
using Player;
using UnityEngine;
using WorldEventAnimControl;
using Xunit;

namespace Tests;

/// <summary>
/// Each test drives the loaded plugin only through GameHost: warden events given by type number
/// with the fields set in the lambda, frame steps, and level build, enter and cleanup. Assertions
/// read the shared Game.Log text or the state left on stub objects. The tests run one after
/// another, since the fixture disables parallel runs.
/// </summary>
public class Jobs01Tests
{
    /// <summary>
    /// The test builds a chain: world event object, then a trigger under it, then a sequencer, then
    /// an animator, then a moved part. An event filtered on the object's name therefore has to
    /// reach the part through that chain.
    /// </summary>
    [Fact]
    public void J01_WorldEventAnimation_StopRestoresCapturedPose_StartRestarts()
    {
        Level.Fresh();
        WorldEventManager.Current = new GameObject("WEM").AddComponent<WorldEventManager>();
        var obj = new GameObject("Door_A").AddComponent<LG_WorldEventObject>();
        // The GameObject is named Door_A, the same name both warden events below use as their
        // WorldEventObjectFilter.
        WorldEventManager.Current.m_worldEventObjects.Add(obj);
        var anim = new GameObject("Anim").AddComponent<Animator>();
        var part = new GameObject("Part").transform;
        part.SetParent(anim.transform, false);
        // The local position is set after parenting with worldPositionStays false, so (1,2,3) is
        // the pose relative to the animator that the stop event must bring back.
        part.localPosition = new Vector3(1, 2, 3);
        var seq = anim.gameObject.AddComponent<LG_AnimationSequencer>();
        seq.m_animator = anim;
        var trig = new GameObject("Trig").AddComponent<LG_WorldEventAnimationTrigger>();
        trig.transform.SetParent(obj.transform, false);
        trig.m_animationsOnTrigger = new[] { seq };

        // Entering the level comes after the pose is set and before the sequence moves the part,
        // so the captured value is (1,2,3) and not (9,9,9).
        GameHost.EnterLevel();                       // CaptureAll
        seq.StartSequence();
        part.localPosition = new Vector3(9, 9, 9);   // the animation moved it
        GameHost.WardenEvent(8651, e => e.WorldEventObjectFilter = "Door_A");
        Assert.Equal(new Vector3(1, 2, 3), part.localPosition);
        Assert.False(anim.enabled);
        Assert.False(seq.m_isPlaying);

        // The second event only re-enables the animator and restarts the sequencer. The part's
        // position is not checked after it.
        GameHost.WardenEvent(8652, e => e.WorldEventObjectFilter = "Door_A");
        Assert.True(anim.enabled);
        Assert.True(seq.m_isPlaying);
        GameHost.Cleanup();
    }

    [Fact]
    public void J02_LoopSound_PlayersFollowThePlayerUntilStopped()
    {
        Level.Fresh();
        // Count 2 gives two players. Duration 0.5 becomes the volume and FogTransitionDuration 1
        // the re-post interval, as the expected log line "volume 0.50 interval 1.00s" shows.
        GameHost.WardenEvent(8653, e => { e.SoundID = 4242; e.Count = 2; e.Duration = 0.5f; e.FogTransitionDuration = 1f; });
        Assert.Contains("LoopSound start 4242 x2 volume 0.50 interval 1.00s", Game.Log);
        // The players are read by reflection from LoopSound's private static s_players. The key
        // must be the uint 4242u, because a boxed int 4242 would not match a uint key in the
        // IDictionary lookup.
        var loops = (System.Collections.IDictionary)typeof(LoopSound).GetField("s_players", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var players = (List<CellSoundPlayer>)loops[4242u]!.GetType().GetField("Players")!.GetValue(loops[4242u])!;
        Assert.Equal(2, players.Count);
        // Each player's bus volume, keyed by player ID and AK_INVALID_GAME_OBJECT, must equal the
        // 0.5 volume from Duration.
        Assert.All(players, p => Assert.Equal(0.5f, AkSoundEngine.OutputBusVolumes[(p.ID, AkSoundEngine.AK_INVALID_GAME_OBJECT)]));

        GameHost.LocalPlayer.transform.position = new Vector3(10, 0, 0);
        GameHost.Frames(70);                         // follows and re-posts after the 1 s interval
        // Two posts are expected: the one at start and exactly one re-post. The 70 frames must
        // therefore pass the 1 s interval once but not twice.
        Assert.All(players, p => Assert.Equal(GameHost.LocalPlayer.EyePosition, p.Position));
        Assert.All(players, p => Assert.Equal(new uint[] { 4242, 4242 }, p.PostedEvents));

        // The stop event needs only the SoundID. Every player of that id must end recycled and not
        // playing.
        GameHost.WardenEvent(8654, e => e.SoundID = 4242);
        Assert.All(players, p => Assert.True(p.Recycled && !p.Playing));
        Assert.Contains("LoopSound stop 4242", Game.Log);
    }

    [Fact]
    public void J02_LoopSound_WavForTheIdPlaysThroughUnityInstead()
    {
        Level.Fresh();
        var pcm = new byte[44 + 800];   // 16 bit mono 8 kHz, silent
        Convert.FromHexString("524946460000000057415645666D74201000000001000100401F0000803E0000020010006461746120030000").CopyTo(pcm, 0);
        Level.Cfg("LoopSound/4343.wav", "");
        // The WAV bytes are written under the LoopSound folder of the config directory, named
        // after the sound id 4343.
        File.WriteAllBytes(Path.Combine(Level.CfgDir, "LoopSound", "4343.wav"), pcm);
        // With a WAV present for the id, a Unity AudioSource plays it. The source must loop at
        // volume 1 although Duration is 3, and the sound-engine start line must not be logged.
        GameHost.WardenEvent(8653, e => { e.SoundID = 4343; e.Count = 2; e.Duration = 3f; });
        var src = GameObject.Find("Bridetia_UnityLoopSound").GetComponentInChildren<AudioSource>();
        Assert.True(src.isPlaying && src.loop && src.volume == 1f);
        Assert.DoesNotContain("LoopSound start 4343 x2", Game.Log);
        Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<AudioListener>());
        GameHost.WardenEvent(8654, e => e.SoundID = 4343);
        // The source is expected gone only after one frame has passed following the stop event.
        GameHost.Frames(1);
        Assert.Null(GameObject.Find("Bridetia_UnityLoopSound").GetComponentInChildren<AudioSource>());
    }

    [Fact]
    public void J04_ScreenOverlay_ShowsDrawnCrackThenFades()
    {
        Level.Fresh();
        // The filter names an image "nofile" that does not exist. The overlay falls back to the
        // crack drawn in code, 960 pixels wide, and logs the missing 'nofile.png'. Duration gives
        // the hold and FogTransitionDuration the fade.
        GameHost.WardenEvent(8656, e => { e.Enabled = true; e.WorldEventObjectFilter = "nofile"; e.Duration = 0.2f; e.FogTransitionDuration = 0.2f; });
        var root = GameObject.Find("Bridetia_ScreenOverlay");
        Assert.NotNull(root);
        var img = root.transform.Find("Image").GetComponent<UnityEngine.UI.RawImage>();
        Assert.Equal(960, img.texture.width);        // the crack drawn in code
        Assert.Contains("'nofile.png' 없음", Game.Log);
        GameHost.Frames(10);
        Assert.True(root.activeSelf);
        GameHost.Frames(30);                         // hold 0.2 s + fade 0.2 s
        Assert.False(root.activeSelf);
        GameHost.Cleanup();
    }

    [Fact]
    public void J06_PenaltyRoulette_RollsPenaltiesAsEvents()
    {
        Level.Fresh();
        // Set P holds a single penalty, Hum. It starts sound 555 at volume 0.5 through the
        // loop-sound start event and stops it after its 0.5 s Duration. Interval 1 rolls again
        // every second.
        Level.Cfg("PenaltyRoulette.json", """{"Sets":[{"Name":"P","Interval":1,"Penalties":[{"Name":"Hum","SoundID":555,"Volume":0.5,"Duration":0.5}]}]}""");
        GameHost.WardenEvent(8658, e => { e.Enabled = true; e.WorldEventObjectFilter = "P"; });
        // The first roll is expected after a single frame.
        GameHost.Frames(1);
        Assert.Contains("PENALTY 'P' #1 → Hum", Game.Log);
        Assert.Contains("LoopSound start 555 x1 volume 0.50", Game.Log);   // event 8653
        GameHost.Frames(40);
        Assert.Contains("LoopSound stop 555", Game.Log);                   // event 8654 after Duration
        // Roll #2 is expected only after 71 frames in all, which is past the 1 s Interval.
        GameHost.Frames(30);
        Assert.Contains("PENALTY 'P' #2 → Hum", Game.Log);
        // Disabling uses the same filter P. No "#3" may appear anywhere in the log after 70 more
        // frames, so the roll timer must have stopped.
        GameHost.WardenEvent(8658, e => { e.Enabled = false; e.WorldEventObjectFilter = "P"; });
        GameHost.Frames(70);
        Assert.DoesNotContain("#3", Game.Log);
        GameHost.Cleanup();
    }

    [Fact]
    public void J06_PenaltyRoulette_ImpactSoundPlaysAfterTheWarningLead()
    {
        Level.Fresh();
        // PreSoundLead 1 delays the impact sound 556 by 1 s after the roll. Interval 999 keeps a
        // second roll out of the test.
        Level.Cfg("PenaltyRoulette.json", """{"Sets":[{"Name":"W","Interval":999,"Penalties":[{"Name":"Boom","PreSound":"warn","PreSoundLead":1,"SoundID":556,"Duration":0.5}]}]}""");
        GameHost.WardenEvent(8658, e => { e.Enabled = true; e.WorldEventObjectFilter = "W"; });
        GameHost.Frames(30);
        Assert.Contains("PENALTY 'W' #1 → Boom", Game.Log);
        Assert.DoesNotContain("LoopSound start 556", Game.Log);   // still the warning
        // The start is expected by 70 frames and the stop only by 110. This matches the 1 s lead,
        // then the 0.5 s Duration, for 1.5 s in all.
        GameHost.Frames(40);
        Assert.Contains("LoopSound start 556", Game.Log);
        Assert.DoesNotContain("LoopSound stop 556", Game.Log);
        GameHost.Frames(40);
        Assert.Contains("LoopSound stop 556", Game.Log);           // lead + Duration
        GameHost.Cleanup();
    }

    [Fact]
    public void J06_PenaltyRoulette_MissingFileUnknownSetOrBrokenJson_NoRolls()
    {
        Level.Fresh();
        GameHost.WardenEvent(8658, e => { e.Enabled = true; e.WorldEventObjectFilter = "P"; });
        Assert.Contains("PENALTY 설정 파일 없음", Game.Log);
        // Set Q exists but its Penalties list is empty. It is reported with the same missing-set
        // line as P, which is absent.
        Level.Cfg("PenaltyRoulette.json", """{"Sets":[{"Name":"Q","Penalties":[]}]}""");
        GameHost.WardenEvent(8658, e => { e.Enabled = true; e.WorldEventObjectFilter = "P"; });
        GameHost.WardenEvent(8658, e => { e.Enabled = true; e.WorldEventObjectFilter = "Q"; });   // no penalties
        Assert.Contains("PENALTY 세트 'P' 없음", Game.Log);
        Assert.Contains("PENALTY 세트 'Q' 없음", Game.Log);
        // The truncated JSON must log a failure rather than throw out of the event.
        Level.Cfg("PenaltyRoulette.json", "{\"Sets\":[");
        GameHost.WardenEvent(8658, e => { e.Enabled = true; e.WorldEventObjectFilter = "P"; });
        Assert.Contains("PENALTY 실패", Game.Log);
        // The prefix "PENALTY '" matches only roll lines such as "PENALTY 'P' #1". The missing-set
        // lines put other text after "PENALTY ", so they do not trip this check. This test ends
        // without GameHost.Cleanup.
        GameHost.Frames(5);
        Assert.DoesNotContain("PENALTY '", Game.Log);
    }

    [Fact]
    public void J07_ScreenTear_EffectOnFpsCameraUntilDurationEnds()
    {
        Level.Fresh();
        GameHost.WardenEvent(8659, e => { e.Enabled = true; e.Duration = 0.5f; });
        var cam = GameHost.LocalPlayer.FPSCamera.GetComponent<Camera>();
        // The effect is expected as a component on the local player's FPS camera object, enabled
        // right after the event.
        var fx = cam.GetComponent<ScreenTearEffect>();
        Assert.NotNull(fx);
        Assert.True(fx.enabled);
        // The effect is still on after 12 frames and must be off after 42, past the 0.5 s
        // Duration.
        GameHost.Frames(12);
        Assert.True(fx.enabled);
        GameHost.Frames(30);
        Assert.False(fx.enabled);                    // the camera's render switched it off after the tear
        GameHost.Cleanup();
    }

    [Fact]
    public void J03_PersistentDarkness_KeepsEveryLightOffTillLevelEnd()
    {
        Level.Fresh();
        var a = new GameObject("LampA").AddComponent<LG_Light>();
        var b = new GameObject("LampB").AddComponent<LG_Light>();
        // Enabled switches off every LG_Light present, here both lamps.
        GameHost.WardenEvent(8655, e => e.Enabled = true);
        Assert.False(a.enabled);
        Assert.False(b.enabled);

        a.SetEnabled(true);                          // something switches one back on
        // One frame is enough for the darkness to switch the lamp off again.
        GameHost.Frames(1);
        Assert.False(a.enabled);

        GameHost.Cleanup();                          // level end releases it
        a.SetEnabled(true);
        // After cleanup the lamp stays on across a frame, so the hold was released.
        GameHost.Frames(1);
        Assert.True(a.enabled);
    }

    [Fact]
    public void J05_ForceCameraShake_HeldOnThenRestored()
    {
        Level.Fresh();
        var cam = GameHost.LocalPlayer.FPSCamera;
        cam.m_constantShakeAmount = 0.2f;
        CellSettingsApply.CameraShakeSetting = 0f;   // player setting turns shake off
        // The finally block puts the static shake setting back to 1 and cleans up, so later tests
        // see shake on even if an assertion fails.
        try
        {
            // While the event runs, the camera's constant shake is forced to 1 and
            // ApplyCameraShakeAmount passes 0.7 through unchanged, although the setting is 0.
            // After the 0.5 s Duration, shake returns to 0.2 and 0.7 is scaled to 0.
            GameHost.WardenEvent(8657, e => { e.Enabled = true; e.Duration = 0.5f; });
            Assert.Equal(1f, cam.m_constantShakeAmount);
            Assert.Equal(0.7f, CellSettingsApply.ApplyCameraShakeAmount(0.7f));
            GameHost.Frames(40);
            Assert.Equal(0.2f, cam.m_constantShakeAmount);
            Assert.Equal(0f, CellSettingsApply.ApplyCameraShakeAmount(0.7f));
        }
        finally { CellSettingsApply.CameraShakeSetting = 1f; GameHost.Cleanup(); }
    }

    [Fact]
    public void J08_SirenProps_PlacedLitSpunAndTestKeySaves()
    {
        Level.Fresh();
        var prefab = new GameObject("SirenPrefab");
        var rotor = new GameObject("Rotor").transform;
        rotor.SetParent(prefab.transform, false);
        // Light points 0 and 2 sit under the rotor. With the glow, that makes the three lights
        // asserted below.
        foreach (var n in new[] { "LightPoint_0", "LightPoint_2" }) new GameObject(n).transform.SetParent(rotor, false);
        // The prefab is registered under the asset path the plugin loads it from.
        GTFO.API.AssetAPI.RegisterAsset("assets/bridetia/props/bridetia_siren.prefab", prefab);
        // Group A has one position, (1,2,3). The placed object is found as Bridetia_Siren_A_0,
        // from the group name and position index 0.
        Level.Cfg("SirenProps.json", """{"Groups":[{"Name":"A","FadeIn":0,"Positions":[{"x":1,"y":2,"z":3}]}]}""");

        GameHost.BuildDone();                        // Setup places the group, lights off
        var siren = GameObject.Find("Bridetia_Siren_A_0");
        Assert.Equal(new Vector3(1, 2, 3), siren.transform.position);
        var lights = siren.GetComponentsInChildren<Light>(true);
        Assert.Equal(3, lights.Length);              // two beams + glow
        Assert.All(lights, l => Assert.False(l.enabled));

        // Enabling group A switches on all three lights, the first at intensity 3, and starts the
        // rotor turning over the next frames.
        GameHost.WardenEvent(8660, e => { e.Enabled = true; e.WorldEventObjectFilter = "A"; });
        Assert.All(lights, l => Assert.True(l.enabled));
        Assert.Equal(3f, lights[0].intensity);
        var r0 = siren.transform.Find("Rotor").localRotation;
        GameHost.Frames(5);
        Assert.NotEqual(r0, siren.transform.Find("Rotor").localRotation);

        Input.Press(KeyCode.F10);                    // test key: place one where the camera looks
        GameHost.Frames(1);
        Input.Release(KeyCode.F10);
        Assert.Contains("SIREN F10 #1", Game.Log);
        // The placement made with the test key is saved as SirenPlaced.json in the config folder.
        Assert.True(File.Exists(Path.Combine(Level.CfgDir, "SirenPlaced.json")));
        GameHost.Cleanup();
        Assert.True(siren == null);                  // level end removes them
    }

    [Fact]
    public void J08_SirenProps_OtherLayoutGroupSkipped_HideObjectsHidden()
    {
        Level.Fresh();
        // LevelLayoutData 5 decides which entries apply. Group B, with LevelLayout 99, is skipped.
        // OldSiren, with LevelLayout 5, is hidden. Gone has no LevelLayout, so it is looked up and
        // reported missing.
        RundownManager.ActiveExpedition.LevelLayoutData = 5;
        var old = new GameObject("OldSiren");
        var lamp = old.AddComponent<LG_Light>();
        Level.Cfg("SirenProps.json", """{"Groups":[{"Name":"B","LevelLayout":99,"Positions":[{"x":1}]}],"HideObjects":[{"Name":"OldSiren","LevelLayout":5},{"Name":"Gone"}]}""");
        GameHost.BuildDone();
        Assert.DoesNotContain("SIREN 그룹 'B'", Game.Log);
        // Hiding deactivates the object and also disables its LG_Light.
        Assert.False(old.activeSelf);
        Assert.False(lamp.enabled);
        Assert.Contains("SIREN 숨길 오브젝트 'Gone' 없음", Game.Log);
        GameHost.Cleanup();
    }

    [Fact]
    public void J09_SetConditionDirect_SwitchesWorldEventCondition()
    {
        Level.Fresh();
        // Count carries the condition number and Enabled its new value. The log line shows the
        // change from True to False.
        GameHost.WardenEvent(8661, e => { e.Count = 7; e.Enabled = true; });
        Assert.True(WorldEventManager.GetCondition(7));
        GameHost.WardenEvent(8661, e => { e.Count = 7; e.Enabled = false; });
        Assert.False(WorldEventManager.GetCondition(7));
        Assert.Contains("CONDSET 컨디션 7: True -> False", Game.Log);
    }

    [Fact]
    public void J10_ChargerDock_AdoptsGeneratorAndEventUnlocks()
    {
        Level.Fresh();
        // Dock D1 stands at (5,0,0). Its insert events come from list EventsOnActivate of block
        // 9010, which is registered below.
        Level.Cfg("ChargerDock.json", """{"Docks":[{"Name":"D1","Position":{"x":5,"y":0,"z":0},"ItemPose":null,"AlignShift":null,"SerialMode":"Keep","Cords":false,"OnInsertEvents":{"Block":9010,"List":"EventsOnActivate"}}]}""");
        var events = new GameData.WardenObjectiveDataBlock { persistentID = 9010 };
        // The block's single event uses the same type as J09, with Count 10 and Enabled true, so
        // running it sets condition 10 to true, as asserted at the end.
        events.EventsOnActivate.Add(new GameData.WardenObjectiveEventData { Type = (GameData.eWardenObjectiveEventType)8661, Count = 10, Enabled = true });
        GameData.WardenObjectiveDataBlock.AddBlock(events);
        WorldEventManager.SetCondition(10, false);
        GameHost.Cleanup();                          // level end reloads ChargerDock.json
        try
        {
            var gen = new GameObject("Gen").AddComponent<LG_PowerGenerator_Core>();
            // The generator stands 0.3 from the dock's position.
            gen.transform.position = new Vector3(5, 0, 0.3f);
            gen.Setup();                             // Setup postfix adopts it (within Radius)
            Assert.Contains("DOCK 'D1' = 발전기 'Gen'", Game.Log);
            gen.m_currentState.status = ePowerGeneratorStatus.Powered;

            // Removal is refused while the dock is locked, as it is from the start, so the
            // generator stays powered.
            gen.AttemptPowerCellRemove(SNetwork.SNet.LocalPlayer, null!);
            Assert.Equal(ePowerGeneratorStatus.Powered, gen.m_currentState.status);   // locked at start
            Assert.Contains("DOCK 'D1' 빼기 거부", Game.Log);

            // Enabled true unlocks: the log reports lock False applied to one dock. The next
            // removal then leaves the generator unpowered and able to take a cell.
            GameHost.WardenEvent(8662, e => { e.Enabled = true; e.WorldEventObjectFilter = "D1"; });
            Assert.Contains("DOCK 'D1' 잠금 False: 1개 적용", Game.Log);
            gen.AttemptPowerCellRemove(SNetwork.SNet.LocalPlayer, null!);
            Assert.Equal(ePowerGeneratorStatus.UnPowered, gen.m_currentState.status);
            Assert.True(gen.m_canTakePowerCell);

            // the game's insert path: the dock's own cell (item 10003) runs its insert events
            var cell = new GameObject("Cell").AddComponent<Item>();
            cell.ItemDataBlock = new GameData.ItemDataBlock { persistentID = 10003 };
            // Inserting an item with persistentID 10003 runs the dock's insert events. The log
            // names their count, the block and the list.
            gen.AttemptPowerCellInsert(SNetwork.SNet.LocalPlayer, cell);
            Assert.Contains("DOCK 'D1' 꽂기 이벤트 1개 실행 (블록 9010 EventsOnActivate)", Game.Log);
            Assert.True(WorldEventManager.GetCondition(10));
        }
        finally
        {
            // Deleting ChargerDock.json and cleaning up means later level ends load no dock.
            WorldEventManager.SetCondition(10, false);
            File.Delete(Path.Combine(Level.CfgDir, "ChargerDock.json"));
            GameHost.Cleanup();                      // drop the loaded docks for later tests
        }
    }

    [Fact]
    public void J11_HealAll_RaisesPlayersToShareOfMax()
    {
        Level.Fresh();
        var me = GameHost.LocalPlayer.Damage;
        me.HealthMax = 100f; me.Health = 20f;
        var bot = new GameObject("Bot").AddComponent<PlayerAgent>();
        bot.Owner = new SNetwork.SNet_Player { NickName = "Bot", IsBot = true };
        var bd = bot.gameObject.AddComponent<Dam_PlayerDamageBase>();
        bd.HealthMax = 100f; bd.Health = 80f;
        PlayerManager.PlayerAgentsInLevel.Add(bot);

        // Duration 0.5 is the share of max health. The local player rises from 20 to 50, and the
        // bot at 80 is left alone. The log counts 2 players at 50%.
        GameHost.WardenEvent(8663, e => { e.Duration = 0.5f; e.WorldEventObjectFilter = "sound=777"; });
        Assert.Equal(50f, me.Health);
        Assert.Equal(80f, bd.Health);                // already above the share: left alone
        Assert.Contains("HEALALL 2명 체력 50%", Game.Log);
        GameHost.Frames(70);                         // the 1 s check
        // The check names the player, the health 50.0 and that the heal applied.
        Assert.Contains("HEALALL 'Player' 확인: 50.0 (적용됨)", Game.Log);
        GameHost.Cleanup();
    }
}
