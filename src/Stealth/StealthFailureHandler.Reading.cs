using System.Linq;
using BelbeMex.Investigation;
using BelbeMex.SystemUi;

namespace BelbeMex.Stealth;

internal sealed partial class StealthFailureHandler
{
    /// <summary>
    /// The choices in the order of the native selection index: retry, skip the sneaking, load.
    /// </summary>
    private static readonly string[] Choices = { "retryBtn", "skipBtn", "loadBtn" };

    /// <summary>
    /// The screen is read only while it is fully shown in the focused window, still bound to the
    /// model it started with, and the game is neither loading nor paused. The failure-panel files
    /// are checked once per binding; the result decides whether the title art can be named.
    /// </summary>
    private bool Ready()
    {
        if (!IsActive || _view.viewModel is null ||
                (_view.viewModel.Pointer != _owner && _view.Pointer != _owner) ||
                !StealthAccess.FullyShown(_view.transform) || StealthAccess.LoadingOrPaused())
            return false;
        _verified ??= StealthAccess.Verify(false);
        return true;
    }

    private void ReadPending()
    {
        if (!_pending) return;
        // Cleared first, so a read that returns early does not repeat every frame.
        _pending = false;
        if (_stopped || !Ready()) { _manual = _overview = false; return; }
        var buttons = Choices.Select(Button).ToArray();
        var selected = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
        bool Chosen(int index) => selected && Available(buttons[index]) && buttons[index].gameObject == selected;
        var index = StealthState.Selection(InvestigationAccess.Int(_view.viewModel, "curIndex"), Chosen(1), Chosen(2));
        // Without verified files the title art is not named, and the picture is not described.
        var title = _verified == true ? Title() : Localization.Loc.Get("StealthFailureTitleUnavailable");
        if (_verified != true) _artMatched = false;
        var options = buttons.Where(Available).Select(Label).Where(label => label.Length > 0).ToArray();
        var current = index >= 0 && Available(buttons[index]) ? Label(buttons[index]) : string.Empty;
        var snapshot = title + "|" + string.Join("|", options) + "|" + current;
        var full = !_entered || _overview;
        var parts = new System.Collections.Generic.List<string>();
        if (full)
        {
            parts.Add(title);
            if (_artMatched) parts.Add(Localization.Loc.Get("StealthFailurePicture"));
            parts.Add(options.Length == 0 ? Localization.Loc.Get("StealthFailureNoOptions")
                : string.Format(Localization.Loc.Culture, Localization.Loc.Get("StealthFailureOptions"),
                    Story.StoryText.Join(options, Localization.Loc.Get("StealthFailureSeparator"))));
        }
        // The selection is spoken on every full or asked-for read, and otherwise only when the
        // screen changed since the last read.
        if (full || _manual || snapshot != _snapshot)
            parts.Add(current.Length == 0 ? Localization.Loc.Get("StealthFailureNoSelection")
                : string.Format(Localization.Loc.Culture, Localization.Loc.Get("StealthFailureSelected"), current));
        if (full) parts.Add(Localization.Loc.Get("StealthFailureHelp"));
        var manual = _manual || _overview;
        if (parts.Count > 0)
        {
            _speech.Speak(Story.StoryText.Join(parts, "\n"), manual);
            _hasSpeech = true;
        }
        if (_diagnostics && _traces++ < 32)
            _log($"STEALTH_FAILURE_READ selection={index} options={options.Length} art={_artMatched} verified={_verified} manual={manual} overview={_overview}");
        _snapshot = snapshot;
        _entered = true;
        _manual = _overview = false;
    }
}
