/*
 * Freezes the game on demand and later restores exactly what it changed. Toggle records the
 * current GameController instance, time scale and the CRI "MasterOut" bus volume, pauses playing
 * videos, disables the virtual controller and current event system, calls PauseGame only if the
 * game was not already paused, then zeroes time scale and volume and suppresses speech. Resume
 * takes two steps: Toggle or EndPanel only flags the request, and CompleteResume runs Reset once
 * the window is focused and no resume or confirm key is held. SealInput and ObserveVideo extend
 * the capture to controllers, event systems and players that appear while paused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BasicFunction;
using RenderHeads.Media.AVProVideo;
using UnityEngine;
using UnityEngine.EventSystems;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Speech;
using CriWare;

namespace BelbeMex.SystemUi;

internal sealed class PauseHandler
{
    /// <summary>
    /// Each record pairs an object with the flags it had before pausing, so Reset can put back
    /// exactly those values.
    /// </summary>
    private sealed record ControllerState( VirtualControllerManager Controller, bool Enabled, bool Input );
    private sealed record EventState( EventSystem System, bool Enabled );
    /// <summary>
    /// Control keeps the player's control pointer at capture time; Reset restores the player only
    /// if it still has that same control.
    /// </summary>
    private sealed record VideoState( MediaPlayer Player, IntPtr Control, bool Playing );
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    /// <summary>
    /// Keyed by native pointer; entries whose Unity object has been destroyed are pruned on the
    /// next ObserveVideo call.
    /// </summary>
    private readonly Dictionary<IntPtr, MediaPlayer> _videos = [];
    private readonly List<ControllerState> _controllers = [];
    private readonly List<EventState> _systems = [];
    private readonly List<VideoState> _pausedVideos = [];
    private Il2CppSystem.Object? _game;
    /// <summary>
    /// True only when this handler issued PauseGame itself, so Reset never resumes a pause the game
    /// was already in.
    /// </summary>
    private bool _ownsGamePause;
    /// <summary>
    /// Set by Toggle while paused or by EndPanel, and cleared by any focus change, so a resume
    /// requested before losing focus must be requested again.
    /// </summary>
    private bool _resumeRequested;
    /// <summary>
    /// Stops ObserveVideo from capturing again while CaptureVideo is in the middle of pausing a
    /// player.
    /// </summary>
    private bool _capturingVideo;
    private bool _hasAudio;
    private float _scale;
    private float _masterVolume;
    /// <summary>
    /// Set by BeginPanel just before Toggle; it skips the F1 conflict check and the spoken pause
    /// announcement, and Reset clears it.
    /// </summary>
    private bool _panelPause;
    internal bool IsPaused { get; private set; }
    /// <summary>
    /// Optional extra check; returning true holds resume back, and a null delegate counts as not
    /// held.
    /// </summary>
    internal static Func<bool>? InterfaceReleaseHeld { get; set; }

    internal PauseHandler( TolkSpeech speech, Action<string> log )
    {
        _speech = speech;
        _log = log;
    }

    internal void Toggle()
    {
        // A second Toggle does not resume at once; CompleteResume finishes the resume after the
        // keys are released.
        if( IsPaused )
        {
            _resumeRequested = true;
            _log( "PAUSE_RESUME_REQUEST waiting_for_shift_f1_and_confirm_release" );
            return;
        }
        // Mid-game accessibility panels own their input via BeginPanel; this route is reached only when
        // one is not already modal. A game-reserved chord then identifies a hotkey collision.
        if( !_panelPause && VirtualControllerManager.Ins && UiAccess.KeyReserved( KeyCode.F1 ) )
        {
            _speech.Speak( Loc.Get( "PauseKeyConflict" ), true );
            return;
        }
        // If any step throws, Reset undoes whatever was captured; a failure before IsPaused is set
        // makes Reset return immediately, since nothing has been changed yet.
        try
        {
            _game = UiAccess.StaticValue( "HotFix_Project.GameController", "Instance" );
            _scale = Time.timeScale;
            _hasAudio = VisualStateMachine.APPAudioPlayer.Instance;
            if( _hasAudio ) CriAtomExAsr.GetBusVolume( "MasterOut", out _masterVolume );
            // A null GameController means there is no game pause to own, so PauseGame and
            // ResumeGame are both skipped.
            _ownsGamePause = _game is not null && !InvestigationAccess.Bool( _game, "paused" );
            // Must be set before SealInput, which does nothing while not paused.
            IsPaused = true;
            // Iterates over a snapshot so the dictionary can change during capture.
            foreach( var video in _videos.Values.ToArray() ) CaptureVideo( video );
            SealInput();
            if( _ownsGamePause ) InvestigationAccess.Invoke( _game, "PauseGame" );
            Time.timeScale = 0f;
            if( _hasAudio ) CriAtomExAsr.SetBusVolume( "MasterOut", 0f );
            // The opening sentence already establishes paused state, so a modal panel never announces it.
            if( !_panelPause ) _speech.Speak( Loc.Get( "PauseActive" ), true );
            // Suppression comes after the announcement, so the pause message itself is still
            // spoken.
            _speech.IsSuppressed = true;
            _log( $"PAUSE_ENTER owned_game_pause={_ownsGamePause} scale={_scale:R} videos={_pausedVideos.Count}" );
        }
        catch( Exception ex )
        {
            _log( $"PAUSE_ENTER_FAILED {ex}" );
            Reset();
            _speech.Speak( Loc.Get( "PauseFailed" ), true );
        }
    }

    // The restriction is F1 with Shift; restoration may wait for every physical key and controller action.
    internal bool CompleteResume()
    {
        // A false result changes nothing, so the caller can keep polling until the request is
        // pending, the window is focused and the keys are released.
        if( !IsPaused || !_resumeRequested || !Application.isFocused || ResumeKeyHeld() ) return false;
        // _panelPause is read first because Reset clears it.
        bool inPanel = _panelPause, reset = Reset();
        // A successful panel resume is silent; any failure, and every non-panel resume, is
        // announced.
        if( !inPanel || !reset ) _speech.Speak( Loc.Get( reset ? "PauseResumed" : "PauseFailed" ), true );
        return true;
    }

    private static bool ResumeKeyHeld()
    {
        if( InterfaceReleaseHeld?.Invoke() == true ) return true;
        foreach( var key in new[] { KeyCode.F1, KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Space, KeyCode.Mouse0 } )
            if( Input.GetKey( key ) ) return true;
        var config = VirtualControllerManager.Ins?.KeyConfig;
        if( !config || config.Params is null ) return false;
        foreach( var binding in config.Params )
        {
            // Only bindings whose Operate names one of these confirm actions count; any other
            // binding is skipped.
            if( binding is null || binding.Operate is not ("Confirm" or "UIConfirm" or "Submit_Item" or "Telegraph_Sure" or "TD_Sumbit" or "SkipPageConfirm") ) continue;
            var keys = binding.BKey;
            if( keys is not null && keys.Any( key => key != KeyCode.None && Input.GetKey( key ) ) ) return true;
        }
        return false;
    }

    // The game creates some input controllers and event systems after entering its pause page; seal each at first use.
    internal void SealInput()
    {
        if( !IsPaused ) return;
        var controller = VirtualControllerManager.Ins;
        // Controllers are matched by native pointer, so each controller object is recorded once
        // however often SealInput runs.
        if( controller && !_controllers.Any( state => state.Controller.Pointer == controller.Pointer ) )
        {
            _controllers.Add( new( controller, controller.enabled, controller.InputActivated ) );
            VirtualControllerManager.ResetVCState();
            controller.InputActivated = false;
            controller.enabled = false;
        }
        var system = EventSystem.current;
        if( system && !_systems.Any( state => state.System.Pointer == system.Pointer ) )
        {
            _systems.Add( new( system, system.enabled ) );
            system.enabled = false;
        }
    }

    // Background video belongs to the paused simulation.
    internal void ObserveVideo( MediaPlayer player )
    {
        if( !player ) return;
        // A Unity object that has been destroyed tests false, so its stale entry is dropped here.
        foreach( var pointer in _videos.Where( pair => !pair.Value ).Select( pair => pair.Key ).ToArray() ) _videos.Remove( pointer );
        _videos[player.Pointer] = player;
        if( IsPaused && !_capturingVideo ) CaptureVideo( player );
    }

    private void CaptureVideo( MediaPlayer player )
    {
        if( !player || !player.isActiveAndEnabled || player.Control is not { } control ) return;
        // Players that are neither playing nor paused are left unrecorded and untouched.
        if( !control.IsPlaying() && !control.IsPaused() ) return;
        // Only the first capture of a player is kept, so its original Playing flag survives later
        // captures of a player this handler has already paused.
        if( _pausedVideos.FirstOrDefault( state => state.Player.Pointer == player.Pointer && state.Control == control.Pointer ) is null )
            _pausedVideos.Add( new( player, control.Pointer, control.IsPlaying() ) );
        _capturingVideo = true;
        try
        {
            if( control.IsPlaying() ) player.Pause();
        }
        finally { _capturingVideo = false; }
    }

    internal void OnFocusChanged( bool focused )
    {
        if( !IsPaused ) return;
        // A focus change cancels any pending resume, reseals input that may have appeared, and
        // mutes the master bus again.
        _resumeRequested = false;
        SealInput();
        if( _hasAudio ) CriAtomExAsr.SetBusVolume( "MasterOut", 0f );
        // Tolk has no interrupt-on-silence flag: stopping is the correct enforcement of muted speech.
        if( !focused ) _speech.Stop();
    }

    internal bool Reset()
    {
        // Returns true when there is nothing to restore.
        if( !IsPaused ) return true;
        var restored = true;
        try
        {
            // ResumeGame is called only if the current GameController is still the instance that
            // was paused.
            if( _ownsGamePause && _game is not null
                && UiAccess.StaticValue( "HotFix_Project.GameController", "Instance" )?.Pointer == _game.Pointer )
                InvestigationAccess.Invoke( _game, "ResumeGame" );
            foreach( var state in _pausedVideos )
                if( state.Player && state.Player.Control?.Pointer == state.Control )
                {
                    // A video that was already paused when captured is left paused.
                    if( state.Playing ) state.Player.Play();
                    else state.Player.Pause();
                }
        }
        catch( Exception ex ) { restored = false; _log( $"PAUSE_RESTORE_FAILED {ex}" ); }
        finally
        {
            // Runs even if ResumeGame or a video restore throws, so time scale, input, volume and
            // speech always come back; only the return value reports that failure.
            Time.timeScale = _scale;
            foreach( var state in _controllers )
                if( state.Controller )
                {
                    VirtualControllerManager.ResetVCState();
                    state.Controller.InputActivated = state.Input;
                    state.Controller.enabled = state.Enabled;
                }
            foreach( var state in _systems ) if( state.System ) state.System.enabled = state.Enabled;
            if( _hasAudio ) CriAtomExAsr.SetBusVolume( "MasterOut", _masterVolume );
            _controllers.Clear();
            _systems.Clear();
            _pausedVideos.Clear();
            _game = null;
            _panelPause = false;
            IsPaused = _ownsGamePause = _resumeRequested = _hasAudio = false;
            _speech.IsSuppressed = false;
            _log( "PAUSE_EXIT input_and_previous_pause_restored" );
        }
        return restored;
    }

    /// <summary>
    /// Returns false when a pause is already active; otherwise returns whether Toggle actually
    /// entered the pause.
    /// </summary>
    internal bool BeginPanel()
    {
        if( IsPaused ) return false;
        _panelPause = true;
        Toggle();
        return IsPaused;
    }

    internal void EndPanel()
    {
        // Like Toggle while paused, this only flags the resume, and CompleteResume completes it.
        if( IsPaused ) _resumeRequested = true;
    }
}
