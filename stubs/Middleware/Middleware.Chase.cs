// Stand-in for the skeletal-animation middleware (Spine, its Unity components and its timeline
// playables) as the chase, stealth and lock-picking mini-games read it: animation states with
// their tracks, start, complete and event notices, skeleton graphics and the playable that
// carries an actor's facing and position.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Spine
{
    public partial class Animation : Il2CppSystem.Object
    {
        public Animation(string name) => Name = name;
        public string Name { get; }
    }

    public partial class EventData : Il2CppSystem.Object
    {
        public EventData(string name) => Name = name;
        public string Name { get; }
    }

    public partial class Event : Il2CppSystem.Object
    {
        public Event(EventData data) => Data = data;
        public EventData Data { get; }
    }

    public partial class TrackEntry : Il2CppSystem.Object
    {
        public int TrackIndex { get; set; }
        public Animation? Animation { get; set; }
        public bool Loop { get; set; }
        public float TrackTime { get; set; }
        public float AnimationEnd { get; set; }
        public bool IsComplete => !Loop && TrackTime >= AnimationEnd;
    }

    public partial class AnimationState : Il2CppSystem.Object
    {
        public delegate void TrackEntryDelegate(TrackEntry entry);
        public delegate void TrackEntryEventDelegate(TrackEntry entry, Event e);

        private readonly Dictionary<int, TrackEntry> _tracks = new();
        public float TimeScale { get; set; } = 1f;
        public event TrackEntryDelegate? Start;
        public event TrackEntryDelegate? Complete;
        public event TrackEntryEventDelegate? Event;

        public TrackEntry? GetCurrent(int trackIndex) => _tracks.GetValueOrDefault(trackIndex);

        /// <summary>Sets an animation on a track and sends the start notice, as the runtime does.</summary>
        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
        {
            var entry = new TrackEntry { TrackIndex = trackIndex, Animation = new Animation(animationName), Loop = loop };
            _tracks[trackIndex] = entry;
            Start?.Invoke(entry);
            return entry;
        }

        /// <summary>The track plays to its end: a clip that does not loop sends the complete notice.</summary>
        internal void Finish(int trackIndex)
        {
            if (GetCurrent(trackIndex) is not { } entry) return;
            entry.TrackTime = entry.AnimationEnd;
            Complete?.Invoke(entry);
        }

        /// <summary>The track reaches a keyed event of its clip and sends the event notice.</summary>
        internal void Reach(int trackIndex, string eventName)
        {
            if (GetCurrent(trackIndex) is { } entry) Event?.Invoke(entry, new Event(new EventData(eventName)));
        }
    }
}

namespace Spine.Unity
{
    public partial class SkeletonDataAsset : ScriptableObject
    {
        public SkeletonDataAsset() { }
        public SkeletonDataAsset(nint pointer) : base(pointer) { }
    }

    /// <summary>A skeleton drawn as a UI graphic.</summary>
    public partial class SkeletonGraphic : UnityEngine.UI.MaskableGraphic
    {
        public SkeletonGraphic(nint pointer) : base(pointer) { }
    }

    /// <summary>A skeleton drawn by a mesh renderer in the scene.</summary>
    public partial class SkeletonAnimation : MonoBehaviour
    {
        public SkeletonAnimation(nint pointer) : base(pointer) { }
    }
}

namespace Spine
{
    public partial class Skeleton : Il2CppSystem.Object
    {
        /// <summary>The skeleton's tint alpha.</summary>
        public float A { get; set; } = 1f;
    }
}

namespace Spine.Unity
{
    public partial class SkeletonGraphic
    {
        private readonly Mesh _mesh = new();
        public SkeletonDataAsset? skeletonDataAsset;
        public float timeScale = 1f;
        public AnimationState? AnimationState { get; } = new();
        /// <summary>The mesh last built for drawing.</summary>
        public Mesh GetLastMesh() => _mesh;
    }

    public partial class SkeletonAnimation
    {
        public Skeleton? Skeleton { get; } = new();
    }
}

namespace SpinePlayables
{
    /// <summary>The skeleton an actor currently shows, with its animation state and horizontal scale.</summary>
    public partial class SpineSA : Il2CppSystem.Object
    {
        public Spine.AnimationState? CurState;
        public Spine.Unity.SkeletonAnimation? SkeletonAnim;
        public float ScaleX = 1f;
    }

