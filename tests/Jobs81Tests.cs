// Tests for jobs J81-J97 of plugin 001 and K01-K02 of plugin 002 (see /work/shared/JOBS.md).
using AIGraph;
using Enemies;
using GameData;
using Host;
using LevelGeneration;
using UnityEngine;
using Xunit;

namespace Tests;

public class Jobs81Tests
{
    /// <summary>
    /// Creates a named object through Level.Go at the given position and parent, then adds one
    /// component of type T to it.
    /// </summary>
    private static T Make<T>(string name, Transform? parent = null, Vector3 pos = default) where T : Component
        => Level.Go(name, pos, parent).gameObject.AddComponent<T>();

    /// <summary>
    /// Builds a mesh renderer with a mesh filter whose mesh has unit bounds around its origin, so
    /// code that reads bounds or counts renderers finds a real box.
    /// </summary>
    private static MeshRenderer Box(string name, Transform? parent, Vector3 pos)
    {
        var mr = Make<MeshRenderer>(name, parent, pos);
        mr.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
        return mr;
    }

    [Fact]
    public void J81_LevelTimer_ReportsPluginStepTimesOnBuildAndEnter()
    {
        Level.Fresh();
        // Build is finished before the level is entered, so both the build-end and the level-entry
        // timing lines get logged.
        GameHost.BuildDone();
        GameHost.EnterLevel();
        Assert.Contains("LEVELTIME 레벨 생성 끝", Game.Log);
        Assert.Matches(@"LEVELTIME 레벨 진입 [^\n]*우리 플러그인 \d+개 처리 합계 \d+ ms", Game.Log);
    }

    [Fact]
    public void J82_Profiler_LogsStateChangeLevelStartSpikesAndTenSecondSummary()
    {
        Level.Fresh();
        GameStateManager.CurrentStateName = eGameStateName.Generating;
        GameHost.Frames(1);
        GameStateManager.CurrentStateName = eGameStateName.InLevel;
        // 22 frames of 0.5 s each make 11 s of game time, which is past the 10-second summary.
        // Every frame lasts 500 ms, so each one counts as a spike and the average is 500.0.
        GameHost.Frames(22, 0.5f);
        Assert.Contains("STATE Generating", Game.Log);
        Assert.Contains("PROF 레벨 진입 - 측정 시작", Game.Log);
        Assert.Contains("PROF SPIKE 500 ms", Game.Log);
        Assert.Matches(@"PROF 10s: frames \d+ avg 500\.0 ms, >33ms \d+, >50ms \d+, >100ms \d+, max 500 ms[^\n]*TileMats", Game.Log);
    }

    [Fact]
    public void J83_BirthCap_CapsChildrenOfListedEnemyOnTrigger()
    {
        Level.Fresh();
        // Only enemy 30 is listed. Its cap is 8 children, and a cost of 1.5 is used where the cost
        // is zero.
        Level.Cfg("BirthCap.json", "{\"Rules\":[{\"EnemyIDs\":[30],\"ChildrenMax\":8,\"ChildCostIfZero\":1.5}]}");
        EAB_Birthing Mother(uint id)
        {
            var ea = Make<EnemyAgent>("Mother" + id);
            ea.EnemyDataID = id;
            var b = ea.gameObject.AddComponent<EAB_Birthing>();
            // Both mothers start at 20 max and 20 allowed, and each trigger births 2 children.
            b.m_owner = ea; b.m_childrenMax = 20; b.m_childrenAllowedSpawn = 20; b.m_childrenPerBirthMin = b.m_childrenPerBirth = 2;
            return b;
        }
        var capped = Mother(30);
        var other = Mother(31);
        capped.Trigger();
        other.Trigger();
        Assert.Equal(8, capped.m_childrenMax);
        Assert.Equal(1.5f, capped.m_childrenCost);
        // Worked numbers: the max is cut from 20 to 8, then one birth of 2 leaves 8 - 2 = 6
        // allowed. The unlisted mother keeps max 20 and goes from 20 to 18.
        Assert.Equal(6, capped.m_childrenAllowedSpawn);
        Assert.Equal(20, other.m_childrenMax);
        Assert.Equal(18, other.m_childrenAllowedSpawn);
        Assert.Contains("BIRTHCAP enemy 30 Mother30: children max 20 -> 8", Game.Log);
    }

