// Stand-in for UnityEngine's renderer components: they keep the state they are given; nothing is drawn.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        internal Material[] m_materials = new Material[0];

        public Renderer() { }
        public Renderer(IntPtr p) : base(p) { }

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        /// <summary>Nothing is culled here: a renderer is visible when it would be drawn.</summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject != null && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value == null ? new Material[0] : value.ToArray();
        }

        /// <summary>The first material, copied for this renderer the first time it is read.</summary>
        public Material material
        {
            get => m_materials.Length > 0 ? Own(0) : null;
            set => sharedMaterial = value;
        }
        public Il2CppReferenceArray<Material> materials
        {
            get { for (int i = 0; i < m_materials.Length; i++) Own(i); return (Material[])m_materials.Clone(); }
            set => sharedMaterials = value;
        }

        private Material Own(int i)
        {
            var m = m_materials[i];
            if (m == null || m.m_owner == this) return m;
            return m_materials[i] = new Material(m) { name = m.name + " (Instance)", m_owner = this };
        }

        /// <summary>World-space box of what this renderer draws (the mesh bounds moved into the world).</summary>
        public Bounds bounds => WorldBounds(LocalMeshBounds());

        internal virtual Bounds? LocalMeshBounds() => null;

        internal Bounds WorldBounds(Bounds? local)
        {
            var t = transform;
            if (local == null || t == null) return new Bounds(t != null ? t.position : Vector3.zero, Vector3.zero);
            Vector3 c = local.Value.center, e = local.Value.size * 0.5f;
            Vector3 min = new(float.MaxValue, float.MaxValue, float.MaxValue), max = new(float.MinValue, float.MinValue, float.MinValue);
            for (int i = 0; i < 8; i++)
            {
                var p = t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
                min = Vector3.Min(min, p); max = Vector3.Max(max, p);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public partial class MeshRenderer : Renderer
    {
        public MeshRenderer() { }
        public MeshRenderer(IntPtr p) : base(p) { }
        internal override Bounds? LocalMeshBounds() { var m = GetComponent<MeshFilter>()?.sharedMesh; return m ? m.bounds : null; }
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public SkinnedMeshRenderer() { }
        public SkinnedMeshRenderer(IntPtr p) : base(p) { }
        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        /// <summary>
        /// Takes the unposed mesh box through this renderer's own transform. Unity's skinned
        /// renderer bounds follow the posed bones and are placed relative to rootBone, so the two
        /// can differ once bones move.
        /// </summary>
        internal override Bounds? LocalMeshBounds() => sharedMesh ? sharedMesh.bounds : null;
    }

    public partial class SpriteRenderer : Renderer
    {
        public SpriteRenderer() { }
        public SpriteRenderer(IntPtr p) : base(p) { }
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        internal override Bounds? LocalMeshBounds() => sprite ? sprite.bounds : null;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}
