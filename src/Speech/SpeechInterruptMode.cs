namespace BelbeMex.Speech;

/// <summary>
/// Stored as ModPreferences.InterruptMode: 0 the legacy page rules, 1 input timing, 2 left to the
/// screen-reader backend.
/// </summary>
internal enum SpeechInterruptMode
{
    Legacy = 0,
    Input = 1,
    Backend = 2,
}