    [Fact]
    public void J84_SpawnerPreviewCleanup_RemovesClonePreviewsBeforeAreaSetup()
    {
        Level.Fresh();
        var geo = Make<LG_Geomorph>("Geo_A(Clone)");
        var area = Make<LG_Area>("Area", geo.transform);
        var sp = Make<LG_PrefabSpawner>("Spawner", area.transform);
        // A "(Clone)" child under a spawner that is not built is the preview that must go.
        // "Socket" has no Clone suffix, and "Made(Clone)" hangs under a built spawner, so both
        // must survive Setup.
        var preview = new GameObject("Crate(Clone)");
        preview.transform.SetParent(sp.transform, false);
        var keep = new GameObject("Socket");
        keep.transform.SetParent(sp.transform, false);
        var built = Make<LG_PrefabSpawner>("Built", area.transform);
        built.m_isBuilt = true;
        var made = new GameObject("Made(Clone)");
        made.transform.SetParent(built.transform, false);
        area.Setup();
        // Unity's overloaded == reports destroyed objects as null, which is how removal is checked
        // here.
        Assert.True(preview == null);
        Assert.True(keep != null && made != null);
        Assert.Contains("SpawnerPreviewCleanup: 'Geo_A/Area' 스포너 미리보기 오브젝트 1개 제거", Game.Log);
    }

    [Fact]
    public void J85_EventScanHud_SetsRequiredItemsOnNearestEventScan()
    {
        Level.Fresh();
        Level.Cfg("EventScanHud.json", "{\"Scans\":[{\"Name\":\"Gate\",\"Position\":[10,0,5],\"RequiredItems\":[\"KEY_RED\"]},"
            + "{\"Name\":\"Far\",\"Position\":[100,0,0],\"RequiredItems\":[\"CELL\"]}]}");
        // This scan is 0.5 m from Gate's point. The puzzle scan sits exactly on the point but
        // carries a CP_Bioscan_Core, and the test expects it to be skipped, so the plain scan gets
        // the items.
        var near = Make<ChainedPuzzles.CP_Bioscan_Hud>("EventScan_1", null, new Vector3(10.5f, 0, 5));
        var puzzle = Make<ChainedPuzzles.CP_Bioscan_Hud>("PuzzleScan", null, new Vector3(10, 0, 5));
        puzzle.gameObject.AddComponent<ChainedPuzzles.CP_Bioscan_Core>();
        GameHost.EnterLevel();
        GameHost.Frames(5, 0.3f);
        Assert.True(near.m_reqItemsEnabled);
        Assert.False(puzzle.m_reqItemsEnabled);
        Assert.Contains("EVSCANHUD 'Gate'", Game.Log);
        // 100 more frames of 0.3 s make 30 s. After that, Far is expected to be logged as given
        // up, with a 2 m search radius.
        GameHost.Frames(100, 0.3f);
        Assert.Contains("EVSCANHUD 'Far': (100, 0, 0) 근처 2 m 안에 이벤트 스캔이 없음 - 포기", Game.Log);
    }

    [Fact]
    public void J86_PortalSideFix_SplitsPortalNodesBySideInConfiguredZone()
    {
        Level.Fresh();
        Level.Cfg("PortalSideFix.json", "{\"Zones\":[5]}");
        var zone = Make<LG_Zone>("Zone5");
        zone.Alias = 5;
        zone.m_layer = new LG_Layer { m_type = LG_LayerType.MainLayer };
        Builder.CurrentFloor.allZones.Add(zone);
        // Course node a is at x 0 and b is at x 10, and the portal between them is at x 5.
        var a = new AIG_CourseNode { m_zone = zone, Position = Vector3.zero };
        var b = new AIG_CourseNode { m_zone = zone, Position = new Vector3(10, 0, 0) };
        zone.m_courseNodes.Add(a);
        var p = new AIG_CoursePortal { m_nodeA = a, m_nodeB = b, m_hasPosition = true, m_position = new Vector3(5, 0, 0), checkedForNodes = true };
        AIG_INode N(float x) => new() { Position = new Vector3(x, 0, 0) };
        AIG_INode n2 = N(2), n8 = N(8), n9 = N(9);
        // Node 8 is listed on a's side although it lies past the portal toward b. After the fix a
        // keeps only node 2 and b holds 8 and 9, so the counts go 2 -> 1 and 1 -> 2.
        p.aNodes.Add(n2); p.aNodes.Add(n8); p.bNodes.Add(n9);
        a.m_portals.Add(p);
        GameHost.Frames(3, 0.5f);
        Assert.Equal(new[] { n2 }, p.aNodes.ToArray());
        Assert.Equal(new[] { n8, n9 }, p.bNodes.ToArray());
        Assert.Contains("PORTALFIX ZONE 5 포털 (5.0,0.0,0.0) '?' 2 -> 1 / '?' 1 -> 2", Game.Log);
    }

