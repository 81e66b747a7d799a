using System;
using BasicFunction;
using UnityEngine;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.SystemUi;

namespace BelbeMex.LockPicking;

internal sealed partial class LockPickingHandler
{
    /// <summary>
    /// The page is in front when it is shown in the focused window, its canvas group takes input
    /// and the game lets it receive input this frame. A frame blocked only for this frame is
    /// remembered in _frameBlocked, so a read can retry once.
    /// </summary>
    private bool Foreground()
    {
        _frameBlocked = false;
        if (!Active || !Application.isFocused || !UiAccess.Shown(_view!.transform) || _group && !_group!.interactable)
        {
            return false;
        }
        var reason = UiAccess.NonexclusiveInputBlockReason(_view);
        _frameBlocked = reason == "nonexclusive_frame_blocked";
        return reason is null;
    }

    /// <summary>
    /// The tools can be read only on the known page: the game files match the ones the page was
    /// checked against, the page is in the verified flow state, all four tools are bound under it
    /// and the keyboard controller is the current mode.
    /// </summary>
    private bool Ready()
    {
        _verified ??= VerifySources();
        if (_verified != true || !CapturePage())
        {
            return false;
        }
        foreach (var tool in _tools)
        {
            if (!tool || !tool!.gameObject.activeInHierarchy || !tool.IsChildOf(_view!.transform))
            {
                return false;
            }
        }
        if (!InvestigationAccess.ResultBool(_view!.viewModel!, "get_IsGamePadKeyboardMode"))
        {
            return false;
        }
        _keyboard = UiAccess.Value(_view, "_curModeCtrl");
        return _keyboard is not null;
    }

    /// <summary>
    /// Speaks the outcome once, when the game reports the lock opened (or the flow has moved past
    /// the lock-picking state) on the page that was bound to the verified flow. Tracking and cues
    /// stop, and true tells the caller nothing else is read.
    /// </summary>
    private bool ReadResult()
    {
        if (_result != 0 || _flow is null || !_view || !_native)
        {
            return false;
        }
        var current = UiAccess.Value(_view!, "<CurState>k__BackingField");
        var state = current is null ? string.Empty : UiAccess.Value(current, "GUID")?.ToString() ?? string.Empty;
        var result = LockPickingGeometry.Result(Ending, _native!.Success, state);
        if (result == 0)
        {
            return false;
        }
        _result = result;
        _tracking = false;
        _sounds?.Stop();
        _feedback.Reset();
        ClearRequest();
        Say(Loc.Get("LockPickingOpened"), false);
        Trace($"LOCK_PICKING_RESULT owner={_view!.GetInstanceID()} result={result} state={state}");
        return true;
    }

    /// <summary>
    /// Forgets the tool keys counted as held and, when any was held, releases the game's held
    /// virtual input, so a key let go while the page was covered or unfocused cannot keep a tool
    /// turning.
    /// </summary>
    private void CancelNativeInput()
    {
        var held = _held.Count > 0;
        _held.Clear();
        _edgeTools = 0;
        if (held)
        {
            VirtualControllerManager.ResetVCState();
            Trace("LOCK_PICKING_INPUT_CANCELLED");
        }
    }
}
