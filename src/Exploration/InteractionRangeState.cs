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
}
