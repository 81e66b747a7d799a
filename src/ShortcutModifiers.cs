namespace BelbeMex;

/// <summary>
/// Modifier keys held with a shortcut; Insert and CapsLock are the screen readers' own modifiers.
/// </summary>
[Flags]
internal enum ShortcutModifiers
{
    None = 0,
    Shift = 1,
    Control = 2,
    Alt = 4,
    Insert = 8,
    CapsLock = 16,
}
