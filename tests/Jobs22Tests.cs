// Jobs J22-J35 of plugin 001, each driven as the program runs it.
using AIGraph;
using Agents;
using Enemies;
using Host;
using LevelGeneration;
using UnityEngine;
using Xunit;

namespace Tests;

public class Jobs22Tests
{
    /// <summary>
    /// MusicManager.Current is pointed at a fresh manager. Event 8675 with Enabled true and Count 5
    /// forces music state 5. While forced, ChangeState(2) leaves the state at 5. Disabling the
    /// event releases the force, so the same ChangeState(2) then takes effect.
    /// </summary>
    [Fact]
    public void J22_MusicForce_HoldsForcedStateUntilDisabled()
    {
        Level.Fresh();
        var mm = new GameObject("Music").AddComponent<MusicManager>();
        MusicManager.Current = mm;
        GameHost.WardenEvent(8675, e => { e.Enabled = true; e.Count = 5; });
        Assert.Equal((MUS_State)5, mm.m_machine.CurrentState);
        mm.m_machine.ChangeState((MUS_State)2);
        Assert.Equal((MUS_State)5, mm.m_machine.CurrentState);
        GameHost.WardenEvent(8675, e => e.Enabled = false);
        mm.m_machine.ChangeState((MUS_State)2);
        Assert.Equal((MUS_State)2, mm.m_machine.CurrentState);
        Assert.Contains("MUSICFORCE 해제", Game.Log);
        // Current is cleared so later code finds no manager left over from this test.
        MusicManager.Current = null!;
    }

    /// <summary>
    /// Max 2 counts only awake enemies. One aggressive and one hibernating enemy make a count of 1,
    /// so SpawnGroup adds a group. A second aggressive enemy brings the count to 2, which reaches
    /// the cap, so the next SpawnGroup adds nothing and m_groups still holds one group.
    /// </summary>
    [Fact]
    public void J24_WaveAliveCap_SkipsGroupWhileAwakeEnemiesReachMax()
    {
        Level.Fresh();
        var z = Level.Zone(1);
        Level.Cfg("WaveAliveCap.json", "{\"Enabled\":true,\"Max\":2}");
        var wave = new SurvivalWave { m_courseNode = z.m_courseNodes[0] };
        Level.Enemy(z, AgentMode.Agressive);
        Level.Enemy(z, AgentMode.Hibernate);
        wave.SpawnGroup();
        Assert.Single(wave.m_groups);
        Level.Enemy(z, AgentMode.Agressive);
        wave.SpawnGroup();
        Assert.Single(wave.m_groups);
        Assert.Contains("WAVECAP 깨어 있는 적 2마리 (상한 2)", Game.Log);
        GameHost.Cleanup();
    }

    [Fact]
    public void J23_AreaRename_RelabelsMainLayerAreasBySignsAndBuildDone()
    {
        Level.Fresh();
        // Unlike the class helper, this local Area sets the nav suffix to the last character of
        // the name, so "Area E" gets the suffix "E".
        LG_Area Area(LG_Zone z, string name)
        {
            var a = new GameObject(name).AddComponent<LG_Area>();
            a.m_zone = z;
            a.m_navInfo = new LG_NavInfo { Suffix = name[^1..] };
            z.m_areas.Add(a);
            return a;
        }
        var z3 = Level.Zone(3);
        var e = Area(z3, "Area E");
        var f = Area(z3, "Area F");
        var other = Area(Level.Zone(3, LG_LayerType.SecondaryLayer), "Area E");
        // Zone 3 maps E to A and F to B. PopulateWithSigns on area E applies its mapping at once,
        // while F keeps its letter until BuildDone renames it. The secondary-layer area in zone 3
        // stays "E", so only main-layer areas are relabelled.
        Level.Cfg("AreaRename.json", "{\"Zones\":[{\"Zone\":3,\"Map\":{\"E\":\"A\",\"F\":\"B\"}}]}");
        e.PopulateWithSigns();
        Assert.Equal("A", e.m_navInfo.Suffix);
        Assert.Equal("F", f.m_navInfo.Suffix);
        GameHost.BuildDone();
        Assert.Equal("B", f.m_navInfo.Suffix);
        Assert.Equal("E", other.m_navInfo.Suffix);
        Assert.Contains("AREARENAME ZONE 3 Area F → B", Game.Log);
        GameHost.Cleanup();
    }

