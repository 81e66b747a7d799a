/*
 * Decides which single pair of circles a line segment joins by its two ends sitting on the pair's
 * facing boundary points, checks that one rectangle lies inside another, and maps pairs of integer
 * states to results. Match tests every unordered pair and rejects ambiguous hits, while the other
 * helpers are plain predicates over their arguments.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace BelbeMex.ClueRelevance;

internal readonly record struct ClueCircle(int Id, Vector2 Center, float Radius);

internal static class ClueRelevanceGeometry
{
    // Native clue nodes may be visibly overlapped. Resolve only displayed,
    // mutual boundary crossings; overlapping containment is not commit proof.
    internal static (int First, int Second)? Match(Vector2 start, Vector2 end,
        IReadOnlyList<ClueCircle> nodes)
    {
        (int First, int Second)? matched = null;
        for (int left = 0; left < nodes.Count; left++)
        {
            for (int right = left + 1; right < nodes.Count; right++)
            {
                var first = nodes[left];
                var second = nodes[right];
                float distance = Vector2.Distance(first.Center, second.Center);
                // Coincident or non-finite centres and non-positive radii give no usable boundary,
                // so that pair is skipped.
                if (!float.IsFinite(distance) || distance <= 0 ||
                    first.Radius <= 0 || second.Radius <= 0) continue;
                // Radius over distance, clamped, is how far along the centre line the boundary
                // point sits; radius 2 at distance 10 gives 0.2, two units from the centre, and a
                // radius past the other centre stops at that centre.
                float firstClamp = Math.Clamp(first.Radius / distance, 0, 1);
                float secondClamp = Math.Clamp(second.Radius / distance, 0, 1);
                var firstBoundary = Vector2.Lerp(first.Center, second.Center, firstClamp);
                var secondBoundary = Vector2.Lerp(second.Center, first.Center, secondClamp);
                // The segment may run in either direction, so both end orders are accepted.
                bool forward = Near(start, firstBoundary) && Near(end, secondBoundary);
                bool reverse = Near(start, secondBoundary) && Near(end, firstBoundary);
                if (!forward && !reverse) continue;
                // A second matching pair makes the segment ambiguous, and the whole match fails
                // with null.
                if (matched != null) return null;
                matched = (first.Id, second.Id);
            }
        }
        return matched;
    }

    /// <summary>
    /// Points count as the same within 0.25 units; squared distances avoid a square root.
    /// </summary>
    private static bool Near(Vector2 a, Vector2 b) =>
        Vector2.DistanceSquared(a, b) <= 0.25f * 0.25f;

    /// <summary>
    /// The outer rectangle must be non-empty, and the four inner bounds must have a finite sum, so
    /// any NaN or infinite bound fails.
    /// </summary>
    internal static bool Contains(float left, float bottom,
        float right, float top, float xMin, float yMin,
        float xMax, float yMax) =>
        right > left && top > bottom &&
        float.IsFinite(xMin + yMin + xMax + yMax) &&
        xMin >= left && yMin >= bottom && xMax <= right && yMax <= top;

    /// <summary>
    /// Gives 1 for committed 1 with both states 3, -1 for committed 0 with both states 4, and 0 for
    /// every other combination.
    /// </summary>
    internal static int Outcome(int committed, int firstState, int secondState) =>
        committed == 1 && firstState == 3 && secondState == 3 ? 1 :
        committed == 0 && firstState == 4 && secondState == 4 ? -1 : 0;

    // Fresh reload must wait for the selected native pair, not begin earlier.
    internal static bool Ready(bool nativePair, int firstState, int secondState) =>
        nativePair && firstState == 1 && secondState == 1;
}
