/*
 * Holds a panel's title, its rows and the selected index, with wrap-around movement; index -1
 * means nothing is selected.
 */
namespace BelbeMex.ModInterface;
internal sealed record PanelRow(string Id, string Label, string Description = "", Action? Activate = null, Action<int>? Adjust = null);
internal sealed class ModPanelModel
{
    internal string Title { get; private set; } = "";
    internal int Index { get; private set; }
    internal IReadOnlyList<PanelRow> Rows { get; private set; } = Array.Empty<PanelRow>();
    internal PanelRow? Current => Rows.Count == 0 || Index < 0 ? null : Rows[Index];
    /// <summary>
    /// A negative index keeps no selection, and other values clamp into range; an empty list gets 0
    /// while Current stays null.
    /// </summary>
    internal void Set(string title, IReadOnlyList<PanelRow> rows, int index = 0) { Title = title; Rows = rows; Index = index < 0 ? -1 : Math.Clamp(index, 0, Math.Max(0, rows.Count - 1)); }
    /// <summary>
    /// From -1, a negative step picks the last row and any other step picks the first. Otherwise it
    /// wraps: with 5 rows, index 0 and step -1 give (0 + -1 + 5) % 5 = 4.
    /// </summary>
    internal void Move(int step) { if (Rows.Count > 0) Index = Index < 0 ? step < 0 ? Rows.Count - 1 : 0 : (Index + step % Rows.Count + Rows.Count) % Rows.Count; }
    internal void Select(int index) { if (index >= 0 && index < Rows.Count) Index = index; }
}
