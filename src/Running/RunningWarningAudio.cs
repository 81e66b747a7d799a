/*
 * Plays short warning cues through CRI Atom players. Each cue's WAV bytes are read once from an
 * embedded resource and pinned, so the native player can read them from a fixed address. Up to 16
 * players are created as needed and reused when idle. Any exception sets Failed for good and tears
 * everything down. If a player cannot be released, the pinned data and the voice pool are kept,
 * and the object pins itself until a later Dispose succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using CriWare;
using BelbeMex.ModInterface;

namespace BelbeMex.Running
{
    internal sealed class RunningWarningAudio : IDisposable
    {
        private readonly Action<string> _log;
        private CriAtomExWaveVoicePool _pool;
        private readonly Dictionary<string, GCHandle> _data = new();
        private readonly List<CriAtomExPlayer> _players = new();
        private GCHandle _retained;
        internal bool Failed { get; private set; }
        internal string WaitReason { get; private set; } = string.Empty;
        internal RunningWarningAudio(Action<string> log) => _log = log;
        /// <summary>
        /// Returns true when a cue started. It returns false when Failed is set, the level is
        /// muted, or all 16 players are busy; the last two cases set WaitReason.
        /// </summary>
        internal bool Play(string kind, int lane = 1)
        {
            if (Failed) return false;
            try
            {
                // A bad kind or lane throws into the catch below, so it also sets Failed and
                // disposes the object.
                if ((kind != "stagger" && kind != "trap" && kind != "up" && kind != "down") || lane is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(kind));
                var level = ModAudio.Level("spatial", 0.5f);
                if (level <= 0) { WaitReason = "muted"; return false; }
                // The pool is created lazily, and its identifier matches the one each player
                // selects below.
                _pool ??= new CriAtomExWaveVoicePool(16, 1, 96000, false, 1498568513u);
                if (!_data.TryGetValue(kind, out var pinned))
                {
                    using var input = typeof(RunningWarningAudio).Assembly.GetManifestResourceStream("BelbeMex.Running." + kind + ".wav") ?? throw new InvalidDataException("Missing running cue " + kind);
                    using var output = new MemoryStream(); input.CopyTo(output);
                    // The handle stays pinned in _data until Dispose, because players hold its raw
                    // address.
                    pinned = GCHandle.Alloc(output.ToArray(), GCHandleType.Pinned); _data.Add(kind, pinned);
                }

                CriAtomExPlayer player = null;
                // Any player in Error aborts everything. Otherwise the first player that is
                // neither preparing nor playing is reused.
                foreach (var candidate in _players) { var status = candidate.GetStatus(); if (status == CriAtomExPlayer.Status.Error) throw new InvalidOperationException("Running warning decoder failed"); if (player == null && status is not (CriAtomExPlayer.Status.Prep or CriAtomExPlayer.Status.Playing)) player = candidate; }
                if (player == null)
                {
                    if (_players.Count >= 16) { WaitReason = "voices_busy"; return false; }
                    player = new CriAtomExPlayer(256, 1);
                    // The player is added before the availability check so that the Dispose in the
                    // catch still releases it.
                    _players.Add(player);
                    if (!player.isAvailable) throw new InvalidOperationException("Running warning player unavailable");
                    player.SetFormat(CriAtomEx.Format.WAVE); player.SetNumChannels(1); player.SetVoicePoolIdentifier(1498568513u); player.SetCategory(0);
                    player.SetBusSendLevel("MasterOut", 1); player.SetSendLevel(0, CriAtomEx.Speaker.FrontLeft, 0.70710677f); player.SetSendLevel(0, CriAtomEx.Speaker.FrontRight, 0.70710677f);
                }
                // Rate, data and pitch are set on every call, because a reused player may last
                // have played another kind.
                player.SetSamplingRate(kind == "up" || kind == "down" ? 32000 : 44100);
                player.SetData(pinned.AddrOfPinnedObject(), ((byte[])pinned.Target).Length);
                // For example, lane 0 gives pitch 400, lane 2 gives -400, and up/down cues always
                // get 0.
                player.SetPitch(kind is "trap" or "stagger" ? RunningWarningGeometry.Pitch(lane) : 0); player.SetVolume(level);
                if (player.Start().id == uint.MaxValue) throw new InvalidOperationException("Running warning rejected");
                WaitReason = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                Failed = true;
                _log("RUNNING_WARNING_AUDIO_FAILED " + ex);
                Dispose(); return false;
            }
        }
        internal void Stop()
        {
            // A failure on one player is logged and the loop carries on with the rest.
            foreach (var player in _players) try { player.StopWithoutReleaseTime(); } catch (Exception ex) { Failed = true; _log("RUNNING_WARNING_STOP_FAILED " + ex); }
        }
        public void Dispose()
        {
            // The loop runs over a copy so that successfully released players can be removed;
            // failed ones stay in the list.
            Stop(); foreach (var player in _players.ToArray()) try { player.Dispose(); _players.Remove(player); } catch (Exception ex) { Failed = true; _log("RUNNING_WARNING_RELEASE_FAILED " + ex); }
            // While players remain, the data and pool must stay alive. A normal handle keeps this
            // object from being collected, and a later Dispose retries.
            if (_players.Count > 0) { if (!_retained.IsAllocated) _retained = GCHandle.Alloc(this); return; }
            foreach (var data in _data.Values) if (data.IsAllocated) data.Free(); _data.Clear();
            try { _pool?.Dispose(); } catch (Exception ex) { Failed = true; _log("RUNNING_WARNING_POOL_FAILED " + ex); } finally { _pool = null; }
            if (_retained.IsAllocated) _retained.Free();
        }
    }
}
