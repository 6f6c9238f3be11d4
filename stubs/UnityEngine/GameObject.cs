// Stand-in for UnityEngine.GameObject, Component, Behaviour and MonoBehaviour.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal List<Component> m_components = new();
        internal bool m_keepOnLoad;
        private bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }
        /// <summary>As under Il2CppInterop, wrapping the pointer of a live object sees that object's components.</summary>
        public GameObject(IntPtr ptr) : base(ptr)
        {
            var native = s_live.OfType<GameObject>().FirstOrDefault(g => !ReferenceEquals(g, this) && g.Pointer == ptr);
            if (native == null) return;
            s_live.RemoveAt(s_live.FindLastIndex(o => ReferenceEquals(o, this)));   // not Remove: that finds the native, equal by pointer
            m_components = native.m_components;
            name = native.name;
        }
        public GameObject(string name) { this.name = name; AddInternal(typeof(Transform)); }
        public GameObject(string name, params System.Type[] components) : this(name) { foreach (var t in components) AddComponent(t); }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, whereas Unity throws when a tag that is not defined in the
        /// project is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        /// <summary>Every GameObject lives in the one loaded scene.</summary>
        public SceneManagement.Scene scene => new() { m_Handle = 1 };
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool before = activeInHierarchy;
            m_activeSelf = value;
            if (before != activeInHierarchy) Transform.NotifyActive(transform, !before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Il2CppSystem.Type t) => AddComponent(t.Managed);
        public Component AddComponent(System.Type t)
        {
            if (t == typeof(RectTransform) && m_components[0] is not RectTransform) return SwapToRect();
            var c = AddInternal(t);
            if (c is Behaviour b && activeInHierarchy) FrameLoop.Awake(b);
            return c;
        }

        private RectTransform SwapToRect()
        {
            var old = transform;
            var rt = new RectTransform(NewPointer()) { m_gameObject = this, m_parent = old.m_parent, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            rt.m_children.AddRange(old.m_children);
            foreach (var c in rt.m_children) c.m_parent = rt;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            m_components[0] = rt;
            old.m_destroyed = true; s_live.Remove(old);
            return rt;
        }

        internal Component AddInternal(System.Type t)
        {
            var c = (Component)Activator.CreateInstance(t, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { NewPointer() }, null)!;
            c.m_gameObject = this;
            m_components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class => m_destroyed ? null : m_components.FirstOrDefault(c => c is T && !c.m_destroyed) as T;
        public Component GetComponent(System.Type t) => m_components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.m_destroyed);
        public Component GetComponent(Il2CppSystem.Type t) => GetComponent(t.Managed);
        public Component GetComponent(string typeName) => m_components.FirstOrDefault(c => c.GetType().Name == typeName && !c.m_destroyed);
        public bool TryGetComponent<T>(out T c) where T : class { c = GetComponent<T>(); return c != null; }
        public T GetComponentInChildren<T>() where T : class => transform.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : class => transform.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : class => transform.GetComponentInParent<T>();
        public Il2CppArrayBase<T> GetComponents<T>() where T : Component => transform.GetComponents<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : Component => transform.GetComponentsInChildren<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component => transform.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// Only whole names are compared. Unity also treats a name containing '/' as a path through
        /// the hierarchy, and such a name finds nothing here unless an object carries it literally.
        /// </summary>
        public static GameObject Find(string name) => FindAll(typeof(GameObject), false).Cast<GameObject>().FirstOrDefault(g => g.name == name);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            g.AddComponent<MeshRenderer>();
            // Only the cube gets a collider here, and the mesh is an empty one with the type's
            // name. Unity gives every primitive its built-in mesh and a collider that suits its
            // shape.
            if (type == PrimitiveType.Cube) g.AddComponent<BoxCollider>();
            return g;
        }

        internal override bool IsActiveForFind() => activeInHierarchy;

        internal override void DestroyNow()
        {
            var t = transform;
            foreach (Transform child in t.m_children.ToArray()) child.gameObject.DestroyNow();
            // the Transform (index 0) goes last, so OnDisable/OnDestroy still see the hierarchy
            foreach (var c in m_components.ToArray().Reverse()) if (!c.m_destroyed) c.DestroyNow();
            base.DestroyNow();
            t.SetParentInternal(null);
        }

        /// <summary>Instantiate: copies this hierarchy, pointing references inside it at the copies.</summary>
        internal GameObject CloneTree(Transform parent, bool worldPositionStays = false)
        {
            var map = new Dictionary<Object, Object>();
            var root = CloneNode(map);
            foreach (var copy in map.Values) RemapFields(copy, map);
            if (parent)
            {
                // in world space the copy starts where the original stands in the world
                if (worldPositionStays) { root.transform.position = transform.position; root.transform.rotation = transform.rotation; root.transform.localScale = transform.lossyScale; }
                root.transform.SetParent(parent, worldPositionStays);
            }
            root.name = name + "(Clone)";
            foreach (var copy in map.Values) if (copy is Behaviour b && b.gameObject.activeInHierarchy) FrameLoop.Awake(b);
            return root;
        }

        private GameObject CloneNode(Dictionary<Object, Object> map)
        {
            var g = new GameObject(NewPointer()) { name = name, layer = layer, tag = tag, m_activeSelf = m_activeSelf };
            map[this] = g;
            foreach (var c in m_components)
            {
                if (c.m_destroyed) continue;
                // Every field is copied shallowly, so lists and arrays stay shared with the
                // original and unserialized private fields keep their values. Unity's Instantiate
                // copies serialized fields only and gives the copy its own lists and arrays.
                var copy = (Component)c.MemberwiseCloneWithNewPointer();
                s_live.Add(copy);
                copy.m_gameObject = g;
                if (copy is Transform ct) { ct.m_children.Clear(); ct.m_parent = null; }
                if (copy is Behaviour cb) cb.m_awoken = cb.m_started = false;
                g.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in transform.m_children)
            {
                var cg = child.gameObject.CloneNode(map);
                cg.transform.m_parent = g.transform;
                g.transform.m_children.Add(cg.transform);
            }
            return g;
        }

        private static void RemapFields(Object copy, Dictionary<Object, Object> map)
        {
            for (var t = copy.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name is "m_gameObject" or "m_parent" or "m_children") continue;
                    // Only fields that hold an object directly are remapped. References inside
                    // lists or arrays still point at the originals, whereas Unity remaps those
                    // too.
                    if (f.GetValue(copy) is Object o && map.TryGetValue(o, out var m)) f.SetValue(copy, m);
                }
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public partial class Component : Object
    {
        internal GameObject m_gameObject;
        public Component() { }
        public Component(IntPtr ptr) : base(ptr) { }

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name ?? ""; set { if (m_gameObject != null) m_gameObject.name = value; } }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string t) => m_gameObject.tag == t;

        public T GetComponent<T>() where T : class => m_gameObject?.GetComponent<T>();
        public Component GetComponent(System.Type t) => m_gameObject?.GetComponent(t);
        public Component GetComponent(Il2CppSystem.Type t) => m_gameObject?.GetComponent(t);
        public bool TryGetComponent<T>(out T c) where T : class { c = GetComponent<T>(); return c != null; }
        public T GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) where T : class
            => Walk(transform, includeInactive).SelectMany(x => x.gameObject.m_components).FirstOrDefault(c => c is T && !c.m_destroyed) as T;
        public T GetComponentInParent<T>() where T : class
        {
            // Inactive parents are searched too, whereas Unity's overload without includeInactive
            // skips components on inactive GameObjects.
            for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return null;
        }
        public Il2CppArrayBase<T> GetComponents<T>() where T : Component => new Il2CppReferenceArray<T>(m_gameObject.m_components.OfType<T>().Where(c => !c.m_destroyed).ToArray());
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : Component => GetComponentsInChildren<T>(false);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
            => new Il2CppReferenceArray<T>(Walk(transform, includeInactive).SelectMany(x => x.gameObject.m_components).OfType<T>().Where(c => !c.m_destroyed).ToArray());

        private static IEnumerable<Transform> Walk(Transform t, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) yield break;
            yield return t;
            foreach (var c in t.m_children.ToArray()) foreach (var x in Walk(c, includeInactive)) yield return x;
        }

        internal override bool IsActiveForFind() => m_gameObject != null && m_gameObject.activeInHierarchy;

        internal override void DestroyNow()
        {
            if (this is Behaviour b) FrameLoop.Destroyed(b);
            base.DestroyNow();
            m_gameObject?.m_components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        private bool m_enabled = true;
        internal bool m_awoken, m_started;
        public Behaviour() { }
        public Behaviour(IntPtr ptr) : base(ptr) { }
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject != null && m_gameObject.activeInHierarchy && m_awoken) FrameLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Coroutines here are dropped only when their owner is destroyed. Unity also stops them
        /// when the owner's GameObject is deactivated, and refuses to start one on an inactive
        /// object.
        /// </summary>
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => FrameLoop.StartCoroutine(this, routine);
        public void Invoke(string method, float delay) => FrameLoop.Invoke(this, method, delay);
    }

    public sealed partial class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<System.Collections.IEnumerator> Stack = new();
        internal float WaitUntil;
        internal bool Done;
        internal Coroutine(MonoBehaviour owner, System.Collections.IEnumerator r) { Owner = owner; Stack.Push(r); }
    }

    public partial class YieldInstruction { }
    public sealed partial class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float s) { Seconds = s; } }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
}
