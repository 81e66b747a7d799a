using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BelbeMex.Exploration;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelbeMex.Hint;

/// <summary>The committed table and the right panel stay mounted under the answer cover; observe both without enabling either one.</summary>
internal sealed class HintHandler
{
    /// <summary>
    /// Input names passed to UiAccess.KeyReserved when a shortcut key is checked.
    /// </summary>
    static readonly HashSet<string> Inputs = new(StringComparer.Ordinal) { "Cancel", "Confirm", "Up", "Down" };
    readonly TolkSpeech _speech;
    readonly Action<string> _log;
    readonly bool _diagnostics;
    BaseView _page;
    UI.MixedScroll _left, _right;
    Button _cover;
    CanvasGroup _answer;
    /// <summary>
    /// _stopped holds back reads after a stop shortcut. _hasSpeech records that this handler
    /// started speech. _failed is set only by Guard and never cleared.
    /// </summary>
    bool _leftReady, _rightReady, _pending, _repeat, _stopped, _hasSpeech, _failed;
    int _traceCount;
    /// <summary>
    /// Last spoken text for each side; a part is spoken again only when it differs from its
    /// snapshot, or on a repeat.
    /// </summary>
    string _leftSnapshot = string.Empty, _rightSnapshot = string.Empty;

    internal HintHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech; _log = log; _diagnostics = diagnostics;
    }

    /// <summary>
    /// Reading needs window focus and a page that is active, shown and has input.
    /// </summary>
    bool Ready => Application.isFocused && _page.Active() && _page.transform.Shown() && _page.HasInput();
    /// <summary>
    /// The answer counts as visible only when the cover object is inactive and the answer group is
    /// fully opaque and shown.
    /// </summary>
    bool AnswerVisible => _cover && !_cover.gameObject.activeSelf && _answer && _answer.alpha >= 1 && _answer.transform.Shown();

    internal void OnEnabled(BaseView view)
    {
        if (view.Script() != "HintSystem.HintContentPage") return;
        Guard(() =>
        {
            Reset();
            _page = view;
            // A missing binding throws, so Guard disables the handler instead of leaving it half
            // set up.
            _left = view.Binding<UI.MixedScroll>("leftScroll") ?? throw new InvalidOperationException("Missing hint scroll");
            _right = view.Binding<UI.MixedScroll>("rightScroll") ?? throw new InvalidOperationException("Missing answer scroll");
            _cover = view.Binding<Button>("answerCover") ?? throw new InvalidOperationException("Missing answer cover");
            _answer = view.Binding<CanvasGroup>("answerGroup") ?? throw new InvalidOperationException("Missing answer group");
            _pending = true;
        });
    }

    internal void OnDisabled(BaseView view)
    {
        if (ReferenceEquals(_page, view)) Guard(Reset);
    }

    internal void OnScrollData(UI.MixedScroll scroll)
    {
        // Ready flags stay set until Reset, so each side is read only after its scroll has
        // received data once.
        if (ReferenceEquals(_left, scroll)) { _leftReady = true; _pending = true; }
        if (ReferenceEquals(_right, scroll)) { _rightReady = true; _pending = true; }
    }

    internal void OnTextChanged(TMP_Text text)
    {
        if (_page && text) Guard(() => { if (text.transform.IsChildOf(_page.transform)) _pending = true; });
    }

    internal void OnActiveChanged(GameObject obj)
    {
        if (!_page || !obj) return;
        Guard(() =>
        {
            if (!obj.transform.IsChildOf(_page.transform)) return;
            _pending = true;
            // Hiding the cover clears a stop, so revealing the answer is read even after the stop
            // shortcut.
            if (ReferenceEquals(_cover?.gameObject, obj) && !obj.activeSelf) _stopped = false;
        });
    }

    internal void OnImageChanged(Image image)
    {
        if (_page && _right && image && image.transform.IsChildOf(_right.transform))
            Guard(() => { if (AnswerVisible) _pending = true; });
    }

    internal void OnAlphaChanged(CanvasGroup group, float value)
    {
        if (ReferenceEquals(_answer, group) && value >= 1)
            Guard(() => { if (AnswerVisible) _pending = true; });
    }

    string Content(string field, string heading)
    {
        // Each member of the page's backing field becomes one line. On the right side, each line
        // is offered to the diagram reader, and the original line is kept when the reader returns
        // null.
        var lines = (BelbeMex.SystemUi.UiAccess.Value(_page, field) ?? throw new InvalidOperationException("Missing committed hint content"))
            .Members().Select(value => value.ToString()).ToArray();
        if (field == "<RightConfigs>k__BackingField" && AnswerVisible && _rightReady && _right)
            lines = lines.Select(value => HintAnswerDiagramAccess.Read(_page, _right, AnswerVisible, _rightReady, value, _log) ?? value).ToArray();
        return ExplorationText.Body(_page.Label(heading), lines, Loc.Get("ImagesNotRead"));
    }

    internal void CompletePendingRead()
    {
        if (!_pending || _failed) return;
        Guard(() =>
        {
            _pending = false;
            // An unready or stopped page drops the request, including any pending repeat.
            if (!Ready || _stopped) { _repeat = false; return; }
            var parts = new List<string>();
            if (_leftReady)
            {
                var left = Content("<LeftConfigs>k__BackingField", "leftTitleText");
                if (_repeat || left != _leftSnapshot)
                {
                    parts.Add(left);
                    _leftSnapshot = left;
                    // While the answer is hidden, the page's answer warning follows the left
                    // content.
                    if (!AnswerVisible) parts.Add(StoryText.Paragraphs(_page.Label("answerWarning")));
                }
            }
            if (AnswerVisible && _rightReady)
            {
                var right = Content("<RightConfigs>k__BackingField", "rightTitleText");
                if (_repeat || right != _rightSnapshot)
                {
                    parts.Add(right);
                    _rightSnapshot = right;
                }
            }
            var text = StoryText.Join(parts, "\n");
            // A repeat that finds nothing to say still speaks a missing-text message.
            if (text.Length == 0 && _repeat) text = Loc.Get("MissingHintText");
            if (text.Length > 0)
            {
                // Or-ing keeps _hasSpeech true once any call reports speech; only Suspend clears
                // it.
                _hasSpeech = _speech.Speak(text, _repeat) || _hasSpeech;
                // Diagnostic traces are capped at 120 per handler.
                if (_diagnostics && _traceCount++ < 120)
                    _log($"HINT_READ owner={_page.GetInstanceID()} answer_visible={AnswerVisible} repeat={_repeat} length={text.Length}");
            }
            _repeat = false;
        });
    }

    internal bool OnShortcut(bool repeat, bool stop)
    {
        var handled = false;
        Guard(() =>
        {
            // After this point the shortcut counts as handled, even when the key is reserved and
            // nothing else happens.
            if ((!repeat && !stop) || !Ready) return;
            handled = true;
            if (UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.R, Inputs)) return;
            if (stop)
            {
                Suspend();
                _stopped = true;
                _speech.Stop();
            }
            else
            {
                _stopped = false;
                // Forces CompletePendingRead to speak both parts whether or not they changed.
                _repeat = _pending = true;
                CompletePendingRead();
            }
        });
        return handled;
    }

    internal void OnModalClosed()
    {
        if (_page)
        {
            // Emptying the snapshots makes the next read speak everything again.
            _leftSnapshot = _rightSnapshot = string.Empty;
            _pending = true;
        }
    }

    internal void OnFocusChanged(bool focused)
    {
        if (!focused) Guard(Suspend);
        else OnModalClosed();
    }

    void Suspend()
    {
        _pending = _repeat = false;
        // Stops speech only if this handler started it, so other speech is left alone.
        if (_hasSpeech) _speech.Stop();
        _hasSpeech = false;
    }

    internal void Reset()
    {
        Suspend();
        _page = null;
        _left = _right = null;
        _cover = null;
        _answer = null;
        _leftSnapshot = _rightSnapshot = string.Empty;
        // Reset leaves _failed untouched, so a disabled handler stays disabled.
        _leftReady = _rightReady = _stopped = false;
    }

    void Guard(Action action)
    {
        if (_failed) return;
        try { action(); }
        catch (Exception exception)
        {
            _failed = true;
            Reset();
            _log("HINT_DISABLED_AFTER_ERROR " + exception);
            _speech.Speak(Loc.Get("HintFailed"), false);
        }
    }
}
