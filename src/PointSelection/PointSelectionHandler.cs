/*
 * Voices a point-selection minigame page through the screen reader. OnEnabled binds the page's
 * image, cursor and confirmation transforms and subscribes to the virtual controller's tap, down
 * and up events. The other On* hooks only raise _pending or call Suspend. CompletePendingRead
 * later does the reading: it checks the game state, optionally moves the cursor to the next known
 * target, builds title, position and help text, and speaks it unless it equals the last snapshot.
 * Any exception caught by Guard sets _failed, which stops the handler for good and unsubscribes it
 * through Reset.
 */
using System;
using System.Collections.Generic;
using BasicFunction;
using HarmonyLib;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.Exploration;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.PointSelection;

internal sealed partial class PointSelectionHandler
{
    /// <summary>
    /// Inputs checked by UiAccess.KeyReserved in OnShortcut; the comparison is ordinal, so case
    /// must match exactly.
    /// </summary>
    internal static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
    {
        "Left", "Right", "Up", "Down", "Confirm", "Cancel",
        "FastForward", "OpenOrClosePage", "HintSystem",
        "HintSystemLB", "HintSystemRB", "Skip_Key"
    };

    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    /// <summary>
    /// Direction inputs currently down; while any is held, CompletePendingRead reads nothing, and
    /// the release event queues a new read.
    /// </summary>
    private readonly HashSet<string> _held = new(StringComparer.Ordinal);
    private BaseView? _page;
    private RectTransform? _content;
    private RectTransform? _cursor;
    private RectTransform? _confirm;
    private Image? _picture;
    private PointSelectionPictures.Profile? _profile;
    private VirtualControllerManager? _controller;
    private Il2CppSystem.Action<string>? _tap;
    private Il2CppSystem.Action<string>? _down;
    private Il2CppSystem.Action<string>? _up;
    /// <summary>
    /// Page id, state, target index and body of the last spoken read; an equal snapshot suppresses
    /// speech unless the read is manual or a repeat.
    /// </summary>
    private string _snapshot = string.Empty;
    private string _title = string.Empty;
    private string _wait = string.Empty;
    private int _traces;
    /// <summary>
    /// Index into _profile.Targets, or -1 when the position matches no named target.
    /// </summary>
    private int _index = -1;
    /// <summary>
    /// -1 for previous, 1 for next, 0 for none; consumed once by the next CompletePendingRead.
    /// </summary>
    private int _browse;
    private bool _pending;
    /// <summary>
    /// Manual and repeat reads interrupt current speech and bypass the snapshot check.
    /// </summary>
    private bool _manual;
    private bool _repeat;
    private bool _entered;
    /// <summary>
    /// Set by the stop shortcut; reads are dropped until a tap, a key release, a browse or a repeat
    /// clears it.
    /// </summary>
    private bool _stopped;
    /// <summary>
    /// Suspend stops speech only when this handler has spoken since the last suspend.
    /// </summary>
    private bool _hasSpeech;
    /// <summary>
    /// Once true, Guard runs nothing and IsActive stays false for this instance.
    /// </summary>
    private bool _failed;

    internal PointSelectionHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    internal bool IsActive => !_failed && UiAccess.Active(_page);

    internal bool IsModalActive => IsActive && _confirm != null
        && _confirm.gameObject.activeInHierarchy && !DialogueShowing();

    /// <summary>
    /// A missing field throws here, and under Guard that disables the handler.
    /// </summary>
    internal static bool DialogueShowing() => (UiAccess.StaticValue(
        "HotFix_Project.UIDialogBase", "<IsShowing>k__BackingField")
        ?? throw new InvalidOperationException("Missing dialogue visibility")).Unbox<bool>();

    internal static string Visible(TMP_Text? text)
    {
        // Text counts only when enabled with its own alpha and its inherited canvas alpha above
        // zero; otherwise an empty string is returned.
        return text != null && text.isActiveAndEnabled && text.color.a > 0f
            && text.canvasRenderer.GetInheritedAlpha() > 0f
                ? UiAccess.Label(text) : string.Empty;
    }

