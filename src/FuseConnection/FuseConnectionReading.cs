using BasicFunction;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.Investigation;
using BelbeMex.Story;
using BelbeMex.SystemUi;
using Loc = BelbeMex.Localization.Loc;

namespace BelbeMex.FuseConnection;

internal sealed partial class FuseConnectionHandler
{
    /// <summary>
    /// The fuse box takes the player's input while its view and model are current, the window has
    /// focus, the box is fully shown behind no black mask, the controller takes input and the game
    /// dispatches nonexclusive input to the box; not once the box is solved.
    /// </summary>
    private bool Ready()
    {
        if (!Active || _view!.viewModel?.Pointer != _owner) return Wait("page_inactive");
        if (_completed) return Wait("completed");
        if (!Application.isFocused || Plugin.Instance?.Pause?.IsPaused == true) return Wait("page_unfocused");
        if (!UiAccess.Shown(_view.transform) || _group && _group!.alpha < 1f) return Wait("page_not_visible");
        if (_mask && Visible(_mask!)) { _maskVisible = true; return Wait("mask_visible"); }
        if (VirtualControllerManager.Ins is not { InputActivated: true }) return Wait("controller_input_inactive");
        if (UiAccess.NonexclusiveInputBlockReason(_view) is { } reason) return Wait(reason);
        return true;
    }

    /// <summary>
    /// The points of the box, each placed on the verified layout by its position and polarity; null
    /// when a point cannot be placed or its body is not the polarity's exact sprite.
    /// </summary>
    private List<Point>? Points()
    {
        _pointManager ??= UiAccess.Value(_view!, "pointManager") ?? throw new InvalidOperationException("Missing fuse point manager");
        _lineManager ??= UiAccess.Value(_view!, "lineManager") ?? throw new InvalidOperationException("Missing fuse line manager");
        var points = new List<Point>();
        foreach (var model in UiAccess.Members(UiAccess.Value(_pointManager, "list_Points")))
        {
            var view = UiAccess.ModelView(model);
            if (!view) { ReportValidation("point_view_missing", $"points={points.Count}"); return null; }
            Image body = ImageOf(view!, "img_point");
            var sprite = body.overrideSprite;
            var texture = sprite ? sprite!.texture : null;
            int kind = sprite && sprite!.name == "Circuit_Zheng" ? 1 : 0;
            Vector2 position = view!.transform.Cast<RectTransform>().anchoredPosition;
            string? place = FuseLayout.Place(position.x, position.y, kind);
            if (!texture || place is null || !FuseLayout.MatchesSprite(kind, sprite!.name, texture!.name, sprite.rect.x, sprite.rect.y,
                    sprite.rect.width, sprite.rect.height, texture.width, texture.height))
            {
                ReportValidation("point_layout_mismatch", $"x={position.x} y={position.y} kind={kind} sprite={(sprite ? sprite!.name : "")}");
                return null;
            }
            points.Add(new Point(model, view, body, ImageOf(view, "img_hover"), ImageOf(view, "img_select"), ImageOf(view, "img_fail"),
                ImageOf(view, "img_light"), position, kind, place));
        }
        return points.Count == FuseLayout.Positions.Length ? points : null;
    }

    private string Links(Point point, List<Point> points)
    {
        var links = Connections(point, points) ?? new List<Point>();
        return links.Count == 0 ? Loc.Get("FuseNoLinks")
            : Format("FuseLinkedTo", links.Count, string.Join(Loc.Get("FuseSeparator"), links.Select(Name)));
    }