    [Fact]
    public void J87_TornDoorFix_SwitchesHiddenDoorRenderersBackOn()
    {
        Level.Fresh();
        var door = new GameObject("TornSecDoor_8x4_A");
        var mr = Box("Panel", door.transform, Vector3.zero);
        // A hidden renderer under the TornSecDoor object must be switched back on. The hidden
        // crate elsewhere is the control and must stay off.
        mr.enabled = false;
        var other = Box("Crate", null, Vector3.zero);
        other.enabled = false;
        GameHost.Frames(4, 1f);
        Assert.True(mr.enabled);
        Assert.False(other.enabled);
        Assert.Contains("TORNDOOR 1 renderers, 1 switched on", Game.Log);
    }
    [Fact]
    public void J88_HudAmmoGlitch_PenaltyGlitchTearsWeaponPanelOnHudCamera()
    {
        Level.Fresh();
        // Set G turns HudGlitch on, and the warden events below name it through
        // WorldEventObjectFilter.
        Level.Cfg("PenaltyRoulette.json", "{\"Sets\":[{\"Name\":\"G\",\"Interval\":999,\"HudGlitch\":true,\"Penalties\":[{\"Name\":\"p\"}]}]}");
        var cam = Make<Camera>("UICamera");
        var pass = cam.gameObject.AddComponent<UI_Pass>();
        pass.Camera = cam;
        // The HUD pass camera is where the tear effect is expected to be attached.
        UI_Core.UIPassHUD = pass;
        var inv = Make<PUI_Inventory>("Inventory", null, new Vector3(3, 3, 10));
        GuiManager.PlayerLayer.Inventory = inv;
        Box("WeaponIcon", inv.transform, new Vector3(3, 3, 10));
        Make<TMPro.TextMeshPro>("Ammo", inv.transform, new Vector3(3, 3, 10)).text = "30";
        GameHost.WardenEvent(8658, e => { e.Enabled = true; e.WorldEventObjectFilter = "G"; });
        GameHost.Frames(2);
        var tear = cam.GetComponent<WorldEventAnimControl.HudTearEffect>();
        Assert.True(tear != null && tear.enabled);
        Assert.Contains("AMMOGLITCH 시작", Game.Log);
        Assert.Contains("AMMOGLITCH 미니 찢어짐: HUD 카메라 'UICamera' 에 붙임", Game.Log);
        // Turning the same event off must disable the effect at once, without any further frames.
        GameHost.WardenEvent(8658, e => { e.Enabled = false; e.WorldEventObjectFilter = "G"; });
        Assert.False(tear.enabled);
        Assert.Contains("AMMOGLITCH 멈춤 - 패널 정상", Game.Log);
    }

    [Fact]
    public void J89_WeaponTune_SheetNumbersAppliedToArchetypeOnEnter()
    {
        Level.Fresh();
        // A ShotDelay of 0.1 is 10 shots per second, which appears as "ROF 10" in the expected
        // log.
        var blk = new ArchetypeDataBlock { persistentID = 9107, name = "Rifle", Damage = 3f, DefaultClipSize = 30, ShotDelay = 0.1f };
        GameDataBlockBase<ArchetypeDataBlock>.AddBlock(blk);
        var sheet = WorldEventAnimControl.WeaponTune.SheetPath;
        Directory.CreateDirectory(Path.GetDirectoryName(sheet)!);
        // The first row changes the rifle. The second names archetype 9999, which has no block, so
        // it is counted as missing.
        File.WriteAllText(sheet, "{\"무기\":[{\"아키타입\":9107,\"데미지\":4.5,\"탄창\":40,\"ROF\":8},{\"아키타입\":9999}]}");
        try
        {
            GameHost.EnterLevel();
            Assert.Equal(4.5f, blk.Damage);
            Assert.Equal(40, blk.DefaultClipSize);
            // ROF 8 becomes a shot delay of 1 / 8 = 0.125 s.
            Assert.Equal(0.125f, blk.ShotDelay);
            Assert.Contains("WEAPONTUNE 레벨 진입: 시트 2줄, 바뀐 무기 1개, 없는 아키타입 1", Game.Log);
            Assert.Contains("WEAPONTUNE   Rifle: 데미지 3 → 4.5, 탄창 30 → 40, ROF 10 → 8", Game.Log);
        }
        finally { File.Delete(sheet); }
    }

