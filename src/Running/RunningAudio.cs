/*
 * Plays a repeating prompt sound for the nearest target in each of three lanes, panned by where
 * that target sits. Configure supplies targets and viewport and arms the player, Move updates the
 * horizontal shift and body edges, and the caller polls HasWork and Tick with a millisecond clock.
 * Tick shifts the targets and picks one per lane, then stops voices whose lane has none. On first
 * need it pins the WAV bytes and creates a voice pool, then starts due pulses and schedules the
 * next. Any exception in Tick marks the instance failed and disposes it, and from then on it does
 * nothing.
 */
using BepInEx;
using CriWare;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace BelbeMex.Running;

internal sealed class RunningAudio : IDisposable {
    /// <summary>
    /// The same identifier is given to the pool and to each player, so the players draw voices from
    /// this pool.
    /// </summary>
    private const uint PoolIdentifier = 0x59415241;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private CriAtomExWaveVoicePool _pool;
    /// <summary>
    /// Pinned so the address handed to every player stays valid; it is freed only once all players
    /// are disposed.
    /// </summary>
    private GCHandle _data;
    /// <summary>
    /// Holds this instance reachable while some players could not be disposed, keeping the pinned
    /// data alive for them.
    /// </summary>
    private GCHandle _retained;
    private RunningBox _viewport;
    private float _shift;
    private float _bodyLeft;
    private float _bodyRight;
    private int _traces;
    private bool _running;
    private bool _dirty;
    private bool _failed;
    private readonly Dictionary<int, Voice> _voices = [];
    private IReadOnlyList<RunningTarget> _targets = [];
    /// <summary>
    /// Earliest pending pulse time across voices; long.MaxValue means none is scheduled.
    /// </summary>
    private long _next = long.MaxValue;

    internal RunningAudio(Action<string> log, bool diagnostics) {
        _log = log;
        _diagnostics = diagnostics;
    }

    internal bool Failed => _failed;

    internal void Configure(IReadOnlyList<RunningTarget> targets, RunningBox viewport) {
        _targets = targets;
        _viewport = viewport;
        // A failed instance stays stopped even when reconfigured.
        _running = !_failed;
        _dirty = true;
    }

    internal void Move(float shift, float bodyLeft, float bodyRight) {
        // Unchanged positions leave _dirty alone, so Tick only recomputes when something moved or
        // a pulse is due.
        if (_shift == shift && _bodyLeft == bodyLeft && _bodyRight == bodyRight)
            return;
        _shift = shift;
        _bodyLeft = bodyLeft;
        _bodyRight = bodyRight;
        _dirty = true;
    }

    internal bool HasWork(long now) => _running && !_failed && (_dirty || now >= _next);

    internal bool Tick(long now) {
        if (!HasWork(now))
            return !_failed;
        _dirty = false;
        try {
            // Copies the targets with the shift added to both horizontal edges; _targets itself is
            // untouched.
            var shifted = _targets.Select(t => t with {
                Bounds = t.Bounds with { Left = t.Bounds.Left + _shift, Right = t.Bounds.Right + _shift }
            }).ToArray();
            // Closest may return null for a lane; OfType drops those, leaving at most three
            // targets.
            var active = Enumerable.Range(0, 3).Select(lane => RunningGeometry.Closest(shifted, _viewport, _bodyLeft, lane)).OfType<RunningTarget>().ToArray();
            var lanes = active.Select(t => t.Lane).ToHashSet();
            // Voices with Next 0 are already silent. Setting Next to 0 makes a lane pulse at once
            // when a target returns to it.
            foreach (var pair in _voices.Where(p => !lanes.Contains(p.Key) && p.Value.Next != 0)) {
                pair.Value.Player.StopWithoutReleaseTime();
                pair.Value.Next = 0;
            }
            if (active.Length > 0)
                Prepare();
            foreach (var target in active) {
                if (!_voices.TryGetValue(target.Lane, out var voice)) {
                    voice = new(new(256, 1));
                    _voices.Add(target.Lane, voice);
                    Configure(voice.Player, target.Lane);
                }
                // Not due yet for this lane.
                if (now < voice.Next)
                    continue;
                var player = voice.Player;
                if (player.GetStatus() == CriAtomExPlayer.Status.Error)
                    throw new InvalidOperationException("CRI running prompt preparation or decoding failed");
                var pan = RunningGeometry.AudioPan(target.Bounds, _viewport, _bodyRight);
                var (left, right) = RunningGeometry.AudioGains(pan);
                for (int input = 0; input < 2; input++) {
                    player.SetSendLevel(input, CriAtomEx.Speaker.FrontLeft, left);
                    player.SetSendLevel(input, CriAtomEx.Speaker.FrontRight, right);
                }
                // Passes 10^-0.25, about 0.562, as the second argument to the level lookup.
                player.SetVolume(ModInterface.ModAudio.Level("spatial", MathF.Pow(10f, -0.25f)));
                player.UpdateAll();
                var result = player.Start();
                if (result.id == uint.MaxValue)
                    throw new InvalidOperationException("CRI rejected running prompt playback");
                // Keeps the pulse phase and skips missed pulses. With an interval of 500, Next
                // 1500 and now 1800, the result is 1500 + (300/500 + 1)*500 = 2000. A fresh voice
                // (Next 0) gets now + interval.
                voice.Next = voice.Next == 0 ? now + RunningGeometry.AudioIntervalMs : voice.Next + ((now - voice.Next) / RunningGeometry.AudioIntervalMs + 1) * RunningGeometry.AudioIntervalMs;
                // Logging stops after 24 pulses until Reset clears the count.
                if (_diagnostics && _traces++ < 24)
                    _log(FormattableString.Invariant($"RUNNING_AUDIO_PULSE t_ms={now} object={target.Id} art={target.Key} lane={target.Lane} pitch={RunningGeometry.AudioPitch(target.Lane)} pan={pan:F3} remaining={target.Bounds.Right - _bodyLeft:F1} id={result.id}"));
            }
            _next = _voices.Values.Where(v => v.Next != 0).Select(v => v.Next).DefaultIfEmpty(long.MaxValue).Min();
            return true;
        } catch (Exception error) {
            _failed = true;
            _log($"RUNNING_AUDIO_FAILED {error}");
            Dispose();
            return false;
        }
    }

