// Stand-in for the game's IL2CPP core library (Il2CppSystem): objects, strings, boxing,
// collections and reflection as plain managed code over the interop stand-in.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public partial class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(nint pointer) : base(pointer) { }
        public virtual T Unbox<T>() where T : unmanaged =>
            this is BoxedValue boxed ? (T)boxed.Value : throw new InvalidCastException(GetType().FullName + " is not a boxed " + typeof(T).Name);
    }

    public sealed partial class BoxedValue : Object
    {
        public BoxedValue(object value) => Value = value;
        public object Value { get; }
        public override string ToString() => Value.ToString() ?? string.Empty;
    }

    public sealed partial class String : Object
    {
        private readonly string _value;
        public String(string value) => _value = value;
        public static implicit operator String(string value) => new(value);
        public static implicit operator string(String value) => value._value;
        public override string ToString() => _value;
    }

    public partial struct Boolean
    {
        public bool m_value;
        public readonly Object BoxIl2CppObject() => new BoxedValue(m_value);
    }

    public abstract partial class Array : Object
    {
        public abstract int ArrayLength { get; }
        public abstract object? GetItem(int index);
        public abstract void SetItem(int index, object? value);
    }

    public partial class Type : Object
    {
        public Type(string fullName, Type? baseType = null) { FullName = fullName; BaseType = baseType; }
        public string FullName { get; }
        public Type? BaseType { get; }
        protected readonly Dictionary<string, Reflection.FieldInfo> Fields = new(StringComparer.Ordinal);
        public virtual Reflection.FieldInfo? GetField(string name, Reflection.BindingFlags flags) =>
            Fields.TryGetValue(name, out var field) && field.Matches(flags) ? field : null;
        public override string ToString() => FullName;
    }
}

namespace Il2CppSystem.Reflection
{
    [Flags]
    public enum BindingFlags { Default = 0, Instance = 4, Static = 8, Public = 16, NonPublic = 32 }

    /// <summary>A field of a script type: instance values live in the owning object, static ones here.</summary>
    public partial class FieldInfo : Object
    {
        public FieldInfo(string name, bool isStatic) { Name = name; IsStatic = isStatic; }
        public string Name { get; }
        public bool IsStatic { get; }
        public Object? StaticValue { get; set; }
        /// <summary>
        /// Only the Static or Instance flag is checked here. In .NET reflection a lookup must also
        /// name Public or NonPublic, or it finds nothing.
        /// </summary>
        internal bool Matches(BindingFlags flags) => flags.HasFlag(IsStatic ? BindingFlags.Static : BindingFlags.Instance);
        public virtual Object? GetValue(Object? owner) => IsStatic ? StaticValue : ((IFieldOwner)owner!).GetFieldValue(Name);
        public virtual void SetValue(Object? owner, Object? value)
        {
            if (IsStatic) StaticValue = value; else ((IFieldOwner)owner!).SetFieldValue(Name, value);
        }
    }

    public interface IFieldOwner
    {
        Object? GetFieldValue(string name);
        void SetFieldValue(string name, Object? value);
    }
}

namespace Il2CppSystem.Collections
{
    public abstract partial class ICollection : Object, System.Collections.IEnumerable
    {
        public abstract int Count { get; }
        public abstract void CopyTo(Array array, int index);
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Enumerate();
        protected abstract System.Collections.IEnumerator Enumerate();
    }

    public abstract partial class IList : ICollection
    {
        public Object? this[int index] { get => GetAt(index); set => SetAt(index, value); }
        protected abstract Object? GetAt(int index);
        protected abstract void SetAt(int index, Object? value);
    }

    public abstract partial class IDictionary : ICollection
    {
        public abstract ICollection Values { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public partial class List<T> : IList, System.Collections.Generic.IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();
        public List() { }
        public List(System.Collections.Generic.IEnumerable<T> items) => _items.AddRange(items);
        public override int Count => _items.Count;
        public new T this[int index] { get => _items[index]; set => _items[index] = value; }
        protected override Object? GetAt(int index) => _items[index] as Object;
        protected override void SetAt(int index, Object? value) => _items[index] = (T)(object)value!;
        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public bool Remove(T item) => _items.Remove(item);
        public override void CopyTo(Array array, int index)
        {
            for (var i = 0; i < _items.Count; i++) array.SetItem(index + i, _items[i]);
        }
        protected override System.Collections.IEnumerator Enumerate() => _items.GetEnumerator();
        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    }

    public partial class Dictionary<TKey, TValue> : IDictionary, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>> where TKey : notnull
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();
        public override int Count => _items.Count;
        public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value!);
        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public void Add(TKey key, TValue value) => _items.Add(key, value);
        public bool Remove(TKey key) => _items.Remove(key);
        /// <summary>
        /// Values here is a fresh copy. In .NET the values collection follows later changes to the
        /// dictionary.
        /// </summary>
        public override ICollection Values => new List<TValue>(_items.Values);
        public override void CopyTo(Array array, int index)
        {
            var i = index;
            foreach (var pair in _items) array.SetItem(i++, pair.Value);
        }
        protected override System.Collections.IEnumerator Enumerate() => _items.GetEnumerator();
        public System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Il2CppSystem
{
    public partial class Action : Object { }
    public partial class Action<T> : Object { }
}
