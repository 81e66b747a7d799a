/*
 * Gives spoken feedback for one timeline mini-game view. Once OnEnabled binds the view, it
 * subscribes to the virtual controller's input events and to named event channels. From then on,
 * every input, visibility, alpha, focus, cursor or timeline change only cuts speech or marks a
 * read as pending through Request. CompletePendingRead, called from outside, consumes that flag,
 * works out the phase, keyboard mode and cursor hit, and speaks only when something changed or the
 * user asked. OnShortcut handles repeat, overview, stop and bracket jumps that move the native
 * cursor onto the button. Each entry point except OnStarted, Stop and OnFocusChanged runs inside
 * Guard, so an exception disables the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BasicFunction;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.UI;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Story;
using BelbeMex.SystemUi;
using BelbeMex.Speech;
using BelbeMex.Exploration;

namespace BelbeMex.RedBook;

internal sealed partial class RedBookHandler
{
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private BaseView? _view;
    private MiNiGameBaseController? _native;
    private Button? _button;
    private RectTransform? _cursor;
    private RectTransform? _timelineRoot;
    private Image? _picture;
    private CanvasGroup? _group;
    private PlayableDirector? _director;
    private PlayableDirector? _continuation;
    /// <summary>
    /// Pointer of the view model captured on enable; together with the view pointer it decides
    /// whether a later OnEnabled is the same session or needs a full rebind.
    /// </summary>
    private IntPtr _owner;
    /// <summary>
    /// Story-flow object reached from the view's current state; only CaptureContinuation sets it,
    /// and NativeCompleted reads its current state GUID from it.
    /// </summary>
    private Il2CppSystem.Object? _flow;
    private VirtualControllerManager? _controller;
    /// <summary>
    /// Kept as fields so Reset can unsubscribe the exact Il2Cpp delegate instances that OnEnabled
    /// added to the controller.
    /// </summary>
    private Il2CppSystem.Action<string>? _tap;
    private Il2CppSystem.Action<string>? _down;
    private Il2CppSystem.Action<string>? _up;
    private EventManager? _events;
    /// <summary>
    /// Same reason as the input delegates: Reset removes these instances from the same event names
    /// they were added to.
    /// </summary>
    private Il2CppSystem.Action<EventParam>? _changed;
    private Il2CppSystem.Action<EventParam>? _suspend;
    /// <summary>
    /// Counts trace lines; Trace stops logging after 120 so diagnostics cannot flood the log.
    /// </summary>
    private int _traces;
    private bool? _verified;
    private bool? _lastHit;
    /// <summary>
    /// The only trigger for CompletePendingRead; Request sets it and ClearRequest drops it together
    /// with the one-shot flags _manual, _repeat and _overview.
    /// </summary>
    private bool _pending;
    private bool _manual;
    private bool _repeat;
    private bool _overview;
    private bool _entered;
    /// <summary>
    /// Set by Stop; while true, Request does nothing until Confirm, Cancel, a direction press or a
    /// shortcut clears it.
    /// </summary>
    private bool _stopped;
    private bool _completed;
    private bool _continued;
    /// <summary>
    /// Limits the Finishing phase to one extra read; ClearRequest leaves it alone, and only Request
    /// or Reset clears it.
    /// </summary>
    private bool _retry;
    private bool _hasSpeech;
    /// <summary>
    /// Keeps the unavailable message from repeating on every automatic read while the view stays
    /// not Ready.
    /// </summary>
    private bool _unavailableSpoken;
    /// <summary>
    /// Set once by Guard and not cleared here, not even by Reset; it makes Active false and turns
    /// guarded calls into no-ops.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// Direction inputs currently held; a bracket jump refuses to move the cursor while any is
    /// held.
    /// </summary>
    private readonly HashSet<string> _held = new(StringComparer.Ordinal);
    /// <summary>
    /// Last activeSelf seen per GameObject pointer, so repeated notifications without a real change
    /// are ignored.
    /// </summary>
    private readonly Dictionary<IntPtr, bool> _activeStates = [];
    private int _alpha = -2;
    /// <summary>
    /// Key built from phase, keyboard mode, hit and button interactability at the last read; an
    /// automatic read speaks only when it changes.
    /// </summary>
    private string _snapshot = string.Empty;

    /// <summary>
    /// Passed to UiAccess.KeyReserved only when checking the R key; every other key is checked with
    /// null.
    /// </summary>
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
    {
        "Left", "Right", "Up", "Down", "Confirm", "Cancel", "FastForward", "OpenOrClosePage",
        "HintSystem", "HintSystemLB", "HintSystemRB", "Skip_Key"
    };

    internal RedBookHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    private bool Active => !_failed && UiAccess.Active(_view);

    internal void OnEnabled(BaseView view)
    {
        Guard(() =>
        {
            // Another view being enabled while this one is active cuts speech and queues a read,
            // because it may cover or change the red-book screen.
            if (UiAccess.Script(view) != "MiniGames.LittleGame_PlayTimeLine_Manager")
            {
                if (Active)
                {
                    Suspend();
                    Request();
                }
                return;
            }
            // Same view and same view model: keep the bindings and subscriptions and only queue a
            // read, so handlers are not added twice.
            if (_view?.Pointer == view.Pointer && _owner == view.viewModel?.Pointer)
            {
                Request();
                return;
            }
            // Reset runs first so any previous view's handlers are removed before new ones are
            // added.
            Reset();
            _view = view;
            _owner = view.viewModel is null ? IntPtr.Zero : view.viewModel.Pointer;
            _native = view.TryCast<MiNiGameBaseController>();
            _group = view.GetComponent<CanvasGroup>();
            _button = UiAccess.Binding<Button>(view, "btn");
            _cursor = UiAccess.Binding<RectTransform>(view, "virCursor");
            _timelineRoot = UiAccess.Binding<RectTransform>(view, "timeLineRoot");
            _director = UiAccess.Value(view, "playableDirector")?.TryCast<PlayableDirector>();
            _picture = view.transform.Find("BG")?.GetComponent<Image>();
            // A missing controller, and below a missing event manager, throws, which Guard turns
            // into a permanent disable.
            _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing red-book input controller");
            // Confirm or Cancel in the foreground clears a stop and queues a read, since either
            // may change the game state.
            _tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(input =>
            {
                Guard(() =>
                {
                    if (Active && input is "Confirm" or "Cancel" && Foreground())
                    {
                        _stopped = false;
                        Request();
                    }
                });
            }));
            // A direction press is only recorded and clears a stop; the read waits for the
            // release.
            _down = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(input =>
            {
                Guard(() =>
                {
                    if (Active && Direction(input) && Foreground())
                    {
                        _held.Add(input);
                        _stopped = false;
                    }
                });
            }));
            _up = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(input =>
            {
                Guard(() =>
                {
                    // Release is handled even out of the foreground so _held cannot keep stale
                    // keys; the read is flagged manual so it speaks even with an unchanged
                    // snapshot.
                    if (Active && Direction(input))
                    {
                        _held.Remove(input);
                        if (!_stopped)
                        {
                            _manual = true;
                            Request();
                        }
                    }
                });
            }));
            _controller.EventCommonOperateTap += _tap;
            _controller.EventCommonOperateDown += _down;
            _controller.EventCommonOperateUp += _up;
            _events = EventManager.Ins ?? throw new InvalidOperationException("Missing red-book event manager");
            _changed = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(new Action<EventParam>(_ => Guard(() =>
            {
                if (Active)
                {
                    Request();
                }
            })));
            _suspend = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(new Action<EventParam>(_ => Guard(() =>
            {
                if (Active)
                {
                    Suspend();
                }
            })));
            // These events may change what is shown, so they queue a read; the second list cuts
            // speech. Reset removes listeners using identical name lists.
            foreach (string name in new[] { "MiniGameWorkModeChanged", "立绘结束", "ResumeGame" })
            {
                _events.AddListener(name, _changed);
            }
            foreach (string name in new[] { "立绘开始", "PauseGame", "SceneChange" })
            {
                _events.AddListener(name, _suspend);
            }
            Request();
            Trace($"RED_BOOK_ENABLED owner={view.GetInstanceID()} director={(_director ? "bound" : "none")}");
        });
    }

    private static bool Direction(string input) => input is "Left" or "Right" or "Up" or "Down";

    /// <summary>
    /// Only marks work for CompletePendingRead. Clearing _retry lets a new Finishing phase earn one
    /// fresh follow-up read.
    /// </summary>
    private void Request()
    {
        if (!_stopped)
        {
            _pending = true;
            _retry = false;
        }
    }

    internal void OnStarted(BaseView view)
    {
        if (_view?.Pointer == view.Pointer)
        {
            Request();
        }
    }

    internal void OnDisabled(BaseView view)
    {
        Guard(() =>
        {
            // ReadCompletion runs before Reset so _completed reflects this view; when it is true,
            // Reset clears the request without stopping speech.
            if (_view?.Pointer == view.Pointer)
            {
                ReadCompletion();
                Reset(!_completed);
            }
            else if (Active)
            {
                Request();
            }
        });
    }

    internal void OnActiveChanged(GameObject? target)
    {
        Guard(() =>
        {
            // Only objects inside the view, or the view's own ancestors, can affect it.
            if (!Active || !target ||
                !(target!.transform.IsChildOf(_view!.transform) || _view.transform.IsChildOf(target.transform)))
                return;
            if (_activeStates.TryGetValue(target.Pointer, out bool previous) && previous == target.activeSelf)
                return;
            _activeStates[target.Pointer] = target.activeSelf;
            // An ancestor going inactive hides the view, so speech is suspended; any other change
            // queues a read.
            if (_view!.transform.IsChildOf(target.transform) && !target.activeInHierarchy)
                Suspend();
            else
                Request();
        });
    }

    internal void OnAlphaChanged(CanvasGroup group, float value) => Guard(() =>
    {
        if (Active && group.Pointer == _group?.Pointer)
        {
            // Alpha at or below 0.001 counts as hidden: a fade to 0.0005 suspends, while 0.5
            // queues a read.
            if (value <= 0.001f) Suspend();
            else Request();
        }
    });

    internal void OnInteractableChanged(CanvasGroup group, bool value) => Guard(() =>
    {
        if (Active && group.Pointer == _group?.Pointer)
        {
            if (value) Request(); else Suspend();
        }
    });

    internal void OnPositionChanged(RectTransform rect) => Guard(() => { if (Active && rect == _cursor) Request(); });

    internal void OnPlayed(PlayableDirector director) => Guard(() => { if (Active && director == _director) Request(); });

    /// <summary>
    /// Hashes each listed file with SHA-256 and compares the uppercase hex from Convert.ToHexString
    /// with the expected string. A missing file or any mismatch returns false at once, so true
    /// means every file was present and matched.
    /// </summary>
    private static bool VerifySources()
    {
        foreach ((string path, string hash) in new[]
        {
            ("shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_minigame_t1.bundle",
                "7ACA48DDCCCCF8D380A1BA6AD2DF27532E33729ED996C6D5E0F2D815E9017237"),
            ("shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_ui_小游戏.bundle",
                "5BB6B953425CF3B8C7CA19A8B3854AA6D6CAC141E45BDEA2B7F9B4A770850E1C")
        })
        {
            string file = System.IO.Path.Combine(BepInEx.Paths.GameRootPath, path);
            if (!System.IO.File.Exists(file))
                return false;
            using System.IO.FileStream stream = System.IO.File.OpenRead(file);
            using System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create();
            if (Convert.ToHexString(sha.ComputeHash(stream)) != hash) return false;
        }
        return true;
    }

    /// <summary>
    /// Runs only when neither a continuation nor the view's own director is bound. It binds the
    /// flow and a director from a fixed timeline object only when the state GUID, flow path and
    /// flow name all match. Otherwise _flow stays null, and NativeCompleted passes a null state
    /// GUID.
    /// </summary>
    private void CaptureContinuation()
    {
        if (_continuation || _director)
            return;
        Il2CppSystem.Object? state = UiAccess.Value(_view, "<CurState>k__BackingField");
        if (state is null)
            return;
        Il2CppSystem.Object? flow = UiAccess.Value(state, "ParentVSM");
        if (flow is null || UiAccess.Value(state, "GUID")?.ToString() != "24" ||
            UiAccess.Value(flow, "path")?.ToString() != "Chapter_4/C4鬼打墙演出" ||
            UiAccess.Value(flow, "name")?.ToString() != "C4鬼打墙红色书")
            return;
        _flow = flow;
        GameObject? timeline = InvestigationAccess.Invoke(flow, "GetGameObject",
                new Il2CppSystem.Object[] { (Il2CppSystem.String)"79e12173-1a0d-4a6c-a443-ef47f45525b2" })
            ?.TryCast<GameObject>();
        // Passing true also searches inactive children, so a timeline that has not started yet is
        // still found.
        _continuation = timeline ? timeline!.GetComponentInChildren<PlayableDirector>(true) : null;
        Trace($"RED_BOOK_CONTINUATION bound={(_continuation ? "yes" : "no")}");
    }

    /// <summary>
    /// A missing operation owner throws and disables the handler through Guard.
    /// </summary>
    private bool CanOperate => InvestigationAccess.ResultBool(
        UiAccess.Value(_view, "m_ogbHandler") ?? throw new InvalidOperationException("Missing red-book operation owner"),
        "get_CanOperate");

    private bool KeyboardMode => InvestigationAccess.ResultBool(_view!.viewModel, "get_IsGamePadKeyboardMode");

    /// <summary>
    /// Converts the cursor's world position to screen space with a null camera, as Unity uses for
    /// overlay canvases, then tests it against the button rectangle.
    /// </summary>
    private bool Hit()
    {
        return RectTransformUtility.RectangleContainsScreenPoint(
            _button!.transform.Cast<RectTransform>(),
            RectTransformUtility.WorldToScreenPoint(null, _cursor!.position));
    }

    /// <summary>
    /// Hands the native success flag, the director, the direct-success flag and the flow's current
    /// state GUID to RedBookStatus, which decides completion.
    /// </summary>
    private bool NativeCompleted()
    {
        Il2CppSystem.Object? state = _flow is null ? null : UiAccess.Value(_flow, "m_currentState");
        return RedBookStatus.Completed(
            _native?.Success ?? false,
            _director,
            InvestigationAccess.Bool(_view!.viewModel, "directlySuccessMiniGame"),
            state is null ? null : UiAccess.Value(state, "GUID")?.ToString());
    }

    private RedBookPhase Phase() => RedBookStatus.Phase(
        NativeCompleted(),
        InvestigationAccess.Bool(_view!.viewModel, "directlySuccessMiniGame"),
        _director,
        _director && _director!.state == PlayState.Playing,
        InvestigationAccess.Bool(_view.viewModel, "animationFinished"),
        CanOperate);

    /// <summary>
    /// Gives the button center as percentages of the view rect, x from the left and y from the top.
    /// Example: a 1000 by 500 root with xMin 0 and yMax 250, and a center at (250, 0), yields 25
    /// and 50.
    /// </summary>
    private string Position()
    {
        RectTransform root = _view!.transform.Cast<RectTransform>();
        RectTransform button = _button!.transform.Cast<RectTransform>();
        Vector3 center = root.InverseTransformPoint(button.TransformPoint(button.rect.center));
        Rect bounds = root.rect;
        // A zero-sized root would divide by zero, so a fixed message is used instead.
        if (bounds.width <= 0f || bounds.height <= 0f)
            return Loc.Get("RedBookPositionUnavailable");
        return string.Format(Loc.Culture, Loc.Get("RedBookPosition"),
            ExplorationText.Number(100f * (center.x - bounds.xMin) / bounds.width),
            ExplorationText.Number(100f * (bounds.yMax - center.y) / bounds.height));
    }

    /// <summary>
    /// Consumes one pending request. A stop, completion or loss of foreground ends the read before
    /// anything is queried, and Ready is checked before Phase and the throwing CanOperate are used.
    /// </summary>
    internal void CompletePendingRead()
    {
        if (!_pending || _failed) return;
        Guard(() =>
        {
            _pending = false;
            if (_stopped) { ClearRequest(); return; }
            if (ReadCompletion()) return;
            if (!Foreground()) { Suspend(); return; }
            if (!Ready())
            {
                // Spoken once per unavailable stretch, or again when the user explicitly asks.
                if (!_unavailableSpoken || _repeat || _overview)
                    Say(Loc.Get("RedBookUnavailable"), _repeat || _overview);
                _unavailableSpoken = true;
                ClearRequest();
                return;
            }
            _unavailableSpoken = false;
            CaptureContinuation();
            RedBookPhase phase = Phase();
            bool keyboard = KeyboardMode;
            bool hit = keyboard && Hit();
            // For example "Ready:True:False:True"; any difference from _snapshot makes an
            // automatic read speak.
            string current = $"{phase}:{keyboard}:{hit}:{_button!.interactable}";
            bool manual = _manual || _repeat || _overview;
            // When none of these hold, nothing is spoken, but the snapshot and hit state below are
            // still updated.
            if (!_entered || manual || current != _snapshot)
            {
                var parts = new List<string>();
                if (!_entered) parts.Add(Loc.Get("RedBookIntroduction"));
                if (_overview) parts.Add(Loc.Get("RedBookPicture"));
                // The introduction comes only on the first read and the picture only on overview;
                // position and help also come on repeat and overview.
                if (!_entered || _repeat || _overview) parts.Add(Position());
                // Phases without their own entry fall back to Ready or Blocked, depending on
                // whether the button is interactable.
                parts.Add(Loc.Get(phase switch
                {
                    RedBookPhase.Playing => "RedBookPlaying",
                    RedBookPhase.Finishing => "RedBookFinishing",
                    RedBookPhase.Completed => "RedBookCompleted",
                    RedBookPhase.Blocked => "RedBookBlocked",
                    _ => _button!.interactable ? "RedBookReady" : "RedBookBlocked"
                }));
                if (phase == RedBookPhase.Ready)
                    parts.Add(Loc.Get(!keyboard ? "RedBookKeyboardHelp" : hit ? "RedBookHit" : "RedBookMiss"));
                if (!_entered || _repeat || _overview) parts.Add(Help());
                Say(StoryText.Join(parts, "\n"), manual);
                Trace($"RED_BOOK_READ phase={phase} keyboard={keyboard} hit={hit} manual={manual}");
            }
            _entered = true;
            _snapshot = current;
            _lastHit = hit;
            // Finishing gets one immediate re-read so its end is noticed. Setting _pending
            // directly, instead of through Request, keeps _retry true and stops this from looping.
            bool retryPhase = phase == RedBookPhase.Finishing && !_retry;
            ClearRequest();
            if (retryPhase)
            {
                _retry = true;
                _pending = true;
            }
        });
    }

    private static bool Reserved(KeyCode key) => UiAccess.KeyReserved(key, key == KeyCode.R ? Inputs : null);

    /// <summary>
    /// A help line is replaced by an empty string when its shortcut key is reserved.
    /// </summary>
    private static string Help() => StoryText.Join(new[]
    {
        Loc.Get("RedBookNativeHelp"),
        Reserved(KeyCode.LeftBracket) || Reserved(KeyCode.RightBracket) ? string.Empty : Loc.Get("RedBookLocateHelp"),
        Reserved(KeyCode.R) ? string.Empty : Loc.Get("RedBookRepeatHelp"),
        Reserved(KeyCode.F6) ? string.Empty : Loc.Get("RedBookOverviewHelp"),
        Reserved(KeyCode.F7) ? string.Empty : Loc.Get("RedBookStopHelp")
    }, "\n");

    /// <summary>
    /// Returns true when the shortcut belongs to this handler, even if it only leads to a spoken
    /// refusal. It returns false when no flag is set, the view is not in the foreground, or the
    /// chosen key is reserved.
    /// </summary>
    internal bool OnShortcut(bool repeat, bool overview, bool stop, bool previous, bool next)
    {
        bool handled = false;
        Guard(() =>
        {
            if (!(repeat || overview || stop || previous || next) || !Foreground()) return;
            // When several flags are set, the priority is stop, overview, previous, next, then
            // repeat.
            if (Reserved(stop ? KeyCode.F7 : overview ? KeyCode.F6 : previous ? KeyCode.LeftBracket :
                    next ? KeyCode.RightBracket : KeyCode.R))
                return;
            handled = true;
            if (stop) { Stop(); return; }
            _stopped = false;
            if (!Ready())
            {
                Say(Loc.Get("RedBookUnavailable"), true);
                return;
            }
            if (previous || next)
            {
                if (Phase() != RedBookPhase.Ready || !_button!.interactable)
                {
                    Say(Loc.Get("RedBookBlocked"), true);
                    return;
                }
                if (!KeyboardMode)
                {
                    Say(Loc.Get("RedBookKeyboardHelp"), true);
                    return;
                }
                Il2CppSystem.Object indicator = UiAccess.Value(_view, "indicatorController") ?? throw new InvalidOperationException("Missing red-book indicator");
                if (!InvestigationAccess.Bool(indicator, "isCalcCursorRange"))
                {
                    Say(Loc.Get("RedBookKeyboardHelp"), true);
                    return;
                }
                // A jump is refused while a direction is held or any indicator key axis is
                // nonzero, so it does not conflict with the game's own cursor movement.
                if (_held.Count > 0 ||
                    new[] { "keyLeft", "keyRight", "keyUp", "keyDown" }
                        .Any(name => InvestigationAccess.Struct<float>(indicator, name) != 0f))
                {
                    Say(Loc.Get("RedBookReleaseDirections"), true);
                    return;
                }
                // Both bracket keys jump to the button center: the offset is measured in the
                // cursor parent's space and added to anchoredPosition. Example: anchoredPosition
                // (10, 20), with the button 30 units right and 5 down in that space, gives (40,
                // 15).
                RectTransform target = _button.transform.Cast<RectTransform>();
                Transform reference = _cursor!.parent;
                Vector3 destination = target.TransformPoint(target.rect.center);
                Vector2 pointer = _cursor.anchoredPosition +
                                  (Vector2)(reference.InverseTransformPoint(destination) - reference.InverseTransformPoint(_cursor.position));
                // The view model must accept the position; a rejection, or a miss after the move,
                // throws and disables the handler instead of reporting a wrong state.
                Il2CppSystem.Object? accepted = InvestigationAccess.Invoke(_view!.viewModel, "OnVirtualCursorPositionChangeEvent",
                    new Il2CppSystem.Object[] { ((Vector3)pointer).BoxIl2CppObject() });
                if (accepted is null || !accepted.Unbox<bool>())
                    throw new InvalidOperationException("Native red-book cursor move rejected");
                InvestigationAccess.SetCursor(indicator, (Vector3)pointer);
                if (!Hit()) throw new InvalidOperationException("Red-book cursor does not match native hit rectangle");
                _manual = true;
            }
            // Set only after every check passes, so the refusals above leave no one-shot flags
            // behind.
            _repeat = repeat;
            _overview = overview;
            Request();
        });
        return handled;
    }

    /// <summary>
    /// Keeps all bindings and only blocks further reads, unlike Suspend, which lets the next
    /// Request through.
    /// </summary>
    internal void Stop()
    {
        if (!Active) return;
        _stopped = true;
        ClearRequest();
        _speech.Stop();
        _hasSpeech = false;
    }

    private void ClearRequest()
    {
        _pending = _manual = _repeat = _overview = false;
    }

    /// <summary>
    /// Stops speech only if this handler spoke since the last stop, so other speech is not cut.
    /// </summary>
    private void Suspend()
    {
        ClearRequest();
        _held.Clear();
        if (_hasSpeech)
            _speech.Stop();
        _hasSpeech = false;
    }

    private void Say(string text, bool manual)
    {
        _speech.Speak(StoryText.Paragraphs(text), manual);
        _hasSpeech = true;
    }

    internal void OnFocusChanged(bool focused)
    {
        if (!focused)
        {
            Suspend();
        }
        else if (Active)
        {
            Request();
        }
    }

    /// <summary>
    /// Unsubscribes exactly what OnEnabled subscribed, then clears every binding and flag except
    /// _failed and _traces, so a failed handler stays off and the trace limit still holds.
    /// </summary>
    internal void Reset(bool stopSpeech = true)
    {
        if (stopSpeech) Suspend(); else ClearRequest();
        if (_controller != null)
        {
            if (_tap != null) _controller.EventCommonOperateTap -= _tap;
            if (_down != null) _controller.EventCommonOperateDown -= _down;
            if (_up != null) _controller.EventCommonOperateUp -= _up;
        }
        if (_events != null)
        {
            if (_changed != null)
                foreach (string name in new[] { "MiniGameWorkModeChanged", "立绘结束", "ResumeGame" })
                    _events.RemoveListener(name, _changed);
            if (_suspend != null)
                foreach (string name in new[] { "立绘开始", "PauseGame", "SceneChange" })
                    _events.RemoveListener(name, _suspend);
        }
        _controller = null;
        _tap = _down = _up = null;
        _events = null;
        _changed = _suspend = null;
        _view = null;
        _native = null;
        _button = null;
        _cursor = _timelineRoot = null;
        _picture = null;
        _group = null;
        _director = _continuation = null;
        _owner = IntPtr.Zero;
        _flow = null;
        _held.Clear();
        _activeStates.Clear();
        _lastHit = _verified = null;
        _alpha = -2;
        _snapshot = string.Empty;
        _entered = _stopped = _completed = _continued = _retry = _hasSpeech = _unavailableSpoken = false;
    }

    private void Trace(string text)
    {
        if (_diagnostics && _traces++ < 120) _log(text);
    }

    /// <summary>
    /// Catches any exception from an entry point. The first one sets _failed, tears everything down
    /// and speaks the failure message; every later Guard call returns at once, so that message is
    /// spoken only once.
    /// </summary>
    private void Guard(Action action)
    {
        if (_failed) return;
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _failed = true;
            Reset();
            _log("RED_BOOK_DISABLED_AFTER_ERROR " + ex);
            _speech.Speak(Loc.Get("RedBookFailed"), false);
        }
    }
}
