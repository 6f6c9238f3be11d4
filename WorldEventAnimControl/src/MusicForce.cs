using System;
using BepInEx.Core.Logging.Interpolation;
using GameData;
using HarmonyLib;

namespace WorldEventAnimControl
{
    /// <summary>
    /// Music control event: an enabled event holds the level music at the music machine state given by its
    /// Count, whatever states the game asks for afterwards; a disabled event hands the music back to the game.
    /// </summary>
    [HarmonyPatch]
    internal static class MusicForce
    {
        public const uint EVENT_ID = 8675;

        private static bool s_on;
        private static MUS_State s_state;
        private static bool s_applying; // our own ChangeState - don't re-intercept it

        public static void Clear() { s_on = false; }

        public static void OnEvent(WardenObjectiveEventData e)
        {
            try
            {
                // Disabling does not restore any state; the music stays as it is until the game's
                // next ChangeState.
                if (!e.Enabled) { if (s_on) EntryPoint.L.LogInfo("MUSICFORCE 해제 - 음악을 게임에 돌려줌"); s_on = false; return; }
                // Count is cast straight to MUS_State with no range check.
                s_state = (MUS_State)e.Count;
                s_on = true;
                EntryPoint.L.LogInfo($"MUSICFORCE 음악 고정: {s_state}");
                MusicManager mm = MusicManager.Current;
                if (mm != null && mm.m_machine != null)
                {
                    s_applying = true;
                    try { mm.m_machine.ChangeState(s_state); }
                    finally { s_applying = false; }
                }
            }
            catch (Exception e2) { EntryPoint.L.LogError($"MUSICFORCE 실패: {e2.Message}"); }
        }

        // Every state change while forced -> swap in the forced state, except while the music tester
        // is holding a state.
        [HarmonyPatch(typeof(MusicMachine), nameof(MusicMachine.ChangeState))]
        [HarmonyPrefix]
        private static void PreChangeState(ref MUS_State state)
        {
            // state is a ref parameter, so rewriting it changes the state the original ChangeState
            // receives.
            if (s_on && !s_applying && !MusicTester.Holding) state = s_state;
        }
    }
}
