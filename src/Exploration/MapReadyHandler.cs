/*
 * Tracks when the player becomes free to act on the map and plays a cue once for each new stretch
 * of readiness. View callbacks and game events only set a pending flag or block the state.
 * CompletePendingRead later does the actual check through Available and passes the result to
 * MapReadyState, which decides whether this readiness is new. On a new one it invokes Activated
 * and plays the sound. Event listeners are added once, when EventManager exists, and Reset removes
 * them. Any exception inside Guard sets _failed, resets the handler and turns it off for good.
 */
using BasicFunction;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using BelbeMex.CursorAudio;
using BelbeMex.SystemUi;

namespace BelbeMex.Exploration;

internal sealed class MapReadyHandler
{
    /// <summary>
    /// Events after which readiness has to be checked again; each of them only marks a read as
    /// pending.
    /// </summary>
    private static readonly string[] Changed =
    [
        "SceneChange", "SceneLoadFinished", "ResumeGame", "HideUIDialog", "立绘结束", "HideMiniGame",
        "BagHide", "MysteryHide", "ProofDetialClose", "HideTemporaryUI", "HideUseItemPanel",
        "LoadOrSavePanelClose", "HideGetExhibitPop", "HideStaffList", "CloseHintContent",
        "HideCaseEnding", "IdentifyCriminalPageHide", "HideUIGroupTestimony",
        "HistoricalFactLogPageClose", "ItemLogPageClose"
    ];

    /// <summary>
    /// Events that end readiness: they re-arm the state, so the next ready reading counts as new,
    /// and they stop the sound.
    /// </summary>
    private static readonly string[] Blocked =
    [
        "PauseGame", "SceneLoadStart", "ShowUIDialog", "立绘开始", "ShowMiniGame", "BagShow",
        "MysteryShow", "ProofDetialOpen", "ShowTemporaryUI", "ShowUseItemPanel", "LoadOrSavePanelOpen",
        "ShowGetExhibitPop", "ShowStaffList", "OpenHintContent", "ShowCaseEnding",
        "IdentifyCriminalPageShow", "ShowUIGroupTestimony", "HistoricalFactLogPageShow",
        "ItemLogPageShow", "BackToMainScene", "Logout"
    ];

    private readonly MapReadyState _state = new();
    private readonly CursorSound _sound;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private BaseView? _scene;
    private EventManager? _events;
    /// <summary>
    /// The converted delegates are kept so that Reset can pass these same instances to
    /// RemoveListener.
    /// </summary>
    private Il2CppSystem.Action<EventParam>? _changed, _blocked, _playerChanged;
    /// <summary>
    /// _pending puts the check off until CompletePendingRead runs; _failed turns every guarded path
    /// off after an error.
    /// </summary>
    private bool _pending, _failed;
    /// <summary>
    /// Caps the diagnostic MAP_READY lines at 64.
    /// </summary>
    private int _traces;

    internal Action? Activated { get; set; }

