namespace BelbeMex.Exploration;

using System.Linq;
using UnityEngine.UI;
using UnityEngine.Events;
using Il2CppInterop.Runtime;

/// <summary>
/// Replaces a button's onClick with a wrapper that forwards to the original event only while the
/// activation check allows it.
/// </summary>
internal sealed class MapClickGuard {
    private readonly Dictionary<nint, Entry> _entries = new();
    private sealed record Entry(Button Button, Button.ButtonClickedEvent Original,
        Button.ButtonClickedEvent Wrapper, UnityAction Action);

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
            if (button && button.onClick.Pointer == wrapper.Pointer && canActivate()) original.Invoke();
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

    internal void Reset() { foreach (var pointer in _entries.Keys.ToArray()) Release(pointer); }
}
