/*
 * Speaks the hot area under the gamepad cursor on the investigation mini-game page and adds
 * shortcuts to repeat, stop, browse and confirm. OnEnabled binds to a page run by the
 * LittleGameNewKanChaManager script, caches its transforms and subscribes three delegates to the
 * virtual controller; Reset unsubscribes them and clears all state. Native input and UI events
 * only set _pending, and CompletePendingRead later does the hit test and speech, using a snapshot
 * to skip unchanged announcements. Each entry point runs through Guard, which on any exception
 * sets _failed, resets the handler and stays disabled for the rest of the handler's lifetime.
 */
using System.Reflection;
using BasicFunction;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.Exploration;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Investigation;

/// <summary>
/// Owns only the visible native investigation search-and-confirm image page.
/// </summary>
internal sealed partial class InvestigationHandler
{
    /// <summary>
    /// These names are passed to UiAccess.KeyReserved with each shortcut key and compared
    /// ordinally.
    /// </summary>
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal) { "Up", "Down", "Left", "Right", "Confirm", "Cancel", "FastForward", "OpenOrClosePage" };
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private BaseView? _page;
    private RectTransform? _content;
    private RectTransform? _cursor;
    private Image? _picture;
    private Slider? _progress;
    private VirtualControllerManager? _controller;
    private Il2CppSystem.Action<string>? _tap, _down, _up;
    private InvestigationNames.Page? _names;
    /// <summary>
    /// Native pointer of the area model under the cursor, or zero when the cursor is over no area.
    /// It is part of the snapshot.
    /// </summary>
    private nint _selected;
    /// <summary>
    /// _manual and _repeat make the next read interrupt speech. _entered makes the page intro play
    /// once per binding. _stopped mutes automatic reads until a tap, a repeat or held-direction
    /// movement. _hasSpeech records that this handler spoke. _failed is never cleared.
    /// </summary>
    private bool _pending, _manual, _repeat, _entered, _stopped, _hasSpeech, _failed;
    /// <summary>
    /// Limits diagnostic output to 160 lines per handler.
    /// </summary>
    private int _traceCount;
    private readonly HashSet<string> _heldDirections = new(StringComparer.Ordinal);
    private string _snapshot = string.Empty;

    internal InvestigationHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech; _log = log; _diagnostics = diagnostics;
    }

    internal bool ControlsAvailable => !_failed && Ready;

    /// <summary>
    /// The order matters. The Active check comes first so the later _page! dereferences only run on
    /// a live page. A missing dialogue state or a missing operation owner throws instead of reading
    /// as ready.
    /// </summary>
    private bool Ready => Application.isFocused && UiAccess.Active(_page)
            && UiAccess.Shown(_page!.transform) && InvestigationAccess.CurrentGameBlockReason(_page) is null
            && UiAccess.HasNonexclusiveInput(_page) && InvestigationAccess.Bool(_page.viewModel, "isHasFocus")
            && !InvestigationAccess.Bool(_page.viewModel, "isSuccessed")
            && !(UiAccess.StaticValue("HotFix_Project.UIDialogBase", "<IsShowing>k__BackingField")
                 ?? throw new InvalidOperationException("Missing dialogue state")).Unbox<bool>()
            && InvestigationAccess.ResultBool(UiAccess.Value(_page, "m_ogbHandler") ?? throw new InvalidOperationException("Missing investigation operation owner"), "get_CanOperate");

    internal void OnEnabled(BaseView view)
    {
        // Views run by any other script are ignored entirely.
        if (UiAccess.Script(view) != "LittleGameNewKanChaManager") return;
        Guard(() =>
        {
            // Reset runs first so the delegates from a previously bound page are unsubscribed
            // before new ones are added.
            Reset();
            _page = view;
            _content = view.transform.Find("ContentImage")?.TryCast<RectTransform>() ?? throw new InvalidOperationException("Missing investigation picture rect");
            _cursor = view.transform.Find("GamePadCursor")?.TryCast<RectTransform>() ?? throw new InvalidOperationException("Missing investigation cursor");
            _picture = _content.GetComponent<Image>();
            // The progress slider is optional. A null slider only leaves progress out of repeated
            // reads.
            _progress = view.transform.Find("ShowProcess/ProcessSlider")?.GetComponent<Slider>();
            _names = InvestigationNames.Match(view, _picture);
            _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing investigation input controller");
            // The converted delegates are kept in fields so that Reset can remove exactly these
            // instances.
            _tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>((Action<string>)OnNativeTap);
            _down = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>((Action<string>)OnNativeDown);
            _up = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>((Action<string>)(name => _heldDirections.Remove(name)));
            _controller.EventCommonOperateTap += _tap;
            _controller.EventCommonOperateDown += _down;
            _controller.EventCommonOperateUp += _up;
            _pending = true;
            Trace($"INVESTIGATION_ENABLED owner={view.GetInstanceID()} named={_names is not null}");
        });
    }

    internal void OnStarted(BaseView view) { if (_page?.Pointer == view.Pointer) _pending = true; }

    internal void OnDisabled(BaseView view)
    {
        // Disabling the bound page drops everything. Disabling some other view only requests a
        // re-read, because the page may have been uncovered.
        if (_page?.Pointer == view.Pointer) Guard(Reset);
        else if (_page) _pending = true;
    }

    internal void OnActiveChanged(GameObject? obj)
    {
        if (_page && obj) Guard(() => { if (obj!.transform.IsChildOf(_page!.transform)) _pending = true; });
    }

    internal void OnAlphaChanged(CanvasGroup? group, float alpha)
    {
        // Only a canvas group that reaches full opacity and contains the page requests a read.
        if (_page && group && alpha >= 1f) Guard(() => { if (_page!.transform.IsChildOf(group!.transform)) _pending = true; });
    }

    internal void OnPositionChanged(RectTransform rect)
    {
        if (_cursor?.Pointer == rect.Pointer)
        {
            _pending = true;
            // Cursor movement while a direction is held counts as manual movement: the next read
            // interrupts speech and a stop is lifted.
            if (_heldDirections.Count > 0) { _manual = true; _stopped = false; }
        }
    }

    private void OnNativeDown(string input)
    {
        // Directions are recorded as held only while Ready, so presses on a blocked page never
        // mark later cursor moves as manual.
        if (input is "Up" or "Down" or "Left" or "Right") Guard(() => { if (Ready) _heldDirections.Add(input); });
    }

    private void OnNativeTap(string input)
    {
        if (input is not ("Up" or "Down" or "Left" or "Right" or "Confirm" or "Cancel")) return;
        Guard(() =>
        {
            if (!UiAccess.Active(_page)) return;
            // Confirm and Cancel clear _manual, so their follow-up read does not interrupt current
            // speech.
            _manual = input is "Up" or "Down" or "Left" or "Right";
            _stopped = false;
            _pending = true;
        });
    }

    private List<Area> Areas()
    {
        var areas = UiAccess.Members(UiAccess.Value(UiAccess.Value(_page!, "m_data") ?? throw new InvalidOperationException("Missing current investigation data"), "HotAreas"));
        // More than 32 areas throws, which disables the handler through Guard.
        if (areas.Count > 32) throw new InvalidOperationException("Unexpected investigation area count");
        return areas.Select((wrapper, index) =>
        {
            var model = UiAccess.Value(wrapper, "hotArea") ?? throw new InvalidOperationException("Missing current investigation area");
            // Index is the area's position in HotAreas and selects its entry in the name keys.
            return new Area(wrapper, model, index, InvestigationAccess.Bounds(
                InvestigationAccess.Struct<Vector2>(model, "Pos"), InvestigationAccess.Struct<Vector2>(model, "Size")));
        }).ToList();
    }

    private Il2CppSystem.Object? Hit(Vector2 position) => InvestigationAccess.Winner(
        UiAccess.Value(_page!, "m_data") ?? throw new InvalidOperationException("Missing investigation data"), position);

    private Vector2 CursorPoint()
    {
        // The cursor's world position is converted to a screen point with a null camera and then
        // into the content's local space, where the areas are hit-tested.
        Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, _cursor!.position);
        return _content!.InverseTransformPoint(new Vector3(screen.x, screen.y, 0));
    }

    private Area? Current(List<Area> areas)
    {
        var winner = Hit(CursorPoint());
        // Areas are matched by native pointer. A winner that is absent from the list yields null.
        return winner is null ? null : areas.FirstOrDefault(a => a.Model.Pointer == winner.Pointer);
    }

    private Vector2? Position(Area area, List<Area> all)
    {
        // Hidden or non-trigger areas get no position. Each candidate point from Witnesses is
        // checked with the game's own InRange, and the first point that resolves to this area is
        // returned, so overlapping areas are respected.
        if (!InvestigationAccess.Bool(area.Wrapper, "showArea") || !InvestigationAccess.Bool(area.Model, "IsTrigger")) return null;
        foreach ((double x, double y) in InvestigationText.Witnesses(area.Bounds, all.Select(a => a.Bounds).ToArray(), InvestigationAccess.Bounds(_content!.rect)))
        {
            Vector2 point = new((float)x, (float)y);
            var winner = Hit(point);
            if (winner?.Pointer == area.Model.Pointer) return point;
        }
        return null;
    }

    private string Name(Area area)
    {
        // Named keys apply only while the picture's sprite matches the matched page. An empty or
        // missing key falls back to a directional name.
        if (_names is not null && _picture && _picture.sprite?.name == _names.Sprite && area.Index < _names.Keys.Length)
        {
            string key = _names.Keys[area.Index];
            if (key.Length > 0) return Loc.Get(key);
        }
        // The fallback uses the bounds center. For example, left 0, right 10, bottom 0 and top 20
        // give (5, 10) for the direction lookup.
        double cx = (area.Bounds.Left + area.Bounds.Right) / 2.0, cy = (area.Bounds.Bottom + area.Bounds.Top) / 2.0;
        return string.Format(Loc.Culture, Loc.Get("InvestigationArea"), Loc.Get(ExplorationText.Direction(cx, cy)));
    }

    private string Label(Area area)
    {
        int state = InvestigationAccess.Int(area.Model, "state");
        // State 1 adds the checked suffix, and any state other than 0 or 1 throws.
        if (state is not (0 or 1)) throw new InvalidOperationException("Unknown investigation area state");
        return StoryText.Join(new[] { Name(area), state == 1 ? Loc.Get("InvestigationChecked") : string.Empty }, "，");
    }

    internal void CompletePendingRead()
    {
        if (!_pending || _failed) return;
        Guard(() =>
        {
            _pending = false;
            // When the page is not ready or has been stopped, the request is dropped along with
            // its interrupt flags.
            if (!Ready || _stopped) { _manual = _repeat = false; return; }
            var areas = Areas();
            var current = Current(areas);
            _selected = current?.Model.Pointer ?? nint.Zero;
            // With no area under the cursor, only a repeat speaks the choose prompt. Otherwise the
            // text stays empty.
            string text = current is null ? _repeat ? Loc.Get("InvestigationChoose") : string.Empty : Label(current);
            // An unchanged page, area and text is skipped unless this is a repeat or the page's
            // first read.
            string snapshot = $"{_page!.GetInstanceID()}:{_selected}:{text}";
            if (!_entered)
            {
                // The first read after binding adds the page title and help before the area text.
                text = StoryText.Join(new[] { Loc.Get("InvestigationPage"), Loc.Get("InvestigationHelp"), text }, "\n");
                _entered = true;
                Plugin.Instance?.NativeHints?.OnSelectionChanged();
            }
            else if (!_repeat && snapshot == _snapshot) { _manual = false; return; }
            // Progress is added only on repeat and only while the slider is visible. For example,
            // a normalizedValue of 0.375 is read as 37.5.
            if (_repeat && _progress && _progress.isActiveAndEnabled && UiAccess.Shown(_progress.transform))
                text = StoryText.Join(new[] { text, string.Format(Loc.Culture, Loc.Get("InvestigationProgress"), ExplorationText.Number(_progress.normalizedValue * 100d)) }, "\n");
            _snapshot = snapshot;
            if (text.Length > 0)
            {
                // Once any speech succeeds, _hasSpeech stays true until Suspend clears it.
                _hasSpeech = _speech.Speak(text, _manual || _repeat) || _hasSpeech;
                Trace($"INVESTIGATION_READ owner={_page!.GetInstanceID()} index={current?.Index ?? -1} manual={_manual} repeat={_repeat} length={text.Length}");
            }
            _manual = _repeat = false;
        });
    }

    internal bool OnShortcut(bool repeat, bool stop, bool activate, bool previous, bool next)
    {
        bool handled = false;
        Guard(() =>
        {
            // When the page is not ready or no shortcut was given, false is returned so the caller
            // can pass the key on.
            if (!(repeat || stop || activate || previous || next) || !Ready) return;
            handled = true;
            // The key is chosen with the precedence stop, previous, next, activate, repeat. A
            // reserved key still counts as handled but does nothing.
            if (UiAccess.KeyReserved(stop ? KeyCode.F7 : previous ? KeyCode.LeftBracket : next ? KeyCode.RightBracket : activate ? KeyCode.F4 : KeyCode.R, Inputs)) return;
            // A real press outranks queued native input and transient automatic speech.
            if (stop) { Suspend(); _stopped = true; _speech.Stop(); return; }
            if (previous || next) { Browse(previous); return; }
            if (activate)
            {
                // Confirm is sent only while the cursor is over an area. Otherwise the choose
                // prompt interrupts current speech.
                if (Current(Areas()) is null) { _speech.Speak(Loc.Get("InvestigationChoose"), true); return; }
                InvestigationAccess.Invoke(_page!.viewModel, "OnUserInput_Confirm");
                // A read is requested after confirming so the changed area state gets announced.
                _pending = true;
                Trace($"INVESTIGATION_CONFIRM owner={_page!.GetInstanceID()} source=F4");
                return;
            }
            // A repeat reads at once and bypasses the snapshot check.
            _repeat = _pending = true; _stopped = false; CompletePendingRead();
        });
        return handled;
    }

    /// <summary>
    /// Clearing the snapshot makes the next read speak even when nothing has changed.
    /// </summary>
    internal void OnModalClosed() { if (_page) { _snapshot = string.Empty; _pending = true; } }

    internal void OnFocusChanged(bool focused)
    {
        if (!focused) Guard(Suspend); else OnModalClosed();
    }

    private void Suspend()
    {
        _pending = _repeat = _manual = false;
        _heldDirections.Clear();
        // Speech is stopped only when this handler has spoken, so other speech is left alone.
        if (_hasSpeech) _speech.Stop();
        _hasSpeech = false;
    }

    internal void Reset()
    {
        Suspend();
        if (_controller && _tap is not null) _controller.EventCommonOperateTap -= _tap;
        if (_controller && _down is not null) _controller.EventCommonOperateDown -= _down;
        if (_controller && _up is not null) _controller.EventCommonOperateUp -= _up;
        _controller = null; _tap = _down = _up = null; _page = null; _content = _cursor = null; _picture = null; _progress = null;
        _names = null; _selected = nint.Zero; _snapshot = string.Empty;
        _entered = _stopped = false;
    }

    private void Trace(string text)
    {
        if (_diagnostics && _traceCount++ < 160) _log(text);
    }

    private void Guard(Action action)
    {
        // After a failure, every guarded call does nothing.
        if (_failed) return;
        try { action(); }
        catch (Exception e)
        {
            _failed = true;
            // Reset here runs outside Guard. The failure notice is spoken without interrupting.
            Reset();
            _log($"INVESTIGATION_DISABLED_AFTER_ERROR {e}");
            _speech.Speak(Loc.Get("InvestigationFailed"), false);
        }
    }

    /// <summary>
    /// Wrapper holds the showArea flag, while Model holds the state, position and size and is the
    /// object InRange returns.
    /// </summary>
    private sealed record Area(Il2CppSystem.Object Wrapper, Il2CppSystem.Object Model, int Index, AreaBounds Bounds);
}
