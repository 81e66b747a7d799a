/*
 * Speaks the game's achievement list and the detail page opened from it through TolkSpeech. Game
 * events such as views enabled, started or disabled, text and active-state changes, selection,
 * focus, modals and controller taps usually only mark a read as pending. CompletePendingRead then
 * reads the detail when it is ready, otherwise the list. A generation counter and a snapshot of
 * the last spoken read keep unchanged content from being spoken twice. Repeat, stop and arrow-key
 * input change how the next read speaks, and any exception in an entry point resets the state and
 * leaves the handler inert.
 */
using System;
using System.Collections.Generic;
using BasicFunction;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.SystemUi;

namespace BelbeMex.Achievement
{
    /// <summary>
    /// Reads the collection's achievement list and the detail page opened from it: the list is the
    /// panel the collection root binds as "achievementPanel", the detail opens beside the root.
    /// </summary>
    internal sealed class AchievementHandler
    {
        private readonly TolkSpeech _speech;
        private readonly Action<string> _log;
        private readonly bool _diagnostics;
        /// <summary>
        /// _root is the AchievementMainPanel above the list, and _list and _detail are the views
        /// being read; all three are compared by Pointer, not by reference.
        /// </summary>
        private BaseView? _root, _list, _detail;
        private TMP_Text? _detailTitle, _detailBody;
        private VirtualControllerManager? _controller;
        private Il2CppSystem.Action<string>? _tap;
        /// <summary>
        /// Grows on each list or detail enable and on Reset; as the first part of every snapshot it
        /// makes the next read speak even when the text is identical.
        /// </summary>
        private long _generation;
        private int _traceCount;
        /// <summary>
        /// _repeat and _manual describe only the next read; _entered records that the list heading
        /// has been spoken; _titleWritten and _bodyWritten turn true once the game writes the
        /// detail's title and body.
        /// </summary>
        private bool _pending, _repeat, _manual, _entered, _titleWritten, _bodyWritten;
        /// <summary>
        /// _stopped blocks reads after the stop key until arrow input, a repeat, regained focus or
        /// a new enable clears it; _hasSpeech records that this handler spoke since the last
        /// Suspend.
        /// </summary>
        private bool _stopped, _hasSpeech, _failed;
        private string _snapshot = string.Empty;
        /// <summary>
        /// Operation names given to UiAccess.KeyReserved for the list and for the detail when
        /// deciding whether the repeat and stop keys may act.
        /// </summary>
        private static readonly HashSet<string> ListInputs = new(StringComparer.Ordinal) { "Up", "Down", "Left", "Right", "Confirm", "Cancel" };
        private static readonly HashSet<string> DetailInputs = new(StringComparer.Ordinal) { "Cancel" };

        internal AchievementHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
        {
            _speech = speech;
            _log = log;
            _diagnostics = diagnostics;
        }

        /// <summary>
        /// True while either view is active, even when it is not ready for input; events use it to
        /// decide whether to schedule or suspend.
        /// </summary>
        internal bool IsActive => _list.Active() || _detail.Active();
        /// <summary>
        /// The list only counts while it is the very object the root binds as "achievementPanel".
        /// </summary>
        private bool RootReady => _root.Active() && _list && _root!.Binding<GameObject>("achievementPanel")?.Pointer == _list!.gameObject.Pointer;
        /// <summary>
        /// The list reads only with no detail open, the list on screen and holding input.
        /// </summary>
        private bool ListReady => RootReady && _list.Active() && !_detail.Active() && _list!.transform.Shown() && _list.HasInput();
        /// <summary>
        /// The detail also needs the list hidden and must share the root's parent.
        /// </summary>
        private bool DetailReady => RootReady && !_list.Active() && _detail.Active() && _detail!.transform.parent?.Pointer == _root!.transform.parent?.Pointer
            && _detail.transform.Shown() && _detail.HasInput();

