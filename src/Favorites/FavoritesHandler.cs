/*
 * Speaks the favourites list and its detail view through TolkSpeech, driven by UI hooks that
 * report views enabling, starting or disabling, and text, activity, alpha, position or selection
 * changes. Each hook only marks a read as pending. CompletePendingRead then reads the detail if it
 * is ready, otherwise the list. A snapshot string of what was read keeps unchanged content from
 * being spoken twice. View references are gathered as views enable and dropped as they disable,
 * and every entry point runs through Guard, so the first exception resets all state and silences
 * the handler from then on.
 */
using BasicFunction;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Favorites;

internal sealed partial class FavoritesHandler
{
    /// <summary>
    /// Inputs handed to UiAccess.KeyReserved while the list is ready, to decide whether the R or F7
    /// shortcut is left to the game; ordinal comparison means names match case-sensitively.
    /// </summary>
    private static readonly HashSet<string> ListInputs = new(StringComparer.Ordinal)
    { "Up", "Down", "Left", "Right", "Confirm", "Cancel", "Bag", "BagTabLast", "BagTabNext", "ProofTabNext",
      "FavoritesTabLast" };
    /// <summary>
    /// The smaller input set checked for the shortcuts while the detail view is ready.
    /// </summary>
    private static readonly HashSet<string> DetailInputs = new(StringComparer.Ordinal) { "Up", "Down", "Cancel" };
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    /// <summary>
    /// Set only when the favourites were opened from BagView; while null, BagReady and PanelBound
    /// check the collection page instead.
    /// </summary>
    private BaseView _bag;
    private BaseView _collection;
    private BaseView _panel;
    private BaseView _matrix;
    private BaseView _detail;
    /// <summary>
    /// The collection's favoritesPanel object, compared by pointer with the collection's current
    /// binding.
    /// </summary>
    private GameObject _collectionRoot;
    private CanvasGroup _fade;
    private CanvasGroup _matrixGroup;
    /// <summary>
    /// "listInstanceId:tabLabel" of the last list read; empty until the first read, which adds the
    /// opening game text.
    /// </summary>
    private string _region = string.Empty;
    /// <summary>
    /// Identity of the last list line read; clearing it makes the next read speak even when nothing
    /// changed.
    /// </summary>
    private string _snapshot = string.Empty;
    private string _detailSnapshot = string.Empty;
    /// <summary>
    /// Incremented by Reset and put at the front of both snapshots, so a snapshot taken before a
    /// reset never equals one taken after it.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Caps diagnostic output at 160 trace lines for the handler's lifetime.
    /// </summary>
    private int _traceCount;
    private bool _pending;
    /// <summary>
    /// True for reads started by a browse input or the repeat shortcut; Speak passes this as the
    /// second argument to the speech call.
    /// </summary>
    private bool _manual;
    /// <summary>
    /// Set by the repeat shortcut: forces the read to speak even when unchanged, and speaks
    /// fallback texts that are otherwise skipped.
    /// </summary>
    private bool _repeat;
    /// <summary>
    /// Set by the stop shortcut; pending reads are dropped until a browse input, a repeat or
    /// regained focus clears it.
    /// </summary>
    private bool _stopped;
    /// <summary>
    /// Becomes true once any speech call reports success, so Suspend only stops speech when this
    /// handler has spoken.
    /// </summary>
    private bool _hasSpeech;
    /// <summary>
    /// Set when the panel fade reaches alpha 0; the next rise above 0, or the panel returning to
    /// its original position, clears it and schedules a read.
    /// </summary>
    private bool _waitingPanel;
    private bool _waitingMatrix;
    private bool _failed;
    /// <summary>
    /// Controller and delegate are kept together so that the exact delegate instance that was added
    /// can be removed again.
    /// </summary>
    private VirtualControllerManager _controller;
    private Il2CppSystem.Action<string> _keep;
    internal FavoritesHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }
    internal bool IsActive => UiAccess.Active(_panel) || UiAccess.Active(_detail);
    /// <summary>
    /// Two cases. Opened from the bag: the bag is active and its isTempHidden value is false.
    /// Otherwise: the collection is active, its root is active in the hierarchy and is still the
    /// collection's favoritesPanel binding, and isShowingPop is true. A missing state value throws,
    /// which Guard turns into disabling the handler.
    /// </summary>
    private bool BagReady
    {
        get
        {
            if (!_bag)
                return UiAccess.Active(_collection) && _collectionRoot && _collectionRoot.activeInHierarchy
                    && UiAccess.Binding<GameObject>(_collection, "favoritesPanel")?.Pointer == _collectionRoot.Pointer
                    && (UiAccess.Value(_collection, "isShowingPop") ?? throw new InvalidOperationException(
                        "Missing collection state")).Unbox<bool>();
            return UiAccess.Active(_bag)
                && !(UiAccess.Value(_bag, "isTempHidden") ?? throw new InvalidOperationException(
                    "Missing bag hidden state")).Unbox<bool>();
        }
    }
    /// <summary>
    /// Without a bag the panel must lie under the collection root; with a bag, the bag's
    /// favoritesPanel binding must be the panel's own object.
    /// </summary>
    private bool PanelBound
    {
        get
        {
            if (!_panel)
                return false;
            if (!_bag) return _collectionRoot && _panel.transform.IsChildOf(_collectionRoot.transform);
            return UiAccess.Binding<GameObject>(_bag, "favoritesPanel")?.Pointer ==
                _panel.gameObject.Pointer;
        }
    }
    /// <summary>
    /// The list counts as ready only with no active detail, an active panel over a ready bag or
    /// collection, the panel back at its originalPosition, a shown fade group, and a list that is
    /// shown and where both the list and the panel take input.
    /// </summary>
    private bool ListReady
    {
        get
        {
            if (!UiAccess.Active(_detail)
                && UiAccess.Active(_panel) && BagReady && UiAccess.AtOriginalPosition(_panel,
                    _panel.transform, "originalPosition") && _fade && UiAccess.Shown(_fade.transform))
            {
                var matrix = CurrentMatrix(true);
                return matrix is not null && UiAccess.Shown(matrix.transform) && UiAccess.HasInput(matrix)
                    && UiAccess.HasInput(_panel);
            }
            return false;
        }
    }
    /// <summary>
    /// A detail opened from the list counts once it is shown and takes input over a bag or
    /// collection that is itself ready.
    /// </summary>
    private bool DetailReady => UiAccess.Active(_detail) && UiAccess.Shown(_detail.transform) && UiAccess.HasInput(_detail) && BagReady;
    /// <summary>
    /// The collection page now on screen, or null while the favourites are reached from the bag.
    /// </summary>
    private static BaseView CurrentCollection() => UnityEngine.Object.FindObjectsOfType<BaseView>()
        .FirstOrDefault(view => UiAccess.Script(view) == "CollectionPanel" && UiAccess.Active(view));
    /// <summary>
    /// The log list the favourites panel shows: the tracked one while it is active, else the item
    /// or historical-fact log that is active under the panel. With activeOnly an inactive list
    /// counts as none. A newly found list is tracked with its fade group.
    /// </summary>
    private BaseView CurrentMatrix(bool activeOnly)
    {
        // Falls back to the first active item or historical-fact log under the panel (inactive
        // children are skipped), keeping the old reference when none is found.
        var matrix = _matrix;
        if (!UiAccess.Active(matrix) && _panel)
            matrix = _panel.GetComponentsInChildren<BaseView>(false)
                .FirstOrDefault(view => UiAccess.Script(view) is "ItemLogPanel" or "HistoricalFactLogPanel") ?? matrix;
        if (!matrix || activeOnly && !UiAccess.Active(matrix)) return null;
        // The list's CanvasGroup is fetched again when the list changes or the tracked group has
        // been destroyed.
        if (matrix.Pointer != _matrix?.Pointer || !_matrixGroup)
        {
            _matrix = matrix;
            _matrixGroup = matrix.GetComponent<CanvasGroup>();
        }
        return matrix;
    }
    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        // Every enabled view resubscribes to VirtualControllerManager.Ins. The old delegate is
        // removed first, so at most one subscription from this handler stays.
        if (_controller && _keep is not null) _controller.EventCommonOperate -= _keep;
        _controller = VirtualControllerManager.Ins;
        _keep = new Action<string>(OnNativeBrowse);
        if (_controller) _controller.EventCommonOperate += _keep;
        if (UiAccess.Script(view) == "BagView")
        {
            _bag = view;
            _collection = CurrentCollection();
            Trace($"FAVORITES_ROOT source=bag owner={_bag?.GetInstanceID() ?? 0}");
        }
        else if (UiAccess.Script(view) == "HistoricalFactLogPanel")
        {
            // ??= keeps a collection that is already tracked.
            _collection ??= CurrentCollection();
            _panel = view;
            _matrix = UiAccess.Binding<BaseView>(view, "parentView") ?? _matrix;
            Trace($"FAVORITES_ROOT source=history panel={view.GetInstanceID()}");
        }
        else if (UiAccess.Script(view) == "CollectionPanel")
        {
            _collection = view;
            _collectionRoot = UiAccess.Binding<GameObject>(view, "favoritesPanel");
            _panel = UiAccess.Binding<BaseView>(view, "itemHistoricalFactLogPanel");
            // The panel and its parentView come from the collection's bindings, replacing whatever
            // was tracked before.
            _matrix = UiAccess.Binding<BaseView>(_panel, "parentView");
            Trace($"FAVORITES_ROOT source=collection collection={view.GetInstanceID()} panel={(bool)_panel}");
        }
        else if (UiAccess.Script(view) == "HistoricalFactLogDsvPanel")
        {
            _matrix = UiAccess.Binding<BaseView>(view, "parentView");
            _collection ??= CurrentCollection();
            Trace($"FAVORITES_VIEW matrix view={view.GetInstanceID()}");
        }
        else if (UiAccess.Script(view) == "FavoritesPanel")
        {
            // An already active panel, for example one bound by the collection, is not replaced by
            // a later FavoritesPanel.
            if (!_panel || !UiAccess.Active(_panel)) _panel = view;
            _matrix = CurrentMatrix(true);
            // The fade group is read from the list's "fade" binding, so it follows the list found
            // just above.
            _fade = UiAccess.Binding<CanvasGroup>(_matrix, "fade");
            Trace($"FAVORITES_VIEW favorites view={view.GetInstanceID()} active={UiAccess.Active(_panel)}");
        }
        else if (UiAccess.Script(view) == "ItemLogDetailPanel")
        {
            _detail = view;
        }
        Schedule();
    });
    internal void OnStarted(BaseView view) => Guard(() =>
    {
        // Only the panel, list or detail already tracked can trigger a read when it starts.
        if (IsActive &&
        (_panel?.Pointer == view.Pointer || _matrix?.Pointer == view.Pointer || _detail?.Pointer == view.Pointer))
            Schedule();
    });
    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        // Closing the bag or collection ends the whole session: speech stops and every reference,
        // flag and subscription is cleared.
        if (_bag?.Pointer == view.Pointer || _collection?.Pointer == view.Pointer)
        {
            Suspend();
            Reset();
            return;
        }
        if (_detail?.Pointer == view.Pointer)
        {
            _detail = null;
            // Both snapshots are cleared, so the list entry focused behind the detail is spoken
            // again.
            _detailSnapshot = _snapshot = string.Empty;
            Schedule();
            return;
        }
        if (_panel?.Pointer == view.Pointer)
        {
            // Speech stops, but the references are kept so that reopening the panel can read
            // again.
            Suspend();
            _snapshot = string.Empty;
        }
        else if (_matrix?.Pointer == view.Pointer)
        {
            // The list is found again by CurrentMatrix on the next read.
            _matrix = null;
            _matrixGroup = null;
            _snapshot = string.Empty;
        }
    });
    internal void OnTextChanged(TMP_Text text) => Guard(() =>
    {
        if (IsActive && text && (UiAccess.Active(_panel) && text.transform.IsChildOf(_panel.transform)
            || UiAccess.Active(_detail) && text.transform.IsChildOf(_detail.transform))) Schedule();
    });
    internal void OnActiveChanged(GameObject target) => Guard(() =>
    {
        // Schedules when the changed object lies inside the active panel or detail, or is an
        // ancestor of one of them, since toggling an ancestor also hides or shows the view.
        if (IsActive && target && (UiAccess.Active(_panel) && (target.transform.IsChildOf(_panel.transform)
            || _panel.transform.IsChildOf(target.transform)) || UiAccess.Active(_detail)
            && (target.transform.IsChildOf(_detail.transform) || _detail.transform.IsChildOf(target.transform))))
            Schedule();
    });
    internal void OnAlphaChanged(CanvasGroup group, float value) => Guard(() =>
    {
        if (!UiAccess.Active(_panel) || !group) return;
        // Waits for a fade-out and fade-in: alpha 1 then 0 sets the waiting flag, and a later 0.4
        // clears it and schedules one read.
        if (group.Pointer == _fade?.Pointer)
        {
            if (value <= 0) _waitingPanel = true;
            else if (_waitingPanel)
            {
                _waitingPanel = false;
                Schedule();
            }
        }
        else if (group.Pointer == _matrixGroup?.Pointer)
        {
            if (value <= 0) _waitingMatrix = true;
            else if (_waitingMatrix)
            {
                _waitingMatrix = false;
                Schedule();
            }
        }
    });
    internal void OnPositionChanged(RectTransform rect, Vector2 value) => Guard(() =>
    {
        if (!UiAccess.Active(_panel) || !rect) return;
        // The reported value must equal both the panel's local position and its stored
        // originalPosition; Unity's Vector3 == compares with a small tolerance.
        if (_waitingPanel && rect.transform == _panel.transform && _panel.transform.localPosition == (Vector3)value
        && _panel.transform.localPosition == (UiAccess.Value(_panel, "originalPosition")
            ?? throw new InvalidOperationException("Missing favorites panel position")).Unbox<Vector3>())
        {
            _waitingPanel = false;
            Schedule();
        }
    });
    internal void OnSelectionChanged(EventSystem system) => Guard(() =>
    {
        if (!IsActive || !UnityEngine.Application.isFocused || (!UiAccess.Active(_detail) && !ListReady)) return;
        var current = system?.currentSelectedGameObject;
        // No read when nothing is selected, or when keyboard navigation is active and
        // InputControlResolver.Changed reports a change from the system's m_FirstSelected to the
        // current selection.
        if (!current || UiAccess.KeyboardNavigationActive(system)
              && InputControlResolver.Changed(system?.m_FirstSelected, current)) return;
        Schedule();
    });
    private void OnNativeBrowse(string input) => Guard(() =>
    {
        // Only the four directions count, and only while the list is ready; a browse makes the
        // read manual and lifts a stop.
        if (input is not ("Up" or "Down" or "Left" or "Right") || !UnityEngine.Application.isFocused || !ListReady)
            return;
        _manual = true;
        _repeat = false;
        _stopped = false;
        Schedule();
    });
    internal void OnModalClosed() => Guard(() =>
    {
        if (!IsActive) return;
        // Clearing both snapshots makes the next read speak even unchanged text.
        _snapshot = _detailSnapshot = string.Empty;
        Schedule();
    });
    /// <summary>
    /// Only sets a flag, so any number of hooks before the next CompletePendingRead produce one
    /// read.
    /// </summary>
    private void Schedule() => _pending = true;
    internal void CompletePendingRead()
    {
        if (!_pending) return;
        Guard(() =>
        {
            // The flag is cleared before reading, and the detail takes priority over the list. The
            // manual and repeat flags are reset after every attempt, even when nothing was read.
            _pending = false;
            if (!_stopped && UnityEngine.Application.isFocused)
            {
                if (DetailReady) ReadDetail();
                else if (ListReady) ReadList();
            }
            _manual = _repeat = false;
        });
    }
    private void ReadList()
    {
        var matrix = CurrentMatrix(true);
        var history = UiAccess.Script(matrix) == "HistoricalFactLogPanel";
        var label = Label(_panel, history ? "historicalFactLogBtnText" : "itemLogBtnText");
        var region = $"{matrix.GetInstanceID()}:{label}";
        var changed = region != _region;
        // On a change of list or tab, the tab label is spoken first; on the very first read the
        // game text under key "8" comes before it.
        var introduction = changed ? StoryText.Join(new[] { _region.Length == 0 ? UiAccess.GameText("8") : string.Empty,
            label }, "\n") : string.Empty;
        var items = UiAccess.Members(UiAccess.Value(matrix, "itemList")
            ?? throw new InvalidOperationException("Missing current favorites members"));
        var selected = EventSystem.current?.currentSelectedGameObject;
        // The selected object counts only through its nearest ancestor of the item type that
        // matches the list kind.
        var item = selected ? UiAccess.Parent(selected.transform,
            history ? "HistoricalFactLogItem" : "ItemLogItem") : null;
        string snapshot, spoken;
        var locked = false;
        // An entry is read only when the selection is that item's own active itemBtn, the item
        // sits under this list, and its viewModel is one of itemList's members.
        var button = item && selected.activeInHierarchy && item.transform.IsChildOf(matrix.transform)
            ? UiAccess.Binding<Button>(item, "itemBtn") : null;
        if (button is not null && button.isActiveAndEnabled && button.gameObject.Pointer == selected.Pointer
            && items.Any(model => model.Pointer == item.viewModel?.Pointer))
        {
            if (UiAccess.Value(item, "<CurrentData>k__BackingField") is not { } data)
            {
                // A missing entry is spoken as such only on an explicit repeat.
                if (_repeat) Speak(Loc.Get("MissingFavoritesText"), false);
                return;
            }
            locked = (UiAccess.Value(data, "isLock")
                ?? throw new InvalidOperationException("Missing favorites lock state")).Unbox<bool>();
            spoken = FavoritesText.Name(locked, Label(item, "itemName"), locked
                ? UiAccess.GameText("not_unlocked") : null);
            if (spoken.Length == 0) spoken = Loc.Get("MissingFavoritesText");
            // Generation, item, view model, data, lock state and text all form the identity, so a
            // change in any of them is spoken again.
            snapshot = $"{_generation}:{item.GetInstanceID()}:{item.viewModel.Pointer}:{data.Pointer}:{locked}:{spoken}";
        }
        else
        {
            // Without a focused entry the identity is only the region and whether the list is
            // empty. An empty list says so; a non-empty one stays silent unless the user repeats.
            snapshot = $"{_generation}:{region}:category:{items.Count == 0}";
            spoken = items.Count == 0 ? Loc.Get("NoFavoritesEntries") : _repeat
                ? Loc.Get("NoFavoritesFocus") : string.Empty;
            // Example: repeat on the same tab with entries but no focus gives introduction = label
            // and spoken = NoFavoritesFocus. A manual browse with no region change speaks the
            // label alone.
            if (_repeat && introduction.Length == 0) introduction = label;
            else if (_manual && introduction.Length == 0) spoken = label;
        }
        // Repeat or a region change speaks even an unchanged snapshot.
        if (snapshot == _snapshot && !_repeat && !changed) return;
        _snapshot = snapshot;
        _region = region;
        spoken = StoryText.Join(new[] { introduction, spoken }, "\n");
        // Snapshot and region are already stored, so an empty text is not retried until something
        // changes.
        if (spoken.Length == 0) return;
        Trace($"FAVORITES_READ owner={matrix.GetInstanceID()} generation={_generation} automatic={!_manual} locked={locked} length={spoken.Length}");
        Speak(spoken, !_manual);
    }
    private void ReadDetail()
    {
        // Missing data, a locked entry or empty text are each spoken only on repeat, as the
        // generic missing-text message.
        if (UiAccess.Value(_detail, "currentData") is not { } data)
        {
            if (_repeat) Speak(Loc.Get("MissingFavoritesText"), false);
            return;
        }
        if ((UiAccess.Value(data, "isLock") ?? throw new InvalidOperationException(
            "Missing favorites detail lock state")).Unbox<bool>())
        {
            if (_repeat) Speak(Loc.Get("MissingFavoritesText"), false);
            return;
        }
        var spoken = FavoritesText.Details(Label(_detail, "itemLogName"), Label(_detail, "itemLogDetailDsc"));
        if (spoken.Length == 0)
        {
            if (_repeat) Speak(Loc.Get("MissingFavoritesText"), false);
            return;
        }
        // The detail has its own snapshot, so reading it leaves the list's snapshot untouched.
        var snapshot = $"{_generation}:{_detail.GetInstanceID()}:{data.Pointer}:{spoken}";
        if (snapshot == _detailSnapshot && !_repeat) return;
        _detailSnapshot = snapshot;
        Trace($"FAVORITES_DETAIL_READ owner={_detail.GetInstanceID()} generation={_generation} automatic={!_manual} length={spoken.Length}");
        Speak(spoken, !_manual);
    }
    internal bool OnShortcut(bool repeat, bool stop)
    {
        // Returns true whenever the list or detail is ready, even when the key turns out to be
        // reserved and nothing else happens.
        var handled = false;
        Guard(() =>
        {
            if (!(repeat || stop) || !UnityEngine.Application.isFocused) return;
            var detail = DetailReady;
            if (!detail && !ListReady) return;
            handled = true;
            // F7 is checked for stop and R for repeat, against the input set of whichever view is
            // ready.
            if (UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.R, detail ? DetailInputs : ListInputs)) return;
            if (stop)
            {
                _pending = _manual = _repeat = false;
                _stopped = true;
                _speech.Stop();
                _hasSpeech = false;
                return;
            }
            _stopped = false;
            _manual = _repeat = true;
            Schedule();
            // A repeat reads at once instead of waiting for the next completion call.
            CompletePendingRead();
        });
        return handled;
    }
    internal void OnFocusChanged(bool focused) => Guard(() =>
    {
        // Losing focus stops speech and drops queued reads; regaining it clears the stop and
        // snapshots so the current entry is spoken again.
        if (!focused)
        {
            Suspend();
            return;
        }
        if (!IsActive) return;
        _stopped = false;
        _snapshot = _detailSnapshot = string.Empty;
        Schedule();
    });
    private static string Label(BaseView view, string field)
    {
        var text = UiAccess.Binding<TMP_Text>(view, field);
        // A missing binding throws, which disables the handler through Guard; an inactive text
        // reads as an empty string.
        if (!text) throw new InvalidOperationException("Missing favorites text binding: " + field);
        return !text.isActiveAndEnabled ? string.Empty : UiAccess.Label(text);
    }
    private void Speak(string text, bool automatic)
        => _hasSpeech = _speech.Speak(text, !automatic) || _hasSpeech;
    private void Suspend()
    {
        _pending = _manual = _repeat = false;
        if (_hasSpeech) _speech.Stop();
        _hasSpeech = false;
    }
    internal void Reset()
    {
        // Neither _failed nor the trace count is cleared, so a handler disabled by an error stays
        // disabled.
        if (_controller && _keep is not null) _controller.EventCommonOperate -= _keep;
        _controller = null;
        _keep = null;
        _bag = _collection = _panel = _matrix = _detail = null;
        _collectionRoot = null;
        _fade = _matrixGroup = null;
        _region = _snapshot = _detailSnapshot = string.Empty;
        _pending = _manual = _repeat = _stopped = _hasSpeech = _waitingPanel = _waitingMatrix = false;
        _generation++;
    }
    private void Trace(string text)
    {
        if (_diagnostics && _traceCount++ < 160) _log(text);
    }
    private void Guard(Action action)
    {
        // After the first failure every guarded call does nothing. The failure notice goes
        // straight to the speech object, without the _hasSpeech bookkeeping.
        if (_failed) return;
        try { action(); }
        catch (Exception e)
        {
            _failed = true;
            Reset();
            _log("FAVORITES_DISABLED_AFTER_ERROR " + e);
            _speech.Speak(Loc.Get("FavoritesFailed"), false);
        }
    }
}
