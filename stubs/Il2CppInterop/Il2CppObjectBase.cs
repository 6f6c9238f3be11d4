// Stand-in for Il2CppInterop.Runtime: the managed wrapper base of every engine and game object.
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public partial class Il2CppObjectBase
    {
        private static long s_next;

        /// <summary>A unique non-zero id per object, standing for the native pointer.</summary>
        public IntPtr Pointer { get; }

        public static IntPtr NewPointer() => new IntPtr(Interlocked.Increment(ref s_next));

        public Il2CppObjectBase() : this(IntPtr.Zero) { }
        /// <summary>
        /// A zero pointer is replaced by the next value of a process-wide counter rather than a
        /// native address, so every wrapper made without a pointer is a distinct object.
        /// </summary>
        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer == IntPtr.Zero ? NewPointer() : pointer; }

        public T Cast<T>() where T : Il2CppObjectBase
            => this as T ?? throw new InvalidCastException($"{GetType().FullName} is not {typeof(T).FullName}");
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static partial class ClassInjector
    {
        public static readonly HashSet<Type> Registered = new();
        /// <summary>
        /// Only adds the type to a managed set; unlike Il2CppInterop, no class is injected into a
        /// native runtime.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
        public static void RegisterTypeInIl2Cpp(Type t) => Registered.Add(t);
        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => Registered.Contains(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed partial class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime
{
    public static partial class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
        public static Il2CppSystem.Type From(Type t) => new(t);
    }
}
