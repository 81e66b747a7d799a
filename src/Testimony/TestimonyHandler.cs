/*
 * Follows one testimony dialog view and speaks its current statement, driven by hooks from the
 * game's UI. Bind captures the view's bound widgets and subscribes to controller taps. OnPrepared
 * snapshots the text and position the text effect is about to show, and OnPlaying speaks that
 * snapshot under a kind chosen from the pending request. Most change hooks only raise _pending,
 * which CompletePendingRead consumes later. Entry points run under Guard, which turns the handler
 * off for good after any exception.
 */
using System;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BasicFunction;
using MainGame;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Testimony;

internal sealed partial class TestimonyHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
{
    private readonly TolkSpeech _speech = speech;
    private readonly Action<string> _log = log;
    private readonly bool _diagnostics = diagnostics;
    private BaseView _view;
    /// <summary>
    /// Raw view-model pointer, kept so Bind can tell a replaced model behind the same view from an
    /// unchanged one.
    /// </summary>
    private IntPtr _model;
    private DialogTextEffect _effect;
    private TMP_Text _body;
    private TMP_Text _buttonText;
    private UiAutoBgText _name;
    private CanvasGroup _main;
    private GameObject _textRoot;
    private GameObject _frame;
    private TipButton _button;
    private ToggleGroup _dots;
    private VirtualControllerManager _controller;
    /// <summary>
    /// The converted delegate is kept so Reset can remove the same instance from the controller
    /// event.
    /// </summary>
    private Il2CppSystem.Action<string> _tap;
    /// <summary>
    /// Counts Trace calls so diagnostics stop after 180 messages.
    /// </summary>
    private int _traces;
    private string _preparedText = string.Empty;
    private int _preparedIndex = -1;
    /// <summary>
    /// Increments once per prepare event; zero means no text has been captured yet, and OnPlaying
    /// ignores playback until then.
    /// </summary>
    private long _prepared;
    private string _lastButton = string.Empty;
    /// <summary>
    /// Set by hooks to request a read; CompletePendingRead consumes it.
    /// </summary>
    private bool _pending;
    private bool _repeat;
    private bool _buttonRequested;
    private bool _manualButton;
    private bool _restore;
    private bool _introduced;
    private IntPtr _preparedInfo;
    private IntPtr _preparedItem;
    /// <summary>
    /// Last wait reason; CompletePendingRead and Suspend compare it with specific reason strings.
    /// </summary>
    private string _block = string.Empty;
    private bool _stopped;
    /// <summary>
    /// Info, item and index recorded at a Left/Right tap, used to label the next playback as
    /// BROWSE.
    /// </summary>
    private IntPtr _browseInfo;
    private IntPtr _browseItem;
    private int _browseIndex = -1;
    /// <summary>
    /// Position recorded by the stop shortcut; reading stays held while the dialog still shows this
    /// position.
    /// </summary>
    private IntPtr _stoppedInfo;
    private IntPtr _stoppedItem;
    private int _stoppedIndex = -1;
    private long _playing = -1;
    private long _spoken = -1;
    private bool _frameRetry;
    /// <summary>
    /// True once any Speak call reported success; Suspend stops speech only when this is set.
    /// </summary>
    private bool _hasSpeech;
    /// <summary>
    /// Set by Guard after an exception; never cleared, so Active stays false afterwards.
    /// </summary>
    private bool _failed;
    private bool? _voiced;

    private bool Active => !_failed && UiAccess.Active(_view);

