namespace BelbeMex.StoryMedia;

/// <summary>
/// Half-open source timing declared by the native lyrics configuration.
/// </summary>
internal sealed record MediaCue(double Start, double End, string Key) {
    /// <summary>
    /// Start is inclusive and End is exclusive, so adjacent cues never overlap. NaN or infinite
    /// times never match a cue.
    /// </summary>
    internal bool Contains(double time)
        => double.IsFinite(time) && Start <= time && time < End;
}
