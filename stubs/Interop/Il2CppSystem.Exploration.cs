// Stand-in for the core-library members the map, the inspection and the puzzles use: game delegates
// (Il2CppSystem.Action) that wrap a managed delegate and combine and remove as delegates do, the
// game's enumerable type that a hooked method takes, and a list's Contains.
namespace Il2CppSystem
{
    /// <summary>A wrapped game delegate: the managed delegate it calls.</summary>
    public interface IManagedDelegate
    {
        System.Delegate? Managed { get; set; }
    }

    public partial class Action : IManagedDelegate
    {
        public System.Delegate? Managed { get; set; }
        public void Invoke() { if (Managed is System.Action action) action(); else Managed?.DynamicInvoke(); }
        public static Action? operator +(Action? a, Action? b) => Combine(a, b, System.Delegate.Combine);
        public static Action? operator -(Action? a, Action? b) => Combine(a, b, System.Delegate.Remove);
        private static Action? Combine(Action? a, Action? b, Func<System.Delegate?, System.Delegate?, System.Delegate?> join) =>
            join(a?.Managed, b?.Managed) is { } managed ? new Action { Managed = managed } : null;
    }

    public partial class Action<T> : IManagedDelegate
    {
        public System.Delegate? Managed { get; set; }
        public void Invoke(T argument) { if (Managed is System.Action<T> action) action(argument); else Managed?.DynamicInvoke(argument); }
        public static Action<T>? operator +(Action<T>? a, Action<T>? b) => Combine(a, b, System.Delegate.Combine);
        public static Action<T>? operator -(Action<T>? a, Action<T>? b) => Combine(a, b, System.Delegate.Remove);
        private static Action<T>? Combine(Action<T>? a, Action<T>? b, Func<System.Delegate?, System.Delegate?, System.Delegate?> join) =>
            join(a?.Managed, b?.Managed) is { } managed ? new Action<T> { Managed = managed } : null;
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
