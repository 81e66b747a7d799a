/*
 * Tracks one clue-relevance minigame view and turns what it shows into speech. OnEnabled binds the
 * view's UI parts, subscribes to the virtual controller's down, up and tap input edges and to
 * named game events, and then requests a read. The hooks below mostly set a pending flag or hand
 * off to other speech; the actual reading runs later through CompletePendingRead, so many changes
 * before it runs produce one read. Shortcuts set one-shot request flags that the read consumes.
 * Guard wraps the entry points; its first caught exception sets _failed, resets and unsubscribes
 * everything, and Reset does not clear _failed.
 */
using BasicFunction;
using BepInEx;
using DG.Tweening;
using ExtraFoundation.Components;
using Il2CppInterop.Runtime;
using System.Security.Cryptography;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.CursorAudio;
using BelbeMex.Exploration;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.ClueRelevance;

internal sealed partial class ClueRelevanceHandler
{
    /// <summary>
    /// Controller operation names this handler reacts to; NativeEdge drops any other input, and
    /// Reserved passes this set only when checking R.
    /// </summary>
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
    {
        "Up", "Down", "Left", "Right", "Enlarge", "Shrink", "Confirm", "Cancel", "CR_OpenPage", "HintSystem", "HintSystemLB", "HintSystemRB"
    };
    /// <summary>
    /// After any of these events, a read is requested if the view is still active.
    /// </summary>
    private static readonly string[] ChangedEvents = ["MiniGameWorkModeChanged", "立绘结束", "ResumeGame", "HideGetExhibitPop", "HideCaseEnding", "CloseHintContent", "HideUseItemPanel"];
    /// <summary>
    /// These events stop speech, release native input and read the result through Handoff.
    /// </summary>
    private static readonly string[] SuspendEvents = ["立绘开始", "PauseGame", "ShowGetExhibitPop", "ShowCaseEnding", "OpenHintContent", "ShowUseItemPanel"];
    /// <summary>
    /// These events run a full Reset.
    /// </summary>
    private static readonly string[] CloseEvents = ["SceneChange", "BackToMainScene"];
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    /// <summary>
    /// Node views keyed by their view-model pointer; Registered uses this to check that a model
    /// still has a live node under the nodes root.
    /// </summary>
    private readonly Dictionary<nint, BaseView> _nodes = [];
    /// <summary>
    /// Names read from the info panel, keyed by model pointer; ResolveName reuses one only while
    /// the node's own name text still equals it.
    /// </summary>
    private readonly Dictionary<nint, string> _knownNames = [];
    private readonly HashSet<nint> _revealed = [];
    /// <summary>
    /// Last activeSelf seen per GameObject pointer, so repeated notifications without a change are
    /// ignored.
    /// </summary>
    private readonly Dictionary<nint, bool> _active = [];
    /// <summary>
    /// Last alpha bucket per CanvasGroup pointer (0, 1, or -1 for partial); see OnAlphaChanged.
    /// </summary>
    private readonly Dictionary<nint, int> _alpha = [];
    /// <summary>
    /// Direction inputs currently down: added on a down edge, removed on an up edge. While it is
    /// not empty, SelectionInputBusy reports busy.
    /// </summary>
    private readonly HashSet<string> _held = new(StringComparer.Ordinal);
    private BaseView? _view;
    private BaseView? _infoView;
    private BaseView? _markerView;
    private CanvasGroup? _group;
    private RectTransform? _root;
    private RectTransform? _nodesRoot;
    private RectTransform? _marker;
    private ScrollRect? _scroll;
    private Slider? _slider;
    private UILineRenderer? _lines;
    private GameObject? _problem;
    /// <summary>
    /// State-machine object captured by CapturePage on its first match; later calls accept only the
    /// same object.
    /// </summary>
    private Il2CppSystem.Object? _flow;
    private Il2CppSystem.Object? _keyboard;
    private Il2CppSystem.Object? _info;
    /// <summary>
    /// View-model pointer at enable time; a repeat enable of the same view and model only requests
    /// a read instead of rebinding.
    /// </summary>
    private IntPtr _owner;
    private IntPtr _outcome;
    private VirtualControllerManager? _controller;
    private Il2CppSystem.Action<string>? _down;
    private Il2CppSystem.Action<string>? _up;
    private Il2CppSystem.Action<string>? _tap;
    private EventManager? _events;
    private Il2CppSystem.Action<EventParam>? _changed;
    private Il2CppSystem.Action<EventParam>? _suspend;
    private Il2CppSystem.Action<EventParam>? _close;
    private string _focus = "";
    private string _selection = "";
    private string _details = "";
    private string _connections = "";
    private string _status = "";
    private string _selectedDetails = "";
    private bool? _verified;
    private bool _pending;
    private bool _manual;
    private bool _repeat;
    private bool _overview;
    private bool _entered;
    private bool _stopped, _suspended, _hasSpeech, _problemOpen, _unavailable, _frameBlocked, _frameRetry, _failed;
    /// <summary>
    /// Pointer of the node last browsed. Direction, Cancel, CR_OpenPage and Confirm down edges
    /// reset it to zero, so browsing does not continue from a node chosen before the player moved.
    /// </summary>
    private IntPtr _browseOwner, _selectionReadOwner;
    private int _browse;
    private bool _browseRepeat;
    private bool _activate;
    /// <summary>
    /// Marker model and collider recorded by FocusSelected while a background alignment is running;
    /// ReleaseFocus clears them and re-enables the collider.
    /// </summary>
    private Il2CppSystem.Object? _focusMarker;
    private BoxCollider2D? _focusCollider;
    /// <summary>
    /// Set by OnCollision when the marker touches the recorded collider during that alignment.
    /// </summary>
    private bool _focusEnded;
    /// <summary>
    /// Counters behind the diagnostic caps (100 general traces, 96 selection traces). Reset leaves
    /// them unchanged, so the caps cover the handler's whole lifetime.
    /// </summary>
    private int _traces;
    private int _selectionTraces;

