/*
 * Tracks one native mystery panel and speaks its list selection or open entry, without consuming
 * any input. OnEnabled binds the panel's list, detail, close and rethink controls and subscribes
 * to the shared controller's button-release event. The change hooks for text, activity, alpha and
 * graphics only set `_pending`. CompletePendingRead then reads at most once, and only while Ready,
 * comparing a snapshot string so that unchanged content is not spoken again. Any exception caught
 * by Guard sets `_failed`, which disables the handler for good after a reset and a spoken failure
 * notice.
 */
using BasicFunction;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Mystery;

/// <summary>Speaks stable native mystery state without intercepting live controls.</summary>
internal sealed class MysteryHandler(TolkSpeech speech, Action<string> log, bool diagnostics) {
    /// <summary>
    /// Input names passed to KeyReserved when checking whether the R or F7 shortcut is already
    /// taken.
    /// </summary>
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal) {
        "Cancel", "Mystery", "Left", "Right", "Up", "Down", "Confirm", "FastForward",
    };
    private BaseView? _page;
    private Transform? _list, _detail;
    private Button? _close, _think;
    private VirtualControllerManager? _controller;
    private Il2CppSystem.Action<string>? _up;
    /// <summary>
    /// `_pending` means a read is due. `_repeat` forces speech even when the snapshot is unchanged.
    /// `_manual` marks a read caused by navigation. `_entered` records that the page heading was
    /// spoken. `_stopped` blocks reads after the stop shortcut. `_hasSpeech` decides whether
    /// Suspend must stop speech. `_failed` latches after an error.
    /// </summary>
    private bool _pending, _repeat, _manual, _entered, _stopped, _hasSpeech, _failed;
    private int _traceCount;
    /// <summary>
    /// Holds the phase, item pointer and text of the last spoken read, so identical reads are
    /// skipped.
    /// </summary>
    private string _snapshot = string.Empty;
    /// <summary>
    /// Pointers of canvas groups whose rise to full opacity should trigger a read.
    /// </summary>
    private readonly HashSet<nint> _groups = [];

    private bool Ready {
        get {
            // Ready requires window focus, a shown page whose view model is the static current
            // mystery panel, nonexclusive input and no visible dialogue. Ready is false in phase
            // 4. A missing dialogue flag throws, which Guard turns into a permanent disable.
            if (Application.isFocused && UiAccess.Active(_page) && UiAccess.Shown(_page!.transform) &&
                UiAccess.StaticValue("HotFix_Project.MysteryPanel", "<CurrentMysteryPanel>k__BackingField")?.Pointer ==
                    _page.viewModel?.Pointer &&
                UiAccess.HasNonexclusiveInput(_page) &&
                !(UiAccess.StaticValue("HotFix_Project.UIDialogBase", "<IsShowing>k__BackingField") ??
                    throw new InvalidOperationException("Missing dialogue visibility")).Unbox<bool>()) return Phase != 4;
            return false;
        }
    }
    /// <summary>
    /// In Read, phase 1 is the list, phases 2 to 4 are the detail view, and anything else counts as
    /// unavailable.
    /// </summary>
    private int Phase => (UiAccess.Value(_page!, "CurrentMysteryUIStatus") ??
        throw new InvalidOperationException("Missing mystery UI phase")).Unbox<int>();

    internal void OnEnabled(BaseView view) => Guard(() => {
        if (UiAccess.Script(view) == "MysteryPanel") {
            // Resetting first removes any earlier controller subscription before the new one is
            // added.
            Reset();
            _page = view;
            _list = UiAccess.Binding<Transform>(view, "HidePanel") ?? throw new InvalidOperationException("Missing mystery list");
            _detail = UiAccess.Binding<Transform>(view, "ShowPanel") ?? throw new InvalidOperationException("Missing mystery detail");
            _close = UiAccess.Binding<Button>(view, "CloseBtn") ?? throw new InvalidOperationException("Missing mystery close button");
            _think = UiAccess.Binding<Button>(view, "Trigger") ?? throw new InvalidOperationException("Missing rethink button");
            var listGroup = _list.GetComponent<CanvasGroup>();
            if (listGroup) _groups.Add(listGroup.Pointer);
            _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing mystery controller");
            // `_up` keeps the converted delegate so Reset can unsubscribe that same instance.
            _up = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(OnNativeUp));
            _controller.EventCommonOperateUp += _up;
            _pending = true;
        } else if (_page && UiAccess.Script(view) == "MysteryPaneIteml" &&
                view.transform.IsChildOf(_page!.transform)) {
            var group = UiAccess.Binding<CanvasGroup>(view, "BigImage");
            if (group) _groups.Add(group!.Pointer);
            _pending = true;
        }
    });

    internal void OnDisabled(BaseView view) => Guard(() => {
        // Pointers are compared because the wrapper objects for one native view may differ.
        if (_page?.Pointer == view.Pointer) Reset();
        else if (UiAccess.Script(view) == "MysteryPaneIteml") {
            var group = UiAccess.Binding<CanvasGroup>(view, "BigImage");
            if (group) _groups.Remove(group!.Pointer);
        }
    });

    private void OnNativeUp(string input) => Guard(() => {
        // Only these releases, and only while Ready, mark a navigation-driven read and lift a
        // previous stop.
        if (input is not ("Up" or "Down" or "Left" or "Right" or "Confirm" or "Cancel" or "FastForward") ||
            !Ready) return;
        _manual = true;
        _stopped = false;
        _pending = true;
    });

    internal void OnTextChanged(TMPro.TMP_Text text) {
        if (_page && text) {
            // The hierarchy check runs inside Guard, so a failure disables the handler instead of
            // escaping.
            Guard(() => { if (text.transform.IsChildOf(_page!.transform)) _pending = true; });
        }
    }

    internal void OnActiveChanged(GameObject obj) {
        if (_page && obj) {
            Guard(() => { if (obj.transform.IsChildOf(_page!.transform)) _pending = true; });
        }
    }

    internal void OnAlphaChanged(CanvasGroup group, float value) {
        // Only full opacity counts, so a fade-in triggers one read at its end.
        if (_groups.Contains(group.Pointer) && value >= 1f) _pending = true;
    }

    internal void OnGraphicChanged(Graphic graphic) {
        if (_close && graphic)
            Guard(() => { if (_close!.image?.Pointer == graphic.Pointer && graphic.color.a >= 1f) _pending = true; });
    }

    private BaseView? CurrentListItem() {
        // Looks up the gamepad index in its item list. Returns null for an out-of-range index, for
        // an item outside the list panel, or when the item's SelectedImg is inactive.
        var gamePad = UiAccess.Value(_page!, "m_gamePad") ?? throw new InvalidOperationException("Missing mystery navigation");
        var data = UiAccess.Value(gamePad, "m_data") ?? throw new InvalidOperationException("Missing mystery navigation data");
        var items = UiAccess.Members(UiAccess.Value(data, "m_items"));
        var index = (UiAccess.Value(gamePad, "m_currIndex") ??
            throw new InvalidOperationException("Missing mystery index")).Unbox<int>();
        if (index < 0 || index >= items.Count) return null;
        var item = UiAccess.ModelView(items[index], true);
        var image = item ? UiAccess.Binding<GameObject>(item!, "SelectedImg") : null;
        return item && item!.transform.IsChildOf(_list) && image && image!.activeInHierarchy ? item : null;
    }

    private static string State(BaseView item) {
        var data = UiAccess.Value(item, "CurrentData")?.TryCast<JObject>() ??
            throw new InvalidOperationException("Missing current mystery data");
        // Status 0, 1 and 2 map to localized names, and any other number maps to the unknown
        // label. A non-numeric status throws.
        return int.TryParse(data["status"]?.ToString(), out var value)
            ? Loc.Get(value switch { 0 => "MysteryNew", 1 => "MysteryRead", 2 => "MysteryFinished", _ => "UnknownMysteryState" })
            : throw new InvalidOperationException("Missing current mystery status");
    }

    private static string Label(BaseView view, string field) {
        var text = UiAccess.Binding<TMPro.TMP_Text>(view, field);
        // Inactive or missing labels yield an empty string, which the join and the body-length
        // check rely on.
        return text && text!.isActiveAndEnabled ? UiAccess.Label(text!) : string.Empty;
    }

    private void Read() {
        string raw, identity;
        var phase = Phase;
        switch (phase) {
        case 1:
            if (!_list || !UiAccess.Shown(_list!)) { Unavailable(); return; }
            var item = CurrentListItem();
            // A list read is the item label and its state joined by a full-width comma, or a
            // no-selection message when no item is selected.
            raw = item ? StoryText.Join([Label(item!, "textLable"), State(item!)], "，") : Loc.Get("MysteryNoSelection");
            identity = item ? item!.Pointer.ToString() : "none";
            break;
        case 2 or 3 or 4:
            var detail = UiAccess.ModelView(UiAccess.Value(_page!, "CurrentPaneIteml"), true);
            if (!detail || !detail!.transform.IsChildOf(_detail!)) { Unavailable(); return; }
            var image = UiAccess.Binding<CanvasGroup>(detail!, "BigImage");
            var body = Label(detail!, "desTextLable");
            // The detail is spoken only once its image is fully opaque and its body text is
            // present.
            if (!image || image!.alpha < 1f || body.Length == 0) { Unavailable(); return; }
            var title = Label(detail!, "titleTextLable");
            raw = StoryText.Paragraphs(StoryText.Join([title, State(detail!), body,
                _think && _think!.isActiveAndEnabled && _think!.IsInteractable() ?
                    UiAccess.ButtonText(_think!) : string.Empty], "\n"));
            identity = detail!.Pointer.ToString();
            break;
        default: Unavailable(); return;
        }
        // For example "list:<pointer>:<text>". A changed pointer or changed text makes a new
        // snapshot.
        var snapshot = $"{(phase == 1 ? "list" : "detail")}:{identity}:{raw}";
        if (_snapshot == snapshot && !_repeat) return;
        _snapshot = snapshot;
        // The page heading is prefixed on the first list read after binding and on every repeat,
        // but never to detail reads.
        if (phase == 1 && (!_entered || _repeat)) raw = StoryText.Join([Loc.Get("MysteryPage"), raw], "\n");
        _entered = true;
        // A read is not automatic when it is a repeat or a navigation-driven list read, and Speak
        // receives the negation.
        var automatic = !_repeat && (phase != 1 || !_manual);
        _hasSpeech |= speech.Speak(raw, !automatic);
        // Diagnostic logging stops after 160 reads.
        if (diagnostics && _traceCount++ < 160)
            log($"MYSTERY_READ owner={_page!.GetInstanceID()} phase={phase} repeat={_repeat} automatic={automatic} length={raw.Length}");
    }

    private void Unavailable() {
        // Missing content is announced only when the user explicitly asked for a repeat.
        if (_repeat) _hasSpeech |= speech.Speak(Loc.Get("MissingMysteryText"), true);
    }

    internal void CompletePendingRead() {
        if (!_pending || _failed) return;
        Guard(() => {
            _pending = false;
            // The repeat and manual flags clear even when nothing was read, so a request is not
            // carried to a later change.
            if (Ready && !_stopped) Read();
            _repeat = _manual = false;
        });
    }

    internal bool OnShortcut(bool repeat, bool stop) {
        var handled = false;
        Guard(() => {
            // Returns handled whenever either shortcut is pressed while Ready, even when the key
            // is reserved and no action follows.
            if (!(repeat || stop) || !Ready) return;
            handled = true;
            if (UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.R, Inputs)) return;
            if (stop) {
                Suspend();
                // Suspend clears the pending flags first, so `_stopped` is set only after them.
                _stopped = true;
                speech.Stop();
            } else {
                _stopped = false;
                _pending = _repeat = true;
                CompletePendingRead();
            }
        });
        return handled;
    }

    internal void OnModalClosed() {
        if (!_page) return;
        // Clearing the snapshot makes the same content speak again after a modal closes.
        _snapshot = string.Empty;
        _pending = true;
    }

    internal void OnFocusChanged(bool focused) {
        // Losing focus silences speech, and regaining it behaves like a closed modal, which forces
        // a fresh read.
        if (!focused) Guard(Suspend);
        else OnModalClosed();
    }

    private void Suspend() {
        _pending = _repeat = _manual = false;
        if (_hasSpeech) speech.Stop();
        _hasSpeech = false;
    }

    internal void Reset() {
        // Detaches from the controller before the references are dropped.
        if (_controller && _up != null) _controller!.EventCommonOperateUp -= _up;
        Suspend();
        _page = null;
        _list = _detail = null;
        _close = _think = null;
        _controller = null;
        _up = null;
        _snapshot = string.Empty;
        _groups.Clear();
        _entered = _stopped = false;
    }

    private void Guard(Action action) {
        // After the first failure every guarded action is skipped, and Reset stops further reads.
        if (_failed) return;
        try { action(); }
        catch (Exception exception) {
            _failed = true;
            Reset();
            log($"MYSTERY_DISABLED_AFTER_ERROR {exception}");
            speech.Speak(Loc.Get("MysteryFailed"), false);
        }
    }
}
