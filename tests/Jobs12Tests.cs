// Jobs J12-J21 of plugin 001, each driven as the program runs it.
using AIGraph;
using Agents;
using Enemies;
using Host;
using LevelGeneration;
using UnityEngine;
using Xunit;

namespace Tests;

public class Jobs12Tests
{
    /// <summary>
    /// Zone 5 is the kept zone, and zone 6 holds one sleeping enemy and three awake ones. The
    /// event's Count of 5 names the kept zone, which the log echoes before any frame runs. The kill
    /// is spread over frames: after the first frame exactly two of the three awake enemies are
    /// dead, and after the second all three are. The awake enemy inside zone 5 and the hibernating
    /// one outside both survive, and the log counts three kills.
    /// </summary>
    [Fact]
    public void J21_KillAwakeOutsideZone_KillsAwakeEnemiesOutsideKeptZoneTwoPerFrame()
    {
        Level.Fresh();
        var keep = Level.Zone(5);
        var other = Level.Zone(6);
        var inside = Level.Enemy(keep, AgentMode.Agressive);
        var asleep = Level.Enemy(other, AgentMode.Hibernate);
        var awake = Enumerable.Range(0, 3).Select(_ => Level.Enemy(other, AgentMode.Agressive)).ToList();
        GameHost.WardenEvent(8674, e => e.Count = 5);
        Assert.Contains("ZONEKILL ZONE 5", Game.Log);
        // At two kills per frame, three awake enemies take two frames: two die in the first and
        // one in the second.
        GameHost.Frames(1);
        Assert.Equal(2, awake.Count(a => !a.Alive));
        GameHost.Frames(1);
        Assert.All(awake, a => Assert.False(a.Alive));
        Assert.True(inside.Alive);
        Assert.True(asleep.Alive);
        Assert.Contains("ZONEKILL 적 3마리 죽임", Game.Log);
        GameHost.Cleanup();
    }

    /// <summary>
    /// Objective block 9019 gets an EventsOnElevatorLand list holding one event of type 8661 with
    /// Count 19. Running that list is expected to leave world condition 19 set. The condition is
    /// cleared first, so the later assertion shows the list really ran.
    /// </summary>
    [Fact]
    public void J19_RunEventList_RunsTheBlocksNamedList()
    {
        Level.Fresh();
        var block = new GameData.WardenObjectiveDataBlock { persistentID = 9019 };
        block.EventsOnElevatorLand.Add(new GameData.WardenObjectiveEventData { Type = (GameData.eWardenObjectiveEventType)8661, Count = 19, Enabled = true });
        GameData.WardenObjectiveDataBlock.AddBlock(block);
        WorldEventManager.SetCondition(19, false);
        // Count selects the objective block by persistent ID, and WorldEventObjectFilter names the
        // list inside it to run.
        GameHost.WardenEvent(8671, e => { e.Count = 9019; e.WorldEventObjectFilter = "EventsOnElevatorLand"; });
        Assert.True(WorldEventManager.GetCondition(19));
        Assert.Contains("RUNLIST 블록 9019 EventsOnElevatorLand: 이벤트 1개", Game.Log);
        // List names are matched exactly, so the lower-case "eventsOnActivate" is logged as
        // unknown. A block ID that was never added (9099) is logged as missing, and neither call
        // throws.
        GameHost.WardenEvent(8671, e => { e.Count = 9019; e.WorldEventObjectFilter = "eventsOnActivate"; });
        GameHost.WardenEvent(8671, e => { e.Count = 9099; e.WorldEventObjectFilter = "EventsOnActivate"; });
        Assert.Contains("RUNLIST 목록 이름 'eventsOnActivate' 모름", Game.Log);
        Assert.Contains("RUNLIST 목표 블록 9099 없음", Game.Log);
        // Condition 19 is set back to false so that a later check of it does not see this test's
        // result.
        WorldEventManager.SetCondition(19, false);
    }

