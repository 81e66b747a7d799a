/*
 * Tracks one cue text so it is announced only once: Prepare reports whether to deliver it, and
 * Delivered or Stop suppress it until the text changes.
 */
namespace BelbeMex.Notifications;

sealed class CentralTextCue
{
    string _current = string.Empty; bool _spoken; bool _stopped;
    internal static bool MatchesRendered(string current, string source, string rendered, bool allowEmpty = false)
        => source != null && current == source && (current.Length > 0 ? current == rendered : allowEmpty);
    /// <summary>
    /// A stop carries over to new text only when the previous text was empty.
    /// </summary>
    internal bool Prepare(string text) { if (text.Length == 0) return false; if (_current != text) { if (_current.Length > 0) _stopped = false; _current = text; _spoken = false; } return !_spoken && !_stopped; }
    internal void Delivered() => _spoken = true; internal void Stop() => _stopped = true; internal void Repeat(string text) { _current = text; _stopped = false; _spoken = true; }
}
