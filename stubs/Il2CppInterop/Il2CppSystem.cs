// Stand-in for Il2CppSystem (mscorlib as seen through Il2CppInterop): wrappers over managed types.
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public partial class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        /// <summary>The object's runtime type (Il2CppInterop's name for Il2Cpp's GetType).</summary>
        public Type GetIl2CppType() => new(GetType());
    }

    public partial class Type : Object
    {
        public readonly System.Type Managed;
        public Type(System.Type t) { Managed = t; }
        public string Name => Managed.Name;
        public string FullName => Managed.FullName!;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public partial class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> m_list = new();
        public List() { }
        public List(int capacity) { m_list.Capacity = capacity; }
        public int Count => m_list.Count;
        public T this[int i] { get => m_list[i]; set => m_list[i] = value; }
        public void Add(T item) => m_list.Add(item);
        public bool Remove(T item) => m_list.Remove(item);
        public void RemoveAt(int i) => m_list.RemoveAt(i);
        public void Insert(int i, T item) => m_list.Insert(i, item);
        public bool Contains(T item) => m_list.Contains(item);
        public int IndexOf(T item) => m_list.IndexOf(item);
        public void Clear() => m_list.Clear();
        public T[] ToArray() => m_list.ToArray();
        public Enumerator GetEnumerator() => new(m_list.GetEnumerator());
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => m_list.GetEnumerator();
        System.Collections.IEnumerator IEnumerable.GetEnumerator() => m_list.GetEnumerator();

        /// <summary>The list's own enumerator type, as the Il2Cpp List exposes it.</summary>
        public partial class Enumerator : Il2CppSystem.Object, IEnumerator<T>
        {
            private System.Collections.Generic.List<T>.Enumerator m_e;
            internal Enumerator(System.Collections.Generic.List<T>.Enumerator e) { m_e = e; }
            public T Current => m_e.Current;
            object System.Collections.IEnumerator.Current => m_e.Current;
            public bool MoveNext() => m_e.MoveNext();
            public void Dispose() => m_e.Dispose();
            /// <summary>
            /// Reset always throws here, whereas the .NET List enumerator's Reset rewinds to before
            /// the first item.
            /// </summary>
            void System.Collections.IEnumerator.Reset() => throw new NotSupportedException();
        }
    }
}