        internal void OnEnabled(BaseView view) => Guard(() =>
        {
            switch (view.Script())
            {
                case "AchievementPanel":
                    // A different root than before Resets first, which also drops the controller
                    // subscription.
                    var root = view.Parent("AchievementMainPanel");
                    if (!root || root!.Binding<GameObject>("achievementPanel")?.Pointer != view.gameObject.Pointer) return;
                    if (_root?.Pointer != root.Pointer) Reset();
                    _root = root;
                    _list = view;
                    ObserveInput();
                    // A new generation makes every earlier snapshot stale, and clearing _entered
                    // brings the list heading back on the next read.
                    Suspend(); _generation++; _snapshot = string.Empty; _entered = _stopped = false;
                    // A detail still open keeps its references and written flags; otherwise stale
                    // detail state is dropped.
                    if (!_detail.Active()) ClearDetail();
                    Schedule();
                    Trace($"ACHIEVEMENT_LIST_ENABLED owner={view.GetInstanceID()} generation={_generation}");
                    break;
                case "AchievementDetailPanel":
                    // The detail is taken only over a ready root with the list hidden.
                    if (!RootReady || _list.Active()) return;
                    Suspend();
                    _detail = view; _generation++; _snapshot = string.Empty; _stopped = false;
                    // A missing binding throws, and Guard then disables the handler for good.
                    _detailTitle = view.Binding<TMP_Text>("titleText") ?? throw new InvalidOperationException("Missing achievement detail title");
                    _detailBody = view.Binding<TMP_Text>("detailText") ?? throw new InvalidOperationException("Missing achievement detail body");
                    _titleWritten = _bodyWritten = false;
                    Schedule();
                    Trace($"ACHIEVEMENT_DETAIL_ENABLED owner={view.GetInstanceID()} generation={_generation}");
                    break;
                // These pages opening over an achievement view silence its speech and drop the
                // pending read, but keep its state.
                case "NormalPop" or "ContinuePage" or "SettingPage" or "SaveOrLoadGamePage":
                    if (IsActive) Suspend();
                    break;
            }
        });

        internal void OnStarted(BaseView view) => Guard(() =>
        {
            // Only the tracked list or detail schedules a read here; other views starting are
            // ignored.
            if (view.Pointer == _list?.Pointer || view.Pointer == _detail?.Pointer) Schedule();
        });

        internal void OnDisabled(BaseView view) => Guard(() =>
        {
            // Disabling the root drops everything, including the controller subscription.
            if (view.Pointer == _root?.Pointer) Reset();
            else if (view.Pointer == _detail?.Pointer)
            {
                // Closing a detail reads the list again.
                Suspend();
                ClearDetail();
                _snapshot = string.Empty;
                Schedule();
            }
            else if (view.Pointer == _list?.Pointer)
            {
                Suspend();
                _snapshot = string.Empty;
                // Clearing _entered brings the heading back when the list is shown again.
                _entered = false;
            }
        });

        internal void OnTextChanged(TMP_Text text) => Guard(() =>
        {
            if (!IsActive || !text) return;
            if (_detail.Active() && text.transform.IsChildOf(_detail!.transform))
            {
                // Writing the title or body marks it fresh for ReadDetail; any other text under
                // the detail only schedules.
                if (text.Pointer == _detailTitle?.Pointer) _titleWritten = true;
                if (text.Pointer == _detailBody?.Pointer) _bodyWritten = true;
                Schedule();
            }
            else if (_list.Active() && text.transform.IsChildOf(_list!.transform)) Schedule();
        });

        internal void OnActiveChanged(GameObject? target) => Guard(() =>
        {
            // Only objects inside the active list or detail cause a read.
            if (IsActive && target && (_list.Active() && target!.transform.IsChildOf(_list!.transform) || _detail.Active() && target!.transform.IsChildOf(_detail!.transform)))
                Schedule();
        });

        internal void OnSelectionChanged(EventSystem system) => Guard(() =>
        {
            if (!IsActive || system.currentSelectedGameObject == null) return;
            var selection = system.currentSelectedGameObject!;
            // The selection is checked against the detail when it is ready, otherwise against the
            // list.
            var owner = DetailReady ? _detail! : _list!;
            if (owner && selection.transform.IsChildOf(owner.transform) && !owner.IsFollower(selection)) Schedule();
        });

        private void OnNativeInput(string input) => Guard(() =>
        {
            // Only arrow taps on a ready list in a focused window count; they make the next read
            // manual and lift a stop.
            if (input is not ("Up" or "Down" or "Left" or "Right") || !Application.isFocused || !ListReady) return;
            _manual = true;
            _stopped = false;
            Schedule();
        });

