/*
 * Speaks captions for artwork shown on speech-bubble timelines. When a matching director plays,
 * OnPlayed adds a notification playable and a signal receiver to its graph, with one signal per
 * cue start. Each signal pushes its cue onto a shared pending queue, and CompletePendingRead later
 * drains that queue, rechecking visibility and blocking overlays before it speaks. Sessions are
 * keyed by director instance id and torn down on stop, on a stale replay, on Reset, or after an
 * exception caught by Guard, which disables the handler for good. Shortcut keys repeat or stop the
 * caption, and changes in focus or modals clear and rebuild the queue.
 */
using System.Security.Cryptography;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.BubbleArtwork;

internal sealed class BubbleArtworkHandler
{
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    /// <summary>
    /// One session per director, keyed by GetInstanceID; Current also checks this map, so a session
    /// that has been replaced stops counting as live.
    /// </summary>
    private readonly Dictionary<int, Session> _sessions = [];
    /// <summary>
    /// Hash results per relative path, failures included, so a mismatch is logged and announced
    /// once per path until Reset clears the cache.
    /// </summary>
    private readonly Dictionary<string, bool> _verified = [];
    /// <summary>
    /// Last cue that was read; repeat prefers it, and Remove clears it along with its session.
    /// </summary>
    private (Session, BubbleCue)? _current;
    /// <summary>
    /// Filled by signal callbacks, by cues already in progress at registration and by focus regain;
    /// emptied by CompletePendingRead, stop, repeat and focus changes.
    /// </summary>
    private readonly Queue<(Session, BubbleCue)> _pending = [];
    /// <summary>
    /// Once set by Guard it is never cleared here, so every later Guard call does nothing and
    /// OnShortcut returns false.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// Whether speech may still be playing; it gates the stop shortcut and the stop on focus loss.
    /// </summary>
    private bool _hasSpeech;
    /// <summary>
    /// Counts trace calls so that at most 160 diagnostic lines are logged.
    /// </summary>
    private int _traceCount;

    internal BubbleArtworkHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    internal void OnPlayed(PlayableDirector director)
    {
        Guard(() =>
        {
            // Ignores directors that are disabled, not playing, or lack an asset, a parent or a
            // valid graph; the parent is the root that cue paths are resolved from.
            if (director == null || !director.enabled || director.state != PlayState.Playing ||
                director.playableAsset == null || director.transform.parent == null ||
                !director.playableGraph.IsValid())
                return;
            int id = director.GetInstanceID();
            if (_sessions.TryGetValue(id, out Session? current))
            {
                // A replay on a still-live session only resyncs the notification playable, so the
                // same cues are not registered twice.
                if (Current(current))
                {
                    // StoryPictureClick retimes the director after release; mirrored SignalReceiver does not follow that seek.
                    current.Notification.SetTime(director.time);
                    current.Notification.SetSpeed(director.playableGraph.GetRootPlayable(0).GetHandle().GetSpeed());
                    return;
                }
                // The director now has another asset or graph, so the old session is torn down and
                // a new one is built below.
                Remove(id);
            }
            Transform root = director.transform.parent;
            // Cues match on both the timeline asset name and the parent object name.
            BubbleCue[] cues = [.. BubbleArtworkText.Cues.Where(c => c.Timeline == director.playableAsset.name && c.Root == root.name)];
            // Only the first cue's source file is hashed; no cues, or a mismatch, leaves this
            // director without a session.
            if (cues.Length == 0 || !Verify(cues[0].Source, cues[0].Sha256))
                return;
            Session session = new(director, root, cues);
            // Stored before the graph objects are built, so if a later step throws, Guard's Reset
            // finds the session and Remove destroys whatever was already created.
            _sessions[id] = session;
            session.ReceiverObject = new GameObject("BelbeMex.BubbleNotifications") { hideFlags = HideFlags.HideAndDontSave };
            session.ReceiverObject.transform.SetParent(director.transform, false);
            SignalReceiver receiver = session.ReceiverObject.AddComponent<SignalReceiver>();
            PlayableGraph graph = session.Graph;
            Playable timeSource = graph.GetRootPlayable(0);
            // Root playable 0 drives the notification playable's time, and the director's duration
            // and extrapolation mode are copied onto it.
            ScriptPlayable<TimeNotificationBehaviour> timeNotification = TimeNotificationBehaviour.Create(graph, director.duration, director.extrapolationMode);
            timeNotification.GetBehaviour().timeSource = timeSource;
            session.Notification = timeNotification.GetHandle();
            session.Notification.SetTime(director.time);
            session.Notification.SetSpeed(timeSource.GetHandle().GetSpeed());
            // A separate script output sends notifications only to this receiver and leaves the
            // director's own outputs untouched.
            session.Output = ScriptPlayableOutput.Create(graph, "BelbeMex.BubbleNotifications").GetHandle();
            session.Output.SetSourcePlayable(session.Notification, 0);
            session.Output.AddNotificationReceiver(receiver.Cast<INotificationReceiver>());
            foreach (BubbleCue cue in cues)
            {
                SignalAsset marker = ScriptableObject.CreateInstance<SignalAsset>();
                SignalEmitter emitter = ScriptableObject.CreateInstance<SignalEmitter>();
                emitter.asset = marker;
                UnityEvent evt = new();
                // Each callback runs through Guard, so an exception in Queue disables the handler
                // instead of reaching Unity.
                UnityAction action = DelegateSupport.ConvertDelegate<UnityAction>(new Action(() => Guard(() => Queue(session, cue))))
                    ?? throw new InvalidOperationException("Missing native notification delegate");
                evt.AddListener(action);
                // Keeps a managed reference to every converted delegate for as long as the session
                // lives.
                session.Actions.Add(action);
                receiver.AddReaction(marker, evt);
                // Markers and emitters are kept so that Remove can destroy them.
                session.Payloads.Add(marker);
                session.Payloads.Add(emitter);
                timeNotification.GetBehaviour().AddNotification(cue.Start, emitter.Cast<INotification>(), NotificationFlags.None);
            }
            session.Notification.Play();
            // Cues whose window [Start, End) already holds the director time are queued directly.
            // For example, at time 3.0 the cues 2.5–4.0 and 3.0–5.0 are queued, but 1.0–3.0 is
            // not.
            foreach (BubbleCue cue in cues.Where(c => c.Start <= director.time && director.time < c.End))
                Queue(session, cue);
            Trace($"BUBBLE_ARTWORK_REGISTERED owner={id} cues={cues.Length}");
        });
    }

