/*
 * Shrinks and grows a sensor's added visual according to the local player's distance and line of
 * sight, instead of switching it off abruptly. Setup stores the scale target, the renderers and
 * each text's base colour, then snaps the progress value m_t to its starting state. While in a
 * level, LateUpdate calls Evaluate at most every 0.1 s to choose the target state. Every frame it
 * moves m_t toward 0 or 1. Apply turns m_t into renderer enable state, a scale curve and text
 * alpha, and skips the work when m_t has not changed.
 */
using ExtraObjectiveSetup.Utils;
using Il2CppInterop.Runtime.Injection;
using Player;
using UnityEngine;

namespace CheckpointSensorVisual
{
    /// <summary>
    /// 히트박스 센서도 동일하게: 플레이어와 가장 가까운 지점이 표시 거리 이내면 보이고,
    /// 센서가 가운데 있느냐가 아니라 "내 주변에 들어왔나"로 판단한다.
    /// 레이캐스트(벽·사물 가림)는 Raycast/Both 모드에서 같이 쓴다.
    /// 안 보일 때는 그냥 숨기지 않고 부드럽게 수축한다.
    /// </summary>
    public class CullingVisibility : MonoBehaviour
    {
        private const float CHECK_INTERVAL = 0.1f;
        /// <summary>
        /// Extra metres allowed once the sensor is already visible, so a player standing at the
        /// edge does not make it flicker: with show distance 10 it appears at a surface distance of
        /// 10 m or less and hides only beyond 11 m.
        /// </summary>
        private const float HIDE_HYSTERESIS = 1f;
    // 레이는 가슴 높이(발밑 0.3m)나 센서 안 찌르고 비껴가게 머리 위 1.2m 쪽도 쏜다.
    private const float SAMPLE_HEIGHT = 0.3f;
        private const float SAMPLE_HEIGHT_TOP = 1.2f;
        /// <summary>
        /// A ray that stops within 0.25 m of its sample point still counts as reaching it.
        /// </summary>
        private const float HIT_TOLERANCE = 0.25f;
        /// <summary>
        /// Each ring direction adds one mid and one top sample, so a check casts at most 2 + 8 × 2
        /// = 18 rays.
        /// </summary>
        private const int RING_SAMPLES = 8;
        // 가림이 이 시간 이상 지속돼야 숨김 — 몸을 잠깐 숙이거나 달리다 흔들림 흡수
        private const float OCCLUDE_HIDE_DELAY = 0.4f;
        private const float TRANSITION_TIME = 0.35f; // 전체 크기 연출 시간
        private const float DEBUG_LOG_INTERVAL = 5f; // DumpHierarchy 켜져 있을 때 거리 로그 간격

        private readonly System.Collections.Generic.List<Renderer> m_renderers = new();
        private readonly System.Collections.Generic.List<TMPro.TextMeshPro> m_texts = new();
        private readonly System.Collections.Generic.List<Color> m_textBaseColors = new();
        /// <summary>
        /// Buffer reused by every IsOccluded call; its size must follow RING_SAMPLES.
        /// </summary>
        private readonly Vector3[] m_samples = new Vector3[2 + RING_SAMPLES * 2];
        private Transform m_scaleTarget;
        private Vector3 m_baseScale = Vector3.one;
        private float m_radius = 1f;
        private float m_showDistance = 10f;
        private float m_nextCheck;
        /// <summary>
        /// Time.time when the current occlusion began, or -1 while nothing blocks the view.
        /// </summary>
        private float m_occludedSince = -1f;
        private float m_nextDebugLog;
        private bool m_targetVisible;
        private float m_t; // 0 = 수축/오프라인, 1 = 펼쳐짐
        /// <summary>
        /// Last m_t written to the scene; the -1 start makes the first Apply always write scale and
        /// colours.
        /// </summary>
        private float m_appliedT = -1f;
        private bool m_lastClose;
        private bool m_lastOccluded;
        private Vector3 m_startPos;
        private bool m_zoneLogged;

        /// <summary>
        /// Registers the managed type with Il2Cpp so it can be added as a component; the IntPtr
        /// constructor wraps native instances.
        /// </summary>
        static CullingVisibility() => ClassInjector.RegisterTypeInIl2Cpp<CullingVisibility>();

        public CullingVisibility(IntPtr ptr) : base(ptr)
        {
        }

