/*
 * Drives spoken and audio feedback for a lock-picking mini-game view. When the matching view is
 * enabled, it binds four tool transforms, hooks native input down and up callbacks, and registers
 * game event listeners. From then on, most notifications only set a pending flag through Request.
 * CompletePendingRead later consumes that flag: it checks the result, the foreground and
 * readiness, captures tool rotations, derives two angles, feeds the feedback state and sounds, and
 * speaks introduction, status or tool lines. Handoff and Suspend silence output while the view is
 * covered, and Reset unhooks every listener and clears state. An exception caught by Guard or
 * OnRotation goes to Fail, which resets and leaves the handler disabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using BasicFunction;
using BepInEx;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;
using Quaternion = System.Numerics.Quaternion;

namespace BelbeMex.LockPicking;

internal sealed partial class LockPickingHandler
{
    /// <summary>
    /// The index order is shared by _tools, _pointers and _rotations. Angles combines entries 0 to
    /// 2, entries 0 and 1 also get motion tracking, and entry 3 is the transform Shaking compares
    /// against the knife tweener target.
    /// </summary>
    private static readonly string[] ToolBindings = ["CrowbarRt", "KeyholeRt", "CrowbarHoleRt", "KnifeRt"];
    /// <summary>
    /// NativeEdge ignores any input outside this set, and Reserved passes it along when checking
    /// the R key.
    /// </summary>
    private static readonly HashSet<string> Inputs = new(["LeftUp", "LeftDown", "LeftLeft", "LeftRight", "RightUp", "RightDown", "RightLeft", "RightRight", "Cancel", "HintSystem", "HintSystemLB", "HintSystemRB", "Skip_Key", "Skip_LB", "Skip_RB"], StringComparer.Ordinal);
    private readonly LockPickingFeedbackState _feedback = new();
    /// <summary>
    /// Events in this list make the handler hand off and then request a fresh read while it is
    /// active.
    /// </summary>
    private static readonly string[] ChangedEvents = ["MiniGameWorkModeChanged", "立绘结束", "ResumeGame", "SkipMiniGamePage_Close", "HideGetExhibitPop", "HideCaseEnding", "CloseHintContent", "HideUseItemPanel"];
    /// <summary>
    /// Events in this list only hand off, which silences output until a later request.
    /// </summary>
    private static readonly string[] SuspendEvents = ["立绘开始", "PauseGame", "SkipMiniGamePage_Show", "ShowGetExhibitPop", "ShowCaseEnding", "OpenHintContent", "ShowUseItemPanel"];
    /// <summary>
    /// Events in this list tear the handler down completely through Reset.
    /// </summary>
    private static readonly string[] CloseEvents = ["SceneChange", "BackToMainScene"];

    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private LockPickingSounds? _sounds;
    private bool _audioDirty;
    private BaseView? _view;
    private MiNiGameBaseController? _native;
    private CanvasGroup? _group;
    private UnityEngine.UI.Image? _background;
    private Il2CppSystem.Object? _flow;
    private readonly RectTransform?[] _tools = new RectTransform?[4];
    private readonly nint[] _pointers = new nint[4];
    private readonly Quaternion[] _rotations = new Quaternion[4];
    private readonly HashSet<string> _held = new(StringComparer.Ordinal);
    /// <summary>
    /// Caches the last activeSelf value per object pointer, so a repeated notification with the
    /// same state does nothing.
    /// </summary>
    private readonly Dictionary<nint, bool> _active = [];
    /// <summary>
    /// Caches the last alpha state (0, 1 or -1) per canvas group pointer, deduplicating alpha
    /// notifications the same way.
    /// </summary>
    private readonly Dictionary<nint, int> _alpha = [];
    private Il2CppSystem.Object? _keyboard;
    private nint _owner;
    /// <summary>
    /// Holds the direction sign from LockPickingGeometry.Motion for tools 0 and 1; ToolText reads a
    /// negative value as clockwise and a positive one as counterclockwise.
    /// </summary>
    private readonly int[] _motion = new int[2];
    private readonly string[] _toolText = [string.Empty, string.Empty];
    private string _status = string.Empty;
    private bool? _verified;
    private VirtualControllerManager _controller = null!;
    private Il2CppSystem.Action<string>? _down;
    private Il2CppSystem.Action<string>? _up;
    private EventManager _events = null!;
    private Il2CppSystem.Action<EventParam>? _changed;
    private Il2CppSystem.Action<EventParam>? _suspend, _close;
    /// <summary>
    /// Holds the angles from the last completed read; Notify and FinalReadMatches compare new
    /// snapshots against them.
    /// </summary>
    private double _lastA, _lastB;
    /// <summary>
    /// _noticeTime is the timestamp of the last read or notice, and _inputTime is the timestamp of
    /// the last fresh tool key press.
    /// </summary>
    private long _noticeTime, _inputTime;
    /// <summary>
    /// Bitmask of tools whose keys were released since the last read (1 for left, 2 for right); it
    /// is only traced and is cleared by ClearRequest.
    /// </summary>
    private int _edgeTools;
    private int _result, _traces;
    private bool _pending, _repeat, _overview;
    private bool _entered, _stopped, _suspended;
    private bool _tracking, _motionDirty, _knifeCommitted, _hasSpeech;
    private bool _unavailable, _frameBlocked, _frameRetry;
    private bool _commitObserved;
    private bool _shaking;
    private bool _failed;

    internal LockPickingHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    private bool Active => !_failed && UiAccess.Active(_view);
    /// <summary>
    /// While stopped, no read is queued. Clearing _frameRetry lets the next blocked frame earn one
    /// retry again.
    /// </summary>
    private void Request()
    {
        if (_stopped)
        {
            return;
        }
        _pending = true;
        _frameRetry = false;
    }

    /// <summary>
    /// Returns 1 for left inputs, 2 for right inputs and 0 otherwise, so the values can be ORed;
    /// releasing LeftUp and then RightDown gives _edgeTools = 3.
    /// </summary>
    private static int InputTool(string input) => input is "LeftUp" or "LeftDown" or "LeftLeft" or "LeftRight" ? 1 : input is "RightUp" or "RightDown" or "RightLeft" or "RightRight" ? 2 : 0;

    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        // For an unrelated view, the only effect is a fresh read while this handler is active.
        if (UiAccess.Script(view) != "MiniGames.LittleGame_LockPickingManager")
        {
            if (Active)
            {
                Request();
            }
            return;
        }
        // The same view with the same view model just re-reads; anything else resets first, so old
        // hooks are removed before rebinding.
        if (_view?.Pointer == view.Pointer && _owner == view.viewModel?.Pointer)
        {
            Request();
            return;
        }
        Reset();
        _view = view;
        _owner = view.viewModel?.Pointer ?? 0;
        _native = view.TryCast<MiNiGameBaseController>();
        _group = view.GetComponent<CanvasGroup>();
        for (var i = 0; i < _tools.Length; i++)
        {
            _tools[i] = UiAccess.Binding<RectTransform>(view, ToolBindings[i]);
        }
        _background = view.transform.Find("Background")?.GetComponent<UnityEngine.UI.Image>();
        // A missing controller throws inside Guard, which disables the handler through Fail.
        _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing lock-picking input controller");
        // The converted delegates are kept in fields so Reset can unsubscribe the same instances.
        _down = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(input => Guard(() => NativeEdge(input, true))));
        _up = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(input => Guard(() => NativeEdge(input, false))));
        _controller.EventCommonOperateDown += _down;
        _controller.EventCommonOperateUp += _up;
        _events = EventManager.Ins ?? throw new InvalidOperationException("Missing lock-picking event manager");
        _changed = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(new Action<EventParam>(_ => Guard(() => { if (Active) { Handoff(); Request(); } })));
        _suspend = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(new Action<EventParam>(_ => Guard(() => { if (_view) { Handoff(); } })));
        _close = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(new Action<EventParam>(_ => Guard(() => Reset())));
        foreach (var name in ChangedEvents)
        {
            _events.AddListener(name, _changed);
        }
        foreach (var name in SuspendEvents)
        {
            _events.AddListener(name, _suspend);
        }
        foreach (var name in CloseEvents)
        {
            _events.AddListener(name, _close);
        }
        Request();
        Trace($"LOCK_PICKING_ENABLED owner={view.GetInstanceID()}");
    });

    private void NativeEdge(string input, bool down)
    {
        // Inputs are ignored when inactive or not in the accepted set.
        if (!Active || !Inputs.Contains(input))
        {
            return;
        }
        var tool = InputTool(input);
        // A release drops the key before the foreground check, so a key let go while in the
        // background does not stay held.
        if (!down && tool != 0)
        {
            _held.Remove(input);
        }
        if (!Foreground())
        {
            return;
        }
        if (tool != 0)
        {
            if (down)
            {
                // HashSet.Add returns false for a repeated down of an already held key, so
                // _inputTime marks only the first press.
                if (_held.Add(input))
                {
                    _inputTime = Stopwatch.GetTimestamp();
                }
                // Pressing a tool key lifts an earlier Stop.
                _stopped = false;
            }
            if (_stopped)
            {
                return;
            }
            if (!down)
            {
                // Only releases record tool bits; non-tool inputs such as Cancel skip this block
                // but still mark audio dirty and request a read.
                _edgeTools |= tool;
            }
        }
        _audioDirty = true;
        Request();
    }

    internal void OnStarted(BaseView view)
    {
        if (Active && view.Pointer == _view!.Pointer)
        {
            Request();
        }
    }

    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        if (_view?.Pointer == view.Pointer)
        {
            // The result is read before Reset; a nonzero result makes Reset skip Suspend and only
            // clear the request.
            ReadResult();
            Reset(_result == 0);
        }
        else if (Active)
        {
            Request();
        }
    });

    internal void OnPrepared(DialogTextEffect effect) => Guard(() =>
    {
        if (_view)
        {
            Handoff();
        }
    });

    /// <summary>
    /// True when the target is inside the view or is one of the view's ancestors.
    /// </summary>
    private bool Related(Transform target) => _view && (target.IsChildOf(_view!.transform) || _view.transform.IsChildOf(target));

    internal void OnActiveChanged(GameObject target) => Guard(() =>
    {
        if (!_view || !target || !Related(target.transform))
        {
            return;
        }
        // Dedupes on activeSelf, while the branch below follows activeInHierarchy.
        if (_active.TryGetValue(target.Pointer, out var value) && value == target.activeSelf)
        {
            return;
        }
        _active[target.Pointer] = target.activeSelf;
        if (target.activeInHierarchy)
        {
            Request();
        }
        else
        {
            Handoff();
        }
    });

    internal void OnAlphaChanged(CanvasGroup group, float value) => Guard(() =>
    {
        if (!_view || !group || !Related(group.transform))
        {
            return;
        }
        // Maps alpha to three states; for example, 0.5 becomes -1, which is cached but neither
        // hands off nor requests a read.
        var state = value <= 0f ? 0 : value >= 1f ? 1 : -1;
        if (_alpha.TryGetValue(group.Pointer, out var previous) && previous == state)
        {
            return;
        }
        _alpha[group.Pointer] = state;
        if (state == 0)
        {
            Handoff();
        }
        else if (state == 1)
        {
            Request();
        }
    });

    internal void OnInteractableChanged(CanvasGroup group, bool value) => Guard(() =>
    {
        // Only the view's own CanvasGroup counts here.
        if (_view && group.Pointer == _group?.Pointer)
        {
            if (value)
            {
                Request();
            }
            else
            {
                Handoff();
            }
        }
    });

    internal void OnGraphicChanged(Graphic graphic) => Guard(() =>
    {
        if (Active && graphic && graphic.transform.IsChildOf(_view!.transform))
        {
            Request();
        }
    });

    internal void OnRotation(Transform target, UnityEngine.Quaternion value) {
        // Native commits snapshots; never synthesize extrapolated notices.
        if (!_tracking || _stopped || _failed) return;
        // Only transforms recorded by CaptureRotations are tracked.
        var index = Array.IndexOf(_pointers, target.Pointer);
        if (index < 0) return;
        try{
            var original = new Quaternion(value.x, value.y, value.z, value.w);
            // A committed rotation should be close to a unit quaternion; a non-finite one or one
            // with squared length under 0.5 is treated as an error and goes to Fail.
            if (!float.IsFinite(original.LengthSquared()) || original.LengthSquared() < 0.5f) throw new InvalidOperationException("Invalid committed tool rotation");
            if (!_commitObserved) { _commitObserved = true; Trace($"LOCK_PICKING_ROTATION_COMMITTED tool={index}"); }
            // For tools 0 and 1, motion is derived from the previous and new angle, and any change
            // in it marks _motionDirty for Notify.
            if (index < 2) { int motion = LockPickingGeometry.Motion(LockPickingGeometry.Angle(_rotations[index]), LockPickingGeometry.Angle(original)); _motionDirty |= _motion[index] != motion; _motion[index] = motion; }
            _rotations[index] = original;
            // The knife's first commit requests one read; Shaking stays false until then.
            if (index == 3 && !_knifeCommitted) { _knifeCommitted = true; Request(); }
            var angles = Angles(); double a = angles.a, b = angles.b;
            // Crowbar released tweens also end with an unchanged snapshot.
            if (index < 3) {
                // Sets _pending directly rather than through Request, so _frameRetry is left as it
                // is.
                _audioDirty = true;
                _pending = true;
            }
            long now = Stopwatch.GetTimestamp();
            // Elapsed times are seconds, from tick differences divided by Stopwatch.Frequency. A
            // read is requested only when ReadAngle accepts the hold state and the time since the
            // last press, and Notify accepts the angle change against the last read and the time
            // since the last notice.
            if (LockPickingGeometry.ReadAngle(false, false, _held.Count > 0, (double)(now - _inputTime) / Stopwatch.Frequency) && LockPickingGeometry.Notify(a,b,_lastA,_lastB,_motionDirty,(double)(now-_noticeTime)/Stopwatch.Frequency)) { _noticeTime=now; Request(); }
        }catch(Exception ex){Fail(ex);}
    }

    internal void OnTweenEnding(DG.Tweening.Tween tween)
    {
        // This cheap check runs before Guard; the state is checked again inside it.
        if (!_tracking || _stopped || _failed || tween is null)
        {
            return;
        }
        Guard(() =>
        {
            if (!_tracking || !Foreground() || Shaking())
            {
                return;
            }
            CaptureRotations();
            var (candidateA, candidateB) = Angles();
            // A read is requested only when FinalReadMatches accepts the final snapshot against
            // the last read angles; otherwise it just traces.
            if (!LockPickingGeometry.FinalReadMatches(candidateA, candidateB, _lastA, _lastB))
            {
                Trace($"LOCK_PICKING_END_PENDING owner={_view!.GetInstanceID()}");
                return;
            }
            Request();
        });
    }

    /// <summary>
    /// The first value is the angle of the composed rotation of tools 1, 2 and 0; the second is
    /// tool 1 alone. Trace labels them locator and core.
    /// </summary>
    private (double a, double b) Angles() => (LockPickingGeometry.Angle(_rotations[1] * _rotations[2] * _rotations[0]), LockPickingGeometry.Angle(_rotations[1]));

    private void CaptureRotations()
    {
        for (var i = 0; i < _tools.Length; i++)
        {
            // The null-forgiving access throws when a binding was not found; inside Guard, that
            // disables the handler.
            var value = _tools[i]!.localRotation;
            _rotations[i] = new(value.x, value.y, value.z, value.w);
            // Records pointers so OnRotation can map incoming transforms to indices.
            _pointers[i] = _tools[i]!.Pointer;
        }
    }

    private bool CapturePage()
    {
        // Succeeds only for one specific state graph path, graph name, state GUID and view object
        // name.
        var cur = UiAccess.Value(_view!, "<CurState>k__BackingField");
        var flow = cur is null ? null : UiAccess.Value(cur, "ParentVSM");
        if (flow is null || UiAccess.Value(flow, "path")?.ToString() != "Chapter_5/夜晚潜入剧情" || UiAccess.Value(flow, "name")?.ToString() != "C5潜入巡捕房剧情" || UiAccess.Value(cur!, "GUID")?.ToString() != "8"
            || _view!.gameObject.name is not ("LittleGame_LockPicking_Template Variant" or "LittleGame_LockPicking_Template Variant(Clone)"))
        {
            return false;
        }
        // The first match pins _flow, and later calls succeed only for that same flow object.
        if (_flow is not null)
        {
            return _flow.Pointer == flow.Pointer;
        }
        _flow = flow;
        return true;
    }

    /// <summary>
    /// Requires the image to be visible and its override sprite and texture to carry the given name
    /// and exact size, with the sprite rect at the origin.
    /// </summary>
    private static bool Picture(UnityEngine.UI.Image? image, string name, int width, int height)
        => image && image!.isActiveAndEnabled && image.color.a > 0 && image.canvasRenderer.GetInheritedAlpha() > 0 && UiAccess.Shown(image.transform)
            && image.overrideSprite && image.overrideSprite!.name == name && image.overrideSprite.rect == new Rect(0, 0, width, height)
            && image.overrideSprite!.texture && image.overrideSprite.texture.name == name && image.overrideSprite.texture.width == width && image.overrideSprite.texture.height == height;

    private static bool VerifySources()
    {
        foreach (var (name, hash) in new[]
        {
            ("mainasset_assets_minigame_t1.bundle", "7ACA48DDCCCCF8D380A1BA6AD2DF27532E33729ED996C6D5E0F2D815E9017237"),
            ("mainasset_assets__游戏流程配置文件_chapter_5.bundle", "E8E49DA605373D29E09AA8A97214F6B4DD0E39EF31D0042EB6481692B94F5FFC"),
        })
        {
            // Each bundle is hashed with SHA-256 and compared as uppercase hex from
            // Convert.ToHexString; a missing file or any mismatch returns false.
            var file = Path.Combine(Paths.GameRootPath, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset", name);
            if (!File.Exists(file))
            {
                return false;
            }
            using var stream = File.OpenRead(file);
            using var sha = SHA256.Create();
            if (Convert.ToHexString(sha.ComputeHash(stream)) != hash)
            {
                return false;
            }
        }
        return true;
    }
    private bool Ending => InvestigationAccess.Bool(_view!.viewModel, "isStartGameOver");
    private bool CanOperate
    {
        get
        {
            // Operation needs both getters to be true; a missing owner throws and goes to Fail.
            var op = UiAccess.Value(_view!, "m_ogbHandler") ?? throw new InvalidOperationException("Missing lock-picking operation owner");
            return InvestigationAccess.ResultBool(op, "get_CanOperate") && InvestigationAccess.ResultBool(op, "get_IsNorFirstTime");
        }
    }
    /// <summary>
    /// True only while the knife tweener targets tool 3, is active and playing, and the knife has
    /// committed a rotation.
    /// </summary>
    private bool Shaking() => UiAccess.Value(_view!, "KnifeRtTweener")?.TryCast<DG.Tweening.Tween>() is { } tween && tween.target?.Pointer == _tools[3]!.Pointer && tween.active && tween.isPlaying && _knifeCommitted;
    private string ToolText(int tool, double angle, bool shaking, bool canOperate)
    {
        var input = InvestigationAccess.Struct<float>(_keyboard!, tool == 0 ? "changeValue_A" : "changeValue_B");
        // A direction is reported only when operable and either the keyboard change value is
        // nonzero or the tool is tweening; for example, a value of 0 with no tween reads as still.
        var forward = canOperate && (input != 0 || DG.Tweening.DOTween.IsTweening(_tools[tool]!, false)) ? _motion[tool] : 0;
        return string.Format(Loc.Culture, Loc.Get("LockPickingTool"), Loc.Get(tool == 0 ? "LockPickingCrowbar" : "LockPickingKnife"), LockPickingGeometry.AngleText(angle), Loc.Get(shaking ? "LockPickingShaking" : forward < 0 ? "LockPickingTurningClockwise" : forward > 0 ? "LockPickingTurningCounterclockwise" : "LockPickingStill"));
    }

    internal void CompletePendingRead() {
        if (!_pending || _failed) return;
        Guard(()=>{
        _pending=false;
        // A stopped handler or a known result discards the request.
        if(_stopped||_result!=0){ClearRequest();return;}
        if(ReadResult())return;
        if(!Foreground()){
            // The retry decision is taken before Suspend, because Suspend clears _pending. On the
            // first blocked frame, _frameRetry becomes true and one more read is queued; on a
            // second one, the handler stays suspended.
            bool retry=_frameBlocked&&!_frameRetry;
            Suspend();
            if(retry){_frameRetry=true;_pending=true;}
            return;
        }
        _frameRetry=false;
        // When not ready, output is silenced, the user is told only on manual requests, and the
        // trace appears once per unavailable streak.
        if(!Ready()){
            _tracking=false;_sounds?.Stop();_feedback.Reset();
            if(_repeat||_overview)Say(Loc.Get("LockPickingUnavailable"),true);
            if(!_unavailable)Trace($"LOCK_PICKING_WAIT_CURRENT_READY entered={_entered}");
            _unavailable=true;ClearRequest();return;
        }
        _unavailable=false;
        CaptureRotations();
        var (a,b)=Angles();
        var canOperate=!Ending&&CanOperate;
        var editorShaking=Shaking();
        var title=Loc.Get(Ending?"LockPickingEnding":canOperate?"LockPickingCanOperate":"LockPickingCannotOperate");
        var now=(double)Stopwatch.GetTimestamp()/Stopwatch.Frequency;
        if(canOperate){
            var keyhole=_view!.viewModel;
            // The opening range comes from the view model's current keyhole minimum, maximum and
            // correct position fields.
            var opening=LockPickingFeedbackState.OpeningRange(InvestigationAccess.Struct<float>(keyhole,"curKeyholeMinAngel"),InvestigationAccess.Struct<float>(keyhole,"curKeyholeMaxAngel"),InvestigationAccess.Struct<float>(keyhole,"KeyholeCorrectPos"));
            // Input counts as active only when a tool key is held and the audio is marked dirty.
            var committed=_feedback.Commit(a,b,_held.Count>0&&_audioDirty,opening,now);
            _sounds??=new LockPickingSounds(_log,_diagnostics);
            _sounds.Commit(committed,opening);
        }
        else{_feedback.Reset();_sounds?.Stop();}
        _audioDirty=false;
        var lines=new List<string>();
        // The first successful read always speaks the introduction, the picture description and
        // the help.
        if(!_entered){lines.Add(Loc.Get("LockPickingIntroduction"));lines.Add(Loc.Get("LockPickingPicture"));lines.Add(Help());}
        // Repeat speaks the title and both tool lines; overview also adds the picture and the
        // help.
        if(_repeat||_overview){if(_overview)lines.Add(Loc.Get("LockPickingPicture"));lines.Add(title);lines.Add(ToolText(0,a,false,canOperate));lines.Add(ToolText(1,b,editorShaking,canOperate));if(_overview)lines.Add(Help());}
        else if(_entered&&Ending&&title!=_status)lines.Add(title);
        if(lines.Count>0)Say(StoryText.Join(lines,"\n"),_repeat||_overview);
        Trace(FormattableString.Invariant($"LOCK_PICKING_READ owner={_view!.GetInstanceID()} shaking={editorShaking} ending={Ending} repeat={_repeat} overview={_overview} released={_edgeTools} held={_held.Count} aligned={_feedback.Aligned} locator_display={a:F2} core_display={b:F2} automatic_angles=False"));
        // Stores this snapshot as the new baseline; tracking, which gates OnRotation and
        // OnTweenEnding, is enabled only when operable.
        _status=title;_shaking=editorShaking;_lastA=a;_lastB=b;_motionDirty=false;_noticeTime=Stopwatch.GetTimestamp();_entered=true;_suspended=false;_tracking=canOperate;ClearRequest();
        });
    }
    private static bool Reserved(KeyCode key) => UiAccess.KeyReserved(key, key == KeyCode.R ? Inputs : null);
    private static string Help() => Loc.Get("LockPickingNativeHelp");
    /// <summary>
    /// Returns handled whenever a shortcut flag is set in the foreground, even when the key is
    /// reserved. For the key check, stop takes precedence over overview, and overview over repeat.
    /// </summary>
    internal bool OnShortcut(bool repeat,bool overview,bool stop){var handled=false;Guard(()=>{if(!(repeat||overview||stop)||!Foreground())return;handled=true;if(Reserved(stop?KeyCode.F7:overview?KeyCode.F6:KeyCode.R))return;if(stop)Stop();else{_stopped=false;_repeat=repeat;_overview=overview;Request();}});return handled;}
    private void ClearRequest(){_pending=_repeat=_overview=false;_edgeTools=0;}
    /// <summary>
    /// Stop sets _stopped; Request ignores calls while it is set, and CompletePendingRead discards
    /// a pending read, until a tool key press or a repeat or overview shortcut clears it.
    /// </summary>
    internal void Stop(){if(!Active)return;_stopped=true;Suspend();}

    private void Suspend()
    {
        _tracking = false;
        _sounds?.Stop();
        _feedback.Reset();
        _audioDirty = false;
        ClearRequest();
        // Marks the handler as suspended only after a first read has completed.
        _suspended |= _entered;
        Array.Clear(_motion);
        _hasSpeech = false;
    }

    private void Handoff()
    {
        // Suspends output and cancels native input before reading the result.
        Suspend();
        CancelNativeInput();
        ReadResult();
        _hasSpeech = false;
    }

    private void Say(string text, bool manual)
    {
        _speech.Speak(StoryText.Paragraphs(text), manual);
        _hasSpeech = true;
    }

    internal void OnFocusChanged(bool focused) => Guard(() =>
    {
        if (!focused)
        {
            Suspend();
            CancelNativeInput();
        }
        else if (Active)
        {
            Request();
        }
    });
    /// <summary>
    /// The null checks let Reset run before any enable; _failed and _traces are never cleared here.
    /// </summary>
    internal void Reset(bool stopSpeech = true)
    {
        if (stopSpeech)
        {
            Suspend();
        }
        else
        {
            ClearRequest();
        }
        _sounds?.Dispose();
        _sounds=null;
        _feedback.Reset();
        _audioDirty=false;
        // Tracking is switched off even when stopSpeech is false, so rotation commits and tween
        // endings are ignored until a later read enables it again.
        _tracking = false;
        // The removals use the same delegate instances that were added when the view was enabled.
        if (_controller is not null)
        {
            if (_down is not null)
            {
                _controller.EventCommonOperateDown -= _down;
            }
            if (_up is not null)
            {
                _controller.EventCommonOperateUp -= _up;
            }
        }
        if (_events is not null)
        {
            if (_changed is not null)
            {
                foreach (var name in ChangedEvents)
                {
                    _events.RemoveListener(name, _changed);
                }
            }
            if (_suspend is not null)
            {
                foreach (var name in SuspendEvents)
                {
                    _events.RemoveListener(name, _suspend);
                }
            }
            if (_close is not null)
            {
                foreach (var name in CloseEvents)
                {
                    _events.RemoveListener(name, _close);
                }
            }
        }
        _controller = null!;
        _down = _up = null;
        _events = null!;
        _changed = _suspend = _close = null;
        _view = null; _native = null; _group = null; _background = null; _flow = _keyboard = null;
        _owner = 0;
        Array.Clear(_tools);
        Array.Clear(_pointers);
        Array.Clear(_rotations);
        Array.Clear(_motion);
        Array.Fill(_toolText, string.Empty);
        _held.Clear();
        _active.Clear();
        _alpha.Clear();
        _verified = null;
        _status = string.Empty;
        _lastA = _lastB = 0;
        _noticeTime = _inputTime = 0;
        _edgeTools = _result = 0;
        _entered = _stopped = _suspended = _motionDirty = _knifeCommitted = _hasSpeech = _unavailable = _frameBlocked = _frameRetry = _commitObserved = _shaking = false;
    }

    private void Trace(string text)
    {
        // Logs at most 100 lines over the handler's lifetime.
        if (_diagnostics && _traces++ < 100)
        {
            _log(text);
        }
    }

    private void Guard(Action action)
    {
        if (_failed)
        {
            return;
        }
        try
        {
            action();
        }
        catch (Exception error)
        {
            Fail(error);
        }
    }

    private void Fail(Exception error)
    {
        // The flag is set before Reset, so callbacks raised during teardown are ignored by Guard,
        // and every later Guard call does nothing.
        _failed = true;
        Reset();
        _log($"LOCK_PICKING_DISABLED_AFTER_ERROR {error}");
        // The failure announcement is spoken as a non-manual message.
        _speech.Speak(Loc.Get("LockPickingFailed"), false);
    }
}
