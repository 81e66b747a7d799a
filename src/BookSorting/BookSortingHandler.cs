/*
 * Tracks one book sorting mini-game view and turns game events into deferred read requests for
 * speech output. The lifecycle hooks (enable, start, disable, active, alpha, interactable and
 * image changes), native taps, focus changes and shortcuts mostly just set _pending through
 * Request. CompletePendingRead later consumes that flag and performs the read. OnEnabled binds the
 * view, caches its area, result image, canvas group and controller, and subscribes tap and event
 * listeners that ResetPage removes again. Every entry point runs through Guard, which on any
 * exception marks the handler failed, resets it and ignores all later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Investigation;
using BasicFunction;
using UnityEngine;
using UnityEngine.UI;

namespace BelbeMex.BookSorting;

internal sealed partial class BookSortingHandler
{
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private readonly BookInkFeedback _ink;
    private readonly BookCompletionFeedback _completion;
    private BaseView _view;
    /// <summary>
    /// Pointer of the bound view's model; a re-enable counts as the same page only when both the
    /// view pointer and this pointer match.
    /// </summary>
    private IntPtr _model;
    private IntPtr _lastCarried;
    private RectTransform _area;
    private CanvasGroup _group;
    private Image _success;
    private VirtualControllerManager _controller;
    /// <summary>
    /// Kept after conversion so that ResetPage can unsubscribe the same delegate instance from the
    /// controller.
    /// </summary>
    private Il2CppSystem.Action<string> _tap;
    private EventManager _events;
    /// <summary>
    /// Held apart from _events because ResetPage keeps the PauseGame listener when completion
    /// feedback is preserved, while _events is always cleared.
    /// </summary>
    private EventManager _completionEvents;
    private Il2CppSystem.Action<EventParam> _modeChanged;
    private Il2CppSystem.Action<EventParam> _completionPaused;
    /// <summary>
    /// Null until first checked; the ??= in OnEnabled runs each verification at most once per
    /// handler, because ResetPage leaves these two fields untouched.
    /// </summary>
    private bool? _artVerified;
    private bool? _inkVerified;
    /// <summary>
    /// _pending marks a read waiting for CompletePendingRead; _manual, _repeat, _overview and
    /// _restore describe that request and are cleared together by ClearRequest.
    /// </summary>
    private bool _inkNotice, _pending, _manual, _repeat, _overview, _entered;
    private bool _restore, _stopped, _movingObserved, _successSpoken, _frameRetry;
    private bool _hasSpeech, _failed;
    /// <summary>
    /// Counts Trace calls so that at most 180 diagnostic messages are logged.
    /// </summary>
    private int _traces;
    /// <summary>
    /// Last traced wait reason, so repeated waits for the same reason are logged once.
    /// </summary>
    private string _snapshot = string.Empty, _wait = string.Empty;

    internal BookSortingHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
        _ink = new BookInkFeedback(log, diagnostics);
        _completion = new BookCompletionFeedback(log, diagnostics);
    }

    /// <summary>
    /// True only while Guard has recorded no failure and UiAccess reports the bound view active.
    /// </summary>
    private bool Active => !_failed && SystemUi.UiAccess.Active(_view);

    internal void OnEnabled(BaseView view) => Guard(delegate
    {
        // Only the book sorting manager's view is bound; any other enabled view just queues a read
        // while the bound page is active.
        if (SystemUi.UiAccess.Script(view) == "MiniGames.LittleGame_BooksSorting_Mananger")
        {
            // The same view with the same model is a re-enable of the current page, so only a read
            // is queued; otherwise the old binding is torn down before rebinding. A missing area,
            // result image, group, controller or event manager throws, which Guard turns into a
            // lasting failure.
            if (_view is { } current && current.Pointer == view.Pointer && _model == view.viewModel?.Pointer) Request();
            else { Reset(); _view = view; _model = view.viewModel?.Pointer ?? IntPtr.Zero; _area = SystemUi.UiAccess.Value(view, "booksAreaRt")?.TryCast<RectTransform>() ?? throw new InvalidOperationException("Missing book sorting area"); _success = SystemUi.UiAccess.Value(view, "successMask")?.TryCast<Image>() ?? throw new InvalidOperationException("Missing book sorting result image");
                _group = view.GetComponent<CanvasGroup>() ?? throw new InvalidOperationException("Missing book sorting display group");
                _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing book sorting input controller"); _tap = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(OnNativeTap)); _controller.EventCommonOperateTap += _tap;
                _events = EventManager.Ins ?? throw new InvalidOperationException("Missing book sorting event manager");
                // Mode changes queue a read only while the page is active.
                _modeChanged = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(new Action<EventParam>(modeEvent => { if (Active) Request(); }));
                _events.AddListener("MiniGameWorkModeChanged", _modeChanged);
                _completionEvents = _events;
                // A PauseGame event stops the completion sound whatever the page state.
                _completionPaused = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(new Action<EventParam>(completionEvent => StopCompletionSound()));
                _completionEvents.AddListener("PauseGame", _completionPaused);
                _artVerified ??= VerifyArtwork(); _inkVerified ??= BookInkMap.Verify(BepInEx.Paths.GameRootPath, _log); Request(); Trace($"BOOK_SORTING_ENABLED owner={view.GetInstanceID()}"); } }
        else if (Active) Request();
    });

    internal void OnStarted(BaseView view) => Guard(delegate
    {
        // Queues a read when the started view is the bound view or, while active, any view inside
        // the books area.
        if (_view is { } current && current.Pointer == view.Pointer || Active && view.transform.IsChildOf(_area)) Request();
    });

    internal void OnDisabled(BaseView view) => Guard(delegate
    {
        // Disabling the bound view tears down the page and keeps completion feedback only if
        // success has already been spoken.
        if (_view is { } current && current.Pointer == view.Pointer) ResetPage(_successSpoken);
        else if (Active) Request();
    });

    internal void OnActiveChanged(GameObject target) => Guard(delegate
    {
        // Relevant objects are anything in the books area, the success image, or an ancestor of
        // the bound view.
        if (Active && target && (target.transform.IsChildOf(_area) || target.Pointer == _success?.gameObject.Pointer || _view!.transform.IsChildOf(target.transform))) Request();
    });

    internal void OnAlphaChanged(CanvasGroup group, float alpha) => Guard(() =>
    {
        // Alpha values strictly between 0 and 1 are ignored, so fades only act at their ends: 0
        // hides, 1 or more shows.
        if (!Active || !group || !_view!.transform.IsChildOf(group.transform) || alpha is > 0f and < 1f) return;
        // After success has been spoken, a fade-out only clears ink feedback; before that it
        // suspends all output.
        if (alpha <= 0f) { if (_successSpoken) _ink.Clear(); else Suspend(); } else Request();
    });

    internal void OnInteractableChanged(CanvasGroup group, bool value) => Guard(delegate
    {
        if (Active && group && _view!.transform.IsChildOf(group.transform) && value) Request();
    });

    internal void OnImageChanged(Image image) => Guard(delegate
    {
        // The success image counts only while success is unspoken and its alpha is above zero; any
        // image directly under the books area counts as a book change.
        if (Active && image && (image.Pointer == _success?.Pointer && !_successSpoken && image.color.a > 0f || image.transform.parent?.Pointer == _area?.Pointer)) Request();
    });

    private void OnNativeTap(string input) => Guard(delegate
    {
        // Only the Left, Right, Confirm and Cancel taps count, and only while the game window has
        // focus.
        if (!Active || !Application.isFocused || input != "Left" && input != "Right" && input != "Confirm" && input != "Cancel") return;
        if (!Ready()) return;
        // A tap lifts an F7 stop and marks the read as manual.
        _stopped = false;
        _manual = true; Request();
    });

    private void Request()
    {
        // Only flags are set here; the read happens later in CompletePendingRead, so several
        // events before it collapse into one read.
        _pending = true;
        _frameRetry = false;
    }

    private bool Wait(string reason)
    {
        // Waiting after the page has been entered marks a restore, except when the reason is a
        // blocked nonexclusive frame.
        if (_entered && reason != "nonexclusive_frame_blocked") _restore = true;
        if (_wait != reason)
        {
            _wait = reason;
            Trace("BOOK_SORTING_WAIT reason=" + reason);
        }
        // Always returns false, so a readiness check can end with return Wait(reason).
        return false;
    }

    /// <summary>
    /// Game input names passed to KeyReserved only when checking R; F6 and F7 are checked with no
    /// input set.
    /// </summary>
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
    {
        "Left", "Right", "Up", "Down", "Confirm", "Cancel", "OpenOrClosePage", "FastForward",
        "Skip_Key", "Skip_LB", "Skip_RB", "SkipPageConfirm", "HintSystem", "HintSystemLB", "HintSystemRB"
    };

    /// <summary>
    /// An image counts as visible only when it is active and enabled, has an override sprite, has
    /// own and inherited alpha above zero, and UiAccess reports its transform shown.
    /// </summary>
    private static bool Visible(Image image) => image && image.isActiveAndEnabled && image.overrideSprite && image.color.a > 0f && image.canvasRenderer.GetInheritedAlpha() > 0f && SystemUi.UiAccess.Shown(image.transform);

    /// <summary>
    /// A book without an art key gets a generic localized name; otherwise the key is the art key
    /// followed by Name.
    /// </summary>
    private static string Name(Book book) => book.Art is null ? Loc.Get("BookSortingUnknownBook") : Loc.Get(book.Art + "Name");
    private static string ItemAt(Book book) => Name(book);
    private static bool Reserved(KeyCode key) => SystemUi.UiAccess.KeyReserved(key, key is KeyCode.R ? Inputs : null);

    private bool VerifyArtwork()
    {
        // Hashes this bundle with SHA-256 and compares the uppercase hex digest with a fixed
        // value.
        string path = Path.Combine(BepInEx.Paths.GameRootPath, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_ui_小游戏.bundle");
        // A missing file returns false without logging; only a digest mismatch is logged.
        if (!File.Exists(path))
            return false;

        using FileStream stream = File.OpenRead(path);
        using SHA256 hasher = SHA256.Create();
        bool verified = Convert.ToHexString(hasher.ComputeHash(stream)) == "5BB6B953425CF3B8C7CA19A8B3854AA6D6CAC141E45BDEA2B7F9B4A770850E1C";
        if (!verified)
            _log("BOOK_SORTING_ARTWORK_SOURCE_MISMATCH");
        return verified;
    }

    internal void CompletePendingRead()
    {
        // Does nothing unless a request is pending and the handler has not failed.
        if (!_pending || _failed)
            return;

        // An entered page interrupts completion feedback for input; otherwise the completion sound
        // is stopped before the page is read.
        Guard(() => { if (_entered) _completion.InterruptForInput(true); else StopCompletionSound(); ReadPage(new ItemFocusPolicy(false), PendingFocusReason(), true, false); });
    }

    /// <summary>
    /// Expected states: the carried book has curBookState 2 and a hidden outline, the focused one 1
    /// with its outline shown, and all others 0 with a hidden outline. With focus A and carried B:
    /// A=1 outlined, B=2 and C=0 unoutlined. If one book is both, carried wins. An empty list
    /// matches.
    /// </summary>
    private static bool SelectionMatches(List<Book> books, Book? focus, Book? carried)
    {
        foreach (Book book in books)
        {
            bool isCarried = book.Model.Pointer == carried?.Model.Pointer, highlighted = book.Model.Pointer == focus?.Model.Pointer;
            if (Investigation.InvestigationAccess.Int(book.Model, "curBookState") != (isCarried ? 2 : highlighted ? 1 : 0) || book.Outline.activeSelf != (!isCarried && highlighted))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Returns true only when a shortcut was accepted and is not reserved by the game; stop takes
    /// precedence over overview, and overview over repeat.
    /// </summary>
    internal bool OnShortcut(bool repeat, bool overview, bool stop)
    {
        bool handled = false;
        Guard(() =>
        {
            if (!(repeat || overview || stop) || !Ready())
                return;

            KeyCode shortcut = stop ? KeyCode.F7 : overview ? KeyCode.F6 : KeyCode.R;
            if (Reserved(shortcut))
            {
                Trace($"BOOK_SORTING_SHORTCUT_RESERVED key={shortcut}");
                return;
            }

            handled = true;
            Trace($"BOOK_SORTING_SHORTCUT key={shortcut}");
            // F7 stops all feedback and speech and sets _stopped, which a later tap or an R or F6
            // shortcut clears.
            if (stop)
            {
                _completion.Stop();
                _ink.Clear();
                _pending = false;
                ClearRequest();
                _stopped = true;
                _speech.Stop();
                _hasSpeech = false;
            }
            else
            {
                _stopped = false;
                _repeat = repeat;
                _overview = overview;
                Request();
            }
        });
        return handled;
    }

    internal void OnFocusChanged(bool focused) => Guard(() =>
    {
        if (!focused)
            Suspend();
        else if (Active)
            Request();
    });

    /// <summary>
    /// _hasSpeech stays true once any Speak call succeeds, so Suspend knows to stop speech.
    /// </summary>
    private void Say(string text, bool manual) => _hasSpeech = _speech.Speak(text, manual) || _hasSpeech;

    private void ClearRequest() => _manual = _repeat = _overview = _restore = false;

    private void Suspend()
    {
        _completion.Stop();
        _ink.Clear();
        // Captured before ClearRequest, which would otherwise wipe the restore flag this sets.
        bool interrupted = _entered && !_stopped;
        _pending = false;
        ClearRequest();
        _restore = interrupted;
        if (_hasSpeech)
            _speech.Stop();
        _hasSpeech = false;
    }

    internal void StopCompletionSound() => _completion.Stop();

    internal void Reset() => ResetPage(false);

    /// <summary>
    /// Unsubscribes listeners and clears all per-page state. With preserveCompletion set, the
    /// completion feedback and its PauseGame listener outlive the page; otherwise both are
    /// disposed.
    /// </summary>
    private void ResetPage(bool preserveCompletion)
    {
        if (_controller && _tap is not null)
            _controller.EventCommonOperateTap -= _tap;
        if (_events is not null && _modeChanged is not null)
            _events.RemoveListener("MiniGameWorkModeChanged", _modeChanged);
        _completion.PageClosed(preserveCompletion);
        if (!preserveCompletion)
        {
            _completion.Dispose();
            if (_completionEvents is not null && _completionPaused is not null)
                _completionEvents.RemoveListener("PauseGame", _completionPaused);
            _completionEvents = null;
            _completionPaused = null;
        }
        _ink.Dispose();
        _controller = null;
        _tap = null;
        _events = null;
        _modeChanged = null;
        _view = null;
        _model = _lastCarried = IntPtr.Zero;
        _area = null;
        _success = null;
        _group = null;
        _snapshot = _wait = string.Empty;
        ClearRequest();
        _pending = _entered = _stopped = _movingObserved = _successSpoken = _frameRetry = _hasSpeech = false;
    }

    private void Trace(string message)
    {
        if (_diagnostics && _traces++ < 180) _log(message);
    }

    /// <summary>
    /// After the first exception the handler stays failed: it is reset, the exception is logged,
    /// and the failure is announced once, since later calls return at once.
    /// </summary>
    private void Guard(Action action)
    {
        if (_failed)
            return;
        try
        {
            action();
        }
        catch (Exception exception)
        {
            _failed = true;
            Reset();
            _log("BOOK_SORTING_DISABLED_AFTER_ERROR " + exception);
            _speech.Speak(Loc.Get("BookSortingFailed"), false);
        }
    }

    /// <summary>
    /// One book's view model, view, optional image, outline object, position and optional art key
    /// used for its spoken name.
    /// </summary>
    private sealed record Book(
        Il2CppSystem.Object Model,
        BaseView View,
        Image? Image,
        GameObject Outline,
        int Position,
        string? Art);
}
