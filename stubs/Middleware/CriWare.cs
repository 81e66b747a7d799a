// Stand-in for the game's audio middleware (CriWare): players, voice pools and the bus mixer.
// There is no sound device: each started playback is recorded in StandIn.Audio with what it was
// asked to play (data length, volume, pitch, pan, position), so a run or a test can read which cue
// sounded.
using StandIn;

namespace CriWare
{
    public static partial class CriAtomEx
    {
        public enum Format : uint { WAVE = 0x00010000, WAVEFORM_PCM16 = 0x00010001 }
        public enum Speaker { FrontLeft = 0, FrontRight = 1, C0 = 0, C1 = 1 }
    }

    public static partial class CriAtomExAsr
    {
        private static readonly Dictionary<string, float> Volumes = new(StringComparer.Ordinal);
        public static void GetBusVolume(string bus, out float volume) => volume = Volumes.GetValueOrDefault(bus, 1f);
        public static void SetBusVolume(string bus, float volume) => Volumes[bus] = volume;
    }

    public partial struct CriAtomExPlayback
    {
        public uint id;
    }

    public sealed partial class CriAtomExWaveVoicePool : IDisposable
    {
        public CriAtomExWaveVoicePool(int numVoices, int maxChannels, int maxSamplingRate, bool streamingFlag, uint identifier = 0) { }
        public void Dispose() { }
    }

    public sealed partial class CriAtomExPlayer : IDisposable
    {
        public enum Status { Stop = 0, Prep, Playing, PlayEnd, Error, Removed }
        private static uint _nextId;
        private int _dataLength;
        private float _volume = 1f, _pitch, _pan;
        private Status _status = Status.Stop;
        private readonly float[,] _sends = new float[8, 8];
        public CriAtomExPlayer() { }
        public CriAtomExPlayer(int maxPath, int maxPathStrings) { }
        public bool isAvailable { get; private set; } = true;
        /// <summary>
        /// Format, channel count, rate, category and bus sends are ignored here; the real player
        /// applies them.
        /// </summary>
        public void SetFormat(CriAtomEx.Format format) { }
        public void SetNumChannels(int channels) { }
        public void SetSamplingRate(int rate) { }
        public void SetVoicePoolIdentifier(uint identifier) { }
        public void SetCategory(int category) { }
        public void SetBusSendLevel(string bus, float level) { }
        public void SetSendLevel(int channel, CriAtomEx.Speaker speaker, float level) => _sends[channel, (int)speaker] = level;
        public void SetData(IntPtr data, int size) => _dataLength = size;
        public void SetVolume(float volume) => _volume = volume;
        public void SetPitch(float pitch) => _pitch = pitch;
        public void SetPan3dAngle(float angle) => _pan = angle;
        public CriAtomExPlayback Start()
        {
            var id = ++_nextId;
            // Status stays Playing until Stop or Dispose; the real player reaches PlayEnd when
            // playback ends.
            _status = Status.Playing;
            var left = _sends[0, 0] + _sends[1, 0];
            var right = _sends[0, 1] + _sends[1, 1];
            Audio.Record(new Audio.Playback(id, _dataLength, _volume, _pitch, _pan != 0 ? _pan : right - left) { Position = Source?.Position });
            return new CriAtomExPlayback { id = id };
        }
        public Status GetStatus() => _status;
        public void Stop() => _status = Status.Stop;
        public void StopWithoutReleaseTime() => _status = Status.Stop;
        public void Dispose() { isAvailable = false; _status = Status.Removed; }
    }
}

namespace StandIn
{
    /// <summary>What the audio stand-in was asked to play, in order.</summary>
    public static class Audio
    {
        public sealed record Playback(uint Id, int DataLength, float Volume, float Pitch, float Pan) { public UnityEngine.Vector3? Position { get; init; } }
        private static readonly List<Playback> Started = new();
        internal static void Record(Playback playback) { lock (Started) Started.Add(playback); }
        public static IReadOnlyList<Playback> Played { get { lock (Started) return Started.ToArray(); } }
        public static void Clear() { lock (Started) Started.Clear(); }
    }
}