    [Fact]
    public void J90_LevelDumps_ZoneListAndNavPointFileOnEnter()
    {
        Level.Fresh();
        // NavDump covers zone 3 with grid 3. NavProbe gets an empty config, and its output file is
        // still expected.
        Level.Cfg("NavDump.json", "{\"Zones\":[3],\"Grid\":3}");
        Level.Cfg("NavProbe.json", "{}");
        var zone = Make<LG_Zone>("Zone3");
        zone.Alias = 3;
        zone.m_layer = new LG_Layer { m_type = LG_LayerType.MainLayer };
        Builder.CurrentFloor.allZones.Add(zone);
        var tile = new GameObject("Tile_A(Clone)");
        var area = Make<LG_Area>("Area_B", tile.transform);
        zone.m_areas.Add(area);
        var cluster = new AIG_NodeCluster();
        // Four nodes lie along x at z 1, and only the one at x 10 belongs to a gate.
        foreach (var (x, gate) in new[] { (1f, false), (2f, false), (7f, false), (10f, true) })
            cluster.m_nodes.Add(new AIG_INode { Position = new Vector3(x, 0, 1), BelongsToGate = gate });
        zone.m_courseNodes.Add(new AIG_CourseNode { m_zone = zone, m_area = area, m_nodeCluster = cluster });
        area.m_zone = zone;
        ChainedPuzzles.ChainedPuzzleManager.Current = new();
        var alarm = new ChainedPuzzleDataBlock { persistentID = 9090, PublicAlarmName = "Class S" };
        alarm.ChainedPuzzle.Add(new ChainedPuzzleComponent());
        alarm.ChainedPuzzle.Add(new ChainedPuzzleComponent());
        GameDataBlockBase<ChainedPuzzleDataBlock>.AddBlock(alarm);
        // Creates an instance of alarm 9090, which has two components, at (2,0,1) in the area; the
        // CP dump is expected to list it.
        ChainedPuzzles.ChainedPuzzleManager.CreatePuzzleInstance(9090, area, new Vector3(2, 0, 1), area.transform);
        var cell = Make<CarryItemPickup_Core>("Cell", null, new Vector3(4, 0, 2));
        cell.PublicName = "Cell";
        cell.ItemDataBlock = new ItemDataBlock { persistentID = 131 };
        cell.SpawnNode = zone.m_courseNodes[0];
        var file = Path.Combine(BepInEx.Paths.BepInExRootPath, "NavDump_ZONE_3.txt");
        // The file is deleted first, so the later read sees only this run's output.
        File.Delete(file);
        GameHost.EnterLevel();
        Assert.Contains("ZONEDUMP ZONE_3 (layer MainLayer", Game.Log);
        Assert.Contains("Tile_A/Area_B(size Small, coverage 0.0)", Game.Log);
        Assert.Contains("NAVDUMP ZONE_3: 바닥 지점 2개", Game.Log);
        var lines = File.ReadAllLines(file);
        // The first line is skipped as a header. Only x 1 and x 7 are written, so node 2 and the
        // gate node at x 10 are left out.
        Assert.Equal(new[] { "Area_B\t1.00\t0.00\t1.00", "Area_B\t7.00\t0.00\t1.00" }, lines.Skip(1));
        Assert.True(File.Exists(Path.Combine(BepInEx.Paths.BepInExRootPath, "NavProbe.txt")));
        Assert.Contains("CPDUMP #0 ZONE 3 MainLayer 'Class S' core 1 Bioscan SPO Index 2 pos 2.0,0.0,1.0", Game.Log);
        Assert.Contains("BIGPICKDUMP #1 'Cell' item 131 ZONE 3 pos 4.0,0.0,2.0", Game.Log);
        File.Delete(file);
    }

