// Stand-in for the script interpreter members the bag, collection and status pages read
// (ILRuntime): the adaptor that wraps a script object for native code, the field references
// that instructions carry as operands, and an instruction's long operand.
using ILRuntime.Runtime.Intepreter;

namespace ILRuntime.Runtime.Enviorment
{
    /// <summary>A native-side adaptor around a script object.</summary>
    public partial class CrossBindingAdaptorType : Il2CppSystem.Object
    {
        public ILTypeInstance? ILInstance { get; set; }
    }
}

namespace ILRuntime.Mono.Cecil
{
    public partial class TypeReference : Il2CppSystem.Object
    {
        public TypeReference(string fullName) => FullName = fullName;
        public string FullName { get; }
    }

    public partial class FieldReference : Il2CppSystem.Object
    {
        public FieldReference(string name, TypeReference fieldType, TypeReference declaringType)
        {
            Name = name;
            FieldType = fieldType;
            DeclaringType = declaringType;
        }
        public string Name { get; }
        public TypeReference FieldType { get; }
        public TypeReference DeclaringType { get; }
    }
}

namespace ILRuntime.Runtime.Intepreter.OpCodes
{
    public partial struct OpCode
    {
        public long TokenLong;
    }
}
