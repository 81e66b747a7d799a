// Stand-in for the interop layer's delegate conversion (Il2CppInterop.Runtime.DelegateSupport), as
// the puzzle mini-games call it: a managed delegate becomes an interop delegate object that the
// game's events hold and invoke.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static partial class DelegateSupport
    {
        /// <summary>Wraps a managed delegate in the interop delegate type T.</summary>
        public static T? ConvertDelegate<T>(Delegate @delegate) where T : Il2CppObjectBase
        {
            var converted = (T)Activator.CreateInstance(typeof(T), true)!;
            ((Il2CppSystem.IConvertedDelegate)converted).Bind(@delegate);
            return converted;
        }
    }
}