    [Fact]
    public void J91_NavPathCheck_LogsGraphPathsAndStuckEnemies()
    {
        Level.Fresh();
        // Checks run every 2 s. Path P goes from the origin to (5,0,0), and the expected log finds
        // neither end on the NavMesh.
        Level.Cfg("NavPathCheck.json", "{\"Zones\":[4],\"Every\":2,\"Paths\":[{\"Name\":\"P\",\"From\":[0,0,0],\"To\":[5,0,0]}]}");
        var zone = Make<LG_Zone>("Zone4");
        zone.Alias = 4;
        zone.m_layer = new LG_Layer { m_type = LG_LayerType.MainLayer };
        Builder.CurrentFloor.allZones.Add(zone);
        var a = new AIG_CourseNode { m_zone = zone, m_area = Make<LG_Area>("Tile_Area B") };
        var b = new AIG_CourseNode { m_zone = zone, m_area = Make<LG_Area>("Tile_Area C") };
        zone.m_courseNodes.Add(a);
        a.m_portals.Add(new AIG_CoursePortal { m_nodeA = a, m_nodeB = b, m_hasPosition = true, m_position = new Vector3(5, 0, 0) });
        var en = Make<EnemyAgent>("Striker", null, new Vector3(20, 0, 0));
        en.EnemyDataID = 11;
        en.CourseNode = a;
        // The enemy is 20 m from the player, awake and aggressive, and nothing ever moves it.
        en.gameObject.AddComponent<EnemyAI>().Mode = Agents.AgentMode.Agressive;
        GameHost.EnterLevel();
        Assert.Contains("NAVCHECK ZONE 4 Area B: cluster NONE, portals [-> ZONE 4 Area C traversable True door - at (5.0,0.0,0.0)", Game.Log);
        Assert.Contains("NAVCHECK path 'P': start on NavMesh False, end on NavMesh False - no path", Game.Log);
        // 15 frames of 0.3 s make 4.5 s, which is longer than the 2 s window in which an awake
        // enemy must move 1 m.
        GameHost.Frames(15, 0.3f);
        Assert.Contains("NAVCHECK enemies in ZONE 4: 1 (1 awake) - Area B 1 (1 awake) | not moved 1 m in 2 s while awake and > 6 m from a player: 1 -> 11 (20.0,0.0,0.0) Area B player 20 m", Game.Log);
    }

    [Fact]
    public void J92_NavProbe_LogsVoxelGatherOfPatchedVolume()
    {
        Level.Fresh();
        var vol = new AIG_Voxelation.AIG_VoxelVolume { m_countX = 10, m_countZ = 10 };
        int calls = 0;
        while (!vol.GatherVoxelsUpdate() && calls < 10) calls++;
        Assert.Contains("NAVPROBE VoxelVolume: ", Game.Log);
        Assert.Contains("count 10x10", Game.Log);
        Assert.Contains("NAVPROBE gather call 1 ", Game.Log);
        Assert.Matches(@"NAVPROBE gather call 2 t\+[\d.]+s: done True, currentX 0 currentZ 10 / 10x10", Game.Log);
        Assert.True(AIGraph.LG_BuildNodeCluster.MIN_ITERATION > 0);
    }

    [Fact]
    public void J93_DramaWatch_LogsMusicStateChanges()
    {
        Level.Fresh();
        var mm = Make<MusicManager>("Music");
        MusicManager.Current = mm;
        // Each drama state is held for three frames, so the watcher sees it before the next
        // change.
        DramaManager.CurrentStateEnum = DRAMA_State.Exploration;
        GameHost.Frames(3, 0.3f);
        DramaManager.CurrentStateEnum = DRAMA_State.Combat;
        GameHost.Frames(3, 0.3f);
        Assert.Contains("DRAMA 음악 음량 설정", Game.Log);
        Assert.Contains($"DRAMA 상태 Exploration, 음악 {mm.m_machine.CurrentState}, 웨이브 상황 False", Game.Log);
        Assert.Contains($"DRAMA 상태 Combat, 음악 {mm.m_machine.CurrentState}, 웨이브 상황 False", Game.Log);
        MusicManager.Current = null!;
    }

    private static void Key(KeyCode k, KeyCode? mod = null)
    {
        // The modifier goes down before the key and comes up after it, with one frame in between,
        // so the key is seen while the modifier is held.
        if (mod != null) Input.Press(mod.Value);
        Input.Press(k);
        GameHost.Frames(1);
        Input.Release(k);
        if (mod != null) Input.Release(mod.Value);
    }

