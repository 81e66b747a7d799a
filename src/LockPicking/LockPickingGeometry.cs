/*
 * Provides angle arithmetic and throttling rules for lock-picking feedback. Every difference goes
 * through Normalize so wrap-around at 180 degrees is handled, and the shared 0.6-second
 * NoticeInterval gates both Notify and ReadAngle.
 */
using System;
using System.Numerics;
using BelbeMex.Localization;

namespace BelbeMex.LockPicking;

internal static class LockPickingGeometry
{
    internal const double NoticeInterval = 0.6;

    /// <summary>
    /// Extracts the rotation about the Z axis in degrees; a 90-degree turn about Z (W and Z both
    /// about 0.7071) gives atan2(1, 0), which is 90.
    /// </summary>
    internal static double Angle(Quaternion rotation) =>
        Normalize(Math.Atan2(2d * (rotation.W * rotation.Z + rotation.X * rotation.Y),
            1d - 2d * (rotation.Y * rotation.Y + rotation.Z * rotation.Z)) * 180 / Math.PI);

    /// <summary>
    /// Maps any finite angle into [-180, 180): 190 gives -170, -190 gives 170, and 180 gives -180.
    /// </summary>
    internal static double Normalize(double angle) => (angle % 360 + 540) % 360 - 180;

    internal static int Motion(double previous, double current)
    {
        double delta = Normalize(current - previous);
        // Differences under 0.001 degrees count as no motion; otherwise the result is the sign of
        // the wrapped delta.
        return Math.Abs(delta) < 0.001 ? 0 : Math.Sign(delta);
    }

    internal static bool Notify(double a, double b, double lastA, double lastB, bool motionChanged, double seconds)
    {
        return seconds >= NoticeInterval && (motionChanged ||
            Math.Abs(Normalize(a - lastA)) >= 10 ||
            Math.Abs(Normalize(b - lastB)) >= 10);
    }

    /// <summary>
    /// True when both final angles are within 0.01 degrees of the ones last spoken, the same
    /// threshold below which LockPickingFeedbackState counts no change.
    /// </summary>
    internal static bool FinalReadMatches(double a, double b, double lastA, double lastB) =>
        Math.Abs(Normalize(a - lastA)) < 0.01 && Math.Abs(Normalize(b - lastB)) < 0.01;

    internal static bool ReadAngle(bool full, bool released, bool held, double seconds)
    {
        return full || released || !held || seconds >= NoticeInterval;
    }

    /// <summary>
    /// Returns 0 for a failure unless state is "9"; otherwise returns 2 while not ending and 1 when
    /// ending.
    /// </summary>
    internal static int Result(bool ending, bool success, string state) =>
        !success && state != "9" ? 0 : !ending ? 2 : 1;

    internal static string AngleText(double angle)
    {
        // Rounds away from zero after wrapping, so -12.5 is read as 13 clockwise and 0.4 is read
        // with the zero text.
        int degrees = (int)Math.Round(Normalize(angle), MidpointRounding.AwayFromZero);
        return degrees == 0 ? Loc.Get("LockPickingZero") :
            string.Format(Loc.Culture, Loc.Get(degrees < 0 ? "LockPickingClockwiseAngle" : "LockPickingCounterclockwiseAngle"), Math.Abs(degrees));
    }
}
