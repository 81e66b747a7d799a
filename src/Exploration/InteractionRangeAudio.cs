/*
 * Plays one of two embedded WAV cues through CRI Atom: one when targets come into range, another
 * when they leave. The first Play loads both cues into pinned byte arrays and creates a voice pool
 * and a player. Later plays reuse these, stopping any sounding cue before pointing the player at
 * the chosen buffer. Any failure marks the instance failed, logs it and disposes, so later Play
 * calls return at once.
 */
using System.Runtime.InteropServices;
using BelbeMex.ModInterface;

namespace BelbeMex.Exploration;

internal sealed class InteractionRangeAudio : IDisposable {
    /// <summary>
    /// The player is tied to the pool through this identifier. It is passed to the pool's
    /// constructor and to SetVoicePoolIdentifier.
    /// </summary>
    private const uint PoolIdentifier = 0x59415A52;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private CriWare.CriAtomExWaveVoicePool? _pool;
    private CriWare.CriAtomExPlayer? _player;
    /// <summary>
    /// Slot 0 holds the enter cue and slot 1 the exit cue. They are pinned because the player is
    /// handed their addresses.
    /// </summary>
    private readonly GCHandle[] _data = new GCHandle[2];
    /// <summary>
    /// Allocated only when player disposal throws. It keeps this object alive.
    /// </summary>
    private GCHandle _retained;
    private bool _failed;
    /// <summary>
    /// Caps diagnostic start lines at 32 per instance.
    /// </summary>
    private int _traces;

    internal InteractionRangeAudio(Action<string> log, bool diagnostics) {
        _log = log;
        _diagnostics = diagnostics;
    }

    internal void Play(bool entered) {
        // Nothing clears _failed, so after one failure the instance stays silent.
        if (_failed) return;
        try {
            Prepare();
            int cue = entered ? 0 : 1;
            // Cuts off any cue still sounding before the buffer is switched.
            _player!.StopWithoutReleaseTime();
            _player.SetData(_data[cue].AddrOfPinnedObject(), ((byte[])_data[cue].Target!).Length);
            _player.SetVolume(ModAudio.Level("range", 0.5f));
            var playback = _player.Start();
            // An id of uint.MaxValue or an error status counts as rejection and goes to the
            // failure path.
            if (playback.id == uint.MaxValue || _player.GetStatus() == CriWare.CriAtomExPlayer.Status.Error)
                throw new InvalidOperationException("CRI rejected interaction range cue");
            if (_diagnostics && _traces++ < 32)
                _log($"INTERACTION_RANGE_AUDIO_START entered={entered} id={playback.id} volume=0.5");
        } catch (Exception exception) {
            _failed = true;
            _log($"INTERACTION_RANGE_AUDIO_FAILED {exception}");
            Dispose();
        }
    }

    private void Prepare() {
        // A non-null player marks preparation as done. If it throws partway, Play's catch disposes
        // whatever was created.
        if (_player is not null) return;
        string[] names = ["BelbeMex.InteractionEnter.wav", "BelbeMex.InteractionExit.wav"];
        for (int index = 0; index < names.Length; index++) {
            using var resource = typeof(InteractionRangeAudio).Assembly.GetManifestResourceStream(names[index])
                ?? throw new InvalidDataException("Missing embedded interaction range cue");
            using var copy = new MemoryStream(); resource.CopyTo(copy);
            var data = copy.ToArray();
            // An empty cue is rejected, so the player is never given a zero-length buffer.
            if (data.Length == 0) throw new InvalidDataException("Empty embedded interaction range cue");
            _data[index] = GCHandle.Alloc(data, GCHandleType.Pinned);
        }
        _pool = new CriWare.CriAtomExWaveVoicePool(1, 2, 44100, false, PoolIdentifier);
        _player = new CriWare.CriAtomExPlayer(256, 1);
        if (!_player.isAvailable) throw new InvalidOperationException("CRI range player has no native handle");
        // The player is fixed to stereo 44.1 kHz WAVE input.
        _player.SetFormat(CriWare.CriAtomEx.Format.WAVE); _player.SetNumChannels(2); _player.SetSamplingRate(44100);
        _player.SetVoicePoolIdentifier(PoolIdentifier); _player.SetCategory(0);
        // Together with the next line, this routes input channel 0 only to front left and channel
        // 1 only to front right.
        _player.SetBusSendLevel("MasterOut", 1f); _player.SetSendLevel(0, CriWare.CriAtomEx.Speaker.FrontLeft, 1f); _player.SetSendLevel(0, CriWare.CriAtomEx.Speaker.FrontRight, 0f);
        _player.SetSendLevel(1, CriWare.CriAtomEx.Speaker.FrontLeft, 0f); _player.SetSendLevel(1, CriWare.CriAtomEx.Speaker.FrontRight, 1f);
    }

    internal void Stop() {
        try {
            // A stop failure marks the instance failed but does not dispose.
            _player?.StopWithoutReleaseTime();
        } catch (Exception exception) {
            _failed = true;
            _log($"INTERACTION_RANGE_AUDIO_STOP_FAILED {exception}");
        }
    }

    public void Dispose() {
        Stop();
        try {
            _player?.Dispose();
        } catch (Exception exception) {
            _failed = true;
            _log($"INTERACTION_RANGE_AUDIO_DISPOSE_FAILED {exception}");
            // Returning here leaves the buffers pinned and the pool alive, and the handle keeps
            // this object from being collected.
            if (!_retained.IsAllocated) _retained = GCHandle.Alloc(this);
            return;
        }
        _player = null;
        // Buffers are freed only after the player is released, since it held their addresses.
        for (int index = 0; index < _data.Length; index++) if (_data[index].IsAllocated) _data[index].Free();
        try {
            _pool?.Dispose();
        } catch (Exception exception) {
            _failed = true; _log($"INTERACTION_RANGE_POOL_DISPOSE_FAILED {exception}");
        } finally { _pool = null; }
        // Releases the handle taken by an earlier failed disposal once a later disposal succeeds.
        if (_retained.IsAllocated) _retained.Free();
    }
}
