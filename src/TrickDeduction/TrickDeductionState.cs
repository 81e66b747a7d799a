using System.Collections.Generic;
using System.Linq;
using BasicFunction;
using UnityEngine;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.SystemUi;

namespace BelbeMex.TrickDeduction;

internal sealed partial class TrickDeductionHandler
{
    /// <summary>
    /// The board is in front while its view is shown, its canvas group takes interaction, the window
    /// has focus, the add-on is not paused and the game dispatches nonexclusive input to the board.
    /// </summary>
    private bool Foreground() => Active && Application.isFocused && Plugin.Instance?.Pause?.IsPaused != true &&
        UiAccess.Shown(_view!.transform) && (!_group || _group!.interactable) && UiAccess.HasNonexclusiveInput(_view);

    /// <summary>
    /// The board can be read only on a known page of a known flow, after the game's bundles were
    /// verified, with the page's own diagram showing, in keyboard mode, and with exactly the
    /// page's number of deduction cells.
    /// </summary>
    private bool Ready()
    {
        if (!CapturePage()) return false;
        _verified ??= VerifySources();
        if (_verified != true || !Picture(_diagram, _profile!.Diagram)) return false;
        if (!_box || !_questionPanel || !_scenePanel || !_itemPanel) return false;
        if (!InvestigationAccess.ResultBool(_view!.viewModel, "get_IsGamePadKeyboardMode")) return false;
        _keyboard = UiAccess.Value(_view, "_curModeCtrl");
        if (_keyboard is null) return false;
        var cells = new List<Cell>();
        for (var i = 0; i < _box!.childCount; i++)
        {
            var view = _box.GetChild(i).GetComponent<BaseView>();
            if (view && view.gameObject.activeInHierarchy && view.viewModel is { } model) cells.Add(new Cell(view, model, cells.Count + 1));
        }
        if (cells.Count != _profile.Cells) return false;
        _cells.Clear();
        _cells.AddRange(cells);
        return true;
    }

    /// <summary>
    /// Speaks the outcome once the flow reaches the page's success, fail or feedback state, or the
    /// game reports success; true while an outcome is showing, so nothing else is read then. The
    /// same outcome is spoken once until a read of the board clears it.
    /// </summary>
    private bool ReadResult()
    {
        if (_view == null || _profile is null || _flow is null) return false;
        var state = UiAccess.Value(_flow, "m_currentState");
        var result = _profile.Result(_native?.Success ?? false, false, false,
            (state is null ? null : UiAccess.Value(state, "GUID")?.ToString()) ?? string.Empty);
        if (result == 0) return false;
        if (result == _result) return true;
        _result = result;
        ClearRequest();
        Say(Loc.Get(result switch { 1 => "TrickSucceeded", 2 => "TrickFailed", _ => "TrickFeedback" }), false);
        Trace($"TRICK_RESULT owner={_view.GetInstanceID()} result={result}");
        return true;
    }
}
