// Stand-in for Il2CppInterop.Runtime's array wrappers: managed arrays behind the Il2Cpp array API.
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract partial class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] m_items;
        protected Il2CppArrayBase(T[] items) { m_items = items; }
        public int Length => m_items.Length;
        public int Count => m_items.Length;
        public T this[int i] { get => m_items[i]; set => m_items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)m_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => m_items.GetEnumerator();
        public T[] ToArray() => (T[])m_items.Clone();
        /// <summary>
        /// Returns the backing array itself, not a copy as in Il2CppInterop, so writes through it
        /// change the wrapper.
        /// </summary>
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.m_items!;
    }

    public partial class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        /// <summary>
        /// Wraps the array without copying, unlike Il2CppInterop, which copies it to native memory.
        /// </summary>
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null! : new(a);
    }

    public partial class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null! : new(a);
    }

    public partial class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long size) : base(new string[size]) { }
        public Il2CppStringArray(string[] items) : base(items) { }
        public static implicit operator Il2CppStringArray(string[] a) => a == null ? null! : new(a);
    }

    /// <summary>An array of any element type (the backing store of Il2CppSystem generic collections).</summary>
    internal sealed partial class Il2CppGenericArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppGenericArray(T[] items) : base(items) { }
    }
}
