// Stand-in for the script interpreter members that the 3D inspection and the autopsy page use: a
// script type's base type and method list, a method's signature (static flag, parameter types,
// return type), calling a method handle directly, and a method looked up by its full name on a
// script object and called on it.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ILRuntime.CLR.Method;
using ILRuntime.CLR.TypeSystem;

namespace ILRuntime.CLR.TypeSystem
{
    public abstract partial class IType
    {
        /// <summary>The script base type, or null for a type declared without one.</summary>
        public IType? BaseType => (this as ILType)?.BaseType;
    }

    public partial class ILType
    {
        /// <summary>The methods registered on this type itself, in registration order.</summary>
        public Il2CppSystem.Collections.Generic.List<IMethod> GetMethods() => new(Methods.Values);
    }
}

namespace ILRuntime.CLR.Method
{
    public sealed partial class IMethod
    {
        public bool IsStatic { get; set; }
        /// <summary>The parameter types; a type of the engine is named by a type declared under its full name.</summary>
        public Il2CppSystem.Collections.Generic.List<IType> Parameters { get; set; } = new();
        public IType? ReturnType { get; set; }
    }
}

namespace ILRuntime.Runtime.Intepreter
{
    public partial class ILTypeInstance
    {
        /// <summary>
        /// Finds a method by "Type::Method" and parameter count on this object's type or its bases,
        /// bound to this object; null when there is none.
        /// </summary>
        public ILBoundMethod? Method(string fullName, int paramCount)
        {
            var split = fullName.LastIndexOf("::", StringComparison.Ordinal);
            var name = split < 0 ? fullName : fullName[(split + 2)..];
            return Type.GetMethod(name, paramCount) is { } method ? new ILBoundMethod(method, this) : null;
        }
    }

    /// <summary>A script method bound to the object it runs on.</summary>
    public sealed partial class ILBoundMethod : Il2CppSystem.Object
    {
        internal ILBoundMethod(IMethod method, ILTypeInstance instance) { Target = method; Instance = instance; }
        public IMethod Target { get; }
        public ILTypeInstance Instance { get; }
        public Il2CppSystem.Object? Invoke(params Il2CppSystem.Object?[] args) => Target.Body(Instance, args);
    }
}

namespace ILRuntime.Runtime.Enviorment
{
    public partial class AppDomain
    {
        /// <summary>Runs a method handle; the instance is null for a static method.</summary>
        public Il2CppSystem.Object? Invoke(IMethod method, Il2CppSystem.Object? instance, Il2CppReferenceArray<Il2CppSystem.Object>? args) =>
            method.Body(instance, args?.ToArray() ?? System.Array.Empty<Il2CppSystem.Object>());
    }
}
