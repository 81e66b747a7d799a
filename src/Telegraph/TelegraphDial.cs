/*
 * Holds a fixed table of eleven dial gears, each with an angle, atlas position, pixel size and
 * text key. Gears can be looked up by angle alone or by a full sprite description that must agree
 * with one row.
 */
using System;
using System.Linq;

namespace BelbeMex.Telegraph;

internal static class TelegraphDial
{
    internal const string Source = "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_minigame_chapter_3_minigame.bundle";
    internal const string SourceSha256 = "DBF48CEAD34A841552F9AE824367974FDEF7E64E57D99DFC5DA61CA55E4FB5EC";
    internal const string ArtSource = "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_ui_小游戏.bundle";
    internal const string ArtSha256 = "5BB6B953425CF3B8C7CA19A8B3854AA6D6CAC141E45BDEA2B7F9B4A770850E1C";
    internal static readonly (string Key, float Angle, float AtlasX, float AtlasY, int Width, int Height, string TextKey)[] Gears =
    [
        ("1", 0, 253.6f, 5.9f, 152, 146, "TelegraphAhead3"),
        ("2", 24.7f, 229.1f, 118.2f, 181, 164, "TelegraphAhead2"),
        ("3", 50, 169.6f, 185.9f, 178, 178, "TelegraphAhead1"),
        ("4", 75, 73.5f, 226.6f, 147, 159, "TelegraphAheadSlow"),
        ("5", 102, -66.1f, 230.6f, 142, 167, "TelegraphStandBy"),
        ("6", 127.6f, -160.2f, 192.9f, 173, 185, "TelegraphStopEngine"),
        ("7", 154, -224.6f, 118.2f, 175, 170, "TelegraphTurnEngine"),
        ("8", 182, -249.5f, 6.9f, 152, 148, "TelegraphAsternSlow"),
        ("9", 205, -237, -116.7f, 177, 155, "TelegraphAstern1"),
        ("10", 230, -180.9f, -202.3f, 183, 176, "TelegraphAstern2"),
        ("11", 253, -93.5f, -251.5f, 155, 167, "TelegraphAstern3")
    ];
    /// <summary>
    /// Tolerates float noise under 0.01; NaN or infinity never matches.
    /// </summary>
    internal static bool Near(float a, float b) => float.IsFinite(a) && float.IsFinite(b) && Math.Abs(a - b) < .01f;
    /// <summary>
    /// Wraps the difference into [-180, 180), so 0 and 360 match: (0 - 360 + 540) % 360 - 180 = 0.
    /// </summary>
    internal static bool SameAngle(float a, float b) => float.IsFinite(a) && float.IsFinite(b) && a >= 0 && a <= 360 && b >= 0 && b <= 360 && Math.Abs(((a - b + 540) % 360) - 180) < .1f;
    /// <summary>
    /// Table angles sit at least 20 degrees apart, so at most one gear falls within 0.1; returns
    /// null when none does or the angle is outside 0–360.
    /// </summary>
    internal static string? AtAngle(float angle) => Gears.Where(g => SameAngle(angle, g.Angle)).Select(g => g.Key).SingleOrDefault();
    /// <summary>
    /// Returns the text key only when every value fits one row: sprite and texture named as the id,
    /// zero rx and ry, and sizes exactly equal; otherwise null.
    /// </summary>
    internal static string? TextKey(string id, float angle, float x, float y, string sprite, string texture, float rx, float ry,
        float width, float height, int textureWidth, int textureHeight) =>
        Gears.Where(g => g.Key == id && Near(g.Angle, angle) && Near(g.AtlasX, x) && Near(g.AtlasY, y) && sprite == id && texture == id &&
            rx == 0 && ry == 0 && width == g.Width && height == g.Height && textureWidth == g.Width && textureHeight == g.Height).Select(g => g.TextKey).SingleOrDefault();
}
