/*
 * Reads the game's submit page aloud for a screen reader user. UI callbacks for enable, start,
 * disable, text, visibility, alpha, selection and focus changes mostly set a pending flag.
 * CompletePendingRead, called from outside, then runs a single read. Read gathers the panel title,
 * the page label, the selected evidence or character item and help lines, and Announce compares
 * them with the last spoken snapshot to choose full, detailed or brief speech. All state belongs
 * to one SubmitPanel owner; Reset clears it and bumps a generation counter, and Guard wraps every
 * entry point, shutting the handler down for good after the first exception.
 */
using BasicFunction;
using HotFix_Project;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.Character;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Submission
{
    internal sealed partial class SubmitHandler
    {
        /// <summary>
        /// Game input names given to UiAccess.KeyReserved with the shortcut key; when the key is
        /// reserved the shortcut is consumed without acting.
        /// </summary>
        private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
        {
            "Up", "Down", "Left", "Right", "Cancel", "ProofTabNext", "View_Item", "Submit_Item"
        };
        private readonly TolkSpeech _speech;
        private readonly Action<string> _log;
        private readonly bool _diagnostics;
        /// <summary>
        /// _owner is the SubmitPanel every read is tied to; _page is the evidence or character list
        /// under it, which Prepare may look up again.
        /// </summary>
        private BaseView? _owner, _page;
        private VirtualControllerManager? _controller;
        /// <summary>
        /// The converted delegate is kept so Reset can remove this same instance from the
        /// controller event.
        /// </summary>
        private Il2CppSystem.Action<string>? _keep;
        /// <summary>
        /// Record of the last announcement, used by Announce to skip, shorten or expand the next
        /// one.
        /// </summary>
        private string _header = string.Empty, _key = string.Empty, _snapshot = string.Empty, _details = string.Empty;
        private nint _lastButton;
        /// <summary>
        /// Incremented by every Reset and used as the first part of item keys, so an item in a
        /// newly opened panel never matches one from before.
        /// </summary>
        private long _generation;
        private int _traceCount;
        /// <summary>
        /// _initial marks the first read after the panel opens, _restore a read after an overlay or
        /// focus return, _manual a read caused by navigation or a shortcut, _repeat an explicit
        /// repeat request, _stopped silence after the stop key, _hasSpeech that Suspend has
        /// something to stop, _failed that Guard caught an error.
        /// </summary>
        private bool _pending, _initial, _restore, _manual, _repeat, _stopped, _hasSpeech, _failed;

        internal SubmitHandler(TolkSpeech speech, Action<string> log, bool diagnostics) { _speech = speech; _log = log; _diagnostics = diagnostics; }
        internal bool IsActive => UiAccess.Active(_owner);
        private bool IsEvidence => _page && UiAccess.Script(_page!) == "SubmitEvidencePanel";
        /// <summary>
        /// Only sets a flag, so many change events in one frame collapse into one read when
        /// CompletePendingRead runs.
        /// </summary>
        private void Schedule() => _pending = true;

        internal void OnEnabled(BaseView view)
        {
            Guard(() =>
            {
                switch (UiAccess.Script(view))
                {
                    case "SubmitPanel":
                        // Reset first, so a previous owner's state and controller subscription are
                        // dropped before the new session starts.
                        Reset();
                        _owner = view;
                        _initial = true;
                        ObserveInput();
                        Schedule();
                        Trace($"SUBMIT_ENABLED owner={view.GetInstanceID()} generation={_generation}");
                        break;
                    case "SubmitEvidencePanel":
                    case "SubmitCharacterPanel":
                        // A list can be enabled before its owner is known; the owner is then found
                        // by walking up to a SubmitPanel parent.
                        if (!_owner)
                        {
                            _owner = UiAccess.Parent(view, "SubmitPanel");
                        }

                        if (IsActive)
                        {
                            _page = view;
                            ObserveInput();
                            Schedule();
                        }
                        break;
                    // Overlay pages silence current speech; _restore lets the next read fall back
                    // to the last clicked item when the selection is not on an item.
                    case "SettingPage" or "ExhibitDetailPanel" or "SaveOrLoadGamePage" or "NormalPop" or "ContinuePage":
                        if (IsActive)
                        {
                            Suspend();
                            _restore = true;
                        }
                        break;
                }
            });
        }

        private void ObserveInput()
        {
            // Subscribes once per session; later enables of the lists reuse the existing
            // subscription.
            if (_controller is not null)
            {
                return;
            }

            // A missing controller throws, and Guard then disables the handler.
            _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing submit input controller");
            _keep = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(OnNativeBrowse));
            _controller.EventCommonOperate += _keep;
        }

        internal void OnStarted(BaseView view)
        {
            Guard(() =>
            {
                if (UiAccess.Script(view) is "SubmitPanel" or "SubmitEvidencePanel" or "SubmitCharacterPanel")
                {
                    Schedule();
                }
            });
        }

        internal void OnDisabled(BaseView view)
        {
            Guard(() =>
            {
                BaseView? owner = _owner;
                // Disabling the owner ends the session, and the page and detail checks below are
                // skipped.
                if (owner is not null && owner.Pointer == view.Pointer)
                {
                    Suspend();
                    Reset();
                    return;
                }

                BaseView? page = _page;
                if (page is not null && page.Pointer == view.Pointer)
                {
                    _page = null;
                    // Clearing the read record makes the next list, for example after switching
                    // between evidence and characters, speak in full.
                    ClearRead();
                    Schedule();
                }
                if (UiAccess.Script(view) == "ExhibitDetailPanel")
                {
                    OnModalClosed();
                }
            });
        }

        internal void OnModalClosed()
        {
            Guard(() =>
            {
                if (IsActive)
                {
                    _restore = true;
                    _stopped = false;
                    // An empty snapshot forces Announce into a full read; clearing _stopped lets a
                    // silenced page speak again.
                    _snapshot = string.Empty;
                    Schedule();
                }
            });
        }

        internal void OnTextChanged(TMP_Text text)
        {
            Guard(() => { if (IsActive && text && text.transform.IsChildOf(_owner!.transform)) Schedule(); });
        }

        internal void OnActiveChanged(GameObject target)
        {
            // Matches both changes inside the panel and changes to an ancestor that hides or shows
            // the whole panel.
            Guard(() => { if (IsActive && target && (target.transform.IsChildOf(_owner!.transform) || _owner!.transform.IsChildOf(target.transform))) Schedule(); });
        }

        internal void OnAlphaChanged(CanvasGroup group, float value)
        {
            // Schedules only when the incoming value differs from the group's current alpha.
            Guard(() => { if (IsActive && group.alpha != value) Schedule(); });
        }

        internal void OnSelectionChanged(UnityEngine.EventSystems.EventSystem system)
        {
            Guard(() => { if (IsActive) Schedule(); });
        }

        private void OnNativeBrowse(string input)
        {
            Guard(() =>
            {
                // Only arrow moves trigger a read, and only while the window has focus and the
                // list takes the game's input.
                if (input is not ("Up" or "Down" or "Left" or "Right")
                    || !Application.isFocused || !Prepare(true))
                {
                    return;
                }
                // Navigation marks the read as manual and lifts a stop, so moving after the stop
                // key speaks again.
                _manual = true;
                _repeat = false;
                _stopped = false;
                Schedule();
            });
        }

        /// <summary>
        /// Whether the submit page can be read: the owner is active and a submit list under it is
        /// shown (a list that went away is looked up again among the owner's views). With input,
        /// the list must also take the game's input, which it gives up while a detail page is open.
        /// </summary>
        private bool Prepare(bool input)
        {
            if (!IsActive) return false;
            // Looks the list up again when it became inactive or was moved out from under the
            // owner; the first active evidence or character panel wins.
            if (!UiAccess.Active(_page) || !_page!.transform.IsChildOf(_owner!.transform))
            {
                _page = null;
                foreach (BaseView view in _owner!.GetComponentsInChildren<BaseView>(false))
                    if (UiAccess.Script(view) is "SubmitEvidencePanel" or "SubmitCharacterPanel") { _page = view; break; }
                if (!_page) return false;
            }
            return UiAccess.Shown(_page!.transform) && (!input || UiAccess.HasInput(_page));
        }

        /// <summary>
        /// The item the selection is on: an evidence or character item of the current list whose
        /// button is the selected object and whose model the list still holds; null otherwise.
        /// </summary>
        private BaseView? CurrentItem(GameObject? selected)
        {
            if (!selected || !_page) return null;
            BaseView? item = UiAccess.Parent(selected!.transform, IsEvidence ? "EvidenceItem" : "CharacterItem");
            if (!item || !UiAccess.Active(item) || !item!.transform.IsChildOf(_page!.transform)) return null;
            // The item's own button must be the selected object, so a selection on another child
            // of the item does not count.
            if (UiAccess.Binding<Button>(item, IsEvidence ? "evidenceItemBtn" : "characterBtn")?.gameObject.Pointer != selected.Pointer) return null;
            // An item view whose model is no longer in the list's items is rejected.
            foreach (Il2CppSystem.Object model in UiAccess.Members(UiAccess.Value(_page, "items")))
                if (model.Pointer == item.viewModel?.Pointer) return item;
            return null;
        }

        /// <summary>
        /// True only for an evidence list whose last clicked item is a current item and whose
        /// selected exhibit data is the same object the detail panel shows.
        /// </summary>
        internal bool OwnsDetail(BaseView detail)
        {
            bool result = false;
            Guard(() =>
            {
                if (!UiAccess.Active(detail) || !Prepare(false) || !IsEvidence)
                {
                    return;
                }
                BaseView? item = UiAccess.ModelView(UiAccess.Value(_page!, "lastClickedItem"), true);
                Button? button = item ? UiAccess.Binding<Button>(item!, "evidenceItemBtn") : null;
                if (button && CurrentItem(button!.gameObject) is not null)
                {
                    Il2CppSystem.Object? current = UiAccess.StaticValue("HotFix_Project.ExhibitDetailPanel", "<Curdata>k__BackingField");
                    Il2CppSystem.Object? selected = UiAccess.Value(_page!, "selectedExhibitData");
                    result = current?.Pointer == selected?.Pointer;
                }
            });
            return result;
        }

        internal void CompletePendingRead()
        {
            if (!_pending) return;
            // The flag is cleared before reading, and _manual and _repeat are reset after every
            // attempt, so they only ever apply to the read they triggered.
            Guard(() => { _pending = false; if (Application.isFocused && !_stopped && Prepare(true)) Read(); _manual = _repeat = false; });
        }

        private void Read()
        {
            string buttonText = Label(_owner!, IsEvidence ? "exhibitBtnText" : "characterBtnText");
            // Summary is the title plus the localized page line; a hidden page button label is
            // replaced by a placeholder.
            string summary = StoryText.Join(new[] { Label(_owner!, "titleText"), string.Format(Loc.Culture, Loc.Get("SubmitPage"), buttonText.Length > 0 ? buttonText : Loc.Get("MissingControlLabel")) }, "\n");
            if (UiAccess.Members(UiAccess.Value(_page!, "items")).Count == 0)
            {
                // An empty evidence list is announced only once the page reports its empty state
                // and a zero count; otherwise nothing is spoken until another event schedules a
                // read.
                if (IsEvidence && (!(UiAccess.Value(_page!, "isEmptyUI") ?? throw new InvalidOperationException("Missing submit empty state")).Unbox<bool>() || (UiAccess.Value(_page!, "exhibitDataCount") ?? throw new InvalidOperationException("Missing submit item count")).Unbox<int>() != 0))
                {
                    return;
                }

                string empty = IsEvidence ? Label(_page!, "emptyText") : Loc.Get("NoKnownCharacters");
                if (empty.Length == 0) empty = Loc.Get("MissingSubmitText");
                // Every empty state shares the key "empty", so it is treated as the same item by
                // Announce.
                Announce(summary, "empty", empty, empty, string.Empty, string.Empty);
                _initial = _restore = false;
                return;
            }

            BaseView? item = CurrentItem(UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject);
            // When the selection is not on an item during the first read, a restore or a repeat,
            // the last clicked item's button is used if it is active and interactable.
            if (item is null && (_initial || _restore || _repeat))
            {
                BaseView? last = UiAccess.ModelView(UiAccess.Value(_page!, "lastClickedItem"), true);
                Button? previous = last ? UiAccess.Binding<Button>(last!, IsEvidence ? "evidenceItemBtn" : "characterBtn") : null;
                if (previous && previous!.isActiveAndEnabled && previous.IsInteractable())
                {
                    BaseView? candidate = CurrentItem(previous.gameObject);
                    if (candidate is not null)
                    {
                        // Selection is moved only on first read or restore; a repeat reads the
                        // item without moving focus.
                        if (_initial || _restore)
                        {
                            previous.Select();
                        }
                        item = candidate;
                    }
                }
            }
            if (item is null)
            {
                // A repeat with no item still gets a spoken reply.
                if (_repeat)
                {
                    Speak(Loc.Get("MissingSubmitText"), false);
                }
                return;
            }
            _initial = _restore = false;
            Il2CppSystem.Object data = UiAccess.Value(item, "data")!;
            // Key combines generation, view instance and data object, so the same view showing
            // different data counts as a new item.
            string itemKey = $"{_generation}:{item.GetInstanceID()}:{data.Pointer}";
            string name = Label(_page!, IsEvidence ? "selectedExhibitNameText" : "nameContent");
            if (name.Length == 0) name = Loc.Get("MissingControlLabel");
            string brief = IsEvidence ? StoryText.Paragraphs(StoryText.Join(new[] { name, Label(_page!, "selectedExhibitDscText") }, "\n")) : CharacterText.Details(Label(_page!, "nameLabel"), name, Label(_page!, "professionLabel"), Label(_page!, "professionContent"), Label(_page!, "ageLabel"), Label(_page!, "ageContent"), Label(_page!, "introductionContent"));
            // Action labels come from the plugin's native hints and are spoken only on repeat;
            // help gains extra lines when a detail button exists and when the owner allows
            // switching pages.
            string evidenceAction = IsEvidence ? ActionLabel("viewDetailBtn") : string.Empty;
            string actions = StoryText.Join(new[] { ActionLabel("submitBtn"), evidenceAction }, "\n");
            string help = Loc.Get("SubmitHelp");
            if (evidenceAction.Length > 0) help = StoryText.Join(new[] { help, Loc.Get("SubmitDetailHelp") }, "\n");
            if ((UiAccess.Value(_owner!, "switchPage") ?? throw new InvalidOperationException("Missing submit switch permission")).Unbox<bool>()) help = StoryText.Join(new[] { help, Loc.Get("SubmitSwitchHelp") }, "\n");
            _lastButton = UiAccess.Binding<Button>(item, IsEvidence ? "evidenceItemBtn" : "characterBtn")!.gameObject.Pointer;
            Announce(summary, itemKey, name, brief, _repeat ? actions : string.Empty, help);
        }

        private string ActionLabel(string buttonField)
        {
            return Plugin.Instance?.NativeHints?.ButtonAction(_page!, buttonField) ?? string.Empty;
        }

        /// <summary>
        /// Example: first read after opening speaks header, details and help; moving to a new key
        /// speaks only the brief name; the same key with changed details speaks the details; an
        /// unchanged snapshot is skipped unless repeating.
        /// </summary>
        private void Announce(string header, string key, string brief, string details, string actions, string help)
        {
            string snapshot = StoryText.Join(new[] { header, key, brief, details }, "\n");
            if (_snapshot == snapshot && !_repeat) return;
            // A changed header or an empty snapshot means the listener has no context yet, so the
            // full form is used.
            bool full = _header != header || _snapshot.Length == 0;
            string text = full || _repeat || (_key == key && _details != details) ? details : brief;
            if (_repeat) text = StoryText.Join(new[] { text, actions }, "\n");
            if (full) text = StoryText.Join(new[] { header, text, help }, "\n");
            _header = header; _key = key; _details = details; _snapshot = snapshot;
            Trace($"SUBMIT_READ owner={_page!.GetInstanceID()} generation={_generation} evidence={IsEvidence} automatic={!_manual} full={full || _repeat} length={text.Length}");
            Speak(text, !_manual);
        }

        internal bool OnShortcut(bool repeat, bool stop)
        {
            bool handled = false;
            Guard(() =>
            {
                if (!(repeat || stop) || !Application.isFocused || !Prepare(true))
                {
                    return;
                }
                handled = true;
                // The shortcut counts as handled once the page takes input, even when the key is
                // reserved and nothing else happens.
                if (UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.R, Inputs))
                {
                    return;
                }
                if (stop)
                {
                    // Stop drops any pending read and sets _stopped, which blocks reads until
                    // navigation, a modal close, focus return or repeat clears it.
                    _pending = _manual = _repeat = false;
                    _speech.Stop();
                    _hasSpeech = false;
                    _stopped = true;
                }
                else
                {
                    _stopped = false;
                    _manual = _repeat = true;
                    Schedule();
                    // Repeat reads at once instead of waiting for the next CompletePendingRead.
                    CompletePendingRead();
                }
            });
            return handled;
        }

        internal void OnFocusChanged(bool focused)
        {
            Guard(() =>
            {
                if (!focused)
                {
                    Suspend();
                    return;
                }
                if (IsActive)
                {
                    _restore = true;
                    _stopped = false;
                    // Regaining focus forces a full read; losing it only silences.
                    _snapshot = string.Empty;
                    Schedule();
                }
            });
        }

        private static string Label(BaseView view, string field)
        {
            TMP_Text? text = UiAccess.Binding<TMP_Text>(view, field);
            // Text that is disabled, fully transparent or under a zero inherited alpha counts as
            // empty, so hidden labels are never spoken.
            return text && text!.isActiveAndEnabled && text.color.a > 0 && text.canvasRenderer.GetInheritedAlpha() > 0 ? UiAccess.Label(text) : string.Empty;
        }
        /// <summary>
        /// Once any call reports speech, _hasSpeech stays true until Suspend, the stop key or Reset
        /// clears it.
        /// </summary>
        private void Speak(string text, bool automatic) => _hasSpeech = _speech.Speak(text, !automatic) || _hasSpeech;
        private void Suspend()
        {
            _pending = _manual = _repeat = false;
            // Stop is called only when this handler has spoken since the last stop.
            if (_hasSpeech) _speech.Stop();
            _hasSpeech = false;
        }
        private void ClearRead()
        {
            // Clears the read record and flags but keeps the owner, page, subscription and
            // generation, unlike Reset.
            _header = _key = _snapshot = _details = string.Empty;
            _lastButton = nint.Zero;
            _initial = _restore = _manual = _repeat = _stopped = false;
        }
        internal void Reset()
        {
            if (_controller && _keep is not null) _controller!.EventCommonOperate -= _keep;
            _controller = null;
            _keep = null;
            _owner = _page = null;
            _pending = _hasSpeech = false;
            _generation++;
            ClearRead();
        }
        /// <summary>
        /// Diagnostic logging stops after 160 lines.
        /// </summary>
        private void Trace(string text) { if (_diagnostics && _traceCount++ < 160) _log(text); }
        private void Guard(Action action)
        {
            // After the first failure every entry point does nothing.
            if (_failed)
            {
                return;
            }

            try
            {
                action();
            }
            catch (Exception exception)
            {
                _failed = true;
                // Reset detaches the input handler; the notice is spoken through the speech object
                // directly, so _hasSpeech stays false.
                Reset();
                _log($"SUBMIT_DISABLED_AFTER_ERROR {exception}");
                _speech.Speak(Loc.Get("SubmitFailed"), false);
            }
        }
    }
}