    /// <summary>
    /// Stopping a director removes its session, so later signals from it find no current session.
    /// </summary>
    internal void OnStopped(PlayableDirector director) => Guard(() => { if (director != null) Remove(director.GetInstanceID()); });
    /// <summary>
    /// Duplicate entries may enter the pending queue; after the first one is read, the Spoken check
    /// at dequeue drops the rest.
    /// </summary>
    private void Queue(Session session, BubbleCue cue)
    {
        if (!Current(session) || session.Spoken.Contains(cue) || session.Suppressed.Contains(cue))
            return;
        _pending.Enqueue((session, cue));
    }

    internal void CompletePendingRead()
    {
        // Returns early so an empty queue costs nothing, not even a Guard call.
        if (_pending.Count == 0) return;
        Guard(() =>
        {
            while (_pending.TryDequeue(out (Session Session, BubbleCue Cue) item))
            {
                // Stop or an earlier entry in the same drain may have marked this cue after it was
                // queued.
                if (item.Session.Spoken.Contains(item.Cue) || item.Session.Suppressed.Contains(item.Cue)) continue;
                string text = Read(item.Session, item.Cue);
                // A cue that reads empty is not marked Spoken, so a later signal or a return of
                // focus can queue it again.
                if (text.Length == 0) continue;
                item.Session.Spoken.Add(item.Cue);
                _current = item;
                // Speak is called before the OR so it always runs, and the call does not
                // interrupt. A false result keeps an earlier true, so stop still works on earlier
                // speech.
                _hasSpeech = _speech.Speak(text, false) || _hasSpeech;
                Trace($"BUBBLE_ARTWORK_READ owner={item.Session.Director.GetInstanceID()} automatic=True length={text.Length}");
            }
        });
    }

