using BelbeMex.Story;

namespace BelbeMex.NativeHints;

/// <summary>Owns native hint deduplication independently of Unity components.</summary>
internal sealed class NativeHintState {
    private string _context = string.Empty;
    private HashSet<string> _shown = new(StringComparer.Ordinal);

    /// <summary>Returns hints that should be spoken for a latest presentation state.</summary>
    internal string Commit(string context, IEnumerable<string> shown, bool repeat,
        bool suppressIntroduction = false, bool retainSeen = false) {
        var current = shown.Where(text => !string.IsNullOrWhiteSpace(text)).Distinct(StringComparer.Ordinal).ToArray();
        var changed = context != _context;
        // With suppressIntroduction, a new context records its hints but speaks none of them.
        var spoken = !repeat && changed && suppressIntroduction ? [] :
            repeat || changed ? current : current.Where(text => !_shown.Contains(text)).ToArray();
        // A compact footer should speak whenever its focus moves, even when the
        // destination row repeats the footer wording used by the previous focus.
        if (changed || !retainSeen) {
            _shown.Clear();
        }
        _context = context;
        // The record is updated even when nothing is spoken, so suppressed hints are not spoken
        // later in the same context.
        _shown.UnionWith(current);
        return StoryText.Join(spoken, "\n");
    }

    internal void Reset() {
        _context = string.Empty;
        _shown.Clear();
    }
}
