// Stand-in for the game's global-namespace item, pickup and interaction types.
using GameData;
using Player;
using UnityEngine;

/// <summary>Anything that can be picked up or held: its data block and shown name.</summary>
public partial class Item : MonoBehaviour
{
    public Item(IntPtr p) : base(p) { }
    public ItemDataBlock ItemDataBlock;
    public string PublicName = "";
}

/// <summary>An item the player can wield: weapon archetype, reload state and grip.</summary>
public partial class ItemEquippable : Item
{
    public ItemEquippable(IntPtr p) : base(p) { }
    public ArchetypeDataBlock ArchetypeData;
    public bool IsReloading;
    public Transform m_leftHandGripAlign;
    public string m_leftHandGripAnim = "";
    public Gear.GearIDRange GearIDRange;
}

/// <summary>Holds the wielded item in first person.</summary>
public partial class FirstPersonItemHolder : MonoBehaviour
{
    public FirstPersonItemHolder(IntPtr p) : base(p) { }
    public ItemEquippable WieldedItem;
    public Camera m_ItemLayerCamera;
    public bool InTerminalTrigger;
    public PlayerFPSBody FPSBody;
    /// <summary>A reloading item is busy.</summary>
    public bool ItemIsBusy => WieldedItem != null && WieldedItem.IsReloading;
    /// <summary>Quick movement (sprint) is allowed unless the item is busy.</summary>
    public bool ItemCanMoveQuick() => !ItemIsBusy;
    /// <summary>Points the left hand at the wielded item's grip.</summary>
    public void UpdateIKGrips() { if (FPSBody != null) FPSBody.SetLeftArmTargetPosRot(WieldedItem != null ? WieldedItem.m_leftHandGripAlign : null); }
}

/// <summary>A big item lying in the level (cell, tank ...) that a player can carry.</summary>
public partial class CarryItemPickup_Core : Item
{
    public CarryItemPickup_Core(IntPtr p) : base(p) { }
    /// <summary>The item's state sync (an LevelGeneration.LG_PickupItem_Sync in a built level).</summary>
    public Il2CppSystem.Object m_sync;
    /// <summary>The pick-up interaction on the item.</summary>
    public Interact_Base m_interact;
    public AIGraph.AIG_CourseNode SpawnNode;
    public ItemCuller ItemCuller;
    private LevelGeneration.LG_PickupItem_Sync Sync => m_sync as LevelGeneration.LG_PickupItem_Sync;
    /// <summary>Carried or placed, as its sync says.</summary>
    public ePickupItemStatus PickupItemStatus => Sync != null ? Sync.GetCurrentState().status : ePickupItemStatus.PlacedInLevel;
    /// <summary>Placed into a machine (generator ...), as its sync says.</summary>
    public bool IsLinkedToMachine => Sync != null && Sync.GetCurrentState().placement.linkedToMachine;
    public bool IsInteractable => m_interact != null && m_interact.IsActive;
    public void SetPickupInteractionEnabled(bool enabled) { if (m_interact != null) m_interact.SetActive(enabled); }

    /// <summary>A player picks the item up: the sync records it as carried by that player.</summary>
    public void OnInteractionPickUp(PlayerAgent player)
    {
        var sync = Sync;
        if (sync == null) return;
        sync.AttemptPickupInteraction(ePickupItemInteractionType.PickUp, player != null ? player.Owner : null, sync.GetCurrentState().custom,
            transform.position, transform.rotation, SpawnNode, false, false);
    }
}

/// <summary>A placed sentry gun.</summary>
public partial class SentryGunInstance : ItemEquippable
{
    public SentryGunInstance(IntPtr p) : base(p) { }
    public bool m_isSetup;
    public bool m_isFiring;
    public void StartFiring() => m_isFiring = true;
}

/// <summary>Moves an item between culling nodes and keeps its bounds.</summary>
public partial class ItemCuller : CullingSystem.C_MovingCuller
{
    public Transform m_root;
    public Bounds m_bounds;
    public void MoveToNode(CullingSystem.C_Node node, Vector3 position) { CurrentNode = node; Position = position; }
    /// <summary>The box around the item's renderers, or a point at its position when it has none.</summary>
    public void UpdateBounds()
    {
        m_bounds = new Bounds(Position, Vector3.zero);
        if (m_root == null) return;
        bool first = true;
        foreach (var r in m_root.GetComponentsInChildren<Renderer>(true))
        {
            if (first) { m_bounds = r.bounds; first = false; }
            else m_bounds.Encapsulate(r.bounds);
        }
    }
}

public enum eCarryItemInsertTargetType { None = 0, PowerCell = 1 }

/// <summary>Item data sent over the network.</summary>
public partial struct pItemData { public uint itemID_gearCRC; }
/// <summary>An item's custom state sent over the network.</summary>
public partial struct pItemData_Custom { }

/// <summary>Something the player can interact with: its on/off state and the conditions it checks.</summary>
public partial class Interact_Base : MonoBehaviour
{
    public Interact_Base(IntPtr p) : base(p) { }
    public bool IsActive = true;
    public bool IsSelected;
    public bool IsBlocked;
    public Collider m_colliderToOwn;
    public bool RequireCollisionCheck = true, OnlyActiveWhenLookingStraightAt, AllowTriggerWithCarryItem, ManualTriggeringOnly;
    public Transform Root => transform;
    public void SetActive(bool active) => IsActive = active;
    /// <summary>An alive player can use an active interaction that is not blocked.</summary>
    public bool PlayerCanInteract(PlayerAgent source) => IsActive && !IsBlocked && enabled && source != null && source.Alive;
}

/// <summary>An interaction held for a duration, with a prompt message.</summary>
public partial class Interact_Timed : Interact_Base
{
    public Interact_Timed(IntPtr p) : base(p) { }
    public string InteractionMessage = "";
    public float InteractDuration = 1f;
}

/// <summary>An interaction that needs a key item.</summary>
public partial class Interact_RequireKeyItem : Interact_Base
{
    public Interact_RequireKeyItem(IntPtr p) : base(p) { }
    public uint m_keyItemDatablockId;
}

/// <summary>The use interaction of a terminal.</summary>
public partial class Interact_ComputerTerminal : Interact_Base { public Interact_ComputerTerminal(IntPtr p) : base(p) { } }

/// <summary>The player's interaction finder: the selected interaction and the layer masks it looks in.</summary>
public partial class PlayerInteraction : Il2CppSystem.Object
{
    public Interact_Base m_bestSelectedInteract;
    public int m_pickupMask, m_interactionMask;
}

/// <summary>A key item: its data block id, shown name and the zone it spawned in.</summary>
public partial class KeyItem : Il2CppSystem.Object
{
    public uint DataBlockID;
    public string PublicName = "";
    public LevelGeneration.LG_Zone SpawnZone;
}

/// <summary>A key card or other key item lying in the level.</summary>
public partial class KeyItemPickup_Core : Item
{
    public KeyItemPickup_Core(IntPtr p) : base(p) { }
    public KeyItem KeyItem;
}
