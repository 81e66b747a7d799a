/*
 * Turns a deductive-inference view into screen-reader speech. OnEnabled binds the view's widgets
 * and subscribes to controller taps and game events. Those hooks and the other UI hooks only set
 * or clear the `_pending` request flag or suspend speech; the actual read happens later, when
 * CompletePendingRead is called. Every entry point runs through Guard, so the first exception
 * disables the handler, and Reset unsubscribes the delegates that OnEnabled added.
 */
using System.Security.Cryptography;
using BasicFunction;
using BelbeMex.SystemUi;
using BepInEx;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BelbeMex.Exploration;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;

namespace BelbeMex.DeductiveInference;

internal sealed partial class DeductiveInferenceHandler
{
    /// <summary>
    /// Controller tap names that count as input for this view. Ordinal comparison means case must
    /// match exactly.
    /// </summary>
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
    {
        "Left", "Right", "Up", "Down", "Rethink", "Mystery",
        "DeductiveInference_Small", "DeductiveInference_Big", "Cancel"
    };

    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    /// <summary>
    /// Last seen activeSelf for each object pointer, so repeated notifications with the same value
    /// are ignored.
    /// </summary>
    private readonly Dictionary<nint, bool> _active = new();
    /// <summary>
    /// Last alpha bucket for each canvas group pointer: 0 when fully transparent, 1 when fully
    /// opaque, -1 in between.
    /// </summary>
    private readonly Dictionary<nint, int> _alpha = new();
    private BaseView? _view;
    private nint _owner;
    private nint _selected;
    private ScrollRect? _scroll;
    private GameObject? _scene, _cannot;
    private Image? _picture;
    private Slider? _scale;
    private Button? _think, _checkScene, _close;
    private VirtualControllerManager? _controller;
    private Il2CppSystem.Action<string>? _tap;
    private EventManager? _events;
    private Il2CppSystem.Action<EventParam>? _opened, _closed, _changed;
    /// <summary>
    /// Picture only accepts true here; Reset sets it back to null.
    /// </summary>
    private bool? _verified;
    private string _nodeText = string.Empty, _controls = string.Empty;
    private bool _pending, _manual, _repeat, _entered, _inScene, _suspended, _stopped, _hasSpeech, _unavailable;
    private bool _failed;
    /// <summary>
    /// Count of trace lines written; Trace stops logging after 120.
    /// </summary>
    private int _traces;

    internal DeductiveInferenceHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    { _speech = speech; _log = log; _diagnostics = diagnostics; }

