/*
 * Watches one failure panel and turns UI events that touch it into a pending read request, which
 * CompletePendingRead later carries out. OnEnabled captures the panel, and Attach hooks the
 * virtual controller: a press of a listed input silences speech and arms, and the following tap
 * asks for a reread. Stop and focus loss clear pending work, and _stopped blocks new requests
 * until a controller press or a shortcut clears it. Guard wraps the event handlers, and after the
 * first exception it resets, announces the failure and ignores every later guarded call.
 */
using System.Linq;
using BelbeMex.SystemUi;

namespace BelbeMex.Stealth;

// Reads the native Game Failed screen when it is shown or changes, and handles
// its repeat, overview and stop shortcuts.
internal sealed partial class StealthFailureHandler
{
    private readonly Speech.TolkSpeech _speech;
    private readonly System.Action<string> _log;
    private readonly bool _diagnostics;
    private BaseView _view;
    private nint _owner;
    private BasicFunction.VirtualControllerManager _controller;
    private Il2CppSystem.Action<string> _down, _tap;
    private bool? _verified;
    /// <summary>
    /// _armed pairs a controller press with its tap, and _failed stays set for the rest of the
    /// handler's life once Guard catches an error.
    /// </summary>
    private bool _pending, _manual, _overview, _entered, _stopped, _armed, _failed;
    private bool _hasSpeech;
    private bool _artMatched;
    private int _traces;
    private string _snapshot = string.Empty;
    /// <summary>
    /// These controller actions count as reading inputs, and the same set goes to KeyReserved when
    /// R is checked.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Inputs = new(System.StringComparer.Ordinal)
    { "Left", "Right", "Confirm", "HorizontalSwitch", "UIConfirm" };
    internal StealthFailureHandler(Speech.TolkSpeech speech, System.Action<string> log, bool diagnostics)
    { _speech = speech; _log = log; _diagnostics = diagnostics; }
    internal bool IsActive => UiAccess.Active(_view);
    /// <summary>
    /// Requests are dropped while stopped or while the panel is not active, so nothing queues up
    /// for a hidden screen.
    /// </summary>
    private void Request() { if (!_stopped && IsActive) _pending = true; }

    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        // Any other page opening only asks the failure screen, while shown, to be read again.
        if (UiAccess.Script(view) != "StealthGameFailurePanel") { Request(); return; }
        _view = view;
        // OnStarted later replaces this with the view model's pointer once it exists.
        _owner = view is null ? System.IntPtr.Zero : view.Pointer;
        Attach();
        Request();
    });

    internal void OnStarted(BaseView view) => Guard(() =>
    {
        // Views are matched by native pointer; calling Attach again is harmless because it returns
        // at once when a controller is already hooked.
        if (_view?.Pointer == view.Pointer) { _owner = view.viewModel?.Pointer ?? System.IntPtr.Zero; Attach(); Request(); }
    });

    private void Attach()
    {
        // Unity's bool conversion treats a destroyed controller as absent, so a stale one does not
        // block hooking a new one.
        if (_controller || !IsActive) return;
        _controller = BasicFunction.VirtualControllerManager.Ins;
        if (!_controller) return;
        // The converted delegates are kept in fields so Reset can remove exactly the instances
        // that were added.
        _down = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new System.Action<string>(
            (string input) => Guard(() =>
            {
                if (!Inputs.Contains(input) || !Ready()) return;
                _stopped = false;
                _armed = true;
                if (_hasSpeech) { _speech.Stop(); _hasSpeech = false; } })));
        _tap = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new System.Action<string>(
            (string input) => Guard(() =>
            {
                // A tap counts only after a matching press while not stopped, and clearing _armed
                // makes each press yield at most one read.
                if (_stopped || !_armed || !Inputs.Contains(input)) return;
                _armed = false;
                if (Ready()) { _manual = true; Request(); }
            })));
        _controller.EventCommonOperateDown += _down;
        _controller.EventCommonOperateTap += _tap;
    }

    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        // The panel's own disable resets state without cutting speech that has already started.
        if (_view?.Pointer == view.Pointer) Reset(false);
        else if (IsActive) { _snapshot = string.Empty; Request(); }
    });

    internal void OnActiveChanged(UnityEngine.GameObject target) => Guard(() =>
    {
        // Activation of an ancestor or a descendant of the panel can change what is shown, so both
        // directions trigger a reread.
        if (IsActive && target && (target.transform.IsChildOf(_view.transform) ||
                _view.transform.IsChildOf(target.transform))) Request();
    });

    internal void OnTextChanged(TMPro.TMP_Text text) => Guard(() =>
    {
        if (IsActive && text && text.transform.IsChildOf(_view.transform)) Request();
    });

    internal void OnGraphicChanged(UnityEngine.UI.Graphic graphic) => Guard(() =>
    {
        if (IsActive && graphic && graphic.transform.IsChildOf(_view.transform)) Request();
    });

    private UnityEngine.UI.Button Button(string name)
        => UiAccess.Binding<UnityEngine.UI.Button>(_view, name);

    private static bool Available(UnityEngine.UI.Button button)
        => button && button.isActiveAndEnabled && button.IsInteractable() &&
            StealthAccess.FullyShown(button.transform);

    private static string Label(UnityEngine.UI.Button button)
    {
        // Only texts that are enabled, opaque and fully shown are kept; the label is empty unless
        // exactly one remains.
        var texts = button.GetComponentsInChildren<TMPro.TMP_Text>().Where(t => t && t.isActiveAndEnabled &&
            t.color.a > 0f && t.canvasRenderer.GetInheritedAlpha() >= 1f &&
            StealthAccess.FullyShown(t.transform)).ToArray();
        return texts.Length == 1 ? Story.StoryText.Clean(texts[0].text) : string.Empty;
    }

    private string Title()
    {
        // The flag is cleared first, so every early return leaves it false.
        _artMatched = false;
        var graphic = _view.transform.Find("BG")?.GetComponent<UnityEngine.UI.Image>();
        if (!graphic || !graphic.isActiveAndEnabled || graphic.color.a < 1f ||
                graphic.canvasRenderer.GetInheritedAlpha() < 1f ||
                !StealthAccess.FullyShown(graphic.transform))
            return Localization.Loc.Get("StealthFailureTitleUnavailable");
        var sprite = graphic.sprite;
        var texture = sprite ? sprite.texture : null;
        // The art must be exactly 2048 by 922 pixels, use the whole texture, and carry the
        // texture's name; anything else gives the unavailable title.
        if (!sprite || !texture || texture.name != sprite.name || texture.width != 2048 ||
                texture.height != 922 || sprite.rect != new UnityEngine.Rect(0f, 0f, 2048f, 922f))
            return Localization.Loc.Get("StealthFailureTitleUnavailable");
        var key = sprite.name switch
        {
            "StealthGameFailureBG" => "StealthFailureTitleCn",
            "StealthGameFailureBG_TC" => "StealthFailureTitleTc",
            "StealthGameFailureBG_EN" => "StealthFailureTitleEn",
            _ => null
        };
        _artMatched = key is not null;
        return Localization.Loc.Get(key ?? "StealthFailureTitleUnavailable");
    }

    internal void CompletePendingRead()
    {
        Guard(ReadPending);
    }

    internal bool OnShortcut(bool repeat, bool overview, bool stop)
    {
        bool handled = false;
        Guard(() =>
        {
            if (!(repeat || overview || stop) || !Ready()) return;
            // When several flags are set, stop wins over overview and overview over repeat, so
            // repeat together with stop checks F7.
            UnityEngine.KeyCode key = stop ? UnityEngine.KeyCode.F7 :
                overview ? UnityEngine.KeyCode.F6 :
                UnityEngine.KeyCode.R;
            // A reserved key leaves the shortcut unhandled, and the method returns false.
            if (UiAccess.KeyReserved(key, key == UnityEngine.KeyCode.R ? Inputs : null)) return;
            handled = true;
            if (stop) Stop();
            else { _stopped = false; _manual = true; _overview = overview; _armed = false; Request(); CompletePendingRead(); }
        });
        return handled;
    }

    private void Suspend()
    {
        // Suspend leaves _stopped untouched, so focus loss does not keep the screen silent once
        // focus returns.
        _pending = _manual = _overview = _armed = false;
        if (_hasSpeech) _speech.Stop();
        _hasSpeech = false;
    }

    internal void Stop()
    {
        // Only a shown screen is stopped, so a stop pressed elsewhere does not silence it when it opens.
        if (!IsActive) return;
        _stopped = true;
        Suspend();
    }

    internal void OnFocusChanged(bool focused) => Guard(() =>
    {
        if (!focused) { Suspend(); return; }
        // Clearing the snapshot and requesting a read makes the screen speak again when focus
        // comes back.
        _snapshot = string.Empty;
        Request();
    });

    internal void Reset(bool stopSpeech = true)
    {
        if (stopSpeech) Suspend();
        if (_controller)
        {
            // Unsubscribing runs before the fields are cleared, because afterwards the delegate
            // instances can no longer be reached.
            if (_down is not null) _controller.EventCommonOperateDown -= _down;
            if (_tap is not null) _controller.EventCommonOperateTap -= _tap;
        }
        _controller = null; _down = _tap = null; _view = null; _owner = System.IntPtr.Zero;
        _verified = null;
        _pending = _manual = _overview = _entered = _stopped = _armed = _hasSpeech = false;
        _snapshot = string.Empty;
    }

    private void Guard(System.Action action)
    {
        if (_failed) return;
        try { action(); }
        catch (System.Exception e)
        {
            // _failed is set before Reset so that no later guarded call runs, even if Reset itself
            // throws.
            _failed = true;
            Reset();
            _log("STEALTH_FAILURE_DISABLED_AFTER_ERROR " + e);
            _speech.Speak(Localization.Loc.Get("StealthFailureFailed"), false);
        }
    }
}
