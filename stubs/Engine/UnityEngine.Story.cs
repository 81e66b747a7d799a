// Stand-in for the engine members that the story, notice, media-description, bubble-artwork,
// debate and testimony pages read or hook: events with listeners, scenes, text meshes and their
// canvas renderers (a text submits its mesh in LateUpdate after it changed, as the canvas rebuild
// does), images and sprites, renderers and materials, canvases, and the playable graph with
// timeline notifications (a director's time drives the notification playables attached to its
// graph, and their markers reach the signal receivers when the time passes them).
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.Playables;
using UnityEngine.Timeline;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public partial class UnityEvent
    {
        private UnityAction? _listeners;
        public void AddListener(UnityAction call) => _listeners += call;
        public void Invoke() => _listeners?.Invoke();
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        /// <summary>A loaded scene by name; the same name gives the same handle.</summary>
        public Scene(string name) { this.name = name; handle = name.Length == 0 ? 0 : name.GetHashCode() | 1; isLoaded = name.Length > 0; }
    }
}

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public partial class Object
    {
        public HideFlags hideFlags { get; set; }
    }

    public sealed partial class GameObject
    {
        /// <summary>The scene a root object was placed in (StandIn.Scenes.Place); children share their root's.</summary>
        internal string? SceneName;
        public SceneManagement.Scene scene
        {
            get
            {
                var root = transform;
                while (root.parent is { } parent) root = parent;
                return root.gameObject.SceneName is { } name ? new SceneManagement.Scene(name) : SceneManagement.SceneManager.GetActiveScene();
            }
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            for (Transform? node = transform; node; node = node!.parent)
                if (includeInactive || node!.gameObject.activeInHierarchy) found.AddRange(node!.gameObject.GetComponents<T>());
            return found.ToArray();
        }
    }

    public partial class ScriptableObject
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true)!;
    }

    /// <summary>Draws a UI element: its culling, the alpha it inherits from canvas groups above, and the mesh submitted to it.</summary>
    public partial class CanvasRenderer
    {
        /// <summary>
        /// SetMesh keeps nothing in this stub and draws nothing, unlike Unity, where it hands the
        /// canvas renderer the mesh it draws; only the call itself can be observed here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMesh(Mesh mesh) { }
    }

    public partial class Canvas
    {
        public RenderMode renderMode { get; set; }
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var node = transform.parent; node; node = node!.parent)
                    if (node!.GetComponent<Canvas>() is { } canvas) root = canvas;
                return root;
            }
        }
    }

    public partial class Renderer
    {
        public Material? sharedMaterial { get; set; }
    }

    public partial class MeshRenderer : Renderer { public MeshRenderer() { } public MeshRenderer(nint pointer) : base(pointer) { } }

    public partial class Material : Object
    {
        public Texture? mainTexture { get; set; }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic
    {
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }

    public partial class Selectable
    {
        /// <summary>Interactable itself and under every canvas group above it.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform? node = transform; node; node = node!.parent)
                if (node!.GetComponent<CanvasGroup>() is { interactable: false }) return false;
            return true;
        }
    }

    public partial class Selectable
    {
        public void Select() => EventSystems.EventSystem.current?.SetSelectedGameObject(gameObject);
    }

    public partial class Button
    {
        public ButtonClickedEvent onClick { get; set; } = new();
    }

    public partial class Toggle
    {
        public bool isOn { get => _isOn; set => Set(value, true); }
    }

    public partial class Text
    {
        private string _text = string.Empty;
        public string text { get => _text; [MethodImpl(MethodImplOptions.NoInlining)] set => _text = value ?? string.Empty; }
    }

    public partial class InputField : Selectable { public InputField() { } public InputField(nint pointer) : base(pointer) { } }

    public partial class Image
    {
        private Sprite? _sprite;
        public Sprite? sprite
        {
            get => _sprite;
            // The setter only stores the sprite in this stub, unlike Unity's Image.sprite setter,
            // which skips an unchanged sprite and otherwise marks the image dirty so it is laid
            // out and redrawn again.
            [MethodImpl(MethodImplOptions.NoInlining)] set => _sprite = value;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TrackSprite() { }
        private void OnEnable() => TrackSprite();
        /// <summary>
        /// OnDisable does nothing in this stub, unlike Unity, where disabling an image also runs
        /// the graphic's own disable work, such as leaving its canvas.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDisable() { }
    }
}

