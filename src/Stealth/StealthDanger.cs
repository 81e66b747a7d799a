/*
 * Decides whether a point is near a danger zone and turns danger-level changes into enter or leave
 * cues. StealthDangerGeometry.Near tests a point, widened into a vertical segment, against a zone
 * rectangle that is stretched on the side the guard faces. StealthDangerState.Commit remembers the
 * last level and reports only real changes, with a direction and gain shaped like the arguments of
 * StealthDangerAudio.Play.
 */
namespace BelbeMex.Stealth;

// Plays the cues for entering and leaving a danger zone.
internal sealed class StealthDangerAudio : System.IDisposable
{
    private readonly CursorAudio.CursorSound _on, _off;
    internal StealthDangerAudio(System.Action<string> log, bool debug)
    {
        _on = new(log, debug, "StealthDangerOn", "range", 1498629121u, 44100, "STEALTH_DANGER_ON");
        _off = new(log, debug, "StealthDangerOff", "range", 1498629122u, 44100, "STEALTH_DANGER_OFF");
    }
    /// <summary>
    /// Each cue cuts off the opposite one first, so a leave cue heard right after an enter cue does
    /// not overlap it.
    /// </summary>
    internal void Play(bool enter, float gain) { if (enter) { _off.Stop(); _on.Play(gain); } else { _on.Stop(); _off.Play(gain); } }
    internal void Stop() { _on.Stop(); _off.Stop(); }
    public void Dispose() { _on.Dispose(); _off.Dispose(); }
}

internal readonly record struct DangerRect(float Left, float Bottom, float Right, float Top)
{
    /// <summary>
    /// Edges must be finite and width and height strictly positive, so a zero-width zone is invalid
    /// and Near returns false for it.
    /// </summary>
    internal bool Valid => float.IsFinite(Left) && float.IsFinite(Bottom) && float.IsFinite(Right) &&
        float.IsFinite(Top) && Right > Left && Top > Bottom;
}

internal static class StealthDangerGeometry
{
    internal const float Lead = 3f;
    internal static bool Near(DangerRect zone, float x, float y, float radius,
        float segment, int facing, bool sleeping)
    {
        // Facing must be exactly -1 or 1 unless the guard is sleeping, in which case facing is
        // ignored.
        if (!zone.Valid || !float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(radius) ||
                !float.IsFinite(segment) || radius <= 0f || segment < 0f ||
                !sleeping && facing is not -1 and not 1) return false;
        // The zone grows by Lead on the faced side, or on both sides while sleeping; for Left 10
        // and Right 20, facing 1 gives 10..23 and sleeping gives 7..23.
        float left = zone.Left - (sleeping || facing < 0 ? Lead : 0f);
        float right = zone.Right + (sleeping || facing > 0 ? Lead : 0f);
        // This is the gap outside the widened zone, or 0 inside it; x 25 against right 23 gives
        // max(-15, 2, 0) = 2.
        float horizontal = System.MathF.Max(System.MathF.Max(left - x, x - right), 0f);
        // The point counts as the span y-segment..y+segment, so the gap is 0 whenever that span
        // overlaps the zone's height.
        float vertical = System.MathF.Max(System.MathF.Max(zone.Bottom - (y + segment),
            y - segment - zone.Top), 0f);
        // Squared distances avoid a square root, and the test is inclusive: a gap of 2 with radius
        // 2 gives 4 <= 4, which counts as near.
        return horizontal * horizontal + vertical * vertical <= radius * radius;
    }
}

internal sealed class StealthDangerState
{
    private int _level;
    internal (bool Changed, bool Enter, float Gain) Commit(int level)
    {
        if (level is < 0 or > 2) throw new System.ArgumentOutOfRangeException(nameof(level));
        if (level == _level) return (false, false, 0f);
        // A drop to 0 takes its gain from the old level, so 2 to 0 gives a leave cue at 0.5; 2 to
        // 1 reports Enter true with gain 0.2.
        int nonzeroLevel = level > 0 ? level : _level;
        _level = level;
        return (true, level > 0, nonzeroLevel == 1 ? 0.2f : 0.5f);
    }
    internal void Reset() => _level = 0;
}