    /// <summary>
    /// Reads the box for the pending request: the point the cursor is on with its links, the first
    /// point of a link being drawn, links made or broken since the last read, a wrong link and the
    /// solved box. The first read, a repeat, an overview or the end of a black mask reads the whole
    /// state, the overview every point. Each cursor move passes the point and its link count to the
    /// link cues.
    /// </summary>
    private void ReadPending()
    {
        _pending = false;
        if (_stopped) { ClearRequest(); return; }
        if (!Ready())
        {
            // A blocked nonexclusive frame lasts one frame, so the read is tried once more on the
            // next frame; any other wait waits for the next change event.
            if (_wait == "nonexclusive_frame_blocked" && !_frameRetry) { _frameRetry = true; _pending = true; return; }
            _feedback.Stop();
            ClearRequest();
            return;
        }
        _sourcesVerified ??= VerifySources();
        var points = _sourcesVerified == true ? Points() : null;
        var edges = points is null ? null : CurrentEdges(points);
        if (points is null || edges is null)
        {
            if (!_unavailableSpoken || _repeat || _overview) Say(Loc.Get("FuseUnavailable"), _repeat || _overview);
            _unavailableSpoken = true;
            _feedback.Stop();
            ClearRequest();
            return;
        }
        _unavailableSpoken = false;
        _validationReason = "";
        foreach (var point in points)
            if (_failureObjects.Add(point.Failed.gameObject.Pointer)) _activeStates[point.Failed.gameObject.Pointer] = point.Failed.gameObject.activeSelf;
        var focused = UiAccess.Value(_pointManager!, "m_curPoint");
        var focus = focused is null ? null : points.SingleOrDefault(p => p.Model.Pointer == focused.Pointer);
        // The cursor's point shows its hover, selection or failure image a frame after it moves;
        // until then the read waits once more instead of naming a point that is not marked yet.
        if (focus is not null && !FocusShown(focus, points))
        {
            if (!_frameRetry) { _frameRetry = true; _pending = true; }
            Wait("focus_not_shown");
            return;
        }
        var selected = points.Where(p => Visible(p.Selected) && p != focus).ToList();
        var first = selected.Count == 1 ? selected[0] : null;
        bool wrong = _errorPending || points.Any(p => Visible(p.Failed));
        _completed = _view!.TryCast<MiNiGameBaseController>()?.Success ?? false;
        bool restore = _maskVisible;
        _maskVisible = false;
        var keys = edges.Select(e => e.Key).ToHashSet(StringComparer.Ordinal);
        var byPlace = points.ToDictionary(p => p.Place, StringComparer.Ordinal);
        string Pair(string key) { var ends = key.Split(':'); return Format("FusePair", Name(byPlace[ends[0]]), Name(byPlace[ends[1]])); }
        bool full = !_entered || _repeat || _overview || restore;
        string focusText = focus is null ? Loc.Get("FuseNoFocus") : StoryText.Join(new[] { Name(focus), Links(focus, points) }, "\n");
        string snapshot = $"{focus?.Place}:{first?.Place}:{string.Join(",", keys.OrderBy(k => k, StringComparer.Ordinal))}:{wrong}:{_completed}";
        var parts = new List<string>();
        if (!_entered) parts.Add(Loc.Get("FuseIntroduction"));
        if (_overview) parts.AddRange(points.Select(p => StoryText.Join(new[] { Name(p), Links(p, points) }, "\n")));
        if (full) parts.Add(Format("FuseLinkCount", edges.Count));
        if (full || _browse || _action || (focus?.Model.Pointer ?? IntPtr.Zero) != _lastHover) parts.Add(focusText);
        IntPtr firstPointer = first?.Model.Pointer ?? IntPtr.Zero;
        if (first is not null && (full || firstPointer != _lastFirst)) parts.Add(Format("FuseFirstPoint", Name(first)));
        if (!full)
        {
            foreach (var key in keys.Where(k => !_lastEdges.Contains(k)).OrderBy(k => k, StringComparer.Ordinal)) parts.Add(Format("FuseLinked", Pair(key)));
            foreach (var key in _lastEdges.Where(k => !keys.Contains(k)).OrderBy(k => k, StringComparer.Ordinal))
                if (byPlace.ContainsKey(key.Split(':')[0]) && byPlace.ContainsKey(key.Split(':')[1])) parts.Add(Format("FuseUnlinked", Pair(key)));
        }
        if (wrong && (_errorPending || snapshot != _snapshot)) parts.Add(Loc.Get("FuseWrongLink"));
        if (_completed) parts.Add(Loc.Get("FuseCompleted"));
        if (!_entered || _repeat || _overview) parts.Add(Help());
        if (full || _browse || _action || snapshot != _snapshot)
        {
            string text = StoryText.Join(parts, "\n");
            if (text.Length > 0) Say(text, _browse || _action || _repeat || _overview);
            Trace($"FUSE_READ owner={_owner} focus={focus?.Place} first={first?.Place} links={edges.Count} wrong={wrong} completed={_completed} full={full}");
        }
        int focusLinks = focus is null ? -1 : Connections(focus, points)?.Count ?? -1;
        _feedback.Observe(_owner.ToString(), focus?.Place ?? "", focusLinks, _browse);
        if (_completed) _feedback.Stop();
        _entered = true;
        _snapshot = snapshot;
        _lastHover = focus?.Model.Pointer ?? IntPtr.Zero;
        _lastFirst = firstPointer;
        _lastEdges = keys;
        _wait = "";
        ClearRequest();
        _frameRetry = false;
    }
}
