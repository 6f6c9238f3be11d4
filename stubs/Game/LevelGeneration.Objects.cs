// Stand-in for the game's LevelGeneration namespace: level objects (gates, doors, lights, generators, terminals, world events, markers, item distribution).
using AIGraph;
using CullingSystem;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SNetwork;
using UnityEngine;

namespace LevelGeneration
{
    using Il2CppSystem.Collections.Generic;

    // ---------- gates and doors ----------

    /// <summary>A door spawned in a gate (the game's iLG_Door_Core): security and weak doors derive from it.</summary>
    public partial class iLG_Door_Core : MonoBehaviour { public iLG_Door_Core(IntPtr p) : base(p) { } }

    public enum LG_GateType : byte { Small, Medium, Large, FreeSize }

    /// <summary>A gate between two areas, holding its spawned door and course portal.</summary>
    public partial class LG_Gate : MonoBehaviour
    {
        public LG_Gate(IntPtr p) : base(p) { }
        public LG_GateType m_type;
        public LG_Area m_linksFrom, m_linksTo;
        public iLG_Door_Core SpawnedDoor;
        public UnityEngine.AI.NavMeshObstacle m_navmeshObstacle;
        public AIG_CoursePortal CoursePortal;
        public BoxCollider m_nodeCollider;
        public bool m_nodesCollected;
        public List<AIG_INode> m_nodes = new();

        /// <summary>Passable when there is no door, or its door is open or destroyed.</summary>
        public bool IsTraversable
        {
            get
            {
                var status = SpawnedDoor is LG_SecurityDoor s ? s.LastStatus : SpawnedDoor is LG_WeakDoor w ? w.LastStatus : eDoorStatus.Open;
                return status == eDoorStatus.Open || status == eDoorStatus.Destroyed;
            }
        }
        public bool m_isTraversable => IsTraversable;
    }

    /// <summary>A gate inside a geomorph, between two of its areas.</summary>
    public partial class LG_InternalGate : LG_Gate { public LG_InternalGate(IntPtr p) : base(p) { } }

    /// <summary>A door's synced state; interactions change it at once (this machine is the master).</summary>
    public partial class LG_Door_Sync : Il2CppSystem.Object
    {
        public pDoorState m_currentState = new() { status = eDoorStatus.Closed };

        public pDoorState GetCurrentSyncState() => m_currentState;

        public void AttemptDoorInteraction(eDoorInteractionType interaction, float timer, float value, Vector3 position, Agents.Agent source)
        {
            m_currentState.status = interaction switch
            {
                eDoorInteractionType.Open => eDoorStatus.Open,
                eDoorInteractionType.Close => eDoorStatus.Closed,
                eDoorInteractionType.Unlock => eDoorStatus.Unlocked,
                _ => eDoorStatus.Destroyed,
            };
        }
    }

    public partial class LG_SecurityDoor : iLG_Door_Core
    {
        public LG_SecurityDoor(IntPtr p) : base(p) { }
        public LG_Gate Gate;
        public LG_Door_Sync m_sync = new();
        public eDoorStatus LastStatus => m_sync != null ? m_sync.m_currentState.status : eDoorStatus.None;
    }

    public partial class LG_WeakDoor : iLG_Door_Core
    {
        public LG_WeakDoor(IntPtr p) : base(p) { }
        public LG_Gate Gate;
        public LG_Door_Sync m_sync = new();
        public eDoorStatus LastStatus => m_sync != null ? m_sync.m_currentState.status : eDoorStatus.None;
    }

    /// <summary>Bulkhead controller: the bulkhead doors it opens, per layer, and its key interaction.</summary>
    public partial class LG_BulkheadDoorController_Core : MonoBehaviour
    {
        public LG_BulkheadDoorController_Core(IntPtr p) : base(p) { }
        public Il2CppSystem.Collections.Generic.Dictionary<LG_LayerType, LG_SecurityDoor> m_connectedBulkheadDoors = new();
        public Interact_RequireKeyItem m_intUseKeyItem;
    }

    /// <summary>Splits an area at a portal: the pieces standing in, in front of and behind the crossing.</summary>
    public partial class LG_PortalDivider : MonoBehaviour
    {
        public LG_PortalDivider(IntPtr p) : base(p) { }
        public Transform m_crossing, m_inFront, m_behind;
    }

