/*
 * Patches the clip-refill method to top up a clip that received one or two bullets fewer than the
 * pack should cover. The prefix snapshots pack ammo, bullet cost and clip room into a Before
 * value, which Harmony passes to the postfix. The postfix compares the returned clip with that
 * nominal count and moves any small shortfall from the pack.
 */
using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace WorldEventAnimControl;

[HarmonyPatch(typeof(Player.PlayerAmmoStorage), nameof(Player.PlayerAmmoStorage.GetClipBulletsFromPack))]
internal static class ReloadClipFix
{
    internal static bool Enabled = true;

    private static int s_logged;
    private const float Tolerance = 0.001f;

    /// <summary>
    /// Resets the counter so the next five corrections are logged again.
    /// </summary>
    public static void Clear() => s_logged = 0;

    internal struct Before
    {
        public bool Ok;
        public float Ammo;
        public float Cost;
        public int Need;
    }

    [HarmonyPrefix]
    private static void Pre(Player.PlayerAmmoStorage __instance, int currentClip, Player.AmmoType ammoType, out Before __state)
    {
        __state = default;
        if (!Enabled || __instance == null) return;
        try
        {
            var slot = __instance.GetInventorySlotAmmo(ammoType);
            if (slot == null) return;
            __state.Ammo = slot.AmmoInPack;
            __state.Cost = slot.CostOfBullet;
            __state.Need = slot.BulletClipSize - currentClip;
            // The postfix acts only when Ok is true, which requires a positive cost to divide by,
            // room in the clip and ammo in the pack.
            __state.Ok = __state.Cost > 0f && __state.Need >= 1 && __state.Ammo > 0f;
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"RELOADFIX read failed: {ex.Message}"); }
    }

    [HarmonyPostfix]
    private static void Post(Player.PlayerAmmoStorage __instance, int currentClip, Player.AmmoType ammoType,
                             ref int __result, Before __state)
    {
        if (!__state.Ok) return;
        try
        {
            int vanillaRemainder = __result - currentClip;
            // Example: pack 9.9999, cost 1, need 10 gives floor(10.0009) = 10 bullets; if vanilla
            // added 9, the deficit is 1.
            int nominal = Mathf.Min(__state.Need,
                Mathf.FloorToInt(__state.Ammo / __state.Cost + Tolerance));
            int deficit = nominal - vanillaRemainder;
            // Gaps larger than two bullets are left as vanilla produced them.
            if (deficit <= 0 || deficit > 2) return;

            var slot = __instance.GetInventorySlotAmmo(ammoType);
            if (slot == null) return;
            // Clamped at zero because the tolerance can put nominal slightly above what the pack
            // holds.
            slot.AmmoInPack = Mathf.Max(0f, slot.AmmoInPack - deficit * __state.Cost);
            __result += deficit;

            // A failed display refresh is ignored; the pack and clip change has already been
            // applied.
            try { slot.OnBulletsUpdateCallback?.Invoke(slot.BulletsInPack); } catch { /* 표시만 */ }
            try { __instance.UpdateSlotAmmoUI(slot, __result); } catch { }

            if (s_logged < 5)
            {
                s_logged++;
                EntryPoint.L.LogInfo($"RELOADFIX {ammoType}: vanilla gave {vanillaRemainder} of {nominal} bullets" +
                                     $" (pack {__state.Ammo:F4}, cost {__state.Cost:F4}, need {__state.Need}) ->" +
                                     $" +{deficit}, clip {__result}, pack now {slot.AmmoInPack:F4}");
            }
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"RELOADFIX failed: {ex.Message}"); }
    }
}
