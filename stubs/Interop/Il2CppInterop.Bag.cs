// Stand-in for the interop delegates the bag, collection and status pages use (Il2CppSystem): game
// actions made from managed ones by conversion.
namespace Il2CppSystem
{
    public partial class Action<T>
    {
        public static implicit operator Action<T>(System.Action<T> call) => new(call);
    }
}
