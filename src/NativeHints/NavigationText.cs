/*
 * Builds spoken key descriptions from key codes. Keys groups the arrows into combined direction
 * words, then the W, S, A, D letters, then Return, KeypadEnter and Space, and finally any
 * remaining keys in numeric order. It joins these groups with the "或" separator. Describe wraps a
 * navigation set and a confirm set into one sentence.
 */
using UnityEngine;
using BelbeMex.ModInterface;

namespace BelbeMex.NativeHints;

/// <summary>Formats controls using only reported physical key identities.</summary>
internal static class NavigationText {
    /// <summary>Describes a key set with stable semantics for directions and commit keys.</summary>
    internal static string Keys(IEnumerable<KeyCode> source) {
        var keys = source.Where(key => key != KeyCode.None).Distinct().ToHashSet();
        var parts = new List<string>();
        var arrows = new[] { KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow };
        var physicalArrows = arrows.Where(keys.Contains).ToArray();
        if (physicalArrows.Length > 0) {
            // For example, Up plus Down gives "上下", all four arrows give "上下左右", and Up plus Left
            // gives the single words joined by "、".
            parts.Add(physicalArrows.Length == 4 ? "上下左右" :
                physicalArrows.SequenceEqual(arrows.Take(2)) ? "上下" :
                physicalArrows.SequenceEqual(arrows.Skip(2)) ? "左右" :
                string.Join("、", physicalArrows.Select(Arrow)));
            keys.ExceptWith(physicalArrows);
        }
        var letters = new[] { KeyCode.W, KeyCode.S, KeyCode.A, KeyCode.D }.Where(keys.Contains).ToArray();
        if (letters.Length > 0) {
            parts.Add(string.Join(" ", letters.Select(key => key.ToString())));
            keys.ExceptWith(letters);
        }
        foreach (var key in new[] { KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Space })
            if (keys.Remove(key)) parts.Add(ModChord.KeyLabel(key));
        // Leftover keys are sorted by numeric code so the output order does not depend on the
        // input order.
        parts.AddRange(keys.OrderBy(key => (int)key).Select(ModChord.KeyLabel));
        return string.Join("或", parts);
    }

    /// <summary>Returns the Chinese direction word for a physical key.</summary>
    private static string Arrow(KeyCode key) => key switch {
        KeyCode.UpArrow => "上", KeyCode.DownArrow => "下",
        KeyCode.LeftArrow => "左", _ => "右",
    };

    /// <summary>Formats a browse/choice pair without assuming every menu has both.</summary>
    internal static string Describe(IEnumerable<KeyCode> navigation,
        IEnumerable<KeyCode> confirm, string verb = "浏览") {
        var controls = Keys(navigation);
        var choice = Keys(confirm);
        // With no navigation keys, only the confirm phrase is returned, or an empty string when
        // both sets are empty.
        if (controls.Length <= 0) return choice.Length > 0 ? $"{choice}确定。" : string.Empty;
        return $"按{controls}{verb}{(choice.Length > 0 ? $"，{choice}确定" : string.Empty)}。";
    }
}
