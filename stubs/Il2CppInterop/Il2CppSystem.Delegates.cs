// Stand-in for Il2CppSystem delegates (Delegate, MulticastDelegate, Action) and Il2CppInterop's DelegateSupport.
using System.Reflection;
using System.Runtime.ExceptionServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InjectedTypes;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    /// <summary>An Il2Cpp delegate: an invocation list of managed delegates, called in order.</summary>
    public partial class Delegate : Object
    {
        internal readonly System.Collections.Generic.List<Il2CppToMonoDelegateReference> m_targets = new();
        public Delegate() { }
        public Delegate(IntPtr pointer) : base(pointer) { }

        public object DynamicInvoke(params object[] args)
        {
            object result = null;
            foreach (var t in m_targets.ToArray())
            {
                try { result = t.ReferencedDelegate.DynamicInvoke(args); }
                catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
            return result;
        }

        public static Delegate Combine(Delegate a, Delegate b)
        {
            if (a == null) return b;
            if (b == null) return a;
            var d = DelegateSupport.NewWrapper<Delegate>(a.GetType());
            d.m_targets.AddRange(a.m_targets);
            d.m_targets.AddRange(b.m_targets);
            return d;
        }

        /// <summary>Removes the last occurrence of b's invocation list from a's, as System.Delegate.Remove does.</summary>
        public static Delegate Remove(Delegate a, Delegate b)
        {
            if (a == null || b == null || b.m_targets.Count == 0) return a;
            var list = a.m_targets;
            for (int i = list.Count - b.m_targets.Count; i >= 0; i--)
            {
                bool match = true;
                for (int j = 0; j < b.m_targets.Count && match; j++) match = list[i + j].ReferencedDelegate.Equals(b.m_targets[j].ReferencedDelegate);
                if (!match) continue;
                if (list.Count == b.m_targets.Count) return null;
                var d = DelegateSupport.NewWrapper<Delegate>(a.GetType());
                d.m_targets.AddRange(list.Take(i));
                d.m_targets.AddRange(list.Skip(i + b.m_targets.Count));
                return d;
            }
            return a;
        }
    }

    public partial class MulticastDelegate : Delegate
    {
        public MulticastDelegate() { }
        public MulticastDelegate(IntPtr pointer) : base(pointer) { }
    }

    public partial class Action : MulticastDelegate
    {
        public Action(IntPtr pointer) : base(pointer) { }
        public void Invoke() => DynamicInvoke();
        public static implicit operator Action(System.Action a) => a == null ? null : DelegateSupport.ConvertDelegate<Action>(a);
        public static Action operator +(Action a, Action b) => (Action)Combine(a, b);
        public static Action operator -(Action a, Action b) => (Action)Remove(a, b);
    }
}

namespace Il2CppInterop.Runtime.InjectedTypes
{
    /// <summary>The Il2Cpp-side object that carries a managed delegate as the target of a converted delegate.</summary>
    public sealed partial class Il2CppToMonoDelegateReference : Il2CppSystem.Object
    {
        public readonly System.Delegate ReferencedDelegate;
        public Il2CppToMonoDelegateReference(System.Delegate d) { ReferencedDelegate = d; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static partial class DelegateSupport
    {
        /// <summary>Wraps a managed delegate into the Il2Cpp delegate type TIl2Cpp (a subclass of Il2CppSystem.Delegate).</summary>
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(System.Delegate @delegate) where TIl2Cpp : Il2CppObjectBase
        {
            if (@delegate == null) return null;
            var d = NewWrapper<Il2CppSystem.Delegate>(typeof(TIl2Cpp));
            d.m_targets.Add(new Il2CppToMonoDelegateReference(@delegate));
            return (TIl2Cpp)(object)d;
        }

        /// <summary>Makes an empty delegate wrapper of the given type through its (IntPtr) constructor, as Il2CppInterop does.</summary>
        internal static T NewWrapper<T>(System.Type type) where T : Il2CppSystem.Delegate
        {
            if (!typeof(Il2CppSystem.Delegate).IsAssignableFrom(type)) throw new ArgumentException($"{type.FullName} is not an Il2Cpp delegate type");
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var ctor = type.GetConstructor(Any, new[] { typeof(IntPtr) });
            return (T)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type, true));
        }
    }

    /// <summary>The native Il2Cpp runtime API. There is no native engine here, so lookups find nothing.</summary>
    public static partial class IL2CPP
    {
        public static IntPtr il2cpp_resolve_icall(string name) => IntPtr.Zero;
    }
}
