/*
 * Yields probe points inside an investigation area clipped to the picture. The clipped centre
 * comes first, then one point per grid cell formed by all areas' edges, ordered by Manhattan
 * distance from the centre.
 */
namespace BelbeMex.Investigation;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Requires finite coordinates and strictly positive width and height, so zero-size boxes count as
/// invalid.
/// </summary>
internal readonly record struct AreaBounds(double Left, double Bottom, double Right, double Top) {
	internal bool Valid => double.IsFinite(Left) && double.IsFinite(Bottom)
		&& double.IsFinite(Right) && double.IsFinite(Top)
		&& Right > Left && Top > Bottom;
}

internal static class InvestigationText {
	internal static IEnumerable<(double X, double Y)> Witnesses(
		AreaBounds target, IReadOnlyList<AreaBounds> all, AreaBounds picture) {
		// Because this is an iterator, this check and every check below run only when enumeration
		// begins.
		if (all.Count > 32) {
			throw new InvalidOperationException("Unexpected investigation area budget");
		}

		var clipped = new AreaBounds(Math.Max(target.Left, picture.Left),
			Math.Max(target.Bottom, picture.Bottom), Math.Min(target.Right, picture.Right),
			Math.Min(target.Top, picture.Top));
		if (!target.Valid || !picture.Valid) {
			yield break;
		}
		if (!clipped.Valid) {
			yield break;
		}

		// For example, target x 0..10 clipped to picture x 2..20 gives x 2..10, so the centre x is
		// 6.
		var centre = (X: (clipped.Left + clipped.Right) / 2, Y: (clipped.Bottom + clipped.Top) / 2);
		yield return centre;

		var xs = Partition(clipped.Left, clipped.Right,
			all.SelectMany(a => new[] { a.Left, a.Right }));
		var ys = Partition(clipped.Bottom, clipped.Top,
			all.SelectMany(a => new[] { a.Bottom, a.Top }));

		foreach (var p in xs.SelectMany(x => ys.Select(y => (X: x, Y: y)))
			.OrderBy(p => Math.Abs(p.X - centre.X) + Math.Abs(p.Y - centre.Y))) {
			// When no edge falls inside the clipped box, the single cell's midpoint equals the
			// centre and is skipped here.
			if (p != centre) {
				yield return p;
			}
		}
	}

	/// <summary>
	/// Cuts lo..hi at each finite edge strictly inside it and returns each piece's midpoint. For
	/// example, lo 0, hi 10 and edges 4 and 12 give cuts 0, 4, 10 and midpoints 2 and 7.
	/// </summary>
	private static double[] Partition(double lo, double hi, IEnumerable<double> edges) {
		var cuts = edges.Where(v => double.IsFinite(v) && v > lo && v < hi).Append(lo).Append(hi)
			.Distinct().OrderBy(v => v).ToArray();
		return cuts.Zip(cuts.Skip(1), (a, b) => (a + b) / 2).ToArray();
	}
}
