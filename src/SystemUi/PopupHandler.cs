using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Lucky.Kmbj.Script;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;

namespace BelbeMex.SystemUi;

// The native system popup is a manager-owned modal view (NormalPop/ContinuePage)
// re-instanced with a title, body and up to three bottom buttons. BaseView gives no
// lifecycle callback, so the story loop polls for a change of the displayed
// identity; text, alpha, rect and selection patches mark the same page as dirty.
//
// Several pages may coexist: the quit confirmation sits over the save/load modal and
// ContinuePage stays in the hierarchy across a restart. Pages are keyed by BaseView
// instance while the native selection state supplies the fine-grained button snapshot.
internal sealed class PopupHandler
{
    /// <summary>
    /// Per-view read state. Content and Selection hold the last spoken body and button snapshot; an
    /// empty string forces the next read to speak it again.
    /// </summary>
    private sealed class Page
    {
        internal readonly BaseView View;
        internal bool Dirty = true;
        internal bool Automatic = true;
        internal string Content = string.Empty;
        internal string Selection = string.Empty;
        internal Page(BaseView view) { View = view; }
    }

    /// <summary>
    /// Keyed by GetInstanceID, so re-enabling the same view reuses its entry. Top() relies on
    /// enumeration order to pick the newest active page; an ordered dictionary keeps that order
    /// when pages are removed.
    /// </summary>
    private readonly OrderedDictionary<int, Page> _pages = new();
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private bool _pending;
    private bool _selecting;
    private bool _failed;
    private int _traceCount;

    internal PopupHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    internal bool IsActive => Top() is not null;

    // Prefer the active continue page, then fall back to the newest active pop.
    private Page Top() =>
        _pages.Values.LastOrDefault(page => UiAccess.Active(page.View) && UiAccess.Script(page.View) == "ContinuePage") ??
        _pages.Values.LastOrDefault(page => UiAccess.Active(page.View));

    /// <summary>
    /// Only NormalPop and ContinuePage are tracked; every other BaseView is ignored. A repeated
    /// enable keeps the existing Page and its last snapshots.
    /// </summary>
    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        var script = UiAccess.Script(view);
        if (script is not ("NormalPop" or "ContinuePage"))
        {
            return;
        }

