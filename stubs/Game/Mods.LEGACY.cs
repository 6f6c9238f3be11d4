// Stand-in for the LEGACY mod, found by type name: its enemy-targeting patch that turns an enemy to a living player in its own course node.
using Enemies;
using Player;

namespace LEGACY.LegacyOverride.Patches
{
    public static class PrioritizeEnemyTargeting
    {
        /// <summary>Runs after EnemyCourseNavigation's tracking update; reads the owner's and the target's course nodes (throws on a missing one, as the mod does).</summary>
        public static void UpdateTracking(EnemyCourseNavigation __instance)
        {
            var node = __instance.m_owner.CourseNode;
            if (__instance.m_targetRef.m_agent.CourseNode == node) return;
            foreach (var p in PlayerManager.PlayerAgentsInLevel)
                if (p.Alive && p.CourseNode == node) { __instance.m_targetRef.m_agent = p; return; }
        }
    }
}
