/*
 * Reads timed audio descriptions aloud while story timelines and videos play. Descriptions come
 * from an embedded JSON list and are matched to a playing director by scene, parent hierarchy and
 * timeline name. A description is used only if its source game file hashes to the expected
 * SHA-256. Timeline cues fire through signals added to the director's own graph, and video cues
 * come from player events and a half-second poll. Each source adds (session, cue) pairs to one
 * pending queue, and CompletePendingRead drains it into speech once the cue is still visible and
 * playing. Every entry point runs through Guard, so one exception switches the feature off until
 * Reset.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using BepInEx;
using Il2CppInterop.Runtime;
using RenderHeads.Media.AVProVideo;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.StoryMedia;

internal sealed partial class StoryMediaHandler
{
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    /// <summary>
    /// Set from the startupHooks argument; when false, PollVideoTime does nothing and video cues
    /// depend on player events alone.
    /// </summary>
    private readonly bool _pollVideos;
    private readonly MediaDescription[] _descriptions;
    /// <summary>
    /// Sessions keyed by instance ID: the director's ID for timelines and the media player's ID for
    /// videos (OnDisabled and OnOpeningVideoDisabled remove by player ID).
    /// </summary>
    private readonly Dictionary<int, Session> _sessions = [];
    /// <summary>
    /// One event subscription per view instance ID, kept so the listener can be removed again on
    /// disable or Reset.
    /// </summary>
    private readonly Dictionary<int, VideoSubscription> _subscriptions = [];
    /// <summary>
    /// Hash results cached per description Source, so each file is read and hashed at most once
    /// between Resets.
    /// </summary>
    private readonly Dictionary<string, bool> _verified = [];
    /// <summary>
    /// Cues waiting to be spoken; Queue keeps at most one entry per (session, cue) pair.
    /// </summary>
    private readonly Queue<(Session Session, MediaCue Cue)> _pending = [];
    /// <summary>
    /// Once set by Guard, every guarded entry point and the poll return immediately.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// Tracks whether something may still be speaking, so the stop shortcut and focus loss know
    /// whether to silence speech.
    /// </summary>
    private bool _hasSpeech;
    /// <summary>
    /// Pointer of the loading screen last seen by Blocked; OnActiveChanged uses it to requeue cues
    /// when that screen goes away.
    /// </summary>
    private nint _loadingRoot;
    private int _traceCount;
    private int _pollTraces;
    private int _videoSessions;
    /// <summary>
    /// Stopwatch timestamp before which PollVideoTime skips work.
    /// </summary>
    private long _nextVideoPoll;

    internal StoryMediaHandler(TolkSpeech speech, Action<string> log, bool diagnostics, bool startupHooks = false)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
        _pollVideos = startupHooks;
        // The constructor throws if the embedded JSON is missing or deserializes to null, so a
        // handler never exists without descriptions.
        using var resource = typeof(StoryMediaHandler).Assembly
            .GetManifestResourceStream(typeof(StoryMediaHandler).Namespace + ".Descriptions.json") ??
            throw new InvalidOperationException("Missing reviewed media descriptions");
        _descriptions = JsonSerializer.Deserialize<MediaDescription[]>(resource) ??
            throw new InvalidOperationException("Invalid media descriptions");
    }

    /// <summary>
    /// Handles both the first play and later play callbacks of a director; the director must be
    /// playing, have an asset, a parent and a valid graph.
    /// </summary>
    internal void OnPlayed(PlayableDirector director) => Guard(() =>
    {
        if (!director || !director.enabled || director.state != PlayState.Playing ||
            !director.playableAsset || !director.transform.parent || !director.playableGraph.IsValid()) return;
        int owner = director.GetInstanceID();
        if (_sessions.TryGetValue(owner, out var existing))
        {
            // For a still-current session, a backward jump rewinds cue progress so earlier cues
            // can be read again, and the injected notification playable is resynced to the
            // director's time and speed.
            if (Current(existing))
            {
                if (director.time < existing.LastEventTime)
                    existing.Progress.Rewind(existing.Description.Cues, director.time);
                existing.Notification.SetTime(director.time);
                existing.Notification.SetSpeed(director.playableGraph.GetRootPlayable(0).GetHandle().GetSpeed());
                QueueCurrent(existing);
                return;
            }
            // A stale session is dropped and the director is registered again from scratch below.
            Remove(owner);
        }

        var root = director.transform.parent;
        string hierarchy = Hierarchy(root);
        // Root matches the full path or a suffix at a "/" boundary: for hierarchy
        // "Stage/Cutscenes/Intro", Root "Cutscenes/Intro" matches but "tro" does not.
        var description = _descriptions.FirstOrDefault(d =>
            d.Scene == director.gameObject.scene.name && (d.Root == hierarchy || hierarchy.EndsWith("/" + d.Root, StringComparison.Ordinal)) &&
            d.Timeline == director.playableAsset!.name);
        if (description is null || !Verify(description)) return;

        var session = new Session(director, description)
        {
            Director = director, Root = root, Asset = director.playableAsset!.Pointer, Graph = director.playableGraph,
            Cameras = description.Cameras.Select(p => root.Find(p)?.GetComponent<Camera>()).Where(c => c).Select(c => c!).ToArray()
        };
        _sessions[owner] = session;
        // Hidden receiver object parented under the director, so it lives and dies with that
        // object.
        session.ReceiverObject = new GameObject("BelbeMex.MediaNotifications") { hideFlags = HideFlags.HideAndDontSave };
        session.ReceiverObject.transform.SetParent(director.transform, false);
        var receiver = session.ReceiverObject.AddComponent<SignalReceiver>();
        var timelineRoot = session.Graph.GetRootPlayable(0);
        // The notification behaviour takes its time from the timeline root playable, so signals
        // fire at the timeline's own position.
        var notification = TimeNotificationBehaviour.Create(session.Graph, director.duration, director.extrapolationMode);
        notification.GetBehaviour().timeSource = timelineRoot;
        session.Notification = notification.GetHandle();
        session.Notification.SetTime(director.time);
        session.Notification.SetSpeed(timelineRoot.GetHandle().GetSpeed());
        session.Output = ScriptPlayableOutput.Create(session.Graph, "BelbeMex.MediaNotifications").GetHandle();
        session.Output.SetSourcePlayable(session.Notification);
        session.Output.AddNotificationReceiver(receiver.Cast<INotificationReceiver>());
        // Each cue gets its own signal asset, emitter and reaction at cue.Start; the reaction only
        // queues the cue, and speaking is left to CompletePendingRead.
        foreach (var cue in description.Cues)
        {
            var signal = ScriptableObject.CreateInstance<SignalAsset>();
            var emitter = ScriptableObject.CreateInstance<SignalEmitter>();
            emitter.asset = signal;
            var reaction = new UnityEngine.Events.UnityEvent();
            var action = DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(new Action(() => Guard(() => Queue(session, cue))))
                ?? throw new InvalidOperationException("Missing media notification delegate");
            reaction.AddListener(action);
            receiver.AddReaction(signal, reaction);
            // Delegates and created assets are stored on the session so they stay referenced for
            // as long as it exists.
            session.Actions.Add(action);
            session.Payloads.Add(signal);
            session.Payloads.Add(emitter);
            notification.GetBehaviour().AddNotification(cue.Start, emitter.Cast<INotification>());
        }
        session.Notification.Play();
        // Queues any cue already in range, since a signal whose start has already passed will not
        // fire.
        QueueCurrent(session);
        Trace($"MEDIA_TIMELINE_REGISTERED owner={owner} cues={description.Cues.Length}");
    });

    internal void OnStopped(PlayableDirector director) => Guard(() =>
    {
        if (director) Remove(director.GetInstanceID());
    });
    /// <summary>
    /// Only active views whose script is "PlayVideoWithAVPro" are tracked, and a view already
    /// subscribed is ignored.
    /// </summary>
    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        if (!UiAccess.Active(view) || UiAccess.Script(view) != "PlayVideoWithAVPro") return;
        var player = UiAccess.Binding<MediaPlayer>(view, "mediaPlayer");
        int owner = view.GetInstanceID();
        if (!player || _subscriptions.ContainsKey(owner)) return;
        Plugin.Instance?.Pause?.ObserveVideo(player);
        var action = DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<MediaPlayer, MediaPlayerEvent.EventType, ErrorCode>>(
            new Action<MediaPlayer, MediaPlayerEvent.EventType, ErrorCode>((media, kind, _) => Guard(() => VideoEvent(view, media, kind))))
            ?? throw new InvalidOperationException("Missing video event delegate");
        player.Events.AddListener(action);
        _subscriptions.Add(owner, new VideoSubscription(view, player, action));
    });

    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        // Unsubscribes from the player and drops the video session keyed by the player's instance
        // ID.
        if (!view || !_subscriptions.Remove(view.GetInstanceID(), out var subscription)) return;
        if (subscription.Player) subscription.Player.Events.RemoveListener(subscription.Action);
        if (subscription.Player) Remove(subscription.Player.GetInstanceID());
    });

    internal void OnOpeningVideoEvent(PrevVideoCtrl owner, MediaPlayer player, MediaPlayerEvent.EventType kind) => Guard(() =>
    {
        // Events are handled only when they come from the controller's current player, compared by
        // native pointer.
        if (owner && player && owner.mplayer && owner.mplayer.Pointer == player.Pointer) VideoEvent(owner, player, kind);
    });

    internal void OnOpeningVideoDisabled(PrevVideoCtrl owner) => Guard(() =>
    {
        if (owner && owner.mplayer) Remove(owner.mplayer.GetInstanceID());
    });

    internal void PollVideoTime()
    {
        // Runs only when polling is enabled, the handler has not failed and at least one video
        // session exists.
        if (!_pollVideos || _failed || _videoSessions == 0) return;
        long tick = Stopwatch.GetTimestamp();
        if (tick < _nextVideoPoll) return;
        // Frequency / 2 ticks is half a second, so at most two polls run per second.
        _nextVideoPoll = tick + Stopwatch.Frequency / 2;
        Guard(() =>
        {
            if (!Application.isFocused) return;
            foreach (var session in _sessions.Values.Where(s => s.Player && Current(s)))
            {
                // Stalled, seeking, paused or blocked videos are skipped so their cues are not
                // queued.
                if (session.Stalled || session.Seeking || session.Player.Control?.IsPlaying() != true || Blocked()) continue;
                double time = session.Time;
                if (time < session.LastEventTime) session.Progress.Rewind(session.Description.Cues, time);
                QueueCurrent(session, time);
            }
            // Only the first 12 poll timings are traced.
            if (_diagnostics && _pollTraces++ < 12)
                Trace($"MEDIA_VIDEO_POLL elapsed_ms={(Stopwatch.GetTimestamp() - tick) * 1000.0 / Stopwatch.Frequency:F3}");
        });
    }

    /// <summary>
    /// Queues every cue whose range contains the given time (or the session's current time) and
    /// then records that time as the last seen position.
    /// </summary>
    private void QueueCurrent(Session session, double? clock = null)
    {
        double time = clock ?? session.Time;
        foreach (var cue in session.Description.Cues.Where(c => c.Contains(time))) Queue(session, cue);
        session.LastEventTime = time;
    }

    private void Queue(Session session, MediaCue cue)
    {
        // Progress.CanRead decides whether this cue may be read at the current time; LastEventTime
        // is updated only when it may.
        if (!Current(session) || !session.Progress.CanRead(cue, session.Time)) return;
        session.LastEventTime = session.Time;
        if (!_pending.Any(p => p.Session == session && p.Cue == cue)) _pending.Enqueue((session, cue));
    }

    internal void CompletePendingRead()
    {
        // Checked before Guard so an empty queue costs no closure.
        if (_pending.Count == 0) return;
        Guard(() =>
        {
            while (_pending.TryDequeue(out var item))
            {
                // A cue is dropped if its player or director has stopped playing, if it is no
                // longer readable, or if progress refuses to mark it read.
                if (item.Session.Player && item.Session.Player.Control?.IsPlaying() != true ||
                    item.Session.Director && item.Session.Director.state != PlayState.Playing ||
                    !Readable(item.Session, item.Cue) || !item.Session.Progress.TryRead(item.Cue, item.Session.Time)) continue;
                string text = StoryText.Paragraphs(Loc.Get(item.Cue.Key));
                // OR-assignment keeps the flag set when a later Speak returns false.
                _hasSpeech |= _speech.Speak(text);
                Trace($"MEDIA_DESCRIPTION_READ owner={item.Session.Owner.GetInstanceID()} key={item.Cue.Key} automatic=True length={text.Length}");
            }
        });
    }

    /// <summary>
    /// A cue is readable only with focus, no blocking screen, a current session and the cue range
    /// containing the session time.
    /// </summary>
    private bool Readable(Session session, MediaCue cue)
    {
        if (!Application.isFocused || Blocked() || !Current(session) || !cue.Contains(session.Time)) return false;
        if (session.Player)
        {
            var view = session.Owner.TryCast<BaseView>();
            // Videos also need the owning view to have input, a ready first frame, no stall or
            // seek, and at least one produced texture frame; a null producer compares as false.
            return (!view || UiAccess.HasInput(view)) && session.FrameReady && !session.Stalled && !session.Seeking &&
                session.Player.TextureProducer?.GetTextureFrameCount() > 0;
        }
        // Timelines need at least one enabled camera in an active hierarchy, and every ancestor of
        // the root must be active with non-zero X and Y scale.
        if (!session.Cameras.Any(c => c && c.enabled && c.gameObject.activeInHierarchy)) return false;
        for (var item = session.Root; item; item = item.parent)
            if (!item.gameObject.activeInHierarchy || item.localScale.x == 0 || item.localScale.y == 0) return false;
        return true;
    }

    internal bool OnShortcut(bool repeat, bool stop)
    {
        // Since && binds tighter than ||, it bails when there are neither sessions nor speech;
        // returning false leaves the key unhandled.
        if (_failed || !(repeat || stop) || !Application.isFocused || _sessions.Count == 0 && !_hasSpeech) return false;
        bool handled = false;
        Guard(() =>
        {
            // F7 is the stop key and F6 the repeat key; a reserved key is left to its other use.
            if (Blocked() || UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.F6)) return;
            // Takes the last readable cue across all sessions, in dictionary and cue order; with
            // none, the default tuple has a null Session.
            var current = _sessions.Values.SelectMany(s => s.Description.Cues.Select(c => (Session: s, Cue: c))).LastOrDefault(item => Readable(item.Session, item.Cue));
            if (stop && (_hasSpeech || current.Session is not null))
            {
                // Stop first suppresses the cues now in range so they are not queued again
                // automatically.
                SuppressCurrent();
                _speech.Stop();
                _hasSpeech = false;
                handled = true;
                return;
            }
            if (repeat && current.Session is not null)
            {
                // Repeat clears the queue and marks the cue read before speaking it, so the
                // automatic path does not read it twice.
                _pending.Clear();
                current.Session.Progress.TryRead(current.Cue, current.Session.Time);
                _hasSpeech = _speech.Speak(StoryText.Paragraphs(Loc.Get(current.Cue.Key)), true);
                handled = true;
            }
        });
        return handled;
    }

    internal void SuppressCurrent() => Guard(() =>
    {
        // Suppresses the cues at each current session's time and discards anything already queued.
        foreach (var session in _sessions.Values.Where(Current)) session.Progress.Suppress(session.Description.Cues, session.Time);
        _pending.Clear();
    });

    /// <summary>
    /// Losing focus silences speech; regaining it requeues the cues in range.
    /// </summary>
    internal void OnFocusChanged(bool focused) => Guard(() =>
    {
        _pending.Clear();
        if (!focused)
        {
            if (_hasSpeech) _speech.Stop();
            _hasSpeech = false;
            return;
        }
        foreach (var session in _sessions.Values.Where(Current)) QueueCurrent(session);
    });

    internal void OnModalClosed() => OnFocusChanged(true);
    internal void OnActiveChanged(GameObject changed, bool active) => Guard(() =>
    {
        // Removes sessions whose owner is destroyed, or whose owner or root was deactivated.
        if (!changed || _sessions.Count == 0) return;
        foreach (var item in _sessions.ToArray())
        {
            var session = item.Value;
            if (!session.Owner) { Remove(item.Key); continue; }
            bool ownerChanged = session.Owner.gameObject.Pointer == changed.Pointer;
            bool rootChanged = session.Root?.gameObject.Pointer == changed.Pointer;
            if (!active && (ownerChanged || rootChanged))
            {
                Remove(item.Key);
                continue;
            }
            // Cues are requeued only when one of the session's cameras was toggled, or when the
            // remembered loading screen was turned off.
            if ((changed.Pointer != _loadingRoot || active) && !session.Cameras.Any(c => c && c.gameObject.Pointer == changed.Pointer))
                continue;
            QueueCurrent(session);
        }
        if (changed.Pointer == _loadingRoot && !active) _loadingRoot = 0;
    });

    private bool Blocked()
    {
        // An active loading screen blocks reading, and its pointer is remembered for
        // OnActiveChanged.
        var loading = UiAccess.StaticValue("HotFix_Project.SceneLoadingScreenManager", "LoadingView")?.TryCast<GameObject>();
        if (loading && loading.activeInHierarchy)
        {
            _loadingRoot = loading.Pointer;
            return true;
        }
        return Plugin.Instance?.Popups?.IsActive == true || Plugin.Instance?.Saves?.IsActive == true ||
            Plugin.Instance?.Menu?.IsSystemActive == true || Plugin.Instance?.Evidence?.IsActive == true ||
            Plugin.Instance?.Characters?.IsActive == true || Plugin.Instance?.History?.IsActive == true ||
            Plugin.Instance?.Favorites?.IsActive == true || Plugin.Instance?.Skins?.IsActive == true ||
            Plugin.Instance?.CollectionMenu?.IsActive == true || Plugin.Instance?.Achievements?.IsActive == true ||
            Plugin.Instance?.Endings?.IsActive == true;
    }

    /// <summary>
    /// Builds the path from the top ancestor down: a chain A &gt; B &gt; C gives "A/B/C".
    /// </summary>
    private static string Hierarchy(Transform root)
    {
        var names = new Stack<string>();
        for (var item = root; item; item = item.parent) names.Push(item.name);
        return string.Join("/", names);
    }

    private bool Verify(MediaDescription description)
    {
        if (!_verified.TryGetValue(description.Source, out bool verified))
        {
            string path = Path.Combine(Paths.GameRootPath, description.Source);
            // Convert.ToHexString gives upper-case hex and the comparison is exact, so a
            // description's Sha256 must be upper case to match.
            verified = File.Exists(path) && Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) == description.Sha256;
            _verified[description.Source] = verified;
            if (!verified)
            {
                // A mismatch is logged and announced once per source, because the cached false
                // result skips this block afterwards.
                _log("MEDIA_DESCRIPTION_ASSET_MISMATCH source=" + description.Source);
                _speech.Speak(Loc.Get("MissingMediaCaption"));
            }
        }
        return verified;
    }

    private void DiscardPending(Session session)
    {
        // Rebuilds the queue without this session's entries, keeping the order of the rest.
        var items = _pending.Where(p => p.Session != session).ToArray();
        _pending.Clear();
        foreach (var item in items) _pending.Enqueue(item);
    }

    /// <summary>
    /// Unsubscribes every video listener and removes every session, then clears the caches and
    /// counters so the next play starts from scratch.
    /// </summary>
    internal void Reset()
    {
        foreach (var subscription in _subscriptions.Values)
            if (subscription.Player) subscription.Player.Events.RemoveListener(subscription.Action);
        _subscriptions.Clear();
        foreach (int key in _sessions.Keys.ToArray()) Remove(key);
        _pending.Clear();
        _verified.Clear();
        _hasSpeech = false;
        _loadingRoot = 0;
        _videoSessions = 0;
    }

    private void Trace(string message)
    {
        // Diagnostic tracing stops after 240 messages.
        if (_diagnostics && _traceCount++ < 240) _log(message);
    }

    private void Guard(Action action)
    {
        // After the first exception, guarded work no longer runs.
        if (_failed) return;
        try { action(); }
        catch (Exception exception)
        {
            // The flag is set before Reset, and the user hears that descriptions were disabled.
            _failed = true;
            Reset();
            _log("MEDIA_DESCRIPTION_DISABLED " + exception);
            _speech.Speak(Loc.Get("MediaDescriptionFailed"));
        }
    }

    private sealed record VideoSubscription(
        BaseView View,
        MediaPlayer Player,
        UnityEngine.Events.UnityAction<MediaPlayer, MediaPlayerEvent.EventType, ErrorCode> Action);

    /// <summary>
    /// Holds the state for one tracked timeline or video: the objects created for its
    /// notifications, its cue progress and its playback state.
    /// </summary>
    private sealed class Session(Component owner, MediaDescription description)
    {
        internal readonly Component Owner = owner;
        internal readonly MediaDescription Description = description;
        internal PlayableDirector? Director;
        internal Transform? Root;
        internal nint Asset;
        internal PlayableGraph Graph;
        internal PlayableHandle Notification;
        internal PlayableOutputHandle Output;
        internal GameObject? ReceiverObject;
        internal MediaPlayer? Player;
        internal nint Control;
        internal Camera[] Cameras = [];
        /// <summary>
        /// Per-session record of which cues have been read or suppressed, updated by CanRead,
        /// TryRead, Rewind and Suppress.
        /// </summary>
        internal readonly MediaCueProgress Progress = new();
        internal readonly List<UnityEngine.Object> Payloads = [];
        internal readonly List<UnityEngine.Events.UnityAction> Actions = [];
        internal bool FrameReady, Stalled, Seeking;
        /// <summary>
        /// Last time cues were queued at; an earlier current time means playback jumped back and
        /// cue progress is rewound.
        /// </summary>
        internal double SeekFrom, LastEventTime;
        /// <summary>
        /// Director time while the director exists, otherwise the player's current time, and NaN
        /// when neither is available.
        /// </summary>
        internal double Time => Director ? Director.time : Player?.Control?.GetCurrentTime() ?? double.NaN;
    }
}