    [Fact]
    public void J94_MusicTester_InsertHoldsStateHomeGivesItBack()
    {
        Level.Fresh();
        var mm = Make<MusicManager>("Music");
        MusicManager.Current = mm;
        // Insert forces the alarm music state and holds it, so the game's ChangeState right after
        // must not replace it.
        Key(KeyCode.Insert);
        Assert.Equal(MUS_State.MasterMusicStand5_SecurityNeedAlarmExp, mm.m_machine.CurrentState);
        mm.m_machine.ChangeState(MUS_State.MasterMusicStand5_ExplorationExp);
        Assert.Equal(MUS_State.MasterMusicStand5_SecurityNeedAlarmExp, mm.m_machine.CurrentState);
        // Shift+Insert steps to another held state, the 12/12 exploration track in the log.
        Key(KeyCode.Insert, KeyCode.LeftShift);
        Assert.Equal(MUS_State.MasterMusicStand5_ExplorationExp, mm.m_machine.CurrentState);
        Assert.Contains("MUSICTEST 음악 12/12: 탐색 음악", Game.Log);
        // Home hands control back, so the next ChangeState takes effect.
        Key(KeyCode.Home);
        mm.m_machine.ChangeState(MUS_State.MasterMusicStand5_CombatExp);
        Assert.Equal(MUS_State.MasterMusicStand5_CombatExp, mm.m_machine.CurrentState);
        Assert.Contains("MUSICTEST 음악: 게임에 돌려줌", Game.Log);
        MusicManager.Current = null!;
    }

    [Fact]
    public void J95_PositionMarker_F8LogsAimedPointShiftF8TogglesAimedLight()
    {
        Level.Fresh();
        var eye = GameHost.LocalPlayer.FPSCamera.transform.position;
        var crate = new GameObject("Crate");
        // The box collider is 10 m ahead of the camera. With its default unit size, its near face
        // is 0.5 m closer, which gives the logged 9.50.
        Make<BoxCollider>("Box", crate.transform, eye + new Vector3(0, 0, 10));
        // The light is 20 m ahead on the same line. Shift+F8 is expected to pick it: the first
        // press turns it off and the second turns it on.
        var light = Make<LG_Light>("Lamp", null, eye + new Vector3(0, 0, 20));
        Key(KeyCode.F8);
        Assert.Contains("hit 0.000,", Game.Log);
        Assert.Contains("dist 9.50 col BoxCollider layer 0 rend 0/0 path Crate/Box", Game.Log);
        Key(KeyCode.F8, KeyCode.LeftShift);
        Assert.Contains("LIGHTPICK 끔 ZONE ? ? 'Lamp'", Game.Log);
        Key(KeyCode.F8, KeyCode.LeftShift);
        Assert.Contains("LIGHTPICK 켬 ZONE ? ? 'Lamp'", Game.Log);
    }

