/*
 * Turns a book page sprite into a localization key for its page text. A key is returned only when
 * the sprite covers its whole texture and the name and size match one of the listed pages. The
 * path and hash constants name the asset bundle that BookHandler hashes before it uses these
 * mappings.
 */
using UnityEngine;

namespace BelbeMex.Books;
internal static class BookArtworkText
{
    internal const string RelativePath = "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_ui_背包.bundle";
    internal const string Sha256 = "714A43A82124B4CB1DE4E6E005D94600A266EF9062ADB9F382277393D777027E";
    /// <summary>
    /// Key for pages whose artwork has no text of its own, kept apart from the null result that
    /// yields the unavailable message.
    /// </summary>
    internal const string Empty = "BookPageNoText";
    /// <summary>
    /// Returns null unless the sprite and texture names match, the rect starts at 0,0 and spans the
    /// whole texture, and the name and size pair is listed. For example, "shupi" at 813x1008 gives
    /// "BookCover", but "shupi" at 810x1023 falls through to null.
    /// </summary>
    internal static string? ResourceKey(string sprite, string texture, float x, float y, float width, float height, int textureWidth, int textureHeight)
        => sprite == texture && x == 0 && y == 0 && width == textureWidth && height == textureHeight ? sprite switch
        {
            "shupi" when width == 813 && height == 1008 => "BookCover",
            "shupi1" when width == 810 && height == 1023 => Empty,
            "C1_Icon_ZhiQiPu_Right_1" when width == 810 && height == 1023 => "BookBambooKnifeRight",
            "C1_Icon_ZhiQiPu_Left_1" when width == 839 && height == 1022 => "BookBambooKnifeLeft",
            "C1_Icon_ZhiQiPu_Right_2" when width == 810 && height == 1023 => "BookScabbardRight",
            "C1_Icon_ZhiQiPu_Left_2" when width == 839 && height == 1022 => "BookScabbardLeft",
            "C1_Icon_ZhiQiPu_Right_3" when width == 810 && height == 1023 => "BookRollingPinRight",
            "C1_Icon_ZhiQiPu_Left_3" when width == 839 && height == 1022 => "BookRollingPinLeft",
            "C1_Icon_ZhiQiPu_Right_4" when width == 810 && height == 1023 => "BookDaggerRight",
            "C1_Icon_ZhiQiPu_Left_4" when width == 839 && height == 1022 => "BookDaggerLeft",
            "C1_Icon_ZhiQiPu_Right_5" when width == 810 && height == 1023 => "BookBracerRight",
            "C1_Icon_ZhiQiPu_Left_5" when width == 839 && height == 1022 => "BookBracerLeft",
            "C1_Icon_ZhiQiPu_Right_6" when width == 810 && height == 1023 => "BookHoeRight",
            "C1_Icon_ZhiQiPu_Left_6" when width == 839 && height == 1022 => Empty,
            "C1_Icon_ZhiQiPu_Right_7" when width == 810 && height == 1023 => "BookReinforcedHoeRight",
            "C1_Icon_ZhiQiPu_Left_7" when width == 839 && height == 1022 => Empty,
            _ => null
        } : null;
}
