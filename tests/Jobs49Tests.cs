// Tests for jobs J49-J62 of plugin 001 (see /work/shared/JOBS.md).
using Host;
using LevelGeneration;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// Each test sets up objects and a JSON config, runs the host through entry, build or frames, and
/// checks both state and log lines. The last test checks that a broken file and a rule for another
/// layout leave the scene unchanged.
/// </summary>
public class Jobs49Tests
{
    [Fact]
    public void J49_LampLights_LampsFadeOnNearLivePlayerAndOffWhenFar()
    {
        Level.Fresh();
        var post = new GameObject("Lamppost_A");
        // The light sits on Bulb, a child of Lamppost_A, and the config name lamppost differs in
        // case, yet the log counts 1 light. The post at z 5 is within OnDistance 12 of the player
        // at entry.
        post.transform.position = new Vector3(0f, 0f, 5f);
        var lamp = new GameObject("Bulb");
        lamp.transform.SetParent(post.transform, false);
        var light = lamp.AddComponent<LG_Light>();
        light.m_intensity = 2f;
        var other = new GameObject("Ceiling").AddComponent<LG_Light>();
        Level.Cfg("LampLights.json", "{\"Enabled\":true,\"Name\":\"lamppost\",\"OnDistance\":12,\"FadeSeconds\":1}");

        GameHost.EnterLevel();
        Assert.Contains("LAMPS 준비: 'lamppost' 조명 1개", Game.Log);
        // At entry the lamp is switched off so it can fade in, while Ceiling is left alone.
        Assert.False(light.enabled);
        Assert.True(other.enabled);

        GameHost.Frames(30);          // half the fade
        Assert.True(light.enabled);
        // With FadeSeconds 1 and a target intensity of 2, half the fade gives about 1, hence the
        // 0.9 to 1.1 range.
        Assert.InRange(light.m_intensity, 0.9f, 1.1f);
        GameHost.Frames(40);
        // 70 frames in all pass the end of the fade, so the intensity returns to the stored 2.
        Assert.Equal(2f, light.m_intensity, 3);

        // 100 units away is far beyond OnDistance 12, so the lamp fades out and turns off.
        GameHost.LocalPlayer.Position = new Vector3(0f, 0f, 100f);
        GameHost.Frames(70);
        Assert.False(light.enabled);
        GameHost.Cleanup();
    }

    [Fact]
    public void J50_CellFallback_EmptyCellLookupFallsBackToVolumeBounds()
    {
        Level.Fresh();
        var dim = Builder.CurrentFloor.MainDimension;
        // 41 by 41 cells of 64 with origin -1312. World x 200 gives (200+1312)/64 = 23.6, so cell
        // 23, and z 5 gives 20.6, so cell 20. World (3,0,3) gives cell (20,20), which holds a
        // tile.
        dim.Grid = new LG_Grid(41, 41, 64f, new Vector3(-1312f, 0f, -1312f));
        var geo = new GameObject("Geo_Hall").AddComponent<LG_Geomorph>();
        var tileVol = geo.gameObject.AddComponent<AIGraph.AIG_GeomorphNodeVolume>();
        geo.m_nodeVolume = tileVol;
        var tile = new LG_Tile { m_geoRoot = geo };
        dim.Tiles.Add(tile);
        // Only cell (20,20) holds a tile; cell (23,20) stays empty.
        dim.Grid.GetCell(20, 20).m_grouping = tile;
        var warren = new GameObject("Warren_Vol").AddComponent<AIGraph.AIG_GeomorphNodeVolume>();
        // The second volume has only bounds, centred at x 200 and 40 wide. It covers (200,0,5)
        // without owning any cell.
        warren.m_bounds = new Bounds(new Vector3(200f, 0f, 0f), new Vector3(40f, 10f, 40f));

        GameHost.EnterLevel();
        Assert.Contains("CELLFALLBACK: node volumes 2, tiles 1 in 1 cells", Game.Log);

        AIGraph.AIG_GeomorphNodeVolume found = null!;
        // The lookup for the empty cell (23,20) is expected to fall back to the volume whose
        // bounds hold the point, and to log that cell.
        Assert.True(AIGraph.AIG_GeomorphNodeVolume.TryGetGeomorphVolume(0, eDimensionIndex.Reality, new Vector3(200f, 0f, 5f), ref found));
        Assert.Same(warren, found);
        Assert.Contains("CELLFALLBACK 격자 칸 (23,20)", Game.Log);
        Assert.True(AIGraph.AIG_GeomorphNodeVolume.TryGetGeomorphVolume(0, eDimensionIndex.Reality, new Vector3(3f, 0f, 3f), ref found));
        Assert.Same(tileVol, found);  // a tiled cell stays with the game's lookup
        GameHost.Cleanup();
    }