        internal void Setup(Transform scaleTarget, System.Collections.Generic.List<Renderer> renderers,
            System.Collections.Generic.List<TMPro.TextMeshPro> texts, float radius, float showDistance)
        {
            m_scaleTarget = scaleTarget;
            // Apply scales relative to this value, so it has to be read while the target is at its
            // full size.
            m_baseScale = scaleTarget.localScale;
            m_startPos = transform.position;
            m_renderers.Clear();
            // Null entries are dropped here, so later loops only meet objects destroyed after
            // setup.
            foreach (var r in renderers)
            {
                if (r != null)
                {
                    m_renderers.Add(r);
                }
            }

            m_texts.Clear();
            m_textBaseColors.Clear();
            foreach (var tmp in texts)
            {
                if (tmp == null)
                {
                    continue;
                }

                m_texts.Add(tmp);
                // Kept index-aligned with m_texts so that Apply can rebuild each text's colour
                // from its own base alpha.
                m_textBaseColors.Add(tmp.color);
            }

            // Radius is floored at 0.1 and show distance at 0.5 m, so tiny or zero inputs still
            // give a usable range.
            m_radius = Mathf.Max(CHECK_INTERVAL, radius);
            m_showDistance = Mathf.Max(0.5f, showDistance);
            // Always mode starts fully expanded; the other modes start collapsed and wait for the
            // first Evaluate.
            m_targetVisible = EntryPoint.Visibility.Value == VisibilityMode.Always;
            m_t = m_targetVisible ? 1f : 0f;
            Apply();
        }

        private void LateUpdate()
        {
            // Outside a level no check runs, so the last target state is kept and the transition
            // simply finishes.
            if (GameStateManager.CurrentStateName == eGameStateName.InLevel && Time.time >= m_nextCheck)
            {
                m_nextCheck = Time.time + CHECK_INTERVAL;
                Evaluate();
            }

            // 켜짐·꺼짐 모두 막 바뀌는 순간부터 부드럽게 연출
            var goal = m_targetVisible ? 1f : 0f;
            // The step makes a full 0→1 run take TRANSITION_TIME; at 60 fps each frame moves about
            // 0.0167 / 0.35 ≈ 0.048.
            m_t = Mathf.MoveTowards(m_t, goal, Time.deltaTime / TRANSITION_TIME);
            Apply();
        }

        private void Evaluate()
        {
            // 진단: 센서 자식 구조와 각 재질을 한 번 덤프해서 ZoneAlpha/접근법을 정하기 위한 근거를 만든다
            if (EntryPoint.DumpHierarchy.Value)
            {
                // Diagnostic only; the true argument includes inactive children in the search.
                var zoneRenderer = GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (zoneRenderer != null)
                {
                    MaterialProbe.DumpOnce(zoneRenderer);
                }

                if (!m_zoneLogged)
                {
                    m_zoneLogged = true;
                    EOSLogger.Log($"CheckpointSensorVisual: sensor at {m_startPos} r={m_radius} zone={CheckpointVisual.DescribeZone(m_startPos)}");
                }
            }

            var mode = EntryPoint.Visibility.Value;
            if (mode == VisibilityMode.Always)
            {
                // Always mode never raycasts or measures distance.
                m_targetVisible = true;
                return;
            }

            var player = PlayerManager.GetLocalPlayerAgent();
            if (player == null)
            {
                return; // 오프라인 상태 유지
            }

            // Both mode sets both flags, so the sensor must be near and also unblocked.
            var useProximity = mode == VisibilityMode.Proximity || mode == VisibilityMode.Both;
            var useRaycast = mode == VisibilityMode.Raycast || mode == VisibilityMode.Both;

            // 히트박스 센서와 동일: 플레이어에서 가장 가까운 지점이 표시 거리 이내면 보임
            var dist = Vector3.Distance(player.Position, transform.position);
            // Measured to the sensor's edge rather than its centre: a player 12 m from the centre
            // of a sensor with radius 3 is 9 m away and visible with show distance 10.
            var surfaceDist = Mathf.Max(0f, dist - m_radius);
            var limit = m_targetVisible ? m_showDistance + HIDE_HYSTERESIS : m_showDistance;
            // Without proximity the sensor counts as always close, so only the raycast decides.
            m_lastClose = !useProximity || surfaceDist <= limit;

            var wantHide = false;
            // Rays are cast only when the player is close enough; otherwise the occlusion timer
            // resets, so returning later starts a fresh delay.
            if (useRaycast && m_lastClose)
            {
                m_lastOccluded = IsOccluded(GetCameraPos(player));
                if (m_lastOccluded)
                {
                    if (m_occludedSince < 0f)
                    {
                        m_occludedSince = Time.time;
                    }

                    // Occlusion first seen at t = 5.0 hides the sensor only from the first check
                    // at t ≥ 5.4; a single clear check in between resets the timer.
                    wantHide = Time.time - m_occludedSince >= OCCLUDE_HIDE_DELAY;
                }
                else
                {
                    m_occludedSince = -1f;
                }
            }
            else
            {
                m_lastOccluded = false;
                m_occludedSince = -1f;
            }

            m_targetVisible = m_lastClose && !wantHide;

            if (EntryPoint.DumpHierarchy.Value && Time.time >= m_nextDebugLog)
            {
                m_nextDebugLog = Time.time + DEBUG_LOG_INTERVAL;
                // Logs only nearby sensors, to limit output when many sensors exist.
                if (dist < 40f)
                {
                    EOSLogger.Log($"CheckpointSensorVisual: vis {transform.position} dist={dist:F1} limit={m_showDistance:F1} close={m_lastClose} occluded={m_lastOccluded} => target={m_targetVisible} t={m_t:F2}");
                }
            }
        }

