// Tests for jobs J36-J48 of plugin 001 (see /work/shared/JOBS.md).
using GameData;
using Host;
using CullingSystem;
using LevelGeneration;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// Each test builds a small scene with the Level helpers and writes the JSON config a feature
/// reads. It then drives the host with EnterLevel, BuildDone or Frames, and checks object state and
/// the exact log lines. Most tests end in GameHost.Cleanup, and several delete or reload their
/// config in a finally block, so later tests start from an undone scene.
/// </summary>
public class Jobs36Tests
{
    /// <summary>
    /// Creates a named object at a world position through Level.Go, optionally under a parent, and
    /// returns a new component of type T added to it.
    /// </summary>
    private static T Make<T>(string name, Vector3 pos, Transform? parent = null) where T : Component
        => Level.Go(name, pos, parent).gameObject.AddComponent<T>();

    [Fact]
    public void J36_ChargerAnim_ChargerInPortShowsScreenAndSpinsFans()
    {
        Level.Fresh();
        // The scan definition lives one level above the config directory under
        // ExtraObjectiveSetup/EventScan, so the directory is created before the file is written.
        var scan = Path.Combine(Level.CfgDir, "..", "ExtraObjectiveSetup", "EventScan");
        Directory.CreateDirectory(scan);
        // One definition: portal filter PortA at the origin with radius 2, active only while big
        // pickup index 0 is present. The finally block deletes the file so no other test sees this
        // portal.
        File.WriteAllText(Path.Combine(scan, "j36.json"), "{\"MainLevelLayout\":0,\"Definitions\":[{\"WorldEventObjectFilter\":\"PortA\","
            + "\"Position\":{\"x\":0,\"y\":0,\"z\":0},\"Radius\":2,\"ActiveCondition\":{\"RequiredBigPickupIndices\":[0]}}]}");
        try
        {
            // The charger sits at x 1, inside the radius of 2 around the portal at the origin, and
            // carries persistentID 10003.
            var core = Make<CarryItemPickup_Core>("Charger", new Vector3(1, 0, 0));
            core.ItemDataBlock = new ItemDataBlock { persistentID = 10003 };
            var screen = new GameObject("Screen_Charge");
            screen.transform.SetParent(core.transform, false);
            // The screen child starts inactive, so its active state after entry shows that
            // charging began.
            screen.SetActive(false);
            var blade = new GameObject("Warren_FanBlade").transform;
            blade.SetParent(core.transform, false);

            GameHost.EnterLevel();
            // A few frames let the fan turn, so the blade's local rotation moves away from
            // identity.
            GameHost.Frames(3);

            Assert.Contains("CHARGER 충전 포트 1개: PortA", Game.Log);
            Assert.True(screen.activeSelf);
            Assert.Contains("CHARGER 충전 시작 (PortA)", Game.Log);
            Assert.NotEqual(Quaternion.identity, blade.localRotation);
        }
        finally { File.Delete(Path.Combine(scan, "j36.json")); GameHost.Cleanup(); }
    }

    [Fact]
    public void J37_SentryIntel_StartFiringShowsIntelOncePerCooldown()
    {
        Level.Fresh();
        // Taken before entry so the assertion can later read the messages this HUD recorded.
        var hud = GuiManager.PlayerLayer.m_wardenIntel;   // the host's HUD
        // The first rule targets layout 999 and must be ignored. The second matches archetype 7
        // and carries a 60 s cooldown.
        Level.Cfg("SentryIntel.json", "{\"Rules\":[{\"LevelLayout\":999,\"WardenIntel\":\"Other level\"},"
            + "{\"ArchetypeIDs\":[7],\"WardenIntel\":\"Sentry online\",\"Cooldown\":60}]}");
        GameHost.EnterLevel();
        var sentry = Make<SentryGunInstance>("Sentry", Vector3.zero);
        sentry.ArchetypeData = new ArchetypeDataBlock { persistentID = 7 };

        // Both calls fall inside the 60 s cooldown, so exactly one message is expected.
        sentry.StartFiring();
        sentry.StartFiring();

        Assert.Equal(new[] { "Sentry online" }, hud.ShownMessages);
        Assert.Contains("SENTRYINTEL 센트리(아키타입 7) 발사 시작 -> 인텔", Game.Log);
        GameHost.Cleanup();
    }

