// Stand-in for the LocalProgression mod, found by type name: the sector counter that sums a rundown tier's cleared expeditions, and whether a clear counts as one without booster and checkpoint.
using GameData;

namespace LocalProgression
{
    public class LocalProgressionManager
    {
        /// <summary>Counts the enabled expeditions of one tier of the rundown (the tier's share of the sector counters).</summary>
        public static int AccumulateTierClearance(RundownDataBlock rundownDB, eRundownTier tier)
        {
            var list = tier switch
            {
                eRundownTier.TierA => rundownDB.TierA, eRundownTier.TierB => rundownDB.TierB, eRundownTier.TierC => rundownDB.TierC,
                eRundownTier.TierD => rundownDB.TierD, _ => rundownDB.TierE,
            };
            int n = 0;
            foreach (var e in list) if (e != null && e.Enabled) n++;
            return n;
        }

        /// <summary>Whether a clear is recorded as a clear of every sector with no booster and no checkpoint used.</summary>
        public static bool AllSectorCompletedWithoutBoosterAndCheckpoint(bool mainLayer, bool secondaryLayer, bool thirdLayer, bool boosterUsed, bool checkpointUsed)
            => mainLayer && secondaryLayer && thirdLayer && !boosterUsed && !checkpointUsed;
    }
}
