// Stand-in for UnityEngine.Transform: a real parent/child hierarchy with local and world TRS.
using System.Collections;

namespace UnityEngine
{
    public enum Space { World, Self }

    public partial class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new();
        private Vector3 m_localPosition;
        private Quaternion m_localRotation = Quaternion.identity;
        private Vector3 m_localScale = Vector3.one;

        public Transform() { }
        public Transform(IntPtr ptr) : base(ptr) { }

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int childCount => m_children.Count;
        public Transform GetChild(int i) => m_children[i];
        /// <summary>
        /// Enumerates a copy of the children taken when the loop starts, so reparenting children
        /// inside a foreach still visits each of them. Unity's enumerator walks the live list by
        /// index, so detaching children in the loop skips some of them.
        /// </summary>
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
        /// <summary>
        /// A transform with no parent gives 0 here, and SetSiblingIndex leaves it as it is. In
        /// Unity a root's index is its place among the scene's root objects, and setting it
        /// reorders them.
        /// </summary>
        public int GetSiblingIndex() => m_parent?.m_children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int i) { if (m_parent == null) return; m_parent.m_children.Remove(this); m_parent.m_children.Insert(Math.Clamp(i, 0, m_parent.m_children.Count), this); }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool before = gameObject != null && gameObject.activeInHierarchy;
            SetParentInternal(p);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = m_parent != null ? m_parent.lossyScale : Vector3.one;
                localScale = new(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (gameObject != null && before != gameObject.activeInHierarchy) NotifyActive(this, !before);
        }
        private static float Div(float a, float b) => Math.Abs(b) < 1e-8f ? a : a / b;

        internal void SetParentInternal(Transform p)
        {
            m_parent?.m_children.Remove(this);
            m_parent = p;
            p?.m_children.Add(this);
            MarkChanged();
        }

        internal static void NotifyActive(Transform t, bool active)
        {
            foreach (var c in t.gameObject.m_components.ToArray())
                if (c is Behaviour b && b.enabled)
                {
                    if (active && !b.m_awoken) FrameLoop.Awake(b);
                    else FrameLoop.Send(b, active ? "OnEnable" : "OnDisable");
                }
            foreach (var child in t.m_children.ToArray()) if (child.gameObject.activeSelf) NotifyActive(child, active);
        }

        public Vector3 localPosition { get => m_localPosition; set { m_localPosition = value; MarkChanged(); } }
        public Quaternion localRotation { get => m_localRotation; set { m_localRotation = value.normalized; MarkChanged(); } }
        public Vector3 localScale { get => m_localScale; set { m_localScale = value; MarkChanged(); } }
        public Vector3 localEulerAngles { get => m_localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        /// <summary>Set whenever this transform or one of its parents changes; cleared only by the caller.</summary>
        public bool hasChanged { get; set; } = true;
        private void MarkChanged() { hasChanged = true; foreach (var c in m_children) c.MarkChanged(); }
        /// <summary>The number of transforms in this transform's hierarchy (its root and everything under it).</summary>
        public int hierarchyCount => Count(root);
        private static int Count(Transform t) { int n = 1; foreach (var c in t.m_children) n += Count(c); return n; }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public Matrix4x4 localToWorldMatrix => m_parent == null ? Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale)
            : m_parent.localToWorldMatrix * Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                // inverse of T*R*S chain, built from the inverse steps
                var m = Matrix4x4.identity;
                for (var t = this; t != null; t = t.m_parent)
                {
                    Vector3 s = t.m_localScale;
                    var inv = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new(Div(1, s.x), Div(1, s.y), Div(1, s.z)))
                        * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(t.m_localRotation), Vector3.one)
                        * Matrix4x4.TRS(-t.m_localPosition, Quaternion.identity, Vector3.one);
                    m = m * inv;
                }
                return m;
            }
        }

        /// <summary>
        /// Applies lossyScale, then world rotation, then position. Unity uses the full
        /// local-to-world matrix, so under a non-uniformly scaled parent with a rotated child
        /// (where the matrix skews) the results differ.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v) { Vector3 l = Quaternion.Inverse(rotation) * v, s = lossyScale; return new(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z)); }

        public void Rotate(Vector3 euler) => Rotate(euler, Space.Self);
        public void Rotate(Vector3 euler, Space space)
        {
            Quaternion q = Quaternion.Euler(euler);
            if (space == Space.Self) localRotation = m_localRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
        public void Rotate(Vector3 axis, float angle, Space space)
        {
            if (space == Space.Self) localRotation = m_localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        /// <summary>Finds a descendant by a slash-separated path of child names.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.m_children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    public sealed partial class RectTransform : Transform
    {
        public RectTransform() { }
        public RectTransform(IntPtr ptr) : base(ptr) { }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        /// <summary>
        /// offsetMin and offsetMax are stored apart from sizeDelta and the anchors here. In Unity
        /// they are derived from those values and change together with them.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// rect always starts at (0,0) here and takes its size from sizeDelta alone. Unity offsets
        /// it by the pivot (x = -pivot.x * width) and adds the parent's size between stretched
        /// anchors.
        /// </summary>
        public Rect rect => new(0, 0, sizeDelta.x, sizeDelta.y);
        public enum Axis { Horizontal, Vertical }
    }
}
