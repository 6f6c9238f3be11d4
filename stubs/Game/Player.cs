// Stand-in for the game's Player namespace: player agents and manager, locomotion, inventory, ammo and backpack.
using Agents;
using GameData;
using SNetwork;
using UnityEngine;

namespace Player
{
    /// <summary>A player in the level: its parts are components on the same object (or set by the host).</summary>
    public partial class PlayerAgent : Agent
    {
        public PlayerAgent(IntPtr p) : base(p) { }
        public SNet_Player Owner;
        public int PlayerSlotIndex;
        public PlayerDataBlock PlayerData;
        public FPSCamera FPSCamera;
        public FirstPersonItemHolder FPItemHolder;
        public PlayerInteraction Interaction = new();
        /// <summary>Where the map shows the player's view cone.</summary>
        public Transform m_mapVisibilityTrans;
        /// <summary>The last position known to be on the navigation graph, and its node, cluster and volume.</summary>
        public Vector3 m_goodPosition, m_navigationPosition;
        public AIGraph.AIG_INode m_goodNode;
        public AIGraph.AIG_NodeCluster m_goodNodeCluster;
        public AIGraph.AIG_NodeVolume m_goodNodeVolume;
        public string PlayerName => Owner != null ? Owner.NickName : "";
        /// <summary>Eye height above the feet.</summary>
        public float EyeHeight = 1.6f;
        public Vector3 EyePosition => Position + Vector3.up * EyeHeight;
        public PlayerLocomotion Locomotion => GetComponent<PlayerLocomotion>();
        public Dam_PlayerDamageBase Damage => GetComponent<Dam_PlayerDamageBase>();
        public PlayerInventoryBase Inventory => GetComponent<PlayerInventoryBase>();
        public PlayerCharacterController PlayerCharacterController => GetComponent<PlayerCharacterController>();
        public void TeleportTo(Vector3 position) => transform.position = position;
    }

    /// <summary>The players of the level; the local one is the human player of this machine.</summary>
    public partial class PlayerManager : MonoBehaviour
    {
        public PlayerManager(IntPtr p) : base(p) { }
        public static Il2CppSystem.Collections.Generic.List<PlayerAgent> PlayerAgentsInLevel { get; set; } = new();

        public static PlayerAgent GetLocalPlayerAgent()
        {
            foreach (var a in PlayerAgentsInLevel)
                if (a != null && a.Owner != null && a.Owner.IsLocal && !a.Owner.IsBot) return a;
            return null;
        }

        public static bool TryGetLocalPlayerAgent(out PlayerAgent agent) { agent = GetLocalPlayerAgent(); return agent != null; }
    }

    /// <summary>Moves the player's body; there is no physics, so a move shifts the transform.</summary>
    public partial class PlayerCharacterController : MonoBehaviour
    {
        public PlayerCharacterController(IntPtr p) : base(p) { }
        public bool IsGrounded = true;
        public void Move(Vector3 motion) => transform.position += motion;
    }

    /// <summary>The player's movement state machine; Update runs the current state.</summary>
    public partial class PlayerLocomotion : MonoBehaviour
    {
        public enum PLOC_State { Stand = 0, Crouch = 1, Jump = 2, Fall = 3, Downed = 4 }

        public PlayerLocomotion(IntPtr p) : base(p) { }
        public PLOC_State m_currentStateEnum;
        public PLOC_Base m_currentState;
        public bool IsRunning;
        public Vector3 VerticalVelocity;
        public Vector3 ExternalPushForce;
        public void AddExternalPushForce(Vector3 force) => ExternalPushForce += force;
        private PLOC_Stand m_stand;
        private PLOC_Crouch m_crouch;

        public void ChangeState(PLOC_State state, bool wasWarpedIntoState = false)
        {
            m_currentStateEnum = state;
            var owner = GetComponent<PlayerAgent>();
            m_currentState = state switch
            {
                PLOC_State.Stand => m_stand ??= new PLOC_Stand { m_owner = owner },
                PLOC_State.Crouch => m_crouch ??= new PLOC_Crouch { m_owner = owner },
                _ => null,
            };
            if (state != PLOC_State.Stand) IsRunning = false;
        }

        private void Update()
        {
            if (m_currentState is PLOC_Stand stand) stand.Update();
            else if (m_currentState is PLOC_Crouch crouch) crouch.Update();
        }
    }

    /// <summary>A locomotion state: on the ground, the player runs while the run key is held and the item allows it.</summary>
    public partial class PLOC_Base : Il2CppSystem.Object
    {
        public PlayerAgent m_owner;

        protected void UpdateRunning(bool canRun)
        {
            var loco = m_owner != null ? m_owner.Locomotion : null;
            if (loco == null) return;
            var holder = m_owner.FPItemHolder;
            loco.IsRunning = canRun && Input.GetKey(KeyCode.LeftShift) && (holder == null || (!holder.ItemIsBusy && holder.ItemCanMoveQuick()));
        }
    }

    public partial class PLOC_Stand : PLOC_Base
    {
        public void Update() => UpdateRunning(true);
    }

    public partial class PLOC_Crouch : PLOC_Base
    {
        /// <summary>A crouching player does not run.</summary>
        public void Update() => UpdateRunning(false);
    }

    public enum AmmoType { Standard = 0, Special = 1, Class = 2 }
    public enum InventorySlot { None = 0, GearStandard = 1, GearSpecial = 2 }

    /// <summary>The player's inventory: the wielded item and the flashlight.</summary>
    public partial class PlayerInventoryBase : MonoBehaviour
    {
        public PlayerInventoryBase(IntPtr p) : base(p) { }
        public PlayerAgent Owner => GetComponent<PlayerAgent>();
        public ItemEquippable WieldedItem;
        public bool WantsFlashlightEnabled, FlashlightEnabled;
        public CullingSystem.C_Light m_flashlightCLight;