    /// <summary>
    /// Becomes false as soon as Guard records a failure, whatever the view's state.
    /// </summary>
    private bool Active => !_failed && UiAccess.Active(_view);
    /// <summary>
    /// After a stop, no read is requested until a tap, the open event or the repeat shortcut clears
    /// `_stopped`.
    /// </summary>
    private void Request() { if (!_stopped) _pending = true; }

    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        // Views from other scripts only matter while this one is active: one that takes input
        // suspends speech, and any of them triggers a re-read.
        if (UiAccess.Script(view) != "DeductiveInferenceMain")
        {
            if (Active)
            {
                if (UiAccess.HasInput(view)) Suspend();
                Request();
            }
            return;
        }
        // Re-enabling the same view with the same view model only re-reads. A new view or model
        // runs Reset first, so old subscriptions are dropped before new bindings are made.
        if (_view?.Pointer == view.Pointer && _owner == view.viewModel?.Pointer) { Request(); return; }
        Reset();
        _view = view;
        _owner = view.viewModel?.Pointer ?? nint.Zero;
        _scroll = UiAccess.Binding<ScrollRect>(view, "scrollRect");
        _scene = UiAccess.Binding<GameObject>(view, "scene");
        _cannot = UiAccess.Binding<GameObject>(view, "cannotObj");
        _picture = _scene?.transform.Find("ImageScene")?.GetComponent<Image>();
        _scale = UiAccess.Binding<Slider>(view, "scaleSlider");
        _think = UiAccess.Binding<Button>(view, "jumpButton");
        _checkScene = UiAccess.Binding<Button>(view, "checkSceneButton");
        _close = UiAccess.Binding<Button>(view, "closeButton");
        // Throws rather than running without input; Guard catches the exception and disables the
        // handler.
        _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing brain-map input controller");
        // Converted to an Il2Cpp delegate so the game can invoke it, and kept in `_tap` so Reset
        // can remove the same instance.
        _tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(input => Guard(() =>
        {
            if (!Inputs.Contains(input) || !Foreground()) return;
            _stopped = false;
            // Directional input marks the next read as manual; |= keeps the mark until
            // ClearRequest.
            _manual |= input is "Left" or "Right" or "Up" or "Down";
            Request();
        })));
        _controller.EventCommonOperateTap += _tap;
        _events = EventManager.Ins ?? throw new InvalidOperationException("Missing brain-map event manager");
        _opened = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(new Action<EventParam>(_ => Guard(() =>
        {
            if (Active) { _stopped = false; Request(); }
        })));
        _closed = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(new Action<EventParam>(_ => Guard(Suspend)));
        _changed = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(new Action<EventParam>(_ => Guard(Request)));
        _events.AddListener("OpenDeductiveInference", _opened);
        // Closing, scene change and returning to the main scene all suspend speech through one
        // shared delegate.
        foreach (var name in new[] { "CloseDeductiveInference", "SceneChange", "BackToMainScene" }) _events.AddListener(name, _closed);
        // A language change or resume triggers a re-read.
        foreach (var name in new[] { "changeLanguageType", "ResumeGame" }) _events.AddListener(name, _changed);
        Request();
        Trace($"DEDUCTIVE_ENABLED owner={view.GetInstanceID()}");
    });

    internal void OnStarted(BaseView view) => Guard(() =>
    {
        // A view starting inside the tracked view triggers a re-read.
        if (Active && view.transform.IsChildOf(_view!.transform)) Request();
    });

    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        // Disabling the tracked view itself tears everything down; any other view only re-reads.
        if (_view?.Pointer == view.Pointer) { Reset(); return; }
        if (Active) Request();
    });

    internal void OnPrepared(DialogTextEffect effect) => Guard(() => { if (Active) Suspend(); });

    /// <summary>
    /// True when the target is inside the view, or the view is inside the target (including the
    /// view itself).
    /// </summary>
    private bool Related(Transform target) => target.IsChildOf(_view!.transform) || _view.transform.IsChildOf(target);

    internal void OnActiveChanged(GameObject target) => Guard(() =>
    {
        if (!_view || !target || !Related(target.transform)) return;
        // Skips a notification when activeSelf matches the value recorded last time.
        if (_active.TryGetValue(target.Pointer, out var previous) && previous == target.activeSelf) return;
        _active[target.Pointer] = target.activeSelf;
        if (!target.activeInHierarchy)
        {
            // A hidden descendant re-reads. Hiding the view, one of its ancestors, or the scroll
            // rect's object suspends speech instead.
            if (!_view!.transform.IsChildOf(target.transform) && target.Pointer != _scroll?.gameObject.Pointer) { Request(); return; }
            Suspend();
            return;
        }
        Request();
    });

    internal void OnAlphaChanged(CanvasGroup group, float value) => Guard(() =>
    {
        if (!Active || !group || !Related(group.transform)) return;
        // Example: a value of 0.5 maps to -1, so a fade in progress neither suspends nor re-reads;
        // only reaching 0 or 1 acts.
        int next = value <= 0 ? 0 : value >= 1 ? 1 : -1;
        if (_alpha.TryGetValue(group.Pointer, out var previous) && previous == next) return;
        _alpha[group.Pointer] = next;
        // Only a transparent group that contains the view suspends speech, while a related group
        // reaching full opacity re-reads.
        if (next == 0 && _view!.transform.IsChildOf(group.transform)) Suspend();
        else if (next == 1) Request();
    });

    internal void OnInteractableChanged(CanvasGroup group, bool value) => Guard(() =>
    { if (Active && _view!.transform.IsChildOf(group.transform)) { if (value) Request(); else Suspend(); } });

    internal void OnTextChanged(TMP_Text text) => Guard(() =>
    { if (Active && text && text.transform.IsChildOf(_view!.transform)) Request(); });

    internal void OnGraphicChanged(Graphic graphic) => Guard(() =>
    { if (Active && graphic && graphic.Pointer == _picture?.Pointer) Request(); });

    /// <summary>
    /// Returns the label only when the text is active, enabled and not transparent, either itself
    /// or through its parents; otherwise returns empty.
    /// </summary>
    private static string Visible(TMP_Text? text) => text && text!.isActiveAndEnabled
        && text.alpha > 0 && text.canvasRenderer.GetInheritedAlpha() > 0 ? UiAccess.Label(text) : string.Empty;
    private static string FieldText(BaseView view, string name) => Visible(UiAccess.Binding<TMP_Text>(view, name));
    private string NodeText(BaseView node)
    {
        // Type 0 gets title, selection, running text and think availability; any other type is
        // composed from the cause alone.
        var state = InvestigationAccess.Int(node.viewModel, "type");
        // While the cannot object is shown, the main view's unLock field supplies the reason.
        string cause = _cannot!.activeInHierarchy ? FieldText(_view!, "unLock") : string.Empty;
        if (state != 0) return DeductiveNodeText.Compose(state, string.Empty, string.Empty, string.Empty, false, cause);
        var select = UiAccess.Binding<Image>(node, "SelectImage");
        var running = UiAccess.Binding<GameObject>(node, "RunningState");
        // Thinking is possible only when the view model's currentJumoButton flag is set and the
        // cannot object is hidden.
        bool canThink = InvestigationAccess.Bool(_view!.viewModel, "currentJumoButton") && !_cannot!.activeInHierarchy;
        return DeductiveNodeText.Compose(state, FieldText(node, "ShowText"), Visible(select?.transform.Find("Text")?.GetComponent<TMP_Text>()),
            running && running!.activeInHierarchy ? FieldText(node, "RunningText") : string.Empty, canThink, cause);
    }

    private string Controls()
    {
        var values = new List<string>();
        // The think and check-scene buttons are listed only when visible, with a disabled note
        // added when a button is not interactable.
        foreach (var item in new[] { (_think, "think"), (_checkScene, "checkScene") })
        {
            var button = item.Item1;
            if (button && button!.isActiveAndEnabled && UiAccess.Shown(button.transform))
                values.Add(StoryText.Join([FieldText(_view!, item.Item2),
                    button.IsInteractable() ? string.Empty : Loc.Get("DeductiveButtonDisabled")], "\n"));
        }
        // Close availability is always announced, taken from the view model flag.
        values.Add(Loc.Get(InvestigationAccess.Bool(_view!.viewModel, "currentCloseButton") ? "DeductiveCanClose" : "DeductiveCannotClose"));
        if (_scale!.isActiveAndEnabled && UiAccess.Shown(_scale.transform))
            values.Add(string.Format(Loc.Culture, Loc.Get("DeductiveScale"), ExplorationText.Number(100 * _scale.value)));
        return StoryText.Join(values, "\n");
    }

    /// <summary>
    /// The scene picture counts only after sources are verified and the image shows the expected
    /// sprite, with both its rect and its texture exactly 2048 by 922.
    /// </summary>
    private bool Picture() => _verified == true && _picture && _picture!.isActiveAndEnabled
        && _picture.color.a > 0 && _picture.canvasRenderer.GetInheritedAlpha() > 0 && UiAccess.Shown(_picture.transform)
        && _picture.overrideSprite && _picture.overrideSprite!.name == "C0_Icon_Game_AnFaXianChang"
        && _picture.overrideSprite.rect == new Rect(0, 0, 2048, 922)
        && _picture.overrideSprite.texture && _picture.overrideSprite.texture.width == 2048 && _picture.overrideSprite.texture.height == 922;

    /// <summary>
    /// Hashes three asset bundles with SHA-256 and compares the uppercase hex with the expected
    /// value. A missing file or any mismatch returns false at once.
    /// </summary>
    private static bool VerifySources()
    {
        foreach (var item in new[]
        {
            ("mainasset_assets_uiprefabs_deductiveinferenceprefab.bundle", "53B340368FD671C3F3A32B266DAB3E037A2B5C104155AA1894E0AC743ECDCD32"),
            ("mainasset_assets_art_icon_minigame_c0.bundle", "1A69C3D09A331D3CE28F4B8F2632941E3936D6DCF5495B22C9876DFBD13BD9D3"),
            ("mainasset_assets_scene_chapter_0_c0_scene_london-2.bundle", "2895472A20B28937295CFCA04FCD7F359EEE578D2D5A74B1C6CA5954FB403280")
        })
        {
            var path = Path.Combine(Paths.GameRootPath, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset", item.Item1);
            if (!File.Exists(path)) return false;
            using var file = File.OpenRead(path);
            using var sha = SHA256.Create();
            if (Convert.ToHexString(sha.ComputeHash(file)) != item.Item2) return false;
        }
        return true;
    }

    /// <summary>
    /// The repeat and stop hints become empty strings when F6 or F7 is reserved.
    /// </summary>
    private static string Help(bool scene) => StoryText.Join([Loc.Get(scene ? "DeductiveSceneHelp" : "DeductiveNativeHelp"),
        UiAccess.KeyReserved(KeyCode.F6) ? string.Empty : Loc.Get("DeductiveRepeatHelp"),
        UiAccess.KeyReserved(KeyCode.F7) ? string.Empty : Loc.Get("DeductiveStopHelp")], "\n");

    internal void CompletePendingRead()
    {
        // Reads only when some hook has requested it, outside the event callbacks themselves.
        if (_pending) Guard(ReadPending);
    }

    internal bool OnShortcut(bool repeat, bool stop)
    {
        // Reports the shortcut as handled whenever the view is in the foreground, even if the key
        // turns out to be reserved.
        bool handled = false;
        Guard(() =>
        {
            if (!Foreground()) return;
            handled = true;
            // A reserved F6 or F7 is left to the game, yet is still reported as handled.
            if (!(repeat || stop) || UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.F6)) return;
            if (stop) Stop();
            else { _stopped = false; _repeat = true; Request(); }
        });
        return handled;
    }

    internal void Stop()
    {
        if (!Active) return;
        // Besides silencing speech, this blocks further requests until new input clears the flag.
        _stopped = true;
        ClearRequest();
        _speech.Stop();
        _hasSpeech = false;
    }

    private void ClearRequest() => _pending = _manual = _repeat = false;
    private void Suspend()
    {
        ClearRequest();
        if (_hasSpeech) _speech.Stop();
        _hasSpeech = false;
        // Sets `_suspended` only once `_entered` is true; otherwise the flag is left as it is.
        _suspended |= _entered;
    }

    private void Say(string text, bool manual)
    {
        _speech.Speak(StoryText.Paragraphs(text), manual);
        // Lets Suspend stop speech only when this handler actually spoke.
        _hasSpeech = true;
    }

    /// <summary>
    /// Losing focus suspends speech; regaining it re-reads, but only while active.
    /// </summary>
    internal void OnFocusChanged(bool focused) => Guard(() => { if (!focused) Suspend(); else if (Active) Request(); });

    internal void Reset()
    {
        // Suspend runs first, so current speech stops before references are dropped.
        Suspend();
        // Removes the exact delegate instances and event names used in OnEnabled; anything else
        // would leave listeners attached.
        if (_controller is not null && _tap is not null) _controller.EventCommonOperateTap -= _tap;
        if (_events is not null)
        {
            if (_opened is not null) _events.RemoveListener("OpenDeductiveInference", _opened);
            if (_closed is not null) foreach (var name in new[] { "CloseDeductiveInference", "SceneChange", "BackToMainScene" }) _events.RemoveListener(name, _closed);
            if (_changed is not null) foreach (var name in new[] { "changeLanguageType", "ResumeGame" }) _events.RemoveListener(name, _changed);
        }
        _controller = null; _tap = null; _events = null; _opened = _closed = _changed = null;
        _view = null; _owner = _selected = nint.Zero; _scroll = null; _scene = _cannot = null; _picture = null;
        _scale = null; _think = _checkScene = _close = null; _active.Clear(); _alpha.Clear(); _verified = null;
        _nodeText = _controls = string.Empty;
        // `_failed` and `_traces` are not cleared, so a failed handler stays disabled after Reset.
        _entered = _inScene = _suspended = _stopped = _hasSpeech = _unavailable = false;
    }

    private void Trace(string text)
    {
        if (_diagnostics && _traces++ < 120) _log(text);
    }

    private void Guard(Action action)
    {
        // After a failure, every guarded call does nothing.
        if (_failed) return;
        try { action(); }
        catch (Exception error)
        {
            // Set before Reset, so guarded calls made during cleanup do nothing; the user then
            // hears a failure message.
            _failed = true;
            Reset();
            _log($"DEDUCTIVE_DISABLED_AFTER_ERROR {error}");
            _speech.Speak(Loc.Get("DeductiveModuleFailed"), false);
        }
    }
}
