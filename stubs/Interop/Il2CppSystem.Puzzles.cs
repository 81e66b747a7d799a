// Stand-in for the IL2CPP core library's members that the puzzle mini-games call: Action<T> as an
// interop delegate (invoked, combined with + and removed with -, as event fields hold it) and the
// Int32 value type with its boxing.
namespace Il2CppSystem
{
    /// <summary>An interop delegate object made from a managed delegate.</summary>
    internal interface IConvertedDelegate
    {
        void Bind(System.Delegate body);
    }

    public partial class Action<T> : IConvertedDelegate
    {
        private System.Action<T>? _body;
        void IConvertedDelegate.Bind(System.Delegate body) => _body = (System.Action<T>)body;
        public void Invoke(T arg) => _body?.Invoke(arg);

        public static Action<T>? operator +(Action<T>? left, Action<T>? right) =>
            Wrap((System.Action<T>?)System.Delegate.Combine(left?._body, right?._body));

        public static Action<T>? operator -(Action<T>? left, Action<T>? right) =>
            Wrap((System.Action<T>?)System.Delegate.Remove(left?._body, right?._body));

        private static Action<T>? Wrap(System.Action<T>? body) => body is null ? null : new Action<T> { _body = body };
    }

    public partial struct Int32
    {
        public int m_value;
        public readonly Object BoxIl2CppObject() => new BoxedValue(m_value);
    }
}