    private string Read(Session session, BubbleCue cue)
    {
        // Decide on the game thread from the last completed director sample. Unity's partially evaluated preview time cannot identify this image.
        if (!Application.isFocused || Blocked() || !Current(session))
            return string.Empty;
        // Uses the director's own time, not the notification playable's, to decide whether the cue
        // is on screen.
        double time = session.Director.time;
        // The window is half-open: with Start 2.0 and End 5.0, time 5.0 returns empty.
        if (!double.IsFinite(time) || !(cue.Start <= time && time < cue.End) || !session.Root.gameObject.activeInHierarchy)
            return string.Empty;
        Transform? transform = session.Root.Find(cue.Path);
        SpriteRenderer? image = transform == null ? null : transform.GetComponent<SpriteRenderer>();
        if (image == null || !image.enabled || !image.gameObject.activeInHierarchy || image.color.a <= 0)
            return string.Empty;
        // Walks up to the scene root; an inactive object or a zero x or y scale on any ancestor
        // counts as hidden.
        for (Transform? t = image.transform; t != null; t = t.parent)
        {
            if (!t.gameObject.activeInHierarchy || t.localScale.x == 0 || t.localScale.y == 0)
                return string.Empty;
        }
        Sprite? sprite = image.sprite;
        if (sprite == null || sprite.texture == null)
            return string.Empty;
        Rect rect = sprite.rect;
        // Captions are looked up by sprite name, texture name, sprite rect (width and height
        // truncated to int), texture size and current language, so the same sprite on another
        // atlas region gets another caption.
        StoryAssetCaption? caption = BubbleArtworkText.Caption(sprite.name, sprite.texture.name, rect.x, rect.y,
            (int)rect.width, (int)rect.height, sprite.texture.width, sprite.texture.height, OMAdapter.Language.GetCurrentLanguage().ToString());
        // The caption's own media file is hash-checked too, with the result cached per path.
        if (caption == null || !Verify(caption.RelativePath, caption.Sha256))
            return string.Empty;
        return StoryText.Paragraphs(Loc.Get(caption.ResourceKey));
    }