    private void Prepare() {
        if (_pool != null)
            return;
        // Read once per pool lifetime, since _pool being set makes later calls return early; an
        // empty file is rejected before pinning.
        var bytes = File.ReadAllBytes(Path.Combine(Paths.PluginPath, "BelbeMex", "assets", "prompt.wav"));
        if (bytes.Length == 0)
            throw new InvalidDataException("Empty running prompt");
        _data = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        // Two channels at 48000 Hz, matching the format each player is given in Configure.
        _pool = new(6, 2, 48000, false, PoolIdentifier);
    }

    private void Configure(CriAtomExPlayer player, int lane) {
        if (!player.isAvailable)
            throw new InvalidOperationException("CRI running player has no native handle");
        // Every player reads the same pinned buffer.
        player.SetData(_data.AddrOfPinnedObject(), ((byte[])_data.Target).Length);
        player.SetFormat(CriAtomEx.Format.WAVE);
        player.SetNumChannels(2);
        player.SetSamplingRate(48000);
        player.SetVoicePoolIdentifier(PoolIdentifier);
        player.SetCategory(0);
        player.SetBusSendLevel("MasterOut", 1);
        // Each lane gets its own pitch, so lanes can be told apart by ear.
        player.SetPitch(RunningGeometry.AudioPitch(lane));
    }

    /// <summary>
    /// Stopping twice only resets the schedule; players are touched only on the first call. A
    /// player that fails to stop marks the instance failed.
    /// </summary>
    internal void Stop() {
        bool was = _running;
        _running = false;
        _dirty = false;
        _next = long.MaxValue;
        if (!was)
            return;
        foreach (var voice in _voices.Values) {
            voice.Next = 0;
            try { voice.Player.StopWithoutReleaseTime(); }
            catch (Exception error) { _failed = true; _log($"RUNNING_AUDIO_STOP_FAILED {error}"); }
        }
    }

    public void Dispose() {
        Stop();
        // Iterates a copy so entries can be removed. Players that fail to dispose stay in the
        // dictionary for a later retry.
        foreach (var pair in _voices.ToArray()) {
            try { pair.Value.Player.Dispose(); _voices.Remove(pair.Key); }
            catch (Exception error) { _failed = true; _log($"RUNNING_AUDIO_DISPOSE_FAILED {error}"); }
        }
        // While players remain, the buffer and pool are kept and the instance roots itself; a
        // later Dispose that empties the dictionary releases everything.
        if (_voices.Count > 0) {
            if (!_retained.IsAllocated)
                _retained = GCHandle.Alloc(this);
            return;
        }
        if (_data.IsAllocated)
            _data.Free();
        try { _pool?.Dispose(); }
        catch (Exception error) { _failed = true; _log($"RUNNING_AUDIO_POOL_DISPOSE_FAILED {error}"); }
        finally { _pool = null; }
        if (_retained.IsAllocated)
            _retained.Free();
    }

    /// <summary>
    /// _failed is not cleared, so a failed instance stays inert; Configure is needed to run again.
    /// </summary>
    internal void Reset() {
        Dispose();
        _targets = [];
        _traces = 0;
    }

    /// <summary>
    /// Next is 0 while the voice is idle, otherwise the time its next pulse is due.
    /// </summary>
    private sealed class Voice(CriAtomExPlayer player) {
        internal readonly CriAtomExPlayer Player = player;
        internal long Next;
    }
}
