using System;
using GameData;
using HarmonyLib;
using UnityEngine;

namespace WorldEventAnimControl;

// 현재 카메라의 화면 흔들림 양(m_constantShakeAmount)을 강제로 켬/끔.
// 카메라 오브젝트를 직접 찾지 않고 로컬 플레이어의 FPSCamera를 쓴다.
[HarmonyPatch]
internal static class ForceCameraShake
{
    public const uint EVENT_ID = 8657;
    private const float FORCED_AMOUNT = 1f;

    private static bool s_active;
    private static float s_until;
    private static FPSCamera s_cam;
    private static float s_orig;
    private static bool s_overridden;

    // 적용 여부 진단: CellSettingsApply.ApplyCameraShakeAmount 결과를 몇 번 덮었는지
    private static int s_applied;

    // Enabled = false 면 끔, true 면 켬(Duration > 0 이면 그 시간 동안, 아니면 끌 때까지).
    public static void OnEvent(WardenObjectiveEventData e)
    {
        if (!e.Enabled)
        {
            Restore();
            s_active = false;
            EntryPoint.L.LogInfo("ForceCameraShake 끔");
            return;
        }
        s_active = true;
        // A Duration of 0 or less stores 0, which Tick and Pulse read as "until switched off".
        // Example: Duration 3 at t=10 gives s_until=13.
        s_until = e.Duration > 0f ? UnityEngine.Time.time + e.Duration : 0f;
        s_applied = 0; // 켤 때마다 새로 셈
        Apply(log: true);
    }

    // 진행 중인 강제 흔들림을 끄고 원래 값을 돌려놓는다.
    public static void Clear()
    {
        Restore();
        s_active = false;
    }

    // 펄스: seconds 동안 흔든다. 이미 켜져 있으면 끝 시각만 늦춘다.
    internal static void Pulse(float seconds)
    {
        // A pulse lasts at least 0.1 s.
        float until = UnityEngine.Time.time + System.Math.Max(0.1f, seconds);
        // With an open-ended shake (s_until 0) a pulse adds no end time; otherwise the end only
        // moves later, never earlier.
        if (!s_active)
        {
            s_active = true;
            s_until = until;
        }
        else if (s_until > 0f && until > s_until)
        {
            s_until = until;
        }
        Apply(log: false);
    }

    // 매 Update 호출. 로컬 카메라가 바뀌었으면(다시 태어남/스폰) 새 카메라에 값을 다시 건다(로그 없이).
    internal static void Tick()
    {
        if (!s_active) return;
        if (s_until > 0f && UnityEngine.Time.time > s_until)
        {
            s_active = false;
            Restore();
            return;
        }
        Apply(log: false);
    }

    private static void Apply(bool log)
    {
        try
        {
            if (!Player.PlayerManager.TryGetLocalPlayerAgent(out var pl) || pl == null || pl.FPSCamera == null) return;
            var fc = pl.FPSCamera;

            // The original amount is captured only on the first apply or when the local camera
            // changes, so repeated applies never record the forced value as the original.
            if (!s_overridden || s_cam == null || s_cam.Pointer != fc.Pointer)
            {
                s_cam = fc;
                s_orig = fc.m_constantShakeAmount;
                s_overridden = true;
                if (log) EntryPoint.L.LogInfo($"ForceCameraShake 켬 ({(s_until > 0f ? $"{s_until - UnityEngine.Time.time:F1}초" : "끌 때까지")}): 흔들림 양 {s_orig:F3} → {Math.Max(s_orig, FORCED_AMOUNT):F3}");
            }
            // Only raises the amount; a value already above 1 is left as it is.
            if (fc.m_constantShakeAmount < FORCED_AMOUNT)
                fc.m_constantShakeAmount = FORCED_AMOUNT;
        }
        catch (Exception ex) { EntryPoint.L.LogError($"ForceCameraShake 실패: {ex.Message}"); s_active = false; }
    }

    private static void Restore()
    {
        if (!s_overridden) return;
        // Cleared before writing back, so a second call or a failed write does not restore again.
        s_overridden = false;
        try { if (s_cam != null) s_cam.m_constantShakeAmount = s_orig; } catch { }
        s_cam = null;
    }

    // 켜져 있는 동안 ApplyCameraShakeAmount가 값을 줄이면 원래 값으로 되돌린다.
    // 처음 한 번만 로그로 알린다.
    [HarmonyPatch(typeof(CellSettingsApply), nameof(CellSettingsApply.ApplyCameraShakeAmount))]
    [HarmonyPostfix]
    private static void PostApplyCameraShakeAmount(float value, ref float __result)
    {
        try
        {
            // Acts only while active, and only when the result is smaller in magnitude than the
            // input; the input is then passed through unchanged.
            if (!s_active || Math.Abs(__result) >= Math.Abs(value)) return;
            // Counts every override but logs only the first after each OnEvent.
            if (s_applied++ == 0)
                EntryPoint.L.LogInfo($"ForceCameraShake: ApplyCameraShakeAmount {__result:F3} → {value:F3}");
            __result = value;
        }
        catch { }
    }
}

// 매 프레임 Tick 호출: 끝 시각 확인 + 카메라 변경 감시.
internal class ForceCameraShakeTicker : MonoBehaviour
{
    public ForceCameraShakeTicker(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        // Time spent in Tick is added under the "ForceCameraShake" name.
        long t = Prof.Now();
        ForceCameraShake.Tick();
        Prof.Add("ForceCameraShake", t);
    }
}
