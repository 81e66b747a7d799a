namespace BelbeMex.ModInterface;

/// <summary>
/// The volume of every mod cue passes through Resolve, which Plugin sets from the preferences.
/// </summary>
internal static class ModAudio
{
    internal static Func<string, float, float>? Resolve { get; set; }
    /// <summary>
    /// The cue's own volume after the preferences; the original volume while no resolver is set.
    /// </summary>
    internal static float Level(string kind, float original) => Resolve?.Invoke(kind, original) ?? original;
}
