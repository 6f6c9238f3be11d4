// Stand-in for the EOSExt.EMP mod, found by type name: its EMP manager, persistent EMPs and the gun-sight, bio-tracker and light handlers.
using System.Collections.Generic;
using LevelGeneration;
using UnityEngine;

namespace EOSExt.EMP
{
    /// <summary>Keeps the level's persistent EMPs.</summary>
    public class EMPManager
    {
        public static EMPManager Current { get; } = new();
        public List<Impl.PersistentEMP.pEMP> pEMPs { get; } = new();
    }
}

namespace EOSExt.EMP.Impl
{
    public enum EMPState { On, FlickerOff, Off, FlickerOn }

    /// <summary>An EMP blast: a position and a range.</summary>
    public class EMPShock
    {
        public Vector3 position;
        public float range;
        public virtual bool IsActive => true;
        public bool InRange(Vector3 pos) => (pos - position).magnitude <= range;
    }

    /// <summary>Something an EMP switches off: its GameObject, its state and the EMPs affecting it.</summary>
    public class EMPHandler
    {
        private readonly List<EMPShock> m_affectedBy = new();
        public GameObject go { get; protected set; }
        public EMPState State { get; private set; } = EMPState.On;
        public bool IsEMPed() => m_affectedBy.Exists(s => s.IsActive);
        public void AddAffectedBy(EMPShock shock) { if (!m_affectedBy.Contains(shock)) m_affectedBy.Add(shock); }
        public void ForceState(EMPState state) => State = state;
    }
}

namespace EOSExt.EMP.Impl.PersistentEMP
{
    public enum ActiveState { DISABLED, ENABLED }

    /// <summary>Which kinds of items a persistent EMP switches off.</summary>
    public class ItemToDisable
    {
        public bool GunSight { get; set; }
        public bool BioTracker { get; set; }
    }

    /// <summary>An EMP that stays until disabled; it affects only while ENABLED.</summary>
    public class pEMP : EMPShock
    {
        public ActiveState State { get; set; }
        public ItemToDisable ItemToDisable { get; set; } = new();
        public override bool IsActive => State == ActiveState.ENABLED;
    }
}

namespace EOSExt.EMP.Impl.Handlers
{
    /// <summary>A gun sight's handler; every made one is listed in Instances.</summary>
    public class EMPGunSightHandler : EMPHandler
    {
        public static List<EMPGunSightHandler> Instances { get; } = new();
        public EMPGunSightHandler(GameObject gun) { go = gun; Instances.Add(this); }
    }

    /// <summary>The bio tracker's handler (one at a time).</summary>
    public class EMPBioTrackerHandler : EMPHandler
    {
        public static EMPBioTrackerHandler Instance { get; private set; }
        public EMPBioTrackerHandler(GameObject tracker) { go = tracker; Instance = this; }
    }

    /// <summary>A level light's handler: keeps the colour and intensity that the light gets back when an EMP ends.</summary>
    public class EMPLightHandler : EMPHandler
    {
        private static readonly Dictionary<IntPtr, EMPLightHandler> s_handlers = new();
        public LG_Light Light { get; }
        public Color OriginalColor { get; private set; }
        public float OriginalIntensity { get; private set; }

        public EMPLightHandler(LG_Light light)
        {
            Light = light; go = light.gameObject;
            OriginalColor = light.m_color; OriginalIntensity = light.m_intensity;
            s_handlers[light.Pointer] = this;
        }

        public static EMPLightHandler GetHandler(LG_Light light) => s_handlers.TryGetValue(light.Pointer, out var h) ? h : null;
        public void SetOriginalColor(Color color) => OriginalColor = color;
        public void SetOriginalIntensity(float intensity) => OriginalIntensity = intensity;
    }
}
