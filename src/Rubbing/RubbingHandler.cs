/*
 * Drives spoken feedback for the rubbing minigame page. OnEnabled binds to a view whose script is
 * LittleGameXianYing_Manager, caches its fog area, cursor and controller, and subscribes to the
 * controller's native press and release events. Input, visibility, focus and shortcut callbacks
 * mostly just set flags such as _pending, _browse, _repeat and _manual. CompletePendingRead later
 * consumes those flags, may move the cursor to another grid region, and speaks the page, position
 * or state. Most entry points run through Guard, where an exception sets _failed and unbinds
 * through Reset, and later guarded calls then do nothing.
 */
using BasicFunction;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.Exploration;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Rubbing;

internal sealed partial class RubbingHandler
{
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    /// <summary>
    /// _page and _model identify the bound view and the viewModel pointer it had when bound;
    /// IsActive requires the live viewModel pointer to still equal _model.
    /// </summary>
    private BaseView? _page;
    private nint _model;
    private RectTransform? _fog;
    private RectTransform? _cursor;
    private RawImage? _show;
    private VirtualControllerManager? _controller;
    /// <summary>
    /// Il2Cpp wrappers of OnNativeDown and OnNativeUp, kept so Reset can remove exactly the
    /// handlers that OnEnabled added.
    /// </summary>
    private Il2CppSystem.Action<string>? _down;
    private Il2CppSystem.Action<string>? _up;
    /// <summary>
    /// Direction inputs currently pressed, added on press and removed on release; while any are
    /// held, plain reads and browsing are held back.
    /// </summary>
    private readonly HashSet<string> _held = new(StringComparer.Ordinal);
    /// <summary>
    /// -1 requests the previous region, 1 the next, 0 no browse; ClearRequest sets it back to 0.
    /// </summary>
    private int _browse;
    /// <summary>
    /// _pending asks CompletePendingRead for a read; _manual marks a direction release, _repeat a
    /// full re-read, _entered that the introduction was spoken, _stopped that the stop shortcut
    /// silenced reads until the next input, and _canFinish holds the last seen canFinishGame value.
    /// </summary>
    private bool _pending;
    private bool _manual;
    private bool _repeat;
    private bool _entered;
    private bool _stopped;
    private bool _canFinish;
    private bool _failed;
    private bool _progressFailed;
    /// <summary>
    /// Last spoken page, position and state combination, so an unchanged state is not spoken again;
    /// _wait holds the last logged wait reason.
    /// </summary>
    private string _snapshot = string.Empty;
    private string _wait = string.Empty;
    /// <summary>
    /// Index into RubbingPosition.Keys from the last read or browse, or -1 when the cursor is
    /// outside the grid or keyboard mode is off.
    /// </summary>
    private int _index = -1;
    /// <summary>
    /// Counts Trace calls while diagnostics are on, capping the log at 160 lines.
    /// </summary>
    private int _traces;
    /// <summary>
    /// Native input names whose release triggers a read; also passed to UiAccess.KeyReserved when
    /// checking shortcut keys.
    /// </summary>
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
    {
        "Left",
        "Right",
        "Up",
        "Down",
        "XianYing",
        "Confirm",
        "Cancel",
        "FastForward",
        "OpenOrClosePage",
        "Skip_Key",
        "Skip_LB",
        "Skip_RB",
        "SkipPageConfirm",
        "HintSystem",
        "HintSystemLB",
        "HintSystemRB"
    };

    internal RubbingHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// Fails once the handler has failed, the page is inactive, or the view holds a different
    /// viewModel than when bound, so stale callbacks do nothing.
    /// </summary>
    private bool IsActive
    {
        get
        {
            return !_failed && UiAccess.Active(_page) &&
                   _model == _page!.viewModel?.Pointer;
        }
    }

    private static bool IsDirection(string input)
    {
        return input is "Left" or "Right" or "Up" or "Down";
    }

