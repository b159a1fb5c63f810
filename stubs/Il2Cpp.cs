// Stand-in for Il2CppInterop and the game's Il2Cpp mscorlib: plain managed objects take the place of
// native ones, so only what the mods call is here.
using System.Reflection;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// A wrapped native object; the stand-in's "pointer" is a number no other object shares.
    public class Il2CppObjectBase
    {
        static long _last;
        public nint Pointer { get; private set; } = (nint)Interlocked.Increment(ref _last);

        public virtual bool WasCollected => false;
        public T TryCast<T>() where T : class => this as T;
        public T Cast<T>() where T : class => (T)(object)this;

        /// a memberwise copy is another object, so it gets its own pointer
        internal void NewPointer() => Pointer = (nint)Interlocked.Increment(ref _last);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T>(long size) : InteropTypes.Il2CppObjectBase where T : unmanaged
    {
        internal readonly T[] Values = new T[size];
        public int Length => Values.Length;
        public T this[int index] { get => Values[index]; set => Values[index] = value; }

        public static implicit operator Il2CppStructArray<T>(T[] values)
        {
            var array = new Il2CppStructArray<T>(values.Length);
            values.CopyTo(array.Values, 0);
            return array;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Fields
{
    /// a field of an injected class; MenuPage imports the namespace
    public class Il2CppValueField<T> where T : unmanaged;
}

namespace Il2CppInterop.Runtime.Injection
{
    /// registers managed classes with the native runtime; MenuPage imports the namespace
    public static class ClassInjector;
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// the native delegate type is a managed one here, so the delegate is rewrapped as it
        public static T ConvertDelegate<T>(Delegate function) where T : Delegate =>
            (T)Delegate.CreateDelegate(typeof(T), function, function.GetType().GetMethod("Invoke")!);
    }
}

namespace Il2CppInterop.Common
{
    public static class Il2CppInteropUtils
    {
        /// a managed stand-in has no native method info
        public static FieldInfo? GetIl2CppMethodInfoPointerFieldForGeneratedMethod(MethodBase method) => null;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class IReadOnlyCollection<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        protected readonly List<T> Items = [];
        public int Count => Items.Count;
    }

    public class IReadOnlyList<T> : IReadOnlyCollection<T>
    {
        public IReadOnlyList(IEnumerable<T> items) => Items.AddRange(items);
        public T this[int index] => Items[index];
    }
}