    internal bool OnShortcut(bool repeat, bool stop)
    {
        // Returns false, leaving the key for other handlers, when disabled, when neither action is
        // asked for, when there is nothing to act on, or when the game is unfocused.
        if (_failed || !(repeat || stop) || (_sessions.Count == 0 && !_hasSpeech && _pending.Count == 0) || !Application.isFocused)
            return false;
        bool handled = false;
        Guard(() =>
        {
            if (Blocked()) return;
            // F7 stops and F6 repeats; a key reserved by the UI is left unhandled.
            if (UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.F6)) return;
            if (stop)
            {
                // Stop acts only if speech or pending reads exist. Otherwise it falls through, and
                // with repeat false it returns unhandled.
                if (_hasSpeech || _pending.Count > 0)
                {
                    foreach (Session session in _sessions.Values.Where(Current))
                    {
                        // Cues showing now are suppressed for the rest of the session, so neither
                        // signals nor regaining focus will speak them again.
                        foreach (BubbleCue cue in session.Cues.Where(c => c.Start <= session.Director.time && session.Director.time < c.End))
                            session.Suppressed.Add(cue);
                    }
                    _pending.Clear();
                    _speech.Stop();
                    _hasSpeech = false;
                    handled = true;
                    return;
                }
            }
            if (!repeat) return;
            (Session Session, BubbleCue Cue)? selected = _current;
            // Falls back when nothing was read yet or the last cue is no longer visible.
            if (selected == null || Read(selected.Value.Session, selected.Value.Cue).Length == 0)
            {
                // After the active image changes, keep repeat inside the appearance that then owns the player's attention.
                selected = _sessions.Values.Where(Current).SelectMany(s => s.Cues.Select(c => (Session: s, Cue: c)))
                    .Where(item => item.Cue.Start <= item.Session.Director.time && item.Session.Director.time < item.Cue.End)
                    .Select(item => ((Session Session, BubbleCue Cue)?)item).LastOrDefault();
            }
            if (selected == null) return;
            string text = Read(selected.Value.Session, selected.Value.Cue);
            if (text.Length == 0) return;
            // Clears the queue so automatic reads do not follow the repeated text.
            _pending.Clear();
            selected.Value.Session.Spoken.Add(selected.Value.Cue);
            _current = selected;
            // Interrupts current speech and assigns rather than ORs, because this call replaces
            // whatever was playing.
            _hasSpeech = _speech.Speak(text, true);
            handled = true;
            Trace($"BUBBLE_ARTWORK_READ owner={selected.Value.Session.Director.GetInstanceID()} automatic=False length={text.Length}");
        });
        return handled;
    }

    internal void OnFocusChanged(bool focused) => Guard(() =>
    {
        // Cleared in both directions: on focus loss nothing may speak, and on regain the queue is
        // rebuilt from what is visible now.
        _pending.Clear();
        if (!focused)
        {
            // A synchronous Tolk stop protects the focus/modal boundary during this managed callback.
            if (_hasSpeech) _speech.Stop();
            _hasSpeech = false;
            return;
        }
        // Queue skips spoken and suppressed cues, so only captions not yet read return.
        foreach (Session session in _sessions.Values.Where(Current))
        {
            foreach (BubbleCue cue in session.Cues.Where(c => c.Start <= session.Director.time && session.Director.time < c.End))
                Queue(session, cue);
        }
    });
    /// <summary>
    /// Closing a modal requeues visible cues just as regaining focus does.
    /// </summary>
    internal void OnModalClosed() => OnFocusChanged(true);

    /// <summary>
    /// A session is live only while its director and root exist and are active, its graph is valid
    /// and the same one, its asset pointer matches the one captured at creation, and the map still
    /// holds this exact session.
    /// </summary>
    private bool Current(Session session) => session.Director && session.Director.enabled && session.Root &&
        session.Graph.IsValid() && session.Director.gameObject.activeInHierarchy &&
        session.Director.playableAsset?.Pointer == session.Asset &&
        session.Director.playableGraph.Equals(session.Graph) && _sessions.GetValueOrDefault(session.Director.GetInstanceID()) == session;

    private static bool Blocked()
    {
        // Loading view, scene change, a missing scene manager or any listed plugin overlay blocks
        // reading.
        GameObject? loading = UiAccess.StaticValue("HotFix_Project.SceneLoadingScreenManager", "LoadingView")?.TryCast<GameObject>();
        if (loading && loading!.activeInHierarchy) return true;
        Il2CppSystem.Object? manager = UiAccess.StaticValue("HotFix_Project.SceneManager", "instance");
        // A missing IsChangeScene value throws, which Guard turns into disabling the handler.
        if (manager == null || (UiAccess.Value(manager, "IsChangeScene") ?? throw new InvalidOperationException("Missing scene transition state")).Unbox<bool>())
            return true;
        // Nested text prompts can coexist with the art resource viewer, so every popup owner sees that fact consistently.
        if (Plugin.Instance?.Popups?.IsActive is true) return true;
        // Save menus and their destructive confirmation prompts can overlay story content.
        if (Plugin.Instance?.Saves?.IsActive is true) return true;
        // A visible main/pause menu or eventing menu indirectly controls a scene, so background gameplay remains out of scope.
        if (Plugin.Instance?.Menu?.IsSystemActive is true ||
            Plugin.Instance?.Evidence?.IsActive is true) return true;
        if (Plugin.Instance?.Characters?.IsActive is true ||
            Plugin.Instance?.History?.IsActive is true ||
            Plugin.Instance?.Favorites?.IsActive is true ||
            Plugin.Instance?.Skins?.IsActive is true ||
            Plugin.Instance?.CollectionMenu?.IsActive is true ||
            Plugin.Instance?.Achievements?.IsActive is true ||
            Plugin.Instance?.Endings?.IsActive is true) return true;
        return false;
    }

    /// <summary>
    /// The path is relative to the game root, and a missing file counts as a mismatch.
    /// </summary>
    private bool Verify(string path, string expected)
    {
        if (_verified.TryGetValue(path, out bool cached)) return cached;
        string full = Path.Combine(BepInEx.Paths.GameRootPath, path);
        bool ok = false;
        if (File.Exists(full))
        {
            using FileStream stream = File.OpenRead(full);
            using SHA256 sha = SHA256.Create();
            // Convert.ToHexString gives upper-case hex and the comparison is case-sensitive, so
            // the expected hash must be upper-case.
            ok = Convert.ToHexString(sha.ComputeHash(stream)) == expected;
        }
        _verified[path] = ok;
        if (!ok)
        {
            _log("BUBBLE_ARTWORK_ASSET_MISMATCH asset=" + path);
            _speech.Speak(Loc.Get("MissingMediaCaption"), false);
        }
        return ok;
    }

    private void Remove(int id)
    {
        if (!_sessions.Remove(id, out Session? session)) return;
        // Graph objects are destroyed only while the graph is valid, and each handle is checked,
        // so a half-built session is removed without errors.
        if (session.Graph.IsValid())
        {
            if (session.Output.IsValid())
                session.Graph.DestroyOutputInternal(session.Output);
            if (session.Notification.IsValid())
                session.Graph.DestroyPlayableInternal(session.Notification);
        }
        if (session.ReceiverObject)
            UnityEngine.Object.Destroy(session.ReceiverObject);
        foreach (UnityEngine.Object item in session.Payloads)
        {
            if (item)
                UnityEngine.Object.Destroy(item);
        }
        // Pending entries of this session may remain; Read rejects them because Current no longer
        // matches.
        if (_current?.Item1 == session)
            _current = null;
        Trace($"BUBBLE_ARTWORK_REMOVED owner={id}");
    }

    internal void Reset()
    {
        _pending.Clear();
        _current = null;
        // Keys are copied first because Remove changes the dictionary during the loop.
        foreach (int id in _sessions.Keys.ToArray()) Remove(id);
        // The cache is cleared so files are checked again, and mismatches announced again, after a
        // reset.
        _verified.Clear();
        _hasSpeech = false;
    }
    /// <summary>
    /// Post-increment: the check runs on calls 0 through 159, so exactly 160 lines can be logged.
    /// </summary>
    private void Trace(string message) { if (_diagnostics && _traceCount++ < 160) _log(message); }
    private void Guard(Action action)
    {
        if (_failed) return;
        try { action(); }
        catch (Exception error)
        {
            // The flag is set before Reset, so Guard calls made while resetting do nothing.
            _failed = true;
            Reset();
            _log("BUBBLE_ARTWORK_DISABLED " + error);
            _speech.Speak(Loc.Get("BubbleArtworkFailed"), false);
        }
    }

    private sealed class Session
    {
        internal readonly PlayableDirector Director;
        internal readonly Transform Root;
        /// <summary>
        /// The asset pointer and graph are captured at creation so Current can tell when the
        /// director was given other content.
        /// </summary>
        internal readonly nint Asset;
        internal readonly PlayableGraph Graph;
        internal readonly BubbleCue[] Cues;
        internal GameObject? ReceiverObject;
        internal PlayableHandle Notification;
        internal PlayableOutputHandle Output;
        internal readonly HashSet<BubbleCue> Spoken = [];
        internal readonly HashSet<BubbleCue> Suppressed = [];
        internal readonly List<UnityEngine.Object> Payloads = [];
        internal readonly List<UnityAction> Actions = [];
        internal Session(PlayableDirector director, Transform root, BubbleCue[] cues)
        {
            Director = director;
            Root = root;
            Asset = director.playableAsset!.Pointer;
            Graph = director.playableGraph;
            Cues = cues;
        }
    }
}

