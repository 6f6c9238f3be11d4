// Stand-in for the game's Gear namespace: weapons, carried items, gear parts and gear ids.
using GameData;
using UnityEngine;

namespace Gear
{
    /// <summary>A weapon's archetype as built into the weapon.</summary>
    public partial class BulletWeaponArchetype : Il2CppSystem.Object
    {
        public ArchetypeDataBlock m_archetypeData;
    }

    /// <summary>A gun: firing spends a bullet from the clip.</summary>
    public partial class BulletWeapon : ItemEquippable
    {
        public BulletWeapon(IntPtr p) : base(p) { }
        public BulletWeaponArchetype m_archeType;
        public int m_clip;
        public int ShotsFired;
        public void Fire(bool resetRecoilSimilarity = true)
        {
            if (m_clip <= 0) return;
            m_clip--;
            ShotsFired++;
        }
    }
    /// <summary>Another player's gun as seen on this machine: firing is shown, no ammo is tracked.</summary>
    public partial class BulletWeaponSynced : BulletWeapon
    {
        public BulletWeaponSynced(IntPtr p) : base(p) { }
        public new void Fire(bool resetRecoilSimilarity = true) => ShotsFired++;
    }
    /// <summary>A carried big item in first person: it looks for an insert target (generator slot ...) or a place to drop.</summary>
    public partial class CarryItemEquippableFirstPerson : ItemEquippable
    {
        public CarryItemEquippableFirstPerson(IntPtr p) : base(p) { }
        public eCarryItemInsertTargetType m_insertCheckType;
        public LevelGeneration.LG_GenericCarryItemInteractionTarget m_interactionTarget;
        public RaycastHit m_rayHit;
        public Interact_Timed m_interactInsertItem;
        public float m_maxInsertDistance = 2.5f;

        /// <summary>Casts a ray from the camera; an insert target of the checked type under the hit becomes the target and shows the insert prompt.</summary>
        public void UpdateInsertOrDropItem()
        {
            m_interactionTarget = null;
            var cam = Camera.main;
            if (cam != null && Physics.Raycast(cam.transform.position, cam.transform.forward, out m_rayHit, m_maxInsertDistance))
            {
                var t = m_rayHit.collider != null ? m_rayHit.collider.GetComponentInParent<LevelGeneration.LG_GenericCarryItemInteractionTarget>() : null;
                if (t != null && t.InsertType == m_insertCheckType) m_interactionTarget = t;
            }
            if (m_interactInsertItem != null) m_interactInsertItem.SetActive(m_interactionTarget != null);
        }
    }
    /// <summary>The root of an assembled gear model: its parts and the left-hand grip point.</summary>
    public partial class GearPartHolder : MonoBehaviour
    {
        public GearPartHolder(IntPtr p) : base(p) { }
        public Transform m_aLeftHand;
    }
    /// <summary>Builds gear; the archetype of a category and fire mode is looked up in ArchetypeIDs, filled by the host.</summary>
    public partial class GearBuilder : Il2CppSystem.Object
    {
        public static readonly Dictionary<(uint Category, eWeaponFireMode FireMode), uint> ArchetypeIDs = new();
        public static uint GetArchetypeID(GearCategoryDataBlock gearCat, eWeaponFireMode fireMode)
            => gearCat != null && ArchetypeIDs.TryGetValue((gearCat.persistentID, fireMode), out var id) ? id : 0u;
    }
    /// <summary>A gear's id: its name and the component ids that make it up.</summary>
    public partial class GearIDRange : Il2CppSystem.Object
    {
        public string PublicGearName = "";
        public readonly Dictionary<eGearComponent, uint> CompIDs = new();
        public uint GetCompID(eGearComponent comp) => CompIDs.TryGetValue(comp, out var id) ? id : 0u;
    }
    public enum eGearComponent { Category = 0, FireMode = 1, GearCategoryData = 2 }
}