    /// <summary>
    /// The local player stands in zone 6, the zone the event's Count names, and a second player
    /// "Bee" stands in zone 1. The watch therefore logs a one-player escort in zone 6 and a
    /// one-player hold squad. While Bee is alive the expedition is not failed; once Bee is down,
    /// the failure check reports true and logs the whole hold squad as down.
    /// </summary>
    [Fact]
    public void J20_SplitFail_FailsMissionWhenHoldSquadIsAllDown()
    {
        Level.Fresh();
        var z6 = Level.Zone(6);
        var other = Level.Zone(1);
        GameHost.LocalPlayer.CourseNode = z6.m_courseNodes[0];
        // The second player is built by hand and added to PlayerAgentsInLevel, so the split sees
        // two players in two zones.
        var hold = new GameObject("PlayerB").AddComponent<Player.PlayerAgent>();
        hold.Owner = new SNetwork.SNet_Player { NickName = "Bee" };
        hold.CourseNode = other.m_courseNodes[0];
        Player.PlayerManager.PlayerAgentsInLevel.Add(hold);
        GameHost.WardenEvent(8672, e => { e.Enabled = true; e.Count = 6; });
        GameHost.Frames(200);
        Assert.Contains("SPLITFAIL 감시 시작: 이송조(ZONE 6) 1명 [Player] / 수비조 1명 [Bee]", Game.Log);
        Assert.False(WardenObjectiveManager.CheckExpeditionFailed());
        // No frame runs between marking Bee down and the failure query, so the true result has to
        // come from the check call itself.
        hold.Alive = false;
        Assert.True(WardenObjectiveManager.CheckExpeditionFailed());
        Assert.Contains("SPLITFAIL 미션 실패: 수비조 전원 쓰러짐 [Bee]", Game.Log);
        GameHost.Cleanup();
    }

    /// <summary>
    /// Two lamps at x 0 and x 5 sit in an area of zone 3, each at intensity 2. StartOnEvent leaves
    /// both on after entering the level, until event 8664 with Count 3 darkens the zone. With
    /// KeepEvery 2 the first lamp stays on and the second is switched off. The kept lamp is dimmed
    /// by DimIntensity: 2 × 0.5 = 1.
    /// </summary>
    [Fact]
    public void J12_ZoneDarkness_EventDarkensZoneKeepsItDarkAndReleaseRestores()
    {
        Level.Fresh();
        var zone = Level.Zone(3);
        var area = Area(zone, "Area B1");
        var lights = new[] { 0f, 5f }.Select(x =>
        {
            var l = new GameObject("Lamp").AddComponent<LG_Light>();
            l.transform.SetParent(area.transform, false);
            l.transform.position = new Vector3(x, 0, 0);
            l.m_intensity = 2f;
            return l;
        }).ToArray();
        Level.Cfg("ZoneDarkness.json", "{ \"Rules\": [ { \"Zones\": [3], \"KeepEvery\": 2, \"DimIntensity\": 0.5, \"StartOnEvent\": true } ] }");
        GameHost.EnterLevel();
        Assert.True(lights[0].enabled && lights[1].enabled);
        GameHost.WardenEvent(8664, e => e.Count = 3);
        Assert.True(lights[0].enabled);
        Assert.Equal(1f, lights[0].GetIntensity());
        Assert.False(lights[1].enabled);
        // Switching the dark lamp back on by hand is undone within one frame, so the darkness is
        // enforced every frame and not only applied once.
        lights[1].SetEnabled(true);
        GameHost.Frames(1);
        Assert.False(lights[1].enabled);
        // Event 8673 for zone 3 releases the darkness. The switched-off lamp comes back on, the
        // dimmed lamp returns to its intensity of 2, and the log counts the two lamps.
        GameHost.WardenEvent(8673, e => e.Count = 3);
        Assert.True(lights[1].enabled);
        Assert.Equal(2f, lights[0].GetIntensity());
        Assert.Contains("ZONE 3 어둠 해제 - 조명 2개 다시 켬", Game.Log);
        GameHost.Cleanup();
    }

