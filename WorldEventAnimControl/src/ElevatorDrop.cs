/*
 * Moves the elevator ride so its cage end lands on a floor marker found under the shaft landing,
 * then relocates players who arrived with it. OnBuildDone clears state, reads an optional JSON
 * config beside the assembly and looks up the marker. The move runs either right then or in a
 * Harmony prefix on ElevatorRide.ElevatorEnd, chosen by the At setting. Move records the cage end
 * pose before and after moving, and OnEnterLevel uses those poses, or the marker itself in Centre
 * mode, to teleport the local player and, on the master, bots. s_moved keeps the move from
 * repeating until Clear runs again.
 */
using System;
using System.IO;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using HarmonyLib;
using UnityEngine;

namespace WorldEventAnimControl;

internal static class ElevatorDrop
{
    /// <summary>
    /// Comments and trailing commas are accepted and property names match in any case, so
    /// hand-edited files still parse.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new()
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Defaults apply until OnBuildDone reads the file; a missing file or a JSON null also yields
    /// defaults.
    /// </summary>
    private static Config s_cfg = new();

    /// <summary>
    /// Stays null when there is no landing or no child with AlignName, and then nothing is moved.
    /// </summary>
    private static Transform? s_align;

    private static bool s_moved;

    /// <summary>
    /// Cage end world poses captured just before and just after the move; OnEnterLevel maps player
    /// positions from the old frame into the new one.
    /// </summary>
    private static Vector3 s_endOldPos, s_endNewPos;

    private static Quaternion s_endOldRot = Quaternion.identity, s_endNewRot = Quaternion.identity;

    private class Config
    {
        public bool Enabled { get; set; } = true;

        public string AlignName { get; set; } = "ElevatorRideAlign";

        public float[] Offset { get; set; } = new float[3];

        public float Yaw { get; set; }              // 표시점 방향에 더할 회전 (도)
        public string At { get; set; } = "End";    // "End" = 마지막 단계 시작 때, "BuildDone" = 읽어들인 직후

        public bool MovePlayers { get; set; } = true;

        public float[] PlayerOffset { get; set; } = new float[3];      // 케이지를 따라 옮길 때 더할 보정값 (표시점 방향 기준)

        public float FollowRadius { get; set; } = 15f;                 // 케이지가 옮겨졌을 때 그 케이지에 타고있는 사람으로 볼 거리

        // 사람을 어떻게 옮길지:
        public string PlayerMode { get; set; } = "Centre";   // "Centre" = 표시 지점 (기본값: 가운데) 주위로         그 외 = 케이지와 같이 옮김
        public float[] PlayerTarget { get; set; } = { 0f, 2.8f, 0f }; // Centre: 표시 지점을 기준으로 플레이어가 가야 할 위치 보정값
        public float PlayerRing { get; set; } = 1.2f;       // Centre: 표시 지점 주위에 슬롯마다 둘 원의 반지름
    }

    /// <summary>
    /// Missing entries become zero, e.g. {1, 2} gives (1, 2, 0), and null gives Vector3.zero.
    /// </summary>
    private static Vector3 V3(float[]? a)
    {
        return a == null ? Vector3.zero : new Vector3(a.Length > 0 ? a[0] : 0, a.Length > 1 ? a[1] : 0, a.Length > 2 ? a[2] : 0);
    }

    private static string ConfigPath => Path.Combine(Path.GetDirectoryName(typeof(ElevatorDrop).Assembly.Location) ?? "",
        "WorldEventAnimControl", "ElevatorDrop.json");

    /// <summary>
    /// Only the move state is reset; s_cfg keeps its last loaded values until the next OnBuildDone.
    /// </summary>
    public static void Clear()
    {
        s_align = null;
        s_moved = false;
    }

    private static string Pose(Transform? t) => t == null ? "-" : $"{t.position} 방향 {t.eulerAngles.y:0.0}";

