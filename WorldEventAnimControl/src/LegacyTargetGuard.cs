/*
 * Installs a Harmony prefix on another plugin's UpdateTracking method, at most once, after finding
 * that method by type name at run time. The prefix checks the navigation object, its owner enemy
 * and course node, the locomotion state, the target agent and every player in the level for
 * missing values. When any value is missing or a check throws, the prefix returns false so Harmony
 * skips the original method. Each skip is counted and logged on the first and every 5000th
 * occurrence.
 */
using Agents;
using Enemies;
using HarmonyLib;
using Player;

namespace WorldEventAnimControl;

// LEGACY 의 적 추적 UpdateTracking 이 빈 값에서 예외로 터지는 것을 막는다.
internal static class LegacyTargetGuard
{
    private static int s_skipped;
    private static bool s_applied;

    public static void Apply(Harmony harmony)
    {
        if (s_applied)
        {
            return;
        }
        // Set before the lookup, so a later call does not retry after a failed or absent lookup.
        s_applied = true;
        try
        {
            System.Type t = AccessTools.TypeByName("LEGACY.LegacyOverride.Patches.PrioritizeEnemyTargeting");
            System.Reflection.MethodInfo m =
                t != null ? AccessTools.Method(t, "UpdateTracking") : null;
            if (m == null)
            {
                EntryPoint.L.LogInfo("LegacyTargetGuard: LEGACY PrioritizeEnemyTargeting 없음 - 건너뜀");
                return;
            }
            harmony.Patch(m,
                prefix: new HarmonyMethod(typeof(LegacyTargetGuard), nameof(Prefix)));
            EntryPoint.L.LogInfo("LegacyTargetGuard: LEGACY 적 추적 예외 방지 적용");
        }
        catch (System.Exception e)
        {
            EntryPoint.L.LogError($"LegacyTargetGuard 적용 실패: {e.Message}");
        }
    }

    /// <summary>
    /// The prefix takes the patched method's first argument by position; returning true lets the
    /// original method run.
    /// </summary>
    private static bool Prefix(EnemyCourseNavigation __0)
    {
        try
        {
            if (__0 == null)
            {
                return Skip();
            }
            EnemyAgent ea = __0.m_owner;
            if (ea == null || ea.CourseNode == null)
            {
                return Skip();
            }
            EnemyLocomotion loco = ea.Locomotion;
            if (loco == null || loco.m_currentState == null)
            {
                return Skip();
            }
            AgentTarget t = __0.m_targetRef;
            if (t == null || t.m_agent == null || t.m_agent.CourseNode == null)
            {
                return Skip();
            }
            Il2CppSystem.Collections.Generic.List<PlayerAgent> agents =
                PlayerManager.PlayerAgentsInLevel;
            if (agents == null)
            {
                return Skip();
            }
            for (int i = 0; i < agents.Count; i++)
            {
                PlayerAgent a = agents[i];
                if (a == null)
                {
                    return Skip();
                }
                // Dead players without a course node pass; only a living player without one causes
                // a skip.
                if (a.Alive && a.CourseNode == null)
                {
                    return Skip();
                }
            }
            return true;
        }
        catch
        {
            return Skip();
        }
    }

    private static bool Skip()
    {
        s_skipped++;
        // Logs on skips 1, 5000, 10000 and so on, so repeated skips add few log lines.
        if (s_skipped == 1 || s_skipped % 5000 == 0)
        {
            EntryPoint.L.LogInfo($"LegacyTargetGuard: 빈 값이라 LEGACY 적 추적 건너뜀 (누적 {s_skipped})");
        }
        return false;
    }
}
