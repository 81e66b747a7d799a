// Stand-in for the audio middleware members that the free-roam map's positioned prompt uses: a 3D
// source with its position, volume, distance range and region, the 3D listener and region
// components of the game's audio player, 3D panning on a player, the player's time and pause
// state, voice-pool usage and the category mixer. Starts are recorded as before; the 3D source a
// player uses stays readable on the player.
using UnityEngine;

namespace CriWare
{
    public static partial class CriAtomEx
    {
        public enum PanType { Pan3d = 0, Pos3d = 1, Auto = 2 }
    }

    public sealed partial class CriAtomEx3dListener : Il2CppSystem.Object { }
    public sealed partial class CriAtomEx3dRegion : Il2CppSystem.Object { }

    /// <summary>The scene's 3D listener component.</summary>
    public partial class CriAtomListener : MonoBehaviour
    {
        public CriAtomListener(nint pointer) : base(pointer) { }
        public CriAtomEx3dListener? nativeListener = new();
        public bool isActive => isActiveAndEnabled;
    }

    /// <summary>A 3D region component; sources and listeners in one region hear each other.</summary>
    public partial class CriAtomRegion : MonoBehaviour
    {
        public CriAtomRegion(nint pointer) : base(pointer) { }
        public CriAtomEx3dRegion? region3dHn = new();
    }

    public partial class CriAtomEx3dSource
    {
        public CriAtomEx3dSource(bool enableVoicePriorityDecay, uint randomPositionListMaxLength) { }
        public Vector3 Position { get; private set; }
        public float Volume { get; private set; } = 1f;
        public void ResetParameters() { Position = Vector3.zero; Volume = 1f; }
        public void SetPosition(float x, float y, float z) => Position = new Vector3(x, y, z);
        public void SetVolume(float volume) => Volume = volume;
        public void Set3dRegion(CriAtomEx3dRegion? region) { }
        public void SetMinMaxDistance(float minDistance, float maxDistance) { }
        public void SetAttenuationDistanceSetting(bool enabled) { }
        public void Update() { }
    }

    public sealed partial class CriAtomExPlayer
    {
        private bool _paused;
        public CriAtomEx3dSource? Source { get; private set; }
        public void Set3dSource(CriAtomEx3dSource? source) => Source = source;
        public void Set3dListener(CriAtomEx3dListener? listener) { }
        public void SetPanType(CriAtomEx.PanType type) { }
        /// <summary>Playback time in milliseconds; nothing advances in the stand-in.</summary>
        public long GetTime() => 0;
        public bool IsPaused() => _paused;
        public void Pause(bool sw) => _paused = sw;
    }

    public sealed partial class CriAtomExWaveVoicePool
    {
        public partial struct UsedVoicesInfo
        {
            public int numUsedVoices;
            public int numPoolVoices;
        }
        public UsedVoicesInfo GetNumUsedVoices() => new() { numUsedVoices = 0, numPoolVoices = 1 };
    }

    public static partial class CriAtomExCategory
    {
        private static readonly Dictionary<int, float> Volumes = new();
        private static readonly HashSet<int> Muted = new(), Paused = new();
        public static float GetVolume(int index) => Volumes.GetValueOrDefault(index, 1f);
        public static void SetVolume(int index, float volume) => Volumes[index] = volume;
        public static bool IsMuted(int index) => Muted.Contains(index);
        public static bool IsPaused(int index) => Paused.Contains(index);
    }
}
