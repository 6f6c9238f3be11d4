/*
 * Runs three level-side behaviours: a per-frame component that calls SirenProp.Tick between
 * Prof.Now and Prof.Add, a Harmony prefix that sweeps "(Clone)" children from unbuilt prefab
 * spawners, and SpinProps, which rotates tagged transforms in Warren geomorphs. SpinProps keeps
 * one static list that Setup refills after Clear and Tick reads every frame. Tick does nothing
 * until Setup has found items, and a failure inside it empties the list until the next Setup.
 */
using Agents;
using BepInEx;
using BepInEx.Logging;
using GameData;
using HarmonyLib;
using LevelGeneration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Video;

namespace WorldEventAnimControl;

internal class SirenPropTicker : MonoBehaviour
{
    public SirenPropTicker(IntPtr ptr) : base(ptr) { }
    private void Update() { var t = Prof.Now(); SirenProp.Tick(); Prof.Add("SirenProp", t); }
}

/// <summary>
/// Priority.First places this prefix ahead of other prefixes on the same method.
/// </summary>
[HarmonyPatch(typeof(LG_Area), nameof(LG_Area.Setup))]
internal static class SpawnerPreviewCleanup
{
    // 스포너 아래에 남은 `(Clone)` 미리보기 오브젝트를 LG_Area.Setup보다 **앞서** 지운다 —
    // 같은 Setup에서 스포너가 다시 만들어지니.
    // 이미 조각이 만들어진(m_isBuilt) 스포너는 건드리지 않는다.
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Prefix(LG_Area __instance)
    {
        if (__instance == null) return;
        try
        {
            int removed = 0, kept = 0;
            foreach (var sp in __instance.GetComponentsInChildren<LG_PrefabSpawner>(true))
            {
                if (sp == null) continue;
                if (sp.m_isBuilt) { kept++; continue; }
                var st = sp.transform;
                // Walking from the last index down keeps indices valid while DestroyImmediate
                // removes children; only direct children are examined.
                for (int i = st.childCount - 1; i >= 0; i--)
                {
                    var c = st.GetChild(i);
                    if (c.name.EndsWith("(Clone)", StringComparison.Ordinal))
                    {
                        UnityEngine.Object.DestroyImmediate(c.gameObject);
                        removed++;
                    }
                }
            }
            if (kept > 0 && removed == 0) EntryPoint.L.LogDebug($"SpawnerPreviewCleanup: '{__instance.name}' 이미 생성된 스포너 {kept}개 - 건너뜀");
            if (removed > 0)
            {
                // Names the enclosing geomorph without its "(Clone)" suffix, or "?" when there is
                // none.
                string geom = __instance.GetComponentInParent<LG_Geomorph>()?.name.Replace("(Clone)", "") ?? "?";
                EntryPoint.L.LogWarning($"SpawnerPreviewCleanup: '{geom}/{__instance.name}' 스포너 미리보기 오브젝트 {removed}개 제거");
            }
        }
        catch (Exception e) { EntryPoint.L.LogError($"SpawnerPreviewCleanup 실패: {e.Message}"); }
    }
}

// ── 돌아가는 오브젝트 (WarrenSpin) ──
// "_Warren" 지오모프 안에서 이름이 `WarrenSpin_<y|x|z>_<초당 각도>[ ...]` 인 트랜스폼을
//   지정한 축으로 계속 돌린다. 카메라에서 MaxDist 안에 있을 때만 돌림.
internal static class SpinProps
{
    /// <summary>
    /// Each frame sets the rotation to Base times a fresh spin, so turns never accumulate; Near
    /// starts true so items spin before the first distance check.
    /// </summary>
    private class Item { public Transform? T; public Vector3 Axis; public float Speed; public Quaternion Base; public bool Near; }
    private static readonly List<SpinProps.Item> s_items = new();
    public const float MaxDist = 80f;       // 이 거리 안에 있을 때만 돌림
    private static float s_nextCheck;       // 거리 판정은 0.5초마다만

    public static void Clear()
    {
        s_items.Clear();
        s_nextCheck = 0f;
    }

    // 레벨의 지오모프에서 WarrenSpin 트랜스폼과 처음 회전을 모은다.
    public static void Setup()
    {
        Clear();
        try
        {
            foreach (var g in LevelObjects.Geomorphs())
            {
                if (g == null || !g.gameObject.name.Contains("_Warren")) continue;
                foreach (var t in g.GetComponentsInChildren<Transform>(true))
                {
                    if (t == null || !(t.name?.StartsWith("WarrenSpin_") ?? false)) continue;
                    // For "WarrenSpin_y_45 fan" the parts are WarrenSpin, y and "45 fan"; any axis
                    // text other than y or z falls back to x.
                    var p = t.name!.Split('_');
                    if (p.Length < 3) continue;
                    var axis = p[1] == "y" ? Vector3.up : p[1] == "z" ? Vector3.forward : Vector3.right;
                    // Only the text before the first space is parsed, so "45 fan" yields 45; a
                    // negative speed turns the other way.
                    string sv = p[2]; int sp = sv.IndexOf(' '); if (sp > 0) sv = sv.Substring(0, sp);
                    if (!float.TryParse(sv, NumberStyles.Float, CultureInfo.InvariantCulture, out float spd)) continue;
                    s_items.Add(new SpinProps.Item { T = t, Axis = axis, Speed = spd, Base = t.localRotation, Near = true });
                }
            }
            if (s_items.Count > 0) EntryPoint.L.LogInfo($"SPIN 돌아가는 오브젝트 {s_items.Count}개 (WarrenSpin_*)");
        }
        catch (Exception e) { EntryPoint.L.LogWarning("SPIN 준비 실패: " + e.Message); }
    }

    public static void Tick()
    {
        if (s_items.Count == 0) return;
        try
        {
            float now = Time.time;
            if (now >= s_nextCheck)
            {
                s_nextCheck = now + 0.5f;
                var cam = Camera.main;
                // Without a main camera the Near flags keep their previous values.
                if (cam != null)
                {
                    var c = cam.transform.position;
                    // Squared distances avoid a square root: within 80 units means below 6400.
                    foreach (var it in s_items) if (it.T != null) it.Near = (it.T.position - c).sqrMagnitude < (MaxDist * MaxDist);
                }
            }
            foreach (var it in s_items)
                if (it.Near && it.T != null) it.T.localRotation = it.Base * Quaternion.AngleAxis((now * it.Speed) % 360f, it.Axis);
        }
        catch (Exception e) { EntryPoint.L.LogWarning("SPIN 실패: " + e.Message); s_items.Clear(); }
    }

}