    internal MapReadyHandler(Action<string> log, bool diagnostics)
    {
        _log = log;
        _diagnostics = diagnostics;
        _sound = new(log, diagnostics, "MapReady", "range", 0x59415A4D, 44_100, "MAP_READY");
    }

    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        // Only a SceneController view is kept as the scene, but any enabled view retries Observe,
        // since EventManager may only exist by now.
        if (view.Script() == "SceneController") _scene = view;
        Observe();
        _pending = true;
    });

    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        // Views are matched by native pointer, and losing the scene view counts as a block.
        if (_scene?.Pointer == view.Pointer)
        {
            _scene = null;
            Block();
        }
        _pending = true;
    });

    internal void OnStarted(BaseView view) => Guard(() =>
    {
        Observe();
        _pending = true;
    });

    private void Observe()
    {
        // Subscribes only once, and only once EventManager.Ins exists; until then each enable or
        // start call tries again.
        if (_events != null || EventManager.Ins is not { } manager) return;
        _events = manager;
        _changed = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>((Action<EventParam>)(_ =>
            Guard(() => _pending = true)));
        _blocked = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>((Action<EventParam>)(_ =>
            Guard(Block)));
        _playerChanged = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>((Action<EventParam>)(_ =>
            Guard(() =>
            {
                // A change into ps_interaction blocks; any other player state change only asks for
                // a new check.
                if (PlayerMain.Ins is { } player && player && player.InState("ps_interaction")) Block();
                else _pending = true;
            })));
        manager.AddListener("PlayChangeState", _playerChanged);
        foreach (var name in Changed) manager.AddListener(name, _changed);
        foreach (var name in Blocked) manager.AddListener(name, _blocked);
    }

    private void Block()
    {
        _state.Block();
        _pending = true;
        _sound.Stop();
    }

    /// <summary>
    /// The identity parts are filled in as the checks pass: scene, owner and model come before the
    /// player checks. A not-ready result can therefore still carry them, and MapReadyState re-arms
    /// when they differ.
    /// </summary>
    private bool Available(out int scene, out nint owner, out nint model, out nint actor)
    {
        scene = 0; owner = model = actor = nint.Zero;
        var activeScene = SceneManager.GetActiveScene();
        if (!_scene.Active() || _scene!.viewModel == null ||!activeScene.IsValid() || !activeScene.isLoaded
            || _scene.gameObject.scene.handle != activeScene.handle) return false;
        scene = activeScene.handle;
        owner = _scene.Pointer;
        model = _scene.viewModel.Pointer;
        if (PlayerMain.Ins is not { } player || !player || !player.isActiveAndEnabled || player.Basic == null
            || !player.InState("ps_normal")) return false;
        actor = player.Pointer;
        // Not ready while the player has the LevelScenario expand state, while input is inactive,
        // or while WorldAccess reports a block reason.
        if (player.Basic.HasExpandState(Player.PlayerBasic.ExpandState.LevelScenario)) return false;
        if (VirtualControllerManager.Ins is not { InputActivated: true } || WorldAccess.BlockReason() != null) return false;
        // A missing singleton only means not ready, but a missing field on one throws and so
        // disables the handler through Guard.
        var sceneManager = UiAccess.StaticValue("HotFix_Project.SceneManager", "instance");
        var flow = UiAccess.StaticValue("HotFix_Project.VStateMachine.SceneVStateMachinableManager", "Ins");
        return sceneManager != null && flow != null
            && !(UiAccess.Value(sceneManager, "IsChangeScene")
                ?? throw new InvalidOperationException("Missing map scene transition state")).Unbox<bool>()
            && (UiAccess.Value(flow, "<LoadFinished>k__BackingField")
                ?? throw new InvalidOperationException("Missing map flow readiness")).Unbox<bool>();
    }

    internal void CompletePendingRead()
    {
        // Does nothing until something marks a read pending; while unfocused, the pending flag
        // stays set.
        if (!_pending || _failed || !Application.isFocused) return;
        Guard(() =>
        {
            // Cleared before the check, so each request gives exactly one read, even when the
            // check throws.
            _pending = false;
            var current = Available(out var scene, out var owner, out var model, out var actor);
            // After Block, the first ready reading returns true; a second ready reading with the
            // same scene, owner, model and player returns false, so the cue does not repeat.
            if (!_state.Observe(scene, owner, model, actor, current))
            {
                if (!current) _sound.Stop();
                return;
            }
            if (_diagnostics && _traces++ < 64) _log($"MAP_READY scene={scene} owner={owner} model={model} player={actor}");
            Activated?.Invoke();
            _sound.Play();
        });
    }

    internal void OnFocusChanged(bool focused)
    {
        // Losing focus drops pending reads and silences the cue; regaining it asks for a fresh
        // check unless the handler has failed.
        if (!focused) { _pending = false; _sound.Stop(); }
        else if (!_failed) _pending = true;
    }

    /// <summary>
    /// Silences the cue without re-arming, so a later ready reading with the same identity stays
    /// quiet.
    /// </summary>
    internal void Stop()
    {
        _pending = false;
        _sound.Stop();
    }

    /// <summary>
    /// Removes the listeners with the stored delegate instances; a later view callback can
    /// subscribe again through Observe.
    /// </summary>
    internal void Reset()
    {
        if (_events != null)
        {
            if (_playerChanged != null) _events.RemoveListener("PlayChangeState", _playerChanged);
            if (_changed != null) foreach (var name in Changed) _events.RemoveListener(name, _changed);
            if (_blocked != null) foreach (var name in Blocked) _events.RemoveListener(name, _blocked);
        }
        _events = null;
        _changed = _blocked = _playerChanged = null;
        _scene = null;
        _pending = false;
        _state.Reset();
        _sound.Dispose();
    }

    /// <summary>
    /// Once _failed is set, every guarded callback is skipped; the first error resets the handler
    /// and logs it.
    /// </summary>
    private void Guard(Action action)
    {
        if (_failed) return;
        try { action(); }
        catch (Exception error) { _failed = true; Reset(); _log("MAP_READY_DISABLED_AFTER_ERROR " + error); }
    }
}
