// Stand-in for the game's layer table, decals and pre-lit volume: settable values the plugins read and write.
using UnityEngine;

public static partial class LayerManager
{
    // Layer numbers and masks of the stand-in scene: everything sits on layer 0 unless a test moves it.
    public static int LAYER_DEFAULT_NOGRAPH = 0;
    public static int LAYER_DEFAULT_BLOCKGRAPH = 0;
    public static int LAYER_NOCOLLISION_BLOCKGRAPH = 0;
    public static int LAYER_MOVER_HELPER = 0;
    public static int MASK_WORLD = 1;
    public static int MASK_EXPLOSION_BLOCKERS = 1;
    public static int MASK_NODE_GENERATION = 1;
    public static int MASK_UNITY_NAVMESH_GENERATION = 1;
    public static int MASK_AIG_VOLUMESCAN = 1;
}

public partial class PreLitVolume : MonoBehaviour
{
    public PreLitVolume(IntPtr p) : base(p) { }
    public static PreLitVolume Current;
    public int mode;
    public Color m_fogColor;
    public float m_fogDensity, m_fogAmbience, m_fogDistance, fogLightAttenuation, nearPeak, nearRange, lightFogTonemap, DensityBoost;
    public float IndirectIntensity, IndirectRadius, IndirectFalloff, IndirectFogIntensity, IndirectFogOpacity, ReflectionIntensity;
    public bool AdvancedGI, UpdateLitVolume, UpdateIndirectVolume, UpdateFogVolume;
    public int IndirectDownsampling, IndirectBlurSamples, Width, Height, Depth;
}

namespace Decals
{
    public partial class Decal : MonoBehaviour
    {
        public Decal(IntPtr p) : base(p) { }
        public Material m_decalMaterial;
    }
}
