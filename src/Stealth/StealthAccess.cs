using System;
using System.IO;
using BepInEx;
using System.Security.Cryptography;
using BelbeMex.Investigation;
using BelbeMex.SystemUi;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BelbeMex.Stealth;

/// <summary>
/// Checks game bundle files against expected SHA-256 hashes and tests whether play is interrupted
/// or a UI element is fully visible.
/// </summary>
internal static class StealthAccess
{
    internal const string FlowPath = "Chapter_5/夜晚潜入剧情";

    /// <summary>
    /// Scene true selects the two scene and flow-config bundles; false selects the two
    /// failure-panel UI bundles. The first missing or mismatched file returns false.
    /// </summary>
    internal static bool Verify(bool scene)
    {
        var files = scene
            ? new (string Name, string Hash)[] { ("mainasset_assets_scene_chapter_5_chapter_5-shanghai.bundle", "AA6DCB9FC5C2115651DDCC4D64B8CF4834C66BBD7C12ECF67F6E70B6692F4BBF"), ("mainasset_assets__游戏流程配置文件_chapter_5.bundle", "E8E49DA605373D29E09AA8A97214F6B4DD0E39EF31D0042EB6481692B94F5FFC") }
            : new (string Name, string Hash)[] { ("mainasset_assets_uiprefabs_hotfixuiui_stealthgamefailurepanel.bundle", "97643E9ADB8AF58684D01349C2308E849CB3FA50FCABA525B5F6AD9744D75726"), ("mainasset_assets_art_ui_破案失败.bundle", "7B6DA539375CF640C51C5901ECDF8BEF2F15D1FA8ACDF455B52720B8C333D41B") };
        foreach (var (name, hash) in files)
        {
            var path = Path.Combine(Paths.GameRootPath, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset", name);
            if (!File.Exists(path)) return false;
            using var stream = File.OpenRead(path); using var sha = SHA256.Create();
            // Convert.ToHexString gives uppercase hex, so the expected strings must also be
            // uppercase to match.
            if (Convert.ToHexString(sha.ComputeHash(stream)) != hash) return false;
        }
        return true;
    }

    internal static bool LoadingOrPaused()
    {
        if (!Application.isFocused || Plugin.Instance?.Pause?.IsPaused == true) return true;
        var loading = UiAccess.StaticValue("HotFix_Project.SceneLoadingScreenManager", "LoadingView")?.TryCast<GameObject>();
        var manager = UiAccess.StaticValue("HotFix_Project.SceneManager", "instance"); var controller = UiAccess.StaticValue("HotFix_Project.GameController", "Instance");
        // A missing scene manager or game controller counts as loading, so callers wait instead of
        // reading a null instance.
        return (loading != null && loading.activeInHierarchy) || manager == null || InvestigationAccess.Bool(manager, "IsChangeScene") || controller == null || InvestigationAccess.Bool(controller, "paused");
    }

    /// <summary>
    /// Walks from target up through every parent to the root, so an ancestor that is hidden or
    /// faded hides the target too.
    /// </summary>
    internal static bool FullyShown(Transform target)
    {
        for (var node = target; node != null; node = node.parent)
        {
            if (!node.gameObject.activeInHierarchy) return false; var group = node.GetComponent<CanvasGroup>();
            // Any alpha below 1 fails, so a parent group at 0.99 returns false.
            if (group != null && group.alpha < 1f) return false;
        }
        return true;
    }
}
