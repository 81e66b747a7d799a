using Il2CppInterop.Runtime;
using UnityEngine;
using BelbeMex.Exploration;
using BelbeMex.Localization;
using BelbeMex.SystemUi;

namespace BelbeMex.Investigation;

internal sealed partial class InvestigationHandler
{
    /// <summary>
    /// Moves the game's cursor onto the previous or next area that can be searched, in the order
    /// the screen data lists them, and queues the read of the area reached. The move goes through
    /// the page's own cursor handling, and the area under the cursor afterwards must be the one
    /// aimed at, or the handler stops rather than name a wrong area.
    /// </summary>
    private void Browse(bool previous)
    {
        var areas = Areas();
        var targets = areas.Select(area => (Area: area, Point: Position(area, areas)))
            .Where(item => item.Point is not null).ToList();
        if (targets.Count == 0)
        {
            _speech.Speak(Loc.Get("InvestigationBrowseUnavailable"), true);
            return;
        }
        var index = ExplorationText.Next(targets.FindIndex(item => item.Area.Model.Pointer == _selected), targets.Count, previous);
        var (target, point) = targets[index];
        Vector3 world = _content!.TransformPoint(new Vector3(point!.Value.x, point.Value.y, 0f));
        Transform parent = _cursor!.parent!;
        // The target becomes a shift of the cursor's anchored position in its parent's space, so
        // the cursor's own anchoring does not matter.
        Vector2 position = _cursor.anchoredPosition +
            (Vector2)(parent.InverseTransformPoint(world) - parent.InverseTransformPoint(_cursor.position));
        var move = InvestigationAccess.Invoke(_page!.viewModel, "OnVirtualCursorPositionChangeEvent",
            ((Vector3)position).BoxIl2CppObject());
        if (move == null || !move.Unbox<bool>())
            throw new InvalidOperationException("Investigation cursor move was rejected");
        InvestigationAccess.SetCursor(UiAccess.Value(_page, "indicatorController")
            ?? throw new InvalidOperationException("Missing investigation indicator"), position);
        if (Current(areas)?.Model.Pointer != target.Model.Pointer)
            throw new InvalidOperationException("Investigation cursor landed outside its area");
        _selected = target.Model.Pointer;
        Plugin.Instance?.Cursor?.OnVirtualCommitted(_page, target.Index.ToString());
        Trace($"INVESTIGATION_BROWSE owner={_page.GetInstanceID()} index={target.Index} available={targets.Count}");
        // The old snapshot is dropped so the area is read even when it is the one already named.
        _snapshot = string.Empty;
        _manual = _pending = true;
        _stopped = false;
    }
}
