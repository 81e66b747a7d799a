namespace BelbeMex.Exploration;

internal sealed class MapReadyState
{
    /// <summary>
    /// Starts armed so the first ready state counts as new.
    /// </summary>
    private bool _armed = true;
    private (int Scene, nint Owner, nint Model, nint Player) _identity;

    internal void Block() => _armed = true;

    /// <summary>
    /// Returns true once per block: on the first ready observation after the state was armed, or
    /// when a ready state belongs to another scene, controller, model or player than the last one.
    /// A not-ready observation re-arms when any part of the identity it carries (the parts that
    /// are not zero) differs from the recorded one.
    /// </summary>
    internal bool Observe(int scene, nint owner, nint model, nint player, bool ready)
    {
        if (!ready)
        {
            if (scene != 0 && scene != _identity.Scene || owner != 0 && owner != _identity.Owner
                || model != 0 && model != _identity.Model || player != 0 && player != _identity.Player)
                _armed = true;
            return false;
        }
        var identity = (scene, owner, model, player);
        if (identity != _identity)
        {
            _identity = identity;
            _armed = true;
        }
        if (!_armed) return false;
        _armed = false;
        return true;
    }

    internal void Reset()
    {
        _identity = default;
        _armed = true;
    }
}