    internal static string Caption(UiAutoBgText? text)
    {
        TMP_Text? value = text != null ? text.textMesh : null;
        return text != null && text.isActiveAndEnabled && value != null && value.transform.IsChildOf(text.transform)
            ? Visible(value) : string.Empty;
    }

    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        // Another view appearing while this page is active silences speech and queues a re-read,
        // since that view may cover the page.
        if (UiAccess.Script(view) != "LittleGameGuanJianWeiZhi_Manager")
        {
            if (IsActive)
            {
                Suspend();
                _pending = true;
            }
            return;
        }
        // Reset runs first so the previous page's delegates are unsubscribed before new ones are
        // added.
        Reset();
        _page = view;
        _content = UiAccess.Value(view, "m_contentImageRT")?.TryCast<RectTransform>()
            ?? throw new InvalidOperationException("Missing point-selection image");
        _cursor = UiAccess.Value(view, "m_gamePadCursorRT")?.TryCast<RectTransform>()
            ?? throw new InvalidOperationException("Missing point-selection cursor");
        _confirm = UiAccess.Binding<RectTransform>(view, "SelectConfirm")
            ?? throw new InvalidOperationException("Missing point-selection confirmation");
        _picture = _content.GetComponent<Image>();
        _profile = PointSelectionPictures.Match(_picture);
        _controller = VirtualControllerManager.Ins
            ?? throw new InvalidOperationException("Missing point-selection input controller");
        // The converted delegates are kept in fields so Reset can remove the same instances.
        _tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(
            new Action<string>(OnNativeTap));
        _down = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(
            new Action<string>(input =>
        {
            if (IsActive && IsDirection(input)) _held.Add(input);
        }));
        _up = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(
            new Action<string>(input =>
        {
            if (IsActive && IsDirection(input))
            {
                _held.Remove(input);
                _manual = true;
                _stopped = false;
                _pending = true;
            }
        }));
        _controller.EventCommonOperateTap += _tap;
        _controller.EventCommonOperateDown += _down;
        _controller.EventCommonOperateUp += _up;
        _pending = true;
        Trace($"POINT_ENABLED owner={view.GetInstanceID()} named={_profile != null}");
    });

    private static bool IsDirection(string input) => input is
        "Left" or "Right" or "Up" or "Down";

    private void OnNativeTap(string input) => Guard(() =>
    {
        if (!IsActive || input is not ("Confirm" or "Cancel")) return;
        _pending = true;
        _stopped = false;
    });

    internal void OnStarted(BaseView view)
    {
        if (_page is not null && _page.Pointer == view.Pointer) _pending = true;
    }

    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        // Disabling this page unbinds everything; disabling any other view is treated as a modal
        // closing.
        if (_page != null && _page.Pointer == view.Pointer) Reset();
        else if (IsActive) OnModalClosed();
    });

    internal void OnTextChanged(TMP_Text text)
    {
        Guard(() =>
        {
            if (IsActive && text != null && text.transform.IsChildOf(_page!.transform)) _pending = true;
        });
    }

    internal void OnActiveChanged(GameObject target)
    {
        Guard(() =>
        {
            if (IsActive && target != null && (
                target.transform.IsChildOf(_page!.transform) ||
                _page!.transform.IsChildOf(target.transform))) _pending = true;
        });
    }

    internal void OnAlphaChanged(CanvasGroup group, float alpha) => Guard(() =>
    {
        if (!IsActive || group == null || !group.transform.IsChildOf(_page!.transform)) return;
        // Only the page's own group fading to zero suspends; any group under the page reaching
        // full alpha queues a read.
        if (alpha <= 0f && group.gameObject.Pointer == _page.gameObject.Pointer) Suspend();
        else if (alpha >= 1f) _pending = true;
    });

    internal void OnInteractableChanged(CanvasGroup group, bool value) => Guard(() =>
    {
        if (!IsActive || group == null || group.gameObject.Pointer != _page!.gameObject.Pointer) return;
        if (value) _pending = true;
        else Suspend();
    });

    internal void OnImageChanged(Image picture) => Guard(() =>
    {
        if (!IsActive || picture == null || _picture is null || _picture.Pointer != picture.Pointer) return;
        _profile = PointSelectionPictures.Match(picture);
        // A new picture invalidates the target index and the matched profile.
        _index = -1;
        _pending = true;
    });

    /// <summary>
    /// Logs only when the reason changes and always returns false, so a caller can return its
    /// result directly.
    /// </summary>
    private bool Wait(string reason)
    {
        if (_wait != reason)
        {
            _wait = reason;
            Trace("POINT_WAIT reason=" + reason);
        }
        return false;
    }

    /// <summary>
    /// CompletePendingRead treats 0 as choosing, 1 as silent and 2 as confirming; any other value
    /// throws.
    /// </summary>
    private int State() => InvestigationAccess.Int(_page!.viewModel, "gameState");

    private bool KeyboardMode() => InvestigationAccess.ResultBool(
        _page!.viewModel, "get_IsKeyCtrl");

    private Vector2 CursorPoint()
    {
        // Converts the cursor to screen coordinates with no camera, then into the content rect's
        // local space so it can be compared with the rect bounds.
        Vector2 screen = RectTransformUtility.WorldToScreenPoint(null, _cursor!.position);
        return _content!.InverseTransformPoint(new Vector3(screen.x, screen.y, 0f));
    }

    private string PositionText(Vector2 point)
    {
        Rect rect = _content!.rect;
        // Normalizes to 0..1 with y measured from the top: for xMin -400 and width 800, x 0 gives
        // 0.5; for yMax 300 and height 600, y 150 gives 0.25.
        float x = (point.x - rect.xMin) / rect.width;
        float y = (rect.yMax - point.y) / rect.height;
        if (x < 0f || x > 1f || y < 0f || y > 1f)
        {
            _index = -1;
            return Loc.Get("PointChoose");
        }
        // A named target is used only when the profile still matches the picture; otherwise the
        // position is spoken as percentages, for example 50 and 25.
        _index = _profile?.Matches(_picture!) == true ? _profile.At(x, y) : -1;
        return _index >= 0
            ? Loc.Get(_profile!.Targets[_index].Key)
            : string.Format(Loc.Culture, Loc.Get("PointPosition"),
                ExplorationText.Number(x * 100f),
                ExplorationText.Number(y * 100f));
    }

    private bool Browse(bool reverse)
    {
        // Browsing is allowed only while choosing (state 0) under keyboard control.
        if (State() != 0 || !KeyboardMode())
        {
            _speech.Speak(Loc.Get("PointBrowseUnavailable"), true);
            return false;
        }
        if (_profile == null || !_profile.Matches(_picture!))
        {
            _speech.Speak(Loc.Get("PointUnknownImage"), true);
            return false;
        }
        Rect rect = _content!.rect;
        // Aspect ratios must agree within 0.001: a 1920x1080 profile accepts an 800x450 rect but
        // refuses 800x600.
        if (Math.Abs(rect.width / rect.height - (double)_profile.Width / _profile.Height) > .001)
        {
            _speech.Speak(Loc.Get("PointUnknownImage"), true);
            return false;
        }
        _index = ExplorationText.Next(_index, _profile.Targets.Length, reverse);
        PointSelectionPictures.Target target = _profile.Targets[_index];
        // Target coordinates are normalized with Y from the top, so they are mapped back into
        // content local space and then into world space.
        Vector3 world = _content.TransformPoint(new Vector3(
            rect.xMin + (float)target.X * rect.width,
            rect.yMax - (float)target.Y * rect.height, 0f));
        Transform parent = _cursor!.parent;
        // Adds the parent-space offset from the cursor to the target onto the current anchored
        // position, which keeps anchors and pivot out of the calculation.
        Vector2 position = _cursor.anchoredPosition +
            (Vector2)(parent.InverseTransformPoint(world) -
                parent.InverseTransformPoint(_cursor.position));
        // The view model must accept the move by returning true; otherwise the throw makes Guard
        // disable the handler.
        Il2CppSystem.Object move = InvestigationAccess.Invoke(
            _page!.viewModel,
            "OnVirtualCursorPositionChangeEvent",
            new Il2CppSystem.Object[] { ((Vector3)position).BoxIl2CppObject() });
        if (move == null || !move.Unbox<bool>())
            throw new InvalidOperationException("Point-selection cursor move was rejected");
        InvestigationAccess.SetCursor(
            UiAccess.Value(_page, "indicatorController")
                   ?? throw new InvalidOperationException("Missing point-selection indicator"),
            position);
        // The cursor must land within 0.1 local units (squared distance 0.01) of the target, or
        // the handler fails.
        Vector2 point = CursorPoint();
        Vector2 expected = new(rect.xMin + (float)target.X * rect.width,
                               rect.yMax - (float)target.Y * rect.height);
        if ((point - expected).sqrMagnitude > .01f)
            throw new InvalidOperationException("Point-selection cursor position differs");
        Plugin.Instance?.Cursor?.OnVirtualCommitted(_page, _index.ToString());
        _manual = true;
        _stopped = false;
        return true;
    }

    internal void CompletePendingRead()
    {
        // Cheap exit so Guard is not entered when nothing is queued.
        if (!_pending || _failed) return;
        Guard(() =>
        {
            // Cleared first so events raised during this read queue another one.
            _pending = false;
            if (!Ready() || _stopped)
            {
                _browse = 0;
                _repeat = _manual = false;
                return;
            }
            // Flags stay set so the manual read still happens after the key is released.
            if (_held.Count > 0) return;
            int state = State();
            if (state is < 0 or > 2) throw new InvalidOperationException("Unknown point-selection state");
            if (state == 1)
            {
                _browse = 0;
                _repeat = _manual = false;
                return;
            }
            if (_browse != 0)
            {
                bool reverse = _browse < 0;
                _browse = 0;
                if (!Browse(reverse))
                {
                    _repeat = _manual = false;
                    return;
                }
            }
            string title = Caption(UiAccess.Binding<UiAutoBgText>(_page!, "titleText"));
            if (string.IsNullOrEmpty(title)) title = Loc.Get("MissingPointText");
            string body;
            if (state == 2)
            {
                CanvasGroup? confirmGroup = _confirm!.GetComponent<CanvasGroup>();
                Button? confirmButton = UiAccess.Value(_page!, "confirmBtn")?.TryCast<Button>();
                Button? cancelButton = UiAccess.Value(_page!, "cancelBtn")?.TryCast<Button>();
                RectTransform? mark = UiAccess.Value(_page!, "m_markImageRT")?.TryCast<RectTransform>();
                // The confirmation is read only when its panel is fully opaque, the mark is
                // visible and both buttons are interactable; otherwise a later event retries.
                if (!_confirm.gameObject.activeInHierarchy || confirmGroup == null ||
                    confirmGroup.alpha < 1f || mark == null ||
                    !mark.gameObject.activeInHierarchy || confirmButton == null ||
                    cancelButton == null || !confirmButton.IsInteractable() ||
                    !cancelButton.IsInteractable())
                {
                    _repeat = _manual = false;
                    return;
                }
                // While confirming, the spoken position comes from the view model's stored answer,
                // not from the live cursor.
                string position = PositionText(InvestigationAccess.Struct<Vector2>(
                    _page!.viewModel, "m_answerPos"));
                body = StoryText.Join(new[]
                {
                    position,
                    UiAccess.ButtonText(confirmButton), UiAccess.ButtonText(cancelButton),
                    Loc.Get("PointConfirmHelp")
                }, "\n");
            }
            else
            {
                body = KeyboardMode() && _cursor!.gameObject.activeInHierarchy
                    ? PositionText(CursorPoint())
                    : Loc.Get("PointChoose");
                // The full introduction with title, picture text, help and an unknown-image note
                // is used on the first read, on a repeat, or when the title changes.
                if (!_entered || _repeat || title != _title)
                {
                    body = StoryText.Join(new[]
                    {
                        title,
                        _profile is { TextKey.Length: > 0 } && _profile.Matches(_picture!)
                            ? StoryText.Paragraphs(Loc.Get(_profile.TextKey))
                            : string.Empty,
                        body, Loc.Get("PointHelp"),
                        _profile == null ? Loc.Get("PointUnknownImage") : string.Empty
                    }, "\n");
                }
            }
            // For example "1234:0:2:body" for page 1234, choosing, target 2.
            string snapshot = $"{_page!.GetInstanceID()}:{state}:{_index}:{body}";
            if (_entered && !_repeat && !_manual && snapshot == _snapshot) return;
            // The title is added after the snapshot is built, so repeating the confirmation does
            // not change what later reads compare against.
            if (state == 2 && _repeat) body = StoryText.Join(new[] { title, body }, "\n");
            _entered = true;
            _snapshot = snapshot;
            _title = title;
            // OR keeps _hasSpeech true until Suspend once any read has produced speech.
            _hasSpeech = _speech.Speak(body, _manual || _repeat) || _hasSpeech;
            Trace($"POINT_READ owner={_page.GetInstanceID()} state={state} index={_index} manual={_manual} repeat={_repeat} length={body.Length}");
            _repeat = _manual = false;
        });
    }

    internal bool OnShortcut(bool repeat, bool stop, bool previous, bool next)
    {
        bool handled = false;
        Guard(() =>
        {
            // Returns unhandled when no shortcut is pressed or the page is not ready, so the key
            // reaches the caller.
            if (!(repeat || stop || previous || next) || !Ready()) return;
            handled = true;
            // A key bound to one of the game inputs is still reported as handled but does nothing
            // here.
            if (UiAccess.KeyReserved(stop ? KeyCode.F7 : previous ? KeyCode.LeftBracket
                                         : next ? KeyCode.RightBracket : KeyCode.R, Inputs)) return;
            if (stop)
            {
                Suspend();
                _stopped = true;
                _speech.Stop();
                return;
            }
            // Previous takes priority over next when both are pressed.
            _browse = previous ? -1 : next ? 1 : 0;
            _repeat = repeat;
            _stopped = false;
            _pending = true;
        });
        return handled;
    }

    internal void OnModalClosed() => Guard(() =>
    {
        if (!IsActive) return;
        // Clearing the snapshot forces the same content to be spoken again after a modal closes.
        _snapshot = string.Empty;
        _pending = true;
        _manual = _repeat = false;
    });

    internal void OnFocusChanged(bool focused)
    {
        // Losing focus silences speech; regaining it re-reads as if a modal had closed.
        if (!focused) Guard(Suspend);
        else OnModalClosed();
    }

    private void Suspend()
    {
        // Keeps the page binding, so a later event can resume reading.
        _pending = _manual = _repeat = false;
        _browse = 0;
        _held.Clear();
        if (_hasSpeech) _speech.Stop();
        _hasSpeech = false;
    }

    internal void Reset()
    {
        Suspend();
        if (_controller != null && _tap != null)
            _controller.EventCommonOperateTap -= _tap;
        if (_controller != null && _down != null)
            _controller.EventCommonOperateDown -= _down;
        if (_controller != null && _up != null)
            _controller.EventCommonOperateUp -= _up;
        _controller = null;
        _tap = _down = null;
        _up = null;
        _page = null;
        _content = _cursor = _confirm = null;
        _picture = null;
        _profile = null;
        _snapshot = _title = _wait = string.Empty;
        _index = -1;
        _entered = _stopped = false;
    }

    private void Trace(string text)
    {
        // At most 160 trace lines per handler instance.
        if (_diagnostics && _traces++ < 160) _log(text);
    }

    private void Guard(Action action)
    {
        if (_failed) return;
        try
        {
            action();
        }
        catch (Exception exception)
        {
            // Set before Reset and the report, so no later hook runs even if reporting fails.
            _failed = true;
            Reset();
            _log("POINT_DISABLED_AFTER_ERROR " + exception);
            _speech.Speak(Loc.Get("PointFailed"), false);
        }
    }
}
