/*
 * Plays one of two mutually exclusive lock-picking cues: a cursor move sound while the pick is out
 * of alignment, and a touch sound once it is aligned.
 */
using System;
using BelbeMex.CursorAudio;
using BelbeMex.Running;

namespace BelbeMex.LockPicking;

internal sealed class LockPickingSounds : IDisposable
{
    private readonly CursorSound _move;
    private readonly RunningFootstepAudio _aligned;

    internal LockPickingSounds(Action<string> log, bool debug)
    {
        _move = new CursorSound(log, debug, "MiniGameUI", "minigameui", 1498173523U, 48_000,
            "LOCK_PICKING_MOVE");
        _aligned = new RunningFootstepAudio(log, "scene_game", "scene_game_unlocking_touch",
            0, 0.5f, "minigameui");
    }

    internal void Commit(bool movement, bool aligned)
    {
        // Calls without movement leave whichever sound is playing untouched. Otherwise the
        // opposite cue is stopped before the other one starts.
        if (!movement) return;
        if (aligned)
        {
            _move.Stop(); _aligned.Play(0);
        }
        else
        {
            _aligned.Stop(); _move.Play();
        }
    }

    internal void Stop() { _move.Stop(); _aligned.Stop(); }

    public void Dispose()
    {
        Stop();
        _move.Dispose(); _aligned.Dispose();
    }
}
