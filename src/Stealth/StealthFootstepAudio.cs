/*
 * Maps terrain codes to CRI cue and sheet names, recognises the game's own footstep cues, and
 * plays a chosen cue at a world position. Play creates the player and its 3D source on first use,
 * stops any step still sounding, and repositions the single source each time, so steps never
 * overlap. Play throws on native errors, while Stop and Dispose log them instead; a failed Stop
 * sets Failed, and Play refuses to run after that.
 */
namespace BelbeMex.Stealth;

// Plays footstep cues from the game's native CRI sheets through one reusable
// 3D player heard by the game's own listener.
internal sealed class StealthFootstepAudio : System.IDisposable
{
    private readonly System.Action<string> _log;
    private readonly bool _diagnostics;
    private CriWare.CriAtomExPlayer _player;
    private CriWare.CriAtomEx3dSource _source;
    /// <summary>
    /// Set only by a failed Stop; once true, Play throws instead of touching the native player.
    /// </summary>
    internal bool Failed { get; private set; }
    private int _traces;

    internal StealthFootstepAudio(System.Action<string> log, bool diagnostics)
    { _log = log; _diagnostics = diagnostics; }

    internal static bool IsStep(string name) => name is "walk" or "run" or
        "NPC_walk" or "NPC_fastwalk" or "NPC_run";
    internal static bool IsMoving(string name) => name is "Walk" or "Rush" or "Jog" or "Run" or
        "Walk_Gingerly" or "Walk_Machine" or "Walk_TakeBottle";

    /// <summary>
    /// Terrains 3 and 8 share the wood cue; 0, 1, 10 and any other code get no cue.
    /// </summary>
    internal static (string, string)? Cue(int terrain) => terrain switch
    {
        2 => ("scene_action_com_footstep_dirt", "scene_action_com"),
        3 or 8 => ("scene_action_com_footstep_wood", "scene_action_com"),
        4 => ("scene_action_com_footstep_stone", "scene_action_com"),
        5 => ("scene_action_com_footstep_concrete", "scene_action_com"),
        6 => ("scene_action_com_footstep_metal", "scene_action_com"),
        7 => ("scene_action_C3S1_footstep_wood", "scene_action_C3S1"),
        9 => ("scene_action_com_footstep_Carpet", "scene_action_com"),
        _ => null
    };

    internal static bool IsNativeStep(string cue, string sheet)
    {
        // Every terrain from 2 to 9 has a cue, so Value is read only on non-null results.
        for (int terrain = 2; terrain <= 9; terrain++)
        {
            var sound = Cue(terrain)!.Value;
            // Dirt, wood, stone and concrete also accept an "_NPC" suffix, so
            // "scene_action_com_footstep_stone_NPC" on "scene_action_com" matches, while a metal
            // "_NPC" name does not.
            if (sound.Item2 == sheet && (sound.Item1 == cue ||
                    (terrain is >= 2 and <= 5 && sound.Item1 + "_NPC" == cue)))
                return true;
        }
        return false;
    }

    internal static bool Ready(string sheet)
    {
        var app = VisualStateMachine.APPAudioPlayer.Instance;
        return app && app.CriAtomListener && app.CriAtomListener.nativeListener is not null &&
            CriWare.CriAtom.GetAcb(sheet) is not null;
    }

    internal void Play(UnityEngine.Vector3 position, (string Cue, string Sheet) sound,
        int actor, bool player)
    {
        if (Failed) throw new System.InvalidOperationException("Footstep audio was stopped after a native error");
        var app = VisualStateMachine.APPAudioPlayer.Instance;
        var acb = CriWare.CriAtom.GetAcb(sound.Sheet);
        // With no listener or loaded sheet the step is skipped silently instead of failing.
        if (!app || !app.CriAtomListener || app.CriAtomListener.nativeListener is null || acb is null)
            return;
        if (_player is null)
        {
            _player = new CriWare.CriAtomExPlayer(256, 1);
            if (!_player.isAvailable)
                throw new System.InvalidOperationException("CRI footstep player has no native handle");
            _source = new CriWare.CriAtomEx3dSource(false, 0u);
            _player.Set3dSource(_source);
            _player.SetPanType(CriWare.CriAtomEx.PanType.Pos3d);
            // 10 to the power -0.25 is about 0.562 as the player's linear volume.
            _player.SetVolume(System.MathF.Pow(10f, -0.25f));
            _player.SetCategory(0);
            _player.SetBusSendLevel("MasterOut", 1f);
        }
        if (_player.GetStatus() == CriWare.CriAtomExPlayer.Status.Error)
            throw new System.InvalidOperationException("CRI footstep decoding failed");
        // Stopping the previous cue lets the one player be reused for every step.
        _player.StopWithoutReleaseTime();
        _player.SetCue(acb, sound.Cue);
        // Parameters are reset and set in full each time, so nothing from the previous step's
        // position or region carries over.
        _source.ResetParameters();
        _source.SetPosition(position.x, position.y, position.z);
        _source.SetVolume(1f);
        // A missing region passes null for the 3D region.
        _source.Set3dRegion(app.CriAtomRegion ? app.CriAtomRegion.region3dHn : null);
        _source.SetMinMaxDistance(0f, 200f);
        _source.SetAttenuationDistanceSetting(true);
        // Update applies the source settings before Start, so the new step plays from the new
        // position.
        _source.Update();
        _player.Set3dListener(app.CriAtomListener.nativeListener);
        var playback = _player.Start();
        // An id of uint.MaxValue is treated as a rejected start.
        if (playback.id == uint.MaxValue)
            throw new System.InvalidOperationException("CRI rejected footstep playback");
        // At most eight traces are logged, and only with diagnostics on.
        if (_diagnostics && _traces++ < 8)
            _log(System.FormattableString.Invariant($"STEALTH_FOOTSTEP actor={actor} player={player} cue={sound.Cue} id={playback.id} position=({position.x:R},{position.y:R},{position.z:R}) attenuation=True range=(0,200)"));
    }

    internal void Stop()
    {
        try { _player?.StopWithoutReleaseTime(); }
        catch (System.Exception e) { Failed = true; _log("STEALTH_FOOTSTEP_STOP_FAILED " + e); }
    }

    public void Dispose()
    {
        // If disposing the player fails, the method returns early and keeps both references.
        try { Stop(); _player?.Dispose(); }
        catch (System.Exception e) { _log("STEALTH_FOOTSTEP_DISPOSE_FAILED " + e); return; }
        _player = null; try { _source?.Dispose(); }
        catch (System.Exception e) { _log("STEALTH_FOOTSTEP_SOURCE_DISPOSE_FAILED " + e); }
        finally { _source = null; }
    }
}