    [Fact]
    public void J38_AreaGraphSourceFix_SetupAddsSourceAtFloorCentre()
    {
        Level.Fresh();
        var area = Make<LG_Area>("Area A", Vector3.zero);
        // The names differ in case, Floor_1 and floor_2, yet both are expected to count as floors.
        // Their x values 0 and 4 give the centre x 2, and the assertion expects y 0.5.
        Level.Go("Floor_1", Vector3.zero, area.transform);
        Level.Go("floor_2", new Vector3(4, 0, 0), area.transform);

        area.Setup();

        Assert.NotNull(area.m_groupSource);
        Assert.Equal(new Vector3(2, 0.5f, 0), area.m_groupSource.transform.position);
        Assert.Contains("AreaGraphSourceFix: '?/Area A' 에 AIGraphSource 가 없어서 추가함", Game.Log);
        area.Setup(); // a second Setup adds no second source
        // Passing true for inactive children also counts a source that sits on a disabled object.
        Assert.Single(area.GetComponentsInChildren<LG_AreaAIGraphSource>(true));
    }

    [Fact]
    public void J39_AreaMerge_ScanChildrenAreasMergesListedGeomorph()
    {
        Level.Fresh();
        Level.Cfg("AreaMerge.json", "{\"Geomorphs\":[\"geo_hub\"]}");
        WorldEventAnimControl.AreaMerge.Reload(); // read once in Load, as the program does
        try
        {
            var geo = Make<LG_Geomorph>("geo_hub(Clone)", Vector3.zero);
            // Area B is created before Area A, yet the assertion expects A to be the single area
            // left after the merge.
            var b = Make<LG_Area>("Area B", Vector3.zero, geo.transform);
            var a = Make<LG_Area>("Area A", Vector3.zero, geo.transform);
            // The crate starts under B at world (3,0,1). After the merge it must sit under A at
            // the same world position.
            var crate = Level.Go("Crate", new Vector3(3, 0, 1), b.transform);
            // The internal gate between the merged areas is expected to be removed, and the log
            // counts it.
            Make<LG_InternalGate>("Gate", Vector3.zero, geo.transform);

            geo.ScanChildrenAreas();

            Assert.Same(a, Assert.Single(geo.m_areas));
            Assert.Same(a.transform, crate.parent);
            Assert.Equal(new Vector3(3, 0, 1), crate.position);
            Assert.Empty(geo.GetComponentsInChildren<LG_InternalGate>(true));
            Assert.Contains("AreaMerge: 'geo_hub' Area 2개 → 1개로 합침 (오브젝트 1개 이동, 내부 게이트 1개 제거)", Game.Log);
        }
        finally { File.Delete(Path.Combine(Level.CfgDir, "AreaMerge.json")); WorldEventAnimControl.AreaMerge.Reload(); }
    }

    /// <summary>
    /// Builds a main-layer zone with the given alias and one area. The area's course node is tied
    /// to a fresh cull node and to the floor's first dimension, and the zone is registered on the
    /// current floor. Tests use the returned node or its m_cullNode.
    /// </summary>
    private static AIGraph.AIG_CourseNode Zone(int alias)
    {
        var zone = Make<LG_Zone>("Zone" + alias, Vector3.zero);
        zone.Alias = alias;
        zone.m_layer = new LG_Layer { m_type = LG_LayerType.MainLayer };
        var area = Make<LG_Area>("Area", Vector3.zero, zone.transform);
        area.m_courseNode = new AIGraph.AIG_CourseNode { m_area = area, m_zone = zone, m_cullNode = new C_Node(), m_dimension = Builder.CurrentFloor.m_dimensions[0] };
        // The cull node points back at the course node, so each side of the pair reaches the
        // other.
        area.m_courseNode.m_cullNode.CourseNode = area.m_courseNode;
        area.m_zone = zone;
        zone.m_areas.Add(area);
        zone.m_courseNodes.Add(area.m_courseNode);
        Builder.CurrentFloor.allZones.Add(zone);
        return area.m_courseNode;
    }

