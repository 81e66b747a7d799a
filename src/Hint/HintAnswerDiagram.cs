/*
 * Builds a fixed-order text listing of nine linked triples of numbered items, but only when all
 * four gating flags are true. Each distinct number is resolved once through the name callback, and
 * one blank name cancels the whole result. The heading comes first, then one line per triple, each
 * formatted by the pair callback.
 */
using LogicPackage.Data;

namespace BelbeMex.Hint;

internal static class HintAnswerDiagram
{
    internal const string Token = "c3cecf1c90672d74ba705058da5cf153*";
    internal const string Sprite = "C5_xiansuoguanlian";

    internal static string Read(bool answerVisible, bool committed, bool imageMatches,
        bool sourceMatches, Func<int, string> name, Func<string, string, string, string> pair,
        string heading)
    {
        // Any false flag returns null, the same result as a missing name.
        if (!answerVisible || !committed || !imageMatches || !sourceMatches) return null;
        var nodes = new[]
        {
            (Left: 4, Middle: 5, Right: 14),
            (Left: 14, Middle: 3, Right: 17),
            (Left: 17, Middle: 1, Right: 20),
            (Left: 20, Middle: 6, Right: 22),
            (Left: 2, Middle: 9, Right: 15),
            (Left: 15, Middle: 8, Right: 21),
            (Left: 22, Middle: 21, Right: 23),
            (Left: 23, Middle: 10, Right: 24),
            (Left: 24, Middle: 7, Right: 25)
        };
        Dictionary<int, string> names = new();
        // Numbers that appear in several triples, such as 14, 17 and 22, are named only once, so
        // names.Add never sees a duplicate key.
        foreach (var key in nodes.SelectMany(group => new[]
        {
            group.Left, group.Middle, group.Right
        }).Distinct())
        {
            var node = name(key);
            if (string.IsNullOrWhiteSpace(node)) return null;
            names.Add(key, node);
        }
        return string.Join("\n", new[] { heading }.Concat(nodes.Select(group =>
            pair(names[group.Left], names[group.Middle], names[group.Right]))));
    }
}
