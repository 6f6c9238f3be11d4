/*
 * Two Harmony patches that act only when the active expedition's LevelLayoutData is 100017.
 * EndingCredits replaces the credits page's OnEnable: it plays the page's video with the R8E2
 * expedition name and music, and hooks the video's loop point to the page's LoopPointReached. On
 * any early exit or error, the game's own OnEnable runs instead. SkipPreSuccessFade replaces the
 * pre-success fade's Update by invoking its OnDone once per instance, and it suppresses the fade's
 * OnGUI.
 */
using System;
using System.Collections.Generic;
using CellMenu;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.Video;

namespace WorldEventAnimControl
{
    // ND.1 엔딩 크레딧 = R8E2 변형 (영상 + 음악 MUSIC_CREDITS_R8E2)
    [HarmonyPatch(typeof(CM_PageCredits), "OnEnable")]
    internal static class EndingCredits
    {
        /// <summary>
        /// SkipPreSuccessFade.Ours compares against the same literal separately, so the two values
        /// must stay equal.
        /// </summary>
        private const uint LAYOUT = 100017u;
        /// <summary>
        /// Pointers of video players that already have the loop handler. The set is never cleared.
        /// </summary>
        private static readonly HashSet<IntPtr> s_hooked = new HashSet<IntPtr>();

        /// <summary>
        /// Returning false skips the original OnEnable. It returns true when the page is not set
        /// up, during Generating or ReadyToStopElevatorRide, for another layout, when there is no
        /// video, or on an exception.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(CM_PageCredits __instance)
        {
            try
            {
                if (__instance == null || !__instance.m_isSetup)
                    return true;

                var state = GameStateManager.CurrentStateName;
                if (state == eGameStateName.Generating || state == eGameStateName.ReadyToStopElevatorRide)
                    return true;

                ExpeditionInTierData active = RundownManager.ActiveExpedition;
                if (active == null || active.LevelLayoutData != LAYOUT)
                    return true;

                // A failure to hide the cursor is only logged, and the credits still start.
                try
                {
                    if (__instance.m_cursor != null)
                        __instance.m_cursor.SetVisible(false);
                }
                catch (Exception ex)
                {
                    EntryPoint.L.LogWarning($"ENDCREDITS 커서 숨기기 실패: {ex.Message}");
                }

                VideoPlayer video = __instance.video;
                if (video == null)
                {
                    EntryPoint.L.LogWarning("ENDCREDITS 크레딧 영상 없음 - 원래 코드로");
                    return true;
                }

                video.gameObject.SetActive(true);
                __instance.m_resetSound = true;
                __instance.m_expeditionName = CM_PageCredits.ExpeditionName.R8E2;
                CM_PageBase.PostSound(AK.EVENTS.MUSIC_CREDITS_R8E2, "");
                video.Play();

                try
                {
                    if (__instance.m_skipText != null)
                        __instance.m_skipText.SetVisible(true);
                }
                catch (Exception ex)
                {
                    EntryPoint.L.LogWarning($"ENDCREDITS 건너뛰기 안내 실패: {ex.Message}");
                }

                // The page is copied to a local so the handler below keeps this page instance.
                CM_PageCredits page = __instance;
                // Add returns false for a video that is already hooked, so enabling the page again
                // does not add a second handler.
                if (s_hooked.Add(((Il2CppObjectBase)video).Pointer))
                {
                    video.loopPointReached += DelegateSupport.ConvertDelegate<VideoPlayer.EventHandler>(
                        new Action<VideoPlayer>(src => page.LoopPointReached(src)));
                }

                EntryPoint.L.LogInfo($"ENDCREDITS ND.1 엔딩 크레딧 = R8E2 변형 (음악 MUSIC_CREDITS_R8E2, 게임 상태 {(int)state})");
                return false;
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError($"ENDCREDITS 실패 - 원래 코드로: {ex}");
                return true;
            }
        }
    }

    // 승리 직전 암전을 건너뛰고 바로 다음 화면으로
    [HarmonyPatch(typeof(CM_PreSuccessScreen_FadeOut))]
    internal static class SkipPreSuccessFade
    {
        /// <summary>
        /// Pointer of the fade instance whose OnDone has already been invoked. Clear resets it.
        /// </summary>
        private static IntPtr s_done;

        internal static void Clear()
        {
            s_done = IntPtr.Zero;
        }

        /// <summary>
        /// Any exception while reading the expedition gives false, so the patches leave the game's
        /// code alone.
        /// </summary>
        private static bool Ours()
        {
            try
            {
                ExpeditionInTierData active = RundownManager.ActiveExpedition;
                return active != null && active.LevelLayoutData == 100017u;
            }
            catch
            {
                return false;
            }
        }

        [HarmonyPatch("Update")]
        [HarmonyPrefix]
        private static bool PreUpdate(CM_PreSuccessScreen_FadeOut __instance)
        {
            try
            {
                if (__instance == null || !Ours())
                    return true;

                // On later frames for the same instance, the original Update stays skipped and
                // OnDone is not invoked again.
                if (((Il2CppObjectBase)__instance).Pointer == s_done)
                    return false;

                Il2CppSystem.Action onDone = __instance.OnDone;
                // Without OnDone, the original Update is still skipped. s_done is not set, so the
                // next frame tries again.
                if (onDone == null)
                    return false;

                // The instance is marked before the invoke, so if OnDone throws, the catch lets
                // the original run for this frame only; later frames hit the check above.
                s_done = ((Il2CppObjectBase)__instance).Pointer;
                EntryPoint.L.LogInfo("ENDCREDITS 승리 직전 암전 건너뜀 - 바로 신호 끊어짐 화면으로");
                onDone.Invoke();
                try
                {
                    // Disabling stops further Update calls. A failure here is ignored because the
                    // s_done check already blocks a repeat.
                    __instance.enabled = false;
                }
                catch
                {
                }
                return false;
            }
            catch (Exception ex)
            {
                EntryPoint.L.LogError($"ENDCREDITS 암전 건너뛰기 실패 - 게임 원래 암전으로: {ex.Message}");
                return true;
            }
        }

        [HarmonyPatch("OnGUI")]
        [HarmonyPrefix]
        private static bool PreOnGUI()
        {
            // For this layout the original OnGUI is skipped on every call.
            return !Ours();
        }
    }
}