        internal void OnModalClosed() => Guard(() =>
        {
            // Clearing the snapshot makes the current item or detail speak again, as an automatic
            // read.
            if (IsActive) { _snapshot = string.Empty; _manual = false; Schedule(); }
        });

        private void Schedule() => _pending = true;

        internal void CompletePendingRead()
        {
            // Does nothing unless an event has scheduled a read since the last one.
            if (!_pending) return;
            Guard(() =>
            {
                _pending = false;
                // A stopped handler or an unfocused window discards the pending read instead of
                // keeping it.
                if (!_stopped && Application.isFocused)
                {
                    // The detail wins over the list; when neither is ready the request is dropped.
                    if (DetailReady) ReadDetail();
                    else if (ListReady) ReadList();
                }
                // Repeat and manual apply to one read only, spoken or not.
                _repeat = _manual = false;
            });
        }

        /// <summary>
        /// The achievement the selection is on: an AchievementItem view inside the list; null for
        /// any other selection.
        /// </summary>
        private BaseView? CurrentItem()
        {
            var selected = EventSystem.current?.currentSelectedGameObject;
            // The selection must be inside the active list; from there it walks up to its
            // AchievementItem, which must be active and still inside the list.
            if (!selected || !_list.Active() || !selected!.transform.IsChildOf(_list!.transform)) return null;
            var item = selected.transform.Parent("AchievementItem");
            return item && item!.Active() && item.transform.IsChildOf(_list.transform) ? item : null;
        }

        private void ReadList()
        {
            var item = CurrentItem();
            if (item is null)
            {
                // Without a selected item only a repeat says so; other reads stay silent.
                if (_repeat) Speak(Loc.Get("NoFocus"), false);
                return;
            }
            var name = item.Label("titleText");
            if (name.Length == 0) name = Loc.Get("MissingControlLabel");
            // A missing lock state throws, which disables the handler through Guard.
            var locked = (item.Value("isLock") ?? throw new InvalidOperationException("Missing achievement lock state")).Unbox<bool>();
            var brief = AchievementText.Brief(name, Loc.Get(locked ? "AchievementLocked" : "AchievementUnlocked"));
            // Generation, item, model and text decide whether anything changed.
            var snapshot = $"{_generation}:{item.Pointer}:{item.viewModel?.Pointer}:{brief}";
            // For example, a text change that leaves the item, model, name and lock state as they
            // were yields the stored snapshot, so nothing is spoken unless repeat is set.
            if (snapshot == _snapshot && !_repeat) return;
            // The first read after entering, and every repeat, starts with the page name.
            var text = _entered && !_repeat ? brief : AchievementText.List(Loc.Get("CollectionAchievements"), brief);
            _snapshot = snapshot;
            _entered = true;
            Trace($"ACHIEVEMENT_LIST_READ owner={_list!.GetInstanceID()} generation={_generation} selection={item.GetInstanceID()} automatic={!_repeat && !_manual} repeat={_repeat} length={text.Length}");
            // Automatic only when neither a repeat nor arrow input asked for this read.
            Speak(text, !_repeat && !_manual);
        }

        private void ReadDetail()
        {
            // The detail waits until both its title and its body have been written, so text left
            // from the previous achievement is not read.
            if (!_titleWritten || !_bodyWritten) { if (_repeat) Speak(Loc.Get("MissingAchievementText"), false); return; }
            // Label gives an empty string for an inactive text, so a hidden title falls back to
            // the missing-label text.
            var title = Label(_detailTitle);
            if (title.Length == 0) title = Loc.Get("MissingControlLabel");
            var text = AchievementText.Details(title, Label(_detailBody));
            var snapshot = $"{_generation}:{_detail!.Pointer}:{text}";
            if (snapshot == _snapshot && !_repeat) return;
            _snapshot = snapshot;
            Trace($"ACHIEVEMENT_DETAIL_READ owner={_detail!.GetInstanceID()} generation={_generation} repeat={_repeat} length={text.Length}");
            // Detail reads count as automatic unless repeated; arrow input is only tracked on the
            // list.
            Speak(text, !_repeat);
        }

