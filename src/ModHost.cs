/*
 * Routes Unity's per-frame callbacks on one MonoBehaviour to the plugin's feature handlers, each
 * reached through Plugin.Instance with null-conditional calls so any handler that is null is
 * skipped. Update takes a key snapshot and sends mapped actions through a fixed priority chain, in
 * which a handler returning true ends the frame. LateUpdate then lets handlers complete reads
 * queued earlier, and OnApplicationFocus passes focus changes to the same handlers. Start
 * publishes the focus method through ModRuntime, and OnApplicationQuit hands shutdown to the
 * plugin.
 */
using System.Runtime.CompilerServices;
using BepInEx.Unity.IL2CPP.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.ModInterface;
using BelbeMex.SystemUi;

namespace BelbeMex;

/// <summary>
/// The nint pointer constructor is the form Il2CppInterop needs to wrap the native object when a
/// managed type is injected into the IL2CPP runtime.
/// </summary>
public sealed class ModHost(nint pointer) : MonoBehaviour(pointer)
{
    /// <summary>
    /// Caps exploration key tracing. The post-increment means traces are written while the count is
    /// 0 through 63, so at most 64 are written for the life of this component.
    /// </summary>
    private int _explorationKeyTraceCount;
    private void Start()
    {
        // The focus method is published before the plugin initializes, so it is already in place
        // while InitializeOnUnityThread runs.
        ModRuntime.FocusBoundary = OnApplicationFocus;
        Plugin.Instance?.InitializeOnUnityThread();
    }
    /// <summary>
    /// Unity can call OnGUI several times per frame, once per GUI event, so Draw runs once for each
    /// event.
    /// </summary>
    private void OnGUI() => Plugin.Instance?.Panel?.Draw();
    private void Update()
    {
        // An unfocused window ignores all input, speech observation included.
        if (!Application.isFocused) return;
        // Speech observes input before the panel gets its turn, so it sees every focused frame,
        // including frames the panel consumes.
        Plugin.Instance?.Speech?.ObserveInput();
        var panel = Plugin.Instance?.Panel;
        // The panel has first claim on input. When it returns true, nothing else runs this frame,
        // not even the key snapshot.
        if (panel?.ProcessInput() == true) return;
        var keys = ModRuntime.Keys;
        if (keys == null) return;
        // The snapshot is taken once, before any of the Pressed, Released, Physical or
        // CurrentAction reads below.
        keys.Snapshot();
        var pause = Plugin.Instance?.Pause;
        // Help and guide both open the panel, differing only in the flag passed to Open. They are
        // suppressed while the game reserves the key that opened them.
        if (keys.Pressed("help") && !UiAccess.KeyReserved(KeyCode.F1)) { panel?.Open(false); return; }
        if (keys.Pressed("guide") && !UiAccess.KeyReserved(KeyCode.F1)) { panel?.Open(true); return; }
        if (keys.Pressed("speech"))
        {
            // The physical key bound to the speech action is checked against the game's native
            // reservation. If it has no value, nothing toggles, but the frame still ends, so the
            // speech action never reaches later handlers.
            var key = keys.Physical("speech");
            if (key.HasValue && !UiAccess.NativeKeyReserved(key.Value)) panel?.ToggleSpeech();
            return;
        }
        // While paused, nothing below runs. When CompleteResume returns true, the focus-gained
        // fan-out is replayed.
        if (pause?.IsPaused == true) { if (pause.CompleteResume()) OnApplicationFocus(true); return; }
        if (keys.Pressed("automatic")) { Plugin.Instance?.NativeHints?.ToggleAutomatic(); return; }
        if (keys.Pressed("voiced")) { Plugin.Instance?.VoicedSubtitles?.Cycle(); return; }
        // Dialogue capture answers only when debug mode is on.
        if (ModRuntime.DebugEnabled && keys.Pressed("capture")) { Plugin.Instance?.Story?.CaptureDialogue(); return; }
        // Press and release edges are both forwarded, with the key that each binding stands for.
        // Pressing skipConfirm sends (Return, true, false), and its later release sends (Return,
        // false, true). These calls do not return, so the rest of the frame still runs.
        bool skipConfirm = keys.Pressed("skipConfirm"), skipConfirmRelease = keys.Released("skipConfirm");
        if (skipConfirm || skipConfirmRelease) Plugin.Instance?.Unlocking?.OnSkipConfirmEdge(KeyCode.Return, skipConfirm, skipConfirmRelease);
        bool skipKeypad = keys.Pressed("skipKeypad"), skipKeypadRelease = keys.Released("skipKeypad");
        if (skipKeypad || skipKeypadRelease) Plugin.Instance?.Unlocking?.OnSkipConfirmEdge(KeyCode.KeypadEnter, skipKeypad, skipKeypadRelease);
        // All chain flags are read once here. Each handler below receives only the subset it
        // reacts to.
        bool repeat = keys.Pressed("repeat"), overview = keys.Pressed("overview"), dialogue = keys.Pressed("dialogue"), stop = keys.Pressed("stop"),
            action = keys.Pressed("action"), historyPrevious = keys.Pressed("historyPrevious"), historyNext = keys.Pressed("historyNext"),
            coordinates = keys.Pressed("coordinates"), targetPrevious = keys.Pressed("targetPrevious"), targetNext = keys.Pressed("targetNext"),
            targetRepeat = keys.Pressed("targetRepeat"), health = keys.Pressed("health");
        // CurrentAction picks the step: speechPrevious10 moves -10 and any other match moves -1.
        // Semicolon is the key whose game reservation blocks the review.
        if (keys.Pressed("speechPrevious") || keys.Pressed("speechPrevious10")) { ReviewSpeechBuffer(KeyCode.Semicolon, keys.CurrentAction == "speechPrevious10" ? -10 : -1); return; }
        if (keys.Pressed("speechNext") || keys.Pressed("speechNext10")) { ReviewSpeechBuffer(KeyCode.Quote, keys.CurrentAction == "speechNext10" ? 10 : 1); return; }
        // Category keys go to Exploration with true as the second argument, unlike the chain call
        // further down, which passes false.
        if (keys.Pressed("categoryPrevious") || keys.Pressed("categoryNext")) { Plugin.Instance?.Exploration?.OnShortcut(keys.CurrentAction == "categoryPrevious" ? KeyCode.LeftBracket : KeyCode.RightBracket, true); return; }
        if (keys.Pressed("browse") || keys.Pressed("browseReverse")) { Plugin.Instance?.Settings?.OnBrowse(keys.CurrentAction == "browseReverse"); return; }
        // The rest of the method runs only on frames where at least one of these twelve actions
        // was pressed.
        if (!(repeat || overview || dialogue || stop || action || historyPrevious || historyNext || coordinates || targetPrevious || targetNext || targetRepeat || health)) return;
        if (coordinates || targetPrevious || targetNext || targetRepeat)
            if (_explorationKeyTraceCount++ < 64)
                Plugin.Instance?.TraceExplorationKeyEdge($"mapped={keys.CurrentAction}");
        // Cursor and MapReady stop on every stop press. Every other stop call below is skipped
        // while the game reserves F7.
        if (stop) { Plugin.Instance?.Cursor?.Stop(); Plugin.Instance?.MapReady?.Stop(); }
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) Plugin.Instance?.NativeHints?.Stop();
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) Plugin.Instance?.BookSorting?.StopCompletionSound();
        // Dialogue and health return before the later stop calls. If stop and dialogue are pressed
        // in the same frame, only Cursor, MapReady, NativeHints and BookSorting stop before the
        // dialogue repeats.
        if (dialogue) { Plugin.Instance?.Story?.RepeatDialogue(); return; }
        if (health) { Plugin.Instance?.Health?.OnShortcut(); return; }
        // These stops reach every listed feature before the shortcut chain starts, whichever
        // handler later claims the key.
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) Plugin.Instance?.Speech?.StopExplicit();
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) Plugin.Instance?.HiddenEntries?.Stop();
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) Plugin.Instance?.Health?.Stop();
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) Plugin.Instance?.RedBook?.Stop();
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) Plugin.Instance?.Running?.Stop();
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) Plugin.Instance?.DeductiveInference?.Stop();
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) Plugin.Instance?.LockPicking?.Stop();
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) { Plugin.Instance?.Stealth?.Stop(); Plugin.Instance?.StealthFailure?.Stop(); }
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) Plugin.Instance?.ClueRelevance?.Stop();
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) Plugin.Instance?.TrickDeduction?.Stop();
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) Plugin.Instance?.ReagentMixing?.Stop();
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) Plugin.Instance?.FuseConnection?.Stop();
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) Plugin.Instance?.Telegraph?.Stop();
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) Plugin.Instance?.Debate?.Stop();
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) Plugin.Instance?.Terrain?.Stop();
        // Story media is suppressed here rather than stopped.
        if (stop && !UiAccess.KeyReserved(KeyCode.F7)) Plugin.Instance?.StoryMedia?.SuppressCurrent();
        // Both trace calls run before the chain, so they record the flags whichever handler ends
        // up consuming them.
        Plugin.Instance?.ClueRelevance?.TraceSelectionDispatch(targetRepeat);
        Plugin.Instance?.ItemInspection?.TraceShortcutDispatch(repeat, overview, stop, targetPrevious, targetNext);
        // From here on, order is priority. The first handler to return true ends the frame, so an
        // earlier handler shadows later ones for the same keys.
        if (Plugin.Instance?.Credits?.OnShortcut(repeat, stop) == true) return;
        if (Plugin.Instance?.DeveloperMessage?.OnShortcut(repeat, stop, targetPrevious, targetNext) == true) return;
        if (Plugin.Instance?.StealthFailure?.OnShortcut(repeat, overview, stop) == true) return;
        if (Plugin.Instance?.Popups?.OnShortcut(repeat, stop) == true) return;
        if (Plugin.Instance?.HiddenEntries?.OnShortcut(repeat, overview, stop, action) == true) return;
        if (Plugin.Instance?.Saves?.OnShortcut(repeat, stop) == true) return;
        if (Plugin.Instance?.GameOver?.OnShortcut(overview, stop) == true) return;
        if (Plugin.Instance?.Unlocking?.OnShortcut(repeat, stop) == true) return;
        if (Plugin.Instance?.DeductiveInference?.OnShortcut(overview, stop) == true) return;
        if (Plugin.Instance?.Stealth?.OnShortcut(overview, stop) == true) return;
        // The browse repeat is fixed to false, and targetRepeat is passed in as the activate flag.
        if (Plugin.Instance?.ClueRelevance?.OnShortcut(repeat, overview, stop, targetPrevious, targetNext, browseRepeat: false, activate: targetRepeat) == true) return;
        if (Plugin.Instance?.LockPicking?.OnShortcut(repeat, overview, stop) == true) return;
        if (Plugin.Instance?.TrickDeduction?.OnShortcut(repeat, overview, stop) == true) return;
        if (Plugin.Instance?.Running?.OnShortcut(repeat, overview, stop) == true) return;
        if (Plugin.Instance?.RedBook?.OnShortcut(repeat, overview, stop, targetPrevious, targetNext) == true) return;
        if (Plugin.Instance?.Telegraph?.OnShortcut(repeat, overview, stop) == true) return;
        if (Plugin.Instance?.FuseConnection?.OnShortcut(repeat, overview, stop) == true) return;
        if (Plugin.Instance?.BookSorting?.OnShortcut(repeat, overview, stop) == true) return;
        if (Plugin.Instance?.WeaponComparison?.OnShortcut(repeat, stop) == true) return;
        if (Plugin.Instance?.Books?.OnShortcut(repeat, stop) == true) return;
        if (Plugin.Instance?.ReagentMixing?.OnShortcut(repeat, stop, targetPrevious, targetNext) == true) return;
        if (Plugin.Instance?.ItemInspection?.OnShortcut(repeat, overview, stop, targetPrevious, targetNext) == true) return;
        if (Plugin.Instance?.Rubbing?.OnShortcut(repeat, stop, targetPrevious, targetNext) == true) return;
        if (Plugin.Instance?.PointSelection?.OnShortcut(repeat, stop, targetPrevious, targetNext) == true) return;
        if (Plugin.Instance?.CommonDeduction?.OnShortcut(repeat, stop, targetPrevious, targetNext) == true) return;
        if (Plugin.Instance?.Debate?.OnShortcut(overview, stop) == true) return;
        if (Plugin.Instance?.Notices?.OnShortcut(overview, stop, repeat) == true) return;
        if (Plugin.Instance?.Investigation?.OnShortcut(repeat, stop, action, targetPrevious, targetNext) == true) return;
        if (Plugin.Instance?.Autopsy?.OnShortcut(repeat, stop, action, targetPrevious, targetNext) == true) return;
        if (Plugin.Instance?.Hints?.OnShortcut(repeat, stop) == true) return;
        if (Plugin.Instance?.Identification?.OnShortcut(repeat, stop) == true) return;
        if (Plugin.Instance?.Mysteries?.OnShortcut(repeat, stop) == true) return;
        if (Plugin.Instance?.Endings?.OnShortcut(repeat, stop) == true) return;
        if (Plugin.Instance?.Achievements?.OnShortcut(repeat, stop) == true) return;
        if (Plugin.Instance?.CollectionMenu?.OnShortcut(repeat, stop) == true) return;
        if (Plugin.Instance?.History?.OnShortcut(repeat, stop, action, historyPrevious, historyNext) == true) return;
        if (Plugin.Instance?.Favorites?.OnShortcut(repeat, stop) == true) return;
        if (Plugin.Instance?.Skins?.OnShortcut(repeat, stop) == true) return;
        if (Plugin.Instance?.Submissions?.OnShortcut(repeat, stop) == true) return;
        if (Plugin.Instance?.Characters?.OnShortcut(repeat, stop) == true) return;
        if (Plugin.Instance?.Evidence?.OnShortcut(repeat, stop) == true) return;
        // Flags are turned back into the key codes Exploration expects. The first flag set wins,
        // in the order stop, coordinates, targetPrevious, targetNext, targetRepeat, overview. Stop
        // plus overview gives F7, and a frame with only repeat gives KeyCode.None.
        var explorationKey = stop ? KeyCode.F7 : coordinates ? KeyCode.V : targetPrevious ? KeyCode.LeftBracket
            : targetNext ? KeyCode.RightBracket : targetRepeat ? KeyCode.Backslash : overview ? KeyCode.F6 : KeyCode.None;
        if (Plugin.Instance?.Exploration?.OnShortcut(explorationKey, false) == true) return;
        if (Plugin.Instance?.Testimony?.OnShortcut(overview, stop) == true) return;
        if (Plugin.Instance?.BubbleArtwork?.OnShortcut(overview, stop) == true) return;
        if (Plugin.Instance?.StoryMedia?.OnShortcut(overview, stop) == true) return;
        // The menu's startup hotkey gets its turn before Story.
        if (Plugin.Instance?.Menu?.OnStartupHotkey(overview, stop) == true) return;
        if (Plugin.Instance?.Story?.OnShortcut(overview, stop) == true) return;
        // After this point only repeat, stop and action matter. A frame holding only overview or a
        // target key ends here.
        if (!(repeat || stop || action)) return;
        if (Plugin.Instance?.Chapter?.OnShortcut(repeat, stop, action) == true) return;
        if (Plugin.Instance?.Settings?.OnShortcut(repeat, stop, action) == true) return;
        // Menu is the last fallback, and its result is ignored.
        Plugin.Instance?.Menu?.OnShortcut(repeat, stop);
    }

    /// <summary>
    /// Moves through the speech buffer by amount. The move is skipped while a text field has focus,
    /// so typing the bound key does not move the buffer, and also while the game reserves the key.
    /// </summary>
    private static void ReviewSpeechBuffer(KeyCode key, int amount)
    {
        var selected = EventSystem.current?.currentSelectedGameObject;
        // Unity's bool conversion treats a destroyed object as false, as well as null.
        if (selected)
        {
            var input = selected.GetComponentInParent<TMP_InputField>();
            // Both TextMeshPro and legacy input fields are checked in the parent chain.
            if (input?.isFocused == true || selected.GetComponentInParent<InputField>()?.isFocused == true) return;
        }
        if (!UiAccess.KeyReserved(key)) Plugin.Instance?.Speech?.ReviewBuffer(amount);
    }

    /// <summary>
    /// Shutdown is handed to the plugin while still on the Unity thread.
    /// </summary>
    private void OnApplicationQuit() => Plugin.Instance?.ShutdownOnUnityThread();
    private void LateUpdate()
    {
        // Unity runs LateUpdate after every Update in the frame, so reads queued during input
        // handling are completed here. While paused, none are completed.
        if (Plugin.Instance?.Pause?.IsPaused == true) return;
        var settings = ModRuntime.Settings?.Value;
        // The early return needs all three values. Before the first run completes, reads still
        // complete even with speech and assistance off. A null settings value also falls through.
        if (settings is { FirstRunCompleted: true, SpeechEnabled: false, AssistanceEnabled: false }) return;
        Plugin.Instance?.MapReady?.CompletePendingRead();
        Plugin.Instance?.Credits?.CompletePendingRead();
        Plugin.Instance?.DeductiveInference?.CompletePendingRead();
        Plugin.Instance?.LockPicking?.CompletePendingRead();
        Plugin.Instance?.StealthFailure?.CompletePendingRead();
        Plugin.Instance?.Stealth?.CompletePendingRead();
        Plugin.Instance?.ClueRelevance?.CompletePendingRead();
        Plugin.Instance?.TrickDeduction?.CompletePendingRead();
        Plugin.Instance?.Running?.CompletePendingRead();
        // Running completes queued audio as well as queued reads.
        Plugin.Instance?.Running?.CompletePendingAudio();
        Plugin.Instance?.RedBook?.CompletePendingRead();
        Plugin.Instance?.Telegraph?.CompletePendingRead();
        Plugin.Instance?.FuseConnection?.CompletePendingRead();
        Plugin.Instance?.ReagentMixing?.CompletePendingRead();
        Plugin.Instance?.Health?.CompletePendingRead();
        // Video time is polled before the media read completes.
        Plugin.Instance?.StoryMedia?.PollVideoTime();
        Plugin.Instance?.StoryMedia?.CompletePendingRead();
        Plugin.Instance?.BubbleArtwork?.CompletePendingRead();
        Plugin.Instance?.Debate?.CompletePendingRead();
        Plugin.Instance?.Testimony?.CompletePendingRead();
        Plugin.Instance?.BookSorting?.CompletePendingRead();
        Plugin.Instance?.WeaponComparison?.CompletePendingRead();
        Plugin.Instance?.Books?.CompletePendingRead();
        Plugin.Instance?.ItemInspection?.CompletePendingRead();
        Plugin.Instance?.Rubbing?.CompletePendingRead();
        Plugin.Instance?.PointSelection?.CompletePendingRead();
        Plugin.Instance?.CommonDeduction?.CompletePendingRead();
        Plugin.Instance?.Identification?.CompletePendingRead();
        Plugin.Instance?.GameOver?.CompletePendingRead();
        Plugin.Instance?.Unlocking?.CompletePendingRead();
        // Menu completes a pending focus rather than a read.
        Plugin.Instance?.Menu?.CompletePendingFocus();
        Plugin.Instance?.Settings?.CompletePendingRead();
        Plugin.Instance?.Chapter?.CompletePendingRead();
        Plugin.Instance?.Notices?.CompletePendingRead();
        Plugin.Instance?.Story?.CompletePendingRead();
        Plugin.Instance?.Saves?.CompletePendingRead();
        Plugin.Instance?.Popups?.CompletePendingRead();
        Plugin.Instance?.Submissions?.CompletePendingRead();
        Plugin.Instance?.Evidence?.CompletePendingRead();
        Plugin.Instance?.Characters?.CompletePendingRead();
        Plugin.Instance?.History?.CompletePendingRead();
        Plugin.Instance?.Favorites?.CompletePendingRead();
        Plugin.Instance?.Skins?.CompletePendingRead();
        Plugin.Instance?.CollectionMenu?.CompletePendingRead();
        Plugin.Instance?.Achievements?.CompletePendingRead();
        Plugin.Instance?.HiddenEntries?.CompletePendingRead();
        Plugin.Instance?.Endings?.CompletePendingRead();
        Plugin.Instance?.Exploration?.CompletePendingRead();
        // Terrain is polled on every LateUpdate that is not skipped, rather than completing a
        // queued read.
        Plugin.Instance?.Terrain?.Poll();
        Plugin.Instance?.Hints?.CompletePendingRead();
        Plugin.Instance?.Mysteries?.CompletePendingRead();
        Plugin.Instance?.Investigation?.CompletePendingRead();
        Plugin.Instance?.Autopsy?.CompletePendingRead();
        Plugin.Instance?.Cursor?.CompletePending();
        Plugin.Instance?.NativeHints?.CompletePendingRead();
        Plugin.Instance?.DeveloperMessage?.CompletePendingRead();
    }
    /// <summary>
    /// Called by Unity, by the resume path in Update, and through ModRuntime.FocusBoundary.
    /// </summary>
    private void OnApplicationFocus(bool focused)
    {
        Plugin.Instance?.MapReady?.OnFocusChanged(focused);
        Plugin.Instance?.Credits?.OnFocusChanged(focused);
        // Speech is stopped only when focus is lost. Regaining focus does not restart it.
        if (!focused) Plugin.Instance?.Speech?.StopExplicit();
        Plugin.Instance?.Panel?.OnFocusChanged(focused);
        Plugin.Instance?.NativeHints?.OnFocusChanged(focused);
        // While paused, only MapReady, Credits, Speech, Panel, NativeHints, Pause and Cursor hear
        // the change. The IsPaused check has already shown that Pause is not null.
        if (Plugin.Instance?.Pause?.IsPaused == true) { Plugin.Instance.Pause.OnFocusChanged(focused); Plugin.Instance?.Cursor?.OnFocusChanged(focused); return; }
        // Cursor is told of the change in both the paused and the unpaused branch.
        Plugin.Instance?.Cursor?.OnFocusChanged(focused);
        // The remaining feature handlers are told in a fixed order, only when not paused.
        Plugin.Instance?.DeductiveInference?.OnFocusChanged(focused);
        Plugin.Instance?.LockPicking?.OnFocusChanged(focused);
        Plugin.Instance?.Stealth?.OnFocusChanged(focused);
        Plugin.Instance?.StealthFailure?.OnFocusChanged(focused);
        Plugin.Instance?.ClueRelevance?.OnFocusChanged(focused);
        Plugin.Instance?.TrickDeduction?.OnFocusChanged(focused);
        Plugin.Instance?.Running?.OnFocusChanged(focused);
        Plugin.Instance?.RedBook?.OnFocusChanged(focused);
        Plugin.Instance?.Telegraph?.OnFocusChanged(focused);
        Plugin.Instance?.FuseConnection?.OnFocusChanged(focused);
        Plugin.Instance?.ReagentMixing?.OnFocusChanged(focused);
        Plugin.Instance?.Health?.OnFocusChanged(focused);
        Plugin.Instance?.StoryMedia?.OnFocusChanged(focused);
        Plugin.Instance?.BubbleArtwork?.OnFocusChanged(focused);
        Plugin.Instance?.Debate?.OnFocusChanged(focused);
        Plugin.Instance?.Testimony?.OnFocusChanged(focused);
        Plugin.Instance?.BookSorting?.OnFocusChanged(focused);
        Plugin.Instance?.WeaponComparison?.OnFocusChanged(focused);
        Plugin.Instance?.Books?.OnFocusChanged(focused);
        Plugin.Instance?.ItemInspection?.OnFocusChanged(focused);
        Plugin.Instance?.Rubbing?.OnFocusChanged(focused);
        Plugin.Instance?.PointSelection?.OnFocusChanged(focused);
        Plugin.Instance?.CommonDeduction?.OnFocusChanged(focused);
        Plugin.Instance?.Identification?.OnFocusChanged(focused);
        Plugin.Instance?.GameOver?.OnFocusChanged(focused);
        Plugin.Instance?.Unlocking?.OnFocusChanged(focused);
        Plugin.Instance?.Menu?.OnFocusChanged(focused);
        Plugin.Instance?.Settings?.OnFocusChanged(focused);
        Plugin.Instance?.Chapter?.OnFocusChanged(focused);
        Plugin.Instance?.Notices?.OnFocusChanged(focused);
        Plugin.Instance?.Story?.OnFocusChanged(focused);
        Plugin.Instance?.Saves?.OnFocusChanged(focused);
        Plugin.Instance?.Popups?.OnFocusChanged(focused);
        Plugin.Instance?.Submissions?.OnFocusChanged(focused);
        Plugin.Instance?.Evidence?.OnFocusChanged(focused);
        Plugin.Instance?.Characters?.OnFocusChanged(focused);
        Plugin.Instance?.History?.OnFocusChanged(focused);
        Plugin.Instance?.Favorites?.OnFocusChanged(focused);
        Plugin.Instance?.Skins?.OnFocusChanged(focused);
        Plugin.Instance?.CollectionMenu?.OnFocusChanged(focused);
        Plugin.Instance?.Achievements?.OnFocusChanged(focused);
        Plugin.Instance?.HiddenEntries?.OnFocusChanged(focused);
        Plugin.Instance?.Endings?.OnFocusChanged(focused);
        Plugin.Instance?.Exploration?.OnFocusChanged(focused);
        Plugin.Instance?.Terrain?.OnFocusChanged(focused);
        Plugin.Instance?.Hints?.OnFocusChanged(focused);
        Plugin.Instance?.Mysteries?.OnFocusChanged(focused);
        Plugin.Instance?.Investigation?.OnFocusChanged(focused);
        Plugin.Instance?.Autopsy?.OnFocusChanged(focused);
    }
}
