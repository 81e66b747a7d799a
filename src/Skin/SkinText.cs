/*
 * Formats skin text for speech. Brief puts the name above the state, passing a multi-line state
 * through Paragraphs; Details joins all five parts into paragraphs.
 */
using BelbeMex.Story;

namespace BelbeMex.Skin;

internal static class SkinText
{
	internal static string Brief(string name, string state) => StoryText.Join(new[] { name, state.Contains('\n') ? StoryText.Paragraphs(state) : state }, "\n");

	internal static string Details(string name, string description, string state, string hint, string chapter) => StoryText.Paragraphs(StoryText.Join(new[] { name, description, state, hint, chapter }, "\n"));
}
