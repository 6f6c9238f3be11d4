using System;
using System.Collections.Generic;
using GTFO.API;
using SNetwork;
using UnityEngine;

namespace WorldEventAnimControl
{
    // =====================================================================
    //  HEALALL — 레벨의 모든 플레이어 체력을 최대 체력의 같은 비율로
    //
    //  작업 타입 HealAll 슬롯1 = 회복 % (0~1), 슬롯2 = 소리 ID (부가).
    //      슬롯1 = Duration, 슬롯2 = WorldEventObjectFilter 안의 "sound=<ID>"  (소리 없이면 sound= 생략)
    //
    //  방장만 계산해서 전원에게 회복 % 와 소리를 보낸다 — 받는 쪽은 소리만 재생.
    //  → 이미 높은 사람은 그대로, 낮은 사람만 회복 % 에 맞게 회복한다.
    //  봇도 포함.
    // =====================================================================
    internal static class HealAll
    {
        public const uint EVENT_ID = 8663;
        private const string NET = "Warren.HealAll.v1";

        private static readonly List<(Player.PlayerAgent pa, float expect, float until)> s_check = new List<(Player.PlayerAgent pa, float expect, float until)>(); // 회복량 확인
        internal static void Tick()
        {
            if (s_check.Count == 0) return;
            // Walks backwards so that RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = s_check.Count - 1; i >= 0; i--)
            {
                var (pa, expect, until) = s_check[i];
                if (Time.time < until) continue;       // 1초 대기 후 확인
                // The entry is removed before the check, so each player is checked once and a
                // retry is never checked again.
                s_check.RemoveAt(i);
                try
                {
                    if (pa == null || !pa.Alive) continue;   // 다운/사망은 건너뜀
                    var d = pa.Damage;
                    float after = d.Health;
                    // Anything within 0.5 of the target counts as applied. For example, 49.6
                    // against an expected 50 passes.
                    if (after >= expect - 0.5f)              // SendSetHealth가 잘 먹음
                        EntryPoint.L.LogInfo($"HEALALL '{pa.PlayerName}' 확인: {after:F1} (적용됨)");
                    else                                     // SendSetHealth 가 안 먹음 -> 다시 설정
                    {
                        // Remote human players are set through the network. The local player and
                        // bots get the missing amount added. For example, 45 against an expected
                        // 60 adds 15.
                        if (pa.Owner != null && !pa.Owner.IsLocal && !pa.Owner.IsBot)
                            d.SendSetHealth(expect);
                        else
                            d.AddHealth(expect - after, pa);
                        EntryPoint.L.LogWarning($"HEALALL '{pa.PlayerName}' 확인: {after:F1} < {expect:F1} - SendSetHealth 가 안 먹어서 AddHealth 로 다시");
                    }
                }
                catch (Exception e) { EntryPoint.L.LogWarning($"HEALALL 확인 실패: {e.Message}"); }
            }
        }

        public struct pHealAll
        {
            public int Seq;
            public float Rel;     // 0~1
            public uint Sound;    // 0 = 소리 없음
        }

        private static bool s_registered;
        private static int s_seq;

        public static void Register()
        {
            // Registering twice is skipped. If registration fails, the flag stays false and a
            // later call tries again.
            if (s_registered) return;
            try
            {
                NetworkAPI.RegisterEvent<pHealAll>(NET, OnReceive);
                s_registered = true;
            }
            catch (Exception e) { EntryPoint.L.LogError($"HEALALL 네트워크 등록 실패: {e.Message}"); }
        }

        // ---------------------------------------------------------------
        //  이벤트 (모든 클라이언트에서 같은 시각에 들어온다)
        // ---------------------------------------------------------------
        public static void OnEvent(GameData.WardenObjectiveEventData e)
        {
            try
            {
                // Slot 1 at zero or below means a full heal, and anything above 1 is capped at 1.
                // For example, 0.4 means 40% of max.
                float rel = e.Duration > 0 ? Math.Min(e.Duration, 1f) : 1f;     // 슬롯1
                uint sound = 0;                                                  // 슬롯2(부가)
                var filter = e.WorldEventObjectFilter ?? "";
                int si = filter.IndexOf("sound=", StringComparison.OrdinalIgnoreCase);
                // Everything after "sound=" up to the end is parsed. Any trailing text makes the
                // parse fail, and TryParse then leaves the sound at 0.
                if (si >= 0) uint.TryParse(filter.Substring(si + "sound=".Length).Trim(),
                    System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out sound);

                // 방장만 계산해서 방장의 메시지로만 보낸다 (받는 쪽은 그대로 실행).
                if (!SNet.IsMaster)
                {
                    EntryPoint.L.LogInfo($"HEALALL 이벤트 (방장 아님) - 방장의 메시지로 처리하므로 무시");
                    return;
                }
                // Seq only counts on the host and only appears in logs.
                var msg = new pHealAll { Seq = ++s_seq, Rel = rel, Sound = sound };
                try { NetworkAPI.InvokeEvent(NET, msg, SNet_ChannelType.GameNonCritical); }
                catch (Exception te) { EntryPoint.L.LogError($"HEALALL 전송 실패: {te.Message}"); }
                EntryPoint.L.LogInfo($"HEALALL 방장: 전원에게 회복 {rel * 100f:F0}% 전송 (소리 {sound}, #{msg.Seq})");
                // Runs after the send, so the host heals and plays the sound itself.
                Apply(msg, master: true);       // 방장도 같은 경로로 실행
            }
            catch (Exception ex) { EntryPoint.L.LogError($"HEALALL 실패: {ex}"); }
        }