namespace TMPro
{
    public partial class TMP_TextInfo : Il2CppSystem.Object
    {
        public int characterCount, lineCount;
    }

    public partial class TMP_Text
    {
        private float _alpha = 1f;
        public float alpha { get => _alpha; [MethodImpl(MethodImplOptions.NoInlining)] set => _alpha = value; }
        public TMP_TextInfo? textInfo { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public bool havePropertiesChanged { get; set; }
        public UnityEngine.Mesh? mesh { get; set; }
    }

    /// <summary>
    /// A text lays out its glyphs when the canvas rebuilds: after its text changed, the next
    /// LateUpdate counts its characters, builds its mesh (four vertices per character) and submits
    /// it to its canvas renderer. Its colour setter is its own, as TextMesh Pro overrides it.
    /// </summary>
    public partial class TMP_Text
    {
        private string? _laidOut;
        public new UnityEngine.Color color
        {
            get => base.color;
            [MethodImpl(MethodImplOptions.NoInlining)] set => base.color = value;
        }
        /// <summary>
        /// characterCount here is the length of the whole string, rich-text tags included, unlike
        /// TextMesh Pro, which counts only the characters left after parsing tags.
        /// </summary>
        private void LateUpdate()
        {
            if (_laidOut == text && !havePropertiesChanged) return;
            _laidOut = text;
            havePropertiesChanged = false;
            (textInfo ??= new TMP_TextInfo()).characterCount = text.Length;
            (mesh ??= new UnityEngine.Mesh()).vertexCount = text.Length * 4;
            canvasRenderer.SetMesh(mesh);
        }
    }

    public partial class TMP_InputField : UnityEngine.UI.Selectable { public TMP_InputField() { } public TMP_InputField(nint pointer) : base(pointer) { } }
}

namespace UnityEngine.Playables
{
    public enum DirectorWrapMode { Hold = 0, Loop = 1, None = 2 }
    public enum NotificationFlags { None = 0, TriggerInEditMode = 1, Retroactive = 2, TriggerOnce = 4 }

    public partial class PlayableAsset : ScriptableObject { public PlayableAsset() { } public PlayableAsset(nint pointer) : base(pointer) { } }

    /// <summary>
    /// Plays a timeline asset through a graph that exists while it plays. Setting time evaluates the
    /// graph: notification playables fed by the root follow the time and fire the markers passed.
    /// </summary>
    public partial class PlayableDirector
    {
        private double _time;
        public PlayableAsset? playableAsset { get; set; }
        public PlayableGraph playableGraph { get; private set; }
        public double duration { get; set; }
        public DirectorWrapMode extrapolationMode { get; set; }
        public double time
        {
            get => _time;
            set
            {
                var from = _time;
                _time = value;
                playableGraph.Graph?.Evaluate(from, value, state == PlayState.Playing);
            }
        }
        public void Play()
        {
            if (!playableGraph.IsValid()) playableGraph = new PlayableGraph(new GraphState(this));
            state = PlayState.Playing;
            SendOnPlayableDirectorPlay();
        }
        public void Pause() => state = PlayState.Paused;
        public void Stop()
        {
            state = PlayState.Paused;
            _time = 0;
            SendOnPlayableDirectorStop();
            if (playableGraph.Graph is { } graph) graph.Valid = false;
            playableGraph = default;
        }
        [MethodImpl(MethodImplOptions.NoInlining)] internal void SendOnPlayableDirectorPlay() { }
        [MethodImpl(MethodImplOptions.NoInlining)] internal void SendOnPlayableDirectorStop() { }
    }

