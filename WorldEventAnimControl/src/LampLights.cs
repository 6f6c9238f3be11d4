/*
 * Takes over every LG_Light under an object whose name contains the configured Name and switches
 * each off at Setup. Each Tick then moves the light's level toward full while any live player is
 * within OnDistance, and toward zero otherwise. Setup must run after the level's lights exist,
 * since it finds them once with FindObjectsOfType. Clear forgets all lamps and empties Owned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using LevelGeneration;
using Player;
using UnityEngine;

namespace WorldEventAnimControl;

// 던전 조명 시스템(Lampposts): 이름에 Name 이 들어간 오브젝트 아래의 LG_Light 를 맡아서,
// 살아 있는 플레이어가 OnDistance 안에 오면 켜고 멀어지면 끈다. 밝기는 FadeSeconds 에 걸쳐 따라간다.
// 맡은 조명은 Owned 에 있어서 ZoneDarkness 등이 강제로 끄지 않는다.
// 설정: 플러그인 폴더의 WorldEventAnimControl/LampLights.json (없으면 아무것도 안 함)
internal static class LampLights
{
    private sealed class Config
    {
        public bool Enabled { get; set; } = true;
        public string Name { get; set; } = "Lamppost";
        public float OnDistance { get; set; } = 12f;
        public float FadeSeconds { get; set; } = 1f;
    }

    private sealed class Lamp
    {
        public LG_Light L = null!;
        /// <summary>
        /// Intensity read at Setup, used as the lamp's brightness at level 1.
        /// </summary>
        public float Full;
        /// <summary>
        /// Fraction of Full from 0 to 1; at 0 the light is switched off.
        /// </summary>
        public float Level;
    }

    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
    };

    private static string ConfigPath => Path.Combine(
        Path.GetDirectoryName(typeof(LampLights).Assembly.Location) ?? "",
        "WorldEventAnimControl", "LampLights.json");

    /// <summary>Native pointers of the LG_Lights this system drives.</summary>
    internal static readonly HashSet<IntPtr> Owned = new();
    private static readonly List<Lamp> s_lamps = new();
    private static Config? s_cfg;

    public static void Setup()
    {
        Clear();
        try
        {
            if (!File.Exists(ConfigPath)) return;
            var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            // A blank Name would match every object through Contains, so it turns the system off.
            if (cfg == null || !cfg.Enabled || string.IsNullOrEmpty(cfg.Name)) return;
            s_cfg = cfg;
            foreach (var l in UnityEngine.Object.FindObjectsOfType<LG_Light>())
            {
                if (l == null || !UnderLamp(l.transform, cfg.Name)) continue;
                // Full is read before SetEnabled(false), so it holds the light's lit intensity.
                s_lamps.Add(new Lamp { L = l, Full = l.GetIntensity(), Level = 0f });
                Owned.Add(l.Pointer);
                l.SetEnabled(false);
            }
            EntryPoint.L.LogInfo($"LAMPS 준비: '{cfg.Name}' 조명 {s_lamps.Count}개 (켜지는 거리 {cfg.OnDistance:0.#} m)");
        }
        catch (Exception ex) { EntryPoint.L.LogError($"LAMPS 설정 읽기 실패: {ex.Message}"); s_cfg = null; }
    }

    private static bool UnderLamp(Transform t, string name)
    {
        // Checks the light's own object and then each ancestor, ignoring letter case.
        for (; t != null; t = t.parent)
            if (t.name.Contains(name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public static void Tick()
    {
        if (s_cfg == null || s_lamps.Count == 0) return;
        var players = PlayerManager.PlayerAgentsInLevel;
        // With FadeSeconds 1 at 60 fps, the level moves by about 0.0167 a frame; values below 0.05
        // s count as 0.05 s.
        float step = Time.deltaTime / Mathf.Max(0.05f, s_cfg.FadeSeconds);
        // Comparing squared distances avoids a square root per player: 12 m becomes 144.
        float on2 = s_cfg.OnDistance * s_cfg.OnDistance;
        foreach (var lamp in s_lamps)
        {
            if (lamp.L == null) continue;
            bool near = false;
            var pos = lamp.L.transform.position;
            for (int i = 0; players != null && i < players.Count && !near; i++)
            {
                var p = players[i];
                near = p != null && p.Alive && (p.Position - pos).sqrMagnitude <= on2;
            }
            float level = Mathf.MoveTowards(lamp.Level, near ? 1f : 0f, step);
            // A lamp already at its target is skipped, so settled lamps make no light calls.
            if (level == lamp.Level) continue;
            lamp.Level = level;
            lamp.L.SetEnabled(level > 0f);
            // At level 0.5, a lamp with Full 2 gets intensity 1.
            if (level > 0f) lamp.L.ChangeIntensity(lamp.Full * level);
        }
    }

    public static void Clear()
    {
        s_lamps.Clear();
        Owned.Clear();
        s_cfg = null;
    }

    internal static string DebugLine() => $"lamps {s_lamps.Count} (lit {s_lamps.Count(l => l.Level > 0f)})";
}
