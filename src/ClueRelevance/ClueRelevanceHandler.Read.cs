using BasicFunction;
using TMPro;
using UnityEngine;
using BelbeMex.Exploration;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.ClueRelevance;

internal sealed partial class ClueRelevanceHandler
{
    /// <summary>
    /// The board is in front only while the window has focus, the page is fully shown and takes
    /// input, no game block or dialogue covers it, and it owns input. A frame in which the game
    /// holds back non-exclusive input is marked as a passing block, so the read is retried once.
    /// </summary>
    private bool Foreground()
    {
        _frameBlocked = false;
        if (!Active || !Application.isFocused || !FullyShown(_view!.transform) || _group && !_group!.interactable) return false;
        if (InvestigationAccess.CurrentGameBlockReason(_view) is not null) return false;
        if (!UiAccess.HasInput(_view))
        {
            var reason = UiAccess.NonexclusiveInputBlockReason(_view);
            _frameBlocked = reason == "nonexclusive_frame_blocked";
            if (reason is not null) return false;
        }
        return !(UiAccess.StaticValue("HotFix_Project.UIDialogBase", "<IsShowing>k__BackingField")
            ?? throw new InvalidOperationException("Missing clue-relevance dialogue state")).Unbox<bool>();
    }

    /// <summary>
    /// Lets go of every key the game still counts as held, so a key released while the board was
    /// in the background does not stay pressed when it comes back.
    /// </summary>
    private void ReleaseNativeInput()
    {
        _held.Clear();
        if (_controller) VirtualControllerManager.ResetVCState();
    }

    /// <summary>
    /// Registers the node views under nodesRoot and returns the revealed ones, each with its
    /// circle in the line renderer's space (the space the drawn links use) and its offset from
    /// the marker.
    /// </summary>
    private List<DisplayNode> DisplayNodes()
    {
        if (_nodesRoot)
        {
            for (var index = 0; index < _nodesRoot!.childCount; index++)
                if (_nodesRoot.GetChild(index).GetComponent<BaseView>() is { } node && node && node.viewModel is { } model)
                    _nodes[model.Pointer] = node;
        }
        var space = (_lines ? _lines!.transform.TryCast<RectTransform>() : null) ?? _nodesRoot ?? _root!;
        var result = new List<DisplayNode>();
        var id = 0;
        foreach (var (owner, view) in _nodes.ToArray())
        {
            if (!view)
            {
                _nodes.Remove(owner);
                continue;
            }
            if (!Revealed(view.viewModel)) continue;
            var rect = view.transform.Cast<RectTransform>();
            var bounds = Bounds(rect, space);
            result.Add(new DisplayNode(owner, id,
                Text(UiAccess.Value(view.viewModel, "nameText")?.TryCast<TMP_Text>()),
                InvestigationAccess.Int(view.viewModel, "_curState"),
                new ClueCircle(id, new System.Numerics.Vector2(bounds.center.x, bounds.center.y), Math.Min(bounds.width, bounds.height) / 2),
                _marker ? Position(rect) : ""));
            id++;
        }
        return result;
    }

    /// <summary>
    /// The pairs of nodes the drawn links join; a link that fits no pair or several is left out.
    /// </summary>
    private List<(DisplayNode First, DisplayNode Second)> Links(List<DisplayNode> nodes)
    {
        var links = new List<(DisplayNode, DisplayNode)>();
        if (!_lines || !_lines!.isActiveAndEnabled || !FullyShown(_lines.transform)) return links;
        var circles = nodes.Select(node => node.Circle).ToList();
        var points = _lines.Points;
        for (var index = 0; index + 1 < points.Length; index += 2)
        {
            if (ClueRelevanceGeometry.Match(new(points[index].x, points[index].y),
                    new(points[index + 1].x, points[index + 1].y), circles) is not { } pair) continue;
            links.Add((nodes.First(node => node.Id == pair.First), nodes.First(node => node.Id == pair.Second)));
        }
        return links;
    }

    private static bool Joins((DisplayNode First, DisplayNode Second) link, nint first, nint second) =>
        link.First.Owner == first && link.Second.Owner == second || link.First.Owner == second && link.Second.Owner == first;

    /// <summary>
    /// The shown texts of the info panel other than the two names, which are read with the
    /// selection.
    /// </summary>
    private string Details()
    {
        if (!_infoView || !FullyShown(_infoView!.transform)) return "";
        var names = new[] { UiAccess.Binding<TMP_Text>(_infoView, "name_1"), UiAccess.Binding<TMP_Text>(_infoView, "name_2") };
        return StoryText.Join(_infoView.GetComponentsInChildren<TMP_Text>(false)
            .Where(text => names.All(name => name?.Pointer != text.Pointer))
            .Select(Text), "\n");
    }

