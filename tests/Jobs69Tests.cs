// Tests for jobs J69, J70 and J72 of plugin 001 (see /work/shared/JOBS.md): fixes that reach other mods by reflection.
using AWO.Modules.WEE.Replicators;
using EOSExt.EMP;
using EOSExt.EMP.Impl;
using EOSExt.EMP.Impl.Handlers;
using EOSExt.EMP.Impl.PersistentEMP;
using EOSExt.LevelSpawnedSentry;
using EOSExt.LevelSpawnedSentry.Definition;
using EOSExt.LevelSpawnedSentry.Impl;
using EOSExt.LevelSpawnedSentry.PlayerGUIMessage;
using Host;
using LevelGeneration;
using Player;
using UnityEngine;
using Xunit;

namespace Tests;

public class Jobs69Tests
{
    [Fact]
    public void J69_LssHudFix_ClearsAlertIdsOfSentriesThatStoppedTargeting()
    {
        Level.Fresh();
        var insts = LevelSpawnedSentryManager.Current.LSSInstances;
        var hud = PlayerGUIMessageManager.Current.m_targetedByLSS;
        insts.Clear(); hud.Clear();
        // Local helper that builds a set-up sentry gun, attaches its component and registers it.
        // The ID comes from insts.Count, so the first call gets 0 and the second gets 1, which
        // match the alert IDs seeded below.
        LSS Sentry(string name, bool enabled)
        {
            var gun = new GameObject(name).AddComponent<SentryGunInstance>();
            gun.m_isSetup = true;
            var comp = gun.gameObject.AddComponent<LSSComp>();
            comp.Sentry = gun;
            var lss = new LSS { ID = insts.Count, State = new LSSSyncState { Enabled = enabled, TargetPlayer = true }, LSSComp = comp,
                Def = new LevelSpawnedSentryDefinition { WorldEventObjectFilter = name } };
            insts.Add(lss);
            return lss;
        }
        Sentry("Live", true);
        Sentry("Off", false);
        // Seeds the alert set with both sentry IDs plus 7, which no sentry has. After the frames
        // only 0 may remain: 1 goes because its sentry is disabled, and 7 goes because no listed
        // sentry has that ID.
        hud.UnionWith(new[] { 0, 1, 7 });
        GameHost.Frames(20);
        Assert.Equal(new[] { 0 }, hud);
        Assert.Contains("LSSHUD 센트리 #1 'Off' 꺼짐 -> '보안 시스템 감지됨' 목록에서 뺌 (남은 ", Game.Log);
        Assert.Contains("LSSHUD 센트리 #7 '?' 센트리 목록에 없음", Game.Log);
        // Both lists belong to shared manager singletons, so they are emptied again to keep later
        // tests from seeing these entries.
        insts.Clear(); hud.Clear();
    }

    [Fact]
    public void J70_EmpSightSync_TurnsSightOffAtOnceWhenDrawnInsideActiveEmp()
    {
        Level.Fresh();
        var inv = GameHost.LocalPlayer.gameObject.AddComponent<PlayerInventoryBase>();
        var gun = new GameObject("Rifle").AddComponent<ItemEquippable>();
        EMPGunSightHandler.Instances.Clear();
        var sight = new EMPGunSightHandler(gun.gameObject);
        // The EMP is centred on the player and has GunSight set, so the rifle is inside its range
        // from the moment it is wielded.
        var emp = new pEMP { position = GameHost.LocalPlayer.Position, range = 10f, State = ActiveState.ENABLED };
        emp.ItemToDisable.GunSight = true;
        EMPManager.Current.pEMPs.Add(emp);
        inv.WieldedItem = gun;
        // A single frame is enough, because the expected log says the sight goes Off at once
        // rather than on a later update.
        GameHost.Frames(1);
        Assert.Equal(EMPState.Off, sight.State);
        Assert.True(sight.IsEMPed());
        Assert.Contains("EMPSYNC 'Rifle' drawn in state On while EMP active -> Off at once", Game.Log);
        EMPManager.Current.pEMPs.Clear();
        EMPGunSightHandler.Instances.Clear();
    }

