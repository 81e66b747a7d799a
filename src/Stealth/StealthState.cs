/*
 * Plain helpers that take native values and return codes or localization keys, with no engine
 * calls. Selection and Facing return -1 or 0 when their inputs disagree, InView and Covered check
 * rectangles and depth ranges, and GuardKey and PoseKey map animation clip names to keys, with a
 * fallback key for any clip not listed.
 */
using System.Linq;

namespace BelbeMex.Stealth;

// Keeps stealth page selection, facing, projection, and animation naming
// outside the Unity hook lifecycle.
internal static class StealthState
{
    /// <summary>
    /// A native index is accepted only when the flags agree with it: 0 needs neither flag, 1 needs
    /// skip alone, and 2 needs load alone; native 1 with load set gives -1.
    /// </summary>
    internal static int Selection(int native, bool skip, bool load) => native switch
    {
        0 when !skip && !load => 0,
        1 when skip && !load => 1,
        2 when load && !skip => 2,
        _ => -1
    };

    internal static int Facing(float native, float rendered, float parent, bool reversed)
    {
        if (!float.IsFinite(native) || !float.IsFinite(rendered) || !float.IsFinite(parent) ||
                native == 0f || rendered == 0f || parent == 0f) return 0;
        // The rendered sign must match the native sign, flipped when reversed; native 1, rendered
        // -1 and reversed pass, and the result is sign(native) times sign(parent), so a parent of
        // -2 gives -1.
        if (System.Math.Sign(rendered) != System.Math.Sign(reversed ? -native : native)) return 0;
        return System.Math.Sign(native) * System.Math.Sign(parent);
    }

    /// <summary>
    /// The rectangle needs only a partial overlap with the 0..1 square, and its depth span must
    /// overlap the clip range; left -0.5 and right 0.2 still count as in view.
    /// </summary>
    internal static bool InView(float left, float bottom, float right, float top,
        float near, float far, float nearClip, float farClip)
        => new[] { left, bottom, right, top, near, far, nearClip, farClip }.All(float.IsFinite) &&
            right > left && top > bottom && right > 0f && top > 0f && left < 1f && bottom < 1f &&
            near <= far && farClip > nearClip && far >= nearClip && near <= farClip;

    /// <summary>
    /// Edges are inclusive, so a cover exactly equal to the rectangle counts as covering it.
    /// </summary>
    internal static bool Covered(float left, float bottom, float right, float top,
        float coverLeft, float coverBottom, float coverRight, float coverTop)
        => new[] { left, bottom, right, top, coverLeft, coverBottom, coverRight, coverTop }.All(float.IsFinite) &&
            right > left && top > bottom && coverRight > coverLeft && coverTop > coverBottom &&
            coverLeft <= left && coverBottom <= bottom && coverRight >= right && coverTop >= top;

    internal static string GuardKey(string clip) => clip switch
    {
        "Idle_Alert" => "StealthGuardAlert",
        "Shock" => "StealthGuardStartled",
        "LowSleep" => "StealthGuardSleeping",
        "Idle_Think" => "StealthGuardThinking",
        "Walk" or "Rush" or "Jog" or "Run" => "StealthGuardMoving",
        "Idle" => "StealthGuardStanding",
        _ => "StealthGuardOtherAction"
    };

    /// <summary>
    /// complete affects only Squat and Stand, and table affects only Idle_Squat, which becomes
    /// hiding rather than crouched.
    /// </summary>
    internal static string PoseKey(string clip, bool complete, bool table) => clip switch
    {
        "Squat" => complete ? "StealthCrouched" : "StealthCrouching",
        "Idle_Squat" => table ? "StealthHiding" : "StealthCrouched",
        "Stand" => complete ? "StealthStanding" : "StealthStandingUp",
        "Idle" or "Walk" or "Jog" or "Run" => "StealthStanding",
        _ => "StealthPoseUnavailable"
    };
}
