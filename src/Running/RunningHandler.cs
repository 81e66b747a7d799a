/*
 * Gives audio and speech access to a native running minigame and adds an optional "experiment"
 * layer of warning cues, pauses and a held boss. OnEnabled binds to one native view, remembers its
 * view-model pointer as _owner, and subscribes to controller taps, event-manager events and Spine
 * animation callbacks. Those callbacks only call Request or Suspend. CompletePendingRead later
 * consumes the _pending flag, reads native state and speaks. CompletePendingAudio drains queued
 * cues and advances the listening, push-step and pursuer timers. Guard wraps each entry point, and
 * on the first exception it sets _failed and calls Reset, so the module stays off from then on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using BasicFunction;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using LittleGame;
using Spine;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.ModInterface;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;
using AnimationState = Spine.AnimationState;
using Object = UnityEngine.Object;
using String = Il2CppSystem.String;

namespace BelbeMex.Running;

internal sealed partial class RunningHandler
{
    /// <summary>
    /// Non-null exactly while a listening pause holds the running motion; Listening is derived from
    /// it.
    /// </summary>
    private RunningMotionLease? _motionLease;
    private AnimationState? _listeningAnimation;
    private float _listeningScale;
    private float _listeningUntil;
    /// <summary>
    /// Seconds of boss credit collected while listening; EndListening moves them into _bossDeferred
    /// on a resumed end, or drops them.
    /// </summary>
    private float _bossCredit;
    /// <summary>
    /// Absolute Time.unscaledTime deadline of the current boss credit; 0 means no credit is
    /// running.
    /// </summary>
    private float _bossCreditUntil;
    /// <summary>
    /// Seconds of credit parked while a lane is active; SyncBossCredit turns them back into a
    /// deadline once the lane is free.
    /// </summary>
    private float _bossDeferred;
    private float _listeningPlayerY;

    private bool Listening => _motionLease is not null;
    private bool BossCredit => _bossCreditUntil > Time.unscaledTime;

    /// <summary>
    /// A first call captures motion, freezes the player's Spine state, holds the boss and stops
    /// footsteps. A repeat call only pushes the deadline to at least 1.5 s from now, without a
    /// second capture. Example: begun at t=10 (until 11.5) and called again at t=11, the deadline
    /// becomes 12.5.
    /// </summary>
    private void BeginListening()
    {
        if (Listening)
        {
            _listeningUntil = Math.Max(_listeningUntil, Time.unscaledTime + 1.5f);
            if (_diagnostics)
                _log(FormattableString.Invariant($"RUNNING_LISTEN extend t={Time.unscaledTime:R} until={_listeningUntil:R}"));
            return;
        }

        _motionLease = RunningMotionAccess.Capture(_view!);
        // Folds the unused part of any running credit into _bossCredit so it survives the pause.
        // Example: until=20 at now=18 adds 2 s, and the deadline is then cleared.
        _bossCredit += Math.Max(0, _bossCreditUntil - Time.unscaledTime);
        _bossCreditUntil = 0;
        _listeningUntil = Time.unscaledTime + 1.5f;
        _listeningPlayerY = _player!.anchoredPosition.y;
        // The original TimeScale is stored before it is zeroed so EndListening can put back the
        // exact value.
        _listeningAnimation = _playerArt!.AnimationState;
        if (_listeningAnimation is not null)
        {
            _listeningScale = _listeningAnimation.TimeScale;
            _listeningAnimation.TimeScale = 0;
        }
        HoldBoss();
        StopFootsteps();
        if (_diagnostics)
            _log("RUNNING_LISTEN begin seconds=1.5" +
                " lane_input=native t=" + Time.unscaledTime.ToString("R", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Clears the lease before disposing it, so Listening is already false even if Dispose throws.
    /// Each restore runs in its own try so one failure cannot skip the next. The player TimeScale
    /// is restored only when the art still has the same AnimationState and the scale is still 0,
    /// which leaves any value set meanwhile untouched.
    /// </summary>
    private void EndListening(bool resume)
    {
        var held = Listening;
        var lease = _motionLease;
        _motionLease = null;
        // Contacts stored during the pause are marked ready once the pause ends, whether or not
        // play resumes.
        if (held && _heldContacts.Count != 0)
            _heldContactsReady = true;
        try { lease?.Dispose(); }
        catch (Exception e) { _log($"RUNNING_MOTION_RESTORE_FAILED {e}"); }
        try
        {
            if (_listeningAnimation is not null && _playerArt)
            {
                var current = _playerArt!.AnimationState;
                if (current is not null && current.Pointer == _listeningAnimation.Pointer &&
                    _listeningAnimation.TimeScale == 0)
                    _listeningAnimation.TimeScale = _listeningScale;
            }
        }
        catch (Exception e) { _log($"RUNNING_PLAYER_ANIMATION_RESTORE_FAILED {e}"); }
        finally { _listeningAnimation = null; }

        // A resumed end keeps the credit for later, while a forced end (resume false) cancels
        // every pending boss credit. _bossCredit is zeroed in both cases after logging.
        if (resume && held)
            _bossDeferred += _bossCredit;
        else if (!resume)
        {
            _bossCreditUntil = 0;
            _bossDeferred = 0;
        }
        if (held && _diagnostics)
            _log("RUNNING_LISTEN end additive_boss_seconds=" + _bossCredit.ToString("R", CultureInfo.InvariantCulture) +
                " resumed=" + resume + " t=" + Time.unscaledTime.ToString("R", CultureInfo.InvariantCulture));
        _bossCredit = 0;
    }
    /// <summary>
    /// While a lane is active, any remaining deadline time is parked in _bossDeferred. When the
    /// lane is free, the parked seconds are added on top of the later of now and the current
    /// deadline. Example: now=5, until=0, deferred=2 gives until=7. Nothing changes during a
    /// listening pause.
    /// </summary>
    private void SyncBossCredit(bool laneActive)
    {
        if (Listening) return;
        if (laneActive)
        {
            _bossDeferred += Math.Max(0, _bossCreditUntil - Time.unscaledTime);
            _bossCreditUntil = 0;
        }
        else if (_bossDeferred > 0)
        {
            _bossCreditUntil = Math.Max(Time.unscaledTime, _bossCreditUntil) + _bossDeferred;
            _bossDeferred = 0;
        }
    }
    /// <summary>
    /// Returns early when nothing is pending. Losing the owner, focus, phase 3 or the assistance
    /// setting ends listening without resume and releases the boss.
    /// </summary>
    private void AdvanceListening()
    {
        if (!Listening && _bossCreditUntil == 0 && _bossDeferred <= 0) return;
        try
        {
            if (!ExperimentRequested || !RunningOwner() || !Foreground() ||
                _suspended || GameState != 3)
            {
                EndListening(false);
                ReleaseBossHold();
                return;
            }
            // The pause outlasts its deadline while warning cues are still queued, so every queued
            // warning plays before motion returns.
            if (Listening && Time.unscaledTime >= _listeningUntil && !HasQueuedWarnings)
            {
                EndListening(true);
                _holdPending = true;
            }
            // An expired credit clears its deadline and sets _holdPending so the boss hold is
            // evaluated again.
            if (!Listening && _bossCreditUntil != 0 && !BossCredit)
            {
                _bossCreditUntil = 0;
                _holdPending = true;
            }
        }
        catch (Exception e) { ExperimentError(e); }
    }
    private bool HasQueuedWarnings => _runningCues.Any(c => c.Warning is not null);

    private readonly Queue<RunningCue> _runningCues = new();
    /// <summary>
    /// Keys of queued warnings, as collider pointer plus lane, so one obstacle is queued at most
    /// once per lane.
    /// </summary>
    private readonly HashSet<(nint Collider, int Lane)> _queuedWarningKeys = new();
    private readonly RunningDiagnosticBudget _diagnosticBudget = new();
    private int _diagnosticPhase = -1;
    private string _diagnosticLastPosition = string.Empty;
    private float _nextRunningCue;
    private bool _resumeWarningRequests;
    private int _cueTraces;

    /// <summary>
    /// Owner, Player and Key snapshot the view-model and collider pointers at enqueue time;
    /// Requested is the unscaled enqueue time.
    /// </summary>
    private sealed record RunningCue(
        string Kind,
        int Lane,
        WarningObstacle? Warning,
        bool Reentry,
        float Requested,
        nint Owner,
        nint Player,
        nint Key);

    /// <summary>
    /// Nothing is queued while the "spatial" audio level is 0 or below. Only warnings are
    /// deduplicated; plain cues may repeat. A 257th entry throws instead of growing the queue
    /// without bound.
    /// </summary>
    private void QueueRunningCue(string kind, int lane,
        WarningObstacle? warning = null, bool reentry = false)
    {
        if (ModAudio.Level("spatial", 0.5f) <= 0) return;
        var key = (warning?.Collider.Pointer ?? IntPtr.Zero, lane);
        if (warning is not null && !_queuedWarningKeys.Add(key)) return;
        if (_runningCues.Count >= 256) throw new InvalidOperationException("Running cue queue bound exceeded");
        _runningCues.Enqueue(new RunningCue(kind, lane, warning, reentry, Time.unscaledTime,
            _owner, _playerOwner, warning?.Collider.Pointer ?? IntPtr.Zero));
    }
    /// <summary>
    /// Precondition: the queue is not empty, or Dequeue throws. Freeing the key lets the same
    /// obstacle be warned about again.
    /// </summary>
    private void RemoveRunningCue()
    {
        var cue = _runningCues.Dequeue();
        if (cue.Warning is not null) _queuedWarningKeys.Remove((cue.Key, cue.Lane));
    }

    private void ClearRunningCues(bool resume = false)
    {
        // With resume, dropped warnings are remembered so SyncExperimentMode sets _warningPending
        // and they can be raised again.
        if (resume && HasQueuedWarnings) _resumeWarningRequests = true;
        _runningCues.Clear();
        _queuedWarningKeys.Clear();
        _nextRunningCue = 0;
    }

    private bool _diagnosticFailed;
    /// <summary>
    /// Once _diagnosticFailed is set, Reset and ResetDiagnostic leave it set, so diagnostics stay
    /// off.
    /// </summary>
    private bool DiagnosticEnabled => _diagnostics && ModRuntime.DebugEnabled && !_diagnosticFailed;
    /// <summary>
    /// A missing delegate counts as not requested.
    /// </summary>
    private static bool InvincibleRequested => ModRuntime.RunningInvincibility?.Invoke() == true;

    private bool DiagnosticOwner(Collider2DListenerBaseView? actor = null) =>
        DiagnosticEnabled && RunningOwner(actor);

    /// <summary>
    /// Returns true when the caller should skip this collision. That happens only when every gate
    /// passes, RunningDiagnosticBudget.ShouldIgnore agrees and the obstacle's effect is Fall or
    /// Stagger, so push obstacles always act natively. Each call counts as ignored, player contact
    /// or boss contact and is logged. An exception turns diagnostics off and returns false, so the
    /// collision proceeds.
    /// </summary>
    internal bool TryIgnoreDiagnosticObstacle(Collider2DListenerBaseView? actor, Collider2D collider)
    {
        try
        {
            if (!ModRuntime.AssistanceEnabled || !DiagnosticOwner(actor) || !collider ||
                !collider.isActiveAndEnabled || GameState != 3 || !Foreground()) return false;
            var data = collider.GetComponent<LittleGame_Running_ColliderData>();
            if (!data) return false;
            // The actor is the player when its pointer matches the player view; any other owner
            // actor is counted as the boss.
            var player = actor!.Pointer == _playerView!.Pointer;
            var running = collider.transform.IsChildOf(_top!) || collider.transform.IsChildOf(_middle!) ||
                          collider.transform.IsChildOf(_bottom!);
            var ignored = RunningDiagnosticBudget.ShouldIgnore(_diagnostics, ModRuntime.DebugEnabled,
                                InvincibleRequested, player, running, (int)data.colliderType) &&
                          data.playerEffect is LittleGame_Running_ColliderData.PlayerStatus.Fall
                          or LittleGame_Running_ColliderData.PlayerStatus.Stagger;
            if (ignored) _diagnosticIgnored++;
            else if (player) _diagnosticPlayerContacts++;
            else _diagnosticBossContacts++;
            RecordDiagnosticMode();
            DiagnosticRecord("collision_before",
                FormattableString.Invariant($"actor={(player ? "player" : "boss")} collider={collider.GetInstanceID()} type={(int)data.colliderType} ignored={ignored} enabled={collider.enabled} once={data.triggerOnce} effect={(int)data.playerEffect} push=({data.posChange.x:R},{data.posChange.y:R}) player_anim={JsonSerializer.Serialize(data.playerAniName)} boss_anim={JsonSerializer.Serialize(data.bossAniName)} object={JsonSerializer.Serialize(collider.name)}"));
            return ignored;
        }
        catch (Exception e) { DiagnosticError(e); return false; }
    }
    /// <summary>
    /// Runs two independent try blocks, so a failure in audio feedback cannot stop the diagnostic
    /// record and the reverse. Phase 4 (caught) or 5 (endpoint) right after a contact suspends the
    /// experiment layer.
    /// </summary>
    internal void AfterDiagnosticCollision(Collider2DListenerBaseView? actor, Collider2D collider, bool ignored)
    {
        try
        {
            if (RunningOwner(actor) && collider)
            {
                PushFeedback(actor!, collider, ignored);
                var suspend = GameState is 4 or 5;
                if (suspend) SuspendExperiment();
            }
        }
        catch (Exception e) { ExperimentError(e); }

        try
        {
            if (!DiagnosticOwner(actor) || !collider) return;
            var data = collider.GetComponent<LittleGame_Running_ColliderData>();
            if (!data) return;
            DiagnosticRecord("collision_after",
                $"actor={(actor!.Pointer == _playerView!.Pointer ? "player" : "boss")} collider={collider.GetInstanceID()} " +
                $"type={(int)data.colliderType} ignored={ignored} enabled={collider.enabled}");
            var state = GameState;
            // Phase 5 is recorded as success and phase 4 as failure; DiagnosticResult keeps only
            // the first.
            if (state is 4 or 5)
                DiagnosticResult(state == 5 ? 1 : -1);
        }
        catch (Exception e) { DiagnosticError(e); }
    }

    /// <summary>
    /// The first phase 3 seen opens a diagnostic session, and the invincible notice is spoken only
    /// then. After that, only changes of phase are logged.
    /// </summary>
    private void ObserveDiagnosticPhase(int phase)
    {
        if (!DiagnosticEnabled) return;
        try
        {
            if (!DiagnosticOwner() || !Foreground()) return;
            if (phase == 3 && !_diagnosticBegan)
            {
                _diagnosticBegan = true;
                RecordDiagnosticMode();
                DiagnosticRecord("begin",
                    "controls=unchanged terminal_limit_control=preserved endpoint=preserved boss_collision=preserved");
                if (InvincibleRequested) _speech.Speak(Loc.Get("RunningInvincibleStarted"));
            }
            if (_diagnosticPhase != phase)
            {
                _diagnosticPhase = phase;
                DiagnosticRecord("phase", "phase_event=" + phase.ToString(CultureInfo.InvariantCulture));
            }
        }
        catch (Exception e) { DiagnosticError(e); }
    }

    private void ObserveDiagnosticInput(string input)
    {
        if (!DiagnosticEnabled || !_diagnosticBegan) return;
        try
        {
            if (DiagnosticOwner() && Foreground())
                DiagnosticRecord("input", "operation=" + input);
        }
        catch (Exception e) { DiagnosticError(e); }
    }

    /// <summary>
    /// Nullable so the first RecordDiagnosticMode call always logs; later calls log only when the
    /// invincible flag flips.
    /// </summary>
    private bool? _diagnosticLastMode;
    private int _diagnosticIgnored;
    private int _diagnosticPlayerContacts;
    private int _diagnosticBossContacts;

    private void RecordDiagnosticMode()
    {
        var invincible = InvincibleRequested;
        if (_diagnosticLastMode == invincible) return;
        _diagnosticLastMode = invincible;
        DiagnosticRecord("mode", "invincible=" + invincible +
            " player_obstacle_dispatch=" + (invincible ? "fall_stagger_skipped_push_native" : "native"));
    }

    /// <summary>
    /// Each record takes one unit of the budget and is dropped once that is used up. Positions are
    /// taken in page space, and root_gap is player x minus boss x. The last text is kept for the
    /// close summary in ResetDiagnostic.
    /// </summary>
    private void DiagnosticRecord(string kind, string detail)
    {
        if (!DiagnosticEnabled || !_diagnosticBudget.Take()) return;
        var player = _page!.InverseTransformPoint(_player!.position);
        var boss = _page.InverseTransformPoint(_boss!.position);
        var status = InvestigationAccess.Struct<LittleGame_Running_ColliderData.PlayerStatus>(
            _playerView!.viewModel, "curPlayerStatus");
        var gap = DiagnosticBoxGap();
        var text = FormattableString.Invariant(
            $"RUNNING_DIAGNOSTIC event={kind} t={Time.unscaledTime:R} phase={GameState} invincible={InvincibleRequested} scroll={-_top!.anchoredPosition.x:R} player=({player.x:R},{player.y:R}) boss=({boss.x:R},{boss.y:R}) root_gap={player.x - boss.x:R} box_gap={gap?.ToString("R", CultureInfo.InvariantCulture) ?? "unknown"} lane={Number(_playerView!.viewModel!, "curPosLine")} target={Number(_playerView.viewModel!, "targetPosLine")} status={status} native_success={_native!.Success} native_fail={_native.Fail} ignored={_diagnosticIgnored} player_contacts={_diagnosticPlayerContacts} boss_contacts={_diagnosticBossContacts} {detail}");
        _diagnosticLastPosition = text;
        _log(text);
    }

    /// <summary>
    /// Player box left minus boss box right in page space; positive means a horizontal gap.
    /// Example: player left 120 and boss right 100 give 20. Returns null if either box is missing
    /// or inactive.
    /// </summary>
    private float? DiagnosticBoxGap()
    {
        var playerBox = _player!.GetComponent<BoxCollider2D>();
        var bossBox = _boss!.GetComponent<BoxCollider2D>();
        if (!playerBox || !bossBox || !playerBox.isActiveAndEnabled || !bossBox.isActiveAndEnabled) return null;
        return ColliderBounds(playerBox).Left - ColliderBounds(bossBox).Right;
    }

    private bool _diagnosticBegan;
    private bool _diagnosticOutcome;

    private void DiagnosticResult(int result)
    {
        // Only one outcome is recorded per session, and only after the session began.
        if (!DiagnosticEnabled || !_diagnosticBegan || _diagnosticOutcome) return;
        try
        {
            _diagnosticOutcome = true;
            DiagnosticRecord("result", "outcome=" + (result == 1 ? "success" : "failure") +
                " evidence=native_phase_or_flags");
        }
        catch (Exception e) { DiagnosticError(e); }
    }

    /// <summary>
    /// The close line is written only for a session that began; every counter and the budget then
    /// return to their start values.
    /// </summary>
    private void ResetDiagnostic()
    {
        if (_diagnosticBegan && DiagnosticEnabled)
            _log($"RUNNING_DIAGNOSTIC_CLOSE native_result_observed={_diagnosticOutcome} " +
                $"ignored={_diagnosticIgnored} player_contacts={_diagnosticPlayerContacts} " +
                $"boss_contacts={_diagnosticBossContacts} records={_diagnosticBudget.Records} " +
                $"last_snapshot={JsonSerializer.Serialize(_diagnosticLastPosition)}");
        _diagnosticBudget.Reset();
        _diagnosticBegan = _diagnosticOutcome = false;
        _diagnosticLastMode = null;
        _diagnosticIgnored = _diagnosticPlayerContacts = _diagnosticBossContacts = 0;
        _diagnosticPhase = -1;
        _diagnosticLastPosition = string.Empty;
    }

    /// <summary>
    /// Only the first error is logged, and it turns every later diagnostic call into a no-op
    /// through DiagnosticEnabled.
    /// </summary>
    private void DiagnosticError(Exception error)
    {
        if (_diagnosticFailed) return;
        _diagnosticFailed = true;
        _log($"RUNNING_DIAGNOSTIC_DISABLED_AFTER_ERROR {error}");
    }

    /// <summary>
    /// Path under the game root whose SHA-256, as uppercase hex, must equal FootstepSourceHash
    /// before footstep audio is created.
    /// </summary>
    private const string FootstepSource =
        "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_4_c4_scene_yangzhou.bundle";
    private const string FootstepSourceHash =
        "10FD84A8A708B128F53B4612B07D8933E314CCF4B3002DBD11D07410B2166C8E";
    private AnimationState? _footstepAnimation;
    private AnimationState.TrackEntryEventDelegate? _footstepEvent;
    private AnimationState.TrackEntryDelegate? _footstepStarted;
    private RunningFootstepAudio? _footsteps;
    /// <summary>
    /// Null until checked; the result is cached, so the file is hashed at most once per handler.
    /// </summary>
    private bool? _footstepVerified;
    private bool _footstepsFailed;
    private bool _footstepFailureSpoken;
    private nint _lastFootstepEntry;
    private float _lastFootstepTrack;
    private float _lastFootstepEvent;
    private int _footstepTraces;
    private int _footstepWaitTraces;
    private bool _footstepAwaitingRun;
    private string _footstepWaitReason = string.Empty;
    private string _footstepGateReason = string.Empty;
    private int _footstepStateTraces;
    private TrackEntry? _pushFootstepEntry;
    private bool _pushFootstepPending;
    private float _pushFootstepDue;
    private float _pushFootstepProgress;

    /// <summary>
    /// Skips work when footsteps have failed, when they are already bound to the current player
    /// AnimationState, or when there is none. Any earlier binding is removed first so handlers are
    /// never attached twice. A hash mismatch throws, and FootstepsFailed then turns footsteps off
    /// for good. The converted delegates are kept in fields so the same instances can be detached
    /// later.
    /// </summary>
    private void BindFootsteps()
    {
        if (_footstepsFailed || _footstepAnimation?.Pointer == _playerAnimation?.Pointer ||
            _playerAnimation is null) return;
        try
        {
            UnbindFootsteps();
            // The "is var b" pattern always matches; a missing file makes ReadAllBytes throw,
            // which reaches the catch and leaves the cache null.
            _footstepVerified ??= File.ReadAllBytes(Path.Combine(BepInEx.Paths.GameRootPath, FootstepSource)) is var b &&
                Convert.ToHexString(SHA256.HashData(b)) == FootstepSourceHash;
            if (!_footstepVerified.Value) throw new InvalidDataException("Running map footstep source fingerprint changed");
            _footsteps ??= new RunningFootstepAudio(_log, "scene_action_com", "scene_action_com_footstep_stone", 0, .8f, "spatial");
            _footstepAnimation = _playerAnimation;
            _footstepEvent = DelegateSupport.ConvertDelegate<AnimationState.TrackEntryEventDelegate>(
                (Action<TrackEntry, global::Spine.Event>)OnPlayerFootstep);
            _footstepStarted = DelegateSupport.ConvertDelegate<AnimationState.TrackEntryDelegate>(
                (Action<TrackEntry>)OnFootstepAnimationStarted);
            _footstepAnimation!.Event += _footstepEvent;
            _footstepAnimation.Start += _footstepStarted;
        }
        catch (Exception e) { FootstepsFailed(e); }
    }

    /// <summary>
    /// Logs at most 64 states, and only when the reason differs from the last one logged, so a
    /// steady state is not repeated. Each native read has its own try, and a failed read stays
    /// "unknown".
    /// </summary>
    private void TraceFootstepState(string reason, TrackEntry entry)
    {
        if (!_diagnostics || _footstepStateTraces >= 64 || _footstepGateReason == reason) return;
        _footstepGateReason = reason;
        _footstepStateTraces++;
        try
        {
            // NaN marks player art that is gone, which keeps the log line well formed.
            var suspension = _playerArt ? _playerArt!.AnimationState?.TimeScale : float.NaN;
            var loopSpeed = _playerArt ? _playerArt!.timeScale : float.NaN;
            var status = "unknown";
            var canOperate = "unknown";
            // Native status is read only while the player view model is still the owner captured
            // at bind time.
            if (_playerView && _playerView!.viewModel?.Pointer == _playerOwner)
            {
                try { status = InvestigationAccess.Struct<LittleGame_Running_ColliderData.PlayerStatus>(_playerView.viewModel, "curPlayerStatus").ToString(); }
                catch { }
                try
                {
                    var dialogHandler = UiAccess.Value(_view!, "m_ogbHandler");
                    if (dialogHandler is not null)
                        canOperate = InvestigationAccess.ResultBool(dialogHandler, "get_CanOperate").ToString();
                }
                catch { }
            }
            _log(FormattableString.Invariant($"RUNNING_FOOTSTEP_STATE t={Time.unscaledTime:R} reason={reason} clip={entry.Animation?.Name} loop={entry.Loop} entry={entry.Pointer} track={entry.TrackTime:R} state_scale={suspension} graphic_scale={loopSpeed} listening={Listening} suspended={_suspended} stopped={_stopped} layout={_layoutReady} owner_current={_playerView?.viewModel?.Pointer == _playerOwner} native_status={status} can_operate={canOperate}"));
        }
        catch (Exception e) { _log($"RUNNING_FOOTSTEP_TRACE_FAILED {e.Message}"); }
    }

    /// <summary>
    /// Matches track 0, non-looping Hit_Up or Hit_Down clips that fire this exact event name.
    /// </summary>
    private static bool IsPushFootstepMarker(TrackEntry entry, global::Spine.Event step) =>
        entry.TrackIndex == 0 && !entry.Loop &&
        entry.Animation?.Name is "Hit_Up" or "Hit_Down" &&
        step.Data.Name == "scene_action_C4S1_ZhuangZhangAi";

    /// <summary>
    /// Also cancels any push footstep still waiting and the pursuer steps, so no step sounds after
    /// a stop.
    /// </summary>
    private void StopFootsteps()
    {
        _pushFootstepPending = false;
        _pushFootstepEntry = null;
        _footsteps?.Stop();
        StopPursuerSteps();
    }

    /// <summary>
    /// Detaching uses the stored delegate instances; a failure there turns footsteps off, but the
    /// fields are still cleared.
    /// </summary>
    private void UnbindFootsteps()
    {
        StopFootsteps();
        ResetPursuerAudio();
        if (_footstepAnimation is not null)
            try
            {
                if (_footstepEvent is not null) _footstepAnimation.Event -= _footstepEvent;
                if (_footstepStarted is not null) _footstepAnimation.Start -= _footstepStarted;
            }
            catch (Exception e) { FootstepsFailed(e); }
        _footstepAnimation = null;
        _footstepEvent = null;
        _footstepStarted = null;
        _lastFootstepEntry = 0;
        _footstepAwaitingRun = false;
        _footstepGateReason = string.Empty;
    }

    /// <summary>
    /// Disables footsteps once; the spoken notice is given at most once even over later bindings.
    /// </summary>
    private void FootstepsFailed(Exception error)
    {
        if (_footstepsFailed) return;
        _footstepsFailed = true;
        _log($"RUNNING_FOOTSTEPS_DISABLED_AFTER_ERROR {error}");
        _footsteps?.Dispose();
        if (!_footstepFailureSpoken)
        {
            _footstepFailureSpoken = true;
            _speech.Speak(Loc.Get("RunningFootstepsUnavailable"));
        }
    }

    private sealed record Picture(Image Image, RunningArtwork.Art Art, RunningBox Rest);

    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private readonly RunningAudio _audio;
    private BaseView? _view, _playerView, _bossView;
    private MiNiGameBaseController? _native;
    private RectTransform? _page, _player, _boss, _top, _middle, _bottom;
    private CanvasGroup? _group;
    private global::Spine.Unity.SkeletonGraphic? _playerArt, _bossArt;
    private AnimationState? _playerAnimation, _bossAnimation;
    private AnimationState.TrackEntryDelegate? _animationChanged;
    private VirtualControllerManager? _controller;
    private Il2CppSystem.Action<string>? _tap;
    private EventManager? _events;
    private Il2CppSystem.Action<EventParam>? _changed, _suspend;
    /// <summary>
    /// Native view-model pointers captured at bind time; comparing them tells whether the native
    /// objects were replaced.
    /// </summary>
    private nint _owner, _playerOwner, _bossOwner;
    private RunningBox _viewport;
    private float _upperBoundary, _middleBoundary;
    private float _upperY, _middleY, _lowerY, _groundOffset, _playerOffset, _playerYOffset, _bossReference, _playerMeshOffset;
    private float _playerFrontOffset;
    private float _lastReadAt;
    private int _screenBand, _laneBand, _centerLane, _bossBand;
    private int _width, _height, _decision, _traces;
    private LittleGame_Running_ColliderData.PlayerStatus _playerStatus;
    private bool? _verified;
    private bool _pending, _manual, _overview, _directionInput, _arrivalRead, _canChange;
    private bool _entered, _stopped, _suspended, _layoutReady, _scrollStarted, _playing, _collision, _resultSpoken, _hasSpeech;
    private bool _unavailableSpoken, _failed;
    private int _alpha = -2;
    private int _phase = -1;
    /// <summary>
    /// Target lane 3 means no lane change is pending; CompletePendingRead treats a move from 0–2
    /// back to 3 as arrival.
    /// </summary>
    private int _currentLane = -1, _targetLane = 3;
    private readonly List<Picture> _pictures = new();
    /// <summary>
    /// Last activeSelf per GameObject pointer, so repeated notifications of the same state are
    /// ignored.
    /// </summary>
    private readonly Dictionary<IntPtr, bool> _activeStates = new();
    private float[] _screenEdges = Array.Empty<float>();

    private readonly Dictionary<nint, HeldContact> _heldContacts = new();
    private bool _heldContactsReady, _replayingHeldContacts;
    private int _heldContactTraces;
    private RunningFootstepAudio? _pursuerSteps, _pursuerVoice;
    private bool _pursuerStepPending, _pursuerFailed;
    private float _pursuerStepDue, _nextPursuerVoice;
    private nint _pursuerEntry;
    private float _pursuerTrack, _pursuerEvent;

    private sealed record HeldContact(BoxCollider2D Collider, nint Data, nint Body, nint Owner, nint PlayerOwner);

    private sealed record WarningObstacle(BoxCollider2D Collider, LittleGame_Running_ColliderData Data, Image Image, int Effect, WarningPoint[] Points, Image? Mask = null);

    private RunningWarningAudio? _warningAudio;
    private readonly List<WarningObstacle> _warningObstacles = new();
    private float[] _warningEdges = Array.Empty<float>();
    private float[] _warningScreenEdges = Array.Empty<float>();
    private float _warningBodyRight, _warningBottomOffset, _warningTopOffset, _warningSpeed;
    private float _lastExperimentScroll, _warningActorX;
    private int _warningBand, _warningScreenBand, _warningTraces;
    private bool _warningNormal, _warningPending, _holdPending, _experimentFailed, _experimentFailureSpoken;
    private bool _experimentMode;
    private readonly RunningWarningState _warningState = new();
    private bool _bossHeld, _bossApplying;
    private bool _scrollObserved;
    private AnimationState? _heldAnimation;
    private float _heldScale;
    private nint _heldBossOwner;
    internal RunningHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
        _audio = new RunningAudio(log, diagnostics);
    }

    /// <summary>
    /// False after the first Guard failure, whatever the view state.
    /// </summary>
    private bool Active => !_failed && UiAccess.Active(_view);

    private static bool Direction(string input) => input is "Up" or "Down";

    /// <summary>
    /// Ignored while stopped by the user; otherwise it marks a read as pending and leaves the
    /// suspended state.
    /// </summary>
    private void Request()
    {
        if (_stopped) return;
        _pending = true;
        _suspended = false;
    }

    /// <summary>
    /// When another view is enabled, an active session is suspended and a re-read is requested. The
    /// same view and owner only request a read. A new running view resets everything and binds
    /// again: layer transforms, the tap delegate and the event listeners. Missing managers throw,
    /// and Guard then disables the module.
    /// </summary>
    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        if (UiAccess.Script(view) != "MiniGames.LittleGameRunning_Manager")
        {
            if (Active)
            {
                Suspend();
                Request();
            }
            return;
        }
        if (_view?.Pointer == view.Pointer && _owner == view.viewModel?.Pointer) { Request(); return; }
        Reset(true);
        _traces = 0;
        _view = view;
        _owner = view.viewModel?.Pointer ?? IntPtr.Zero;
        _native = view.TryCast<MiNiGameBaseController>();
        _page = view.transform.Cast<RectTransform>();
        _group = view.GetComponent<CanvasGroup>();
        _player = UiAccess.Binding<RectTransform>(view, "player");
        _boss = UiAccess.Binding<RectTransform>(view, "boss");
        _top = UiAccess.Binding<RectTransform>(view, "topLayer");
        _middle = UiAccess.Binding<RectTransform>(view, "midLayer");
        _bottom = UiAccess.Binding<RectTransform>(view, "bottomLayer");
        _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing running input controller");
        // Only Up and Down taps in the foreground count; they clear a user stop and flag direction
        // input so the next read announces the lane.
        _tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(input =>
        {
            Guard(() =>
            {
                if (Active && Direction(input) && Foreground())
                {
                    ObserveDiagnosticInput(input);
                    _stopped = false;
                    _directionInput = true;
                    _holdPending = true;
                    Request();
                }
            });
        }));
        _controller.EventCommonOperateTap += _tap;
        _events = EventManager.Ins ?? throw new InvalidOperationException("Missing running event manager");
        _changed = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(
            new Action<EventParam>(_ => Guard(() => { if (Active) Request(); })));
        _suspend = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(
            new Action<EventParam>(_ => Guard(() => { if (Active) Suspend(); })));
        // These name arrays must match those in Reset, or RemoveListener would leave handlers
        // attached.
        foreach (var e in new[] { "MiniGameWorkModeChanged", "立绘结束", "ResumeGame" })
            _events.AddListener(e, _changed);
        foreach (var e in new[] { "立绘开始", "PauseGame", "SceneChange" })
            _events.AddListener(e, _suspend);
        Request();
        Trace($"RUNNING_ENABLED owner={view.GetInstanceID()}");
    });

    internal void OnStarted(BaseView view)
    {
        if (Active && view.transform.IsChildOf(_view!.transform)) Request();
    }

    /// <summary>
    /// The result is read before Reset, and speech is stopped only if no result was spoken, so the
    /// result announcement is not cut off.
    /// </summary>
    internal void OnDisabled(BaseView view) => Guard(() =>
        {
            if (_view?.Pointer == view.Pointer) { ReadResult(); Reset(!_resultSpoken); }
            else if (Active) Request();
        });

    internal void OnActiveChanged(GameObject? target) => Guard(() =>
    {
        // Since && binds tighter than ||, this returns when inactive, when the target is null, or
        // when the target is neither a descendant nor an ancestor of the view.
        if (!Active || !target || !target!.transform.IsChildOf(_view!.transform) && !_view!.transform.IsChildOf(target.transform)) return;
        if (_activeStates.TryGetValue(target.Pointer, out var previous) && previous == target.activeSelf) return;
        _activeStates[target.Pointer] = target.activeSelf;
        _layoutReady = false;
        // An ancestor going inactive hides the whole minigame, so it suspends; any other change
        // forces a new layout and a read.
        if (_view.transform.IsChildOf(target.transform) && !target.activeInHierarchy) Suspend();
        else Request();
    });

    internal void OnAlphaChanged(CanvasGroup group, float alpha) => Guard(() =>
    {
        if (!Active || group.Pointer != _group?.Pointer) return;
        if (alpha <= 0) Suspend();
        else Request();
    });

    internal void OnInteractableChanged(CanvasGroup group, bool value) => Guard(() =>
    {
        if (!Active || group.Pointer != _group?.Pointer) return;
        if (value) Request();
        else Suspend();
    });

    internal void OnGraphicChanged(Graphic graphic) => Guard(() =>
    {
        if (!Active || !graphic || !graphic.transform.IsChildOf(_view!.transform)) return;
        _layoutReady = false;
        Request();
    });

    /// <summary>
    /// Collisions before play starts are ignored; afterwards they flag _collision so the next read
    /// interrupts current speech.
    /// </summary>
    internal void OnCollision(Collider2DListenerBaseView view, Collider2D collider)
    {
        Guard(() =>
        {
            if (_playing) { _collision = true; Request(); }
        });
    }

    /// <summary>
    /// Static native phase, mapped in StateText: 0–1 initializing, 2 pre-start, 3 playing, 4
    /// caught, 5 endpoint, 6 waiting to close. A missing field throws.
    /// </summary>
    private int GameState => (UiAccess.StaticValue("HotFix_Project.MiniGames.LittleGameRunning_Manager", "<gameState>k__BackingField") ??
        throw new InvalidOperationException("Missing native running phase")).Unbox<int>();

    private static int Number(Il2CppSystem.Object model, string name) =>
        InvestigationAccess.Int(model, name);

    /// <summary>
    /// Returns false while either Spine state is missing. When both pointers are unchanged it only
    /// makes sure footsteps are bound. One delegate serves Start and Complete on both skeletons,
    /// and only non-looping entries request a read.
    /// </summary>
    private bool BindAnimations()
    {
        var player = _playerArt!.AnimationState;
        var boss = _bossArt!.AnimationState;
        if (player is null || boss is null) return false;
        if (_playerAnimation?.Pointer == player.Pointer && _bossAnimation?.Pointer == boss.Pointer)
        {
            BindFootsteps();
            return true;
        }
        UnbindAnimations();
        _playerAnimation = player;
        _bossAnimation = boss;
        _animationChanged = DelegateSupport.ConvertDelegate<AnimationState.TrackEntryDelegate>(new Action<TrackEntry>(entry =>
        {
            Guard(() =>
            {
                if (Active && !entry.Loop) Request();
            });
        }));
        player.Start += _animationChanged;
        player.Complete += _animationChanged;
        boss.Start += _animationChanged;
        boss.Complete += _animationChanged;
        BindFootsteps();
        return true;
    }

    private void UnbindAnimations()
    {
        UnbindFootsteps();
        if (_animationChanged is not null)
            foreach (var animation in new[] { _playerAnimation, _bossAnimation })
                if (animation is not null)
                {
                    animation.Start -= _animationChanged;
                    animation.Complete -= _animationChanged;
                }
        _playerAnimation = _bossAnimation = null;
        _animationChanged = null;
    }

    /// <summary>
    /// True only when every listed file exists and hashes to its expected hex; the first miss
    /// returns false. An empty list gives true.
    /// </summary>
    private static bool VerifySources()
    {
        foreach (var (relative, expected) in RunningArtwork.Sources)
        {
            var path = Path.Combine(BepInEx.Paths.GameRootPath, relative);
            if (!File.Exists(path)) return false;
            using var stream = File.OpenRead(path);
            using var hash = SHA256.Create();
            if (Convert.ToHexString(hash.ComputeHash(stream)) != expected) return false;
        }
        return true;
    }

    /// <summary>
    /// Identifies artwork by sprite and texture names, sprite rect and texture size; returns null
    /// without a sprite or texture.
    /// </summary>
    private static RunningArtwork.Art? Artwork(Image image)
    {
        var sprite = image.overrideSprite;
        if (!sprite || !sprite!.texture) return null;
        var rect = sprite!.rect;
        var texture = sprite!.texture;
        return RunningArtwork.Match(sprite!.name, texture!.name, rect.x, rect.y, rect.width, rect.height, texture.width, texture.height);
    }

    private bool Displayed(Graphic graphic) => graphic && graphic.isActiveAndEnabled &&
        graphic.color.a > 0 && graphic.canvasRenderer.GetInheritedAlpha() > 0 && UiAccess.Shown(graphic.transform);

    /// <summary>
    /// Maps all four corners into page space and takes their min and max, so rotated or scaled
    /// transforms still give a box that encloses them.
    /// </summary>
    private RunningBox Bounds(Transform transform, Vector3 min, Vector3 max)
    {
        var points = new[] { new Vector3(min.x, min.y), new(min.x, max.y), new(max.x, min.y), new(max.x, max.y) }
            .Select(p => _page!.InverseTransformPoint(transform.TransformPoint(p))).ToArray();
        return new RunningBox(points.Min(p => p.x), points.Min(p => p.y), points.Max(p => p.x), points.Max(p => p.y));
    }

    private RunningBox Bounds(RectTransform rect) =>
        Bounds(rect, new Vector3(rect.rect.xMin, rect.rect.yMin), new Vector3(rect.rect.xMax, rect.rect.yMax));

    private RunningBox MeshBounds(global::Spine.Unity.SkeletonGraphic graphic)
    {
        var mesh = graphic.GetLastMesh();
        // An empty mesh gives the default box, which callers check through Valid.
        if (!mesh || mesh!.vertexCount == 0) return default;
        return Bounds(graphic.transform, mesh!.bounds.min, mesh.bounds.max);
    }

    private float PlayerX => _page!.InverseTransformPoint(_player!.position).x;
    private float BossX => _page!.InverseTransformPoint(_boss!.position).x;
    /// <summary>
    /// With viewport width W: gap &gt; W/4 gives 2, gap &gt; W/8 gives 1, otherwise 0. Example
    /// W=1920: 500 gives 2, 300 gives 1, 200 gives 0.
    /// </summary>
    private int ProximityBand(float gap) => gap > _viewport.Width / 4 ? 2 : gap > _viewport.Width / 8 ? 1 : 0;
    private int BossBand(float playerX)
    {
        // Adds 3 when the boss's right edge is past the viewport's left edge, so the result runs
        // from 0 to 5.
        var bossRight = BossX + _bossReference;
        return ProximityBand(playerX + _playerMeshOffset - bossRight) + (bossRight > _viewport.Left ? 3 : 0);
    }

    private static string Lane(int lane) => Loc.Get(lane switch { 0 => "RunningUpper", 1 => "RunningMiddle", 2 => "RunningLower", _ => "RunningLaneUnknown" });
    /// <summary>
    /// Also updates _currentLane, _targetLane, _playerStatus and _canChange, which
    /// CompletePendingRead compares afterwards. It throws when the operation handler is missing.
    /// </summary>
    private string StateText(int phase)
    {
        var model = _playerView!.viewModel!;
        _currentLane = Number(model, "curPosLine"); _targetLane = Number(model, "targetPosLine");
        _playerStatus = InvestigationAccess.Struct<LittleGame_Running_ColliderData.PlayerStatus>(model, "curPlayerStatus");
        var status = StatusKey(_playerStatus);
        var progress = phase switch
        {
            0 or 1 => "RunningInitializing",
            2 => "RunningPreStart",
            3 => "RunningPlaying",
            4 => "RunningCaught",
            5 => "RunningEndpoint",
            6 => "RunningWaitingClose",
            _ => "RunningStatusUnknown"
        };
        var canOperate = InvestigationAccess.ResultBool(UiAccess.Value(_view!, "m_ogbHandler") ??
            throw new InvalidOperationException("Missing running operation owner"), "get_CanOperate");
        _canChange = RunningGeometry.CanChangeLane(phase, _targetLane, (int)_playerStatus, canOperate);
        // The target lane line appears only for lanes 0–2, and "changing" is used only while
        // playing in Normal status; otherwise the change is reported as pending.
        return StoryText.Join(new[] { Lane(_currentLane),
            _targetLane is >= 0 and <= 2
                ? string.Format(Loc.Culture, Loc.Get(phase == 3 && _playerStatus == LittleGame_Running_ColliderData.PlayerStatus.Normal ? "RunningChangingLane" : "RunningPendingLane"), Lane(_targetLane))
                : string.Empty,
            Loc.Get(status), Loc.Get(progress), Loc.Get(_canChange ? "RunningCanOperate" : "RunningCannotOperate") }, "\n");
    }

    private static string StatusKey(LittleGame_Running_ColliderData.PlayerStatus status) => status switch
    {
        LittleGame_Running_ColliderData.PlayerStatus.Normal => "RunningNormal",
        LittleGame_Running_ColliderData.PlayerStatus.Fall => "RunningFall",
        LittleGame_Running_ColliderData.PlayerStatus.Stagger => "RunningLostBalance",
        _ => "RunningStatusUnknown"
    };

    /// <summary>
    /// Refreshes _bossReference (kept when the boss mesh is invalid), _playerMeshOffset and
    /// _bossBand before the visibility check, so they update even when the boss is off screen.
    /// </summary>
    private string Opponent()
    {
        if (!Displayed(_bossArt!)) return Loc.Get("RunningOpponentNotVisible");
        var opponentBox = MeshBounds(_bossArt!);
        if (opponentBox.Valid) _bossReference = opponentBox.Right - BossX;
        var playerBox = MeshBounds(_playerArt!);
        _playerMeshOffset = playerBox.Valid ? playerBox.Left - PlayerX : 0;
        _bossBand = BossBand(PlayerX);
        if (!opponentBox.Overlaps(_viewport)) return Loc.Get("RunningOpponentNotVisible");
        // The player mesh left edge is used when valid, otherwise the root x. Example: left 600
        // and boss right 500 give gap 100.
        var gap = (playerBox.Valid ? playerBox.Left : PlayerX) - opponentBox.Right;
        return Loc.Get(ProximityBand(gap) switch { 0 => "RunningOpponentClose", 1 => "RunningOpponentNear", _ => "RunningOpponentBehind" });
    }
    /// <summary>
    /// The phase argument is unused; the method only stops the running audio.
    /// </summary>
    private void PrepareAudio(int phase)
    {
        _audio.Stop();
    }

    /// <summary>
    /// Order matters: cues drain before AdvanceListening checks HasQueuedWarnings, and pending
    /// experiment work runs before the push-step and pursuer timers.
    /// </summary>
    internal void CompletePendingAudio()
    {
        DrainRunningCues();
        AdvanceListening();
        CompleteExperimentPending();
        AdvancePushFootstep();
        AdvancePursuerAudio();
    }

    /// <summary>
    /// Consumes one pending request. Stops, a spoken result, a native result, lost focus or an
    /// unready layout each end it early. Otherwise it builds the announcement from the lane, status
    /// and phase differences since the last read.
    /// </summary>
    internal void CompletePendingRead()
    {
        CompleteExperimentPending();
        if (!_pending || _failed) return;
        Guard(() =>
        {
        _pending = false;
        if (_stopped) { ClearRequest(); return; }
        if (_resultSpoken) { ClearRequest(); return; }
        if (ReadResult()) return;
        if (!Foreground()) { Suspend(); return; }
        if (!Ready())
        {
            _audio.Stop();
            StopFootsteps();
            // "Unavailable" is spoken once per unready stretch unless the user asked for it
            // explicitly.
            if (!_unavailableSpoken || _manual) Say(Loc.Get("RunningUnavailable"), _manual);
            _unavailableSpoken = true;
            ClearRequest(); _suspended = true; return;
        }
        _unavailableSpoken = false;
        if (!_layoutReady) PrepareLayout();
        // Held contacts are resolved before state is read so the announcement reflects them.
        ResolveListeningCollisions(true);
        var phase = GameState;
        // The old target and status are captured before StateText overwrites them; the comparisons
        // below depend on this.
        var previousTarget = _targetLane;
        var status = _playerStatus;
        var text = StateText(phase);
        SyncExperimentMode();
        var items = new List<string>();
        var firstPlaying = phase == 3 && !_playing;
        if (firstPlaying) _playing = true;
        if (_manual) items.Add(text);
        // A status change is announced only while phase 3 continues, and Normal is reported as
        // recovery.
        if (!_manual && _phase == 3 && phase == 3 && _playerStatus != status)
            items.Add(Loc.Get(_playerStatus == LittleGame_Running_ColliderData.PlayerStatus.Normal
                ? "RunningRecovered" : StatusKey(_playerStatus)));
        if (!_manual && phase == 3)
        {
            // A lane change is announced on direction input or a changed target; a target
            // returning to 3 announces the current lane as reached; an input that cannot change
            // lane says so.
            if (_targetLane is >= 0 and <= 2 && (_directionInput || previousTarget != _targetLane))
                items.Add(string.Format(Loc.Culture, Loc.Get(_playerStatus == LittleGame_Running_ColliderData.PlayerStatus.Normal
                    ? "RunningChangingLane" : "RunningPendingLane"), Lane(_targetLane)));
            else if (_targetLane == 3 && previousTarget is >= 0 and <= 2)
                items.Add(string.Format(Loc.Culture, Loc.Get("RunningLaneArrived"), Lane(_currentLane)));
            else if (_directionInput && !_canChange)
                items.Add(Loc.Get("RunningCannotOperate"));
            if (firstPlaying) items.Add(Loc.Get("RunningPlaying"));
        }
        else if (!_manual && phase != _phase)
            items.Add(Loc.Get(phase == 2 ? "RunningPreStart" : "RunningInitializing"));
        if (_overview) items.Add(Opponent());
        // The introduction is placed first, once per binding, and the help text depends on which
        // of R, F6 and F7 the game reserves.
        if (!_entered && !_manual)
        {
            items.Insert(0, Loc.Get("RunningIntroduction"));
            if (phase != 3) items.Add(Loc.Get(Reserved(KeyCode.R) || Reserved(KeyCode.F6) || Reserved(KeyCode.F7)
                ? "RunningNativeHelp" : "RunningEntryHelp"));
        }
        if (_overview) items.Add(Help());
        var help = !_entered || _overview;
        if (help) items.Add(Loc.Get("RunningAudioHelp"));
        PrepareAudio(phase);
        var output = StoryText.Join(items, "\n");
        // New input, first play, a collision or a status change interrupts earlier speech so the
        // fresh text is not queued behind it.
        if ((_directionInput || firstPlaying || _collision || !(_playerStatus == status)) && _hasSpeech && !_manual) { _speech.Stop(); _hasSpeech = false; }
        ObserveDiagnosticPhase(phase);
        if (output.Length > 0)
        {
            Say(output, _manual);
            _lastReadAt = Time.unscaledTime;
            Trace(FormattableString.Invariant($"RUNNING_READ t={_lastReadAt:F3} phase={phase} lane={_currentLane} target={_targetLane} status={_playerStatus} can_change={_canChange} manual={_manual} direction={_directionInput} chars={output.Length} obstacle_speech=False"));
        }
        // When an arrival read was flagged, play continues and the center lane already equals the
        // target, another read is requested right away.
        var repeatArrival = _arrivalRead && phase == 3 &&
            _targetLane is >= 0 and <= 2 && _centerLane == _targetLane;
        _arrivalRead = false;
        _phase = phase; _entered = true; ClearRequest(); if (repeatArrival) Request();
        });
    }

    /// <summary>
    /// R is checked against the game's own input names; F6 and F7 are checked without them.
    /// </summary>
    private static bool Reserved(KeyCode key) => UiAccess.KeyReserved(key, key == KeyCode.R ? Inputs : null);
    private static string Help() => StoryText.Join(new[] { Loc.Get("RunningNativeHelp"), Reserved(KeyCode.R) ? string.Empty : Loc.Get("RunningRepeatHelp"), Reserved(KeyCode.F6) ? string.Empty : Loc.Get("RunningOverviewHelp"), Reserved(KeyCode.F7) ? string.Empty : Loc.Get("RunningStopHelp") }, "\n");

    /// <summary>
    /// Returns whether the key was taken. Stop takes priority over overview, and overview over
    /// repeat, and the matching key (F7, F6 or R) must not be reserved.
    /// </summary>
    internal bool OnShortcut(bool repeat, bool overview, bool stop)
    {
        var handled = false;
        Guard(() =>
        {
            if (!(repeat || overview || stop) || !Foreground() || Reserved(stop ? KeyCode.F7 : overview ? KeyCode.F6 : KeyCode.R)) return;
            handled = true;
            if (stop)
            {
                Stop();
                return;
            }
            _stopped = false;
            _manual = true;
            _overview = overview;
            Request();
        });
        return handled;
    }

    private void ClearRequest() => _pending = _manual = _overview = _directionInput = _collision = false;

    private void Say(string text, bool manual)
    {
        _speech.Speak(StoryText.Paragraphs(text), manual);
        _hasSpeech = true;
    }

    /// <summary>
    /// Unlike Suspend, this sets _stopped, so Request is ignored until a direction tap or shortcut
    /// clears it.
    /// </summary>
    internal void Stop()
    {
        if (!Active) return;
        _audio.Stop();
        StopFootsteps();
        _warningAudio?.Stop(); ClearRunningCues(true);
        StopPursuerAudio();
        _stopped = true; _arrivalRead = false; ClearRequest(); _speech.Stop(); _hasSpeech = false;
    }

    /// <summary>
    /// A temporary pause: the next Request clears _suspended, and speech is stopped only if this
    /// handler was speaking.
    /// </summary>
    private void Suspend()
    {
        SuspendExperiment();
        _audio.Stop();
        StopFootsteps();
        StopPursuerAudio();
        ClearRequest(); _arrivalRead = false; _suspended = true;
        if (_hasSpeech) _speech.Stop();
        _hasSpeech = false;
    }

    internal void OnFocusChanged(bool focused)
    {
        if (!focused) { Suspend(); return; }
        if (Active) { _layoutReady = false; Request(); }
    }

    /// <summary>
    /// The experiment and diagnostic state is torn down before the references it reads are nulled.
    /// Handlers are detached before their fields are cleared. With stopSpeech false, current speech
    /// such as a result announcement keeps playing.
    /// </summary>
    internal void Reset(bool stopSpeech = true)
    {
        ResetExperiment();
        ResetDiagnostic();
        if (stopSpeech) Suspend(); else ClearRequest();
        _audio.Reset();
        UnbindAnimations();
        _footsteps?.Dispose(); _footsteps = null; _lastFootstepEntry = 0;
        _footstepTraces = _footstepStateTraces = 0; _footstepWaitReason = string.Empty; _footstepWaitTraces = 0;
        if (_controller is not null && _tap is not null) _controller.EventCommonOperateTap -= _tap;
        if (_events is not null)
        {
            if (_changed is not null)
                foreach (var e in new[] { "MiniGameWorkModeChanged", "立绘结束", "ResumeGame" })
                    _events.RemoveListener(e, _changed);
            if (_suspend is not null)
                foreach (var e in new[] { "立绘开始", "PauseGame", "SceneChange" })
                    _events.RemoveListener(e, _suspend);
        }
        _controller = null; _tap = null; _events = null; _changed = _suspend = null;
        _view = _playerView = _bossView = null;
        _native = null;
        _page = _player = _boss = _top = _middle = _bottom = null;
        _playerArt = _bossArt = null;
        _group = null;
        _owner = _playerOwner = _bossOwner = 0;
        _pictures.Clear();
        _activeStates.Clear();
        _screenEdges = Array.Empty<float>();
        _currentLane = _phase = -1; _targetLane = 3;
        _playerStatus = 0;
        _arrivalRead = _canChange = false;
        _verified = null;
        _alpha = -2;
        _decision = 0; _lastReadAt = 0;
        _entered = _stopped = _suspended = _layoutReady = _scrollStarted = _playing = _resultSpoken = _hasSpeech = _unavailableSpoken = false;
    }

    private void Trace(string text)
    {
        // At most 120 trace lines per binding; OnEnabled sets the counter back to 0.
        if (_diagnostics && _traces++ < 120) _log(text);
    }

    /// <summary>
    /// The first exception disables the module, resets it, logs and speaks a notice; later calls do
    /// nothing.
    /// </summary>
    private void Guard(Action action)
    {
        if (_failed) return;
        try { action(); }
        catch (Exception e)
        {
            _failed = true;
            Reset();
            _log($"RUNNING_DISABLED_AFTER_ERROR {e}");
            _speech.Speak(Loc.Get("RunningModuleFailed"));
        }
    }
    private bool InRunningLayer(Collider2D collider) =>
        collider.transform.IsChildOf(_top!) || collider.transform.IsChildOf(_middle!) || collider.transform.IsChildOf(_bottom!);

    private void ContactTrace(string action, Collider2D collider, string reason)
    {
        // Capped at 96 lines; ResetExperiment sets the counter back to 0.
        if (_diagnostics && _heldContactTraces++ < 96)
            _log(FormattableString.Invariant($"RUNNING_HELD_CONTACT action={action} t={Time.unscaledTime:R} collider={collider.GetInstanceID()} reason={reason} listening={Listening} count={_heldContacts.Count}"));
    }

    private void ClearHeldContacts()
    {
        _heldContacts.Clear();
        _heldContactsReady = false;
    }

    /// <summary>
    /// Requires an active, verified and laid-out phase 3 run with no native result, and a boss view
    /// still owned by the captured model. The boss art must also still be the expected skeleton
    /// data, bindings and animation state, so stale objects never play sound.
    /// </summary>
    private bool PursuerReady()
    {
        if (!ExperimentRequested || _failed || _stopped || _suspended || _resultSpoken || !Active ||
            _verified != true || _footstepVerified != true || !_layoutReady || !_viewport.Valid ||
            !Foreground() || GameState != 3 || !_native || _native!.Success ||
            _native.Fail || !_bossView || _bossView!.viewModel?.Pointer != _bossOwner ||
            !_boss || !_bossArt || !Displayed(_bossArt!) ||
            !_bossArt!.transform.IsChildOf(_boss!.transform)) return false;
        return _bossArt.skeletonDataAsset?.name == "C4_Scene_Monster_SkeletonData" &&
               _bossAnimation?.Pointer == _bossArt.AnimationState?.Pointer &&
               UiAccess.Binding<RectTransform>(_view!, "boss")?.Pointer == _boss.Pointer &&
               UiAccess.Binding<global::Spine.Unity.SkeletonGraphic>(_bossView!, "spineSkeletonGraphic")?.Pointer == _bossArt.Pointer;
    }

    /// <summary>
    /// Pans by the boss art's page x within the viewport's left and right edges.
    /// </summary>
    private float PursuerPan => RunningFootstepAudio.Pan(_page!.InverseTransformPoint(_bossArt!.transform.position).x, _viewport.Left, _viewport.Right);

    private bool PursuerRunning()
    {
        // Steps sound only for the looping "Run" clip on track 0, outside listening, boss hold and
        // native special actions.
        var entry = _bossAnimation?.GetCurrent(0);
        return !Listening && !_bossHeld &&
            entry is { Loop: true, Animation.Name: "Run" } &&
            !InvestigationAccess.Bool(_bossView!.viewModel!, "_isInSpecialAction");
    }

    private void QueuePursuerMotionStep()
    {
        if (_pursuerFailed || !PursuerReady() || !PursuerRunning()) return;
        _pursuerStepPending = true;
        // The step plays 40 ms later, and AdvancePursuerAudio checks readiness again before
        // playing it.
        _pursuerStepDue = Time.unscaledTime + 0.04f;
    }

    private void AdvancePursuerAudio()
    {
        if (!_pursuerStepPending) return;
        try
        {
            if (!PursuerReady() || !PursuerRunning()) { _pursuerStepPending = false; return; }
            if (Time.unscaledTime < _pursuerStepDue) return;
            _pursuerStepPending = false;
            // The pursuer step audio is created lazily on first use with a -1200 pitch and shares
            // the footstep trace counter, capped at 32 lines.
            _pursuerSteps ??= new RunningFootstepAudio(_log, "scene_action_com",
                "scene_action_com_footstep_stone", -1200f, 0.85f,
                "spatial");
            if (_pursuerSteps.Play(PursuerPan) && _diagnostics && _footstepTraces++ < 32)
                _log("RUNNING_PURSUER_FOOTSTEP pitch=-1200 delay=0.040");
        }
        catch (Exception e) { PursuerAudioFailed(e); }
    }

    private void StopPursuerSteps()
    {
        _pursuerStepPending = false;
        _pursuerSteps?.Stop();
    }

    private void StopPursuerAudio()
    {
        StopPursuerSteps();
        _pursuerVoice?.Stop();
    }

    private void ResetPursuerAudio()
    {
        StopPursuerAudio();
        _pursuerSteps?.Dispose();
        _pursuerVoice?.Dispose();
        _pursuerSteps = _pursuerVoice = null;
        _pursuerEntry = 0;
        _nextPursuerVoice = 0;
    }

    private void PursuerAudioFailed(Exception error)
    {
        // A failure turns pursuer audio off; ResetPursuerAudio releases its players but leaves
        // _pursuerFailed set.
        _pursuerFailed = true;
        ResetPursuerAudio();
        _log($"RUNNING_PURSUER_AUDIO_DISABLED {error}");
    }

    private bool ExperimentRequested => !_experimentFailed && ModRuntime.AssistanceEnabled;

    /// <summary>
    /// Corners go in the order bottom-left, bottom-right, top-right, top-left in collider space,
    /// converted to page coordinates.
    /// </summary>
    private WarningPoint[] ColliderPoints(BoxCollider2D box)
    {
        var offset = box.offset;
        var size = box.size;
        return new Vector2[] { new(-1, -1), new(1, -1), new(1, 1), new(-1, 1) }.Select(p =>
        {
            var point = _page!.InverseTransformPoint(box.transform.TransformPoint(
                new Vector3(offset.x + p.x * size.x / 2, offset.y + p.y * size.y / 2)));
            return new WarningPoint(point.x, point.y);
        }).ToArray();
    }

    private void UpdateWarningBands()
    {
        if (_warningEdges.Length == 0 || !_top || !_player) return;
        // The scroll is the negated top-layer x; the body position adds the player's x and
        // subtracts the warning actor offset. Pending work is flagged only when a band changes.
        var screenX = -_top!.anchoredPosition.x;
        var bodyX = screenX + _player!.anchoredPosition.x - _warningActorX;
        var band = RunningGeometry.Band(_warningEdges, bodyX);
        var screen = RunningGeometry.Band(_warningScreenEdges, screenX);
        if (band == _warningBand && screen == _warningScreenBand) return;
        _warningBand = band; _warningScreenBand = screen;
        _warningPending = true;
    }

    /// <summary>
    /// With the mode unchanged it only runs pending experiment work. A change first ends listening,
    /// the boss hold and audio, then builds the warning layout when turning on.
    /// </summary>
    private void SyncExperimentMode()
    {
        ResolveListeningCollisions(true);
        if (_resumeWarningRequests) { _resumeWarningRequests = false; _warningPending = true; }
        var requested = ExperimentRequested;
        if (_experimentMode == requested) { _holdPending = true; CompleteExperimentPending(); return; }
        _experimentMode = requested;
        EndListening(false);
        ReleaseBossHold();
        StopPursuerAudio();
        _warningAudio?.Stop();
        if (requested) PrepareWarningLayout();
        if (_diagnostics) _log("RUNNING_EXPERIMENT mode=" + requested + " old_continuous_audio=False push_contacts=native");
        _holdPending = true;
        CompleteExperimentPending();
    }

    private void ReleaseBossHold()
    {
        if (!_bossHeld) return;
        _bossHeld = false;
        try
        {
            // The boss scale is restored only for the same owner and animation state while still
            // frozen at 0, so values set meanwhile are left as they are.
            if (_heldAnimation is not null && _bossView?.viewModel?.Pointer == _heldBossOwner &&
                _bossArt?.AnimationState?.Pointer == _heldAnimation.Pointer && _heldAnimation.TimeScale == 0)
                _heldAnimation.TimeScale = _heldScale;
        }
        catch (Exception e) { _log($"RUNNING_LANE_HOLD_RELEASE_FAILED {e}"); }
        _heldAnimation = null;
        if (_diagnostics) _log("RUNNING_LANE_HOLD end");
    }

    private void SuspendExperiment()
    {
        StopPursuerAudio();
        EndListening(false);
        ReleaseBossHold();
        _warningAudio?.Stop(); ClearRunningCues(true);
        _warningPending = _holdPending = false; _scrollObserved = false;
    }

    private void ResetExperiment()
    {
        // SuspendExperiment may set _resumeWarningRequests through ClearRunningCues(true); a full
        // reset then clears that flag.
        SuspendExperiment(); ClearRunningCues();
        _resumeWarningRequests = false; _cueTraces = 0;
        ClearHeldContacts(); _heldContactTraces = 0;
        _warningAudio?.Dispose(); _warningAudio = null;
        _warningObstacles.Clear(); _warningEdges = _warningScreenEdges = Array.Empty<float>();
        _warningNormal = false; _warningState.Reset(); _experimentMode = false; _warningTraces = 0;
    }

    private void ExperimentError(Exception error)
    {
        // Runs once: it turns the experiment layer off, and ExperimentRequested stays false while
        // _experimentFailed is set.
        if (_experimentFailed) return;
        _experimentFailed = true;
        ClearRunningCues();
        EndListening(false); ReleaseBossHold();
        _warningAudio?.Dispose();
        _log($"RUNNING_EXPERIMENT_DISABLED_AFTER_ERROR {error}");
        if (!_experimentFailureSpoken)
        {
            _experimentFailureSpoken = true;
            _speech.Speak(Loc.Get("RunningExperimentUnavailable"));
        }
    }

    private bool BoardArtwork(Image image)
    {
        var art = Artwork(image)?.Key;
        return art is "RunningArtBoard" or "RunningArtSlantedBoard";
    }

    /// <summary>
    /// Rejects non-finite or degenerate rects, scales and sizes. Otherwise every collider corner,
    /// mapped into the image's local space, must lie inside the image rect.
    /// </summary>
    private static bool ImageContainsCollider(Image image, BoxCollider2D box)
    {
        var rect = image.rectTransform;
        var area = rect.rect;
        var offset = box.offset;
        var size = box.size;
        var scale = rect.localScale;
        if (!float.IsFinite(area.xMin) || !float.IsFinite(area.xMax) || !float.IsFinite(area.yMin) || !float.IsFinite(area.yMax) ||
            !float.IsFinite(scale.x) || !float.IsFinite(scale.y) || scale.x == 0 || scale.y == 0 ||
            area.width <= 0 || area.height <= 0 || size.x <= 0 || size.y <= 0) return false;
        foreach (var corner in new Vector2[] { new(-1, -1), new(1, -1), new(1, 1), new(-1, 1) })
        {
            var world = box.transform.TransformPoint(new Vector3(offset.x + corner.x * size.x / 2, offset.y + corner.y * size.y / 2));
            var local = rect.InverseTransformPoint(world);
            if (!float.IsFinite(local.x) || !float.IsFinite(local.y) || local.x < area.xMin || local.x > area.xMax ||
                local.y < area.yMin || local.y > area.yMax) return false;
        }
        return true;
    }

    /// <summary>
    /// Game input names used when deciding whether R is reserved.
    /// </summary>
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal) { "Up", "Down", "Left", "Right", "Confirm", "Cancel", "FastForward", "OpenOrClosePage", "HintSystem", "HintSystemLB", "HintSystemRB", "Skip_Key" };

    /// <summary>
    /// Returns only the horizontal extent of the box's four corners in page space.
    /// </summary>
    private (float Left, float Right) ColliderBounds(BoxCollider2D box)
    {
        var offset = box.offset; var size = box.size; float left = float.PositiveInfinity, right = float.NegativeInfinity;
        foreach (var x in new[] { -1f, 1 }) foreach (var y in new[] { -1f, 1 })
        {
            var point = _page!.InverseTransformPoint(box.transform.TransformPoint(new Vector3(offset.x + x * size.x / 2, offset.y + y * size.y / 2)));
            left = Math.Min(left, point.x); right = Math.Max(right, point.x);
        }
        return (left, right);
    }

    private void DelayedScroll(TrackEntry entry) => Guard(() =>
    {
        if (Active && !entry.Loop) Request();
    });

    /// <summary>
    /// Scroll values at which the picture enters and leaves the viewport. Example: picture
    /// 2000–2200 and viewport 0–1920 give 80 and 2200.
    /// </summary>
    private IEnumerable<float> Boundaries(Picture picture) => new[] { picture.Rest.Left - _viewport.Right, picture.Rest.Right - _viewport.Left };
}