    /// <summary>What a graph holds: its director (whose time is the root's), playables and outputs.</summary>
    internal sealed class GraphState
    {
        internal GraphState(PlayableDirector director)
        {
            Director = director;
            Root = new PlayableState(this) { Speed = 1 };
        }
        internal readonly PlayableDirector Director;
        internal readonly PlayableState Root;
        internal readonly List<PlayableState> Playables = new();
        internal readonly List<OutputState> Outputs = new();
        internal bool Valid = true;

        internal void Evaluate(double from, double to, bool playing)
        {
            if (!Valid || !playing) return;
            foreach (var output in Outputs.ToArray())
            {
                if (!output.Valid || output.Source is not { Valid: true, Behaviour: TimeNotificationBehaviour notifications } source || !source.Playing) continue;
                var start = source.Time;
                source.Time = notifications.timeSource.Handle.State == Root ? to : source.Time + (to - from) * source.Speed;
                foreach (var (at, notification) in notifications.Notifications.ToArray())
                    if (at > start && at <= source.Time)
                        foreach (var receiver in output.Receivers.ToArray()) receiver.OnNotify(new Playable(new PlayableHandle(source)), notification, null);
            }
        }
    }

    internal sealed class PlayableState
    {
        internal PlayableState(GraphState graph) => Graph = graph;
        internal readonly GraphState Graph;
        internal double Time, Speed = 1;
        internal bool Playing, Valid = true;
        internal object? Behaviour;
    }

    internal sealed class OutputState
    {
        internal PlayableState? Source;
        internal readonly List<INotificationReceiver> Receivers = new();
        internal bool Valid = true;
    }

    public partial struct PlayableGraph : IEquatable<PlayableGraph>
    {
        internal PlayableGraph(GraphState graph) => Graph = graph;
        internal GraphState? Graph { get; }
        public bool IsValid() => Graph is { Valid: true };
        /// <summary>
        /// The index is ignored in this stub and the single root is always returned, unlike Unity,
        /// which returns the root playable at that index.
        /// </summary>
        public Playable GetRootPlayable(int index) => new(new PlayableHandle(Graph!.Root));
        public void DestroyOutputInternal(PlayableOutputHandle output)
        {
            if (output.State is { } state) { state.Valid = false; Graph?.Outputs.Remove(state); }
        }
        public void DestroyPlayableInternal(PlayableHandle playable)
        {
            if (playable.State is { } state) { state.Valid = false; Graph?.Playables.Remove(state); }
        }
        public bool Equals(PlayableGraph other) => ReferenceEquals(Graph, other.Graph);
        public override bool Equals(object? other) => other is PlayableGraph graph && Equals(graph);
        public override int GetHashCode() => Graph?.GetHashCode() ?? 0;
    }

    public partial struct PlayableHandle
    {
        internal PlayableHandle(PlayableState state) => State = state;
        internal PlayableState? State { get; }
        public bool IsValid() => State is { Valid: true } && State.Graph.Valid;
        public double GetSpeed() => State is null ? 0 : State == State.Graph.Root ? (State.Graph.Director.state == PlayState.Playing ? State.Speed : 0) : State.Speed;
        public void SetSpeed(double speed) { if (State is { } state) state.Speed = speed; }
        public double GetTime() => State is null ? 0 : State == State.Graph.Root ? State.Graph.Director.time : State.Time;
        public void SetTime(double time) { if (State is { } state) state.Time = time; }
        public void Play() { if (State is { } state) state.Playing = true; }
    }

    public partial struct Playable
    {
        internal Playable(PlayableHandle handle) => Handle = handle;
        internal PlayableHandle Handle { get; }
        public PlayableHandle GetHandle() => Handle;
    }

    public partial struct ScriptPlayable<T> where T : class, new()
    {
        internal ScriptPlayable(PlayableHandle handle) => Handle = handle;
        internal PlayableHandle Handle { get; }
        public T GetBehaviour() => (T)Handle.State!.Behaviour!;
        public PlayableHandle GetHandle() => Handle;
        public static ScriptPlayable<T> Create(PlayableGraph graph)
        {
            var state = new PlayableState(graph.Graph!) { Behaviour = new T() };
            graph.Graph!.Playables.Add(state);
            return new ScriptPlayable<T>(new PlayableHandle(state));
        }
    }