    /// <summary>
    /// The gate is a cube named "Gate" under a geomorph named "geo_tile_X", and the config finds it
    /// through Tile "tile_X" and Group "Gate". On entering the level, the gate is sunk by Depth 4
    /// below its local height of 1, to y = 1 − 4 = −3. It is then hidden and its collider is off.
    /// </summary>
    [Fact]
    public void J18_HoloGate_GateRisesAndSinks()
    {
        Level.Fresh();
        var geo = new GameObject("geo_tile_X").AddComponent<LG_Geomorph>();
        var gate = GameObject.CreatePrimitive(PrimitiveType.Cube);
        gate.name = "Gate";
        gate.transform.SetParent(geo.transform, false);
        gate.transform.localPosition = new Vector3(0, 1, 0);
        var rend = gate.GetComponent<MeshRenderer>();
        var col = gate.GetComponent<BoxCollider>();
        Level.Cfg("HoloGate.json", "{ \"Gates\": [ { \"Name\": \"G\", \"Tile\": \"tile_X\", \"Group\": \"Gate\", \"Depth\": 4, \"Duration\": 1 } ] }");
        GameHost.EnterLevel();
        Assert.Equal(-3f, gate.transform.position.y, 3);
        Assert.True(rend.forceRenderingOff);
        Assert.False(col.enabled);
        // The filter "g" finds the gate named "G", so gate names are compared without regard to
        // case. With Enabled true and an event Duration of 0.5 s, the gate is back at y 1 after 40
        // frames, visible and with its collider on.
        GameHost.WardenEvent(8670, e => { e.Enabled = true; e.WorldEventObjectFilter = "g"; e.Duration = 0.5f; });
        GameHost.Frames(40);
        Assert.Equal(1f, gate.transform.position.y, 3);
        Assert.False(rend.forceRenderingOff);
        Assert.True(col.enabled);
        // Filter "*" addresses every gate, and with Enabled left unset the event sinks the gate.
        // No Duration is set here, and the log shows the config's 1.0 s being used. The gate ends
        // at −3 again, hidden and without collision.
        GameHost.WardenEvent(8670, e => e.WorldEventObjectFilter = "*");
        GameHost.Frames(70);
        Assert.Equal(-3f, gate.transform.position.y, 3);
        Assert.True(rend.forceRenderingOff);
        Assert.False(col.enabled);
        Assert.Contains("HOLOGATE 'G' sinks over 1.0 s", Game.Log);
        GameHost.Cleanup();
    }

    /// <summary>
    /// The cage is the "Cage" child of "geo_Lift", at local (2,0,0). On entering the level it is
    /// raised by Height 10 to y 10 and hidden. Event 8665, with a Duration of 2 s, shows the cage
    /// at once and lowers it. After 60 frames it is between 0.5 and 2 above the floor. After 70
    /// more frames it rests exactly at its original position, the local player's camera shake
    /// amplitude is 1.2, and the landing is logged.
    /// </summary>
    [Fact]
    public void J13_ExtractionElevator_CageDescendsAndLands()
    {
        Level.Fresh();
        var geo = new GameObject("geo_Lift").AddComponent<LG_Geomorph>();
        var cage = GameObject.CreatePrimitive(PrimitiveType.Cube);
        cage.name = "Cage";
        cage.transform.SetParent(geo.transform, false);
        cage.transform.localPosition = new Vector3(2, 0, 0);
        var rend = cage.GetComponent<MeshRenderer>();
        Level.Cfg("ExtractionElevator.json", "{ \"Tile\": \"Lift\", \"Group\": \"Cage\", \"Height\": 10, \"Duration\": 8 }");
        GameHost.EnterLevel();
        Assert.Equal(10f, cage.transform.position.y, 3);
        Assert.True(rend.forceRenderingOff);
        GameHost.WardenEvent(8665, e => { e.Enabled = true; e.Duration = 2f; });
        Assert.False(rend.forceRenderingOff);
        GameHost.Frames(60);
        Assert.InRange(cage.transform.position.y, 0.5f, 2f);
        GameHost.Frames(70);
        Assert.Equal(new Vector3(2, 0, 0), cage.transform.position);
        Assert.Equal(1.2f, GameHost.LocalPlayer.FPSCamera.ShakeAmplitude);
        Assert.Contains("EXTRACT 엘리베이터 착지", Game.Log);
        GameHost.Cleanup();
    }

