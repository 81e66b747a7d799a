// Stand-in for the interop layer's delegate bridge (Il2CppInterop.Runtime.DelegateSupport) and for
// the core library's delegates (Il2CppSystem.Action) as the chase, stealth, lock-picking and
// telegraph handlers hand callbacks to the game: a managed delegate becomes the game's delegate
// type, and game delegates combine and remove with + and - as subscriptions do.
namespace Il2CppInterop.Runtime
{
    public static partial class DelegateSupport
    {
        /// <summary>Wraps a managed delegate as the delegate type T the game expects.</summary>
        public static T ConvertDelegate<T>(Delegate managed) where T : class
        {
            if (typeof(Delegate).IsAssignableFrom(typeof(T)))
                return (T)(object)Delegate.CreateDelegate(typeof(T), managed.Target, managed.Method);
            return (T)Activator.CreateInstance(typeof(T), managed)!;
        }
    }
}

namespace Il2CppSystem
{
    public partial class Action
    {
        internal System.Action? Managed;
        public Action(System.Action managed) => Managed = managed;
        private Action(System.Delegate? managed) => Managed = (System.Action?)managed;
        public void Invoke() => Managed?.Invoke();
        public static Action? operator +(Action? a, Action? b) => new(System.Delegate.Combine(a?.Managed, b?.Managed));
        public static Action? operator -(Action? a, Action? b) => new(System.Delegate.Remove(a?.Managed, b?.Managed));
    }

    public partial class Action<T>
    {
        internal System.Action<T>? Managed;
        public Action(System.Action<T> managed) => Managed = managed;
        private Action(System.Delegate? managed) => Managed = (System.Action<T>?)managed;
        public void Invoke(T value) => Managed?.Invoke(value);
        public static Action<T>? operator +(Action<T>? a, Action<T>? b) => new(System.Delegate.Combine(a?.Managed, b?.Managed));
        public static Action<T>? operator -(Action<T>? a, Action<T>? b) => new(System.Delegate.Remove(a?.Managed, b?.Managed));
    }
}

namespace Il2CppSystem
{
    public partial struct Int32
    {
        public int m_value;
        public readonly Object BoxIl2CppObject() => new BoxedValue(m_value);
    }

    public partial struct Single
    {
        public float m_value;
        public readonly Object BoxIl2CppObject() => new BoxedValue(m_value);
    }
}
