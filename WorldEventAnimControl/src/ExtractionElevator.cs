/*
 * Lowers a named object group inside one tile from a hidden spot straight above its resting place
 * down onto that place, with easing, cable sway, sounds and a camera shake on landing. Setup reads
 * the optional JSON config, finds the tile and group, records the group's placed pose as the
 * landing pose, collects its renderers and colliders, then lifts and hides it. The event handler,
 * Descend and the Ctrl+F7 test key all go through Start, which resets the timer and shows the
 * group. Tick then moves it every frame until it lands. All state lives in static fields, so Setup
 * must run first; every entry point checks s_group and does nothing useful while it is null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using BepInEx.Logging;

namespace WorldEventAnimControl
{
    // 이벤트 8665가 오면 타일 안에 들어 있는 ExtractCage 객체 그룹을
    // 착지 지점 위의 숨은 위치에서 원래 자리(착지 지점)로 내려 보낸다.

    internal static class ExtractionElevator
    {
        public const uint EVENT_ID = 8665;

        /// <summary>
        /// Comments and trailing commas are allowed, and property names match without regard to
        /// case, so a key written as "height" still sets Height.
        /// </summary>
        private static readonly JsonSerializerOptions s_json =
            new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Any property missing from the JSON keeps the default shown here, and the whole class is
        /// used as is when no file exists.
        /// </summary>
        private class Config
        {
            public string Tile { get; set; } = "dig_site_HA_03_Warren"; // ExtractCage 가 있는 타일 이름
            public string Group { get; set; } = "ExtractCage";         // 이 객체 그룹을 엘리베이터로 쓴다
            public float Height { get; set; } = 32f;                    // 착지 지점에서 이 높이 위에서 내려온다
            public float Duration { get; set; } = 16f;                  // 하강 시간
            public float SwayDegrees { get; set; } = 1.2f;              // 케이블이 흔들리는 세기
            public float LandShake { get; set; } = 1.2f;                // 착지할 때의 흔들림 세기
            public List<string> SoundsStart { get; set; } = new();
            public List<string> SoundsLand { get; set; } = new();
            // 켜면 충돌체가 케이지와 같이 움직인다
            public bool Collision { get; set; } = true;
        }

        /// <summary>
        /// This is only read while s_group is non-null, and Setup assigns it before it ever sets
        /// s_group.
        /// </summary>
        private static Config s_cfg;
        private static Transform s_group;
        private static readonly List<Renderer> s_rends = new();
        private static readonly List<Collider> s_cols = new();
        private static Vector3 s_landPos;
        private static Quaternion s_landRot;
        /// <summary>
        /// While running the descent is in progress, and landed is set once it finishes. Descend
        /// refuses in either state, but the event and the test key restart the descent regardless.
        /// </summary>
        private static bool s_running;
        private static bool s_landed;
        private static float s_t0;
        private static float s_dur;

        /// <summary>
        /// The config sits in a subfolder next to the plugin assembly; if the assembly directory is
        /// null, the path becomes relative.
        /// </summary>
        private static string ConfigPath => Path.Combine(
            Path.GetDirectoryName(typeof(ExtractionElevator).Assembly.Location) ?? "",
            "WorldEventAnimControl", "ExtractionElevator.json");

        // 타일 안에서 이름으로 엘리베이터 그룹을 찾아 숨겨 둔다
        public static void Setup()
        {
            Clear();
            try
            {
                s_cfg = File.Exists(ConfigPath) ? JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json) : new Config();
                // A file containing only the JSON literal null deserializes to null, so this falls
                // back to the defaults.
                s_cfg ??= new Config();

                Transform tile = null;
                // The first geomorph whose name contains the Tile text wins, so a partial name is
                // enough to match.
                foreach (var g in LevelObjects.Geomorphs())
                    if (g != null && g.gameObject.name.Contains(s_cfg.Tile)) { tile = g.transform; break; }
                // If no tile matches, the method returns without a message and s_group stays null,
                // so later calls only log that the group is missing.
                if (tile == null) return;

                s_group = FindDeep(tile, s_cfg.Group);
                if (s_group == null)
                {
                    EntryPoint.L.LogWarning(
                        $"EXTRACT 그룹 '{s_cfg.Group}' 없음 (타일을 새로 빌드해야 함)");
                    return;
                }
                // The group's position as built in the tile is the landing point, so it must be
                // read before Hide moves it.
                s_landPos = s_group.position;
                s_landRot = s_group.rotation;
                foreach (var r in s_group.GetComponentsInChildren<Renderer>(true))
                    if (r != null) s_rends.Add(r);
                foreach (var c in s_group.GetComponentsInChildren<Collider>(true))
                {
                    if (c == null) continue;
                    // The colliders are children of the group transform, so when they stay enabled
                    // they ride along with the cage during the descent.
                    c.enabled = s_cfg.Collision;
                    s_cols.Add(c);
                }
                Hide();
                EntryPoint.L.LogInfo(
                    $"EXTRACT 준비: '{s_cfg.Group}' 착지 위치 {s_landPos}, 렌더러 {s_rends.Count}, " +
                    $"충돌체 {s_cols.Count}({(s_cfg.Collision ? "켬 - 같이 움직임" : "끔")}), {s_cfg.Height} m 위에 숨김");
            }
            catch (Exception ex) { EntryPoint.L.LogError($"EXTRACT 설정 실패: {ex}"); }
        }

        public static void Clear()
        {
            s_group = null;
            s_rends.Clear();
            s_cols.Clear();
            s_running = s_landed = false;
        }

        /// <summary>
        /// Searches depth-first, checking the node itself before its children, and returns the
        /// first exact name match or null.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var r = FindDeep(t.GetChild(i), name);
                if (r != null) return r;
            }
            return null;
        }

        private static void Show(bool on)
        {
            foreach (var r in s_rends)
                if (r != null) r.forceRenderingOff = !on;
        }

        private static void Hide()
        {
            if (s_group == null) return;
            s_group.SetPositionAndRotation(s_landPos + Vector3.up * s_cfg.Height, s_landRot);
            Show(false);
            s_running = s_landed = false;
        }

        public static void OnEvent(GameData.WardenObjectiveEventData e)
        {
            try
            {
                if (s_group == null) { EntryPoint.L.LogWarning("EXTRACT 이벤트 8665: 이 레벨에 엘리베이터 그룹 없음"); return; }
                // A disabled event lifts and hides the group again and cancels any descent that is
                // running or finished.
                if (!e.Enabled) { Hide(); EntryPoint.L.LogInfo("EXTRACT 엘리베이터 다시 숨김"); return; }
                // A positive event duration overrides the configured one.
                Start(e.Duration > 0 ? e.Duration : s_cfg.Duration);
            }
            catch (Exception x) { EntryPoint.L.LogError($"EXTRACT 실패: {x}"); }
        }

        internal static void Descend()
        {
            try
            {
                if (s_group == null) { EntryPoint.L.LogWarning("EXTRACT 엘리베이터 그룹 없음 (타일에 ExtractCage 가 없음)"); return; }
                // After landing, the cage will not descend again until Setup or Hide resets the
                // flags.
                if (s_running || s_landed) return;
                Start(s_cfg.Duration);
            }
            catch (Exception e) { EntryPoint.L.LogError($"EXTRACT 실패: {e}"); }
        }

        private static void Start(float duration)
        {
            // The duration has a floor of two seconds, which also keeps the division in Tick away
            // from zero; for example, 0.5 becomes 2.
            s_dur = Mathf.Max(2f, duration);
            s_t0 = Time.time;
            s_running = true;
            s_landed = false;
            s_group.SetPositionAndRotation(s_landPos + Vector3.up * s_cfg.Height, s_landRot);
            Show(true);
            // The start sounds play at half the drop height, between the cage and the landing
            // point.
            Sounds(s_cfg.SoundsStart, s_landPos + Vector3.up * (s_cfg.Height * 0.5f));
            EntryPoint.L.LogInfo($"EXTRACT 엘리베이터 하강 시작 ({s_dur:F0}초, {s_cfg.Height} m)");
        }

        internal static void Tick()
        {
            // The test key only works when the TearTestKey setting is on, and it only affects the
            // local view.
            if (EntryPoint.TearTestKey != null && EntryPoint.TearTestKey.Value &&
                Input.GetKeyDown(KeyCode.F7) && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
            {
                if (s_group == null) EntryPoint.L.LogInfo($"EXTRACT Ctrl+F7: 이 레벨에 엘리베이터 그룹 없음");
                else
                {
                    EntryPoint.L.LogInfo("EXTRACT Ctrl+F7 시험 (내 화면만)");
                    Start(s_cfg.Duration);
                }
            }

            if (!s_running || s_group == null) return;
            float t = Mathf.Clamp01((Time.time - s_t0) / s_dur);
            // This is a cubic ease-out. At t = 0.5, k = 1 − 0.125 = 0.875, so with the default 32
            // m height the cage is 4 m above the landing point halfway through.
            float k = 1f - (1f - t) * (1f - t) * (1f - t);  // 내려올수록 약간 느려지는 감속
            // 흔들림은 하강이 끝날 때까지 점점 줄어든다
            float swayAmp = s_cfg.SwayDegrees * (1f - t);
            // The two axes sway at different rates, 1.7 and 1.1 rad/s, and the Z axis at 60%
            // strength, so the motion does not repeat in step. With the default 1.2° strength, the
            // X amplitude is 0.6° at t = 0.5.
            float swayX = swayAmp * Mathf.Sin((Time.time - s_t0) * 1.7f);
            float swayZ = swayAmp * 0.6f * Mathf.Sin((Time.time - s_t0) * 1.1f + 0.8f);
            s_group.SetPositionAndRotation(
                s_landPos + Vector3.up * (s_cfg.Height * (1f - k)),
                s_landRot * Quaternion.Euler(swayX, 0f, swayZ));
            if (t >= 1f)
            {
                s_running = false;
                s_landed = true;
                // Snaps to the exact stored pose so the cage ends precisely on the landing point
                // with no sway left.
                s_group.SetPositionAndRotation(s_landPos, s_landRot);
                Sounds(s_cfg.SoundsLand, s_landPos);
                // 흔들림 - 착지 지점에서 40 m 안에 있을 때만
                try
                {
                    if (Player.PlayerManager.TryGetLocalPlayerAgent(out var me) && me != null && me.FPSCamera != null)
                    {
                        // Only the local player is shaken, and only within 40 m of the landing
                        // point.
                        if ((me.Position - s_landPos).magnitude < 40f)
                        {
                            ForceCameraShake.Pulse(1.5f);
                            me.FPSCamera.Shake(1f, s_cfg.LandShake, 9f);
                        }
                    }
                }
                catch (Exception e) { EntryPoint.L.LogWarning($"EXTRACT 흔들림 실패: {e.Message}"); }
                EntryPoint.L.LogInfo("EXTRACT 엘리베이터 착지");
            }
        }

        private static void Sounds(List<string> names, Vector3 pos)
        {
            if (names == null) return;
            foreach (var n in names)
            {
                // Each name gets its own sound player at pos, so one failing name does not stop
                // the rest.
                try { new CellSoundPlayer(pos).Post(n, pos); }
                catch (Exception e) { EntryPoint.L.LogWarning($"EXTRACT 소리 '{n}' 실패: {e.Message}"); }
            }
        }
    }

    // 매 프레임 진행
    internal class ExtractionElevatorTicker : MonoBehaviour
    {
        public ExtractionElevatorTicker(IntPtr ptr) : base(ptr) { }
        /// <summary>
        /// Drives the descent once per frame and records the time Tick takes under the
        /// ExtractElevator label.
        /// </summary>
        private void Update() { long p = Prof.Now(); ExtractionElevator.Tick(); Prof.Add("ExtractElevator", p); }
    }
}
