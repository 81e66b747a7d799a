/*
 * Tracks a title screen, an achievement list with its detail panel, and a secret-message popup,
 * and turns their state into speech. The enable, disable, text, activity, alpha and selection
 * callbacks only record which view is current and set a pending flag. CompletePendingRead, called
 * separately, does the actual reading once all five popup texts, or both detail texts, have been
 * written. OnShortcut serves the repeat, info, stop and activate keys for the popup, the detail or
 * the title, in that priority. Most entry points run through Guard, which shuts the handler down
 * after its first exception.
 */
using System.Security.Cryptography;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.HiddenEntries;
internal sealed partial class HiddenEntriesHandler
{
    /// <summary>
    /// Order matters: each name's index is its bit in _popupWritten, so all five written gives
    /// 0b11111, and the first three names form the spoken content.
    /// </summary>
    private static readonly string[] PopupTexts = new[] { "titleText", "contentUpText", "contentDownText", "clueBtnText", "hintBtnText" };
    /// <summary>
    /// Handed to UiAccess.KeyReserved only for the repeat key R; the other keys pass null.
    /// </summary>
    private static readonly HashSet<string> PopupInputs = new(StringComparer.Ordinal) { "Up", "Down", "Confirm", "Cancel" };
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private BaseView? _title;
    private BaseView? _root;
    private BaseView? _list;
    private BaseView? _detail;
    private BaseView? _popup;
    /// <summary>
    /// Bitmask of popup texts seen changing, one bit per PopupTexts index; reading waits until all
    /// five bits are set.
    /// </summary>
    private int _popupWritten;
    /// <summary>
    /// Bit 1 marks the detail's titleText as written and bit 2 its detailText; DetailReady needs
    /// both, so the value must be 3.
    /// </summary>
    private int _detailWritten;
    /// <summary>
    /// Instance ID of the last announced popup button; 0 forces a full read on the next ReadPopup.
    /// </summary>
    private int _selection;
    private string _content = string.Empty;
    private string _choice = string.Empty;
    private int _traceCount;
    /// <summary>
    /// Set by callbacks to request a read; CompletePendingRead consumes and clears it.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// Set by Stop so queued reads stay silent until a shortcut, a new detail or popup, or the
    /// envelope-help selection clears it.
    /// </summary>
    private bool _stopped;
    private bool _stampAnnounced;
    /// <summary>
    /// True while ReadPopup selects a button itself, so OnSelectionChanged does not count that
    /// selection as a user move.
    /// </summary>
    private bool _selecting;
    /// <summary>
    /// Marks the latest popup selection as user-made, so the short choice announcement interrupts
    /// speech; cleared after each pending read.
    /// </summary>
    private bool _manual;
    /// <summary>
    /// Null until the first detail panel appears, then caches whether both bundles matched their
    /// expected SHA-256, so the files are hashed only once per handler.
    /// </summary>
    private bool? _stampAssets;
    /// <summary>
    /// Latched by Guard on the first exception; nothing in this class clears it.
    /// </summary>
    private bool _failed;
    internal HiddenEntriesHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }
    internal static Button? EnvelopeButton(BaseView title)
    {
        // Tries the two names in order and returns the first usable button; returns null when
        // neither exists or is usable.
        foreach (var name in new[] { "topBtn_PC_justMessage", "topBtn_just" })
        {
            var button = title.Binding<Button>(name);
            if (Usable(button))
                return button;
        }

        return null;
    }
    private static bool Usable(Button? button)
    {
        return button && button.isActiveAndEnabled && button.IsInteractable() && button.transform.Shown();
    }
    private static bool Ready(BaseView? view)
    {
        return view.Active() && view!.transform.Shown() && view.HasInput();
    }
    private bool TitleReady
    {
        get
        {
            // A zero lossy scale on either axis counts as not ready, as do a missing or
            // non-interactable mainGroup and a missing or active menuPanel.
            if (Ready(_title) && _title!.transform.lossyScale.x != 0 && _title.transform.lossyScale.y != 0)
            {
                var mainGroup = _title.Binding<CanvasGroup>("mainGroup");
                if (mainGroup is not null && mainGroup && mainGroup.interactable)
                {
                    var menuPanel = _title.Binding<GameObject>("menuPanel");
                    if (menuPanel is not null && menuPanel)
                        return !menuPanel.activeInHierarchy;
                }
            }

            return false;
        }
    }
    private bool DetailReady
    {
        get
        {
            // Ready only while the root is active, the list still exists but is hidden, the root
            // binds that list as achievementPanel, the detail shares the root's parent, and both
            // detail texts are written.
            if (Ready(_detail) && _root.Active() && !_list.Active() && _list)
            {
                if (_root!.Binding<GameObject>("achievementPanel")?.Pointer == _list!.gameObject.Pointer)
                {
                    if (_detail!.transform.parent?.Pointer == _root!.transform.parent?.Pointer)
                        return _detailWritten == 3;
                }
            }

            return false;
        }
    }
    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        switch (view.Script())
        {
            case "EnterMainPage_Temporary":
                _title = view;
                break;
            case "AchievementPanel":
                // The list is tracked only when its AchievementMainPanel ancestor binds it as
                // achievementPanel, so other AchievementPanel instances are ignored.
                var root = view.Parent("AchievementMainPanel");
                if (root && root!.Binding<GameObject>("achievementPanel")?.Pointer == view.gameObject.Pointer)
                {
                    _root = root;
                    _list = view;
                }

                break;
            case "AchievementDetailPanel":
                // A detail is adopted only while the root is active and the list hidden; this
                // resets the text mask and the stamp announcement, and triggers the one-time asset
                // check.
                if (_root.Active() && !_list.Active())
                {
                    _detail = view;
                    _detailWritten = 0;
                    _stampAnnounced = _stopped = false;
                    _pending = true;
                    VerifyStampAssets();
                }

                break;
            case "SecretMessageLinkPop":
                _popup = view;
                // A new popup clears all read state, so its first complete read is spoken in full.
                _popupWritten = _selection = 0;
                _content = _choice = string.Empty;
                _stopped = _manual = false;
                _pending = true;
                break;
        }
    });
    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        if (_title?.Pointer == view.Pointer)
            _title = null;

        // Losing the root also drops the list, which is only valid together with it.
        if (_root?.Pointer == view.Pointer)
            _root = _list = null;

        if (_detail?.Pointer == view.Pointer)
        {
            _detail = null;
            _detailWritten = 0;
        }

        if (_popup?.Pointer == view.Pointer)
        {
            _popup = null;
            _popupWritten = _selection = 0;
            _content = _choice = string.Empty;
        }

        // Set even for untracked views, so any disable leads to a re-evaluation.
        _pending = true;
    });
    internal void OnTextChanged(TMP_Text text) => Guard(() =>
    {
        if (!text)
            return;

        // The popup and detail checks run independently of each other.
        if (_popup.Active() && text.transform.IsChildOf(_popup.transform))
        {
            // Example: a change to clueBtnText, index 3, sets bit 8.
            for (var index = 0; index < PopupTexts.Length; index++)
            {
                if (_popup.Binding<TMP_Text>(PopupTexts[index])?.Pointer == text.Pointer)
                    _popupWritten |= 1 << index;
            }

            _pending = true;
        }

        if (_detail.Active() && text.transform.IsChildOf(_detail.transform))
        {
            if (_detail.Binding<TMP_Text>("titleText")?.Pointer == text.Pointer)
                _detailWritten |= 1;

            if (_detail.Binding<TMP_Text>("detailText")?.Pointer == text.Pointer)
                _detailWritten |= 2;

            _pending = true;
        }
    });
    internal void OnActiveChanged(GameObject target) => Guard(() =>
    {
        if (!target)
            return;

        if (new BaseView?[] { _popup, _detail }.Any(view => view.Active() && target.transform.IsChildOf(view!.transform)))
            _pending = true;
    });
    internal void OnAlphaChanged(CanvasGroup group) => Guard(() =>
    {
        if (!group)
            return;

        // Matches groups inside a tracked view and groups that contain it, since a parent's alpha
        // also affects the view.
        if (new BaseView?[] { _popup, _detail }.Any(view => view.Active() && (group.transform.IsChildOf(view!.transform) || view.transform.IsChildOf(group.transform))))
            _pending = true;
    });
    internal void OnSelectionChanged(EventSystem system) => Guard(() =>
    {
        // While the popup is active, any selection other than ReadPopup's own Select counts as a
        // manual move and requests a reread.
        if (_popup.Active() && system.currentSelectedGameObject is { } selected && !_selecting)
        {
            _manual = true;
            _pending = true;
            return;
        }

        // When the detail is ready and the popup's lansDetailBtn is selected, the stop is lifted
        // and the envelope help plus the stamp count are spoken, interrupting current speech.
        if (DetailReady && system.currentSelectedGameObject is { } selectedDetail && selectedDetail.Pointer == _popup?.Binding<GameObject>("lansDetailBtn")?.Pointer)
        {
            _stopped = false;
            _speech.Speak(StoryText.Join(new[] { Loc.Get("SecretEnvelopeHelp"), StampCount() }, "\n"), true);
        }
    });
    /// <summary>
    /// The clue and hint buttons that are usable, in that order; missing or unusable ones are
    /// dropped.
    /// </summary>
    private List<Button> PopupButtons()
        => new[] { "clueBtn", "hintBtn" }.Select(name => _popup.Binding<Button>(name)).Where(Usable).Select(button => button!).ToList();
    private Button? SelectedButton()
    {
        var selected = EventSystem.current?.currentSelectedGameObject;
        // Null when nothing is selected or the selection is not one of the usable popup buttons.
        return selected ? PopupButtons().FirstOrDefault(button => button.gameObject.Pointer == selected!.Pointer) : null;
    }
    private string Label(string name) => _popup.Label(name);
    internal void CompletePendingRead()
    {
        // Returns early outside Guard, so frames without changes do no work.
        if (!_pending)
            return;

        Guard(() =>
        {
            _pending = false;
            // The request is consumed even when stopped or unfocused, so a missed read only
            // happens after a later change.
            if (_stopped || !Application.isFocused)
                return;

            // The popup takes precedence; otherwise the stamp help is spoken once per detail
            // panel, when the stamp becomes available.
            if (Ready(_popup) && _popupWritten == 0b11111)
                ReadPopup();
            else if (!_stampAnnounced && StampButton() is not null)
            {
                _stampAnnounced = true;
                _speech.Speak(Loc.Get("SecretStampHelp"), false);
            }

            _manual = false;
        });
    }
    private void ReadPopup()
    {
        var buttons = PopupButtons();
        if (buttons.Count == 0 || !EventSystem.current)
            return;

        var selected = SelectedButton();
        // With no usable button selected, the first one is selected programmatically, with
        // _selecting raised around the call.
        if (!selected)
        {
            selected = buttons[0];
            _selecting = true;
            try { selected.Select(); }
            finally { _selecting = false; }
        }

        var content = StoryText.Join(PopupTexts.Take(3).Select(Label), "\n");
        var choice = Label(selected!.Pointer == _popup!.Binding<Button>("clueBtn")?.Pointer ? "clueBtnText" : "hintBtnText");
        if (choice.Length == 0)
            choice = Loc.Get("MissingControlLabel");
        // A full read happens when the content changed or _selection was reset; otherwise only the
        // choice label is spoken, interrupting only for manual moves. Example: moving from clue to
        // hint with unchanged content speaks just the hint label.
        if (_content != content || _selection == 0)
        {
            _content = content;
            _selection = selected.GetInstanceID();
            _choice = choice;
            _speech.Speak(StoryText.Paragraphs(StoryText.Join(new[] { content, Loc.Get("SecretLinksHelp"), choice }, "\n")), false);
        }
        else if (_selection != selected.GetInstanceID() || _choice != choice)
        {
            _selection = selected.GetInstanceID();
            _choice = choice;
            _speech.Speak(choice, _manual);
        }

        Trace($"SECRET_LINKS_READ owner={_popup.GetInstanceID()} selected={_selection} length={content.Length}");
    }
    internal bool HasEnvelopeControl(BaseView view) => _title?.Pointer == view.Pointer && TitleReady && EnvelopeButton(view) is not null;
    internal bool HasStampControl(BaseView view) => _detail?.Pointer == view.Pointer && StampButton() is not null;
    internal bool OnShortcut(bool repeat, bool info, bool stop, bool activate)
    {
        var handled = false;
        Guard(() =>
        {
            if (!Application.isFocused || !(repeat || info || stop || activate))
                return;

            var popup = Ready(_popup);
            var detail = Ready(_detail);
            var title = TitleReady;
            // The popup accepts all four keys, the detail accepts info, activate and stop, and the
            // title accepts only info and activate; anything else stays unhandled for the caller.
            if (!popup && !(detail && (info || activate || stop)) && !(title && (info || activate)))
                return;

            handled = true;
            // Stop outranks activate, which outranks info, and repeat is the fallback.
            var key = stop ? KeyCode.F7 : activate ? KeyCode.F4 : info ? KeyCode.F6 : KeyCode.R;
            // The key is already reported as handled, so a reserved key is swallowed without
            // action.
            if (UiAccess.KeyReserved(key, key == KeyCode.R ? PopupInputs : null))
                return;

            if (stop)
            {
                Stop();
                return;
            }

            _stopped = false;
            if (popup)
            {
                // Activate has no action on the popup.
                if (activate)
                    return;

                if (_popupWritten != 0b11111)
                {
                    _speech.Speak(Loc.Get("SecretEntryUnavailable"), true);
                    return;
                }

                // Clearing _content and _selection forces ReadPopup's full-read branch, and the
                // pending read runs immediately.
                _speech.Stop();
                _content = string.Empty;
                _selection = 0;
                _pending = true;
                CompletePendingRead();
                return;
            }

            if (title)
            {
                var button = EnvelopeButton(_title!);
                if (!button)
                {
                    _speech.Speak(Loc.Get("SecretEntryUnavailable"), true);
                    return;
                }

                if (!activate)
                {
                    _speech.Speak(Loc.Get("SecretEnvelopeHelp"), true);
                    return;
                }

                Trace($"SECRET_ENVELOPE_CLICK owner={_title!.GetInstanceID()} button={button!.GetInstanceID()}");
                button.onClick.Invoke();
                return;
            }

            // Reaching here means the detail is ready, because the popup and title cases have
            // already returned.
            var stamp = StampButton();
            if (!stamp)
            {
                _speech.Speak(Loc.Get("SecretEntryUnavailable"), true);
                return;
            }

            _stampAnnounced = true;
            if (!activate)
            {
                _speech.Speak(StoryText.Join(new[] { Loc.Get("SecretStampHelp"), StampCount() }, "\n"), true);
                return;
            }

            Trace($"SECRET_STAMP_CLICK owner={_detail!.GetInstanceID()} button={stamp!.GetInstanceID()}");
            stamp.onClick.Invoke();
            // The count is spoken after the click only if the detail is still ready.
            if (DetailReady)
                _speech.Speak(StampCount(), true);
        });

        return handled;
    }
    /// <summary>
    /// The special stamp on a ready achievement detail. It stays unavailable unless the detail's
    /// asset bundles passed their check (VerifyStampAssets).
    /// </summary>
    private Button? StampButton()
    {
        if (_stampAssets != true || !DetailReady)
            return null;

        var button = _detail!.Binding<Button>("stampBtn");
        return Usable(button) ? button : null;
    }
    private string StampCount()
        => string.Format(Loc.Get("SecretStampCount"), (_detail!.Value("count") ?? throw new InvalidOperationException("Missing native stamp count")).Unbox<int>());
    private void VerifyStampAssets()
    {
        if (_stampAssets is not null)
            return;

        // Starts as true; the first missing file or hash mismatch sets false and stops the loop.
        _stampAssets = true;
        foreach (var (fileName, hash) in new[]
        {
            ("mainasset_assets_uiprefabs_menubutton_achievementdetailpanel.bundle", "1861B710FE4F908E8B7D7648E64124CB56DEBC705C0DC929D4024E48972A4261"),
            ("mainasset_collectionimage.bundle", "A7F2E22EA38A8E68BAF1393968051130CE057F103856D5C0DDECB525CFA796D7")
        })
        {
            var path = Path.Combine(BepInEx.Paths.GameRootPath, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset", fileName);
            if (!File.Exists(path))
            {
                _stampAssets = false;
                break;
            }

            using var stream = File.OpenRead(path);
            using var sha = SHA256.Create();
            // Convert.ToHexString yields uppercase hex, matching the expected digests' case.
            if (Convert.ToHexString(sha.ComputeHash(stream)) != hash)
            {
                _stampAssets = false;
                break;
            }
        }

        if (_stampAssets != true)
            _log("SECRET_STAMP_ASSET_MISMATCH; special stamp action unavailable");
    }
    internal void Stop()
    {
        // Cancels queued reads and current speech; _stopped keeps later pending reads silent.
        _stopped = true;
        _pending = _manual = false;
        _speech.Stop();
    }
    internal void OnFocusChanged(bool focused)
    {
        // Regaining focus requests a read; losing it drops the pending and manual state.
        if (focused)
            _pending = true;
        else
            _pending = _manual = false;
    }
    internal void Reset()
    {
        // Clears view references and read state but keeps _stampAssets, _traceCount and _failed.
        _title = _root = _list = _detail = _popup = null;
        _pending = _stopped = _stampAnnounced = _manual = _selecting = false;
        _popupWritten = _detailWritten = _selection = 0;
        _content = _choice = string.Empty;
    }
    private void Trace(string text)
    {
        // Only with diagnostics on, and then at most 96 lines per handler; the counter advances
        // only in that case.
        if (_diagnostics && _traceCount++ < 96)
            _log(text);
    }
    private void Guard(Action action)
    {
        // Once failed, every guarded call does nothing.
        if (_failed)
            return;
        try { action(); }
        catch (Exception error)
        {
            _failed = true;
            // Resetting first leaves no stale views behind; the failure is logged and spoken only
            // once, since later calls return early.
            Reset();
            _log($"SECRET_ENTRIES_DISABLED_AFTER_ERROR {error}");
            _speech.Speak(Loc.Get("SecretEntriesFailed"), false);
        }
    }
}