    /// <summary>
    /// Chained puzzle block 9016 holds one component, and the config places its scan in zone 14 at
    /// (1,0,2). After the build finishes, the scan is found under the zone's area, with its first
    /// bioscan core at that position and not yet active. Event 8668 with Enabled true activates it.
    /// Enabled false does not return the scan to idle but leaves it solved, and the log marks it as
    /// switched off by the event.
    /// </summary>
    [Fact]
    public void J16_ExitScanS_BuildsScanThenEventSwitchesItOnAndOff()
    {
        Level.Fresh();
        var zone = Level.Zone(14);
        var area = Area(zone, "Area C");
        var block = new GameData.ChainedPuzzleDataBlock { persistentID = 9016 };
        block.ChainedPuzzle.Add(new GameData.ChainedPuzzleComponent());
        GameData.ChainedPuzzleDataBlock.AddBlock(block);
        Level.Cfg("ExitScanS.json", "{ \"Zone\": 14, \"Pos\": { \"x\": 1, \"y\": 0, \"z\": 2 }, \"Puzzle\": 9016 }");
        GameHost.BuildDone();
        var scan = area.GetComponentInChildren<ChainedPuzzles.ChainedPuzzleInstance>();
        Assert.NotNull(scan);
        Assert.Equal(new Vector3(1, 0, 2), ((ChainedPuzzles.CP_Bioscan_Core)scan.m_chainedPuzzleCores[0]).m_position);
        Assert.False(scan.IsActive);
        GameHost.WardenEvent(8668, e => e.Enabled = true);
        Assert.True(scan.IsActive);
        GameHost.WardenEvent(8668, e => e.Enabled = false);
        Assert.True(scan.IsSolved);
        Assert.Contains("EXITSCAN 끔 (이벤트)", Game.Log);
        GameHost.Cleanup();
    }

    /// <summary>
    /// The finale uses puzzle 9017, which has two components, and objective block 9117, whose
    /// EventsOnGotoWin list sets condition 17. The second scan core is moved to FinalPos (10,0,0).
    /// FinaleWaves.json turns on music and one timed group at time 0: two enemies of type 33, one
    /// at each "Gate" spawn point, (20,0,5) and (22,0,5).
    /// </summary>
    [Fact]
    public void J17_EndingSequence_FinaleScansWavesMusicAndWinEvents()
    {
        Level.Fresh();
        var zone = Level.Zone(14);
        var area = Area(zone, "Area C");
        var puzzle = new GameData.ChainedPuzzleDataBlock { persistentID = 9017 };
        puzzle.ChainedPuzzle.Add(new GameData.ChainedPuzzleComponent());
        puzzle.ChainedPuzzle.Add(new GameData.ChainedPuzzleComponent());
        GameData.ChainedPuzzleDataBlock.AddBlock(puzzle);
        var events = new GameData.WardenObjectiveDataBlock { persistentID = 9117 };
        events.EventsOnGotoWin.Add(new GameData.WardenObjectiveEventData { Type = (GameData.eWardenObjectiveEventType)8661, Count = 17, Enabled = true });
        GameData.WardenObjectiveDataBlock.AddBlock(events);
        WorldEventManager.SetCondition(17, false);
        Level.Cfg("EndingSequence.json", "{ \"Zone\": 14, \"Puzzle\": 9017, \"EventsBlock\": 9117, \"FinalPos\": { \"x\": 10, \"y\": 0, \"z\": 0 } }");
        Level.Cfg("FinaleWaves.json", "{ \"Enabled\": true, \"Music\": true, \"AfterZone\": [], "
            + "\"Timed\": [ { \"At\": 0, \"Enemy\": 33, \"Count\": 2, \"Points\": \"Gate\" } ], \"SpawnPoints\": { \"Gate\": [ [20, 0, 5], [22, 0, 5] ] } }");
        GameData.EnemyDataBlock.AddBlock(new GameData.EnemyDataBlock { persistentID = 33 });
        // The floor's one tile holds a voxel pillar under each spawn point, in the zone's node cluster.
        var dim = Builder.CurrentFloor.MainDimension;
        dim.Grid = new LG_Grid(1, 1, 64f, Vector3.zero);
        var geo = new GameObject("Geo").AddComponent<LG_Geomorph>();
        geo.m_nodeVolume = geo.gameObject.AddComponent<AIG_GeomorphNodeVolume>();
        geo.m_nodeVolume.m_voxelNodeVolume = new AIG_VoxelNodeVolume { m_countX = 64, m_countZ = 64, m_pillars = new AIG_VoxelNodePillar[64, 64] };
        dim.Grid.GetCell(0, 0).m_grouping = new LG_Tile { m_geoRoot = geo };
        // The cluster ties the voxel nodes to the zone's first course node, which is why the
        // spawned enemies are expected to belong to that node.
        var cluster = new AIG_NodeCluster { m_courseNode = zone.m_courseNodes[0] };
        // Pillars are indexed [20,5] and [22,5], the x and z of the two spawn points, and each
        // pillar's node sits exactly on its point.
        foreach (var x in new[] { 20, 22 })
            (geo.m_nodeVolume.m_voxelNodeVolume.m_pillars[x, 5] = new AIG_VoxelNodePillar()).m_nodes.Add(new AIG_VoxelNode { Position = new Vector3(x, 0, 5), ClusterID = cluster.ID });
        GameHost.BuildDone();
        var scan = area.GetComponentInChildren<ChainedPuzzles.ChainedPuzzleInstance>();
        Assert.Equal(new Vector3(10, 0, 0), scan.m_chainedPuzzleCores[1].transform.position);
        // Enabling event 8669 starts the finale scan and a survival wave within the call. Three
        // frames later both timed enemies exist, with the listed type and one at each spawn point.
        GameHost.WardenEvent(8669, e => e.Enabled = true);
        Assert.True(scan.IsActive);
        Assert.True(Mastermind.HasSurvivalWaveSituation);
        GameHost.Frames(3);
        var made = UnityEngine.Object.FindObjectsOfType<EnemyAgent>();
        Assert.All(made, en => Assert.Equal(33u, en.EnemyDataID));
        Assert.Equal(new[] { 20f, 22f }, made.Select(en => en.Position.x).OrderBy(x => x));
        Assert.All(made, en => Assert.Same(zone.m_courseNodes[0], en.CourseNode));
        // Disabling event 8669 ends the finale. Within 15 frames the scan is solved, the win list
        // has set condition 17, and the survival wave is gone.
        GameHost.WardenEvent(8669, e => e.Enabled = false);
        GameHost.Frames(15);
        Assert.True(scan.IsSolved);
        Assert.True(WorldEventManager.GetCondition(17));
        Assert.False(Mastermind.HasSurvivalWaveSituation);
        Assert.Contains("ENDING 마지막 스캔 완료", Game.Log);
        WorldEventManager.SetCondition(17, false);
        GameHost.Cleanup();
    }

