/*
 * Describes sprite art by name, expected size and a string key, and lists bundle paths paired with
 * hex strings. Match maps a sprite to an Art entry, but only when the sprite covers its whole
 * texture at the origin. Kind and SpansGround are carried per entry without being read here.
 */
using System;

namespace BelbeMex.Running;

internal static class RunningArtwork {
    /// <summary>
    /// Kind defaults to 0; the list uses 0, 1 and 2. SpansGround defaults to false and is set on
    /// three entries.
    /// </summary>
    internal sealed record Art(string Name, int Width, int Height, string Key, int Kind = 0, bool SpansGround = false);

    /// <summary>
    /// Names need not be unique as keys: several entries share a Key, and Match picks the first
    /// entry whose name and all four sizes agree.
    /// </summary>
    internal static readonly Art[] Pictures = [
        new("zhangai_1", 316, 195, "RunningArtChair"), new("zhangai_2", 236, 213, "RunningArtChair"),
        new("zhangai_3", 94, 38, "RunningArtBoard"), new("zhangai_4", 60, 36, "RunningArtStone"),
        new("zhangai_6", 234, 54, "RunningArtBoard"), new("zhangai_7", 278, 125, "RunningArtBoard", 0, true),
        new("平木板", 236, 37, "RunningArtBoard"), new("斜木板", 270, 125, "RunningArtSlantedBoard", 0, true),
        new("碎木堆一", 378, 208, "RunningArtWoodPile"), new("碎木堆二", 589, 335, "RunningArtWoodPile"),
        new("dimianwupin1", 799, 227, "RunningArtBoard"), new("dimianwupin3", 1368, 584, "RunningArtDebris", 0, true),
        new("hou", 561, 1003, "RunningArtDoor", 1), new("qian", 951, 1309, "RunningArtDoor", 1),
        new("完整的木门1you", 922, 1276, "RunningArtDoor", 1), new("完整的木门1zuo", 605, 1070, "RunningArtDoor", 1),
        new("左侧碎门", 796, 1070, "RunningArtBrokenDoor", 1), new("右侧碎门", 582, 1314, "RunningArtBrokenDoor", 1),
        new("头悬梁一", 93, 215, "RunningArtHangingWood", 2), new("头悬梁二", 51, 157, "RunningArtHangingWood", 2),
        new("zhuwangyou", 1705, 612, "RunningArtWeb", 2), new("zhuwangzuo", 1874, 638, "RunningArtWeb", 2),
        new("jipinzhuozi", 752, 497, "RunningArtTable", 2), new("yigui", 354, 436, "RunningArtCabinet", 2),
        new("yiguidakai", 354, 436, "RunningArtOpenCabinet", 2),
    ];

    /// <summary>
    /// Each entry pairs a relative bundle path with a 64-digit hex string.
    /// </summary>
    internal static readonly (string Path, string Hash)[] Sources = [
        ("shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_spine_environment_spine_c4.bundle", "BF2495FCF633922BC81CC35916127D068BEBF1F852F71AF501650384D24BA92C"),
        ("shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_minigame_chapter_4_minigame.bundle", "8A5115F46197C8CB40052AD189B3620A49CF1D55AA3136E4388C8A8C1951CC26"),
        ("shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c4_c4_runningman.bundle", "6BDE05A3CFAF7568B8D0A46B3985668E1295B711CD80E436AB69DC784302251B"),
        ("shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_scene_c1_scene_c1_scene_indoor.bundle", "21CADB4CA393A1D66A8C9F76A96F7D2AC5DFAD5C9310956B9EF77E531A067EA4"),
        ("shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_scene_c4_scene_citang.bundle", "FEA58C5FFB098C9D968E7830CA4792473404A1F8EF7F090BC297A300FCF122E9"),
        ("shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_ui_小游戏.bundle", "5BB6B953425CF3B8C7CA19A8B3854AA6D6CAC141E45BDEA2B7F9B4A770850E1C"),
        ("shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_spine_c4_c4_npc_yanqiang.bundle", "68AE49FBFF5495B23314001AC1CAC857C3E66EFF940ABDD89229197B71C98A68"),
    ];

    /// <summary>
    /// Returns null unless x and y are both 0 and the sprite name equals the texture name. The
    /// Art's size must also equal both the sprite rect and the texture size. For example,
    /// "zhangai_4" at 0,0 with a 60x36 rect on a 60x36 texture matches, while the same rect on a
    /// 64x36 texture returns null, as Array.Find does when nothing matches.
    /// </summary>
    internal static Art Match(string name, string texture, float x, float y, float width, float height, int textureWidth, int textureHeight) =>
        x != 0f || y != 0f || name != texture ? null : Array.Find(Pictures, a => a.Name == name && a.Width == width && a.Height == height && a.Width == textureWidth && a.Height == textureHeight);
}