    [Fact]
    public void J70_EmpSightSync_OnlyEmpsInRangeThatDisableTheItemKindCount()
    {
        Level.Fresh();
        var inv = GameHost.LocalPlayer.gameObject.AddComponent<PlayerInventoryBase>();
        var gun = new GameObject("Pistol").AddComponent<ItemEquippable>();
        var bio = new GameObject("Tracker").AddComponent<ItemEquippable>();
        EMPGunSightHandler.Instances.Clear();
        var sight = new EMPGunSightHandler(gun.gameObject);
        // Forcing Off first means the later draw finds a state that the sync has to undo.
        sight.ForceState(EMPState.Off);
        var tracker = new EMPBioTrackerHandler(bio.gameObject);
        var near = new pEMP { position = GameHost.LocalPlayer.Position, range = 5f, State = ActiveState.ENABLED };
        near.ItemToDisable.GunSight = true;
        // The far EMP sits 50 m away with range 5, so it never reaches the player. It disables
        // biotrackers only, so the tracker drawn next must stay On.
        var far = new pEMP { position = new Vector3(50f, 0f, 0f), range = 5f, State = ActiveState.ENABLED };
        far.ItemToDisable.BioTracker = true;
        EMPManager.Current.pEMPs.AddRange(new[] { near, far });
        inv.WieldedItem = bio;
        GameHost.Frames(1);
        Assert.Equal(EMPState.On, tracker.State);
        // With the near EMP disabled, no active EMP covers the pistol, so the forced Off must flip
        // to On. No tracker line may appear, because the tracker's state already matched.
        near.State = ActiveState.DISABLED;
        inv.WieldedItem = gun;
        GameHost.Frames(1);
        Assert.Equal(EMPState.On, sight.State);
        Assert.Contains("EMPSYNC 'Pistol' drawn in state Off while EMP not active -> On at once", Game.Log);
        Assert.DoesNotContain("EMPSYNC 'Tracker'", Game.Log);
        EMPManager.Current.pEMPs.Clear();
        EMPGunSightHandler.Instances.Clear();
    }

    [Fact]
    public void J72_AwoEmpLightLink_EmpRestoreValuesFollowAwoZoneLightChange()
    {
        Level.Fresh();
        var zone = new GameObject("Zone3").AddComponent<LG_Zone>();
        zone.Alias = 3;
        Builder.CurrentFloor.allZones.Add(zone);
        // This second zone has no replicator, and it accounts for the "1 without an AWO
        // replicator" in the build log.
        Builder.CurrentFloor.allZones.Add(new GameObject("Zone4").AddComponent<LG_Zone>());
        var lamp = new GameObject("Lamp").AddComponent<LG_Light>();
        lamp.m_color = Color.red; lamp.m_intensity = 2f;
        var handler = new EMPLightHandler(lamp);
        var rep = zone.gameObject.AddComponent<ZoneLightReplicator>();
        rep.LightsInZone = new[] { new LightFlicker_Data { Light = lamp } };
        GameHost.BuildDone();
        Assert.Contains("AWOEMPLINK EMP light restore now follows AWO zone light changes: 1 zone(s) linked, 1 without an AWO replicator", Game.Log);
        // After SetLights, the handler's restore values must follow the replicator's grey and 0.5
        // instead of the red and 2 the lamp had when the handler was made.
        rep.SetLights(Color.grey, 0.5f);
        Assert.Equal(Color.grey, handler.OriginalColor);
        Assert.Equal(0.5f, handler.OriginalIntensity);
        Assert.Contains("AWOEMPLINK ZONE 3: AWO changed the lights -> EMP restore values of 1 light(s) updated", Game.Log);
    }
}