        internal bool OnShortcut(bool repeat, bool stop)
        {
            var handled = false;
            Guard(() =>
            {
                // Returns false when neither flag is set, the window is unfocused or no view is
                // ready; if both flags are set, stop takes precedence.
                if ((!repeat && !stop) || !Application.isFocused || (!DetailReady && !ListReady)) return;
                handled = true;
                // A key the game binds on this view is still reported as handled but does nothing.
                if (UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.R, DetailReady ? DetailInputs : ListInputs)) return;
                if (stop)
                {
                    Suspend();
                    _stopped = true;
                    _speech.Stop();
                }
                else
                {
                    _stopped = false;
                    _repeat = true;
                    Schedule();
                    // The repeat is read at once instead of waiting for the next
                    // CompletePendingRead call.
                    CompletePendingRead();
                }
            });
            // Once the handler has failed, Guard skips the body and false is returned.
            return handled;
        }

        internal void OnFocusChanged(bool focused) => Guard(() =>
        {
            // Losing focus silences speech; regaining it re-reads the current content because the
            // snapshot is cleared.
            if (!focused) { Suspend(); return; }
            if (IsActive) { _stopped = false; _snapshot = string.Empty; _manual = false; Schedule(); }
        });

        private static string Label(TMP_Text? text) => text && text!.isActiveAndEnabled ? text!.Label() : string.Empty;

        /// <summary>
        /// The speech call runs before the OR, so it always happens; the flag given to TolkSpeech
        /// is the inverse of automatic, and _hasSpeech stays true until Suspend once any call
        /// returned true.
        /// </summary>
        private void Speak(string text, bool automatic) => _hasSpeech = _speech.Speak(text, !automatic) || _hasSpeech;

        private void Suspend()
        {
            _pending = _repeat = _manual = false;
            // Only speech this handler started is stopped.
            if (_hasSpeech) _speech.Stop();
            _hasSpeech = false;
        }

        private void ObserveInput()
        {
            // Subscribes only once while the stored controller is alive; Reset clears it so the
            // next list subscribes again.
            if (_controller) return;
            // No controller instance throws and disables the handler through Guard.
            _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing achievement input controller");
            // Kept in a field so Reset removes the same delegate that was added.
            _tap = new Action<string>(OnNativeInput);
            _controller.EventCommonOperateTap += _tap;
        }

        private void ClearDetail()
        {
            _detail = null;
            _detailTitle = _detailBody = null;
            _titleWritten = _bodyWritten = false;
        }

        internal void Reset()
        {
            // Unsubscribes before the references are dropped, since the stored delegate is the
            // only handle that can remove it.
            if (_controller && _tap is not null) _controller!.EventCommonOperateTap -= _tap;
            Suspend();
            _controller = null; _tap = null;
            _root = _list = null;
            ClearDetail();
            _snapshot = string.Empty;
            _entered = _stopped = false;
            // Bumping the generation makes snapshots taken before the reset stale.
            _generation++;
        }

        private void Trace(string text)
        {
            // At most 160 lines are logged per handler; the counter does not advance while
            // diagnostics are off.
            if (_diagnostics && _traceCount++ < 160) _log(text);
        }

        private void Guard(Action action)
        {
            // After one exception the handler stays inert for good.
            if (_failed) return;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // _failed is set before Reset and the report, so every later entry point returns
                // immediately.
                _failed = true;
                Reset();
                _log($"ACHIEVEMENT_DISABLED_AFTER_ERROR {ex}");
                // The notice is spoken directly rather than through Speak, so _hasSpeech is left
                // as Reset set it.
                _speech.Speak(Loc.Get("AchievementFailed"), false);
            }
        }
    }

    internal static class AchievementText
    {
        /// <summary>
        /// Brief joins name and lock state with a full-width comma; List and Details join heading
        /// and content on separate lines and pass the result through StoryText.Paragraphs.
        /// </summary>
        internal static string Brief(string name, string state) => BelbeMex.Story.StoryText.Join(new[] { name, state }, "，");

        internal static string List(string title, string current)
            => BelbeMex.Story.StoryText.Paragraphs(BelbeMex.Story.StoryText.Join(new[] { title, current }, "\n"));

        internal static string Details(string title, string description)
            => BelbeMex.Story.StoryText.Paragraphs(BelbeMex.Story.StoryText.Join(new[] { title, description }, "\n"));
    }
}
