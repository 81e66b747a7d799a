namespace BelbeMex.Exploration;

internal sealed class InteractionRangeState {
    private int _scene;
    private nint _panel, _model;
    private bool? _hasTargets;
    /// <summary>
    /// Zero and null mean nothing has been recorded, so the next observation is treated as a
    /// change.
    /// </summary>
    internal void Reset() { _scene = 0; _panel = _model = IntPtr.Zero; _hasTargets = null; }

    /// <summary>
    /// Returns true when targets came into range, false when the last one went out of range, and
    /// null when nothing changed. A new scene, panel or panel model starts over, so the first
    /// observation after it counts as a change; with nothing in range then, there is nothing to
    /// leave, and null is returned.
    /// </summary>
    internal bool? Observe(int scene, nint panel, nint model, bool hasTargets) {
        if (scene != _scene || panel != _panel || model != _model) {
            (_scene, _panel, _model) = (scene, panel, model);
            _hasTargets = null;
        }
        var previous = _hasTargets;
        _hasTargets = hasTargets;
        if (previous == hasTargets || previous is null && !hasTargets) return null;
        return hasTargets;
    }
}
