/*
 * Hooks game view lifecycle, UI selection and CanvasGroup interactability with Harmony postfixes,
 * and fans each event out to the plugin's feature components. Install runs with a Harmony
 * instance, resolves each target by reflection and binds it by name to a private static callback
 * in this class. Each callback reaches the components through Plugin.Instance with
 * null-conditional calls, so a missing plugin instance or component skips only that call. Calls
 * run in the listed order. Disabled also sends modal-closed notices to particular component
 * groups, depending on which view script was turned off.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BelbeMex.MainMenu;

internal static class MainMenuPatches
{
    /// <summary>
    /// Patches are applied one at a time, so when a later lookup fails and throws, the hooks
    /// already applied earlier in this method stay in place.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        // OnEnable, OnDisable and Start are looked up as parameterless methods on BaseView, and
        // each one gets its own callback.
        Patch(harmony, AccessTools.Method(typeof(BaseView), "OnEnable", Type.EmptyTypes), "Enabled");
        Patch(harmony, AccessTools.Method(typeof(BaseView), "OnDisable", Type.EmptyTypes), "Disabled");
        Patch(harmony, AccessTools.Method(typeof(BaseView), "Start", Type.EmptyTypes), "Started");
        // The two-parameter overload of SetSelectedGameObject is named explicitly, so only calls
        // through that overload reach Selected.
        Patch(harmony, AccessTools.Method(typeof(EventSystem), "SetSelectedGameObject", new[] { typeof(GameObject), typeof(BaseEventData) }), "Selected");
        // Nothing here filters assignments, so the callback sees each call to the setter, whether
        // or not the value actually changes.
        Patch(
            harmony,
            AccessTools.PropertySetter(typeof(CanvasGroup), "interactable"),
            "InteractableChanged");
    }

    /// <summary>
    /// The callback string must match the name of a static method in this class; Harmony fills its
    /// __instance parameter with the patched object.
    /// </summary>
    private static void Patch(
        Harmony harmony,
        MethodInfo? target,
        string callback)
    {
        // A null target means reflection found no such member; the exception names the callback so
        // that the failing hook can be identified.
        if (target == null)
        {
            throw new MissingMethodException("Missing menu hook: " + callback);
        }

        // Only a postfix is attached, so each callback runs after the game's method returns and
        // returns nothing itself.
        harmony.Patch(target, postfix: new HarmonyMethod(typeof(MainMenuPatches), callback));
    }

    /// <summary>
    /// Runs after every BaseView.OnEnable and passes the view to each component in turn.
    /// PromptLanguage takes no view, so every enabled view affects it the same way.
    /// </summary>
    private static void Enabled(BaseView __instance)
    {
        Plugin.Instance?.PromptLanguage?.OnEnabled();
        Plugin.Instance?.MapReady?.OnEnabled(__instance);
        Plugin.Instance?.Credits?.OnEnabled(__instance);
        Plugin.Instance?.DeveloperMessage?.OnEnabled(__instance);
        Plugin.Instance?.NativeHints?.OnEnabled(__instance);
        Plugin.Instance?.Cursor?.OnEnabled(__instance);
        Plugin.Instance?.Stealth?.OnEnabled(__instance);
        Plugin.Instance?.StealthFailure?.OnEnabled(__instance);
        Plugin.Instance?.ClueRelevance?.OnEnabled(__instance);
        Plugin.Instance?.LockPicking?.OnEnabled(__instance);
        // Pause is not told which view was enabled; its input is sealed at this point in the
        // order, after LockPicking and before DeductiveInference.
        Plugin.Instance?.Pause?.SealInput();
        Plugin.Instance?.DeductiveInference?.OnEnabled(__instance);
        Plugin.Instance?.TrickDeduction?.OnEnabled(__instance);
        Plugin.Instance?.Running?.OnEnabled(__instance);
        Plugin.Instance?.RedBook?.OnEnabled(__instance);
        Plugin.Instance?.Telegraph?.OnEnabled(__instance);
        Plugin.Instance?.FuseConnection?.OnEnabled(__instance);
        Plugin.Instance?.ReagentMixing?.OnEnabled(__instance);
        Plugin.Instance?.Health?.OnEnabled(__instance);
        Plugin.Instance?.StoryMedia?.OnEnabled(__instance);
        Plugin.Instance?.Debate?.OnEnabled(__instance);
        Plugin.Instance?.Testimony?.OnEnabled(__instance);
        Plugin.Instance?.BookSorting?.OnEnabled(__instance);
        Plugin.Instance?.WeaponComparison?.OnEnabled(__instance);
        Plugin.Instance?.Books?.OnEnabled(__instance);
        Plugin.Instance?.ItemInspection?.OnEnabled(__instance);
        Plugin.Instance?.Rubbing?.OnEnabled(__instance);
        Plugin.Instance?.PointSelection?.OnEnabled(__instance);
        Plugin.Instance?.CommonDeduction?.OnEnabled(__instance);
        Plugin.Instance?.Identification?.OnEnabled(__instance);
        Plugin.Instance?.GameOver?.OnEnabled(__instance);
        Plugin.Instance?.Unlocking?.OnEnabled(__instance);
        Plugin.Instance?.Menu?.OnEnabled(__instance);
        Plugin.Instance?.Settings?.OnEnabled(__instance);
        Plugin.Instance?.Chapter?.OnEnabled(__instance);
        Plugin.Instance?.Saves?.OnEnabled(__instance);
        Plugin.Instance?.Popups?.OnEnabled(__instance);
        Plugin.Instance?.Notices?.OnEnabled(__instance);
        Plugin.Instance?.Story?.OnEnabled(__instance);
        Plugin.Instance?.Submissions?.OnEnabled(__instance);
        Plugin.Instance?.Evidence?.OnEnabled(__instance);
        Plugin.Instance?.Characters?.OnEnabled(__instance);
        Plugin.Instance?.History?.OnEnabled(__instance);
        Plugin.Instance?.Favorites?.OnEnabled(__instance);
        Plugin.Instance?.Skins?.OnEnabled(__instance);
        Plugin.Instance?.CollectionMenu?.OnEnabled(__instance);
        Plugin.Instance?.Achievements?.OnEnabled(__instance);
        Plugin.Instance?.HiddenEntries?.OnEnabled(__instance);
        Plugin.Instance?.Endings?.OnEnabled(__instance);
        Plugin.Instance?.Exploration?.OnEnabled(__instance);
        Plugin.Instance?.Terrain?.OnEnabled(__instance);
        Plugin.Instance?.Hints?.OnEnabled(__instance);
        Plugin.Instance?.Mysteries?.OnEnabled(__instance);
        Plugin.Instance?.Investigation?.OnEnabled(__instance);
        Plugin.Instance?.Autopsy?.OnEnabled(__instance);
    }

    /// <summary>
    /// Runs after every BaseView.OnDisable. All plain per-component disable calls come first.
    /// Modal-closed notices follow, for the groups whose trigger list matches HotFixScriptName, so
    /// each component sees its own disable before any modal-closed notice.
    /// </summary>
    private static void Disabled(BaseView __instance)
    {
        Plugin.Instance?.MapReady?.OnDisabled(__instance);
        Plugin.Instance?.Credits?.OnDisabled(__instance);
        Plugin.Instance?.DeveloperMessage?.OnDisabled(__instance);
        Plugin.Instance?.NativeHints?.OnDisabled(__instance);
        Plugin.Instance?.Cursor?.OnDisabled(__instance);
        Plugin.Instance?.Stealth?.OnDisabled(__instance);
        Plugin.Instance?.StealthFailure?.OnDisabled(__instance);
        Plugin.Instance?.ClueRelevance?.OnDisabled(__instance);
        Plugin.Instance?.LockPicking?.OnDisabled(__instance);
        Plugin.Instance?.DeductiveInference?.OnDisabled(__instance);
        Plugin.Instance?.TrickDeduction?.OnDisabled(__instance);
        Plugin.Instance?.Running?.OnDisabled(__instance);
        Plugin.Instance?.RedBook?.OnDisabled(__instance);
        Plugin.Instance?.Telegraph?.OnDisabled(__instance);
        Plugin.Instance?.FuseConnection?.OnDisabled(__instance);
        Plugin.Instance?.ReagentMixing?.OnDisabled(__instance);
        Plugin.Instance?.Health?.OnDisabled(__instance);
        Plugin.Instance?.StoryMedia?.OnDisabled(__instance);
        // Names are matched both with and without the HotFix_Project. prefix; a null
        // HotFixScriptName matches no pattern and yields false.
        bool answerSavedModal = __instance.HotFixScriptName is
            "NormalPop" or "ContinuePage" or
            "HotFix_Project.NormalPop" or
            "HotFix_Project.ContinuePage";
        Plugin.Instance?.Debate?.OnDisabled(__instance);
        Plugin.Instance?.Testimony?.OnDisabled(__instance);
        Plugin.Instance?.BookSorting?.OnDisabled(__instance);
        Plugin.Instance?.WeaponComparison?.OnDisabled(__instance);
        Plugin.Instance?.Books?.OnDisabled(__instance);
        Plugin.Instance?.ItemInspection?.OnDisabled(__instance);
        Plugin.Instance?.Rubbing?.OnDisabled(__instance);
        Plugin.Instance?.PointSelection?.OnDisabled(__instance);
        Plugin.Instance?.CommonDeduction?.OnDisabled(__instance);
        Plugin.Instance?.Identification?.OnDisabled(__instance);
        Plugin.Instance?.GameOver?.OnDisabled(__instance);
        Plugin.Instance?.Unlocking?.OnDisabled(__instance);
        Plugin.Instance?.Menu?.OnDisabled(__instance);
        Plugin.Instance?.Settings?.OnDisabled(__instance);
        Plugin.Instance?.Chapter?.OnDisabled(__instance);
        Plugin.Instance?.Saves?.OnDisabled(__instance);
        Plugin.Instance?.Popups?.OnDisabled(__instance);
        Plugin.Instance?.Notices?.OnDisabled(__instance);
        Plugin.Instance?.Story?.OnDisabled(__instance);
        Plugin.Instance?.Submissions?.OnDisabled(__instance);
        Plugin.Instance?.Evidence?.OnDisabled(__instance);
        Plugin.Instance?.Characters?.OnDisabled(__instance);
        Plugin.Instance?.History?.OnDisabled(__instance);
        Plugin.Instance?.Favorites?.OnDisabled(__instance);
        Plugin.Instance?.Skins?.OnDisabled(__instance);
        Plugin.Instance?.CollectionMenu?.OnDisabled(__instance);
        Plugin.Instance?.Achievements?.OnDisabled(__instance);
        Plugin.Instance?.HiddenEntries?.OnDisabled(__instance);
        Plugin.Instance?.Endings?.OnDisabled(__instance);
        Plugin.Instance?.Exploration?.OnDisabled(__instance);
        Plugin.Instance?.Terrain?.OnDisabled(__instance);
        Plugin.Instance?.Hints?.OnDisabled(__instance);
        Plugin.Instance?.Mysteries?.OnDisabled(__instance);
        Plugin.Instance?.Investigation?.OnDisabled(__instance);
        Plugin.Instance?.Autopsy?.OnDisabled(__instance);
        // Only the two pop-up views notify GameOver, Saves and Settings.
        if (answerSavedModal)
        {
            Plugin.Instance?.GameOver?.OnModalClosed();
            Plugin.Instance?.Saves?.OnModalClosed();
            Plugin.Instance?.Settings?.OnModalClosed();
        }
        // The pop-up views, the settings page and the save/load page notify this wider group.
        // Notices, Hints, Mysteries, Investigation and Autopsy get OnModalClosed only here.
        if (answerSavedModal || __instance.HotFixScriptName is
            "SettingPage" or "SaveOrLoadGamePage" or
            "HotFix_Project.SettingPage" or
            "HotFix_Project.SaveOrLoadGamePage")
        {
            Plugin.Instance?.Submissions?.OnModalClosed();
            Plugin.Instance?.Evidence?.OnModalClosed();
            Plugin.Instance?.Characters?.OnModalClosed();
            Plugin.Instance?.History?.OnModalClosed();
            Plugin.Instance?.Favorites?.OnModalClosed();
            Plugin.Instance?.Skins?.OnModalClosed();
            Plugin.Instance?.CollectionMenu?.OnModalClosed();
            Plugin.Instance?.Achievements?.OnModalClosed();
            Plugin.Instance?.Endings?.OnModalClosed();
            Plugin.Instance?.Notices?.OnModalClosed();
            Plugin.Instance?.Hints?.OnModalClosed();
            Plugin.Instance?.Mysteries?.OnModalClosed();
            Plugin.Instance?.Investigation?.OnModalClosed();
            Plugin.Instance?.Autopsy?.OnModalClosed();
        }
        // The third trigger list also includes the pop-ups and the save/load page, so a pop-up
        // fires all three blocks and SaveOrLoadGamePage fires the last two. BubbleArtwork gets no
        // other call from this class.
        if (answerSavedModal || __instance.HotFixScriptName is
            "MenuPanel" or "SaveOrLoadGamePage" or "BagPanel" or "AchievementMainPanel" or "IdentifyCriminalPage" or "SubmitPanel" or
            "HotFix_Project.MenuPanel" or "HotFix_Project.SaveOrLoadGamePage" or "HotFix_Project.BagPanel" or
            "HotFix_Project.AchievementMainPanel" or "HotFix_Project.IdentifyCriminalPage" or "HotFix_Project.SubmitPanel")
        {
            Plugin.Instance?.Story?.OnModalClosed();
            Plugin.Instance?.BubbleArtwork?.OnModalClosed();
            Plugin.Instance?.StoryMedia?.OnModalClosed();
        }
    }

    /// <summary>
    /// Runs after every BaseView.Start. PromptLanguage, NativeHints, Health, StoryMedia, Saves and
    /// Popups receive OnEnabled here instead of OnStarted, so for them a start is handled like
    /// another enable. Credits, DeveloperMessage, Cursor, Chapter, HiddenEntries, Terrain, Hints,
    /// Mysteries and Pause get nothing here. Exploration is called before the deduction components
    /// rather than near the end as in Enabled.
    /// </summary>
    private static void Started(BaseView __instance)
    {
        Plugin.Instance?.PromptLanguage?.OnEnabled();
        Plugin.Instance?.MapReady?.OnStarted(__instance);
        Plugin.Instance?.NativeHints?.OnEnabled(__instance);
        Plugin.Instance?.Stealth?.OnStarted(__instance);
        Plugin.Instance?.StealthFailure?.OnStarted(__instance);
        Plugin.Instance?.ClueRelevance?.OnStarted(__instance);
        Plugin.Instance?.LockPicking?.OnStarted(__instance);
        Plugin.Instance?.Exploration?.OnStarted(__instance);
        Plugin.Instance?.DeductiveInference?.OnStarted(__instance);
        Plugin.Instance?.TrickDeduction?.OnStarted(__instance);
        Plugin.Instance?.Running?.OnStarted(__instance);
        Plugin.Instance?.RedBook?.OnStarted(__instance);
        Plugin.Instance?.Telegraph?.OnStarted(__instance);
        Plugin.Instance?.FuseConnection?.OnStarted(__instance);
        Plugin.Instance?.ReagentMixing?.OnStarted(__instance);
        Plugin.Instance?.Health?.OnEnabled(__instance);
        Plugin.Instance?.StoryMedia?.OnEnabled(__instance);
        Plugin.Instance?.Debate?.OnStarted(__instance);
        Plugin.Instance?.Testimony?.OnStarted(__instance);
        Plugin.Instance?.BookSorting?.OnStarted(__instance);
        Plugin.Instance?.WeaponComparison?.OnStarted(__instance);
        Plugin.Instance?.Books?.OnStarted(__instance);
        Plugin.Instance?.ItemInspection?.OnStarted(__instance);
        Plugin.Instance?.Rubbing?.OnStarted(__instance);
        Plugin.Instance?.PointSelection?.OnStarted(__instance);
        Plugin.Instance?.CommonDeduction?.OnStarted(__instance);
        Plugin.Instance?.Identification?.OnStarted(__instance);
        Plugin.Instance?.GameOver?.OnStarted(__instance);
        Plugin.Instance?.Unlocking?.OnStarted(__instance);
        Plugin.Instance?.Menu?.OnStarted(__instance);
        Plugin.Instance?.Settings?.OnStarted(__instance);
        Plugin.Instance?.Saves?.OnEnabled(__instance);
        Plugin.Instance?.Popups?.OnEnabled(__instance);
        Plugin.Instance?.Notices?.OnStarted(__instance);
        Plugin.Instance?.Story?.OnStarted(__instance);
        Plugin.Instance?.Submissions?.OnStarted(__instance);
        Plugin.Instance?.Evidence?.OnStarted(__instance);
        Plugin.Instance?.Characters?.OnStarted(__instance);
        Plugin.Instance?.History?.OnStarted(__instance);
        Plugin.Instance?.Favorites?.OnStarted(__instance);
        Plugin.Instance?.Skins?.OnStarted(__instance);
        Plugin.Instance?.CollectionMenu?.OnStarted(__instance);
        Plugin.Instance?.Achievements?.OnStarted(__instance);
        Plugin.Instance?.Endings?.OnStarted(__instance);
        Plugin.Instance?.Investigation?.OnStarted(__instance);
        Plugin.Instance?.Autopsy?.OnStarted(__instance);
    }

    /// <summary>
    /// Runs after each SetSelectedGameObject call on the patched overload and hands the EventSystem
    /// to a narrower set of components than the lifecycle hooks; NativeHints is notified without
    /// it.
    /// </summary>
    private static void Selected(EventSystem __instance)
    {
        Plugin.Instance?.NativeHints?.OnSelectionChanged();
        Plugin.Instance?.Cursor?.OnSelectionChanged(__instance);
        Plugin.Instance?.Debate?.OnSelectionChanged(__instance);
        Plugin.Instance?.Testimony?.OnSelectionChanged(__instance);
        Plugin.Instance?.Menu?.OnSelectionChanged(__instance);
        Plugin.Instance?.Settings?.OnSelectionChanged(__instance);
        Plugin.Instance?.Chapter?.OnSelectionChanged(__instance);
        Plugin.Instance?.Saves?.OnSelectionChanged(__instance);
        Plugin.Instance?.Popups?.OnSelectionChanged(__instance);
        Plugin.Instance?.Story?.OnSelectionChanged(__instance);
        Plugin.Instance?.Submissions?.OnSelectionChanged(__instance);
        Plugin.Instance?.Evidence?.OnSelectionChanged(__instance);
        Plugin.Instance?.Characters?.OnSelectionChanged(__instance);
        Plugin.Instance?.History?.OnSelectionChanged(__instance);
        Plugin.Instance?.Favorites?.OnSelectionChanged(__instance);
        Plugin.Instance?.CollectionMenu?.OnSelectionChanged(__instance);
        Plugin.Instance?.Achievements?.OnSelectionChanged(__instance);
        Plugin.Instance?.HiddenEntries?.OnSelectionChanged(__instance);
        Plugin.Instance?.Endings?.OnSelectionChanged(__instance);
        Plugin.Instance?.Exploration?.OnSelectionChanged(__instance);
    }

    /// <summary>
    /// __0 binds to the setter's first argument, which is the value just assigned to interactable,
    /// and __instance is the CanvasGroup that received it.
    /// </summary>
    private static void InteractableChanged(CanvasGroup __instance, bool __0)
    {
        // Each listed component gets every group and value, including groups from unrelated views,
        // because no filtering happens here.
        Plugin.Instance?.ClueRelevance?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.LockPicking?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.DeductiveInference?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.TrickDeduction?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.Running?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.RedBook?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.Telegraph?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.FuseConnection?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.ReagentMixing?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.Debate?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.Testimony?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.BookSorting?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.WeaponComparison?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.ItemInspection?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.Rubbing?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.PointSelection?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.CommonDeduction?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.Identification?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.Menu?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.Unlocking?.OnInteractableChanged(__instance, __0);
        Plugin.Instance?.Autopsy?.OnInteractableChanged(__instance, __0);
    }
}
