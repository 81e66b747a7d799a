// Stand-in for the interop layer's delegate conversion (Il2CppInterop.Runtime.DelegateSupport): a
// managed delegate becomes an engine delegate type, or a wrapped game delegate (Il2CppSystem.Action,
// see Il2CppSystem.Exploration.cs) that calls it.
namespace Il2CppInterop.Runtime
{
    public static partial class DelegateSupport
    {
        public static T? ConvertDelegate<T>(Delegate @delegate) where T : class
        {
            if (typeof(Delegate).IsAssignableFrom(typeof(T)))
                return (T)(object)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
            var wrapped = Activator.CreateInstance(typeof(T), true) as Il2CppSystem.IManagedDelegate
                ?? throw new NotSupportedException(typeof(T).FullName + " is not a delegate type");
            wrapped.Managed = @delegate;
            return (T)wrapped;
        }
    }
}
