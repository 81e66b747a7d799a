using System.Linq;
using System.Globalization;
using BelbeMex.Story;

namespace BelbeMex.Exploration;

internal static class ExplorationText {
    internal const int StoryCategory = 8;

    /// <summary>
    /// Shifts native types 0 to 5 into slots 1 to 6 of CategoryKeys, leaving 0 for all targets;
    /// null, negative or larger values map to 7, the other slot. For example native 2 becomes 3.
    /// A target with no native type (a guard, say) is left out and lands in the other slot.
    /// </summary>
    internal static int Category(int? nativeType = null) =>
        nativeType is >= 0 and <= 5
            ? nativeType.Value + 1 : 7;

    /// <summary>
    /// Types 7 and 8 share the wood key; unlisted types, including 0 and 1, return null.
    /// </summary>
    internal static string? TerrainKey(int type) => type switch {
        2 => "TerrainDirt", 3 => "TerrainBambooBridge", 4 => "TerrainStone", 5 => "TerrainConcrete",
        6 => "TerrainMetal", >= 7 and <= 8 => "TerrainWood", 9 => "TerrainCarpet", _ => null
    };

    /// <summary>
    /// Rounds half away from zero, so 2.5 gives "3" and -2.5 gives "-3"; a result of negative zero
    /// is folded to plain zero so -0.4 reads as "0", not "-0".
    /// </summary>
    internal static string Number(double value) {
        if (!double.IsFinite(value)) throw new InvalidOperationException("Invalid exploration coordinate");
        var rounded = Math.Round(value, MidpointRounding.AwayFromZero);
        return (rounded == 0 ? 0 : rounded).ToString("0", CultureInfo.InvariantCulture);
    }

    internal static string Direction(double x, double y) {
        if (!double.IsFinite(x) || !double.IsFinite(y)) throw new InvalidOperationException("Invalid exploration displacement");
        // Displacements shorter than 0.05 count as arrival, so tiny jitter does not report a
        // direction.
        if (Math.Sqrt(x * x + y * y) < 0.05) return "AtTarget";
        // Adding 22.5 centres each 45-degree sector on its direction and adding 360 before the
        // modulo keeps the angle non-negative: an atan2 of -90 degrees gives 292.5, index 6, down.
        var angle = (Math.Atan2(y, x) * 180 / Math.PI + 22.5 + 360) % 360;
        return new[] { "DirectionRight", "DirectionUpRight", "DirectionUp", "DirectionUpLeft", "DirectionLeft",
            "DirectionDownLeft", "DirectionDown", "DirectionDownRight" }[(int)Math.Floor(angle / 45)];
    }

    /// <summary>
    /// Returns -1 for an empty list; with no current selection it starts at the end or the start,
    /// otherwise it wraps, so previous from 0 of 5 gives 4.
    /// </summary>
    internal static int Next(int current, int count, bool previous) => count == 0 ? -1
        : current < 0 ? previous ? count - 1 : 0 : (current + (previous ? count - 1 : 1)) % count;

    /// <summary>
    /// Entries ending in '*' are left out of the text and replaced by a single image notice placed
    /// after the text entries.
    /// </summary>
    internal static string Body(string title, IEnumerable<string> content, string imageNotice) {
        var values = content.ToArray();
        return StoryText.Paragraphs(StoryText.Join([title, .. values.Where(value => !value.EndsWith('*')),
            .. values.Any(value => value.EndsWith('*')) ? new[] { imageNotice } : Array.Empty<string>()], "\n"));
    }

    /// <summary>
    /// The resource key naming a category slot; slot 0 is every target.
    /// </summary>
    internal static string CategoryLabel(int category) => CategoryKeys[category];

    internal static readonly string[] CategoryKeys = ["TargetsAll", "TargetsTalk", "TargetsLeave",
        "TargetsInvestigate", "TargetsDoor", "TargetsPresentEvidence", "TargetsIdentify", "TargetsOther", "TargetsStory"];
}