    private static C_CullBucket Bucket(C_Node node, Vector3 pos)
    {
        // The renderer starts disabled, so finding it enabled later means the feature showed this
        // bucket.
        var r = Make<MeshRenderer>("Piece", pos);
        r.enabled = false;
        var b = new C_CullBucket();
        b.Renderers.Add(r);
        // Adding the bucket to the node's list ties the node's visibility to this renderer.
        node.CullBucketsInTree_List.Add(b);
        return b;
    }

    [Fact]
    public void J40_AreaVisibility_LinkedZoneRenderedWithCameraZone()
    {
        Level.Fresh();
        C_Node z1 = Zone(1).m_cullNode, z2 = Zone(2).m_cullNode;
        var bucket = Bucket(z2, new Vector3(50, 0, 0));
        var light = Make<C_Light>("Lamp", Vector3.zero);
        // The lamp belongs to zone 2's node. While zone 1 pulls zone 2 in, the assertion expects
        // the lamp to be moved to zone 1's node.
        light.SetSourceNode(z2);
        // The second rule, from zone 2, names layout 999, so it must create no link back.
        Level.Cfg("AreaVisibility.json", "{\"Rules\":[{\"FromZone\":1,\"ShowZones\":[2]},{\"LevelLayout\":999,\"FromZone\":2,\"ShowZones\":[1]}]}");
        GameHost.BuildDone();
        var cam = Make<C_Camera>("CullCam", Vector3.zero);

        // With the camera in zone 1, the rule from zone 1 renders zone 2 along with it.
        cam.m_cullAgent.CurrentNode = z1;
        cam.RunVisibility();
        Assert.True(z2.IsShown && bucket.IsShown && bucket.Renderers[0].enabled);
        Assert.Same(z1, light.m_sourceNode);

        // Inside zone 2 no rule applies, and the assertion expects the lamp back on z2.
        cam.m_cullAgent.CurrentNode = z2; // rule from zone 2 is for another layout: no link, lights go home
        cam.RunVisibility();
        Assert.Same(z2, light.m_sourceNode);
        Assert.Contains("AreaVisibility: ZONE 1 에서 ZONE 2 같이 렌더링 (노드 1 → 1)", Game.Log);
        Assert.DoesNotContain("ZONE 2 에서", Game.Log);
        GameHost.Cleanup();
    }

    /// <summary>Writes a JSON file that Load reads once, and runs the reload Load runs; the dispose removes it and reloads again.</summary>
    private sealed class LoadCfg : IDisposable
    {
        /// <summary>
        /// The config file name under Level.CfgDir and the reload action to run after writing or
        /// deleting it.
        /// </summary>
        private readonly string m_file; private readonly Action m_reload;
        /// <summary>
        /// Writes the file and reloads at once, because the feature reads the file only on load.
        /// The test's using var disposes it when the method ends.
        /// </summary>
        public LoadCfg(string file, string json, Action reload) { m_file = file; m_reload = reload; Level.Cfg(file, json); reload(); }
        /// <summary>
        /// Deletes the file and then reloads, so the feature's cached rules return to the state
        /// without this file.
        /// </summary>
        public void Dispose() { File.Delete(Path.Combine(Level.CfgDir, m_file)); m_reload(); }
    }

    private static MeshRenderer Rend(string name, Transform parent, params Material[] mats)
    {
        var r = Make<MeshRenderer>(name, Vector3.zero, parent);
        // Materials are assigned in the given order, so tests can check each slot index
        // afterwards.
        r.sharedMaterials = mats;
        return r;
    }