    /// <summary>An actor driven by the timeline: its facing, position and current skeleton.</summary>
    public partial class SpinePlayable
    {
        private float _orientations = 1f;
        private Vector3 _position;
        public SpineSA? CurrentSA;
        public bool SpineIsReverse;
        /// <summary>Raised when the actor's skeleton is swapped.</summary>
        public Il2CppSystem.Action? EventChangedSpine;

        public float Orientations
        {
            get => _orientations;
            [MethodImpl(MethodImplOptions.NoInlining)] set => _orientations = value;
        }

        public Vector3 Position
        {
            get => _position;
            [MethodImpl(MethodImplOptions.NoInlining)] set { _position = value; transform.position = value; }
        }
    }
}

namespace DG.Tweening
{
    public partial class Tween
    {
        public Il2CppSystem.Object? target;
        public bool active;
        public bool isPlaying;
        /// <summary>Set once the tween has run to its end; a tween killed before it stays incomplete.</summary>
        public bool isComplete;
    }

    public static partial class DOTween
    {
        internal static readonly List<Tween> Running = new();

        /// <summary>True while an active tween (playing, when asked) has this target.</summary>
        public static bool IsTweening(Il2CppSystem.Object targetOrId, bool alsoCheckIfIsPlaying = false) =>
            Running.Any(tween => tween.active && tween.target is { } target && target.Pointer == targetOrId.Pointer &&
                (!alsoCheckIfIsPlaying || tween.isPlaying));
    }
}

namespace DG.Tweening.Core
{
    public static partial class TweenManager
    {
        /// <summary>Releases a finished or killed tween; DOTween calls it as each tween terminates.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Despawn(Tween t, bool modifyActiveLists = true)
        {
            t.active = false;
            t.isPlaying = false;
            if (modifyActiveLists) DOTween.Running.Remove(t);
        }
    }
}

namespace CriWare
{
    /// <summary>A loaded cue sheet.</summary>
    public partial class CriAtomExAcb : Il2CppSystem.Object
    {
        public CriAtomExAcb(string name) => Name = name;
        internal string Name { get; }
    }

    public static partial class CriAtom
    {
        internal static readonly Dictionary<string, CriAtomExAcb> Sheets = new(StringComparer.Ordinal);
        /// <summary>The cue sheet by name, or null while it is not loaded.</summary>
        public static CriAtomExAcb? GetAcb(string cueSheetName) => Sheets.GetValueOrDefault(cueSheetName);
    }

    public sealed partial class CriAtomExPlayer
    {
        public void SetCue(CriAtomExAcb acb, string name) => SetData(IntPtr.Zero, 0);
        /// <summary>Applies changed parameters to the sounds already playing.</summary>
        public void UpdateAll() { }
    }
}

namespace StandIn
{
    /// <summary>Loads and unloads cue sheets, starts or ends tweens and moves skeleton tracks on, as the game's middleware would.</summary>
    public static class Middleware
    {
        public static CriWare.CriAtomExAcb LoadCueSheet(string name) =>
            CriWare.CriAtom.Sheets[name] = new CriWare.CriAtomExAcb(name);

        public static DG.Tweening.Tweener StartTween(Il2CppSystem.Object target)
        {
            var tween = new DG.Tweening.Tweener { target = target, active = true, isPlaying = true };
            DG.Tweening.DOTween.Running.Add(tween);
            return tween;
        }

        /// <summary>The tween runs to its end and, as tweens kill themselves on completion, is despawned complete.</summary>
        public static void CompleteTween(DG.Tweening.Tween tween)
        {
            tween.isComplete = true;
            DG.Tweening.Core.TweenManager.Despawn(tween);
        }

        /// <summary>The tween is killed before its end and despawned incomplete.</summary>
        public static void KillTween(DG.Tweening.Tween tween) => DG.Tweening.Core.TweenManager.Despawn(tween);

        public static void UnloadCueSheet(string name) => CriWare.CriAtom.Sheets.Remove(name);

        /// <summary>Plays a track of a skeleton to the end of its clip, as the runtime's update does.</summary>
        public static void FinishTrack(Spine.AnimationState state, int trackIndex) => state.Finish(trackIndex);

        /// <summary>Plays a track of a skeleton up to a keyed event of its clip ("walk", a footstep).</summary>
        public static void ReachEvent(Spine.AnimationState state, int trackIndex, string eventName) => state.Reach(trackIndex, eventName);
    }
}
