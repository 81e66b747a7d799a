/*
 * Speaks the selected button of one collection menu page through screen-reader speech. Lifecycle
 * callbacks bind the page and its panels, buttons and controller tap event, and most events only
 * mark a read as pending; CompletePendingRead later performs it if the page is ready and speech is
 * not stopped. A snapshot of generation, button and label suppresses repeats of the same
 * announcement. Every entry point runs inside Guard, so the first exception resets the handler and
 * disables it for the rest of its life.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BasicFunction;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.CollectionMenu;

internal sealed partial class CollectionMenuHandler
{
    /// <summary>
    /// Keys are the binding names fetched on enable; values are the localization keys spoken when a
    /// button shows no text.
    /// </summary>
    private static readonly Dictionary<string, string> Labels =
        new(StringComparer.Ordinal)
        {
            ["achievementBtn"] = "CollectionAchievements",
            ["gameEndBtn"] = "CollectionEndings",
            ["favoritesBtn"] = "CollectionFavorites",
            ["closeBtn"] = "CollectionClose"
        };
    /// <summary>
    /// Passed to UiAccess.KeyReserved when a shortcut key is checked.
    /// </summary>
    private static readonly HashSet<string> Inputs =
        new(new[] { "Up", "Down", "Left", "Right", "Confirm", "Cancel" }, StringComparer.Ordinal);
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private readonly Dictionary<string, Button> _buttons =
        new(StringComparer.Ordinal);
    private BaseView? _page;
    private GameObject? _main;
    private GameObject[] _children = Array.Empty<GameObject>();
    private VirtualControllerManager? _controller;
    private Il2CppSystem.Action<string>? _tap;
    /// <summary>
    /// Cleared wherever the same button must be spoken again even though its label has not changed.
    /// </summary>
    private string _snapshot = string.Empty;
    /// <summary>
    /// Raised on each bind and reset, so snapshots from an earlier binding can never match.
    /// </summary>
    private long _generation;
    private int _traceCount;
    private bool _pending, _repeat, _entered, _stopped, _automatic = true, _hasSpeech;
    private bool _failed;

    internal CollectionMenuHandler(TolkSpeech speech, Action<string> log,
        bool diagnostics) { _speech = speech; _log = log; _diagnostics = diagnostics; }
    internal bool IsActive => _page.Active();
    /// <summary>
    /// The page counts as ready only when the main panel is shown, every sub-panel is inactive, the
    /// page has input and isShowingPop is true; a missing isShowingPop throws and so disables the
    /// handler through Guard.
    /// </summary>
    private bool Ready() =>
        IsActive && _main && UiAccess.Shown(_main.transform) &&
        _children.All(child => child && !child.activeInHierarchy) &&
        UiAccess.HasInput(_page) &&
        (UiAccess.Value(_page, "isShowingPop") ??
            throw new InvalidOperationException("Missing collection visibility state"))
            .Unbox<bool>();

    private bool Child(BaseView view) =>
        _children.Any(child => child && view.transform.IsChildOf(child.transform));
    private T Binding<T>(string name) where T : Il2CppObjectBase =>
        UiAccess.Binding<T>(_page, name) ??
        throw new InvalidOperationException("Missing collection binding: " + name);

    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        if (UiAccess.Script(view) == "AchievementMainPanel")
        {
            // Reset clears the old subscription and buttons first, so the Add calls below cannot
            // hit duplicate keys.
            Reset(); _page = view; _generation++;
            _main = Binding<GameObject>("mainPanel");
            _children = new[]
            {
                Binding<GameObject>("achievementPanel"),
                Binding<GameObject>("gameEndPanel"),
                Binding<GameObject>("favoritesPanel")
            };
            foreach (string name in Labels.Keys) _buttons.Add(name, Binding<Button>(name));
            _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing collection input controller");
            // The wrapped delegate is kept so the same instance can be unsubscribed in Reset.
            _tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(OnNativeInput));
            _controller.EventCommonOperateTap += _tap;
            Schedule(true);
            Trace($"COLLECTION_MENU_ENABLED owner={view.GetInstanceID()} generation={_generation}");
        }
        else if (IsActive && (Child(view) || UiAccess.Script(view) is
            "NormalPop" or "ContinuePage" or "SettingPage" or
            "SaveOrLoadGamePage")) { Suspend(); _automatic = true; }
    });

    internal void OnStarted(BaseView view)
    {
        Guard(() =>
        {
            if (_page?.Pointer == view.Pointer) Schedule(true);
        });
    }
    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        if (_page?.Pointer == view.Pointer) Reset();
        else if (IsActive && Child(view)) { _snapshot = string.Empty; Schedule(true); }
    });
    internal void OnModalClosed() => Guard(() =>
    {
        if (IsActive) { _snapshot = string.Empty; Schedule(true); }
    });
    internal void OnSelectionChanged(EventSystem system) =>
        Guard(() => { if (IsActive && system.currentSelectedGameObject) Schedule(); });
    internal void OnActiveChanged(GameObject? target) => Guard(() =>
    {
        if (!IsActive || !target || !target.transform.IsChildOf(_page!.transform))
            return;
        if (Ready()) Schedule();
        else { Suspend(); _automatic = true; }
    });
    private void OnNativeInput(string input) => Guard(() =>
    {
        // Only directional controller input counts, and it marks the next read as user-driven
        // rather than automatic.
        if (input is not ("Up" or "Down" or "Left" or "Right") ||
            !Application.isFocused || !Ready()) return;
        _stopped = false; _automatic = false; Schedule();
    });

    /// <summary>
    /// Reading is deferred; the automatic flag stays set until a read consumes it.
    /// </summary>
    private void Schedule(bool automatic = false)
    {
        _pending = true;
        if (automatic) _automatic = true;
    }

    internal void CompletePendingRead() => Guard(() =>
    {
        if (!_pending) return;
        _pending = false;
        if (!_stopped && Application.isFocused && Ready()) Read();
        // Repeat is cleared even when no read happened, so it never outlives one pending read.
        _repeat = false;
    });

    /// <summary>
    /// The menu button the selection is on, with its binding name; null when the selection is on
    /// none of them.
    /// </summary>
    private KeyValuePair<string, Button>? CurrentButton()
    {
        GameObject? selected = EventSystem.current?.currentSelectedGameObject;
        if (!selected) return null;
        foreach (KeyValuePair<string, Button> pair in _buttons)
            if (pair.Value && pair.Value.isActiveAndEnabled && selected!.transform.IsChildOf(pair.Value.transform)) return pair;
        return null;
    }

    private void Read()
    {
        KeyValuePair<string, Button>? selection = CurrentButton();
        // With nothing selected, only an explicit repeat announces the lack of focus.
        if (selection is null) { if (_repeat) Speak(Loc.Get("NoFocus"), false); return; }
        KeyValuePair<string, Button> current = selection.Value;
        string label = current.Value.GetComponentsInChildren<TMPro.TextMeshProUGUI>(false)
            .Where(text => text && text!.isActiveAndEnabled)
            .Select(text => UiAccess.Label(text!)).Join(" ");
        if (label.Length == 0) label = Loc.Get(Labels[current.Key]);
        // For example "3:<pointer>:Endings"; the same button and label in the same generation
        // produce an equal snapshot.
        string snapshot = $"{_generation}:{current.Value.Pointer}:{label}";
        if (!_repeat && snapshot == _snapshot) return;
        // The first read after binding puts the menu name on its own line before the label.
        string output = _entered ? label : new[] { Loc.Get("CollectionMenuName"), label }.Join("\n");
        // A repeat is never treated as automatic, and the automatic flag is consumed by this read.
        _entered = true; _snapshot = snapshot; bool automatic = !_repeat && _automatic; _automatic = false;
        Trace($"COLLECTION_MENU_READ owner={_page!.GetInstanceID()} generation={_generation} selection={current.Value.GetInstanceID()} automatic={automatic} repeat={_repeat} length={output.Length}");
        Speak(output, automatic);
    }

    internal bool OnShortcut(bool repeat, bool stop)
    {
        bool handled = false;
        Guard(() =>
        {
            // handled is set before the reservation check, so a reserved key still reports handled
            // but does nothing.
            if ((!repeat && !stop) || !Application.isFocused || !Ready()) return;
            handled = true;
            if (UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.R, Inputs))
                return;
            // Stopping sets _stopped, which blocks pending reads until directional input, repeat
            // or regained focus clears it.
            if (stop) { Suspend(); _stopped = true; _speech.Stop(); }
            else { _stopped = false; _repeat = true; Schedule(); CompletePendingRead(); }
        });
        return handled;
    }

    internal void OnFocusChanged(bool focused) => Guard(() =>
    {
        if (!focused) Suspend();
        else if (IsActive) { _stopped = false; _snapshot = string.Empty; Schedule(true); }
    });
    private void Speak(string text, bool automatic) =>
        _hasSpeech = _speech.Speak(text, !automatic) || _hasSpeech;

    private void Suspend()
    {
        _pending = _repeat = false; if (_hasSpeech) _speech.Stop(); _hasSpeech = false;
    }
    internal void Reset()
    {
        // The tap handler is removed only while both the controller and the delegate still exist.
        if (_controller && _tap is not null) _controller!.EventCommonOperateTap -= _tap;
        Suspend(); _page = null; _main = null; _children = Array.Empty<GameObject>();
        _buttons.Clear(); _controller = null; _tap = null; _snapshot = string.Empty;
        _entered = _stopped = false; _automatic = true; _generation++;
    }
    private void Trace(string text)
    {
        // Short-circuiting means the counter advances only with diagnostics on, capping output at
        // 120 lines per instance.
        if (_diagnostics && _traceCount++ < 120) _log(text);
    }
    private void Guard(Action action)
    {
        // After one failure every guarded entry point is a no-op; the failure notice calls speech
        // directly, outside Guard.
        if (_failed) return;
        try { action(); }
        catch (Exception exception)
        {
            _failed = true; Reset(); _log("COLLECTION_MENU_DISABLED_AFTER_ERROR " + exception);
            _speech.Speak(Loc.Get("CollectionMenuFailed"), false);
        }
    }
}