internal static class BubbleArtworkPatches
{
    /// <summary>
    /// Patches the director's no-argument play and stop notification methods; a missing method
    /// throws, so Install fails at once.
    /// </summary>
    internal static void Install(HarmonyLib.Harmony harmony)
    {
        foreach ((string source, string target) in new[] { ("SendOnPlayableDirectorPlay", nameof(Played)), ("SendOnPlayableDirectorStop", nameof(Stopped)) })
        {
            System.Reflection.MethodInfo original = HarmonyLib.AccessTools.Method(typeof(PlayableDirector), source, Type.EmptyTypes) ?? throw new MissingMethodException(typeof(PlayableDirector).FullName, source);
            harmony.Patch(original, postfix: new HarmonyLib.HarmonyMethod(typeof(BubbleArtworkPatches), target));
        }
    }
    /// <summary>
    /// Play fans out to three handlers in fixed order, each skipped when null.
    /// </summary>
    private static void Played(PlayableDirector __instance) { Plugin.Instance?.RedBook?.OnPlayed(__instance); Plugin.Instance?.BubbleArtwork?.OnPlayed(__instance); Plugin.Instance?.StoryMedia?.OnPlayed(__instance); }
    /// <summary>
    /// Stop is sent only to the artwork and story media handlers.
    /// </summary>
    private static void Stopped(PlayableDirector __instance) { Plugin.Instance?.BubbleArtwork?.OnStopped(__instance); Plugin.Instance?.StoryMedia?.OnStopped(__instance); }
}
