/*
 * Lets listed weapon archetypes reload while sprinting. A JSON file in a WorldEventAnimControl
 * folder beside the plugin assembly lists the archetype IDs. It is re-checked at most once a
 * second, re-read only when its write time changes, and a missing file disables the feature. The
 * CanReloadCurrent patch briefly clears the owner's IsRunning so the reload check passes, then
 * restores it. The locomotion patches count when PLOC_Stand or PLOC_Crouch Update is running, so
 * that inside that window ItemIsBusy reports false for a listed reloading item. ItemCanMoveQuick
 * is allowed for such items at all times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameData;
using HarmonyLib;
using Player;
using Enemies;
using Gear;
using SNetwork;
using UnityEngine;

namespace WorldEventAnimControl;

// 달리는 중에 재장전. config(SprintReload.json)에 든 아키타입만 대상으로 한다.
// config 가 없을 때는 만들지 않고 비활성이다.
[HarmonyPatch(typeof(PlayerInventoryBase), nameof(PlayerInventoryBase.CanReloadCurrent))]
internal static class SprintReload
{
    // 키는 대소문자 무시로 읽는다.
    class Config
    {
        /// <summary>
        /// Defaults to true, so a file that omits Enabled is on. Only a missing file or a null
        /// result from parsing turns it off.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public List<uint> ArchetypeIDs { get; set; } = new();
    }

    static readonly System.Text.Json.JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Starts disabled until Reload finds a file.
    /// </summary>
    static Config s_cfg = new() { Enabled = false };
    static HashSet<uint> s_ids = new();

    static string ConfigPath => System.IO.Path.Combine(
        System.IO.Path.GetDirectoryName(typeof(SprintReload).Assembly.Location) ?? "",
        "WorldEventAnimControl", "SprintReload.json");

    /// <summary>
    /// Last seen write time. MinValue also stands for a missing file, so a file absent at startup
    /// loads and logs nothing.
    /// </summary>
    static DateTime s_time = DateTime.MinValue;
    static float s_next;
    static void Reload()
    {
        if (Time.unscaledTime < s_next) return;
        // Unscaled time keeps the check running even when the time scale is 0.
        s_next = Time.unscaledTime + 1f;
        try
        {
            var t = System.IO.File.Exists(ConfigPath) ? System.IO.File.GetLastWriteTimeUtc(ConfigPath) : DateTime.MinValue;
            // An unchanged timestamp skips parsing. Deleting the file after a load changes t to
            // MinValue and disables the feature.
            if (t == s_time) return;
            // Stored before parsing, so a file that fails to parse keeps the previous config and
            // is not re-parsed until it is written again.
            s_time = t;
            s_cfg = t == DateTime.MinValue ? new Config { Enabled = false }
                : System.Text.Json.JsonSerializer.Deserialize<Config>(System.IO.File.ReadAllText(ConfigPath), s_json) ?? new Config { Enabled = false };
            s_ids = new HashSet<uint>(s_cfg.ArchetypeIDs ?? new List<uint>());
            EntryPoint.L.LogInfo($"SPRINTRELOAD config: Enabled {s_cfg.Enabled}, archetypes [{string.Join(", ", s_ids)}]");
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"SPRINTRELOAD config: {ex.Message}"); }
    }

    /// <summary>
    /// Caps the info and warning lines at 3 in total.
    /// </summary>
    static int s_logged;

    // CanReloadCurrent 호출 동안만 IsRunning 을 내리고, Postfix 에서 IsRunning 을 원상복구한다.
    [ThreadStatic] static PlayerLocomotion t_lowered;

    static void Prefix(PlayerInventoryBase __instance)
    {
        // Cleared first so that Postfix can never restore a locomotion left over from an earlier
        // call.
        t_lowered = null;
        try
        {
            Reload();
            if (!s_cfg.Enabled || s_ids.Count == 0) return;
            var owner = __instance.Owner;
            if (owner == null) return;
            var loco = owner.Locomotion;
            if (loco == null || !loco.IsRunning) return;
            var item = __instance.WieldedItem;
            if (item == null) return;
            var arch = item.ArchetypeData;
            if (arch == null || !s_ids.Contains(arch.persistentID)) return;
            // Lowered only for the duration of the original CanReloadCurrent, which then sees a
            // non-running owner.
            loco.IsRunning = false;
            t_lowered = loco;
            if (s_logged++ < 3)
                EntryPoint.L.LogInfo($"SPRINTRELOAD reload check while sprinting allowed for archetype {arch.persistentID} ({item.name})");
        }
        catch (Exception ex)
        {
            t_lowered = null;
            if (s_logged++ < 3) EntryPoint.L.LogWarning($"SPRINTRELOAD: {ex.Message}");
        }
    }

    static void Postfix()
    {
        // Restores only what Prefix lowered, then clears the slot.
        if (t_lowered != null)
        {
            try { t_lowered.IsRunning = true; } catch { }
            t_lowered = null;
        }
    }

    /// <summary>
    /// True only when the feature is enabled, the item is reloading and its archetype is listed.
    /// Any exception gives false.
    /// </summary>
    internal static bool ListedReloading(ItemEquippable item)
    {
        try
        {
            Reload();
            if (!s_cfg.Enabled || s_ids.Count == 0 || item == null || !item.IsReloading) return false;
            var arch = item.ArchetypeData;
            return arch != null && s_ids.Contains(arch.persistentID);
        }
        catch { return false; }
    }
}

// 로코 Update(PLOC_Stand / PLOC_Crouch) 창 안에서만, 목록에 든 아키타입이 재장전 중이면
// ItemIsBusy 를 false 로 돌려 재장전이 달리기를 막지 않게 한다.
[HarmonyPatch(typeof(FirstPersonItemHolder), nameof(FirstPersonItemHolder.ItemIsBusy), MethodType.Getter)]
internal static class SprintReloadBusy
{
    /// <summary>
    /// Nesting depth of locomotion Update calls; above 0 means one is running.
    /// </summary>
    internal static int s_inLoco;
    static void Postfix(FirstPersonItemHolder __instance, ref bool __result)
    {
        // Only turns true into false, and only inside the locomotion window.
        if (__result && s_inLoco > 0 && SprintReload.ListedReloading(__instance.WieldedItem)) __result = false;
    }
}

[HarmonyPatch(typeof(PLOC_Stand), nameof(PLOC_Stand.Update))]
internal static class SprintReloadLocoStand
{
    static void Prefix() => SprintReloadBusy.s_inLoco++;
    static void Finalizer()
    {
        // A finalizer runs even when Update throws, so the count still drops, and the guard keeps
        // it from going below 0.
        if (SprintReloadBusy.s_inLoco > 0) SprintReloadBusy.s_inLoco--;
    }
}

[HarmonyPatch(typeof(PLOC_Crouch), nameof(PLOC_Crouch.Update))]
internal static class SprintReloadLocoCrouch
{
    static void Prefix() => SprintReloadBusy.s_inLoco++;
    static void Finalizer()
    {
        if (SprintReloadBusy.s_inLoco > 0) SprintReloadBusy.s_inLoco--;
    }
}

// 목록에 든 아키타입이 재장전 중이면 ItemCanMoveQuick 를 허용한다.
[HarmonyPatch(typeof(FirstPersonItemHolder), nameof(FirstPersonItemHolder.ItemCanMoveQuick))]
internal static class SprintReloadMove
{
    static void Postfix(FirstPersonItemHolder __instance, ref bool __result)
    {
        // Only widens: false becomes true. Unlike the busy patch, it is not limited to the
        // locomotion window.
        if (!__result && SprintReload.ListedReloading(__instance.WieldedItem)) __result = true;
    }
}
