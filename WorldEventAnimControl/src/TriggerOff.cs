/*
 * Reads an optional JSON rule file stored beside the plugin assembly and collects the trigger
 * names from rules whose layout is 0 or matches the active expedition. It then scans the scene for
 * LG_InteractWorldEventTrigger objects with those names and disables their colliders and the
 * component itself. Results and errors go only to EntryPoint.L.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using LevelGeneration;
using UnityEngine;

namespace WorldEventAnimControl;

// TriggerOff.json lists LG_InteractWorldEventTrigger GameObjects, by name and
// optionally by level layout, whose colliders and component are disabled in
// the currently-loaded level.
internal static class TriggerOff
{
    /// <summary>
    /// Evaluated on each access; if the assembly directory is null, the path becomes relative to
    /// the working directory.
    /// </summary>
    private static string ConfigPath =>
        Path.Combine(
            Path.GetDirectoryName(typeof(TriggerOff).Assembly.Location) ?? "",
            "WorldEventAnimControl",
            "TriggerOff.json"
        );

    /// <summary>
    /// Accepts comments, trailing commas and any casing of keys, so "rules" or "levellayout" bind
    /// too.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
    };

    private class Config
    {
        public List<Rule> Rules { get; set; } = new List<Rule>();
    }

    private class Rule
    {
        public uint LevelLayout { get; set; }
        public List<string> Names { get; set; } = new List<string>();
    }

    // A rule with LevelLayout 0 applies to every level. Exceptions are
    // logged as errors.
    public static void Apply()
    {
        try
        {
            if (!File.Exists(ConfigPath))
                return;

            var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            var exp = RundownManager.ActiveExpedition;
            if (cfg == null || exp == null)
                return;

            var targets = new List<string>();
            foreach (var rule in cfg.Rules)
            {
                // Layout-0 rules and current-layout rules both add names; duplicates are harmless
                // because targets is only used for membership tests.
                if (rule.LevelLayout == 0 || rule.LevelLayout == exp.LevelLayoutData)
                    targets.AddRange(rule.Names);
            }
            if (targets.Count == 0)
                return;

            int hits = 0;
            var triggers = UnityEngine.Object.FindObjectsOfType<LG_InteractWorldEventTrigger>();
            foreach (var t in triggers)
            {
                if (t == null)
                    continue;
                // Exact, case-sensitive name match; every trigger with that name is disabled, not
                // just the first.
                if (!targets.Contains(t.gameObject.name))
                    continue;
                int colCount = 0;
                // GetComponents only covers colliders on the trigger's own GameObject, not on its
                // children.
                foreach (var c in t.GetComponents<Collider>())
                {
                    c.enabled = false;
                    colCount++;
                }
                t.enabled = false;
                hits++;
                var p = t.transform.position;
                EntryPoint.L.LogInfo(
                    $"TRIGGEROFF '{t.gameObject.name}' ({p.x:F1},{p.y:F1},{p.z:F1}) off (colliders {colCount})"
                );
            }

            if (hits == 0)
                EntryPoint.L.LogWarning(
                    $"TRIGGEROFF none of [{string.Join(", ", targets)}] found in this level"
                );
        }
        catch (Exception ex)
        {
            // A malformed file raises JsonException and ends up here; only the message is logged,
            // not the stack trace.
            EntryPoint.L.LogError($"TRIGGEROFF failed: {ex.Message}");
        }
    }
}
