// Stand-in for the game's global-namespace enemy types: enemy damage and limbs, hit reactions, survival waves and the Mastermind.
using Agents;
using AIGraph;
using Enemies;
using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public enum eLimbDamageType { Normal = 0, Weakspot = 1, Armor = 2 }
public enum DamageNoiseLevel { Normal = 0, Low = 1, None = 2 }
public enum ES_HitreactType { None = 0, Light = 1, Heavy = 2, ToDeath = 3 }
public enum ES_HitreactDirectionType { Forward = 0, Backward = 1, Left = 2, Right = 3 }
public enum SurvivalWaveSpawnType
{
    InRelationToClosestAlivePlayer = 0, InSuppliedCourseNodeZone = 1, InSuppliedCourseNode = 2,
    InSuppliedCourseNode_OnPosition = 3, ClosestToSuppliedNodeButNoBetweenPlayers = 4, FromElevatorDirection = 5,
}

/// <summary>A unit direction sent over the network.</summary>
public partial struct LowResVector3_Normalized
{
    public Vector3 Value;
}

/// <summary>One bullet hit on an enemy, as sent to the master.</summary>
public partial struct pBulletDamageData
{
    public float damage;
    public pAgent source;
    public int limbID;
    public Vector3 localPosition;
    public LowResVector3_Normalized direction;
    public bool allowDirectionalBonus;
    public float staggerMulti, precisionMulti;
    public uint gearCategoryId;
}

/// <summary>One hittable part of an enemy (head, body, tumour ...).</summary>
public partial class Dam_EnemyDamageLimb : MonoBehaviour
{
    public Dam_EnemyDamageLimb(IntPtr p) : base(p) { }
    public int m_limbID;
    public eLimbDamageType m_type;
    public float m_armorDamageMulti = 1f;
    public float m_weakspotDamageMulti = 1f;

    /// <summary>The factor a hit on this limb is multiplied by.</summary>
    internal float DamageMulti(float precisionMulti) => m_type switch
    {
        eLimbDamageType.Weakspot => m_weakspotDamageMulti * precisionMulti,
        eLimbDamageType.Armor => m_armorDamageMulti,
        _ => 1f,
    };
}

/// <summary>An enemy's health: hits on its limbs take it down, and at zero the enemy dies.</summary>
public partial class Dam_EnemyDamageBase : MonoBehaviour
{
    public Dam_EnemyDamageBase(IntPtr p) : base(p) { }

    public EnemyAgent Owner;
    public float HealthMax;
    public float Health;
    public Il2CppReferenceArray<Dam_EnemyDamageLimb> DamageLimbs = new(0);

    /// <summary>A bullet hit: sent to the master, which is this session, so received at once.</summary>
    public void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal, bool allowDirectionalBonus = false, int limbID = 0, float staggerMulti = 1f, float precisionMulti = 1f, uint gearCategoryId = 0u)
    {
        var data = new pBulletDamageData
        {
            damage = dam, limbID = limbID, localPosition = position - transform.position,
            direction = new LowResVector3_Normalized { Value = direction.normalized },
            allowDirectionalBonus = allowDirectionalBonus, staggerMulti = staggerMulti, precisionMulti = precisionMulti,
            gearCategoryId = gearCategoryId,
        };
        data.source.Set(sourceAgent);
        ReceiveBulletDamage(data);
    }

    /// <summary>The master applies a bullet hit: the limb's multiplier, then the health loss.</summary>
    public void ReceiveBulletDamage(pBulletDamageData data)
    {
        if (Owner == null || !Owner.Alive) return;
        float multi = 1f;
        foreach (var l in DamageLimbs) if (l != null && l.m_limbID == data.limbID) { multi = l.DamageMulti(data.precisionMulti); break; }
        Health = Mathf.Max(0f, Health - data.damage * multi);
        if (Health <= 0f) Owner.OnDead();
    }
}

/// <summary>The enemy's hit reaction state.</summary>
public partial class ES_Hitreact : ES_Base
{
    public ES_HitreactType m_currentReactionType;
    public ES_HitreactDirectionType m_currentDirection;

    /// <summary>Where a hit coming along dir lands, seen from the enemy.</summary>
    public static ES_HitreactDirectionType GetDirection(Transform transform, Vector3 dir)
    {
        var local = transform.InverseTransformDirection(dir);
        if (Mathf.Abs(local.x) > Mathf.Abs(local.z)) return local.x > 0f ? ES_HitreactDirectionType.Left : ES_HitreactDirectionType.Right;
        return local.z > 0f ? ES_HitreactDirectionType.Forward : ES_HitreactDirectionType.Backward;
    }

    public bool CanHitreact(ES_HitreactType type, bool forceHitreact)
        => m_enemyAgent != null && m_enemyAgent.Alive && (forceHitreact || m_locomotion.CurrentStateEnum != ES_StateEnum.Hibernate);

    public void ActivateState(ES_HitreactType type, ES_HitreactDirectionType direction, bool forceHitreact, Agent damageSource, Vector3 damagePos, DamageNoiseLevel noiseLevel)
    {
        m_currentReactionType = type;
        m_currentDirection = direction;
        m_locomotion.ChangeState(ES_StateEnum.Hitreact);
    }
}