    [Fact]
    public void J40_AreaVisibility_BoxRuleKeepsOnScreenPieceAgainstHideUntilCleanup()
    {
        Level.Fresh();
        C_Node z1 = Zone(1).m_cullNode, z2 = Zone(2).m_cullNode;
        var seen = Bucket(z2, new Vector3(0, 1.6f, 20));   // in front of the player's camera
        var behind = Bucket(z2, new Vector3(0, 1.6f, -20)); // in the box, off screen
        var outside = Bucket(z2, new Vector3(0, 1.6f, 80)); // out of the box
        // The box spans -10 to 10 in x and y and -30 to 30 in z. The pieces at z 20 and z -20 are
        // inside and z 80 is outside, hence 2 of 3 pieces in the log.
        Level.Cfg("AreaVisibility.json", "{\"Rules\":[{\"FromZone\":1,\"ShowZones\":[2],\"Box\":[[-10,-10,-30],[10,10,30]]}]}");
        GameHost.BuildDone();
        var cam = Make<C_Camera>("CullCam", Vector3.zero);
        cam.m_cullAgent.CurrentNode = z1;

        cam.RunVisibility();
        seen.Hide(); // the game's culling hides pieces: the on-screen one is kept
        behind.Hide();

        // The piece in front of the camera stays enabled despite Hide. The piece behind the camera
        // inside the box is hidden as usual.
        Assert.True(seen.Renderers[0].enabled);
        Assert.False(behind.Renderers[0].enabled);
        Assert.Contains("상자 안 조각 2/3개", Game.Log);
        Assert.Contains("AreaVisibility: 켠 조각 지키기 켬 (Hide 계열 4개)", Game.Log);
        // Cleanup turns the guard off, so a later Hide on the same piece disables it again.
        GameHost.Cleanup();
        Assert.Contains("AreaVisibility: 켠 조각 지키기 끔 (Hide 계열 4개)", Game.Log);
        seen.Hide();
        Assert.False(seen.Renderers[0].enabled);
    }

    [Fact]
    public void J41_GlassShaderSwap_AreaSetupSwapsGlassShaderOnClone()
    {
        Level.Fresh();
        using var cfg = new LoadCfg("GlassShaderSwap.json", "{\"Rules\":[{\"Geomorph\":\"geo_glass\",\"Material\":\"J41_Glass\",\"Shader\":\"Level/Glass\"}]}",
            WorldEventAnimControl.GlassShaderSwap.Reload);
        var geo = Make<LG_Geomorph>("geo_glass(Clone)", Vector3.zero);
        var area = Make<LG_Area>("Area A", Vector3.zero, geo.transform);
        // The name carries an " (Instance)" suffix yet must match the rule's J41_Glass.
        // renderQueue 3000 is set so the test can check that the clone keeps it.
        var glass = new Material(Shader.Find("Standard")) { name = "J41_Glass (Instance)", renderQueue = 3000 };
        var wall = new Material(Shader.Find("Standard")) { name = "J41_Wall" };
        var r1 = Rend("Window", area.transform, glass, wall);
        var r2 = Rend("Window2", area.transform, glass);

        area.Setup();

        // Slot 0 now holds a clone with the swapped shader. The original glass keeps Standard, r2
        // shares the same clone, and the wall material in slot 1 is untouched.
        var clone = r1.sharedMaterials[0];
        Assert.Equal("Level/Glass", clone.shader.name);
        Assert.Equal(3000, clone.renderQueue);
        Assert.Same(clone, r2.sharedMaterials[0]);
        Assert.Same(wall, r1.sharedMaterials[1]);
        Assert.Equal("Standard", glass.shader.name);
        Assert.Contains("GlassShaderSwap: 'geo_glass/Area A' 렌더러 2개 셰이더 교체", Game.Log);
        GameHost.Cleanup();
        // Unity's overloaded == reports a destroyed object as null, so this shows that cleanup
        // destroyed the clone.
        Assert.True(clone == null);
    }

