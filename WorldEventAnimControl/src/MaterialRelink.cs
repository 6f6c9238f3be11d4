/*
 * Repairs materials whose shaders are broken on configured geomorphs by swapping in a working
 * loaded material of the same name. Reload reads the geomorph list from a JSON file next to the
 * plugin assembly. The LG_Area.Setup prefix finds the area's parent geomorph, matches its name
 * against that list, and handles each geomorph once, tracked by native pointer in s_done. The
 * name-to-material lookup is built on the first repair and kept until Clear, which also empties
 * s_done, so geomorphs are processed again only after Clear.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using GTFO.API;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using UnityEngine;

namespace WorldEventAnimControl
{
    /// <summary>
    /// Geomorphs listed in WorldEventAnimControl\MaterialRelink.json can carry materials whose shader is
    /// missing, unsupported or 'Hidden/InternalErrorShader' (a pink-and-black checkerboard). On LG_Area.Setup,
    /// each such material on the geomorph's renderers is swapped for a loaded, working material of the same
    /// name - once per geomorph.
    /// </summary>
    [HarmonyPatch(typeof(LG_Area), nameof(LG_Area.Setup))]
    internal static class MaterialRelink
    {
        /// <summary>
        /// Comments and trailing commas are accepted, and property names match case-insensitively,
        /// so "geomorphs" still fills Geomorphs.
        /// </summary>
        private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            PropertyNameCaseInsensitive = true
        };

        private class Config
        {
            public List<string> Geomorphs { get; set; } = new List<string>();
        }

        /// <summary>
        /// These names are compared case-sensitively against the geomorph name with "(Clone)"
        /// removed.
        /// </summary>
        private static List<string> s_geomorphs = new List<string>();
        private static Dictionary<string, Material> s_lookup;
        /// <summary>
        /// These are the native pointers of geomorphs already handled, where a false result from
        /// Add marks a repeat.
        /// </summary>
        private static readonly HashSet<IntPtr> s_done = new HashSet<IntPtr>();

        /// <summary>
        /// When the directory is null, "" makes the path relative to the working directory.
        /// </summary>
        private static string ConfigPath =>
            Path.Combine(Path.GetDirectoryName(typeof(MaterialRelink).Assembly.Location) ?? "",
                "WorldEventAnimControl", "MaterialRelink.json");

        public static void Reload()
        {
            try
            {
                // A missing file, or JSON without a Geomorphs value, gives an empty list, which
                // makes the prefix return immediately.
                s_geomorphs = File.Exists(ConfigPath)
                    ? JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json)?.Geomorphs
                      ?? new List<string>()
                    : new List<string>();
                EntryPoint.L.LogInfo($"MaterialRelink: {s_geomorphs.Count} geomorph(s)");
            }
            catch (Exception e)
            {
                // On a read or parse failure the list is emptied rather than keeping the previous
                // contents.
                s_geomorphs = new List<string>();
                EntryPoint.L.LogError($"MaterialRelink: 설정 읽기 실패 ({ConfigPath}): {e.Message}");
            }
        }

        public static void Clear()
        {
            s_done.Clear();
            s_lookup = null;
        }

        private static bool IsBroken(Material m)
        {
            Shader sh = m.shader;
            // A null shader, one the platform cannot run, or Unity's error shader all count as
            // broken.
            return sh == null || !sh.isSupported || sh.name == "Hidden/InternalErrorShader";
        }

        /// <summary>
        /// For example, "Wall (Instance)" becomes "Wall"; the suffix is removed wherever it
        /// appears, then the result is trimmed.
        /// </summary>
        private static string CleanName(string n) => n.Replace(" (Instance)", "").Trim();

        /// <summary>
        /// Name (without " (Instance)") -> the first loaded material with that name whose shader works.
        /// </summary>
        private static Dictionary<string, Material> BuildLookup()
        {
            var lookup = new Dictionary<string, Material>();
            Il2CppReferenceArray<UnityEngine.Object> all =
                Resources.FindObjectsOfTypeAll(Il2CppType.Of<Material>());
            for (int i = 0; i < all.Length; i++)
            {
                Material m = all[i].TryCast<Material>();
                if (m == null || IsBroken(m)) continue;
                string n = CleanName(m.name);
                // The first working material in FindObjectsOfTypeAll's order wins, and later ones
                // with the same name are ignored.
                if (!lookup.ContainsKey(n)) lookup[n] = m;
            }
            return lookup;
        }

        [HarmonyPrefix]
        private static void Prefix(LG_Area __instance)
        {
            if (__instance == null || s_geomorphs.Count == 0) return;
            try
            {
                LG_Geomorph geo = __instance.GetComponentInParent<LG_Geomorph>();
                if (geo == null) return;
                // For example, "geo_A(Clone)" becomes "geo_A" before the list lookup.
                string geoName = geo.name.Replace("(Clone)", "").Trim();
                if (!s_geomorphs.Contains(geoName)) return;
                // The geomorph is marked done before any repair, so one that throws partway is not
                // retried until Clear.
                if (!s_done.Add(geo.Pointer)) return; // each geomorph: at most once
                // The lookup is built once and reused for every matching geomorph; materials
                // loaded after that point are not in it.
                if (s_lookup == null) s_lookup = BuildLookup();

                int swapped = 0, broken = 0;
                var missing = new HashSet<string>();
                // Passing true includes renderers on inactive objects.
                Renderer[] renderers = geo.GetComponentsInChildren<Renderer>(true);
                for (int r = 0; r < renderers.Length; r++)
                {
                    // Unity's sharedMaterials getter returns a copy of the array, so edits take
                    // effect only when written back below.
                    Il2CppReferenceArray<Material> mats = renderers[r].sharedMaterials;
                    bool changed = false;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        Material m = mats[i];
                        if (m == null || !IsBroken(m)) continue;
                        broken++;
                        string base_ = CleanName(m.name);
                        if (s_lookup.TryGetValue(base_, out Material real))
                        {
                            mats[i] = real;
                            changed = true;
                            swapped++;
                        }
                        else missing.Add(base_);
                    }
                    // The array is written back only when at least one slot was swapped.
                    if (changed) renderers[r].sharedMaterials = mats;
                }
                // A line is logged for each matched geomorph, even when no broken material was
                // found.
                EntryPoint.L.LogWarning($"MaterialRelink: '{geoName}' 깨진 재질 {broken}개 중 {swapped}개 교체, 못 찾은 재질 {missing.Count}종"
                    + (missing.Count > 0 ? ": " + string.Join(", ", missing) : ""));
            }
            catch (Exception e)
            {
                EntryPoint.L.LogError($"MaterialRelink 실패: {e.Message}");
            }
        }
    }
}
