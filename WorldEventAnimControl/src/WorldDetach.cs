/*
 * Reads a JSON rule file that sits beside the plugin assembly. For the active expedition's layout,
 * it finds named Animators under security doors or transforms at a path under zone areas. Each
 * match is reparented under its own pivot inside one holder GameObject, and the pivot copies the
 * old parent's world position, rotation and scale; if the object's pose still shifts past
 * tolerance, the move is undone. Setup first calls Clear, then schedules two checks that Tick
 * runs, sending back items that have drifted. Clear restores items and destroys the holder, and
 * Debug reports the state of each item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using GameData;
using HarmonyLib;
using LevelGeneration;
using UnityEngine;

namespace WorldEventAnimControl;

/// <summary>
/// 바꿀 물체의 Transform을 레벨 덩어리에서 빼서 우리 뿌리 아래로 옮깁니다.
/// 옮길 때는 받침점을 물체의 부모와 '자세까지' 같게 만들고(위치·회전·크기) 그 아래로 넣습니다. 자세가 어긋나면 옮기지 않고 그대로 둡니다.
/// </summary>
internal static class WorldDetach
{
    /// <summary>
    /// LevelLayout 0 matches every layout. Kind "DoorAnimator" uses Name, and "AreaPath" uses Zone
    /// and Path; Kind is compared case-insensitively, and Note is never read here.
    /// </summary>
    private sealed class Rule { public uint LevelLayout { get; set; }
        // AreaPath 규칙에서 Zone은 zone.Alias와 비교합니다
        public int Zone { get; set; } public string Kind { get; set; } = ""; public string Name { get; set; } = ""; public string Path { get; set; } = ""; public string Note { get; set; } = ""; }
    /// <summary>
    /// Enabled defaults to true, so a file that omits it still runs its rules.
    /// </summary>
    private sealed class Config { public bool Enabled { get; set; } = true; public List<Rule> Rules { get; set; } = new(); }

    /// <summary>
    /// One moved transform, with what PutBack needs to restore it and what Tick needs to judge
    /// drift.
    /// </summary>
    private sealed class Item
    {
        public Transform T;            // 덩어리에서 뺀 물체
        public Transform OldParent;    // 원래 부모
        /// <summary>
        /// Sibling index under OldParent, restored by PutBack so sibling order is kept.
        /// </summary>
        public int OldIndex;
        public string What;
        public Transform Pivot;        // 우리 뿌리 안의 받침점
        public Vector3 Pos0;           // 옮기기 전의 물체 자리와
        public Quaternion Rot0;        // 돌림
        public bool FixedPose;         // Animator가 붙은 물체(문): Tick에서 물체 자체의 움직임도 확인한다
    }

    /// <summary>
    /// Moved items in detach order. Tick walks this list backwards so RemoveAt never skips an
    /// entry.
    /// </summary>
    static readonly List<Item> s_items = new();

    /// <summary>
    /// Comments, trailing commas and any property-name casing are accepted, so a hand-edited file
    /// still parses.
    /// </summary>
    static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// If the assembly directory comes back null, "" is used and the path becomes relative.
    /// </summary>
    private static string ConfigPath => Path.Combine(
        Path.GetDirectoryName(typeof(WorldDetach).Assembly.Location) ?? "",
        "WorldEventAnimControl", "WorldDetach.json");

    /// <summary>
    /// 설정 파일의 규칙대로 이 레벨의 물체를 덩어리 밖으로 옮김.
    /// </summary>
    public static void Setup()
    {
        // Restores any earlier moves and drops the old holder before a new level's rules run, so
        // Setup can be called again.
        Clear();
        try
        {
            if (!File.Exists(ConfigPath)) return;
            var cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            var expedition = RundownManager.ActiveExpedition;
            if (cfg == null || !cfg.Enabled || expedition == null || Builder.CurrentFloor == null) return;
            uint layout = expedition.LevelLayoutData;
            // Native pointers of transforms already tried, so two rules or two areas that reach
            // the same transform handle it once.
            var seen = new HashSet<nint>();

            foreach (var r in cfg.Rules)
            {
                if (r == null) continue;
                if (r.LevelLayout != 0 && r.LevelLayout != layout) continue;
                int detached = 0;
                try
                {
                    if (string.Equals(r.Kind, "DoorAnimator", StringComparison.OrdinalIgnoreCase))
                    {
                        // This continue moves to the next rule and also skips the "nothing found"
                        // log at the end of the loop.
                        if (string.IsNullOrEmpty(r.Name)) continue;
                        foreach (var z in Builder.CurrentFloor.allZones)
                        {
                            var door = z?.m_sourceGate?.SpawnedDoor;
                            if (door == null) continue;
                            // Only security doors are searched; for other gate doors TryCast gives
                            // null.
                            var sec = door.TryCast<LG_SecurityDoor>();
                            if (sec == null) continue;
                            foreach (var a in sec.GetComponentsInChildren<Animator>(true))
                            {
                                // The name must match exactly, and inactive children are included.
                                if (a == null || a.gameObject.name != r.Name) continue;
                                if (Detach(a.transform, seen, $"ZONE {z.Alias} 문 '{r.Name}'"))
                                    detached++;
                            }
                        }
                    }
                    else if (string.Equals(r.Kind, "AreaPath", StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.IsNullOrEmpty(r.Path)) continue;
                        foreach (var z in Builder.CurrentFloor.allZones)
                        {
                            // Zone is compared with the zone's Alias, so a rule with Zone 0 only
                            // matches alias 0.
                            if (z == null || z.Alias != r.Zone || z.m_areas == null) continue;
                            foreach (var area in z.m_areas)
                            {
                                if (area == null) continue;
                                // Path is relative to the area root; a slash-separated path
                                // reaches nested children.
                                var t = area.transform.Find(r.Path);
                                if (t == null) continue;
                                if (Detach(t, seen, $"ZONE {z.Alias} '{r.Path}'")) detached++;
                            }
                        }
                    }
                    else { EntryPoint.L.LogWarning($"WORLDDETACH 모르는 Kind '{r.Kind}'"); continue; }
                }
                catch (Exception e)
                { EntryPoint.L.LogWarning($"WORLDDETACH 규칙 '{r.Kind}' {r.Name}{r.Path}' 실패: {e.Message}"); }

                if (detached == 0) EntryPoint.L.LogInfo($"WORLDDETACH 규칙 '{r.Kind}' {r.Name}{r.Path}': 이 레벨에 해당 물체 없음");
            }
            if (s_items.Count > 0)
            {
                // Two separate deadlines, 2 s and 8 s after setup, each cleared by Tick once it
                // fires.
                s_check1 = Time.time + 2f;      // 확인 시점을 각각 따로 남겨 둔다
                s_check2 = Time.time + 8f;
                EntryPoint.L.LogInfo($"WORLDDETACH {s_items.Count}개를 레벨 덩어리 밖으로 옮김 (우리 뿌리 '{s_holder.name}' 아래 {s_holder.transform.hierarchyCount}개 트랜스폼)");
            }
        }
        catch (Exception e) { EntryPoint.L.LogError($"WORLDDETACH 실패: {e.Message}"); }
    }

    /// <summary>
    /// Created by the first Detach call, so it is non-null whenever s_items has entries.
    /// </summary>
    static GameObject s_holder;

    static bool Detach(Transform t, HashSet<nint> seen, string what)
    {
        // A repeat pointer returns at once. A root-level transform is refused but still recorded
        // in seen.
        if (t == null || !seen.Add(t.Pointer)) return false;
        var oldParent = t.parent;
        if (oldParent == null) return false;

        if (s_holder == null) s_holder = new GameObject("BridetiaDetached");
        // Root name and tree size are taken before the move, for the log.
        int treeCount = t.root.hierarchyCount;
        string rootOldName = t.root.name;
        var pos0 = t.position;
        var rot0 = t.rotation;
        var oldScale = t.lossyScale;
        int oldIndex = t.GetSiblingIndex();
        // 자세 받침점: 원래 부모와 같은 위치·회전·크기로 만들고 그 아래로 넣는다
        var pivot = new GameObject("pivot_" + t.name).transform;
        pivot.SetParent(s_holder.transform, false);
        pivot.position = oldParent.position;
        pivot.rotation = oldParent.rotation;
        // lossyScale goes into localScale, which reproduces the old parent's world scale only
        // while the holder keeps the default transform it is created with.
        pivot.localScale = oldParent.lossyScale;
        // With worldPositionStays false, t keeps its local values, so its world pose matches only
        // when the pivot reproduces the parent. A skewed parent scale can't be copied exactly,
        // which the check below catches.
        t.SetParent(pivot, false);
        var it = new Item {
            T = t, OldParent = oldParent, OldIndex = oldIndex, What = what, Pivot = pivot, Pos0 = pos0, Rot0 = rot0
            , FixedPose = t.GetComponent<Animator>() != null
        };
        float dm = (t.position - pos0).magnitude, dr = Quaternion.Angle(rot0, t.rotation), ds = (t.lossyScale - oldScale).magnitude;
        // Tolerances are 5 mm, 0.2 degrees and 0.005 in scale. A 0.003 m shift is accepted; a
        // 0.006 m shift undoes the move.
        if (dm > 0.005f || dr > 0.2f || ds > 0.005f)
        {
            t.SetParent(oldParent, false);
            t.SetSiblingIndex(oldIndex);
            // Destroy is deferred to the end of the frame, after t has already left the pivot.
            UnityEngine.Object.Destroy(pivot.gameObject);
            EntryPoint.L.LogWarning($"WORLDDETACH {what}: 받침점으로 옮기면 자세가 어긋남 ({dm:F4} m / {dr:F3} 도 / 크기 {ds:F4}) -> 그대로 둠");
            return false;
        }
        s_items.Add(it);
        // The minus one leaves t itself out of its descendant count.
        EntryPoint.L.LogInfo($"WORLDDETACH {what}: '{rootOldName}'({treeCount}) 에서 떼어냄, 하위 {t.GetComponentsInChildren<Transform>(true).Length - 1}개, 위치 ({pos0.x:F2},{pos0.y:F2},{pos0.z:F2}) 어긋남 {dm:F4} m / {dr:F3} 도");
        return true;
    }

    static void PutBack(Item it)
    {
        // When the object is already destroyed, its pivot is left to go away with the holder.
        if (it.T == null) return;
        if (it.OldParent != null)
        {
            it.T.SetParent(it.OldParent, false);
            // A failing SetSiblingIndex is ignored so the pivot is still destroyed.
            try { it.T.SetSiblingIndex(it.OldIndex); } catch {}
        }
        if (it.Pivot != null) UnityEngine.Object.Destroy(it.Pivot.gameObject);
    }

    // 옮긴 뒤 자리를 확인할 두 시점
    static float s_check1, s_check2;

    /// <summary>확인 시점에만 자리가 달라진 것을 찾아 원래 부모 아래로 되돌림.</summary>
    internal static void Tick()
    {
        // Both deadlines at zero means the checks are done or were never scheduled.
        if (s_items.Count == 0 || (s_check1 <= 0f && s_check2 <= 0f)) return;
        float now = Time.time;
        if (!((s_check1 > 0f && now >= s_check1) || (s_check2 > 0f && now >= s_check2)))
            return;
        // One deadline is cleared per call. If both are due on the same frame, s_check1 is handled
        // now and s_check2 on the next Tick.
        if (s_check1 > 0f && now >= s_check1) s_check1 = 0f; else s_check2 = 0f;
        try
        {
            for (int i = s_items.Count - 1; i >= 0; i--)
            {
                var it = s_items[i];
                if (it.T == null) continue;
                float dm = (it.T.position - it.Pos0).magnitude;
                // The pivot never moves after Detach, so dp measures how far the old parent has
                // moved. For example, a parent that moved 0.02 m gives dp 0.02, which is over
                // 0.01, so the item is put back.
                float dp = (it.OldParent != null && it.Pivot != null) ? (it.Pivot.position - it.OldParent.position).magnitude : 0f;
                // Objects carrying an Animator are also checked on their own position, with a 5 cm
                // tolerance.
                if (dp > 0.01f || (it.FixedPose && dm > 0.05f))          // 받침점이 원래 부모와 어긋났거나, Animator가 붙은 물체(문)가 밀려남
                {
                    EntryPoint.L.LogWarning($"WORLDDETACH {it.What}: 옮긴 뒤 자리가 달라짐 (물체 {dm:F3} m, 받침점 {dp:F3} m) -> 원래 부모 아래로 되돌림");
                    PutBack(it);
                    s_items.RemoveAt(i);
                }
            }
            // Logged once, after the second deadline has fired.
            if (s_check1 <= 0f && s_check2 <= 0f)
                EntryPoint.L.LogInfo($"WORLDDETACH 확인 끝: {s_items.Count}개가 제자리에 있음");
        }
        catch (Exception e) { EntryPoint.L.LogWarning($"WORLDDETACH 확인 실패: {e.Message}"); }
    }

    public static void Clear()
    {
        try
        {
            int back = 0, gone = 0;
            foreach (var it in s_items)
            {
                if (it.T == null) { gone++; continue; }
                // Items whose old parent is gone stay under their pivot and are destroyed along
                // with the holder below.
                if (it.OldParent == null) continue;   // 원래 부모가 이미 없음
                try { PutBack(it); back++; } catch { }
            }
            if (s_items.Count > 0) EntryPoint.L.LogInfo($"WORLDDETACH 정리: {back}개 원래 자리로, {gone}개는 이미 없음, 나머지는 우리 뿌리와 함께 지움");
            s_items.Clear();
            s_check1 = s_check2 = 0f;
            if (s_holder != null) { UnityEngine.Object.Destroy(s_holder); s_holder = null; }
        }
        catch (Exception e) { EntryPoint.L.LogWarning($"WORLDDETACH 정리 실패: {e.Message}"); s_items.Clear(); s_holder = null; }
    }

    /// <summary>
    /// One summary line, then one line per item with counts of enabled and active renderers and
    /// colliders, drift since the move, Animator state and whether the old parent still exists.
    /// </summary>
    internal static List<string> Debug()
    {
        var res = new List<string>();
        res.Add($"DETACH {s_items.Count} items, holder {(s_holder != null ? s_holder.transform.hierarchyCount.ToString() : "none")}");
        foreach (var it in s_items)
        {
            if (it.T == null) { res.Add($"DETACH {it.What}: destroyed"); continue; }
            int render = 0, renderOn = 0, col = 0, colOn = 0;
            foreach (var r in it.T.GetComponentsInChildren<Renderer>(true)) { if (r == null) continue; render++; if (r.enabled && r.gameObject.activeInHierarchy) renderOn++; }
            foreach (var c in it.T.GetComponentsInChildren<Collider>(true)) { if (c == null) continue; col++; if (c.enabled && c.gameObject.activeInHierarchy) colOn++; }
            var p = it.T.position;
            var anim = it.T.GetComponent<Animator>();
            res.Add($"DETACH {it.What}: root '{it.T.root.name}' active {it.T.gameObject.activeInHierarchy} pos ({p.x:F2},{p.y:F2},{p.z:F2}) drift {(p - it.Pos0).magnitude:F4} m / {Quaternion.Angle(it.Rot0, it.T.rotation):F2} deg, renderers on {renderOn}/{render} colliders on {colOn}/{col}{(anim != null ? " animator " + (anim.enabled ? "on" : "OFF") : "")} old parent {(it.OldParent != null ? "alive" : "gone")}");
        }
        return res;
    }
}