    public static void OnBuildDone()
    {
        // 같은 판에서 레벨을 다시 만들어질 수 있으니 이전 상태 지운 뒤 시작
        Clear();

        try
        {
            s_cfg = File.Exists(ConfigPath)
                ? JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json) ?? new Config()
                : new Config();

            var land = ElevatorShaftLanding.Current;
            var ride = ElevatorRide.Current;
            if (land != null && !string.IsNullOrEmpty(s_cfg.AlignName))
                s_align = land.transform.Find(s_cfg.AlignName);              // 착지 지점 아래의 바닥 표시 지점
            EntryPoint.L.LogInfo($"ELEVDROP 레벨 빌드 끝: 착지 " +
                                 (land != null ? land.gameObject.name + " " + land.transform.position : "없음") +
                                 ", 화물 기준점 " + (land != null && land.m_cargoCageAlign != null ? land.m_cargoCageAlign.position.ToString() : "-") + ", " +
                                 $"엘리베이터 {Pose(ride != null ? ride.transform : null)}, 케이지 끝 {Pose(ride != null ? ride.m_elevatorCageEndRef : null)}, " +
                                 $"표시점 {(s_align != null ? Pose(s_align) : "없음 (바닐라 착지 그대로)")}");
            // At is compared ignoring case; a value other than "BuildDone" or "End" means neither
            // trigger calls Move.
            if (s_cfg.Enabled && s_align != null && string.Equals(s_cfg.At, "BuildDone", StringComparison.OrdinalIgnoreCase))
                Move("레벨 빌드 끝");
        }
        catch (Exception e)
        {
            EntryPoint.L.LogError($"ELEVDROP 준비 실패: {e}");
        }
    }

    private static void Move(string why)
    {
        // Returns quietly if already moved, so a BuildDone move is not repeated at ElevatorEnd.
        if (s_moved || s_align == null || !s_cfg.Enabled) return;

        var ride = ElevatorRide.Current;
        if (ride == null || ride.m_elevatorCageEndRef == null)
        {
            EntryPoint.L.LogWarning("ELEVDROP 엘리베이터 / 케이지 끝 기준이 없어서 못 옮김");
            return;
        }

        var elevator = ride.transform;
        var cageEnd = ride.m_elevatorCageEndRef;

        // Cage end pose relative to the elevator root, so the root can be solved for a wanted cage
        // end pose.
        var relPos = elevator.InverseTransformPoint(cageEnd.position);
        var relRot = Quaternion.Inverse(elevator.rotation) * cageEnd.rotation;

        var offsetArr = s_cfg.Offset ?? Array.Empty<float>();
        var offset = new Vector3(offsetArr.Length > 0 ? offsetArr[0] : 0, offsetArr.Length > 1 ? offsetArr[1] : 0, offsetArr.Length > 2 ? offsetArr[2] : 0);
        // Offset is in the marker's local axes and Yaw turns around its up axis.
        var targetRot = s_align.rotation * Quaternion.Euler(0f, s_cfg.Yaw, 0f);
        var targetPos = s_align.position + s_align.rotation * offset;
        // Solves the root so that rot * relRot equals targetRot and the scaled relPos lands on
        // targetPos; e.g. with identity rotations and unit scale, relPos (0, -10, 0) and targetPos
        // (5, 0, 5) give a root at (5, 10, 5).
        var rot = targetRot * Quaternion.Inverse(relRot);
        var pos = targetPos - rot * Vector3.Scale(relPos, elevator.lossyScale);

        var elevOld = Pose(elevator);
        // The old pose must be read before SetPositionAndRotation and the new one after it, since
        // both are taken from the same cageEnd transform.
        s_endOldPos = cageEnd.position; s_endOldRot = cageEnd.rotation;
        elevator.SetPositionAndRotation(pos, rot);
        s_endNewPos = cageEnd.position; s_endNewRot = cageEnd.rotation;

        s_moved = true;
        EntryPoint.L.LogInfo($"ELEVDROP {why}: 엘리베이터 {elevOld} -> {Pose(elevator)}, " +
                             $"케이지 끝 이제 {Pose(cageEnd)} (표시점 {Pose(s_align)}, 보정 {offset} / {s_cfg.Yaw:0.0}도)");
    }

    [HarmonyPatch(typeof(ElevatorRide), nameof(ElevatorRide.ElevatorEnd))]
    [HarmonyPrefix]
    private static void PreElevatorEnd()
    {
        try
        {
            var e = ElevatorRide.Current;
            var me = Player.PlayerManager.TryGetLocalPlayerAgent(out var p) && p != null ? p.transform.position.ToString() : "-";
            EntryPoint.L.LogInfo($"ELEVDROP 마지막 단계 시작 (ElevatorEnd): 엘리베이터 {Pose(e != null ? e.transform : null)}, 케이지 끝 {Pose(e != null ? e.m_elevatorCageEndRef : null)}, 내 위치 {me}");
            // Enabled and the marker are checked inside Move, not here.
            if (string.Equals(s_cfg.At, "End", StringComparison.OrdinalIgnoreCase))
                Move("마지막 단계 시작");
        }
        catch (Exception e)
        {
            // The exception is logged and swallowed so the patched method still runs.
            EntryPoint.L.LogError($"ELEVDROP 마지막 단계 처리 실패: {e.Message}");
        }
    }

    public static void OnEnterLevel()
    {
        try
        {
            var all = Player.PlayerManager.PlayerAgentsInLevel;
            if (all == null) return;

            Player.PlayerManager.TryGetLocalPlayerAgent(out var me);
            var master = SNetwork.SNet.IsMaster;

            for (int i = 0; i < all.Count; i++)
            {
                var pa = all[i];
                if (pa == null) continue;

                var pos = pa.transform.position;
                var dist = s_align != null ? $", 표시점까지 {(pos - s_align.position).magnitude:0.0} m (높이 차 {pos.y - s_align.position.y:0.0})" : "";

                EntryPoint.L.LogInfo($"ELEVDROP 레벨 들어옴: '{pa.PlayerName}' 위치 {pos}{dist}");

                // Every player is logged first; teleporting happens only after a move with
                // MovePlayers on.
                if (!s_moved || !s_cfg.Enabled || !s_cfg.MovePlayers) continue;

                bool mine = me != null && pa.Pointer == me.Pointer;
                bool bot = pa.Owner != null && pa.Owner.IsBot;
                // Each client moves only its own player, and the master also moves bots.
                if (!mine && !(bot && master)) continue;

                if (string.Equals(s_cfg.PlayerMode, "Centre", StringComparison.OrdinalIgnoreCase))
                {
                    int slot = Mathf.Max(0, pa.PlayerSlotIndex);
                    // Slot 0 gets 45 degrees, so with PlayerRing 1.2 the ring offset is about
                    // (0.85, 0, 0.85); a negative slot is clamped to 0 and a negative ring to 0.
                    float ang = (45f + 90f * slot) * Mathf.Deg2Rad;              // 45, 135, 225, 315
                    var ring = new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * Mathf.Max(0f, s_cfg.PlayerRing);
                    // PlayerTarget plus the ring offset is turned by the marker rotation, so the
                    // spots follow the marker's facing.
                    var target = s_align.position + s_align.rotation * (V3(s_cfg.PlayerTarget) + ring);
                    pa.TeleportTo(target);
                    EntryPoint.L.LogInfo($"ELEVDROP '{pa.PlayerName}'{(bot ? " (봇)" : "")} 슬롯 {slot}: {pos} -> 가운데 {target} (표시점 기준 {V3(s_cfg.PlayerTarget)} + 원 {s_cfg.PlayerRing:0.0} m)");
                    continue;
                }

                // Within FollowRadius of the new cage end the player already moved with the cage;
                // farther than it from the old cage end they were not riding it.
                if ((pos - s_endNewPos).magnitude < s_cfg.FollowRadius) { EntryPoint.L.LogInfo($"ELEVDROP '{pa.PlayerName}' 은 이미 옮긴 케이지 근처 - 그대로"); continue; }
                if ((pos - s_endOldPos).magnitude > s_cfg.FollowRadius) { EntryPoint.L.LogWarning($"ELEVDROP '{pa.PlayerName}' 위치가 예전 케이지 근처도 아님 - 안 옮김"); continue; }

                var offArr = s_cfg.PlayerOffset ?? Array.Empty<float>();
                var off = new Vector3(offArr.Length > 0 ? offArr[0] : 0, offArr.Length > 1 ? offArr[1] : 0, offArr.Length > 2 ? offArr[2] : 0);
                // The offset from the old cage end is undone by the old rotation and redone by the
                // new one, so a player 1 m ahead of the old cage end ends 1 m ahead of the new
                // one, plus PlayerOffset in marker axes.
                var followTarget = s_endNewPos + s_endNewRot * (Quaternion.Inverse(s_endOldRot) * (pos - s_endOldPos)) + s_align.rotation * off;
                pa.TeleportTo(followTarget);

                EntryPoint.L.LogInfo($"ELEVDROP '{pa.PlayerName}'{(bot ? " (봇)" : "")} 하차 지점이 케이지를 안 따라옴 -> {pos} 에서 {followTarget} 로 순간이동 (케이지 기준 같은 상대 위치{(off != Vector3.zero ? $" + 보정 {off}" : "")})");
            }
        }
        catch (Exception e)
        {
            // Failure stops the loop for all remaining players, but the caller sees no exception.
            EntryPoint.L.LogError($"ELEVDROP 위치 기록 실패: {e.Message}");
        }
    }
}
