// Stand-in for UnityEngine animation: controllers hold clips and state names, the Animator keeps the state and parameters given.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public enum HumanBodyBones { Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6 }

    /// <summary>A rig description: humanoid or not, and (for humanoids) the name of the transform that plays each bone.</summary>
    public partial class Avatar : Object
    {
        public Avatar() { }
        public Avatar(IntPtr p) : base(p) { }
        public bool isHuman { get; set; }
        /// <summary>Not Unity's API (stands for the avatar's human description): bone to transform name, set by the host or a test.</summary>
        public Dictionary<HumanBodyBones, string> boneNames = new();
    }

    public partial class AnimationClip : Object
    {
        public AnimationClip() { }
        public AnimationClip(IntPtr p) : base(p) { }
        public float length { get; set; }
    }

    public partial class RuntimeAnimatorController : Object
    {
        private AnimationClip[] m_clips = Array.Empty<AnimationClip>();
        public RuntimeAnimatorController() { }
        public RuntimeAnimatorController(IntPtr p) : base(p) { }
        public virtual Il2CppReferenceArray<AnimationClip> animationClips { get => m_clips; set => m_clips = value?.ToArray() ?? Array.Empty<AnimationClip>(); }
        /// <summary>Not Unity's API: the names of the controller's states, set by the host or a test (HasState searches them).</summary>
        public List<string> stateNames = new();
        internal virtual IEnumerable<string> States => stateNames;
    }

    /// <summary>A copy of a controller whose clips can be swapped one for another.</summary>
    public partial class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> m_overrides = new();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(IntPtr p) : base(p) { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>The clip played in place of the original one (the original itself when not overridden).</summary>
        public AnimationClip this[AnimationClip original]
        {
            get => original != null && m_overrides.TryGetValue(original, out var c) && c != null ? c : original;
            set { if (original != null) m_overrides[original] = value; }
        }
        public override Il2CppReferenceArray<AnimationClip> animationClips
        {
            get => (runtimeAnimatorController?.animationClips.ToArray() ?? Array.Empty<AnimationClip>()).Select(c => this[c]).ToArray();
            set { }
        }
        internal override IEnumerable<string> States => runtimeAnimatorController?.States ?? Enumerable.Empty<string>();
    }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public partial struct AnimatorStateInfo
    {
        internal int m_Name;
        internal float m_NormalizedTime;
        public int shortNameHash => m_Name;
        public float normalizedTime => m_NormalizedTime;
    }

    /// <summary>As in Unity the clip is kept by instance id, so the struct stays blittable.</summary>
    public partial struct AnimatorClipInfo
    {
        internal int m_ClipInstanceID;
        public AnimationClip clip => m_ClipInstanceID == 0 ? null : Object.FindByInstanceID(m_ClipInstanceID) as AnimationClip;
    }

    /// <summary>
    /// Nothing is animated. Play and the cross-fades record the state and its normalized time; Update advances that
    /// normalized time by the state's clip length (a state plays the controller clip of the same name, if any).
    /// </summary>
    public partial class Animator : Behaviour
    {
        private readonly List<AnimatorControllerParameter> m_params = new();
        private readonly List<float> m_values = new(); // per parameter, kept apart so a copied Animator gets its own values
        private int m_state;
        private float m_time; // normalized
        public Animator() { }
        public Animator(IntPtr p) : base(p) { }

        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool hasTransformHierarchy { get; set; } = true;

        /// <summary>The transform under the animator that the avatar names for this bone (null when not humanoid or not found).</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman || !avatar.boneNames.TryGetValue(humanBoneId, out var n)) return null;
            return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == n);
        }

        /// <summary>CRC-32 of the name, as Unity's.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        public int parameterCount => m_params.Count;
        public AnimatorControllerParameter GetParameter(int index) => m_params[index];
        private float Value(int hash) { int i = m_params.FindIndex(p => p.nameHash == hash); return i < 0 ? 0f : m_values[i]; }
        /// <summary>A parameter first set by hash alone has no name.</summary>
        private void Set(int hash, AnimatorControllerParameterType type, float v)
        {
            int i = m_params.FindIndex(p => p.nameHash == hash);
            if (i < 0) { m_params.Add(new AnimatorControllerParameter { nameHash = hash, type = type }); m_values.Add(v); }
            else m_values[i] = v;
        }
        public void SetFloat(int id, float value) => Set(id, AnimatorControllerParameterType.Float, value);
        public float GetFloat(int id) => Value(id);
        public int GetInteger(int id) => (int)Value(id);
        public bool GetBool(int id) => Value(id) != 0f;

        public bool HasState(int layerIndex, int stateID) => runtimeAnimatorController != null && runtimeAnimatorController.States.Any(s => StringToHash(s) == stateID);

        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer, float normalizedTime) { m_state = stateNameHash; m_time = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime; }
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration) => CrossFadeInFixedTime(stateHashName, fixedTransitionDuration, -1, 0f);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer, float fixedTimeOffset)
        {
            m_state = stateHashName;
            float len = StateClip()?.length ?? 0f;
            m_time = len > 0f ? fixedTimeOffset / len : 0f;
        }

        /// <summary>Back to the default state with time zero.</summary>
        public void Rebind() { m_state = 0; m_time = 0f; }
        public void Update(float deltaTime)
        {
            float len = StateClip()?.length ?? 0f;
            if (len > 0f) m_time += deltaTime * speed / len;
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new() { m_Name = m_state, m_NormalizedTime = m_time };
        public Il2CppStructArray<AnimatorClipInfo> GetCurrentAnimatorClipInfo(int layerIndex)
        {
            var c = StateClip();
            return c == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { m_ClipInstanceID = c.GetInstanceID() } };
        }

        private AnimationClip StateClip()
            => m_state == 0 || runtimeAnimatorController == null ? null
             : runtimeAnimatorController.animationClips.FirstOrDefault(c => c != null && StringToHash(c.name) == m_state);
    }
}
