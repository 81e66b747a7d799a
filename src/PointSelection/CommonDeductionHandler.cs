using System;
using System.Collections.Generic;
using BasicFunction;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.Exploration;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.PointSelection;

/// <summary>
/// Reads the common-deduction screen: the deduction page with its choices and the description
/// pop-up that opens over it with its confirm and cancel buttons. The page's texts are read on
/// entry, then the choice the selection is on; the pop-up, while shown, is read whole. Brackets move
/// the selection over the page's choices.
/// </summary>
internal sealed partial class CommonDeductionHandler
{
    private const string PageScript = "LittleGameGongTongZhiRen_Manager";
    private const string PopupScript = "LittleGameGongTongZhiRen_PopupDescribe";

    internal static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
    {
        "Left", "Right", "Up", "Down", "Confirm", "Cancel",
        "FastForward", "OpenOrClosePage", "HintSystem",
        "HintSystemLB", "HintSystemRB", "Skip_Key"
    };

    /// <summary>
    /// The input hint objects carry key labels that the native hints read; their texts are not
    /// part of the screen's content.
    /// </summary>
    private static readonly HashSet<string> HintObjects = new(StringComparer.Ordinal)
    {
        "UILittleGameConfirmTipBtn", "UILittleGameCancelTipBtn"
    };

    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private BaseView? _page;
    private BaseView? _popup;
    private VirtualControllerManager? _controller;
    private Il2CppSystem.Action<string>? _tap;
    private string _snapshot = string.Empty;
    private string _wait = string.Empty;
    private int _traces;
    private int _browse;
    private bool _pending;
    private bool _manual;
    private bool _repeat;
    private bool _entered;
    private bool _stopped;
    private bool _hasSpeech;
    private bool _failed;

    internal CommonDeductionHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    internal bool IsActive => !_failed && (UiAccess.Active(_page) || UiAccess.Active(_popup));

    /// <summary>
    /// The screen holds the player while it is shown and no dialogue plays over it.
    /// </summary>
    internal bool IsModalActive => IsActive && Owner() is { } owner && UiAccess.Shown(owner.transform)
        && !PointSelectionHandler.DialogueShowing();

    /// <summary>
    /// The pop-up when it is shown, else the page.
    /// </summary>
    private BaseView? Owner() => UiAccess.Active(_popup) && UiAccess.Shown(_popup!.transform) ? _popup
        : UiAccess.Active(_page) ? _page : UiAccess.Active(_popup) ? _popup : null;