    [Fact]
    public void J51_CellAdopt_WideTileAdoptsEmptyCellsAndLinksClusters()
    {
        Level.Fresh();
        var dim = Builder.CurrentFloor.MainDimension;
        // A 4 by 4 grid of 64-unit cells starting at the origin.
        dim.Grid = new LG_Grid(4, 4, 64f, Vector3.zero);
        var geo = new GameObject("Geo_Wide").AddComponent<LG_Geomorph>();
        geo.transform.position = new Vector3(32f, 0f, 32f);
        var vol = geo.gameObject.AddComponent<AIGraph.AIG_GeomorphNodeVolume>();
        // The bounds span x 0 to 128 and z 0 to 64, covering cells (0,0) and (1,0). Only (0,0) is
        // assigned, so (1,0) is the cell expected to be adopted.
        vol.m_bounds = new Bounds(new Vector3(64f, 0f, 32f), new Vector3(128f, 10f, 64f));
        var tile = new LG_Tile { m_geoRoot = geo };
        dim.Tiles.Add(tile);
        dim.Grid.GetCell(0, 0).m_grouping = tile;
        var zone = new GameObject("Zone").AddComponent<LG_Zone>();
        Builder.CurrentFloor.allZones.Add(zone);
        var cluster = new AIGraph.AIG_NodeCluster();
        // The cluster's node at (100,0,30) lies in cell (1,0). The cluster has no course node
        // until BuildDone links it to cn.
        cluster.m_nodes.Add(new AIGraph.AIG_INode { Position = new Vector3(100f, 0f, 30f) });
        var cn = new AIGraph.AIG_CourseNode { m_nodeCluster = cluster, m_zone = zone };
        zone.m_courseNodes.Add(cn);

        GameHost.BuildDone();
        Assert.Same(tile, dim.Grid.GetCell(1, 0).m_grouping);
        Assert.Contains("adopted 1, own 1, other tile 0, failed 0", Game.Log);
        Assert.Contains($"CLUSTERFIX (after batch 1) ZONE 0 : node cluster {cluster.ID} (1 nodes) had no course node -> linked", Game.Log);
        // After linking, the cluster, the course node and the volume all point at one another.
        Assert.Same(cn, cluster.CourseNode);
        Assert.Same(vol, cluster.m_nodeVolume);
        Assert.Contains(cluster, vol.m_nodeClusters);
        GameHost.Cleanup();
    }

    [Fact]
    public void J52_WatermarkName_UpdateWatermarkAppendsConfiguredLine()
    {
        Level.Fresh();
        var go = new GameObject("Watermark");
        var mark = go.AddComponent<PUI_Watermark>();
        mark.m_watermarkText = go.AddComponent<TMPro.TextMeshPro>();
        // The base watermark text. Without a config file the displayed text must stay exactly
        // this.
        mark.m_watermark = "rev 34";
        mark.UpdateWatermark();
        Assert.Equal("rev 34", mark.m_watermarkText.text);  // no file: unchanged

        // With the file present, the configured line is appended after a newline.
        Level.Cfg("WatermarkName.json", "{\"Text\":\"ND.1 by Bridetia\"}");
        mark.UpdateWatermark();
        Assert.Equal("rev 34\nND.1 by Bridetia", mark.m_watermarkText.text);
    }

