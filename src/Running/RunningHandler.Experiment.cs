using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using LittleGames.Commons;
using BelbeMex.SystemUi;
using Status = LittleGame_Running_ColliderData.PlayerStatus;

namespace BelbeMex.Running;

/// <summary>
/// The warning assistance: an obstacle that would trip or fell the player in the lane it is
/// running into sounds a cue pitched by lane, and the chase pauses for 1.5 seconds so the cue can
/// be heard and the lane changed. The pursuer is held while the chase is paused, contacts made
/// during the pause reach the game once it resumes, and a push up or down sounds its own cue.
/// </summary>
internal sealed partial class RunningHandler
{
    /// <summary>
    /// Cues are played at least this far apart, so two in a row are heard as two.
    /// </summary>
    private const float CueSpacing = 0.3f;
    /// <summary>
    /// A cue still queued after this long is dropped instead of played late.
    /// </summary>
    private const float CueLifetime = 3f;

    /// <summary>
    /// Freezes the pursuer's animation; ReleaseBossHold puts the saved scale back.
    /// </summary>
    private void HoldBoss()
    {
        if (_bossHeld || _bossApplying || !_bossArt || _bossView?.viewModel is null) return;
        _bossApplying = true;
        try
        {
            var state = _bossArt!.AnimationState;
            if (state is null) return;
            _heldAnimation = state;
            _heldScale = state.TimeScale;
            _heldBossOwner = _bossView.viewModel.Pointer;
            state.TimeScale = 0;
            _bossHeld = true;
            if (_diagnostics) _log("RUNNING_LANE_HOLD begin");
        }
        catch (Exception e)
        {
            _heldAnimation = null;
            _log($"RUNNING_LANE_HOLD_FAILED {e}");
        }
        finally { _bossApplying = false; }
    }

    /// <summary>
    /// After the game handled a player's contact with an obstacle that pushes up or down, sounds the
    /// up or down cue and asks for the new lane to be read.
    /// </summary>
    private void PushFeedback(Collider2DListenerBaseView actor, Collider2D collider, bool ignored)
    {
        if (ignored || actor.Pointer != _playerView!.Pointer || !ExperimentRequested || !InRunningLayer(collider)) return;
        var data = collider.GetComponent<LittleGame_Running_ColliderData>();
        if (!data || !float.IsFinite(data.posChange.y) || data.posChange.y == 0) return;
        var lane = Number(_playerView.viewModel!, "curPosLine");
        QueueRunningCue(data.posChange.y > 0 ? "up" : "down", lane is >= 0 and <= 2 ? lane : 1);
        Request();
    }

    /// <summary>
    /// Plays the next queued cue once the spacing allows. Cues of another chase, or queued too long
    /// ago, are dropped. The warning player is made on the first cue.
    /// </summary>
    private void DrainRunningCues()
    {
        if (_runningCues.Count == 0 || Time.unscaledTime < _nextRunningCue) return;
        try
        {
            var cue = _runningCues.Peek();
            RemoveRunningCue();
            var now = Time.unscaledTime;
            var stale = cue.Owner != _owner || cue.Player != _playerOwner || !ExperimentRequested || _stopped ||
                        _suspended || now - cue.Requested > CueLifetime ||
                        cue.Warning is { } warning && (!warning.Collider || !warning.Collider.isActiveAndEnabled);
            if (stale)
            {
                if (_diagnostics && _cueTraces++ < 64) _log($"RUNNING_CUE_DROPPED kind={cue.Kind} lane={cue.Lane}");
                return;
            }
            _warningAudio ??= new RunningWarningAudio(_log);
            var played = _warningAudio.Play(cue.Kind, cue.Lane);
            _nextRunningCue = now + CueSpacing;
            if (_diagnostics && _cueTraces++ < 64)
                _log(FormattableString.Invariant($"RUNNING_CUE kind={cue.Kind} lane={cue.Lane} played={played} wait={_warningAudio.WaitReason} reentry={cue.Reentry} latency={now - cue.Requested:F3}"));
            if (_warningAudio.Failed) ExperimentError(new InvalidOperationException("Running warning audio failed"));
        }
        catch (Exception e) { ExperimentError(e); }
    }

