/*
 * Holds the credit rows of each text, replaced whole on every rebuild, and picks the rows lying
 * fully inside a viewport rectangle. A shared set of spoken keys hides rows already read unless a
 * repeat asks for them; Mark adds to it and Reset clears both collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelbeMex.Credits;

internal readonly record struct CreditLine(string Key, string Text, float Left, float Right, float Bottom, float Top)
{
    internal bool Valid => Text.Length > 0 && new[] { Left, Right, Bottom, Top }.All(float.IsFinite) && Right > Left && Top > Bottom;
}

internal sealed class CreditsWindow
{
    private readonly Dictionary<nint, CreditLine[]> _lines = []; private readonly HashSet<string> _spoken = new(StringComparer.Ordinal);

    internal void Replace(nint owner, CreditLine[] lines)
    { if (lines.Length > 1_024) throw new InvalidOperationException("Unexpected credit line count"); _lines[owner] = lines.Where(x => x.Valid).ToArray(); }

    internal CreditLine[] Visible(float offset, float left, float bottom, float right, float top, bool repeat = false)
    {
        if (!new[] { offset, left, bottom, right, top }.All(float.IsFinite) || right <= left || top <= bottom) return [];
        // Only rows lying wholly inside the rectangle pass. Tops are grouped in 8-unit bands, read
        // top band first and left to right within one; with offset 0, tops 98 and 94 both round to
        // band 12, so the left row comes first.
        return _lines.Values.SelectMany(x => x).Where(x => (repeat || !_spoken.Contains(x.Key)) &&
            x.Bottom + offset >= bottom && x.Top + offset <= top && x.Left >= left && x.Right <= right)
            .OrderByDescending(x => MathF.Round((x.Top + offset) / 8)).ThenBy(x => x.Left).ThenByDescending(x => x.Top).ThenBy(x => x.Key, StringComparer.Ordinal).ToArray();
    }

    internal void Mark(string key) => _spoken.Add(key);

    internal void Reset()
    { _lines.Clear(); _spoken.Clear(); }
}
