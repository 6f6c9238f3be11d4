// Stand-in for UnityEngine.Rendering.PostProcessing (post-processing stack v2): volumes, profiles and effect settings keep their values; nothing is rendered.
using UnityEngine;

namespace UnityEngine.Rendering.PostProcessing
{
    /// <summary>Laid out in native memory as under Il2Cpp, since plugins read it through Pointer: override flag at 0x10, value at 0x14.</summary>
    public unsafe partial class ParameterOverride : Il2CppSystem.Object
    {
        public ParameterOverride() : base((IntPtr)System.Runtime.InteropServices.NativeMemory.AllocZeroed(0x20)) { }
        public ParameterOverride(IntPtr p) : base(p) { }
    }
    public unsafe partial class ParameterOverride<T> : ParameterOverride where T : unmanaged
    {
        public T value { get => *(T*)(Pointer + 0x14); set => *(T*)(Pointer + 0x14) = value; }
    }
    public partial class FloatParameter : ParameterOverride<float> { }
    public partial class BoolParameter : ParameterOverride<bool> { }
    public partial class Vector2Parameter : ParameterOverride<Vector2> { }

    public enum EyeAdaptation { Progressive, Fixed }
    public enum GradingMode { LowDefinitionRange, HighDefinitionRange, External }
    public enum Tonemapper { None, Neutral, ACES, Custom }
    public partial class EyeAdaptationParameter : ParameterOverride<EyeAdaptation> { }
    public partial class GradingModeParameter : ParameterOverride<GradingMode> { }
    public partial class TonemapperParameter : ParameterOverride<Tonemapper> { }

    public partial class PostProcessEffectSettings : Object
    {
        public bool active = true;
        public BoolParameter enabled = new() { value = true };
        public PostProcessEffectSettings() { }
        public PostProcessEffectSettings(IntPtr p) : base(p) { }
    }

    public partial class AutoExposure : PostProcessEffectSettings
    {
        public Vector2Parameter filtering = new() { value = new(50f, 95f) };
        public FloatParameter minLuminance = new() { value = 0f };
        public FloatParameter maxLuminance = new() { value = 0f };
        public FloatParameter keyValue = new() { value = 1f };
        public EyeAdaptationParameter eyeAdaptation = new();
        public FloatParameter speedUp = new() { value = 2f };
        public FloatParameter speedDown = new() { value = 1f };
    }

    public partial class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = new() { value = 0f };
        public FloatParameter threshold = new() { value = 1f };
        public FloatParameter softKnee = new() { value = 0.5f };
        public FloatParameter diffusion = new() { value = 7f };
        public FloatParameter clamp = new() { value = 65472f };
    }

    public partial class Vignette : PostProcessEffectSettings
    {
        public FloatParameter intensity = new() { value = 0f };
        public FloatParameter smoothness = new() { value = 0.2f };
    }

    public partial class ColorGrading : PostProcessEffectSettings
    {
        public GradingModeParameter gradingMode = new() { value = GradingMode.HighDefinitionRange };
        public TonemapperParameter tonemapper = new();
        public FloatParameter postExposure = new() { value = 0f };
        public FloatParameter contrast = new() { value = 0f };
        public FloatParameter saturation = new() { value = 0f };
        public FloatParameter temperature = new() { value = 0f };
        public FloatParameter tint = new() { value = 0f };
    }

    public partial class PostProcessProfile : Object
    {
        public Il2CppSystem.Collections.Generic.List<PostProcessEffectSettings> settings = new();
        public PostProcessProfile() { }
        public PostProcessProfile(IntPtr p) : base(p) { }
        /// <summary>The first setting of type T in the list, else null.</summary>
        public T GetSetting<T>() where T : PostProcessEffectSettings
        {
            foreach (var s in settings) if (s is T t) return t;
            return null;
        }
    }

    public partial class PostProcessVolume : MonoBehaviour
    {
        public PostProcessVolume() { }
        public PostProcessVolume(IntPtr p) : base(p) { }
        /// <summary>
        /// The profile here is a plain property that stays null until it is set, while the stack's
        /// own getter builds an instance, copied from sharedProfile, the first time it is read.
        /// </summary>
        public PostProcessProfile profile { get; set; }
        public bool isGlobal;
        public float weight = 1f;
    }
}
