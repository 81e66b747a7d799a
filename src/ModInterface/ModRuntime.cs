namespace BelbeMex.ModInterface;

/// <summary>
/// Hooks that Plugin publishes at start-up and clears at shutdown, so handlers reach the key
/// bindings, preferences and debug state without holding the plug-in.
/// </summary>
internal static class ModRuntime
{
    internal static ModKeyBindings? Keys { get; set; }
    internal static ModPreferenceStore? Settings { get; set; }
    internal static bool DebugEnabled { get; set; }
    /// <summary>
    /// Without preferences, assistance counts as on, as in new preferences.
    /// </summary>
    internal static bool AssistanceEnabled => Settings?.Value.AssistanceEnabled ?? true;
    internal static Action<bool>? FocusBoundary { get; set; }
    internal static Func<bool>? RunningInvincibility { get; set; }
    internal static Func<bool, bool>? SetRunningInvincibility { get; set; }
    /// <summary>
    /// Names the current bindings in a control-hint line; without bindings the line is unchanged.
    /// </summary>
    internal static string Rewrite(string line) => Keys?.Rewrite(line) ?? line;
}
