// Stand-in for the EOSExt.LevelSpawnedSentry mod, found by type name: its sentry list, sentry state and the "targeted by security system" HUD set.
using System.Collections.Generic;
using UnityEngine;

namespace EOSExt.LevelSpawnedSentry
{
    /// <summary>Holds the level's sentries, indexed by their id.</summary>
    public class LevelSpawnedSentryManager
    {
        public static LevelSpawnedSentryManager Current { get; } = new();
        public List<LSS> LSSInstances { get; } = new();
    }

    /// <summary>One level-spawned sentry: its id (slot in LSSInstances), synced state, sentry component and definition.</summary>
    public class LSS
    {
        public int ID { get; set; }
        public Definition.LSSSyncState State { get; set; }
        public Impl.LSSComp LSSComp { get; set; }
        public Definition.LevelSpawnedSentryDefinition Def { get; set; }
    }
}

namespace EOSExt.LevelSpawnedSentry.Definition
{
    public class LSSSyncState
    {
        public bool Enabled { get; set; }
        public bool TargetPlayer { get; set; }
    }

    public class LevelSpawnedSentryDefinition
    {
        public string WorldEventObjectFilter { get; set; } = "";
    }
}

namespace EOSExt.LevelSpawnedSentry.Impl
{
    /// <summary>The component on the sentry's GameObject, pointing at its sentry gun.</summary>
    public class LSSComp : MonoBehaviour
    {
        public LSSComp(IntPtr p) : base(p) { }
        public SentryGunInstance Sentry { get; set; }
    }
}

namespace EOSExt.LevelSpawnedSentry.PlayerGUIMessage
{
    /// <summary>The ids of the sentries targeting the local player; the alert shows while the set is not empty.</summary>
    public class PlayerGUIMessageManager
    {
        public static PlayerGUIMessageManager Current { get; } = new();
        public HashSet<int> m_targetedByLSS = new();

        /// <summary>A sentry stopped targeting the local player: its id leaves the set, and the alert is cleared once none is left.</summary>
        public void OnLocalPlayerUnTargeted(LSS lss)
        {
            m_targetedByLSS.Remove(lss.ID);
            if (m_targetedByLSS.Count == 0) Clear();
        }

        public void Clear() => m_targetedByLSS.Clear();
    }
}