    internal ClueRelevanceHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// False for good once Guard has caught an error, whatever the view's state.
    /// </summary>
    private bool Active => !_failed && UiAccess.Active(_view);

    /// <summary>
    /// Stop sets _stopped; after that only a down edge in NativeEdge, a shortcut or Reset clears
    /// it, so hooks that call Request cannot restart speech.
    /// </summary>
    private void Request()
    {
        if (!_stopped)
        {
            _pending = true;
            _frameRetry = false;
        }
    }

    private static bool Direction(string input) => input is "Up" or "Down" or "Left" or "Right";

    /// <summary>
    /// A view with another script only triggers a read of the current view. The same view and model
    /// only request. Anything else rebinds from scratch.
    /// </summary>
    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        if (UiAccess.Script(view) != "MiniGames.LittleGame_ClueRelevance")
        {
            if (Active) Request();
            return;
        }
        if (_view?.Pointer == view.Pointer && _owner == view.viewModel?.Pointer)
        {
            Request();
            return;
        }
        // Reset first, so subscriptions to a previous view are removed before new ones are added.
        Reset();
        _view = view;
        _owner = view.viewModel?.Pointer ?? IntPtr.Zero;
        _root = view.transform.TryCast<RectTransform>();
        _group = view.GetComponent<CanvasGroup>();
        _nodesRoot = UiAccess.Binding<RectTransform>(view, "nodesRoot");
        _marker = UiAccess.Binding<RectTransform>(view, "selectPosMark");
        _scroll = UiAccess.Binding<ScrollRect>(view, "scrollRect");
        _slider = UiAccess.Binding<Slider>(view, "scaleSlider");
        _lines = UiAccess.Binding<UILineRenderer>(view, "lineFixedRenderer");
        _problem = UiAccess.Binding<GameObject>(view, "reviewProblemPanel");
        _infoView = UiAccess.Binding<GameObject>(view, "infoPanel")?.GetComponent<BaseView>();
        _markerView = _marker?.GetComponent<Collider2DListenerBaseView>();
        // Throwing inside Guard disables the handler if the controller singleton is absent.
        _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing clue-relevance input controller");
        // Edge codes passed to NativeEdge: 0 down, 1 up, 2 tap. The converted delegates stay in
        // fields so Reset can remove exactly these instances.
        _down = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(input => Guard(() => NativeEdge(input, 0))));
        _up = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(input => Guard(() => NativeEdge(input, 1))));
        _tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(input => Guard(() => NativeEdge(input, 2))));
        _controller.EventCommonOperateDown += _down;
        _controller.EventCommonOperateUp += _up;
        _controller.EventCommonOperateTap += _tap;
        _events = EventManager.Ins ?? throw new InvalidOperationException("Missing clue-relevance event manager");
        _changed = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(new Action<EventParam>(_ => Guard(() => { if (Active) Request(); })));
        _suspend = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(new Action<EventParam>(_ => Guard(() => { if (_view) Handoff(true); })));
        _close = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(new Action<EventParam>(_ => Guard(Reset)));
        foreach (var name in ChangedEvents) _events.AddListener(name, _changed);
        foreach (var name in SuspendEvents) _events.AddListener(name, _suspend);
        foreach (var name in CloseEvents) _events.AddListener(name, _close);
        Request();
        Trace($"CLUE_RELEVANCE_ENABLED owner={view.GetInstanceID()}");
    });

    /// <summary>
    /// Example: an up edge for Left while stopped removes Left from _held and then returns. A down
    /// edge for Left clears the selection and browse owners, adds Left to _held, unstops and
    /// requests a read.
    /// </summary>
    private void NativeEdge(string input, int edge)
    {
        if (!Active || !Inputs.Contains(input)) return;
        // Runs before the stopped check so a release always clears the held key.
        if (edge == 1) _held.Remove(input);
        // While stopped, only down edges pass. Taps for directions and zoom are ignored, since
        // their down edges already triggered a read.
        if (_stopped && edge != 0 || edge == 2 && (Direction(input) || input is "Enlarge" or "Shrink")) return;
        if (!Foreground()) return;
        if (edge == 0) _selectionReadOwner = IntPtr.Zero;
        if (edge == 0 && Direction(input) || edge == 0 && input is "Cancel" or "CR_OpenPage" or "Confirm") _browseOwner = IntPtr.Zero;
        if (edge == 0 && Direction(input)) _held.Add(input);
        _stopped = false;
        // A press after the view has been entered marks the next read as user-initiated.
        _manual |= _entered;
        Request();
    }

    internal void OnStarted(BaseView view)
    {
        if (Active && view.Pointer == _view!.Pointer) Request();
    }

    /// <summary>
    /// When the bound view is disabled, speech stops, native input is released and the result is
    /// read before all state is cleared; other views only trigger a read.
    /// </summary>
    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        if (_view?.Pointer == view.Pointer) { Handoff(true); Reset(); } else if (Active) Request();
    });

    /// <summary>
    /// A dialog text effect being prepared means dialogue is taking over, so the handler hands off.
    /// </summary>
    internal void OnPrepared(DialogTextEffect effect) => Guard(() => { if (_view) Handoff(true); });

    /// <summary>
    /// True when the target is inside the bound view or is one of its ancestors.
    /// </summary>
    private bool Related(Transform target) =>
        _view && (target.IsChildOf(_view!.transform) || _view!.transform.IsChildOf(target));

    internal void OnActiveChanged(GameObject target) => Guard(() =>
    {
        if (!_view || !target || !Related(target.transform)) return;
        // The cache stores activeSelf, but the handoff below tests activeInHierarchy on an
        // ancestor of the view.
        if (_active.TryGetValue(target.Pointer, out var previous) && previous == target.activeSelf) return;
        _active[target.Pointer] = target.activeSelf;
        if (!target.activeInHierarchy && _view.transform.IsChildOf(target.transform)) Handoff(true);
        else Request();
    });

    internal void OnAlphaChanged(CanvasGroup group, float value) => Guard(() =>
    {
        if (!_view || !group || !Related(group.transform)) return;
        // Example fade 1 → 0.5 → 0.2 → 0: 0.5 stores -1 and does nothing; 0.2 is in the same
        // bucket and is skipped; 0 stores 0 and hands off if the group sits on the view or an
        // ancestor.
        var alpha = value <= 0 ? 0 : value >= 1 ? 1 : -1;
        if (_alpha.TryGetValue(group.Pointer, out var previous) && previous == alpha) return;
        _alpha[group.Pointer] = alpha;
        if (alpha == 0 && _view.transform.IsChildOf(group.transform)) Handoff(true);
        else if (alpha != -1) Request();
    });

    internal void OnInteractableChanged(CanvasGroup group, bool value) => Guard(() =>
    {
        // Only the view's own CanvasGroup counts. Losing interactability hands off.
        if (!_view || _group?.Pointer != group.Pointer) return;
        if (value) Request();
        else Handoff(true);
    });

    internal void OnTextChanged(TMP_Text text) => Guard(() =>
    {
        if (Active && text && text.transform.IsChildOf(_view!.transform)) Request();
    });

    internal void OnCollision(Collider2DListenerBaseView marker, Collider2D other) => Guard(() =>
    {
        // Only counts while FocusSelected owns an alignment, and only when the marker touches the
        // recorded collider.
        if (!Active || _markerView?.Pointer != marker.Pointer || other?.Pointer != _focusCollider?.Pointer || _focusMarker == null)
            return;
        _focusEnded = true;
    });

    /// <summary>
    /// Sets _pending directly instead of calling Request, so a tween ending still schedules a read
    /// while stopped.
    /// </summary>
    internal void OnTweenEnding(Tween tween)
    {
        if (!Active || tween == null) return;
        Guard(() => _pending = true);
    }

    /// <summary>
    /// Accepts only one exact page: the current state's GUID, the parent flow's path and name, and
    /// the GameObject name must all match the fixed strings.
    /// </summary>
    private bool CapturePage()
    {
        var state = UiAccess.Value(_view!, "<CurState>k__BackingField");
        var flow = state == null ? null : UiAccess.Value(state, "ParentVSM");
        if (flow == null
            || UiAccess.Value(state, "GUID")?.ToString() != "8"
            || UiAccess.Value(flow, "path")?.ToString() != "Chapter_5_2/四推"
            || UiAccess.Value(flow, "name")?.ToString() != "线索关联小游戏"
            || _view!.gameObject.name is not ("线索关联" or "线索关联(Clone)"))
            return false;
        // Once a flow is captured, a different flow object fails even if its fields match.
        if (_flow != null) return _flow.Pointer == flow.Pointer;
        _flow = flow;
        return true;
    }

    /// <summary>
    /// Hashes both bundle files with SHA-256. Convert.ToHexString yields uppercase hex, matching
    /// the constants. A missing file or any mismatch returns false. Each call reads the full files.
    /// </summary>
    private static bool VerifySources()
    {
        ReadOnlySpan<(string asset, string hash)> expected =
        [
            ("mainasset_assets_minigame_chapter_5-2_minigame.bundle", "3382BDF5071C49C77022EF5B77F2668B58F926CC03F1D3FCC1862741BCE3AEDC"),
            ("mainasset_assets_scene_chapter_5_chapter_5-shanghai 3.bundle", "D3EF002FF43D97EC56144D65CA1ED3034AB25A3A3BEB0C4CE9892E5F66BD09C2")
        ];
        foreach (var (asset, hash) in expected)
        {
            var path = Path.Combine(Paths.GameRootPath, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset", asset);
            if (!File.Exists(path)) return false;
            using var stream = File.OpenRead(path);
            using var sha = SHA256.Create();
            if (Convert.ToHexString(sha.ComputeHash(stream)) != hash) return false;
        }
        return true;
    }

    /// <summary>
    /// Walks from the transform up to the root. Any inactive object, or any CanvasGroup below full
    /// alpha on the way, returns false.
    /// </summary>
    private static bool FullyShown(Transform transform)
    {
        for (Transform? current = transform; current; current = current.parent)
        {
            if (!current.gameObject.activeInHierarchy) return false;
            var group = current.GetComponent<CanvasGroup>();
            if (group && group.alpha < 1) return false;
        }
        return true;
    }

    /// <summary>
    /// The node must be alive, still bound to this model, and parented directly to the nodes root.
    /// When both parent and root are absent, both sides are zero and the check passes.
    /// </summary>
    private bool Registered(Il2CppSystem.Object? model) => model != null
        && _nodes.TryGetValue(model.Pointer, out var node) && node
        && node!.viewModel?.Pointer == model.Pointer
        && (node.transform.parent?.Pointer ?? IntPtr.Zero) == (_nodesRoot?.Pointer ?? IntPtr.Zero);

    private bool Revealed(Il2CppSystem.Object? model)
    {
        return Registered(model) && FullyShown(_nodes[model!.Pointer].transform);
    }

    /// <summary>
    /// Returns empty unless the text is actually visible: enabled, fully shown up the hierarchy,
    /// non-transparent color, and full inherited renderer alpha.
    /// </summary>
    private static string Text(TMP_Text? text)
    {
        if (!text || !text!.isActiveAndEnabled || !FullyShown(text.transform) || text.color.a <= 0
            || text.canvasRenderer.GetInheritedAlpha() < 1) return "";
        return StoryText.Clean(text.text);
    }

    /// <summary>
    /// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so indexes 0 and 2 are
    /// opposite corners. Min and max restore a proper rectangle if the space flips or rotates them.
    /// </summary>
    private Rect Bounds(RectTransform target, RectTransform space)
    {
        var corners = new Il2CppStructArray<Vector3>(4);
        target.GetWorldCorners(corners);
        var first = space.InverseTransformPoint(corners[0]);
        var opposite = space.InverseTransformPoint(corners[2]);
        return Rect.MinMaxRect(
            Math.Min(first.x, opposite.x),
            Math.Min(first.y, opposite.y),
            Math.Max(first.x, opposite.x),
            Math.Max(first.y, opposite.y));
    }

    /// <summary>
    /// A node counts as on screen only when it is entirely inside the viewport and not overlapped
    /// by the info panel while that panel is fully shown.
    /// </summary>
    private bool OnScreen(RectTransform target)
    {
        var viewport = _scroll!.viewport;
        var bounds = Bounds(target, viewport);
        var screen = viewport.rect;
        if (!ClueRelevanceGeometry.Contains(screen.xMin, screen.yMin, screen.xMax, screen.yMax, bounds.xMin, bounds.yMin, bounds.xMax, bounds.yMax))
            return false;
        if (_infoView && FullyShown(_infoView!.transform) && Bounds(_infoView!.transform.Cast<RectTransform>(), viewport).Overlaps(bounds))
            return false;
        return true;
    }

    /// <summary>
    /// Offsets are percentages of the root size, measured from the marker. Example: width 1920,
    /// node centre 480 units right of the marker gives x = 100 × 480 / 1920 = 25, read as right 25.
    /// A zero offset reads as right or up.
    /// </summary>
    private string Position(RectTransform node)
    {
        var local = _root!.InverseTransformPoint(node.TransformPoint(node.rect.center));
        var origin = _root.InverseTransformPoint(_marker!.position);
        var x = 100 * (local.x - origin.x) / _root.rect.width;
        var y = 100 * (local.y - origin.y) / _root.rect.height;
        return string.Format(Loc.Culture, Loc.Get("ClueRelevancePosition"), Loc.Get(x < 0 ? "ClueRelevanceLeft" : "ClueRelevanceRight"), ExplorationText.Number(Math.Abs(x)), Loc.Get(y < 0 ? "ClueRelevanceDown" : "ClueRelevanceUp"), ExplorationText.Number(Math.Abs(y)));
    }

    /// <summary>
    /// Keyboard mode needs all of these: the model reports gamepad-keyboard mode, the view's
    /// current mode controller is the stored keyboard controller, the marker is active, and that
    /// controller's select mark is the marker's model.
    /// </summary>
    private bool KeyboardMode()
    {
        return _keyboard != null
            && InvestigationAccess.ResultBool(_view!.viewModel, "get_IsGamePadKeyboardMode")
            && UiAccess.Value(_view!, "_curModeCtrl")?.Pointer == _keyboard.Pointer
            && _markerView && _marker!.gameObject.activeInHierarchy
            && UiAccess.Value(_keyboard, "_selectPosMark")?.Pointer == _markerView!.viewModel?.Pointer;
    }

    private Il2CppSystem.Object? CurrentNode(bool keyboard)
    {
        // The marker's focused node is used in keyboard mode; otherwise, or when the marker has no
        // model, the info object's floating node is used.
        var marker = keyboard ? _markerView?.viewModel : null;
        return marker != null ? UiAccess.Value(marker, "curFocusNode") : UiAccess.Value(_info, "floatNode");
    }

    /// <summary>
    /// States 1–4 have their own labels; any other value, including 0, reads as available.
    /// </summary>
    private static string NodeStatus(int state) => state switch
    {
        4 => Loc.Get("ClueRelevanceWrongFeedback"),
        3 => Loc.Get("ClueRelevanceRightFeedback"),
        2 => Loc.Get("ClueRelevanceUsedNode"),
        1 => Loc.Get("ClueRelevanceHighlighted"),
        _ => Loc.Get("ClueRelevanceAvailableNode")
    };

    /// <summary>
    /// Lookup order: the name in the display list, then the matching info-panel name slot, then the
    /// cache. Index 1 pairs secondSelect with name_2; any other index pairs floatNode, or else
    /// firstSelect, with name_1.
    /// </summary>
    private string ResolveName(Il2CppSystem.Object? model, int index, List<DisplayNode>? nodes)
    {
        if (!Revealed(model)) return "";
        var displayed = nodes?.FirstOrDefault(n => n.Owner == model!.Pointer)?.Name;
        if (!string.IsNullOrWhiteSpace(displayed)) return displayed!;
        var pair = index == 1
            ? UiAccess.Value(_info, "secondSelect")
            : UiAccess.Value(_info, "floatNode") ?? UiAccess.Value(_info, "firstSelect");
        // 叠放节点会让结果面板复用旧 ID；只有当前打开结果属于本节点时才读取面板，
        // 绝不接受另一个 ID 的名称作为当前焦点名。
        var name = _infoView && pair?.Pointer == model!.Pointer
            ? Text(UiAccess.Binding<TMP_Text>(_infoView!, index == 0 ? "name_1" : "name_2"))
            : "";
        if (!string.IsNullOrWhiteSpace(name))
        {
            _knownNames[model!.Pointer] = name;
            return name;
        }
        // A cached name is returned only while the node's own name text still reads exactly the
        // same.
        return _knownNames.TryGetValue(model!.Pointer, out var known)
            && Text(UiAccess.Value(model, "nameText")?.TryCast<TMP_Text>()) == known
                ? known
                : "";
    }

    private string SelectionName(Il2CppSystem.Object? model, int index, List<DisplayNode>? nodes)
    {
        // A null model means the slot is empty, which is different from a node whose name cannot
        // be read.
        if (model == null) return Loc.Get("ClueRelevanceEmptySelection");
        var name = ResolveName(model, index, nodes);
        return !string.IsNullOrWhiteSpace(name) ? name : Loc.Get("ClueRelevanceNameUnavailable");
    }

    private string FocusText(Il2CppSystem.Object? current, Il2CppSystem.Object? first, Il2CppSystem.Object? second, List<DisplayNode>? nodes)
    {
        // Three outcomes: no node hit, a hit whose node is not fully shown yet, or the name plus
        // its state label. The name comes from slot 1 when the node is the second selection.
        if (!Registered(current)) return Loc.Get("ClueRelevanceNoHit");
        if (!Revealed(current)) return Loc.Get("ClueRelevanceHitNotReady");
        var name = ResolveName(current, current!.Pointer == second?.Pointer ? 1 : 0, nodes);
        return string.Format(Loc.Culture, Loc.Get("ClueRelevanceHit"), string.IsNullOrWhiteSpace(name) ? Loc.Get("ClueRelevanceNameUnavailable") : name, NodeStatus(InvestigationAccess.Int(current, "_curState")));
    }

    /// <summary>
    /// Title and body are read only if visible. If both are blank, a fixed unavailable message
    /// replaces the joined text.
    /// </summary>
    private string ProblemText()
    {
        var title = Text(UiAccess.Binding<TMP_Text>(_view!, "reviewProblemTitle"));
        var body = Text(UiAccess.Binding<TMP_Text>(_view!, "reviewProblemContent"));
        return !string.IsNullOrWhiteSpace(title) || !string.IsNullOrWhiteSpace(body)
            ? StoryText.Join([Loc.Get("ClueRelevanceProblemTitle"), title, body], "\n")
            : Loc.Get("ClueRelevanceProblemUnavailable");
    }

    private void Browse(List<DisplayNode> nodes, int direction)
    {
        // Order runs top to bottom (higher Y first), then left to right, then by Id. Example:
        // A(0,100), B(50,100), C(0,0) gives A, B, C.
        var order = nodes.OrderByDescending(n => n.Circle.Center.Y).ThenBy(n => n.Circle.Center.X).ThenBy(n => n.Id).ToList();
        if (order.Count == 0)
        {
            _browseOwner = IntPtr.Zero;
            Say(Loc.Get("ClueRelevanceNoVisibleNodes"), true);
            return;
        }
        var index = order.FindIndex(n => n.Owner == _browseOwner);
        // Direction 0 re-reads the node last browsed. When that node is gone, FindIndex gives -1
        // and the unavailable message is spoken.
        if (direction != 0) index = ExplorationText.Next(index, order.Count, direction < 0);
        if (index < 0)
        {
            Say(Loc.Get("ClueRelevanceBrowseUnavailable"), true);
            return;
        }
        var target = order[index];
        _browseOwner = target.Owner;
        var first = UiAccess.Value(_info, "firstSelect");
        var second = UiAccess.Value(_info, "secondSelect");
        // An unselected node reads its name, plus its state label unless the state is 0. A node
        // that is the first selection reads the first-selection format; one that is only the
        // second reads the second-selection format.
        var reading = first?.Pointer != target.Owner
                && second?.Pointer != target.Owner
                    ? StoryText.Join([target.Name, target.State == 0 ? "" : NodeStatus(target.State)], "\n")
                    : first?.Pointer != target.Owner
                        ? string.Format(Loc.Culture, Loc.Get("ClueRelevanceSecondSelection"), target.Name)
                        : string.Format(Loc.Culture, Loc.Get("ClueRelevanceFirstSelection"), target.Name);
        // The cursor layer is told about the browsed node, using its owner pointer as the key.
        Plugin.Instance?.Cursor?.OnVirtualCommitted(_view!, target.Owner.ToString());
        Say(reading, true);
        Trace($"CLUE_RELEVANCE_BROWSE owner={_view!.GetInstanceID()} node={target.Id} direction={direction} available={order.Count}");
    }

    /// <summary>
    /// Checks run in a fixed order and the first busy reason is traced: own alignment, held
    /// directions, missing keyboard controller, native alignment running or pending, native held
    /// keys, missing key config, then a Confirm key held or released this frame.
    /// </summary>
    private bool SelectionInputBusy()
    {
        if (_focusMarker != null)
        {
            SelectionTrace("busy=owned_focus_alignment");
            return true;
        }
        if (_held.Count > 0)
        {
            SelectionTrace("busy=held_directions:" + string.Join(",", _held));
            return true;
        }
        if (_keyboard == null)
        {
            SelectionTrace("busy=keyboard_missing");
            return true;
        }
        if (InvestigationAccess.Bool(_keyboard, "isBgAlignment"))
        {
            SelectionTrace("busy=native_alignment");
            return true;
        }
        if (UiAccess.Value(_keyboard, "curAlignmentNode") != null)
        {
            SelectionTrace("busy=native_alignment_pending");
            return true;
        }
        foreach (var field in new[] { "leftKeyDown", "rightKeyDown", "upKeyDown", "downKeyDown", "scaleKey_Enlarge", "scaleKey_Smaller" })
            if (InvestigationAccess.Bool(_keyboard, field))
            {
                SelectionTrace("busy=native_held:" + field);
                return true;
            }
        var keys = _controller?.KeyConfig;
        if (!keys || keys!.Params == null)
        {
            SelectionTrace("busy=key_config_missing");
            return true;
        }
        foreach (var parameter in keys.Params)
            if (parameter?.Operate == "Confirm" && parameter.BKey != null && parameter.BKey.Any(key => key != KeyCode.None && (Input.GetKey(key) || Input.GetKeyUp(key))))
            {
                SelectionTrace("busy=confirm_held_or_release_frame");
                return true;
            }
        return false;
    }

    /// <summary>
    /// Returns early when there is no marker or keyboard, when the node is not revealed, or when
    /// the marker already focuses this node and the node is on screen. Otherwise the marker's
    /// collider is disabled and the native background alignment is started toward the node.
    /// </summary>
    private void FocusSelected(BaseView view)
    {
        var marker = _markerView?.viewModel;
        if (marker == null || _keyboard == null || !Revealed(view.viewModel)
            || UiAccess.Value(marker, "curFocusNode")?.Pointer == view.viewModel!.Pointer
            && OnScreen(view.transform.Cast<RectTransform>()))
            return;
        _focusMarker = marker;
        _focusCollider = _marker!.GetComponent<BoxCollider2D>();
        _focusEnded = false;
        InvestigationAccess.Invoke(marker, "DisableCollider");
        InvestigationAccess.Invoke(_keyboard, "DoBgAlignment", view.viewModel);
        // Cleared again after the native calls, so only a collision reported after they return
        // marks the alignment ended.
        _focusEnded = false;
        Trace($"CLUE_RELEVANCE_FOCUS owner={_view!.GetInstanceID()} node={view.GetInstanceID()}");
    }

    /// <summary>
    /// Ownership is cleared first. The collider is re-enabled only if the marker view still carries
    /// the same model and the same collider.
    /// </summary>
    private void ReleaseFocus()
    {
        var marker = _focusMarker;
        var collider = _focusCollider;
        _focusMarker = null;
        _focusCollider = null;
        _focusEnded = false;
        if (marker != null && collider && _markerView
            && _markerView!.viewModel?.Pointer == marker.Pointer
            && _markerView!.GetComponent<BoxCollider2D>()?.Pointer == collider!.Pointer)
            InvestigationAccess.Invoke(marker, "EnableCollider");
    }

    /// <summary>
    /// Runs the deferred Read only when a read was requested and the handler has not failed.
    /// </summary>
    internal void CompletePendingRead()
    {
        if (_pending && !_failed) Guard(Read);
    }

    private static bool Reserved(KeyCode key) => UiAccess.KeyReserved(key, key == KeyCode.R ? Inputs : null);

    /// <summary>
    /// The hint for any key reserved by the game is omitted.
    /// </summary>
    private static string Help() => StoryText.Join([
        Loc.Get("ClueRelevanceNativeHelp"),
        Reserved(KeyCode.LeftBracket) || Reserved(KeyCode.RightBracket) ? "" : Loc.Get("ClueRelevanceBrowseHelp"),
        Reserved(KeyCode.Backslash) ? "" : Loc.Get("ClueRelevanceSelectHelp"),
        Reserved(KeyCode.R) ? "" : Loc.Get("ClueRelevanceRepeatHelp"),
        Reserved(KeyCode.F6) ? "" : Loc.Get("ClueRelevanceOverviewHelp"),
        Reserved(KeyCode.F7) ? "" : Loc.Get("ClueRelevanceStopHelp")
    ], "\n");

    internal bool OnShortcut(bool repeat, bool overview, bool stop, bool previous = false, bool next = false, bool browseRepeat = false, bool activate = false)
    {
        var handled = false;
        Guard(() =>
        {
            if (!(repeat || overview || stop || previous || next || browseRepeat || activate)) return;
            if (activate) SelectionTrace("selection_key_received");
            if (!Foreground()) { if (activate) SelectionTrace("reject=foreground"); return; }
            // Priority: stop, activate, previous, next, browseRepeat, overview, else repeat.
            // Activate and browseRepeat both map to Backslash, so activate with next checks
            // Backslash.
            var key = stop ? KeyCode.F7 : activate ? KeyCode.Backslash : previous ? KeyCode.LeftBracket : next ? KeyCode.RightBracket : browseRepeat ? KeyCode.Backslash : overview ? KeyCode.F6 : KeyCode.R;
            // Set before the reserved check, so a reserved key is still reported as handled once
            // the foreground check passes.
            handled = true;
            if (Reserved(key)) { if (activate) SelectionTrace("reject=native_key_reserved"); return; }
            if (stop) { Stop(); return; }
            // Any shortcut other than activate drops the remembered selection-read owner.
            if (!activate) _selectionReadOwner = IntPtr.Zero;
            _stopped = false; _repeat = repeat; _overview = overview; _browse = previous ? -1 : next ? 1 : 0; _browseRepeat = browseRepeat; _activate = activate;
            if (activate) SelectionTrace("selection_scheduled");
            Request();
        });
        return handled;
    }

    private void ClearRequest()
    {
        _pending = _manual = _repeat = _overview = _browseRepeat = _activate = false;
        _browse = 0;
    }

    /// <summary>
    /// Clears pending requests. If the focus alignment has already ended, the pending flag is set
    /// again so its result still gets read. Speech is stopped only if this handler spoke.
    /// </summary>
    private void Suspend()
    {
        ClearRequest();
        _selectionReadOwner = IntPtr.Zero;
        _selectedDetails = "";
        if (_focusEnded) _pending = true;
        _held.Clear();
        // Marks the suspension only if the view had been entered.
        _suspended |= _entered;
        if (_hasSpeech) _speech.Stop();
        _hasSpeech = false;
    }

    /// <summary>
    /// All callers here pass true.
    /// </summary>
    private void Handoff(bool releaseInput = true)
    {
        Suspend();
        if (releaseInput) ReleaseNativeInput();
        ReadResult();
    }

    internal void Stop()
    {
        if (!Active) return;
        _stopped = true;
        Suspend();
    }

    /// <summary>
    /// On losing focus, speech is suspended. Native input is not released while the application
    /// still has focus and F1 is reserved.
    /// </summary>
    internal void OnFocusChanged(bool focused) => Guard(() =>
    {
        if (!focused)
        {
            Suspend();
            if (Application.isFocused && UiAccess.KeyReserved(KeyCode.F1, null)) return;
            ReleaseNativeInput();
        }
        else if (Active)
        {
            Request();
        }
    });

    private void Say(string text, bool manual)
    {
        // Records that this handler spoke, so Suspend knows to stop speech.
        _speech.Speak(StoryText.Paragraphs(text), manual);
        _hasSpeech = true;
    }

    /// <summary>
    /// Focus is released before _markerView is cleared, because ReleaseFocus needs it to re-enable
    /// the collider. The stored delegate instances are removed from every subscribed event before
    /// the references are dropped.
    /// </summary>
    internal void Reset()
    {
        ReleaseFocus();
        Suspend();
        if (_controller != null)
        {
            if (_down != null) _controller.EventCommonOperateDown -= _down;
            if (_up != null) _controller.EventCommonOperateUp -= _up;
            if (_tap != null) _controller.EventCommonOperateTap -= _tap;
        }
        if (_events != null)
        {
            if (_changed != null) foreach (var name in ChangedEvents) _events.RemoveListener(name, _changed);
            if (_suspend != null) foreach (var name in SuspendEvents) _events.RemoveListener(name, _suspend);
            if (_close != null) foreach (var name in CloseEvents) _events.RemoveListener(name, _close);
        }
        _controller = null;
        _down = _up = _tap = null;
        _events = null;
        _changed = _suspend = _close = null;
        _view = _infoView = null;
        _group = null;
        _markerView = null;
        _root = _nodesRoot = _marker = null;
        _scroll = null;
        _slider = null;
        _lines = null;
        _problem = null;
        _flow = _keyboard = _info = null;
        _owner = _outcome = _browseOwner = IntPtr.Zero;
        _nodes.Clear();
        _knownNames.Clear();
        _revealed.Clear();
        _active.Clear();
        _alpha.Clear();
        _focus = _selection = _details = _connections = _status = "";
        _verified = null;
        _entered = _stopped = _suspended = _hasSpeech = _problemOpen = _unavailable = _frameBlocked = _frameRetry = false;
    }

    internal void TraceSelectionDispatch(bool selection)
    {
        if (selection) SelectionTrace("global_selection_dispatch");
    }
    /// <summary>
    /// Limited to 96 entries. If logging fails, the counter jumps to the cap, which ends selection
    /// tracing.
    /// </summary>
    private void SelectionTrace(string detail)
    {
        if (!_diagnostics || !_view || _selectionTraces >= 96) return;
        try
        {
            _selectionTraces++;
            _log($"CLUE_SELECTION owner={_view!.GetInstanceID()} detail={detail} browse={_browseOwner} held={_held.Count} pending={_pending} stopped={_stopped} focusAlignment={_focusMarker != null}");
        }
        catch (Exception exception) { _selectionTraces = 96; _log("CLUE_SELECTION_DIAGNOSTIC_FAILED " + exception.Message); }
    }
    /// <summary>
    /// The counter advances only when diagnostics are on, allowing 100 messages.
    /// </summary>
    private void Trace(string text)
    {
        if (_diagnostics && _traces++ < 100) _log(text);
    }

    /// <summary>
    /// Once _failed is set, every later guarded call does nothing.
    /// </summary>
    private void Guard(Action action)
    {
        if (_failed) return;
        try { action(); }
        catch (Exception exception)
        {
            // The flag is set before Reset, so guarded callbacks fired during the reset are
            // ignored.
            _failed = true;
            Reset();
            _log($"CLUE_RELEVANCE_DISABLED_AFTER_ERROR {exception}");
            _speech.Speak(Loc.Get("ClueRelevanceFailed"), false);
        }
    }

    /// <summary>
    /// Owner is the node's view-model pointer; it is compared with _browseOwner and with the first
    /// and second selection pointers.
    /// </summary>
    private sealed record DisplayNode(IntPtr Owner, int Id, string Name, int State, ClueCircle Circle, string Position);
}
