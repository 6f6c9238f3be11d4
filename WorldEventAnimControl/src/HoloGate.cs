/*
 * Loads gate definitions from a JSON file beside the plugin assembly and binds each one that fits
 * the active level layout to a named transform inside a geomorph. The bound gates go into one
 * static list that OnEvent and Tick share. Setup must run once the level's geomorphs exist; it
 * rebuilds that list and sinks each bound gate to its hidden depth with rendering and colliders
 * off. OnEvent starts a rise or sink on the selected gates by recording the start time, duration
 * and endpoints. Tick, called every frame, eases each running gate toward its target and hides it
 * again when a sink ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BepInEx;
using BepInEx.Unity.IL2CPP.Utils;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using UnityEngine;
using Player;
using Agents;
using Enemies;
using GameData;
using Random = UnityEngine.Random;

namespace WorldEventAnimControl
{
    // ============================================================ HoloGate
    // Gate lift animation, driven by WardenObjectiveEventData id 8670.
    //
    // Gates are listed in WorldEventAnimControl/HoloGate.json. Each gate names a
    // geomorph tile and a group object inside it; every renderer and collider under
    // that group belongs to the gate. The lift is a vertical offset on the whole
    // group transform: hidden gates sit Depth below their original position with
    // rendering and colliders off.
    // =============================================================================
    internal static class HoloGate
    {
        /// <summary>
        /// Comments and trailing commas are allowed, and property names match in any case, so
        /// "gates" binds to Gates.
        /// </summary>
        private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true,
        };

        /// <summary>
        /// If the assembly location has no directory part, the empty fallback turns this into a
        /// relative path.
        /// </summary>
        private static string ConfigPath => Path.Combine(
            Path.GetDirectoryName(typeof(HoloGate).Assembly.Location) ?? "",
            "WorldEventAnimControl", "HoloGate.json");

        public const uint EVENT_ID = 8670;

        private sealed class GateDef
        {
            /// <summary>
            /// OnEvent compares this name, ignoring case, with the event's object filter.
            /// </summary>
            public string Name { get; set; } = "";
            public uint LevelLayout { get; set; }      // 0 = every level
            /// <summary>
            /// Matched as a substring of geomorph object names; the first geomorph that contains it
            /// wins.
            /// </summary>
            public string Tile { get; set; } = "";
            public string Group { get; set; } = "";
            public float Depth { get; set; } = 4.8f;   // hidden below floor by this much
            /// <summary>
            /// Used only when the event's own Duration is zero or negative.
            /// </summary>
            public float Duration { get; set; } = 1.6f;
            // Lift sounds, posted at the gate.
            public List<string> SoundsUp { get; set; } = new();
            public List<string> SoundsDown { get; set; } = new();
            public float Brightness { get; set; } = 1f;       // * every material's _Intensity
        }
        private sealed class Config { public List<GateDef> Gates { get; set; } = new(); }

        /// <summary>
        /// Runtime state for one bound gate. Up is the group's world position captured in Setup and
        /// counts as offset 0, the raised state. From, To, T0 and Dur describe the current tween,
        /// and Rising decides whether the gate is hidden when the tween ends.
        /// </summary>
        private sealed class Live
        {
            public GateDef Def = null!;
            public Transform T = null!;                 // group container
            public Vector3 Up;
            public bool Running;
            public bool Rising;
            public float T0, Dur, From, To;
            public float Cur;                           // current vertical offset
            public readonly List<Renderer> Rends = new();
            public readonly List<Collider> Cols = new();
        }
        private static readonly List<Live> s_live = new();

        public static void Clear() => s_live.Clear();

        /// <summary>
        /// Depth-first pre-order search with an exact, case-sensitive name match; t itself is
        /// tested first, and the first hit is returned.
        /// </summary>
        private static Transform? FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var r = FindDeep(t.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }

        // Resolves each configured gate: find the tile geomorph by name, then FindDeep
        // the group inside it.
        public static void Setup()
        {
            // Clearing first means a second Setup replaces the gate list rather than adding to it.
            Clear();
            try
            {
                if (!File.Exists(ConfigPath)) return;
                var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
                var exp = RundownManager.ActiveExpedition;
                if (cfg == null || exp == null) return;
                foreach (var gc in cfg.Gates)
                {
                    // A LevelLayout of 0 matches every level; any other value must equal the
                    // active expedition's layout.
                    if (gc.LevelLayout != 0 && gc.LevelLayout != exp.LevelLayoutData) continue;
                    Transform? tile = null;
                    foreach (var go in LevelObjects.Geomorphs())
                        if (go != null && go.gameObject.name.Contains(gc.Tile))
                        { tile = go.transform; break; }
                    var grp = tile != null ? FindDeep(tile, gc.Group) : null;
                    if (grp == null)
                    {
                        EntryPoint.L.LogWarning(
                            $"HOLOGATE '{gc.Name}': group '{gc.Group}' not in tile '{gc.Tile}' (tile not rebuilt yet?)");
                        continue;
                    }
                    // Up is read before Place moves the group, so it holds the group's position at
                    // bind time.
                    var lv = new Live { Def = gc, T = grp, Up = grp.position };
                    // Passing true also collects components on inactive children.
                    foreach (var r in grp.GetComponentsInChildren<Renderer>(true))
                        if (r != null) lv.Rends.Add(r);
                    foreach (var c in grp.GetComponentsInChildren<Collider>(true))
                        if (c != null) lv.Cols.Add(c);

                    // Scale every material's _Intensity by Brightness (instance materials).
                    if (Mathf.Abs(gc.Brightness - 1f) > 0.001f)
                    {
                        int n = 0;
                        foreach (var r in lv.Rends)
                        {
                            if (r == null) continue;
                            foreach (var m in r.materials)
                                if (m != null && m.HasProperty("_Intensity"))
                                {
                                    m.SetFloat("_Intensity",
                                        m.GetFloat("_Intensity") * gc.Brightness);
                                    n++;
                                }
                        }
                        EntryPoint.L.LogInfo($"HOLOGATE '{gc.Name}' brightness x{gc.Brightness:0.##} on {n} material(s)");
                    }

                    // With the default Depth of 4.8, the group starts 4.8 units below Up and is
                    // not drawn.
                    Place(lv, -gc.Depth, drawn: false);   // hidden + colliders off
                    SetCols(lv, false);
                    s_live.Add(lv);
                    EntryPoint.L.LogInfo(
                        $"HOLOGATE '{gc.Name}' ready at ({lv.Up.x:F2},{lv.Up.y:F2},{lv.Up.z:F2}): " +
                        $"{lv.Rends.Count} renderers, {lv.Cols.Count} colliders, hidden {gc.Depth} m down");
                }
            }
            catch (Exception e) { EntryPoint.L.LogError($"HOLOGATE setup failed: {e}"); }
        }

        // Vertical offset applied to the whole group container.
        private static void Place(Live lv, float dy, bool drawn)
        {
            lv.Cur = dy;
            lv.T.position = lv.Up + Vector3.up * dy;
            foreach (var r in lv.Rends) if (r != null) r.forceRenderingOff = !drawn;
        }
        private static void SetCols(Live lv, bool on)
        {
            foreach (var c in lv.Cols) if (c != null) c.enabled = on;
        }

        public static void OnEvent(WardenObjectiveEventData e)
        {
            try
            {
                // A null filter counts as empty, so it selects every gate.
                string f = e.WorldEventObjectFilter ?? "";
                bool allGates = f == "*";
                int hit = 0;
                foreach (var lv in s_live)
                {
                    // "Name" selects one gate; "*" or "" selects all.
                    if (!allGates && f != "" &&
                        !string.Equals(f, lv.Def.Name, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // An event duration of zero or less falls back to the gate's configured
                    // Duration.
                    float dur = e.Duration > 0f ? e.Duration : lv.Def.Duration;
                    lv.Rising = e.Enabled;
                    lv.Running = true;
                    lv.T0 = Time.time;
                    // The 0.1 floor keeps Tick from dividing by zero.
                    lv.Dur = Mathf.Max(0.1f, dur);
                    // A reversal mid-move starts from where the gate is. A sink stopped at -2.4
                    // and reversed rises from -2.4 to 0 over the full duration.
                    lv.From = lv.Cur;                      // continue from current position
                    lv.To = e.Enabled ? 0f : -lv.Def.Depth;
                    // A rising gate becomes solid and visible at once. A sinking gate stays
                    // visible and solid until Tick finishes the tween.
                    if (e.Enabled) { SetCols(lv, true); Place(lv, lv.Cur, drawn: true); }
                    // Sounds always play 2 units above the raised position, whatever the current
                    // offset.
                    Sounds(e.Enabled ? lv.Def.SoundsUp : lv.Def.SoundsDown,
                           lv.Up + Vector3.up * 2f);
                    hit++;
                    EntryPoint.L.LogInfo(
                        $"HOLOGATE '{lv.Def.Name}' {(e.Enabled ? "rises" : "sinks")} over {lv.Dur:F1} s");
                }
                // This also fires when Setup bound no gates at all.
                if (hit == 0)
                    EntryPoint.L.LogWarning($"HOLOGATE event {EVENT_ID} '{f}': no such gate in this level");
            }
            catch (Exception x) { EntryPoint.L.LogError($"HOLOGATE event failed: {x}"); }
        }

        internal static void Tick()
        {
            if (s_live.Count == 0) return;
            foreach (var lv in s_live)
            {
                // Idle gates, and gates whose transform compares as null, are skipped.
                if (!lv.Running || lv.T == null) continue;
                // k is the tween's progress, from 0 at T0 to 1 after Dur seconds.
                float k = Mathf.Clamp01((Time.time - lv.T0) / lv.Dur);
                // At k = 0.5, e = 1 - 0.25 = 0.75, so three quarters of the distance is covered at
                // half the time.
                float e = 1f - (1f - k) * (1f - k);        // ease-out: decelerate on arrival
                Place(lv, Mathf.Lerp(lv.From, lv.To, e), drawn: true);
                if (k >= 1f)
                {
                    lv.Running = false;
                    // A finished sink snaps to -Depth, stops drawing and turns colliders off. A
                    // finished rise stays drawn at offset 0.
                    if (!lv.Rising) { Place(lv, -lv.Def.Depth, drawn: false); SetCols(lv, false); }
                }
            }
        }

        private static void Sounds(List<string>? names, Vector3 pos)
        {
            if (names == null) return;
            foreach (var n in names)
            {
                // Each name uses its own CellSoundPlayer; a failure is logged and the remaining
                // names still play.
                try { new CellSoundPlayer(pos).Post(n, pos); }
                catch (Exception x) { EntryPoint.L.LogWarning($"HOLOGATE sound '{n}' failed: {x.Message}"); }
            }
        }
    }
}