        /// <summary>A reload can start while an item is wielded, it is not reloading, and the player is not running.</summary>
        public bool CanReloadCurrent()
        {
            var owner = Owner;
            return WieldedItem != null && !WieldedItem.IsReloading && (owner == null || owner.Locomotion == null || !owner.Locomotion.IsRunning);
        }
    }

    /// <summary>The ammo of one slot: reserve in ammo units, cost of a bullet, clip size and cap.</summary>
    public partial class InventorySlotAmmo : Il2CppSystem.Object
    {
        public float AmmoInPack;
        public float CostOfBullet = 1f;
        public int BulletClipSize;
        public float AmmoMaxCap;
        public System.Action<int> OnBulletsUpdateCallback;
        public int BulletsInPack => CostOfBullet > 0f ? Mathf.FloorToInt(AmmoInPack / CostOfBullet) : 0;
        public int BulletsMaxCap => CostOfBullet > 0f ? Mathf.FloorToInt(AmmoMaxCap / CostOfBullet) : 0;

        /// <summary>Sets the cost and clip size; a positive cap replaces the current one.</summary>
        public void Setup(float bulletCost, int bulletClipSize, float ammoMaxCapOverride)
        {
            CostOfBullet = bulletCost;
            BulletClipSize = bulletClipSize;
            if (ammoMaxCapOverride > 0f) AmmoMaxCap = ammoMaxCapOverride;
        }
    }

    /// <summary>The player's reserve ammo by ammo type; the HUD shows what UpdateSlotAmmoUI last sent.</summary>
    public partial class PlayerAmmoStorage : Il2CppSystem.Object
    {
        public InventorySlotAmmo StandardAmmo = new(), SpecialAmmo = new(), ClassAmmo = new();
        public readonly Dictionary<InventorySlotAmmo, int> ShownClip = new();

        public InventorySlotAmmo GetInventorySlotAmmo(AmmoType ammoType) => ammoType switch
        {
            AmmoType.Standard => StandardAmmo, AmmoType.Special => SpecialAmmo, AmmoType.Class => ClassAmmo, _ => null,
        };

        public InventorySlotAmmo GetInventorySlotAmmo(InventorySlot slot) => slot switch
        {
            InventorySlot.GearStandard => StandardAmmo, InventorySlot.GearSpecial => SpecialAmmo, _ => null,
        };

        /// <summary>Refills a clip from the reserve: as many whole bullets as the clip needs and the reserve pays for.</summary>
        public int GetClipBulletsFromPack(int currentClip, AmmoType ammoType)
        {
            var slot = GetInventorySlotAmmo(ammoType);
            if (slot == null || slot.CostOfBullet <= 0f) return currentClip;
            int need = slot.BulletClipSize - currentClip;
            if (need <= 0) return currentClip;
            int take = Math.Min(need, (int)(slot.AmmoInPack / slot.CostOfBullet));
            slot.AmmoInPack = Mathf.Max(0f, slot.AmmoInPack - take * slot.CostOfBullet);
            return currentClip + take;
        }

        public void UpdateSlotAmmoUI(InventorySlotAmmo slot, int clip) { if (slot != null) ShownClip[slot] = clip; }
        public void UpdateSlotAmmoUI(InventorySlot slot) { var s = GetInventorySlotAmmo(slot); if (s != null) ShownClip[s] = ShownClip.TryGetValue(s, out var c) ? c : 0; }
    }

    /// <summary>An item in a backpack slot and its spawned instance.</summary>
    public partial class BackpackItem : Il2CppSystem.Object
    {
        public Item Instance;
    }

    /// <summary>A player's backpack: items by slot and the ammo storage.</summary>
    public partial class PlayerBackpack : Il2CppSystem.Object
    {
        public SNet_Player Owner;
        public readonly Dictionary<InventorySlot, BackpackItem> Slots = new();
        public PlayerAmmoStorage AmmoStorage = new();
        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem backpackItem) => Slots.TryGetValue(slot, out backpackItem) && backpackItem != null;
    }

    /// <summary>The game also exposes the lookup with a by-reference result.</summary>
    public static partial class PlayerBackpackExtensions
    {
        public static bool TryGetBackpackItem(this PlayerBackpack backpack, InventorySlot slot, ref BackpackItem backpackItem)
        {
            bool found = backpack.TryGetBackpackItem(slot, out var item);
            backpackItem = item;
            return found;
        }
    }

    /// <summary>The backpacks of the session; the local one is set by the host.</summary>
    public partial class PlayerBackpackManager : MonoBehaviour
    {
        public PlayerBackpackManager(IntPtr p) : base(p) { }
        public static PlayerBackpack LocalBackpack { get; set; }
        public const int FPSLayer = 29, DefaultLayer = 0;

        /// <summary>Moves an item's objects to the first-person render layer, or back to the default layer.</summary>
        public static void SetFPSRendering(GameObject go, bool enable)
        {
            if (go == null) return;
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = enable ? FPSLayer : DefaultLayer;
        }
    }

    /// <summary>Dialog lines the game was asked to play, in order.</summary>
    public partial class PlayerDialogManager : MonoBehaviour
    {
        public PlayerDialogManager(IntPtr p) : base(p) { }
        public static readonly List<(uint DialogID, PlayerAgent Source)> ForcedDialogs = new();
        public static void WantToStartDialogForced(uint dialogID, PlayerAgent source) => ForcedDialogs.Add((dialogID, source));
    }
}
