// Stand-in for the game's SNetwork namespace: a one-machine session that is the master.
namespace SNetwork
{
    public enum SNet_ChannelType { GameOrderCritical = 0, GameNonCritical = 1 }

    /// <summary>The session: one machine, which is the master; its local player is set by the host.</summary>
    public static partial class SNet
    {
        public static SNet_Player LocalPlayer { get; set; }
        public static bool IsMaster { get; set; } = true;
        public static SNet_Player Master => IsMaster ? LocalPlayer : null;
        public static bool HasMaster => Master != null;
    }

    /// <summary>A player of the session (human or bot).</summary>
    public partial class SNet_Player : Il2CppSystem.Object
    {
        public ulong Lookup;
        public string NickName = "";
        public bool IsLocal;
        public bool IsBot;
    }

    /// <summary>Network structs that carry a player reference.</summary>
    public partial class SNetStructs : Il2CppSystem.Object
    {
        public partial struct pPlayer
        {
            private SNet_Player m_player;
            public void SetPlayer(SNet_Player p) => m_player = p;
            public bool TryGetPlayer(out SNet_Player p) { p = m_player; return p != null; }
        }
    }

    /// <summary>A replicated object: its id and the object that supplies its state.</summary>
    public partial class IReplicator : Il2CppSystem.Object
    {
        public ushort Key;
        public Il2CppSystem.Object ReplicatorSupplier;
    }

    /// <summary>The replicators of the session by id.</summary>
    public static partial class SNet_Replication
    {
        public static readonly Dictionary<ushort, IReplicator> Replicators = new();
        public static bool TryGetReplicator(ushort key, out IReplicator replicator) => Replicators.TryGetValue(key, out replicator);
    }
}
