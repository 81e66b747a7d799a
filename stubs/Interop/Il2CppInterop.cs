// Stand-in for the IL2CPP interop layer (Il2CppInterop.Runtime): every wrapped object is a plain
// managed object with a unique Pointer; TryCast and Cast give the same object when it is a T,
// boxing round-trips, arrays and delegates are plain managed code.
using System.Collections;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public partial class Il2CppObjectBase
    {
        private static long _next = 0x10000;
        public static nint NewPointer() => (nint)Interlocked.Add(ref _next, 16);
        public Il2CppObjectBase() => Pointer = NewPointer();
        public Il2CppObjectBase(nint pointer) => Pointer = pointer == 0 ? NewPointer() : pointer;
        public nint Pointer { get; }
        /// <summary>
        /// Here a cast succeeds only when this managed object already is a T; Il2CppInterop checks
        /// the native object's class and can hand back a new wrapper.
        /// </summary>
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new InvalidCastException($"{GetType().FullName} is not {typeof(T).FullName}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public partial class Il2CppArrayBase<T> : Il2CppSystem.Array, IEnumerable<T>
    {
        protected readonly T[] Items;
        public Il2CppArrayBase(T[] items) => Items = items;
        public Il2CppArrayBase(long size) => Items = new T[size];
        public int Length => Items.Length;
        public int Count => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public override int ArrayLength => Items.Length;
        public override object? GetItem(int index) => Items[index];
        public override void SetItem(int index, object? value) => Items[index] = (T)value!;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public partial class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase?
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public Il2CppReferenceArray(long size) : base(size) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
    }

    public partial class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public Il2CppStructArray(long size) : base(size) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
    }

    public partial class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(string[] items) : base(items) { }
        public Il2CppStringArray(long size) : base(size) { }
        public static implicit operator Il2CppStringArray(string[] items) => new(items);
    }
}

namespace Il2CppInterop.Runtime
{
    public static partial class Il2CppBoxing
    {
        /// <summary>Boxes a value into an interop object; Unbox gives the value back.</summary>
        public static Il2CppSystem.Object BoxIl2CppObject<T>(this T value) where T : struct => new Il2CppSystem.BoxedValue(value);
    }
}

namespace Il2CppInterop.Runtime.Injection { internal static class InjectionNamespace { } }
namespace Il2CppInterop.Runtime.Runtime { internal static class RuntimeNamespace { } }
