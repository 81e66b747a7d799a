using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.Investigation;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Debate;

internal sealed partial class DebateHandler
{
    /// <summary>
    /// The dialogue can be read while it is active, the window has focus, nothing modal or loading
    /// covers it, the view may take input in this frame, and its main group shows.
    /// </summary>
    private bool Ready()
    {
        if (!Active) return Wait("inactive");
        if (!Application.isFocused) return Wait("unfocused");
        if (Modal) return Wait("modal");
        if (Loading()) return Wait("loading");
        if (UiAccess.NonexclusiveInputBlockReason(_view!) is { } input) return Wait(input);
        if (!_main || _main!.alpha <= 0 || !UiAccess.Shown(_main.transform)) return Wait("main_hidden");
        _wait = string.Empty;
        return true;
    }

    /// <summary>
    /// The titles can be read while their interlude is active and still the current temporary UI
    /// with the same model, the window has focus, nothing modal or loading covers it, and no
    /// exclusive listener or blocked frame holds input.
    /// </summary>
    private bool TitleReady()
    {
        if (!UiAccess.Active(_interlude)) return TitleWait("inactive");
        if (_interlude!.viewModel?.Pointer != _interludeModel ||
            UiAccess.StaticValue("HotFix_Project.UITemporaryManager", "interlude")?.Pointer != _interludeModel) return TitleWait("not_current");
        if (!Application.isFocused) return TitleWait("unfocused");
        if (Modal) return TitleWait("modal");
        if (Loading()) return TitleWait("loading");
        var input = UiAccess.NonexclusiveInputBlockReason(_interlude);
        if (input is "exclusive_listener_visible" or "nonexclusive_frame_blocked") return TitleWait(input);
        _titleBlock = null;
        return true;
    }

    /// <summary>
    /// Logs a title block only when its reason changes and returns false.
    /// </summary>
    private bool TitleWait(string reason)
    {
        if (_titleBlock != reason)
        {
            _titleBlock = reason;
            Trace("DEBATE_TITLE_WAIT reason=" + reason);
        }
        return false;
    }

    /// <summary>
    /// The timed options of the current line: the model's option buttons that show under the
    /// option base and can be chosen. None while the line has no data.
    /// </summary>
    private List<Button> Options(Il2CppSystem.Object info)
    {
        if (Data(info) == IntPtr.Zero || !_options || !_options!.activeInHierarchy || !UiAccess.Shown(_options.transform))
            return [];
        return UiAccess.Members(UiAccess.Value(_view!, "optionButtons")).Select(item => item.TryCast<Button>())
            .Where(button => button && button!.isActiveAndEnabled && button.IsInteractable() && button.transform.IsChildOf(_options.transform))
            .Select(button => button!).ToList();
    }

    /// <summary>
    /// The label of the option that is selected: the focused one, else the one at the model's
    /// current option index. Empty when neither is among the options.
    /// </summary>
    private string Choice(List<Button> options)
    {
        var selected = EventSystem.current ? EventSystem.current!.currentSelectedGameObject : null;
        var option = options.FirstOrDefault(button => selected && button.gameObject.Pointer == selected!.Pointer);
        if (!option)
        {
            var index = InvestigationAccess.Int(_view!.viewModel, "currentOptionButtonSort");
            option = index >= 0 && index < options.Count ? options[index] : null;
        }
        return option ? UiAccess.ButtonText(option!) : string.Empty;
    }

    /// <summary>
    /// A title cue's text once every part with text is drawn as it reads now and is visible; parts
    /// are joined with the cue's separator. A cue with a source must show the model's source text.
    /// Empty while anything is not ready.
    /// </summary>
    private string TitleText(TitleCue title)
    {
        var parts = new List<string>();
        foreach (var part in title.Parts)
        {
            var text = StoryText.Clean(part.Text.text);
            if (text.Length == 0) continue;
            if (part.Mesh != text || !Visible(part.Text)) return string.Empty;
            parts.Add(text);
        }
        var value = string.Join(title.Separator, parts);
        if (title.Source.Length > 0 && value != StoryText.Clean(UiAccess.Value(_interlude!, title.Source)?.ToString()))
            return string.Empty;
        return value;
    }

    /// <summary>
    /// The game moves the selection between the timed options; a move onto one of them is read.
    /// </summary>
    internal void OnSelectionChanged(EventSystem system) =>
        Guard(() =>
        {
            var selected = system ? system.currentSelectedGameObject : null;
            if (Active && selected && _options && selected!.transform.IsChildOf(_options!.transform))
            {
                _pending = true;
            }
        });
}
