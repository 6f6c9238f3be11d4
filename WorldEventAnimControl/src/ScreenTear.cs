/*
 * Starts a timed screen-tear glitch on the local player's first-person camera and reports its
 * current strength. OnEvent sets the shared Start, Until and Length times. Attach then registers
 * the effect type with Il2Cpp once, and adds the component to the camera or re-enables it.
 * Strength reads those times on every call. A disabled event or Clear sets Until to 0, which makes
 * Strength return 0.
 */
using System;
using GameData;

namespace WorldEventAnimControl;

/// <summary>
/// A short, jarring glitch of the screen (a screen-tear effect on the local player's camera),
/// lasting the event's duration (5 seconds by default).
/// </summary>
internal static class ScreenTear
{
    public const uint EVENT_ID = 8659;
    internal static float Until;
    internal static float Start;
    internal static float Length;
    private static bool s_registered;

    public static void OnEvent(WardenObjectiveEventData e)
    {
        try
        {
            if (!e.Enabled) { Until = 0f; return; }
            Length = e.Duration > 0f ? e.Duration : 5f;
            Start = UnityEngine.Time.time;
            Until = Start + Length;
            Attach();
            EntryPoint.L.LogInfo($"TEAR 시작 {Length:F1}s");
        }
        catch (Exception ex) { EntryPoint.L.LogError($"TEAR 실패: {ex.Message}"); }
    }

    private static void Attach()
    {
        if (!s_registered)
        {
            Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<ScreenTearEffect>();
            s_registered = true;
        }
        // With no local player or camera, the times stay set but no component is attached.
        if (!Player.PlayerManager.TryGetLocalPlayerAgent(out var agent) || agent == null) return;
        if (agent.FPSCamera == null) return;
        var go = agent.FPSCamera.gameObject;
        var existing = go.GetComponent<ScreenTearEffect>();
        if (existing == null) go.AddComponent<ScreenTearEffect>();
        else existing.enabled = true;
    }

    /// <summary>Current effect strength 0..1 (ramps in, holds, ramps out).</summary>
    internal static float Strength()
    {
        float now = UnityEngine.Time.time;
        if (now >= Until) return 0f;
        // Both ramps last 0.4 s. For a 5 s tear starting at time 10, rampIn is 0.5 at 10.2 and
        // rampOut is 0.25 at 14.9. The smaller of the two is returned.
        float rampIn = Math.Min(1f, (now - Start) / 0.4f);
        float rampOut = Math.Min(1f, (Until - now) / 0.4f);
        return Math.Max(0f, Math.Min(rampIn, rampOut));
    }

    public static void Clear() => Until = 0f;
}
