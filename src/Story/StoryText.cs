using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BelbeMex.Story;

/// <summary>
/// Converts Unity rich text into fluent, speech-safe prose.
/// </summary>
internal static class StoryText {
    private static readonly Regex BreakPattern = new(@"<br\s*/?>", RegexOptions.IgnoreCase);
    private static readonly Regex SpacePattern = new(@"<space=[^>]*>", RegexOptions.IgnoreCase);
    private static readonly Regex TokenPattern = new(@"</?(?:[a-zA-Z][^>]*|#[0-9a-fA-F]{6,8})>");

    /// <summary>
    /// Replaces author-embedded sprite tags using the game's multilingual font table.
    /// </summary>
    internal static System.Func<string, string>? InlineSprites { get; set; }

    /// <summary>
    /// Returns an empty string for null or empty input, otherwise plain text with newline-only line
    /// breaks, trimmed at both ends.
    /// </summary>
    internal static string Clean(string? text) {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // Screen reading should describe the logic text rather than a glyph-only marker. The font
        // collection also intentionally excludes those glyphs; other sprites remain ignored.
        if (InlineSprites is not null && text!.Contains("<sprite", System.StringComparison.OrdinalIgnoreCase))
            text = InlineSprites(text);
        // Breaks and spacing tags are converted before the generic tag strip, otherwise they would
        // be removed with no separator left behind.
        text = SpacePattern.Replace(BreakPattern.Replace(text, "\n"), " ");
        // Entities are decoded after the tags are stripped, so an encoded "&lt;b&gt;" survives as
        // literal text instead of being removed.
        return WebUtility.HtmlDecode(TokenPattern.Replace(text, string.Empty))
            .Replace("\r\n", "\n").Replace('\r', '\n').Trim();
    }

    /// <summary>
    /// Combines author-wrapped dialogue into cohesive paragraphs while preserving source paragraph breaks.
    /// </summary>
    internal static string Dialogue(string? name, string? content) {
        var output = new StringBuilder();
        string previous = string.Empty;
        // Consecutive non-blank lines are joined; a blank line on either side keeps a newline so
        // paragraph breaks survive.
        foreach (string raw in Clean(content).Split('\n')) {
            string line = raw.Trim();
            if (output.Length > 0) {
                if (previous.Length == 0 || line.Length == 0) output.Append('\n');
                // Chinese prose is written continuously; do not break a wrapped sentence across comma.
                else if (!IsCjk(previous.EnumerateRunes().Last()) && !IsCjk(line.EnumerateRunes().First()))
                    output.Append(' ');
            }
            output.Append(line);
            previous = line;
        }
        string text = Paragraphs(output.ToString());
        if (text.Length == 0) return string.Empty;
        string speaker = Clean(name);
        // With a name the result is "Name：text". An empty body returns empty even when there is a
        // speaker.
        return speaker.Length == 0 ? text : speaker + "：" + text;
    }

    /// <summary>
    /// Covers the CJK radical through unified ideograph ranges, compatibility ideographs, and
    /// supplementary ideograph planes up to U+323AF.
    /// </summary>
    private static bool IsCjk(Rune rune) {
        int value = rune.Value;
        return value is >= 0x2E80 and <= 0x9FFF or >= 0xF900 and <= 0xFAFF or >= 0x20000 and <= 0x323AF;
    }

    /// <summary>
    /// Completes paragraph boundaries left by line wrapping with full stops for screen reader pauses.
    /// </summary>
    internal static string Paragraphs(string? text) {
        // Each line not already ending in punctuation or a symbol gets "。" inserted before its
        // trailing whitespace. For example, "Hello" becomes "Hello。", while "Hi!" is left
        // unchanged.
        return string.Join("\n", Clean(text).Split('\n').Select(line => {
            string content = line.TrimEnd();
            if (content.Length == 0) return line;
            Rune last = content.EnumerateRunes().Last();
            return Rune.IsPunctuation(last) || Rune.IsSymbol(last) ? line : line.Insert(content.Length, "。");
        }));
    }

    internal static string Join(this IEnumerable<string?> parts, string separator = "\n") {
        return string.Join(separator, parts.Select(Clean).Where(part => part.Length > 0));
    }

    /// <summary>
    /// A word interlude shows a word and, beside it, what it means; either may be hidden, and a
    /// hidden one adds nothing.
    /// </summary>
    internal static string Meaning(string? word, string? meaning) {
        return Join(new[] { word, meaning }, "：");
    }

    /// <summary>
    /// Cleans text by line to preserve explicit console paragraph blanks and wrapped prose placement
    /// while adding punctuation that separates segments for speech without changing visual text.
    /// </summary>
    internal static string ForSpeech(string? text) {
        string cleaned = Clean(text);
        // A single line keeps its original ending, so short labels are not given a full stop.
        return cleaned.Contains('\n') ? Paragraphs(cleaned) : cleaned;
    }
}
