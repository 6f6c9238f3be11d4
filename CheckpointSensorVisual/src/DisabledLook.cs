/*
 * Recolours a movable sensor's added checkpoint visual in the configured disabled colour when the
 * sensor pauses shortly after its group triggered, or while a living player stands near it.
 * Harmony postfixes on PauseMoving and ResumeMoving find the component on the sensor's moving
 * object and call OnPaused or OnResumed. Instances are indexed by group in a static map.
 * OnGroupTriggered stamps each group's trigger time, so the gray state is reached whether the
 * trigger or the pause arrives first. Clear empties both static maps.
 */
using System;
using System.Collections.Generic;
using EOSExt.SecuritySensor;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace CheckpointSensorVisual
{
    /// <summary>
    /// 우리가 얹은 체크포인트 모양 하나의 비활성 상태 표시.
    /// 무빙(히트박스)에는 MovableSensor.PauseMoving/ResumeMoving을 후킹하고, 링이 없으면
    /// ChainedPuzzles.CP_Bioscan_Graphics.SetColor로 색을 회색으로 덧칠한다.
    /// 그룹이 트리거된 직후(COOLDOWN_WINDOW 안)에 멈추면 회색으로 바꿔 두고 ResumeMoving에서 복원한다.
    /// 예외: 플레이어가 그 센서 가까이(체크포인트 반경+NEAR_MARGIN) 있으면 그때 멈춰도 회색으로 보여 둔다.
    /// </summary>
    public class DisabledLook : MonoBehaviour
    {
        private const float COOLDOWN_WINDOW = 1f; // 트리거 후 이 시간 안에 PauseMoving 호출이 오면 쿨타임 시작으로 간주
        private const float NEAR_MARGIN = 1.5f; // 반경에 이만큼 더한 범위에 플레이어가 있으면 회색 표시

        /// <summary>
        /// Group id → Time.time of that group's latest trigger.
        /// </summary>
        private static readonly Dictionary<int, float> s_lastTrigger = new();
        /// <summary>
        /// Group id → registered instances; entries are added in Setup and removed in OnDestroy.
        /// </summary>
        private static readonly Dictionary<int, List<DisabledLook>> s_byGroup = new();

        internal int Group => m_group;

        private int m_group = -1;
        private float m_radius = 1f;
        private Renderer m_ring;
        private Color m_ringEmission;
        private ChainedPuzzles.CP_Bioscan_Graphics m_gfx;
        private Color m_gfxColor;
        private Renderer m_zone;
        private Color m_zoneColor;
        private bool m_paused;
        private bool m_gray;

        static DisabledLook() => ClassInjector.RegisterTypeInIl2Cpp<DisabledLook>();

        public DisabledLook(IntPtr ptr) : base(ptr)
        {
        }

        internal void Setup(int group, float radius, Renderer ring, ChainedPuzzles.CP_Bioscan_Graphics gfx, Color gfxColor, Renderer zone)
        {
            m_group = group;
            m_radius = radius;
            if (!s_byGroup.TryGetValue(group, out var list))
            {
                s_byGroup[group] = list = new List<DisabledLook>();
            }

            list.Add(this);

            m_ring = ring;
            if (ring != null)
            {
                // The original emission is read from the shared material. Writes go through
                // .material, which gives the renderer its own copy, so this value remains
                // available to restore.
                m_ringEmission = ring.sharedMaterial.GetColor("_EmissionColor");
            }

            m_gfx = gfx;
            m_gfxColor = gfxColor;
            if (zone != null)
            {
                m_zone = zone;
                // The zone's own material colour is saved so that its alpha and hue can be
                // restored.
                m_zoneColor = zone.material.GetColor("_ColorA");
            }
        }

        private void OnDestroy()
        {
            if (s_byGroup.TryGetValue(m_group, out var list))
            {
                list.Remove(this);
            }
        }

        internal void OnPaused(GameObject graphics)
        {
            m_paused = true;
            // A pause outside the cooldown window with nobody near leaves the look unchanged.
            if (InCooldownWindow(m_group) || AnyPlayerNear())
            {
                ShowGray(graphics);
            }
        }

        internal void OnResumed()
        {
            m_paused = false;
            // Restores the saved colours; SetGray returns at once if the visual was never grayed.
            SetGray(false);
        }

        private void ShowGray(GameObject graphics)
        {
            if (!EntryPoint.ShowDisabledGray.Value)
            {
                return;
            }

            // Re-enables the graphics object, which may be hidden at this point, before
            // recolouring it.
            graphics.SetActive(true); // 그래픽을 다시 보이게
            SetGray(true);
        }

        private void SetGray(bool gray)
        {
            // The guard makes repeated calls harmless and keeps the restore path from running
            // twice.
            if (m_gray == gray)
            {
                return;
            }

            m_gray = gray;
            var c = ParseColor(EntryPoint.DisabledColor.Value);
            if (m_ring != null)
            {
                // Example: DisabledColor 0.5 with intensity 0.1 gives an emission of 0.05 on each
                // channel.
                var intensity = Mathf.Max(0f, EntryPoint.EmissionIntensity.Value);
                // RGB에 발광 세기를 곱하고 알파는 1로 둔다
                m_ring.material.SetColor("_EmissionColor",
                    gray ? new Color(c.r * intensity, c.g * intensity, c.b * intensity, 1f) : m_ringEmission);
            }
            else if (m_gfx != null)
            {
                m_gfx.SetColor(gray ? new Color(c.r, c.g, c.b, m_gfxColor.a) : m_gfxColor);
            }

            if (m_zone != null)
            {
                m_zone.material.SetColor("_ColorA", gray ? new Color(c.r, c.g, c.b, m_zoneColor.a) : m_zoneColor);
            }
        }

        private bool AnyPlayerNear()
        {
            var pos = transform.position;
            // For example, radius 3 means any living player within 4.5 m of the centre.
            var range = m_radius + NEAR_MARGIN;
            foreach (var player in Player.PlayerManager.PlayerAgentsInLevel)
            {
                if (player == null || !player.Alive)
                {
                    continue;
                }

                if (Vector3.Distance(player.Position, pos) <= range)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A group counts while at least one registered instance remains in its list.
        /// </summary>
        internal static bool IsSpecialGroup(int group) => s_byGroup.TryGetValue(group, out var l) && l.Count > 0;

        private static bool InCooldownWindow(int group) =>
            s_lastTrigger.TryGetValue(group, out var t) && Time.time - t <= COOLDOWN_WINDOW;

        internal static void OnGroupTriggered(int group)
        {
            s_lastTrigger[group] = Time.time;

            // PauseMoving이 트리거보다 먼저 온 경우: 이미 멈춰 있는 인스턴스는 여기서 회색 처리
            if (!s_byGroup.TryGetValue(group, out var list))
            {
                return;
            }

            foreach (var d in list)
            {
                // Only instances that are already paused and not yet gray are recoloured; child 0
                // is the same object the pause postfix passes.
                if (d != null && d.m_paused && !d.m_gray)
                {
                    d.ShowGray(d.transform.GetChild(0).gameObject);
                }
            }
        }

        internal static void Clear()
        {
            s_lastTrigger.Clear();
            s_byGroup.Clear();
        }

        private static Color ParseColor(string s)
        {
            // "0.2, 0.4,0.6" parses as (0.2, 0.4, 0.6, 1) using a dot decimal. Fewer than three
            // parts or any unparsable value gives mid gray; extra parts are ignored and values are
            // clamped to 0..1.
            var parts = s.Split(',');
            var fallback = new Color(0.5f, 0.5f, 0.5f, 1f);
            if (parts.Length < 3 ||
                !float.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var r) ||
                !float.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var g) ||
                !float.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var b))
            {
                return fallback;
            }

            return new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b), 1f);
        }

        internal static DisabledLook Of(MovableSensor sensor)
        {
            var go = sensor.movableGO;
            return go != null ? go.GetComponent<DisabledLook>() : null;
        }

        internal static DisabledLook Of(IntPtr sensorGO)
        {
            if (sensorGO == IntPtr.Zero)
            {
                return null;
            }

            // Wraps the native GameObject pointer and looks up the component on it.
            return new GameObject(sensorGO).GetComponent<DisabledLook>();
        }
    }

    [HarmonyPatch(typeof(MovableSensor), nameof(MovableSensor.PauseMoving))]
    internal static class Patch_MovableSensor_PauseMoving
    {
        private static void Postfix(MovableSensor __instance)
        {
            // Runs after the original PauseMoving and passes the moving object's first child as
            // the graphics to show.
            DisabledLook.Of(__instance)?.OnPaused(__instance.movableGO.transform.GetChild(0).gameObject);
        }
    }

    [HarmonyPatch(typeof(MovableSensor), nameof(MovableSensor.ResumeMoving))]
    internal static class Patch_MovableSensor_ResumeMoving
    {
        private static void Postfix(MovableSensor __instance)
        {
            DisabledLook.Of(__instance)?.OnResumed();
        }
    }
}
