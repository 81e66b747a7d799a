using System.Text.RegularExpressions;
using BelbeMex.Story;

namespace BelbeMex.NativeHints;

/// <summary>Renders native rich text using only rendered, non-runtime characters.</summary>
internal static class NativeHintText {
    private static readonly Regex Sprites = new(
        "<sprite\\b[^>]*>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Expands sprite references in source order and records resolution exactly once.</summary>
    internal static string Expand(string raw, Func<int, string> annotation, out bool complete) {
        var resolved = true;
        // A null annotation marks the sprite unresolved and drops it; an empty one drops it but
        // still counts as resolved.
        var expanded = Sprites.Replace(raw, match => {
            var replacement = annotation(match.Index);
            if (replacement is null) {
                resolved = false;
                return string.Empty;
            }

            // Padding keeps the annotation from fusing with neighbouring words; Clean is expected
            // to collapse the extra spaces.
            return replacement.Length == 0 ? string.Empty : $" {replacement} ";
        });
        complete = resolved;
        return StoryText.Clean(expanded);
    }
}
