/*
 * Holds a fixed table of trick-diagram pages, finds one by scene path, flow, entry and object
 * name, and classifies a state string against that page's outcome values.
 */
using System.Linq;

namespace BelbeMex.TrickDeduction
{
    internal sealed record TrickPage(
        string Flow,
        string Entry,
        string ObjectName,
        string Diagram,
        int Cells,
        string Picture,
        string Success,
        string Fail,
        string[] Feedback)
    {
        /// <summary>
        /// Checks run success, then fail, then feedback, so an earlier match wins; on the second
        /// page, state "80" with success false gives 2, and no match gives 0.
        /// </summary>
        internal int Result(bool success, bool fail, bool feedback, string state)
        {
            return success || state == Success
                ? 1
                : fail || state == Fail
                    ? 2
                    : feedback || Feedback.Contains(state, System.StringComparer.Ordinal)
                        ? 3
                        : 0;
        }
    }

    internal static class TrickPages
    {
        internal static TrickPage Find(string path, string flow, string entry, string name)
        {
            // Other paths give null; a name ending in "(Clone)" still matches, and two matching
            // pages would make SingleOrDefault throw.
            return path == "Chapter_0-2/C0推理"
                ? Pages.SingleOrDefault(p => p.Flow == flow && p.Entry == entry && (name == p.ObjectName || name == p.ObjectName + "(Clone)"))
                : null;
        }

        /// <summary>
        /// The last two pages share a flow and differ only by entry.
        /// </summary>
        internal static readonly TrickPage[] Pages =
        [
            new("C0一推阶段2（思维碰撞）", "62", "诡计推演-哥哥的密室", "tygame_line1_icon", 6, "TrickDiagram1Picture", "103", "65", ["105", "66", "67", "118", "119"]),
            new("C0一推阶段3（破解手法）", "40", "诡计推演-孔明灯的构成", "tygame_line2_icon", 5, "TrickDiagram2Picture", "41", "80", ["84", "81", "82", "83"]),
            new("C0一推阶段3（破解手法）", "89", "诡计推演-第二套机关的构成", "tygame_line3_icon", 5, "TrickDiagram3Picture", "90", "43", ["72", "73", "74"]),
        ];
    }
}