    // ---------- lights ----------

    public enum LG_LightCategory { General, Special, Independent, Sign, Door, Emergency }

    /// <summary>A level light: colour and intensity, driving its Unity lights and its culling light.</summary>
    public partial class LG_Light : MonoBehaviour
    {
        public LG_Light(IntPtr p) : base(p) { }
        public LG_LightCategory m_category;
        public Color m_color = Color.white;
        public float m_intensity = 1f;

        public float GetIntensity() => m_intensity;

        public void ChangeIntensity(float intensity)
        {
            m_intensity = intensity;
            foreach (var l in GetComponentsInChildren<Light>(true)) l.intensity = intensity;
        }

        /// <summary>Switches the light: this component, its Unity lights and its culling light.</summary>
        public void SetEnabled(bool enabled)
        {
            this.enabled = enabled;
            foreach (var l in GetComponentsInChildren<Light>(true)) l.enabled = enabled;
            GetC_Light()?.SetOn(enabled);
        }

        public void GetUnityLights(List<Light> lights)
        {
            foreach (var l in GetComponentsInChildren<Light>(true)) lights.Add(l);
        }

        public C_Light GetC_Light() => GetComponentInChildren<C_Light>(true);
    }

    // ---------- power generator ----------

    public enum ePowerGeneratorStatus : byte { UnPowered, Powered }

    public partial struct pPowerGeneratorState
    {
        public ePowerGeneratorStatus status;
        public pItemData itemDataThatChangedTheState;
    }

    /// <summary>A generator taking a power cell; it reports each status change through SyncStatusChanged.</summary>
    public partial class LG_PowerGenerator_Core : MonoBehaviour
    {
        public LG_PowerGenerator_Core(IntPtr p) : base(p) { }
        public string PublicName;
        public AIG_CourseNode SpawnNode;
        public bool m_isWardenObjective;
        public LG_SecurityDoor LinkedSecurityDoor;
        public LG_GenericCarryItemInteractionTarget m_powerCellInteractionTargetComp;
        public LG_GenericTerminalItem m_terminalItem;
        public bool m_canTakePowerCell;
        public pPowerGeneratorState m_currentState;

        /// <summary>Finds its insert target and terminal item below it.</summary>
        public void Setup()
        {
            m_powerCellInteractionTargetComp = GetComponentInChildren<LG_GenericCarryItemInteractionTarget>(true);
            m_terminalItem = GetComponentInChildren<LG_GenericTerminalItem>(true);
        }

        public void SetupAsSecurityDoorLock(LG_SecurityDoor door)
        {
            LinkedSecurityDoor = door;
        }

        public void SetCanTakePowerCell(bool canTake) => m_canTakePowerCell = canTake;

        /// <summary>Powers the generator if it takes a cell; the state carries the inserted item's id.</summary>
        public void AttemptPowerCellInsert(SNet_Player player, Item itemInInventory)
        {
            if (!m_canTakePowerCell || m_currentState.status == ePowerGeneratorStatus.Powered) return;
            var item = new pItemData { itemID_gearCRC = itemInInventory != null && itemInInventory.ItemDataBlock != null ? itemInInventory.ItemDataBlock.persistentID : 0u };
            SyncStatusChanged(new pPowerGeneratorState { status = ePowerGeneratorStatus.Powered, itemDataThatChangedTheState = item }, false);
        }

        public void AttemptPowerCellRemove(SNet_Player player, Item itemInLevel)
        {
            if (m_currentState.status != ePowerGeneratorStatus.Powered) return;
            SyncStatusChanged(new pPowerGeneratorState { status = ePowerGeneratorStatus.UnPowered }, false);
        }

        /// <summary>Applies a new state (from this machine or the network).</summary>
        public void SyncStatusChanged(pPowerGeneratorState state, bool isDropinState)
        {
            m_currentState = state;
        }
    }

    /// <summary>Where a carry item (power cell) is inserted; CarryItemAlign is where it sits.</summary>
    public partial class LG_GenericCarryItemInteractionTarget : MonoBehaviour
    {
        public LG_GenericCarryItemInteractionTarget(IntPtr p) : base(p) { }
        public eCarryItemInsertTargetType m_insertType;
        public eCarryItemInsertTargetType InsertType => m_insertType;
        public bool m_removeItemOnInsert;
        public Transform CarryItemAlign;
    }

