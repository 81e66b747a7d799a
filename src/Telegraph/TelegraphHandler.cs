/*
 * Turns the telegraph mini-game's on-screen state into spoken announcements. The handler binds to
 * one telegraph view at a time, looks up its dial handle, reply handle, target pointer, gear
 * container and submit button, and subscribes to native input taps and two game events. Hooks for
 * UI activity, alpha, interactability, tweens and window focus mostly either mark a read as
 * pending through Request or cancel it through Suspend. CompletePendingRead then does the work
 * once: it builds text from the current gear, the target gear and the round, and speaks only what
 * changed since the last snapshot unless the user asked for a repeat or an overview. Every entry
 * point runs inside Guard, so any exception disables the handler permanently, unbinds it and
 * speaks a failure message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Il2CppInterop.Runtime;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;
using BasicFunction;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace BelbeMex.Telegraph
{
    internal sealed partial class TelegraphHandler
    {
        private readonly TolkSpeech _speech;
        private readonly Action<string> _log;
        private readonly bool _diagnostics;

        private BaseView _view;
        private BaseView _opView;
        private MiNiGameBaseController _native;
        private RectTransform _handle, _reply, _pointer, _gears;
        private CanvasGroup _group;
        private Button _submit;
        /// <summary>
        /// Pointer of the bound view's view model; together with the view pointer it tells a
        /// re-enable of the same instance apart from a new one.
        /// </summary>
        private nint _owner;
        private VirtualControllerManager _controller;
        private Il2CppSystem.Action<string> _tap;
        private EventManager _events;
        private Il2CppSystem.Action<EventParam> _changed, _dialogBegin;
        /// <summary>
        /// Incremented by every Reset, so tween notices captured before a rebind no longer match
        /// and are ignored.
        /// </summary>
        private long _generation;
        /// <summary>
        /// Counts diagnostic lines so that at most 160 are ever logged.
        /// </summary>
        private int _traces;
        private bool? _sourcesVerified;
        private bool _pending, _manual, _repeat, _overview, _entered, _stopped, _submitFinished;
        private bool _completed, _frameRetry, _hasSpeech, _unavailableSpoken, _failed;
        /// <summary>
        /// Last seen activeSelf per GameObject pointer, so repeated hook calls reporting an
        /// unchanged state do not trigger another read or suspend.
        /// </summary>
        private readonly Dictionary<nint, bool> _activeStates = new();
        /// <summary>
        /// Last seen alpha class per CanvasGroup pointer: 0 for hidden, 1 for opaque, -1 for
        /// anything in between.
        /// </summary>
        private readonly Dictionary<nint, int> _alphaStates = new();
        /// <summary>
        /// -1 means no round has been announced since the last Reset.
        /// </summary>
        private int _round = -1;
        /// <summary>
        /// Last read state as "round:currentId:targetId", compared against the next read to decide
        /// what to speak.
        /// </summary>
        private string _snapshot = string.Empty;
        private string _wait = string.Empty;
        /// <summary>
        /// Input names passed to UiAccess.KeyReserved when checking whether the R key is already
        /// taken.
        /// </summary>
        private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
        {
            "Left", "Right", "Up", "Down", "Telegraph_Sure", "OpenOrClosePage", "Cancel",
            "Confirm", "HintSystem", "HintSystemLB", "HintSystemRB"
        };

        /// <summary>
        /// Kind is 0 for an unrelated tween, 1 for the handle, reply or pointer, and 2 for the
        /// submit button; Generation ties the notice to one binding.
        /// </summary>
        internal readonly record struct TweenNotice(long Generation, int Kind, bool Completed);
        private sealed record Gear(string Id, float Angle, string Text);

        internal TelegraphHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
        {
            _speech = speech; _log = log; _diagnostics = diagnostics;
        }

        private bool Active => !_failed && UiAccess.Active(_view);

        internal void OnEnabled(BaseView view)
        {
            // A view with a different script only triggers a refresh of the telegraph already
            // bound, if there is one.
            Guard(() =>
            {
                if (UiAccess.Script(view) != "LittleGameTelegraph_Manager")
                {
                    if (Active) Request();
                    return;
                }
                // Same view and same view model: refresh without rebinding, which avoids
                // subscribing to input and events a second time.
                if (_view?.Pointer == view.Pointer && _owner == view.viewModel?.Pointer)
                {
                    Request();
                    return;
                }
                // Reset first so the previous view's subscriptions are removed before new ones are
                // added.
                Reset();
                _view = view;
                _owner = view.viewModel?.Pointer ?? IntPtr.Zero;
                _native = view.TryCast<MiNiGameBaseController>();
                _group = view.GetComponent<CanvasGroup>();
                _opView = UiAccess.Binding<BaseView>(view, "opHandelCtrlBV");
                _handle = _opView ? UiAccess.Binding<RectTransform>(_opView, "optionHandelTransform") : null;
                _reply = UiAccess.Binding<RectTransform>(view, "submitHandelRectTrans");
                _pointer = UiAccess.Binding<RectTransform>(view, "targetGrearPointerRectTrans");
                _gears = UiAccess.Binding<RectTransform>(view, "gearContainer");
                _submit = UiAccess.Binding<Button>(view, "submitButton");
                // A missing controller or event manager throws, which Guard turns into a permanent
                // disable.
                _controller = VirtualControllerManager.Ins
                    ?? throw new InvalidOperationException("Missing telegraph input controller");
                // The converted delegate is kept in a field because Reset must remove this exact
                // instance.
                _tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(
                    (Action<string>)OnNativeTap);
                _controller.EventCommonOperateTap += _tap;
                _events = EventManager.Ins
                    ?? throw new InvalidOperationException("Missing telegraph event manager");
                _changed = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(
                    (Action<EventParam>)(_ =>
                    {
                        if (Active) Request();
                    }));
                _dialogBegin = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(
                    (Action<EventParam>)(_ =>
                    {
                        if (Active) Suspend();
                    }));
                _events.AddListener("MiniGameWorkModeChanged", _changed);
                _events.AddListener("立绘结束", _changed);
                _events.AddListener("立绘开始", _dialogBegin);
                Request();
                Trace($"TELEGRAPH_ENABLED owner={view.GetInstanceID()}");
            });
        }

        internal void OnStarted(BaseView view)
        {
            Guard(() =>
            {
                if (Active && view.transform.IsChildOf(_view.transform)) Request();
            });
        }

        internal void OnDisabled(BaseView view)
        {
            Guard(() =>
            {
                // When the bound view itself is disabled, ReadCompletion gets one last chance to
                // run while the bindings are still set, then everything is released.
                if (_view?.Pointer == view.Pointer)
                {
                    ReadCompletion();
                    Reset();
                    return;
                }
                if (Active) Request();
            });
        }

        internal void OnActiveChanged(GameObject target) => Guard(() =>
        {
            // Only changes to the bound view or one of its ancestors matter, because only those
            // can hide it.
            if (!Active || !target || !_view.transform.IsChildOf(target.transform)) return;
            if (_activeStates.TryGetValue(target.Pointer, out var state) && state == target.activeSelf) return;
            _activeStates[target.Pointer] = target.activeSelf;
            // The stored key is activeSelf, but the action follows activeInHierarchy, so
            // activating an object under a still inactive parent suspends instead of reading.
            if (target.activeInHierarchy) Request();
            else Suspend();
        });

        internal void OnAlphaChanged(CanvasGroup group, float alpha) => Guard(() =>
        {
            if (!Active || !group || !_view.transform.IsChildOf(group.transform)) return;
            var zero = alpha <= 0f;
            var one = alpha >= 1f;
            // Example: alpha 0.5 maps to -1, which is recorded but triggers nothing; a later 1.0
            // then differs and requests a read.
            var value = zero ? 0 : one ? 1 : -1;
            if (_alphaStates.TryGetValue(group.Pointer, out var state) && state == value) return;
            _alphaStates[group.Pointer] = value;
            if (zero) Suspend();
            else if (one) Request();
        });

        internal void OnInteractableChanged(CanvasGroup group, bool value) => Guard(() =>
        {
            if (Active && group.Pointer == _group?.Pointer)
            {
                if (value) Request();
                else Suspend();
            }
        });

        internal TweenNotice CaptureTween(Tween tween)
        {
            // Stays default (generation 0, kind 0) when inactive or on error, and OnTweenEnded
            // ignores kind 0.
            TweenNotice notice = default;
            Guard(() =>
            {
                if (!Active || tween?.target is null) return;
                var target = tween.target.Pointer;
                var kind = 0;
                if (new[] { _handle, _reply, _pointer }.Any(r => r && r.Pointer == target))
                    kind = 1;
                else if (_submit != null && _submit.Pointer == target)
                    kind = 2;
                // The generation is captured when the tween is seen so that an end reported after
                // a rebind can be discarded.
                notice = new TweenNotice(_generation, kind, tween.isComplete);
            });
            return notice;
        }

        internal void OnTweenEnded(TweenNotice notice) => Guard(() =>
        {
            if (!Active || _stopped || notice.Kind == 0 || notice.Generation != _generation) return;
            // Only a completed submit tween marks a submission as finished, which later lets the
            // read announce whether the round was passed.
            if (notice.Kind == 2 && notice.Completed) _submitFinished = true;
            Request();
            Trace($"TELEGRAPH_TWEEN_END kind={notice.Kind} complete={notice.Completed}");
        });

        private void OnNativeTap(string input) => Guard(() =>
        {
            if (!Active || !Application.isFocused
                || input is not ("Left" or "Right" or "Telegraph_Sure") || !Ready()) return;
            _stopped = false;
            // Dial turns set _manual, which interrupts current speech and shortens the text to the
            // gear name; a confirm tap only clears a stop.
            _manual |= input is "Left" or "Right";
            Request();
        });

        private void Request()
        {
            // Ignored while stopped; clearing _frameRetry gives each fresh request its own single
            // frame retry.
            if (!_stopped) { _pending = true; _frameRetry = false; }
        }

        private bool Wait(string reason)
        {
            // Logs a wait reason only when it changes, so a condition that stays blocked over many
            // frames is traced once.
            if (_wait != reason)
            {
                _wait = reason;
                Trace("TELEGRAPH_WAIT reason=" + reason);
            }
            // Always false, so a readiness check can return Wait(reason) directly.
            return false;
        }

        private bool VerifySources()
        {
            // Each entry pairs a path under the game root with an expected uppercase hex SHA-256
            // digest.
            var sources = new[]
            {
                ("shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_minigame_chapter_3_minigame.bundle",
                    "DBF48CEAD34A841552F9AE824367974FDEF7E64E57D99DFC5DA61CA55E4FB5EC"),
                ("shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_ui_小游戏.bundle",
                    "5BB6B953425CF3B8C7CA19A8B3854AA6D6CAC141E45BDEA2B7F9B4A770850E1C")
            };
            foreach (var (path, hash) in sources)
            {
                var file = Path.Combine(Paths.GameRootPath, path);
                // A missing file fails the check immediately, before any hashing.
                if (!File.Exists(file)) return false;
                using var stream = File.OpenRead(file);
                using var sha = System.Security.Cryptography.SHA256.Create();
                // Convert.ToHexString emits uppercase hex, matching the case of the stored
                // digests.
                if (Convert.ToHexString(sha.ComputeHash(stream)) != hash) return false;
            }
            return true;
        }

        /// <summary>
        /// Requires an active, enabled image with a sprite, a non-zero own alpha and a non-zero
        /// inherited alpha, and UiAccess.Shown on its transform.
        /// </summary>
        private static bool Visible(Image image) => image && image.isActiveAndEnabled &&
            image.overrideSprite && image.color.a > 0f &&
            image.canvasRenderer.GetInheritedAlpha() > 0f && UiAccess.Shown(image.transform);

        private static bool ImageMatches(RectTransform rect, string name, int width, int height)
        {
            var image = rect.GetComponent<Image>();
            // A scaled image is rejected, as is an image that fails Visible.
            if (!Visible(image) || rect.localScale != Vector3.one) return false;
            var sprite = image.overrideSprite;
            var area = sprite.rect;
            var texture = sprite.texture;
            // Passes only when sprite and texture share the given name and the sprite covers the
            // whole texture from its origin at exactly width by height.
            return texture && sprite.name == name && texture.name == name &&
                area.x == 0 && area.y == 0 && area.width == width && area.height == height &&
                texture.width == width && texture.height == height;
        }

        private bool CanOperate =>
            InvestigationAccess.ResultBool(UiAccess.Value(_view, "m_ogbHandler")
                ?? throw new InvalidOperationException("Missing telegraph operation owner"), "get_CanOperate");

        private static bool Moving(RectTransform target) => DOTween.IsTweening(target);

        private static string Format(string key, params object[] values) =>
            string.Format(Loc.Culture, Loc.Get(key), values);

        private static bool Reserved(KeyCode key) =>
            UiAccess.KeyReserved(key, key == KeyCode.R ? Inputs : null);

        /// <summary>
        /// A help line is replaced by an empty string when its key is reserved by something else.
        /// </summary>
        private static string Help() => StoryText.Join(new[]
        {
            Loc.Get("TelegraphNativeHelp"),
            Reserved(KeyCode.R) ? string.Empty : Loc.Get("TelegraphRepeatHelp"),
            Reserved(KeyCode.F6) ? string.Empty : Loc.Get("TelegraphOverviewHelp"),
            Reserved(KeyCode.F7) ? string.Empty : Loc.Get("TelegraphStopHelp")
        }, "\n");

        internal void CompletePendingRead()
        {
            if (!_pending || _failed) return;
            Guard(() =>
            {
                // Cleared first, so an early return does not leave the read queued.
                _pending = false;
                if (_stopped || _completed) { ClearRequest(); return; }
                if (ReadCompletion()) return;
                if (!Ready())
                {
                    // The non-exclusive frame block gets exactly one retry on a later call; if it
                    // is still blocked, the request is dropped.
                    if (_wait == "nonexclusive_frame_blocked" && !_frameRetry)
                    {
                        _frameRetry = true;
                        _pending = true;
                        return;
                    }
                    ClearRequest();
                    return;
                }
                _frameRetry = false;
                var gears = CurrentGears();
                if (gears is null)
                {
                    // The unavailable message is spoken once per stretch of unavailability unless
                    // the user explicitly asks for a repeat or an overview.
                    if (!_unavailableSpoken || _repeat || _overview)
                        Say(Loc.Get("TelegraphUnavailable"), _repeat || _overview);
                    _unavailableSpoken = true;
                    ClearRequest();
                    return;
                }
                _unavailableSpoken = false;
                var round = InvestigationAccess.Int(_view.viewModel, "curRound");
                // Only rounds 0 and 1 are valid; any other value throws and disables the handler.
                if (round is < 0 or > 1)
                    throw new InvalidOperationException("Unknown telegraph round");
                var manual = _manual || _repeat || _overview;
                // While the target pointer moves, only the round result and a moving notice are
                // spoken; recording the round here keeps the later read from announcing the result
                // a second time.
                if (Moving(_pointer))
                {
                    if (_submitFinished && round > _round && _round >= 0)
                        Say(Loc.Get("TelegraphRoundPassed"), false);
                    _submitFinished = false;
                    _round = round;
                    if (_repeat || _overview) Say(Loc.Get("TelegraphTargetMoving"), true);
                    _overview = _repeat = false;
                    return;
                }
                // The dial is not readable while operation is blocked, a reply is in progress, the
                // handle is aligning or being dragged, or either handle is tweening.
                if (!CanOperate || !_submit.interactable
                    || InvestigationAccess.Bool(_opView.viewModel, "alignAniming")
                    || InvestigationAccess.Bool(_opView.viewModel, "m_isDragging")
                    || Moving(_handle) || Moving(_reply))
                {
                    if (_repeat || _overview)
                        Say(Loc.Get(!_submit.interactable ? "TelegraphReplying"
                            : "TelegraphHandleMoving"), true);
                    _overview = _repeat = false;
                    return;
                }
                var currentId = StoryText.Clean(UiAccess.Value(_opView.viewModel, "curGearName")
                    ?.ToString());
                // The current gear must match both the reported name and the handle's actual
                // angle; a mismatch is spoken as no gear.
                var current = gears.SingleOrDefault(g => g.Id == currentId &&
                    TelegraphDial.SameAngle(_handle.localEulerAngles.z, g.Angle));
                var targetId = TelegraphDial.AtAngle(_pointer.localEulerAngles.z);
                var target = gears.SingleOrDefault(g => g.Id == targetId);
                // Example: round 0 with current gear A and target B gives "0:A:B".
                var snapshot = $"{round}:{current?.Id}:{target?.Id}";
                var parts = new List<string>();
                if (!_entered)
                    parts.Add(Loc.Get("TelegraphIntroduction"));
                if (_submitFinished && _entered)
                    parts.Add(Loc.Get(round > _round ? "TelegraphRoundPassed" : "TelegraphNotPassed"));
                if (!_entered || manual || _submitFinished || snapshot != _snapshot)
                {
                    // For a plain dial turn only the gear text is spoken; repeat and overview use
                    // the longer current-gear phrasing.
                    parts.Add(current is null ? Loc.Get("TelegraphNoGear") : manual && !_repeat &&
                        !_overview ? current.Text : Format("TelegraphCurrent", current.Text));
                    // Round and target are repeated only when the target changed; a previous
                    // "0:A:B" followed by "0:C:B" speaks only gear C.
                    if (!_entered || _repeat || _overview || round != _round ||
                        target?.Id != _snapshot.Split(':').LastOrDefault())
                    {
                        parts.Add(Format("TelegraphRound", round + 1));
                        parts.Add(target is null ? Loc.Get("TelegraphTargetUnavailable")
                            : Format("TelegraphTarget", target.Text));
                    }
                    if (_overview)
                        parts.Add(Format("TelegraphDialOrder", StoryText.Join(
                            gears.Select(g => g.Text), Loc.Get("TelegraphSeparator"))));
                    if (!_entered || _repeat || _overview) parts.Add(Help());
                    // Manual reads pass true to Speak, which is how dial turns and shortcuts
                    // interrupt the ongoing announcement.
                    Say(StoryText.Join(parts, "\n"), manual);
                    Trace($"TELEGRAPH_READ round={round} current={current?.Id ?? "none"} target={target?.Id ?? "none"} submit={_submitFinished} repeat={_repeat} overview={_overview}");
                }
                _entered = true; _snapshot = snapshot; _round = round;
                ClearRequest();
            });
        }

        internal bool OnShortcut(bool repeat, bool overview, bool stop)
        {
            var handled = false;
            Guard(() =>
            {
                // The reserved-key check follows priority: stop uses F7, otherwise overview uses
                // F6, otherwise repeat uses R; a reserved key stays unhandled so its owner still
                // gets it.
                if (!(repeat || overview || stop) || !Ready() || Reserved(stop ? KeyCode.F7 : overview
                    ? KeyCode.F6 : KeyCode.R))
                    return;
                handled = true;
                if (stop) { Stop(); return; }
                _stopped = false;
                _repeat = repeat; _overview = overview;
                Request();
            });
            return handled;
        }

        internal void Stop()
        {
            if (!Active) return;
            // Stopped stays set until a tap, a shortcut or Reset clears it, and Request ignores
            // every hook in the meantime.
            _stopped = true;
            ClearRequest();
            _speech.Stop();
        }

        private void ClearRequest() =>
            _pending = _manual = _repeat = _overview = _submitFinished = false;

        private void Suspend()
        {
            ClearRequest();
            // Stops speech only if this handler spoke since the last suspend, so speech from
            // elsewhere is not cut off.
            if (_hasSpeech) _speech.Stop();
            _hasSpeech = false;
        }

        private void Say(string text, bool manual)
        {
            _speech.Speak(StoryText.Paragraphs(text), manual);
            _hasSpeech = true;
        }

        internal void OnFocusChanged(bool focused)
        {
            if (!focused) Suspend();
            else if (Active) Request();
        }

        internal void Reset()
        {
            // Bumping the generation invalidates any TweenNotice captured for the old binding.
            _generation++;
            ClearRequest();
            if (_controller is not null && _tap is not null) _controller.EventCommonOperateTap -= _tap;
            if (_events is not null && _changed is not null)
            {
                _events.RemoveListener("MiniGameWorkModeChanged", _changed);
                _events.RemoveListener("立绘结束", _changed);
            }
            if (_events is not null && _dialogBegin is not null)
                _events.RemoveListener("立绘开始", _dialogBegin);
            _controller = null; _tap = null; _events = null; _changed = null; _dialogBegin = null;
            _view = _opView = null; _native = null;
            _handle = _reply = _pointer = null; _submit = null; _group = null; _gears = null;
            _owner = IntPtr.Zero; _activeStates.Clear(); _alphaStates.Clear(); _sourcesVerified = null;
            _round = -1; _snapshot = _wait = string.Empty;
            // _failed and _traces are left unchanged, so a disabled handler stays disabled and the
            // trace limit counts across bindings.
            _entered = _stopped = _completed = _frameRetry = _hasSpeech = _unavailableSpoken = false;
        }

        private void Trace(string text)
        {
            if (_diagnostics && _traces++ < 160) _log(text);
        }

        private void Guard(Action action)
        {
            // After a failure every guarded call becomes a no-op; Active is also false, so
            // unguarded paths such as Stop do nothing either.
            if (_failed) return;
            try { action(); }
            catch (Exception exception)
            {
                // Reset runs before logging and speaking so the event and input subscriptions are
                // released even if those later steps fail.
                _failed = true; Reset();
                _log($"TELEGRAPH_DISABLED_AFTER_ERROR {exception}");
                _speech.Speak(Loc.Get("TelegraphFailed"), false);
            }
        }
    }
}
