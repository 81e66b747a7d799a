using System.Diagnostics;
using System.Globalization;
using BasicFunction;
using Cinemachine;
using Interaction;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VisualStateMachine;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Exploration;

internal sealed partial class ExplorationHandler
{
    private readonly TolkSpeech _speech;
    private readonly ExplorationAudio _audio;
    private readonly InteractionRangeAudio _rangeAudio;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private readonly InteractionRangeState _range = new();
    private BaseView? _panel;
    private BaseView? _entry;
    private BaseView? _sceneController;
    private Transform? _container;
    private RectTransform? _rect;
    private VirtualControllerManager? _controller;
    private Il2CppSystem.Action<string>? _tap;
    private Il2CppSystem.Action<string>? _keep;
    private EventManager? _events;
    private Il2CppSystem.Action<EventParam>? _blocked;
    private Il2CppSystem.Action<InteractionBlock>? _blockChanged;
    private HashSet<nint> _nearby = new();
    private readonly ExplorationChanges _changes = new();
    private readonly MapClickGuard _clicks = new();
    private readonly Dictionary<nint, InteractionBlock> _blocks = new();
    private readonly HashSet<nint> _bubbleParents = new();
    private readonly Dictionary<nint, bool> _bubbleActivity = new();
    private nint _selected;
    private nint _areaPointer;
    private nint _floorPointer;
    private string _nativeSnapshot = string.Empty;
    private string _lastAutoState = string.Empty;
    private string _lastNearbySource = string.Empty;
    private int _sceneHandle;
    private int _traceCount;
    private int _category;
    private int _scopeTraceCount;
    private int _floorTraceCount;
    private int _storyTraceCount;
    private int _clickTraceCount;
    private bool _audioNotice;
    private bool _pending;
    private bool _manual;
    private bool _failed;
    private int _autoTraceCount;
    private int _rangeEventTraces;

    internal ExplorationHandler(TolkSpeech speech, Action<string> log, bool diagnostics) =>
        (_speech, _log, _diagnostics, _audio, _rangeAudio) =
            (speech, log, diagnostics, new ExplorationAudio(log, diagnostics),
                new InteractionRangeAudio(log, diagnostics));

    internal bool ControlsAvailable => !_failed && Ready;
    private bool Ready => UnavailableReason() == null;

    private string? UnavailableReason()
    {
        if (!Application.isFocused) return "unfocused";
        if (WorldAccess.BlockReason() is { } blocked) return blocked;
        var owner = UiAccess.Active(_entry) ? _entry! : _panel!;
        if (!UiAccess.Active(owner)) return "owner_inactive";
        if (UiAccess.NonexclusiveInputBlockReason(owner) is { } input) return input;
        if (_entry != null && owner.Pointer == _entry.Pointer)
        {
            var image = UiAccess.Binding<Image>(_entry, "image");
            if (!image || !image!.isActiveAndEnabled) return "menu_image_disabled";
            if (image.color.a <= 0 || image.canvasRenderer.GetInheritedAlpha() <= 0f) return "menu_image_hidden";
        }
        else if (!UiAccess.Shown(owner.transform)) return "target_panel_hidden";
        var player = PlayerMain.Ins;
        if (!player || !player.isActiveAndEnabled || player.Basic == null) return "player_inactive";
        if (!player.InState("ps_normal")) return "player_not_normal";
        if (VirtualControllerManager.Ins is not { InputActivated: true }) return "controller_input_inactive";
        if (UiAccess.StaticValue("HotFix_Project.SceneManager", "instance") is not { } scenes)
            return "scene_manager_missing";
        return (UiAccess.Value(scenes, "IsChangeScene")
                ?? throw new InvalidOperationException("Missing scene transition state")).Unbox<bool>()
            ? "scene_changing" : null;
    }

    private bool TargetsReady => TargetsUnavailableReason() == null;