    /// <summary>A bridge tile whose span lies under the player, and a BridgeCollapse.json over it with the extra keys.</summary>
    private static GameObject Bridge(string extra)
    {
        // The trigger box and the bridge box both span −1..1 in x and z and −1..3 in y. ChuteTop
        // (0,−10,20) is where the fall carries the player, who ends near z 20 in J14. The text in
        // extra is spliced in after "WarpAt", with the comma already written and the closing brace
        // following directly. It must therefore be one or more complete key-value pairs with no
        // trailing comma.
        var span = GameObject.CreatePrimitive(PrimitiveType.Cube);
        span.name = "Span";
        span.transform.SetParent(new GameObject("geo_Bridge").AddComponent<LG_Geomorph>().transform, false);
        Level.Cfg("BridgeCollapse.json", "{ \"Tile\": \"Bridge\", \"Groups\": [ { \"Name\": \"Span\", \"Angle\": 30 } ], "
            + "\"TriggerMin\": { \"x\": -1, \"y\": -1, \"z\": -1 }, \"TriggerMax\": { \"x\": 1, \"y\": 3, \"z\": 1 }, "
            + "\"BridgeMin\": { \"x\": -1, \"y\": -1, \"z\": -1 }, \"BridgeMax\": { \"x\": 1, \"y\": 3, \"z\": 1 }, "
            + "\"ChuteTop\": { \"x\": 0, \"y\": -10, \"z\": 20 }, \"PreShake\": 0.1, \"WarpAt\": 0.2, " + extra + " }");
        // The span is returned so a caller can check its BoxCollider after the collapse.
        return span;
    }

    /// <summary>
    /// The area and its zone are linked both ways, so scans built into the zone can be found under
    /// this area's GameObject.
    /// </summary>
    private static LG_Area Area(LG_Zone zone, string name)
    {
        var area = new GameObject(name).AddComponent<LG_Area>();
        area.m_zone = zone;
        zone.m_areas.Add(area);
        return area;
    }

