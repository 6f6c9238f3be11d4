// The start, the game's part: one small level (a floor and the local player with his camera), its
// level hooks and frames, and warden events run the way the game runs them.
using GameData;
using GTFO.API;
using LevelGeneration;
using Player;
using SNetwork;
using UnityEngine;

namespace Host;

public static class GameHost
{
    public static PlayerAgent LocalPlayer = null!;

    /// <summary>An empty floor (the Reality dimension, no zones) and the local player, in level.</summary>
    public static void MakeLevel()
    {
        var floor = new GameObject("Floor").AddComponent<LG_Floor>();
        floor.m_dimensions.Add(new Dimension { DimensionIndex = eDimensionIndex.Reality });
        Builder.CurrentFloor = floor;

        var owner = new SNet_Player { NickName = "Player", IsLocal = true };
        SNet.LocalPlayer = owner;
        var body = new GameObject("PlayerAgent");
        LocalPlayer = body.AddComponent<PlayerAgent>();
        LocalPlayer.Owner = owner;
        body.AddComponent<Dam_PlayerDamageBase>();
        var eye = new GameObject("FPSCamera") { tag = "MainCamera" };
        eye.transform.SetParent(body.transform, false);
        eye.transform.localPosition = Vector3.up * LocalPlayer.EyeHeight;
        eye.AddComponent<Camera>();
        LocalPlayer.FPSCamera = eye.AddComponent<FPSCamera>();
        PlayerManager.PlayerAgentsInLevel.Clear();
        PlayerManager.PlayerAgentsInLevel.Add(LocalPlayer);

        var hud = new GameObject("PlayerLayer").AddComponent<PlayerGuiLayer>();
        hud.m_wardenIntel = hud.gameObject.AddComponent<PUI_WardenIntel>();
        hud.m_objectiveTimer = hud.gameObject.AddComponent<PUI_ObjectiveTimer>();
        GuiManager.PlayerLayer = hud;

        RundownManager.ActiveExpedition = new ExpeditionInTierData();
        GameStateManager.CurrentStateName = eGameStateName.InLevel;
    }

    /// <summary>The level build: the factory's build batches (the stand-in level is built in one), then build-done.</summary>
    public static void BuildDone()
    {
        LevelAPI.RaiseAfterBuildBatch(1);
        LevelAPI.RaiseBuildDone();
    }
    public static void EnterLevel() => LevelAPI.RaiseEnterLevel();
    public static void Cleanup() => LevelAPI.RaiseLevelCleanup();

    public static void Frames(int n, float dt = 1f / 60f)
    {
        for (int i = 0; i < n; i++) FrameLoop.Frame(dt);
    }

    /// <summary>Runs one warden event through WardenObjectiveManager, which hands registered types to ExtraObjectiveSetup.</summary>
    public static void WardenEvent(uint type, Action<WardenObjectiveEventData>? set = null)
    {
        var e = new WardenObjectiveEventData { Type = (eWardenObjectiveEventType)type };
        set?.Invoke(e);
        var list = new Il2CppSystem.Collections.Generic.List<WardenObjectiveEventData>();
        list.Add(e);
        WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(list, eWardenObjectiveEventTrigger.None, true, 0f, null);
    }
}
