// Stand-in for the middleware the add-on names besides audio and video: tweening (DOTween),
// skeletal animation (Spine and its timeline playables) and the camera system (Cinemachine).
// Types only here; the members each page reads are added beside its stand-ins.
namespace DG.Tweening
{
    public partial class Tween : Il2CppSystem.Object { }
    public partial class Tweener : Tween { }
}
namespace DG.Tweening.Core { internal static class CoreNamespace { } }

namespace Spine
{
    public partial class TrackEntry : Il2CppSystem.Object { }
    public partial class AnimationState : Il2CppSystem.Object { }
}
namespace Spine.Unity { internal static class UnityNamespace { } }

namespace SpinePlayables
{
    public partial class SpinePlayable : UnityEngine.MonoBehaviour { public SpinePlayable(nint pointer) : base(pointer) { } }
}

namespace Cinemachine { internal static class CinemachineNamespace { } }

namespace CriWare
{
    public partial class CriAtomEx3dSource : Il2CppSystem.Object, IDisposable
    {
        public void Dispose() { }
    }
}

namespace RenderHeads.Media.AVProVideo
{
    public partial class MediaPlayerEvent : UnityEngine.Events.UnityEvent
    {
        public enum EventType { MetaDataReady, ReadyToPlay, Started, FirstFrameReady, FinishedPlaying, Closing, Error, Stalled, Unstalled, StartedSeeking, FinishedSeeking }
    }
    public enum ErrorCode { None = 0, LoadFailed = 100, DecodeFailed = 200 }
}
