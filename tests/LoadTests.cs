/*
 * Checks that two plugins load under the game host. Each test starts the game, then asserts that
 * the plugin object is registered, that its load message was logged, and that its Harmony patches
 * and other registrations exist. Patched methods are matched as "DeclaringType.Method" strings, so
 * overloads of one method share a name.
 */
using ExtraObjectiveSetup.ExtendedWardenEvents;
using HarmonyLib;
using Host;
using Xunit;

namespace Tests;

public class LoadTests
{
    [Fact]
    public void J00_WorldEventAnimControl_LoadRegistersEventsPatchesAndTickers()
    {
        Game.Start();
        Assert.Contains(BepInExHost.Plugins, p => p is WorldEventAnimControl.EntryPoint);
        Assert.Contains("[Info   :WorldEventAnimControl] WorldEventAnimControl 1.20.2 loaded.", Game.LoadLog);
        // Every listed id must have an event definition, and the assertion message names the id
        // that fails.
        foreach (uint id in new uint[] { 8651, 8652, 8653, 8654, 8655, 8656, 8658, 8659, 8661, 8667, 8674 })
            Assert.True(EOSWardenEventManager.Current.HasEventDefinition(id), $"event {id}");
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType!.Name + "." + m.Name).ToList();
        Assert.Contains("LG_Area.Setup", patched);
        Assert.Contains("SurvivalWave.SpawnGroup", patched);
        // At least one instance of each ticker component must exist after load.
        Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<WorldEventAnimControl.ZoneDarknessTicker>());
        Assert.NotEmpty(UnityEngine.Object.FindObjectsOfType<WorldEventAnimControl.ZoneKillTicker>());
    }

    [Fact]
    public void K00_CheckpointSensorVisual_LoadPatchesAndRegistersSensorWiring()
    {
        Game.Start();
        Assert.Contains(BepInExHost.Plugins, p => p is CheckpointSensorVisual.EntryPoint);
        Assert.Contains("CheckpointSensorVisual 1.8.1 loaded.", Game.LoadLog);
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType!.Name + "." + m.Name).ToList();
        Assert.Contains("MovableSensor.PauseMoving", patched);
        Assert.Contains("SecuritySensorManager.FileChanged", patched);
        Assert.Contains("SecuritySensorManager.BuildSensorGroup", patched);
        // The network event is looked up by its full name.
        Assert.True(GTFO.API.NetworkAPI.IsEventRegistered("Bridetia.CheckpointSensorVisual.Trigger.v1"));
    }
}
