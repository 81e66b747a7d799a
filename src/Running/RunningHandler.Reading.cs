using System;
using System.Globalization;
using UnityEngine;
using BelbeMex.Localization;
using BelbeMex.SystemUi;

namespace BelbeMex.Running;

internal sealed partial class RunningHandler
{
    /// <summary>
    /// The chase is in front when its page is shown in the focused window, its canvas group takes
    /// input and the game lets the page receive input this frame.
    /// </summary>
    private bool Foreground() => Active && Application.isFocused && UiAccess.Shown(_view!.transform) &&
        (!_group || _group!.interactable) && UiAccess.HasNonexclusiveInput(_view!);

    /// <summary>
    /// The page, the player and the pursuer are still the ones that were bound, each with the same
    /// model; with an actor, it must also be the player or the pursuer.
    /// </summary>
    private bool RunningOwner(Collider2DListenerBaseView? actor = null) =>
        Active && _view!.viewModel?.Pointer == _owner &&
        _playerView && _playerView!.viewModel?.Pointer == _playerOwner &&
        _bossView && _bossView!.viewModel?.Pointer == _bossOwner &&
        (actor is null || actor.Pointer == _playerView.Pointer || actor.Pointer == _bossView.Pointer);

    /// <summary>
    /// Binds the player's and the pursuer's views and skeletons, again whenever the game swaps them,
    /// and their animation notices. False while any part is missing, so the caller reads the chase
    /// as unavailable.
    /// </summary>
    private bool Ready()
    {
        if (!_native || !_player || !_boss || !_top || !_middle || !_bottom || !UiAccess.Shown(_page)) return false;
        var playerView = _player!.GetComponent<BaseView>();
        var bossView = _boss!.GetComponent<BaseView>();
        if (!playerView || !bossView || playerView!.viewModel is null || bossView!.viewModel is null) return false;
        if (playerView.Pointer != _playerView?.Pointer || playerView.viewModel.Pointer != _playerOwner ||
            bossView.Pointer != _bossView?.Pointer || bossView.viewModel.Pointer != _bossOwner)
        {
            // New actors: the old notices are removed and the layout is measured again.
            UnbindAnimations();
            ReleaseBossHold();
            _playerView = playerView;
            _bossView = bossView;
            _playerOwner = playerView.viewModel.Pointer;
            _bossOwner = bossView.viewModel.Pointer;
            _playerArt = UiAccess.Binding<global::Spine.Unity.SkeletonGraphic>(playerView, "spineSkeletonGraphic");
            _bossArt = UiAccess.Binding<global::Spine.Unity.SkeletonGraphic>(bossView, "spineSkeletonGraphic");
            _layoutReady = false;
            Trace($"RUNNING_ACTORS player={playerView.GetInstanceID()} boss={bossView.GetInstanceID()}");
        }
        if (!_playerArt || !_bossArt) return false;
        return BindAnimations();
    }

    private float PlayerY => _page!.InverseTransformPoint(_player!.position).y;
    private float Scroll => -_top!.anchoredPosition.x;
    private float LaneLine(RectTransform layer) => _page!.InverseTransformPoint(layer.position).y;
    private float LaneY(int lane) => lane switch { 0 => _upperY, 1 => _middleY, 2 => _lowerY, _ => throw new ArgumentOutOfRangeException(nameof(lane)) };

    /// <summary>
    /// Measures the page: the viewport, the ground line of each lane (the upper, middle and lower
    /// layers), the bands between them, and the player's offset from the ground of its lane. The
    /// artwork files are checked once per binding.
    /// </summary>
    private void PrepareLayout()
    {
        _viewport = Bounds(_page!);
        _upperY = LaneLine(_top!);
        _middleY = LaneLine(_middle!);
        _lowerY = LaneLine(_bottom!);
        _upperBoundary = (_upperY + _middleY) / 2;
        _middleBoundary = (_middleY + _lowerY) / 2;
        _width = Screen.width;
        _height = Screen.height;
        _verified ??= VerifySources();
        var model = _playerView!.viewModel!;
        var lane = Number(model, "curPosLine");
        // The offset is taken only while the player stands on its lane, not between two lanes.
        if (lane is >= 0 and <= 2 && Number(model, "targetPosLine") == 3) _groundOffset = LaneY(lane) - PlayerY;
        _laneBand = RunningGeometry.LaneBand(PlayerY + _groundOffset, _upperBoundary, _middleBoundary);
        _centerLane = RunningGeometry.CenterLane(PlayerY + _groundOffset, _upperY, _middleY, _lowerY);
        _layoutReady = _viewport.Valid && _upperY > _middleY && _middleY > _lowerY;
        if (_layoutReady && _experimentMode) PrepareWarningLayout();
        Trace(FormattableString.Invariant($"RUNNING_LAYOUT ready={_layoutReady} viewport=({_viewport.Left:R},{_viewport.Right:R}) lanes=({_upperY:R},{_middleY:R},{_lowerY:R}) screen={_width}x{_height} verified={_verified}"));
    }

    /// <summary>
    /// Speaks the outcome of a chase once: success or caught, from the game's own flags or the phase
    /// it reached while this handler watched it play. Audio and pauses end with it; true tells the
    /// caller nothing else is read.
    /// </summary>
    private bool ReadResult()
    {
        if (_resultSpoken || !_view || !_native) return false;
        var state = GameState;
        if (_playing && state is 4 or 5) _decision = state == 5 ? 1 : -1;
        // A phase left over from an earlier chase counts only once this one has been seen playing.
        if (!_playing && !_native!.Success && !_native.Fail) return false;
        var result = RunningGeometry.Result(state, _native!.Success, _native.Fail, _decision);
        if (result == 0) return false;
        _resultSpoken = true;
        SuspendExperiment();
        _audio.Stop();
        StopFootsteps();
        StopPursuerAudio();
        ClearRequest();
        DiagnosticResult(result);
        Say(Loc.Get(result == 1 ? "RunningResultSuccess" : "RunningResultFailure"), false);
        Trace("RUNNING_RESULT result=" + result.ToString(CultureInfo.InvariantCulture) + " phase=" + state.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// Every anchoredPosition write in the game arrives here, so anything but the scrolling layer and
    /// the player returns at once. Scrolling and the player's moves update the warning bands; the
    /// player crossing into the lane it is changing to asks for its arrival to be read.
    /// </summary>
    internal void OnPositionChanged(RectTransform rect)
    {
        if (_failed || !_layoutReady || rect is null || _view is null) return;
        var pointer = rect.Pointer;
        if (pointer != _top?.Pointer && pointer != _player?.Pointer) return;
        Guard(() =>
        {
            if (!Active) return;
            if (pointer == _top!.Pointer)
            {
                _scrollObserved = true;
                if (!_scrollStarted && GameState == 3)
                {
                    _scrollStarted = true;
                    Trace(FormattableString.Invariant($"RUNNING_SCROLL_STARTED scroll={Scroll:R}"));
                }
                UpdateWarningBands();
                return;
            }
            UpdateWarningBands();
            var ground = PlayerY + _groundOffset;
            _centerLane = RunningGeometry.CenterLane(ground, _upperY, _middleY, _lowerY);
            var band = RunningGeometry.LaneBand(ground, _upperBoundary, _middleBoundary);
            if (band == _laneBand) return;
            _laneBand = band;
            _warningPending = true;
            if (_targetLane is >= 0 and <= 2 && band == _targetLane)
            {
                _arrivalRead = true;
                Request();
            }
        });
    }
}
