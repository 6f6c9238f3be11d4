using System;
using HarmonyLib;
using UnityEngine;

namespace WorldEventAnimControl;

// Lets you hear the in-game music states one at a time.
//
// Inside a run, Insert moves to the next state (Shift+Insert to the previous one)
// and Home hands the music back to the game.
//
// A Harmony prefix on MusicMachine.ChangeState swaps every requested state
// for the held test state while one is held; the plugin's own ChangeState
// call is let through as is.
[HarmonyPatch]
internal static class MusicTester
{
    internal static bool Enabled;

    private static readonly (MUS_State S, string Name)[] s_list =
    [
        // security door alarm
        (MUS_State.MasterMusicStand5_SecurityNeedAlarmExp, "보안문 알람 음악 (들킴)"),
        (MUS_State.MasterMusicStand5_SecurityNeedAlarmExpEx, "보안문 알람 음악 (안 들킴)"),
        (MUS_State.MasterMusicStand5_SecurityNeedAlarmExpMoment, "알람 음악 - 익스트림"),
        (MUS_State.MasterMusicStand5_SecurityNeedAlarmExpExMoment, "알람 음악 - 고조 순간"),

        // combat
        (MUS_State.MasterMusicStand5_CombatExp, "일반 전투 음악 (들킴)"),
        (MUS_State.MasterMusicStand5_CombatExpEx, "일반 전투 음악 (안 들킴)"),
        (MUS_State.MasterMusicStand5_CombatExp_EventWaveSurgeNeedAlarm, "이벤트 웨이브 전투 음악 (들킴) - 존 7 서지에서 나온 것"),
        (MUS_State.MasterMusicStand5_CombatExpEx_EventWaveSurgeNeedAlarm, "이벤트 웨이브 전투 음악 (안 들킴) - 존 7 서지에서 나온 것"),

        // intensity
        (MUS_State.MasterMusicStand5_IntensityUpExp, "조우 음악"),
        (MUS_State.MasterMusicStand5_ExploreExp, "긴장 음악"),
        (MUS_State.MasterMusicStand5_ExploreExpEx, "긴장 음악 - 최대"),

        // exploration
        (MUS_State.MasterMusicStand5_ExplorationExp, "탐색 음악"),
    ];

    private static int s_index = -1;

    // true while MusicMachine.ChangeState is called from inside the plugin
    private static bool s_applying;

    // true while a test state is held
    internal static bool Holding => Enabled && s_index >= 0;

    // called every frame from MusicTesterTicker
    internal static void Tick()
    {
        if (!Enabled) return;
        try
        {
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel)
            {
                s_index = -1; // a new run starts from the first state
                return;
            }

            bool back = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

            if (Input.GetKeyDown(KeyCode.Insert))
            {
                int n = s_list.Length;
                // Adding n - 1 steps back without going negative. With 12 states, Shift+Insert
                // from 0 gives (0 + 11) % 12 = 11, and Insert from 11 gives 0. With nothing held,
                // Insert starts at 0 and Shift+Insert at 11.
                s_index = s_index < 0 ? back ? n - 1 : 0 : (s_index + (back ? n - 1 : 1)) % n;
                Apply(s_list[s_index].S);
                Show($"음악 {s_index + 1}/{n}: {s_list[s_index].Name} [{s_list[s_index].S}]");
            }
            else if (Input.GetKeyDown(KeyCode.Home) && s_index >= 0)
            {
                // Only the hold is dropped. The held music keeps playing until the game itself
                // next calls ChangeState, which the prefix then lets through.
                s_index = -1;
                Show("음악: 게임에 돌려줌");
            }
        }
        catch (Exception e) { EntryPoint.L.LogWarning($"MUSICTEST: {e.Message}"); }
    }

    private static void Apply(MUS_State s)
    {
        var mm = MusicManager.Current;
        if (mm == null || mm.m_machine == null) return;
        // Lets the prefix pass this one call unchanged. The finally clears the flag even if
        // ChangeState throws; otherwise every later game request would go through unswapped.
        s_applying = true;
        try { mm.m_machine.ChangeState(s); }
        finally { s_applying = false; }
    }

    private static void Show(string text)
    {
        EntryPoint.L.LogInfo($"MUSICTEST {text}");
        try
        {
            // The on-screen message is best effort; the log line above already records it.
            GuiManager.PlayerLayer.m_wardenIntel.ShowSubObjectiveMessage("", text, false, 200f, 8f, null);
        }
        catch { }
    }

    // The only corridor: every state change is requested through ChangeState.
    // Priority high, so this prefix runs before the others.
    [HarmonyPatch(typeof(MusicMachine), nameof(MusicMachine.ChangeState))]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void PreChangeState(ref MUS_State state)
    {
        // While a state is held, whatever the game asks for is replaced by the held state, so the
        // game cannot move off it.
        if (Enabled && s_index >= 0 && !s_applying) state = s_list[s_index].S;
    }
}

/// <summary>A tiny MonoBehaviour that runs MusicTester.Tick every frame.</summary>
internal class MusicTesterTicker : MonoBehaviour
{
    public MusicTesterTicker(System.IntPtr ptr) : base(ptr) { }
    private void Update() => MusicTester.Tick();
}
