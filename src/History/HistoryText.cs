/*
 * Formats a backlog entry as dialogue when its cleaned content is non-empty; otherwise it formats
 * the name alone as paragraphs.
 */
using LogicPackage.Data;
using BelbeMex.Story;

namespace BelbeMex.History;

internal static class HistoryText
{
    internal static string Record(string name, string content) =>
        StoryText.Clean(content).Length > 0 ? StoryText.Dialogue(name, content) : StoryText.Paragraphs(name);
}