    [Fact]
    public void J53_WeaponTraits_LoadDataAddsTraitLineForMatchingArchetype()
    {
        Level.Fresh();
        GameData.GearCategoryDataBlock.AddBlock(new GameData.GearCategoryDataBlock { persistentID = 5301 });
        // Category 5301 with Burst fire mode maps to archetype 77, which the rule lists together
        // with 76.
        Gear.GearBuilder.ArchetypeIDs[(5301u, GameData.eWeaponFireMode.Burst)] = 77;
        var gear = new Gear.GearIDRange { PublicGearName = "Malatack HXC" };
        gear.CompIDs[Gear.eGearComponent.Category] = 5301;
        gear.CompIDs[Gear.eGearComponent.FireMode] = (uint)GameData.eWeaponFireMode.Burst;
        Level.Cfg("WeaponTraits.json", "{\"Rules\":[{\"ArchetypeIDs\":[76,77],\"Text\":\"Pierces armor\"}]}");
        var slot = new GameObject("Slot").AddComponent<CellMenu.CM_InventorySlotItem>();

        // The trait text is appended after a blank line only when the third argument asks for
        // detailed info.
        slot.LoadData(gear, true, true);
        Assert.Equal("Malatack HXC\n\nPierces armor", slot.GearDescription);
        slot.LoadData(gear, true, false);                  // no detailed info: untouched
        Assert.Equal("Malatack HXC", slot.GearDescription);
    }

    [Fact]
    public void J54_EndingCredits_Layout100017PlaysR8E2CreditsAndSkipsFade()
    {
        Level.Fresh();
        // Layout 100017 is the one this test expects to select the R8E2 credits.
        RundownManager.ActiveExpedition.LevelLayoutData = 100017;
        var page = new GameObject("Credits");
        page.SetActive(false);
        var credits = page.AddComponent<CellMenu.CM_PageCredits>();
        // m_isSetup is set before activation. The video object starts inactive so that activating
        // it can be checked.
        credits.m_isSetup = true;
        var clip = new GameObject("Video");
        clip.SetActive(false);
        credits.video = clip.AddComponent<UnityEngine.Video.VideoPlayer>();
        page.SetActive(true);   // OnEnable
        Assert.Equal(CellMenu.CM_PageCredits.ExpeditionName.R8E2, credits.m_expeditionName);
        Assert.True(clip.activeSelf && credits.video.isPlaying);
        Assert.Contains(CellMenu.CM_PageBase.PostedSounds, s => s.EventID == AK.EVENTS.MUSIC_CREDITS_R8E2);
        // Raising loopPointReached by hand stands in for the video ending, which must mark the
        // credits done.
        credits.video.loopPointReached.Invoke(credits.video);
        Assert.True(credits.m_creditsDone);

        int done = 0;
        var fade = new GameObject("Fade").AddComponent<CellMenu.CM_PreSuccessScreen_FadeOut>();
        // Counts OnDone calls. Three frames must call it exactly once and leave the fade disabled.
        fade.OnDone = (Action)(() => done++);
        GameHost.Frames(3);     // the 2 s fade is skipped at once, and only once
        Assert.Equal(1, done);
        Assert.False(fade.enabled);
        GameHost.Cleanup();
    }

