using RenderHeads.Media.AVProVideo;
using UnityEngine;

namespace BelbeMex.StoryMedia;

internal sealed partial class StoryMediaHandler
{
    /// <summary>
    /// A timeline session is current while its director still plays the same asset on the same
    /// graph; a video session while its owner is shown and its player keeps the same control. Either
    /// must still be the session stored under its key.
    /// </summary>
    private bool Current(Session session) => session.Director
        ? session.Director.enabled && session.Root && session.Graph.IsValid() && session.Director.gameObject.activeInHierarchy &&
            session.Director.playableAsset?.Pointer == session.Asset && session.Director.playableGraph.Equals(session.Graph) &&
            _sessions.GetValueOrDefault(session.Director.GetInstanceID()) == session
        : session.Player && session.Owner && session.Owner.gameObject.activeInHierarchy &&
            (session.Player.Control?.Pointer ?? 0) == session.Control && _sessions.GetValueOrDefault(session.Player.GetInstanceID()) == session;

    /// <summary>
    /// Removes the session stored under a director's or a player's instance id, with its queued
    /// cues and everything built for it on the graph.
    /// </summary>
    private void Remove(int key)
    {
        if (!_sessions.Remove(key, out var session)) return;
        DiscardPending(session);
        if (session.Player is not null) _videoSessions--;
        // Graph-owned handles are destroyed only while the graph is valid.
        if (session.Graph.IsValid())
        {
            if (session.Output.IsValid()) session.Graph.DestroyOutputInternal(session.Output);
            if (session.Notification.IsValid()) session.Graph.DestroyPlayableInternal(session.Notification);
        }
        if (session.ReceiverObject) UnityEngine.Object.Destroy(session.ReceiverObject);
        foreach (var item in session.Payloads)
            if (item) UnityEngine.Object.Destroy(item);
        session.Payloads.Clear();
        session.Actions.Clear();
        Trace($"MEDIA_SESSION_REMOVED owner={key}");
    }

    /// <summary>
    /// Follows a video player: once it has opened a video described for the owner's scene (by the
    /// file name of the description's source) a session starts; the first frame makes it
    /// readable, stalls and seeks hold it, a backward seek rewinds its cues, and the end, closing
    /// or an error removes it.
    /// </summary>
    private void VideoEvent(Component owner, MediaPlayer player, MediaPlayerEvent.EventType kind)
    {
        if (!owner || !player) return;
        int key = player.GetInstanceID();
        _sessions.TryGetValue(key, out var session);
        switch (kind)
        {
            case MediaPlayerEvent.EventType.MetaDataReady:
            case MediaPlayerEvent.EventType.ReadyToPlay:
            case MediaPlayerEvent.EventType.Started:
                if (session is not null && Current(session) && session.Owner.Pointer == owner.Pointer)
                {
                    if (kind == MediaPlayerEvent.EventType.Started) QueueCurrent(session);
                    return;
                }
                if (session is not null) Remove(key);
                string video = Path.GetFileName(player.m_VideoPath ?? string.Empty);
                var description = _descriptions.FirstOrDefault(d => d.Timeline.Length == 0 && video.Length > 0 &&
                    d.Scene == owner.gameObject.scene.name && Path.GetFileName(d.Source) == video);
                if (description is null || !Verify(description)) return;
                session = new Session(owner, description) { Player = player, Control = player.Control?.Pointer ?? 0 };
                _sessions[key] = session;
                _videoSessions++;
                Trace($"MEDIA_VIDEO_REGISTERED owner={owner.GetInstanceID()} player={key} cues={description.Cues.Length}");
                return;
        }
        if (session is null || !Current(session)) return;
        switch (kind)
        {
            case MediaPlayerEvent.EventType.FirstFrameReady:
                session.FrameReady = true;
                break;
            case MediaPlayerEvent.EventType.Stalled:
                session.Stalled = true;
                return;
            case MediaPlayerEvent.EventType.Unstalled:
                session.Stalled = false;
                break;
            case MediaPlayerEvent.EventType.StartedSeeking:
                session.Seeking = true;
                session.SeekFrom = session.Time;
                return;
            case MediaPlayerEvent.EventType.FinishedSeeking:
                session.Seeking = false;
                if (session.Time < session.SeekFrom) session.Progress.Rewind(session.Description.Cues, session.Time);
                break;
            case MediaPlayerEvent.EventType.FinishedPlaying:
            case MediaPlayerEvent.EventType.Closing:
            case MediaPlayerEvent.EventType.Error:
                Remove(key);
                return;
            default:
                return;
        }
        QueueCurrent(session);
    }
}
