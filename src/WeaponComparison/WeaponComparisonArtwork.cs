/*
 * Matches sprites from one asset bundle, whose path and SHA-256 are held as constants, to resource
 * keys by name and exact size.
 */
namespace BelbeMex.WeaponComparison;

internal static class WeaponComparisonArtwork
{
    internal const string Source
        = "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/"
        + "mainasset_assets_art_ui_小游戏.bundle";
    internal const string Sha256
        = "5BB6B953425CF3B8C7CA19A8B3854AA6D6CAC141E45BDEA2B7F9B4A770850E1C";

    internal static string? ResourceKey(
        string sprite,
        string texture,
        float x,
        float y,
        float width,
        float height,
        int textureWidth,
        int textureHeight)
    {
        // A sprite qualifies only if it fills its whole texture under the same name; anything
        // cropped or offset returns null before the size lookup.
        if (sprite != texture || x != 0f || y != 0f
            || width != textureWidth || height != textureHeight)
        {
            return null;
        }
        return (sprite, width, height) switch
        {
            ("compare_game_ui_xiangao", 1396f, 906f)
                => "WeaponComparisonBody",
            ("compare_game_ui_leihen", 391f, 127f)
                => "WeaponComparisonMarks",
            _ => null
        };
    }
}
