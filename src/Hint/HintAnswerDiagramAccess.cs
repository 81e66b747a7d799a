/*
 * Turns the hint page's answer diagram into spoken text, but only when the answer is shown and
 * committed, the line matches one expected token, and exactly one matching diagram image is
 * visible in the given scroll. Read wraps the work so that any exception gives null, and only the
 * first few failures are logged. ReadCurrent makes the checks and then passes
 * HintAnswerDiagram.Read a name lookup, a localized pair formatter and a title. Whether two game
 * asset bundles match their stored SHA-256 digests is worked out once and cached.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using BepInEx;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.Exploration;
using BelbeMex.Localization;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Hint;

internal static class HintAnswerDiagramAccess
{
    /// <summary>
    /// Cached result of Sources; null until the first check runs.
    /// </summary>
    static bool? _sources;
    /// <summary>
    /// Failure counter; the post-increment test lets values 0 to 3 through, so at most four
    /// failures are logged.
    /// </summary>
    static int _failures;

    /// <summary>
    /// Hashes each bundle under the game's StreamingAssets folder and compares it to the stored
    /// digest. Convert.ToHexString gives uppercase hex, so plain string equality works. The first
    /// missing file or mismatch stores false and returns at once, and later calls reuse the cached
    /// value.
    /// </summary>
    static bool Sources()
    {
        if (_sources is { } v) return v;
        foreach (var (name, hash) in new[]
        {
            ("mainasset_assets_art_hint.bundle", "C71662BD5A709F36169F7BABE7A68BA8ADED2D762B7E6BD7D8A23C54B23699C4"),
            ("mainasset_assets_minigame_chapter_5-2_minigame.bundle", "3382BDF5071C49C77022EF5B77F2668B58F926CC03F1D3FCC1862741BCE3AEDC")
        })
        {
            var path = Path.Combine(Paths.GameRootPath, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset", name);
            if (!File.Exists(path)) return (_sources = false) == true;
            using var raw = File.OpenRead(path);
            using var sha = SHA256.Create();
            if (Convert.ToHexString(sha.ComputeHash(raw)) != hash)
                return (_sources = false) == true;
        }
        return (_sources = true) == true;
    }

    /// <summary>
    /// Asks the hotfix app domain's UIUtil.GetMultiLanguageStr for a localized name, keyed by the
    /// id in invariant digits plus "_name" (id 3 gives "3_name"). A null result reaches
    /// StoryText.Clean as null.
    /// </summary>
    static string Name(int id)
    {
        return StoryText.Clean(
            MainEnter.Instance.appdomain.Invoke("HotFix_Project.UIUtil", "GetMultiLanguageStr", null,
                new Il2CppReferenceArray<Il2CppSystem.Object>(new Il2CppSystem.Object[]
                {
                    (Il2CppSystem.String)("ClueRelevance_" + "线索关联"),
                    (Il2CppSystem.String)(id.ToString(CultureInfo.InvariantCulture) + "_name")
                }))
            ?.ToString());
    }

    internal static string Read(BaseView page, UI.MixedScroll scroll, bool answerVisible, bool committed, string token,
        Action<string> log = null)
    {
        try { return ReadCurrent(page, scroll, answerVisible, committed, token); }
        catch (Exception exception)
        {
            // Every exception still returns null; logging stops after four so a repeating error
            // cannot flood the log.
            if (_failures++ < 4) log?.Invoke("HINT_ANSWER_DIAGRAM_UNAVAILABLE " + exception);
            return null;
        }
    }

    static string ReadCurrent(BaseView page, UI.MixedScroll scroll, bool answerVisible, bool committed, string token)
    {
        // Each guard returns null, and the caller then keeps the original line. The scroll must
        // also sit under the page, so a scroll from another view is ignored.
        if (!answerVisible || !committed || token != "c3cecf1c90672d74ba705058da5cf153*"
            || !page.Active() || !scroll
            || !scroll.transform.IsChildOf(page.transform)) return null;
        var images = scroll.GetComponentsInChildren<Image>(true);
        // More than 32 images means this is not the expected diagram layout, so the scan is
        // skipped.
        if (images.Length > 32) return null;
        var count = 0;
        foreach (var image in images)
        {
            // Skips images that are disabled, fully transparent themselves or through a parent, or
            // hidden.
            if (!image || !image.isActiveAndEnabled || image.color.a <= 0 || image.canvasRenderer.GetInheritedAlpha() <= 0
                || !image.transform.Shown()) continue;
            var sprite = image.overrideSprite;
            if (sprite && sprite.texture && ((UnityEngine.Object)sprite).name == "C5_xiansuoguanlian"
                && ((UnityEngine.Object)sprite.texture).name == "C5_xiansuoguanlian"
                && sprite.rect == new Rect(0, 0, 518, 275)
                && sprite.texture.width == 518 && sprite.texture.height == 275) count++;
        }
        // Zero matches or several matches both give null.
        if (count != 1) return null;
        return HintAnswerDiagram.Read(answerVisible, committed, true, Sources(), Name,
            (left, visual, right) => string.Format(Loc.Culture, Loc.Get("HintClueDiagramPair"), left, visual, right),
            Loc.Get("HintClueDiagramTitle"));
    }
}
