/*
 * Keeps the original sensor renderers under this object disabled. It spares the added checkpoint
 * subtree, text meshes when they are kept, and the Zone renderer when it is kept. Setup records
 * what to keep and hides at once; SetKeep supplies the checkpoint root once it has been attached.
 * LateUpdate rebuilds the list every second to catch renderers added later, and disables the list
 * every frame, so anything re-enabled elsewhere is switched off again.
 */
using System.Collections.Generic;
using ExtraObjectiveSetup.Utils;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;

namespace CheckpointSensorVisual
{
    /// <summary>
    /// 원본 EOS 센서 렌더러를 숨김. 우리가 붙인 체크포인트(keep)와,
    /// 설정에 따라 텍스트와 Zone 원판은 숨기지 않는다.
    /// </summary>
    public class HideOriginalVisual : MonoBehaviour
    {
        private const float RESCAN_INTERVAL = 1f;
        private const float DEBUG_DUMP_DELAY = 10f; // 로드 직후는 본 메시 그룹 등이 뒤늦게 붙는 경우가 있어 한 번 더 덤프
        /// <summary>
        /// Shared by all instances, so only the first sensor that reaches SetKeep with dumping on
        /// logs its renderers.
        /// </summary>
        private static bool s_debugDumped;

        private readonly List<Renderer> m_renderers = new();
        private Transform m_keep;
        private bool m_keepText;
        private Renderer m_keepZone;
        private float m_nextRescan;
        private float m_debugDumpAt = -1f;

        static HideOriginalVisual() => ClassInjector.RegisterTypeInIl2Cpp<HideOriginalVisual>();

        public HideOriginalVisual(IntPtr ptr) : base(ptr)
        {
        }

        internal void Setup(bool keepText, bool keepZone)
        {
            m_keepText = keepText;
            // The Zone is looked up under the first child, so the object needs at least one child
            // when Setup runs.
            m_keepZone = keepZone ? FindZoneRenderer(transform.GetChild(0)) : null;
            Rescan();
            Hide();
        }

        internal void SetKeep(Transform keep)
        {
            m_keep = keep;
            // Setup's scan ran without a keep root, so renderers under it may already have been
            // listed and disabled. Rescanning drops them from the list but does not turn them back
            // on.
            Rescan();

            // 비교용: 원본 EOS 그룹이 뭔지 확인하려고 한 번 남김
            if (EntryPoint.DumpHierarchy.Value && !s_debugDumped)
            {
                s_debugDumped = true;
                DumpRenderers("at setup");
                m_debugDumpAt = Time.time + DEBUG_DUMP_DELAY;
            }
        }

        private void Rescan()
        {
            m_renderers.Clear();
            // Includes inactive children, so objects that become active later are already on the
            // list.
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (m_keep != null && r.transform.IsChildOf(m_keep))
                {
                    continue; // 우리가 붙인 체크포인트 — 건드리지 않음
                }

                if (m_keepText && r.GetComponent<TextMeshPro>() != null)
                {
                    continue; // 텍스트는 남김
                }

                if (m_keepZone != null && r == m_keepZone)
                {
                    continue;
                }

                m_renderers.Add(r);
            }
        }

        internal static Renderer FindZoneRenderer(Transform gfxParent)
        {
            // Finds only a direct child named Zone, not a deeper descendant.
            var zone = gfxParent.Find("Zone");
            return zone != null ? zone.GetComponent<Renderer>() : null;
        }

        private void LateUpdate()
        {
            if (Time.time >= m_nextRescan)
            {
                m_nextRescan = Time.time + RESCAN_INTERVAL;
                Rescan();
            }

            // One extra dump, fired once after the delay, then disarmed by resetting the time to
            // −1.
            if (m_debugDumpAt > 0f && Time.time >= m_debugDumpAt)
            {
                m_debugDumpAt = -1f;
                DumpRenderers($"after {DEBUG_DUMP_DELAY}s");
            }

            Hide();
        }

        private void Hide()
        {
            // Iterates backwards so that destroyed renderers can be removed in place.
            for (var i = m_renderers.Count - 1; i >= 0; i--)
            {
                var r = m_renderers[i];
                if (r == null)
                {
                    m_renderers.RemoveAt(i);
                    continue;
                }

                if (r.enabled)
                {
                    r.enabled = false;
                }
            }
        }

        /// <summary>
        /// 비교용: 센서 아래의 모든 렌더러(원본 EOS 그룹 + 우리가 붙인 체크포인트)를 한 번 남김.
        /// </summary>
        private void DumpRenderers(string when)
        {
            var sb = new System.Text.StringBuilder($"CheckpointSensorVisual: renderers on sensor {transform.position} ({when})\n");
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                var path = r.name;
                // Builds a path relative to this sensor, such as parent/child/renderer, stopping
                // before this transform.
                for (var t = r.transform.parent; t != null && t != transform; t = t.parent)
                {
                    path = t.name + "/" + path;
                }

                var isKeep = m_keep != null && r.transform.IsChildOf(m_keep);
                var mat = r.sharedMaterial;
                sb.Append($"  {(isKeep ? "[checkpoint]" : "[original]  ")} {path}  type={r.GetIl2CppType().Name} enabled={r.enabled} active={r.gameObject.activeInHierarchy} shader={(mat != null && mat.shader != null ? mat.shader.name : "-")}\n");
            }

            EOSLogger.Log(sb.ToString().TrimEnd());
        }
    }
}