    /// <summary>The terminal listing entry of a level object.</summary>
    public partial class LG_GenericTerminalItem : MonoBehaviour { public LG_GenericTerminalItem(IntPtr p) : base(p) { } }

    /// <summary>Registry of level interaction items and level-wide sound messages.</summary>
    public partial class LG_LevelInteractionManager : MonoBehaviour
    {
        public LG_LevelInteractionManager(IntPtr p) : base(p) { }
        /// <summary>Terminal items listed for the level (set up by the host or a test).</summary>
        public static readonly System.Collections.Generic.List<LG_GenericTerminalItem> TerminalItems = new();
        /// <summary>Wave roars sent, oldest first.</summary>
        public static readonly System.Collections.Generic.List<(byte enemyType, byte roarSize, bool isOutside, Vector3 position)> WaveRoarsSent = new();

        public static void DeregisterTerminalItem(LG_GenericTerminalItem item) => TerminalItems.Remove(item);

        public static void SendWaveRoarSoundInformation(byte enemyType, byte roarSize, bool isOutside, Vector3 position)
            => WaveRoarsSent.Add((enemyType, roarSize, isOutside, position));
    }

    // ---------- terminals ----------

    /// <summary>A terminal's command interpreter: its commands by name and the lines it has output.</summary>
    public partial class LG_ComputerTerminalCommandInterpreter : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.Dictionary<string, TERM_Command> m_commandsPerString = new();
        public readonly System.Collections.Generic.List<string> m_outputLines = new();

