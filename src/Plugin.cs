/*
 * Starts a BepInEx IL2CPP plugin only after checking that the running game matches two pinned
 * SHA-256 fingerprints, one for GameAssembly.dll and one for the IL2CPP metadata file; after that
 * it reads its config and adds a ModHost component. InitializeOnUnityThread sets up speech output,
 * the preference store and localization. It then points static hooks in ModRuntime, TolkSpeech,
 * ModAudio and StoryText at those preferences, creates one handler per screen or minigame, and
 * installs each group of Harmony patches under its own Harmony id. When a group fails to install,
 * its patches are removed, the handlers that rely on it are reset and set to null, and the failure
 * is both logged and spoken. ShutdownOnUnityThread clears the static hooks, resets and nulls the
 * handlers, unpatches every Harmony group and disposes speech last.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;
using BelbeMex.Achievement;
using BelbeMex.ChapterSelection;
using BelbeMex.Character;
using BelbeMex.ClueRelevance;
using BelbeMex.Books;
using BelbeMex.BookSorting;
using BelbeMex.BubbleArtwork;
using BelbeMex.CollectionMenu;
using BelbeMex.CursorAudio;
using BelbeMex.DeductiveInference;
using BelbeMex.Debate;
using BelbeMex.Evidence;
using BelbeMex.Credits;
using BelbeMex.Exploration;
using BelbeMex.Favorites;
using BelbeMex.FuseConnection;
using BelbeMex.ReagentMixing;
using BelbeMex.GameOver;
using BelbeMex.HiddenEntries;
using BelbeMex.History;
using BelbeMex.Hint;
using BelbeMex.Identification;
using BelbeMex.Investigation;
using BelbeMex.ItemInspection;
using BelbeMex.LockPicking;
using BelbeMex.Ending;
using BelbeMex.Localization;
using BelbeMex.MainMenu;
using BelbeMex.ModInterface;
using BelbeMex.Mystery;
using BelbeMex.Notifications;
using BelbeMex.PointSelection;
using BelbeMex.Rubbing;
using BelbeMex.Running;
using BelbeMex.NativeHints;
using BelbeMex.Stealth;
using BelbeMex.Settings;
using BelbeMex.Speech;
using BelbeMex.Submission;
using BelbeMex.Health;
using BelbeMex.Skin;
using BelbeMex.Story;
using BelbeMex.StoryMedia;
using BelbeMex.TrickDeduction;
using BelbeMex.Unlocking;
using BelbeMex.SystemUi;
using BelbeMex.Telegraph;
using BelbeMex.RedBook;
using BelbeMex.Testimony;
using BelbeMex.WeaponComparison;

namespace BelbeMex;

/// <summary>
/// The plugin GUID comes from Id, the same string used as the main Harmony id. Every feature
/// Harmony id is that string plus a dotted suffix.
/// </summary>
[BepInPlugin(Id, "BelbeMex", "0.45.86")]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Each patch group has its own Harmony id, so UnpatchSelf on one group removes only the
    /// patches that group installed and leaves the others in place.
    /// </summary>
    internal const string Id = "local.midavan.accessibility";
    /// <summary>
    /// Expected uppercase hex SHA-256 of GameAssembly.dll. Convert.ToHexString also produces
    /// uppercase and the comparison is ordinal, so this constant must stay uppercase.
    /// </summary>
    internal const string GameHash = "E0378E1B9514068FEE4007E49E8F8976E8C40EB11623644FBBE96B3E83EE230C";
    /// <summary>
    /// Expected uppercase hex SHA-256 of the IL2CPP global-metadata.dat file, checked the same way
    /// as GameHash.
    /// </summary>
    internal const string MetadataHash = "13F378856FA0F5F47E27A2C49CD88FEF9D3381C12F5E3DA234F260D9B0B73878";
    /// <summary>
    /// Set only after the fingerprint check in Load passes, and cleared as the last step of
    /// ShutdownOnUnityThread. On a mismatched game it stays null.
    /// </summary>
    internal static Plugin? Instance { get; private set; }
    /// <summary>
    /// Every handler property is null until InitializeOnUnityThread creates it. It goes back to
    /// null when its patch group fails to install or at shutdown, so readers must null-check each
    /// one.
    /// </summary>
    internal MapReadyHandler? MapReady { get; private set; }
    internal CursorFeedback? Cursor { get; private set; }
    internal PromptLanguageHandler? PromptLanguage { get; private set; }
    internal ModPanel? Panel { get; private set; }
    internal DeveloperMessageHandler? DeveloperMessage { get; private set; }
    internal NativeHintHandler? NativeHints { get; private set; }
    internal VoicedSubtitleController? VoicedSubtitles { get; private set; }
    internal MainMenuHandler? Menu { get; private set; }
    internal TolkSpeech? Speech { get; private set; }
    internal CreditsHandler? Credits { get; private set; }
    internal PauseHandler? Pause { get; private set; }
    internal SettingsHandler? Settings { get; private set; }
    internal ChapterSelectionHandler? Chapter { get; private set; }
    internal StoryHandler? Story { get; private set; }
    internal SaveLoadHandler? Saves { get; private set; }
    internal PopupHandler? Popups { get; private set; }
    internal EvidenceHandler? Evidence { get; private set; }
    internal CharacterHandler? Characters { get; private set; }
    internal HistoryHandler? History { get; private set; }
    internal FavoritesHandler? Favorites { get; private set; }
    internal SkinHandler? Skins { get; private set; }
    internal CollectionMenuHandler? CollectionMenu { get; private set; }
    internal AchievementHandler? Achievements { get; private set; }
    internal HiddenEntriesHandler? HiddenEntries { get; private set; }
    internal EndingHandler? Endings { get; private set; }
    internal ExplorationHandler? Exploration { get; private set; }
    internal TerrainHandler? Terrain { get; private set; }
    internal HintHandler? Hints { get; private set; }
    internal MysteryHandler? Mysteries { get; private set; }
    internal ItemInspectionHandler? ItemInspection { get; private set; }
    internal ReagentMixingHandler? ReagentMixing { get; private set; }
    internal FuseConnectionHandler? FuseConnection { get; private set; }
    internal TelegraphHandler? Telegraph { get; private set; }
    internal RedBookHandler? RedBook { get; private set; }
    internal RunningHandler? Running { get; private set; }
    internal TrickDeductionHandler? TrickDeduction { get; private set; }
    internal DeductiveInferenceHandler? DeductiveInference { get; private set; }
    internal LockPickingHandler? LockPicking { get; private set; }
    internal StealthHandler? Stealth { get; private set; }
    internal StealthFailureHandler? StealthFailure { get; private set; }
    internal ClueRelevanceHandler? ClueRelevance { get; private set; }
    internal InvestigationHandler? Investigation { get; private set; }
    internal AutopsyHandler? Autopsy { get; private set; }
    internal NoticeHandler? Notices { get; private set; }
    internal SubmitHandler? Submissions { get; private set; }
    internal UnlockingHandler? Unlocking { get; private set; }
    internal GameOverHandler? GameOver { get; private set; }
    internal IdentificationHandler? Identification { get; private set; }
    internal PointSelectionHandler? PointSelection { get; private set; }
    internal CommonDeductionHandler? CommonDeduction { get; private set; }
    internal RubbingHandler? Rubbing { get; private set; }
    internal BookHandler? Books { get; private set; }
    internal BookSortingHandler? BookSorting { get; private set; }
    internal WeaponComparisonHandler? WeaponComparison { get; private set; }
    internal TestimonyHandler? Testimony { get; private set; }
    internal DebateHandler? Debate { get; private set; }
    internal BubbleArtworkHandler? BubbleArtwork { get; private set; }
    internal StoryMediaHandler? StoryMedia { get; private set; }
    internal HealthHandler? Health { get; private set; }
    /// <summary>
    /// One Harmony instance per patch group, so a failed install or the shutdown can unpatch each
    /// group on its own. _harmony carries the bare Id and holds the main menu patches.
    /// </summary>
    Harmony? _bubbleArtworkHarmony;
    Harmony? _telegraphHarmony;
    Harmony? _runningHarmony;
    Harmony? _lockPickingHarmony;
    Harmony? _stealthHarmony;
    Harmony? _clueRelevanceHarmony;
    Harmony? _noticeHarmony;
    Harmony? _pointSelectionHarmony;
    Harmony? _investigationHarmony;
    Harmony? _explorationHarmony;
    Harmony? _harmony;
    Harmony? _settingsHarmony;
    Harmony? _chapterHarmony;
    Harmony? _storyHarmony;
    Harmony? _systemUiHarmony;
    /// <summary>
    /// Replaced in Load by the Speech/PromptLanguage config value, then handed to
    /// PromptLanguageHandler. "auto" is the default.
    /// </summary>
    string _promptLanguage = "auto";
    /// <summary>
    /// A snapshot of the Diagnostics/Enabled entry taken in Load. It is passed by value to each
    /// handler constructor, so handlers keep the value they were built with.
    /// </summary>
    bool _diagnostics;
    /// <summary>
    /// Kept as the ConfigEntry itself, not a snapshot, because SetRunningInvincibility writes it
    /// and ModRuntime.RunningInvincibility reads its Value on every call.
    /// </summary>
    ConfigEntry<bool>? _runningInvincible;

    /// <summary>
    /// Runs first. If the fingerprint check fails it returns before Instance, config or ModHost are
    /// set up, so none of the later initialization can happen.
    /// </summary>
    public override void Load()
    {
        // Reads the whole game binary from the game root. The using declarations keep both file
        // streams open until Load returns.
        using var game = File.OpenRead(Path.Combine(Paths.GameRootPath, "GameAssembly.dll"));
        // One SHA256 object hashes both files. ComputeHash finishes and resets its state after
        // each call, so the second hash does not carry state from the first.
        using var sha = SHA256.Create();
        var gameHash = Convert.ToHexString(sha.ComputeHash(game));
        using var metadata = File.OpenRead(Path.Combine(
            Paths.GameRootPath, "shanhelvtan_Data", "il2cpp_data", "Metadata", "global-metadata.dat"));
        var metadataHash = Convert.ToHexString(sha.ComputeHash(metadata));
        // A 32-bit process is also rejected, even when both hashes match.
        if (!Environment.Is64BitProcess ||
            !string.Equals(gameHash, GameHash, StringComparison.Ordinal) ||
            !string.Equals(metadataHash, MetadataHash, StringComparison.Ordinal))
        {
            // Logs the actual game hash so a mismatch can be compared with GameHash. Returning
            // here leaves every hook uninstalled.
            Log.LogError($"GAME_FINGERPRINT_MISMATCH actual={gameHash}; menu hooks were not installed");
            return;
        }
        // Instance is published only once the game has been accepted.
        Instance = this;
        // Diagnostics defaults to off. Its description ties the manual F9 capture to this flag.
        _diagnostics = Config.Bind("Diagnostics", "Enabled", false, "Bounded diagnostics. Enables the manual F9 dialogue-source capture; game text is logged only when you explicitly capture it.").Value;
        // The entry object is kept rather than its Value, because it is rewritten at runtime
        // through SetRunningInvincibility.
        _runningInvincible = Config.Bind("Diagnostics", "RunningInvincible", false,
            "Debug immunity only: blocks OUR falls/staggers, preserves vertical pushes and native results. Accessibility warnings, compensation and actor audio work independently. Default false.");
        // "auto" means follow the game language. Any other value is passed through as an explicit
        // culture name.
        _promptLanguage = Config.Bind("Speech", "PromptLanguage", "auto",
            "auto follows the game language. Explicit culture names override mod resource language; untranslated text uses existing fallback. Game text is unchanged.").Value;
        // The version is trimmed to three parts. The manifest module's ModuleVersionId is logged
        // so two builds with the same version number can still be told apart.
        Log.LogInfo($"MIDAVAN_LOAD version={typeof(Plugin).Assembly.GetName().Version?.ToString(3)} build={typeof(Plugin).Assembly.ManifestModule.ModuleVersionId} pid={Environment.ProcessId} x64={Environment.Is64BitProcess} game={gameHash}");
        // Added only after all config values above are read.
        AddComponent<ModHost>();
    }

    /// <summary>
    /// Returns false without touching the config when diagnostics are off or the entry was never
    /// bound, so the switch only works in a diagnostics session. It is exposed to other code
    /// through ModRuntime.SetRunningInvincibility.
    /// </summary>
    bool SetRunningInvincibility(bool enabled)
    {
        // _runningInvincible is still null when Load returned early on a fingerprint mismatch.
        if (!_diagnostics || _runningInvincible == null) return false;
        // The old value is captured before the write so the catch block can put it back.
        var previous = _runningInvincible.Value;
        try
        {
            _runningInvincible.Value = enabled;
            // Saving can throw. The new value counts as applied only if the save succeeds.
            Config.Save();
            Log.LogInfo("RUNNING_DIAGNOSTIC_MODE_REQUEST invincible=" + enabled);
            return true;
        }
        catch (Exception error)
        {
            // Rollback: restores the previous value and saves again. A failure here is caught
            // separately, so the original error is still logged and false is still returned.
            try
            {
                _runningInvincible.Value = previous;
                Config.Save();
            }
            catch (Exception rollback)
            {
                Log.LogError($"RUNNING_DIAGNOSTIC_CONFIG_ROLLBACK_FAILED {rollback}");
            }
            // The original save error is logged after any rollback error, and the caller gets
            // false.
            Log.LogError($"RUNNING_DIAGNOSTIC_CONFIG_SAVE_FAILED {error}");
            return false;
        }
    }

    /// <summary>
    /// Writes one log line per key edge, and only when diagnostics are on. With diagnostics off it
    /// does nothing.
    /// </summary>
    internal void TraceExplorationKeyEdge(string key)
    {
        if (_diagnostics) Log.LogInfo($"EXPLORATION_KEY_EDGE key={key}");
    }

    /// <summary>
    /// The order here matters. PromptLanguage and Speech are created first because every handler
    /// takes Speech and every failure path speaks through it. Preferences and the static hooks come
    /// next. Handlers follow, each created before the patch group that depends on it.
    /// </summary>
    internal void InitializeOnUnityThread()
    {
        PromptLanguage = new(_promptLanguage, message => Log.LogInfo(message));
        PromptLanguage.Initialize();
        // Speech is initialized with the game root path before any handler exists.
        Speech = new(message => Log.LogInfo(message));
        Speech.Initialize(Paths.GameRootPath);
        Credits = new(Speech, message => Log.LogInfo(message), _diagnostics);
        // This BepInEx entry only seeds the JSON preference store below, cast to int. At runtime
        // the mode is read from preferences, not from this entry.
        var speakVoicedLines = Config.Bind("Speech", "VoicedSubtitleMode",
            VoicedSubtitleMode.Full,
            "Automatic voiced dialogue: Full, Silent, Speaker. Manual replay and unvoiced lines remain readable.");
        // Preferences live in a JSON file under the BepInEx config folder. The legacy
        // automatic-hints bool and the voiced subtitle mode are passed in as values, not as live
        // config entries.
        var preferences = new ModPreferenceStore(Path.Combine(
            Paths.ConfigPath, "BelbeMex", "无障碍设置.json"),
            Config.Bind("Speech", "ReadControlHintsAutomatically", true,
                "Legacy automatic hints preference, imported once to the mod settings JSON.").Value,
            (int)speakVoicedLines.Value,
            message => Log.LogInfo(message));
        // The ModRuntime statics are filled before any feature handler is constructed.
        ModRuntime.DebugEnabled = _diagnostics;
        // Reads the config entry on every call. If the entry is null the comparison with true is
        // false, so the lambda returns false.
        ModRuntime.RunningInvincibility = () => _runningInvincible?.Value == true;
        ModRuntime.SetRunningInvincibility = SetRunningInvincibility;
        ModRuntime.Settings = preferences;
        ModRuntime.Keys = new(preferences, message => Log.LogInfo(message));
        // These TolkSpeech delegates read preferences.Value on each call, so a changed setting
        // takes effect without rebuilding speech.
        TolkSpeech.ManualInterrupt = () => preferences.Value.InterruptManual;
        TolkSpeech.InterruptionMode = () => (SpeechInterruptMode)preferences.Value.InterruptMode;
        // Each sample holds the frame count, seconds since an arbitrary start (Stopwatch ticks
        // divided by ticks per second), the any-key-down and any-key-held states, and window
        // focus.
        TolkSpeech.InputSample = () => new(
            Time.frameCount, Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency,
            Input.anyKeyDown, Input.anyKey, Application.isFocused);
        // Applied once now and again on every Changed event. The ?. covers Speech being set to
        // null at shutdown while the subscription remains.
        Speech.SetEnabled(preferences.Value.SpeechEnabled);
        preferences.Changed += () => Speech?.SetEnabled(preferences.Value.SpeechEnabled);
        // A missing or unreadable description file does not stop startup. It is reported by speech
        // and startup continues.
        if (!Loc.InitializeDescriptions(Path.Combine(Paths.ConfigPath, "BelbeMex", "图片与动画描述.zh-CN.json"), message => Log.LogInfo(message)))
            Speech.Speak(Loc.Get("DescriptionFileFailed"));
        if (!Loc.InitializeInstructions(Path.Combine(Paths.ConfigPath, "BelbeMex", "界面操作说明.zh-CN.json"), message => Log.LogInfo(message)))
            Speech.Speak(Loc.Get("InstructionFileFailed"));
        // Gain equals original, times 1 or 0 for assistance, times SoundVolume/100, times 1 or 0
        // for the per-kind toggle. Example: original 0.8, assistance on, SoundVolume 50, kind
        // "cursor" with CursorSound on gives 0.8×1×0.5×1 = 0.4. Turning off assistance or that
        // toggle gives 0. Any kind not listed falls to SpatialSound.
        ModAudio.Resolve = (kind, original) =>
            original * (preferences.Value.AssistanceEnabled ? 1f : 0f) * preferences.Value.SoundVolume / 100f *
            (kind switch { "cursor" => preferences.Value.CursorSound, "choice" => preferences.Value.ChoiceSound,
                "minigameui" => preferences.Value.MiniGameUiSound, "bookink" => preferences.Value.BookInkSound,
                "range" => preferences.Value.RangeSound, _ => preferences.Value.SpatialSound } ? 1f : 0f);
        // Reads the subtitle mode from preferences on demand. Changes are written back through
        // preferences.Update, so the JSON store stays the single source.
        VoicedSubtitles = new VoicedSubtitleController(Speech, message => Log.LogInfo(message),
            () => (VoicedSubtitleMode)preferences.Value.VoicedSubtitles,
            value => preferences.Update(v => v.VoicedSubtitles = (int)value));
        HintIcons.Initialize(Paths.GameRootPath, message => Log.LogInfo(message));
        // StoryText gets HintIcons.ExpandDeclared as a method group. HintIcons must therefore be
        // initialized first.
        StoryText.InlineSprites = HintIcons.ExpandDeclared;
        // The hint mode getter and setter go through preferences, with SetHintMode doing the
        // write.
        NativeHints = new(Speech, message => Log.LogInfo(message), () => preferences.Value.HintMode, value => preferences.Update(v => v.SetHintMode(value)));
        Cursor = new(message => Log.LogInfo(message), diagnosticsEnabled: _diagnostics);
        Pause = new(Speech, message => Log.LogInfo(message));
        // Focus changes go to ModRuntime.FocusBoundary, which may be unset, hence the ?.Invoke.
        Panel = new(preferences, ModRuntime.Keys, Speech, Pause,
            Path.Combine(Paths.ConfigPath, "BelbeMex", "模组帮助.zh-CN.json"),
            focused => ModRuntime.FocusBoundary?.Invoke(focused), message => Log.LogInfo(message));
        DeveloperMessage = new(Speech, message => Log.LogInfo(message));
        Menu = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Settings = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Chapter = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Story = new(Speech, message => Log.LogInfo(message), _diagnostics);
        // StoryMedia is the only handler constructor wrapped in try. If it throws, it stays null,
        // the error is logged and spoken, and the rest of initialization continues.
        try { StoryMedia = new(Speech, message => Log.LogInfo(message), _diagnostics, startupHooks: true); }
        catch (Exception error) { Log.LogError($"MEDIA_DESCRIPTION_INIT_FAILED {error}"); Speech.Speak(Loc.Get("MediaDescriptionFailed")); }
        Saves = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Popups = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Evidence = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Characters = new(Speech, message => Log.LogInfo(message), _diagnostics);
        History = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Favorites = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Skins = new(Speech, message => Log.LogInfo(message), _diagnostics);
        CollectionMenu = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Achievements = new(Speech, message => Log.LogInfo(message), _diagnostics);
        HiddenEntries = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Endings = new(Speech, message => Log.LogInfo(message), _diagnostics);
        // MapReady is created before Exploration, but the Activated callback uses ?. because
        // Exploration and NativeHints can be nulled later by a failed exploration install or by
        // shutdown.
        MapReady = new(message => Log.LogInfo(message), _diagnostics);
        Exploration = new(Speech, message => Log.LogInfo(message), _diagnostics);
        MapReady.Activated = () => { Exploration?.OnMovementReady(); NativeHints?.OnCollectionChanged(); };
        Terrain = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Hints = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Mysteries = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Health = new(Speech, message => Log.LogInfo(message), _diagnostics);
        ItemInspection = new(Speech, message => Log.LogInfo(message), _diagnostics);
        ReagentMixing = new(Speech, message => Log.LogInfo(message), _diagnostics);
        FuseConnection = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Telegraph = new(Speech, message => Log.LogInfo(message), _diagnostics);
        RedBook = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Running = new(Speech, message => Log.LogInfo(message), _diagnostics);
        TrickDeduction = new(Speech, message => Log.LogInfo(message), _diagnostics);
        DeductiveInference = new(Speech, message => Log.LogInfo(message), _diagnostics);
        LockPicking = new(Speech, message => Log.LogInfo(message), _diagnostics);
        ClueRelevance = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Stealth = new(Speech, message => Log.LogInfo(message), _diagnostics);
        StealthFailure = new(Speech, message => Log.LogInfo(message), _diagnostics);
        // Pattern used by every patch group: create the group's Harmony, install it, and on any
        // exception call UnpatchSelf to remove whatever was partly applied, reset the handler and
        // null it. The exception is logged and a localized failure message is spoken.
        _stealthHarmony = new("local.midavan.accessibility.stealth");
        try
        {
            StealthPatches.Install(_stealthHarmony);
            Log.LogInfo("STEALTH_FACING_HOOK_INSTALLED; runtime hits remain to be verified");
        }
        catch (Exception error)
        {
            _stealthHarmony.UnpatchSelf();
            // Only Stealth is dropped here. StealthFailure stays active unless a later failure
            // tears it down.
            Stealth.Reset(); Stealth = null;
            Log.LogError($"STEALTH_INSTALL_FAILED {error}"); Speech.Speak(Loc.Get("StealthFailed"));
        }
        _clueRelevanceHarmony = new("local.midavan.accessibility.clueRelevance");
        try
        {
            ClueRelevancePatches.Install(_clueRelevanceHarmony);
            Log.LogInfo("CLUE_RELEVANCE_COLLISION_HOOKS_INSTALLED; runtime hits remain to be verified");
        }
        catch (Exception error)
        {
            _clueRelevanceHarmony.UnpatchSelf();
            ClueRelevance.Reset(); ClueRelevance = null;
            Log.LogError($"CLUE_RELEVANCE_INSTALL_FAILED {error}"); Speech.Speak(Loc.Get("ClueRelevanceFailed"));
        }
        _lockPickingHarmony = new("local.midavan.accessibility.lockPicking");
        try
        {
            LockPickingPatches.Install(_lockPickingHarmony);
            Log.LogInfo("LOCK_PICKING_ROTATION_HOOK_INSTALLED; runtime hits remain to be verified");
        }
        catch (Exception error)
        {
            _lockPickingHarmony.UnpatchSelf();
            LockPicking.Reset(true); LockPicking = null;
            Log.LogError($"LOCK_PICKING_INSTALL_FAILED {error}"); Speech.Speak(Loc.Get("LockPickingFailed"));
        }
        _runningHarmony = new("local.midavan.accessibility.running");
        try
        {
            RunningPatches.Install(_runningHarmony);
            Log.LogInfo("RUNNING_COLLISION_HOOK_INSTALLED; runtime hits remain to be verified");
        }
        catch (Exception error)
        {
            _runningHarmony.UnpatchSelf();
            Running.Reset(true); Running = null;
            Log.LogError($"RUNNING_INSTALL_FAILED {error}"); Speech.Speak(Loc.Get("RunningModuleFailed"));
        }
        // A telegraph failure takes several other modules with it: trick deduction, lock picking,
        // stealth, stealth failure and clue relevance are reset and their Harmony groups
        // unpatched.
        _telegraphHarmony = new("local.midavan.accessibility.telegraph");
        try
        {
            TelegraphPatches.Install(_telegraphHarmony);
            Log.LogInfo("TELEGRAPH_HOOK_INSTALLED; runtime hits remain to be verified");
        }
        catch (Exception error)
        {
            _telegraphHarmony.UnpatchSelf();
            Telegraph.Reset(); Telegraph = null;
            // TrickDeduction is not nulled between its construction and this point, so no ?. is
            // needed. The groups after it may already be null from their own failed installs.
            TrickDeduction.Reset(true); TrickDeduction = null;
            LockPicking?.Reset(true); LockPicking = null; _lockPickingHarmony?.UnpatchSelf();
            Stealth?.Reset(); Stealth = null; _stealthHarmony?.UnpatchSelf(); StealthFailure?.Reset(true); StealthFailure = null;
            ClueRelevance?.Reset(); ClueRelevance = null; _clueRelevanceHarmony?.UnpatchSelf();
            Log.LogError($"TELEGRAPH_INSTALL_FAILED {error}"); Speech.Speak(Loc.Get("TelegraphFailed"));
        }
        // Investigation and Autopsy are created here, but their patch group is installed much
        // later in this method.
        Investigation = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Autopsy = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Notices = new(Speech, message => Log.LogInfo(message), _diagnostics);
        // Notice changes are forwarded to NativeHints. The ?. covers NativeHints being nulled at
        // shutdown.
        Notices.CollectionChanged = () => NativeHints?.OnCollectionChanged();
        _noticeHarmony = new("local.midavan.accessibility.noticeRendering");
        try
        {
            NoticePatches.Install(_noticeHarmony);
            Log.LogInfo("NOTICE_RENDER_HOOK_INSTALLED; runtime hits remain to be verified");
        }
        catch (Exception error)
        {
            _noticeHarmony.UnpatchSelf();
            Notices.Reset(); Notices = null;
            Log.LogError($"NOTICE_RENDER_INSTALL_FAILED {error}"); Speech.Speak(Loc.Get("NoticeFailed"));
        }
        Submissions = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Unlocking = new(Speech, message => Log.LogInfo(message), _diagnostics);
        GameOver = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Identification = new(Speech, message => Log.LogInfo(message), _diagnostics);
        PointSelection = new(Speech, message => Log.LogInfo(message), _diagnostics);
        CommonDeduction = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Rubbing = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Books = new(Speech, message => Log.LogInfo(message), _diagnostics);
        BookSorting = new(Speech, message => Log.LogInfo(message), _diagnostics);
        WeaponComparison = new(Speech, message => Log.LogInfo(message), _diagnostics);
        Testimony = new(Speech, message => Log.LogInfo(message), _diagnostics);
        // Debate is created only when the notice hooks installed. Otherwise it stays null and the
        // debate failure is spoken.
        if (Notices != null) Debate = new(Speech, message => Log.LogInfo(message), _diagnostics);
        else Speech.Speak(Loc.Get("DebateFailed"));
        BubbleArtwork = new(Speech, message => Log.LogInfo(message), _diagnostics);
        _bubbleArtworkHarmony = new("local.midavan.accessibility.bubbleArtwork");
        try
        {
            BubbleArtworkPatches.Install(_bubbleArtworkHarmony);
            Log.LogInfo("BUBBLE_ARTWORK_HOOKS_INSTALLED; runtime hits remain to be verified");
        }
        catch (Exception error)
        {
            _bubbleArtworkHarmony.UnpatchSelf();
            BubbleArtwork.Reset(); BubbleArtwork = null;
            Log.LogError($"BUBBLE_ARTWORK_INSTALL_FAILED {error}"); Speech.Speak(Loc.Get("BubbleArtworkFailed"));
        }
        // The main menu group uses the bare Id. Only a successful install here speaks
        // SpeechEnabled.
        _harmony = new Harmony(Id);
        try
        {
            MainMenuPatches.Install(_harmony);
            Log.LogInfo("MENU_HOOKS_INSTALLED; runtime hits remain to be verified");
            Speech.Speak(Loc.Get("SpeechEnabled"));
        }
        catch (Exception error)
        {
            // A main menu failure tears down a wide set: the menu, hidden entries, item
            // inspection, reagent mixing, fuse connection, every minigame group from earlier, the
            // Disable helpers and Debate. Each teardown uses ?. because earlier failures may
            // already have nulled it.
            _harmony.UnpatchSelf(); Menu = null; HiddenEntries?.Reset(); HiddenEntries = null; ItemInspection?.Reset(); ItemInspection = null;
            Log.LogError($"MENU_INSTALL_FAILED {error}"); ReagentMixing?.Reset(); ReagentMixing = null; FuseConnection?.Reset(); FuseConnection = null;
            LockPicking?.Reset(true); LockPicking = null; _lockPickingHarmony?.UnpatchSelf();
            Stealth?.Reset(); Stealth = null; _stealthHarmony?.UnpatchSelf(); StealthFailure?.Reset(true); StealthFailure = null;
            ClueRelevance?.Reset(); ClueRelevance = null; _clueRelevanceHarmony?.UnpatchSelf();
            DeductiveInference?.Reset(); DeductiveInference = null;
            TrickDeduction?.Reset(true); TrickDeduction = null;
            Running?.Reset(true); Running = null; _runningHarmony?.UnpatchSelf();
            RedBook?.Reset(true); RedBook = null;
            Telegraph?.Reset(); Telegraph = null; _telegraphHarmony?.UnpatchSelf();
            Speech.Speak(Loc.Get("ModuleFailed"));
            DisableIdentification(); DisablePointSelection(); DisableRubbing(); DisableWeaponComparison(); DisableBookSorting(); DisableBooks(); DisableTestimony(); Debate?.Reset(); Debate = null;
            ItemInspection?.Reset(); ItemInspection = null; Speech.Speak(Loc.Get("ItemFailed"));
        }
        _settingsHarmony = new("local.midavan.accessibility.settings");
        try
        {
            SettingsPatches.Install(_settingsHarmony);
            Log.LogInfo("SETTINGS_HOOKS_INSTALLED; runtime hits remain to be verified");
        }
        catch (Exception error)
        {
            // Settings is nulled without Reset when its hooks fail.
            _settingsHarmony.UnpatchSelf(); Settings = null;
            Log.LogError($"SETTINGS_INSTALL_FAILED {error}"); Speech.Speak(Loc.Get("SettingsFailed"));
        }
        _chapterHarmony = new("local.midavan.accessibility.chapter");
        try
        {
            ChapterSelectionPatches.Install(_chapterHarmony);
            Log.LogInfo("CHAPTER_HOOKS_INSTALLED; runtime hits remain to be verified");
        }
        catch (Exception error)
        {
            _chapterHarmony.UnpatchSelf(); Chapter = null;
            Log.LogError($"CHAPTER_INSTALL_FAILED {error}"); Speech.Speak(Loc.Get("ChapterFailed"));
        }
        _storyHarmony = new("local.midavan.accessibility.story");
        try
        {
            StoryPatches.Install(_storyHarmony);
            Log.LogInfo("STORY_HOOKS_INSTALLED; runtime hits remain to be verified");
        }
        catch (Exception error)
        {
            // A story failure disables the same wide set as a main menu failure, plus Story and
            // Notices, and it speaks both the story and notice failure messages.
            _storyHarmony.UnpatchSelf(); Story.Reset(); Story = null; HiddenEntries?.Reset(); HiddenEntries = null; Notices?.Reset(); Notices = null;
            Log.LogError($"STORY_INSTALL_FAILED {error}"); ReagentMixing?.Reset(); ReagentMixing = null; FuseConnection?.Reset(); FuseConnection = null;
            LockPicking?.Reset(true); LockPicking = null; _lockPickingHarmony?.UnpatchSelf();
            Stealth?.Reset(); Stealth = null; _stealthHarmony?.UnpatchSelf(); StealthFailure?.Reset(true); StealthFailure = null;
            ClueRelevance?.Reset(); ClueRelevance = null; _clueRelevanceHarmony?.UnpatchSelf();
            DeductiveInference?.Reset(); DeductiveInference = null;
            TrickDeduction?.Reset(true); TrickDeduction = null;
            Running?.Reset(true); Running = null; _runningHarmony?.UnpatchSelf();
            RedBook?.Reset(true); RedBook = null;
            Telegraph?.Reset(); Telegraph = null; _telegraphHarmony?.UnpatchSelf();
            Speech.Speak(Loc.Get("StoryFailed")); Speech.Speak(Loc.Get("NoticeFailed"));
            DisableIdentification(); DisablePointSelection(); DisableRubbing(); DisableWeaponComparison(); DisableBookSorting(); DisableBooks(); DisableTestimony(); Debate?.Reset(); Debate = null;
            ItemInspection?.Reset(); ItemInspection = null; Speech.Speak(Loc.Get("ItemFailed"));
        }
        _explorationHarmony = new("local.midavan.accessibility.exploration");
        try
        {
            ExplorationPatches.Install(_explorationHarmony);
            Log.LogInfo("EXPLORATION_HOOKS_INSTALLED; runtime hits remain to be verified");
        }
        catch (Exception error)
        {
            // Exploration and Hints fall together. Terrain and MapReady stay alive, and
            // MapReady.Activated then finds Exploration null and skips it.
            _explorationHarmony.UnpatchSelf(); Exploration.Reset(); Hints.Reset(); Exploration = null; Hints = null;
            Log.LogError($"EXPLORATION_INSTALL_FAILED {error}"); Speech.Speak(Loc.Get("ExplorationFailed")); Speech.Speak(Loc.Get("HintFailed"));
        }
        _systemUiHarmony = new("local.midavan.accessibility.system-ui");
        try
        {
            SystemUiPatches.Install(_systemUiHarmony);
            Log.LogInfo("SYSTEM_UI_HOOKS_INSTALLED; runtime hits remain to be verified");
        }
        catch (Exception error)
        {
            // Saves and Popups share the system UI hooks, so both are reset and nulled, with a
            // single spoken message.
            _systemUiHarmony.UnpatchSelf(); Saves.Reset(); Popups.Reset(); Saves = null; Popups = null;
            Log.LogError($"SYSTEM_UI_INSTALL_FAILED {error}"); Speech.Speak(Loc.Get("SaveLoadFailed"));
        }
        _investigationHarmony = new("local.midavan.accessibility.investigation");
        try
        {
            InvestigationPatches.Install(_investigationHarmony);
            Log.LogInfo("INVESTIGATION_HOOKS_INSTALLED; runtime hits remain to be verified");
        }
        catch (Exception error)
        {
            // Only Autopsy is disabled. The Investigation handler remains set.
            _investigationHarmony.UnpatchSelf(); Autopsy.Reset(); Autopsy = null;
            Log.LogError($"INVESTIGATION_INSTALL_FAILED {error}"); Speech.Speak(Loc.Get("AutopsyFailed"));
        }
        _pointSelectionHarmony = new("local.midavan.accessibility.point-selection");
        try
        {
            PointSelectionPatches.Install(_pointSelectionHarmony);
            Log.LogInfo("POINT_SELECTION_HOOKS_INSTALLED; runtime hits remain to be verified");
        }
        catch (Exception error)
        {
            // Only CommonDeduction is disabled. The PointSelection handler remains set.
            _pointSelectionHarmony.UnpatchSelf(); CommonDeduction?.Reset(); CommonDeduction = null;
            Log.LogError($"POINT_SELECTION_INSTALL_FAILED {error}"); Speech.Speak(Loc.Get("DeductionFailed"));
        }
    }

    /// <summary>
    /// Unlike the other Disable helpers, this one returns early when already null, so its failure
    /// message is spoken at most once.
    /// </summary>
    void DisableIdentification()
    {
        if (Identification == null) return;
        Identification.Reset(); Identification = null; Speech?.Speak(Loc.Get("IdentifyFailed"));
    }

    /// <summary>
    /// Resets and nulls both handlers even if they are already null. Both failure messages are
    /// spoken every time this is called.
    /// </summary>
    void DisablePointSelection()
    {
        PointSelection?.Reset(); CommonDeduction?.Reset();
        PointSelection = null; CommonDeduction = null;
        Speech?.Speak(Loc.Get("PointFailed")); Speech?.Speak(Loc.Get("DeductionFailed"));
    }

    /// <summary>
    /// Speaks BookFailed on every call, whether or not Books was set.
    /// </summary>
    void DisableBooks()
    {
        Books?.Reset(); Books = null; Speech?.Speak(Loc.Get("BookFailed"));
    }

    void DisableBookSorting()
    {
        BookSorting?.Reset(); BookSorting = null; Speech?.Speak(Loc.Get("BookSortingFailed"));
    }

    void DisableWeaponComparison()
    {
        WeaponComparison?.Reset(); WeaponComparison = null; Speech?.Speak(Loc.Get("WeaponComparisonFailed"));
    }

    void DisableRubbing()
    {
        Rubbing?.Reset();
        Rubbing = null;
        Speech?.Speak(Loc.Get("RubbingFailed"));
    }

    void DisableTestimony()
    {
        Testimony?.Reset(); Testimony = null; Speech?.Speak(Loc.Get("TestimonyFailed"));
    }

    /// <summary>
    /// The reverse of InitializeOnUnityThread. Static delegates in ModRuntime, TolkSpeech, ModAudio
    /// and StoryText are cleared early, then handlers are reset. Each feature group's Harmony is
    /// unpatched next to its handler, the remaining groups are unpatched after that, and Speech is
    /// disposed last so no reset runs after it is gone.
    /// </summary>
    internal void ShutdownOnUnityThread()
    {
        PromptLanguage?.Reset(); PromptLanguage = null; Credits?.Reset(); Credits = null; Panel?.Dispose(); Panel = null; DeveloperMessage?.Reset(); DeveloperMessage = null;
        // Clears the delegates that capture preferences and the config entry, and switches
        // DebugEnabled back to false.
        ModRuntime.RunningInvincibility = null; ModRuntime.SetRunningInvincibility = null; ModRuntime.DebugEnabled = false; ModRuntime.Keys = null; ModRuntime.Settings = null;
        ModAudio.Resolve = null; TolkSpeech.ManualInterrupt = null; TolkSpeech.InterruptionMode = null; TolkSpeech.InputSample = null; VoicedSubtitles = null; NativeHints?.Reset(); NativeHints = null; StoryText.InlineSprites = null; Cursor?.Reset(); Cursor = null; Pause?.Reset(); Pause = null; Menu?.Reset();
        Settings?.Reset();
        Chapter?.Reset(); Story?.Reset(); Saves?.Reset(); Popups?.Reset(); Evidence?.Reset();
        Characters?.Reset(); History?.Reset(); Favorites?.Reset(); Skins?.Reset(); CollectionMenu?.Reset(); Achievements?.Reset(); HiddenEntries?.Reset(); Endings?.Reset();
        // Each minigame handler is reset, nulled and has its own Harmony group unpatched together,
        // matching how a failed install removes them.
        MapReady?.Reset(); Exploration?.Reset(); Terrain?.Reset(); Hints?.Reset(); Mysteries?.Reset(); Investigation?.Reset(); Autopsy?.Reset(); ItemInspection?.Reset(); ItemInspection = null; ReagentMixing?.Reset(); ReagentMixing = null; FuseConnection?.Reset(); FuseConnection = null; LockPicking?.Reset(true); LockPicking = null; _lockPickingHarmony?.UnpatchSelf(); Stealth?.Reset(); Stealth = null; _stealthHarmony?.UnpatchSelf(); StealthFailure?.Reset(true); StealthFailure = null; ClueRelevance?.Reset(); ClueRelevance = null; _clueRelevanceHarmony?.UnpatchSelf(); DeductiveInference?.Reset(); DeductiveInference = null; TrickDeduction?.Reset(true); TrickDeduction = null; Running?.Reset(true); Running = null; _runningHarmony?.UnpatchSelf(); RedBook?.Reset(true); RedBook = null;
        Telegraph?.Reset(); Telegraph = null; _telegraphHarmony?.UnpatchSelf();
        Notices?.Reset(); Submissions?.Reset(); Unlocking?.Reset(); GameOver?.Reset(); Identification?.Reset(); PointSelection?.Reset();
        CommonDeduction?.Reset(); Rubbing?.Reset(); Rubbing = null; Books?.Reset(); Books = null; BookSorting?.Reset(); BookSorting = null; WeaponComparison?.Reset(); WeaponComparison = null; Testimony?.Reset(); Testimony = null; Debate?.Reset(); Debate = null; BubbleArtwork?.Reset(); BubbleArtwork = null; StoryMedia?.Reset(); StoryMedia = null; Health?.Reset(); Health = null;
        // The handlers reset earlier but not yet nulled are cleared here, after all Reset calls
        // have run.
        Menu = null; Settings = null; Chapter = null; Story = null; Saves = null; Popups = null; Evidence = null; Characters = null; History = null; Favorites = null; Skins = null; CollectionMenu = null; Achievements = null; HiddenEntries = null; Endings = null; MapReady = null; Exploration = null; Terrain = null; Hints = null; Mysteries = null; Investigation = null; Autopsy = null;
        Notices = null; Submissions = null; Unlocking = null; GameOver = null; Identification = null; PointSelection = null; CommonDeduction = null;
        // Unpatches the groups whose handlers were only reset above. Each field uses ?. because
        // Load may have returned before any Harmony was created.
        _harmony?.UnpatchSelf(); _settingsHarmony?.UnpatchSelf(); _chapterHarmony?.UnpatchSelf(); _storyHarmony?.UnpatchSelf(); _systemUiHarmony?.UnpatchSelf();
        _explorationHarmony?.UnpatchSelf(); _investigationHarmony?.UnpatchSelf(); _pointSelectionHarmony?.UnpatchSelf(); _bubbleArtworkHarmony?.UnpatchSelf();
        _telegraphHarmony?.UnpatchSelf(); _noticeHarmony?.UnpatchSelf();
        // Speech is disposed after every handler reset, and Instance is cleared last.
        Speech?.Dispose(); Speech = null; Instance = null;
    }
}
