using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BepInEx.Core.Logging.Interpolation;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace WorldEventAnimControl;

// === 간격 룰렛 + 유도 지속 효과.
using Player;

/// <summary>
/// 패널티 선언 시 N초마다 세트에서 하나를 뽑아 연출. 매 시드 다른 시퀀스(강제 변형 없는 랜덤성).
/// 패널티는 WardenObjective 이벤트(301/8653/8654/8659)를 내부 재사용 — 트리거는 None(이벤트 목록).
/// </summary>
internal static class PenaltyRoulette
{
    public const uint EVENT_ID = 8658;
    static readonly JsonSerializerOptions s_json = new() { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true, PropertyNameCaseInsensitive = true };
    static string ConfigPath => Path.Combine(Path.GetDirectoryName(typeof(PenaltyRoulette).Assembly.Location) ?? "", "WorldEventAnimControl", "PenaltyRoulette.json");

    class Penalty
    {
        public string Name { get; set; } = "";
        public List<int> EMP { get; set; } = new();
        public float Volume { get; set; } = 1f;
        public float Duration { get; set; } = 5f;
        public string PreSound { get; set; } = "";       // 충격 전에 재생할 사운드(wwise 이벤트 이름)
        public float PreSoundLead { get; set; } = 2f;     // 충격 몇 초 전에 울릴지
        public uint SoundID { get; set; }                 // 충격 시점 사운드(0=없음)
        public bool Tear { get; set; }                    // 콘솔 훼손
        public float TearDuration { get; set; }           // 훼손 유지(0=Duration과 동일)
        public float TearDelay { get; set; }              // 훼손 시작 지연(초)
    }
    class Set
    {
        public string Name { get; set; } = "";
        public float Interval { get; set; } = 18f;
        public List<Penalty> Penalties { get; set; } = new();
        public bool HudGlitch { get; set; }               // 총기 카운터 글리치(초기화종 동조)
    }
    class Config { public List<Set> Sets { get; set; } = new(); }

    static readonly Dictionary<string, Running> s_running = new(StringComparer.OrdinalIgnoreCase);

    class Running
    {
        public Set Set;
        public System.Random Rnd;
        public float Next;
        public int Rolls;
        public int Last = -1;
    }

