// Stand-in for the video player plug-in (RenderHeads AVPro Video) as the media descriptions and
// the opening-video captions read it: the player's path, its event with listeners (the player
// raises it as its playback changes), the texture producer's frame count and the current time.
using UnityEngine.Events;

namespace RenderHeads.Media.AVProVideo
{
    public partial class MediaPlayer
    {
        public string m_VideoPath = string.Empty;
        public MediaPlayerEvent Events { get; } = new();
        public ITextureProducer? TextureProducer { get; set; } = new();
    }

    public partial class MediaPlayerEvent
    {
        private UnityAction<MediaPlayer, EventType, ErrorCode>? _listeners;
        public void AddListener(UnityAction<MediaPlayer, EventType, ErrorCode> call) => _listeners += call;
        public void RemoveListener(UnityAction<MediaPlayer, EventType, ErrorCode> call) => _listeners -= call;
        public void Invoke(MediaPlayer player, EventType type, ErrorCode error) => _listeners?.Invoke(player, type, error);
    }

    public partial class IMediaControl
    {
        /// <summary>Seconds from the start of the video.</summary>
        public double CurrentTime;
        public double GetCurrentTime() => CurrentTime;
    }

    /// <summary>Produces the video's frames; the count rises with each frame shown.</summary>
    public partial class ITextureProducer : Il2CppSystem.Object
    {
        public int FrameCount;
        public int GetTextureFrameCount() => FrameCount;
    }
}
