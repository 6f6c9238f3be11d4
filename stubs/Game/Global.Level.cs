// Stand-in for the game's global-namespace level types: dimension and zone indices, doors, terminals' enums, pickup sync state, clustered lights, the navmesh build job.
using AIGraph;
using LevelGeneration;
using UnityEngine;

public enum eDimensionIndex : byte
{
    Reality, Dimension_1, Dimension_2, Dimension_3, Dimension_4, Dimension_5, Dimension_6, Dimension_7, Dimension_8, Dimension_9, Dimension_10,
    Dimension_11, Dimension_12, Dimension_13, Dimension_14, Dimension_15, Dimension_16, Dimension_17, Dimension_18, Dimension_19, Dimension_20,
}

public enum eLocalZoneIndex
{
    Zone_0, Zone_1, Zone_2, Zone_3, Zone_4, Zone_5, Zone_6, Zone_7, Zone_8, Zone_9, Zone_10,
    Zone_11, Zone_12, Zone_13, Zone_14, Zone_15, Zone_16, Zone_17, Zone_18, Zone_19, Zone_20,
}

public enum eDoorStatus { None, Closed, Unlocked, Opening, Open, Destroyed }
public enum eDoorInteractionType { Open, Close, Unlock, Destroy }

/// <summary>The synced state of a door.</summary>
public partial struct pDoorState
{
    public eDoorStatus status;
}

// ---------- terminals ----------

public enum TERM_Command { None, Help, Commands, Cls, ShowList, Query, Info, Ping, ReactorStartup, ReactorShutdown, UniqueCommand1, UniqueCommand2, UniqueCommand3, UniqueCommand4, UniqueCommand5 }
public enum TerminalLineType { Normal, ProgressWait, SpinningWaitNoDone, SpinningWaitDone, Warning, Fail }
public enum TerminalSoundType { None, LineTypeDefault, KeyPress }

// ---------- pickup item sync ----------

public enum ePickupItemStatus { PlacedInLevel = 0, PickedUp = 1 }
public enum ePickupItemInteractionType { Place = 0, PickUp = 1 }

/// <summary>Where a pickup item lies when placed in the level.</summary>
public partial struct pPickupPlacement
{
    public Vector3 position;
    public Quaternion rotation;
    public AIG_CourseNode node;
    public bool droppedOnFloor;
    public bool linkedToMachine;
}

/// <summary>The synced state of a pickup item.</summary>
public partial struct pPickupItemState
{
    public ePickupItemStatus status;
    public pPickupPlacement placement;
    public SNetwork.SNetStructs.pPlayer pPlayer;
    public pItemData_Custom custom;
}

// ---------- clustered lighting ----------

/// <summary>The clustered-renderer side of a light.</summary>
public partial class CL_Light : Il2CppSystem.Object
{
    public bool m_isOn;
    public Vector3 m_position;
    public Quaternion m_rotation;
    public Transform m_transform;
    /// <summary>Pushes the light's data to the renderer, which draws nothing here.</summary>
    public void UpdateData() { }

    /// <summary>Takes the position and rotation of the light's transform.</summary>
    public void UpdateTransform()
    {
        if (m_transform == null) return;
        m_position = m_transform.position;
        m_rotation = m_transform.rotation;
    }
}

/// <summary>Component giving a Unity light its clustered-renderer light.</summary>
public partial class ClusteredLight : MonoBehaviour
{
    public ClusteredLight(IntPtr p) : base(p) { }
    public CL_Light CLLight;

    private void Awake() => CLLight ??= new CL_Light { m_transform = transform, m_isOn = true };
}

/// <summary>A spot light's slot in the shadow atlas.</summary>
public partial class CL_ShadowGenerator : Il2CppSystem.Object
{
    public bool Allocated;
    public int ShadowID = -1;
}

/// <summary>Layout of the shadow atlas.</summary>
public static partial class CL_ShadowAtlas
{
    public static int cAtlasXCount = 8, cAtlasYCount = 8;
    public static int cAtlasTotalCount = 64;
    public static int cShadowResolution = 512;
    public static int MaxShadowUpdatesPerFrame = 4;
    public static int IDS_RESERVED_FOR_DYNAMIC = 8;
}

public static partial class ClusteredRendering
{
    public static int MAX_LIGHT_COUNT = 1024;
}

// ---------- navmesh build ----------

/// <summary>Build job of a dimension's Unity navmesh; done when the dimension's build operation is.</summary>
public partial class LG_BuildUnityGraphJob : Il2CppSystem.Object
{
    public static bool IgnoreUnityBuildJob;
    public Dimension m_dimension;

    public bool Build() => IgnoreUnityBuildJob || m_dimension?.NavmeshOperation == null || m_dimension.NavmeshOperation.isDone;
}

