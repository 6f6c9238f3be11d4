/*
 * Resolves strings of the form '#' plus digits through the game's localization, and plays looping
 * sounds. A Harmony prefix sends interaction messages that hold such an ID through that lookup.
 * LoopSound starts a sound through UnityLoopSound or through one to four CellSoundPlayer instances
 * per sound ID. LoopSoundFollower then keeps those players alive each LateUpdate, moves them to
 * the local player's eye position and re-posts the sound when its interval elapses.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace WorldEventAnimControl;

// "#" 뒤에 숫자만 있는 문자열(예: "#10021")은 게임 문자열 ID 로 해석한다.
internal static class Loc
{
    /// <summary>
    /// Only '#' followed by ASCII digits passes, so signs or spaces that uint.TryParse would accept
    /// are rejected first. '#0' is refused, and '#4294967296' fails because it overflows uint.
    /// </summary>
    internal static bool TryId(string s, out uint id)
    {
        id = 0;
        if (string.IsNullOrEmpty(s) || s.Length < 2 || s[0] != '#') return false;
        for (var i = 1; i < s.Length; i++) if (s[i] < '0' || s[i] > '9') return false;
        return uint.TryParse(s.Substring(1), out id) && id != 0;
    }

    /// <summary>
    /// Returns the input unchanged when it is not an ID or the lookup throws, so callers always get
    /// text they can display.
    /// </summary>
    internal static string T(string s)
    {
        if (!TryId(s, out var id)) return s;
        try { return Localization.Text.Get(id); }
        catch (Exception e) { EntryPoint.L.LogWarning($"LOC #{id} 글자 읽기 실패: {e.Message}"); return s; }
    }

    internal static Localization.LocalizedText Make(string s)
    {
        var t = NewText();
        if (TryId(s, out var id)) t.Id = id;
        else { t.Id = 0; t.UntranslatedText = s ?? ""; }
        return t;
    }

    internal static Localization.LocalizedText NewText()
    {
        return new Localization.LocalizedText { UntranslatedText = null, Id = 0, OldId = 0 };
    }
}

// 경고문 message 자리에 로컬라이즈 ID("#25") 를 넣으면 번역해서 표시한다.
[HarmonyLib.HarmonyPatch(typeof(InteractionGuiLayer), "SetMessage",
    new[] { typeof(string), typeof(ePUIMessageStyle), typeof(int) })]
internal static class LocSetMessage
{
    private static bool s_inside;
    // Calls SetMessage again with the translated text and skips the original. s_inside makes that
    // nested call, which passes through this prefix too, go straight to the original. If the
    // nested call throws, returning true lets the original show the raw '#' string.
    private static bool Prefix(InteractionGuiLayer __instance, string __0, ePUIMessageStyle __1, int __2)
    {
        if (s_inside || !Loc.TryId(__0, out _)) return true;
        s_inside = true;
        try { __instance.SetMessage(Loc.T(__0), __1, __2); }
        catch (Exception e) { EntryPoint.L.LogWarning($"LOC 경고문 표시 실패: {e.Message}"); return true; }
        finally { s_inside = false; }
        return false;
    }
}


// 사운드 ID 를 CellSoundPlayer 여러 개로 반복 재생하고 리스너 위치를 따라가게 한다.
internal static class LoopSound
{
    private class Loop
    {
        public uint ID;
        public List<CellSoundPlayer> Players = new();
        public float Interval;
        public float Next;
    }
    private static readonly Dictionary<uint, Loop> s_players = new();
    private static float s_lastDiag;

    public static void Start(GameData.WardenObjectiveEventData e)
    {
        var id = e.SoundID;
        if (id == 0) return;
        // A loop already running for this ID is stopped first, so a second start replaces it
        // instead of stacking players.
        StopID(id);
        var count = Math.Clamp(e.Count, 1, 4);
        // This clamped Duration becomes the players' output bus volume, and is 1 when Duration is
        // 0 or less; Duration 6 gives 4. The repeat interval comes from FogTransitionDuration
        // instead.
        var interval = e.Duration > 0 ? Math.Clamp(e.Duration, 0f, 4f) : 1f;
        if (UnityLoopSound.TryStart(id, interval)) return;
        var pos = ListenerPosition();
        var loop = new Loop { ID = id, Interval = Math.Max(0f, e.FogTransitionDuration) };
        for (var i = 0; i < count; i++)
        {
            var p = new CellSoundPlayer(pos);
            SetVolume(p, interval);
            loop.Players.Add(p);
        }
        PostAll(loop, pos);
        s_players[id] = loop;
        EntryPoint.L.LogInfo($"LoopSound start {id} x{count} volume {interval:F2} interval {loop.Interval:F2}s");
    }

    private static void PostAll(Loop loop, Vector3 pos)
    {
        foreach (var p in loop.Players) try { p.Post(loop.ID, pos); } catch { }
        // An interval of 0 sets Next to float.MaxValue, so Follow never re-posts. With interval 3
        // and a post at t=100, the next post is due at t=103.
        loop.Next = loop.Interval > 0 ? Time.time + loop.Interval : float.MaxValue;
    }

    public static void Stop(GameData.WardenObjectiveEventData e)
    {
        if (e.SoundID == 0) { StopAll(); return; }
        StopID(e.SoundID);
    }

    public static void StopSound(uint id)
    {
        if (id != 0) StopID(id);
    }

    private static void StopID(uint id)
    {
        UnityLoopSound.Stop(id);
        if (!s_players.TryGetValue(id, out var loop)) return;
        foreach (var p in loop.Players) try
        {
            p.Stop();
            SetVolume(p, 1f);
            p.Recycle();
        }
        catch { }
        s_players.Remove(id);
        EntryPoint.L.LogInfo($"LoopSound stop {id}");
    }

    public static void StopAll()
    {
        // Keys are copied because StopID removes entries from the dictionary being enumerated.
        foreach (var id in new List<uint>(s_players.Keys)) StopID(id);
        UnityLoopSound.StopAll();
    }

    internal static void Follow()
    {
        if (s_players.Count == 0) return;
        var pos = ListenerPosition();
        var diag = Time.time - s_lastDiag > 10f;
        if (diag) s_lastDiag = Time.time;
        foreach (var loop in s_players.Values)
        {
            foreach (var p in loop.Players) try
            {
                if (diag) EntryPoint.L.LogDebug($"LoopSound {loop.ID} alive: timer {p.m_playTimer - Time.time:F1}s left, registered {p.m_registred}");
                // Pushes each player's play timer ten seconds past now on every call. The
                // diagnostic line, written at most once per ten seconds, shows how much time
                // remained before the push.
                p.m_playTimer = Time.time + 10f;
                p.UpdatePosition(pos);
            }
            catch { }
            // 루프: 반복 간격이 지났으면 같은 ID 를 다시 친다
            if (Time.time >= loop.Next) PostAll(loop, pos);
        }
    }

    private static void SetVolume(CellSoundPlayer p, float volume)
    {
        try
        {
            var r = (AKRESULT)AkSoundEnginePINVOKE.CSharp_SetGameObjectOutputBusVolume(p.ID, AkSoundEngine.AK_INVALID_GAME_OBJECT, volume);
            if (r != AKRESULT.AK_Success) EntryPoint.L.LogWarning($"LoopSound volume {volume:F2} -> {r}");
        }
        catch (Exception e)
        {
            EntryPoint.L.LogWarning($"LoopSound volume 실패: {e.Message}");
        }
    }

    private static Vector3 ListenerPosition()
    {
        if (Player.PlayerManager.TryGetLocalPlayerAgent(out var a) && a != null)
            return a.EyePosition;
        return Vector3.zero;
    }
}

// 메인 스레드 주기 호출
internal class LoopSoundFollower : MonoBehaviour
{
    public LoopSoundFollower(IntPtr ptr) : base(ptr) { }
    private void LateUpdate()
    {
        var t = Prof.Now();
        LoopSound.Follow();
        UnityLoopSound.Tick();
        Prof.Add("LoopSound", t);
    }
}