    internal void OnEnabled(BaseView view)
    {
        Guard(() =>
        {
            // Enabling the minigame view rebinds from scratch; Reset first drops earlier
            // subscriptions so handlers are not added twice.
            if (UiAccess.Script(view) == "LittleGameXianYing_Manager")
            {
                Reset();
                _page = view;
                _model = view.viewModel?.Pointer ?? nint.Zero;
                // Each required object is fetched by name and a missing one throws, which Guard
                // turns into a disabled handler.
                _fog = UiAccess.Value(view, "m_fogRT")?.TryCast<RectTransform>() ??
                       throw new InvalidOperationException("Missing current rubbing area");
                _cursor = UiAccess.Value(view, "m_cursor")?.TryCast<RectTransform>() ??
                          throw new InvalidOperationException("Missing current rubbing cursor");
                _show = UiAccess.Value(view, "showRawImage")?.TryCast<RawImage>() ??
                        throw new InvalidOperationException("Missing current rubbing display");
                _controller = VirtualControllerManager.Ins ??
                              throw new InvalidOperationException("Missing rubbing input controller");
                // The managed callbacks are converted to Il2Cpp delegates so the native controller
                // can invoke them.
                _down = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(
                    new Action<string>(OnNativeDown));
                _up = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(
                    new Action<string>(OnNativeUp));
                _controller.EventCommonOperateDown += _down;
                _controller.EventCommonOperateUp += _up;
                _pending = true;
                Trace($"RUBBING_ENABLED owner={view.GetInstanceID()}");
            }
            else if (IsActive && !RetireCompleted())
            {
                // Another view enabled over the active page drops held directions and queues a
                // read, unless RetireCompleted returned true.
                Suspend();
                _pending = true;
            }
        });
    }

    private void OnNativeDown(string input)
    {
        Guard(() =>
        {
            // Presses only record state; nothing is spoken until CompletePendingRead runs.
            if (!IsActive || !Application.isFocused)
            {
                return;
            }

            if (IsDirection(input))
            {
                _held.Add(input);
            }

            if (input == "XianYing")
            {
                _pending = true;
                _stopped = false;
            }
        });
    }

    private void OnNativeUp(string input)
    {
        Guard(() =>
        {
            // Releases of inputs outside Inputs are ignored entirely.
            if (!IsActive || !Application.isFocused || !Inputs.Contains(input))
            {
                return;
            }

            if (IsDirection(input))
            {
                _held.Remove(input);
                // A released direction marks the next read as manual, so it speaks the cursor
                // position with interruption.
                _manual = true;
            }

            _pending = true;
            _stopped = false;
        });
    }

    internal void OnStarted(BaseView view)
    {
        if (_page?.Pointer == view.Pointer)
        {
            _pending = true;
        }
    }

    internal void OnDisabled(BaseView view)
    {
        Guard(() =>
        {
            // Disabling the bound page unbinds it; any other view closing is treated like a modal
            // closing over it.
            if (_page?.Pointer == view.Pointer)
            {
                Reset();
            }
            else
            {
                OnModalClosed();
            }
        });
    }

    internal void OnActiveChanged(GameObject target)
    {
        Guard(() =>
        {
            if (!IsActive || target == null)
            {
                return;
            }

            // Reacts only when the toggled object contains the page or lies inside it.
            if (target.transform.IsChildOf(_page!.transform) ||
                _page.transform.IsChildOf(target.transform))
            {
                _pending = true;
            }
        });
    }

    internal void OnAlphaChanged(CanvasGroup group, float alpha)
    {
        Guard(() =>
        {
            // Only groups on the page's own transform or its ancestors matter, since IsChildOf
            // also holds for the same transform.
            if (!IsActive || group == null || !_page!.transform.IsChildOf(group.transform))
            {
                return;
            }

            // A fully hidden page suspends and a fully shown one queues a read; alpha values in
            // between change nothing.
            if (alpha <= 0f)
            {
                Suspend();
            }
            else if (alpha >= 1f)
            {
                _pending = true;
            }
        });
    }