    private string Zoom() => _slider && _slider!.isActiveAndEnabled && FullyShown(_slider.transform)
        ? string.Format(Loc.Culture, Loc.Get("ClueRelevanceZoom"), ExplorationText.Number(_slider.normalizedValue * 100))
        : "";

    /// <summary>
    /// Speaks the outcome of the selected pair once: right when the pair is linked and both nodes
    /// show the right feedback, wrong when it is not linked and both show the wrong feedback.
    /// True when an outcome was spoken.
    /// </summary>
    private bool ReadResult()
    {
        if (!_view || _info == null || _verified != true) return false;
        var first = UiAccess.Value(_info, "firstSelect");
        var second = UiAccess.Value(_info, "secondSelect");
        if (!Registered(first) || !Registered(second)) return false;
        var nodes = DisplayNodes();
        var committed = Links(nodes).Any(link => Joins(link, first!.Pointer, second!.Pointer)) ? 1 : 0;
        var outcome = ClueRelevanceGeometry.Outcome(committed,
            InvestigationAccess.Int(first!, "_curState"), InvestigationAccess.Int(second!, "_curState"));
        if (outcome == 0) return false;
        var identity = (nint)HashCode.Combine(first!.Pointer, second!.Pointer, outcome);
        if (identity == _outcome) return false;
        _outcome = identity;
        Say(string.Format(Loc.Culture, Loc.Get(outcome > 0 ? "ClueRelevanceRightResult" : "ClueRelevanceWrongResult"),
            SelectionName(first, 0, nodes), SelectionName(second, 1, nodes)), false);
        Trace($"CLUE_RELEVANCE_RESULT owner={_view!.GetInstanceID()} outcome={outcome}");
        return true;
    }

