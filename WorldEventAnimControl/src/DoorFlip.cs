using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using LevelGeneration;
using UnityEngine;

namespace WorldEventAnimControl;

// Some zones have their security doors built mirrored, so the door opens the wrong way around. This looks
// up every security door that leads into one of the wanted zones and flips it back by negating its local
// X scale. Which zones of which level layout is the config's business: "Rules" in DoorFlip.json, each
// { "LevelLayout": ..., "Zones": [...] }. LevelLayout 0 matches any level.
internal static class DoorFlip
{
    /// <summary>
    /// The config sits in a "WorldEventAnimControl" folder next to the plugin assembly. If the
    /// location has no directory part, the path becomes relative to the working directory.
    /// </summary>
    private static string ConfigPath => Path.Combine(Path.GetDirectoryName(typeof(DoorFlip).Assembly.Location) ?? "", "WorldEventAnimControl", "DoorFlip.json");

    /// <summary>
    /// Comments and trailing commas are accepted, and property names match in any case, so "rules"
    /// and "zones" work too.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new() { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true };

    private class Config
    {
        public List<Rule> Rules { get; set; } = new();
    }
    private class Rule
    {
        public uint LevelLayout { get; set; }
        public List<int> Zones { get; set; } = new();
    }

    /// <summary>
    /// Ends without changes when the file is missing, the JSON is null, there is no active
    /// expedition or no zone is wanted. Door scales are negated on every call, so a second call on
    /// the same level turns the doors back.
    /// </summary>
    public static void Apply()
    {
        try
        {
            if (!File.Exists(ConfigPath))
                return;
            var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            var expedition = RundownManager.ActiveExpedition;
            if (cfg == null || expedition == null)
                return;
            // Zones from all matching rules are merged, and duplicates collapse.
            var wanted = new HashSet<int>();
            foreach (var r in cfg.Rules)
                if (r.LevelLayout == 0 || r.LevelLayout == expedition.LevelLayoutData)
                    wanted.UnionWith(r.Zones);
            if (wanted.Count == 0)
                return;
            // The area object -> zone alias map from the builder's floor.
            var areaZone = new Dictionary<IntPtr, int>();
            // Areas are keyed by native pointer because two interop wrappers of one object need
            // not be the same managed instance. An area listed under two zones keeps the last
            // zone's alias.
            foreach (var z in LevelGeneration.Builder.CurrentFloor.allZones)
                if (z?.m_areas != null)
                    foreach (var a in z.m_areas)
                        if (a != null)
                            areaZone[((Il2CppObjectBase)a).Pointer] = z.Alias;
            foreach (var obj in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<LG_SecurityDoor>()))
            {
                var door = obj.TryCast<LG_SecurityDoor>();
                var link = door?.Gate?.m_linksTo;
                // A door is chosen by the zone its gate links to, not the zone it stands in. Doors
                // whose target area is not in the map are skipped.
                if (link == null || !areaZone.TryGetValue(((Il2CppObjectBase)link).Pointer, out int zone) || !wanted.Contains(zone))
                    continue;
                var s = door.transform.localScale;
                // Negating the local X scale mirrors the whole door hierarchy, whatever the parent
                // scale is. For example, 1 becomes -1.
                door.transform.localScale = new Vector3(-s.x, s.y, s.z);
                EntryPoint.L.LogInfo($"DoorFlip: ZONE {zone} 보안문 좌우 반전 되돌림 (world scale x {door.transform.lossyScale.x:F0})");
            }
            // Sign transforms below the wanted zones' areas that end up mirrored are flipped back too,
            // except those below a mirrored sign parent (flipping that parent already fixes them).
            foreach (var z in LevelGeneration.Builder.CurrentFloor.allZones)
            {
                if (z?.m_areas == null || !wanted.Contains(z.Alias))
                    continue;
                foreach (var a in z.m_areas)
                {
                    if (a == null)
                        continue;
                    // Inactive children are included as well.
                    foreach (var t in a.GetComponentsInChildren<Transform>(true))
                    {
                        // Only names containing "sign" (in any case) with a negative world X scale
                        // count, so signs already facing the right way are left alone.
                        if (t == null || t.name.IndexOf("sign", StringComparison.OrdinalIgnoreCase) < 0 || t.lossyScale.x >= 0)
                            continue;
                        var p = t.parent;
                        bool mirroredParent = false;
                        // The walk stops at the area, so mirroring above the area does not count.
                        while (p != null && p != a.transform)
                        {
                            if (p.name.IndexOf("sign", StringComparison.OrdinalIgnoreCase) >= 0 && p.lossyScale.x < 0)
                            {
                                mirroredParent = true;
                                break;
                            }
                            p = p.parent;
                        }
                        if (mirroredParent)
                            continue;
                        var s = t.localScale;
                        t.localScale = new Vector3(-s.x, s.y, s.z);
                        EntryPoint.L.LogInfo($"DoorFlip: ZONE {z.Alias} 팻말 '{t.name}' 좌우 반전 되돌림");
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Only the message is logged, and anything flipped before the failure stays flipped.
            EntryPoint.L.LogError($"DoorFlip 실패: {e.Message}");
        }
    }
}