/// <summary>A wave of enemies that keeps spawning groups while it runs.</summary>
public partial class SurvivalWave : Il2CppSystem.Object
{
    /// <summary>Where one group of the wave comes in.</summary>
    public partial class ScoredSpawnPoint : Il2CppSystem.Object
    {
        public AIG_CourseNode courseNode;
        public AIG_INode node;
        public AIG_CoursePortal firstCoursePortal;
    }

    public SurvivalWaveSettingsDataBlock m_settings;
    public uint m_populationDataID;
    public SurvivalWaveSpawnType m_spawnType;
    public AIG_CourseNode m_courseNode;
    public readonly System.Collections.Generic.List<EnemyGroup> m_groups = new();

    /// <summary>Spawns one group: a spawn point by the spawn type, then the group registered and started.</summary>
    public void SpawnGroup()
    {
        var sp = m_spawnType == SurvivalWaveSpawnType.FromElevatorDirection ? GetScoredSpawnPoint_DirectionalWeight() : GetScoredSpawnPoint();
        if (sp == null || sp.courseNode == null) return;
        var group = new EnemyGroup
        {
            SurvivalWave = this,
            CurrentCourseNode = sp.courseNode,
            GroupPosition = sp.node != null ? sp.node.Position : sp.courseNode.Position,
            m_wavePopulationData = GameDataBlockBase<SurvivalWavePopulationDataBlock>.GetBlock(m_populationDataID),
        };
        RegisterGroup(group);
        group.OnSpawn();
    }

    public void RegisterGroup(EnemyGroup group) => m_groups.Add(group);

    /// <summary>The wave's course node (else a living player's), at the first reachable node of its cluster.</summary>
    public ScoredSpawnPoint GetScoredSpawnPoint() => SpawnPointIn(WaveCourseNode());

    /// <summary>As GetScoredSpawnPoint; the weighting by direction is not modelled.</summary>
    public ScoredSpawnPoint GetScoredSpawnPoint_DirectionalWeight() => SpawnPointIn(WaveCourseNode());

    private AIG_CourseNode WaveCourseNode()
    {
        if (m_courseNode != null) return m_courseNode;
        foreach (var p in Player.PlayerManager.PlayerAgentsInLevel) if (p != null && p.Alive && p.CourseNode != null) return p.CourseNode;
        return null;
    }

    private static ScoredSpawnPoint SpawnPointIn(AIG_CourseNode cn)
    {
        if (cn == null) return null;
        var cl = cn.m_nodeCluster;
        var nodes = cl == null ? null : cl.m_reachableNodes.Count > 0 ? cl.m_reachableNodes : cl.m_nodes;
        return new ScoredSpawnPoint
        {
            courseNode = cn,
            node = nodes != null && nodes.Count > 0 ? nodes[0] : null,
            firstCoursePortal = cn.m_portals.Count > 0 ? cn.m_portals[0] : null,
        };
    }
}

/// <summary>Runs the level's enemy waves.</summary>
public partial class Mastermind : MonoBehaviour
{
    public Mastermind(IntPtr p) : base(p) { }

    /// <summary>The level's mastermind; set by the host or a test.</summary>
    public static Mastermind Current;
    public readonly System.Collections.Generic.List<SurvivalWave> m_survivalWaves = new();

    /// <summary>Whether any survival wave is running.</summary>
    public static bool HasSurvivalWaveSituation => Current != null && Current.m_survivalWaves.Count > 0;
}

/// <summary>One material slot of a character renderer, handed to shader value animators.</summary>
public partial class MaterialRef : ShaderValueAnimation.ISVA_MaterialHolder
{
    public MaterialRef() { }
    public MaterialRef(IntPtr p) : base(p) { }
    public Renderer m_renderer;
    public int m_materialIndex;

    /// <summary>Gives the renderer its own copy of the material, so later changes reach this slot only.</summary>
    public void MakeUnique()
    {
        if (m_material == null) return;
        var copy = new Material(m_material);
        if (m_renderer != null)
        {
            var mats = m_renderer.sharedMaterials.ToArray();
            if (m_materialIndex >= 0 && m_materialIndex < mats.Length) { mats[m_materialIndex] = copy; m_renderer.sharedMaterials = mats; }
        }
        m_material = copy;
    }
}

/// <summary>Keeps the material slots of a character's renderers (enemies' glowing materials).</summary>
public partial class CharacterMaterialHandler : MonoBehaviour
{
    public CharacterMaterialHandler(IntPtr p) : base(p) { }
    public Il2CppSystem.Collections.Generic.List<MaterialRef> m_materialRefs = new();

    /// <summary>Collects every material slot of the renderers below it.</summary>
    private void Awake()
    {
        m_materialRefs = new();
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            var mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++) m_materialRefs.Add(new MaterialRef { m_renderer = r, m_materialIndex = i, m_material = mats[i] });
        }
    }
}