    /// <summary>
    /// Does the pending warning and hold work while the chase is playing in front with assistance
    /// on: replays contacts held during a pause, raises warnings that are due (again after a
    /// resumable clear), and holds the pursuer while the chase is paused or credit remains.
    /// Otherwise the requests are dropped and a hold outside a pause is released.
    /// </summary>
    private void CompleteExperimentPending()
    {
        if (!_warningPending && !_holdPending && !_resumeWarningRequests && !_heldContactsReady) return;
        try
        {
            if (!_experimentMode || !ExperimentRequested || _stopped || _suspended || _resultSpoken || !_layoutReady ||
                !RunningOwner() || !Foreground() || GameState != 3)
            {
                _warningPending = _holdPending = false;
                if (!Listening) ReleaseBossHold();
                return;
            }
            ResolveListeningCollisions(true);
            var reentry = _resumeWarningRequests;
            _resumeWarningRequests = false;
            if (_warningPending || reentry)
            {
                _warningPending = false;
                RaiseWarnings(reentry);
            }
            if (_holdPending)
            {
                _holdPending = false;
                SyncBossCredit(Number(_playerView!.viewModel!, "targetPosLine") is >= 0 and <= 2);
                if (Listening || BossCredit) HoldBoss();
                else ReleaseBossHold();
            }
        }
        catch (Exception e) { ExperimentError(e); }
    }

    private float ScrollSpeed()
    {
        var scroll = UiAccess.Binding<BackgroundScrollManager>(_view!, "scrollBgCtrl");
        return scroll ? scroll!.scrollSpeed : 0;
    }

    private int ObstacleLane(Transform obstacle) =>
        obstacle.IsChildOf(_top!) ? 0 : obstacle.IsChildOf(_middle!) ? 1 : obstacle.IsChildOf(_bottom!) ? 2 : -1;

    /// <summary>
    /// Measures the obstacles that trip or fell the player, each with the picture that shows it, and
    /// the player's body; then the edges at which the player's body, or the screen, reaches one, so
    /// that scrolling asks for warnings only when something may have become due.
    /// </summary>
    private void PrepareWarningLayout()
    {
        _warningObstacles.Clear();
        _warningEdges = _warningScreenEdges = Array.Empty<float>();
        _warningBand = _warningScreenBand = -1;
        if (!_layoutReady || !_player || !_top || !_middle || !_bottom) return;
        var playerBox = _player!.GetComponent<BoxCollider2D>();
        var lane = Number(_playerView!.viewModel!, "curPosLine");
        if (!playerBox || lane is < 0 or > 2)
        {
            Trace("RUNNING_WARNING_LAYOUT body_unavailable");
            return;
        }
        var body = ColliderPoints(playerBox!);
        var (left, right) = ColliderBounds(playerBox!);
        _playerOffset = left - PlayerX;
        _warningBodyRight = right - PlayerX;
        _warningBottomOffset = body.Min(p => p.Y) - LaneY(lane);
        _warningTopOffset = body.Max(p => p.Y) - LaneY(lane);
        _lastExperimentScroll = Scroll;
        // Scroll plus the player's anchored x, less this, is the player's x in the page as it was
        // when the obstacles were measured.
        _warningActorX = _lastExperimentScroll + _player.anchoredPosition.x - PlayerX;
        _warningSpeed = ScrollSpeed();
        var edges = new List<float>();
        var screens = new List<float>();
        foreach (var layer in new[] { _top!, _middle!, _bottom! })
        {
            var obstacleLane = ObstacleLane(layer);
            var images = layer.GetComponentsInChildren<Image>(true);
            foreach (var box in layer.GetComponentsInChildren<BoxCollider2D>(true))
            {
                var data = box.GetComponent<LittleGame_Running_ColliderData>();
                if (!data || data!.playerEffect is not (Status.Fall or Status.Stagger)) continue;
                var image = images.FirstOrDefault(candidate => ImageContainsCollider(candidate, box));
                if (image is null) continue;
                var points = ColliderPoints(box);
                _warningObstacles.Add(new WarningObstacle(box, data, image, (int)data.playerEffect, points));
                if (RunningWarningGeometry.Range(points, LaneY(obstacleLane) + _warningBottomOffset,
                        LaneY(obstacleLane) + _warningTopOffset) is not { } span) continue;
                edges.Add(span.Front - _warningBodyRight - _warningSpeed * RunningWarningGeometry.LeadSeconds);
                edges.Add(span.Rear - _playerOffset);
                screens.Add(span.Front - _viewport.Right + _lastExperimentScroll);
            }
        }
        _warningEdges = edges.Where(float.IsFinite).Distinct().OrderBy(edge => edge).ToArray();
        _warningScreenEdges = screens.Where(float.IsFinite).Distinct().OrderBy(edge => edge).ToArray();
        UpdateWarningBands();
        Trace(FormattableString.Invariant($"RUNNING_WARNING_LAYOUT obstacles={_warningObstacles.Count} edges={_warningEdges.Length} speed={_warningSpeed:R}"));
    }

