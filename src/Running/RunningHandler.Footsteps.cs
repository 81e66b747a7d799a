using System;
using Spine;
using UnityEngine;
using BelbeMex.ModInterface;
using BelbeMex.Stealth;

namespace BelbeMex.Running;

internal sealed partial class RunningHandler
{
    private float PlayerPan => RunningFootstepAudio.Pan(PlayerX, _viewport.Left, _viewport.Right);

    /// <summary>
    /// The player's step events: a step of the running loop plays the footstep, panned at the
    /// player, and the pursuer's step after it; the obstacle-hit marker of a push schedules the step
    /// the push lands on.
    /// </summary>
    private void OnPlayerFootstep(TrackEntry entry, global::Spine.Event step)
    {
        if (_footstepsFailed || _failed) return;
        try
        {
            if (IsPushFootstepMarker(entry, step))
            {
                _pushFootstepEntry = entry;
                _pushFootstepProgress = entry.TrackTime;
                _pushFootstepDue = Time.unscaledTime + 0.04f;
                _pushFootstepPending = true;
                return;
            }
            if (!StealthFootstepAudio.IsStep(step.Data.Name)) return;
            var reason = FootstepGate(entry);
            if (reason is not null)
            {
                TraceFootstepState(reason, entry);
                if (_diagnostics && reason != _footstepWaitReason && _footstepWaitTraces++ < 32)
                    _log($"RUNNING_FOOTSTEP_WAIT reason={reason}");
                _footstepWaitReason = reason;
                return;
            }
            // One step event can arrive twice at the same point of the same entry; it plays once.
            if (entry.Pointer == _lastFootstepEntry && entry.TrackTime == _lastFootstepTrack) return;
            _lastFootstepEntry = entry.Pointer;
            _lastFootstepTrack = entry.TrackTime;
            _lastFootstepEvent = Time.unscaledTime;
            _footstepWaitReason = _footstepGateReason = string.Empty;
            if (_footsteps!.Play(PlayerPan) && _diagnostics && _footstepTraces++ < 32)
                _log(FormattableString.Invariant($"RUNNING_FOOTSTEP t={_lastFootstepEvent:R} track={_lastFootstepTrack:R} pan={PlayerPan:F3}"));
            QueuePursuerMotionStep();
        }
        catch (Exception e) { FootstepsFailed(e); }
    }

    /// <summary>
    /// Why a step of the player is not played now, or null when it is.
    /// </summary>
    private string? FootstepGate(TrackEntry entry)
    {
        if (!ModRuntime.AssistanceEnabled) return "assistance_off";
        if (_footsteps is null || _footsteps.Failed || _footstepVerified != true) return "audio_unavailable";
        if (_stopped || _suspended || _resultSpoken) return "suspended";
        if (Listening) return "listening";
        if (!_layoutReady || !Foreground()) return "not_foreground";
        if (GameState != 3) return "not_playing";
        if (_playerView?.viewModel?.Pointer != _playerOwner) return "owner_changed";
        if (entry.TrackIndex != 0 || !entry.Loop || entry.Animation?.Name != "Run") return "not_running_loop";
        if (_footstepAwaitingRun) return "awaiting_run";
        return null;
    }

    /// <summary>
    /// A clip other than the running loop on the player's base track (a fall, a stagger, a push)
    /// ends the steps until the loop starts again.
    /// </summary>
    private void OnFootstepAnimationStarted(TrackEntry entry)
    {
        if (_footstepsFailed || _failed || entry.TrackIndex != 0) return;
        try
        {
            if (entry.Loop && entry.Animation?.Name == "Run")
            {
                _footstepAwaitingRun = false;
                return;
            }
            _footstepAwaitingRun = true;
            _footsteps?.Stop();
            if (entry.Animation?.Name is not ("Hit_Up" or "Hit_Down"))
            {
                _pushFootstepPending = false;
                _pushFootstepEntry = null;
            }
        }
        catch (Exception e) { FootstepsFailed(e); }
    }

    /// <summary>
    /// Plays the step a push lands on once it is due, if the push clip is still playing and the chase
    /// has not been paused or stopped meanwhile.
    /// </summary>
    private void AdvancePushFootstep()
    {
        if (!_pushFootstepPending) return;
        try
        {
            if (_footstepsFailed || _pushFootstepEntry is null || Listening || _stopped || _suspended || _resultSpoken ||
                _playerAnimation?.GetCurrent(0)?.Pointer != _pushFootstepEntry.Pointer)
            {
                _pushFootstepPending = false;
                _pushFootstepEntry = null;
                return;
            }
            if (Time.unscaledTime < _pushFootstepDue) return;
            _pushFootstepPending = false;
            _pushFootstepEntry = null;
            if (_footsteps?.Play(PlayerPan) == true && _diagnostics && _footstepTraces++ < 32)
                _log(FormattableString.Invariant($"RUNNING_PUSH_FOOTSTEP progress={_pushFootstepProgress:R}"));
        }
        catch (Exception e) { FootstepsFailed(e); }
    }
}