    [Fact]
    public void J55_AreaNoResources_ContainersLeaveExcludedAreaAndMarkersRemoved()
    {
        Level.Fresh();
        var zone = new GameObject("Zone3").AddComponent<LG_Zone>();
        zone.Alias = 3;
        zone.m_layer = new LG_Layer { m_type = LG_LayerType.MainLayer };
        // Zone 3 gets two areas. A is excluded, so B is the only place left for the two
        // containers.
        var a = AreaNode(zone, "Area_A");
        var b = AreaNode(zone, "Area_B");
        zone.DistributionData = new LG_ZoneDistribution();
        var boxes = new[] { new LG_DistributeResourceContainer { m_assignedNode = a }, new LG_DistributeResourceContainer { m_assignedNode = a } };
        foreach (var box in boxes) zone.DistributionData.ResourceContainerItems.m_itemQueue.Enqueue(box);
        // The spawner sits at local (10,0,0) under Shelf at the origin, close to the NoMarkers
        // point (10,0,0.5). Its group belongs to m_areas[0], area A.
        var spawner = new LG_MarkerSpawner { m_parent = new GameObject("Shelf"), m_localPosition = new Vector3(10f, 0f, 0f) };
        var group = new LG_MarkerSpawnerGroup();
        group.m_spawners.Add(spawner);
        zone.m_areas[0].m_markerSpawnerGroups.Add(group);
        // The zone 3 rule excludes area A, named by the part after Area_. The NoMarkers entry
        // gives a point, with a note, where marker spawners are cleared.
        Level.Cfg("AreaNoResources.json", "{\"Rules\":[{\"Zone\":3,\"ExcludeAreas\":[\"A\"],\"Pickups\":false}],"
            + "\"NoMarkers\":[{\"Pos\":[10,0,0.5],\"Note\":\"stairs\"}]}");

        // Building the populate job is the step that moves the containers and clears the markers.
        new LG_PopulateFunctionMarkersInZoneJob { m_zone = zone }.Build();
        Assert.All(boxes, box => Assert.Same(b, box.m_assignedNode));
        Assert.Contains("moved out of area(s) A: 2", Game.Log);
        Assert.Empty(group.m_spawners);
        Assert.Contains("AREANORES 마커 비움: ZONE 3 A 'Shelf'", Game.Log);
        GameHost.Cleanup();
    }

    [Fact]
    public void J55_AreaNoResources_DisinfectionGoesToItsAreaAndBalancedAreaKeepsItsPacks()
    {
        Level.Fresh();
        var zone = Level.Zone(3);
        zone.m_courseNodes.Clear();
        // Four areas A to D replace the zone's course nodes.
        var nodes = new[] { "Area_A", "Area_B", "Area_C", "Area_D" }.Select(name => AreaNode(zone, name)).ToArray();
        // Local helper that puts one container on the given node, with one pack per amount, into
        // zone.DistributionData. That field is assigned before the first call.
        LG_DistributeResourceContainer Box(int node, eResourceContainerSpawnType type, params float[] packs)
        {
            var box = new LG_DistributeResourceContainer { m_assignedNode = nodes[node] };
            foreach (float a in packs) box.m_packs.Add(new ResourceContainerSpawnData { m_type = type, m_ammo = a });
            zone.DistributionData.ResourceContainerItems.m_itemQueue.Enqueue(box);
            return box;
        }
        zone.DistributionData = new LG_ZoneDistribution();
        var medB = Box(1, eResourceContainerSpawnType.Health, 1f);
        var disB = Box(1, eResourceContainerSpawnType.PackDisinfection, 1f);
        var medC = Box(2, eResourceContainerSpawnType.Health, 1f);
        Box(3, eResourceContainerSpawnType.AmmoWeapon, 1f, 1f, 1f);
        // Balance data with 1 per zone for health, weapon ammo and tool ammo. The test sets the
        // field back to null at the end.
        RundownManager.ActiveExpeditionBalanceData = new GameData.ExpeditionBalanceDataBlock { HealthPerZone = 1f, WeaponAmmoPerZone = 1f, ToolAmmoPerZone = 1f };
        // A is excluded, disinfection goes only to D, B keeps one health pack and C keeps none.
        Level.Cfg("AreaNoResources.json", "{\"Rules\":[{\"Zone\":3,\"ExcludeAreas\":[\"A\"],\"DisinfectionOnlyIn\":[\"D\"],"
            + "\"KeepPacks\":{\"B\":[1,0,0],\"C\":[0,0,0]}}]}");

        new LG_PopulateFunctionMarkersInZoneJob { m_zone = zone }.Build();
        Assert.Same(nodes[3], disB.m_assignedNode);   // not C, the least-filled overflow node
        Assert.Equal(1f, medB.m_packs.Sum(p => p.m_ammo));   // C's leftover pack is not pushed into balanced B
        // C keeps no packs, so its health container ends empty.
        Assert.Empty(medC.m_packs);
        Assert.Contains("disinfection containers sent to D: 1", Game.Log);
        RundownManager.ActiveExpeditionBalanceData = null!;
        GameHost.Cleanup();
    }

