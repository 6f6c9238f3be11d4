// Stand-in for UnityEngine's Mesh, MeshFilter and BoneWeight: geometry is kept as given, bounds are computed from the vertices.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public partial struct BoneWeight
    {
        /// <summary>
        /// This stub has only the first bone index and weight, while Unity's BoneWeight carries
        /// four of each.
        /// </summary>
        public float weight0;
        public int boneIndex0;
    }

    public partial class Mesh : Object
    {
        internal Vector3[] m_vertices = new Vector3[0];
        internal Vector3[] m_normals = new Vector3[0];
        internal BoneWeight[] m_boneWeights = new BoneWeight[0];
        internal Matrix4x4[] m_bindposes = new Matrix4x4[0];
        /// <summary>Index lists, one per submesh (triangles).</summary>
        internal List<int[]> m_subMeshes = new() { new int[0] };
        private Bounds m_bounds;

        public Mesh() { }
        public Mesh(IntPtr p) : base(p) { }

        /// <summary>
        /// This is fixed at true here, while Unity reports false for meshes that were imported
        /// without read/write access.
        /// </summary>
        public bool isReadable => true;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public int vertexCount => m_vertices.Length;
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }

        public Il2CppStructArray<Vector3> vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = value?.ToArray() ?? new Vector3[0]; }
        public Il2CppStructArray<Vector3> normals { get => (Vector3[])m_normals.Clone(); set => m_normals = value?.ToArray() ?? new Vector3[0]; }
        public Il2CppStructArray<BoneWeight> boneWeights { get => (BoneWeight[])m_boneWeights.Clone(); set => m_boneWeights = value?.ToArray() ?? new BoneWeight[0]; }
        public Il2CppStructArray<Matrix4x4> bindposes { get => (Matrix4x4[])m_bindposes.Clone(); set => m_bindposes = value?.ToArray() ?? new Matrix4x4[0]; }

        /// <summary>All submeshes' triangles; setting makes one submesh and recalculates the bounds, as Unity does.</summary>
        public Il2CppStructArray<int> triangles
        {
            get => m_subMeshes.SelectMany(s => s).ToArray();
            set { m_subMeshes = new() { CheckedIndices(value) }; RecalculateBounds(); }
        }

        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set { while (m_subMeshes.Count > Math.Max(0, value)) m_subMeshes.RemoveAt(m_subMeshes.Count - 1); while (m_subMeshes.Count < value) m_subMeshes.Add(new int[0]); }
        }
        public Il2CppStructArray<int> GetTriangles(int submesh) => (int[])SubMesh(submesh).Clone();
        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh)
        {
            SubMesh(submesh);
            m_subMeshes[submesh] = CheckedIndices(triangles);
            RecalculateBounds();
        }
        public uint GetIndexCount(int submesh) => (uint)SubMesh(submesh).Length;

        private int[] SubMesh(int i) => i >= 0 && i < m_subMeshes.Count ? m_subMeshes[i] : throw new IndexOutOfRangeException($"Mesh.submesh index {i} out of range (count {m_subMeshes.Count})");
        private int[] CheckedIndices(Il2CppStructArray<int> tris)
        {
            var a = tris?.ToArray() ?? new int[0];
            if (a.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            foreach (int i in a) if (i < 0 || i >= m_vertices.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            return a;
        }

        /// <summary>The box around every vertex.</summary>
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = default; return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (var v in m_vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public partial class MeshFilter : Component
    {
        public MeshFilter() { }
        public MeshFilter(IntPtr p) : base(p) { }
        public Mesh sharedMesh { get; set; }
        /// <summary>The filter's own copy of the shared mesh, made the first time it is read.</summary>
        public Mesh mesh
        {
            get
            {
                if (sharedMesh && m_ownMesh != sharedMesh) { m_ownMesh = (Mesh)Instantiate(sharedMesh); m_ownMesh.name = sharedMesh.name + " Instance"; sharedMesh = m_ownMesh; }
                return sharedMesh;
            }
            set { sharedMesh = value; m_ownMesh = value; }
        }
        private Mesh m_ownMesh;
    }
}
