namespace BelbeMex.Exploration;

using System.Linq;
using UnityEngine.UI;
using UnityEngine.Events;
using Il2CppInterop.Runtime;
using BelbeMex.SystemUi;

/// <summary>
/// Replaces a button's onClick with a wrapper that forwards to the original event only while the
/// activation check allows it. A click the check refuses is kept as a request for that button;
/// when the same item comes back, the handler presses it again (Exact, Verify, RequestComplete).
/// </summary>
internal sealed class MapClickGuard {
    private readonly Dictionary<nint, Entry> _entries = new();
    private sealed record Entry(Button Button, Button.ButtonClickedEvent Original,
        Button.ButtonClickedEvent Wrapper, UnityAction Action);
    private sealed record Request(nint Button, string Text);
    private Request? _request;
    private nint _executed;
    private int _inputs;

    internal void Register(Button button, Func<bool> canActivate) {
        // Entries whose Unity button was destroyed are dropped before any new registration.
        foreach (var stale in _entries.Where(pair => !pair.Value.Button).Select(pair => pair.Key).ToArray()) Release(stale);
        if (_entries.TryGetValue(button.Pointer, out var current)) {
            // Registering the same button again is a no-op while its wrapper is still installed;
            // if the game swapped onClick, the old entry is released and the new event is wrapped.
            if (button.onClick.Pointer == current.Wrapper.Pointer) return;
            Release(button.Pointer);
        }
        var original = button.onClick;
        var wrapper = new Button.ButtonClickedEvent();
        var action = DelegateSupport.ConvertDelegate<UnityAction>((Action)(() => {
            // Forwards only while this wrapper is still the button's current onClick.
            if (!button || button.onClick.Pointer != wrapper.Pointer) return;
            if (!canActivate()) {
                // The refused click is remembered with the item's label, so it can be replayed
                // once the same item is shown again.
                _request = new Request(button.Pointer, UiAccess.ButtonText(button));
                return;
            }
            // The count stays raised while the game handles the click, so a click it sets off in
            // turn is refused.
            _inputs++;
            try { original.Invoke(); }
            finally { _inputs--; }
            _executed = button.Pointer;
        })) ?? throw new InvalidOperationException("Missing map interaction guard delegate");
        wrapper.AddListener(action);
        _entries.Add(button.Pointer, new Entry(button, original, wrapper, action));
        button.onClick = wrapper;
    }

    internal void Release(nint pointer) {
        if (!_entries.Remove(pointer, out var entry)) return;
        // Restores the original only when the wrapper is still in place, so an event assigned
        // later by the game is never overwritten.
        if (entry.Button && entry.Button.onClick.Pointer == entry.Wrapper.Pointer) entry.Button.onClick = entry.Original;
        entry.Wrapper.RemoveListener(entry.Action);
    }

    internal void Reset() {
        foreach (var pointer in _entries.Keys.ToArray()) Release(pointer);
        _request = null;
        _executed = IntPtr.Zero;
    }

    /// <summary>
    /// The number of guarded clicks the game is handling right now; a new click is refused while
    /// it is not zero.
    /// </summary>
    internal int Inputs() => _inputs;

    /// <summary>
    /// True when the item's bound button still carries the wrapper registered for it.
    /// </summary>
    internal bool Validate(BaseView view) =>
        UiAccess.Binding<Button>(view, "button") is { } button && button
        && _entries.TryGetValue(button.Pointer, out var entry) && button.onClick.Pointer == entry.Wrapper.Pointer;

    /// <summary>
    /// True when a refused click is waiting for exactly this item's button; the text is the
    /// item's label as it was when the click was refused.
    /// </summary>
    internal bool Exact(BaseView view, out string text) {
        text = string.Empty;
        if (_request is not { } request || UiAccess.Script(view) != "InteractTargetItem"
            || UiAccess.Binding<Button>(view, "button") is not { } button || !button || button.Pointer != request.Button)
            return false;
        _executed = IntPtr.Zero;
        text = request.Text;
        return true;
    }

    /// <summary>
    /// Throws unless the pressed item's click went through to the game.
    /// </summary>
    internal void Verify(BaseView view) {
        var button = UiAccess.Binding<Button>(view, "button") ?? throw new InvalidOperationException("Missing map item button");
        if (_executed != button.Pointer) throw new InvalidOperationException("Map item click was not executed");
    }

    internal void RequestComplete() {
        _request = null;
        _executed = IntPtr.Zero;
    }
}
