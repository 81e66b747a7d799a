namespace BelbeMex.ItemInspection;

/// <summary>
/// Semantic spoken labels for the Item Inspection minigame's orientation
/// cues, built per cardinal strip (SW/SE/NE/NW) rather than per angle.
///
/// Source/Sha256 name the minigame asset bundle these labels were matched
/// against. They are documentation only.
///
/// An unrecognized key yields null and the caller falls back to a generic
/// label.
///
/// Target/RemainingTurns pair a cell's AngleY with the door's "knobN"
/// object name. The turn count is purely forward (clockwise), with no
/// shortest-path or reverse distance.
/// </summary>
internal static class ItemInspectionHint
{
    internal const string Source =
        "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_minigame_chapter_2minigame_3dkanchaminigame.bundle";
    internal const string Sha256 =
        "A1A5D2BC12204B044AABE31AB0172E5F5D0957C675FCE587ED49189E06EDA781";

    /// <summary>Angle (a multiple of 90) -> notch orientation label.</summary>
    internal static string? NotchDirection(float angle)
    {
        switch (Step(angle))
        {
            case 0: return "ItemKnobNotchSW"; // AngleY 0
            case 1: return "ItemKnobNotchSE"; // 90
            case 2: return "ItemKnobNotchNE"; // 180
            case 3: return "ItemKnobNotchNW"; // 270
            default: return null;
        }
    }

    /// <summary>Door tag -> the side label of that door.</summary>
    internal static string? DoorSide(string tag)
    {
        return tag switch
        {
            "knob1" => "ItemKnobDoorSE",
            "knob2" => "ItemKnobDoorSW",
            "knob3" => "ItemKnobDoorNE",
            "knob4" => "ItemKnobDoorNW",
            _ => null
        };
    }

    /// <summary>Door tag -> the cell AngleY that orients toward it.</summary>
    internal static int? Target(string tag) => tag switch
    {
        "knob1" => 90, "knob2" => 0, "knob3" => 180, "knob4" => 270,
        _ => null
    };

    /// <summary>Turns (0..3, 90-degree clockwise each) left to face
    /// `target` from `angle`. Null for an invalid target or an angle that
    /// is not a 90-degree multiple.</summary>
    internal static int? RemainingTurns(float angle, int target)
    {
        // The target must be one of 0, 90, 180 or 270; anything else, or an angle outside a strip,
        // gives null instead of a turn count.
        if (target is < 0 or > 270 || target % 90 != 0 || Step(angle) is not { } current)
            return null;
        // Adding 4 keeps the difference non-negative before the modulo, so the count runs
        // clockwise only: from step 3 to goal 0 gives (0 - 3 + 4) % 4 = 1 turn, never -3.
        return (target / 90 - current + 4) % 4;
    }

    private static int? Step(float angle)
    {
        // NaN, infinities and angles outside [0, 360) are rejected before rounding, so callers
        // must normalise wrapped angles themselves.
        if (!float.IsFinite(angle) || angle < 0f || angle >= 360f) return null;
        // Only angles within 0.05 of a 90-degree multiple map to a strip.
        int step = (int)MathF.Round(angle / 90f);
        // Rounding first lets a value just under a step count: 359.97 rounds to step 4, which is
        // rejected, while 89.97 rounds to step 1 with an error of 0.03 and is accepted.
        return step <= 3 && MathF.Abs(angle - step * 90) < 0.05f ? step : null;
    }
}