    [Fact]
    public void J42_PortalDividerFix_AreaSetupAddsDividerOnGate()
    {
        Level.Fresh();
        // The rule asks for an InFront divider at Gates/Gate_1 inside geo_portal, for Area A.
        using var cfg = new LoadCfg("PortalDividerFix.json", "{\"Rules\":[{\"Geomorph\":\"geo_portal\",\"Gate\":\"Gates/Gate_1\",\"Area\":\"Area A\",\"Mode\":\"InFront\"}]}",
            WorldEventAnimControl.PortalDividerFix.Reload);
        var geo = Make<LG_Geomorph>("geo_portal(Clone)", Vector3.zero);
        // Gate_1 is placed under Gates under the geomorph, matching the rule's path.
        var gate = Level.Go("Gate_1", Vector3.zero, Level.Go("Gates", Vector3.zero, geo.transform));
        var area = Make<LG_Area>("Area A", Vector3.zero, geo.transform);
        var area2 = Make<LG_Area>("Area B", Vector3.zero, geo.transform);
        // The wall belongs to Area A. It is expected to move under the new divider's InFront
        // object at the same world position.
        var wall = Level.Go("Wall", new Vector3(2, 0, 3), area.transform);

        area.Setup();
        area2.Setup(); // once per geomorph

        var div = Assert.Single(gate.GetComponentsInChildren<LG_PortalDivider>(true));
        Assert.Equal("PortalDivider_InFront", div.m_inFront.name);
        Assert.Same(area.transform, div.m_inFront.parent);
        Assert.Same(div.m_inFront, wall.parent);
        Assert.Equal(new Vector3(2, 0, 3), wall.position);
        // Mode InFront fills only m_inFront, so m_crossing stays null.
        Assert.Null(div.m_crossing);
        GameHost.Cleanup();
    }

    [Fact]
    public void J43_MaterialRelink_BrokenMaterialsReplacedByWorkingNamesake()
    {
        Level.Fresh();
        using var cfg = new LoadCfg("MaterialRelink.json", "{\"Geomorphs\":[\"geo_pink\"]}", WorldEventAnimControl.MaterialRelink.Reload);
        // A working material named J43_Wall exists. It is expected to replace the broken slot
        // named J43_Wall (Instance).
        var good = new Material(Shader.Find("Level/Standard")) { name = "J43_Wall" };
        var geo = Make<LG_Geomorph>("geo_pink(Clone)", Vector3.zero);
        var area = Make<LG_Area>("Area A", Vector3.zero, geo.transform);
        var err = Shader.Find("Hidden/InternalErrorShader");
        // Both materials use the error shader. J43_Lost has no working namesake and stays, so the
        // log counts 2 broken, 1 replaced and 1 not found.
        var r = Rend("Wall", area.transform, new Material(err) { name = "J43_Wall (Instance)" }, new Material(err) { name = "J43_Lost" });

        area.Setup();

        Assert.Same(good, r.sharedMaterials[0]);
        Assert.Equal("J43_Lost", r.sharedMaterials[1].name);
        Assert.Contains("MaterialRelink: 'geo_pink' 깨진 재질 2개 중 1개 교체, 못 찾은 재질 1종: J43_Lost", Game.Log);
        GameHost.Cleanup();
    }

    /// <summary>
    /// Adds a lamp to the node's light list with a Unity Light and, unless cluster is false, a
    /// cluster light.
    /// </summary>
    private static C_Light Lamp(C_Node node, bool cluster = true)
    {
        var l = Make<C_Light>("Lamp", Vector3.zero);
        l.m_unityLight = l.gameObject.AddComponent<Light>();
        if (cluster) l.m_clusterLight = new CL_Light();
        node.m_cLights.Add(l);
        return l;
    }

    [Fact]
    public void J44_LightListGuard_DeadLightsRemovedFromNodeLists()
    {
        Level.Fresh();
        var node = Zone(3).m_cullNode;
        var good = Lamp(node);
        var dead = Lamp(node);
        var noUnity = Lamp(node);
        var noCluster = Lamp(node, cluster: false);
        GameHost.BuildDone();
        // Two kinds of broken entry are made: one lamp's whole object is destroyed, and another
        // lamp loses only its Unity Light.
        UnityEngine.Object.Destroy(dead.gameObject);
        UnityEngine.Object.Destroy(noUnity.m_unityLight);

        // 18 frames of 0.33 s make 5.94 s, which is past one scan.
        GameHost.Frames(18, 0.33f); // the guard scans every 5 s

        // Only the two destroyed entries are removed. The lamp without a cluster light is logged
        // as needing a check but is kept.
        Assert.Equal(new[] { good, noCluster }, node.m_cLights.ToArray());
        Assert.Contains("LightListGuard: 컬링 노드 1개 감시", Game.Log);
        Assert.Contains("LIGHTGUARD ZONE 3 Area 노드 조명 목록에서 깨진 조명 제거 (조명 자체가 파괴됨", Game.Log);
        Assert.Contains("(Unity Light 가 파괴됨", Game.Log);
        Assert.Contains("LIGHTGUARD 확인 필요 (안 지움): gameObject Lamp, clusterLight 없음", Game.Log);
        GameHost.Cleanup();
    }

