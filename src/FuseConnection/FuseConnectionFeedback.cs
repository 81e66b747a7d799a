/*
 * Plays a cursor sound when the fuse owner and target pair changes during movement, picking the
 * first sound for one link and the second for two. A link count of zero stops both without
 * playing. Empty names or counts outside 0 to 2 forget the pair and stop both.
 */
using System;
using BelbeMex.CursorAudio;

namespace BelbeMex.FuseConnection;

internal sealed class FuseConnectionFeedback : IDisposable
{
    private readonly CursorSound _one, _two;
    private string _owner = string.Empty, _target = string.Empty;

    internal FuseConnectionFeedback(Action<string> log, bool diagnostics)
    {
        _one = new CursorSound(log, diagnostics, "MiniGameUI", "minigameui", 1497455195u, 48000, "FUSE_ONE_LINK");
        _two = new CursorSound(log, diagnostics, "Prompt", "minigameui", 1497455196u, 48000, "FUSE_TWO_LINKS");
    }

    internal void Observe(string owner, string target, int links, bool movement)
    {
        if (owner.Length == 0 || target.Length == 0 || links is < 0 or > 2)
        {
            Stop();
            return;
        }

        // The pair is stored even when movement is false, so Observe("a","b",1,false) followed by
        // Observe("a","b",1,true) plays nothing.
        bool retarget = owner != _owner || target != _target;
        _owner = owner;
        _target = target;
        if (!retarget || !movement) return;

        _one.Stop();
        _two.Stop();
        if (links == 1) _one.Play();
        else if (links == 2) _two.Play();
    }

    internal void Stop()
    {
        _owner = _target = string.Empty;
        _one.Stop();
        _two.Stop();
    }

    public void Dispose()
    {
        _owner = _target = string.Empty;
        _one.Dispose();
        _two.Dispose();
    }
}
