/*
 * Speaks the selected suspect on the criminal identification page through the speech output. UI
 * events from the page and its overlays only mark a read as pending. CompletePendingRead then
 * checks through Prepare that the page, its suspect list and the scroll view are ready, and Read
 * speaks only what changed. Shortcuts either repeat the whole entry or stop speech and hold it
 * until the selection changes. Reset clears all per-page state and unhooks the controller event.
 * Any exception inside Guard sets _failed, which nothing here clears, so the handler stays off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ILRuntime.CLR.Method;
using ILRuntime.Mono.Cecil;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.Runtime.Intepreter.OpCodes;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BasicFunction;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;
using Object = UnityEngine.Object;

namespace BelbeMex.Identification
{
    internal sealed partial class IdentificationHandler
    {
        /// <summary>
        /// Key names handed to UiAccess.KeyReserved when deciding whether a shortcut key is taken.
        /// </summary>
        private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
        {
            "Left", "Right", "Confirm", "Cancel", "HintSystem", "HintSystemLB", "HintSystemRB"
        };
        private readonly TolkSpeech _speech;
        private readonly Action<string> _log;
        private readonly bool _diagnostics;
        private readonly IdentificationResetFix _resetFix;
        private BaseView _page, _list;
        private SuperScrollView.LoopListView3 _loop;
        private VirtualControllerManager _controller;
        /// <summary>
        /// Keeps the converted delegate so that Reset can remove the same instance from
        /// EventCommonOperate.
        /// </summary>
        private Il2CppSystem.Action<string> _keep;
        /// <summary>
        /// Pointer of curCharaData when a stop was made; a read stays held while the list still
        /// reports this pointer.
        /// </summary>
        private IntPtr _selection;
        /// <summary>
        /// Incremented by each Reset and written into traces to tell page sessions apart.
        /// </summary>
        private long _generation;
        private int _traceCount;
        private bool _pending, _manual, _repeat, _stopped, _hasSpeech, _inputReady, _failed;
        /// <summary>
        /// _snapshot is the suspect pointer plus its text as last spoken; emptying it makes the
        /// next read speak again.
        /// </summary>
        private string _header = string.Empty, _snapshot = string.Empty, _waitReason = string.Empty;

        internal IdentificationHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
        {
            _speech = speech; _log = log; _diagnostics = diagnostics;
            _resetFix = new(speech, log, diagnostics);
        }
        internal bool IsActive => !_failed && UiAccess.Active(_page);
        /// <summary>
        /// Only flags the read; CompletePendingRead does the work later.
        /// </summary>
        private void Schedule() => _pending = true;

        internal void OnEnabled(BaseView view)
        {
            Guard(() =>
            {
                if (UiAccess.Script(view) == "IdentifyCriminalPage")
                {
                    // Reset runs before the new page is stored, so state and the event hook from
                    // an earlier page never carry over.
                    Reset(); _page = view;
                    _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing identification input controller");
                    _keep = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(
                        new Action<string>(OnNativeBrowse));
                    _controller.EventCommonOperate += _keep;
                    Schedule(); Trace($"IDENTIFY_ENABLED owner={view.GetInstanceID()} generation={_generation}"); return;
                }
                // These covering pages cut the current speech while they are open.
                if (IsActive && (UiAccess.Script(view) is "NormalPop" or "ContinuePage" or "SettingPage" or "SaveOrLoadGamePage" or "HintSystem.HintContentPage"))
                    Suspend();
            });
        }
        internal void OnStarted(BaseView view) => Guard(() =>
        {
            if (_page?.Pointer == view.Pointer || IsActive && UiAccess.Script(view) is "SuspectList" or "CriminalItem")
                Schedule();
        });
        internal void OnDisabled(BaseView view) => Guard(() =>
        {
            // The page itself closing drops everything; a covering page closing lifts the stop and
            // rereads.
            if (_page?.Pointer == view.Pointer) { Reset(); return; }
            if (IsActive && UiAccess.Script(view) is "NormalPop" or "ContinuePage" or "SettingPage" or "SaveOrLoadGamePage" or "HintSystem.HintContentPage")
                OnModalClosed();
        });
        internal void OnModalClosed() => Guard(() =>
        {
            // Clearing _stopped lifts a stop, and the empty snapshot makes the next read speak
            // even if nothing changed.
            if (IsActive) { _manual = _repeat = _stopped = false; _snapshot = string.Empty; Schedule(); }
        });
        internal void OnTextChanged(TMP_Text text) => Guard(() =>
        {
            if (!IsActive || text == null || !text.transform.IsChildOf(_page.transform)) return;
            // A mouse press or release in the same frame counts as manual browsing.
            if (Input.GetMouseButtonDown(0) || Input.GetMouseButtonUp(0)) _manual = true;
            Schedule();
        });
        internal void OnActiveChanged(GameObject target) => Guard(() =>
        {
            if (IsActive && target != null && (target.transform.IsChildOf(_page.transform) || _page.transform.IsChildOf(target.transform))) Schedule();
        });
        internal void OnAlphaChanged(CanvasGroup group, float alpha) => Guard(() =>
        {
            if (!IsActive) return;
            // On the page's own canvas group, alpha 0 acts as hiding the page and any other alpha
            // acts as a covering page closing.
            if (group && group.gameObject.Pointer == _page.gameObject.Pointer) { if (alpha == 0f) Suspend(); else OnModalClosed(); return; }
            if (group && ReferenceEquals(group.gameObject, _page.gameObject) && alpha > 0f) Schedule();
        });
        internal void OnInteractableChanged(CanvasGroup group, bool value) => Guard(() =>
        {
            if (IsActive && group && group.gameObject.Pointer == _page.gameObject.Pointer) { if (value) Schedule(); else Suspend(); }
        });
        private void OnNativeBrowse(string input)
        {
            Guard(() =>
            {
                // Prepare(false) ignores a stop, so browsing with Left or Right is read even after
                // a stop.
                if (input is not "Left" and not "Right" || !Prepare(false)) return;
                _manual = true; _repeat = false; Schedule();
            });
        }
        private static string Visible(TMP_Text text) => text && text.isActiveAndEnabled && text.alpha > 0f && text.canvasRenderer.GetInheritedAlpha() > 0f ? UiAccess.Label(text) : string.Empty;
        /// <summary>
        /// A missing field throws, and Guard turns that into disabling the handler.
        /// </summary>
        private static bool State(Il2CppSystem.Object model, string field) =>
            (UiAccess.Value(model, field) ?? throw new InvalidOperationException("Missing identification state " + field)).Unbox<bool>();
        private string Help()
        {
            // Submit text gets the Unavailable word when the button is not interactable; the
            // cancel line depends on CanCancel.
            bool cancel = State(_page.viewModel, "<CanCancel>k__BackingField");
            Button submit = UiAccess.Binding<Button>(_page, "submitBtn");
            string submitText = submit && submit.isActiveAndEnabled && UiAccess.Shown(submit.transform)
                ? StoryText.Join(new[] { Visible(UiAccess.Binding<TMP_Text>(_page, "submitButtonText")), submit.IsInteractable() ? string.Empty : Loc.Get("Unavailable") }, "，") : string.Empty;
            return StoryText.Join(new[] { submitText, Loc.Get("IdentifyHelp"), Loc.Get(cancel ? "IdentifyCancelHelp" : "IdentifyCannotCancel"), Loc.Get("IdentifySpeechHelp") }, "\n");
        }

        /// <summary>
        /// Returns false on a plain browse, so CompletePendingRead keeps _manual set and speaks
        /// once the text appears.
        /// </summary>
        private bool Missing(bool repeat)
        {
            if (repeat) _speech.Speak(Loc.Get("MissingIdentifyText"), true);
            return repeat;
        }

        /// <summary>
        /// Whether the page can be browsed or read: it is active, shown and takes input, and its
        /// suspect list and the list's scroll view are there. For a read, a stop holds while the
        /// suspect is still the one it was made on. Each refusal is traced once with its reason.
        /// </summary>
        private bool Prepare(bool read)
        {
            if (!IsActive || !Application.isFocused) return Wait("inactive");
            if (!UiAccess.Active(_list) || !_list.transform.IsChildOf(_page.transform))
            {
                // The list is searched again when it is lost or no longer under the page; the
                // cached scroll view belonged to the old list.
                _list = _page.GetComponentsInChildren<BaseView>(false).FirstOrDefault(view => UiAccess.Script(view) == "SuspectList");
                _loop = null;
            }
            if (!_list) return Wait("list");
            if (!_loop) _loop = _list.GetComponentInChildren<SuperScrollView.LoopListView3>(true);
            if (!_loop || !_loop.isActiveAndEnabled) return Wait("scroll");
            if (!UiAccess.Shown(_page.transform)) return Wait("hidden");
            // Losing input clears _inputReady, so regaining it empties the snapshot and forces a
            // fresh read.
            if (!UiAccess.HasInput(_page)) { _inputReady = false; return Wait("input"); }
            // Input coming back, as when a covering page closes, reads the screen again.
            if (!_inputReady) { _inputReady = true; _snapshot = string.Empty; }
            if (read && _stopped)
            {
                if ((UiAccess.Value(_list, "curCharaData")?.Pointer ?? IntPtr.Zero) == _selection) return Wait("stopped");
                _stopped = false;
            }
            // Clearing the reason lets the next refusal be traced again.
            _waitReason = string.Empty;
            return true;
        }

        /// <summary>
        /// Reads the selected suspect. The page title leads whenever it changed, and then, as on a
        /// repeat, the help follows; browsing gives the name, or the whole entry when the same
        /// suspect's text changed. False while the suspect's text is not there yet.
        /// </summary>
        private bool Read(bool repeat)
        {
            Il2CppSystem.Object data = UiAccess.Value(_list, "curCharaData");
            string name = Visible(UiAccess.Binding<TMP_Text>(_list, "nameText"));
            if (data is null || name.Length == 0) return Missing(repeat);
            string description = Visible(UiAccess.Binding<TMP_Text>(_list, "descText"));
            string header = Visible(UiAccess.Binding<TMP_Text>(_page, "titleText"));
            string details = StoryText.Paragraphs(StoryText.Join(new[] { name, description }, "\n"));
            string snapshot = StoryText.Join(new[] { data.Pointer.ToString(), details }, "\n");
            // Nothing new and no repeat: nothing is spoken, but true still counts as done.
            if (snapshot == _snapshot && header == _header && !repeat) return true;
            bool full = repeat || header != _header;
            // Example: browsing from suspect A to suspect B leaves _snapshot starting with A's
            // pointer, so same is false and only B's name is spoken. If B's description appears
            // afterwards, the snapshot starts with B's pointer, so the name and description are
            // spoken.
            bool same = _snapshot.StartsWith(data.Pointer + "\n", StringComparison.Ordinal);
            string text = full ? StoryText.Join(new[] { header, details, Help() }, "\n") : same ? details : name;
            _header = header;
            _snapshot = snapshot;
            Trace($"IDENTIFY_READ owner={_page.GetInstanceID()} generation={_generation} manual={_manual} repeat={repeat} full={full} length={text.Length}");
            // Once set, _hasSpeech stays true until Suspend.
            _hasSpeech = _speech.Speak(text, _manual || repeat) || _hasSpeech;
            return true;
        }

        internal void CompletePendingRead()
        {
            if (!_pending) return;
            Guard(() =>
            {
                _pending = false;
                // A refused read drops the manual and repeat flags instead of keeping them for
                // later.
                if (!Prepare(true)) { _manual = _repeat = false; return; }
                if (Read(_repeat)) _manual = false;
                _repeat = false;
            });
        }

        /// <summary>
        /// True whenever the page is ready for the shortcut, even when the key is reserved and
        /// nothing else is done.
        /// </summary>
        internal bool OnShortcut(bool repeat, bool stop)
        {
            bool handled = false;
            Guard(() =>
            {
                if ((!repeat && !stop) || !Prepare(false)) return;
                handled = true;
                // F7 is checked for stop and R for repeat.
                if (UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.R, Inputs)) return;
                if (stop)
                {
                    _selection = UiAccess.Value(_list, "curCharaData")?.Pointer ?? IntPtr.Zero;
                    // The selection is taken before Suspend, so any later read waits until the
                    // list reports another suspect.
                    Suspend(); _speech.Stop(); _stopped = true;
                }
                else { _manual = _repeat = true; _stopped = false; Schedule(); CompletePendingRead(); }
            });
            return handled;
        }
        internal void OnFocusChanged(bool focused) => Guard(() => { if (!focused) Suspend(); else OnModalClosed(); });
        /// <summary>
        /// Speech is stopped only when this handler has spoken since the last Suspend.
        /// </summary>
        private void Suspend() { _pending = _manual = _repeat = false; if (_hasSpeech) _speech.Stop(); _hasSpeech = false; }
        internal void Reset()
        {
            Suspend(); _resetFix.Reset();
            if (_controller && _keep != null) _controller.EventCommonOperate -= _keep;
            _controller = null; _keep = null; _page = _list = null; _loop = null;
            _header = _snapshot = _waitReason = string.Empty; _selection = IntPtr.Zero;
            // Incrementing _generation marks the start of a new session in traces.
            _inputReady = _stopped = false; _generation++;
        }
        private bool Wait(string reason)
        {
            // Each reason is traced once in a row, not on every refused check.
            if (_waitReason != reason)
            {
                _waitReason = reason;
                Trace($"IDENTIFY_WAIT owner={(_page ? _page.GetInstanceID() : 0)} reason={reason}");
            }
            return false;
        }
        /// <summary>
        /// At most 128 traces are written over the handler's lifetime.
        /// </summary>
        private void Trace(string text) { if (_diagnostics && _traceCount++ < 128) _log(text); }
        private void Guard(Action action)
        {
            if (_failed) return;
            // A failure clears the page, logs the exception and tells the user the feature is off.
            try { action(); }
            catch (Exception ex) { _failed = true; Reset(); _log($"IDENTIFY_DISABLED_AFTER_ERROR {ex}"); _speech.Speak(Loc.Get("IdentifyFailed"), false); }
        }
    }
}
