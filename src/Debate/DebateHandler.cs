/*
 * Turns a game's debate screen and its title interludes into screen reader speech. Game hooks call
 * the On* methods, and these mostly just set the _pending and _titlePending flags.
 * CompletePendingRead later runs Update, which reads the titles, the debate status and the option
 * choice, and speaks only what changed. Bind and RegisterInterlude record the current dialogue
 * view and interlude along with their parts, and the hooks use that shared state to filter their
 * objects. Every entry point runs through Guard, so the first exception resets everything and
 * switches the handler off for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BasicFunction;
using HarmonyLib;
using HotFix_Project;
using Il2CppInterop.Runtime;
using MainGame;
using TMPro;
using Tool;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Notifications;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;
using Image = UnityEngine.UI.Image;

namespace BelbeMex.Debate;

internal sealed partial class DebateHandler
{
    /// <summary>
    /// Looping cue that plays while options are being introduced; it is stopped whenever options
    /// vanish, a modal opens, focus is lost or the data changes.
    /// </summary>
    private readonly StoryChoiceAudio _choiceAudio;
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private BaseView? _view;
    private BaseView? _interlude;
    /// <summary>
    /// Together with _view's pointer this identifies the bound dialogue, so a reused view with a
    /// new model is bound again.
    /// </summary>
    private IntPtr _model;
    private IntPtr _interludeModel;
    /// <summary>
    /// Dialog data whose options were last introduced; when it changes, BeginData resets the intro,
    /// option and status memory.
    /// </summary>
    private IntPtr _lastData;
    /// <summary>
    /// Data muted by Stop; Update announces nothing while the current data equals it, until an
    /// Up/Down tap or the repeat shortcut clears it.
    /// </summary>
    private IntPtr _stoppedData;
    private GameObject? _options;
    private CanvasGroup? _main;
    private CanvasGroup? _optionGroup;
    private VirtualControllerManager? _controller;
    private Il2CppSystem.Action<string>? _tap;
    private EventManager? _events;
    private Il2CppSystem.Action<EventParam>? _temporaryChanged;
    /// <summary>
    /// Snapshot in the form "sort:choice", compared to detect a changed selection.
    /// </summary>
    private string _lastOption = string.Empty;
    /// <summary>
    /// -1 means no status announced yet for the current data.
    /// </summary>
    private int _lastStatus = -1;
    private bool _pending;
    private bool _titlePending;
    private bool _introduced;
    private bool _manual;
    private bool _choiceRequested;
    /// <summary>
    /// Allows one extra pass when reading waits with "nonexclusive_frame_blocked", so a blocked
    /// frame cannot queue reads forever.
    /// </summary>
    private bool _frameRetry;
    private bool _titleFrameRetry;
    /// <summary>
    /// Last wait reason that was logged, so repeated waits are traced once.
    /// </summary>
    private string _wait = string.Empty;
    /// <summary>
    /// Compared in ReadTitles against the frame-blocked reason, the same way _wait is used for
    /// dialogue.
    /// </summary>
    private string? _titleBlock;
    private int _traces;
    /// <summary>
    /// True once any Speak call reported speech, so losing focus only stops speech this handler
    /// started.
    /// </summary>
    private bool _hasSpeech;
    /// <summary>
    /// Set by Guard on the first exception and never cleared, so the handler stays off.
    /// </summary>
    private bool _failed;
    private readonly List<TitleCue> _titles = [];
    /// <summary>
    /// Both maps point to the same TitlePart, so text hooks and mesh hooks update one entry. Add
    /// throws on a duplicate key, and Guard catches that.
    /// </summary>
    private readonly Dictionary<IntPtr, TitlePart> _titleTexts = [];
    private readonly Dictionary<IntPtr, TitlePart> _titleRenderers = [];
    /// <summary>
    /// Last known alpha of each tracked canvas group; OnAlphaChanged ignores any group not in this
    /// map.
    /// </summary>
    private readonly Dictionary<IntPtr, float> _groupAlphas = [];
    /// <summary>
    /// Last activeSelf of each relevant object, used to drop repeated notifications.
    /// </summary>
    private readonly Dictionary<IntPtr, bool> _activeStates = [];

    internal DebateHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
        _choiceAudio = new StoryChoiceAudio(log, diagnostics, 1_497_455_172);
    }

    /// <summary>
    /// Whether a view is bound and active according to UiAccess.
    /// </summary>
    private bool Active => UiAccess.Active(_view);

    internal void OnEnabled(BaseView view) =>
        Guard(() =>
        {
            EnsureEvents();
            // Only the debate dialog view gets bound; any other view enabling still marks reads
            // pending below, since it may cover or uncover the debate.
            if (UiAccess.Script(view) == "UIDialogDebate_View")
            {
                Bind(view);
            }
            // An overlay has opened, so the option cue is silenced.
            if (Modal)
            {
                _choiceAudio.Stop();
            }
            if (Active)
            {
                _pending = true;
            }
            if (UiAccess.Active(_interlude))
            {
                _titlePending = true;
            }
        });

    internal void OnStarted(BaseView view) => OnEnabled(view);

    internal void OnDisabled(BaseView view) =>
        Guard(() =>
        {
            // Disabling the bound view drops all dialogue state; disabling another view only asks
            // for a re-read.
            if (_view?.Pointer == view.Pointer)
            {
                ClearDialogue();
            }
            else if (Active)
            {
                _pending = true;
            }
            if (_interlude?.Pointer == view.Pointer)
            {
                ClearTitles();
            }
            else if (UiAccess.Active(_interlude))
            {
                _titlePending = true;
            }
        });

    private void Bind(BaseView view)
    {
        // Same view and model, so nothing is done and the tap handler is not subscribed a second
        // time.
        if (_view?.Pointer == view.Pointer && _model == view.viewModel?.Pointer)
        {
            return;
        }

        // ClearDialogue unsubscribes any earlier tap handler, which keeps exactly one
        // subscription.
        ClearDialogue();
        _view = view;
        // Each required binding throws if it is absent; Guard catches the exception and disables
        // the handler.
        _model = (view.viewModel ?? throw new InvalidOperationException("Missing debate model")).Pointer;
        _main = UiAccess.Binding<CanvasGroup>(view, "mainContentGroup") ?? throw new InvalidOperationException("Missing debate main group");
        _options = UiAccess.Binding<GameObject>(view, "optionButtonBase") ?? throw new InvalidOperationException("Missing debate options");
        _optionGroup = _options.GetComponent<CanvasGroup>() ?? throw new InvalidOperationException("Missing debate options group");
        TrackGroups(view);
        _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing debate input controller");
        // The converted delegate is kept so that the same instance can be removed in
        // ClearDialogue.
        _tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>((Delegate)OnNativeTap);
        _controller.EventCommonOperateTap += _tap;
        _pending = true;
        Trace($"DEBATE_ENABLED owner={view.GetInstanceID()}");
    }

    private void EnsureEvents()
    {
        // Without the hotfix app domain there is nothing to subscribe to yet; a later OnEnabled
        // tries again.
        if (MainEnter.Instance?.appdomain is null)
        {
            return;
        }

        var events = EventManager.Ins;
        // The same event manager is already subscribed.
        if (events is null || events.Pointer == _events?.Pointer)
        {
            return;
        }

        DetachEvents();
        _events = events;
        // One delegate serves both the show and hide events; each call re-evaluates which
        // interlude is current.
        _temporaryChanged = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>((Delegate)
            ((EventParam _) => Guard(RegisterInterlude)));
        events.AddListener("ShowTemporaryUI", _temporaryChanged);
        events.AddListener("HideTemporaryUI", _temporaryChanged);
    }

    private void RegisterInterlude()
    {
        // Reads the current temporary interlude. Anything that is not one of the two debate
        // interludes clears the titles and asks for a dialogue re-read, because the dialogue may
        // be uncovered.
        var view = UiAccess.ModelView(UiAccess.StaticValue("HotFix_Project.UITemporaryManager", "interlude"), true);
        var script = view ? UiAccess.Script(view) : null;
        if (!view || script != "UIDebateInterlude" && script != "UIDebateFinishInterlude")
        {
            ClearTitles();
            if (Active)
            {
                _pending = true;
            }
            return;
        }

        // Same interlude and model, so the titles and their delivery history are kept.
        if (_interlude?.Pointer == view.Pointer && _interludeModel == view.viewModel?.Pointer)
        {
            return;
        }

        ClearTitles();
        _interlude = view;
        _interludeModel = view.viewModel.Pointer;
        // The opening interlude has a character pair cue and a word cue. The finish interlude has
        // a line pair joined with "\n" and no source, plus two cues with the "defeatedWord"
        // source, which Stop uses to tell the groups apart.
        if (script == "UIDebateInterlude")
        {
            AddTitle(["titleCharacterUp", "titleCharacterDown"], "openingTitle", "");
            AddTitle(["titleWord"], "openingTitle", "");
        }
        else
        {
            AddTitle(["upLine", "downLine"], "", "\n");
            AddTitle(["leftChatacter", "rightChatacter"], "defeatedWord", "");
            AddTitle(["centralWord"], "defeatedWord", "");
        }

        TrackGroups(view);
        _titlePending = true;
        Trace($"DEBATE_INTERLUDE owner={view.GetInstanceID()} script={script}");
    }

    private void AddTitle(string[] bindings, string source, string separator)
    {
        // Each binding resolves to the first TMP_Text under it, inactive ones included, and is
        // registered in both maps. ToArray makes this registration happen right away.
        var parts = bindings.Select(binding =>
        {
            var root = UiAccess.Binding<GameObject>(_interlude, binding) ?? throw new InvalidOperationException("Missing debate title " + binding);
            var text = (root.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault()) ?? throw new InvalidOperationException("Missing debate title text");
            var part = new TitlePart(text);
            _titleTexts.Add(text.Pointer, part);
            _titleRenderers.Add(text.canvasRenderer.Pointer, part);
            return part;
        }).ToArray();
        _titles.Add(new TitleCue(parts, source, separator));
    }

    /// <summary>
    /// Records the current alpha of every canvas group, inactive ones included, so later changes
    /// have a previous value to compare with. The indexer overwrites an existing entry.
    /// </summary>
    private void TrackGroups(BaseView view)
    {
        foreach (var group in view.GetComponentsInChildren<CanvasGroup>(true))
        {
            _groupAlphas[group.Pointer] = group.alpha;
        }
    }

    internal void OnPrepared(DialogTextEffect effect)
    {
        if (!Active || !effect)
        {
            return;
        }

        Guard(() =>
        {
            var current = UiAccess.Value(_view, "textEffect");
            // Only the bound view's own text effect counts.
            if (current?.Pointer == effect.Pointer)
            {
                _pending = true;
            }
        });
    }

    internal void OnTextChanged(TMP_Text text)
    {
        if (!text)
        {
            return;
        }

        Guard(() =>
        {
            // A title's written text is stored cleaned; otherwise text under the option root marks
            // the dialogue pending.
            if (_titleTexts.TryGetValue(text.Pointer, out var title))
            {
                title.Written = StoryText.Clean(text.text);
                _titlePending = true;
            }
            else if (Active && _options && text.transform.IsChildOf(_options.transform))
            {
                _pending = true;
            }
        });
    }

    internal void OnMeshSubmitted(CanvasRenderer renderer, Mesh mesh)
    {
        if (!renderer || !_titleRenderers.TryGetValue(renderer.Pointer, out var title))
        {
            return;
        }

        Guard(() =>
        {
            // A null or empty mesh gives null, meaning nothing is drawn. For example, when "A" is
            // drawn and then cleared, Mesh goes from "A" to null and a title read is queued; an
            // unchanged value does nothing.
            var rendered = mesh && mesh.vertexCount > 0 ? StoryText.Clean(title.Text.text) : null;
            if (rendered == title.Mesh)
            {
                return;
            }

            title.Mesh = rendered;
            _titlePending = true;
        });
    }

    internal void OnTextVisibilityChanged(TMP_Text text, float alpha)
    {
        if (!text || !_titleTexts.TryGetValue(text.Pointer, out var title))
        {
            return;
        }

        var previous = title.Alpha;
        title.Alpha = alpha;
        // Only crossing zero matters: 0.3 to 0.6 is ignored, 0.3 to 0 queues a read.
        if (previous <= 0 && alpha > 0 || previous > 0 && alpha <= 0)
        {
            _titlePending = true;
        }
    }

    internal void OnAlphaChanged(CanvasGroup group, float alpha)
    {
        if (!group || !_groupAlphas.TryGetValue(group.Pointer, out var previous))
        {
            return;
        }

        _groupAlphas[group.Pointer] = alpha;
        // Triggers on becoming visible from 0, reaching full opacity, or becoming hidden. For
        // example, 0.5 to 1 triggers, while 0.2 to 0.5 does not.
        if (previous <= 0 && alpha > 0 || previous < 1 && alpha >= 1 ||
            previous > 0 && alpha <= 0)
        {
            if (Active)
            {
                _pending = true;
            }
            if (UiAccess.Active(_interlude))
            {
                _titlePending = true;
            }
        }
    }

    internal void OnInteractableChanged(CanvasGroup group, bool value)
    {
        if (group && (group.Pointer == _main?.Pointer || group.Pointer == _optionGroup?.Pointer))
        {
            _pending = true;
        }
    }

    internal void OnActiveChanged(GameObject target)
    {
        if (!target)
        {
            return;
        }

        Guard(() =>
        {
            var active = target.activeSelf;
            // The same state reported again is ignored.
            if (_activeStates.TryGetValue(target.Pointer, out var previous) && previous == active)
            {
                return;
            }

            // An object counts if it lies inside the view or is one of the view's ancestors; the
            // same test is made for the interlude.
            var dialog = Active && (target.transform.IsChildOf(_view!.transform) || _view!.transform.IsChildOf(target.transform));
            var titles = UiAccess.Active(_interlude) &&
                (target.transform.IsChildOf(_interlude!.transform) || _interlude.transform.IsChildOf(target.transform));
            if (!dialog && !titles)
            {
                return;
            }

            // State is stored only for relevant objects, so the map stays limited to this UI.
            _activeStates[target.Pointer] = active;
            // Hiding the option root or any of its ancestors silences the option cue.
            if (dialog && !active && _options &&
                (_options.Pointer == target.Pointer || _options.transform.IsChildOf(target.transform)))
            {
                _choiceAudio.Stop();
            }
            if (dialog)
            {
                _pending = true;
            }
            if (titles)
            {
                _titlePending = true;
            }
        });
    }

    private void OnNativeTap(string input) =>
        Guard(() =>
        {
            // Only Up, Down and Confirm count. Confirm asks for the choice to be spoken but is not
            // treated as manual navigation.
            if (!Active || input != "Up" && input != "Down" && input != "Confirm")
            {
                return;
            }

            _choiceRequested = true;
            _manual = input is "Up" or "Down";
            _pending = true;
            if (_manual)
            {
                // Navigating resumes speech after Stop muted this data.
                _stoppedData = IntPtr.Zero;
            }
        });

    /// <summary>
    /// The text must be active, have nonzero color and text alpha, an unculled renderer with
    /// inherited alpha, be shown, and have nonzero x and y scale.
    /// </summary>
    private static bool Visible(TMP_Text? text) =>
        text is not null && text && text.isActiveAndEnabled && text.color.a > 0 && text.alpha > 0 &&
        !text.canvasRenderer.cull && text.canvasRenderer.GetInheritedAlpha() > 0 &&
        UiAccess.Shown(text.transform) && text.transform.lossyScale.x != 0 && text.transform.lossyScale.y != 0;

    /// <summary>
    /// Also true when there is no scene manager, which is treated as loading.
    /// </summary>
    private static bool Loading()
    {
        var loading = UiAccess.StaticValue("HotFix_Project.SceneLoadingScreenManager", "LoadingView")?.TryCast<GameObject>();
        var scene = UiAccess.StaticValue("HotFix_Project.SceneManager", "instance");
        return loading is not null && loading && loading.activeInHierarchy ||
            scene is null || InvestigationAccess.Bool(scene, "IsChangeScene");
    }

    /// <summary>
    /// True when any of the plugin's overlays or modal notices is active.
    /// </summary>
    private static bool Modal => Plugin.Instance?.Popups?.IsActive == true ||
        Plugin.Instance?.Saves?.IsActive == true || Plugin.Instance?.Menu?.IsSystemActive == true ||
        Plugin.Instance?.Evidence?.IsActive == true || Plugin.Instance?.History?.IsActive == true ||
        Plugin.Instance?.Notices?.IsModalActive == true;

    /// <summary>
    /// Always returns false so callers can return its result directly; it logs only when the reason
    /// changes.
    /// </summary>
    private bool Wait(string reason)
    {
        if (_wait != reason)
        {
            _wait = reason;
            Trace("DEBATE_WAIT reason=" + reason);
        }
        return false;
    }

    private Il2CppSystem.Object Info() => UiAccess.Value(_view, "basicDialogInfo") ?? throw new InvalidOperationException("Missing debate info");

    /// <summary>
    /// Reads the backing field of the Data auto-property; IntPtr.Zero means no data.
    /// </summary>
    private static IntPtr Data(Il2CppSystem.Object info) => UiAccess.Value(info, "<Data>k__BackingField")?.Pointer ?? IntPtr.Zero;

    /// <summary>
    /// Debate status from the model: 2 allows repeating options, and 3 and 4 are announced as
    /// feedback.
    /// </summary>
    private int Status => InvestigationAccess.Int(_view!.viewModel, "debateStatus");

    private string TimeRemaining()
    {
        // Looks for the running fixed timer whose callback is the view's own timeout callback.
        var timer = UiAccess.Value(_view, "timer");
        var callback = UiAccess.Value(_view, "TimeOutCallBack");
        if (timer is null || callback is null)
        {
            return Loc.Get("DebateTimeUnavailable");
        }

        var units = UiAccess.Members(UiAccess.Value(timer, "fixedTimers")).Where(unit =>
            InvestigationAccess.Bool(unit, "timerOn") &&
            UiAccess.Value(unit, "callBackAction")?.Pointer == callback.Pointer).ToList();
        // Zero or several matches make the timer ambiguous, so the time is reported as
        // unavailable.
        if (units.Count != 1)
        {
            return Loc.Get("DebateTimeUnavailable");
        }

        var limit = (UiAccess.Value(units[0], "targetTime") ?? throw new InvalidOperationException("Missing debate timer target")).Unbox<float>();
        var elapsed = (UiAccess.Value(units[0], "timePassed") ?? throw new InvalidOperationException("Missing debate timer elapsed")).Unbox<float>();
        var seconds = DebateText.Remaining(limit, elapsed);
        if (seconds is null)
        {
            return Loc.Get("DebateTimeUnavailable");
        }

        // A stopped timer or a zero time scale is reported as paused.
        var running = InvestigationAccess.Bool(timer, "timerOn") && Time.timeScale > 0;
        return string.Format(Loc.Get(running ? "DebateTimeRemaining" : "DebateTimePaused"), seconds.Value);
    }

    /// <summary>
    /// Drains the dirty flags set by the hooks.
    /// </summary>
    internal void CompletePendingRead()
    {
        if (_pending || _titlePending)
        {
            Guard(Update);
        }
    }

    private void Update()
    {
        // Titles are read first and do not depend on the dialogue being ready.
        if (_titlePending)
        {
            _titlePending = false;
            ReadTitles(false);
        }
        if (!_pending)
        {
            return;
        }

        _pending = false;
        // Not ready: the cue and the request flags are reset. A frame-blocked wait gets exactly
        // one more try on the next drain.
        if (!Ready())
        {
            _choiceAudio.Stop();
            _manual = _choiceRequested = false;
            if (_wait == "nonexclusive_frame_blocked" && !_frameRetry)
            {
                _frameRetry = true;
                _pending = true;
            }
            return;
        }
        _frameRetry = false;

        var info = Info();
        var data = Data(info);
        var status = Status;
        // Without data there is nothing to read, and the last data state is kept.
        if (data == IntPtr.Zero)
        {
            return;
        }

        // BeginData runs before the stopped check so that new data still resets the intro.
        BeginData(data);
        if (data == _stoppedData)
        {
            return;
        }
        // Status 3 or 4 is spoken once per change; BeginData resets this for each new data.
        if ((status is 3 or 4) && _lastStatus != status)
        {
            Announce(Loc.Get(status == 3 ? "DebatePositive" : "DebateNegative"), "FEEDBACK", false);
            _lastStatus = status;
        }

        var options = Options(info);
        if (options.Count == 0)
        {
            _choiceAudio.Stop();
            _manual = _choiceRequested = false;
            return;
        }

        var choice = Choice(options);
        // First time for this data: the cue plays and either the navigated choice alone is spoken,
        // or the intro with help and the current choice.
        if (!_introduced)
        {
            _choiceAudio.Play();
            if (_manual && choice.Length > 0)
            {
                Announce(choice, "CHOICE", true);
            }
            else
            {
                Announce(StoryText.Join(
                    [Loc.Get("DebateTimedOptions"), Help(), choice.Length > 0 ? choice : Loc.Get("DebateNoChoice")]), "OPTIONS", false);
            }
            _introduced = true;
        }
        else if (choice.Length > 0 && (_choiceRequested || OptionSnapshot(choice) != _lastOption))
        {
            Announce(choice, "CHOICE", _manual);
        }

        _lastOption = OptionSnapshot(choice);
        _manual = _choiceRequested = false;
    }

    private void BeginData(IntPtr data)
    {
        if (data == _lastData)
        {
            return;
        }
        _choiceAudio.Stop();
        _lastData = data;
        _introduced = false;
        _lastOption = string.Empty;
        _lastStatus = -1;
    }

    private string OptionSnapshot(string choice) =>
        InvestigationAccess.Int(_view!.viewModel, "currentOptionButtonSort") + ":" + choice;

    /// <summary>
    /// Leaves out the repeat and stop hints when F6 or F7 is reserved.
    /// </summary>
    private static string Help() => StoryText.Join(
        [Loc.Get("DebateOptionHelp"),
            UiAccess.KeyReserved(KeyCode.F6) ? string.Empty : Loc.Get("DebateRepeatHelp"),
            UiAccess.KeyReserved(KeyCode.F7) ? string.Empty : Loc.Get("DebateStopHelp")]);

    /// <summary>
    /// With repeat false, each cue's new text is delivered only if its delivery accepts it. With
    /// repeat true, all texts are gathered and spoken together as one manual message. Returns
    /// whether any title had text.
    /// </summary>
    private bool ReadTitles(bool repeat)
    {
        if (!TitleReady())
        {
            if (repeat)
            {
                Announce(Loc.Get("MissingNoticeText"), "TITLE_REPEAT", true);
            }
            else if (_titleBlock == "nonexclusive_frame_blocked" && !_titleFrameRetry)
            {
                _titleFrameRetry = true;
                _titlePending = true;
            }
            return false;
        }
        _titleFrameRetry = false;

        var values = new List<string>();
        foreach (var title in _titles)
        {
            var text = TitleText(title);
            if (text.Length == 0)
            {
                continue;
            }
            values.Add(text);
            if (repeat)
            {
                title.Delivery.Repeat(text);
            }
            else if (title.Delivery.Prepare(text))
            {
                title.Delivery.Delivered();
                Announce(text, "TITLE", false);
            }
        }

        if (repeat)
        {
            Announce(values.Count > 0 ? StoryText.Join(values) : Loc.Get("MissingNoticeText"), "TITLE_REPEAT", true);
        }
        return values.Count > 0;
    }

    internal bool OnShortcut(bool repeat, bool stop)
    {
        // Tells the caller whether the shortcut was consumed.
        var handled = false;
        Guard(() =>
        {
            // Stop runs regardless of focus, modals or key reservation.
            if (stop)
            {
                Stop();
                return;
            }
            if (!repeat || !Application.isFocused || Modal || UiAccess.KeyReserved(KeyCode.F6))
            {
                return;
            }
            // Repeat prefers the interlude, but only while it is still the manager's current
            // interlude with the same model.
            if (UiAccess.Active(_interlude) && _interlude!.viewModel?.Pointer == _interludeModel &&
                UiAccess.StaticValue("HotFix_Project.UITemporaryManager", "interlude")?.Pointer == _interludeModel)
            {
                _titlePending = false;
                ReadTitles(true);
                handled = true;
                return;
            }
            // Options are repeated only in status 2.
            if (!Ready() || Status != 2)
            {
                return;
            }
            handled = true;
            var info = Info();
            BeginData(Data(info));
            var options = Options(info);
            if (options.Count == 0)
            {
                Announce(Loc.Get("DebateOptionsUnavailable"), "REPEAT", true);
                return;
            }
            var choice = Choice(options);
            // Unmutes, marks the intro done and stores the snapshot, so the next Update does not
            // announce the same choice again.
            _stoppedData = IntPtr.Zero;
            Announce(StoryText.Join(
                [choice.Length > 0 ? choice : Loc.Get("DebateNoChoice"), TimeRemaining(), Help()]), "REPEAT", true);
            _introduced = true;
            _lastOption = OptionSnapshot(choice);
            _pending = _manual = _choiceRequested = false;
        });
        return handled;
    }

    internal void Stop() =>
        Guard(() =>
        {
            _choiceAudio.Stop();
            if (Active)
            {
                // The current data is muted only while the dialogue is active.
                _stoppedData = Data(Info());
            }
            var finish = UiAccess.Active(_interlude) &&
                UiAccess.Script(_interlude) == "UIDebateFinishInterlude";
            // Defeated is true when the finish interlude's defeated group is visible.
            var defeated = finish && UiAccess.Value(_interlude, "defeatedGroup")?.TryCast<CanvasGroup>() is { } group &&
                group && group.alpha > 0;
            foreach (var title in _titles)
            {
                // The opening interlude stops every cue. The finish interlude stops the sourced
                // cues when defeated, otherwise the unsourced line cue; with alpha 0, only the
                // line pair stops.
                if (UiAccess.Script(_interlude) == "UIDebateInterlude" ||
                    title.Source.Length > 0 == defeated)
                {
                    title.Delivery.Stop();
                }
            }
            // Clears queued reads so nothing restarts speech right away.
            _pending = _titlePending = _manual = _choiceRequested = _hasSpeech = false;
        });

    internal void OnFocusChanged(bool focused) =>
        Guard(() =>
        {
            _manual = _choiceRequested = false;
            // Regaining focus queues a re-read of whatever is active.
            _pending = focused && Active;
            _titlePending = focused && UiAccess.Active(_interlude);
            if (!focused)
            {
                _choiceAudio.Stop();
                if (_hasSpeech)
                {
                    _speech.Stop();
                }
                _hasSpeech = false;
            }
        });

    private void Announce(string text, string kind, bool manual)
    {
        // Empty text and an unfocused window produce neither speech nor a trace.
        if (text.Length == 0 || !Application.isFocused)
        {
            return;
        }
        // The OR keeps the flag true once any speech was started.
        _hasSpeech = _speech.Speak(text, manual) || _hasSpeech;
        Trace($"DEBATE_{kind} owner={_view?.GetInstanceID()} automatic={!manual} length={text.Length}");
    }

    private void ClearDialogue()
    {
        _choiceAudio.Stop();
        // Unsubscribes only while the controller object is still alive.
        if (_controller && _tap is not null)
        {
            _controller.EventCommonOperateTap -= _tap;
        }
        _controller = null;
        _tap = null;
        _view = null;
        _main = _optionGroup = null;
        _options = null;
        _model = _lastData = _stoppedData = IntPtr.Zero;
        _lastStatus = -1;
        _lastOption = string.Empty;
        _pending = _introduced = _manual = _choiceRequested = _frameRetry = false;
        _groupAlphas.Clear();
        _activeStates.Clear();
        // Clearing the maps also dropped the interlude's groups, so they are tracked again;
        // ClearTitles does the same for the view.
        if (_interlude)
        {
            TrackGroups(_interlude!);
        }
    }

    private void ClearTitles()
    {
        _interlude = null;
        _interludeModel = IntPtr.Zero;
        _titles.Clear();
        _titleTexts.Clear();
        _titleRenderers.Clear();
        _titlePending = _titleFrameRetry = false;
        _titleBlock = null;
        _groupAlphas.Clear();
        _activeStates.Clear();
        if (_view)
        {
            TrackGroups(_view!);
        }
    }

    private void DetachEvents()
    {
        if (_events is not null && _temporaryChanged is not null)
        {
            _events.RemoveListener("ShowTemporaryUI", _temporaryChanged);
            _events.RemoveListener("HideTemporaryUI", _temporaryChanged);
        }
        _events = null;
        _temporaryChanged = null;
    }

    /// <summary>
    /// Full teardown that also disposes the choice audio; Guard calls it after an error.
    /// </summary>
    internal void Reset()
    {
        DetachEvents();
        ClearTitles();
        ClearDialogue();
        _choiceAudio.Dispose();
        _hasSpeech = false;
    }

    private void Trace(string text)
    {
        // At most 180 traces are logged, and the counter is never reset here.
        if (_diagnostics && _traces++ < 180)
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
        catch (Exception exception)
        {
            // Failing sets _failed first, so any hook call made during Reset does nothing.
            _failed = true;
            Reset();
            _log("DEBATE_DISABLED_AFTER_ERROR " + exception);
            _speech.Speak(Loc.Get("DebateFailed"));
        }
    }

    /// <summary>
    /// Holds a title's last written text, last drawn text and last alpha, which starts at the text
    /// color's alpha.
    /// </summary>
    private sealed class TitlePart(TMP_Text text)
    {
        internal readonly TMP_Text Text = text;
        internal string? Written;
        internal string? Mesh;
        internal float Alpha = text.color.a;
    }

    /// <summary>
    /// Groups the parts read together with their source tag, separator and delivery state.
    /// </summary>
    private sealed class TitleCue(TitlePart[] parts, string source, string separator)
    {
        internal readonly TitlePart[] Parts = parts;
        internal readonly string Source = source;
        internal readonly string Separator = separator;
        internal readonly CentralTextCue Delivery = new();
    }
}
