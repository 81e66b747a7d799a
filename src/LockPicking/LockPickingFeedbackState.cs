/*
 * Tracks two angles across calls and reports, at most once per 0.08 seconds, when the user has
 * turned either one by a noticeable amount; Reset starts the tracking afresh.
 */
using System;

namespace BelbeMex.LockPicking;

internal sealed class LockPickingFeedbackState
{
    private bool _bound;
    private double _a;
    private double _b;
    private double _lastMovement;

    internal bool Aligned { get; private set; }

    /// <summary>
    /// The goal may sit up to one unit outside a strictly increasing range: with 0..90, a goal of
    /// -1 passes but 91.5 fails.
    /// </summary>
    internal static bool OpeningRange(float minimum, float maximum, float goal) =>
        float.IsFinite(minimum) && float.IsFinite(maximum) && float.IsFinite(goal) &&
        minimum <= maximum && minimum < maximum &&
        goal >= minimum - 1f && goal <= maximum + 1f;

    /// <summary>
    /// The first call after construction or Reset only records the angles. Later calls count a
    /// change of 0.01 degrees or more on either angle, wrapped so that 179 to -179 counts as 2.
    /// Throttled calls still overwrite the stored angles, so the next comparison starts from the
    /// newest values.
    /// </summary>
    internal bool Commit(double a, double b, bool userMoving, bool aligned, double now)
    {
        bool changed = _bound &&
            (Math.Abs(LockPickingGeometry.Normalize(a - _a)) >= 0.01 ||
             Math.Abs(LockPickingGeometry.Normalize(b - _b)) >= 0.01);
        _a = a;
        _b = b;
        _bound = true;
        Aligned = aligned;
        // A change is reported only while the user is moving and at least 0.08 seconds after the
        // last reported one; _lastMovement advances only on a true result.
        if (!changed || !userMoving || now - _lastMovement < 0.08)
        {
            return false;
        }

        _lastMovement = now;
        return true;
    }

    internal void Reset()
    {
        _bound = false;
        Aligned = false;
        _lastMovement = 0;
    }
}
