// Stand-in for the game's script interpreter (ILRuntime): the game's UI logic is held as script
// types declared at run time. LoadedTypes maps full names to types, a type declares its fields and
// methods, ILTypeInstance holds field values, and AppDomain.Invoke runs the methods that the
// example or a test registers on a type. No game data is inside.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSystem.Reflection;
using ILRuntime.CLR.Method;
using ILRuntime.CLR.TypeSystem;
using ILRuntime.Runtime.Intepreter;

namespace ILRuntime.CLR.TypeSystem
{
    public abstract partial class IType : Il2CppSystem.Object
    {
        public abstract string FullName { get; }
        public abstract Il2CppSystem.Type ReflectionType { get; }
        public abstract IMethod? GetMethod(string name, int paramCount, bool declaredOnly = false);
    }

    /// <summary>A script type: its fields and registered methods, with an optional base type.</summary>
    public partial class ILType : IType
    {
        private readonly ScriptType _reflection;
        internal readonly Dictionary<(string, int), IMethod> Methods = new();
        public ILType(string fullName, ILType? baseType = null)
        {
            BaseType = baseType;
            _reflection = new ScriptType(fullName, baseType?._reflection);
        }
        public ILType? BaseType { get; }
        public override string FullName => _reflection.FullName;
        public override Il2CppSystem.Type ReflectionType => _reflection;

        /// <summary>Declares instance fields (the names that script objects of this type carry).</summary>
        public ILType Fields(params string[] names)
        {
            foreach (var name in names) _reflection.Declare(name, false);
            return this;
        }

        /// <summary>Declares a static field and sets its value.</summary>
        public ILType Static(string name, Il2CppSystem.Object? value)
        {
            _reflection.Declare(name, true).StaticValue = value;
            return this;
        }

        /// <summary>Registers a method body under its name and parameter count.</summary>
        public ILType Method(string name, int paramCount, Func<Il2CppSystem.Object?, Il2CppSystem.Object?[], Il2CppSystem.Object?> body)
        {
            Methods[(name, paramCount)] = new IMethod(name, paramCount, body);
            return this;
        }

        public override IMethod? GetMethod(string name, int paramCount, bool declaredOnly = false)
        {
            for (var type = this; type is not null; type = declaredOnly ? null : type.BaseType)
                if (type.Methods.TryGetValue((name, paramCount), out var method)) return method;
            return null;
        }

        public ILTypeInstance Instantiate() => new(this);

        private sealed class ScriptType : Il2CppSystem.Type
        {
            public ScriptType(string fullName, Il2CppSystem.Type? baseType) : base(fullName, baseType) { }
            public FieldInfo Declare(string name, bool isStatic)
            {
                if (!Fields.TryGetValue(name, out var field)) Fields[name] = field = new FieldInfo(name, isStatic);
                return field;
            }
        }
    }
}

namespace ILRuntime.CLR.Method
{
    public sealed partial class IMethod : Il2CppSystem.Object
    {
        internal IMethod(string name, int paramCount, Func<Il2CppSystem.Object?, Il2CppSystem.Object?[], Il2CppSystem.Object?> body)
        {
            Name = name;
            ParameterCount = paramCount;
            Body = body;
        }
        public string Name { get; }
        public int ParameterCount { get; }
        internal Func<Il2CppSystem.Object?, Il2CppSystem.Object?[], Il2CppSystem.Object?> Body { get; }
    }
}

namespace ILRuntime.Runtime.Intepreter
{
    /// <summary>An object of a script type; its field values live here.</summary>
    public partial class ILTypeInstance : Il2CppSystem.Object, IFieldOwner
    {
        private readonly Dictionary<string, Il2CppSystem.Object?> _values = new(StringComparer.Ordinal);
        public ILTypeInstance(ILType type) => Type = type;
        public ILType Type { get; }
        public Il2CppSystem.Object? this[string field]
        {
            get => GetFieldValue(field);
            set => SetFieldValue(field, value);
        }
        public Il2CppSystem.Object? GetFieldValue(string name) => _values.GetValueOrDefault(name);
        public void SetFieldValue(string name, Il2CppSystem.Object? value) => _values[name] = value;
        public override string ToString() => Type.FullName;
    }

    /// <summary>A by-reference argument: the method writes Value, the caller reads its slot.</summary>
    public sealed partial class ILReference : Il2CppSystem.Object
    {
        internal ILReference(Il2CppSystem.Object?[] slots, int index) { _slots = slots; _index = index; }
        private readonly Il2CppSystem.Object?[] _slots;
        private readonly int _index;
        public Il2CppSystem.Object? Value { get => _slots[_index]; set => _slots[_index] = value; }
    }
}

namespace ILRuntime.Runtime.Enviorment
{
    public partial class AppDomain : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.Dictionary<string, IType> LoadedTypes { get; } = new();

        /// <summary>Declares a script type under its full name, with an optional base type.</summary>
        public ILType Declare(string fullName, string? baseType = null)
        {
            if (LoadedTypes.TryGetValue(fullName, out var known)) return (ILType)known;
            var type = new ILType(fullName, baseType is null ? null : Declare(baseType));
            LoadedTypes[fullName] = type;
            return type;
        }

        /// <summary>Runs a registered method; null when the type or the method is unknown, as the interpreter gives.</summary>
        public Il2CppSystem.Object? Invoke(string type, string method, Il2CppSystem.Object? instance, Il2CppReferenceArray<Il2CppSystem.Object>? args)
        {
            var values = args?.ToArray() ?? System.Array.Empty<Il2CppSystem.Object>();
            if (!LoadedTypes.TryGetValue(type, out var owner) || owner.GetMethod(method, values.Length) is not { } body) return null;
            return body.Body(instance, values);
        }

        public InvocationContext BeginInvoke(IMethod method) => new(method);
    }

    /// <summary>A call built by pushing values: slots pushed before the instance hold by-reference values.</summary>
    public sealed partial class InvocationContext : IDisposable
    {
        private readonly IMethod _method;
        private readonly List<object?> _stack = new();
        private Il2CppSystem.Object?[] _slots = System.Array.Empty<Il2CppSystem.Object?>();
        private Il2CppSystem.Object? _result;
        internal InvocationContext(IMethod method) => _method = method;
        private sealed record Reference(int Index);
        public void PushObject(object? value, bool isBox = true) => _stack.Add(value);
        public void PushReference(int index) => _stack.Add(new Reference(index));
        public void PushInteger(int value) => _stack.Add(new Il2CppSystem.BoxedValue(value));
        public void PushBool(bool value) => _stack.Add(new Il2CppSystem.BoxedValue(value));
        public void PushFloat(float value) => _stack.Add(new Il2CppSystem.BoxedValue(value));
        public void Invoke()
        {
            var callCount = _method.ParameterCount + 1;
            var slotCount = _stack.Count - callCount;
            _slots = _stack.Take(slotCount).Select(v => v as Il2CppSystem.Object).ToArray();
            var call = _stack.Skip(slotCount).ToArray();
            var args = call.Skip(1).Select(v => v is Reference r ? new ILReference(_slots, r.Index) : (Il2CppSystem.Object?)v).ToArray();
            _result = _method.Body(call[0] as Il2CppSystem.Object, args);
        }
        public bool ReadBool() => _result?.Unbox<bool>() ?? false;
        public int ReadInteger() => _result?.Unbox<int>() ?? 0;
        public float ReadFloat() => _result?.Unbox<float>() ?? 0;
        public T? ReadObject<T>() where T : class => _result as T;
        public T? ReadObject<T>(int index) where T : class => _slots[index] as T;
        public void Dispose() => _stack.Clear();
    }
}