        public void AddOutput(TerminalLineType lineType, string line, float time, TerminalSoundType soundTypeStart, TerminalSoundType soundTypeEnd)
            => m_outputLines.Add(line);
    }

    public partial class LG_ComputerTerminal : MonoBehaviour
    {
        public LG_ComputerTerminal(IntPtr p) : base(p) { }
        public string PublicName;
        public LG_ComputerTerminalCommandInterpreter m_command = new();
        public GameObject m_interfaceScreen, m_loginScreen;
        public TMPro.TextMeshPro m_text;
        /// <summary>The local player using the terminal, if any.</summary>
        public Player.PlayerAgent m_localInteractionSource;

        /// <summary>The player left the terminal's proximity; proximity effects are not drawn here.</summary>
        public void OnProximityExit() { }

        /// <summary>The local player leaves the terminal view.</summary>
        public void ExitFPSView() => m_localInteractionSource = null;
    }

    // ---------- world events and animation ----------

    public partial class LG_WorldEventObject : MonoBehaviour { public LG_WorldEventObject(IntPtr p) : base(p) { } }

    public partial class LG_InteractWorldEventTrigger : MonoBehaviour { public LG_InteractWorldEventTrigger(IntPtr p) : base(p) { } }

    /// <summary>The sequencers a world event starts.</summary>
    public partial class LG_WorldEventAnimationTrigger : MonoBehaviour
    {
        public LG_WorldEventAnimationTrigger(IntPtr p) : base(p) { }
        public Il2CppReferenceArray<LG_AnimationSequencer> m_animationsOnTrigger;
    }

    /// <summary>One step of a sequence; it may start another sequencer.</summary>
    public partial class LG_AnimationSequencerData : Il2CppSystem.Object
    {
        public LG_AnimationSequencer AnimationSequence;
    }

    /// <summary>Plays an animator and the sequencers its steps name.</summary>
    public partial class LG_AnimationSequencer : MonoBehaviour
    {
        public LG_AnimationSequencer(IntPtr p) : base(p) { }
        public Animator m_animator;
        public Il2CppReferenceArray<LG_AnimationSequencerData> m_sequence;
        public bool m_isPlaying;

        public void StartSequence()
        {
            if (m_isPlaying) return;
            m_isPlaying = true;
            if (m_sequence != null) foreach (var d in m_sequence) d?.AnimationSequence?.StartSequence();
        }

        public void StopSequence() => m_isPlaying = false;
    }

    // ---------- markers and spawners ----------

    /// <summary>A marker object that spawned prefabs are placed under.</summary>
    public partial class LG_MarkerProducer : MonoBehaviour { public LG_MarkerProducer(IntPtr p) : base(p) { } }

    /// <summary>A place where a function marker may be spawned: under a producer, or at a local position under a parent.</summary>
    public partial class LG_MarkerSpawner : Il2CppSystem.Object
    {
        public LG_MarkerProducer m_producerSource;
        public GameObject m_parent;
        public Vector3 m_localPosition;
    }

    public partial class LG_MarkerSpawnerGroup : Il2CppSystem.Object
    {
        public List<LG_MarkerSpawner> m_spawners = new();
    }

    /// <summary>Spawns a nested prefab under itself at build time.</summary>
    public partial class LG_PrefabSpawner : MonoBehaviour
    {
        public LG_PrefabSpawner(IntPtr p) : base(p) { }
        public GameObject m_prefab;
        public bool m_isBuilt;
    }

    /// <summary>The point an area's AI graph is grown from.</summary>
    public partial class LG_AreaAIGraphSource : MonoBehaviour { public LG_AreaAIGraphSource(IntPtr p) : base(p) { } }

    // ---------- items and resources ----------

    public partial class LG_WeakResourceContainer : MonoBehaviour { public LG_WeakResourceContainer(IntPtr p) : base(p) { } }

    /// <summary>The synced state of a pickup item (carried, placed in the level, ...).</summary>
    public partial class LG_PickupItem_Sync : MonoBehaviour
    {
        public LG_PickupItem_Sync(IntPtr p) : base(p) { }
        public pPickupItemState m_currentState;

        public pPickupItemState GetCurrentState() => m_currentState;
        public void SetCurrentState_NoSync(pPickupItemState state) => m_currentState = state;

        /// <summary>Applies a pick-up or place request at once (this machine is the master).</summary>
        public void AttemptPickupInteraction(ePickupItemInteractionType type, SNet_Player player, pItemData_Custom custom, Vector3 position, Quaternion rotation, AIG_CourseNode node, bool droppedOnFloor, bool forceUpdate)
        {
            var s = m_currentState;
            s.custom = custom;
            if (type == ePickupItemInteractionType.Place)
            {
                s.status = ePickupItemStatus.PlacedInLevel;
                s.placement.position = position;
                s.placement.rotation = rotation;
                s.placement.node = node;
                s.placement.droppedOnFloor = droppedOnFloor;
                s.placement.linkedToMachine = false;
                transform.SetPositionAndRotation(position, rotation);
            }
            else if (type == ePickupItemInteractionType.PickUp)
            {
                s.status = ePickupItemStatus.PickedUp;
                s.pPlayer.SetPlayer(player);
            }
            m_currentState = s;
        }
    }

    public enum eResourceContainerSpawnType { Health, AmmoWeapon, AmmoTool, PackDisinfection }

    /// <summary>One pack put in a resource container: its type and amount (1 = one full pack).</summary>
    public partial class ResourceContainerSpawnData : Il2CppSystem.Object
    {
        public eResourceContainerSpawnType m_type;
        public int m_comType;
        public float m_ammo;
    }

    /// <summary>An item waiting to be distributed to a course node of the zone.</summary>
    public partial class LG_DistributeItem : Il2CppSystem.Object
    {
        public AIG_CourseNode m_assignedNode;
    }

    public partial class LG_DistributeResourceContainer : LG_DistributeItem
    {
        public List<ResourceContainerSpawnData> m_packs = new();
    }

    public partial class LG_DistributePickUpItem : LG_DistributeItem { }

    /// <summary>A queue of items of one kind waiting for distribution.</summary>
    public partial class LG_DistributeItemQueue<T> : Il2CppSystem.Object where T : LG_DistributeItem
    {
        public Il2CppSystem.Collections.Generic.Queue<T> m_itemQueue = new();
    }

    /// <summary>The items a zone distributes (resource containers and pickups).</summary>
    public partial class LG_ZoneDistribution : Il2CppSystem.Object
    {
        public LG_DistributeItemQueue<LG_DistributeResourceContainer> ResourceContainerItems = new();
        public LG_DistributeItemQueue<LG_DistributePickUpItem> PickupItems = new();
    }

    /// <summary>Build job placing the zone's function markers from its distribution (the fallback one in fallback mode).</summary>
    public partial class LG_PopulateFunctionMarkersInZoneJob : Il2CppSystem.Object
    {
        public LG_Zone m_zone;
        public bool m_fallbackMode;

        /// <summary>One build step; markers are not instantiated here, so the job is done at once.</summary>
        public bool Build() => true;
    }
}
