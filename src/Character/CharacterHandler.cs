/*
 * Turns a character panel nested in proof and bag panels into speech. Lifecycle hooks bind the
 * panel, and each UI change hook, like the controller's browse event, only sets a pending flag
 * through Schedule. The actual read happens later, when something calls CompletePendingRead and
 * the panel is Ready. Read compares a key-plus-details snapshot with the last one. It speaks the
 * name for a new item, or the full details on repeat or when the same item's details change. The
 * On* handlers and CompletePendingRead run inside Guard, whose first caught exception resets the
 * handler and disables it for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BasicFunction;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Character
{
    internal sealed partial class CharacterHandler
    {
        private readonly TolkSpeech _speech;
        private readonly Action<string> _log;
        private readonly bool _diagnostics;
        /// <summary>
        /// The CharacterPanel view and the ProofPanel and BagPanel views found through Parent from
        /// it; OnEnabled sets all three together and Reset clears them together.
        /// </summary>
        private BaseView? _page, _proof, _bag;
        private VirtualControllerManager? _controller;
        /// <summary>
        /// Holds the converted delegate so that Reset can unsubscribe the same instance it
        /// subscribed.
        /// </summary>
        private Il2CppSystem.Action<string>? _keep;
        /// <summary>
        /// Bumped on every enable and every Reset and built into each item key, so a key made
        /// before either event cannot equal one made after it.
        /// </summary>
        private long _generation;
        /// <summary>
        /// Caps diagnostic output at 160 lines for the handler's lifetime; Reset leaves it alone.
        /// </summary>
        private int _traceCount;
        /// <summary>
        /// _header is the last actor heading spoken; _key and _details describe the last item read;
        /// _snapshot is key plus details, or "empty", and is cleared to force the current item to
        /// be spoken again.
        /// </summary>
        private string _header = string.Empty, _key = string.Empty, _snapshot = string.Empty, _details = string.Empty;
        /// <summary>
        /// _stopped mutes reads until a browse, repeat or refocus clears it; _failed is set only by
        /// Guard and never cleared.
        /// </summary>
        private bool _pending, _initial, _restore, _manual, _repeat, _stopped, _hasSpeech, _failed;
        /// <summary>
        /// Passed to KeyReserved with the shortcut key; if the key is reported reserved, the
        /// shortcut counts as handled but does nothing.
        /// </summary>
        private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
        {
            "Up", "Down", "Left", "Right", "Confirm", "Cancel", "Bag", "BagTabLast", "BagTabNext", "ProofTabLast", "ProofTabNext"
        };

        internal CharacterHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
        {
            _speech = speech;
            _log = log;
            _diagnostics = diagnostics;
        }

        internal bool IsActive => _page.Active();

        /// <summary>
        /// Ready needs all three views active, the bag not temporarily hidden, the proof panel's
        /// current tab being this page's model, and page input. A missing bag field throws, which
        /// Guard turns into a permanent disable.
        /// </summary>
        private bool Ready => IsActive && _proof.Active() && _bag.Active() &&
            _page!.transform.Shown() &&
            (_bag!.Value("isTempHidden") ?? throw new InvalidOperationException("Missing bag hidden state")).Unbox<bool>() == false &&
            _proof!.Value("<CurTab>k__BackingField")?.Pointer == _page.viewModel?.Pointer &&
            _page.HasInput();

        internal void OnEnabled(BaseView view)
        {
            Guard(() =>
            {
                var script = view.Script();
                if (script == "CharacterPanel")
                {
                    // Reset first drops any earlier subscription and state before the new panel is
                    // bound.
                    Reset();
                    _page = view;
                    _proof = view.Parent("ProofPanel");
                    _bag = view.Parent("BagPanel");
                    if (!_proof || !_bag)
                    {
                        // Reset again unbinds the page if either container is missing, so the
                        // panel stays untracked.
                        Reset();
                        return;
                    }
                    _generation++;
                    // _initial lets the first Read select the last clicked item when nothing is
                    // selected yet.
                    _initial = true;
                    _controller = VirtualControllerManager.Ins ??
                        throw new InvalidOperationException("Missing character input controller");
                    _keep = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(
                        (Action<string>)OnNativeBrowse);
                    _controller.EventCommonOperate += _keep;
                    Schedule();
                    Trace($"CHARACTER_ENABLED owner={view.GetInstanceID()} generation={_generation}");
                }
                else if (IsActive && script is "NormalPop" or "ContinuePage" or "SettingPage" or "SaveOrLoadGamePage")
                {
                    Suspend();
                    _restore = true;
                }
            });
        }

        internal void OnStarted(BaseView view)
        {
            Guard(() => { if (_page?.Pointer == view.Pointer) Schedule(); });
        }

        internal void OnDisabled(BaseView view)
        {
            Guard(() =>
            {
                if (_page?.Pointer == view.Pointer || _proof?.Pointer == view.Pointer || _bag?.Pointer == view.Pointer)
                    Reset();
            });
        }

        /// <summary>
        /// These change hooks only schedule, so many changes before the next CompletePendingRead
        /// produce one read.
        /// </summary>
        internal void OnTextChanged(TMP_Text text)
        {
            Guard(() => { if (IsActive && text && text.transform.IsChildOf(_page!.transform)) Schedule(); });
        }

        internal void OnActiveChanged(GameObject target)
        {
            Guard(() => { if (IsActive && target && (target.transform.IsChildOf(_page!.transform) || _page!.transform.IsChildOf(target.transform))) Schedule(); });
        }

        internal void OnAlphaChanged(CanvasGroup group)
        {
            Guard(() => { if (IsActive && group && (group.transform.IsChildOf(_page!.transform) || _page!.transform.IsChildOf(group.transform))) Schedule(); });
        }

        internal void OnPositionChanged(RectTransform rect, Vector2 value)
        {
            Guard(() =>
            {
                // Ignores a zero target, rotated rects, vertical moves and horizontal moves under
                // one unit. For example, x going from 100 to 40 checks direction "Left" with
                // vector (-1, 0).
                if (!IsActive || !rect || value == Vector2.zero || rect.rotation != Quaternion.identity || value.y != rect.anchoredPosition.y || Mathf.Abs(value.x - rect.anchoredPosition.x) < 1f)
                    return;
                var current = rect.gameObject.GetComponentsInChildren<BaseItemView>(false)
                    .FirstOrDefault(item => item.viewModel.Pointer == _page!.viewModel?.Pointer);
                if (current is not null && _page!.RelativeDirection(value.x > rect.anchoredPosition.x ? "Right" : "Left", new Vector2(Mathf.Sign(value.x - rect.anchoredPosition.x), 0f)))
                    Schedule();
            });
        }

        internal void OnSelectionChanged(EventSystem system)
        {
            Guard(() =>
            {
                var selected = system.currentSelectedGameObject;
                if (IsActive && selected && selected.transform.IsChildOf(_page!.transform) && selected.GetComponent<BaseItemView>() is not null)
                    Schedule();
            });
        }

        private void OnNativeBrowse(string input)
        {
            Guard(() =>
            {
                // Only directional inputs count. Marking the read manual, and clearing _repeat and
                // _stopped, makes browsing unmute and speak just the name.
                if (input is not ("Up" or "Down" or "Left" or "Right") || !Application.isFocused || !Ready) return;
                _manual = true;
                _repeat = false;
                _stopped = false;
                Schedule();
            });
        }

        internal void OnModalClosed()
        {
            // Clearing the snapshot makes the current item speak again even though nothing
            // changed.
            Guard(() => { if (IsActive) { _restore = true; _snapshot = string.Empty; Schedule(); } });
        }

        private void Schedule()
        {
            _pending = true;
        }

        internal void CompletePendingRead()
        {
            // The flags are cleared after every attempt, even when not Ready, so a stale manual or
            // repeat flag cannot shape a later automatic read.
            if (!_pending) return;
            Guard(() =>
            {
                _pending = false;
                if (!_stopped && Application.isFocused && Ready) Read();
                _manual = _repeat = false;
            });
        }

        private void Read()
        {
            var actor = Label(_proof!, "characterBtnText");
            var items = _page!.Value("items")!.Members();
            // An empty list is announced once; it is repeated only on request.
            if (items.Count == 0)
            {
                var empty = Loc.Get("NoKnownCharacters");
                if (_snapshot != "empty" || _repeat)
                {
                    _snapshot = "empty";
                    Speak(WithHeader(actor, empty), !_manual);
                }
                _initial = _restore = false;
                return;
            }
            var current = CurrentItem(EventSystem.current?.currentSelectedGameObject);
            // _initial and _restore are cleared only once an item is found or the list is empty,
            // so focus restoration is retried on later reads.
            if (current is null && (_initial || _restore))
            {
                var last = _page.Value("lastClickedItem").ModelView(true);
                var button = last ? last.Binding<Button>("characterBtn") : null;
                if (button && button.isActiveAndEnabled && button.IsInteractable() &&
                    CurrentItem(button.gameObject) is { } item)
                {
                    button.Select();
                    current = item;
                    Trace($"CHARACTER_INITIAL_FOCUS item={item.GetInstanceID()} generation={_generation}");
                }
            }
            if (current is null)
            {
                // Without a selected item, nothing is said unless the user asked to repeat.
                if (_repeat) Speak(Loc.Get("MissingCharacterText"), false);
                return;
            }
            _initial = _restore = false;
            var data = current.Value("data");
            var id = data.Value("id")?.ToString() ??
                throw new InvalidOperationException("Missing character identity");
            // For example, generation 3 and item instance 120 give "3:120:" followed by the data
            // pointer and id, so identical data on a rebuilt item still counts as new.
            var key = $"{_generation}:{current.GetInstanceID()}:{data!.Pointer}:{id}";
            var name = Label(_page, "nameContent");
            if (name.Length == 0) name = Loc.Get("MissingControlLabel");
            var details = CharacterText.Details(Label(_page, "nameLabel"), name,
                Label(_page, "professionLabel"), Label(_page, "professionContent"),
                Label(_page, "ageLabel"), Label(_page, "ageContent"),
                Label(_page, "introductionContent"));
            var snapshot = StoryText.Join(new[] { key, details }, "\n");
            // Repeated UI events for an unchanged item stay silent unless repeat was pressed.
            if (snapshot == _snapshot && !_repeat) return;
            // A new key speaks only the name; the same key with changed details, or a repeat,
            // speaks the full details.
            var body = _repeat || (_key == key && _details != details) ? details : name;
            _snapshot = snapshot;
            _key = key;
            _details = details;
            Trace($"CHARACTER_READ owner={_page.GetInstanceID()} generation={_generation} item={current.GetInstanceID()} automatic={!_manual} full={_repeat} length={body.Length}");
            Speak(WithHeader(actor, body), !_manual);
        }

        /// <summary>
        /// The character item the selection is on: a CharacterItem view inside the page whose
        /// button is the selected object and whose model the page still lists; null otherwise.
        /// </summary>
        private BaseView? CurrentItem(GameObject? selected)
        {
            if (!selected || !IsActive) return null;
            var item = selected!.transform.Parent("CharacterItem");
            return item && item!.Active() && item.transform.IsChildOf(_page!.transform) &&
                item.Binding<Button>("characterBtn")?.gameObject.Pointer == selected.Pointer &&
                _page.Value("items").Members().Any(model => model.Pointer == item.viewModel?.Pointer) ? item : null;
        }

        internal bool OnShortcut(bool repeat, bool stop)
        {
            // Returns true whenever the panel is Ready and focused, including when the key is
            // reserved, so the caller treats the key as consumed.
            var handled = false;
            Guard(() =>
            {
                if (!(repeat || stop) || !Application.isFocused || !Ready) return;
                handled = true;
                if ((stop ? KeyCode.F7 : KeyCode.R).KeyReserved(Inputs)) return;
                if (stop)
                {
                    _pending = _manual = _repeat = false;
                    _stopped = true;
                    _speech.Stop();
                    _hasSpeech = false;
                }
                else
                {
                    _stopped = false;
                    _manual = _repeat = true;
                    // Repeat reads immediately instead of waiting for the next CompletePendingRead
                    // call.
                    Schedule();
                    CompletePendingRead();
                }
            });
            return handled;
        }

        internal void OnFocusChanged(bool focused)
        {
            Guard(() =>
            {
                // Losing focus silences speech; regaining it unmutes and forces the current item
                // to be spoken with focus restoration.
                if (!focused) Suspend();
                else if (IsActive) { _restore = true; _stopped = false; _snapshot = string.Empty; Schedule(); }
            });
        }

        private static string Label(BaseView view, string field)
        {
            var text = view.Binding<TMP_Text>(field);
            // A missing binding throws and so disables the handler through Guard; a hidden text
            // yields an empty string instead.
            if (!text) throw new InvalidOperationException("Missing character text binding: " + field);
            return text.isActiveAndEnabled ? text.Label() : string.Empty;
        }

        /// <summary>
        /// The assignment inside the array records the new header. For example, actor "X" gives
        /// "X\ntext" once, and later reads with "X" give just "text". An empty header leaves
        /// _header unchanged.
        /// </summary>
        private string WithHeader(string header, string text) =>
            header.Length == 0 || header == _header ? text : StoryText.Join(new[] { _header = header, text }, "\n");

        /// <summary>
        /// _hasSpeech stays true once any call returns true, until Suspend, stop or Reset clears
        /// it.
        /// </summary>
        private void Speak(string text, bool automatic) =>
            _hasSpeech |= _speech.Speak(text, !automatic);

        private void Suspend()
        {
            // _stopped and the snapshot survive, so a suspend does not unmute or force a re-read
            // by itself.
            _pending = _manual = _repeat = false;
            if (_hasSpeech) _speech.Stop();
            _hasSpeech = false;
        }

        internal void Reset()
        {
            // Reset leaves _failed and _traceCount as they are.
            if (_controller && _keep is not null) _controller.EventCommonOperate -= _keep;
            (_controller, _keep, _page, _proof, _bag) = (null, null, null, null, null);
            _header = _key = _snapshot = _details = string.Empty;
            _pending = _initial = _restore = _manual = _repeat = _stopped = _hasSpeech = false;
            _generation++;
        }

        private void Trace(string text) { if (_diagnostics && _traceCount++ < 160) _log(text); }
        private void Guard(Action action)
        {
            if (_failed) return;
            try { action(); }
            catch (Exception ex) { _failed = true; Reset(); _log($"CHARACTER_DISABLED_AFTER_ERROR {ex}"); _speech.Speak(Loc.Get("CharacterFailed"), false); }
        }
    }
}
