// Stand-in for the core-library members the map, the inspection and the puzzles use: game delegates
// (Il2CppSystem.Action) combined and removed as delegates are, the game's enumerable type that a
// hooked method takes, and a list's Contains.
namespace Il2CppSystem
{
    public partial class Action
    {
        private Action(System.Action? invoke, bool _) => _invoke = invoke;
        public static Action? operator +(Action? a, Action? b) =>
            System.Delegate.Combine(a?._invoke, b?._invoke) is System.Action combined ? new Action(combined, true) : null;
        public static Action? operator -(Action? a, Action? b) =>
            System.Delegate.Remove(a?._invoke, b?._invoke) is System.Action remaining ? new Action(remaining, true) : null;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>A wrapped game enumerable: the items it yields.</summary>
    public partial class IEnumerable<T> : Object
    {
        public System.Collections.Generic.IEnumerable<T> Items { get; init; } = System.Array.Empty<T>();
    }

    public partial class List<T>
    {
        public bool Contains(T item) => ((System.Collections.Generic.IEnumerable<T>)this).Contains(item);
    }
}
