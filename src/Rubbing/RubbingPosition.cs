/*
 * Geometry and progress helpers for the rubbing page's 3x3 grid, whose regions are numbered row by
 * row from the upper left as in Keys. RubbingPosition turns cursor coordinates into fractions of
 * the area, fractions into region indices, and indices into target points. RubbingProgress turns a
 * native progress value into a percent, counts set pixels of a binary red-channel mask per region,
 * and orders regions by how much remains.
 */
using BelbeMex.Exploration;
using BelbeMex.Investigation;
using BelbeMex.Localization;

namespace BelbeMex.Rubbing;

internal static class RubbingPosition
{
    internal static readonly string[] Keys =
    {
        "RubbingUpperLeft", "RubbingUpperMiddle", "RubbingUpperRight",
        "RubbingMiddleLeft", "RubbingCenter", "RubbingMiddleRight",
        "RubbingLowerLeft", "RubbingLowerMiddle", "RubbingLowerRight"
    };

    internal static (double X, double Y) Target(int index)
    {
        if (index < 0 || index >= Keys.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        // Picks 0.1, 0.5 or 0.9 along each axis; e.g. index 5 is column 2, row 1, giving (0.9,
        // 0.5), which At maps back to 5.
        return (0.1 + 0.4 * (index % 3), 0.1 + 0.4 * (index / 3));
    }

    internal static (double X, double Y) Normalize(double x, double y, double left,
        double top, double width, double height)
    {
        var values = new[] { x, y, left, top, width, height };
        if (values.Any(value => !double.IsFinite(value)) || width <= 0 || height <= 0)
        {
            throw new InvalidOperationException("Invalid current rubbing geometry");
        }

        // E.g. x -50, y 40 in a rect with left -100, top 100, width and height 200 gives (0.25,
        // 0.3).
        return ((x - left) / width, (top - y) / height);
    }

    internal static int At(double x, double y)
    {
        if (!double.IsFinite(x) || !double.IsFinite(y))
        {
            throw new InvalidOperationException("Invalid rubbing position");
        }

        if (x is >= 0 and <= 1 && y is >= 0 and <= 1)
        {
            // Each axis splits into thirds, and Math.Min keeps the edge value 1 in the last third;
            // e.g. (0.5, 0.9) gives row 2, column 1, index 7.
            return Math.Min(2, (int)(y * 3)) * 3 + Math.Min(2, (int)(x * 3));
        }

        return -1;
    }
}

internal static class RubbingProgress
{
    internal static int Percent(float nativeValue)
    {
        if (!float.IsFinite(nativeValue) || nativeValue < 0f || nativeValue > 1f)
        {
            throw new InvalidOperationException("Invalid native rubbing progress");
        }

        // Floors, so 0.999 reports 99 and only exactly 1 reports 100.
        return (int)Math.Floor((double)nativeValue * 100);
    }

    internal static long[] Regions(int width, int height, ReadOnlySpan<byte> red)
    {
        // Multiplying as long avoids int overflow when comparing the pixel count with the span
        // length.
        if (width <= 0 || height <= 0 || (long)width * height != red.Length)
        {
            throw new InvalidOperationException("Invalid native rubbing difference dimensions");
        }

        var remaining = new long[9];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var value = red[y * width + x];
                if (value is not 0 and not 255)
                {
                    throw new InvalidOperationException("Native rubbing difference is not binary");
                }

                if (value != 0)
                {
                    // Uses each pixel's centre in integer arithmetic; e.g. width 6 puts x 0 to 1
                    // in column 0 and x 2 to 3 in column 1. Rows are flipped, so the last data row
                    // falls in the top region row, matching Keys.
                    var xRegion = (int)((2L * x + 1) * 3 / (2L * width));
                    var yRegion = (int)((2L * (height - 1 - y) + 1) * 3 / (2L * height));
                    remaining[yRegion * 3 + xRegion]++;
                }
            }
        }

        return remaining;
    }

    internal static int[] Order(long[] remaining)
    {
        if (remaining.Length != 9 || remaining.Any(value => value < 0))
        {
            throw new InvalidOperationException("Invalid remaining rubbing regions");
        }

        // Keeps regions with pixels left, largest first, ties by index; e.g. counts 0, 5, 5, 2 and
        // zero elsewhere give 1, 2, 3.
        return Enumerable.Range(0, remaining.Length)
            .Where(index => remaining[index] > 0)
            .OrderByDescending(index => remaining[index])
            .ThenBy(index => index)
            .ToArray();
    }
}
