// Stand-in for UnityEngine.AI and UnityEngine.Experimental.AI: agents keep their state; no navigation mesh exists, so queries find nothing.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public partial class AsyncOperation : Il2CppSystem.Object
    {
        public bool isDone { get; set; }
        public float progress { get; set; }
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
    public enum NavMeshBuildSourceShape { Mesh = 0, Terrain = 1, Box = 2, Sphere = 3, Capsule = 4, ModifierBox = 5 }

    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
    }

    public partial class NavMeshPath : Il2CppSystem.Object
    {
        internal Vector3[] m_corners = Array.Empty<Vector3>();
        public NavMeshPath() { }
        public Il2CppStructArray<Vector3> corners => m_corners;
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public partial struct NavMeshTriangulation
    {
        public Il2CppStructArray<Vector3> vertices { get; set; }
        public Il2CppStructArray<int> indices { get; set; }
        public Il2CppStructArray<int> areas { get; set; }
    }

    public partial struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
        public float agentSlope { get; set; }
        public float agentClimb { get; set; }
        public float voxelSize { get; set; }
        public bool overrideVoxelSize { get; set; }
        public int tileSize { get; set; }
        public bool overrideTileSize { get; set; }
        public float minRegionArea { get; set; }
    }

    public partial struct NavMeshBuildSource
    {
        public Matrix4x4 transform { get; set; }
        public Vector3 size { get; set; }
        public NavMeshBuildSourceShape shape { get; set; }
        public int area { get; set; }
        public Object sourceObject { get; set; }
        public Component component { get; set; }
    }

    public partial class NavMeshData : Object
    {
        public NavMeshData() { }
        public NavMeshData(IntPtr p) : base(p) { }
        public Bounds sourceBounds { get; set; }
        public Vector3 position { get; set; }
    }

    /// <summary>No navigation mesh is ever built: samples, paths and raycasts find nothing.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        /// <summary>Unity's built-in agent type (the only one a new project has).</summary>
        private static readonly (NavMeshBuildSettings S, string Name)[] s_settings =
        {
            (new NavMeshBuildSettings { agentTypeID = 0, agentRadius = 0.5f, agentHeight = 2f, agentSlope = 45f, agentClimb = 0.75f, voxelSize = 1f / 6f, tileSize = 256, minRegionArea = 2f }, "Humanoid"),
        };

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) { hit = NoHit(sourcePosition); return false; }
        public static bool SamplePositionFilter(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int type, int mask) { hit = NoHit(sourcePosition); return false; }
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask) { hit = NoHit(sourcePosition); return false; }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.m_corners = Array.Empty<Vector3>();
            path.status = NavMeshPathStatus.PathInvalid;
            return false;
        }
        public static NavMeshTriangulation CalculateTriangulation() => new() { vertices = new Vector3[0], indices = new int[0], areas = new int[0] };

        public static int GetSettingsCount() => s_settings.Length;
        public static NavMeshBuildSettings GetSettingsByIndex(int index) => s_settings[index].S;
        public static string GetSettingsNameFromID(int agentTypeID) => s_settings.FirstOrDefault(s => s.S.agentTypeID == agentTypeID).Name;

        private static NavMeshHit NoHit(Vector3 p) => new() { position = new(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity), distance = float.PositiveInfinity };
    }

    /// <summary>Keeps its shape; nothing is carved, as no navigation mesh exists.</summary>
    public partial class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacle() { }
        public NavMeshObstacle(IntPtr p) : base(p) { }
        public bool carving { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    /// <summary>Keeps what it is given; with no navigation mesh it is never on one.</summary>
    public partial class NavMeshAgent : Behaviour
    {
        public NavMeshAgent() { }
        public NavMeshAgent(IntPtr p) : base(p) { }
        /// <summary>
        /// Fixed at false in this stub. In Unity it is true once the agent stands on a baked
        /// navigation mesh.
        /// </summary>
        public bool isOnNavMesh => false;
        public bool isStopped { get; set; }
        /// <summary>
        /// Fixed at false in this stub. In Unity it turns true once a path has been calculated for
        /// a set destination.
        /// </summary>
        public bool hasPath => false;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathInvalid;
        public Vector3 destination { get; set; }
        public Vector3 velocity { get; set; }
        public float radius { get; set; } = 0.5f;
        /// <summary>Nothing is simulated, so the next position is where the object stands.</summary>
        public Vector3 nextPosition { get => transform.position; set => transform.position = value; }
        /// <summary>Moves the agent's object by the offset.</summary>
        public void Move(Vector3 offset) => transform.position += offset;
    }
}

namespace UnityEngine.Experimental.AI
{
    public partial struct PolygonId
    {
        internal ulong m_PolyRef;
        public bool IsNull() => m_PolyRef == 0;
    }

    public partial struct NavMeshLocation
    {
        public Vector3 position { get; internal set; }
        public PolygonId polygon { get; internal set; }
    }

    public partial struct NavMeshWorld
    {
        internal IntPtr world;
        public bool IsValid() => world != IntPtr.Zero;
        /// <summary>The default world exists (it is simply empty).</summary>
        public static NavMeshWorld GetDefaultWorld() => new() { world = s_default };
        private static readonly IntPtr s_default = Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NewPointer();
    }

    public partial struct NavMeshQuery
    {
        public static IntPtr Create(NavMeshWorld world, int nodePoolSize) => Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NewPointer();
        /// <summary>
        /// The body is empty here, so nothing is freed. Unity releases the native query that Create
        /// made.
        /// </summary>
        public static void Destroy(IntPtr navMeshQuery) { }
        /// <summary>Maps nothing: the location has a null polygon.</summary>
        public static NavMeshLocation MapLocation(IntPtr navMeshQuery, Vector3 position, Vector3 extents, int agentTypeID, int areaMask) => new() { position = position };
    }
}
