/*
 * Logs one line per chained-puzzle scan core, giving its zone, alarm name, world position and an
 * index looked up from another plugin's manager through reflection. Dump calls Resolve, which
 * scans the loaded assemblies and caches two lookup methods, then rereads the shared manager
 * instance through Manager before walking every puzzle instance. Idx invokes a cached method on
 * that instance. Cluster cores also log each bioscan child, and any failure during the walk is
 * logged as an error instead of thrown.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using ChainedPuzzles;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace WorldEventAnimControl;

internal static class PuzzleDump
{
    /// <summary>
    /// Reread on every Dump call; if invoking a lookup on it fails, Idx reports "?".
    /// </summary>
    private static object? s_mgr;
    private static MethodInfo? s_bioIdx, s_cluIdx;

    private static bool Resolve()
    {
        // Success is cached on the bioscan method alone, so a missing cluster method stays null
        // and only yields "?" indices.
        if (s_bioIdx != null) return true;
        // GetType can throw for some assemblies, so each probe is wrapped and counts as a miss;
        // the first assembly defining the type wins.
        var mt = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => { try { return a.GetType("ScanPosOverride.Managers.PuzzleOverrideManager"); } catch { return null; } })
            .FirstOrDefault(x => x != null);
        if (mt == null) return false;
        s_bioIdx = mt.GetMethod("GetBioscanCoreOverrideIndex", new[] { typeof(System.IntPtr) });
        s_cluIdx = mt.GetMethod("GetClusterCoreOverrideIndex", new[] { typeof(System.IntPtr) });
        return s_bioIdx != null;
    }

    private static object? Manager()
    {
        // Only reached after Resolve succeeded, so the bioscan method is non-null; a static field
        // is tried before a property of the same name, and null comes back if neither exists.
        var t = s_bioIdx!.DeclaringType!;
        var f = t.GetField("Current", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
        if (f != null) return f.GetValue(null);
        return t.GetProperty("Current", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null);
    }

    private static string Idx(MethodInfo? m, IntPtr ptr)
    {
        // Passes the core's native pointer; a null method, a null result or any exception becomes
        // "?", so one bad lookup never stops the dump.
        try { return m?.Invoke(s_mgr, new object[] { ptr })?.ToString() ?? "?"; }
        catch { return "?"; }
    }

    public static void Dump()
    {
        try
        {
            if (!Resolve())
            {
                EntryPoint.L.LogWarning("CPDUMP: ScanPositionOverride 를 찾지 못함");
                return;
            }
            s_mgr = Manager();
            var insts = ChainedPuzzleManager.Current?.m_instances;
            // A missing manager or list ends quietly, unlike the missing-plugin case, which warns.
            if (insts == null) return;

            for (int i = 0; i < insts.Count; i++)
            {
                var inst = insts[i];
                if (inst == null) continue;
                var z = inst.m_sourceArea?.m_zone;
                string zone = z != null ? $"ZONE {z.Alias} {z.m_layer?.m_type}" : "ZONE ?";
                string alarm = inst.Data?.PublicAlarmName ?? "?";
                var cores = inst.m_chainedPuzzleCores;
                if (cores == null) continue;
                for (int c = 0; c < cores.Count; c++)
                {
                    var core = cores[c];
                    if (core == null) continue;
                    // TryCast gives null for the wrong type, so a core is logged as bioscan or
                    // cluster and skipped if it is neither.
                    var b = core.TryCast<CP_Bioscan_Core>();
                    var cl = core.TryCast<CP_Cluster_Core>();
                    if (b != null)
                    {
                        var p = b.transform.position;
                        EntryPoint.L.LogInfo($"CPDUMP #{i} {zone} '{alarm}' core {c} Bioscan SPO Index {Idx(s_bioIdx, b.Pointer)} pos {p.x:F1},{p.y:F1},{p.z:F1}");
                    }
                    else if (cl != null)
                    {
                        var p = cl.transform.position;
                        EntryPoint.L.LogInfo($"CPDUMP #{i} {zone} '{alarm}' core {c} Cluster SPO Index {Idx(s_cluIdx, cl.Pointer)} pos {p.x:F1},{p.y:F1},{p.z:F1}");
                        var children = cl.m_childCores;
                        if (children != null)
                            for (int ch = 0; ch < children.Count; ch++)
                            {
                                // Null children and children that are not bioscan cores are
                                // skipped, while ch keeps counting list positions.
                                var cb = children[ch]?.TryCast<CP_Bioscan_Core>();
                                if (cb == null) continue;
                                var cpos = cb.transform.position;
                                EntryPoint.L.LogInfo($"CPDUMP #{i}   cluster child {ch} Bioscan SPO Index {Idx(s_bioIdx, cb.Pointer)} pos {cpos.x:F1},{cpos.y:F1},{cpos.z:F1}");
                            }
                    }
                }
            }
        }
        catch (Exception ex) { EntryPoint.L.LogError($"CPDUMP 실패: {ex.Message}"); }
    }
}
