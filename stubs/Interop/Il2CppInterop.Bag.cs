// Stand-in for the interop delegates the bag, collection and status pages use (Il2CppInterop,
// Il2CppSystem): a managed delegate converted to a game delegate, game actions built from managed
// ones, combined and removed with + and -, and invoked.
namespace Il2CppInterop.Runtime
{
    public static partial class DelegateSupport
    {
        /// <summary>Wraps a managed delegate in the game delegate type T.</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : InteropTypes.Il2CppObjectBase =>
            (T)Activator.CreateInstance(typeof(T), @delegate)!;
    }
}

namespace Il2CppSystem
{
    public partial class Action<T>
    {
        private readonly System.Action<T>[] _calls;
        public Action(System.Action<T> call) => _calls = new[] { call };
        private Action(System.Action<T>[] calls) => _calls = calls;
        public static implicit operator Action<T>(System.Action<T> call) => new(call);

        public static Action<T>? operator +(Action<T>? a, Action<T>? b) =>
            a is null ? b : b is null ? a : new Action<T>(a._calls.Concat(b._calls).ToArray());

        /// <summary>Removes the last run of b's calls from a, as delegate removal does.</summary>
        public static Action<T>? operator -(Action<T>? a, Action<T>? b)
        {
            if (a is null || b is null) return a;
            for (var start = a._calls.Length - b._calls.Length; start >= 0; start--)
            {
                if (!a._calls.Skip(start).Take(b._calls.Length).SequenceEqual(b._calls)) continue;
                var rest = a._calls.Take(start).Concat(a._calls.Skip(start + b._calls.Length)).ToArray();
                return rest.Length == 0 ? null : new Action<T>(rest);
            }
            return a;
        }

        public void Invoke(T argument)
        {
            foreach (var call in _calls) call(argument);
        }
    }
}
