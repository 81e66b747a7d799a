/*
 * Decides whether a four-point hazard shape, cut to a vertical band, lies ahead of the body on
 * screen and is close enough to warn about. Range clips the polygon against two horizontal lines
 * and reduces it to a Span of its smallest and largest X. Relevant and Due test that span after a
 * horizontal shift. RunningWarningState remembers which collider and lane pairs were already
 * warned, and reports lane destination changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelbeMex.Running
{
    internal readonly record struct WarningPoint(float X, float Y);

    internal static class RunningWarningGeometry
    {
        internal const float LeadSeconds = .4f;
        internal static float Pitch(int lane) => lane switch { 0 => 400, 1 => 0, 2 => -400, _ => throw new ArgumentOutOfRangeException(nameof(lane)) };
        internal static float? Front(IReadOnlyList<WarningPoint> polygon, float bottom, float top) => Range(polygon, bottom, top)?.Front;
        internal static Span? Range(IReadOnlyList<WarningPoint> polygon, float bottom, float top)
        {
            // Wrong point counts, non-finite values or an empty band give null.
            if (polygon.Count != 4 || !float.IsFinite(bottom) || !float.IsFinite(top) || top <= bottom ||
                polygon.Any(p => !float.IsFinite(p.X) || !float.IsFinite(p.Y))) return null;
            // Keeps the part with Y at or above bottom, then at or below top. For example, a
            // square spanning X 0..10 and Y 0..10, clipped to 2..5, gives Span(0, 10).
            var clipped = Clip(Clip(polygon, bottom, true), top, false);
            return clipped.Count == 0 ? null : new Span(clipped.Min(p => p.X), clipped.Max(p => p.X));
        }
        private static List<WarningPoint> Clip(IReadOnlyList<WarningPoint> input, float height, bool above)
        {
            var output = new List<WarningPoint>();
            if (input.Count == 0) return output;
            // Starting from the last vertex handles the closing edge.
            var previous = input[^1]; var previousInside = above ? previous.Y >= height : previous.Y <= height;
            foreach (var current in input)
            {
                var inside = above ? current.Y >= height : current.Y <= height;
                if (previousInside != inside)
                {
                    // The sides differ here, so the Y values differ and the division is nonzero.
                    // For example, Y 0 to 10 with height 2 gives amount 0.2.
                    var amount = (height - previous.Y) / (current.Y - previous.Y);
                    output.Add(new(previous.X + amount * (current.X - previous.X), height));
                }
                if (inside) output.Add(current);
                previous = current; previousInside = inside;
            }
            return output;
        }
        internal readonly record struct Span(float Front, float Rear);
        internal static bool Relevant(Span span, float shift, float bodyLeft, float bodyRight, float screenRight) =>
            float.IsFinite(span.Front) && float.IsFinite(span.Rear) && span.Rear >= span.Front && float.IsFinite(shift) &&
            float.IsFinite(bodyLeft) && float.IsFinite(bodyRight) && bodyRight >= bodyLeft && float.IsFinite(screenRight) &&
            span.Front + shift <= screenRight && span.Rear + shift >= bodyLeft;
        /// <summary>
        /// For example, at speed 500 the lead is 200, so a front 150 past bodyRight is due.
        /// </summary>
        internal static bool Due(Span span, float shift, float bodyLeft, float bodyRight, float screenRight, float speed) =>
            float.IsFinite(speed) && speed > 0 && Relevant(span, shift, bodyLeft, bodyRight, screenRight) &&
            span.Front + shift - bodyRight <= speed * LeadSeconds;
        /// <summary>
        /// Only a finite negative delta passes, and only when nativeStop is false.
        /// </summary>
        internal static float Compensation(float delta, bool nativeStop) => float.IsFinite(delta) && delta < 0 && nativeStop is false ? delta : 0;
    }

    internal sealed class RunningWarningState
    {
        private readonly HashSet<(nint Collider, int Lane)> _warned = new();
        internal bool WasWarned(nint collider, int lane) => _warned.Contains((collider, lane));
        private int _destination = -1;
        /// <summary>
        /// Target 3 keeps the current lane. Invalid input returns -1 without changing state. For
        /// example, with 1 recorded, target 2 returns 2.
        /// </summary>
        internal int ObserveDestination(int current, int target)
        {
            if (current is < 0 or > 2 || target is < 0 or > 3) return -1;
            var destination = target < 3 ? target : current; var release = target < 3 && _destination >= 0 && destination != _destination;
            _destination = destination;
            return release ? destination : -1;
        }
        /// <summary>
        /// Returns true only the first time a pair is seen.
        /// </summary>
        internal bool First(nint collider, int lane) => _warned.Add((collider, lane));
        internal void Reset() { _warned.Clear(); _destination = -1; }
    }
}
