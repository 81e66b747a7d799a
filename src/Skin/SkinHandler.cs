/*
 * Speaks the selected skin of the skin page through the screen reader. The enable, start and
 * disable callbacks bind the page, its bag view and the page's texts and controller. The change
 * callbacks for text, activity, alpha, position, focus and modal closing mostly just mark a read
 * as pending. CompletePendingRead later runs that read if the page is visible and reading is not
 * stopped. Read compares a snapshot with what was last spoken and picks full details, a brief name
 * and state, or the state alone. Any exception caught by Guard resets the handler and disables it
 * for the rest of its life.
 */
using System;
using System.Collections.Generic;
using BasicFunction;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Il2CppInterop.Runtime;
using BelbeMex.Localization;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Skin;

internal sealed partial class SkinHandler
{
    /// <summary>
    /// Input names passed to UiAccess.KeyReserved when the R and F7 shortcuts arrive; the ordinal
    /// comparer makes the set case-sensitive.
    /// </summary>
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal) { "Up", "Down", "Left", "Right", "Confirm", "Cancel", "Bag", "BagTabLast", "BagTabNext" };
    private readonly Speech.TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private BaseView _page, _bag;
    private RectTransform _body;
    private CanvasGroup _skins;
    private TMP_Text _name, _description;
    private VirtualControllerManager _controller;
    private Il2CppSystem.Action<string> _tap;
    /// <summary>
    /// Native pointers of the SkinData that the name and description were last written for, the
    /// selection remembered at browse time, and the last spoken selection; IntPtr.Zero means none.
    /// </summary>
    private IntPtr _nameData, _descriptionData, _manualData, _spokenData;
    /// <summary>
    /// Raised by every Reset and built into the read key, so a snapshot from an earlier page
    /// session never matches a new one.
    /// </summary>
    private long _generation;
    private int _traceCount;
    private bool _pending, _repeat, _entered, _waitingVisible, _stopped, _hasSpeech, _failed;
    private string _manualCharacter = string.Empty, _character = string.Empty, _key = string.Empty, _snapshot = string.Empty, _details = string.Empty, _state = string.Empty;

    internal SkinHandler(Speech.TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    internal bool IsActive => UiAccess.Active(_page);
    /// <summary>
    /// The bag must be active, show this page as its skinPanel and not be temporarily hidden. The
    /// page must have input. A missing isTempHidden value throws, and Guard turns that into
    /// disabling the handler.
    /// </summary>
    private bool OwnerReady => IsActive && UiAccess.Active(_bag) && UiAccess.Binding<GameObject>(_bag, "skinPanel")?.Pointer == _page.gameObject.Pointer
        && !(UiAccess.Value(_bag, "isTempHidden") ?? throw new InvalidOperationException("Missing bag hidden state")).Unbox<bool>() && UiAccess.HasInput(_page);
    /// <summary>
    /// Visible also needs the scroll body at anchored position zero; moving it away suspends
    /// reading.
    /// </summary>
    private bool Visible => OwnerReady && _body && _body.anchoredPosition == Vector2.zero && UiAccess.Shown(_body.transform) && _skins && UiAccess.Shown(_skins.transform);

    private SkinConfig.SkinData? SelectedData()
        => UiAccess.Value(_page, "<selectedSkinData>k__BackingField")?.TryCast<SkinConfig.SkinData>();

    private string SelectedCharacter()
        => UiAccess.Value(_page, "<selectedCharacter>k__BackingField")?.ToString() ?? string.Empty;

    /// <summary>
    /// Looks through the three character slots for a shown SkinCharacterItem that belongs to this
    /// page's view model and has the given character.
    /// </summary>
    private bool CharacterShown(string character)
    {
        foreach (string field in new[] { "zhujueObj", "afuObj", "nvzhuObj" })
        {
            GameObject? entity = UiAccess.Binding<GameObject>(_page!, field);
            BaseView? view = entity ? entity.GetComponent<BaseView>() : null;
            if (UiAccess.Active(view) && UiAccess.Script(view) == "SkinCharacterItem" && UiAccess.Shown(view!.transform)
                && UiAccess.Value(view, "<SkinPanel>k__BackingField")?.Pointer == _page!.viewModel?.Pointer
                && UiAccess.Value(view, "<SkinCharacter>k__BackingField")?.ToString() == character)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Entering the skin page clears the previous read state and announces entry. It sets _entered
    /// so the first read gives full details. Enabling the bag page only schedules a read.
    /// </summary>
    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        if (view.HotFixScriptName == "Y_SkinPage")
        {
            _page = view;
            GameObject? bagEntity = UiAccess.Binding<GameObject>(view, "bagObj");
            _bag = bagEntity ? bagEntity.GetComponent<BaseView>() : null;
            _details = _state = _snapshot = string.Empty;
            _entered = _pending = _repeat = _stopped = _waitingVisible = false;
            _speech.Speak(Loc.Get("SkinEntered"), false);
            _entered = true;
            Schedule();
        }
        else if (view.HotFixScriptName == "Y_BagPage") Schedule();
    });

    /// <summary>
    /// Assumes both texts already match the current selection and subscribes to the controller's
    /// tap event, which Reset later removes.
    /// </summary>
    internal void OnStarted(BaseView view) => Guard(() =>
    {
        if (_page?.Pointer == view.Pointer)
        {
            _body = UiAccess.Binding<RectTransform>(view, "scrollRoot");
            _skins = UiAccess.Binding<CanvasGroup>(view, "skinPanelGroup");
            _name = UiAccess.Binding<TMP_Text>(view, "nameText");
            _description = UiAccess.Binding<TMP_Text>(view, "descText");
            _controller = UiAccess.Binding<VirtualControllerManager>(view, "<VirtualControllerManager>k__BackingField");
            _nameData = SelectedData()?.Pointer ?? IntPtr.Zero;
            _descriptionData = SelectedData()?.Pointer ?? IntPtr.Zero;
            // If the page is hidden at start, the first read once it is visible gives full
            // details.
            _waitingVisible = !Visible;
            _tap = new Il2CppSystem.Action<string>(OnNativeInput);
            if (_controller) _controller.EventCommonOperateTap += _tap;
            Schedule();
        }
    });

    internal void OnDisabled(BaseView view) => Guard(() => { if (_page?.Pointer == view.Pointer || _bag?.Pointer == view.Pointer) Reset(); });
    /// <summary>
    /// A name or description change records the selection it was written for; Read then compares
    /// both records with the current selection.
    /// </summary>
    internal void OnTextChanged(TMP_Text text) => Guard(() => { if (IsActive && text && text.transform.IsChildOf(_page!.transform)) { if (text.Pointer == _name?.Pointer) { _nameData = SelectedData()?.Pointer ?? IntPtr.Zero; } if (text.Pointer == _description?.Pointer) { _descriptionData = SelectedData()?.Pointer ?? IntPtr.Zero; } Schedule(); } });
    /// <summary>
    /// A mouse click that changes activity within the page's hierarchy counts as browsing, just
    /// like a direction input.
    /// </summary>
    internal void OnActiveChanged(GameObject target) => Guard(() => { if (!IsActive || !target) return; if (target.transform.IsChildOf(_page!.transform) || _page.transform.IsChildOf(target.transform)) { if (Input.GetMouseButtonDown(0) && OwnerReady) RememberBrowseTarget(); Schedule(); } });
    internal void OnAlphaChanged(CanvasGroup group, float value) => Guard(() => { if (IsActive && (group == _body || group == _skins)) Schedule(); });
    internal void OnPositionChanged(RectTransform rect, Vector2 value) => Guard(() =>
    {
        if (!IsActive) return;
        // When the body moves away, both text records are cleared, so Read skips until each text
        // is written again.
        if (rect.Pointer == _body?.Pointer)
        {
            if (value == Vector2.zero) Schedule();
            else { _nameData = _descriptionData = IntPtr.Zero; Suspend(); }
        }
        else if (rect.Pointer == _bag?.transform.Pointer)
        {
            // When the bag returns, the snapshot is cleared so the current skin is read even if
            // its text is unchanged.
            if (value == Vector2.zero) { _snapshot = string.Empty; Schedule(); }
            else Suspend();
        }
    });
    private void OnNativeInput(string input) => Guard(() =>
    {
        // Only direction taps count, and only while the game has focus and the page owns input.
        if (input is not ("Up" or "Down" or "Left" or "Right") || !Application.isFocused || !OwnerReady) return;
        _stopped = _repeat = false;
        RememberBrowseTarget();
        Schedule();
    });
    internal void OnModalClosed() => Guard(() => { if (IsActive) { _snapshot = string.Empty; Schedule(); } });
    /// <summary>
    /// Handlers only set this flag, so a burst of events within one update ends in a single read.
    /// </summary>
    private void Schedule() => _pending = true;

    internal void CompletePendingRead() => Guard(() =>
    {
        if (!_pending) return;
        _pending = false;
        // _repeat is cleared afterwards whether Read ran or not.
        if (!_stopped && Application.isFocused && Visible) Read();
        _repeat = false;
    });

    /// <summary>
    /// Remembers the selection when the player browses; the read that follows a move from it is
    /// the player's own and interrupts speech.
    /// </summary>
    private void RememberBrowseTarget()
    {
        _manualData = SelectedData()?.Pointer ?? IntPtr.Zero;
        _manualCharacter = SelectedCharacter();
    }

    private void Read()
    {
        SkinConfig.SkinData? data = SelectedData();
        string character = SelectedCharacter();
        // Both texts must have been written for the current selection, so text left from the
        // previous skin is never read as this one's.
        if (data is null || !CharacterShown(character) || _nameData != data.Pointer || _descriptionData != data.Pointer)
        {
            // Only an explicit repeat reports the missing text; automatic reads stay silent.
            if (_repeat) Speak(Loc.Get("MissingSkinText"), false);
            return;
        }
        string name = Label(_name);
        if (name.Length == 0) name = Loc.Get("MissingControlLabel");
        string state = ActionState();
        string description = Label(_description);
        string hint = Label(UiAccess.Binding<TMP_Text>(_page!, "lockTipText"));
        string chapter = Label(UiAccess.Binding<TMP_Text>(_page!, "chapterText"));
        string details = SkinText.Details(name, description, state, hint, chapter);
        // Example: generation 2 and character "A" give the key "2:A:" followed by the skin
        // pointer.
        string key = $"{_generation}:{character}:{data.Pointer}";
        string snapshot = StoryText.Join(new[] { key, details }, "\n");
        // Identical text is not spoken again unless the player asked for a repeat.
        if (snapshot == _snapshot && !_repeat) return;
        // A read after a browse is the player's when the selection moved from the remembered one,
        // or when the remembered one is already the new selection.
        bool remembered = _manualData != IntPtr.Zero || _manualCharacter.Length > 0;
        // Example: a browse remembers skin S1, and the next selection is S2, so manual is true.
        // With nothing remembered, only a repeat is manual.
        bool manual = _repeat || remembered && (data.Pointer != _manualData || character != _manualCharacter || key != _key);
        // The state-alone branch rebuilds the previous details with the old state. If only the
        // state differs, just the new state is spoken.
        bool other = data.Pointer != _spokenData || character != _character;
        // Entry, the first read once visible and a repeat give everything; another skin gives its
        // name and state; the same skin gives its new state alone, or everything when other text
        // changed.
        string text = _repeat || _entered || _waitingVisible || _key.Length == 0 ? details
            : other ? SkinText.Brief(name, state)
            : _state != state && _details == SkinText.Details(name, description, _state, hint, chapter) ? state : details;
        _entered = _waitingVisible = false;
        _key = key; _snapshot = snapshot; _details = details; _state = state;
        _character = character; _spokenData = data.Pointer;
        // Once a manual read speaks, the remembered browse target is used up.
        if (manual) { _manualData = IntPtr.Zero; _manualCharacter = string.Empty; }
        Trace($"SKIN_READ owner={_page!.GetInstanceID()} generation={_generation} automatic={!manual} repeat={_repeat} length={text.Length}");
        Speak(text, !manual);
    }

    /// <summary>
    /// Uses the use-button label while the button is shown, adds the unavailable marker when the
    /// scene restricts it, and puts the noButtonText label on the next line.
    /// </summary>
    private string ActionState()
    {
        Button button = UiAccess.Binding<Button>(_page!, "useButton") ?? throw new InvalidOperationException("Missing skin action button");
        string action = button.isActiveAndEnabled && UiAccess.Shown(button.transform) ? Label(_page!, "useButtonText") : string.Empty;
        if (action.Length > 0 && (UiAccess.Value(_page!, "useButtonIsDisable") ?? throw new InvalidOperationException("Missing skin scene restriction")).Unbox<bool>()) action = StoryText.Join(new[] { action, Loc.Get("Unavailable") }, "，");
        return StoryText.Join(new[] { action, Label(_page!, "noButtonText") }, "\n");
    }

    /// <summary>
    /// Returns true for any repeat or stop shortcut while the page owns input, even when the key is
    /// reserved and nothing else happens.
    /// </summary>
    internal bool OnShortcut(bool repeat, bool stop)
    {
        bool handled = false;
        Guard(() =>
        {
            if (!(repeat || stop) || !Application.isFocused || !OwnerReady) return;
            handled = true;
            if (UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.R, Inputs)) return;
            if (stop)
            {
                // Stop keeps automatic reads silent until a browse, a repeat or regained focus
                // clears _stopped.
                Suspend();
                _stopped = true;
                _speech.Stop();
                return;
            }
            _stopped = false;
            _repeat = true;
            // A repeat while the page is hidden reports the missing text at once instead of
            // waiting.
            if (!Visible)
            {
                Speak(Loc.Get("MissingSkinText"), false);
                _repeat = false;
                return;
            }
            Schedule();
            // A repeat is read at once rather than at the next CompletePendingRead.
            CompletePendingRead();
        });
        return handled;
    }

    /// <summary>
    /// Losing focus suspends reading; regaining it clears the snapshot so the current skin is read
    /// again.
    /// </summary>
    internal void OnFocusChanged(bool focused) => Guard(() => { if (!focused) Suspend(); else if (IsActive) { _stopped = false; _snapshot = string.Empty; Schedule(); } });

    /// <summary>
    /// A missing or inactive text gives an empty string.
    /// </summary>
    private static string Label(TMP_Text text) => text && text.isActiveAndEnabled ? UiAccess.Label(text) : string.Empty;

    private static string Label(BaseView view, string field)
    {
        TMP_Text text = UiAccess.Binding<TMP_Text>(view, field);
        // A missing binding throws, and Guard then disables the handler.
        if (!text) throw new InvalidOperationException("Missing skin text binding: " + field);
        return Label(text);
    }

    private void Speak(string text, bool automatic)
    {
        // Once a Speak call returns true, _hasSpeech stays true until Suspend stops speech and
        // clears it.
        _hasSpeech = _speech.Speak(text, !automatic) || _hasSpeech;
    }

    /// <summary>
    /// Drops any pending read, repeat and browse target, and stops only speech this handler
    /// started.
    /// </summary>
    private void Suspend()
    {
        _pending = _repeat = false;
        _manualData = IntPtr.Zero;
        _manualCharacter = string.Empty;
        if (_hasSpeech) _speech.Stop();
        _hasSpeech = false;
    }

    internal void Reset()
    {
        // Removes the tap handler before the controller reference is dropped; otherwise a later
        // tap could still call OnNativeInput.
        if (_controller && _tap != null) _controller.EventCommonOperateTap -= _tap;
        _controller = null;
        _tap = null;
        _page = _bag = null;
        _body = null;
        _skins = null;
        _name = _description = null;
        _nameData = _descriptionData = _manualData = _spokenData = IntPtr.Zero;
        _manualCharacter = _character = _key = _snapshot = _details = _state = string.Empty;
        _pending = _repeat = _entered = _waitingVisible = _stopped = _hasSpeech = false;
        _generation++;
    }

    /// <summary>
    /// Logs at most 160 lines, and only with diagnostics on.
    /// </summary>
    private void Trace(string text) { if (_diagnostics && _traceCount++ < 160) _log(text); }

    private void Guard(Action action)
    {
        // After the first failure, every guarded handler does nothing.
        if (_failed) return;
        try
        { action(); }
        catch (Exception e)
        {
            _failed = true;
            Reset();
            _log($"SKIN_DISABLED_AFTER_ERROR {e}");
            _speech.Speak(Loc.Get("SkinFailed"), false);
        }
    }
}