    /// <summary>
    /// The wielded gun has archetype 5, and the player is running. Before the config lists
    /// archetype 5, reload is refused; afterwards reload is allowed and running stays on. Then,
    /// with the gun mid-reload in the first-person holder, pressing LeftShift from Stand still
    /// leaves the player running.
    /// </summary>
    [Fact]
    public void J25_SprintReload_AllowsReloadAndSprintForListedArchetype()
    {
        Level.Fresh();
        var go = GameHost.LocalPlayer.gameObject;
        var loco = go.AddComponent<Player.PlayerLocomotion>();
        var inv = go.AddComponent<Player.PlayerInventoryBase>();
        var gun = new GameObject("Gun").AddComponent<ItemEquippable>();
        gun.ArchetypeData = new GameData.ArchetypeDataBlock { persistentID = 5 };
        inv.WieldedItem = gun;
        loco.IsRunning = true;
        Assert.False(inv.CanReloadCurrent());
        Level.Cfg("SprintReload.json", "{\"ArchetypeIDs\":[5]}");
        GameHost.Frames(70);
        Assert.True(inv.CanReloadCurrent());
        Assert.True(loco.IsRunning);
        var holder = new GameObject("Holder").AddComponent<FirstPersonItemHolder>();
        holder.WieldedItem = gun;
        GameHost.LocalPlayer.FPItemHolder = holder;
        gun.IsReloading = true;
        loco.ChangeState(Player.PlayerLocomotion.PLOC_State.Stand);
        Input.Press(KeyCode.LeftShift);
        GameHost.Frames(1);
        Input.Release(KeyCode.LeftShift);
        Assert.True(loco.IsRunning);
        Assert.Contains("SPRINTRELOAD reload check while sprinting allowed for archetype 5", Game.Log);
    }

    /// <summary>
    /// "#25" resolves to game text 25, and the given priority 3 is kept. "#2x" is not a valid
    /// number, so it is shown unchanged.
    /// </summary>
    [Fact]
    public void J26_LocSetMessage_ShowsGameTextForHashId()
    {
        Level.Fresh();
        Localization.Text.Texts[25] = "DOOR LOCKED";
        var gui = new GameObject("Gui").AddComponent<InteractionGuiLayer>();
        gui.SetMessage("#25", ePUIMessageStyle.Default, 3);
        Assert.Equal("DOOR LOCKED", gui.Message);
        Assert.Equal(3, gui.MessagePriority);
        gui.SetMessage("#2x", ePUIMessageStyle.Default, 1);
        Assert.Equal("#2x", gui.Message);
        // Text 25 is removed so later tests do not see it.
        Localization.Text.Texts.Remove(25);
    }

    /// <summary>
    /// An enemy at z 5 is hit by a bullet from the local player with gear category 7, which matches
    /// the "shotgun" rule. It enters hitreact, and after 30 frames its z has grown by PushDistance
    /// 1.5, from 5 to 6.5. Category 8 matches no rule, so the next hit leaves the enemy at 6.5 and
    /// logs the missing rule.
    /// </summary>
    [Fact]
    public void J27_Knockback_BulletHitReactsAndPushesEnemyAway()
    {
        Level.Fresh();
        var en = Level.Enemy(Level.Zone(1), AgentMode.Agressive, new Vector3(0, 0, 5));
        Level.Cfg("Knockback.json", "{\"Rules\":[{\"Name\":\"shotgun\",\"GearCategoryID\":7,\"Mode\":\"Heavy\",\"PushDistance\":1.5,\"PushTime\":0.25}]}");
        GameHost.Frames(70);
        var data = new pBulletDamageData { damage = 1f, gearCategoryId = 7 };
        data.source.Set(GameHost.LocalPlayer);
        en.Damage.ReceiveBulletDamage(data);
        Assert.Equal(ES_StateEnum.Hitreact, en.Locomotion.CurrentStateEnum);
        GameHost.Frames(30);
        Assert.Equal(6.5f, en.Position.z, 2);
        data.gearCategoryId = 8;
        GameHost.Frames(1);
        en.Damage.ReceiveBulletDamage(data);
        Assert.Equal(6.5f, en.Position.z, 2);
        Assert.Contains("KNOCKBACK shotgun (cat 7", Game.Log);
        Assert.Contains("KNOCKBACK no rule for this gun: category 8", Game.Log);
        GameHost.Cleanup();
    }

