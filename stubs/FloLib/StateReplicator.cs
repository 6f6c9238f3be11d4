// Stand-in for FloLib.Networks.Replications: a replicated state slot. The session is one machine and it is the master, so SetState applies locally.
namespace FloLib.Networks.Replications
{
    public enum LifeTimeType { Permanent, Session }

    public interface IStateReplicatorHolder<S> where S : struct
    {
        void OnStateChange(S oldState, S state, bool isRecall);
    }

    public sealed partial class StateReplicator<S> where S : struct
    {
        private static readonly Dictionary<uint, StateReplicator<S>> s_replicators = new();

        public uint ID { get; private set; }
        public LifeTimeType LifeTime { get; private set; }
        public IStateReplicatorHolder<S> Holder { get; private set; }
        public S State { get; private set; }
        public bool IsValid => ID != 0;
        public event Action<S, S, bool> OnStateChanged;

        /// <summary>A new replicator under an unused non-zero id, or null (id 0 is reserved; an id in use is refused).</summary>
        public static StateReplicator<S> Create(uint replicatorID, S startState, LifeTimeType lifeTime, IStateReplicatorHolder<S> holder = null)
        {
            if (replicatorID == 0 || s_replicators.ContainsKey(replicatorID)) return null;
            var r = new StateReplicator<S> { ID = replicatorID, LifeTime = lifeTime, Holder = holder, State = startState };
            s_replicators[replicatorID] = r;
            return r;
        }

        /// <summary>As the master: the state changes at once and the change handlers run here.</summary>
        public void SetState(S state)
        {
            if (!IsValid) return;
            var old = State;
            State = state;
            OnStateChanged?.Invoke(old, state, false);
            Holder?.OnStateChange(old, state, false);
        }

        public void Unload()
        {
            if (!IsValid) return;
            s_replicators.Remove(ID);
            ID = 0;
        }
    }
}
