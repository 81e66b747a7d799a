using BasicFunction;
using UnityEngine;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Rubbing;

internal sealed partial class RubbingHandler
{
    /// <summary>
    /// The page is read only while its view and model are current, the window has focus, the page
    /// is shown with its display, the controller takes input and the game dispatches nonexclusive
    /// input to the page.
    /// </summary>
    private bool Ready()
    {
        if (!IsActive) return Wait("page_inactive");
        if (!Application.isFocused || Plugin.Instance?.Pause?.IsPaused == true) return Wait("page_unfocused");
        if (!UiAccess.Shown(_page!.transform)) return Wait("page_not_visible");
        if (!_fog || !_cursor || !_show) return Wait("display_missing");
        if (VirtualControllerManager.Ins is not { InputActivated: true }) return Wait("controller_input_inactive");
        if (UiAccess.NonexclusiveInputBlockReason(_page) is { } reason) return Wait(reason);
        return true;
    }

    /// <summary>
    /// A finished rubbing has nothing more to read: once the page was entered and the game reports
    /// success, the finish is spoken if the last read did not already say it, and the handler lets
    /// the page go, so the pages that follow are not interrupted by re-reads.
    /// </summary>
    private bool RetireCompleted()
    {
        if (!_entered || !InvestigationAccess.Bool(_page!.viewModel!, "isSuccess")) return false;
        var finished = Loc.Get("RubbingFinished");
        if (!_snapshot.EndsWith(":" + finished, StringComparison.Ordinal)) Speak(finished, false);
        Trace($"RUBBING_RETIRED owner={_page.GetInstanceID()}");
        Reset();
        return true;
    }

    /// <summary>
    /// The game's progress as a percentage and the areas still to rub, most remaining first, from
    /// the display's single-channel difference texture. The texture is read back once per repeat;
    /// if that fails the progress is reported unavailable for the rest of the page, without
    /// disabling the handler.
    /// </summary>
    private string ProgressText()
    {
        if (_progressFailed) return Loc.Get("RubbingProgressUnavailable");
        try
        {
            var percent = RubbingProgress.Percent(InvestigationAccess.Struct<float>(_page!.viewModel!, "m_progress"));
            var texture = _show!.texture?.TryCast<Texture2D>() ?? throw new InvalidOperationException("Missing native rubbing difference texture");
            var red = texture.GetRawTextureData() ?? throw new InvalidOperationException("Missing native rubbing difference data");
            var order = RubbingProgress.Order(RubbingProgress.Regions(texture.width, texture.height, red.ToArray()));
            return StoryText.Join(new[]
            {
                string.Format(Loc.Culture, Loc.Get("RubbingProgress"), percent),
                order.Length == 0 ? Loc.Get("RubbingNothingLeft") : string.Format(Loc.Culture, Loc.Get("RubbingRemaining"),
                    string.Join(Loc.Get("RubbingSeparator"), order.Select(index => Loc.Get(RubbingPosition.Keys[index]))))
            }, "\n");
        }
        catch (InvalidOperationException exception)
        {
            _progressFailed = true;
            _log($"RUBBING_PROGRESS_UNAVAILABLE {exception.Message}");
            return Loc.Get("RubbingProgressUnavailable");
        }
    }
}
