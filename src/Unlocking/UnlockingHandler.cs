using System.Linq;
using System.Reflection;
using BasicFunction;
using HotFix_Project;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using BelbeMex.CursorAudio;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Story;
using BelbeMex.SystemUi;
using BelbeMex.Speech;
using UnityEngine;
using UnityEngine.UI;

namespace BelbeMex.Unlocking;

// Recreates lock game event reads and the additive skip prompt without changing native input ownership.
internal sealed partial class UnlockingHandler(TolkSpeech speech, Action<string> log, bool diagnostics) {
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal) {
        "Left", "Right", "Up", "Down", "Confirm", "Cancel", "FastForward", "OpenOrClosePage",
        "Skip_Key", "Skip_LB", "Skip_RB", "SkipPageConfirm"
    };
    private static readonly HashSet<string> SkipConfirmInputs = new(StringComparer.Ordinal) {
        "SkipPageConfirm", "Cancel"
    };
    private readonly TolkSpeech _speech = speech;
    private readonly Action<string> _log = log;
    private readonly bool _diagnostics = diagnostics;
    private readonly MiniGameUiFeedback _uiSound = new(log, diagnostics);
    private BaseView? _page;
    private BaseView? _skip;
    private Transform? _root;
    private GameObject? _block;
    private VirtualControllerManager? _controller;
    private Il2CppSystem.Action<string>? _up;
    private BaseView? _skipConfirmOwner;
    private nint _skipConfirmModel;
    private bool _skipConfirmFailed;
    private readonly HashSet<KeyCode> _skipConfirmKeys = [];
    private string _snapshot = string.Empty, _skipSnapshot = string.Empty;
    private int _completed, _traceCount;
    private long _generation;
    private bool _pending, _manual, _repeat, _entered, _restore, _attempt, _stopped, _hasSpeech, _failed;

    internal bool ControlsAvailable => !_failed && Ready();
    internal bool IsModalActive => UiAccess.Active(_skip);

    private static bool IsSkip(BaseView? view) => UiAccess.Script(view) is "MiniGames.SkipMiniGamePage" or "SkipMiniGamePage";

    internal void OnEnabled(BaseView view) {
        var script = UiAccess.Script(view);
        // A pending skip confirm is cancelled when any other view enables, so a hold cannot stay
        // armed across page changes.
        if (_skipConfirmOwner && !IsSkip(view)) CancelSkipConfirm();
        if (script != "UnlockingGame" && !IsSkip(view)) {
            // Preserve a hidden lock-read window by reading it again when only a temporary prompt closes.
            if (_page && script is "NormalPop" or "MenuPanel" or "ContinuePage" or "BagPanel" or "SettingPage" or "SubmitPanel" or "SaveOrLoadGamePage")
                Guard(() => {
                    Suspend();
                    _restore = true;
                });
            return;
        }
        Guard(() => {
            if (script == "UnlockingGame") {
                ClearPage();
                _page = view;
                // The generation number changes on every new lock page, so traces from different
                // pages can be told apart.
                _generation++;
                // A lock page without its cylinder root or animation block throws, and Guard then
                // disables the handler.
                _root = UiAccess.Binding<Transform>(view, "AllLockCylindersRoot") ?? throw new InvalidOperationException("Missing current lock root");
                _block = UiAccess.Binding<GameObject>(view, "AnimBlock") ?? throw new InvalidOperationException("Missing current lock animation block");
                Trace($"UNLOCKING_ENABLED owner={view.GetInstanceID()} generation={_generation}");
            } else {
                Suspend();
                _skip = view;
                _skipSnapshot = string.Empty;
                _restore = true;
                Trace($"UNLOCKING_SKIP_ENABLED owner={view.GetInstanceID()}");
            }
            ObserveInput();
            _stopped = false;
            _pending = true;
        });
    }

    // Observe locked input only after the owning page enters its own lifecycle.
    private void ObserveInput() {
        // Input is subscribed once; later pages reuse the same subscription until ReleaseInput
        // drops it.
        if (_controller != null) return;
        _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing lock input controller");
        // The converted delegate is kept in _up so the same instance can be unsubscribed later.
        _up = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(OnNativeUp));
        _controller.EventCommonOperateUp += _up;
    }

    // Fresh starts can finish one frame after the native Enable call.
    internal void OnStarted(BaseView view) {
        if (_page?.Pointer == view.Pointer || _skip?.Pointer == view.Pointer) _pending = true;
    }

    internal void OnDisabled(BaseView view) => Guard(() => {
        if (_page?.Pointer == view.Pointer) ClearPage();
        if (_skip?.Pointer == view.Pointer) {
            Suspend();
            _skip = null;
            _skipSnapshot = string.Empty;
            _restore = true;
            _stopped = false;
            _pending = true;
        }
        // Preserve input observation across the native prompt overlay; release only after the player is gone.
        if (!_page && !_skip) ReleaseInput();
        else _pending = true;
    });

    // Attempt audio is keyed by the native root's identity, not by hierarchy position.
    internal void OnActiveChanged(GameObject target) => Guard(() => {
        // Hiding any ancestor of the skip-confirm owner cancels the pending confirm.
        if (_skipConfirmOwner && target && !target.activeInHierarchy
            && _skipConfirmOwner.transform.IsChildOf(target.transform)) CancelSkipConfirm();
        if (!_page || !target) return;
        if (target.Pointer == _block?.Pointer) {
            // Only activation of the animation block marks an attempt; deactivation just queues a
            // read.
            if (target.activeSelf) _attempt = true;
            _pending = true;
        } else if (target.transform.IsChildOf(_page.transform) || _page.transform.IsChildOf(target.transform))
            _pending = true;
    });
    internal void OnImageChanged(Image image) => Guard(() => {
        if (!_page || !image || !image.transform.IsChildOf(_root)) return;
        var cylinder = UiAccess.Parent(image.transform, "LockCylinder");
        if (cylinder && UiAccess.Binding<Image>(cylinder, "BoltImg")?.Pointer == image.Pointer) _pending = true;
    });
    internal void OnAlphaChanged(CanvasGroup group, float alpha) => Guard(() => {
        // Partial alpha during fades is ignored; only fully hidden (0 or below) or fully shown (1
        // or above) matters.
        if (!group || alpha is > 0f and < 1f) return;
        if (_page && _page.transform.IsChildOf(group.transform) || _skip && _skip.transform.IsChildOf(group.transform)) {
            // A fully hidden page or overlay stops speech at once instead of waiting for a read.
            if (alpha <= 0f) Suspend();
            else _pending = true;
        }
    });
    /// <summary>
    /// Only the page's own root group becoming interactable queues a read; losing interactability
    /// is handled by Ready.
    /// </summary>
    internal void OnInteractableChanged(CanvasGroup group, bool value) => Guard(() => { if (value && _page && group && group.transform.Pointer == _page.transform.Pointer) _pending = true; });
    internal void OnTextChanged(TMP_Text text) => Guard(() => {
        if (_skip && text && text.transform.IsChildOf(_skip.transform)) _pending = true;
    });

    private void OnNativeUp(string input) {
        if (!Inputs.Contains(input)) return;
        // The callback can originate from another platform thread.
        Guard(() => {
            // Native input while unfocused, under the skip overlay, or while the page is not ready
            // is ignored, so keys pressed elsewhere do not trigger reads.
            if (!Application.isFocused || IsModalActive || !Ready()) return;
            // Only left and right mark the read as manual; every other accepted input just queues
            // an ordinary read.
            _manual = input is "Left" or "Right";
            _stopped = false;
            _pending = true;
        });
    }

    // Combine native input ownership, visible ancestry, and transient blockers without caching external liveness.
    private bool Ready() => UiAccess.Active(_page) && UiAccess.Shown(_page!.transform) && !IsModalActive
        && InvestigationAccess.CurrentGameBlockReason(_page) is null
        && InvestigationAccess.Bool(_page.viewModel, "isHasFocus")
        && UiAccess.HasNonexclusiveInput(_page)
        && !(UiAccess.StaticValue("HotFix_Project.UIDialogBase", "<IsShowing>k__BackingField") ?? throw new InvalidOperationException("Missing dialogue visibility state")).Unbox<bool>();

    private bool SkipReady() => UiAccess.Active(_skip) && UiAccess.Shown(_skip!.transform) && UiAccess.HasInput(_skip)
        && UiAccess.StaticValue("HotFix_Project.UIController", "skipMiniGamePage")?.TryCast<BaseView>()?.Pointer == _skip.Pointer
        && (UiAccess.StaticValue("HotFix_Project.MiniGames.SkipMiniGamePage", "<IsShowing>k__BackingField") ?? throw new InvalidOperationException("Missing skip page showing state")).Unbox<bool>();

    internal void CompletePendingRead() {
        if (!_pending || _failed) return;
        Guard(() => {
            _pending = false;
            // Reads dropped here also clear the manual and repeat flags, so a stale reread request
            // cannot fire on a later frame.
            if (!Application.isFocused || _stopped) { _manual = _repeat = false; return; }
            // The skip prompt is checked first because it overlays the lock page and Ready is
            // false while it is active.
            if (SkipReady()) ReadSkip();
            else if (Ready()) ReadLock();
            _manual = _repeat = false;
        });
    }

    private void ReadSkip() {
        var text = StoryText.Paragraphs(StoryText.Join(
            [Label(_skip!, "titleText"), Label(_skip!, "contentText"), Label(_skip!, "comfirmBtnText"), Label(_skip!, "cancelBtnText")]));
        if (text.Length == 0) { if (_repeat) Speak(Loc.Get("MissingUnlockingText"), true); return; }
        // The same skip text is not spoken twice unless the player asked for a reread; the
        // snapshot is emptied whenever the skip page opens or closes, so a reopened prompt always
        // reads.
        if (!_repeat && text == _skipSnapshot) return;
        _skipSnapshot = text;
        // SkipMiniGamePage.comfirmTime is the native hold duration; the controller timer alone is reset per keyframe.
        var seconds = InvestigationAccess.Struct<float>(_skip!.viewModel, "comfirmTime");
        // A hold time that is NaN, infinite, zero or negative is treated as a broken read, and
        // Guard then disables the handler rather than speaking a wrong duration.
        if (!float.IsFinite(seconds) || seconds <= 0) throw new InvalidOperationException("Invalid native skip hold duration");
        // The seconds are formatted with at most two decimals in the active culture, so 1.5 reads
        // as "1.5" or "1,5" and 2 reads as "2".
        Speak(StoryText.Join([text, string.Format(Loc.Culture, Loc.Get("UnlockingSkipHelp"), seconds.ToString("0.##", Loc.Culture))]), _repeat);
        Trace($"UNLOCKING_SKIP_READ owner={_skip!.GetInstanceID()} chars={text.Length} explicit={_repeat}");
    }

    /// <summary>
    /// Reads the lock. Its cylinders are the LockCylinder views under the root, in order; the
    /// page's current index picks the selected one, read by number with the symbol it shows. The
    /// number of opened cylinders follows on entry, on a repeat, after a covering prompt and when
    /// it changed, as after an attempt, which is read once its animation block is gone.
    /// </summary>
    private void ReadLock() {
        if (_block && _block.activeInHierarchy) return;
        var cylinders = new List<BaseView>();
        for (var i = 0; i < _root!.childCount; i++)
            if (_root.GetChild(i).GetComponent<BaseView>() is { } cylinder && UiAccess.Active(cylinder) && UiAccess.Script(cylinder) == "LockCylinder")
                cylinders.Add(cylinder);
        var index = InvestigationAccess.Int(_page!.viewModel, "curIndex");
        if (index < 0 || index >= cylinders.Count) { Missing(); return; }
        var symbol = Label(cylinders[index], "numText");
        var opened = cylinders.Count(cylinder => InvestigationAccess.Bool(cylinder.viewModel, "isUnlock"));
        var current = StoryText.Join([Name(index + 1), symbol], "，");
        var progress = string.Format(Loc.Culture, Loc.Get("UnlockingProgress"), opened, cylinders.Count);
        // Moving to another cylinder or turning one sounds the mini-game cue when the player did it.
        _uiSound.Observe($"{_page.GetInstanceID()}:{_generation}", $"{index}:{symbol}", _manual);
        var attempt = _attempt;
        _attempt = false;
        var snapshot = $"{_generation}:{index}:{symbol}:{opened}";
        if (snapshot == _snapshot && !_repeat && !_restore && !attempt) return;
        var text = !_entered || _repeat || _restore ? StoryText.Join([_entered ? string.Empty : Loc.Get("UnlockingPage"), current, progress])
            : attempt || opened != _completed ? StoryText.Join([current, progress]) : current;
        _entered = true;
        _restore = false;
        _snapshot = snapshot;
        _completed = opened;
        Trace($"UNLOCKING_READ owner={_page.GetInstanceID()} generation={_generation} cylinder={index} opened={opened} explicit={_manual || _repeat} chars={text.Length}");
        Speak(text, _manual || _repeat);
    }

    /// <summary>
    /// Press and release edges of the add-on's hold-to-skip keys (Return and keypad Enter). While
    /// the skip prompt is ready, the game's own confirm key is not held and the key is free of the
    /// prompt's confirm and cancel bindings, a press starts the prompt's confirm hold through the
    /// game controller's own operate events, so the game routes it to whoever owns input; the
    /// release of the last held key ends it.
    /// </summary>
    internal void OnSkipConfirmEdge(KeyCode key, bool pressed, bool released) => Guard(() => {
        if (released && _skipConfirmKeys.Remove(key) && _skipConfirmKeys.Count == 0) CancelSkipConfirm();
        if (!pressed || _skipConfirmFailed || !Application.isFocused || !SkipReady() || NativeSkipConfirmPressed()
            || UiAccess.KeyReserved(key, SkipConfirmInputs)) return;
        if (!_skipConfirmKeys.Add(key) || _skipConfirmOwner) return;
        if (VirtualControllerManager.Ins is not { EventCommonOperateTap: { } tap } controller) {
            // Nothing in the game listens, so the hold cannot reach the prompt; it is not tried again.
            _skipConfirmFailed = true;
            _skipConfirmKeys.Clear();
            _log("UNLOCKING_SKIP_CONFIRM_UNAVAILABLE");
            return;
        }
        _skipConfirmOwner = _skip;
        _skipConfirmModel = _skip!.viewModel?.Pointer ?? 0;
        tap.Invoke("SkipPageConfirm");
        controller.EventCommonOperate?.Invoke("SkipPageConfirm");
        Trace($"UNLOCKING_SKIP_CONFIRM_HOLD owner={_skip.GetInstanceID()} key={key}");
    });

    /// <summary>
    /// Ends a confirm hold the add-on started: the game's controller gets the release while the
    /// prompt it began on is still there with the same model. The held keys are forgotten either way.
    /// </summary>
    private void CancelSkipConfirm() {
        var owner = _skipConfirmOwner;
        var model = _skipConfirmModel;
        _skipConfirmOwner = null;
        _skipConfirmModel = 0;
        _skipConfirmKeys.Clear();
        if (owner && owner!.viewModel?.Pointer == model && VirtualControllerManager.Ins?.EventCommonOperateUp is { } up) {
            up.Invoke("SkipPageConfirm");
            Trace($"UNLOCKING_SKIP_CONFIRM_RELEASE owner={owner.GetInstanceID()}");
        }
    }

    private static string Name(int index) => string.Format(Loc.Culture, Loc.Get("UnlockingCylinder"), index);
    private static string Label(BaseView view, string binding) {
        var text = UiAccess.Binding<TMP_Text>(view, binding);
        return text && text.isActiveAndEnabled && text.canvasRenderer.GetInheritedAlpha() > 0 ? UiAccess.Label(text) : string.Empty;
    }
    private void Missing() { if (_repeat) Speak(Loc.Get("MissingUnlockingText"), true); }
    private bool NativeSkipConfirmPressed(){
        var config=VirtualControllerManager.Ins?.KeyConfig;
        // Returns true only while any key bound to SkipPageConfirm is held; empty, null and
        // default key entries are skipped.
        return config && config.Params!=null && config.Params.Any(operation=>operation!=null && operation.Operate=="SkipPageConfirm" && operation.BKey?.Any(key=>key!=default && Input.GetKey(key))==true);
    }

    // The reserved per-page action is discoverable and independent of deprecated character bindings.
    internal bool OnShortcut(bool repeat, bool stop) {
        var handled = false;
        Guard(() => {
            // Release presses also suppress their paired KeyDown so a reserved key cannot leak later as repeat.
            if ((!repeat && !stop) || !Application.isFocused || (!SkipReady() && !Ready())) return;
            var key = stop ? KeyCode.F7 : KeyCode.R;
            // If the game already binds the shortcut key to one of its own inputs, the shortcut
            // yields and reports not handled.
            if (UiAccess.KeyReserved(key, Inputs)) { Trace($"UNLOCKING_KEY_RESERVED key={key}"); return; }
            handled = true;
            // Stop must also retire an observed frame that was queued before the shortcut.
            if (stop) { _uiSound.Stop(); _speech.Stop(); _stopped = true; _pending = _manual = _repeat = _hasSpeech = _attempt = false; return; }
            _stopped = false;
            _repeat = _pending = true;
            CompletePendingRead();
        });
        return handled;
    }
    internal void OnFocusChanged(bool focused) => Guard(() => {
        if (!focused) Suspend();
        else if (_page || _skip) { _restore = _pending = true; _stopped = false; }
    });

    private void Speak(string text, bool explicitInput) {
        if (text.Length == 0) return;
        _speech.Speak(text, explicitInput);
        _hasSpeech = true;
    }
    /// <summary>
    /// Suspend cancels any pending skip-confirm hold and clears queued reads; speech is stopped
    /// only if this handler spoke, so unrelated speech is left alone.
    /// </summary>
    private void Suspend() { _uiSound.Stop(); CancelSkipConfirm(); _pending = _manual = _repeat = false; if (_hasSpeech) _speech.Stop(); _hasSpeech = false; }
    private void ClearPage() { Suspend(); _page = null; _root = null; _block = null; _snapshot = string.Empty; _completed = 0; _entered = _attempt = _restore = false; }
    private void ReleaseInput() { if (_controller != null && _up != null) _controller.EventCommonOperateUp -= _up; _up = null; _controller = null; }
    internal void Reset() { ClearPage(); _skip = null; _skipSnapshot = string.Empty; ReleaseInput(); _uiSound.Dispose(); }
    /// <summary>
    /// Diagnostic tracing is capped at 180 messages, so a long session cannot flood the log.
    /// </summary>
    private void Trace(string message) { if (_diagnostics && _traceCount++ < 180) _log(message); }
    /// <summary>
    /// The first exception latches _failed and tears everything down; after that every Guard call
    /// returns at once, so the handler stays silent until it is rebuilt.
    /// </summary>
    private void Guard(Action action) {
        if (_failed) return;
        try { action(); }
        catch (Exception exception) {
            _failed = true;
            // Reset runs before logging so input is unsubscribed even if logging or speaking the
            // failure notice throws afterwards.
            Reset();
            _log($"UNLOCKING_DISABLED_AFTER_ERROR {exception}");
            _speech.Speak(Loc.Get("UnlockingFailed"), false);
        }
    }
}
