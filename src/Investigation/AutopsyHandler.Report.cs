using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.Localization;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Investigation;

internal sealed partial class AutopsyHandler
{
    /// <summary>
    /// True when this handler reads the report kept by the given exhibit detail panel, so the
    /// panel's own reader leaves that report to it.
    /// </summary>
    internal bool HandlesReport(BaseView detail)
    {
        var handled = false;
        Guard(() => handled = UiAccess.Active(detail) && _detail?.Pointer == detail.Pointer
            && (UiAccess.Value(detail, "m_shiGe") ?? UiAccess.Value(detail, "m_shiGeEn")) is not null);
        return handled;
    }

    /// <summary>
    /// Reads a presented report. A report newly presented is read whole under its title; after
    /// that only cells whose text appeared or changed are read, a repeat reads every cell again,
    /// and moving the selection onto a cell reads that cell.
    /// </summary>
    private void ReadReport(Il2CppSystem.Object report, BaseView? detail)
    {
        var owner = detail ?? _page!;
        if (_reportIdentity != report.Pointer || _reportOwner != owner.Pointer)
        {
            ClearReport();
            _reportIdentity = report.Pointer;
            _reportOwner = owner.Pointer;
        }
        var cells = ReportItems(report, detail is not null)
            .Select(item => (Item: item, Text: ReportText(item))).ToList();
        var selected = EventSystem.current?.currentSelectedGameObject;
        var highlight = cells.FirstOrDefault(cell => UiAccess.Value(cell.Item, "m_button")
            ?.TryCast<Button>()?.gameObject.Pointer == selected?.Pointer && selected).Item?.Pointer ?? IntPtr.Zero;
        var fresh = _reportSnapshots.Count == 0;
        var lines = new List<string>();
        if (_repeat || fresh)
        {
            lines.AddRange(cells.Select(cell => cell.Text));
        }
        else
        {
            lines.AddRange(cells.Where(cell => !_reportSnapshots.TryGetValue(cell.Item.Pointer, out var known) || known != cell.Text)
                .Select(cell => cell.Text));
            if (lines.Count == 0 && _manual && highlight != IntPtr.Zero && highlight != _highlight)
                lines.Add(cells.First(cell => cell.Item.Pointer == highlight).Text);
        }
        foreach (var cell in cells) _reportSnapshots[cell.Item.Pointer] = cell.Text;
        _highlight = highlight;
        _reportCursor = selected ? selected!.Pointer : IntPtr.Zero;
        // A report with no readable cell yet waits for its cells to fill in; the title is kept
        // for the first read that has something to say.
        if (cells.Count == 0)
        {
            _reportSnapshots.Clear();
            Trace($"AUTOPSY_REPORT_WAIT owner={owner.GetInstanceID()}");
            return;
        }
        if (fresh || _repeat) lines.Insert(0, Loc.Get("AutopsyReport"));
        Speak(StoryText.Join(lines, "\n"), $"AUTOPSY_REPORT_READ owner={owner.GetInstanceID()} cells={cells.Count} " +
            $"read={lines.Count} manual={_manual} repeat={_repeat}");
    }
}
