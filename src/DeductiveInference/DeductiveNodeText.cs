/*
 * Turns a node's type and its visible strings into one newline-joined announcement: type 1 reads
 * as locked with the reason, 0 as unlocked with its details, and any other value as missing.
 */
using BelbeMex.Localization;
using BelbeMex.Story;

namespace BelbeMex.DeductiveInference;

internal static class DeductiveNodeText
{
    internal static string Compose(int state, string title, string detail, string running, bool canThink, string reason) => state switch
    {
        1 => StoryText.Join([Loc.Get("DeductiveLocked"), reason, Loc.Get("DeductiveCannotThink")], "\n"),
        0 => StoryText.Join([title.Length > 0 ? title : Loc.Get("DeductiveMissing"), Loc.Get("DeductiveUnlocked"),
            running, detail, Loc.Get(canThink ? "DeductiveCanThink" : "DeductiveCannotThink"), reason], "\n"),
        _ => Loc.Get("DeductiveMissing")
    };
}
