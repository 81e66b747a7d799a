/*
 * Builds favorites display text from cleaned story strings, hiding the names of locked entries.
 */
using BelbeMex.Story;

namespace BelbeMex.Favorites;

internal static class FavoritesText
{
    /// <summary>
    /// For a locked entry, the name is kept only when it equals the non-empty cleaned placeholder;
    /// otherwise the result is empty.
    /// </summary>
    internal static string Name(bool locked, string visibleName, string lockedText)
    {
        string name = StoryText.Clean(visibleName);
        if (!locked)
            return name;
        string placeholder = StoryText.Clean(lockedText);
        return placeholder.Length > 0 && name == placeholder
            ? name
            : string.Empty;
    }

    /// <summary>
    /// Name and content are cleaned, joined by a newline, and then passed to StoryText.Paragraphs.
    /// </summary>
    internal static string Details(string name, string content)
    {
        return StoryText.Paragraphs(StoryText.Join(new[]
        {
            StoryText.Clean(name),
            StoryText.Clean(content)
        }, "\n"));
    }
}