    /// <summary>
    /// Queues the cue of every obstacle in the lane the player runs into that is due, once per
    /// obstacle and lane (again after a resumable clear), and pauses the chase to let it be heard.
    /// </summary>
    private void RaiseWarnings(bool reentry)
    {
        if (_warningObstacles.Count == 0) return;
        var model = _playerView!.viewModel!;
        var current = Number(model, "curPosLine");
        var target = Number(model, "targetPosLine");
        var released = _warningState.ObserveDestination(current, target);
        var lane = RunningGeometry.FocusLane(current, target);
        if (lane is < 0 or > 2) return;
        var speed = ScrollSpeed();
        if (speed > 0) _warningSpeed = speed;
        var shift = _lastExperimentScroll - Scroll;
        var bodyLeft = PlayerX + _playerOffset;
        var bodyRight = PlayerX + _warningBodyRight;
        var bottom = LaneY(lane) + _warningBottomOffset;
        var top = LaneY(lane) + _warningTopOffset;
        foreach (var obstacle in _warningObstacles)
        {
            if (!obstacle.Collider || !obstacle.Collider.isActiveAndEnabled || ObstacleLane(obstacle.Collider.transform) != lane ||
                !Displayed(obstacle.Image)) continue;
            if (RunningWarningGeometry.Range(obstacle.Points, bottom, top) is not { } span ||
                !RunningWarningGeometry.Due(span, shift, bodyLeft, bodyRight, _viewport.Right, _warningSpeed)) continue;
            var key = obstacle.Collider.Pointer;
            if (_warningState.WasWarned(key, lane) && !reentry) continue;
            _warningState.First(key, lane);
            QueueRunningCue(obstacle.Effect == (int)Status.Fall ? "trap" : "stagger", lane, obstacle, reentry);
            BeginListening();
            if (_diagnostics && _warningTraces++ < 64)
                _log(FormattableString.Invariant($"RUNNING_WARNING collider={obstacle.Collider.GetInstanceID()} lane={lane} effect={obstacle.Effect} front={span.Front + shift - bodyRight:R} released={released} reentry={reentry}"));
        }
    }

    /// <summary>
    /// While the chase is paused, a contact between the player and an obstacle is held back from the
    /// game (true skips the game's handler); it reaches the game when the chase resumes.
    /// </summary>
    internal bool TryDeferListeningCollision(Collider2DListenerBaseView? actor, Collider2D collider)
    {
        // Cheap checks first: every trigger contact in the game passes through here.
        if (!Listening || _replayingHeldContacts || _failed || actor is null || !collider) return false;
        try
        {
            if (!RunningOwner(actor) || actor.Pointer != _playerView!.Pointer || !InRunningLayer(collider)) return false;
            var box = collider.TryCast<BoxCollider2D>();
            var data = collider.GetComponent<LittleGame_Running_ColliderData>();
            if (!box || !data) return false;
            _heldContacts[collider.Pointer] = new HeldContact(box!, data!.Pointer, actor.Pointer, _owner, _playerOwner);
            ContactTrace("hold", collider, "listening");
            return true;
        }
        catch (Exception e) { ExperimentError(e); return false; }
    }

    /// <summary>
    /// Once a pause has ended, hands the contacts held during it to the game (or, without replay,
    /// drops them). A contact whose chase, player, collider or data changed meanwhile is dropped.
    /// </summary>
    private void ResolveListeningCollisions(bool replay)
    {
        if (!_heldContactsReady || Listening) return;
        var contacts = _heldContacts.Values.ToArray();
        ClearHeldContacts();
        var player = _playerView?.TryCast<Collider2DListenerBaseView>();
        _replayingHeldContacts = true;
        try
        {
            foreach (var contact in contacts)
            {
                var reason = !replay ? "not_replayed"
                    : !player || contact.Body != player!.Pointer || contact.Owner != _owner || contact.PlayerOwner != _playerOwner ? "owner_changed"
                    : !contact.Collider || !contact.Collider.isActiveAndEnabled ? "collider_inactive"
                    : contact.Collider.GetComponent<LittleGame_Running_ColliderData>()?.Pointer != contact.Data ? "data_changed"
                    : null;
                if (reason is not null)
                {
                    ContactTrace("drop", contact.Collider, reason);
                    continue;
                }
                ContactTrace("replay", contact.Collider, "resumed");
                player!.OnTriggerEnter2D(contact.Collider);
            }
        }
        finally { _replayingHeldContacts = false; }
    }
}