    internal void OnInteractableChanged(CanvasGroup group, bool value)
    {
        Guard(() =>
        {
            if (!IsActive || group == null || !_page!.transform.IsChildOf(group.transform))
            {
                return;
            }

            if (!value)
            {
                Suspend();
            }
            else
            {
                _pending = true;
            }
        });
    }

    internal bool HasControls(BaseView view)
    {
        var available = false;
        Guard(() =>
        {
            // An exception inside Guard leaves available false, so a failing check reports no
            // controls.
            available = _page?.Pointer == view.Pointer && _model == view.viewModel?.Pointer && Ready();
        });
        return available;
    }

    /// <summary>
    /// Logs a reason only when it differs from the last one and always returns false, so callers
    /// can return Wait(reason) directly.
    /// </summary>
    private bool Wait(string reason)
    {
        if (_wait != reason)
        {
            _wait = reason;
            Trace($"RUBBING_WAIT reason={reason}");
        }

        return false;
    }

    private bool KeyboardMode()
    {
        return InvestigationAccess.ResultBool(_page!.viewModel!, "get_IsGamePadKeyboardMode");
    }

    private (double X, double Y) Position()
    {
        // The cursor's world position goes into the fog rect's local space, then becomes fractions
        // from its left and top edges, so (0,0) is upper left and (1,1) lower right.
        var local = _fog!.InverseTransformPoint(_cursor!.position);
        var bounds = _fog.rect;
        return RubbingPosition.Normalize(local.x, local.y, bounds.xMin, bounds.yMax, bounds.width, bounds.height);
    }

    private string PositionText()
    {
        // Outside keyboard mode the index is cleared and only the mode hint is returned.
        if (!KeyboardMode())
        {
            _index = -1;
            return Loc.Get("RubbingKeyboardMode");
        }

        var (x, y) = Position();
        _index = RubbingPosition.At(x, y);
        // Outside the grid the offset is taken from the centre with y flipped so up is positive,
        // e.g. x 1.2, y 0.5 gives (0.7, 0); inside, the region name and both coordinates as
        // percentages are reported.
        return _index < 0
            ? string.Format(Loc.Culture, Loc.Get("RubbingOutside"),
                Loc.Get(ExplorationText.Direction(x - 0.5, 0.5 - y)))
            : string.Format(Loc.Culture, Loc.Get("RubbingPosition"),
                Loc.Get(RubbingPosition.Keys[_index]), ExplorationText.Number(x * 100d),
                ExplorationText.Number(y * 100d));
    }

