/*
 * Speaks the terrain type under the player while exploring. CRISceneSpine views are registered by
 * pointer. Read picks the view whose skeletonAnimation object is the player's main spine, reads
 * its CRILandType and turns it into localized text through ExplorationText.TerrainKey. Poll reads
 * automatically at most every 300 ms and speaks only when the scene and terrain pair changes.
 * Current returns the text on demand and clears the stop flag. An exception turns the handler off
 * for good and speaks TerrainUnavailable.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.SystemUi;

namespace BelbeMex.Exploration;

internal sealed class TerrainHandler
{
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    /// <summary>
    /// Registered views keyed by native pointer; when the same view is enabled again, its entry is
    /// replaced.
    /// </summary>
    private readonly Dictionary<nint, BaseView> _views = [];
    /// <summary>
    /// Cached view that owned the player spine; it is dropped whenever the set of views changes, so
    /// the next read searches again.
    /// </summary>
    private BaseView? _source;
    /// <summary>
    /// Last "sceneHandle:terrainType" seen; when it is empty, the next automatic read speaks.
    /// </summary>
    private string _snapshot = string.Empty;
    private long _nextRead;
    private int _traceCount;
    private bool _failed;
    /// <summary>
    /// Set by Stop: automatic reads keep the snapshot up to date but stay silent until Current is
    /// called.
    /// </summary>
    private bool _stopped;

    internal TerrainHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    internal void OnEnabled(BaseView view)
    {
        if (view.Script() != "CRISceneSpine") return;
        _views[view.Pointer] = view;
        _source = null;
    }

    internal void OnDisabled(BaseView view)
    {
        if (!_views.Remove(view.Pointer)) return;
        if (_source?.Pointer == view.Pointer) _source = null;
    }

    internal void Poll()
    {
        var now = Environment.TickCount64;
        if (now < _nextRead) return;
        // Example: a poll at 1000 reads and sets 1300; a poll at 1100 returns early, and one at
        // 1300 reads.
        _nextRead = now + 300;
        Read(true);
    }

    internal string Current()
    {
        _stopped = false;
        return Read(false);
    }

    private string Read(bool automatic)
    {
        if (_failed || !Application.isFocused) return string.Empty;
        try
        {
            if (PlayerMain.Ins is not { } player || !player || !player.isActiveAndEnabled
                || player.Basic?.m_mainSpine is not { activeInHierarchy: true } spine)
            {
                // With the snapshot cleared, the first automatic read after the player comes back
                // speaks again.
                _snapshot = string.Empty;
                if (!automatic) Trace("player_inactive");
                return string.Empty;
            }
            var scene = UiAccess.StaticValue("HotFix_Project.SceneManager", "instance");
            if (scene == null || (UiAccess.Value(scene, "IsChangeScene")
                ?? throw new InvalidOperationException("Missing terrain scene boundary")).Unbox<bool>())
            {
                if (!automatic) Trace("scene_changing");
                return string.Empty;
            }
            // Keeps the cached source only while it still owns the spine; otherwise takes the
            // first registered view that does.
            if (!Owns(_source)) _source = _views.Values.FirstOrDefault(Owns);
            if (_source == null) { if (!automatic) Trace($"player_source_missing registered={_views.Count}"); return string.Empty; }
            var terrain = (UiAccess.Value(_source, "CRILandType")
                ?? throw new InvalidOperationException("Missing current player terrain type")).Unbox<CRILandType>();
            if (!automatic) Trace($"type={(int)terrain} source={_source.GetInstanceID()}");
            var key = ExplorationText.TerrainKey((int)terrain);
            // A terrain type with no key clears the snapshot, so the next type that has a key is
            // spoken.
            if (key == null) { _snapshot = string.Empty; return string.Empty; }
            var text = Loc.Get(key);
            // Example: "12:3"; the same terrain in a scene with another handle gives a new
            // snapshot and is spoken.
            var snapshot = $"{UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle}:{(int)terrain}";
            // Only automatic reads speak; Current still updates the snapshot, so the next poll
            // does not repeat the text.
            if (snapshot != _snapshot && automatic && !_stopped)
            {
                _speech.Speak(text);
                _log($"TERRAIN_CHANGED type={(int)terrain} scene={UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle}");
            }
            _snapshot = snapshot;
            return text;

            bool Owns(BaseView? view)
            {
                if (!view.Active()) return false;
                var value = UiAccess.Value(view!, "skeletonAnimation")?.TryCast<UnityEngine.Component>();
                return value != null && value!.gameObject.Pointer == spine.Pointer;
            }
        }
        catch (Exception error)
        {
            _failed = true;
            Reset();
            _log("TERRAIN_DISABLED_AFTER_ERROR " + error);
            _speech.Speak(Loc.Get("TerrainUnavailable"));
            return string.Empty;
        }
    }

    private void Trace(string state)
    {
        if (_diagnostics && _traceCount++ < 8) _log("TERRAIN_CURRENT " + state);
    }

    internal void Stop() => _stopped = true;

    internal void OnFocusChanged(bool focused)
    {
        // Clearing the snapshot makes the first automatic read after refocus speak the current
        // terrain.
        if (!focused) _snapshot = string.Empty;
    }

    /// <summary>
    /// Leaves _failed and _stopped as they are, so a handler that has failed stays off.
    /// </summary>
    internal void Reset()
    {
        _views.Clear();
        _source = null;
        _snapshot = string.Empty;
    }
}
