// Stand-in for the game's Enemies namespace: enemy agents, their locomotion state machine, AI, groups, spawning.
using Agents;
using AIGraph;
using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Enemies
{
    public enum ES_StateEnum
    {
        None = 0, PathMove, Hibernate, HibernateWakeUp, Hitreact, Knockdown, Stunned, Dead, InCombat,
        ScoutDetection, ScoutScream, KillPlayerAlert, StandStill, Stop, Sleeping, Jump,
    }

    /// <summary>What a spawn sends to every session.</summary>
    public partial struct pEnemySpawnData
    {
        public uint enemyID;
        public AgentMode mode;
        public Vector3 position;
        public Quaternion rotation;
        public AIG_CourseNode courseNode;
    }

    /// <summary>An enemy in the level: its data, its locomotion state machine, AI and damage.</summary>
    public partial class EnemyAgent : Agent
    {
        public EnemyAgent() { }
        public EnemyAgent(IntPtr p) : base(p) { }

        public uint EnemyDataID;
        public EnemyDataBlock EnemyData;
        public EnemyReplicator m_replicator;
        public CellSoundPlayer Sound;
        public CullingSystem.C_MovingCuller MovingCuller;

        public EnemyLocomotion Locomotion => GetComponent<EnemyLocomotion>();
        public EnemyAI AI => GetComponent<EnemyAI>();
        public Dam_EnemyDamageBase Damage => GetComponent<Dam_EnemyDamageBase>();
        public EnemyAbilities Abilities => GetComponent<EnemyAbilities>();
        public EnemyAppearance Appearance => GetComponent<EnemyAppearance>();

        /// <summary>Sets the enemy up from its spawn data, as every session does on spawn.</summary>
        public void Setup(pEnemySpawnData spawnData)
        {
            GlobalID = NewGlobalID();
            EnemyDataID = spawnData.enemyID;
            EnemyData = GameDataBlockBase<EnemyDataBlock>.GetBlock(spawnData.enemyID);
            transform.SetPositionAndRotation(spawnData.position, spawnData.rotation);
            Alive = true;
            CourseNode = spawnData.courseNode;
            m_replicator = new EnemyReplicator { m_owner = this };
            Sound = new CellSoundPlayer(spawnData.position);
            AI?.Setup(this, spawnData.mode);
            var dam = Damage;
            if (dam != null)
            {
                dam.Owner = this;
                dam.Health = dam.HealthMax;
                dam.DamageLimbs = new(GetComponentsInChildren<Dam_EnemyDamageLimb>(true).ToArray());
            }
            foreach (var b in GetComponentsInChildren<EAB_Birthing>(true)) b.m_owner = this;
            var sync = GetComponent<EnemySync>();
            if (sync != null) sync.m_agent = this;
            Locomotion?.Setup(this, spawnData.mode);
        }
    }

    public partial class EnemyAgent
    {
        /// <summary>Keeps the course nodes' enemy lists: a living enemy is listed in the node it stands in.</summary>
        protected override void OnCourseNodeChanged(AIG_CourseNode oldNode, AIG_CourseNode newNode)
        {
            oldNode?.m_enemiesInNode.Remove(this);
            if (Alive && newNode != null && !newNode.m_enemiesInNode.Contains(this)) newNode.m_enemiesInNode.Add(this);
        }

        /// <summary>A dead or removed enemy leaves its course node's list.</summary>
        internal void OnDead()
        {
            Alive = false;
            CourseNode?.m_enemiesInNode.Remove(this);
            Locomotion?.ChangeState(ES_StateEnum.Dead);
        }

        private void OnDestroy() => CourseNode?.m_enemiesInNode.Remove(this);

        /// <summary>Posts a sound event on the enemy's own sound player, at its position.</summary>
        public bool TryPostSound(uint soundID)
        {
            if (Sound == null) return false;
            Sound.Post(soundID, Position);
            return true;
        }
    }

    /// <summary>The enemy's network replicator.</summary>
    public partial class EnemyReplicator : Il2CppSystem.Object
    {
        public EnemyAgent m_owner;
        /// <summary>Removes the enemy from the level.</summary>
        public void Despawn() { if (m_owner != null) { m_owner.OnDead(); UnityEngine.Object.Destroy(m_owner.gameObject); } }
    }

    public enum EB_States { None = 0, Dead, Hibernating, InCombat, Patrolling, Scouting }

    /// <summary>The enemy's decision making: its mode, its target, its behaviour and its path over the course graph.</summary>
    public partial class EnemyAI : MonoBehaviour
    {
        public EnemyAI(IntPtr p) : base(p) { }
        public AgentMode Mode;
        public AgentTarget Target;
        public EnemyBehaviour m_behaviour;
        public EnemyCourseNavigation m_courseNavigation;

        public void Setup(EnemyAgent agent, AgentMode mode)
        {
            Mode = mode;
            m_behaviour = new EnemyBehaviour { m_currentStateName = mode switch { AgentMode.Hibernate => EB_States.Hibernating, AgentMode.Agressive => EB_States.InCombat, AgentMode.Patrolling => EB_States.Patrolling, AgentMode.Scout => EB_States.Scouting, _ => EB_States.None } };
            m_courseNavigation = new EnemyCourseNavigation { m_owner = agent, m_courseNode = agent.CourseNode };
        }
    }

    /// <summary>The enemy's behaviour state machine; only its current state's name is kept.</summary>
    public partial class EnemyBehaviour : Il2CppSystem.Object
    {
        public EB_States m_currentStateName;
    }

    /// <summary>The enemy's abilities (tentacles, birthing, ...).</summary>
    public partial class EnemyAbilities : MonoBehaviour
    {
        public EnemyAbilities(IntPtr p) : base(p) { }
        public bool CanTriggerAbilities = true;
    }

    /// <summary>The enemy's looks: glow colour and its animator setup.</summary>
    public partial class EnemyAppearance : MonoBehaviour
    {
        public EnemyAppearance(IntPtr p) : base(p) { }
        public Color m_glowColor;
        public ShaderValueAnimation.ShaderValueAnimatorSetup m_glowAnimatorSetup;
    }

    /// <summary>One state of the enemy locomotion state machine.</summary>
    public partial class ES_Base : Il2CppSystem.Object
    {
        public EnemyAgent m_enemyAgent;
        public EnemyLocomotion m_locomotion;
    }

    public partial class ES_StandStill : ES_Base { }
    public partial class ES_Knockdown : ES_Base { }

    /// <summary>The sleeping state: detection and heartbeat glow values.</summary>
    public partial class ES_Hibernate : ES_Base
    {
        public float m_detectionCurrent, m_detectionTarget, m_heartbeatInterval;
        public bool m_heartbeatActive;
        public Vector4 m_detectingColorVec, m_detectingSettingsVec, m_heartbeatColorVec, m_heartbeatSettingsVec;
    }

    /// <summary>The enemy's movement: a state machine of ES_ states keyed by ES_StateEnum.</summary>
    public partial class EnemyLocomotion : MonoBehaviour
    {
        public EnemyLocomotion(IntPtr p) : base(p) { }

        private System.Collections.Generic.Dictionary<ES_StateEnum, ES_Base> m_states = new();
        public ES_StateEnum m_currentStateEnum;
        public ES_Base m_currentState;
        public ES_StateEnum CurrentStateEnum => m_currentStateEnum;

        public ES_Hibernate Hibernate;
        public global::ES_Hitreact Hitreact;
        public ES_Knockdown Knockdown;

        /// <summary>The enemy model's animator and its speed as set up.</summary>
        public Animator m_animator;
        public float AnimSpeedOrg = 1f;

        public static readonly int s_hashForward = Animator.StringToHash("Forward");
        public static readonly int s_hashRight = Animator.StringToHash("Right");
        public static readonly int s_hashHibernationIn = Animator.StringToHash("HibernationIn");
        public static readonly int s_hashMoveOnGround = Animator.StringToHash("MoveOnGround");
        public static readonly Il2CppStructArray<int> s_hashHearbeats = new(new[] { Animator.StringToHash("Heartbeat1"), Animator.StringToHash("Heartbeat2"), Animator.StringToHash("Heartbeat3"), Animator.StringToHash("Heartbeat4") });

        /// <summary>The animator controller families enemies move with (a bit mask in EnemyMovementDataBlock).</summary>
        public enum AnimatorControllerHandleName
        {
            None = 0, EnemyLow = 1, EnemyCrawl = 2, EnemyCrawlFlip = 4, EnemyRunner = 8, EnemyFiddler = 16,
            EnemyGiant = 32, EnemyBig = 64, EnemyPouncer = 128, EnemyBirtherCrawlFlip = 256, EnemyShooter = 512,
        }

        /// <summary>A loaded animator controller of one family; handles register themselves by name.</summary>
        public partial class AnimatorControllerHandle : Il2CppSystem.Object
        {
            internal static readonly System.Collections.Generic.Dictionary<AnimatorControllerHandleName, AnimatorControllerHandle> s_handles = new();
            public AnimatorControllerHandleName Name;
            public RuntimeAnimatorController AnimatorController;
            public AnimatorControllerHandle(AnimatorControllerHandleName name) { Name = name; s_handles[name] = this; }
        }

        public static AnimatorControllerHandle GetAnimationControllerHandle(AnimatorControllerHandleName name)
            => AnimatorControllerHandle.s_handles.TryGetValue(name, out var h) ? h : null;

        /// <summary>Builds the states and enters the one the spawn mode asks for.</summary>
        public void Setup(EnemyAgent agent, AgentMode mode)
        {
            if (m_animator == null) m_animator = GetComponentInChildren<Animator>(true);
            AnimSpeedOrg = m_animator != null ? m_animator.speed : 1f;
            m_states = new();   // a fresh machine: an instantiated copy must not share its prefab's
            AddState(ES_StateEnum.Hibernate, Hibernate = new ES_Hibernate());
            AddState(ES_StateEnum.Hitreact, Hitreact = new global::ES_Hitreact());
            AddState(ES_StateEnum.Knockdown, Knockdown = new ES_Knockdown());
            AddState(ES_StateEnum.StandStill, new ES_StandStill());
            foreach (ES_StateEnum e in Enum.GetValues(typeof(ES_StateEnum)))
                if (e != ES_StateEnum.None && !m_states.ContainsKey(e)) AddState(e, new ES_Base());
            foreach (var s in m_states.Values) s.m_enemyAgent = agent;
            ChangeState(mode == AgentMode.Hibernate ? ES_StateEnum.Hibernate : ES_StateEnum.PathMove);
        }

        public void AddState(ES_StateEnum stateEnum, ES_Base state)
        {
            m_states[stateEnum] = state;
            state.m_locomotion = this;
            state.m_enemyAgent ??= GetComponent<EnemyAgent>();
        }

        public void ChangeState(ES_StateEnum state)
        {
            m_currentStateEnum = state;
            m_states.TryGetValue(state, out m_currentState);
        }
    }

    /// <summary>Makes enemies: instantiates the prefab of an enemy id and sets it up.</summary>
    public partial class EnemyAllocator : Il2CppSystem.Object
    {
        /// <summary>The game always has one allocator.</summary>
        public static EnemyAllocator Current = new();

        public EnemyAgent SpawnEnemy(uint persistantID, AIG_CourseNode courseNode, AgentMode mode, Vector3 position, Quaternion rotation, EnemyGroup group = null, int placementIndex = -1)
        {
            var prefab = EnemyPrefabManager.GetEnemyPrefab(persistantID);
            if (prefab == null) return null;
            var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            var agent = go.GetComponent<EnemyAgent>();
            if (agent == null) { UnityEngine.Object.Destroy(go); return null; }
            agent.Setup(new pEnemySpawnData { enemyID = persistantID, mode = mode, position = position, rotation = rotation, courseNode = courseNode });
            return agent;
        }
    }

    /// <summary>The enemy prefabs by enemy id, made from the level's enemy data blocks (kept under an inactive root, out of the scene).</summary>
    public partial class EnemyPrefabManager : Il2CppSystem.Object
    {
        private static readonly System.Collections.Generic.Dictionary<uint, GameObject> s_prefabs = new();
        private static GameObject s_root;

        public static GameObject GetEnemyPrefab(uint persistentID)
        {
            if (s_prefabs.TryGetValue(persistentID, out var p) && p) return p;
            var block = EnemyDataBlock.GetBlock(persistentID);
            if (block == null) return null;
            if (!s_root) { s_root = new GameObject("EnemyPrefabs"); s_root.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(s_root); }
            p = new GameObject(string.IsNullOrEmpty(block.name) ? "Enemy_" + persistentID : block.name);
            p.transform.SetParent(s_root.transform, false);
            p.AddComponent<EnemyAgent>();
            p.AddComponent<EnemyAI>();
            p.AddComponent<EnemyLocomotion>();
            p.AddComponent<Dam_EnemyDamageBase>();
            return s_prefabs[persistentID] = p;
        }
    }

    /// <summary>A group of enemies spawned together (a wave's group or a sleeping pack).</summary>
    public partial class EnemyGroup : Il2CppSystem.Object
    {
        public global::SurvivalWave SurvivalWave;
        public Vector3 GroupPosition;
        public AIG_CourseNode CurrentCourseNode;
        public SurvivalWavePopulationDataBlock m_wavePopulationData;

        /// <summary>Called when the group has been spawned.</summary>
        public void OnSpawn() { }
    }

    /// <summary>The birthing ability: gives birth to children up to a cap.</summary>
    public partial class EAB_Birthing : MonoBehaviour
    {
        public EAB_Birthing(IntPtr p) : base(p) { }
        public EnemyAgent m_owner;
        public int m_childrenMax, m_childrenAllowedSpawn, m_childrenPerBirthMin, m_childrenPerBirth;
        public float m_childrenCost, m_minDelayUntilNextBirth, m_maxDelayUntilNextBirth;

        /// <summary>Triggers a birth when the owner may use its abilities.</summary>
        public void Trigger()
        {
            if (m_owner != null && m_owner.Alive && (m_owner.Abilities == null || m_owner.Abilities.CanTriggerAbilities)) DoTrigger();
        }

        /// <summary>One birth: between the per-birth minimum and maximum children, as many as are still allowed.</summary>
        public void DoTrigger()
        {
            int born = Mathf.Min(UnityEngine.Random.Range(m_childrenPerBirthMin, m_childrenPerBirth + 1), m_childrenAllowedSpawn);
            if (born > 0) m_childrenAllowedSpawn -= born;
        }
    }

    /// <summary>The enemy's network sync component.</summary>
    public partial class EnemySync : MonoBehaviour
    {
        public EnemySync(IntPtr p) : base(p) { }
        public EnemyAgent m_agent;
    }

    /// <summary>The enemy's path following over the course graph: where it is, the node and portal it heads for.</summary>
    public partial class EnemyCourseNavigation : Il2CppSystem.Object
    {
        public enum NavigationalMode { None = 0, ToTarget, Patrol, Roam }

        public EnemyAgent m_owner;
        public NavigationalMode m_navigationalMode;
        public AIG_CourseNode m_courseNode, m_navNode;
        public bool m_hasNavPortal;
        public AIG_CoursePortal m_navPortal;
        public Vector3 m_onPortalPosition, m_insideNavNodePosition;
        public bool m_isInSameNodeAsPlayer;
        public int m_targetPlayerID = -1;
        public AgentTarget m_targetRef;
    }
}
