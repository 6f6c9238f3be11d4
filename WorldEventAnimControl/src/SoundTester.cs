// SoundTest.json 목록대로 소리·음성을 키로 골라 재생하는 확인 도구.
//   PageDown / PageUp = 다음 / 이전, Shift를 누르고 있으면 음성, End = 정지.

using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

namespace WorldEventAnimControl;

internal class SoundTester : MonoBehaviour
{
    /// <summary>
    /// Missing keys keep the empty lists, so Play or Voice sees a count of 0 and returns; Enabled
    /// defaults to false, which leaves every key inert.
    /// </summary>
    private class Config { public bool Enabled { get; set; } public List<string> Sounds { get; set; } = new(); public List<VoiceDef> Voices { get; set; } = new(); }
    private class VoiceDef { public uint Id { get; set; } public string Name { get; set; } = ""; }
    /// <summary>
    /// Lets the file hold // comments and trailing commas, and matches property names regardless of
    /// case.
    /// </summary>
    private static readonly JsonSerializerOptions s_json = new() { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true };
    /// <summary>
    /// m_loaded flips on the first attempt even when the file is absent or fails to parse, so this
    /// component never reads SoundTest.json again.
    /// </summary>
    private Config? m_cfg; private bool m_loaded;
    private CellSoundPlayer? m_player;   // 붙어서 나는 소리는 멈출 손잡이가 있어야 한다
    /// <summary>
    /// Cursors start at -1 so the first PageDown lands on index 0; a first PageUp gives -2, which
    /// wraps to n-2 (3 when n is 5).
    /// </summary>
    private int m_sound = -1, m_voice = -1;

    private static string ConfigPath => Path.Combine(Path.GetDirectoryName(typeof(SoundTester).Assembly.Location) ?? "", "WorldEventAnimControl", "SoundTest.json");

    public SoundTester(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        bool next = Input.GetKeyDown(KeyCode.PageDown), prev = Input.GetKeyDown(KeyCode.PageUp), stop = Input.GetKeyDown(KeyCode.End);
        // Returning before the load leaves the file unread until one of the three keys is first
        // pressed.
        if (!(next || prev || stop)) return;
        if (!m_loaded)
        {
            m_loaded = true;
            try { if (File.Exists(ConfigPath)) m_cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json); }
            catch (Exception e) { EntryPoint.L.LogError($"SOUNDTEST 설정 읽기 실패: {e.Message}"); }
        }
        if (m_cfg == null || !m_cfg.Enabled) return;

        if (stop) { StopCurrent(true); return; }
        bool shiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        // With both paging keys down in one frame, next wins; sounds and voices keep separate
        // cursors.
        if (shiftHeld) Voice(m_voice + (next ? 1 : -1));
        else Play(m_sound + (next ? 1 : -1));
    }

    private void Play(int index)
    {
        int n = m_cfg!.Sounds.Count;
        if (n == 0) return;
        // Stopping comes before the local-player check, so the old sound ends and the cursor moves
        // even when nothing new plays.
        StopCurrent(false); // 남은 게 있으면 걷고 새로 붙인다 — 겹쳐 나면 들을 수가 없다
        // The double modulo keeps any index in 0..n-1, negatives included: with n = 4, -1 gives 3
        // and 4 gives 0.
        m_sound = ((index % n) + n) % n;
        string name = m_cfg.Sounds[m_sound];
        try
        {
            if (!Player.PlayerManager.TryGetLocalPlayerAgent(out var me) || me == null) return;
            var pos = me.Position;
            // Each press makes a fresh player and keeps it in m_player, the only handle
            // StopCurrent can stop and recycle.
            m_player = new CellSoundPlayer(pos);
            m_player.Post(name, pos);
            EntryPoint.L.LogWarning($"SOUNDTEST 소리 [{m_sound + 1}/{n}] {name}");
            AreaIntel.Show($"소리 {m_sound + 1} / {n}\n{name}");
        }
        catch (Exception e) { EntryPoint.L.LogError($"SOUNDTEST {name} 재생 실패: {e.Message}"); }
    }

    private void Voice(int index)
    {
        int n = m_cfg!.Voices.Count;
        if (n == 0) return;
        // Voices keep no handle, so the previous line is not stopped and End does not affect them.
        m_voice = ((index % n) + n) % n;
        var v = m_cfg.Voices[m_voice];
        try
        {
            if (!Player.PlayerManager.TryGetLocalPlayerAgent(out var me) || me == null) return;
            Player.PlayerDialogManager.WantToStartDialogForced(v.Id, me);
            EntryPoint.L.LogWarning($"SOUNDTEST 음성 [{m_voice + 1}/{n}] {v.Id} {v.Name}");
            AreaIntel.Show($"음성 {m_voice + 1} / {n}\n{v.Id} {v.Name}");
        }
        catch (Exception e) { EntryPoint.L.LogError($"SOUNDTEST 음성 {v.Id} 실패: {e.Message}"); }
    }

    private void StopCurrent(bool log)
    {
        if (m_player == null) return;
        // Failures in Stop or Recycle are ignored and the reference is dropped anyway, so a broken
        // player is never retried.
        try { m_player.Stop(); m_player.Recycle(); } catch { }
        m_player = null;
        if (log) EntryPoint.L.LogWarning("SOUNDTEST 정지");
    }
}
