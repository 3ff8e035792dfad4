// Stand-in for Il2CppInterop, which no registry here serves. There is no IL2CPP runtime under the stand-ins,
// so each interop type is its plain managed equivalent: a "pointer" is a number that tells objects apart.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }

    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate =>
            (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _lastPointer;

        public Il2CppObjectBase() : this(NewPointer())
        {
        }

        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

        /// Distinct for each object, and the same for its whole life.
        public IntPtr Pointer { get; }

        internal static IntPtr NewPointer() => new(Interlocked.Increment(ref _lastPointer));

        /// Null when this object is no T.
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        protected Il2CppArrayBase(T[] items) => _items = items;

        public int Length => _items.Length;
        public T this[int index] => _items[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items)
        {
        }
    }
}

namespace Il2CppSystem
{
    public class Type
    {
        internal Type(System.Type managed) => Managed = managed;

        internal System.Type Managed { get; }
    }
}