    private bool Owns(Transform node) =>
        _page && node.IsChildOf(_page!.transform) || _popup && node.IsChildOf(_popup!.transform);

    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        var script = UiAccess.Script(view);
        if (script == PageScript)
        {
            // Reset removes any earlier subscription before a new one is added, so taps never
            // reach the handler twice.
            Reset();
            _page = view;
        }
        else if (script == PopupScript)
        {
            _popup = view;
            _snapshot = string.Empty;
        }
        else
        {
            // Another view opening over the screen silences it, and a read is queued for when the
            // screen shows again.
            if (IsActive)
            {
                Suspend();
                _pending = true;
            }
            return;
        }
        Observe();
        _pending = true;
        Trace($"DEDUCTION_ENABLED script={script} owner={view.GetInstanceID()}");
    });

    private void Observe()
    {
        var controller = VirtualControllerManager.Ins
            ?? throw new InvalidOperationException("Missing common-deduction input controller");
        if (_controller?.Pointer == controller.Pointer) return;
        RemoveObserver();
        _controller = controller;
        // The controller raises game delegates, so the managed callback is converted; the same
        // instance is kept so Reset can unsubscribe it.
        _tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(OnNativeTap));
        _controller.EventCommonOperateTap += _tap;
    }

    private void OnNativeTap(string input) => Guard(() =>
    {
        if (!IsActive || !Inputs.Contains(input)) return;
        // A direction moves the selection, so its read answers the player and interrupts.
        _manual = input is "Left" or "Right" or "Up" or "Down";
        _stopped = false;
        _pending = true;
    });

    internal void OnStarted(BaseView view)
    {
        if (_page is not null && _page.Pointer == view.Pointer || _popup is not null && _popup.Pointer == view.Pointer)
            _pending = true;
    }

    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        // The page closing ends the session; the pop-up closing hands the page back; any other
        // view closing is an overlay going away.
        if (_page != null && _page.Pointer == view.Pointer) Reset();
        else if (_popup != null && _popup.Pointer == view.Pointer)
        {
            _popup = null;
            if (IsActive) OnModalClosed();
            else Reset();
        }
        else if (IsActive) OnModalClosed();
    });

    internal void OnTextChanged(TMP_Text text) => Guard(() =>
    {
        if (IsActive && text && Owns(text.transform)) _pending = true;
    });

    internal void OnTextVisibilityChanged(TMP_Text text) => OnTextChanged(text);

    internal void OnActiveChanged(GameObject target) => Guard(() =>
    {
        if (IsActive && target && (Owns(target.transform)
            || _page && _page!.transform.IsChildOf(target.transform)
            || _popup && _popup!.transform.IsChildOf(target.transform))) _pending = true;
    });

    internal void OnAlphaChanged(CanvasGroup group, float alpha) => Guard(() =>
    {
        if (!IsActive || !group || !Owns(group.transform)) return;
        // Only the page's own group fading out suspends speech; groups reaching full opacity
        // queue a read.
        if (alpha <= 0f && _page && group.gameObject.Pointer == _page!.gameObject.Pointer) Suspend();
        else if (alpha >= 1f) _pending = true;
    });

    internal void OnInteractableChanged(CanvasGroup group, bool value) => Guard(() =>
    {
        if (!IsActive || !group) return;
        if (!(_page && group.gameObject.Pointer == _page!.gameObject.Pointer
              || _popup && group.gameObject.Pointer == _popup!.gameObject.Pointer)) return;
        if (value) _pending = true;
        else Suspend();
    });

    /// <summary>
    /// A button of the screen becoming usable (the pop-up's confirm and cancel, a choice) queues
    /// a read, so the screen is read once the player can act on it.
    /// </summary>
    internal void OnButtonReady(Selectable selectable, bool value) => Guard(() =>
    {
        if (value && IsActive && selectable && Owns(selectable.transform)) _pending = true;
    });

    private bool Wait(string reason)
    {
        if (_wait != reason)
        {
            _wait = reason;
            Trace("DEDUCTION_WAIT reason=" + reason);
        }
        return false;
    }

    private bool Ready()
    {
        if (!IsActive) return Wait("inactive");
        if (!Application.isFocused) return Wait("unfocused");
        if (Owner() is not { } owner || !UiAccess.Shown(owner.transform)) return Wait("hidden");
        if (InvestigationAccess.CurrentGameBlockReason(owner) is { } block) return Wait(block);
        if (!UiAccess.HasInput(owner) && !UiAccess.HasNonexclusiveInput(owner)) return Wait("input_not_owned");
        if (PointSelectionHandler.DialogueShowing()) return Wait("dialogue");
        _wait = string.Empty;
        return true;
    }

    /// <summary>
    /// The shown texts of a view in hierarchy order, leaving out button captions (read with their
    /// buttons) and the input hint objects.
    /// </summary>
    private static List<string> Texts(BaseView view)
    {
        var texts = new List<string>();
        foreach (var text in view.GetComponentsInChildren<TMP_Text>(false))
        {
            if (text.GetComponentInParent<Selectable>() is { } owner && owner && owner.transform.IsChildOf(view.transform)) continue;
            if (Hint(text.transform, view.transform)) continue;
            var value = PointSelectionHandler.Visible(text);
            if (value.Length > 0) texts.Add(value);
        }
        return texts;
    }

    private static bool Hint(Transform node, Transform root)
    {
        for (var current = node; current && current.IsChildOf(root); current = current.parent!)
            if (HintObjects.Contains(current.gameObject.name)) return true;
        return false;
    }

    /// <summary>
    /// The view's usable buttons, top to bottom and then left to right as drawn.
    /// </summary>
    private static List<Selectable> Choices(BaseView view)
    {
        var choices = new List<Selectable>();
        foreach (var selectable in view.GetComponentsInChildren<Selectable>(false))
            if (selectable.IsActive() && selectable.IsInteractable() && UiAccess.Shown(selectable.transform)
                && !Hint(selectable.transform, view.transform))
                choices.Add(selectable);
        choices.Sort((a, b) =>
        {
            var first = UiAccess.RenderedCenter(a.transform);
            var second = UiAccess.RenderedCenter(b.transform);
            return first.y != second.y ? second.y.CompareTo(first.y) : first.x.CompareTo(second.x);
        });
        return choices;
    }

    private static string Caption(Selectable selectable)
    {
        var label = StoryText.Join(Array.ConvertAll(selectable.GetComponentsInChildren<TMP_Text>(false), PointSelectionHandler.Visible), " ");
        return label.Length > 0 ? label : Loc.Get("MissingControlLabel");
    }

    /// <summary>
    /// The choice the selection is on, or null when it is on none of the view's choices.
    /// </summary>
    private static Selectable? Selected(BaseView view, List<Selectable> choices)
    {
        var selected = EventSystem.current?.currentSelectedGameObject;
        if (!selected) return null;
        return choices.Find(choice => choice.gameObject.Pointer == selected!.Pointer);
    }

    /// <summary>
    /// Moves the selection to the previous or next usable choice of the shown view, wrapping.
    /// </summary>
    private bool Browse(BaseView owner, bool reverse)
    {
        var choices = Choices(owner);
        if (choices.Count == 0 || EventSystem.current is not { } system || !system)
        {
            _speech.Speak(Loc.Get("DeductionBrowseUnavailable"), true);
            return false;
        }
        var current = Selected(owner, choices);
        var index = ExplorationText.Next(current is null ? -1 : choices.IndexOf(current), choices.Count, reverse);
        system.SetSelectedGameObject(choices[index].gameObject);
        Plugin.Instance?.Cursor?.OnVirtualCommitted(owner, index.ToString());
        _manual = true;
        _stopped = false;
        return true;
    }

    internal void CompletePendingRead()
    {
        if (!_pending || _failed) return;
        Guard(() =>
        {
            _pending = false;
            if (!Ready() || _stopped)
            {
                _browse = 0;
                _repeat = _manual = false;
                return;
            }
            var owner = Owner()!;
            if (_browse != 0)
            {
                var reverse = _browse < 0;
                _browse = 0;
                if (!Browse(owner, reverse))
                {
                    _repeat = _manual = false;
                    return;
                }
            }
            var choices = Choices(owner);
            var selected = Selected(owner, choices);
            string body;
            if (_popup is not null && owner.Pointer == _popup.Pointer)
            {
                // The pop-up is read whole: its description, then its buttons with the one the
                // selection is on first.
                var buttons = new List<string>();
                if (selected is not null) buttons.Add(Caption(selected));
                foreach (var choice in choices)
                    if (choice != selected) buttons.Add(Caption(choice));
                body = StoryText.Join(new[]
                {
                    StoryText.Join(Texts(owner), "\n"), StoryText.Join(buttons, "\n"), Loc.Get("DeductionPopupHelp")
                }, "\n");
            }
            else
            {
                body = selected is not null ? Caption(selected) : Loc.Get("DeductionChoose");
                // The page's texts and help are read on entry and on repeat; later reads give the
                // choice the selection is on.
                if (!_entered || _repeat)
                    body = StoryText.Join(new[] { StoryText.Join(Texts(owner), "\n"), body, Loc.Get("DeductionHelp") }, "\n");
            }
            // The snapshot joins the view and the text, so an unchanged screen is not spoken again
            // when an unrelated event queues a read.
            var snapshot = $"{owner.GetInstanceID()}:{body}";
            if (_entered && !_repeat && !_manual && snapshot == _snapshot) return;
            _entered = true;
            _snapshot = snapshot;
            _hasSpeech = _speech.Speak(body, _manual || _repeat) || _hasSpeech;
            Trace($"DEDUCTION_READ owner={owner.GetInstanceID()} popup={owner == _popup} choices={choices.Count} manual={_manual} repeat={_repeat} length={body.Length}");
            _repeat = _manual = false;
        });
    }

    internal bool OnShortcut(bool repeat, bool stop, bool previous, bool next)
    {
        var handled = false;
        Guard(() =>
        {
            // Shortcuts count as handled only while the screen is ready; otherwise the keys go on
            // to other handlers.
            if (!(repeat || stop || previous || next) || !Ready()) return;
            handled = true;
            // A key the game itself uses for one of these inputs is swallowed without acting.
            if (UiAccess.KeyReserved(stop ? KeyCode.F7 : previous ? KeyCode.LeftBracket
                                         : next ? KeyCode.RightBracket : KeyCode.R, Inputs)) return;
            if (stop)
            {
                Suspend();
                _stopped = true;
                _speech.Stop();
                return;
            }
            _browse = previous ? -1 : next ? 1 : 0;
            _repeat = repeat;
            _stopped = false;
            _pending = true;
        });
        return handled;
    }

    internal void OnModalClosed() => Guard(() =>
    {
        if (!IsActive) return;
        _snapshot = string.Empty;
        _pending = true;
        _manual = _repeat = false;
    });

    internal void OnFocusChanged(bool focused)
    {
        if (!focused) Guard(Suspend);
        else OnModalClosed();
    }

    private void Suspend()
    {
        _pending = _manual = _repeat = false;
        _browse = 0;
        // Speech is stopped only if this handler spoke, so other handlers' speech is left alone.
        if (_hasSpeech) _speech.Stop();
        _hasSpeech = false;
    }

    private void RemoveObserver()
    {
        if (_controller != null && _tap != null)
            _controller.EventCommonOperateTap -= _tap;
        _controller = null;
        _tap = null;
    }

    internal void Reset()
    {
        Suspend();
        RemoveObserver();
        _page = _popup = null;
        _snapshot = _wait = string.Empty;
        _entered = _stopped = false;
    }

    private void Trace(string text)
    {
        // Diagnostic output is limited to 160 lines per handler instance.
        if (_diagnostics && _traces++ < 160) _log(text);
    }

    private void Guard(Action action)
    {
        if (_failed) return;
        try
        {
            action();
        }
        catch (Exception exception)
        {
            // The failure flag is set first, so Reset and every later Guard call do nothing
            // further, and the handler stays off.
            _failed = true;
            Reset();
            _log("DEDUCTION_DISABLED_AFTER_ERROR " + exception);
            _speech.Speak(Loc.Get("DeductionFailed"), false);
        }
    }
}
