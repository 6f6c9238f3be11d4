/*
 * Logs enemy and wave-group spawns, and can keep every level light switched off after a warden
 * event turns the darkness mode on. Each spawn postfix writes one line with the time, IDs,
 * position, zone alias and shortened area name. When the mode is enabled, OnEvent collects the
 * LG_Light components of all loaded scenes into a ledger and switches them off. Lights in
 * LampLights.Owned or kept dim by ZoneDarkness are left alone. Afterwards the per-frame Tick turns
 * off lights that other code switched back on, and repeats a full sweep when marked dirty or every
 * 10 seconds. Clear resets all of this state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using AIGraph;
using Enemies;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using LevelGeneration;
using UnityEngine;

namespace WorldEventAnimControl
{
    [HarmonyPatch]
    internal static class PerfLabSpawnLog
    {
        /// <summary>
        /// Cuts the name down to the six characters starting at "Area ", so "LG Area C (1)" gives
        /// "Area C". A null name gives "null". A name without "Area ", or one where "Area " has no
        /// character after it, is returned whole.
        /// </summary>
        private static string Short(string n)
        {
            if (n == null)
            {
                return "null";
            }
            int i = n.IndexOf("Area ");
            if (i < 0 || i + 6 > n.Length)
            {
                return n;
            }
            return n.Substring(i, 6);
        }

        /// <summary>
        /// Runs after EnemyAgent.Setup has finished, so the agent's position and course node are
        /// already set when the line is logged.
        /// </summary>
        [HarmonyPatch(typeof(Enemies.EnemyAgent), "Setup")]
        [HarmonyPostfix]
        private static void PostSetup(Enemies.EnemyAgent __instance, Enemies.pEnemySpawnData spawnData)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                Vector3 pos = ((Component)__instance).transform.position;
                string area = "?";
                string zone = "?";
                AIG_CourseNode node;
                // Course node lookups can throw on a half-built agent. Failures are swallowed so
                // the spawn is still logged with "?" for zone and area.
                try
                {
                    node = ((Agents.Agent)__instance).CourseNode;
                    if (node != null)
                    {
                        area = Short(node.m_area?.name);
                        // The zone test uses Unity's object inequality, so a destroyed zone also
                        // counts as missing and yields "?".
                        zone = ((!((UnityEngine.Object)node.m_zone != (UnityEngine.Object)null)) ? "?" : node.m_zone.Alias.ToString());
                    }
                }
                catch
                {
                }
                EntryPoint.L.LogInfo((object)($"SPAWNLOG enemy t={Time.time:F1} id {__instance.EnemyDataID} mode {spawnData.mode} at ({pos.x:F1},{pos.y:F1},{pos.z:F1}) ZONE {zone} {area}"));
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError((object)("SPAWNLOG enemy: " + ex.Message));
            }
        }

        [HarmonyPatch(typeof(SurvivalWave), "RegisterGroup")]
        [HarmonyPostfix]
        private static void PostRegisterGroup(SurvivalWave __instance, EnemyGroup group)
        {
            try
            {
                if (__instance == null || group == null)
                {
                    return;
                }
                // Wave settings may be absent, in which case the wave ID is logged as 0.
                uint wave = (__instance.m_settings != null) ? __instance.m_settings.persistentID : 0;
                Vector3 pos = group.GroupPosition;
                string area = "?";
                string zone = "?";
                AIG_CourseNode node;
                try
                {
                    node = group.CurrentCourseNode;
                    if (node != null)
                    {
                        area = Short(node.m_area?.name);
                        zone = ((!((UnityEngine.Object)node.m_zone != (UnityEngine.Object)null)) ? "?" : node.m_zone.Alias.ToString());
                    }
                }
                catch
                {
                }
                EntryPoint.L.LogInfo((object)($"SPAWNLOG group t={Time.time:F1} wave {wave} pop {__instance.m_populationDataID} type {__instance.m_spawnType} at ({pos.x:F1},{pos.y:F1},{pos.z:F1}) ZONE {zone} {area}"));
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError((object)("SPAWNLOG group: " + ex.Message));
            }
        }
    }

    [HarmonyPatch]
    internal static class PersistentDarkness
    {
        public const uint EVENT_ID = 8655u;
        /// <summary>
        /// Enabling starts a fresh ledger and seen-pointer set, collects lights, then switches them
        /// off at once. Disabling only clears s_active, which stops Tick and both patches from
        /// acting. No light is switched back on here.
        /// </summary>
        public static void OnEvent(WardenObjectiveEventData e)
        {
            s_active = e.Enabled;
            EntryPoint.L.LogWarning($"PersistentDarkness: {(s_active ? "켜짐 - 레벨 끝까지 모든 조명 꺼둠" : "꺼짐")}");
            if (!s_active)
            {
                return;
            }
            s_lights = new List<LG_Light>();
            s_known.Clear();
            Rescan();
            Sweep();
            ZoneDarkness.RequestSweepSoon(0.5f);
        }

        internal static bool Active => s_active;
        /// <summary>
        /// Adds only lights whose native pointer is not yet in s_known, so repeated scans never
        /// duplicate entries. The found count covers new lights only. GetComponentsInChildren(true)
        /// also picks up lights on inactive objects.
        /// </summary>
        private static void Rescan()
        {
            if (s_lights == null)
            {
                return;
            }
            int found = 0;
            long t0 = Stopwatch.GetTimestamp();
            try
            {
                for (int s = 0; s < UnityEngine.SceneManagement.SceneManager.sceneCount; s++)
                {
                    UnityEngine.SceneManagement.Scene scene = UnityEngine.SceneManagement.SceneManager.GetSceneAt(s);
                    if (!scene.isLoaded)
                    {
                        continue;
                    }
                    foreach (GameObject root in scene.GetRootGameObjects())
                    {
                        if (root == null)
                        {
                            continue;
                        }
                        foreach (LG_Light l in root.GetComponentsInChildren<LG_Light>(true))
                        {
                            if (l != null && s_known.Add(((Il2CppObjectBase)l).Pointer))
                            {
                                s_lights.Add(l);
                                found++;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Lights collected by the failed scene walk stay in the ledger. The fallback
                // FindObjectsOfType finds only active objects, and s_known again keeps it from
                // adding duplicates.
                EntryPoint.L.LogWarning($"PersistentDarkness: 씬 순회 실패 ({ex.Message}) - FindObjectsOfType 로 대신 찾음");
                foreach (UnityEngine.Object uo in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<LG_Light>()))
                {
                    LG_Light l2 = uo.TryCast<LG_Light>();
                    if (l2 != null && s_known.Add(((Il2CppObjectBase)l2).Pointer))
                    {
                        s_lights.Add(l2);
                        found++;
                    }
                }
            }
            // Converts Stopwatch ticks to milliseconds; for example 50,000 ticks at a frequency of
            // 10,000,000 give 5 ms.
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            if (found > 0)
            {
                EntryPoint.L.LogInfo($"PersistentDarkness: 조명 {found}개 찾아서 끔 (총 {s_lights.Count}개, 찾는 데 {ms:0} ms)");
                // New lights mark the ledger dirty, so the next Tick runs a full sweep even before
                // the 10-second interval.
                s_dirty = true;
            }
        }

        // [WEAC] 진단용: 장부(s_lights) 를 만드는 기존 탐색과 별개로, 지금 태어나 있는 조명 전체를 한 번 더 훑어
        internal static string DebugCompare()
        {
            // A null ledger means the mode has not been enabled since the last Clear.
            if (s_lights == null)
            {
                return "not active";
            }
            int total = 0;
            int unreg = 0;
            int ownChk = 0;
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<LG_Light>()))
            {
                LG_Light l = o.TryCast<LG_Light>();
                if (l == null)
                {
                    continue;
                }
                total++;
                if (!s_known.Contains(((Il2CppObjectBase)l).Pointer))
                {
                    unreg++;
                }
            }
            // Counts ledger lights that sweeping should have switched off but that are still lit:
            // not lamp-owned, active in the hierarchy, intensity above 0.001 and component
            // enabled. Per-light errors are ignored.
            foreach (LG_Light l in s_lights)
            {
                try
                {
                    if (l != null
                        && !LampLights.Owned.Contains(((Il2CppObjectBase)l).Pointer)
                        && ((Component)l).gameObject.activeInHierarchy
                        && l.GetIntensity() > 0.001f && ((Behaviour)l).enabled)
                    {
                        ownChk++;
                    }
                }
                catch
                {
                }
            }
            return $"collected {s_lights.Count}, the old search sees {total} (active objects), of those not collected {unreg}; collected lights whose component is still enabled {ownChk}";
        }

        /// <summary>
        /// Both time stamps are left as they are. An old s_nextSweep only makes the first sweep
        /// after re-enabling run immediately.
        /// </summary>
        public static void Clear()
        {
            s_active = false;
            s_dirty = false;
            s_sweepFailLogs = 0;
            s_lights = null;
            s_known.Clear();
            s_pending.Clear();
        }

        // [WEAC] 저장해 둔 조명들을 끈다 (다른 코드가 다시 켠 조명은 SetEnabled 패치가 처리)
        private static void Sweep()
        {
            if (s_lights == null)
            {
                return;
            }
            // While s_sweeping is set, the SetEnabled and SetOn postfixes ignore every callback.
            s_sweeping = true;
            try
            {
                int fail = 0;
                foreach (LG_Light l in s_lights)
                {
                    try
                    {
                        // Lights on inactive objects are skipped. They are retried on each later
                        // sweep because they stay in the ledger.
                        if (l != null && !LampLights.Owned.Contains(((Il2CppObjectBase)l).Pointer) && !ZoneDarkness.IsKeptDim(((Il2CppObjectBase)l).Pointer) && ((Component)l).gameObject.activeInHierarchy
                        )
                        {
                            l.SetEnabled(false);
                        }
                    }
                    catch
                    {
                        fail++;
                    }
                }
                // Failed lights are counted rather than aborting the loop. The warning is logged
                // at most three times until Clear resets the counter.
                if (fail > 0 && s_sweepFailLogs < 3)
                {
                    s_sweepFailLogs++;
                    EntryPoint.L.LogWarning($"PersistentDarkness: 조명 {fail}개는 끄지 못함 (오브젝트가 사라졌거나 아직 준비 안 됨) - 나머지는 정상 처리");
                }
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError($"PersistentDarkness 조명 끄기 실패: {ex.Message}");
            }
            finally
            {
                s_sweeping = false;
                // Clearing s_dirty in finally means a sweep that throws still waits for the next
                // interval or dirty mark.
                s_dirty = false;
            }
        }

        public static void Tick()
        {
            if (!s_active)
            {
                return;
            }
            // First switches off the lights that PostSetEnabled queued since the last frame. The
            // queue is emptied even when that loop throws.
            if (s_pending.Count > 0)
            {
                s_sweeping = true;
                try
                {
                    foreach (LG_Light l in s_pending)
                    {
                        try
                        {
                            if (l != null && !LampLights.Owned.Contains(((Il2CppObjectBase)l).Pointer) && !ZoneDarkness.IsKeptDim(((Il2CppObjectBase)l).Pointer))
                            {
                                l.SetEnabled(false);
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    EntryPoint.L.LogError($"PersistentDarkness 조명 끄기 실패: {ex.Message}");
                }
                finally
                {
                    s_sweeping = false;
                    s_pending.Clear();
                }
            }

            if (!s_dirty && Time.time < s_nextSweep)
            {
                return;
            }
            // With a sweep at t=100, the next timed sweep is due at t=110. s_nextSweep starts at
            // 0, so the first Tick after enabling sweeps at once.
            s_nextSweep = Time.time + FULL_SWEEP_INTERVAL;
            Sweep();
        }

        [HarmonyPatch(typeof(LG_Light), nameof(LG_Light.SetEnabled), new[] { typeof(bool) })]
        [HarmonyPostfix]
        private static void PostSetEnabled(LG_Light __instance, bool enabled)
        {
            if (!s_active || !enabled || s_sweeping || __instance == null
                || s_lights == null
                || LampLights.Owned.Contains(((Il2CppObjectBase)__instance).Pointer)
                || ZoneDarkness.IsKeptDim(((Il2CppObjectBase)__instance).Pointer))
            {
                return;
            }
            // A light turned on by other code is adopted into the ledger if new. It is then queued
            // rather than switched off inside this call; the next Tick switches it off, and a
            // light queued twice is simply switched off twice.
            if (s_known.Add(((Il2CppObjectBase)__instance).Pointer))
            {
                s_lights.Add(__instance);
            }
            s_pending.Add(__instance);
        }

        [HarmonyPatch(typeof(CullingSystem.C_Light), nameof(CullingSystem.C_Light.SetOn))]
        [HarmonyPostfix]
        private static void PostSetOn(CullingSystem.C_Light __instance, bool mode)
        {
            // Only static culling lights that are turned on count; turning one off never marks the
            // ledger dirty.
            if (!s_active || !mode || s_sweeping || __instance == null || !__instance.m_isStatic)
            {
                return;
            }

            // Dirty marks are limited to one per 3 seconds. A mark at t=20 means calls at 21.5 are
            // ignored, and one at exactly 23.0 passes.
            if (Time.time - s_lastDirtySweep < 3f)
            {
                return;
            }
            s_lastDirtySweep = Time.time;

            s_dirty = true;
        }
        private static bool s_active;
        private static bool s_dirty;
        private static bool s_sweeping;
        private static int s_sweepFailLogs;
        private static float s_nextSweep;
        /// <summary>
        /// Null whenever the mode is off or cleared. Rescan, Sweep, DebugCompare and PostSetEnabled
        /// all test it before touching lights.
        /// </summary>
        private static List<LG_Light> s_lights;
        /// <summary>
        /// Native Il2Cpp pointers of every light already in the ledger, used to reject duplicates.
        /// </summary>
        private static readonly HashSet<nint> s_known = new HashSet<nint>();
        /// <summary>
        /// Lights switched on since the last Tick, switched off and emptied there.
        /// </summary>
        private static readonly List<LG_Light> s_pending = new List<LG_Light>();
        private static float s_nextRescan;
        private const float FULL_SWEEP_INTERVAL = 10f;
        private const float RESCAN_INTERVAL = 10f;
        private static float s_lastDirtySweep;
    }

    internal class PersistentDarknessTicker : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop-registered MonoBehaviours need this pointer constructor so the runtime can
        /// wrap the native object.
        /// </summary>
        public PersistentDarknessTicker(nint ptr) : base(ptr)
        {
        }

        private void Update()
        {
            // Each frame runs Tick and records its elapsed time under the "PersistentDarkness"
            // profiler label.
            long t = Prof.Now();
            PersistentDarkness.Tick();
            Prof.Add("PersistentDarkness", t);
        }
    }
}
