// Stand-in for UnityEngine's object model: a scene of GameObjects with components and a real hierarchy.
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class Object : Il2CppSystem.Object
    {
        /// <summary>Every object not yet destroyed, in creation order.</summary>
        internal static readonly List<Object> s_live = new();
        internal bool m_destroyed;

        public Object() { s_live.Add(this); }
        public Object(IntPtr ptr) : base(ptr) { s_live.Add(this); }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        private string m_name = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => (int)Pointer;
        public override string ToString() => $"{name} ({GetType().Name})";

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.m_destroyed, bn = b is null || b.m_destroyed;
            if (an || bn) return an && bn;
            return a.Pointer == b.Pointer;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null || o.m_destroyed);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && m_destroyed;
        public override int GetHashCode() => Pointer.GetHashCode();

        /// <summary>
        /// Destruction takes effect at once here; Unity's Destroy defers it to the end of the
        /// frame.
        /// </summary>
        public static void Destroy(Object o) { if (o) o.DestroyNow(); }
        /// <summary>
        /// The delay is ignored here; Unity waits t seconds before destroying.
        /// </summary>
        public static void Destroy(Object o, float t) => Destroy(o);
        public static void DestroyImmediate(Object o) => Destroy(o);
        public static void DontDestroyOnLoad(Object o) { if (o is GameObject g) g.m_keepOnLoad = true; else if (o is Component c && c.gameObject != null) c.gameObject.m_keepOnLoad = true; }

        internal virtual void DestroyNow() { m_destroyed = true; s_live.Remove(this); }

        public static T Instantiate<T>(T original) where T : Object => (T)CloneOf(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneOf(original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneOf(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object
        {
            var c = (T)CloneOf(original, null);
            Transform t = c is GameObject g ? g.transform : c is Component k ? k.transform : null;
            if (t) { t.position = pos; t.rotation = rot; }
            return c;
        }
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot, Transform parent) where T : Object
        {
            var c = (T)CloneOf(original, parent);
            Transform t = c is GameObject g ? g.transform : c is Component k ? k.transform : null;
            if (t) { t.position = pos; t.rotation = rot; }
            return c;
        }
        public static Object Instantiate(Object original) => CloneOf(original, null);

        private static Object CloneOf(Object original, Transform parent, bool worldPositionStays = false)
        {
            if (original is GameObject go) return go.CloneTree(parent, worldPositionStays);
            if (original is Component c) { var g = c.gameObject.CloneTree(parent, worldPositionStays); return g.GetComponent(c.GetType()); }
            return original.CloneAsset();
        }

        /// <summary>Assets (materials, meshes, ...) are copied field by field.</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseCloneWithNewPointer();
            copy.m_destroyed = false;
            s_live.Add(copy);
            return copy;
        }

        internal object MemberwiseCloneWithNewPointer()
        {
            var copy = (Object)Activator.CreateInstance(GetType(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { NewPointer() }, null)!;
            s_live.Remove(copy);
            for (var t = GetType(); t != null && t != typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly || f.DeclaringType != typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase))
                        f.SetValue(copy, CopyValue(f.GetValue(this)));
            return copy;
        }

        private static object CopyValue(object v) => v switch
        {
            Array a => a.Clone(),
            System.Collections.IList l when l.GetType().IsGenericType && l.GetType().GetGenericTypeDefinition() == typeof(List<>)
                => Activator.CreateInstance(l.GetType(), l),
            _ => v,
        };

        public static T[] FindObjectsOfType<T>() where T : Object => FindAll(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type t) => new(FindAll(t.Managed, false).ToArray());
        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type t, bool includeInactive) => new(FindAll(t.Managed, includeInactive).ToArray());

        internal static IEnumerable<Object> FindAll(System.Type t, bool includeInactive)
            => s_live.ToArray().Where(o => t.IsInstanceOfType(o) && !o.m_destroyed && (includeInactive || o.IsActiveForFind()));

        internal virtual bool IsActiveForFind() => true;
        internal static Object FindByInstanceID(int id) => s_live.FirstOrDefault(o => o.GetInstanceID() == id);
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type t) => new(Object.FindAll(t.Managed, true).ToArray());
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll(typeof(T), true).Cast<T>().ToArray();
    }
}
