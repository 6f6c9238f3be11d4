/*
 * Finds the map light nearest the camera's line of sight and toggles it, remembering the lights it
 * switched off so a later call on the same light turns it back on. ToggleAimed gathers candidates,
 * scores those within 40 m and 10 degrees of the view direction, flips the winner and logs its
 * zone and area. Clear forgets the recorded lights without re-enabling them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using UnityEngine;


namespace WorldEventAnimControl;

// 카메라 시선 방향에 있는 맵 조명 하나를 끄거나 다시 켠다.
internal static class LightPicker
{
    private const float MAX_ANGLE = 10f; // 시선에서 10도 안
    private const float MAX_DIST = 40f;  // 40m 안

    private static readonly HashSet<IntPtr> s_offByMe = new();
    private static readonly List<LG_Light> s_offLights = new();

    public static void ToggleAimed(Transform cam)
    {
        try
        {
            var origin = cam.position;
            var fwd = cam.forward;
            LG_Light best = null;
            var bestScore = float.MaxValue;
            var bestAngle = 0f;
            var bestDist = 0f;

            // Lights switched off here go in first so they stay candidates for switching back on.
            // A light found in both sources simply appears twice, which does not change the pick.
            var lights = new List<LG_Light>(s_offLights);
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<LG_Light>()))
            {
                var l = o.TryCast<LG_Light>();
                if (l != null) lights.Add(l);
            }

            foreach (var l in lights)
            {
                if (l == null || l.Pointer == IntPtr.Zero) continue;
                var d = l.transform.position - origin;
                var dist = d.magnitude;
                if (dist < 0.3f || dist > MAX_DIST) continue;
                var angle = Vector3.Angle(fwd, d);
                if (angle > MAX_ANGLE) continue;
                // 점수가 낮을수록 좋다: 각도 1도당 2, 거리 1m당 0.15
                var score = angle * 2f + dist * 0.15f;
                // Lowest score wins. A light at 5 degrees and 20 m scores 10 + 3 = 13, while one
                // at 2 degrees and 35 m scores 4 + 5.25 = 9.25 and is chosen.
                if (score < bestScore) { bestScore = score; best = l; bestAngle = angle; bestDist = dist; }
            }

            if (best == null)
            {
                EntryPoint.L.LogInfo($"LIGHTPICK 바라보는 곳({MAX_ANGLE}도, {MAX_DIST}m 안)에 맵 조명 없음");
                return;
            }

            // The pointer set decides the direction. A light not recorded is switched off and
            // recorded. A recorded light is dropped from both collections, together with any null
            // entries, and switched on.
            var nowOff = !s_offByMe.Contains(best.Pointer);
            if (nowOff) { s_offByMe.Add(best.Pointer); s_offLights.Add(best); }
            else { s_offByMe.Remove(best.Pointer); s_offLights.RemoveAll(x => x == null || x.Pointer == best.Pointer); }
            best.SetEnabled(!nowOff);
            var pos = best.transform.position;
            var area = best.GetComponentInParent<LG_Area>();
            var zone = area?.m_zone != null ? $"ZONE {area.m_zone.Alias}" : "ZONE ?";
            EntryPoint.L.LogInfo($"LIGHTPICK {(nowOff ? "끔" : "켬")} {zone} {area?.name ?? "?"} '{best.gameObject.name}' pos {pos.x:F2},{pos.y:F2},{pos.z:F2} (각도 {bestAngle:F1}도, {bestDist:F1}m)");
        }
        catch (Exception e)
        {
            EntryPoint.L.LogError($"LIGHTPICK 실패: {e.Message}");
        }
    }

    public static void Clear()
    {
        s_offByMe.Clear();
        s_offLights.Clear();
    }
}
