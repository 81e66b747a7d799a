// Stand-in for the IL2CPP interop layer's delegate support and the core library's delegate and
// type members that the menus, system pages and control hints call: a managed delegate converts
// into a wrapped one (Il2CppSystem.Action<T>) or a managed delegate type, wrapped delegates
// combine and remove like managed ones, and every wrapped object names its type.
using System.Reflection;

namespace Il2CppInterop.Runtime
{
    public static partial class DelegateSupport
    {
        /// <summary>Wraps a managed delegate as T: a wrapped delegate type, or a managed delegate type.</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : class
        {
            if (typeof(Delegate).IsAssignableFrom(typeof(T)))
                return (T)(object)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
            return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new object[] { @delegate }, null)!;
        }
    }
}

namespace Il2CppSystem
{
    public partial class Action<T>
    {
        private readonly System.Action<T>? _invoke;

        public Action(System.Delegate managed) =>
            _invoke = managed as System.Action<T> ?? (System.Action<T>)System.Delegate.CreateDelegate(typeof(System.Action<T>), managed.Target, managed.Method);

        private Action(System.Action<T>? invoke, bool _) => _invoke = invoke;

        public void Invoke(T arg) => _invoke?.Invoke(arg);

        public static Action<T>? operator +(Action<T>? a, Action<T>? b) =>
            System.Delegate.Combine(a?._invoke, b?._invoke) is System.Action<T> combined ? new Action<T>(combined, true) : null;

        public static Action<T>? operator -(Action<T>? a, Action<T>? b) =>
            System.Delegate.Remove(a?._invoke, b?._invoke) is System.Action<T> remaining ? new Action<T>(remaining, true) : null;
    }
}
