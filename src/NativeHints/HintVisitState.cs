/*
 * Decides whether entering a hint page should be announced. Mode 2 and empty pages never announce.
 * Mode 1 announces each new entry, and other modes announce only a page's first visit. A mode
 * change clears the current page, while re-entering the same page returns the earlier answer.
 */
namespace BelbeMex.NativeHints;

/// <summary>Owns visit-based native hint announcement independently of Unity.</summary>
internal sealed class HintVisitState {
    private readonly HashSet<string> _visited = new(StringComparer.Ordinal);
    private string _current = string.Empty;
    private int _mode = -1;
    private bool _allowed;

    /// <summary>Records a visible native panel after Tab-specific changes.</summary>
    internal bool Enter(string page, int mode) {
        if (_mode != mode) {
            _mode = mode;
            _current = string.Empty;
        }
        if (mode == 2 || page.Length == 0) {
            return false;
        }
        if (_current == page) {
            return _allowed;
        }
        _current = page;
        // `_visited` survives mode changes and Leave, and only Reset clears it.
        _allowed = mode == 1 || !_visited.Contains(page);
        _visited.Add(page);
        return _allowed;
    }

    internal void Leave() => _current = string.Empty;

    internal void Reset() {
        _current = string.Empty;
        _mode = -1;
        _visited.Clear();
    }
}