    /// <summary>
    /// Moves the cursor to a fixed point in the next or previous region, refusing with a spoken
    /// reason while the game is won, drawing is on, a direction is held, keyboard mode or the
    /// indicator is off, or an indicator key is non-zero.
    /// </summary>
    private bool Browse(bool reverse)
    {
        if (InvestigationAccess.Bool(_page!.viewModel!, "isSuccess"))
        {
            Speak(Loc.Get("RubbingFinished"), true);
            return false;
        }

        if (InvestigationAccess.Bool(_page.viewModel!, "m_isDrawing") || _held.Count > 0)
        {
            Speak(Loc.Get("RubbingLiftFirst"), true);
            return false;
        }

        if (!KeyboardMode())
        {
            Speak(Loc.Get("RubbingKeyboardMode"), true);
            return false;
        }

        var indicator = UiAccess.Value(_page, "indicatorController") ??
                        throw new InvalidOperationException("Missing rubbing indicator");
        if (!InvestigationAccess.ResultBool(indicator, "get_IsActive"))
        {
            Speak(Loc.Get("RubbingKeyboardMode"), true);
            return false;
        }

        if (new[] { "keyLeft", "keyRight", "keyUp", "keyDown" }
            .Any(key => InvestigationAccess.Struct<float>(indicator, key) != 0f))
        {
            Speak(Loc.Get("RubbingLiftFirst"), true);
            return false;
        }

        // Steps from the region found by the last read; RubbingPosition.Target turns the new index
        // into a normalized point.
        _index = ExplorationText.Next(_index, RubbingPosition.Keys.Length, reverse);
        var (x, y) = RubbingPosition.Target(_index);
        var fogBounds = _fog!.rect;
        // Normalized y counts down from the top, so it is subtracted from yMax; e.g. y 0.9 in a
        // rect from -100 to 100 gives local y -80.
        var targetWorld = _fog.TransformPoint(new Vector3(
            fogBounds.xMin + (float)x * fogBounds.width,
            fogBounds.yMax - (float)y * fogBounds.height, 0f));
        var parent = _cursor!.parent!;
        // Turns the world target into a new anchored position by adding the parent-space offset
        // between target and current cursor.
        var target = _cursor.anchoredPosition +
                     (Vector2)(parent.InverseTransformPoint(targetWorld) -
                               parent.InverseTransformPoint(_cursor.position));
        var request = InvestigationAccess.Invoke(_page.viewModel!,
            "OnVirtualCursorPositionChangeEvent", ((Vector3)target).BoxIl2CppObject());
        // A refused or missing result throws, disabling the handler through Guard.
        if (!(request?.Unbox<bool>() ?? false))
        {
            throw new InvalidOperationException("Rubbing cursor move was rejected");
        }

        // After the indicator is updated, the cursor must land within 0.0001 of the requested
        // normalized point, or the handler disables itself.
        InvestigationAccess.SetCursor(indicator, target);
        var actual = Position();
        if (Math.Abs(actual.X - x) > 0.0001 || Math.Abs(actual.Y - y) > 0.0001)
        {
            throw new InvalidOperationException("Rubbing cursor position differs from its current area");
        }

        return true;
    }

    internal void CompletePendingRead()
    {
        // Runs only when something queued a read; a failed handler never reads again.
        if (!_pending || _failed)
        {
            return;
        }

        Guard(() =>
        {
            // Clearing _pending first keeps an early return from retrying on every call.
            _pending = false;
            // A stop or an unready page discards browse, repeat and manual requests too.
            if (_stopped || !Ready())
            {
                ClearRequest();
                return;
            }

            var browse = _browse != 0;
            if (browse && !Browse(_browse < 0))
            {
                ClearRequest();
                return;
            }

            // While a direction is held, a plain read returns without clearing the request, so
            // _manual survives until the release queues another read.
            if (!browse && !_repeat && _held.Count > 0)
            {
                return;
            }

            var position = PositionText();
            var finished = InvestigationAccess.Bool(_page!.viewModel!, "isSuccess");
            var canFinish = InvestigationAccess.Bool(_page.viewModel!, "canFinishGame");
            var drawing = InvestigationAccess.Bool(_page.viewModel!, "m_isDrawing");
            var state = Loc.Get(finished ? "RubbingFinished" :
                canFinish ? "RubbingCanFinish" :
                drawing ? "RubbingDrawing" : "RubbingLifted");
            // The snapshot changes with the page, spoken position or state; comparing it to
            // _snapshot keeps idle reads quiet.
            var snapshot = $"{_page.GetInstanceID()}:{position}:{state}";
            // The first read after binding, or a repeat, speaks the whole summary: help only the
            // first time, progress only on repeat, interrupting when the read was explicitly
            // requested.
            if (!_entered || _repeat)
            {
                Speak(StoryText.Join(new[]
                {
                    Loc.Get("RubbingPage"),
                    _repeat ? ProgressText() : string.Empty,
                    position, state,
                    _entered ? string.Empty : Loc.Get("RubbingHelp")
                }, "\n"), _repeat || browse || _manual);
            }
            else if (browse)
            {
                Speak(Loc.Get(RubbingPosition.Keys[_index]), true);
            }
            else if (_manual && !finished)
            {
                // After a direction release the position interrupts, and the state follows only
                // when finishing has just become possible.
                Speak(position, true);
                if (canFinish && !_canFinish)
                {
                    Speak(state, false);
                }
            }
            else if (snapshot != _snapshot)
            {
                // Otherwise only a changed state is spoken, without interrupting.
                Speak(state, false);
            }

            _entered = true;
            _snapshot = snapshot;
            _canFinish = canFinish;
            Trace($"RUBBING_READ owner={_page.GetInstanceID()} index={_index} drawing={drawing} canFinish={canFinish} finished={finished} browse={browse} manual={_manual} repeat={_repeat}");
            ClearRequest();
        });
    }

