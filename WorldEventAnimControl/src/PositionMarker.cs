/*
 * On F8 each frame, either toggles the aimed object or logs what the camera is aiming at. Shift+F8
 * passes the camera transform to LightPicker.ToggleAimed and stops there. Plain F8 raycasts up to
 * 50 m, ignoring triggers. It logs the hit point, normal, collider type, layer, renderer counts
 * and hierarchy path. It then separately lists every enabled renderer whose bounds the aim line
 * crosses within 14 m, nearest first.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Attributes;
using UnityEngine;

namespace WorldEventAnimControl;

/// <summary>
/// F8: 조준선이 가리키는 지점(최대 50 m, 트리거 제외) 세계 좌표 + 법선과 대상 구성,
/// 그리고 조준선이 지나는 그려지는 물체들을 로그로 남긴다.
/// </summary>
internal class PositionMarker : MonoBehaviour
{
    public PositionMarker(System.IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        if (!Input.GetKeyDown(KeyCode.F8)) return;
        var cam = Camera.main;
        if (cam == null) return;
        // Shift+F8 = 조준한 물체 토글
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
        { LightPicker.ToggleAimed(cam.transform); return; }
        Transform t = cam.transform;
        string hit = "none";
        // Starts 0.5 m ahead of the camera and hits every layer (~0). ray.distance therefore
        // excludes that offset, which is why 0.5 is added back when logging.
        if (Physics.Raycast(t.position + t.forward * 0.5f, t.forward, out RaycastHit ray, 50f, ~0, QueryTriggerInteraction.Ignore))
        {
            hit = $"{ray.point.x:F3},{ray.point.y:F3},{ray.point.z:F3} normal {ray.normal.x:F2},{ray.normal.y:F2},{ray.normal.z:F2}";
            try
            {
                // 대상(parent 단위) 렌더러 수와 경로 진단
                var c = ray.collider;
                // Counts renderers from the collider's parent so that sibling parts of the same
                // object are included. A root collider uses itself.
                var tr = c.transform.parent != null ? c.transform.parent : c.transform;
                int rTot = 0, rAct = 0;
                // Passing true includes inactive children, so rTot counts all renderers while rAct
                // counts only enabled ones active in the hierarchy.
                foreach (var rr in tr.GetComponentsInChildren<Renderer>(true))
                {
                    rTot++;
                    if (rr.enabled && rr.gameObject.activeInHierarchy) rAct++;
                }
                var names = new System.Collections.Generic.List<string>();
                int guard = 0;
                // Collects at most eight names from the collider upward, then reverses them to
                // read root-first. Deeper hierarchies lose their topmost names.
                for (Transform p = c.transform; p != null && guard < 8; p = p.parent, guard++) names.Add(p.name);
                names.Reverse();
                hit += $" dist {ray.distance + 0.5f:F2} col {c.GetIl2CppType().Name} layer {c.gameObject.layer} rend {rAct}/{rTot} path {string.Join("/", names)}";
            }
            catch { }
        }
        EntryPoint.L.LogInfo($"POSMARK cam {t.position.x:F3},{t.position.y:F3},{t.position.z:F3} yaw {t.eulerAngles.y:F1} pitch {t.eulerAngles.x:F1} hit {hit}");

        // 조준선이 14 m 안에서 지나는 그려지는 렌더러 전부 — 가까운 순
        try
        {
            // This ray starts at the camera itself, without the 0.5 m offset used by the raycast
            // above.
            var aim = new Ray(t.position, t.forward);
            var hits = new System.Collections.Generic.List<(float dist, string desc)>();
            foreach (var o in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<Renderer>()))
            {
                var r = o.TryCast<Renderer>();
                if (r == null || !r.enabled || r.forceRenderingOff) continue;
                var b = r.bounds;
                // Tests world-space bounding boxes, so a renderer can be listed even when its
                // actual mesh does not touch the aim line.
                if (!b.IntersectRay(aim, out float dist) || dist > 14f) continue;
                // Negative intersection distances are shown as 0.
                if (dist < 0f) dist = 0f;
                var names = new System.Collections.Generic.List<string>();
                int guard = 0;
                for (Transform p = r.transform; p != null && guard < 6; p = p.parent, guard++) names.Add(p.name);
                names.Reverse();
                string mesh = "-", mat = "-";
                // A failed lookup leaves "-" in place instead of dropping the renderer.
                try { var mf = r.GetComponent<MeshFilter>(); if (mf != null && mf.sharedMesh != null) mesh = mf.sharedMesh.name; } catch { }
                try { var m = r.sharedMaterial; if (m != null) mat = m.name + " [" + (m.shader != null ? m.shader.name : "?") + "]"; } catch { }
                var sz = b.size;
                hits.Add((dist, $"{dist:F1} m | {r.GetIl2CppType().Name} layer {r.gameObject.layer} shadow {r.shadowCastingMode} | size {sz.x:F1}x{sz.y:F1}x{sz.z:F1} | mesh {mesh} | mat {mat} | {string.Join("/", names)}"));
            }
            // Sorts ascending by distance. The header reports the total count, but only the
            // nearest 30 are printed.
            hits.Sort((a, c) => a.dist.CompareTo(c.dist));
            EntryPoint.L.LogInfo($"POSDRAW 조준선이 지나는 그려지는 물체 {hits.Count}개 (14 m 안, 가까운 순, 최대 30개):");
            for (int i = 0; i < hits.Count && i < 30; i++) EntryPoint.L.LogInfo("POSDRAW  " + hits[i].desc);
        }
        catch (Exception e) { EntryPoint.L.LogWarning($"POSDRAW 실패: {e.Message}"); }
    }
}
