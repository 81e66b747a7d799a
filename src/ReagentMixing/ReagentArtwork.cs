/*
 * Recognises one piece of artwork by exact name and size, and keeps two bundle paths, each paired
 * with a 64-character hex digest.
 */
namespace BelbeMex.ReagentMixing;

internal static class ReagentArtwork
{
    internal const string PageSource = "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_minigame_chapter_2minigame.bundle";
    internal const string PageSha256 = "B65B5AFBE6B0E92553C0260CA1395D66A8BADC9CA57D93A4FC70A4AC095778FC";
    internal const string ImageSource = "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_ui_小游戏.bundle";
    internal const string ImageSha256 = "5BB6B953425CF3B8C7CA19A8B3854AA6D6CAC141E45BDEA2B7F9B4A770850E1C";

    /// <summary>
    /// Null names fail the literal comparisons. The float sizes are compared exactly, so a sprite
    /// of 747 by 931.5 is rejected even with a matching 747 by 931 texture.
    /// </summary>
    internal static bool IsRecipe(
        string? sprite,
        string? texture,
        float width,
        float height,
        int textureWidth,
        int textureHeight) =>
        sprite == "配方展开" && texture == "配方展开" &&
        width == 747 && height == 931 &&
        textureWidth == 747 && textureHeight == 931;
}
