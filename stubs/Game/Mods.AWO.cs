// Stand-in for the AWO mod, found by type name: the zone light replicator that changes a zone's lights and raises OnLightsChanged.
using LevelGeneration;
using UnityEngine;

namespace AWO.Modules.WEE.Replicators
{
    /// <summary>One light of the zone.</summary>
    public class LightFlicker_Data
    {
        public LG_Light Light;
    }

    /// <summary>Sits on a zone's GameObject; changes the lights of the zone and tells its listeners afterwards.</summary>
    public class ZoneLightReplicator : MonoBehaviour
    {
        public ZoneLightReplicator(IntPtr p) : base(p) { }
        public LightFlicker_Data[] LightsInZone = new LightFlicker_Data[0];
        public event Action OnLightsChanged;

        public void SetLights(Color color, float intensity)
        {
            foreach (var d in LightsInZone)
            {
                if (d?.Light == null) continue;
                d.Light.m_color = color;
                d.Light.ChangeIntensity(intensity);
            }
            OnLightsChanged?.Invoke();
        }
    }
}
