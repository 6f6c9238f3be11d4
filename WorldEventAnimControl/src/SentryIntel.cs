/*
 * Shows a warden intel popup when a sentry gun starts firing, taking the message from rules in
 * SentryIntel.json. Reload reads the file, keeps only rules whose LevelLayout is 0 or the current
 * layout, and clears all cooldowns. Until Reload runs, the rule list is empty and the hook does
 * nothing. The StartFiring postfix walks the rules in file order and acts on the first one that
 * matches the sentry's archetype and has text. Each message is rate-limited by a cooldown kept per
 * message text.
 */
using System;                         // Exception
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx.Logging;
using HarmonyLib;
using LevelGeneration;                // LG_LayerType
using UnityEngine;                    // Time.time
using static WorldEventAnimControl.EntryPoint;

namespace WorldEventAnimControl;

/// <summary>
/// 센트리(자동 포탑) 발사 시작 시 워든 인텔(HUD 팝업)을 띄운다.
/// 규칙은 레이아웃과 아키타입 ID로 고르고, 인텔별 쿨타임을 둔다.
/// </summary>
[HarmonyPatch]
internal static class SentryIntel
{
    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };

    private static List<Rule> s_rules = new List<Rule>();

    private static readonly Dictionary<string, float> s_lastShown = new(); // WardenIntel -> 마지막 표시 시각 (이벤트별 쿨타임)

    private static string ConfigPath => Path.Combine(
        Path.GetDirectoryName(typeof(SentryIntel).Assembly.Location) ?? "",
        nameof(WorldEventAnimControl), "SentryIntel.json");

    // ---- 설정 다시 읽기 ------------------------------------------------------
    public static void Reload()
    {
        s_rules = new List<Rule>();
        s_lastShown.Clear();   // 쿨타임도 초기화
        try
        {
            if (!File.Exists(ConfigPath))
            {
                return;
            }
            var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            var expActive = RundownManager.ActiveExpedition;
            // The layout is read when Reload runs, so Reload must run after the expedition is set
            // for the filter to match it.
            uint layout = expActive != null ? expActive.LevelLayoutData : 0;
            if (cfg != null)
            {
                foreach (var r in cfg.Rules)
                {
                    // 0 = 모든 임무에 적용.
                    // 0 이외: 해당 레이아웃의 임무에만 적용.
                    if (r.LevelLayout != 0 && r.LevelLayout != layout)
                    {
                        continue;
                    }
                    s_rules.Add(r);
                }
            }
        }
        catch (Exception ex)
        {
            L.LogError($"SentryIntel 설정 읽기 실패: {ex.Message}");
        }
    }

    // ---- 훅: 발사 시작(StartFiring) -----------------------------------------
    [HarmonyPatch(typeof(SentryGunInstance), nameof(SentryGunInstance.StartFiring))]
    [HarmonyPostfix]
    private static void PostStartFiring(SentryGunInstance __instance)
    {
        try
        {
            if (s_rules.Count == 0 || __instance == null)
            {
                return;
            }
            var archetype = __instance.ArchetypeData;
            // A sentry with no archetype data is treated as archetype ID 0.
            uint archetypeId = archetype != null ? archetype.persistentID : 0;
            foreach (var rule in s_rules)
            {
                // An empty or null ArchetypeIDs list matches every sentry.
                if (rule.ArchetypeIDs != null && rule.ArchetypeIDs.Count > 0 && !rule.ArchetypeIDs.Contains(archetypeId))
                {
                    continue;
                }
                if (string.IsNullOrEmpty(rule.WardenIntel))
                {
                    continue;
                }
                float now = Time.time;
                // The cooldown is keyed by the message text, so rules with the same text share one
                // timer. With Cooldown 5 and a popup shown at time 10, firing at 13 is suppressed
                // and firing at 15.2 shows it again. A suppressed rule returns instead of trying
                // later rules.
                if (s_lastShown.TryGetValue(rule.WardenIntel, out float last) && now - last < rule.Cooldown)
                {
                    return;
                }
                s_lastShown[rule.WardenIntel] = now;
                WardenObjectiveManager.DisplayWardenIntel(LG_LayerType.MainLayer, Loc.Make(rule.WardenIntel));
                L.LogInfo($"SENTRYINTEL 센트리(아키타입 {archetypeId}) 발사 시작 -> 인텔");
                return;
            }
        }
        catch (Exception ex)
        {
            L.LogError($"SentryIntel 실패: {ex.Message}");
        }
    }
    // ---- 설정 파일 구조 -----------------------------------------------------
    private class Config
    {
        public List<Rule> Rules { get; set; } = new();
    }
    private class Rule
    {
        public uint LevelLayout { get; set; }
        public List<uint> ArchetypeIDs { get; set; } = new();
        public string WardenIntel { get; set; } = "";
        /// <summary>
        /// Cooldown is in seconds and is compared against Time.time. This default applies when the
        /// JSON omits Cooldown.
        /// </summary>
        public float Cooldown { get; set; } = 5f;
    }
}