    internal bool OnShortcut(bool repeat, bool stop, bool previous, bool next)
    {
        var handled = false;
        Guard(() =>
        {
            if (!(repeat || stop || previous || next) || !Ready())
            {
                return;
            }

            // Stop takes priority over previous, next and repeat; a key reserved by the game
            // leaves the shortcut unhandled.
            var key = stop ? KeyCode.F7 : previous ? KeyCode.LeftBracket :
                next ? KeyCode.RightBracket : KeyCode.R;
            if (UiAccess.KeyReserved(key, Inputs))
            {
                Trace($"RUBBING_KEY_RESERVED key={key}");
                return;
            }

            handled = true;
            if (stop)
            {
                // Stop drops pending work, blocks reads until a new input clears _stopped, and
                // silences current speech.
                Suspend();
                _stopped = true;
                _speech.Stop();
                return;
            }

            // The browse direction and repeat flag wait for CompletePendingRead; e.g. previous
            // gives _browse -1.
            _browse = previous ? -1 : next ? 1 : 0;
            _repeat = repeat;
            _stopped = false;
            _pending = true;
        });
        return handled;
    }

    internal void OnModalClosed()
    {
        Guard(() =>
        {
            if (IsActive && !RetireCompleted())
            {
                _pending = true;
                // Clearing manual and repeat makes the read after a modal behave as a passive
                // update.
                _manual = _repeat = false;
            }
        });
    }

    internal void OnFocusChanged(bool focused)
    {
        if (!focused)
        {
            // Losing focus suspends; regaining it queues a read like a closed modal.
            Guard(Suspend);
            return;
        }

        OnModalClosed();
    }

    private void Speak(string text, bool explicitInput)
    {
        _speech.Speak(text, explicitInput);
    }

    private void ClearRequest()
    {
        _browse = 0;
        _manual = _repeat = false;
    }

    /// <summary>
    /// Keeps the binding but drops reads, requests and held directions, since releases are ignored
    /// while unfocused or inactive and stale held directions would block reads.
    /// </summary>
    private void Suspend()
    {
        _pending = false;
        ClearRequest();
        _held.Clear();
    }

    /// <summary>
    /// Removes the delegates added in OnEnabled and forgets the page; _failed and _traces are kept.
    /// </summary>
    internal void Reset()
    {
        Suspend();
        if (_controller != null && _down != null)
        {
            _controller.EventCommonOperateDown -= _down;
        }

        if (_controller != null && _up != null)
        {
            _controller.EventCommonOperateUp -= _up;
        }

        _controller = null;
        _down = _up = null;
        _page = null;
        _model = nint.Zero;
        _fog = _cursor = null;
        _show = null;
        _snapshot = _wait = string.Empty;
        _index = -1;
        _entered = _stopped = _canFinish = _progressFailed = false;
    }

    private void Trace(string text)
    {
        if (_diagnostics && _traces++ < 160)
        {
            _log(text);
        }
    }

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
        catch (Exception ex)
        {
            // _failed is set before Reset, so afterwards every Guard call returns at once and the
            // failure is announced only once.
            _failed = true;
            Reset();
            _log($"RUBBING_DISABLED_AFTER_ERROR {ex}");
            _speech.Speak(Loc.Get("RubbingFailed"), false);
        }
    }
}