    [Fact]
    public void J96_CamProbe_DeleteCyclesTeleportSpots()
    {
        Level.Fresh();
        // Spot A looks from (10,0,5) toward (11,1.6,6). A step of 1 m in x and 1 m in z gives yaw
        // 45. Spot B has no Look.
        Level.Cfg("CamProbe.json", "{\"Spots\":[{\"Name\":\"A\",\"Pos\":[10,0,5],\"Look\":[11,1.6,6]},{\"Name\":\"B\",\"Pos\":[-4,2,0]}]}");
        Key(KeyCode.Delete);
        Assert.Equal(new Vector3(10, 0, 5), GameHost.LocalPlayer.Position);
        Assert.Matches(@"CAMPROBE #0 'A' -> \(10\.0,0\.0,5\.0\) yaw 45 pitch -?0 OK", Game.Log);
        Key(KeyCode.Delete);
        Assert.Equal(new Vector3(-4, 2, 0), GameHost.LocalPlayer.Position);
        // The third press wraps back to A, so A's line is logged twice.
        Key(KeyCode.Delete);
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(Game.Log, "CAMPROBE #0 'A'").Count);
    }

    [Fact]
    public void J97_PerfLab_CommandFileLinesAnswered()
    {
        Level.Fresh();
        var crate = Box("CrateMesh", null, new Vector3(0, 0, 5));
        // One entry for each command, plus "bogus", which must be answered as an unknown command.
        string[] cmds = { "tp 1 0 2", "measure 0.5", "off CrateMesh", "on", "shot perflab_t7.png", "anim", "phys", "quality", "killrate",
            "toptris", "movedstart", "movedend", "ulog", "postdump", "postset x 1", "prelitdump", "prelitset x 1", "lightdump", "stat",
            "twinsync", "hallucination", "fake", "watchstart 1", "realtally", "finalewaves", "worlddetach", "eventscanhud", "exitscans",
            "endingsequence", "forcecharge", "debugline", "debugcompare", "probeline", "clustersline", "stackprof status", "bogus" };
        var file = Path.Combine(BepInEx.Paths.BepInExRootPath, "perflab_cmd.txt");
        // The first line starts with # and carries no command.
        File.WriteAllText(file, "# t7\n" + string.Join("\n", cmds));
        try
        {
            GameHost.Frames(10, 0.2f);
            // realtally is left out of the no-error check.
            foreach (var c in cmds.Where(c => c != "realtally"))
                Assert.Matches(@"PERFLAB " + System.Text.RegularExpressions.Regex.Escape(c) + @" -> (?!ERROR)", Game.Log);
            Assert.Equal(new Vector3(1, 0, 2), GameHost.LocalPlayer.Position);
            Assert.Contains("PERFLAB off CrateMesh -> 1 renderers off", Game.Log);
            Assert.Contains("PERFLAB on -> 1 renderers on", Game.Log);
            Assert.True(crate.enabled);
            Assert.Contains("PERFLAB bogus -> unknown command", Game.Log);
            // Each frame lasts 0.2 s, so the measured average is 200.00 ms.
            Assert.Matches(@"PERFLAB measure -> \d+ frames, avg 200\.00 ms", Game.Log);
            Assert.Contains("PERFLAB shot -> ", Game.Log);
            Assert.True(Il2CppInterop.Runtime.Injection.ClassInjector.IsTypeRegisteredInIl2Cpp<WorldEventAnimControl.CamPin>());
            Assert.NotNull(Camera.main.GetComponent<WorldEventAnimControl.CamPin>());
            Level.Enemy(Level.Zone(1), Agents.AgentMode.Agressive);
            Assert.Contains("SPAWNLOG enemy", Game.Log);
        }
        finally { File.Delete(file); GameHost.Cleanup(); }
    }
    /// <summary>Registers the checkpoint and circle-sensor prefabs and builds one sensor group through EOS's manager.</summary>
    private static EOSExt.SecuritySensor.SensorGroup BuildSensor(EOSExt.SecuritySensor.Definition.SensorType type, Vector3 pos)
    {
        var cp = new GameObject("CP_Bioscan_Checkpoint");
        Make<ChainedPuzzles.CP_Bioscan_Graphics>("Graphics", cp.transform).m_radius = 1f;
        // The ring renderer and the scanner go under the checkpoint's first child, Graphics. The
        // scanner's close distance of 6 m is the cull distance that K01 tests.
        Make<SkinnedMeshRenderer>("Ring", cp.transform.GetChild(0)).sharedMaterial = new Material(Shader.Find("Holo"));
        Make<ChainedPuzzles.CP_PlayerScanner>("Scanner", cp.transform.GetChild(0)).m_playerIsCloseDistance = 6f;
        GTFO.API.AssetAPI.RegisterAsset(CheckpointSensorVisual.CheckpointVisual.CHECKPOINT_PREFAB, cp);
        var cs = new GameObject("CircleSensor");
        var gfx = new GameObject("Graphics");
        gfx.transform.SetParent(cs.transform, false);
        // The CircleSensor prefab gets Graphics/Zone and Graphics/Hologram, the renderers that K01
        // expects to be hidden or shown.
        Box("Zone", gfx.transform, Vector3.zero).sharedMaterial = new Material(Shader.Find("Holo"));
        Box("Hologram", gfx.transform, Vector3.zero);
        GTFO.API.AssetAPI.RegisterAsset(EOSExt.SecuritySensor.SecuritySensorManager.SENSOR_PREFAB, cs);
        // A fresh manager, so groups from earlier tests do not remain.
        EOSExt.SecuritySensor.SecuritySensorManager.Current = new();
        var s = new EOSExt.SecuritySensor.Definition.SensorSettings { SensorType = type, Position = pos, Radius = 2f, Color = new() { x = 1f, w = 0.2f } };
        return EOSExt.SecuritySensor.SecuritySensorManager.Current.BuildSensorGroup(new() { SensorGroup = { s } });
    }

    [Fact]
    public void K01_CheckpointVisual_BuiltSensorGetsRingHidesOriginalCullsByDistance()
    {
        Level.Fresh();
        // The sensor is at x 20 with radius 2, so its edge toward the player is at x 18.
        var sensor = BuildSensor(EOSExt.SecuritySensor.Definition.SensorType.BASIC, new Vector3(20, 0, 0)).BasicSensors[0].gameObject;
        var clone = sensor.transform.Find("Graphics/CheckpointSensorVisual");
        Assert.NotNull(clone);
        var ring = clone.GetComponentInChildren<SkinnedMeshRenderer>(true);
        Assert.Equal("CheckpointSensorVisual_EmissiveRing", ring.sharedMaterial.name);
        Assert.Equal(new Color(0.1f, 0f, 0f, 1f), ring.sharedMaterial.GetColor("_EmissionColor"));
        var zone = sensor.transform.Find("Graphics/Zone").GetComponent<Renderer>();
        var holo = sensor.transform.Find("Graphics/Hologram").GetComponent<Renderer>();
        Assert.NotNull(sensor.GetComponent<CheckpointSensorVisual.CullingVisibility>());
        // From the start position, the ring, the zone and the hologram are all expected to be
        // hidden.
        GameHost.Frames(5, 0.1f);
        Assert.False(holo.enabled);
        Assert.False(ring.enabled);
        Assert.False(zone.enabled);
        GameHost.LocalPlayer.TeleportTo(new Vector3(10, 0, 0));
        GameHost.Frames(10, 0.1f);
        Assert.False(ring.enabled);                  // 8 m from the edge: past the vanilla 6 m (the 10 m fallback would show it)
        GameHost.LocalPlayer.TeleportTo(new Vector3(17, 0, 0));
        GameHost.Frames(10, 0.1f);
        // At x 17 the player is inside the 2 m radius. The ring and the zone show, while the
        // original hologram stays hidden.
        Assert.True(ring.enabled);
        Assert.True(zone.enabled);
        Assert.False(holo.enabled);
        // A sensor radius of 2 over the checkpoint graphics radius of 1 gives the expected scale
        // of 2.
        Assert.Equal(Vector3.one * 2f, clone.lossyScale);
    }

    [Fact]
    public void K02_DisabledLook_PauseRightAfterTriggerShowsGrayRing()
    {
        Level.Fresh();
        var group = BuildSensor(EOSExt.SecuritySensor.Definition.SensorType.MOVABLE, new Vector3(20, 0, 0));
        var ms = group.MovableSensors[0];
        var graphics = ms.movableGO.transform.GetChild(0).gameObject;
        var ring = graphics.GetComponentInChildren<SkinnedMeshRenderer>(true);
        var red = new Color(0.1f, 0f, 0f, 1f);
        // Pausing before any trigger hides the graphics and keeps the red emission.
        ms.PauseMoving();
        Assert.False(graphics.activeSelf);
        Assert.Equal(red, ring.material.GetColor("_EmissionColor"));
        ms.ResumeMoving();
        Assert.True(group.TriggerSensor(ms.movableGO.Pointer));
        // Three frames of 0.1 s after the trigger are still inside the gray window. Pausing then
        // keeps the graphics visible with gray emission, and resuming restores red.
        GameHost.Frames(3, 0.1f);
        ms.PauseMoving();
        Assert.True(graphics.activeSelf);
        Assert.Equal(new Color(0.05f, 0.05f, 0.05f, 1f), ring.material.GetColor("_EmissionColor"));
        ms.ResumeMoving();
        Assert.Equal(red, ring.material.GetColor("_EmissionColor"));

        // a trigger that did not happen (another object's pointer) opens no gray window
        GameHost.Frames(15, 0.1f);
        // The fifteen frames before this let the earlier window pass. So if the graphics are
        // hidden here, the failed trigger opened no new window.
        Assert.False(group.TriggerSensor(GameHost.LocalPlayer.gameObject.Pointer));
        ms.PauseMoving();
        Assert.False(graphics.activeSelf);
        ms.ResumeMoving();

        // EOS rebuilds the groups from a changed sensor file: the rebuilt sensor's look still turns gray
        var manager = EOSExt.SecuritySensor.SecuritySensorManager.Current;
        // FileChanged is private, so it is reached by reflection and invoked with a null argument.
        typeof(EOSExt.SecuritySensor.SecuritySensorManager).GetMethod("FileChanged", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(manager, new object?[] { null });
        var rebuilt = manager.SensorGroups[0].MovableSensors[0];
        // Triggering the rebuilt sensor with its own object's pointer must succeed. Pausing after
        // that must keep its graphics visible.
        Assert.True(manager.SensorGroups[0].TriggerSensor(rebuilt.movableGO.Pointer));
        rebuilt.PauseMoving();
        Assert.True(rebuilt.movableGO.transform.GetChild(0).gameObject.activeSelf);
    }
}