    public static void OnEvent(GameData.WardenObjectiveEventData e)
    {
        try
        {
            string name = e.WorldEventObjectFilter?.Trim() ?? "";
            if (!e.Enabled)   // 정지 = 같은 세트(또는 전부) 중단
            {
                // 글리치 세트가 돌고 있을 때만 글리치 정지
                bool wasGlitch = false;
                // The HudGlitch flag must be read before removal, because once the entries are
                // gone the set data is lost.
                foreach (var kv in s_running)
                    if ((name.Length == 0 || string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                      && kv.Value.Set.HudGlitch) wasGlitch = true;
                // An empty filter stops every running set; otherwise only the named one stops,
                // matched case-insensitively.
                if (name.Length == 0) s_running.Clear(); else s_running.Remove(name);
                if (wasGlitch) HudAmmoGlitch.Stop("패널티 '" + name + "' 정지");
                EntryPoint.L.LogInfo($"PENALTY 정지 '{name}'");
                return;
            }
            if (!File.Exists(ConfigPath)) { EntryPoint.L.LogWarning("PENALTY 설정 파일 없음"); return; }
            // The file is read again on every start, so edits apply to the next start.
            Config? cfg = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigPath), s_json);
            Set? set = cfg?.Sets?.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            // A set with no penalties is rejected, because Tick indexes into the list.
            if (set == null || set.Penalties.Count == 0) { EntryPoint.L.LogWarning($"PENALTY 세트 '{name}' 없음"); return; }
            // 시드 = 세션 시드 * 31 + 세트 이름 해시 — 매 시드(=매 판) 다른 시퀀스.
            int sess = 0;
            // If the expedition data can't be read, the session part stays 0 and every run gets
            // the same sequence.
            try { sess = RundownManager.GetActiveExpeditionData().sessionSeed; } catch { }
            // Overflow wraps silently under default unchecked arithmetic, so any session seed
            // gives a valid int seed.
            int seed = sess * 31 + StableHash(set.Name);
            // Next starts at the current time, so the first roll happens on the next Tick.
            var r = new Running { Set = set, Rnd = new System.Random(seed), Next = Time.time };
            // Starting a set that is already running replaces it, which resets its random
            // sequence, roll count and last pick.
            s_running[set.Name] = r;
            EntryPoint.L.LogInfo($"PENALTY 시작 '{set.Name}' 간격 {set.Interval:F1}s, 패널티 {set.Penalties.Count}개, 시드 {seed}");
            if (set.HudGlitch) HudAmmoGlitch.Start(BridgeCollapse.GlitchDef());   // 초기화종 룬과 동조
        }
        catch (Exception ex) { EntryPoint.L.LogError($"PENALTY 실패: {ex.Message}"); }
    }

    // 문자열 해시(시드용, 32비트)
    static int StableHash(string s) { int h = 17; foreach (char c in s) h = h * 31 + c; return h; }

    /// <summary>매 프레임: 미리 소리 만료(회수) + 굴림(Running 있을 때만).</summary>
    internal static void Tick()
    {
        // Expired pre-sounds are recycled even when no set is running.
        if (s_pre.Count > 0) TickPre();   // 러닝 없이 미리 소리만 있어도 만료 소리는 치운다
        if (s_running.Count == 0) return;   // 할 일 없음 — GC 0
        float now = Time.time;
        foreach (var r in s_running.Values) if (now >= r.Next)
        {
            // The next roll is scheduled from now rather than from the old Next, so a late frame
            // never triggers catch-up rolls. The interval is at least 1s.
            r.Next = now + Math.Max(1f, r.Set.Interval);
            int n = r.Set.Penalties.Count;   // 직전 것 제외한 랜덤(초단기 반복 방지)
            int idx;
            if (n == 1) idx = 0;
            else if (r.Last < 0) idx = r.Rnd.Next(n);
            else { idx = r.Rnd.Next(n - 1); if (idx >= r.Last) idx++; }
            r.Last = idx; r.Rolls++;
            Apply(r.Set.Penalties[idx]);
            EntryPoint.L.LogInfo($"PENALTY '{r.Set.Name}' #{r.Rolls} → {r.Set.Penalties[idx].Name} ({r.Set.Penalties[idx].Duration:F1}s)");
        }
    }

    // 패널티 하나: 지속형(EMP 켜기/끄기 쌓, 소리, 콘솔 훼손) — 이벤트 목록을 None 트리거로 실행.
    static void Apply(Penalty p)
    {
        var items = new Il2CppSystem.Collections.Generic.List<GameData.WardenObjectiveEventData>();
        float dur = Math.Max(0.1f, p.Duration);
        float lead = 0f;
        if (!string.IsNullOrEmpty(p.PreSound)) { lead = Math.Max(0f, p.PreSoundLead); PlayPre(p.PreSound); }
        // EMP는 충격 시점부터(미리 소리는 그보다 lead 앞서 울림) — 경고음 뒤에 효과.
        foreach (int emp in p.EMP)
        {
            // With lead 2 and dur 5, EMP turns on at 2s and off at 7s.
            items.Add(Make(301, d => { d.Count = emp; d.Enabled = true; d.Delay = lead; }));   // 발동: 충격 시점부터
            items.Add(Make(301, d => { d.Count = emp; d.Enabled = false; d.Delay = lead + dur; }));   // 제거: 충격+지속
        }
        if (p.SoundID != 0)
        {
            // The impact sound plays at lead, together with the EMP. The volume is carried in the
            // Duration field of event 8653.
            items.Add(Make(EntryPoint.LOOP_SOUND_START_ID, d => { d.SoundID = p.SoundID; d.Duration = p.Volume; d.FogTransitionDuration = 0f; d.Delay = lead; }));   // 충격 시점 재생
            items.Add(Make(EntryPoint.LOOP_SOUND_STOP_ID, d => { d.SoundID = p.SoundID; d.Delay = lead + dur; }));         // 끝나면 정지
        }
        // A TearDuration of 0 or less falls back to the penalty duration.
        if (p.Tear)   // 콘솔 훼손
            items.Add(Make(ScreenTear.EVENT_ID, d => { d.Enabled = true; d.Duration = p.TearDuration > 0 ? p.TearDuration : dur; d.Delay = Math.Max(0f, p.TearDelay); }));
        // A penalty with only a PreSound produces no events, so the call is skipped.
        if (items.Count > 0) WardenObjectiveManager.CheckAndExecuteEventsOnTrigger(items, GameData.eWardenObjectiveEventTrigger.None, true, 0f, (Il2CppStructArray<GameData.eWardenObjectiveEventType>)null);
    }

    static GameData.WardenObjectiveEventData Make(uint type, Action<GameData.WardenObjectiveEventData> setup)
    {
        var e = new GameData.WardenObjectiveEventData();
        e.Type = (GameData.eWardenObjectiveEventType)type;
        e.Trigger = GameData.eWardenObjectiveEventTrigger.None;
        setup(e);
        return e;
    }

    /// <summary>미리 소리: Delay 0으로 플레이어 위치에서 바로 재생. 일정 시간이 지나면 회수.</summary>
    static readonly List<(CellSoundPlayer P, float EndAt)> s_pre = new();

    static void PlayPre(string name)
    {
        try
        {
            PlayerAgent? pa = PlayerManager.GetLocalPlayerAgent();
            if (pa == null) return;
            Vector3 pos = pa.FPSCamera != null ? pa.FPSCamera.transform.position : ((Agents.Agent)pa).Position;
            var p = new CellSoundPlayer(pos);
            p.Post(name, pos);
            s_pre.Add((p, Time.time + 10f));   // 넉넉한 상한 — 넘으면 회수(누수 방지)
        }
        catch (Exception ex) { EntryPoint.L.LogWarning($"PENALTY 미리 소리 '{name}' 실패: {ex.Message}"); }
    }

    internal static void TickPre()
    {
        // The loop runs backwards so RemoveAt doesn't skip the next entry.
        for (int i = s_pre.Count - 1; i >= 0; i--)
            if (Time.time >= s_pre[i].EndAt) { try { s_pre[i].P.Recycle(); } catch { } s_pre.RemoveAt(i); }
    }

    /// <summary>재생 종료(directive end) — 진행 중 굴림·미리 소리 회수.</summary>
    public static void Clear()
    {
        s_running.Clear();
        // Each entry has its own try, so one failing player doesn't stop the rest from being
        // stopped.
        foreach (var s in s_pre) { try { s.P.Stop(); s.P.Recycle(); } catch { } }
        s_pre.Clear();
    }
}

/// <summary>Main 스레드 틱(매 프레임).</summary>
internal class PenaltyRouletteTicker : MonoBehaviour
{
    static int s_errLogs;   // 틱 예외 로그는 처음 몇 번만 — 매 프레임 스팸 방지
    public PenaltyRouletteTicker(IntPtr ptr) : base(ptr) { }
    void Update()
    {
        long t0 = Prof.Now();   // 측정
        try { PenaltyRoulette.Tick(); }
        catch (Exception ex) { if (s_errLogs++ < 3) EntryPoint.L.LogError($"PENALTY Tick 실패: {ex.Message}"); }
        Prof.Add("PenaltyRoulette", t0);
    }
}
