/*
 * Tracks the game's title page, its system menu and any other menu pages, decides which visible
 * page owns the current selection, and speaks each selected button's label. Unity callbacks such
 * as OnEnabled, OnDisabled, OnAlphaChanged and OnSelectionChanged call SetOwner and
 * ScheduleInitial to queue a page. CompletePendingFocus then selects a default button on that page
 * and reads it. An epoch counter, bumped on every owner change or clear, makes queued focus
 * requests from an earlier owner lapse. A second, independent path reads a start-up progress bar
 * and, once per title, a first-run setup or an artwork description. Guard and PresentationGuard
 * each switch off their own path after the first exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.HiddenEntries;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.MainMenu;

internal sealed partial class MainMenuHandler
{
    private static readonly Regex RichTags = new(@"</?(?:b|i|u|s|color|size|font|mark|alpha|voffset|cspace|mspace|align|indent|line-indent|margin|width|noparse|link|style)(?:\s[^>]*|=[^>]*)?>", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Maps a title-page button binding to the binding of the text that names it; ReadSelection
    /// stops at the first entry whose button is the selected one.
    /// </summary>
    private static readonly Dictionary<string, string> TitleLabels = new(StringComparer.Ordinal)
    {
        ["startNewGameBtn"] = "StartGameBtnText",
        ["startGameBtn"] = "ContinueGameBtnText",
        ["continueBtn"] = "ContinueGameMenuText",
        ["selectChapterBtn"] = "ChapterSelectText",
        ["settingBtn"] = "SettingBtnTipText",
        ["quitBtn"] = "QuitBtnText",
        ["myCollectBtn"] = "MyCollectBtnText",
        ["loadBtn"] = "LoadGameBtnTipText",
        ["announcementBtn"] = "AnnouncementBtnTipText",
        ["userCenterBtn"] = "UserCenterBtnTipText"
    };
    /// <summary>
    /// The only system-menu bindings FindOwner checks, so a system-menu button not named here has
    /// no owner and is not read.
    /// </summary>
    private static readonly string[] SystemButtons = { "saveBtn", "loadBtn", "settingBtn", "mainPanelBtn", "quitBtn", "myCollectBtn", "chapterSelectBtn" };
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    /// <summary>
    /// Other menu pages keyed by instance id; while any of them is active in the hierarchy, Blocked
    /// is true and no reading happens.
    /// </summary>
    private readonly Dictionary<int, BaseView> _blockingPages = new();
    private readonly StartupProgressState _startupState = new();
    private BaseView _title;
    private BaseView _systemMenu;
    private CanvasGroup _titleGroup;
    private BaseView _owner;
    /// <summary>
    /// A page queued for initial focus, paired with the epoch at queue time; CompletePendingFocus
    /// drops it if the epoch has since moved on.
    /// </summary>
    private BaseView _pending;
    private long _pendingEpoch;
    private int _ownerId;
    /// <summary>
    /// Instance id of the last spoken selection, so the same button is not read twice unless
    /// repeated on request; 0 means none.
    /// </summary>
    private int _lastSelection;
    private long _epoch;
    private int _traceCount;
    /// <summary>
    /// Once set by Guard, every menu callback returns at once; no method here clears it.
    /// </summary>
    private bool _failed;
    private bool _hasMenuSpeech;
    /// <summary>
    /// True only during the programmatic Select in CompletePendingFocus, so a selection read
    /// triggered by that Select counts as automatic.
    /// </summary>
    private bool _automaticSelection;
    /// <summary>
    /// Set when a page with the SecretMessageLinkPop script closes; the next title focus goes to
    /// the envelope button, and the flag clears only after a successful Select.
    /// </summary>
    private bool _returnEnvelope;
    private bool _envelopeHelpRead;
    private ProgressBar _startupBar;
    private UpdateAssets _startupOwner;
    private bool _startupPending;
    private bool _startupSpeech;
    private bool _presentationFailed;
    private bool _artworkRead;
    private bool _introductionRead;
    private GameTitle _menuArt;
    private SpriteRenderer _menuShip;
    /// <summary>
    /// Null until the asset check runs, then caches its result so the file is hashed at most once
    /// until ResetPresentation.
    /// </summary>
    private bool? _menuArtVerified;

    internal MainMenuHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    internal void OnEnabled(BaseView page)
    {
        Guard(() =>
        {
            if (!IsMenu(page)) return;
            Trace($"MENU_ENABLED script={page.HotFixScriptName} owner={page.GetInstanceID()}");
            // With no blocking page still active, stale entries for destroyed or hidden pages are
            // dropped first.
            if (!Blocked) _blockingPages.Clear();
            if (IsSystem(page))
            {
                // The system menu drops every blocker, even active ones, and takes focus.
                _blockingPages.Clear();
                _systemMenu = page;
                ScheduleInitial(page);
            }
            else if (IsTitle(page))
            {
                RegisterMenuArtwork(page);
                _title = page;
                _titleGroup = Binding<CanvasGroup>(page, "mainGroup");
                var menu = Binding<GameObject>(page, "menuPanel");
                // The title queues focus here only while its menu panel is closed, no start-up bar
                // is tracked and its main group is not yet interactable; otherwise this call
                // returns early.
                if (menu != null && menu.activeInHierarchy) return;
                if (_startupBar || (_titleGroup != null && _titleGroup.interactable)) return;
                SetOwner(page);
                ScheduleInitial(page);
            }
            else
            {
                // Any other menu page counts as blocking until OnDisabled removes it.
                _blockingPages[page.GetInstanceID()] = page;
                Trace($"MENU_BLOCK script={page.HotFixScriptName} owner={page.GetInstanceID()}");
            }
        });
    }

    internal void OnStarted(BaseView page)
    {
        Guard(() =>
        {
            if (!IsMenu(page)) return;
            Trace($"MENU_STARTED script={page.HotFixScriptName} owner={page.GetInstanceID()}");
            // Start is handled exactly like enabling.
            OnEnabled(page);
        });
    }

    internal void OnDisabled(BaseView page)
    {
        Guard(() =>
        {
            if (!page) return;
            // Closing a blocker hands focus back once nothing else blocks, with the system menu
            // preferred over the title.
            if (_blockingPages.Remove(page.GetInstanceID()))
            {
                if (HasScript(page, "SecretMessageLinkPop")) _returnEnvelope = true;
                if (!Blocked && Visible(_systemMenu))
                {
                    SetOwner(_systemMenu);
                    ScheduleInitial(_systemMenu);
                }
                else if (!Blocked && Visible(_title))
                {
                    SetOwner(_title);
                    ScheduleInitial(_title);
                }
                return;
            }
            // The system menu is matched by native pointer, the title and owner by instance id.
            if (_systemMenu is not null && _systemMenu.Pointer == page.Pointer) _systemMenu = null;
            if (_title && page.GetInstanceID() == _title.GetInstanceID())
            {
                _title = null;
                _titleGroup = null;
            }
            if (page.GetInstanceID() == _ownerId) ClearSelection();
        });
    }

    internal void OnInteractableChanged(CanvasGroup group, bool value)
    {
        Guard(() =>
        {
            // Only the title's own main group matters, and only while nothing blocks.
            if (Blocked || !_title || !_titleGroup || !group || group.GetInstanceID() != _titleGroup.GetInstanceID()) return;
            Trace($"TITLE_READY owner={_title.GetInstanceID()} interactable={value}");
            // Becoming interactable makes the title visible to Visible, so focus is queued; losing
            // it clears focus only if the title was the owner.
            if (value)
            {
                SetOwner(_title);
                ScheduleInitial(_title);
            }
            else if (_ownerId == _title.GetInstanceID()) ClearSelection();
        });
    }

    internal void OnPositionChanged(Transform body)
    {
        Guard(() =>
        {
            // A move of the system menu's own transform can bring it to its original position,
            // which Visible requires for system pages.
            if (_systemMenu && body.Pointer == _systemMenu.transform.Pointer && Visible(_systemMenu) && !Blocked)
            {
                SetOwner(_systemMenu);
                ScheduleInitial(_systemMenu);
            }
        });
    }

    internal void OnAlphaChanged(CanvasGroup group, float value)
    {
        Guard(() =>
        {
            // The title needs its main group fully opaque, the system menu only a fade target
            // above zero alpha.
            if (value >= 1f && _title)
            {
                var mainGroup = _titleGroup;
                if (mainGroup is not null && mainGroup.Pointer == group.Pointer && Visible(_title) && !Blocked)
                {
                    SetOwner(_title);
                    ScheduleInitial(_title);
                }
            }
            if (value > 0f && _systemMenu)
            {
                var fade = Binding<CanvasGroup>(_systemMenu, "fadeInTweenTarget");
                if (fade is not null && fade.Pointer == group.Pointer && Visible(_systemMenu) && !Blocked)
                {
                    SetOwner(_systemMenu);
                    ScheduleInitial(_systemMenu);
                }
            }
        });
    }

    internal bool IsSystemActive => Visible(_systemMenu) && !Blocked;

    internal void OnSelectionChanged(EventSystem system)
    {
        Guard(() =>
        {
            // Events from an event system other than the current one are ignored.
            if (Blocked || !system || !EventSystem.current || system.GetInstanceID() != EventSystem.current.GetInstanceID()) return;
            var selected = system.currentSelectedGameObject;
            if (selected)
            {
                var page = FindOwner(selected);
                // A selection outside every visible known page clears ownership, which also stops
                // any menu speech.
                if (!Visible(page))
                {
                    ClearSelection();
                    return;
                }
                SetOwner(page);
                ReadSelection(selected, false, _automaticSelection);
                return;
            }
            // Nothing selected: forget the last read, stop our own speech, and re-queue the title
            // if its menu panel is open.
            _lastSelection = 0;
            if (_hasMenuSpeech) _speech.Stop();
            _hasMenuSpeech = false;
            if (Visible(_title) && TitleMenuOpen())
            {
                SetOwner(_title);
                ScheduleInitial(_title);
            }
        });
    }

    internal void CompletePendingFocus()
    {
        // Start-up progress queued by callbacks is read before any focus work.
        CompletePresentation();
        if (_pending is null) return;
        var page = _pending;
        var epoch = _pendingEpoch;
        // The request is consumed before Guard runs, so it is tried only once even if it fails or
        // finds nothing to select.
        _pending = null;
        Guard(() =>
        {
            if (Blocked || epoch != _epoch || !Visible(page) || !Application.isFocused) return;
            var system = EventSystem.current;
            if (!system) return;
            var current = system.currentSelectedGameObject;
            // An existing active selection is kept and read rather than replaced, except when
            // returning from the envelope pop-up.
            if (!_returnEnvelope && current && current.activeInHierarchy)
            {
                ReadSelection(current, false, true);
                ReadMenuIntroduction();
                return;
            }
            // Default button: title with its panel open gives continueBtn, closed gives
            // startNewGameBtn; the system menu gives saveBtn; any other page gives continueBtn.
            Button target = IsTitle(page) ? TitleMenuOpen() ? Binding<Button>(page, "continueBtn") : Binding<Button>(page, "startNewGameBtn") : IsSystem(page) ? UiAccess.Value(page, "saveBtn")?.TryCast<Button>() : Binding<Button>(page, "continueBtn");
            // If the title's choice is missing or inactive, startGameBtn is tried instead.
            if (IsTitle(page) && (target == null || !target.gameObject.activeInHierarchy)) target = Binding<Button>(page, "startGameBtn");
            if (_returnEnvelope && IsTitle(page)) target = HiddenEntriesHandler.EnvelopeButton(page) ?? target;
            // With no usable target the request simply lapses; nothing retries it.
            if (!target || !target.isActiveAndEnabled || !target.IsInteractable()) return;
            _returnEnvelope = false;
            _automaticSelection = true;
            // The finally block clears the automatic flag even if Select throws.
            try { target.Select(); }
            finally { _automaticSelection = false; }
            ReadMenuIntroduction();
            Trace($"MENU_INITIAL_FOCUS owner={page.GetInstanceID()} selection={target.gameObject.GetInstanceID()} menu_open={TitleMenuOpen()}");
        });
    }

    internal void OnShortcut(bool repeat, bool stop)
    {
        Guard(() =>
        {
            if (Blocked) return;
            var system = EventSystem.current;
            if (!system) return;
            var current = system.currentSelectedGameObject;
            // With a selection, its owning page must be visible; with none, the current owner must
            // be.
            if (!current ? !Visible(_owner) : !Visible(FindOwner(current))) return;
            if (stop)
            {
                // Stopping also cancels the artwork description for this title.
                _artworkRead = true;
                _speech.Stop();
                _hasMenuSpeech = false;
            }
            else if (repeat)
            {
                // A repeat with nothing selected speaks NoFocus, with true as the second argument.
                if (!current) _hasMenuSpeech = _speech.Speak(Loc.Get("NoFocus"), true);
                else ReadSelection(current, true, false);
            }
        });
    }

    internal void OnFocusChanged(bool focused)
    {
        Guard(() =>
        {
            // Losing focus pauses start-up reading, drops ownership and silences speech.
            if (!focused)
            {
                SuspendPresentation();
                ClearSelection();
                _speech.Stop();
                return;
            }
            ResumePresentation();
            if (Blocked) return;
            var system = EventSystem.current;
            // On regaining focus, an envelope return wins, then the existing selection, then the
            // title.
            if (_returnEnvelope && Visible(_title))
            {
                SetOwner(_title);
                ScheduleInitial(_title);
            }
            else if (system && system.currentSelectedGameObject) ReadSelection(system.currentSelectedGameObject, false, true);
            else if (Visible(_title))
            {
                SetOwner(_title);
                ScheduleInitial(_title);
            }
        });
    }

    private void ReadSelection(GameObject selected, bool repeat, bool automatic)
    {
        if (Blocked || !selected || !selected.activeInHierarchy || !Application.isFocused) return;
        var system = EventSystem.current;
        // The button must still be the event system's current selection, so late calls for an old
        // selection do nothing.
        if (!system || !system.currentSelectedGameObject || system.currentSelectedGameObject.GetInstanceID() != selected.GetInstanceID()) return;
        var page = FindOwner(selected);
        if (!Visible(page)) return;
        var button = selected.GetComponent<Button>();
        // Only objects with an enabled Button are read.
        if (!button || !button.enabled) return;
        SetOwner(page);
        var selection = selected.GetInstanceID();
        // The owner is set before this check because SetOwner zeroes _lastSelection on a page
        // change, so a first selection on a new page is always read.
        if (!repeat && selection == _lastSelection) return;
        _lastSelection = selection;

        // Label sources in order: the envelope name and title text binding, then visible child
        // texts, then the age picture name, and finally MissingLabel.
        var parts = new List<string>();
        if (IsTitle(page))
        {
            if (HiddenEntriesHandler.EnvelopeButton(page) is { } envelope && envelope.Pointer == button.Pointer) parts.Add(Loc.Get("SecretEnvelope"));
            foreach (var pair in TitleLabels)
            {
                var candidate = Binding<Button>(page, pair.Key);
                if (candidate && candidate.GetInstanceID() == button.GetInstanceID())
                {
                    AddLabel(parts, Binding<TMP_Text>(page, pair.Value));
                    break;
                }
            }
        }
        if (parts.Count == 0)
        {
            var texts = selected.GetComponentsInChildren<TextMeshProUGUI>(false);
            for (var index = 0; index < texts.Length; index++)
            {
                var text = texts[index];
                if (text && text.enabled && text.gameObject.activeInHierarchy) AddLabel(parts, text);
            }
        }
        if (parts.Count == 0 && IsTitle(page))
        {
            var image = AgePictureLabel(page, button);
            if (image.Length > 0) parts.Add(image);
        }
        var label = parts.Count > 0 ? string.Join(" ", parts) : Loc.Get("MissingLabel");
        // A button that cannot be pressed still gets read, with Unavailable appended after a
        // full-width comma.
        if (!button.IsInteractable()) label += "，" + Loc.Get("Unavailable");
        // The envelope help is added once, on a title read while its menu panel is closed and
        // input is accepted.
        if (!_envelopeHelpRead && IsTitle(page) && !TitleMenuOpen() && HiddenEntriesHandler.EnvelopeButton(page) is not null && UiAccess.HasInput(page))
        {
            _envelopeHelpRead = true;
            label += "。" + Loc.Get("SecretEnvelopeHelp");
        }
        Trace($"MENU_FOCUS script={page.HotFixScriptName} owner={_ownerId} epoch={_epoch} selection={selection} repeat={repeat} automatic={automatic} label_length={label.Length}");
        // User-driven reads pass true as the second argument, automatic ones false; the result
        // records whether menu speech is pending.
        _hasMenuSpeech = _speech.Speak(label, !automatic);
        ReadMenuIntroduction();
    }

    /// <summary>
    /// A title button without any text of its own shows only a picture, the age rating mark; it is
    /// named while that picture is drawn.
    /// </summary>
    private static string AgePictureLabel(BaseView page, Button button)
    {
        var pictures = button.GetComponentsInChildren<Image>(false);
        // The button must lie under the page and have at least one active image with a sprite and
        // nonzero alpha.
        return button.transform.IsChildOf(page.transform) && pictures.Any(picture => picture && picture.isActiveAndEnabled && picture.sprite && picture.color.a > 0f)
            ? Loc.Get("AgePicture") : string.Empty;
    }

    private static void AddLabel(List<string> parts, TMP_Text text)
    {
        if (!text) return;
        // Text is cleaned first; blank results and exact duplicates are skipped, so two child
        // texts both reading Start add Start once.
        var value = StoryText.Clean(text.text);
        if (!string.IsNullOrWhiteSpace(value) && !parts.Contains(value, StringComparer.Ordinal)) parts.Add(value);
    }

    private static BaseView FindOwner(GameObject selected)
    {
        var target = selected.GetComponent<Button>();
        if (!target) return null;
        // Walks up from the selection, skipping non-menu objects; the first menu page found
        // decides, and if it does not bind this button the search ends with null.
        for (var current = selected.transform; current; current = current.parent)
        {
            var page = current.GetComponent<BaseView>();
            if (!IsMenu(page)) continue;
            if (IsSystem(page))
            {
                foreach (var name in SystemButtons)
                {
                    var button = UiAccess.Value(page, name)?.TryCast<Button>();
                    if (button && button.Pointer == target.Pointer) return page;
                }
                return null;
            }
            var variables = page.customVariables;
            if (variables == null) return null;
            for (var index = 0; index < variables.Count; index++)
            {
                var variable = variables[index];
                var button = variable.isUnityObj ? variable.unityObject?.TryCast<Button>() : null;
                if (button && button.GetInstanceID() == target.GetInstanceID()) return page;
            }
            return null;
        }
        return null;
    }

    /// <summary>
    /// Returns the first Unity-object binding with exactly this name; a binding of another type
    /// yields null through TryCast.
    /// </summary>
    private static T Binding<T>(BaseView page, string name) where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        var variables = page.customVariables;
        if (variables == null) return null;
        for (var index = 0; index < variables.Count; index++)
        {
            var variable = variables[index];
            if (variable.isUnityObj && string.Equals(variable.name, name, StringComparison.Ordinal)) return variable.unityObject?.TryCast<T>();
        }
        return null;
    }

    private bool TitleMenuOpen()
    {
        if (_title)
        {
            var menu = Binding<GameObject>(_title, "menuPanel");
            // Checks both the null reference and the destroyed state; without a title or panel
            // binding the menu counts as closed.
            if (menu != null && menu) return menu.activeInHierarchy;
        }
        return false;
    }

    /// <summary>
    /// Accepts the script name bare or with the HotFix_Project. prefix.
    /// </summary>
    private static bool HasScript(BaseView page, string name) => page != null && page && (string.Equals(page.HotFixScriptName, name, StringComparison.Ordinal) || string.Equals(page.HotFixScriptName, "HotFix_Project." + name, StringComparison.Ordinal));
    private static bool IsTitle(BaseView page) => HasScript(page, "EnterMainPage_Temporary");
    private static bool IsSystem(BaseView page) => HasScript(page, "MenuPanel");
    private static bool IsMenu(BaseView page) => IsTitle(page) || IsSystem(page) || HasScript(page, "MainPageMenuPanelCtrl");
    /// <summary>
    /// A page must be active and have nonzero scale on both axes; a title also needs an
    /// interactable main group.
    /// </summary>
    private static bool Visible(BaseView page)
    {
        if (page && page.gameObject.activeInHierarchy && page.transform.lossyScale.x != 0f && page.transform.lossyScale.y != 0f && (!IsTitle(page) || (Binding<CanvasGroup>(page, "mainGroup") is CanvasGroup group && group && group.interactable)))
        {
            if (!IsSystem(page)) return true;
            // A system page must also be at its original position with its fade target above zero
            // alpha and shown; otherwise it is not visible.
            if (UiAccess.AtOriginalPosition(page, page.transform, "originalPosition") && Binding<CanvasGroup>(page, "fadeInTweenTarget") is CanvasGroup fade && fade && fade.alpha > 0f) return UiAccess.Shown(fade.transform);
        }
        return false;
    }

    private void SetOwner(BaseView page)
    {
        // Re-setting the same owner is a no-op, so the epoch and last selection survive repeated
        // callbacks from one page.
        if (_ownerId == page.GetInstanceID()) return;
        _owner = page;
        _ownerId = page.GetInstanceID();
        _lastSelection = 0;
        _epoch++;
    }

    /// <summary>
    /// Only one request is held, so a later call replaces an earlier one; the epoch captured is the
    /// one current after any SetOwner just before.
    /// </summary>
    private void ScheduleInitial(BaseView page)
    {
        _pending = page;
        _pendingEpoch = _epoch;
    }

    private void ClearSelection()
    {
        // The epoch bump also invalidates any copy of the pending request already taken by
        // CompletePendingFocus.
        _pending = _owner = null;
        _ownerId = _lastSelection = 0;
        if (_hasMenuSpeech) _speech.Stop();
        _hasMenuSpeech = false;
        _epoch++;
    }

    /// <summary>
    /// Hidden or destroyed blockers stay in the dictionary but no longer block.
    /// </summary>
    private bool Blocked => _blockingPages.Values.Any(page => page && page.gameObject.activeInHierarchy);

    /// <summary>
    /// Leaves _failed and _presentationFailed as they are; _introductionRead is reset only when a
    /// new title is registered.
    /// </summary>
    internal void Reset()
    {
        ResetPresentation();
        ClearSelection();
        _title = _systemMenu = null;
        _titleGroup = null;
        _blockingPages.Clear();
        _returnEnvelope = _envelopeHelpRead = false;
    }

    private void Trace(string message)
    {
        // Diagnostics stop after 96 messages.
        if (_diagnostics && _traceCount++ < 96) _log(message);
    }

    /// <summary>
    /// The first exception resets all state, logs it, speaks ModuleFailed and switches menu
    /// handling off.
    /// </summary>
    private void Guard(Action action)
    {
        if (_failed) return;
        try { action(); }
        catch (Exception problem)
        {
            _failed = true;
            Reset();
            _log("MENU_DISABLED_AFTER_ERROR " + problem);
            _speech.Speak(Loc.Get("ModuleFailed"), false);
        }
    }

    /// <summary>
    /// True only for a focused, unblocked, visible title at full alpha with its panel closed and
    /// input accepted; the introduction, artwork and post-start-up focus all wait on this.
    /// </summary>
    internal bool IsMainPresentationReady => Application.isFocused && !Blocked && Visible(_title) && _titleGroup is { alpha: >= 1f } && !TitleMenuOpen() && UiAccess.HasInput(_title);
    internal void OnPresentationText(TMP_Text text) => PresentationGuard(() =>
    {
        // Any text change can discover the bar; a change in the tracked bar's tip text is read at
        // once.
        if (!_startupBar && text) AttachStartup(text);
        if (_startupBar && text && _startupBar.tipText && text.GetInstanceID() == _startupBar.tipText.GetInstanceID()) ReadStartup(false);
    });
    internal void OnPresentationActive(GameObject target, bool active) => PresentationGuard(() =>
    {
        if (!target || !_startupBar) return;
        if (_startupBar.transform.IsChildOf(target.transform) || target.transform.IsChildOf(_startupBar.transform))
        {
            // Deactivating the bar or one of its ancestors ends start-up tracking and queues title
            // focus when the title is ready.
            if (!active && (_startupBar.transform.IsChildOf(target.transform) || target.Pointer == _startupBar.gameObject.Pointer))
            {
                StopStartup();
                if (!IsMainPresentationReady)
                {
                    return;
                }
                ScheduleInitial(_title);
                return;
            }
            // Any other activation change around the bar queues a read for the next
            // CompletePresentation.
            _startupPending = true;
        }
    });

    /// <summary>
    /// The start-up bar is found from a text inside it: the nearest progress bar above the text,
    /// owned by the nearest asset updater above that bar, both shown. Finding it queues a read.
    /// </summary>
    private void AttachStartup(TMP_Text text)
    {
        var bar = PresentationAncestor<ProgressBar>(text);
        var owner = bar ? PresentationAncestor<UpdateAssets>(bar) : null;
        // The updater must reference this very bar, and the bar must be enabled and shown.
        if (!owner || owner.progressBar?.Pointer != bar.Pointer || !bar.isActiveAndEnabled || !UiAccess.Shown(bar.transform)) return;
        _startupBar = bar;
        _startupOwner = owner;
        _startupState.Reset();
        _startupPending = true;
    }

    /// <summary>
    /// An active alert panel or Wi-Fi alert panel on the updater suppresses start-up reading.
    /// </summary>
    private bool StartupVisible => _startupBar && _startupOwner && Application.isFocused && _startupBar.isActiveAndEnabled && _startupOwner.isActiveAndEnabled && _startupOwner.progressBar?.Pointer == _startupBar.Pointer && UiAccess.Shown(_startupBar.transform) && (!_startupOwner.alertPanel || !_startupOwner.alertPanel.activeInHierarchy) && (!_startupOwner.alertWifiPanel || !_startupOwner.alertWifiPanel.activeInHierarchy);

    private void CompletePresentation() => PresentationGuard(() =>
    {
        if (!_startupPending) return;
        _startupPending = false;
        ReadStartup(false);
    });

    private void ReadStartup(bool manual)
    {
        if (!StartupVisible) return;
        var tip = _startupBar.tipText;
        if (!tip || !tip.isActiveAndEnabled || tip.alpha <= 0f || tip.color.a <= 0f || !UiAccess.Shown(tip.transform)) return;
        var stage = StoryText.Clean(_startupBar.tipTextContent);
        var visibleStage = StoryText.Clean(tip.text);
        // The drawn tip must begin with the bar's stored stage text: stored Loading with drawn
        // Loading... passes, drawn Load does not.
        if (stage.Length == 0 || !visibleStage.StartsWith(stage, StringComparison.Ordinal)) return;
        var percent = "";
        var progress = _startupBar.progressText;
        // The percent is included only when the drawn progress text equals the bar's stored
        // content and is shown.
        if (progress && progress.isActiveAndEnabled && progress.alpha > 0f && progress.color.a > 0f && UiAccess.Shown(progress.transform) && progress.text == _startupBar.progressTextContent) percent = StoryText.Clean(progress.text);
        if (!_startupState.Accept(stage, percent, manual)) return;
        // The OR keeps the flag set once any progress was spoken, so later stops still silence it.
        _startupSpeech = _speech.SpeakProgress(StoryText.Join(new[] { visibleStage, percent }, "\n"), manual) || _startupSpeech;
        Trace($"STARTUP_PROGRESS owner={_startupOwner.GetInstanceID()} stage_length={stage.Length} percent={percent} manual={manual}");
    }

    internal bool OnStartupHotkey(bool repeat, bool stop)
    {
        var handled = false;
        // The result tells the caller whether the start-up bar took the key.
        PresentationGuard(() => handled = OnStartupShortcut(repeat, stop));
        return handled;
    }

    private bool OnStartupShortcut(bool repeat, bool stop)
    {
        // Only repeat or stop, and only while the bar is visible, are taken.
        if (!StartupVisible || !repeat && !stop) return false;
        // Stop is checked against F7 and repeat against F6; a reserved key is reported as taken
        // without acting.
        if (UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.F6, null)) return true;
        if (stop)
        {
            _startupState.Stop();
            _startupPending = false;
            if (_startupSpeech) _speech.Stop();
            _startupSpeech = false;
        }
        else ReadStartup(true);
        return true;
    }
    private void RegisterMenuArtwork(BaseView page) => PresentationGuard(() =>
    {
        // Re-enabling the same title keeps its artwork and introduction state, so they are not
        // read again.
        if (_title is not null && page.Pointer == _title.Pointer) return;
        _menuArt = null;
        _menuShip = null;
        _artworkRead = _introductionRead = false;
        // At most 32 scene roots and 64 renderers per artwork are searched; the first artwork
        // holding a ship04_1 sprite wins.
        foreach (var root in page.gameObject.scene.GetRootGameObjects().Take(32))
        {
            var art = root.GetComponentInChildren<GameTitle>(true);
            if (!art || !art.shipMoveForward) continue;
            var ship = art.shipMoveForward.GetComponentsInChildren<SpriteRenderer>(true).Take(64).FirstOrDefault(renderer => renderer && renderer.sprite && renderer.sprite.name == "ship04_1");
            if (!ship) continue;
            _menuArt = art;
            _menuShip = ship;
            break;
        }
    });

    /// <summary>
    /// Runs once per registered title, after a focus on it has been read: the first-launch setup
    /// opens when it is due, otherwise the title artwork is described. While the setup is open the
    /// introduction waits, so it follows once focus is back on the title.
    /// </summary>
    private void ReadMenuIntroduction() => PresentationGuard(() =>
    {
        if (_introductionRead || !IsMainPresentationReady) return;
        // When the first-run setup opens, the introduction stays unread and is tried again on a
        // later read.
        if (Plugin.Instance?.Panel?.TryOpenFirstRun() == true) return;
        _introductionRead = true;
        ReadMenuArtwork();
    });

    private void ReadMenuArtwork() => PresentationGuard(() =>
    {
        if (_artworkRead || !IsMainPresentationReady || !_menuArt || !_menuShip || !_menuArt.isActiveAndEnabled || !_menuShip.enabled || !_menuShip.gameObject.activeInHierarchy || !_menuShip.isVisible || _menuShip.color.a <= 0f) return;
        if (!_menuShip.sprite || _menuShip.sprite.name != "ship04_1") return;
        // The shared assets file under the game root is hashed once and compared with a fixed
        // digest; a missing file counts as a mismatch.
        if (_menuArtVerified == null)
        {
            var assets = Path.Combine(Paths.GameRootPath, "shanhelvtan_Data/sharedassets0.assets");
            _menuArtVerified = File.Exists(assets) && Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(assets))) == "7CD37DE0F2D15EBB1143AB8B2C99FE1D9F71F6EF2593CF477E4A6851D15585E0";
        }
        if (_menuArtVerified.Value != true) return;
        _artworkRead = true;
        _hasMenuSpeech = _speech.Speak(Loc.Get("MainMenuArtworkDescription"), false) || _hasMenuSpeech;
        Trace($"MENU_ARTWORK owner={_menuArt.GetInstanceID()}");
    });

    private void SuspendPresentation()
    {
        _startupPending = false;
        if (_startupSpeech) _speech.Stop();
        _startupSpeech = false;
    }
    private void ResumePresentation()
    {
        // A read is queued only if a bar is still tracked.
        if (_startupBar) _startupPending = true;
    }
    private void StopStartup()
    {
        SuspendPresentation();
        _startupBar = null;
        _startupOwner = null;
        _startupState.Reset();
    }
    /// <summary>
    /// Clearing the verification cache makes the next artwork check hash the file again.
    /// </summary>
    private void ResetPresentation()
    {
        StopStartup();
        _menuArt = null;
        _menuShip = null;
        _artworkRead = false;
        _menuArtVerified = null;
    }
    private static T PresentationAncestor<T>(Component component) where T : Component
    {
        // Starts at the component's own object, so a match there is returned.
        for (var current = component.transform; current; current = current.parent)
        {
            var element = current.GetComponent<T>();
            if (element) return element;
        }
        return null;
    }

    /// <summary>
    /// A separate failure flag: after an error only start-up and artwork reading stop, menu reading
    /// goes on, and nothing is spoken.
    /// </summary>
    private void PresentationGuard(Action action)
    {
        if (_presentationFailed) return;
        try { action(); }
        catch (Exception problem)
        {
            _presentationFailed = true;
            ResetPresentation();
            _log("MENU_PRESENTATION_DISABLED_AFTER_ERROR " + problem);
        }
    }
}