    /// <summary>
    /// The terminal gets a child "Screen" as its interface screen and is registered in the zone's
    /// TerminalsSpawnedInZone. Tests read that screen's activeSelf to see whether the terminal is
    /// switched on or off.
    /// </summary>
    private static LG_ComputerTerminal Terminal(LG_Zone zone, string name)
    {
        var t = new GameObject(name).AddComponent<LG_ComputerTerminal>();
        t.PublicName = name;
        t.m_interfaceScreen = new GameObject("Screen");
        t.m_interfaceScreen.transform.SetParent(t.transform, false);
        zone.TerminalsSpawnedInZone.Add(t);
        return t;
    }

    /// <summary>
    /// Zones 1 and 2 each get an "Area A" and two terminals. Only the second terminal of each zone,
    /// with the name ending in "1", goes into extras. Both rooms use puzzle 9015 as their first
    /// scan, and Rounds 1 means one sync ends the job. OnDone runs block 9115's EventsOnActivate
    /// list, which sets condition 15.
    /// </summary>
    [Fact]
    public void J15_TwinSync_ScansLightHelpersAndTwoSyncsFinish()
    {
        Level.Fresh();
        var zones = new[] { Level.Zone(1), Level.Zone(2) };
        var areas = zones.Select(z => Area(z, "Area A")).ToArray();
        var extras = zones.Select(z => { Terminal(z, "T" + z.Alias + "0"); return Terminal(z, "T" + z.Alias + "1"); }).ToArray();
        var puzzle = new GameData.ChainedPuzzleDataBlock { persistentID = 9015 };
        puzzle.ChainedPuzzle.Add(new GameData.ChainedPuzzleComponent());
        GameData.ChainedPuzzleDataBlock.AddBlock(puzzle);
        var done = new GameData.WardenObjectiveDataBlock { persistentID = 9115 };
        done.EventsOnActivate.Add(new GameData.WardenObjectiveEventData { Type = (GameData.eWardenObjectiveEventType)8661, Count = 15, Enabled = true });
        GameData.WardenObjectiveDataBlock.AddBlock(done);
        WorldEventManager.SetCondition(15, false);
        Level.Cfg("TwinSync.json", "{ \"Enabled\": true, \"Rounds\": 1, \"SyncSeconds\": 30, \"OnDone\": { \"Block\": 9115, \"List\": \"EventsOnActivate\" }, \"Rooms\": ["
            + "{ \"Name\": \"A\", \"Zone\": 1, \"FirstScan\": 9015 }, { \"Name\": \"B\", \"Zone\": 2, \"FirstScan\": 9015 } ] }");
        GameHost.BuildDone();
        GameHost.EnterLevel();
        // The extra terminals' screens are off once the level is entered. They come back only
        // after both rooms' first scans are solved.
        Assert.All(extras, t => Assert.False(t.m_interfaceScreen.activeSelf));
        // Event 8667 with the upper-case room name, and no Count set, starts that room's first
        // scan.
        foreach (var room in new[] { "A", "B" }) GameHost.WardenEvent(8667, e => e.WorldEventObjectFilter = room);
        var scans = areas.Select(a => a.GetComponentInChildren<ChainedPuzzles.ChainedPuzzleInstance>()).ToArray();
        Assert.All(scans, sc => Assert.True(sc.IsActive));
        foreach (var sc in scans) sc.AttemptInteract(ChainedPuzzles.eChainedPuzzleInteraction.Solve);
        GameHost.Frames(2);
        Assert.All(extras, t => Assert.True(t.m_interfaceScreen.activeSelf));
        var timer = GuiManager.PlayerLayer.m_objectiveTimer;
        // The same event with Count 1 is one side's sync input. The lower-case "a" still reaches
        // room A, so room names match without regard to case.
        GameHost.WardenEvent(8667, e => { e.WorldEventObjectFilter = "a"; e.Count = 1; });
        Assert.True(timer.TimerActive);              // the first side's input starts the sync window on the HUD
        // The second side's input completes the single round. It stops the HUD timer, switches the
        // extra screens off and runs the OnDone list, which sets condition 15.
        GameHost.WardenEvent(8667, e => { e.WorldEventObjectFilter = "b"; e.Count = 1; });
        Assert.False(timer.TimerActive);
        Assert.Contains("TWIN 동기화 1회 완료 - 끝", Game.Log);
        Assert.All(extras, t => Assert.False(t.m_interfaceScreen.activeSelf));
        Assert.True(WorldEventManager.GetCondition(15));
        WorldEventManager.SetCondition(15, false);
        GameHost.Cleanup();
    }

