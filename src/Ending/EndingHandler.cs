/*
 * Voices the ending collection screen through speech: the list of endings with the selected
 * ending's name and locked state, and the detail panel with an ending's title and text. UI events
 * for enable, start, disable, text, activity, selection, arrow input, modal close and focus mostly
 * call Schedule, which only sets a pending flag. CompletePendingRead later does one read, going to
 * the detail panel when DetailReady holds and otherwise to the list when ListReady holds. A
 * snapshot key that includes a generation counter keeps unchanged text from being spoken twice,
 * and OnShortcut handles repeat and stop requests. Every entry point runs inside Guard, so the
 * first exception resets all state and switches the handler off for good.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using BasicFunction;
using UnityEngine;
using UnityEngine.EventSystems;
using UI.Other;
using TMPro;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.SystemUi;

namespace BelbeMex.Ending
{
    internal sealed partial class EndingHandler
    {
        private readonly TolkSpeech _speech;
        private readonly Action<string> _log;
        private readonly bool _diagnostics;
        /// <summary>
        /// The collection root, the ending list and the detail panel being followed; CaptureList
        /// sets root and list together, OnEnabled sets the detail.
        /// </summary>
        private BaseView? _root, _list, _detail;
        private RectTransform? _grid;
        private TMP_Text? _heading, _detailTitle, _detailBody;
        private VirtualControllerManager? _controller;
        private Il2CppSystem.Action<string>? _tap;
        /// <summary>
        /// Bumped on each list or detail enable and on every Reset; it starts each snapshot key, so
        /// the same ending met again after re-entry does not match the old key and is spoken.
        /// </summary>
        private long _generation;
        private int _traceCount;
        /// <summary>
        /// _pending marks a read waiting for CompletePendingRead; _repeat and _manual mark that
        /// read as a repeat request or an arrow move and are cleared after it; _entered means the
        /// heading was already spoken this list visit; the written flags record that the detail
        /// title and body each changed since the detail opened.
        /// </summary>
        private bool _pending, _repeat, _manual, _entered, _titleWritten, _bodyWritten;
        /// <summary>
        /// _stopped blocks reads after a stop request; _hasSpeech records that this handler spoke
        /// since the last Suspend, so Suspend stops speech only then; _failed is set by Guard and
        /// never cleared.
        /// </summary>
        private bool _stopped, _hasSpeech, _failed;
        /// <summary>
        /// Key of the last spoken read; an empty value lets the next read through.
        /// </summary>
        private string _snapshot = string.Empty;
        /// <summary>
        /// Passed to UiAccess.KeyReserved with the shortcut key: the full browse set for the list,
        /// only Cancel for the detail panel.
        /// </summary>
        private static readonly HashSet<string> ListInputs = new(StringComparer.Ordinal) { "Up", "Down", "Left", "Right", "Confirm", "Cancel" };
        private static readonly HashSet<string> DetailInputs = new(StringComparer.Ordinal) { "Cancel" };

        internal EndingHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
        {
            _speech = speech;
            _log = log;
            _diagnostics = diagnostics;
        }

        internal bool IsActive => _list.Active() || _detail.Active();
        /// <summary>
        /// Holds only while the root binds the very list object held here, compared by native
        /// pointer.
        /// </summary>
        private bool RootReady => _root.Active() && _list && _root!.Binding<GameObject>("gameEndPanel")?.Pointer == _list!.gameObject.Pointer;
        private bool ListReady => RootReady && _list.Active() && !_detail.Active() && _grid && _grid!.transform.Shown() && _list.HasInput();
        /// <summary>
        /// The detail must share the root's parent and the list must be hidden.
        /// </summary>
        private bool DetailReady => RootReady && !_list.Active() && _detail.Active() && _detail!.transform.parent?.Pointer == _root!.transform.parent?.Pointer
            && _detail.transform.Shown() && _detail.HasInput();

        internal void OnEnabled(BaseView view)
        {
            Guard(() =>
            {
                // Views are told apart by their script name.
                switch (view.Script())
                {
                    case "GameEndPanel":
                        if (!CaptureList(view)) return;
                        // Entering the list silences old speech, starts a new generation and
                        // clears the snapshot and heading flag, so the first read speaks the
                        // heading plus the selected ending.
                        Suspend(); _generation++; _snapshot = string.Empty; _entered = _stopped = false;
                        // A detail still showing is kept so the next read can go to it.
                        if (!_detail.Active()) ClearDetail();
                        Schedule();
                        Trace($"ENDING_LIST_ENABLED owner={view.GetInstanceID()} generation={_generation}");
                        break;
                    case "GameEndDetailPanel":
                        // A detail panel is only followed while the list is hidden under a ready
                        // root.
                        if (!RootReady || _list.Active()) return;
                        Suspend();
                        _detail = view; _generation++; _snapshot = string.Empty; _stopped = false;
                        // A missing binding throws, which Guard turns into a permanent shutdown.
                        _detailTitle = view.Binding<TMP_Text>("titleText") ?? throw new InvalidOperationException("Missing ending detail title");
                        _detailBody = view.Binding<TMP_Text>("detailText") ?? throw new InvalidOperationException("Missing ending detail body");
                        // ReadDetail speaks nothing until OnTextChanged has seen both the title
                        // and the body change after this point.
                        _titleWritten = _bodyWritten = false;
                        Schedule();
                        Trace($"ENDING_DETAIL_ENABLED owner={view.GetInstanceID()} generation={_generation}");
                        break;
                    // When one of these pages opens over the ending screen, speech is cut and any
                    // pending read is dropped.
                    case "NormalPop" or "ContinuePage" or "SettingPage" or "SaveOrLoadGamePage":
                        if (IsActive) Suspend();
                        break;
                }
            });
        }

        /// <summary>
        /// Takes a list view only when the collection root above it binds it as "gameEndPanel";
        /// a list under another root is refused. A new root drops everything held for the old one.
        /// The list's heading, its item grid and the browse input are taken with it.
        /// </summary>
        private bool CaptureList(BaseView view)
        {
            var root = view.Parent("AchievementMainPanel");
            if (!root || root!.Binding<GameObject>("gameEndPanel")?.Pointer != view.gameObject.Pointer) return false;
            // A different root object drops all old state first; Reset also nulls _controller, so
            // the block below subscribes again.
            if (_root?.Pointer != root.Pointer) Reset();
            _root = root;
            _list = view;
            _heading = view.Binding<TMP_Text>("titleText");
            _grid = view.GetComponentInChildren<UnityEngine.UI.LayoutGroup>(true)?.GetComponent<RectTransform>()
                ?? throw new InvalidOperationException("Missing ending grid");
            // Subscribes once per root; Reset is the only place that unsubscribes.
            if (!_controller)
            {
                _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing ending input controller");
                // Kept in a field so Reset removes the same delegate that was added.
                _tap = new Action<string>(OnNativeInput);
                _controller.EventCommonOperateTap += _tap;
            }
            return true;
        }

        /// <summary>
        /// The ending the selection is on: the item on the selected object or above it, inside the
        /// grid; null for any other selection.
        /// </summary>
        private GameEndItem? CurrentItem()
        {
            var selected = EventSystem.current?.currentSelectedGameObject;
            // Selections outside the grid give null, which ReadList treats as no focus.
            if (!selected || !_grid || !selected!.transform.IsChildOf(_grid!.transform)) return null;
            var item = selected.transform.GetComponentInParent<GameEndItem>();
            return item && item!.isActiveAndEnabled ? item : null;
        }

        internal void OnStarted(BaseView view) => Guard(() =>
        {
            // A followed view starting after its enable gets another read attempt.
            if (view.Pointer == _list?.Pointer || view.Pointer == _detail?.Pointer) Schedule();
        });

        internal void OnDisabled(BaseView view) => Guard(() =>
        {
            // Closing the whole root drops everything, including the input subscription.
            if (view.Pointer == _root?.Pointer) Reset();
            else if (view.Pointer == _detail?.Pointer)
            {
                Suspend();
                // Leaving the detail hands reading back to the list; the cleared snapshot makes
                // the selected ending speak again once ListReady holds.
                ClearDetail();
                _snapshot = string.Empty;
                Schedule();
            }
            else if (view.Pointer == _list?.Pointer)
            {
                Suspend();
                _snapshot = string.Empty;
                // The next list visit speaks the heading again.
                _entered = false;
            }
        });

        internal void OnTextChanged(TMP_Text text) => Guard(() =>
        {
            if (!IsActive || !text) return;
            // Only the two bound detail texts set the written flags; other text changes inside the
            // detail just schedule a read.
            if (_detail.Active() && text.transform.IsChildOf(_detail!.transform))
            {
                if (text.Pointer == _detailTitle?.Pointer) _titleWritten = true;
                if (text.Pointer == _detailBody?.Pointer) _bodyWritten = true;
                Schedule();
            }
            else if (_list.Active() && text.transform.IsChildOf(_list!.transform)) Schedule();
        });

        internal void OnActiveChanged(GameObject? target) => Guard(() =>
        {
            // Only objects inside the panel that is active schedule a read.
            if (IsActive && target && (_list.Active() && target!.transform.IsChildOf(_list!.transform) || _detail.Active() && target!.transform.IsChildOf(_detail!.transform)))
                Schedule();
        });

        internal void OnSelectionChanged(EventSystem system) => Guard(() =>
        {
            if (!IsActive || system.currentSelectedGameObject == null) return;
            var selection = system.currentSelectedGameObject!;
            // The detail's subtree is checked when it is ready, otherwise the list's.
            var view = DetailReady ? _detail! : _list!;
            // Selections that view.IsFollower reports do not schedule a read.
            if (selection.transform.IsChildOf(view!.transform) && !view!.IsFollower(selection)) Schedule();
        });

        private void OnNativeInput(string input) => Guard(() =>
        {
            // Only arrow moves in a focused, ready list count; they mark the read manual, so Speak
            // passes true as the speech call's second argument, and they lift a stop.
            if (input is not ("Up" or "Down" or "Left" or "Right") || !Application.isFocused || !ListReady) return;
            _manual = true;
            _stopped = false;
            Schedule();
        });

        internal void OnModalClosed() => Guard(() =>
        {
            // Clearing the snapshot and manual flag makes the current ending or detail speak again
            // as an automatic read.
            if (IsActive) { _snapshot = string.Empty; _manual = false; Schedule(); }
        });

        private void Schedule() => _pending = true;

        /// <summary>
        /// Does at most one read per call and clears the request flags whether or not anything was
        /// read, so a request made while stopped or not ready is dropped, not kept.
        /// </summary>
        internal void CompletePendingRead()
        {
            if (!_pending) return;
            Guard(() =>
            {
                _pending = false;
                if (!_stopped && Application.isFocused)
                {
                    if (DetailReady) ReadDetail();
                    else if (ListReady) ReadList();
                }
                _repeat = _manual = false;
            });
        }

        private void ReadList()
        {
            var item = CurrentItem();
            if (!item)
            {
                // Without a selected ending, silence unless a repeat was asked for.
                if (_repeat) Speak(Loc.Get("NoFocus"), false);
                return;
            }
            var name = Label(item!.titleText);
            if (name.Length == 0) name = Loc.Get("MissingControlLabel");
            var state = Loc.Get(item!._isLock ? "EndingLocked" : "EndingUnlocked");
            var brief = EndingText.Brief(name, state);
            // With generation 2 and the same item, ID, name and state, the key equals the last
            // one, so a rescheduled read says nothing; a lock change alters the state word, hence
            // the brief, and is spoken.
            var snapshot = $"{_generation}:{item.Pointer}:{item.ID}:{brief}";
            if (snapshot == _snapshot && !_repeat) return;
            // The heading is added on the first read of a list visit and on every repeat; later
            // moves speak only the brief.
            var text = _entered && !_repeat ? brief : EndingText.List(Label(_heading), brief);
            _snapshot = snapshot;
            _entered = true;
            Trace($"ENDING_LIST_READ owner={_list!.GetInstanceID()} generation={_generation} selection={item.GetInstanceID()} automatic={!_repeat && !_manual} repeat={_repeat} length={text.Length}");
            // Automatic only when neither a repeat nor an arrow key caused the read.
            Speak(text, !_repeat && !_manual);
        }

        private void ReadDetail()
        {
            // Before both texts are written, only a repeat gives feedback.
            if (!_titleWritten || !_bodyWritten) { if (_repeat) Speak(Loc.Get("MissingEndingText"), false); return; }
            var title = Label(_detailTitle);
            if (title.Length == 0) title = Loc.Get("MissingControlLabel");
            var text = EndingText.Details(title, Label(_detailBody));
            // The key holds the full text, so any change to title or body is spoken again.
            var snapshot = $"{_generation}:{_detail!.Pointer}:{text}";
            if (snapshot == _snapshot && !_repeat) return;
            _snapshot = snapshot;
            Trace($"ENDING_DETAIL_READ owner={_detail!.GetInstanceID()} generation={_generation} repeat={_repeat} length={text.Length}");
            Speak(text, !_repeat);
        }

        internal bool OnShortcut(bool repeat, bool stop)
        {
            var handled = false;
            Guard(() =>
            {
                // The shortcut is claimed only with a request, app focus and a ready panel;
                // otherwise the caller gets false.
                if ((!repeat && !stop) || !Application.isFocused || (!DetailReady && !ListReady)) return;
                handled = true;
                // When KeyReserved reports the key for the current input set, nothing is done but
                // true is still returned.
                if (global::BelbeMex.SystemUi.UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.R, DetailReady ? DetailInputs : ListInputs)) return;
                if (stop)
                {
                    Suspend();
                    // Later scheduled reads are skipped until an arrow key, a repeat, regained
                    // focus or a panel enable clears this.
                    _stopped = true;
                    _speech.Stop();
                }
                else
                {
                    _stopped = false;
                    _repeat = true;
                    Schedule();
                    // The repeat is read at once; _repeat bypasses the snapshot check and adds the
                    // list heading.
                    CompletePendingRead();
                }
            });
            return handled;
        }

        internal void OnFocusChanged(bool focused) => Guard(() =>
        {
            // Losing focus cuts speech; regaining it clears a stop and reads the current ending or
            // detail afresh.
            if (!focused) { Suspend(); return; }
            if (IsActive) { _stopped = false; _snapshot = string.Empty; _manual = false; Schedule(); }
        });

        /// <summary>
        /// Missing or inactive text gives an empty label; the readers swap an empty name or title
        /// for the missing-label text.
        /// </summary>
        private static string Label(TMP_Text? text) => text && text!.isActiveAndEnabled ? text!.Label() : string.Empty;

        /// <summary>
        /// The flag only turns true here; a false result keeps an earlier true.
        /// </summary>
        private void Speak(string text, bool automatic) => _hasSpeech = _speech.Speak(text, !automatic) || _hasSpeech;

        private void Suspend()
        {
            // Drops any pending read and its repeat or manual marks.
            _pending = _repeat = _manual = false;
            if (_hasSpeech) _speech.Stop();
            _hasSpeech = false;
        }

        private void ClearDetail()
        {
            _detail = null;
            _detailTitle = _detailBody = null;
            _titleWritten = _bodyWritten = false;
        }

        internal void Reset()
        {
            if (_controller && _tap is not null) _controller!.EventCommonOperateTap -= _tap;
            Suspend();
            _controller = null; _tap = null;
            _root = _list = null;
            _grid = null;
            _heading = null;
            ClearDetail();
            _snapshot = string.Empty;
            _entered = _stopped = false;
            // Bumping the generation makes every earlier snapshot key unmatchable.
            _generation++;
        }

        private void Trace(string text)
        {
            // Diagnostics output is capped at 160 trace lines per handler.
            if (_diagnostics && _traceCount++ < 160) _log(text);
        }

        private void Guard(Action action)
        {
            // After a failure every guarded call returns at once, leaving the ending screen
            // unvoiced.
            if (_failed) return;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _failed = true;
                Reset();
                _log($"ENDING_DISABLED_AFTER_ERROR {ex}");
                _speech.Speak(Loc.Get("EndingFailed"), false);
            }
        }
    }

    /// <summary>
    /// Builds the spoken strings: a brief of name and state joined with a full-width comma, and
    /// list or detail text joined by a newline and passed through StoryText.Paragraphs.
    /// </summary>
    internal static class EndingText
    {
        internal static string Brief(string name, string state) => BelbeMex.Story.StoryText.Join(new[] { name, state }, "，");

        internal static string List(string title, string current)
            => BelbeMex.Story.StoryText.Paragraphs(BelbeMex.Story.StoryText.Join(new[] { title, current }, "\n"));

        internal static string Details(string title, string description)
            => BelbeMex.Story.StoryText.Paragraphs(BelbeMex.Story.StoryText.Join(new[] { title, description }, "\n"));
    }
}
