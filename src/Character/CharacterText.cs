/*
 * Formats name, identity and age as label-value lines followed by the introduction, passed through
 * StoryText.Paragraphs.
 */
using BelbeMex.Story;

namespace BelbeMex.Character
{
    internal static class CharacterText
    {
        internal static string Details(string nameLabel, string name, string identityLabel, string identity,
            string ageLabel, string age, string introduction) =>
            StoryText.Paragraphs(StoryText.Join(new[]
            {
                Pair(nameLabel, name), Pair(identityLabel, identity), Pair(ageLabel, age), introduction
            }, "\n"));

        /// <summary>
        /// Label and value are joined by a single space.
        /// </summary>
        private static string Pair(string label, string value) => StoryText.Join(new[] { label, value }, " ");
    }
}