    /// <summary>A course node of the zone in a new area of the zone.</summary>
    private static AIGraph.AIG_CourseNode AreaNode(LG_Zone zone, string name)
    {
        var area = new GameObject(name).AddComponent<LG_Area>();
        // Areas are appended in call order, so m_areas[0] is the first area made.
        zone.m_areas.Add(area);
        var n = new AIGraph.AIG_CourseNode { m_area = area, m_zone = zone };
        zone.m_courseNodes.Add(n);
        return n;
    }

    [Fact]
    public void J56_AreaDoorOpen_PlayerEnteringAreaOpensZoneSecurityDoor()
    {
        Level.Fresh();
        var room = new GameObject("Area_C").AddComponent<LG_Area>();
        // The node the player will enter is in zone 5, area Area_C, which the rule's Area value _C
        // matches.
        var node = new AIGraph.AIG_CourseNode { m_zone = Level.Zone(5), m_area = room };
        var gate = new GameObject("Gate").AddComponent<LG_Gate>();
        var door = new GameObject("SecDoor").AddComponent<LG_SecurityDoor>();
        gate.SpawnedDoor = door;
        // Zone 6's source gate holds the door that the rule opens.
        Level.Zone(6).m_sourceGate = gate;
        // Rule bad has no zone, so it is logged and skipped; only hall is prepared.
        Level.Cfg("AreaDoorOpen.json", "{\"Rules\":[{\"Name\":\"hall\",\"Zone\":5,\"Area\":\"_C\",\"DoorZone\":6},"
            + "{\"Name\":\"bad\",\"DoorZone\":6}]}");

        GameHost.EnterLevel();
        Assert.Contains("AREADOOR 'bad': 구역이나 문 존이 없음", Game.Log);
        Assert.Contains("AREADOOR 준비: 진입 문 열기 1개", Game.Log);
        GameHost.Frames(20);
        Assert.Equal(eDoorStatus.Closed, door.LastStatus);   // player not inside yet
        // Entering the Area_C node in zone 5 opens zone 6's door within the following frames.
        GameHost.LocalPlayer.CourseNode = node;
        GameHost.Frames(20);
        Assert.Equal(eDoorStatus.Open, door.LastStatus);
        Assert.Contains("AREADOOR 'hall': 'Player' 진입 - ZONE 6 문 열기", Game.Log);
        GameHost.Cleanup();
    }

    [Fact]
    public void J57_FxSleep_FarParticlesPausedAndResumedWhenNear()
    {
        Level.Fresh();
        // The log line expects this Tile_Warren_Donut geomorph to be counted as one custom tile.
        var geo = new GameObject("Tile_Warren_Donut").AddComponent<LG_Geomorph>();
        // Makes a playing particle system under the tile at the given z.
        ParticleSystem Fx(float z)
        {
            var go = new GameObject("Blood");
            go.transform.SetParent(geo.transform, false);
            go.transform.position = new Vector3(0f, 0f, z);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Play(true);
            return ps;
        }
        var near = Fx(10f);
        var far = Fx(200f);

        GameHost.EnterLevel();
        Assert.Contains("FXSLEEP 커스텀 타일 1개의 파티클 시스템(뿌리) 2개", Game.Log);
        GameHost.Frames(30);
        Assert.True(near.isPlaying);
        // The far system at z 200 is paused while the player is near the origin; the near one at z
        // 10 keeps playing.
        Assert.False(far.isPlaying);

        // At z 190 the far system is 10 away and resumes, while the near one is now 180 away and
        // pauses.
        GameHost.LocalPlayer.Position = new Vector3(0f, 0f, 190f);
        GameHost.Frames(30);
        Assert.True(far.isPlaying);
        Assert.False(near.isPlaying);
        GameHost.Cleanup();
    }

