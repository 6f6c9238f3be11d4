/*
 * Keeps excluded expeditions of one rundown tier out of LocalProgression's AccumulateTierClearance
 * by switching them off just before that method runs and back on after it returns. Apply resolves
 * the method by name and patches it with Pre as prefix and Post as postfix. Pre records each entry
 * it disabled in the shared static list s_off, and Post re-enables exactly those entries and
 * empties the list, so the two rely on running in that order around each call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Core.Logging.Interpolation;
using GameData;
using HarmonyLib;

namespace WorldEventAnimControl
{
    /// <summary>
    /// Keeps expeditions marked ExcludeFromProgression out of LocalProgression's sector counters. Around
    /// LocalProgressionManager.AccumulateTierClearance, enabled entries of the tier whose definition is
    /// ExcludeFromProgression are switched off, and switched back on once it has run.
    /// </summary>
    internal static class LpExcludeFix
    {
        public static void Apply(Harmony h)
        {
            try
            {
                // The type is resolved by name at runtime; when LocalProgression is not loaded, t
                // is null, tgt stays null and only the info line is logged.
                Type t = AccessTools.TypeByName("LocalProgression.LocalProgressionManager");
                MethodInfo tgt = t != null ? AccessTools.Method(t, "AccumulateTierClearance") : null;
                if (tgt == null)
                {
                    EntryPoint.L.LogInfo("LPEXCLUDE LocalProgression.AccumulateTierClearance not found - off");
                    return;
                }
                h.Patch(tgt,
                    prefix: new HarmonyMethod(typeof(LpExcludeFix), nameof(Pre)),
                    postfix: new HarmonyMethod(typeof(LpExcludeFix), nameof(Post)));
                EntryPoint.L.LogInfo("LPEXCLUDE patched LocalProgression.AccumulateTierClearance (ExcludeFromProgression expeditions not counted)");
            }
            catch (Exception e) { EntryPoint.L.LogWarning("LPEXCLUDE patch failed: " + e.Message); }
        }

        /// <summary>
        /// Holds the entries Pre switched off during the current call, shared with Post, which
        /// turns them back on and clears the list.
        /// </summary>
        private static readonly List<ExpeditionInTierData> s_off = new List<ExpeditionInTierData>();
        /// <summary>
        /// This counter is shared by the info and warning paths, and the post-increment test passes
        /// only while it is 0 to 3, so at most four lines are logged in total.
        /// </summary>
        private static int s_logs;

        private static void Pre(RundownDataBlock rundownDB, eRundownTier tier)
        {
            // Each call starts with an empty list, so Post restores only the entries switched off
            // by this call.
            s_off.Clear();
            try
            {
                if (rundownDB == null) return;
                Il2CppSystem.Collections.Generic.List<ExpeditionInTierData> exps = null;
                // Any tier other than A to E leaves exps null, so the method returns without
                // changing anything.
                switch (tier)
                {
                    case eRundownTier.TierA: exps = rundownDB.TierA; break;
                    case eRundownTier.TierB: exps = rundownDB.TierB; break;
                    case eRundownTier.TierC: exps = rundownDB.TierC; break;
                    case eRundownTier.TierD: exps = rundownDB.TierD; break;
                    case eRundownTier.TierE: exps = rundownDB.TierE; break;
                }
                if (exps == null) return;
                var it = exps.GetEnumerator();
                while (it.MoveNext())
                {
                    ExpeditionInTierData e = it.Current;
                    // Entries that are already disabled are neither touched nor recorded, so Post
                    // never enables something that was off beforehand.
                    if (e != null && e.Enabled && e.ExcludeFromProgression)
                    {
                        e.Enabled = false;
                        s_off.Add(e);
                    }
                }
                if (s_off.Count > 0 && s_logs++ < 4)
                    EntryPoint.L.LogInfo($"LPEXCLUDE {rundownDB.name} {tier}: {s_off.Count} expedition(s) left out of the sector counters");
            }
            catch (Exception e) { if (s_logs++ < 4) EntryPoint.L.LogWarning("LPEXCLUDE pre: " + e.Message); }
        }

        private static void Post()
        {
            // Each re-enable is wrapped in its own try, so one failing entry does not stop the
            // others from being restored.
            foreach (ExpeditionInTierData e in s_off)
            {
                try { if (e != null) e.Enabled = true; } catch { }
            }
            s_off.Clear();
        }
    }
}
