// Stand-in for the IL2CPP core library's members that the puzzle mini-games call: the Int32 value
// type with its boxing.
namespace Il2CppSystem
{
    public partial struct Int32
    {
        public int m_value;
        public readonly Object BoxIl2CppObject() => new BoxedValue(m_value);
    }
}
