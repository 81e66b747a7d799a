/*
 * Plays one 3D-positioned prompt sound through CRI and tracks which browse targets are new between
 * scans. ExplorationAudio loads a WAV from the plugin folder on the first Play into a pinned
 * buffer, then reuses one player, 3D source and voice pool. Each Play stops the current prompt,
 * places the source, starts playback and schedules a status check 300 ms later;
 * CompletePlaybackCheck runs that check when it is due, or the next Play forces it. Any exception
 * in Play or the check sets a failed flag that nothing clears and disposes the native objects.
 * ExplorationChanges expects Observe for each target in a scan, then Commit with that scan's
 * targets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using CriWare;
using UnityEngine;
using VisualStateMachine;

namespace BelbeMex.Exploration
{
    /// <summary>
    /// View defaults to null when a target has no view.
    /// </summary>
    internal sealed record BrowseTarget(nint Identity, Vector3 Position, Vector2 Delta, string Text, int Category, BaseView View = null);

    internal sealed class ExplorationAudio : IDisposable
    {
        /// <summary>
        /// The same identifier goes to the pool and the player, so the player takes its voice from
        /// this pool.
        /// </summary>
        private const uint PromptPoolIdentifier = 0x59415A41u;
        /// <summary>
        /// Distance at which attenuation reaches its limit; the minimum is 0.
        /// </summary>
        private const float DefaultMaximumDistance = 200f;
        private readonly Action<string> _log;
        private readonly bool _diagnostics;
        private CriAtomExPlayer _player;
        private CriAtomEx3dSource _source;
        private CriAtomExWaveVoicePool _pool;
        /// <summary>
        /// Pinned because the player is given the raw address of the bytes; it is released only in
        /// Dispose.
        /// </summary>
        private GCHandle _data;
        private uint _playbackId;
        /// <summary>
        /// Position of the latest Play request, kept even when that request failed, so RepeatCopy
        /// can try it again.
        /// </summary>
        private Vector3? _last;
        /// <summary>
        /// Tick count at which the pending status check is due; 0 means no check is pending.
        /// </summary>
        private long _checkDue;
        /// <summary>
        /// Counts logged start traces so only the first 8 are written.
        /// </summary>
        private int _traceCount;
        private bool _failed;

        internal ExplorationAudio(Action<string> log, bool diagnostics)
        {
            _log = log;
            _diagnostics = diagnostics;
        }

        /// <summary>
        /// True while the prompt is preparing or sounding.
        /// </summary>
        internal bool IsActive => !_failed && _player != null
            && _player.GetStatus() is CriAtomExPlayer.Status.Prep or CriAtomExPlayer.Status.Playing;

        /// <summary>
        /// Plays the last prompt again at the position it was given; with no prompt played yet
        /// there is nothing to repeat, which is not a failure.
        /// </summary>
        internal bool RepeatCopy() => _last is not { } position || Play(position);

        internal bool Play(Vector3 position)
        {
            if (_failed) return false;
            // Stored first, so a call that returns early below can still be repeated later.
            _last = position;
            try
            {
                var manager = APPAudioPlayer.Instance;
                // A missing listener returns false without setting the failed flag, so a later
                // call can try again.
                if (!manager || !manager.CriAtomListener || manager.CriAtomListener.nativeListener == null) return false;
                if (_player == null)
                {
                    string path = Path.Combine(Paths.PluginPath, "BelbeMex", "assets", "prompt.wav");
                    if (!File.Exists(path)) throw new FileNotFoundException("Exploration prompt missing", path);
                    byte[] bytes = File.ReadAllBytes(path);
                    if (bytes.Length == 0) throw new InvalidDataException("Empty exploration prompt");
                    // One voice with 2 channels at 48000 Hz, matching the channel count and rate
                    // set on the player below.
                    _pool = new CriAtomExWaveVoicePool(1, 2, 48000, false, PromptPoolIdentifier);
                    _player = new CriAtomExPlayer(256, 1);
                    if (!_player.isAvailable) throw new InvalidOperationException("CRI prompt player has no native handle");
                    _data = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                    _player.SetData(_data.AddrOfPinnedObject(), bytes.Length);
                    _player.SetFormat(CriAtomEx.Format.WAVE);
                    _player.SetNumChannels(2);
                    _player.SetSamplingRate(48000);
                    _player.SetVoicePoolIdentifier(PromptPoolIdentifier);
                    // 10 to the power -0.25 gives a gain of about 0.562.
                    _player.SetVolume(MathF.Pow(10f, -0.25f));
                    _player.SetCategory(0);
                    _player.SetBusSendLevel("MasterOut", 1f);
                    _source = new CriAtomEx3dSource(false, 0u);
                    _player.Set3dSource(_source);
                    _player.SetPanType(CriAtomEx.PanType.Pos3d);
                }
                // A check still pending from the previous prompt is forced now, so an Error from
                // it is caught before that playback is stopped.
                if (_checkDue != 0 && !CompletePlaybackCheck(true)) return false;
                _player.StopWithoutReleaseTime();
                _source.ResetParameters();
                _source.SetPosition(position.x, position.y, position.z);
                _source.SetVolume(ModInterface.ModAudio.Level("spatial", 1f));
                // With no region component, null is passed.
                _source.Set3dRegion(manager.CriAtomRegion ? manager.CriAtomRegion.region3dHn : null);
                _source.SetMinMaxDistance(0f, DefaultMaximumDistance);
                _source.SetAttenuationDistanceSetting(true);
                _source.Update();
                _player.Set3dListener(manager.CriAtomListener.nativeListener);
                var result = _player.Start();
                // An id of uint.MaxValue means the start was rejected.
                if (result.id == uint.MaxValue) throw new InvalidOperationException("CRI rejected exploration prompt playback");
                _playbackId = result.id;
                // For example, a tick count of 10000 makes the check due at 10300.
                _checkDue = Environment.TickCount64 + 300;
                // The increment happens only when diagnostics are on, so the count keeps rising
                // past 8 and later traces stop.
                if (_diagnostics && _traceCount++ < 8)
                {
                    CriAtomExAsr.GetBusVolume("MasterOut", out float masterVolume);
                    var listener = manager.CriAtomListener.transform.position;
                    var usage = _pool.GetNumUsedVoices();
                    _log(FormattableString.Invariant($"EXPLORATION_AUDIO_START id={result.id} status={_player.GetStatus()} format=WAVE bytes={((byte[])_data.Target).Length} pool={usage.numUsedVoices}/{usage.numPoolVoices} master_volume={masterVolume:R} category_volume={CriAtomExCategory.GetVolume(0):R} category_muted={CriAtomExCategory.IsMuted(0)} category_paused={CriAtomExCategory.IsPaused(0)} listener_active={manager.CriAtomListener.isActive} source=({position.x:R},{position.y:R},{position.z:R}) listener=({listener.x:R},{listener.y:R},{listener.z:R}) distance={Vector3.Distance(position, listener):R} attenuation=True range=(0,{DefaultMaximumDistance:R})"));
                }
                return true;
            }
            catch (Exception ex)
            {
                _failed = true;
                _log($"EXPLORATION_AUDIO_FAILED {ex}");
                Dispose();
                return false;
            }
        }

        internal bool CompletePlaybackCheck(bool force = false)
        {
            if (_failed) return false;
            // Not forced and not yet due: with a due time of 10300, a call at 10200 returns true
            // and changes nothing.
            if (_checkDue == 0 || !force && Environment.TickCount64 < _checkDue) return true;
            // Cleared before the status is read, so a throw below cannot leave the same check
            // pending.
            _checkDue = 0;
            try
            {
                if (_player == null) return true;
                var status = _player.GetStatus();
                // <= 8 because the start trace has already raised the count, so the first 8
                // results are logged too.
                if (_diagnostics && _traceCount <= 8)
                    _log($"EXPLORATION_AUDIO_RESULT id={_playbackId} status={status} time_ms={_player.GetTime()} " +
                        $"paused={_player.IsPaused()} superseded={force}");
                if (status == CriAtomExPlayer.Status.Error)
                    throw new InvalidOperationException("CRI prompt preparation or decoding failed");
                return true;
            }
            catch (Exception ex)
            {
                _failed = true;
                _log($"EXPLORATION_AUDIO_FAILED {ex}");
                Dispose();
                return false;
            }
        }

        internal void Stop()
        {
            _checkDue = 0;
            try { _player?.StopWithoutReleaseTime(); }
            catch (Exception ex)
            {
                // A failed stop sets the flag but does not dispose.
                _failed = true;
                _log($"EXPLORATION_AUDIO_STOP_FAILED {ex}");
            }
        }
        public void Dispose()
        {
            Stop();
            try { _player?.Dispose(); }
            catch (Exception ex) { _failed = true; _log($"EXPLORATION_AUDIO_DISPOSE_FAILED {ex}"); return; }
            // The pinned buffer is freed only after the player that reads it has been disposed
            // without error.
            _player = null; if (_data.IsAllocated) _data.Free();
            try { _source?.Dispose(); }
            catch (Exception ex) { _log($"EXPLORATION_SOURCE_DISPOSE_FAILED {ex}"); }
            finally { _source = null; }
            try { _pool?.Dispose(); }
            catch (Exception ex) { _log($"EXPLORATION_POOL_DISPOSE_FAILED {ex}"); }
            finally { _pool = null; }
        }
    }

    internal sealed class ExplorationChanges
    {
        /// <summary>
        /// Latest new-content flag for each target seen in the current scan or earlier ones.
        /// </summary>
        private readonly Dictionary<nint, bool> _previous = new();
        /// <summary>
        /// Stays false until the first Commit.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Added is never true on the first scan after construction or Reset, so targets already
        /// present are not announced. NewContent is true when new content is present now but was
        /// absent or unseen before.
        /// </summary>
        internal (bool Added, bool NewContent) Observe(nint target, bool hasNewContent)
        {
            bool hadPrevious = _previous.TryGetValue(target, out bool previous);
            _previous[target] = hasNewContent;
            // First scan, target A with new content: (false, true). After Commit, A again with new
            // content: (false, false). Unseen target B with new content: (true, true).
            return (_initialized && !hadPrevious, hasNewContent && (!hadPrevious || !previous));
        }

        internal void Commit(IEnumerable<nint> current)
        {
            var members = current.ToHashSet();
            // ToArray copies the keys to remove, because the dictionary cannot change while it is
            // being enumerated.
            foreach (var target in _previous.Keys.Where(target => !members.Contains(target)).ToArray())
                _previous.Remove(target);
            // From now on, targets not seen before report Added.
            _initialized = true;
        }

        internal void Reset()
        {
            _previous.Clear();
            _initialized = false;
        }
    }
}