        if (!_pages.ContainsKey(view.GetInstanceID()))
        {
            _pages.Add(view.GetInstanceID(), new Page(view));
        }
        Schedule(_pages[view.GetInstanceID()], automatic: true);
    });

    /// <summary>
    /// An unknown view returns early, so disabling unrelated views never triggers a re-read.
    /// </summary>
    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        if (!_pages.Remove(view.GetInstanceID()))
        {
            return;
        }

        // Revisit the remaining page so the native current button is read.
        var remaining = Top();
        if (remaining is not null)
        {
            // Clearing Selection makes the uncovered page announce its current button even if that
            // button was spoken before it was covered.
            remaining.Selection = string.Empty;
            Schedule(remaining, automatic: true);
        }
    });

    internal void OnTextChanged(Component text) => Guard(() =>
    {
        if (!text)
        {
            return;
        }
        foreach (var page in _pages.Values)
        {
            if (text.transform.IsChildOf(page.View.transform))
            {
                Schedule(page, automatic: true);
                return;
            }
        }
    });

    internal void OnRectChanged(RectTransform rect) => Guard(() =>
    {
        foreach (var page in _pages.Values)
        {
            // Matched by native pointer, because the wrapper objects for the same RectTransform
            // may differ between calls.
            var binding = UiAccess.Binding<RectTransform>(page.View, "popRect");
            if (binding?.Pointer == rect.Pointer)
            {
                Schedule(page, automatic: true);
                return;
            }
        }
    });

    // ContinuePage fades through a shared CanvasGroup while its root object remains
    // active, so an alpha tween must schedule its owning fixed page.
    internal void OnAlphaChanged(CanvasGroup group) => Guard(() =>
    {
        // There is no early return here, so every page sharing the CanvasGroup in either direction
        // is marked dirty.
        foreach (var page in _pages.Values)
        {
            if (group.transform.IsChildOf(page.View.transform) || page.View.transform.IsChildOf(group.transform))
            {
                Schedule(page, automatic: true);
            }
        }
    });

    internal void OnSelectionChanged(EventSystem system) => Guard(() =>
    {
        var page = Top();
        var selected = system.currentSelectedGameObject;
        // Ignore focus changes outside the popup's own buttons.
        if (page is null || !selected || !Buttons(page).Any(button => button.gameObject.Pointer == selected.Pointer))
        {
            return;
        }

        // Focus moved by Advance's own Select() arrives with _selecting set, which makes that read
        // automatic (queued, not interrupting). A user's move interrupts instead.
        Schedule(page, _selecting);
    });

    /// <summary>
    /// A ContinuePage exposes only backBtn. Hidden, disabled and non-interactable buttons are
    /// dropped, so the list may be empty.
    /// </summary>
    private static List<Button> Buttons(Page page) => (UiAccess.Script(page.View) == "ContinuePage" ? new[] { "backBtn" } : new[] { "MideBtn", "LeftBtn", "RightBtn" })
        .Select(name => UiAccess.Binding<Button>(page.View, name))
        .Where(button => button && button.isActiveAndEnabled && button.IsInteractable())
        .Select(button => button!)
        .ToList();

    private void Schedule(Page page, bool automatic)
    {
        page.Dirty = true;
        page.Automatic = automatic;
        _pending = true;
    }

    /// <summary>
    /// Patches only set flags; this is the single place that speaks, which collapses a burst of
    /// callbacks into one read.
    /// </summary>
    internal void CompletePendingRead() { if (_pending) Guard(Advance); }

    internal bool OnShortcut(bool repeat, bool stop)
    {
        var handled = false;
        Guard(() =>
        {
            var page = Top();
            if (page is null || !Application.isFocused || !(repeat || stop))
            {
                return;
            }

            handled = true;
            if (stop)
            {
                // Stop clears every page's dirty flag, so nothing queued is spoken after speech is
                // cut.
                _pending = false;
                foreach (var item in _pages.Values)
                {
                    item.Dirty = false;
                }
                _speech.Stop();
                return;
            }

            // A key press is an explicit request; keep the native focus and
            // re-announce the page.
            page.Content = page.Selection = string.Empty;
            // Stop comes before the read so the repeat is not queued behind old speech.
            _speech.Stop();
            Schedule(page, automatic: true);
            CompletePendingRead();
        });
        return handled;
    }

    internal void OnFocusChanged(bool focused) => Guard(() =>
    {
        // Never let a game inactive period flush stale Tolk text.
        if (!focused)
        {
            _pending = false;
            if (IsActive)
            {
                _speech.Stop();
            }
        }
        else if (Top() is { } page)
        {
            // Force a fresh snapshot on focus return while preserving the native
            // selected Button.
            page.Content = page.Selection = string.Empty;
            Schedule(page, automatic: true);
        }
    });

    internal void Reset()
    {
        _pages.Clear();
        _pending = _selecting = false;
    }

    // Diagnostic tracing is capped so repeated UI callbacks cannot flood the log.
    private void Trace(string text)
    {
        // The counter keeps growing after the cap, so at most 96 lines are logged per handler
        // lifetime.
        if (_diagnostics && _traceCount++ < 96)
        {
            _log(text);
        }
    }

    /// <summary>
    /// After the first exception the handler stays disabled permanently; Reset drops all pages so
    /// nothing stale is read later.
    /// </summary>
    private void Guard(Action action)
    {
        if (_failed)
        {
            return;
        }
        try
        {
            action();
        }
        catch (Exception exception)
        {
            _failed = true;
            Reset();
            _log($"POPUP_DISABLED_AFTER_ERROR {exception}");
            _speech.Speak(Loc.Get("PopupFailed"), interrupt: false);
        }
    }

    private void Advance()
    {
        _pending = false;
        var page = Top();
        // The dirty flag is cleared only after these checks pass, so a read skipped while
        // unfocused or hidden stays pending for a later call.
        if (page is null || !page.Dirty || !Application.isFocused || !UiAccess.Shown(page.View.transform))
        {
            return;
        }
        page.Dirty = false;

        var buttons = Buttons(page);
        if (buttons.Count == 0)
        {
            // A popup with no usable button is skipped entirely, body included.
            return;
        }

        var content = StoryText.Join(new[] { UiAccess.Label(page.View, "titleText"), UiAccess.Label(page.View, "contentText") }, "\n");
        var selected = EventSystem.current?.currentSelectedGameObject;
        var button = buttons.FirstOrDefault(button => selected && button.gameObject.Pointer == selected!.Pointer);
        // Preserve native page/layout state (never call BaseView.SetPopSelect) but
        // repair an empty or stale focus on an active game button.
        if (!button)
        {
            button = buttons[0];
            // _selecting is reset in finally so an exception from Select cannot leave later user
            // focus changes treated as automatic.
            _selecting = true;
            try { button.Select(); }
            finally { _selecting = false; }
        }

        // ContinuePage supplies its interaction text in btnText.
        var label = UiAccess.Script(page.View) == "ContinuePage"
            ? UiAccess.Label(page.View, "btnText")
            : UiAccess.ButtonText(button);
        if (label.Length == 0)
        {
            label = Loc.Get("MissingControlLabel");
        }
        // The instance id is part of the snapshot, so two buttons with the same label are still
        // told apart.
        var snapshot = button.GetInstanceID() + ":" + label;

        // This is computed before Content is updated, so a changed body counts as automatic.
        var automatic = page.Automatic || page.Content != content || page.Selection.Length == 0;
        if (page.Content != content)
        {
            page.Content = content;
            if (content.Length > 0)
            {
                // The body is queued without interrupting, so the button label that follows is
                // spoken after it.
                _speech.Speak(StoryText.Paragraphs(content), interrupt: false);
            }

            // Any new body requires a subsequent button announcement even when
            // the resident button remains selected.
            page.Selection = string.Empty;
        }
        if (page.Selection == snapshot)
        {
            return;
        }

        page.Selection = snapshot;
        Trace($"POPUP_READ script={UiAccess.Script(page.View)} owner={page.View.GetInstanceID()} selected={button.GetInstanceID()} automatic={automatic} content_length={content.Length} label_length={label.Length}");
        // Automatic reads are queued; explicit focus moves interrupt the current speech.
        _speech.Speak(label, interrupt: !automatic);
    }
}
