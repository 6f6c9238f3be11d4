// Stand-in for the game's Agents namespace: the base of players and enemies, their modes and targets.
using AIGraph;
using UnityEngine;

namespace Agents
{
    public enum AgentMode { Off = 0, Agressive = 1, Patrolling = 2, Scout = 3, Hibernate = 4 }

    /// <summary>A living thing in the level: players and enemies derive from it.</summary>
    public partial class Agent : MonoBehaviour
    {
        private static ushort s_nextID;

        public Agent() { GlobalID = NewGlobalID(); }
        public Agent(IntPtr p) : base(p) { GlobalID = NewGlobalID(); }

        /// <summary>The next free replication id (spawned copies take a new one in their Setup).</summary>
        protected static ushort NewGlobalID() => ++s_nextID;

        /// <summary>Id shared by all sessions (replication id).</summary>
        public ushort GlobalID;
        public bool Alive = true;
        private AIG_CourseNode m_courseNode;
        /// <summary>The course node the agent stands in.</summary>
        public AIG_CourseNode CourseNode
        {
            get => m_courseNode;
            set { var old = m_courseNode; m_courseNode = value; if (old != value) OnCourseNodeChanged(old, value); }
        }
        protected virtual void OnCourseNodeChanged(AIG_CourseNode oldNode, AIG_CourseNode newNode) { }
        public Vector3 Position { get => transform.position; set => transform.position = value; }
        /// <summary>The dimension of the course node the agent stands in.</summary>
        public eDimensionIndex DimensionIndex => CourseNode?.m_dimension != null ? CourseNode.m_dimension.DimensionIndex : eDimensionIndex.Reality;
    }

    /// <summary>What an enemy aims at.</summary>
    public partial class AgentTarget : Il2CppSystem.Object
    {
        public Agent m_agent;
        /// <summary>Where the target is, and where on the graph the enemy heads for it.</summary>
        public Vector3 m_position, m_navigationPosition;
        public int m_nodeDistance;
        public float m_offGraphBuildup;
    }

    /// <summary>A network reference to an agent.</summary>
    public partial struct pAgent
    {
        private Agent m_agent;
        public void Set(Agent a) => m_agent = a;
        public bool TryGet(out Agent a) { a = m_agent; return a != null; }
    }
}
