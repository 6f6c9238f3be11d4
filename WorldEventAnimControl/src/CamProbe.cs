/*
 * On each Delete press while the EntryPoint toggle is on, this reloads a JSON list of spots and
 * moves to the next one. It teleports the local player to that spot's position. If the spot also
 * has a look target, it turns the first-person camera toward it. The file is reread on every
 * press, so edits take effect without a restart. Tick polls GetKeyDown, so it must be called every
 * frame. Any failure is logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BepInEx.Logging;
using Player;
using UnityEngine;

namespace WorldEventAnimControl;

// CAM-PROBE (Delete) — 보스전/컷씬 시야 진단용
// CamProbe.json 에 이동 + 시야 고정 위치를 여러 개 적어두고
// Delete 한 번 누를 때마다 다음 위치로 순환 텔레포트 (방향도 같이 바뀜)
internal static class CamProbe
{
    /// <summary>
    /// Starts at -1 so the first press picks spot 0, and it persists between presses; with 3 spots,
    /// presses go 0, 1, 2, 0.
    /// </summary>
    private static int s_idx = -1;

    private class Spot
    {
        public string Name { get; set; } = "";
        public float[]? Pos { get; set; }
        public float[]? Look { get; set; }
    }

    private class Cfg
    {
        public List<Spot> Spots { get; set; } = new();
    }

    /// <summary>
    /// The folder sits beside the plugin DLL; if the directory is unknown, the path falls back to a
    /// relative one.
    /// </summary>
    private static string CfgPath => Path.Combine(
        Path.GetDirectoryName(typeof(CamProbe).Assembly.Location) ?? "",
        "WorldEventAnimControl", "CamProbe.json");

    public static void Tick()
    {
        if (EntryPoint.TearTestKey == null || !EntryPoint.TearTestKey.Value) return;
        if (!Input.GetKeyDown(KeyCode.Delete)) return;   // 물리 Delete 키

        try
        {
            if (!File.Exists(CfgPath))
            {
                EntryPoint.L.LogWarning("CAMPROBE CamProbe.json 없음");
                return;
            }

            // Comments, trailing commas and any-case property names are allowed, so a hand-edited
            // file still parses.
            var opts = new JsonSerializerOptions
            {
                ReadCommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
                PropertyNameCaseInsensitive = true
            };
            var cfg = JsonSerializer.Deserialize<Cfg>(File.ReadAllText(CfgPath), opts);
            if (cfg == null || cfg.Spots.Count == 0)
            {
                EntryPoint.L.LogWarning("CAMPROBE Spots 비어 있음");
                return;
            }

            // The index advances before Pos is checked, so a spot without Pos is skipped and the
            // next press moves past it.
            s_idx = (s_idx + 1) % cfg.Spots.Count;
            var sp = cfg.Spots[s_idx];
            if (sp.Pos == null || sp.Pos.Length < 3)
            {
                EntryPoint.L.LogWarning($"CAMPROBE #{s_idx} Pos 없음");
                return;
            }

            PlayerAgent? me = PlayerManager.GetLocalPlayerAgent();
            if (me == null)
            {
                EntryPoint.L.LogWarning("CAMPROBE 내 플레이어 없음");
                return;
            }

            var pos = new Vector3(sp.Pos[0], sp.Pos[1], sp.Pos[2]);
            me.TeleportTo(pos);

            string camMsg = "";
            if (sp.Look != null && sp.Look.Length >= 3)
            {
                // PlayerAgent 시선: m_yaw=좌우, m_pitch=상하 — 메시 회전 안 건드림
                // 눈높이 = pos.y + 1.6
                var eye = pos + Vector3.up * 1.6f;
                var dir = new Vector3(sp.Look[0], sp.Look[1], sp.Look[2]) - eye;
                // Skips aiming when the target is practically at eye height and position, where
                // the direction has no usable length.
                if (dir.sqrMagnitude > 0.0001f)
                {
                    // For dir (1,0,1), yaw is 45°; for dir (0,1,1), normalized y is about 0.707,
                    // so pitch is -45°, meaning upward is negative.
                    float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                    float pitch = -Mathf.Asin(Mathf.Clamp(dir.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
                    try
                    {
                        ((LookCameraController)me.FPSCamera).m_yaw = yaw;
                        ((LookCameraController)me.FPSCamera).m_pitch = pitch;
                        camMsg = $" yaw {yaw:F0} pitch {pitch:F0} OK";
                    }
                    catch (Exception e) { camMsg = " 시선 실패: " + e.Message; }

                    // Also sets the camera rotation directly; an error here is ignored and does
                    // not change camMsg.
                    try { me.FPSCamera.Rotation = Quaternion.LookRotation(dir.normalized, Vector3.up); }
                    catch { }
                }
            }

            EntryPoint.L.LogInfo(
                $"CAMPROBE #{s_idx} '{sp.Name}' -> ({pos.x:F1},{pos.y:F1},{pos.z:F1}){camMsg}");
        }
        catch (Exception e)
        {
            EntryPoint.L.LogError($"CAMPROBE 실패: {e.Message}");
        }
    }
}
