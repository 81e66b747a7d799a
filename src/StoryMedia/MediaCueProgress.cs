namespace BelbeMex.StoryMedia;

/// <summary>
/// Remembers which cues of one session were read (or suppressed by a stop), so each cue is heard
/// once per pass through its span.
/// </summary>
internal sealed class MediaCueProgress
{
    private readonly HashSet<MediaCue> _done = [];

    internal bool CanRead(MediaCue cue, double time) => cue.Contains(time) && !_done.Contains(cue);

    /// <summary>
    /// Marks the cue as read when it can be read now; false when it was already read or is out of
    /// range.
    /// </summary>
    internal bool TryRead(MediaCue cue, double time) => CanRead(cue, time) && _done.Add(cue);

    /// <summary>
    /// A stop marks every cue that spans the time, so none of them is read again automatically.
    /// </summary>
    internal void Suppress(IEnumerable<MediaCue> cues, double time)
    {
        foreach (var cue in cues.Where(c => c.Contains(time))) _done.Add(cue);
    }

    /// <summary>
    /// After a backward seek, cues that end after the new time can be read again; cues that ended
    /// before it stay marked.
    /// </summary>
    internal void Rewind(IEnumerable<MediaCue> cues, double time)
    {
        foreach (var cue in cues.Where(c => c.End > time)) _done.Remove(cue);
    }
}