    public partial struct PlayableOutputHandle
    {
        internal PlayableOutputHandle(OutputState state) => State = state;
        internal OutputState? State { get; }
        public bool IsValid() => State is { Valid: true };
        /// <summary>
        /// The port argument is ignored in this stub, and only the source is recorded.
        /// </summary>
        public void SetSourcePlayable(PlayableHandle source, int port = 0) { if (State is { } state) state.Source = source.State; }
        public void AddNotificationReceiver(INotificationReceiver receiver) => State?.Receivers.Add(receiver);
    }

    public partial struct ScriptPlayableOutput
    {
        internal ScriptPlayableOutput(PlayableOutputHandle handle) => Handle = handle;
        internal PlayableOutputHandle Handle { get; }
        public PlayableOutputHandle GetHandle() => Handle;
        public static ScriptPlayableOutput Create(PlayableGraph graph, string name)
        {
            var state = new OutputState();
            graph.Graph!.Outputs.Add(state);
            return new ScriptPlayableOutput(new PlayableOutputHandle(state));
        }
    }

    /// <summary>
    /// The interop layer wraps the engine's notification interfaces as classes; here the receiver
    /// and marker classes derive from them, so Cast gives the same object.
    /// </summary>
    public abstract partial class INotificationReceiver : MonoBehaviour
    {
        protected INotificationReceiver() { }
        protected INotificationReceiver(nint pointer) : base(pointer) { }
        public abstract void OnNotify(Playable origin, INotification notification, Il2CppSystem.Object? context);
    }

    public abstract partial class INotification : ScriptableObject
    {
        protected INotification() { }
        protected INotification(nint pointer) : base(pointer) { }
    }
}

namespace UnityEngine.Timeline
{
    /// <summary>Fires its markers when its time, which follows timeSource, passes them.</summary>
    public partial class TimeNotificationBehaviour : Il2CppSystem.Object
    {
        internal readonly List<(double Time, INotification Notification)> Notifications = new();
        public Playable timeSource { get; set; }
        /// <summary>
        /// The flags are ignored in this stub: a marker fires each time the source's time passes
        /// it. In Unity, flags such as Retroactive and TriggerOnce change whether a marker fires
        /// when time starts or jumps past it and whether it fires again after a loop.
        /// </summary>
        public void AddNotification(double time, INotification payload, NotificationFlags flags = NotificationFlags.Retroactive) => Notifications.Add((time, payload));
        /// <summary>
        /// The duration and loop mode are ignored in this stub, so time never wraps and a marker
        /// past the duration can still fire. In Unity, they set how long the behaviour runs and
        /// whether it loops.
        /// </summary>
        public static ScriptPlayable<TimeNotificationBehaviour> Create(PlayableGraph graph, double duration, DirectorWrapMode loopMode) =>
            ScriptPlayable<TimeNotificationBehaviour>.Create(graph);
    }

    public partial class SignalAsset : ScriptableObject { public SignalAsset() { } public SignalAsset(nint pointer) : base(pointer) { } }

    public partial class SignalEmitter : INotification
    {
        public SignalEmitter() { }
        public SignalEmitter(nint pointer) : base(pointer) { }
        public SignalAsset? asset { get; set; }
    }

    /// <summary>Runs the reaction registered for the signal asset of a marker it is notified of.</summary>
    public partial class SignalReceiver : INotificationReceiver
    {
        private readonly List<(SignalAsset Asset, UnityEvent Reaction)> _reactions = new();
        public SignalReceiver() { }
        public SignalReceiver(nint pointer) : base(pointer) { }
        public void AddReaction(SignalAsset asset, UnityEvent reaction) => _reactions.Add((asset, reaction));
        public override void OnNotify(Playable origin, INotification notification, Il2CppSystem.Object? context)
        {
            if (!isActiveAndEnabled || notification is not SignalEmitter { asset: { } asset }) return;
            foreach (var (signal, reaction) in _reactions.ToArray())
                if (ReferenceEquals(signal, asset)) reaction.Invoke();
        }
    }
}
