namespace BelbeMex.Exploration;

internal sealed class MapReadyState
{
    /// <summary>
    /// Starts armed so the first ready state counts as new.
    /// </summary>
    private bool _armed = true;
    private (int Scene, nint Owner, nint Model, nint Player) _identity;

    internal void Block() => _armed = true;

    internal void Reset()
    {
        _identity = default;
        _armed = true;
    }
}
