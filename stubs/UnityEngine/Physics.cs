// Stand-in for UnityEngine's physics: colliders keep their shape; queries test enabled BoxColliders' world boxes only.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial class Collider : Component
    {
        public Collider() { }
        public Collider(IntPtr p) : base(p) { }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>World-space axis-aligned box; zero-sized at the position for shapes the stand-in does not model.</summary>
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public partial class BoxCollider : Collider
    {
        public BoxCollider() { }
        public BoxCollider(IntPtr p) : base(p) { }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds
        {
            get
            {
                if (!enabled || !gameObject.activeInHierarchy) return new(Vector3.zero, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public partial class MeshCollider : Collider { public MeshCollider() { } public MeshCollider(IntPtr p) : base(p) { } }

    public partial class Rigidbody : Component
    {
        public Rigidbody() { }
        public Rigidbody(IntPtr p) : base(p) { }
        public bool isKinematic { get; set; }
    }

    /// <summary>A query hit. As in Unity the collider is kept by instance id, so the struct stays blittable.</summary>
    public partial struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal int m_Collider;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
        public Collider collider => m_Collider == 0 ? null : Object.FindByInstanceID(m_Collider) as Collider;
        /// <summary>
        /// Here this is always the collider's own transform, while Unity gives the transform of the
        /// hit collider's attached Rigidbody when there is one.
        /// </summary>
        public Transform transform => collider?.transform;
    }

    public partial struct Ray
    {
        private Vector3 m_Origin, m_Direction;
        public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }
        public Vector3 origin => m_Origin;
        public Vector3 direction => m_Direction;
    }

    public partial struct LayerMask
    {
        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int v) => new() { m_Mask = v };
        /// <summary>Unity's built-in layer names; the game's own layers are added by the host if it needs them.</summary>
        internal static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Length ? s_names[layer] : "";
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        internal const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
        internal static bool queriesHitTriggers { get; set; } = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => Cast(origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) => Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) => Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        /// <summary>
        /// Hits come back nearest first because Cast sorts them, while Unity leaves the order of
        /// RaycastAll results undefined.
        /// </summary>
        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) => Cast(origin, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal).ToArray();
        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Linecast(start, end, out _, layerMask);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, QueryTriggerInteraction.UseGlobal);

        public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Boxes(layerMask, queryTriggerInteraction).Where(b => Overlaps(b, center, halfExtents, orientation)).ToArray<Collider>();
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Boxes(layerMask, queryTriggerInteraction).Any(b => Overlaps(b, center, halfExtents, orientation));

        /// <summary>Enabled BoxColliders on active objects whose layer is in the mask.</summary>
        private static IEnumerable<BoxCollider> Boxes(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            // Only BoxColliders are gathered, so every raycast, linecast, overlap and box check in
            // this stub ignores mesh and other collider shapes, which Unity's queries do hit.
            return Object.FindAll(typeof(BoxCollider), false).Cast<BoxCollider>()
                .Where(b => b.enabled && (layerMask & (1 << b.gameObject.layer)) != 0 && (triggers || !b.isTrigger));
        }

        /// <summary>All box hits along the ray within maxDistance, nearest first. A ray starting inside a box does not hit it.</summary>
        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir == Vector3.zero) return hits;
            foreach (var b in Boxes(layerMask, q))
            {
                Transform t = b.transform;
                Vector3 o = t.InverseTransformPoint(origin) - b.center, d = t.InverseTransformVector(dir), h = b.size * 0.5f;
                float tEnter = float.NegativeInfinity, tExit = float.PositiveInfinity; int axis = -1; float sign = 0f;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    if (Mathf.Abs(d[i]) < 1e-12f) { if (o[i] < -h[i] || o[i] > h[i]) miss = true; continue; }
                    float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                    float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                    if (near > tEnter) { tEnter = near; axis = i; sign = d[i] > 0 ? -1f : 1f; }
                    tExit = Math.Min(tExit, far);
                    if (tEnter > tExit) miss = true;
                }
                if (miss || axis < 0 || tEnter < 0f || tEnter > maxDistance) continue;
                var n = Vector3.zero; n[axis] = sign;
                Vector3 s = t.lossyScale;
                Vector3 worldN = (t.rotation * new Vector3(n.x / NonZero(s.x), n.y / NonZero(s.y), n.z / NonZero(s.z))).normalized;
                hits.Add(new RaycastHit { m_Point = origin + dir * tEnter, m_Normal = worldN, m_Distance = tEnter, m_Collider = b.GetInstanceID() });
            }
            hits.Sort((a, c) => a.m_Distance.CompareTo(c.m_Distance));
            return hits;
        }
        private static float NonZero(float v) => Mathf.Abs(v) < 1e-8f ? 1e-8f : v;

        /// <summary>Separating-axis test between a collider's oriented world box and a query box.</summary>
        private static bool Overlaps(BoxCollider b, Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            Transform t = b.transform;
            Vector3 s = t.lossyScale;
            Vector3 ca = t.TransformPoint(b.center);
            Quaternion ra = t.rotation;
            Vector3[] ax = { ra * Vector3.right, ra * Vector3.up, ra * Vector3.forward };
            Vector3 ha = Vector3.Scale(b.size * 0.5f, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
            Vector3[] bx = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            Vector3 hb = halfExtents;
            Vector3 dc = center - ca;
            var axes = new List<Vector3>(ax); axes.AddRange(bx);
            foreach (var u in ax) foreach (var v in bx) axes.Add(Vector3.Cross(u, v));
            foreach (var l in axes)
            {
                if (l.sqrMagnitude < 1e-10f) continue;
                float ra2 = 0f, rb2 = 0f;
                for (int i = 0; i < 3; i++) { ra2 += ha[i] * Mathf.Abs(Vector3.Dot(ax[i], l)); rb2 += hb[i] * Mathf.Abs(Vector3.Dot(bx[i], l)); }
                if (Mathf.Abs(Vector3.Dot(dc, l)) > ra2 + rb2) return false;
            }
            return true;
        }
    }
}