    [Fact]
    public void J58_SpinProps_WarrenSpinTurnsAndWorldDetachMovesOutAndBack()
    {
        Level.Fresh();
        var geo = new GameObject("Geo_Warren_Hall").AddComponent<LG_Geomorph>();
        // The name is expected to spin the object about y at 90 degrees per second, as checked
        // against Time.time below.
        var spin = new GameObject("WarrenSpin_y_90 (1)").transform;
        spin.SetParent(geo.transform, false);
        spin.position = new Vector3(0f, 0f, 20f);
        var zone = new GameObject("Zone2").AddComponent<LG_Zone>();
        zone.Alias = 2;
        Builder.CurrentFloor.allZones.Add(zone);
        var area = new GameObject("Area_A").AddComponent<LG_Area>();
        area.transform.SetParent(geo.transform, false);
        zone.m_areas.Add(area);
        var props = new GameObject("Props").transform;
        props.SetParent(area.transform, false);
        props.position = new Vector3(3f, 1f, 4f);
        var fan = new GameObject("Fan").transform;
        fan.SetParent(props, false);
        // The rule finds Props/Fan under an area of zone 2 and detaches it.
        Level.Cfg("WorldDetach.json", "{\"Rules\":[{\"Kind\":\"AreaPath\",\"Zone\":2,\"Path\":\"Props/Fan\"}]}");

        GameHost.EnterLevel();
        GameHost.Frames(30);
        Assert.Contains("SPIN 돌아가는 오브젝트 1개", Game.Log);
        float angle = Quaternion.Angle(Quaternion.identity, spin.localRotation);
        // Allows 0.1 degree of error between the actual rotation and Time.time times 90, wrapped
        // to 360, about y.
        Assert.InRange(Quaternion.Angle(Quaternion.AngleAxis(Time.time * 90f % 360f, Vector3.up), spin.localRotation), 0f, 0.1f);
        Assert.True(angle > 0f);

        // The fan moves under a separate root and keeps world position (3,1,4). Cleanup puts it
        // back under Props.
        Assert.Equal("BridetiaDetached", fan.root.name);
        Assert.Equal(new Vector3(3f, 1f, 4f), fan.position);
        GameHost.Cleanup();
        Assert.Same(props, fan.parent);
    }

    [Fact]
    public void J59_WaveSpawnRedirect_WaveGroupMovedFromAreaToArea()
    {
        Level.Fresh();
        var zone = new GameObject("Zone4").AddComponent<LG_Zone>();
        zone.Alias = 4;
        zone.m_layer = new LG_Layer { m_type = LG_LayerType.MainLayer };
        AIGraph.AIG_CourseNode Node(string name, Vector3 at)
        {
            var cl = new AIGraph.AIG_NodeCluster();
            cl.m_nodes.Add(new AIGraph.AIG_INode { Position = at });
            // Each course node gets a one-node cluster at the given point, and after a redirect
            // that point becomes the group's position.
            var n = new AIGraph.AIG_CourseNode { m_area = new GameObject(name).AddComponent<LG_Area>(), m_zone = zone, m_nodeCluster = cl };
            zone.m_courseNodes.Add(n);
            return n;
        }
        var from = Node("Zone4 Area A", Vector3.zero);
        var to = Node("Zone4 Area B", new Vector3(30f, 0f, 0f));
        // The redirect applies only to wave settings 9, from area A to area B of zone 4.
        Level.Cfg("WaveSpawnRedirect.json", "{\"Rules\":[{\"Zone\":4,\"FromArea\":\"A\",\"ToArea\":\"B\",\"WaveSettings\":[9]}]}");
        var wave = new SurvivalWave { m_courseNode = from, m_settings = new GameData.SurvivalWaveSettingsDataBlock { persistentID = 9 } };

        wave.SpawnGroup();
        Assert.Same(to, wave.m_groups[0].CurrentCourseNode);
        // B's node sits at (30,0,0), so the group is placed there.
        Assert.Equal(new Vector3(30f, 0f, 0f), wave.m_groups[0].GroupPosition);
        Assert.Contains("WAVEREDIRECT ZONE 4 Area A → Area B (웨이브 설정 9)", Game.Log);

        wave.m_settings.persistentID = 10;   // other wave settings: left alone
        wave.SpawnGroup();
        Assert.Same(from, wave.m_groups[1].CurrentCourseNode);
        GameHost.Cleanup();
    }

