// Stand-in for the video player plug-in (RenderHeads AVPro Video): a player component with its
// control, playing or paused.
using UnityEngine;

namespace RenderHeads.Media.AVProVideo
{
    public partial class IMediaControl : Il2CppSystem.Object
    {
        internal bool Playing, Paused;
        public bool IsPlaying() => Playing;
        public bool IsPaused() => Paused;
    }

    public partial class MediaPlayer : MonoBehaviour
    {
        public MediaPlayer(nint pointer) : base(pointer) { }
        public IMediaControl? Control { get; set; } = new();
        public void Play() { if (Control is { } c) { c.Playing = true; c.Paused = false; } }
        public void Pause() { if (Control is { } c && c.Playing) { c.Playing = false; c.Paused = true; } }
    }
}
