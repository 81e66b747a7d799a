// Stand-in for the IL2CPP core library's members that the puzzle mini-games call: the Int32 value
// type with its boxing.
namespace Il2CppSystem
{
    public partial struct Int32
    {
    }
}