    [Fact]
    public void J60_SensorHide_ListedGroupHidesMovingSensorsWhileOff()
    {
        Level.Fresh();
        EOSExt.SecuritySensor.SensorGroup Group()
        {
            var set = new EOSExt.SecuritySensor.Definition.SensorGroupSettings();
            // Each group gets one movable sensor.
            set.SensorGroup.Add(new() { SensorType = EOSExt.SecuritySensor.Definition.SensorType.MOVABLE });
            return EOSExt.SecuritySensor.SecuritySensorManager.Current.BuildSensorGroup(set);
        }
        var hidden = Group();
        var other = Group();
        // Only hidden's index is listed, so other keeps its sensor visible when off.
        Level.Cfg("SensorHide.json", $"{{\"Rules\":[{{\"Groups\":[{hidden.SensorGroupIndex}]}}]}}");
        var off = new EOSExt.SecuritySensor.SensorGroupState { status = EOSExt.SecuritySensor.ActiveState.DEACTIVATED };

        hidden.ChangeToStateUnsynced(off);
        other.ChangeToStateUnsynced(off);
        Assert.False(hidden.MovableSensors[0].movableGO.activeSelf);
        Assert.True(other.MovableSensors[0].movableGO.activeSelf);
        Assert.Contains($"SensorHide 센서 그룹 {hidden.SensorGroupIndex}: 이동 센서 1개 숨김", Game.Log);

        // Activating the group again shows its moving sensor.
        hidden.ChangeToStateUnsynced(new() { status = EOSExt.SecuritySensor.ActiveState.ACTIVATED });
        Assert.True(hidden.MovableSensors[0].movableGO.activeSelf);
        GameHost.Cleanup();
    }

    [Fact]
    public void J61_TerminalVisibility_TerminalSnappedToFloorAndKeptVisible()
    {
        Level.Fresh();
        var zone = new GameObject("Zone7").AddComponent<LG_Zone>();
        zone.Alias = 7;
        zone.m_layer = new LG_Layer { m_type = LG_LayerType.MainLayer };
        Builder.CurrentFloor.allZones.Add(zone);
        var area = new GameObject("Area_A").AddComponent<LG_Area>();
        var desk = new GameObject("TermDesk");
        desk.transform.SetParent(area.transform, false);
        var deskMesh = desk.AddComponent<MeshRenderer>();
        var term = new GameObject("Terminal").AddComponent<LG_ComputerTerminal>();
        term.transform.SetParent(desk.transform, false);
        var screen = term.gameObject.AddComponent<MeshRenderer>();
        zone.TerminalsSpawnedInZone.Add(term);
        var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The cube at y -1.5 with a y scale of 1 has its top at -1, where the terminal is expected
        // to land.
        floor.transform.position = new Vector3(0f, -1.5f, 0f);
        floor.transform.localScale = new Vector3(10f, 1f, 10f);
        // For terminals in zone 7, the rule sets a draw distance of 30 and snaps them to the
        // floor.
        Level.Cfg("TerminalVisibility.json", "{\"Rules\":[{\"Zones\":[7],\"Distance\":30,\"SnapToFloor\":true}]}");

        GameHost.EnterLevel();
        Assert.Equal(-1f, term.transform.position.y, 3);
        Assert.Contains("TERMVIS ZONE 7 터미널 #0", Game.Log);

        deskMesh.enabled = screen.enabled = false;   // culled
        var cam = new GameObject("CullCam").AddComponent<CullingSystem.C_Camera>();
        // At 40 away the camera is past Distance 30. Later at 5 away it is within range, so the
        // desk and screen renderers are enabled again.
        cam.transform.position = new Vector3(0f, 0f, 40f);
        cam.RunVisibility();
        Assert.False(screen.enabled);                // beyond Distance
        cam.transform.position = new Vector3(0f, 0f, 5f);
        cam.RunVisibility();
        Assert.True(deskMesh.enabled && screen.enabled);
        GameHost.Cleanup();
    }