        private void Apply()
        {
            // Below 0.001 the visual counts as collapsed and its renderers are turned off.
            var active = m_t > 0.001f;
            // While inactive, renderers are forced off on every call; while active, they are
            // touched only when m_t moved.
            if (!active || Mathf.Abs(m_t - m_appliedT) > 0.0001f)
            {
                SetRenderers(active);
            }

            // An unchanged m_t leaves scale and colours as they are.
            if (Mathf.Abs(m_t - m_appliedT) <= 0.0001f)
            {
                return;
            }

            m_appliedT = m_t;

            // 모양·크기: 키울 때는 쫀득하게 튀어나오고 줄일 때는 부드럽게 수축
            var scale = m_targetVisible ? EaseOutBack(m_t) : Smooth(m_t);
            if (m_scaleTarget != null)
            {
                m_scaleTarget.localScale = m_baseScale * Mathf.Max(0.0001f, scale);
            }

            // 텍스트 알파는 모양과 별개로 부드럽게 드러난다
            var alpha = Smooth(m_t);
            for (var i = 0; i < m_texts.Count; i++)
            {
                var tmp = m_texts[i];
                if (tmp == null)
                {
                    continue;
                }

                // Alpha is derived from the stored base colour each time, not from the current
                // colour, so repeated fades do not compound.
                var col = m_textBaseColors[i];
                col.a *= alpha;
                tmp.color = col;
            }
        }

        /// <summary>
        /// Smoothstep: gives 0 at 0, 0.5 at 0.5 and 1 at 1, with flat slopes at both ends.
        /// </summary>
        private static float Smooth(float x) => x * x * (3f - 2f * x);

        /// <summary>
        /// Returns 0 at x = 0 (1 − 2.2 + 1.2) and 1 at x = 1, and overshoots in between: at x =
        /// 0.7, a = −0.3 gives 1 − 0.0594 + 0.108 ≈ 1.049.
        /// </summary>
        private static float EaseOutBack(float x)
        {
            const float c1 = 1.2f;
            const float c3 = c1 + 1f;
            var a = x - 1f;
            return 1f + c3 * a * a * a + c1 * a * a;
        }

        /// <summary>
        /// Prefers the first-person camera position and falls back to the eye position when the
        /// camera is null or reading it throws.
        /// </summary>
        private static Vector3 GetCameraPos(PlayerAgent player)
        {
            try
            {
                var fps = player.FPSCamera;
                if (fps != null)
                {
                    return fps.Position;
                }
            }
            catch
            {
            }

            return player.EyePosition;
        }

        /// <summary>
        /// 가슴 높이·머리 위·둘레 링 여러 방향으로 레이를 쏴서 센서에 닿는 광선이 하나도 없으면 가림.
        /// 중심 한 줄만 쏘면 얇은 사물(난간 등)에 센서 일부만 가려져도 판단이 틀어진다.
        /// 막힌 대상이 센서 자신의 콜라이더면 가림으로 치지 않는다.
        /// </summary>
        private bool IsOccluded(Vector3 camPos)
        {
            var pos = transform.position;
            var mid = pos + Vector3.up * SAMPLE_HEIGHT;
            var top = pos + Vector3.up * SAMPLE_HEIGHT_TOP;
            var count = 0;
            m_samples[count++] = mid;
            m_samples[count++] = top;
            for (var i = 0; i < RING_SAMPLES; i++)
            {
                var angle = i * Mathf.PI * 2f / RING_SAMPLES;
                // Ring points lie at 90% of the radius, every 45°, at both sample heights, so they
                // sit just inside the sensor's edge.
                var offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (m_radius * 0.9f);
                m_samples[count++] = mid + offset;
                m_samples[count++] = top + offset;
            }

            // Only the world mask is tested, so objects on other layers never block the view.
            var mask = LayerManager.MASK_WORLD;
            for (var i = 0; i < count; i++)
            {
                // A single ray that reaches its sample point makes the sensor visible; the method
                // returns true only when every sample is blocked.
                var toTarget = m_samples[i] - camPos;
                var dist = toTarget.magnitude;
                if (dist < 0.01f)
                {
                    return false; // 카메라가 센서 안 — 가리지 않음
                }

                if (!Physics.Raycast(camPos, toTarget / dist, out var hit, dist, mask))
                {
                    return false; // 막히는 것 없이 닿음
                }

                if (hit.distance >= dist - HIT_TOLERANCE)
                {
                    return false; // 목표까지 (거의) 도달 — 가리지 않음
                }

                // Hits on this object or its children do not count as blocking.
                if (hit.collider != null && hit.collider.transform.IsChildOf(transform))
                {
                    return false; // 막힌 대상이 센서 자신의 콜라이더 — 가리지 않음
                }
            }

            return true;
        }

        private void SetRenderers(bool on)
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

                if (r.enabled != on)
                {
                    r.enabled = on;
                }
            }
        }
    }
}
