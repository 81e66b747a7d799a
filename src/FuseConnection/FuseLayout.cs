/*
 * Holds two asset bundle paths, each paired with an uppercase hex SHA-256 string, and a table of
 * ten named slot positions. It matches a measured position and kind to a slot name, and checks
 * sprite measurements against the fixed values for each kind.
 */
namespace BelbeMex.FuseConnection;

internal static class FuseLayout
{
    internal const string LayoutSource =
        "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_minigame_chapter_3_minigame.bundle";
    internal const string LayoutSha256 =
        "DBF48CEAD34A841552F9AE824367974FDEF7E64E57D99DFC5DA61CA55E4FB5EC";
    internal const string ArtSource =
        "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_ui_小游戏.bundle";
    internal const string ArtSha256 =
        "5BB6B953425CF3B8C7CA19A8B3854AA6D6CAC141E45BDEA2B7F9B4A770850E1C";
    /// <summary>
    /// Kind is 0 or 1 in every entry; no two entries share coordinates, so Place finds at most one.
    /// </summary>
    internal static readonly (float X, float Y, int Kind, string Name)[] Positions =
    [
        (-467.2f, 202.9f, 1, "FuseTopLeft"), (-20.6f, 230.6f, 1, "FuseTopMiddle"), (427.6f, 202.9f, 1, "FuseTopRight"),
        (-348.7f, 11.2f, 0, "FuseMiddleLeft"), (-20.6f, 11.2f, 1, "FuseMiddleMiddle"), (309.9f, 11.2f, 0, "FuseMiddleRight"),
        (-535.3f, -200.3f, 0, "FuseBottomLeft"), (-185.0f, -200.3f, 0, "FuseBottomMiddleLeft"),
        (158.3f, -200.3f, 1, "FuseBottomMiddleRight"), (489.0f, -200.3f, 0, "FuseBottomRight")
    ];
    internal static string Place(float x, float y, int kind)
    {
        // SingleOrDefault gives null when nothing matches, for example (-20.6, 230.6) with kind 0,
        // and "FuseTopMiddle" for the same point with kind 1.
        return Positions.Where(p => Near(p.X, x) && Near(p.Y, y) && p.Kind == kind)
            .Select(p => p.Name).SingleOrDefault();
    }
    /// <summary>
    /// Tolerance is 0.01, so 309.905 matches 309.9; NaN or infinity never matches.
    /// </summary>
    internal static bool Near(float a, float b) => float.IsFinite(a) && float.IsFinite(b) && Math.Abs(a - b) < 0.01f;
    internal static bool MatchesSprite(int kind, string sprite, string texture, float x, float y,
        float width, float height, int textureWidth, int textureHeight)
    {
        // Only kinds 0 and 1 pass. The sprite and texture names must both equal the name for that
        // kind, the rect must start at 0,0, and it must be 174x72 for kind 1 or 173x73 for kind 0,
        // with the texture exactly the rect's size.
        return kind is 0 or 1 && sprite == (kind == 1 ? "Circuit_Zheng" : "Circuit_Fu") && texture == sprite
            && x == 0 && y == 0 && width == (kind == 1 ? 174 : 173) && height == (kind == 1 ? 72 : 73)
            && textureWidth == width && textureHeight == height;
    }
}
