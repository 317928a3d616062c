// Stand-in for Il2CppInterop and Il2Cppmscorlib: the injected-type registry, the native pointer every
// interop object carries (here a distinct number per object) and Il2CppSystem's List.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long lastPointer;

        public Il2CppObjectBase() : this(IntPtr.Zero) { }

        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer != IntPtr.Zero ? pointer : (IntPtr)Interlocked.Increment(ref lastPointer);
        }

        public IntPtr Pointer { get; }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            if (!registered.Add(typeof(T))) throw new InvalidOperationException($"{typeof(T)} is already registered in il2cpp.");
        }

        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => registered.Contains(typeof(T));

        internal static bool IsRegistered(Type type) => registered.Contains(type);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        private readonly System.Collections.Generic.List<T> items = new System.Collections.Generic.List<T>();

        /// <summary>
        /// The indexer can only read here; Il2CppSystem's List also has a setter.
        /// </summary>
        public int Count => items.Count;
        public T this[int index] => items[index];
        public void Add(T item) => items.Add(item);
        public void Clear() => items.Clear();
    }
}
