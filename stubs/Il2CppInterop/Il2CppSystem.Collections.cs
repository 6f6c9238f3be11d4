// Stand-in for Il2CppSystem.Collections.Generic (Dictionary, Queue): managed collections behind the Il2Cpp API.
using System.Collections;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppSystem.Collections.Generic
{
    public partial class Dictionary<TKey, TValue> : Il2CppSystem.Object, IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> m_dict = new();
        public Dictionary() { }
        public int Count => m_dict.Count;
        public TValue this[TKey key] { get => m_dict[key]; set => m_dict[key] = value; }
        public void Add(TKey key, TValue value) => m_dict.Add(key, value);
        public bool ContainsKey(TKey key) => m_dict.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => m_dict.TryGetValue(key, out value);
        public bool Remove(TKey key) => m_dict.Remove(key);
        public void Clear() => m_dict.Clear();
        public IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> GetEnumerator() => m_dict.GetEnumerator();
        System.Collections.IEnumerator IEnumerable.GetEnumerator() => m_dict.GetEnumerator();
    }

    /// <summary>A ring buffer laid out as in the Il2Cpp Queue (_array, _head, _tail, _size), which callers read directly.</summary>
    public partial class Queue<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        public Il2CppArrayBase<T> _array = new Il2CppGenericArray<T>(new T[4]);
        public int _head, _tail, _size;

        public Queue() { }
        public int Count => _size;

        public void Enqueue(T item)
        {
            if (_size == _array.Length)
            {
                var grown = new T[_array.Length * 2];
                for (int i = 0; i < _size; i++) grown[i] = _array[(_head + i) % _array.Length];
                _array = new Il2CppGenericArray<T>(grown);
                _head = 0; _tail = _size;
            }
            _array[_tail] = item;
            _tail = (_tail + 1) % _array.Length;
            _size++;
        }

        public T Dequeue()
        {
            if (_size == 0) throw new InvalidOperationException("Queue empty.");
            T item = _array[_head];
            _array[_head] = default;
            _head = (_head + 1) % _array.Length;
            _size--;
            return item;
        }

        public T Peek() => _size == 0 ? throw new InvalidOperationException("Queue empty.") : _array[_head];
        /// <summary>
        /// Clearing swaps in a new four-slot array, whereas the .NET Queue clears its existing
        /// array in place and keeps its capacity. Code still holding the old _array sees its items
        /// unchanged.
        /// </summary>
        public void Clear() { _array = new Il2CppGenericArray<T>(new T[4]); _head = _tail = _size = 0; }
        /// <summary>
        /// There is no version check, so changing the queue while enumerating does not throw here,
        /// unlike the .NET Queue.
        /// </summary>
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < _size; i++) yield return _array[(_head + i) % _array.Length]; }
        System.Collections.IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Il2CppSystem.Collections
{
    /// <summary>An Il2Cpp enumerator that steps a managed one (what WrapToIl2Cpp hands to StartCoroutine).</summary>
    public partial class IEnumerator : Il2CppSystem.Object, System.Collections.IEnumerator
    {
        private readonly System.Collections.IEnumerator m_managed;
        public IEnumerator(System.Collections.IEnumerator managed) { m_managed = managed; }
        public object Current => m_managed.Current;
        public bool MoveNext() => m_managed.MoveNext();
        public void Reset() => m_managed.Reset();
    }
}
