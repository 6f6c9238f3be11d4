/*
 * Per-frame diagnostics driven by DropLogTicker's Update, which calls Tick every frame.
 * OnEnterLevel arms the log by storing the unscaled start time in s_real0 and resetting all
 * counters; Clear, the 45 s timeout, or any exception in Tick disarms it by setting s_real0
 * negative. Tick then compares the local player's position and locomotion state with the previous
 * frame's values and builds one line per qualifying frame, using One for each player and Where for
 * the cage and landing.
 */
using System;
using System.Text;
using UnityEngine;

namespace WorldEventAnimControl;

// Diagnostics for elevator runs that end in a fall: for 45 s after entering the level, logs the local
// player's position/state together with the cage and the landing positions, plus every other player, on
// hitches, jumps, locomotion state changes and the first drop below the landing - and, with the DevTools
// config on, once a second. At most 60 lines per level.
internal static class DropLog
{
    /// <summary>
    /// s_real0 is the unscaled time at level entry, or negative while disarmed; s_next is the
    /// earliest time for the next DevTools once-a-second line.
    /// </summary>
    private static float s_real0 = -1, s_next;
    private static string s_lastState = "";
    private static Vector3 s_last;
    /// <summary>
    /// s_n counts frames processed since entry, so the first frame can't report a jump from the
    /// default s_last; s_lines counts written lines against the cap of 60.
    /// </summary>
    private static int s_n, s_lines;
    private static bool s_belowNoted;

    public static void OnEnterLevel()
    {
        // s_lastState is reset to "" while Tick always produces "?" or an enum name, so the first
        // frame in level always logs a STATE line.
        s_real0 = Time.unscaledTime; s_next = 0; s_lastState = ""; s_n = 0; s_lines = 0; s_belowNoted = false;
        try { EntryPoint.L.LogInfo($"DROPLOG level enter: master {SNetwork.SNet.IsMaster}, players {Player.PlayerManager.PlayerAgentsInLevel?.Count}, {Where()}"); }
        catch (Exception e) { EntryPoint.L.LogInfo($"DROPLOG level enter ({e.Message})"); }
    }
    public static void Clear() => s_real0 = -1;

    private static string V(Vector3 v) => $"({v.x:F1},{v.y:F1},{v.z:F1})";
    // Height of the current shaft landing, NaN when there is none.
    private static float LandingY()
    {
        // NaN is the "no landing" marker, which Tick checks with float.IsNaN before comparing
        // heights.
        try { var l = ElevatorShaftLanding.Current; return l != null ? l.transform.position.y : float.NaN; }
        catch { return float.NaN; }
    }
    private static string Where()
    {
        var sb = new StringBuilder();
        try
        {
            var r = ElevatorRide.Current;
            if (r != null && r.m_elevatorCage != null)
                sb.Append($"cage {V(r.m_elevatorCage.transform.position)} active {r.m_elevatorCage.gameObject.activeInHierarchy}");
            else
                sb.Append("cage none");
        }
        catch { sb.Append("cage ?"); }
        try
        {
            var l = ElevatorShaftLanding.Current;
            sb.Append(l != null ? $", landing {V(l.transform.position)}" : ", landing none");
        }
        catch { sb.Append(", landing ?"); }
        return sb.ToString();
    }
    private static string One(Player.PlayerAgent p)
    {
        string locomotion = "?", node = "?", ground = "?";
        try { locomotion = p.Locomotion != null ? p.Locomotion.m_currentStateEnum.ToString() : "no locomotion"; } catch { }
        try
        {
            var cn = p.CourseNode;
            node = cn != null && cn.m_zone != null ? $"ZONE {cn.m_zone.Alias}" : "no node";
        }
        catch { }
        try { ground = p.PlayerCharacterController != null ? (p.PlayerCharacterController.IsGrounded ? "ground" : "air") : "-"; } catch { }
        string nm = "?";
        try { nm = p.PlayerName + (p.Owner != null && p.Owner.IsBot ? "(bot)" : ""); } catch { }
        return $"{nm} {V(p.Position)} {locomotion} {ground} {node}";
    }

    internal static void Tick()
    {
        if (s_real0 < 0) return;
        try
        {
            // Unscaled time keeps the 45 s window and the hitch check independent of the game's
            // time scale.
            float dt = Time.unscaledTime - s_real0;
            if (dt > 45f)
            {
                s_real0 = -1;
                if (EntryPoint.DevTools) EntryPoint.L.LogInfo("DROPLOG end (45 s)");
                return;
            }
            if (GameStateManager.CurrentStateName != eGameStateName.InLevel)
                return;
            bool hitch = Time.unscaledDeltaTime > 0.5f;
            var local = Player.PlayerManager.GetLocalPlayerAgent();
            if (local == null) return;
            string locomotion = "?";
            try { locomotion = local.Locomotion != null ? local.Locomotion.m_currentStateEnum.ToString() : "?"; } catch { }
            var p = local.Position;
            // A jump is more than 4 m between two consecutive processed frames, e.g. from y 10 to
            // y 4.5 in one frame.
            bool jump = s_n > 0 && (p - s_last).magnitude > 4f;
            // Logged once per level: the player is well below the landing and no longer in the elevator.
            bool below = false;
            if (!s_belowNoted)
            {
                float landing = LandingY();
                // Example: landing at y 10 and player at y 5.9 gives 5.9 < 6, so it counts, unless
                // locomotion is still InElevator.
                if (!float.IsNaN(landing) && p.y < landing - 4f && locomotion != "InElevator")
                { below = true; s_belowNoted = true; }
            }
            bool tick = EntryPoint.DevTools && Time.unscaledTime >= s_next;
            if ((hitch || jump || below || locomotion != s_lastState || tick) && s_lines < 60)
            {
                // Any written line, not only the DevTools ones, pushes the next timed line one
                // second later.
                s_next = Time.unscaledTime + 1f;
                s_lines++;
                var sb = new StringBuilder($"DROPLOG +{dt:F1}s");
                if (below) sb.Append(" BELOW THE LANDING");
                if (hitch) sb.Append($" HITCH {Time.unscaledDeltaTime:F1}s (game dt {Time.deltaTime:F2})");
                if (jump) sb.Append($" JUMP {(p - s_last).magnitude:F1} m from {V(s_last)}");
                if (locomotion != s_lastState) sb.Append($" STATE {s_lastState} -> {locomotion}");
                sb.Append(" | me ").Append(One(local)).Append(" | ").Append(Where());
                var others = Player.PlayerManager.PlayerAgentsInLevel;
                if (others != null)
                    foreach (var other in others)
                        if (other != null && other.Pointer != local.Pointer) sb.Append(" | ").Append(One(other));
                EntryPoint.L.LogInfo(sb.ToString());
            }
            // Updated on every processed frame, logged or not, so jump and STATE always compare
            // with the previous frame.
            s_last = p; s_lastState = locomotion; s_n++;
        }
        catch (Exception e)
        {
            // Any failure stops logging until the next OnEnterLevel re-arms it.
            s_real0 = -1;
            EntryPoint.L.LogWarning($"DROPLOG stopped: {e.Message}");
        }
    }
}

internal class DropLogTicker : MonoBehaviour
{
    public DropLogTicker(IntPtr ptr) : base(ptr) { }
    private void Update() => DropLog.Tick();
}