    /// <summary>
    /// Makes a pickup of the given item ID whose spawn node places it in that node's zone for zone
    /// rules.
    /// </summary>
    private static CarryItemPickup_Core Pickup(uint id, AIGraph.AIG_CourseNode spawn, Vector3 pos)
    {
        var core = Make<CarryItemPickup_Core>("Cell", pos);
        core.ItemDataBlock = new ItemDataBlock { persistentID = id };
        core.SpawnNode = spawn;
        return core;
    }

    [Fact]
    public void J45_PickupRelocate_EnterMovesZoneItemWithItsSound()
    {
        Level.Fresh();
        AIGraph.AIG_CourseNode z5 = Zone(5), z6 = Zone(6);
        var item = Pickup(131, z5, Vector3.zero);
        // A culler is attached so the test can check that it got a current node after the move.
        item.ItemCuller = new ItemCuller();
        var other = Pickup(131, z6, new Vector3(0, 0, 20));
        // The hum emitter sits 1 unit along x from the item. After the move it is expected at
        // (11,0,5): the same world offset, not turned by the 90 degree rotation.
        var snd = Make<CellSoundEmitter>("Hum", new Vector3(1, 0, 0));
        // The zone 5 rule moves item 131 to (10,0,5) facing 90 degrees. The zone 6 rule names
        // layout 999, so the other item must stay at (0,0,20).
        Level.Cfg("PickupRelocate.json", "{\"Rules\":[{\"Zone\":5,\"ItemID\":131,\"Positions\":[{\"x\":10,\"y\":0,\"z\":5,\"RotY\":90}]},"
            + "{\"LevelLayout\":999,\"Zone\":6,\"ItemID\":131,\"Positions\":[{\"x\":1,\"y\":1,\"z\":1}]}]}");

        GameHost.EnterLevel();

        Assert.Equal(new Vector3(10, 0, 5), item.transform.position);
        Assert.Equal(90f, item.transform.eulerAngles.y, 2);
        Assert.Equal(new Vector3(11, 0, 5), snd.transform.position);
        Assert.NotNull(item.ItemCuller.CurrentNode);
        Assert.Equal(new Vector3(0, 0, 20), other.transform.position);
        Assert.Contains("PICKUPMOVE ZONE 5 item 131 '' 0.00,0.00,0.00 → 지점 1/1 (10.00,0.00,5.00)", Game.Log);
        GameHost.Cleanup();
    }

    [Fact]
    public void J46_TriggerOff_EnterDisablesNamedTriggers()
    {
        Level.Fresh();
        var a = Make<LG_InteractWorldEventTrigger>("Trig_A", new Vector3(1, 2, 3));
        // The collider on Trig_A is expected to be disabled along with the trigger, and the log
        // counts it.
        var col = a.gameObject.AddComponent<BoxCollider>();
        var b = Make<LG_InteractWorldEventTrigger>("Trig_B", Vector3.zero);
        // Trig_B is listed only under layout 999, so it stays enabled.
        Level.Cfg("TriggerOff.json", "{\"Rules\":[{\"Names\":[\"Trig_A\"]},{\"LevelLayout\":999,\"Names\":[\"Trig_B\"]}]}");

        GameHost.EnterLevel();

        Assert.False(a.enabled);
        Assert.False(col.enabled);
        Assert.True(b.enabled);
        Assert.Contains("TRIGGEROFF 'Trig_A' (1.0,2.0,3.0) off (colliders 1)", Game.Log);
        GameHost.Cleanup();
    }

