/*
 * Shows or hides the movable sensor objects of configured sensor groups whenever a group changes
 * state. A Harmony postfix on SensorGroup.ChangeToStateUnsynced asks Groups for the group indices
 * that apply to the current level layout. It activates each sensor object when the new status is
 * ACTIVATED and deactivates it for any other status. Groups reads SensorHide.json lazily and
 * caches the result until the layout changes or Clear is called.
 */
using BepInEx.Logging;
using EOSExt.SecuritySensor;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;
using static WorldEventAnimControl.EntryPoint;

namespace WorldEventAnimControl;

/// <summary>
/// 설정된 센서 그룹의 이동 센서 GameObject를 그룹 상태에 따라 숨기거나 다시 보이게 한다.
/// SensorGroup.ChangeToStateUnsynced 포스트픽스에서 처리한다.
/// </summary>
[HarmonyPatch]
internal static class SensorHide
{
    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };

    private static HashSet<int> s_groups;
    private static uint s_layout;

    /// <summary>
    /// The file sits in a WorldEventAnimControl folder beside the plugin assembly. If the assembly
    /// location has no directory part, the path is relative.
    /// </summary>
    private static string ConfigPath => Path.Combine(
        Path.GetDirectoryName(typeof(SensorHide).Assembly.Location) ?? "",
        nameof(WorldEventAnimControl), "SensorHide.json");

    private static HashSet<int> Groups()
    {
        var expActive = RundownManager.ActiveExpedition;
        uint layout = expActive != null ? expActive.LevelLayoutData : 0;
        // The cache is kept per layout. With no active expedition the layout is 0, so entering or
        // leaving an expedition forces a reread.
        if (s_groups != null && s_layout == layout)
        {
            return s_groups;
        }

        s_layout = layout;
        // The set is cached before the file is read. A missing file, a null result or a read error
        // each leave an empty or partly filled set, and that set is reused without retrying the
        // file.
        s_groups = new HashSet<int>();
        try
        {
            if (!File.Exists(ConfigPath))
            {
                return s_groups;
            }
            var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            if (cfg is null)
            {
                return s_groups;
            }
            foreach (var r in cfg.Rules)
            {
                // LevelLayout 0 applies to every layout. Listing a group twice, or in two rules,
                // has no extra effect.
                if (r.LevelLayout != 0 && r.LevelLayout != layout)
                {
                    continue;
                }
                foreach (var g in r.Groups)
                {
                    s_groups.Add(g);
                }
            }
        }
        catch (Exception ex)
        {
            L.LogError($"SensorHide 설정 읽기 실패: {ex.Message}");
        }
        return s_groups;
    }

    /// <summary>레이아웃이 바뀌면 호출해 다시 읽게 한다.</summary>
    public static void Clear()
    {
        s_groups = null;
    }

    // ReSharper disable once InconsistentNaming
    [HarmonyPatch(typeof(SensorGroup), nameof(SensorGroup.ChangeToStateUnsynced))]
    [HarmonyPostfix]
    private static void PostChangeToStateUnsynced(SensorGroup __instance, SensorGroupState __0)
    {
        try
        {
            if (__instance is null || !Groups().Contains(__instance.SensorGroupIndex))
            {
                return;
            }
            bool active = __0.status == ActiveState.ACTIVATED;
            int n = 0;
            foreach (var ms in __instance.MovableSensors)
            {
                var go = ms?.movableGO;
                if (go == null)
                {
                    continue;
                }
                go.SetActive(active);
                n++;
            }
            L.LogInfo($"SensorHide 센서 그룹 {__instance.SensorGroupIndex}: 이동 센서 {n}개 {(active ? "다시 보이게" : "숨김")}");
        }
        catch (Exception ex)
        {
            L.LogError($"SensorHide 실패: {ex.Message}");
        }
    }

    private class Config
    {
        public List<Rule> Rules { get; set; } = new();
    }

    private class Rule
    {
        public uint LevelLayout { get; set; }
        public List<int> Groups { get; set; } = new();
    }
}