    [Fact]
    public void J62_CustomTileMats_TileMaterialsRelinkedAndBloodFallFlows()
    {
        Level.Fresh();
        // Local helper that makes a named material on the named shader.
        Material Mat(string name, string shader) => new(Shader.Find(shader)) { name = name };
        var floorGame = Mat("floor_concrete", "Level/Standard");
        var water = Mat("service_water_plane_2x2", "Level/Water");
        // The water base has no main texture and a blue colour.
        water.SetTexture("_MainTex", null);
        water.SetColor("_Color", Color.blue);
        var floor = Mat("floor_concrete", "Bundle/T5Std");
        var fall = Mat("Warren_Blood_Water_Fall", "Bundle/T5Std");
        var own = Mat("Warren_Fall_Own", "Warren/BloodFall");
        var tile = new GameObject("geo_tech_data_center_HA_02_Warren");
        // Three bundle materials. floor matches the game's floor_concrete by name, fall gets the
        // water material's shader, and own keeps its own shader; the log counts 2 by name and 1
        // own shader.
        tile.AddComponent<MeshRenderer>().sharedMaterials = new[] { floor, fall, own };
        // The tile is registered under a prefab path so that BuildDone finds it as a custom tile.
        GTFO.API.AssetAPI.RegisterAsset("Assets/Warren/Tiles/geo_64x64_tech_data_center_HA_02_Warren.prefab", tile);
        // The BloodFall colour (0.5,0,0) goes onto own unchanged, while fall is expected to end at
        // (0.5,0.03,0.02,1) on its water base.
        Level.Cfg("BloodFall.json", "{\"Color\":[0.5,0,0]}");

        GameHost.BuildDone();
        Assert.Contains("TILEMAT 커스텀 타일 1개, 재질 3개: 이름 2, 같은 메시 0, 없음 0, 자체 셰이더 1", Game.Log);
        Assert.Same(floorGame.shader, floor.shader);
        Assert.Same(water.shader, fall.shader);
        Assert.Equal(new Color(0.5f, 0.03f, 0.02f, 1f), fall.GetColor("_Color"));   // water base, tinted blood
        Assert.Equal(new Color(0.5f, 0f, 0f, 1f), own.GetColor("_Color"));

        GameHost.Frames(5);
        // Reads the texture offsets by reflection from the material's non-public m_texOffsets
        // field. The _MainTex y offset is expected to equal Time.time times 0.9, wrapped to 0..1.
        var offsets = (Dictionary<string, Vector2>)typeof(Material).GetField("m_texOffsets", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(fall)!;
        Assert.Equal(Time.time * 0.9f % 1f, offsets["_MainTex"].y, 4);
        GameHost.Cleanup();
    }

    [Fact]
    public void J49_J56_BrokenOrOtherLayoutConfigsDoNothing()
    {
        Level.Fresh();
        // A lamppost light that starts enabled, so any change to it would show up.
        var post = new GameObject("Lamppost").AddComponent<LG_Light>();
        var gate = new GameObject("Gate").AddComponent<LG_Gate>();
        var door = new GameObject("SecDoor").AddComponent<LG_SecurityDoor>();
        gate.SpawnedDoor = door;
        var zone = new GameObject("Zone1").AddComponent<LG_Zone>();
        zone.Alias = 1;
        zone.m_layer = new LG_Layer { m_type = LG_LayerType.MainLayer };
        zone.m_sourceGate = gate;
        Builder.CurrentFloor.allZones.Add(zone);
        // The player is already in zone 1, so a working door rule would open zone 1's own door.
        GameHost.LocalPlayer.CourseNode = new AIGraph.AIG_CourseNode { m_zone = zone };
        // Truncated JSON: reading fails, the failure is logged, and lamps are left on.
        Level.Cfg("LampLights.json", "{\"Name\":");
        // This door rule names layout 999, so nothing is prepared and the door stays closed.
        Level.Cfg("AreaDoorOpen.json", "{\"LevelLayout\":999,\"Rules\":[{\"Zone\":1,\"DoorZone\":1}]}");

        GameHost.EnterLevel();
        GameHost.Frames(30);
        Assert.Contains("LAMPS 설정 읽기 실패", Game.Log);
        Assert.True(post.enabled);
        Assert.DoesNotContain("AREADOOR 준비", Game.Log);
        Assert.Equal(eDoorStatus.Closed, door.LastStatus);
        GameHost.Cleanup();
    }
}