    [Fact]
    public void J47_ElevatorDrop_ElevatorEndMovesCageToMarkerAndPlayerToCentre()
    {
        Level.Fresh();
        var land = Make<ElevatorShaftLanding>("Landing", Vector3.zero);
        // The landing's align point at (20,0,10) is where the cage end reference is expected to
        // land.
        var align = Level.Go("ElevatorRideAlign", new Vector3(20, 0, 10), land.transform);
        var ride = Make<ElevatorRide>("Elevator", new Vector3(0, 50, 0));
        // The cage end reference sits 10 below the ride's root. Matching it to the align point at
        // y 0 puts the root at (20,10,10).
        ride.m_elevatorCageEndRef = Level.Go("CageEnd", new Vector3(0, 40, 0), ride.transform);
        ElevatorShaftLanding.Current = land;
        ElevatorRide.Current = ride;
        try
        {
            GameHost.BuildDone();
            Assert.Equal(new Vector3(0, 50, 0), ride.transform.position); // At "End": waits for the last stage

            // ElevatorEnd starts the last stage, and entering the level then completes the move.
            ElevatorRide.ElevatorEnd();
            GameHost.EnterLevel();

            Assert.True(Vector3.Distance(align.position, ride.m_elevatorCageEndRef.position) < 1e-3f);
            Assert.True(Vector3.Distance(new Vector3(20, 10, 10), ride.transform.position) < 1e-3f);
            // 1.2 times sin 45 degrees is about 0.849 in both x and z, a horizontal distance of
            // 1.2 from the align point, at height 2.8.
            var ring = 1.2f * Mathf.Sin(45f * Mathf.Deg2Rad);
            Assert.True(Vector3.Distance(new Vector3(20 + ring, 2.8f, 10 + ring), GameHost.LocalPlayer.transform.position) < 1e-3f);
            Assert.Contains("ELEVDROP 마지막 단계 시작: 엘리베이터", Game.Log);
        }
        finally { ElevatorShaftLanding.Current = null!; ElevatorRide.Current = null!; GameHost.Cleanup(); }
    }

    [Fact]
    public void J48_AreaIntel_PlayerEnteringZoneGetsIntelAndMarker()
    {
        Level.Fresh();
        var hud = GuiManager.PlayerLayer.m_wardenIntel;   // the host's HUD
        var nav = Make<NavMarkerLayer>("NavLayer", Vector3.zero);
        // Setting the marker layer on GuiManager makes markers appear in nav.m_markersActive. The
        // finally block clears it again.
        GuiManager.NavMarkerLayer = nav;
        var z4 = Zone(4);
        // Trigger lab fires for zone 4 with one line, a sub-objective and a marker at (1,2,3).
        // Trigger nowhere has neither zone nor box, so it is only logged.
        Level.Cfg("AreaIntel.json", "{\"Triggers\":[{\"Name\":\"lab\",\"Zone\":4,\"Lines\":[{\"Text\":\"You hear humming\"}],"
            + "\"SubObjective\":{\"Header\":\"Lab\",\"Text\":\"Find the key\"},\"Marker\":{\"Pos\":{\"x\":1,\"y\":2,\"z\":3},\"Title\":\"Key\"}},"
            + "{\"Name\":\"nowhere\"}]}");
        try
        {
            GameHost.EnterLevel();
            // These frames let the trigger check run while the player is still outside zone 4.
            GameHost.Frames(20);
            Assert.Empty(hud.ShownMessages); // not in zone 4 yet

            // Moving the player's course node into zone 4 is the entry the trigger waits for.
            GameHost.LocalPlayer.CourseNode = z4;
            GameHost.Frames(20);

            Assert.Equal(new[] { "You hear humming" }, hud.ShownMessages);
            var marker = Assert.Single(nav.m_markersActive);
            Assert.Equal("Key", marker.m_title);
            Assert.Equal(new Vector3(1, 2, 3), marker.m_trackingObj.transform.position);
            Assert.Contains("AREAINTEL 'nowhere': 구역도 상자도 없음 - 안 씀", Game.Log);
            Assert.Contains("AREAINTEL 진행 줄 0초 뒤: Lab | Find the key", Game.Log);
            // Cleanup runs inside the try block so the marker can be checked afterwards. The
            // finally block calls Cleanup once more.
            GameHost.Cleanup();
            Assert.True(marker.m_trackingObj == null); // markers dropped on cleanup
        }
        finally { GuiManager.NavMarkerLayer = null!; GameHost.Cleanup(); }
    }
}
