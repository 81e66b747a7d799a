namespace BelbeMex.Story;

/// <summary>
/// Stored as ModPreferences.VoicedSubtitles: 0 reads voiced lines in full, 1 reads nothing, 2 reads
/// only the speaker.
/// </summary>
internal enum VoicedSubtitleMode
{
    Full = 0,
    Silent = 1,
    Speaker = 2,
}
