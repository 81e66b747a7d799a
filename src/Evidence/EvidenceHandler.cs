/*
 * Tracks the game's evidence bag, evidence page, exhibit detail panel and exhibit book, and speaks
 * the selected item or the detail text through the speech wrapper. UI callbacks only record view
 * references and call Schedule, which sets a pending flag. CompletePendingRead later does the
 * actual read: ReadDetail runs while a detail panel is active, and ReadEvidence runs otherwise.
 * Snapshots of what was last spoken stop unchanged text from being repeated. The _manual and
 * _repeat flags, set by controller input and the R shortcut, make the next read interrupt current
 * speech or speak again in full. Each callback runs inside Guard, so one exception disables the
 * handler, resets it and announces the failure.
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

namespace BelbeMex.Evidence;

internal sealed partial class EvidenceHandler
{
    /// <summary>
    /// Game input names checked by UiAccess.KeyReserved when R or F7 is pressed while the bag or
    /// evidence page is being read; ordinal comparison, so the case must match exactly.
    /// </summary>
    private static readonly HashSet<string> BagInputs = new(StringComparer.Ordinal)
        {"Up", "Down", "Left", "Right", "Confirm", "Cancel", "Bag", "BagTabLast", "BagTabNext", "ProofTabLast", "ProofTabNext", "View_Item"};
    /// <summary>
    /// The smaller input set checked instead while a detail panel or book is being read.
    /// </summary>
    private static readonly HashSet<string> DetailInputs = new(StringComparer.Ordinal)
        {"Cancel", "Left", "Right", "Confirm"};

    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private BaseView? _bag;
    private BaseView? _proof;
    private BaseView? _page;
    private BaseView? _detail;
    private BaseView? _book;
    private BaseView? _submit;
    private UnityEngine.UI.Button? _lastButton;
    private DialogTextEffect? _bookEffect;
    private VirtualControllerManager? _controller;
    private Il2CppSystem.Action<string>? _tap;
    private Il2CppSystem.Action<string>? _keep;
    private string _header = string.Empty;
    private string _snapshot = string.Empty;
    private string _itemKey = string.Empty;
    private string _description = string.Empty;
    private string _detailSnapshot = string.Empty;
    private string _detailHeader = string.Empty;
    private string _bookText = string.Empty;
    /// <summary>
    /// The book's _curIndex at the moment OnPlaying captured _bookText; -1 means nothing has been
    /// captured yet. ReadDetail will not speak book text whose index differs from the current page,
    /// so a page turn cannot speak the previous page's text.
    /// </summary>
    private int _bookTextIndex = -1;
    /// <summary>
    /// Counts trace lines so that diagnostics write at most 180 of them.
    /// </summary>
    private int _traceCount;
    /// <summary>
    /// Raised whenever the bag or evidence page is enabled and on Reset. It is the first part of
    /// the item key built in ReadEvidence, so the same item in a reopened page counts as a new
    /// item.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Page index at which F7 stopped a detail or book read, or -1 on the evidence page.
    /// CompletePendingRead clears _stopped once the index moves away from this value.
    /// </summary>
    private int _stoppedIndex = -1;
    /// <summary>
    /// Set by Schedule and consumed by CompletePendingRead.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// True when the next read comes from user input. That read stops current speech first and is
    /// not passed to Speak as automatic.
    /// </summary>
    private bool _manual;
    /// <summary>
    /// Forces a read even when the snapshot is unchanged, and makes ReadEvidence add the
    /// description and the detail-button hint.
    /// </summary>
    private bool _repeat;
    /// <summary>
    /// Together with _restore, lets ReadEvidence select lastClickedItem when the focus is not on
    /// any item.
    /// </summary>
    private bool _initialFocus;
    private bool _restore;
    private bool _stopped;
    /// <summary>
    /// True once a Speak call has succeeded, so Suspend only stops speech this handler may have
    /// started.
    /// </summary>
    private bool _hasSpeech;
    /// <summary>
    /// Set by Guard after an exception; every later Guard call, and OwnsBook, then does nothing.
    /// </summary>
    private bool _failed;

    internal EvidenceHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// The handler counts as active while the bag or the submit panel is active; nearly every
    /// callback returns early when it is not.
    /// </summary>
    internal bool IsActive => _bag?.Active() == true || _submit?.Active() == true;

    /// <summary>
    /// Only schedules a read for the five evidence scripts; view references are taken in OnEnabled.
    /// </summary>
    internal void OnStarted(BaseView view)
        => Guard(() =>
        {
            var script = view.Script();
            if (script is "BagPanel" or "ProofPanel" or "EvidencePanel" or "ExhibitDetailPanel" or "ExhibitBook")
                Schedule();
        });

    internal void OnEnabled(BaseView view)
        => Guard(() =>
        {
            switch (view.Script())
            {
                case "BagPanel":
                    _bag = view;
                    // A new generation plus ClearRead makes the first item of a reopened bag read
                    // as new and makes the bag header be spoken again.
                    _generation++;
                    ClearRead();
                    Schedule();
                    // Subscribes to controller input only once; later calls return early because
                    // _controller is already set.
                    ObserveInput();
                    Trace($"EVIDENCE_BAG_ENABLED owner={view.GetInstanceID()} generation={_generation}");
                    break;
                case "SubmitPanel":
                    _submit = view;
                    ObserveInput();
                    break;
                case "ProofPanel":
                    _proof = view;
                    // The bag is taken from the hierarchy in case the proof panel is enabled
                    // without a prior bag event.
                    _bag = view.Parent("BagPanel");
                    Schedule();
                    break;
                case "EvidencePanel":
                    _page = view;
                    _proof = view.Parent("ProofPanel");
                    _bag = view.Parent("BagPanel");
                    _generation++;
                    ClearRead();
                    // Nothing may be selected yet when the page opens, so ReadEvidence is allowed
                    // to fall back to the last clicked item.
                    _initialFocus = true;
                    Schedule();
                    Trace($"EVIDENCE_ENABLED owner={view.GetInstanceID()} generation={_generation}");
                    break;
                case "ExhibitDetailPanel":
                    // A detail panel outside the bag or submit panel is ignored. During a
                    // submission, a detail panel is only taken when Submissions owns it.
                    if (!IsActive)
                        return;
                    if (_submit?.Active() == true && Plugin.Instance?.Submissions?.OwnsDetail(view) != true)
                        return;
                    // Suspend silences the page read before the detail is read. _stopped is
                    // cleared so that a new detail speaks even after F7, and the empty header
                    // makes its title be spoken.
                    Suspend();
                    _stopped = false;
                    _detail = view;
                    _detailSnapshot = _detailHeader = string.Empty;
                    Schedule();
                    Trace($"EVIDENCE_DETAIL_ENABLED owner={view.GetInstanceID()}");
                    break;
                case "ExhibitBook":
                    // Il2Cpp reports the book before its parent's field is populated.
                    var detail = view.Parent("ExhibitDetailPanel");
                    if (!detail || !IsActive)
                        return;
                    _detail = detail;
                    _book = view;
                    // A book without its text effect throws, which Guard turns into a permanent
                    // disable.
                    _bookEffect = view.Binding<DialogTextEffect>("dialogTextEffect")
                        ?? throw new InvalidOperationException("Missing evidence book effect");
                    // A new book forgets captured text so that OnPlaying must capture the current
                    // page before it can be spoken.
                    _bookText = string.Empty;
                    _bookTextIndex = -1;
                    _detailSnapshot = string.Empty;
                    _stopped = false;
                    Schedule();
                    break;
                case "SettingPage":
                case "SaveOrLoadGamePage":
                case "NormalPop":
                case "ContinuePage":
                    // A modal may paint over a visible bag button or label; it must not be read as bag intent.
                    if (IsActive)
                    {
                        // After the modal closes, _restore lets the evidence page reselect and
                        // announce the current item.
                        Suspend();
                        _restore = true;
                    }
                    break;
            }
        });

    internal void OnDisabled(BaseView view)
        => Guard(() =>
        {
            // Views are matched by native pointer rather than by managed reference. Closing the
            // bag also drops its proof panel and page.
            if (_bag?.Pointer == view.Pointer)
            {
                _bag = _proof = _page = null;
                ClearRead();
                // Reset, which also unsubscribes input, runs only if the submit panel is not still
                // open.
                if (!IsActive)
                    Reset();
                return;
            }
            if (_submit?.Pointer == view.Pointer)
            {
                _submit = null;
                if (!IsActive)
                {
                    Reset();
                    return;
                }
                // When the submit panel closes while the bag stays open, its detail state is
                // dropped. _restore and an empty snapshot make the bag's current item be spoken
                // again.
                _detail = _book = null;
                _bookEffect = null;
                _bookText = _detailHeader = _detailSnapshot = string.Empty;
                _restore = true;
                _snapshot = string.Empty;
                Schedule();
            }
            // A closed book forgets its captured text and index, but the detail panel under it
            // stays tracked.
            if (_book?.Pointer == view.Pointer)
            {
                _book = null;
                _bookEffect = null;
                _bookText = string.Empty;
                _bookTextIndex = -1;
            }
            if (_detail?.Pointer == view.Pointer)
            {
                // Closing a detail returns to the page below it. The empty _snapshot forces the
                // current item to be read again even if nothing else changed.
                _detail = _book = null;
                _bookEffect = null;
                _detailHeader = _detailSnapshot = string.Empty;
                _restore = true;
                _snapshot = string.Empty;
                Schedule();
            }
            if (_page?.Pointer == view.Pointer)
            {
                _page = null;
                ClearRead();
            }
            if (_proof?.Pointer == view.Pointer)
            {
                _proof = null;
                ClearRead();
            }
        });

    internal void OnTextChanged(TMP_Text text)
        => Guard(() =>
        {
            if (!IsActive || !text)
                return;
            // Only text under the proof panel or the detail panel triggers a read. Text inside an
            // active book is skipped because book text is captured through OnPlaying.
            if (_proof?.Active() == true && text.transform.IsChildOf(_proof.transform))
                Schedule();
            if (_detail?.Active() == true && text.transform.IsChildOf(_detail.transform)
                && (_book?.Active() != true || !text.transform.IsChildOf(_book.transform)))
                Schedule();
        });

    internal void OnActiveChanged(GameObject target)
        => Guard(() =>
        {
            if (!IsActive || !target)
                return;
            if ((_bag?.Active() == true && target.transform.IsChildOf(_bag.transform))
                || (_detail?.Active() == true && target.transform.IsChildOf(_detail.transform)))
                Schedule();
        });

    internal void OnAlphaChanged(CanvasGroup group)
        => Guard(() =>
        {
            if (!IsActive || !group)
                return;
            // A CanvasGroup counts if it lies inside the bag or contains the bag, so a fading
            // parent also triggers a read.
            if ((_bag?.Active() == true && (group.transform.IsChildOf(_bag.transform)
                    || _bag.transform.IsChildOf(group.transform)))
                || (_detail?.Active() == true && group.transform.IsChildOf(_detail.transform)))
                Schedule();
        });

    internal void OnPositionChanged(RectTransform rect, Vector2 value)
        => Guard(() =>
        {
            if (IsActive)
            {
                _lastButton = rect.GetComponent<UnityEngine.UI.Button>();
                Schedule();
            }
        });

    internal void OnSelectionChanged(EventSystem system)
        => Guard(() =>
        {
            if (!IsActive || !system)
                return;
            // When the selection lands on an evidence item that is not the page's _curObj, the
            // page's script method is called with the item's model to update its selection. No
            // read is scheduled on this path.
            var item = CurrentItem(system.currentSelectedGameObject);
            if (item is not null && !ReferenceEquals(item, _page?.Binding<BaseView>("_curObj")))
            {
                _page.Call("RefreshExhibitSelectState", item.Il2CppCast("ModelView"));
                return;
            }
            Schedule();
        });

    internal void OnPlaying(DialogTextEffect effect)
        => Guard(() =>
        {
            // Only the text effect of the tracked, active book is accepted.
            if (!IsActive || _book?.Active() != true || !ReferenceEquals(effect, _bookEffect))
                return;
            var text = effect.Control?.TryCast<TMP_Text>();
            if (!text || !text!.gameObject.activeInHierarchy)
                return;
            var value = text.text ?? string.Empty;
            // Repeated play events carrying the same text cause no new read.
            if (value == _bookText)
                return;
            _bookText = value;
            // Records which page this text belongs to; ReadDetail compares it with the book's
            // current index.
            _bookTextIndex = Int(_book, "_curIndex");
            Schedule();
        });

    internal void OnModalClosed()
        => Guard(() =>
        {
            if (!IsActive)
                return;
            _restore = true;
            _snapshot = _detailSnapshot = string.Empty;
            Schedule();
        });

    private void OnNativeTap(string input)
        => Guard(() =>
        {
            // Only Left and Right taps inside a detail panel count; they turn book or detail
            // pages.
            if (input is not ("Left" or "Right") || _detail?.Active() != true)
                return;
            var view = _book?.Active() == true ? _book : _detail;
            // The tap marks the next read as manual so that the new page interrupts the old one.
            // Whether the read happens is still decided in CompletePendingRead.
            if (Application.isFocused && view!.HasInput())
            {
                // Native actions are triggers; the work handlers still prove visibility and input.
                _manual = true;
                _repeat = false;
                _stopped = false;
                Schedule();
            }
        });

    /// <summary>
    /// The evidence item the selection is on: an EvidenceItem view inside the evidence page whose
    /// item button is the selected object; null for any other selection.
    /// </summary>
    private BaseView? CurrentItem(GameObject? selected)
    {
        if (!selected || _page?.Active() != true)
            return null;
        // Walks up to the nearest EvidenceItem. The item only counts when its evidenceItemBtn is
        // the selected object itself, so selecting any other child returns null.
        var item = selected!.transform.Parent("EvidenceItem");
        return item is not null && item.Active() && item.transform.IsChildOf(_page.transform)
            && item.Binding<UnityEngine.UI.Button>("evidenceItemBtn")?.gameObject.Pointer == selected.Pointer ? item : null;
    }

    private void OnNativeBrowse(string input)
        => Guard(() =>
        {
            // Held direction inputs count only while the evidence page is fully ready; they make
            // the next item read manual.
            if (input is not ("Up" or "Down" or "Left" or "Right") || !Application.isFocused || !EvidenceReady)
                return;
            _manual = true;
            _repeat = false;
            _stopped = false;
            Schedule();
        });

    /// <summary>
    /// The bag must be active, shown, not temporarily hidden and accepting input.
    /// </summary>
    private bool BagReady => _bag?.Active() == true && _bag.transform.Shown()
        && !Bool(_bag, "isTempHidden") && _bag.HasInput();

    /// <summary>
    /// The proof panel's current tab model must be this page's model, compared by native pointer,
    /// so a hidden tab page is never read.
    /// </summary>
    private bool EvidenceReady => BagReady && _proof?.Active() == true
        && _page?.Active() == true && _proof.Value("<CurTab>k__BackingField")?.Pointer == _page.viewModel?.Pointer
        && _page.HasInput();

    /// <summary>
    /// Events before the next CompletePendingRead collapse into a single read.
    /// </summary>
    private void Schedule()
        => _pending = true;

    internal void CompletePendingRead()
    {
        if (!_pending)
            return;
        Guard(() =>
        {
            _pending = false;
            // While unfocused, the pending read is dropped and the manual flags cleared;
            // OnFocusChanged schedules a new read when focus returns.
            if (!Application.isFocused)
            {
                _manual = _repeat = false;
                return;
            }
            // A detail panel takes precedence over the evidence page beneath it.
            if (_detail?.Active() == true)
            {
                var view = _book?.Active() == true ? _book : _detail!;
                // The book uses _curIndex and the detail uses curIndex. For example, F7 on page 2
                // stores 2; after a Right tap the index is 3, which differs, so reading resumes.
                if (_stopped && Int(view!, _book?.Active() == true ? "_curIndex" : "curIndex") != _stoppedIndex)
                    _stopped = false;
                if (!_stopped && view!.transform.Shown() && view.HasInput()
                    && (_submit?.Active() != true || Plugin.Instance?.Submissions?.OwnsDetail(_detail) == true))
                    ReadDetail();
                return;
            }
            if (!_stopped && EvidenceReady)
                ReadEvidence();
            _manual = _repeat = false;
        });
    }

    private void ReadEvidence()
    {
        // The proof panel's tab label serves as the header and is only prefixed when it differs
        // from the last header spoken.
        var bag = Label(_proof!, "exhibitBtnText");
        if (Bool(_page!, "isEmptyUI"))
        {
            // An empty page with a nonzero item count is treated as an error, which Guard turns
            // into a disable.
            if (Int(_page!, "exhibitDataCount") != 0)
                throw new InvalidOperationException("Conflicting evidence empty state");
            var empty = Label(_page!, "emptyText");
            if (empty.Length == 0)
                empty = Loc.Get("MissingEvidenceText");
            // The "empty:" prefix keeps the empty-page snapshot distinct from item snapshots.
            var changed = _snapshot != $"empty:{empty}";
            var automaticEmpty = !_manual;
            if (_manual)
                _speech.Stop();
            _initialFocus = _restore = false;
            _lastButton = null;
            _itemKey = _description = string.Empty;
            // The empty message is spoken once per change, or again on repeat.
            if (changed || _repeat)
            {
                _snapshot = $"empty:{empty}";
                Speak(WithHeader(bag, empty), automaticEmpty);
            }
            return;
        }
        var current = EventSystem.current?.currentSelectedGameObject;
        var item = CurrentItem(current);
        // On first open or after a restore with nothing selected, the page's last clicked item is
        // selected directly, as long as its button is active, interactable and inside this page.
        if (item is null && (_initialFocus || _restore))
        {
            // Synthetic activation does not always give a direct item Select call.
            var selected = _page!.Value("lastClickedItem").ModelView(true);
            var button = selected?.Binding<UnityEngine.UI.Button>("evidenceItemBtn");
            if (button?.isActiveAndEnabled == true && button.IsInteractable())
            {
                var selectedItem = CurrentItem(button.gameObject);
                if (selectedItem is not null)
                {
                    button.Select();
                    current = button.gameObject;
                    item = selectedItem;
                }
            }
        }
        if (item is null)
        {
            var button = _proof!.Binding<UnityEngine.UI.Button>("exhibitBtn");
            // When the focus is on the proof panel's exhibit tab button, only the header is
            // announced.
            if (current is not null && current.Pointer == button?.gameObject.Pointer)
            {
                Header(bag);
                return;
            }
            // With no item selected, only a repeat says anything.
            if (_repeat)
                Speak(Loc.Get("MissingEvidenceText"), false);
            return;
        }
        _initialFocus = _restore = false;
        var data = item.Value("data");
        var origin = data?.Value("originData")
            ?? throw new InvalidOperationException("Evidence origin is unavailable");
        var identity = origin.Value("proofIndex")?.ToString()
            ?? throw new InvalidOperationException("Evidence identity is unavailable");
        // The key combines generation, item instance, data pointer and proofIndex. Any change to
        // one of them, such as reopening the page, makes the item count as a different one.
        var key = $"{_generation}:{item.GetInstanceID()}:{data!.Pointer}:{identity}";
        var name = Label(_page!, "selectedExhibitNameText");
        var description = Label(_page!, "selectedExhibitDscText");
        if (name.Length == 0)
            name = Loc.Get("MissingControlLabel");
        var detail = _page!.Binding<UnityEngine.UI.Button>("viewDetailBtn");
        // The detail-button hint is only computed while that button is enabled, interactable and
        // shown, and it is only spoken on repeat.
        var hint = detail is not null && detail.isActiveAndEnabled && detail.IsInteractable()
            && detail.transform.Shown() ? Plugin.Instance?.NativeHints?.ButtonAction(_page, "viewDetailBtn")
                ?? string.Empty : string.Empty;
        var snapshot = StoryText.Join([key, name, description], "\n");
        // The same item with the same name and description is not spoken again unless repeat is
        // set.
        if (_snapshot == snapshot && !_repeat)
            return;
        var changedItem = _itemKey.Length > 0 && _itemKey != key;
        var automatic = !_manual;
        // On repeat, the name and description are spoken plus the hint. If the item is the same
        // but its description changed, the name and description are spoken without the hint.
        // Otherwise only the name is spoken. For example, moving from item A to item B speaks B's
        // name only.
        var body = _repeat || !changedItem && _itemKey == key && _description != description
            ? StoryText.Join([StoryText.Paragraphs(StoryText.Join([name, description], "\n")),
                _repeat ? hint : string.Empty], "\n")
            : name;
        if (!automatic)
            _speech.Stop();
        body = WithHeader(bag, body);
        // The state is updated before Speak, so a failed speech call still counts as read.
        _snapshot = snapshot;
        _itemKey = key;
        _description = description;
        _lastButton = item.Binding<UnityEngine.UI.Button>("evidenceItemBtn");
        Trace($"EVIDENCE_READ owner={_page.GetInstanceID()} generation={_generation} item={item.GetInstanceID()} automatic={automatic} detail={hint.Length > 0} length={body.Length}");
        Speak(body, automatic);
    }

    private void ReadDetail()
    {
        string body;
        string key;
        // Imported book pages are left to Books.
        if (_book?.Active() == true && Plugin.Instance?.Books?.Handles(_book) == true)
            return; // BookPresentation owns imported book pages.
        if (_book?.Active() == true)
        {
            // A book that is not yet initialised is skipped and read on a later event.
            if (!Bool(_book!, "_init"))
                return;
            var index = Int(_book, "_curIndex");
            var text = _book.Binding<GameObject>("textBase");
            // The text base is visible but the captured text belongs to another page, so the read
            // waits for OnPlaying. A repeat speaks the missing-text message instead.
            if (text is not null && text.activeInHierarchy && _bookTextIndex != index)
            {
                if (_repeat)
                    Speak(Loc.Get("MissingEvidenceText"), false);
                return;
            }
            // A book page with its text base hidden is announced as image only.
            body = text is not null && text.activeInHierarchy
                ? StoryText.Dialogue(Label(_book, "leftName"), _bookText)
                : Loc.Get("EvidenceImageOnly");
            key = $"book:{_book.GetInstanceID()}:{index}";
        }
        else
        {
            var textArea = _detail!.Binding<RectTransform>("forTextIImgRT");
            // Text-and-image layout: onlyText is preferred. Otherwise the contentgroup must be
            // shown and the textContent blurb is read, with empty text counted as image only.
            if (textArea is not null && textArea.gameObject.activeInHierarchy)
            {
                var onlyText = _detail.Binding<TMP_Text>("onlyText");
                var blurb = _detail.Value("textContent")?.TryCast<TMP_Text>();
                if (onlyText is not null && onlyText.isActiveAndEnabled)
                {
                    body = Label(onlyText);
                }
                else
                {
                    var group = _detail.Value("contentgroup")?.TryCast<UnityEngine.CanvasGroup>();
                    if (group is null || !group.transform.Shown())
                        return;
                    body = Label(blurb);
                    if (body.Length == 0)
                        body = Loc.Get("EvidenceImageOnly");
                }
                key = $"detail:{_detail.GetInstanceID()}:{Int(_detail, "curIndex")}";
            }
            else
            {
                // Neither text area is shown: the detail is read only if one of the two special
                // rects is active and Autopsy does not handle it as a report, and then a fixed
                // localized line is spoken.
                var standard = _detail.Binding<RectTransform>("forYanShiRT");
                var english = _detail.Binding<RectTransform>("forYanShiRT_En");
                if (standard is null || !standard.gameObject.activeInHierarchy)
                {
                    if (english is null || !english.gameObject.activeInHierarchy)
                        return;
                }
                if (Plugin.Instance?.Autopsy?.HandlesReport(_detail) == true)
                    return;
                body = Loc.Get("EvidenceSpecialDetail");
                key = $"report:{_detail.GetInstanceID()}";
            }
        }
        if (body.Length == 0)
            body = Loc.Get("MissingEvidenceText");
        // The title is part of the snapshot, so a title change alone makes the detail be read
        // again.
        body = StoryText.Paragraphs(body);
        var title = Label(_detail!, "titleText");
        var snapshot = StoryText.Join([key, title, body], "\n");
        if (snapshot == _detailSnapshot && !_repeat)
        {
            // An unchanged detail clears _manual so that a later automatic read is not mistaken
            // for user input.
            _manual = false;
            return;
        }
        var automatic = !_manual;
        if (_manual)
            _speech.Stop();
        // The title is prefixed only when it differs from the last detail title spoken, so turning
        // pages reads only the body.
        if (title.Length > 0 && _detailHeader != title)
        {
            _detailHeader = title;
            body = StoryText.Join([title, body], "\n");
        }
        _detailSnapshot = snapshot;
        Trace($"EVIDENCE_DETAIL_READ owner={_detail!.GetInstanceID()} book={_book?.Active() == true} automatic={automatic} length={body.Length}");
        Speak(body, automatic);
        _manual = _repeat = false;
    }

    internal bool OwnsBook(BaseView view)
        => !_failed && IsActive && _book?.Pointer == view.Pointer && _detail?.Active() == true
            && view.Parent("ExhibitDetailPanel")?.Pointer == _detail.Pointer
            && (_submit?.Active() != true || Plugin.Instance?.Submissions?.OwnsDetail(_detail) == true);

    /// <summary>
    /// Returns whether the handler claimed R or F7. It returns true even when the key is reserved
    /// by the game, and false after a failure because Guard then skips the body.
    /// </summary>
    internal bool OnShortcut(bool repeat, bool stop)
    {
        var handled = false;
        Guard(() =>
        {
            if (!(repeat || stop) || !Application.isFocused)
                return;
            var detail = _detail?.Active() == true;
            // Book pages handled by Books are not claimed.
            if (_book?.Active() == true && Plugin.Instance?.Books?.Handles(_book) == true)
                return;
            var view = detail
                ? (_book?.Active() == true ? _book! : _detail!)
                : _page!;
            if (!view!.Active() || !view.transform.Shown()
                || (detail ? !view.HasInput() : !EvidenceReady))
                return;
            if (detail && _submit?.Active() == true && Plugin.Instance?.Submissions?.OwnsDetail(_detail) != true)
                return;
            handled = true;
            // When both flags are set, stop wins and F7 is the key checked.
            var key = stop ? KeyCode.F7 : KeyCode.R;
            if (UiAccess.KeyReserved(key, detail ? DetailInputs : BagInputs))
            {
                Trace($"EVIDENCE_KEY_RESERVED key={key}");
                return;
            }
            if (stop)
            {
                // Stop drops the pending read and records the page, so only a page change or a new
                // view resumes automatic reading.
                _pending = _manual = _repeat = false;
                _stopped = true;
                _stoppedIndex = detail
                    ? Int(view, _book?.Active() == true ? "_curIndex" : "curIndex") : -1;
                _speech.Stop();
                _hasSpeech = false;
                return;
            }
            _stopped = false;
            // A repeat reads at once instead of waiting for the next CompletePendingRead.
            _manual = _repeat = true;
            Schedule();
            CompletePendingRead();
        });
        return handled;
    }

    internal void OnFocusChanged(bool focused)
        => Guard(() =>
        {
            if (!focused)
            {
                // Losing focus silences speech and drops pending reads.
                Suspend();
                return;
            }
            if (IsActive)
            {
                _stopped = false;
                // A valid restored menu is announced even when the transient button is outside it.
                _restore = true;
                _snapshot = _detailSnapshot = string.Empty;
                Schedule();
            }
        });

    private void Header(string text)
    {
        // The header is spoken on its own as automatic speech, only when it is nonempty and has
        // changed.
        if (text.Length > 0 && _header != text)
        {
            _header = text;
            Speak(text, true);
        }
    }

    /// <summary>
    /// Prefixes the header when it is new and records it. For example, with "Tab" already spoken,
    /// only the text is returned.
    /// </summary>
    private string WithHeader(string header, string text)
    {
        if (header.Length == 0 || _header == header)
            return text;
        _header = header;
        return StoryText.Join([header, text], "\n");
    }

    /// <summary>
    /// Speak is always called because it comes first in the expression. _hasSpeech stays true once
    /// any call succeeds, until Suspend, stop or Reset clears it.
    /// </summary>
    private void Speak(string text, bool automatic)
        => _hasSpeech = _speech.Speak(text, !automatic) || _hasSpeech;

    private void Suspend()
    {
        _pending = _manual = _repeat = false;
        if (_hasSpeech)
            _speech.Stop();
        _hasSpeech = false;
    }

    /// <summary>
    /// Clears the page-read state only; the generation and the detail and book state are kept.
    /// </summary>
    private void ClearRead()
    {
        _lastButton = null;
        _header = _snapshot = _itemKey = _description = string.Empty;
        _stopped = _restore = _manual = _repeat = false;
    }

    /// <summary>
    /// A missing field throws, so a field the script no longer has disables the handler through
    /// Guard.
    /// </summary>
    private static int Int(BaseView view, string field)
        => (view.Value(field) ?? throw new InvalidOperationException($"Missing {field}")).Unbox<int>();

    private static bool Bool(BaseView view, string field)
        => (view.Value(field) ?? throw new InvalidOperationException($"Missing {field}")).Unbox<bool>();

    private static string Label(BaseView view, string field)
        => Label(view.Binding<TMP_Text>(field));

    private static string Label(TMP_Text? text)
    {
        // Missing or inactive text reads as empty, and callers then supply their own fallback.
        if (!text || !text!.isActiveAndEnabled)
            return string.Empty;
        return UiAccess.Label(text);
    }

    private void ObserveInput()
    {
        if (_controller is not null)
            return;
        // The converted delegates are kept in fields so that Reset can unsubscribe the same
        // instances.
        _controller = VirtualControllerManager.Ins
            ?? throw new InvalidOperationException("Missing evidence input controller");
        _tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(OnNativeTap));
        _keep = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(OnNativeBrowse));
        _controller.EventCommonOperateTap += _tap;
        _controller.EventCommonOperate += _keep;
    }

    internal void Reset()
    {
        // Uses Unity's object truthiness, so a destroyed controller is not touched.
        if (_controller && _tap is not null)
            _controller.EventCommonOperateTap -= _tap;
        if (_controller && _keep is not null)
            _controller.EventCommonOperate -= _keep;
        _controller = null;
        _tap = _keep = null;
        _submit = null;
        _bag = _proof = _page = _detail = _book = null;
        _bookEffect = null;
        _bookText = _detailHeader = _detailSnapshot = string.Empty;
        _bookTextIndex = -1;
        _initialFocus = _pending = _hasSpeech = false;
        // Raising the generation makes item keys from before the reset never match again.
        _generation++;
        ClearRead();
    }

    private void Trace(string text)
    {
        // The count grows even when diagnostics are off, and logging stops after 180 lines.
        if (_diagnostics && _traceCount++ < 180)
            _log(text);
    }
    private void Guard(Action action)
    {
        if (_failed)
            return;
        try
        {
            action();
        }
        catch (Exception exception)
        {
            // Failure is permanent: Reset unsubscribes input and every later Guard call returns at
            // once.
            _failed = true;
            Reset();
            _log($"EVIDENCE_DISABLED_AFTER_ERROR {exception}");
            _speech.Speak(Loc.Get("EvidenceFailed"), false);
        }
    }
}

/// <summary>
/// Calls into the script half of a view, as the evidence page needs when focus moves without the
/// game's own click.
/// </summary>
internal static class EvidenceScript
{
    /// <summary>Runs a method of the view's script model through the interpreter.</summary>
    internal static Il2CppSystem.Object Call(this BaseView view, string method, params Il2CppSystem.Object[] args)
        => Investigation.InvestigationAccess.Invoke(view.viewModel
            ?? throw new InvalidOperationException(view.Script() + " has no model"), method, args);

    /// <summary>
    /// The script object that stands for the view on the given side; "ModelView" is the model the
    /// view is bound to, the one a page method takes for its item.
    /// </summary>
    internal static Il2CppSystem.Object Il2CppCast(this BaseView view, string side)
        => side == "ModelView" ? view.viewModel ?? throw new InvalidOperationException(view.Script() + " has no model")
            : throw new ArgumentOutOfRangeException(nameof(side), side, "Unknown view side");
}