        // 받는 쪽: 방장이 보낸 메시지만 받아서 처리한다 (체력은 방장이 설정).
        private static void OnReceive(ulong sender, pHealAll msg)
        {
            try
            {
                // The host already applied its own message in OnEvent.
                if (SNet.IsMaster) return; // 방장은 이미 처리함

                // 방장이 보낸 것만 허용 — 다른 클라이언트가 이 채널로 보내는 사칭 방지
                if (!SNet.HasMaster || SNet.Master == null || SNet.Master.Lookup != sender)
                { EntryPoint.L.LogWarning($"HEALALL 방장이 아닌 곳({sender})에서 온 메시지 무시"); return; }

                EntryPoint.L.LogInfo($"HEALALL 방장 메시지 받음 (#{msg.Seq}, {msg.Rel * 100f:F0}%, 소리 {msg.Sound})");
                Apply(msg, master: false);
            }
            catch (Exception e) { EntryPoint.L.LogError($"HEALALL 받기 실패: {e}"); }
        }

        // 모든 플레이어(생존 중인 사람 + 봇)의 체력을 회복 % 로 (이미 높은 사람은 그대로)
        private static void Apply(pHealAll msg, bool master)
        {
            int n = 0;
            var all = Player.PlayerManager.PlayerAgentsInLevel;
            for (int i = 0; i < all.Count; i++)
            {
                var pa = all[i];
                if (pa == null || pa.Owner == null) continue;

                // Only the host changes health. Clients only play the sound.
                if (master)
                {
                    // 다운/사망한 사람은 건너뜀
                    if (!pa.Alive) { EntryPoint.L.LogInfo($"HEALALL '{pa.PlayerName}' 다운 상태라 건너뜀"); continue; }
                    var d = pa.Damage;
                    float max = d.HealthMax;
                    float cur = d.Health;
                    // For example, max 100 at 0.5 gives a target of 50. A player at 70 is left at
                    // 70.
                    float target = max * msg.Rel;
                    if (target <= cur + 0.01f)
                    {
                        EntryPoint.L.LogInfo($"HEALALL '{pa.PlayerName}' 이미 {cur:F1} / {max:F1}");
                        // Players who are already above the target still count in n.
                        n++;
                        continue;
                    }
                    // 1) SendSetHealth 로 체력 설정
                    bool sent = false;
                    // If SendSetHealth throws, the missing amount is added locally instead.
                    try { d.SendSetHealth(target); sent = true; }
                    catch (Exception se) { EntryPoint.L.LogWarning($"HEALALL SendSetHealth 실패 ({se.Message}) -> AddHealth"); }
                    // 2) 실패하면 AddHealth 로 부족분을 더한다.
                    if (!sent)
                        d.AddHealth(target - cur, pa);
                    n++;
                    EntryPoint.L.LogInfo($"HEALALL '{pa.PlayerName}' {cur:F1} -> {target:F1} / {max:F1}{(pa.Owner.IsBot ? " (봇)" : "")}");
                    // 1초 뒤 실제 체력을 확인 — 위의 설정이 안 먹었을 수 있음
                    s_check.Add((pa, target, Time.time + 1.0f));
                }
                // 클라이언트에서는 체력을 건드리지 않는다.
            }

            // The sound plays once per message, however many players were healed.
            if (msg.Sound != 0)
                PlaySound(msg.Sound);

            EntryPoint.L.LogInfo($"HEALALL {n}명 체력 {msg.Rel * 100f:F0}% 로 ({(master ? "방장" : "받은 쪽")})");
        }

        // 로컬 플레이어 눈 위치에서 소리 재생
        private static void PlaySound(uint id)
        {
            try
            {
                // With no local player agent, there is no position to play from, so nothing is
                // heard.
                if (!Player.PlayerManager.TryGetLocalPlayerAgent(out var localPa) || localPa == null) return;
                Vector3 pos = localPa.EyePosition;
                var sp = new CellSoundPlayer(pos);
                sp.Post(id, pos);
            }
            catch (Exception e) { EntryPoint.L.LogWarning($"HEALALL 소리 실패: {e.Message}"); }
        }

        /// <summary>
        /// Drops pending checks, so no retries happen after this.
        /// </summary>
        public static void Clear()
        {
            s_check.Clear();
        }
    }

    // =====================================================================
    //  HEALALL ticker - MonoBehaviour 틱에서 체력 회복량을 확인/재시도
    // =====================================================================
    internal class HealAllTicker : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop needs this pointer constructor to create the injected component.
        /// </summary>
        public HealAllTicker(IntPtr ptr) : base(ptr) { }
        private void Update() => HealAll.Tick();
    }

}
