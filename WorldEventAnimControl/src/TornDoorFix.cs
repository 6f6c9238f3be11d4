/*
 * Every 3 seconds of unscaled time, finds mesh renderers in loaded scenes that sit anywhere under
 * an object whose name starts with one of two door prefixes, and switches on any that are disabled
 * or forced off. The list is cached and rebuilt only when it is empty or holds a destroyed
 * renderer. The first pass after each rebuild logs every renderer's state. Tick has to be called
 * repeatedly for any of this to run.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace WorldEventAnimControl
{
    /// <summary>
    /// 8x4 보안문(TornSecDoor_8x4 / SecDoor8x4_) 아래의 메시 렌더러가 꺼져 있으면 3초마다 다시 켠다.
    /// </summary>
    internal static class TornDoorFix
    {
        private static readonly List<MeshRenderer> s_rs = new List<MeshRenderer>();
        private static float s_next;
        private static bool s_logged;

        public static void Tick()
        {
            // Unscaled time keeps the interval running when the time scale is zero.
            if (Time.unscaledTime < s_next) return;
            s_next = Time.unscaledTime + 3f;

            try
            {
                // A destroyed renderer in the cache forces a full rescan.
                bool rescan = s_rs.Count == 0;
                foreach (MeshRenderer mr in s_rs)
                    if (mr == null) { rescan = true; break; }
                if (rescan)
                {
                    s_rs.Clear();
                    // Resetting this makes the next pass log each renderer's state again.
                    s_logged = false;
                    foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<MeshRenderer>()))
                    {
                        MeshRenderer mr = o != null ? o.TryCast<MeshRenderer>() : null;
                        if (mr == null) continue;
                        // FindObjectsOfTypeAll also returns prefab assets; the valid-scene check
                        // keeps only instances in loaded scenes.
                        if (!mr.gameObject.scene.IsValid()) continue;
                        for (Transform t = mr.transform; t != null; t = t.parent)
                        {
                            if (t.name.StartsWith("TornSecDoor_8x4") || t.name.StartsWith("SecDoor8x4_"))
                            {
                                s_rs.Add(mr);
                                break;
                            }
                        }
                    }
                    // If nothing is found, s_next is already set, so the search runs again 3
                    // seconds later.
                    if (s_rs.Count == 0) return;
                }

                int n = 0;
                foreach (MeshRenderer mr in s_rs)
                {
                    if (mr == null) continue;
                    bool off = !mr.enabled || mr.forceRenderingOff;
                    if (!s_logged)
                    {
                        Material mat = mr.sharedMaterial;
                        EntryPoint.L.LogInfo($"TORNDOOR '{mr.transform.parent?.name}/{mr.name}' active {mr.gameObject.activeInHierarchy} enabled {mr.enabled} forceOff {mr.forceRenderingOff} visible {mr.isVisible} layer {mr.gameObject.layer} mat '{mat?.name}' shader '{mat?.shader?.name}' queue {mat?.renderQueue} bounds {mr.bounds.center} {mr.bounds.size}");
                    }
                    if (off)
                    {
                        mr.enabled = true;
                        mr.forceRenderingOff = false;
                        n++;
                    }
                }

                if (!s_logged)
                {
                    EntryPoint.L.LogInfo($"TORNDOOR {s_rs.Count} renderers, {n} switched on");
                    s_logged = true;
                }
                else if (n > 0)
                {
                    EntryPoint.L.LogInfo($"TORNDOOR re-enabled {n}");
                }
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError($"TORNDOOR 실패: {ex.Message}");
                // After an error, waits 30 seconds instead of 3 before trying again.
                s_next = Time.unscaledTime + 30f;
            }
        }
    }
}