    /// <summary>
    /// Reads what changed on the board since the last read, or what the player asked for. The
    /// board is read only in its one known flow and with its sources verified; otherwise it is
    /// reported unavailable when the player asks. A focus alignment started by selecting a node
    /// is waited for, and the node is read once it has arrived.
    /// </summary>
    private void Read()
    {
        _pending = false;
        if (_stopped)
        {
            ClearRequest();
            return;
        }
        if (!Foreground())
        {
            // A passing block gets exactly one retry. _frameRetry stays set until a foreground
            // read or a new request clears it, which stops an endless re-pend loop.
            var retry = _frameBlocked && !_frameRetry;
            Suspend();
            if (retry)
            {
                _frameRetry = true;
                _pending = true;
            }
            return;
        }
        _frameRetry = false;
        _verified ??= VerifySources();
        if (_verified != true || !CapturePage())
        {
            if (_repeat || _overview) Say(Loc.Get("ClueRelevanceUnavailable"), true);
            if (!_unavailable) Trace($"CLUE_RELEVANCE_UNAVAILABLE owner={_view!.GetInstanceID()} verified={_verified}");
            _unavailable = true;
            ClearRequest();
            return;
        }
        _unavailable = false;
        _info = _infoView?.viewModel ?? throw new InvalidOperationException("Missing clue-relevance info panel");
        if (_keyboard == null && InvestigationAccess.ResultBool(_view!.viewModel, "get_IsGamePadKeyboardMode"))
            _keyboard = UiAccess.Value(_view!, "_curModeCtrl");
        if (_focusMarker != null)
        {
            // The alignment is over once the marker hit the node, or once the game's own
            // alignment has stopped.
            if (!_focusEnded && _keyboard != null && (InvestigationAccess.Bool(_keyboard, "isBgAlignment")
                || UiAccess.Value(_keyboard, "curAlignmentNode") != null))
            {
                ClearRequest();
                return;
            }
            ReleaseFocus();
            _focus = "";
        }
        var manual = _manual || _repeat || _overview || _browse != 0 || _browseRepeat || _activate;
        var nodes = DisplayNodes();
        var lines = new List<string>();
        if (!_entered)
        {
            lines.Add(Loc.Get("ClueRelevancePage"));
            lines.Add(Help());
        }
        else if (_suspended)
        {
            // After a pause the focus and the selection are read again.
            _focus = _selection = "";
        }
        var problemOpen = _problem && _problem!.activeInHierarchy && FullyShown(_problem.transform);
        if (problemOpen && (!_problemOpen || _repeat || _overview)) lines.Add(ProblemText());
        _problemOpen = problemOpen;
        if (!problemOpen && (_browse != 0 || _browseRepeat))
        {
            if (lines.Count > 0) Say(StoryText.Join(lines, "\n"), false);
            Browse(nodes, _browse);
            Finish();
            return;
        }
        if (!problemOpen && _activate)
        {
            if (lines.Count > 0) Say(StoryText.Join(lines, "\n"), false);
            Select();
            Finish();
            return;
        }
        if (!problemOpen)
        {
            foreach (var node in nodes)
                if (_revealed.Add(node.Owner) && _entered)
                    lines.Add(string.Format(Loc.Culture, Loc.Get("ClueRelevanceRevealed"), node.Name.Length > 0 ? node.Name : Loc.Get("ClueRelevanceNameUnavailable")));
            var keyboard = KeyboardMode();
            var current = CurrentNode(keyboard);
            var first = UiAccess.Value(_info, "firstSelect");
            var second = UiAccess.Value(_info, "secondSelect");
            var focus = FocusText(current, first, second, nodes);
            if (focus != _focus || _repeat) lines.Add(focus);
            _focus = focus;
            var selection = StoryText.Join([
                first == null ? "" : string.Format(Loc.Culture, Loc.Get("ClueRelevanceFirstSelection"), SelectionName(first, 0, nodes)),
                second == null ? "" : string.Format(Loc.Culture, Loc.Get("ClueRelevanceSecondSelection"), SelectionName(second, 1, nodes)),
                ClueRelevanceGeometry.Ready(Registered(first) && Registered(second),
                    first == null ? 0 : InvestigationAccess.Int(first, "_curState"),
                    second == null ? 0 : InvestigationAccess.Int(second, "_curState")) ? Loc.Get("ClueRelevancePairReady") : ""
            ], "\n");
            if (selection != _selection || _repeat || _overview)
                lines.Add(selection.Length > 0 ? selection : Loc.Get("ClueRelevanceEmptySelection"));
            _selection = selection;
            var details = Details();
            // A node chosen with the selection key has its details read as they fill in, until
            // the next key press; other detail changes are read once.
            if (_selectionReadOwner != IntPtr.Zero && current?.Pointer == _selectionReadOwner)
            {
                if (details.Length > 0 && details != _selectedDetails) lines.Add(details);
                _selectedDetails = details;
            }
            else if (details.Length > 0 && (details != _details || _repeat)) lines.Add(details);
            _details = details;
            var links = Links(nodes);
            var connections = string.Join("；", links.Select(link => string.Format(Loc.Culture,
                Loc.Get("ClueRelevanceConnection"), link.First.Name, link.Second.Name)));
            if (connections != _connections && connections.Length > 0 && _entered) lines.Add(connections);
            _connections = connections;
            var status = Zoom();
            if (status != _status && _entered && !_overview) lines.Add(status);
            _status = status;
            if (_overview)
            {
                lines.Add(string.Format(Loc.Culture, Loc.Get("ClueRelevanceNodeCount"), nodes.Count));
                foreach (var node in nodes)
                    lines.Add(StoryText.Join([node.Name.Length > 0 ? node.Name : Loc.Get("ClueRelevanceNameUnavailable"),
                        NodeStatus(node.State), node.Position], "，"));
                lines.Add(connections.Length > 0 ? connections : Loc.Get("ClueRelevanceNoConnections"));
                lines.Add(status);
                lines.Add(Help());
            }
        }
        if (lines.Count > 0) Say(StoryText.Join(lines, "\n"), manual);
        ReadResult();
        Trace($"CLUE_RELEVANCE_READ owner={_view!.GetInstanceID()} nodes={nodes.Count} lines={lines.Count} manual={manual} repeat={_repeat} overview={_overview} problem={problemOpen}");
        Finish();
    }

    /// <summary>
    /// Selects the browsed node: the board is aligned onto it, and it is read once it has arrived,
    /// or at once when it is already focused and on screen.
    /// </summary>
    private void Select()
    {
        if (_browseOwner == IntPtr.Zero || !_nodes.TryGetValue(_browseOwner, out var target) || !target)
        {
            SelectionTrace("reject=no_browse_target");
            Say(Loc.Get("ClueRelevanceBrowseUnavailable"), true);
            return;
        }
        if (SelectionInputBusy())
        {
            Say(Loc.Get("ClueRelevanceSelectionBusy"), true);
            return;
        }
        _selectionReadOwner = target!.viewModel?.Pointer ?? IntPtr.Zero;
        _selectedDetails = "";
        FocusSelected(target);
        SelectionTrace(_focusMarker != null ? "selection_aligning" : "selection_in_place");
        if (_focusMarker == null)
        {
            var nodes = DisplayNodes();
            _focus = FocusText(target.viewModel, UiAccess.Value(_info, "firstSelect"), UiAccess.Value(_info, "secondSelect"), nodes);
            Say(_focus, true);
        }
    }

    private void Finish()
    {
        _entered = true;
        _suspended = false;
        ClearRequest();
    }
}
