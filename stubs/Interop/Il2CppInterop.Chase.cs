// Stand-in for the core library's Single value type with its boxing, as the chase, stealth,
// lock-picking and telegraph handlers pass it to the game.
namespace Il2CppSystem
{
    public partial struct Single
    {
        public float m_value;
        public readonly Object BoxIl2CppObject() => new BoxedValue(m_value);
    }
}
