/*
 * Harmony prefix on CullingSystem.C_Light.SetOn that, with TraceFlashlight set, counts
 * SetOn(false) calls on the local player's flashlight light while the inventory still reports it
 * enabled. The first eight such calls each write a warning with a full stack trace. Later ones
 * only raise the running total, which is written at most once every five seconds.
 */
using System;
using HarmonyLib;

namespace WorldEventAnimControl;

// 명령 없는데 플래시라이트가 꺼질 때 호출자를 기록. FlashlightControl 검증용(TraceFlashlight 설정).
[HarmonyPatch(typeof(CullingSystem.C_Light), nameof(CullingSystem.C_Light.SetOn))]
internal static class FlashlightTrace
{
    private const int MAX_FULL_TRACES = 8;
    private static int s_fullTraces, s_offCount;
    private static float s_lastSummary;

    [HarmonyPrefix]
    private static void Prefix(CullingSystem.C_Light __instance, bool mode)
    {
        if (mode || !EntryPoint.TraceFlashlight.Value) return;
        if (!Player.PlayerManager.TryGetLocalPlayerAgent(out var pl) || pl == null) return;
        var inv = pl.Inventory;
        if (inv == null || inv.m_flashlightCLight == null) return;
        // Native pointers are compared so that only the light belonging to the local player's
        // inventory is traced, not any other C_Light instance.
        if (inv.m_flashlightCLight.Pointer != __instance.Pointer) return;
        if (!inv.FlashlightEnabled) return; // 이미 꺼진 건 원래 동작
        s_offCount++;
        if (s_fullTraces < MAX_FULL_TRACES)
        {
            s_fullTraces++;
            EntryPoint.L.LogWarning($"FLTRACE #{s_offCount} flashlight SetOn(false) " +
                $"(inventory FlashlightEnabled={inv.FlashlightEnabled}, wants={inv.WantsFlashlightEnabled}) at t={UnityEngine.Time.time:F2}\n" +
                Environment.StackTrace);
        }
        else if (UnityEngine.Time.time - s_lastSummary > 5f)
        {
            s_lastSummary = UnityEngine.Time.time;
            EntryPoint.L.LogWarning($"FLTRACE flashlight SetOn(false) total {s_offCount} calls (t={UnityEngine.Time.time:F2})");
        }
    }

    public static void Reset() { s_fullTraces = 0; s_offCount = 0; }
}
