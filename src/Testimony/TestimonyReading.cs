using System;
using UnityEngine;
using UnityEngine.EventSystems;
using BelbeMex.Localization;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Testimony;

internal sealed partial class TestimonyHandler
{
    /// <summary>
    /// The testimony can be read while its view is active with focus, nothing modal covers it, the
    /// view may take input in this frame, its text area shows and a line has been prepared. Two
    /// states keep the view usable but hold new reads (see CompletePendingRead): the dialogue
    /// closing, and a position whose line is not prepared yet.
    /// </summary>
    private bool Ready()
    {
        if (!Active) return Wait("inactive");
        if (!Application.isFocused) return Wait("unfocused");
        if (Plugin.Instance?.Popups?.IsActive == true || Plugin.Instance?.Saves?.IsActive == true ||
            Plugin.Instance?.Menu?.IsSystemActive == true || Plugin.Instance?.Evidence?.IsActive == true ||
            Plugin.Instance?.History?.IsActive == true || Plugin.Instance?.Notices?.IsModalActive == true) return Wait("modal");
        if (UiAccess.NonexclusiveInputBlockReason(_view) is { } input) return Wait(input);
        if (!_main || _main.alpha <= 0 || !UiAccess.Shown(_textRoot.transform)) return Wait("text_hidden");
        if (_prepared == 0 || _preparedText.Length == 0) return Wait("testimony_empty");
        if (!(UiAccess.StaticValue("HotFix_Project.UIDialogBase", "<IsShowing>k__BackingField")
                ?? throw new InvalidOperationException("Missing dialogue state")).Unbox<bool>()) return Hold("dialogue_exiting");
        var info = Info();
        if (info.Pointer != _preparedInfo || Item(info) != _preparedItem || Index(info) != _preparedIndex) return Hold("testimony_not_current");
        if (_block is "dialogue_exiting" or "testimony_not_current") _block = string.Empty;
        return true;
    }

    /// <summary>
    /// Records a holding state like Wait, but the view stays ready.
    /// </summary>
    private bool Hold(string reason)
    {
        Wait(reason);
        return true;
    }

    /// <summary>
    /// Reads the testimony as it stands. The first read, a restore and a repeat give the line with
    /// its position and the testify button, the first read after the help. Otherwise a line not yet
    /// heard is read, and the button whenever it was asked for or its state changed.
    /// </summary>
    private void ReadCurrent()
    {
        var info = Info();
        var action = ActionState();
        // The prepared line is current only while it belongs to this position and is the one playing.
        var current = _playing == _prepared && _preparedInfo == info.Pointer && _preparedItem == Item(info) &&
            _preparedIndex == Index(info) && Visible(_body);
        if (current) _voiced = Plugin.Instance?.VoicedSubtitles?.DialogueVoice(_view, _effect);
        if (_repeat || _restore || !_introduced)
        {
            var line = !current ? Loc.Get("MissingStoryText") : _repeat ? Dialogue() : Line();
            Announce(StoryText.Join(new[] { _introduced ? string.Empty : Help(), line, Position(info), action }, "\n"),
                _repeat ? "REPEAT" : _restore ? "RESTORE" : "INTRO", _repeat);
            _introduced = true;
            if (current) _spoken = _prepared;
        }
        else
        {
            if (current && _spoken != _prepared)
            {
                Announce(Line(), "LINE", false);
                _spoken = _prepared;
            }
            if (_buttonRequested || action != _lastButton) Announce(action, "BUTTON", _manualButton);
        }
        _lastButton = action;
        ClearRequest();
        _pending = false;
    }

    /// <summary>
    /// An automatic line goes through the voiced-line mode.
    /// </summary>
    private string Line() => Plugin.Instance?.VoicedSubtitles?.Filter(_voiced, CurrentSpeaker(), Dialogue()) ?? Dialogue();

    /// <summary>
    /// A selection within the testimony is read; one elsewhere only when it takes the focus off the
    /// testify button.
    /// </summary>
    internal void OnSelectionChanged(EventSystem system) => Guard(() =>
    {
        if (!Active || !system) return;
        var selected = system.currentSelectedGameObject;
        if (!selected || !OutsideView(selected.transform) || _lastButton != ActionState()) _pending = true;
    });
}