    private bool Bind(BaseView view)
    {
        // Any view that is inactive, has another script name or has no view model is rejected.
        if (!UiAccess.Active(view) || UiAccess.Script(view) != "UIDialogTestimony_View" || view.viewModel == null) return false;
        // Same view and same model means the bindings and tap subscription are still valid, so
        // nothing is rebound.
        if (_view is { Pointer: var pointer } && pointer == view.Pointer && _model == view.viewModel.Pointer) return true;
        // Reset first removes the tap subscription of any earlier view.
        Reset();
        _view = view;
        _model = view.viewModel.Pointer;
        _effect = UiAccess.Binding<DialogTextEffect>(view, "textEffect") ?? throw new InvalidOperationException("Missing testimony text effect");
        _body = UiAccess.Binding<TMP_Text>(view, "detailText") ?? throw new InvalidOperationException("Missing testimony body");
        _name = UiAccess.Binding<UiAutoBgText>(view, "nameText") ?? throw new InvalidOperationException("Missing testimony speaker");
        _main = UiAccess.Binding<CanvasGroup>(view, "mainContentGroup") ?? throw new InvalidOperationException("Missing testimony display group");
        _textRoot = UiAccess.Binding<GameObject>(view, "textBase") ?? throw new InvalidOperationException("Missing testimony text area");
        _button = UiAccess.Binding<TipButton>(view, "testifyButton") ?? throw new InvalidOperationException("Missing testimony action button");
        _dots = UiAccess.Binding<ToggleGroup>(view, "indexDotGoup") ?? throw new InvalidOperationException("Missing testimony position dots");
        // The label is read from child 0 and the selection frame from child 2, so any other child
        // count is treated as an error.
        if (_button.transform.childCount != 3) throw new InvalidOperationException("Testimony action layout changed");
        _buttonText = _button.transform.GetChild(0).GetComponent<TMP_Text>() ?? throw new InvalidOperationException("Missing testimony action label");
        _frame = _button.transform.GetChild(2).gameObject;
        _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing testimony input controller");
        // The managed callback must be converted to an Il2Cpp delegate before it can be added to
        // the native event.
        _tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(OnNativeTap));
        _controller.EventCommonOperateTap += _tap;
        // Requests a first read of the newly bound dialog.
        _pending = true;
        Trace($"TESTIMONY_ENABLED owner={view.GetInstanceID()}");
        return true;
    }

    /// <summary>
    /// Another view appearing only re-queues a read on the bound one.
    /// </summary>
    internal void OnEnabled(BaseView view) => Guard(() => { if (UiAccess.Script(view) == "UIDialogTestimony_View") Bind(view); else if (Active) _pending = true; });
    internal void OnStarted(BaseView view) => Guard(() => { if (UiAccess.Script(view) == "UIDialogTestimony_View" && Bind(view)) _pending = true; });
    internal void OnDisabled(BaseView view) => Guard(() => { if (_view is { Pointer: var pointer } && pointer == view.Pointer) Reset(); else if (Active) _pending = true; });

    private Il2CppSystem.Object Info() => UiAccess.Value(_view, "basicDialogInfo") ?? throw new InvalidOperationException("Missing current testimony info");
    private static int Index(Il2CppSystem.Object info) => InvestigationAccess.Int(info, "curIndex");
    /// <summary>
    /// A missing current item yields IntPtr.Zero, so comparisons with recorded items still work.
    /// </summary>
    private static IntPtr Item(Il2CppSystem.Object info) => UiAccess.Value(info, "curItem") is { Pointer: var pointer } ? pointer : IntPtr.Zero;

    internal void OnPrepared(DialogTextEffect effect) => Guard(() =>
    {
        // Ignores text effects that belong to other dialogs.
        if (_view == null || effect.Pointer != _effect.Pointer) return;
        IntPtr from;
        var info = Info();
        // The counter rises before the snapshot, so every prepared text gets a new number that
        // _playing and _spoken copy.
        _prepared++;
        _preparedInfo = info.Pointer;
        _preparedItem = Item(info);
        _preparedIndex = Index(info);
        (TMP_Text text, _, _, _, from) = _effect.PrepareDialogText();
        _preparedText = StoryText.Clean(text?.text);
        Trace($"TESTIMONY_PREPARED prepared={_prepared} index={_preparedIndex} from={from.ToInt64()} textLength={_preparedText.Length}");
    });

    internal void OnPlaying(DialogTextEffect effect) => Guard(() =>
    {
        if (_view == null || effect.Pointer != _effect.Pointer || _prepared == 0) return;
        var info = Info();
        string kind;
        bool manual;
        // Priority runs BROWSE, BUTTON, RESTORE, INTRO, AUTO. BROWSE needs the info, item and
        // index to still equal those recorded at the last Left/Right tap; only BROWSE and BUTTON
        // pass manual=true to Speak.
        if (_browseInfo != IntPtr.Zero && info.Pointer == _browseInfo && Item(info) == _browseItem && Index(info) == _browseIndex) { kind = "BROWSE"; manual = true; }
        else if (_manualButton) { kind = "BUTTON"; manual = true; }
        else if (_restore) { kind = "RESTORE"; manual = false; }
        else if (!_introduced) { kind = "INTRO"; manual = false; }
        else { kind = "AUTO"; manual = false; }
        Announce(_preparedText, kind, manual);
        _playing = _prepared;
        _spoken = _prepared;
        _introduced = true;
        // Clearing the request afterwards makes the next playback be classified from scratch,
        // normally as AUTO.
        ClearRequest();
    });

    private void OnNativeTap(string input) => Guard(() =>
    {
        // Only the five navigation inputs matter here; other taps are ignored.
        if (!Active || input is not ("Left" or "Right" or "Up" or "Down" or "Confirm")) return;
        if (!Ready())
        {
            // When the dialog is not ready, the current request is dropped. A frame block keeps
            // _pending set, so the read is retried on a later pass.
            Suspend();
            if (_block == "nonexclusive_frame_blocked") _pending = true;
            return;
        }
        _stopped = false;
        _pending = true;
        // Left/Right mark a browse from the current position; Up, Down and Confirm mark a button
        // request and cancel any browse.
        if (input is "Left" or "Right")
        {
            var info = Info();
            _browseInfo = info.Pointer; _browseItem = Item(info); _browseIndex = Index(info);
            _manualButton = _buttonRequested = false;
        }
        else
        {
            _manualButton = _buttonRequested = true;
            ClearBrowse();
        }
    });

    internal void OnTextChanged(TMP_Text text)
    {
        if (!Active || !text) return;
        Guard(() =>
        {
            // Only changes to the action label or the speaker name requeue a read; body text is
            // spoken through OnPlaying.
            if (_buttonText is { Pointer: var buttonPointer } && buttonPointer == text.Pointer) _pending = true;
            else if (_name?.textMesh is { Pointer: var namePointer } && namePointer == text.Pointer) _pending = true;
        });
    }

    internal void OnTextVisibilityChanged(TMP_Text text, float alpha)
    {
        // Fades are ignored until alpha reaches 0 or 1, so a fade requests at most one read at
        // each end.
        if (Active && text && (alpha <= 0 || alpha >= 1) && (_body is { Pointer: var pointer } && pointer == text.Pointer || _buttonText is { Pointer: var buttonPointer } && buttonPointer == text.Pointer || _name?.textMesh is { Pointer: var namePointer } && namePointer == text.Pointer)) _pending = true;
    }
    /// <summary>
    /// Objects inside the view, or containing it, can change what is shown.
    /// </summary>
    internal void OnActiveChanged(GameObject target) { if (Active && target) Guard(() => { if (target.transform.IsChildOf(_view.transform) || _view.transform.IsChildOf(target.transform)) _pending = true; }); }
    internal void OnAlphaChanged(CanvasGroup group, float alpha) { if (Active && group && alpha is <= 0 or >= 1) Guard(() => { if (group.transform.IsChildOf(_view.transform) || _view.transform.IsChildOf(group.transform)) _pending = true; }); }
    internal void OnInteractableChanged(CanvasGroup group, bool value) { if (Active && group && _main is { Pointer: var pointer } && pointer == group.Pointer) _pending = true; }
    /// <summary>
    /// Losing focus drops requests and may stop speech; regaining it requests a fresh read.
    /// </summary>
    internal void OnFocusChanged(bool focused) => Guard(() => { if (!focused) Suspend(); else if (Active) _pending = true; });
    /// <summary>
    /// Traces a reason only when it changes and always returns false, so callers can write return
    /// Wait(reason).
    /// </summary>
    private bool Wait(string reason) { if (_block != reason) { _block = reason; Trace("TESTIMONY_WAIT reason=" + reason); } return false; }

    internal bool HasNavigation(BaseView view)
    {
        var available = false;
        // A failure inside Guard leaves available false.
        Guard(() => available = _view is { Pointer: var pointer } && pointer == view.Pointer && view.viewModel is { Pointer: var model } && model == _model && Ready() && _button && _button.gameObject.activeInHierarchy);
        return available;
    }

    /// <summary>
    /// Text counts as visible only when enabled, shown, and every alpha along the way, including
    /// inherited canvas alpha, is above zero.
    /// </summary>
    private static bool Visible(TMP_Text text) => text && text.isActiveAndEnabled && text.alpha > 0 && text.color.a > 0 && text.canvasRenderer.GetInheritedAlpha() > 0 && UiAccess.Shown(text.transform);
    /// <summary>
    /// Calls the model's InState by name; a null result is an error, not false.
    /// </summary>
    private bool InState(string state) => (InvestigationAccess.Invoke(_view.viewModel, "InState", new Il2CppSystem.Object[] { (Il2CppSystem.String)state }) ?? throw new InvalidOperationException("Missing testimony text state")).Unbox<bool>();
    private string CurrentSpeaker() => _name && UiAccess.Shown(_name.transform) && Visible(_name.textMesh) ? StoryText.Clean(_name.textMesh.text) : string.Empty;
    private string Dialogue()
    {
        var speaker = string.Empty;
        if (_name && UiAccess.Shown(_name.transform))
        {
            // A shown name plate with invisible text gives a placeholder instead of an empty
            // speaker.
            speaker = Visible(_name.textMesh) ? StoryText.Clean(_name.textMesh.text) : Loc.Get("MissingSpeaker");
        }
        return StoryText.Dialogue(speaker, _preparedText);
    }
    private string ActionName() => _button && _button.isActiveAndEnabled && UiAccess.Shown(_button.transform) && Visible(_buttonText) ? StoryText.Clean(_buttonText.text) : string.Empty;
    private bool Selected => EventSystem.current && EventSystem.current.currentSelectedGameObject is { Pointer: var current } && _button && current == _button.gameObject.Pointer && _frame && UiAccess.Shown(_frame.transform);
    private string ActionState()
    {
        var name = ActionName();
        // Order matters: no readable label means unavailable, then a non-interactable button is
        // reported as disabled, and only then is selection checked.
        if (name.Length == 0) return Loc.Get("TestimonyActionUnavailable");
        if (!_button.IsInteractable()) return string.Format(Loc.Get("TestimonyActionDisabled"), name);
        return string.Format(Loc.Get(Selected ? "TestimonyActionSelected" : "TestimonyActionAvailable"), name);
    }
    private string Position(Il2CppSystem.Object info)
    {
        var index = Index(info);
        var toggles = UiAccess.Members(UiAccess.Value(_view, "indexToggles")).Select(value => value.TryCast<Toggle>()).ToList();
        // All toggles must be live, shown and under the dot group, with exactly the one at the
        // current index on. For example, index 1 with four such toggles and only the second on
        // gives position 2 of 4; any mismatch gives the unavailable text.
        if (index >= 0 && index < toggles.Count && !toggles.Where((dot, i) => !dot || !dot.isActiveAndEnabled || !UiAccess.Shown(dot.transform) || !dot.transform.IsChildOf(_dots.transform) || dot.isOn != (i == index)).Any()) return string.Format(Loc.Get("TestimonyPosition"), index + 1, toggles.Count);
        return Loc.Get("TestimonyPositionUnavailable");
    }
    /// <summary>
    /// Help lines for F6 and F7 are left out while those keys are reserved.
    /// </summary>
    private string Help() => StoryText.Join(new[] { Loc.Get("TestimonyHelp"), UiAccess.KeyReserved(KeyCode.F6) ? string.Empty : Loc.Get("TestimonyRepeatHelp"), UiAccess.KeyReserved(KeyCode.F7) ? string.Empty : Loc.Get("TestimonyStopHelp") }, "\n");
    /// <summary>
    /// On dialogue_exiting, a stopped read is cleared without speaking; otherwise requests are
    /// dropped. On testimony_not_current, a stopped read stays held while the position equals the
    /// stopped one and resumes once it differs. On testimony_empty, the read is marked as RESTORE
    /// before ReadCurrent.
    /// </summary>
    internal void CompletePendingRead() { if (_pending) Guard(() => { if (!Ready()) { Suspend(); return; } if (_block == "dialogue_exiting") { if (_stopped) { _pending = _stopped = false; _stoppedInfo = IntPtr.Zero; _stoppedItem = IntPtr.Zero; _stoppedIndex = -1; } else Suspend(); return; } if (_block == "testimony_not_current") { if (_stopped) { var info = Info(); if (info.Pointer != _stoppedInfo || Item(info) != _stoppedItem || Index(info) != _stoppedIndex) { _pending = _stopped = false; _stoppedInfo = IntPtr.Zero; _stoppedItem = IntPtr.Zero; _stoppedIndex = -1; } else return; } else { Suspend(); return; } } if (_block == "testimony_empty") { Trace("TESTIMONY_RESUME reason=testimony_ready"); _block = string.Empty; _restore = true; } _stopped = false; ReadCurrent(); }); }
    internal bool OnShortcut(bool repeat, bool stop)
    {
        var handled = false;
        Guard(() =>
        {
            // Returns handled=true whenever a repeat or stop arrives while ready, even if the
            // reserved-key check then does nothing.
            if (!(repeat || stop) || !Ready()) return;
            handled = true;
            if (UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.F6)) return;
            if (stop)
            {
                var info = Info();
                _stoppedInfo = info.Pointer;
                _stoppedItem = Item(info);
                _stoppedIndex = Index(info);
                ClearRequest();
                _pending = false;
                _stopped = true;
                // Marks the prepared text as spoken, so the stop also covers the current
                // statement.
                _spoken = _prepared;
                _speech.Stop();
                _hasSpeech = false;
            }
            else
            {
                _stopped = false;
                // Repeat raises _repeat and _pending and reads at once through
                // CompletePendingRead.
                _repeat = _pending = true;
                CompletePendingRead();
            }
        });
        return handled;
    }
    private void Announce(string text, string kind, bool manual)
    {
        // Empty text is never spoken and leaves _hasSpeech unchanged.
        if (text.Length == 0) return;
        // Speak is called first, so it always runs, and a failed call cannot clear an earlier
        // success.
        _hasSpeech = _speech.Speak(text, manual) || _hasSpeech;
        Trace($"TESTIMONY_{kind} owner={_view.GetInstanceID()} prepared={_prepared} index={_preparedIndex} automatic={!manual} length={text.Length}");
    }
    private void ClearBrowse() { _browseInfo = _browseItem = IntPtr.Zero; _browseIndex = -1; }
    private void ClearRequest() { ClearBrowse(); _repeat = _buttonRequested = _manualButton = _restore = false; }
    private void Suspend()
    {
        // Exiting and not-current blocks keep speech playing and drop the restore mark.
        var preserve = _block == "dialogue_exiting" || _block == "testimony_not_current";
        // Computed before ClearRequest, which clears _restore. Later reading restores when a
        // restore was already pending, or when the intro was spoken and nothing is stopped.
        var restore = !preserve && (_restore || _introduced && !_stopped);
        ClearRequest();
        _restore = restore;
        _pending = false;
        if (_hasSpeech && !preserve) _speech.Stop();
        _hasSpeech = false;
    }

    internal void Reset()
    {
        // Uses the stored delegate, since a new conversion would not match the subscribed one.
        if (_controller && _tap != null) _controller.EventCommonOperateTap -= _tap;
        _controller = null; _tap = null; _view = null;
        _model = _preparedInfo = _preparedItem = _stoppedInfo = _stoppedItem = IntPtr.Zero;
        _effect = null; _body = _buttonText = null; _name = null; _main = null; _textRoot = _frame = null; _button = null; _dots = null;
        _preparedText = _lastButton = _block = string.Empty;
        _preparedIndex = _stoppedIndex = -1; _prepared = 0;
        _playing = _spoken = -1;
        // _failed and _traces are kept, so a failed handler stays off and the trace cap persists.
        ClearRequest(); _pending = _introduced = _stopped = _frameRetry = _hasSpeech = false;
    }

    private void Trace(string message) { if (_diagnostics && _traces++ < 180) _log(message); }
    private void Guard(Action action)
    {
        if (_failed) return;
        // Any exception disables the handler, resets its bindings, logs the error and speaks a
        // failure notice.
        try { action(); }
        catch (Exception error) { _failed = true; Reset(); _log("TESTIMONY_DISABLED_AFTER_ERROR " + error); _speech.Speak(Loc.Get("TestimonyFailed"), false); }
    }
    private bool OutsideView(Component component) => !component.transform.IsChildOf(_view.transform);
}
