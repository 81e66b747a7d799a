/*
 * Tracks one backlog page at a time and speaks its current entry. The UI hooks only mark work
 * through Schedule. CompletePendingRead, called from elsewhere, does the single read, so a burst
 * of events yields one utterance. Rows are rebuilt lazily from the page's layout children, and a
 * cursor keyed on each entry's data object picks the entry to speak. A snapshot of key and text
 * suppresses repeats. Shortcuts move the cursor, repeat, stop or press the entry's voice button,
 * and any exception shuts the handler off through Guard.
 */
using BepInEx;
using BasicFunction;
using LogicPackage.Data;
using TMPro;
using UI.Other;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex;
using BelbeMex.Speech;
using BelbeMex.SystemUi;

namespace BelbeMex.History;

internal sealed partial class HistoryHandler
{
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private BaseView _page, _bag;
    private VerticalLayoutGroup _container;
    private ScrollRect _scroll;
    private VirtualControllerManager _controller;
    /// <summary>
    /// Holds the delegate added to the controller so that Reset can remove the same instance.
    /// </summary>
    private Il2CppSystem.Action<string> _keep;
    /// <summary>
    /// Game input names checked by KeyReserved for the repeat and stop keys; replay, previous and
    /// next pass null instead.
    /// </summary>
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
    {
        "LeftUp", "LeftDown", "RightUp", "RightDown", "Confirm", "Cancel", "Bag", "BagTabLast", "BagTabNext"
    };
    private readonly List<Row> _rows = [];
    /// <summary>
    /// The cursor is the Key of the entry being read, or empty when there are no rows; the snapshot
    /// is the last spoken "key\ntext" or "empty"; the header remembers the last heading spoken.
    /// </summary>
    private string _cursor = string.Empty, _snapshot = string.Empty, _header = string.Empty;
    /// <summary>
    /// Raised on every Reset and used only in trace lines to tell pages apart.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Shared cap: trace lines and selection logs stop after 160 in total.
    /// </summary>
    private int _traceCount;
    /// <summary>
    /// A read is owed while _pending is set, and rows must be rebuilt while _dirty is set; _stopped
    /// blocks reads after the stop key until a browse, another read shortcut, regained focus or
    /// Reset; _failed latches after an exception.
    /// </summary>
    private bool _pending, _dirty, _followSelection, _manual, _repeat, _stopped, _hasSpeech, _failed;
    internal HistoryHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }
    internal bool IsActive => UiAccess.Active(_page);
    /// <summary>
    /// Reading needs the page active, shown and holding input, and its bag active, not temporarily
    /// hidden and binding this page as "dialogPanel"; a missing hidden-state value throws, and
    /// Guard turns that into a shutdown.
    /// </summary>
    private bool Ready => IsActive && UiAccess.Active(_bag) && UiAccess.Shown(_page.transform) &&
        UiAccess.Binding<GameObject>(_bag, "dialogPanel")?.Pointer == _page.gameObject.Pointer &&
        !(UiAccess.Value(_bag, "isTempHidden") ?? throw new InvalidOperationException("Missing bag hidden state")).Unbox<bool>() &&
        UiAccess.HasInput(_page);
    internal void OnEnabled(BaseView view) => Guard(view, () =>
    {
        // The backlog is the view its bag binds as "dialogPanel"; taking it joins the page, its bag,
        // its row container and scroll view, and the browse input.
        var bag = UiAccess.Parent(view, "BagPanel");
        // Re-enabling the page already held skips the rebind, so the browse handler is not
        // subscribed twice; it only schedules a read.
        if (bag && UiAccess.Binding<GameObject>(bag, "dialogPanel")?.Pointer == view.gameObject.Pointer && _page?.Pointer != view.Pointer)
        {
            // Drops any earlier page and its subscription before taking the new one.
            Reset();
            _page = view;
            _bag = bag;
            // The rows sit in the layout that the page's scroll view scrolls.
            _scroll = view.GetComponentInChildren<ScrollRect>(true) ??
                throw new InvalidOperationException("Missing history scroll view");
            _container = _scroll.content?.GetComponent<VerticalLayoutGroup>() ??
                throw new InvalidOperationException("Missing history row container");
            _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing history input controller");
            _keep = new Action<string>(OnNativeBrowse);
            _controller.EventCommonOperate += _keep;
            Trace($"HISTORY_ENABLED owner={view.GetInstanceID()} generation={_generation}");
        }
        if (_page?.Pointer == view.Pointer) Schedule();
    });
    internal void OnStarted(BaseView view) => Guard(view, () => { if (IsActive && _bag?.Pointer == view.Pointer) Schedule(); });
    internal void OnDisabled(BaseView view) => Guard(view, () =>
    {
        // Losing the page or its bag clears all state; losing anything inside the page only
        // schedules a re-read.
        if (_page?.Pointer == view.Pointer || _bag?.Pointer == view.Pointer) Reset();
        else if (IsActive && view.transform.IsChildOf(_page.transform)) Schedule();
    });
    internal void OnTextChanged(TMP_Text text) => Guard(text, () =>
    {
        // Any text change inside the page schedules a read, except the bag's page label.
        if (IsActive && text && text.transform.IsChildOf(_page.transform) &&
            text.Pointer != UiAccess.Binding<TMP_Text>(_bag, "currentPageLabelText")?.Pointer) Schedule();
    });
    internal void OnActiveChanged(GameObject target) => Guard(() =>
    {
        // Activation of something inside the page, or of one of its ancestors, can both change
        // what is shown.
        if (IsActive && target && (target.transform.IsChildOf(_page.transform) || _page.transform.IsChildOf(target.transform)))
            Schedule();
    });
    internal void OnAlphaChanged(CanvasGroup group) => Guard(() =>
    {
        if (IsActive && group && (group.transform.IsChildOf(_page.transform) || _page.transform.IsChildOf(group.transform)))
            Schedule();
    });
    internal void OnPositionChanged(RectTransform rect, Vector2 value) => Guard(() =>
    {
        // Only positions at or past the ends count: y of 0.4 is ignored, while 0 or 1 schedules a
        // read.
        if (IsActive && rect && rect.transform.IsChildOf(_page.transform) && !(value.y > 0f && value.y < 1f))
            Schedule();
    });
    internal void OnSelectionChanged(EventSystem system) => Guard(() =>
    {
        // Diagnostic only: logs the selection against the current rows without changing any state;
        // dirty rows skip it.
        if (!Ready || !system || !system.gameObject.activeInHierarchy || !system.currentSelectedGameObject ||
            _dirty || _traceCount++ >= 160)
            return;
        var item = UiAccess.Parent(system.currentSelectedGameObject.transform, "BagDialogItem");
        _log($"HISTORY_SELECTION selected={system.currentSelectedGameObject.Pointer}:{system.currentSelectedGameObject.name} bag_item={item?.Pointer ?? 0}:{item?.name} rows={string.Join(",", _rows.Select(row => $"{row.View.Pointer}:{row.View.name}:{row.Key}"))}");
    });
    private void OnNativeBrowse(string input) => Guard(() =>
    {
        // Vertical browsing on the native controller counts as a manual read that follows the
        // selection and clears the stop.
        if (input is not ("LeftUp" or "LeftDown") || !Application.isFocused || !Ready) return;
        _manual = true;
        _repeat = _stopped = false;
        _followSelection = true;
        Schedule();
    });
    internal void OnModalClosed() => Guard(() =>
    {
        if (IsActive)
        {
            _snapshot = string.Empty;
            Schedule();
        }
    });
    private void Schedule() => _pending = _dirty = true;
    /// <summary>
    /// The one-shot flags reset even when the read is skipped, so manual or repeat never carries
    /// into a later automatic read.
    /// </summary>
    internal void CompletePendingRead()
    {
        if (!_pending) return;
        Guard(() =>
        {
            _pending = false;
            if (!_stopped && Application.isFocused && Ready) Read();
            _manual = _repeat = _followSelection = false;
        });
    }
    private void RefreshRows()
    {
        // Cleared first, so an inactive container still leaves an empty, clean row list.
        _dirty = false;
        _rows.Clear();
        if (!_container || !_container.gameObject.activeInHierarchy) return;
        for (var i = 0; i < _container.transform.childCount; i++)
        {
            var child = _container.transform.GetChild(i).GetComponent<BaseView>();
            if (child && ReadRow(child) is { } row) _rows.Add(row);
        }
        // A cursor that no longer matches falls to the last row: with rows A, B, C and cursor X,
        // it becomes C; with no rows, it becomes empty.
        if (!_rows.Any(row => row.Key == _cursor))
            _cursor = _rows.LastOrDefault()?.Key ?? string.Empty;
    }
    /// <summary>
    /// A row is a shown backlog entry with its data. Its key is the entry's data object, so a view
    /// reused for another entry reads as another row; its text is the speaker and the line as the
    /// dialogue reads them.
    /// </summary>
    private Row ReadRow(BaseView view)
    {
        if (UiAccess.Script(view) != "BagDialogItem" || !UiAccess.Active(view) || view.viewModel is null) return null;
        if (UiAccess.Value(view, "data") is not { } data) return null;
        var text = HistoryText.Record(Label(view, "nameText"), Label(view, "contentText"));
        return text.Length == 0 ? null : new Row(view, $"{data.Pointer}", text);
    }
    private Row CurrentRow()
    {
        if (_dirty) RefreshRows();
        var index = _rows.FindIndex(value => value.Key == _cursor);
        // The view is read again because it may now show another entry; a key that no longer
        // matches yields null rather than stale text.
        return index < 0 ? null : ReadRow(_rows[index].View) is { Key: { } key } row && key == _cursor
            ? row : null;
    }
    private DiaLogVoiceBtn VoiceButton(Row row)
    {
        // The row's model must still be among the page's "bagDialogItems", and the button counts
        // only when it and its control are enabled, interactable and shown.
        if (!UiAccess.Members(UiAccess.Value(_page, "bagDialogItems"))
                .Any(model => model.Pointer == row.View.viewModel?.Pointer))
            return null;
        var button = UiAccess.Binding<DiaLogVoiceBtn>(row.View, "playVoicebtn") ??
            throw new InvalidOperationException("Missing history voice binding");
        var control = button.button;
        return button.isActiveAndEnabled && control && control.isActiveAndEnabled &&
            control.IsInteractable() && UiAccess.Shown(control.transform) ? button : null;
    }
    private void Read()
    {
        if (_dirty) RefreshRows();
        // When the selection is the voice button of a listed row, the cursor moves to that row;
        // other selections leave it alone.
        if (_followSelection &&
            EventSystem.current?.currentSelectedGameObject is { } selected && selected)
        {
            var item = UiAccess.Parent(selected.transform, "BagDialogItem");
            if (_rows.FirstOrDefault(row => row.View.Pointer == item?.Pointer) is { } viewed &&
                VoiceButton(viewed)?.button?.gameObject.Pointer == selected.Pointer)
                _cursor = viewed.Key;
        }
        var record = CurrentRow();
        // Key and text together, so new text on the same entry is read again; an unchanged
        // snapshot is skipped unless repeat is set.
        var snapshot = record is null ? "empty" : $"{record.Key}\n{record.Text}";
        if (snapshot == _snapshot && !_repeat) return;
        if (record is not null)
            Plugin.Instance?.Cursor?.OnVirtualCommitted(_page, record.Key);
        _snapshot = snapshot;
        var text = record?.Text ?? Localization.Loc.Get("NoHistoryRecords");
        var header = UiAccess.GameText("132");
        // The heading is added only when it first appears or changes, so browsing rows does not
        // repeat it.
        if (header.Length > 0 && header != _header)
        {
            _header = header;
            text = Story.StoryText.Join([header, text], "\n");
        }
        Trace($"HISTORY_READ owner={_page.GetInstanceID()} generation={_generation} record={record?.Key} automatic={!_manual} empty={record is null} length={text.Length}");
        Speak(text, !_manual);
    }
    internal bool OnShortcut(bool repeat, bool stop, bool replay, bool previous, bool next)
    {
        var handled = false;
        Guard(() =>
        {
            // The key is claimed as handled as soon as a flag is set and the page is ready, even
            // if it then turns out to be reserved; stop wins over replay, then previous, next and
            // repeat.
            if ((!repeat && !stop && !replay && !previous && !next) ||
                !Application.isFocused || !Ready) return;
            handled = true;
            var key = stop ? KeyCode.F7 : replay ? KeyCode.F4 :
                previous ? KeyCode.J : next ? KeyCode.K : KeyCode.R;
            if (UiAccess.KeyReserved(key, replay || previous || next ? null : Inputs)) return;
            if (stop)
            {
                _pending = _manual = _repeat = _followSelection = false;
                _stopped = true;
                _speech.Stop();
                _hasSpeech = false;
                return;
            }
            if (replay)
            {
                Replay();
                return;
            }
            _stopped = false;
            _followSelection = false;
            RefreshRows();
            // Steps one row and clamps: previous at index 0 targets 0 again, so nothing is read;
            // otherwise the cursor moves and the row is scrolled into view.
            if ((previous || next) && _rows.FindIndex(row => row.Key == _cursor) is var index && index >= 0)
            {
                var target = Math.Clamp(index + (previous ? -1 : 1), 0, _rows.Count - 1);
                if (target == index) return;
                _cursor = _rows[target].Key;
                ShowRow(_rows[target]);
            }
            // Reads at once instead of waiting for the next CompletePendingRead; repeat forces an
            // unchanged entry to be spoken.
            _manual = true;
            _repeat = repeat;
            _pending = true;
            CompletePendingRead();
        });
        return handled;
    }
    private void Replay()
    {
        RefreshRows();
        var row = CurrentRow();
        var button = row is null ? null : VoiceButton(row);
        // Without a usable button, the unavailable message is spoken instead.
        if (!button)
        {
            Speak(Localization.Loc.Get("HistoryVoiceUnavailable"), false);
            return;
        }
        var was = button._isPlay;
        _pending = _manual = _repeat = _followSelection = false;
        // Speech stops before the click so the voice clip is not talked over; the prior play state
        // is only traced.
        _speech.Stop();
        _hasSpeech = false;
        button.button.onClick.Invoke();
        Trace($"HISTORY_REPLAY owner={_page.GetInstanceID()} item={row.View.GetInstanceID()} was_playing={was} generation={_generation}");
    }
    private void ShowRow(Row row)
    {
        var viewer = _scroll;
        var view = viewer.viewport;
        // Rebuilds the layout so the bounds measured in viewport space are current.
        LayoutRebuilder.ForceRebuildLayoutImmediate(viewer.content);
        var item = RectTransformUtility.CalculateRelativeRectTransformBounds(view, row.View.transform);
        var content = RectTransformUtility.CalculateRelativeRectTransformBounds(view, viewer.content);
        var rect = view.rect;
        // Scroll range is content height minus viewport height; content that fits needs no
        // scrolling.
        var scroll = content.size.y - rect.height;
        if (scroll <= 0f) return;
        // Moves by how far the row sticks out: with content 1000 and viewport 400, the range is
        // 600, so a row 60 above the top raises the position by 0.1.
        var delta = item.max.y > rect.yMax ? item.max.y - rect.yMax
            : item.min.y < rect.yMin ? item.min.y - rect.yMin : 0f;
        viewer.StopMovement();
        viewer.verticalNormalizedPosition = Mathf.Clamp01(viewer.verticalNormalizedPosition + delta / scroll);
    }
    internal void OnFocusChanged(bool focused) => Guard(() =>
    {
        // Regaining focus clears the stop and the snapshot, so the current entry is spoken again.
        if (!focused) Suspend();
        else if (IsActive)
        {
            _stopped = false;
            _snapshot = string.Empty;
            Schedule();
        }
    });
    private static string Label(BaseView view, string field)
    {
        var text = UiAccess.Binding<TMP_Text>(view, field);
        // A missing binding throws, but an inactive label just reads as empty.
        if (!text) throw new InvalidOperationException($"Missing history text binding: {field}");
        return text.isActiveAndEnabled ? UiAccess.Label(text) : string.Empty;
    }
    private void Speak(string text, bool automatic) =>
        _hasSpeech = _speech.Speak(text, !automatic) || _hasSpeech;
    private void Suspend()
    {
        // Keeps the page and rows, dropping only pending work and any speech.
        _pending = _manual = _repeat = _followSelection = false;
        _snapshot = string.Empty;
        if (_hasSpeech) _speech.Stop();
        _hasSpeech = false;
    }
    internal void Reset()
    {
        // Removes the browse subscription before dropping the page; _failed is left set, so a
        // failed handler stays off.
        if (_controller && _keep is not null) _controller.EventCommonOperate -= _keep;
        _controller = null;
        _keep = null;
        _page = _bag = null;
        _container = null;
        _scroll = null;
        _rows.Clear();
        _cursor = _snapshot = _header = string.Empty;
        _pending = _dirty = _followSelection = _manual = _repeat = _stopped = _hasSpeech = false;
        _generation++;
    }
    private void Trace(string text)
    {
        if (!_diagnostics || _traceCount++ >= 160) return;
        _log(text);
    }
    private void Guard(Action action) => Guard(null, action);
    /// <summary>
    /// The object whose event is handled, when there is one, names the source of a failure in the
    /// log.
    /// </summary>
    private void Guard(UnityEngine.Object source, Action action)
    {
        // After the first failure, every guarded handler does nothing for the life of this
        // handler.
        if (_failed) return;
        try { action(); }
        catch (Exception exception)
        {
            _failed = true;
            Reset();
            _log(source ? $"HISTORY_DISABLED_AFTER_ERROR source={source.name} {exception}" : $"HISTORY_DISABLED_AFTER_ERROR {exception}");
            _speech.Speak(Localization.Loc.Get("HistoryFailed"), false);
        }
    }
    private sealed record Row(BaseView View, string Key, string Text);
}
