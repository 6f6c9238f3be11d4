using System;
using BepInEx.Logging;
using UnityEngine;

namespace WorldEventAnimControl;

// Watches the music system (the music controller, the DRAMAState all tracks follow, and the survival
// wave situation) and logs changes, so a mission log shows when the game thinks a survival situation
// begins (end of normal mission -> waves start). The music volume setting is logged once per level.
// Ticked from a MonoBehaviour's Update.
internal static class DramaWatch
{
    internal static void Tick()
    {
        // Polls at most every 0.5 s of game time. Time.time does not advance while timeScale is 0.
        if (Time.time < s_next)
            return;
        s_next = Time.time + 0.5f;
        try
        {
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel)
            {
                // Emptying the key outside a level makes the first state in the next level always
                // log.
                s_last = "";
                return;
            }
            if (!s_volLogged)
            {
                s_volLogged = true;
                // The flag is set before the read, so a failed read is not retried this level.
                try { EntryPoint.L.LogInfo($"DRAMA 음악 음량 설정 {CellSettingsManager.SettingsData.Audio.MusicVolume.Value:0.##}"); } catch { }
            }
            string drama = "?";
            // Each read is guarded on its own, and "?" marks a failed read so the other values
            // still log.
            try { drama = DramaManager.CurrentStateEnum.ToString(); } catch { }
            string machine = "?";
            try
            {
                var mm = MusicManager.Current;
                machine = mm != null && mm.m_machine != null ? mm.m_machine.CurrentState.ToString() : "null";
            }
            catch { }
            bool wave = false;
            try { wave = Mastermind.HasSurvivalWaveSituation; } catch { }
            // A line is logged only when this combined key changes.
            string now = drama + "|" + machine + "|" + wave;
            if (now == s_last)
                return;
            s_last = now;
            EntryPoint.L.LogInfo($"DRAMA 상태 {drama}, 음악 {machine}, 웨이브 상황 {wave}");
        }
        catch (System.Exception e)
        {
            EntryPoint.L.LogWarning($"DRAMA: {e.Message}");
            // After an unexpected error, polling backs off for 30 s.
            s_next = Time.time + 30f;
        }
    }
    /// <summary>
    /// Also re-arms the one-time volume line.
    /// </summary>
    public static void Clear() { s_last = ""; s_volLogged = false; }

    private static float s_next;
    private static bool s_volLogged;
    private static string s_last = "";
}

internal class DramaWatchTicker : MonoBehaviour
{
    public DramaWatchTicker(IntPtr ptr) : base(ptr) { }
    private void Update() => DramaWatch.Tick();
}
