// Stand-in for the ScanPosOverride mod, found by type name: the override index of each scan core and the level's big pickups by id.
using ChainedPuzzles;

namespace ScanPosOverride.Managers
{
    /// <summary>Numbers the level's bioscan and cluster cores, each kind from 1, in the order of the level's puzzles.</summary>
    public class PuzzleOverrideManager
    {
        public static PuzzleOverrideManager Current { get; } = new();

        public uint GetBioscanCoreOverrideIndex(IntPtr pointer) => IndexOf<CP_Bioscan_Core>(pointer);
        public uint GetClusterCoreOverrideIndex(IntPtr pointer) => IndexOf<CP_Cluster_Core>(pointer);

        /// <summary>The core's number among the level's cores of its kind, a cluster's children right after it; 0 for a core not in the level.</summary>
        private static uint IndexOf<T>(IntPtr pointer) where T : iChainedPuzzleCore
        {
            uint n = 0;
            foreach (var inst in ChainedPuzzleManager.Current?.m_instances ?? new())
                foreach (var core in inst.m_chainedPuzzleCores)
                    foreach (var c in core?.TryCast<CP_Cluster_Core>() is { } cl ? cl.m_childCores.Prepend(core) : new[] { core })
                    {
                        if (c?.TryCast<T>() == null) continue;
                        n++;
                        if (c.Pointer == pointer) return n;
                    }
            return 0;
        }
    }

    /// <summary>The big pickups (carry items) of the level, numbered from 1 in the order they were placed.</summary>
    public class PuzzleReqItemManager
    {
        public static PuzzleReqItemManager Current { get; } = new();

        public Dictionary<int, CarryItemPickup_Core> BigPickupItemsInLevel
            => UnityEngine.Object.FindObjectsOfType<CarryItemPickup_Core>().Select((c, i) => (c, i)).ToDictionary(e => e.i + 1, e => e.c);
    }
}
