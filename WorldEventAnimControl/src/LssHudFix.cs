/*
 * Clears stale sentry ids from EOSExt's level-spawned-sentry HUD alert set, reaching every type
 * and member through reflection. LssHudFixTicker's Update calls Tick every frame, and Tick
 * throttles itself to one pass per 0.25 s of unscaled time. On first use Tick runs Init, which
 * resolves the members and sets s_ok only when all required ones exist. Each pass snapshots the
 * targeted ids, uses each id as an index into the sentry manager's instance list, and asks
 * WhyStuck for a reason. A stuck sentry is handed to the manager's untarget method, while an id
 * with no instance is removed directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Core.Logging.Interpolation;
using GTFO.API;
using HarmonyLib;
using UnityEngine;

namespace WorldEventAnimControl
{
    /// <summary>
    /// EOSExt's level-spawned-sentry alert HUD can keep an LSS id in PlayerGUIMessageManager.m_targetedByLSS
    /// after that sentry has stopped targeting, so the alert message stays on screen.
    /// Every 0.25 s: an id that's still targeted but whose sentry is not in the instance list, or not
    /// enabled, not targeting the player, not set up, or not active - gets cleared
    /// (OnLocalPlayerUnTargeted; otherwise removed from the set, with Clear once the set is empty).
    /// Only send a log line when it actually does something - quiet normally.
    /// </summary>
    internal static class LssHudFix
    {
        /// <summary>
        /// s_ok gates all work in Tick, and it stays false after a failed or partial Init.
        /// </summary>
        private static bool s_init, s_ok;
        private static PropertyInfo s_mgrCurrent;
        /// <summary>
        /// This is the manager's targeted-id collection; Tick skips the pass unless it reads as an
        /// ICollection&lt;int&gt;.
        /// </summary>
        private static FieldInfo s_targetedSet;
        private static MethodInfo s_unTargeted, s_clear;
        /// <summary>
        /// s_lssDef and s_defName feed only NameOf, which tolerates their being null.
        /// </summary>
        private static PropertyInfo s_lssMgrCurrent, s_lssInstances, s_lssState, s_lssComp, s_lssDef, s_defName;
        private static PropertyInfo s_compSentry;
        private static PropertyInfo s_stEnabled, s_stTargetPlayer;
        /// <summary>
        /// This is the next unscaled time a pass may run; it starts at 0, so the first Tick runs at
        /// once.
        /// </summary>
        private static float s_next;
        private static int s_fixed, s_errors;
        /// <summary>
        /// The buffer is reused for a snapshot of the ids, because the loop removes entries from
        /// targeted while it walks them.
        /// </summary>
        private static readonly List<int> s_tmp = new List<int>();

        private static void Init()
        {
            // The flag is set before anything can fail, so Init runs at most once, even when it
            // throws or the types are missing.
            s_init = true;
            try
            {
                Type tMgr = AccessTools.TypeByName("EOSExt.LevelSpawnedSentry.PlayerGUIMessage.PlayerGUIMessageManager");
                Type tLssMgr = AccessTools.TypeByName("EOSExt.LevelSpawnedSentry.LevelSpawnedSentryManager");
                Type tLss = AccessTools.TypeByName("EOSExt.LevelSpawnedSentry.LSS");
                Type tComp = AccessTools.TypeByName("EOSExt.LevelSpawnedSentry.Impl.LSSComp");
                Type tState = AccessTools.TypeByName("EOSExt.LevelSpawnedSentry.Definition.LSSSyncState");
                Type tDef = AccessTools.TypeByName("EOSExt.LevelSpawnedSentry.Definition.LevelSpawnedSentryDefinition");
                // A missing definition type is not fatal, because it only makes log names come out
                // as "?".
                if (tMgr == null || tLssMgr == null || tLss == null || tComp == null || tState == null)
                {
                    EntryPoint.L.LogInfo("LSSHUD: EOSExt.LevelSpawnedSentry 없음 - 건너뜀");
                    return;
                }
                s_mgrCurrent = AccessTools.Property(tMgr, "Current");
                s_targetedSet = AccessTools.Field(tMgr, "m_targetedByLSS");
                s_unTargeted = AccessTools.Method(tMgr, "OnLocalPlayerUnTargeted");
                s_clear = AccessTools.Method(tMgr, "Clear");
                s_lssMgrCurrent = AccessTools.Property(tLssMgr, "Current");
                s_lssInstances = AccessTools.Property(tLssMgr, "LSSInstances");
                s_lssState = AccessTools.Property(tLss, "State");
                s_lssComp = AccessTools.Property(tLss, "LSSComp");
                s_lssDef = AccessTools.Property(tLss, "Def");
                s_defName = tDef != null ? AccessTools.Property(tDef, "WorldEventObjectFilter") : null;
                s_compSentry = AccessTools.Property(tComp, "Sentry");
                s_stEnabled = AccessTools.Property(tState, "Enabled");
                s_stTargetPlayer = AccessTools.Property(tState, "TargetPlayer");
                // s_lssDef and s_defName are left out of this check because NameOf handles them
                // being null.
                s_ok = s_mgrCurrent != null && s_targetedSet != null && s_unTargeted != null && s_clear != null
                    && s_lssMgrCurrent != null && s_lssInstances != null && s_lssState != null && s_lssComp != null
                    && s_compSentry != null && s_stEnabled != null && s_stTargetPlayer != null;
                EntryPoint.L.LogInfo(s_ok
                    ? "LSSHUD: 꺼진 센트리의 '보안 시스템 감지됨' 남는 버그 보정 켬"
                    : "LSSHUD: EOSExt.LevelSpawnedSentry 구조가 달라서 건너뜀 (버전 바뀜?)");
            }
            catch (Exception e)
            {
                EntryPoint.L.LogError($"LSSHUD 준비 실패: {e.Message}");
            }
        }

        /// <summary>Called from LssHudFixTicker.Update - does the real work at most 4 times a second.</summary>
        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now < s_next) return;
            // The next time is scheduled before Init and the checks, so even failing passes run at
            // most every 0.25 s; a Tick at 10.0 s blocks any pass until 10.25 s.
            s_next = now + 0.25f;
            if (!s_init) Init();
            if (!s_ok) return;
            try
            {
                object mgr = s_mgrCurrent.GetValue(null);
                if (mgr == null) return;
                var targeted = s_targetedSet.GetValue(mgr) as ICollection<int>;
                if (targeted == null || targeted.Count == 0) return;

                // s_lssInstances is indexed by id; an id outside it or at a null slot counts as stale ('목록에 없음').
                object lssMgr = s_lssMgrCurrent.GetValue(null);
                // insts is null when the manager or its list is missing; then every id reads as
                // having no instance and is removed directly.
                IList insts = lssMgr != null ? s_lssInstances.GetValue(lssMgr) as IList : null;
                s_tmp.Clear();
                foreach (var id in targeted) s_tmp.Add(id);
                foreach (int id in s_tmp)
                {
                    // An id that is negative or at least insts.Count yields null; for example, id
                    // 5 with 3 instances counts as missing.
                    object inst = insts != null && id >= 0 && id < insts.Count ? insts[id] : null;
                    string why = inst == null ? "센트리 목록에 없음" : WhyStuck(inst);
                    if (why == null) continue;
                    // With an instance, the manager's own handler receives it. Without one there
                    // is nothing to pass, so the id is removed directly and Clear is invoked once
                    // the set becomes empty.
                    if (inst != null)
                        s_unTargeted.Invoke(mgr, new[] { inst });
                    else
                    {
                        targeted.Remove(id);
                        if (targeted.Count == 0) s_clear.Invoke(mgr, null);
                    }
                    s_fixed++;
                    EntryPoint.L.LogInfo($"LSSHUD 센트리 #{id} '{NameOf(inst)}' {why} -> '보안 시스템 감지됨' 목록에서 뺌 (남은 {targeted.Count}, 누적 {s_fixed})");
                }
            }
            catch (Exception e)
            {
                s_errors++;
                // The error is logged on the 1st, 200th, 400th and later multiples of 200, so a
                // persistent failure does not flood the log.
                if (s_errors == 1 || s_errors % 200 == 0) EntryPoint.L.LogError($"LSSHUD 실패 ({s_errors}): {e.Message}");
            }
        }

        /// <summary>
        /// WhyStuck returns null for a healthy sentry, or else the reason from the first failing
        /// check. The checks run in order: state, enabled, targeting player, component, sentry,
        /// setup, active.
        /// </summary>
        private static string WhyStuck(object lss)
        {
            object state = s_lssState.GetValue(lss);
            if (state == null) return "상태 없음";
            // If a cast or getter here throws, Tick's catch ends the whole pass, and the remaining
            // ids wait for the next pass.
            if (!(bool)s_stEnabled.GetValue(state)) return "꺼짐";
            if (!(bool)s_stTargetPlayer.GetValue(state)) return "플레이어 조준 안 함";
            // The value is cast to UnityEngine.Object so that == null uses Unity's overload, which
            // also treats destroyed objects as null.
            var comp = s_lssComp.GetValue(lss) as UnityEngine.Object;
            if (comp == null) return "센트리 오브젝트 없음";
            var sentry = s_compSentry.GetValue(comp) as SentryGunInstance;
            if (sentry == null) return "센트리 오브젝트 없음";
            if (!sentry.m_isSetup) return "업데이트 멈춤 (m_isSetup false)";
            if (!sentry.isActiveAndEnabled) return "업데이트 멈춤 (비활성)";
            return null;
        }

        /// <summary>
        /// NameOf never throws, because any failure yields "?"; this keeps the log call inside
        /// Tick's loop from aborting it.
        /// </summary>
        private static string NameOf(object lss)
        {
            try
            {
                if (lss == null || s_lssDef == null || s_defName == null) return "?";
                object def = s_lssDef.GetValue(lss);
                return def == null ? "?" : s_defName.GetValue(def) as string ?? "?";
            }
            catch { return "?"; }
        }
    }

    internal class LssHudFixTicker : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop requires this IntPtr constructor for injected MonoBehaviour types.
        /// </summary>
        public LssHudFixTicker(IntPtr ptr) : base(ptr) { }
        private void Update()
        {
            long p = Prof.Now(); LssHudFix.Tick(); Prof.Add("LssHud", p);
        }
    }
}