    private string? TargetsUnavailableReason()
    {
        if (UnavailableReason() is { } reason) return reason;
        if (!UiAccess.Active(_panel)) return "target_panel_inactive";
        if (!_container || !_container!.gameObject.activeInHierarchy) return "target_container_inactive";
        if (!_rect) return "target_rect_missing";
        if (_rect!.anchoredPosition != Vector2.zero) return "target_panel_offscreen";
        if (!UiAccess.Shown(_panel!.transform)) return "target_panel_hidden";
        return UiAccess.NonexclusiveInputBlockReason(_panel!) is { } owner ? $"target_panel_{owner}" : null;
    }

    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        if (_clicks.Exact(view, out var text))
        {
            try
            {
                Speak(text, false);
            }
            catch
            {
            }

            try
            {
                InputUi.PressNativeClick(view);
                UiAccess.TryInvoke(() => _clicks.Verify(view), "ExecutedClick", 0UL);
                _clicks.RequestComplete();
            }
            catch
            {
                try
                {
                    Speak(Loc.Get("MissingControlLabel"), false);
                }
                catch
                {
                }
            }
            return;
        }

        if (UiAccess.Script(view) == "ItemEntrance")
        {
            _entry = view;
            AttachControllerObservers();
            return;
        }

        if (UiAccess.Script(view) != "InteractTargetTotalMapPanel")
            return;
        _clicks.Reset();
        ClearObservations();
        _panel = view;
        _container = UiAccess.Binding<Transform>(view, "sceneController");
        _sceneController = UiAccess.TryGet(() => UiAccess.Binding<BaseView>(view, "sceneControllerBase"),
            "ExplorationReferences", view.Pointer, out var sceneController)
            ? sceneController
            : null;
        if (!_sceneController)
            _sceneController = null;
        _rect = _container!.GetComponent<RectTransform>();
        AttachControllerObservers();
        ClearArea();
        _sceneHandle = 0;
        _changes.Reset();
        _nearby.Clear();
        _nativeSnapshot = string.Empty;
        _lastAutoState = string.Empty;
        Trace($"EXPLORATION_OPENED panel={view.GetInstanceID()} container={_container!.GetInstanceID()} rect_anchored={_rect!.anchoredPosition} input={UiAccess.InputBlocked(_panel)}");
    });

    internal void OnStarted(BaseView view) => Guard(() =>
    {
        if (UiAccess.Script(view) != "InteractTargetItem" || !_container || !view.transform.IsChildOf(_container!))
            return;
        var button = UiAccess.Binding<Button>(view, "button")
            ?? throw new InvalidOperationException("Missing native map button");
        var model = view.viewModel is { } registered ? registered.Pointer : IntPtr.Zero;
        _clicks.Register(button, () => CanActivate(view, model));
    });

    private bool CanActivate(BaseView view, nint model)
    {
        string reason = "module_unavailable";
        var allowed = false;
        Guard(() =>
        {
            var registered = _container == null ? Array.Empty<Il2CppSystem.Object>()
                : UiAccess.DictionaryValues(UiAccess.Value(_panel!, "allItem") ?? throw new InvalidOperationException()).ToArray();
            if (_controller is not { InputActivated: true, State: "Normal" }
                || _panel?.open != true
                || _container?.gameObject.activeInHierarchy != true
                || _clicks.Inputs() != 0
                || !UiAccess.Shown(_panel!.transform)
                || UiAccess.Binding<Image>(_panel, "image") is not { isActiveAndEnabled: true, raycastTarget: true }
                || _rect?.anchoredPosition != Vector2.zero
                || UiAccess.InputBlocked(_panel!)
                || WorldAccess.BlockReason() != null
                || UiAccess.CurrentEventObject() != model)
            {
                reason = $"invalid_scope controller={(_controller is { InputActivated: true, State: "Normal" })} panel={_panel?.open == true} container={_container?.gameObject.activeInHierarchy == true} inputs={_clicks.Inputs()} panel_shown={_panel != null && UiAccess.Shown(_panel.transform)} world={WorldAccess.BlockReason()}";
                return;
            }

            if (view.viewModel is not { } member || member.Pointer != model)
            {
                reason = "model_mismatch";
                return;
            }

            if (!_clicks.Validate(view))
            {
                reason = "invalid_held_wrapper";
                return;
            }

            if (UiAccess.Value(member, "interactTarget") is not { } target)
            {
                reason = "missing_target_model";
                return;
            }

            if (UiAccess.Value(target, "interactionBlock") is not { } rawBlock)
            {
                reason = "missing_interaction_block";
                return;
            }

            var block = rawBlock.TryCast<InteractionBlock>()!;
            if (block == null
                || !block.hasMessage
                || Interaction.InteractionController.Ins?.Blocks.Contains(block) != true
                || !block.PlayerInRange)
            {
                reason = $"invalid_target hasMessage={block?.hasMessage == true} registered={Interaction.InteractionController.Ins?.Blocks.Contains(block) == true} inRange={block?.PlayerInRange == true}";
                return;
            }

            var button = UiAccess.Binding<Button>(view, "button");
            if (UiAccess.Value(target, "interactObject") is { } native)
            {
                var obj = native.TryCast<InteractObject>()!;
                if (obj == null
                    || !obj.isActiveAndEnabled
                    || obj.render is not { isActiveAndEnabled: true }
                    || !button || !button!.IsActive() || !button.IsInteractable())
                {
                    reason = "invalid_target_liveness";
                    return;
                }
            }
            else
            {
                var liveContainer = UiAccess.ActiveContainer(view.transform);
                if (liveContainer?.GetComponent<ScrollRect>() is not { isActiveAndEnabled: true } scroll
                    || !scroll.viewRect.CanvasLineContains(UiAccess.RenderedCenter(
                        button && button!.IsActive() && button.IsInteractable()
                            ? button.transform
                            : view.transform)))
                {
                    reason = "target_outside_active_scroll";
                    return;
                }
            }

            if (EventSystem.current?.currentSelectedGameObject != view.gameObject)
            {
                reason = "focus_not_activated_item";
                return;
            }
            _selected = block.Pointer;
            allowed = true;
        });
        if (_diagnostics)
        {
            if (_clickTraceCount++ < 32)
                _log($"EXPLORATION_CLICK_{(allowed ? "ALLOWED" : "BLOCKED")} reason={(allowed ? "native_permissions_valid" : reason)} item={(view ? view.GetInstanceID() : 0)} registered_model={model} current_model={(view ? view.viewModel?.Pointer ?? IntPtr.Zero : IntPtr.Zero)}");
        }
        return allowed;
    }

    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        if (_sceneController?.Pointer == view.Pointer)
        {
            _sceneController = null;
            ClearArea();
            ClearObservations();
            Suspend();
        }
        if (_entry?.Pointer == view.Pointer)
        {
            _entry = null;
            Suspend();
        }
        if (_panel?.Pointer == view.Pointer)
        {
            _clicks.Reset();
            ClearObservations();
            _panel = null;
            _container = null;
            _rect = null;
            _selected = IntPtr.Zero;
            Suspend();
        }
        if (!_entry && !_panel)
            RemoveObservers();
    });

    internal void OnActiveChanged(GameObject obj)
    {
        if (!_panel || !obj)
            return;
        Guard(() =>
        {
            var parent = obj.transform.parent;
            if (parent && _bubbleParents.Contains(parent.Pointer))
            {
                if (!_bubbleActivity.TryGetValue(obj.Pointer, out var active)
                    || active != obj.activeSelf)
                {
                    _bubbleActivity[obj.Pointer] = obj.activeSelf;
                    _pending = true;
                }
                return;
            }
            if (!obj.transform.IsChildOf(_panel!.transform))
                return;
            if (!_container!.gameObject.activeInHierarchy) Suspend(); else _pending = true;
        });
    }

    private void ObserveBlock(InteractionBlock block)
    {
        if (_blocks.TryAdd(block.Pointer, block))
        {
            _blockChanged ??= DelegateSupport.ConvertDelegate<Il2CppSystem.Action<InteractionBlock>>((Action<InteractionBlock>)(current =>
            {
                _pending = true;
                if (_diagnostics && _rangeEventTraces++ < 48)
                    _log($"EXPLORATION_NATIVE_RANGE_EVENT target={current.GetInstanceID()} in_range={current.PlayerInRange}");
            }));
            block.EventChangeInteractionEnable += _blockChanged;
            block.EventOnEnter += _blockChanged;
            block.EventOnExit += _blockChanged;
        }

        if (block.GetComponent<InteractionFeedbackMB>() is not { } feedback
            || feedback.m_feedbacks is not { } feedbacks)
        {
            return;
        }

        for (var index = 0; index < feedbacks.Count; index++)
        {
            if (feedbacks[index]?.TryCast<InteractionFeedbackShowBody>()?.m_posTrans is not { } body
                || !body)
            {
                continue;
            }

            _bubbleParents.Add(body.Pointer);
        }
    }

    private void ClearObservations()
    {
        foreach (var block in _blocks.Values)
        {
            if (block && _blockChanged != null)
            {
                block.EventChangeInteractionEnable -= _blockChanged;
                block.EventOnEnter -= _blockChanged;
                block.EventOnExit -= _blockChanged;
            }
        }
        _blocks.Clear();
        _bubbleParents.Clear();
        _bubbleActivity.Clear();
        _blockChanged = null;
        _changes.Reset();
    }

    internal void OnTextChanged(TMP_Text text)
    {
        if (_container && text)
            Guard(() =>
            {
                if (text.transform.IsChildOf(_container!.transform))
                    _pending = true;
            });
    }

    internal void OnSelectionChanged(EventSystem system) => Guard(() =>
    {
        if (TargetsReady && system.Pointer == EventSystem.current?.Pointer)
            _pending = true;
    });

    private void OnNativeInput(string input)
    {
        Guard(() =>
        {
            if (input is "Up" or "Down" && TargetsReady)
            {
                _manual = true;
                _pending = true;
            }
        });
    }

    private static bool ContainsPlayer(Collider2D area, Scene scene, Vector2 position) =>
        area && area.enabled && area.gameObject.activeInHierarchy &&
        area.gameObject.scene.handle == scene.handle && area.OverlapPoint(position);

    private void ClearArea() => (_selected, _areaPointer, _floorPointer, _category, _nativeSnapshot) =
        (IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, string.Empty);

    private static bool IsFloor(Collider2D collider, Scene scene, int layer) =>
        collider && collider.isActiveAndEnabled && !collider.isTrigger &&
        collider.gameObject.layer == layer && collider.gameObject.scene.handle == scene.handle;

    private static Collider2D[] BodyColliders(Rigidbody2D body) =>
        PlayerMain.Ins.GetComponents<Collider2D>()
            .Where(collider => collider && collider.isActiveAndEnabled && !collider.isTrigger
                               && collider.attachedRigidbody is { } attached
                               && attached.Pointer == body.Pointer)
            .ToArray();

    private static bool SharesFloor(Collider2D[] colliders, HashSet<nint> floors, Vector2 bodySize,
        Scene scene, int layer)
    {
        foreach (var collider in colliders)
        {
            var bounds = collider.bounds;
            var size = (Vector2)bounds.size + bodySize + Vector2.one * (2 * Physics2D.defaultContactOffset);
            var candidates = Physics2D.OverlapBoxAll((Vector2)bounds.center - Vector2.up * (bodySize.y / 2),
                size, 0, 1 << layer);
            foreach (var candidate in candidates)
            {
                if (IsFloor(candidate, scene, layer) && floors.Contains(candidate.Pointer))
                    return true;
            }
        }
        return false;
    }

    private static Collider2D? StoryObstacle(Collider2D[] bodies, Vector2 position, Vector2 destination,
        Scene scene, int floorLayer)
    {
        if (bodies.Length == 0)
            throw new InvalidOperationException("Missing story browsing body");
        var bounds = bodies[0].bounds;
        for (var index = 1; index < bodies.Length; index++)
            bounds.Encapsulate(bodies[index].bounds);
        var origin = (Vector2)bounds.center;
        var target = destination + (origin - position);
        var candidates = Physics2D.LinecastAll(origin, target, ~(1 << floorLayer));
        for (var index = 0; index < candidates.Length; index++)
        {
            var hit = candidates[index];
            var obstacle = hit.collider;
            if (!obstacle || !obstacle!.isActiveAndEnabled || obstacle.isTrigger
                || obstacle.gameObject.scene.handle != scene.handle
                || hit.fraction <= 0 || hit.fraction >= 1
                || bodies.Any(body => body.Pointer == obstacle.Pointer)
                || !bodies.Any(body => !Physics2D.GetIgnoreLayerCollision(
                        body.gameObject.layer, obstacle.gameObject.layer)
                    && !Physics2D.GetIgnoreCollision(body, obstacle)))
            {
                continue;
            }
            return obstacle;
        }
        return null;
    }

    private List<Target>? Targets(bool all, bool includeStoryPoints = false)
    {
        var scene = SceneManager.GetActiveScene();
        if (_sceneHandle != scene.handle)
        {
            ClearObservations();
            _sceneHandle = scene.handle;
            ClearArea();
            _nearby.Clear();
            _floorTraceCount = _storyTraceCount = 0;
        }
        var position = PlayerMain.Ins.Basic.Position;
        var area = all ? CurrentArea(scene, position) : null;
        if (all && !area)
            return null;
        var bodySize = default(Vector2);
        var floorLayer = -1;
        HashSet<nint>? floors = all ? CurrentFloors(scene, area, out bodySize, out floorLayer) : null;
        if (all && floors == null)
            return null;
        var members = all
            ? UiAccess.DictionaryValues(UiAccess.Value(_panel!, "allItem") ?? throw new InvalidOperationException("Missing exploration registry")).ToList()
            : UiAccess.Members(UiAccess.Value(_panel!, "activeItems") ?? throw new InvalidOperationException("Missing nearby members")).ToList();
        var kept = new List<Target>();
        var seen = new HashSet<nint>();
        var flags = _diagnostics && !all ? new List<string>() : null;
        var storyBodies = all && includeStoryPoints
            ? BodyColliders(PlayerMain.Ins.Basic.Rigidbody)
            : Array.Empty<Collider2D>();
        var storyScope = default(Stopwatch);
        var storyCandidates = 0;
        var candidates = new List<(BaseView? View, InteractionBlock Block, InteractObject? Native, nint Registration)>();
        foreach (var item in members)
        {
            var view = UiAccess.ModelView(item, !all);
            if (!view ||
                UiAccess.Script(view) != "InteractTargetItem" ||
                !view.transform.IsChildOf(_container!) ||
                UiAccess.Value(item, "interactTarget") is not { } target ||
                UiAccess.Value(target, "interactionBlock")?.TryCast<InteractionBlock>() is not { } block)
            {
                continue;
            }

            var source = UiAccess.Value(target, "interactObject")?.TryCast<InteractObject>();
            if (!block)
                continue;
            candidates.Add((view, block, source, target.Pointer));
        }
        if (all && includeStoryPoints)
        {
            storyScope = _diagnostics ? Stopwatch.StartNew() : null;
            var points = StoryPoints.Read(scene);
            storyCandidates = points.Count;
            foreach (var point in points)
            {
                candidates.Add((null, point.Block, null, point.Registration));
            }
        }
        foreach (var candidate in candidates)
        {
            var (view, block, source, registration) = candidate;
            var storyPoint = view == null;
            if (!block ||
                !block.isActiveAndEnabled ||
                !block.EnableInteraction ||
                block.gameObject.scene.handle != scene.handle ||
                source && !source!.isActiveAndEnabled ||
                source && source!.gameObject.scene.handle != scene.handle)
            {
                continue;
            }

            if (!storyPoint)
                ObserveBlock(block);
            var button = view ? UiAccess.Binding<Button>(view!, "button") : null;
            var ready = block.PlayerInRange && InteractionController.Ins!.Blocks.Contains(block) &&
                button?.isActiveAndEnabled == true && button!.IsInteractable();
            if (flags != null)
                flags.Add($"{block.GetInstanceID()}:range={block.PlayerInRange}/registered={InteractionController.Ins!.Blocks.Contains(block)}/button={button?.isActiveAndEnabled == true}/usable={button?.IsInteractable() == true}");
            if (!all && !ready)
                continue;
            var colliders = block.GetComponents<Collider2D>().Where(collider => collider
                && collider!.enabled && collider.gameObject.activeInHierarchy
                && (!storyPoint || collider.isTrigger))
                .ToArray();
            if (colliders.Length == 0 || !seen.Add(block.Pointer))
                continue;
            if (all && !ready)
            {
                var nearArea = false;
                foreach (var collider in colliders)
                {
                    if (collider!.Pointer == area!.Pointer)
                        { nearArea = true; break; }
                    var distance = area.Distance(collider);
                    if (!distance.isValid)
                    {
                        Trace("EXPLORATION_AREA_UNAVAILABLE reason=collision_geometry_invalid");
                        return null;
                    }
                    if (distance.distance <= 0) { nearArea = true; break; }
                }
                if (!nearArea)
                    continue;
                if (!SharesFloor(colliders, floors!, bodySize, scene, floorLayer))
                {
                    TraceFloor($"EXPLORATION_FLOOR_EXCLUDED target={block.GetInstanceID()} scene={scene.handle}");
                    continue;
                }
            }
            if (storyPoint)
            {
                colliders = colliders.Where(collider =>
                {
                    var destination = collider.ClosestPoint(position);
                    var obstacle = StoryObstacle(storyBodies, position, destination, scene, floorLayer);
                    if (!obstacle)
                        return true;
                    TraceStory(string.Format(CultureInfo.InvariantCulture,
                        "EXPLORATION_STORY_BLOCKED target={0} obstacle={1} scene={2} player=({3:R},{4:R}) destination=({5:R},{6:R})",
                        block.GetInstanceID(), obstacle!.GetInstanceID(), scene.handle,
                        position.x, position.y, destination.x, destination.y));
                    return false;
                }).ToArray();
                if (colliders.Length == 0)
                    continue;
            }
            var text = view ? UiAccess.Binding<TMP_Text>(view!, "text") : null;
            var name = storyPoint ? Loc.Get("StoryPoint") : text?.enabled == true
                ? StoryText.Clean(text.text)
                : string.Empty;
            var targetPoint = colliders.Select(collider => collider.ClosestPoint(position))
                .OrderBy(point => (point - position).sqrMagnitude)
                .First();
            kept.Add(new Target(view!, block, new Vector3(targetPoint.x, targetPoint.y,
                block.transform.position.z), targetPoint - position,
                name.Length > 0 ? name : Loc.Get("MissingControlLabel"),
                storyPoint ? ExplorationText.StoryCategory : ExplorationText.Category(source is { } value ? (int?)value.type : null),
                storyPoint ? string.Empty : ExplorationStatus.Read(source, block),
                !storyPoint && block.hasNewMessage
                   == VAction_SetNPCStatus.NPCStatusType.SHOCKED,
                registration));
        }
        if (flags != null)
        {
            var sourceSummary = $"EXPLORATION_NEARBY_SOURCE scene={scene.handle} members={members.Count} candidates={candidates.Count} kept={kept.Count} flags={string.Join(";", flags)}";
            if (_lastNearbySource != sourceSummary)
            {
                _lastNearbySource = sourceSummary;
                TraceAuto(sourceSummary);
            }
        }
        if (all && includeStoryPoints)
        {
            TraceStory(string.Format(CultureInfo.InvariantCulture,
                "EXPLORATION_STORY_SCOPE scene={0} player=({1:R},{2:R}) candidates={3} kept={4} elapsed_ms={5:F3}",
                scene.handle, position.x, position.y, storyCandidates,
                kept.Count(target => target.Category == ExplorationText.StoryCategory),
                storyScope?.Elapsed.TotalMilliseconds ?? 0));
        }
        if (all && _scopeTraceCount++ < 16)
            Trace($"EXPLORATION_SCOPE area={area!.GetInstanceID()} registered={members.Count} kept={kept.Count}");
        return kept.OrderBy(target => target.Delta.sqrMagnitude).ThenBy(target => target.Block.GetInstanceID()).ToList();
    }

    internal string? CurrentNearbyTargets(Transform scope, out string? unavailable)
    {
        string? result = null;
        string? reason = null;
        Guard(() =>
        {
            if (!scope || scope.gameObject.scene.handle != SceneManager.GetActiveScene().handle)
            {
                reason = "scope_mismatch";
                return;
            }
            reason = TargetsUnavailableReason();
            if (reason != null)
                return;
            var targets = Targets(false, false);
            result = targets == null
                ? null
                : StoryText.Join(targets.Where(target => target.Block.transform.IsChildOf(scope)).Select(Describe), "\n");
        });
        unavailable = _failed ? "module_failed" : reason;
        return result;
    }

    private static string NameWithState(Target target) =>
        StoryText.Join(new[] { target.Name, target.State }, "，");

    private static string Describe(Target target) =>
        string.Format(Loc.Get("ExplorationTarget"), NameWithState(target),
            Loc.Get(ExplorationText.Direction(target.Delta.x, target.Delta.y)),
            ExplorationText.Number(target.Delta.magnitude));

    private void SpeakTarget(Target target)
    {
        Speak(Describe(target), false);
        ReportAudioFailure(_audio.Play(target.Position));
    }

    private List<BrowseTarget>? BrowseTargets()
    {
        var targets = UiAccess.Active(_panel)
            ? Targets(true, true)?.Select(target => new BrowseTarget(target.Block.Pointer, target.Position,
                target.Delta, Describe(target), target.Category, target.View)).ToList()
            : new List<BrowseTarget>();
        var guards = Plugin.Instance?.Stealth?.CurrentGuardTargets() ?? Array.Empty<BrowseTarget>();
        var all = new List<BrowseTarget>(targets ?? new List<BrowseTarget>());
        all.AddRange(guards);
        if (targets == null && all.Count == 0)
            return null;
        return all.OrderBy(target => target.Delta.sqrMagnitude).ToList();
    }

    private void ReportAudioFailure(bool available)
    {
        if (available || _audioNotice)
            return;
        _audioNotice = true;
        Speak(Loc.Get("ExplorationAudioUnavailable"), true);
    }

    internal void CompletePendingRead()
    {
        ReportAudioFailure(_audio.CompletePlaybackCheck(false));
        if (!_pending || _failed)
            return;
        Guard(() =>
        {
            _pending = false;
            if (TargetsUnavailableReason() is { } blocked)
            {
                TraceAuto($"EXPLORATION_AUTO_BLOCKED reason={blocked}");
                Suspend();
                return;
            }

            var current = Targets(false, false)!;
            TraceAuto($"EXPLORATION_AUTO_STATE scene={_sceneHandle} manual={_manual} nearby={string.Join(",", current.Select(item => item.Block.Pointer))}");
            UpdateInteractionRange(current.Count > 0);
            var announced = new HashSet<nint>();
            var exploration = Targets(true, false);
            if (exploration != null)
            {
                foreach (var item in exploration)
                {
                    var change = _changes.Observe(item.Registration, item.HasNewContent);
                    if (!change.Added && !change.NewContent)
                        continue;
                    Speak(change.Added ? string.Format(Loc.Get("NewInteractionTarget"), NameWithState(item))
                        : NameWithState(item), true);
                    announced.Add(item.Block.Pointer);
                    Trace($"EXPLORATION_STATUS target={item.Block.GetInstanceID()} added={change.Added} new_content={change.NewContent} scene={_sceneHandle}");
                }
                _changes.Commit(exploration.Select(target => target.Registration));
            }
            var nearby = current.Select(target => target.Block.Pointer).ToHashSet();
            var selected = EventSystem.current?.currentSelectedGameObject;
            var focused = current.FirstOrDefault(item =>
                item.View
                && UiAccess.Binding<Button>(item.View!, "button")?.gameObject.Pointer == selected?.Pointer);
            var snapshot = focused == null ? string.Empty
                : $"{_sceneHandle}:{focused.Block.Pointer}:{NameWithState(focused)}";
            if (_manual)
            {
                if (focused != null)
                {
                    _selected = focused.Block.Pointer;
                    if (_nativeSnapshot != snapshot)
                        SpeakTarget(focused);
                }
            }
            else foreach (var target in current.Where(item =>
                !_nearby.Contains(item.Block.Pointer) && !announced.Contains(item.Block.Pointer)))
            {
                Speak(string.Format(Loc.Get("NearbyTarget"), NameWithState(target)), true);
                Trace($"EXPLORATION_NEARBY target={target.Block.GetInstanceID()} scene={_sceneHandle}");
            }
            _nativeSnapshot = snapshot;
            _nearby = nearby;
            _manual = false;
        });
    }

    private void UpdateInteractionRange(bool hasTargets)
    {
        if (_range.Observe(_sceneHandle, _panel!.Pointer, _panel.viewModel?.Pointer ?? IntPtr.Zero,
            hasTargets) is { } entered)
        {
            _rangeAudio.Play(entered);
        }
    }

    internal bool OnShortcut(KeyCode key, bool categories = false)
    {
        var coordinates = key == KeyCode.V;
        var previous = key == KeyCode.LeftBracket;
        var next = key == KeyCode.RightBracket;
        var repeat = key is KeyCode.Backslash or KeyCode.F6;
        var stop = key == KeyCode.F7;
        if (!(coordinates || previous || next || repeat || stop) || categories && !(previous || next))
            return false;
        var handled = false;
        Guard(() =>
        {
            var quickRepeat = key == KeyCode.Backslash && Controls.QuickRepeatScope()
                              && PlayerMain.Ins?.InState("ps_normal") == true
                              && WorldAccess.BlockReason() == null;
            if (handled = quickRepeat)
            {
                Speak(Loc.Get("ExplorationQuickRepeat"), false);
                return;
            }

            if (coordinates && UiAccess.Active(_panel)
                && UiAccess.Binding<Text>(_panel!, "text") is { } label)
            {
                Speak(StoryText.Clean(label.text), false);
                if (Plugin.Instance?.Terrain?.Current() is { Length: > 0 } terrain) Speak(terrain, true);
                handled = true;
                return;
            }
            var targets = UiAccess.Active(_panel) ? BrowseTargets() : null;
            if (targets == null && !(key == KeyCode.F7 && _audio.IsActive))
                return;
            handled = true;
            if (stop)
            {
                StopCurrentFeedback();
                Speak(Loc.Get("InstantTravelStopped"), false);
                return;
            }
            var candidates = (targets ?? new List<BrowseTarget>())
                .Where(target => _category == 0 || target.Category == _category).ToList();
            if (repeat)
            {
                if (_audio.IsActive)
                    ReportAudioFailure(_audio.RepeatCopy());
                TraceAuto("EXPLORATION_REPEAT_TAP mode=" + (_audio.IsActive ? "playback" : "speech"));
                return;
            }
            var moving = categories;
            if (moving)
            {
                _audio.Stop();
                _category = _category == 0 ? 8 : _category == 8 && !previous ? 1 : _category - (previous ? 1 : -1);
                if (_category == 0) _category = previous ? 8 : 1;
            }
            candidates = targets!.Where(target => _category == 0 || target.Category == _category).ToList();
            if (candidates.Count == 0)
            {
                Speak(Loc.Get("ExplorationNoCategoryTargets"), false);
                return;
            }
            var index = candidates.FindIndex(target => target.Identity == _selected);
            var current = candidates[moving ? (index + 1) % candidates.Count : ExplorationText.Next(index, candidates.Count, previous)];
            _selected = current.Identity;
            if (moving)
                Speak(string.Format(Loc.Get("ExplorationCategory"), Loc.Get(ExplorationText.CategoryLabel(_category))), false);
            Speak(current.Text, false);
            ReportAudioFailure(_audio.Play(current.Position));
        });
        return handled;
    }

    private void StopCurrentFeedback()
    {
        TraceAuto($"EXPLORATION_STOP_CURRENT pending={_pending} nearby={_nearby.Count}");
        _pending = _manual = false;
        _rangeAudio.Stop();
        _audio.Stop();
    }

    private void TraceAuto(string text)
    {
        if (!_diagnostics || _lastAutoState == text) return;
        _lastAutoState = text;
        if (_autoTraceCount++ < 64) _log(text);
    }

    internal void OnMovementReady() => Guard(() => _pending = true);

    internal void OnFocusChanged(bool focused)
    {
        if (!focused)
            Guard(Suspend);
        else if (_panel)
            _pending = true;
    }

    private void Speak(string text, bool automatic) => _speech.Speak(text, !automatic);

    private void Suspend()
    {
        _pending = _manual = false;
        _nearby.Clear();
        _nativeSnapshot = string.Empty;
        _range.Reset();
        _rangeAudio.Stop();
        _audio.Stop();
    }

    private void RemoveObservers()
    {
        if (_controller && _tap != null)
            _controller.EventCommonOperateTap -= _tap;
        if (_controller && _keep != null)
            _controller.EventCommonOperate -= _keep;
        if (_events != null && _blocked != null)
            foreach (var name in new[] { "立绘开始", "PauseGame", "SceneChange" })
                _events.RemoveListener(name, _blocked);
        (_events, _blocked, _controller, _tap, _keep) = (null, null, null, null, null);
    }

    internal void Reset()
    {
        _clicks.Reset();
        ClearObservations();
        RemoveObservers();
        Suspend();
        (_panel, _entry, _sceneController, _container, _rect) = (null, null, null, null, null);
        ClearArea();
        _sceneHandle = 0;
        _audio.Dispose();
        _rangeAudio.Dispose();
    }

    private void Trace(string text)
    {
        if ((_diagnostics && _traceCount++ < 160)) _log(text);
    }

    private void TraceFloor(string text)
    {
        if (_diagnostics && _floorTraceCount++ < 16)
            _log(text);
    }

    private void TraceStory(string text)
    {
        if (_diagnostics && _storyTraceCount++ < 32)
            _log(text);
    }

    private void Guard(Action action)
    {
        if (_failed) return;
        try
        {
            action();
        }
        catch (Exception exception)
        {
            _failed = true;
            Reset();
            _log($"EXPLORATION_DISABLED_AFTER_ERROR {exception}");
            _speech.Speak(Loc.Get("ExplorationFailed"), false);
        }
    }

    private sealed record Target(BaseView? View, InteractionBlock Block, Vector3 Position, Vector2 Delta,
        string Name, int Category, string State, bool HasNewContent, nint Registration);
}