    /// <summary>
    /// The bridge config adds AfterFallHealCap 0.5, AfterFallMoveSpeed 0.5 and KillOutsideDelay 1.
    /// Thirty frames after entering the level, the span's collider is off, the player is near z 20
    /// and health is 12.5. The HUD shows the 0.5 cap as 50%. After 900 frames, enemies outside the
    /// kept area are killed, including a hibernating one, while the awake enemy inside survives.
    /// </summary>
    [Fact]
    public void J14_BridgeCollapse_FallInjuresAndKillsEnemiesOutsideKeepArea()
    {
        Level.Fresh();
        var span = Bridge("\"AfterFallHealCap\": 0.5, \"AfterFallMoveSpeed\": 0.5, \"KillOutsideDelay\": 1");
        var keepZone = Level.Zone(14);
        // Zone 14's first course node is given the area "Area C", so an enemy in that node counts
        // as inside the kept area.
        keepZone.m_courseNodes[0].m_area = Area(keepZone, "Area C");
        var kept = Level.Enemy(keepZone, AgentMode.Agressive);
        var outside = Level.Enemy(Level.Zone(1), AgentMode.Hibernate);
        var me = GameHost.LocalPlayer;
        GameHost.EnterLevel();
        GameHost.Frames(30);
        Assert.False(span.GetComponent<BoxCollider>().enabled);
        Assert.InRange(me.Position.z, 19f, 21f);
        Assert.Equal(12.5f, me.Damage.Health);
        var hud = GameObject.Find("Bridetia_InjuryHud");
        Assert.Equal("부상 - 체력 회복 한도 50%", hud.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
        // A later fall hit of 5 leaves health at 12.5.
        me.Damage.FallDamage(5f);
        Assert.Equal(12.5f, me.Damage.Health);
        GameHost.Frames(900);
        Assert.False(outside.Alive);
        Assert.True(kept.Alive);
        Assert.Contains("BRIDGE 낙하 뒤 정리: 도넛방 밖 적 1마리 죽임", Game.Log);
        GameHost.Cleanup();
        // The HUD is checked after Cleanup, so cleanup is expected to hide it.
        Assert.False(hud.activeSelf);
    }

    /// <summary>
    /// FallLie is enabled, and the player has a real locomotion component and a camera holder with
    /// a 1.6 height offset. Ninety frames into the fall, the holder is rolled and the camera's
    /// target offset is lowered from 1.6 to 0.45. Switching locomotion to Downed mid-fall makes the
    /// job log it within two frames. It also returns the holder's rotation to identity and restores
    /// the 1.6 offset.
    /// </summary>
    [Fact]
    public void J14_BridgeCollapse_DownedWhileFallingGetsTheCameraBack()
    {
        Level.Fresh();
        Bridge("\"FallLie\": { \"Enabled\": true }");
        var me = GameHost.LocalPlayer;
        var loco = me.gameObject.AddComponent<Player.PlayerLocomotion>();
        var cam = me.FPSCamera;
        cam.HolderTransform = new GameObject("Holder").transform;
        cam.SetNewPosOffset(new Vector3(0f, 1.6f, 0f));
        GameHost.EnterLevel();
        GameHost.Frames(90);
        Assert.NotEqual(Quaternion.identity, cam.HolderTransform.localRotation);   // rolled while falling
        Assert.Equal(0.45f, cam.m_posOffsetTarget.y);
        loco.m_currentStateEnum = Player.PlayerLocomotion.PLOC_State.Downed;
        GameHost.Frames(2);
        Assert.Contains("BRIDGE 낙하 연출 중 다운됨", Game.Log);
        Assert.Equal(Quaternion.identity, cam.HolderTransform.localRotation);
        Assert.Equal(1.6f, cam.m_posOffsetTarget.y);
        GameHost.Cleanup();
    }
}