    [Fact]
    public void J28_WeaponWav_FirePlaysRuleWavThroughVoicePool()
    {
        Level.Fresh();
        // The in-memory WAV is 16-bit mono PCM. The RIFF size is 36 + 1600, and the fmt chunk is
        // 16 bytes: format 1, 1 channel, 8000 Hz, byte rate 16000 = 8000 × 2, block align 2. The
        // data chunk holds 1600 bytes, which is 800 samples, or 0.1 s at 8000 Hz.
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + 1600); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(1600);
        // The samples ramp from 0 up to 49 × 300 = 14700 in steps of 300, restarting every 50
        // samples, so every value fits in a short.
        for (int i = 0; i < 800; i++) w.Write((short)(i % 50 * 300));
        Level.Cfg("shot.wav", "");
        // The file named through Level.Cfg is overwritten under Level.CfgDir with the binary WAV
        // bytes.
        File.WriteAllBytes(Path.Combine(Level.CfgDir, "shot.wav"), ms.ToArray());
        Level.Cfg("WeaponWav.json", "{\"Rules\":[{\"Name\":\"rifle\",\"ArchetypeIDs\":[9],\"File\":\"shot.wav\",\"Reverb\":0.5,\"MuffleHz\":1400}]}");
        GameHost.Frames(70);
        Assert.Contains("WEAPONWAV 'rifle': shot.wav 1.40 s, 1 ch, 8000 Hz", Game.Log);   // 0.1 s shot with the reverb wash baked in
        var gun = new GameObject("Rifle").AddComponent<Gear.BulletWeapon>();
        gun.ArchetypeData = new GameData.ArchetypeDataBlock { persistentID = 9 };
        gun.m_clip = 5;
        // Firing an archetype-9 gun with 5 rounds in its clip plays the rule's clip through a pool
        // of eight voices under "Bridetia_WeaponWav". Exactly one of those voices is playing.
        gun.Fire();
        var voices = GameObject.Find("Bridetia_WeaponWav").GetComponentsInChildren<AudioSource>();
        Assert.Equal(8, voices.Length);
        Assert.Single(voices, v => v.isPlaying);
        Assert.All(voices, v => Assert.False(v.GetComponent<AudioReverbFilter>().enabled));   // not a second time on the voice
        Assert.Contains("WEAPONWAV shot 'rifle' archetype 9 own", Game.Log);
        // Archetype 10 matches no rule, so the later shot starts no voice, and after 90 frames
        // none is playing.
        gun.ArchetypeData = new GameData.ArchetypeDataBlock { persistentID = 10 };
        GameHost.Frames(90);
        gun.Fire();
        Assert.DoesNotContain(voices, v => v.isPlaying);
    }

    [Fact]
    public void J29_GearPartFix_HidesAndMovesPartsOfHeldGun()
    {
        Level.Fresh();
        Transform Child(Transform p, string name)
        {
            var t = new GameObject(name).transform;
            t.SetParent(p, false);
            return t;
        }
        // The holder sits under the local player. "Front_Rifle_3" matches the rule's Model
        // "Front_Rifle", while "Stock_Rifle_1" does not and keeps its renderer on. Hide "sight"
        // matches "Sight_Red" regardless of case and disables the renderer on its child Lens. Move
        // adds (0,0.5,0) to Barrel's (0,0,1), giving (0,0.5,1). The log counts one renderer hidden
        // and one transform moved.
        var holder = new GameObject("Holder").AddComponent<Gear.GearPartHolder>();
        holder.transform.SetParent(GameHost.LocalPlayer.transform, false);
        var part = Child(holder.transform, "Front_Rifle_3");
        var sight = Child(Child(part, "Sight_Red"), "Lens").gameObject.AddComponent<MeshRenderer>();
        var barrel = Child(part, "Barrel");
        barrel.localPosition = new Vector3(0, 0, 1);
        var other = Child(holder.transform, "Stock_Rifle_1").gameObject.AddComponent<MeshRenderer>();
        Level.Cfg("GearPartFix.json", "{\"Dump\":false,\"Rules\":[{\"Model\":\"Front_Rifle\",\"Hide\":[\"sight\"],\"Move\":{\"Barrel\":[0,0.5,0]}}]}");
        GameHost.Frames(70);
        Assert.False(sight.enabled);
        Assert.True(other.enabled);
        Assert.Equal(new Vector3(0, 0.5f, 1), barrel.localPosition);
        Assert.Contains("GEARPARTFIX Front_Rifle_3: hid 1 renderers, moved 1 transforms", Game.Log);
    }

    [Fact]
    public void J30_EnemySpawnIntel_ShowsIntelOnListedSpawnWithCooldown()
    {
        // Only enemy 20 is listed, with a cooldown of 5. A hibernating enemy 20 and an awake enemy
        // 21 show no intel. Two awake 20s in a row show the message once, because the second falls
        // inside the cooldown.
        Level.Fresh();
        var hud = GuiManager.PlayerLayer;            // the host's HUD
        GameData.EnemyDataBlock.AddBlock(new GameData.EnemyDataBlock { persistentID = 20 });
        GameData.EnemyDataBlock.AddBlock(new GameData.EnemyDataBlock { persistentID = 21 });
        Level.Cfg("EnemySpawnIntel.json", "{\"Rules\":[{\"EnemyIDs\":[20],\"WardenIntel\":\"Chargers incoming\",\"Cooldown\":5}]}");
        GameHost.EnterLevel();
        var z = Level.Zone(1);
        Level.Enemy(z, AgentMode.Hibernate, id: 20);
        Level.Enemy(z, AgentMode.Agressive, id: 21);
        Assert.Empty(hud.m_wardenIntel.ShownMessages);
        Level.Enemy(z, AgentMode.Agressive, id: 20);
        Level.Enemy(z, AgentMode.Agressive, id: 20);
        Assert.Equal(new[] { "Chargers incoming" }, hud.m_wardenIntel.ShownMessages);
        Assert.Contains("EnemySpawnIntel: enemy 20 spawned -> intel", Game.Log);
        GameHost.Cleanup();
    }

    [Fact]
    public void J33_EnemyBlood_LayersHolderMeshOverListedEnemyBody()
    {
        // The holder's "blood" renderer, with its mesh and a Bridetia/Blood material, is
        // registered as "blood.prefab". Enemy 30's body "g_tank" gets an overlay named
        // "g_bridetia_blood". The overlay shares the holder's mesh and has _Cover set to the
        // rule's Cover of 0.5. Disabling the body disables the overlay by the next frame.
        Level.Fresh();
        var holder = new GameObject("Holder");
        var src = new GameObject("blood").AddComponent<SkinnedMeshRenderer>();
        src.transform.SetParent(holder.transform, false);
        src.sharedMesh = new Mesh { name = "BloodMesh" };
        src.sharedMaterial = new Material(Shader.Find("Bridetia/Blood"));
        GTFO.API.AssetAPI.RegisterAsset("blood.prefab", holder);
        var go = new GameObject("Tank");
        var body = new GameObject("g_tank").AddComponent<SkinnedMeshRenderer>();
        body.transform.SetParent(go.transform, false);
        Level.Cfg("EnemyBlood.json", "{\"Rules\":[{\"Name\":\"tank\",\"EnemyIDs\":[30],\"Holder\":\"blood.prefab\",\"Cover\":0.5,\"TumourMaterial\":\"\"}]}");
        Level.Enemy(Level.Zone(1), AgentMode.Agressive, id: 30, go: go);
        var over = go.GetComponentsInChildren<SkinnedMeshRenderer>().Single(r => r.name == "g_bridetia_blood");
        Assert.Same(src.sharedMesh, over.sharedMesh);
        Assert.Equal(0.5f, over.sharedMaterial.GetFloat("_Cover"));
        body.enabled = false;
        GameHost.Frames(1);
        Assert.False(over.enabled);
        Assert.Contains("ENEMYBLOOD tank: layer on enemy 30 'g_tank'", Game.Log);
        GameHost.Cleanup();
    }

    [Fact]
    public void J34_EnemyLightShy_FreezesInFlashlightAndThawsInDark()
    {
        Level.Fresh();
        // The inventory added here supplies the WantsFlashlightEnabled flag the light-shy enemy
        // reacts to. Enemy 40 at z 5 switches to Hibernate one frame after the flashlight is
        // turned on. It is back in PathMove one frame after the flashlight is turned off.
        var inv = GameHost.LocalPlayer.gameObject.AddComponent<Player.PlayerInventoryBase>();
        Level.Cfg("EnemyCreatures.json", "{\"LightShy\":[{\"Name\":\"shy\",\"EnemyIDs\":[40]}]}");
        GameHost.Frames(70);
        var en = Level.Enemy(Level.Zone(1), AgentMode.Agressive, new Vector3(0, 0, 5), 40);
        Assert.Contains("CREATURE light-shy shy on enemy 40", Game.Log);
        inv.WantsFlashlightEnabled = true;
        GameHost.Frames(1);
        Assert.Equal(ES_StateEnum.Hibernate, en.Locomotion.CurrentStateEnum);
        Assert.Contains("frozen by a flashlight", Game.Log);
        inv.WantsFlashlightEnabled = false;
        GameHost.Frames(1);
        Assert.Equal(ES_StateEnum.PathMove, en.Locomotion.CurrentStateEnum);
        Assert.Contains("moves again (dark)", Game.Log);
        GameHost.Cleanup();
    }

    [Fact]
    public void J35_EnemyLatch_LeapsBehindPlayerBitesAndIsShotOff()
    {
        // The player has 25 health, and leech enemy 50 starts at z 2, targeting the player in
        // combat. With FirstDelay 0, after 60 frames it is stunned at z −0.55 and the player's
        // health has dropped below 25. Taking 12 damage makes it let go within one frame; it
        // returns to InCombat and logs the amount.
        Level.Fresh();
        var pd = GameHost.LocalPlayer.Damage;
        pd.HealthMax = pd.Health = 25f;
        Level.Cfg("EnemyCreatures.json", "{\"Latch\":[{\"Name\":\"leech\",\"EnemyIDs\":[50],\"FirstDelay\":0,\"LeapTime\":0.1,\"TickTime\":0.2,\"TickDamage\":1}]}");
        GameHost.Frames(70);
        var go = new GameObject("Leech");
        go.AddComponent<Animator>();
        var en = Level.Enemy(Level.Zone(1), AgentMode.Agressive, new Vector3(0, 0, 2), 50, go);
        en.AI.Target = new AgentTarget { m_agent = GameHost.LocalPlayer };
        en.Locomotion.ChangeState(ES_StateEnum.InCombat);
        GameHost.Frames(60);
        Assert.Equal(ES_StateEnum.Stunned, en.Locomotion.CurrentStateEnum);
        Assert.Equal(-0.55f, en.Position.z, 2);
        Assert.True(pd.Health < 25f);
        Assert.Contains("clings to player slot 0", Game.Log);
        en.Damage.Health -= 12f;
        GameHost.Frames(1);
        Assert.Equal(ES_StateEnum.InCombat, en.Locomotion.CurrentStateEnum);
        Assert.Contains("lets go: shot off (12 damage)", Game.Log);
        GameHost.Cleanup();
    }

    [Fact]
    public void J31_EnemyBody_SwapsMeshSwitchesCapsAndHangsParts()
    {
        Level.Fresh();
        // Each part is a new GameObject with the component added, parented without changing its
        // local transform.
        T Part<T>(GameObject parent, string name) where T : Component
        {
            var c = new GameObject(name).AddComponent<T>();
            c.transform.SetParent(parent.transform, false);
            return c;
        }
        var holder = new GameObject("BodyHolder");
        // The chained assignment gives newMesh the Mesh itself, not the renderer that holds it.
        var newMesh = Part<SkinnedMeshRenderer>(holder, "Body").sharedMesh = new Mesh { name = "NewBody" };
        Part<MeshRenderer>(holder, "Cap-g_hat");
        Part<MeshRenderer>(holder, "Tooth@Head");
        GTFO.API.AssetAPI.RegisterAsset("body.prefab", holder);
        var go = new GameObject("Striker");
        var body = Part<SkinnedMeshRenderer>(go, "g_body");
        body.sharedMesh = new Mesh { name = "OldBody" };
        var hat = Part<SkinnedMeshRenderer>(go, "g_hat");
        var head = new GameObject("Head").transform;
        head.SetParent(go.transform, false);
        // Enemy 60 matches the "striker" rule. Its "g_body" takes the holder's "Body" mesh, the
        // "Cap-g_hat" entry disables the enemy's "g_hat" renderer, and "Tooth@Head" ends up hung
        // under the enemy's "Head". The log counts one of each.
        Level.Cfg("EnemyCreatures.json", "{\"Bodies\":[{\"Name\":\"striker\",\"EnemyIDs\":[60],\"Holder\":\"body.prefab\"}]}");
        GameHost.Frames(70);
        Level.Enemy(Level.Zone(1), AgentMode.Agressive, id: 60, go: go);
        Assert.Same(newMesh, body.sharedMesh);
        Assert.False(hat.enabled);
        Assert.NotNull(head.Find("Tooth@Head"));
        Assert.Contains("CREATURE body striker on enemy 60", Game.Log);
        Assert.Contains("1 mesh(es) swapped, 1 cap(s) switched, 1 part(s) hung", Game.Log);
        GameHost.Cleanup();
    }

    [Fact]
    public void J32_EnemyCharge_WindsUpRunsAndRamsTargetPlayer()
    {
        // Enemy 70 starts at z 10 with the local player as its target, and the player has 25
        // health. StartChance 1 and FirstDelay 0 let the charge begin without waiting. Within 150
        // frames, the windup is logged at 10.0 m and the aim lock at 26.0 m. One ram deals 5
        // damage, leaving health at 25 − 5 = 20, and the charger ends past z −10.
        Level.Fresh();
        var pd = GameHost.LocalPlayer.Damage;
        pd.HealthMax = pd.Health = 25f;
        Level.Cfg("EnemyCharge.json", "{\"Rules\":[{\"Name\":\"ram\",\"EnemyIDs\":[70],\"FirstDelay\":0,\"StartChance\":1,\"WindupTime\":0.3,\"AimLockTime\":0.1,\"Damage\":5,\"Cooldown\":100}]}");
        var go = new GameObject("Charger");
        go.AddComponent<Animator>();
        var zone = Level.Zone(1);
        var en = Level.Enemy(zone, AgentMode.Agressive, new Vector3(0, 0, 10), 70, go);
        en.AI.Target = new AgentTarget { m_agent = GameHost.LocalPlayer };
        GameHost.Frames(150);
        Assert.Contains("CHARGE ram #" + en.GlobalID + " windup at (0.0,0.0,10.0), target slot 0 10.0 m away", Game.Log);
        Assert.Contains("aim locked: 26.0 m", Game.Log);
        Assert.Contains("rammed player slot 0: 5 damage", Game.Log);
        Assert.Equal(20f, pd.Health);
        Assert.True(en.Position.z < -10f);

        // the default test key (RightBracket=1045) spawns its enemy 9 m ahead of the player, in the player's node
        GameData.EnemyDataBlock.AddBlock(new GameData.EnemyDataBlock { persistentID = 1045 });
        // The player is placed in the zone's course node, and block 1045 is registered, so the
        // test spawn has a node and an enemy type to use.
        GameHost.LocalPlayer.CourseNode = zone.m_courseNodes[0];
        Input.Press(KeyCode.RightBracket);
        GameHost.Frames(1);
        Input.Release(KeyCode.RightBracket);
        Assert.Contains("CHARGE test spawn: enemy 1045 at (0.0,0.0,9.0) (player's node) -> ok", Game.Log);
        // The only enemy other than the charger is the one the test key spawned, with type 1045 at
        // (0,0,9) in the player's node.
        var made = UnityEngine.Object.FindObjectsOfType<EnemyAgent>().Single(e => e != en);
        Assert.Equal((1045u, new Vector3(0, 0, 9)), (made.EnemyDataID, made.Position));
        Assert.Same(zone.m_courseNodes[0], made.CourseNode);
        GameHost.Cleanup();
    }
}
