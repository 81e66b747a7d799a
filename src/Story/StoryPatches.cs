/*
 * Hooks game dialog text effects, TextMeshPro and uGUI text setters, GameObject.SetActive,
 * CanvasGroup and text alpha or colour setters, the video controller's events, and Image sprite,
 * colour and disable calls, then passes each intercepted call to feature handlers on
 * Plugin.Instance. Install must run with a Harmony instance before any of these callbacks can
 * fire. It resolves every target through AccessTools, and Patch throws on the first missing one,
 * so hooks applied before that point stay in place while later ones are never applied. Each
 * callback reaches its handlers through null-conditional access, so a null plugin or a null
 * feature is skipped without error. The order of calls inside a callback is the order in which
 * handlers observe the same event.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RenderHeads.Media.AVProVideo;
using TMPro;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.UI;
namespace BelbeMex.Story;

internal static class StoryPatches {
    /// <summary>
    /// Each entry binds one game method to one callback below by name. The callbacks' parameter
    /// names follow Harmony's injection conventions: __instance is the patched object and __0, __1
    /// are its positional arguments.
    /// </summary>
    internal static void Install(Harmony harmony) {
        // Postfix on ContentPrepare(string), so the Prepared handlers run after the effect has
        // taken in its new content.
        Patch(harmony, AccessTools.Method(typeof(DialogTextEffect), nameof(DialogTextEffect.ContentPrepare), new[] { typeof(string) }), nameof(Prepared));
        // The animated and immediate variants both go to Playing as prefixes, so handlers see the
        // line before its display starts, whichever path shows it.
        Patch(harmony, AccessTools.Method(typeof(DialogTextEffect), nameof(DialogTextEffect.ShowTextAnim), new[] { typeof(Il2CppSystem.Action) }), nameof(Playing), true);
        Patch(harmony, AccessTools.Method(typeof(DialogTextEffect), nameof(DialogTextEffect.ShowTextAnimImmediately), new[] { typeof(Il2CppSystem.Action) }), nameof(Playing), true);
        // Property setters are hooked for every assignment anywhere in the game, so TmpChanged,
        // TextChanged and the alpha and colour callbacks run very often and every handler they
        // call is on a hot path.
        Patch(harmony, AccessTools.PropertySetter(typeof(TMP_Text), nameof(TMP_Text.text)), nameof(TmpChanged));
        Patch(harmony, AccessTools.PropertySetter(typeof(Text), nameof(Text.text)), nameof(TextChanged));
        Patch(harmony, AccessTools.Method(typeof(UiAutoBgText), nameof(UiAutoBgText.SetTextMesh), new[] { typeof(string) }), nameof(BubbleWritten));
        // SetActive is patched on every GameObject, so ActiveChanged fires for all activation
        // changes in the game, not only those of story UI.
        Patch(harmony, AccessTools.Method(typeof(GameObject), nameof(GameObject.SetActive), new[] { typeof(bool) }), nameof(ActiveChanged));
        Patch(harmony, AccessTools.PropertySetter(typeof(CanvasGroup), nameof(CanvasGroup.alpha)), nameof(AlphaChanged));
        Patch(harmony, AccessTools.PropertySetter(typeof(TMP_Text), nameof(TMP_Text.alpha)), nameof(TextAlphaChanged));
        Patch(harmony, AccessTools.PropertySetter(typeof(TMP_Text), nameof(TMP_Text.color)), nameof(TextColorChanged));
        // The exact three-parameter list selects this overload of OnVideoEvent; the callback binds
        // only the first two arguments, which Harmony permits.
        Patch(harmony, AccessTools.Method(typeof(PrevVideoCtrl), nameof(PrevVideoCtrl.OnVideoEvent), new[] {
            typeof(MediaPlayer),
            typeof(MediaPlayerEvent.EventType),
            typeof(ErrorCode)
        }), nameof(VideoEvent), true);
        // Type.EmptyTypes selects the parameterless overload; the same form is used for
        // Image.OnDisable and for TrackSprite, which is looked up by its string name.
        Patch(harmony, AccessTools.Method(typeof(PrevVideoCtrl), nameof(PrevVideoCtrl.OnDisable), Type.EmptyTypes), nameof(VideoDisabled));
        // TrackSprite and the sprite setter both route to ImageChanged, so its handlers can be
        // reached from either hook.
        Patch(harmony, AccessTools.Method(typeof(Image), "TrackSprite", Type.EmptyTypes), nameof(ImageChanged));
        Patch(harmony, AccessTools.Method(typeof(Image), nameof(Image.OnDisable), Type.EmptyTypes), nameof(ImageDisabled));
        Patch(harmony, AccessTools.PropertySetter(typeof(Image), nameof(Image.sprite)), nameof(ImageChanged));
        // The Graphic.color setter covers every Graphic subclass; GraphicChanged narrows to Image
        // where a handler needs one.
        Patch(harmony, AccessTools.PropertySetter(typeof(Graphic), nameof(Graphic.color)), nameof(GraphicChanged));
    }

    /// <summary>
    /// Resolves the callback by name on StoryPatches, so the string passed in must match one of the
    /// private static methods in this class.
    /// </summary>
    private static void Patch(Harmony harmony, MethodInfo method, string callback, bool prefix = false) {
        // A null target throws with the callback's name, not the target's, so the error message
        // identifies which hook line failed.
        if (method == null) throw new MissingMethodException("Missing story hook: " + callback);
        HarmonyMethod hook = new(typeof(StoryPatches), callback);
        // With prefix true the hook is passed in the prefix slot and null as the postfix,
        // otherwise the reverse; for example Patch(h, m, nameof(Playing), true) becomes
        // harmony.Patch(m, hook, null).
        harmony.Patch(method, prefix ? hook : null, prefix ? null : hook);
    }

    /// <summary>
    /// Runs after ContentPrepare, from Stealth through to Story, in the order listed.
    /// </summary>
    private static void Prepared(DialogTextEffect __instance) {
        Plugin.Instance?.Stealth?.OnPrepared(__instance);
        Plugin.Instance?.ClueRelevance?.OnPrepared(__instance);
        Plugin.Instance?.LockPicking?.OnPrepared(__instance);
        Plugin.Instance?.DeductiveInference?.OnPrepared(__instance);
        Plugin.Instance?.TrickDeduction?.OnPrepared(__instance);
        Plugin.Instance?.Debate?.OnPrepared(__instance);
        Plugin.Instance?.Testimony?.OnPrepared(__instance);
        Plugin.Instance?.Books?.OnPrepared(__instance);
        Plugin.Instance?.Story?.OnPrepared(__instance);
    }

    /// <summary>
    /// Runs before ShowTextAnim or ShowTextAnimImmediately; Evidence is notified last, after Story.
    /// </summary>
    private static void Playing(DialogTextEffect __instance) {
        Plugin.Instance?.Testimony?.OnPlaying(__instance);
        Plugin.Instance?.Books?.OnPlaying(__instance);
        Plugin.Instance?.Story?.OnPlaying(__instance);
        Plugin.Instance?.Evidence?.OnPlaying(__instance);
    }

    /// <summary>
    /// Each TMP_Text assignment is offered to every listed feature in turn; each handler receives
    /// the component itself and reads whatever it needs from it.
    /// </summary>
    private static void TmpChanged(TMP_Text __instance) {
        Plugin.Instance?.Credits?.OnTextChanged(__instance);
        Plugin.Instance?.NativeHints?.OnTextChanged(__instance);
        Plugin.Instance?.Menu?.OnPresentationText(__instance);
        Plugin.Instance?.StealthFailure?.OnTextChanged(__instance);
        Plugin.Instance?.ClueRelevance?.OnTextChanged(__instance);
        Plugin.Instance?.DeductiveInference?.OnTextChanged(__instance);
        Plugin.Instance?.TrickDeduction?.OnTextChanged(__instance);
        Plugin.Instance?.ReagentMixing?.OnTextChanged(__instance);
        Plugin.Instance?.Debate?.OnTextChanged(__instance);
        Plugin.Instance?.Testimony?.OnTextChanged(__instance);
        Plugin.Instance?.WeaponComparison?.OnTextChanged(__instance);
        Plugin.Instance?.Books?.OnTextChanged(__instance);
        Plugin.Instance?.PointSelection?.OnTextChanged(__instance);
        Plugin.Instance?.CommonDeduction?.OnTextChanged(__instance);
        Plugin.Instance?.Identification?.OnTextChanged(__instance);
        Plugin.Instance?.GameOver?.OnTextChanged(__instance);
        Plugin.Instance?.Unlocking?.OnTextChanged(__instance);
        Plugin.Instance?.Notices?.OnTextChanged(__instance);
        Plugin.Instance?.Story?.OnTextChanged(__instance);
        Plugin.Instance?.Saves?.OnTextChanged(__instance);
        Plugin.Instance?.Popups?.OnTextChanged(__instance);
        Plugin.Instance?.Submissions?.OnTextChanged(__instance);
        Plugin.Instance?.Evidence?.OnTextChanged(__instance);
        Plugin.Instance?.Characters?.OnTextChanged(__instance);
        Plugin.Instance?.History?.OnTextChanged(__instance);
        Plugin.Instance?.Favorites?.OnTextChanged(__instance);
        Plugin.Instance?.Skins?.OnTextChanged(__instance);
        Plugin.Instance?.Achievements?.OnTextChanged(__instance);
        Plugin.Instance?.HiddenEntries?.OnTextChanged(__instance);
        Plugin.Instance?.Endings?.OnTextChanged(__instance);
        Plugin.Instance?.Exploration?.OnTextChanged(__instance);
        Plugin.Instance?.Hints?.OnTextChanged(__instance);
        Plugin.Instance?.Mysteries?.OnTextChanged(__instance);
        Plugin.Instance?.Autopsy?.OnTextChanged(__instance);
    }

    /// <summary>
    /// Legacy uGUI Text changes reach only Notices and Story.
    /// </summary>
    private static void TextChanged(Text __instance) {
        Plugin.Instance?.Notices?.OnTextChanged(__instance);
        Plugin.Instance?.Story?.OnTextChanged(__instance);
    }

    /// <summary>
    /// Unity's implicit bool check makes sure both the bubble and its textMesh still exist before
    /// the mesh goes to the handlers that take a TMP_Text, while Story receives the bubble itself
    /// even when that check fails.
    /// </summary>
    private static void BubbleWritten(UiAutoBgText __instance) {
        if (__instance && __instance.textMesh) {
            Plugin.Instance?.PointSelection?.OnTextChanged(__instance.textMesh);
            Plugin.Instance?.CommonDeduction?.OnTextChanged(__instance.textMesh);
        }
        Plugin.Instance?.Story?.OnBubbleWritten(__instance);
    }

    /// <summary>
    /// __0 is the requested active state; Cursor, Menu, StoryMedia, Notices and Story take it, and
    /// the other handlers receive only the object.
    /// </summary>
    private static void ActiveChanged(GameObject __instance, bool __0) {
        Plugin.Instance?.Credits?.OnActiveChanged(__instance);
        Plugin.Instance?.DeveloperMessage?.OnActiveChanged(__instance);
        Plugin.Instance?.NativeHints?.OnActiveChanged(__instance);
        Plugin.Instance?.Cursor?.OnActiveChanged(__instance, __0);
        Plugin.Instance?.Menu?.OnPresentationActive(__instance, __0);
        Plugin.Instance?.Stealth?.OnActiveChanged(__instance);
        Plugin.Instance?.StealthFailure?.OnActiveChanged(__instance);
        Plugin.Instance?.ClueRelevance?.OnActiveChanged(__instance);
        Plugin.Instance?.LockPicking?.OnActiveChanged(__instance);
        Plugin.Instance?.DeductiveInference?.OnActiveChanged(__instance);
        Plugin.Instance?.TrickDeduction?.OnActiveChanged(__instance);
        Plugin.Instance?.Running?.OnActiveChanged(__instance);
        Plugin.Instance?.RedBook?.OnActiveChanged(__instance);
        Plugin.Instance?.Telegraph?.OnActiveChanged(__instance);
        Plugin.Instance?.FuseConnection?.OnActiveChanged(__instance);
        Plugin.Instance?.ReagentMixing?.OnActiveChanged(__instance);
        Plugin.Instance?.Health?.OnActiveChanged(__instance);
        Plugin.Instance?.StoryMedia?.OnActiveChanged(__instance, __0);
        Plugin.Instance?.Debate?.OnActiveChanged(__instance);
        Plugin.Instance?.Testimony?.OnActiveChanged(__instance);
        Plugin.Instance?.BookSorting?.OnActiveChanged(__instance);
        Plugin.Instance?.WeaponComparison?.OnActiveChanged(__instance);
        Plugin.Instance?.Books?.OnActiveChanged(__instance);
        Plugin.Instance?.ItemInspection?.OnActiveChanged(__instance);
        Plugin.Instance?.Rubbing?.OnActiveChanged(__instance);
        Plugin.Instance?.PointSelection?.OnActiveChanged(__instance);
        Plugin.Instance?.CommonDeduction?.OnActiveChanged(__instance);
        Plugin.Instance?.Identification?.OnActiveChanged(__instance);
        Plugin.Instance?.GameOver?.OnActiveChanged(__instance);
        Plugin.Instance?.Unlocking?.OnActiveChanged(__instance);
        Plugin.Instance?.Notices?.OnActiveChanged(__instance, __0);
        Plugin.Instance?.Story?.OnActiveChanged(__instance, __0);
        Plugin.Instance?.Saves?.OnActiveChanged(__instance);
        Plugin.Instance?.Submissions?.OnActiveChanged(__instance);
        Plugin.Instance?.Evidence?.OnActiveChanged(__instance);
        Plugin.Instance?.Characters?.OnActiveChanged(__instance);
        Plugin.Instance?.History?.OnActiveChanged(__instance);
        Plugin.Instance?.Favorites?.OnActiveChanged(__instance);
        Plugin.Instance?.Skins?.OnActiveChanged(__instance);
        Plugin.Instance?.CollectionMenu?.OnActiveChanged(__instance);
        Plugin.Instance?.Achievements?.OnActiveChanged(__instance);
        Plugin.Instance?.HiddenEntries?.OnActiveChanged(__instance);
        Plugin.Instance?.Endings?.OnActiveChanged(__instance);
        Plugin.Instance?.Exploration?.OnActiveChanged(__instance);
        Plugin.Instance?.Hints?.OnActiveChanged(__instance);
        Plugin.Instance?.Mysteries?.OnActiveChanged(__instance);
        Plugin.Instance?.Investigation?.OnActiveChanged(__instance);
        Plugin.Instance?.Autopsy?.OnActiveChanged(__instance);
    }

    /// <summary>
    /// __0 is the alpha just assigned; Credits, NativeHints, Books, Popups, HiddenEntries,
    /// Evidence, Characters and History take only the group, and Autopsy uses OnGroupAlphaChanged,
    /// kept apart from its text-alpha OnAlphaChanged.
    /// </summary>
    private static void AlphaChanged(CanvasGroup __instance, float __0) {
        Plugin.Instance?.Credits?.OnAlphaChanged(__instance);
        Plugin.Instance?.NativeHints?.OnAlphaChanged(__instance);
        Plugin.Instance?.ClueRelevance?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.LockPicking?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.DeductiveInference?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.TrickDeduction?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Running?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.RedBook?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Telegraph?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.FuseConnection?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.ReagentMixing?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Health?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Debate?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Testimony?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.BookSorting?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.WeaponComparison?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Books?.OnAlphaChanged(__instance);
        Plugin.Instance?.ItemInspection?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Rubbing?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.PointSelection?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.CommonDeduction?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Identification?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.GameOver?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Unlocking?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Notices?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Story?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Menu?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Popups?.OnAlphaChanged(__instance);
        Plugin.Instance?.HiddenEntries?.OnAlphaChanged(__instance);
        Plugin.Instance?.Submissions?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Evidence?.OnAlphaChanged(__instance);
        Plugin.Instance?.Characters?.OnAlphaChanged(__instance);
        Plugin.Instance?.History?.OnAlphaChanged(__instance);
        Plugin.Instance?.Favorites?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Skins?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Hints?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Mysteries?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Investigation?.OnAlphaChanged(__instance, __0);
        Plugin.Instance?.Autopsy?.OnGroupAlphaChanged(__instance, __0);
    }

    /// <summary>
    /// The TMP alpha setter drives visibility handlers; Credits and PointSelection treat it as a
    /// text change and get no value.
    /// </summary>
    private static void TextAlphaChanged(TMP_Text __instance, float __0) {
        Plugin.Instance?.Credits?.OnTextChanged(__instance);
        Plugin.Instance?.NativeHints?.OnTextVisibilityChanged(__instance);
        Plugin.Instance?.Debate?.OnTextVisibilityChanged(__instance, __0);
        Plugin.Instance?.Testimony?.OnTextVisibilityChanged(__instance, __0);
        Plugin.Instance?.PointSelection?.OnTextChanged(__instance);
        Plugin.Instance?.CommonDeduction?.OnTextVisibilityChanged(__instance);
        Plugin.Instance?.Notices?.OnTextAlphaChanged(__instance, __0);
        Plugin.Instance?.Story?.OnTextAlphaChanged(__instance, __0);
        Plugin.Instance?.Autopsy?.OnAlphaChanged(__instance, __0);
    }

    /// <summary>
    /// The colour setter passes the colour's alpha channel to the same alpha-taking handlers; for
    /// example a colour of (1, 1, 1, 0) gives __0.a = 0, the same as setting alpha to 0.
    /// Identification is notified here but not on the alpha setter.
    /// </summary>
    private static void TextColorChanged(TMP_Text __instance, Color __0) {
        Plugin.Instance?.Credits?.OnTextChanged(__instance);
        Plugin.Instance?.NativeHints?.OnTextVisibilityChanged(__instance);
        Plugin.Instance?.Debate?.OnTextVisibilityChanged(__instance, __0.a);
        Plugin.Instance?.Testimony?.OnTextVisibilityChanged(__instance, __0.a);
        Plugin.Instance?.PointSelection?.OnTextChanged(__instance);
        Plugin.Instance?.CommonDeduction?.OnTextVisibilityChanged(__instance);
        Plugin.Instance?.Identification?.OnTextChanged(__instance);
        Plugin.Instance?.Notices?.OnTextAlphaChanged(__instance, __0.a);
        Plugin.Instance?.Story?.OnTextAlphaChanged(__instance, __0.a);
        Plugin.Instance?.Autopsy?.OnAlphaChanged(__instance, __0.a);
    }

    /// <summary>
    /// As a prefix this runs before the controller handles the event; Pause observes the media
    /// player first, then Story and StoryMedia get the controller, player and event type.
    /// </summary>
    private static void VideoEvent(PrevVideoCtrl __instance, MediaPlayer __0, MediaPlayerEvent.EventType __1) {
        Plugin.Instance?.Pause?.ObserveVideo(__0);
        Plugin.Instance?.Story?.OnVideoEvent(__instance, __0, __1);
        Plugin.Instance?.StoryMedia?.OnOpeningVideoEvent(__instance, __0, __1);
    }
    /// <summary>
    /// On disable, Story is notified before StoryMedia, matching the order in VideoEvent.
    /// </summary>
    private static void VideoDisabled(PrevVideoCtrl __instance) {
        Plugin.Instance?.Story?.OnVideoDisabled(__instance);
        Plugin.Instance?.StoryMedia?.OnOpeningVideoDisabled(__instance);
    }
    /// <summary>
    /// DeveloperMessage and NativeHints treat a disabled image as an image change, while Story has
    /// its own disable handler.
    /// </summary>
    private static void ImageDisabled(Image __instance) {
        Plugin.Instance?.DeveloperMessage?.OnImageChanged(__instance);
        Plugin.Instance?.NativeHints?.OnImageChanged(__instance);
        Plugin.Instance?.Story?.OnImageDisabled(__instance);
    }

    /// <summary>
    /// Shared by the TrackSprite method and the sprite setter; several features take the Image
    /// through their Graphic-typed OnGraphicChanged.
    /// </summary>
    private static void ImageChanged(Image __instance) {
        Plugin.Instance?.Hints?.OnImageChanged(__instance);
        Plugin.Instance?.DeveloperMessage?.OnImageChanged(__instance);
        Plugin.Instance?.NativeHints?.OnImageChanged(__instance);
        Plugin.Instance?.StealthFailure?.OnGraphicChanged(__instance);
        Plugin.Instance?.LockPicking?.OnGraphicChanged(__instance);
        Plugin.Instance?.DeductiveInference?.OnGraphicChanged(__instance);
        Plugin.Instance?.Running?.OnGraphicChanged(__instance);
        Plugin.Instance?.FuseConnection?.OnGraphicChanged(__instance);
        Plugin.Instance?.ReagentMixing?.OnGraphicChanged(__instance);
        Plugin.Instance?.BookSorting?.OnImageChanged(__instance);
        Plugin.Instance?.WeaponComparison?.OnImageChanged(__instance);
        Plugin.Instance?.Books?.OnImageChanged(__instance);
        Plugin.Instance?.PointSelection?.OnImageChanged(__instance);
        Plugin.Instance?.Unlocking?.OnImageChanged(__instance);
        Plugin.Instance?.Story?.OnImageChanged(__instance);
        Plugin.Instance?.Autopsy?.OnImageChanged(__instance);
    }

    /// <summary>
    /// TryCast&lt;Image&gt; yields null for a Graphic that is not an Image. NativeHints receives
    /// that result unchecked, the Image-only handlers run only when the cast succeeded, and the
    /// Graphic-level handlers receive every graphic.
    /// </summary>
    private static void GraphicChanged(Graphic __instance) {
        Plugin.Instance?.NativeHints?.OnImageChanged(__instance.TryCast<Image>());
        Plugin.Instance?.LockPicking?.OnGraphicChanged(__instance);
        Plugin.Instance?.DeductiveInference?.OnGraphicChanged(__instance);
        Plugin.Instance?.Running?.OnGraphicChanged(__instance);
        Plugin.Instance?.FuseConnection?.OnGraphicChanged(__instance);
        Plugin.Instance?.ReagentMixing?.OnGraphicChanged(__instance);
        var image = __instance.TryCast<Image>();
        if (image) Plugin.Instance?.Hints?.OnImageChanged(image);
        if (image) Plugin.Instance?.DeveloperMessage?.OnImageChanged(image);
        if (image) Plugin.Instance?.BookSorting?.OnImageChanged(image);
        if (image) Plugin.Instance?.WeaponComparison?.OnImageChanged(image);
        if (image) Plugin.Instance?.Story?.OnImageChanged(image);
        Plugin.Instance?.Mysteries?.OnGraphicChanged(__instance);
        // Reads color.a after the setter has run, so Notices gets the alpha of the current colour
        // of any graphic, not only of text.
        Plugin.Instance?.Notices?.OnTextAlphaChanged(__instance, __instance.color.a);
    }
}
