/*
 * Holds a fixed table of cue entries and picks a replacement asset for a sprite by exact name,
 * rectangle and language. Cues is a read-only array in which each entry gives two names, a
 * slash-separated path, two numbers, a bundle path and the hex string that goes with that bundle.
 * Caption is a lookup that reads no fields. It takes a sprite name, a texture name, a rectangle,
 * the texture size and a language string, and returns a new StoryAssetCaption or null. Neither
 * member uses the other, keeps state or changes anything, so they can be called in any order.
 */
using BelbeMex.Story;

namespace BelbeMex.BubbleArtwork;

/// <summary>
/// Static, with no constructor and no mutable state. Both members are internal, so only this
/// assembly can reach them.
/// </summary>
internal static class BubbleArtworkText
{
    /// <summary>
    /// Entries are grouped by bundle path, and every row with the same bundle path carries the same
    /// hex string, so the two must be edited together. The array stays in declaration order and
    /// nothing here sorts or indexes it, so duplicate first names such as the five "shouyaojingba"
    /// rows are separate entries. In every row the second number is larger than the first; for
    /// example, 4.9333 and 7.5 span about 2.57. Values such as 1.4333332777023315 are
    /// single-precision numbers written at double precision, so 1.4333 and this literal are not
    /// equal.
    /// </summary>
    internal static readonly BubbleCue[] Cues =
    [
        new("25ShenChiChaoGao", "25ShenChiChaoGao", "文字气泡/DHK02", 4.9333333969116210, 7.5000000000000000, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_1_2_c1_scene_cangshi.bundle", "EE5AD034499A7525A5BFFDE71CCE2B4848D20119FF5775EC81FEA44579D81BD7"),
        new("29ShenBeiMiYun", "29ShenBeiMiYun", "文字气泡/DHK02", 1.4333332777023315, 4.0000000000000000, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_1_2_c1_scene_cangshi.bundle", "EE5AD034499A7525A5BFFDE71CCE2B4848D20119FF5775EC81FEA44579D81BD7"),
        new("44AFuChiBaoZi", "44AFuChiBaoZi", "GameObject/01/DHK-31.1", 0.7500000000000000, 2.5000000000000000, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_1_2_c1_scene_cangshi.bundle", "EE5AD034499A7525A5BFFDE71CCE2B4848D20119FF5775EC81FEA44579D81BD7"),
        new("44AFuChiBaoZi", "44AFuChiBaoZi", "GameObject/02/DHK-31.2", 2.9166667461395264, 5.6666665077209473, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_1_2_c1_scene_cangshi.bundle", "EE5AD034499A7525A5BFFDE71CCE2B4848D20119FF5775EC81FEA44579D81BD7"),
        new("44AFuChiBaoZi", "44AFuChiBaoZi", "GameObject/03/DHK-31.3", 8.2500000000000000, 9.7500000000000000, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_1_2_c1_scene_cangshi.bundle", "EE5AD034499A7525A5BFFDE71CCE2B4848D20119FF5775EC81FEA44579D81BD7"),
        new("6ShenXunWenLv", "6ShenXunWenLv", "气泡对话/DHK01", 0.5833333134651184, 2.3333332538604736, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_1_2_c1_scene_cangshi.bundle", "EE5AD034499A7525A5BFFDE71CCE2B4848D20119FF5775EC81FEA44579D81BD7"),
        new("TheSailTimeline", "TheSail", "气泡文字/DHK-31.4", 5.0666666030883789, 8.3166666030883789, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_1_2_c1_scene_cangshi.bundle", "EE5AD034499A7525A5BFFDE71CCE2B4848D20119FF5775EC81FEA44579D81BD7"),
        new("shouyaojingba", "shouyaojingba", "气泡01/气泡对话01", 3.7500000000000000, 5.0000000000000000, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_1_2_c1_scene_cangshi.bundle", "EE5AD034499A7525A5BFFDE71CCE2B4848D20119FF5775EC81FEA44579D81BD7"),
        new("shouyaojingba", "shouyaojingba", "气泡02/气泡对话02", 5.2500000000000000, 7.0000000000000000, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_1_2_c1_scene_cangshi.bundle", "EE5AD034499A7525A5BFFDE71CCE2B4848D20119FF5775EC81FEA44579D81BD7"),
        new("shouyaojingba", "shouyaojingba", "气泡03/气泡对话03", 7.2500000000000000, 9.0000000000000000, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_1_2_c1_scene_cangshi.bundle", "EE5AD034499A7525A5BFFDE71CCE2B4848D20119FF5775EC81FEA44579D81BD7"),
        new("shouyaojingba", "shouyaojingba", "气泡04/气泡对话04", 9.2500000000000000, 10.500000000000000, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_1_2_c1_scene_cangshi.bundle", "EE5AD034499A7525A5BFFDE71CCE2B4848D20119FF5775EC81FEA44579D81BD7"),
        new("shouyaojingba", "shouyaojingba", "气泡05/气泡对话05", 10.750000000000000, 12.000000000000000, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_1_2_c1_scene_cangshi.bundle", "EE5AD034499A7525A5BFFDE71CCE2B4848D20119FF5775EC81FEA44579D81BD7"),
        new("18GangShuiBaoYiDong", "18GangShuiBaoYiDong", "对话框/DHK01/DHK", 0, 2.3333332538604736, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_2_c2_scene_tiechang.bundle", "F0EE3E4AB6788CF082F944420D91C732DA235C61C02DAF6918F95604F7C4F275"),
        new("18GangShuiBaoYiDong", "18GangShuiBaoYiDong", "对话框/DHK02/DHK", 25.666666666666668, 27.999999920527140,"shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_2_c2_scene_tiechang.bundle", "F0EE3E4AB6788CF082F944420D91C732DA235C61C02DAF6918F95604F7C4F275"),
        new("18GangShuiBaoYiDong", "18GangShuiBaoYiDong", "对话框/DHK04/DHK", 26.5, 28.833333253860474, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_2_c2_scene_tiechang.bundle", "F0EE3E4AB6788CF082F944420D91C732DA235C61C02DAF6918F95604F7C4F275"),
        new("18GangShuiBaoYiDong", "18GangShuiBaoYiDong", "对话框/DHK03/DHK", 28.333333333333332, 30.666666587193806,"shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_2_c2_scene_tiechang.bundle", "F0EE3E4AB6788CF082F944420D91C732DA235C61C02DAF6918F95604F7C4F275"),
        new("68AFuQianRuShi", "68AFuQianRuShi", "左边中心点/tl-68 对话01", 0.3333333432674408, 1.5,"shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_5_chapter_5-shanghai 2.bundle", "C27531C0120FCC08D670CD403C21BEBECB7294015D5A3DB6603875695219F7A4"),
        new("68AFuQianRuShi", "68AFuQianRuShi", "右边中心点2/tl-68 对话02", 1.8333333432674408, 3.5,"shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_5_chapter_5-shanghai 2.bundle", "C27531C0120FCC08D670CD403C21BEBECB7294015D5A3DB6603875695219F7A4"),
        new("68AFuQianRuShi", "68AFuQianRuShi", "左边中心点3/tl-68 对话03", 3.833333343267441, 5, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_5_chapter_5-shanghai 2.bundle", "C27531C0120FCC08D670CD403C21BEBECB7294015D5A3DB6603875695219F7A4"),
        new("68AFuQianRuShi", "68AFuQianRuShi", "右边中心点4/tl-68 对话04", 5.333333343267441, 7, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_5_chapter_5-shanghai 2.bundle", "C27531C0120FCC08D670CD403C21BEBECB7294015D5A3DB6603875695219F7A4"),
        new("68AFuQianRuShi", "68AFuQianRuShi", "右边中心点5/tl-68 对话05", 7.333333343267441, 8.5,"shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_5_chapter_5-shanghai 2.bundle", "C27531C0120FCC08D670CD403C21BEBECB7294015D5A3DB6603875695219F7A4"),
        new("68AFuQianRuShi", "68AFuQianRuShi", "左边中心点6/tl-68 对话06", 8.83333334326744, 10, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_5_chapter_5-shanghai 2.bundle", "C27531C0120FCC08D670CD403C21BEBECB7294015D5A3DB6603875695219F7A4"),
        new("84LuoChuanZhangDuiHua", "84LuoChuanZhangDuiHua", "船长背/对话1锚点/C5.TL84.01", 0.3333333432674408, 2, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_5_chapter_5-shanghai 3.bundle", "D3EF002FF43D97EC56144D65CA1ED3034AB25A3A3BEB0C4CE9892E5F66BD09C2"),
        new("84LuoChuanZhangDuiHua", "84LuoChuanZhangDuiHua", "船长背/对话2锚点/C5.TL84.02", 2.333333343267441, 5, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_5_chapter_5-shanghai 3.bundle", "D3EF002FF43D97EC56144D65CA1ED3034AB25A3A3BEB0C4CE9892E5F66BD09C2"),
        new("85AFuDuiHua", "85AFuDuiHua", "气泡1锚点/C5.TL85.01", 0.4166666567325592, 2, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_5_chapter_5-shanghai 3.bundle", "D3EF002FF43D97EC56144D65CA1ED3034AB25A3A3BEB0C4CE9892E5F66BD09C2"),
        new("85AFuDuiHua", "85AFuDuiHua", "气泡2锚点/C5.TL85.02", 2.416666656732559, 4.5,"shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_5_chapter_5-shanghai 3.bundle", "D3EF002FF43D97EC56144D65CA1ED3034AB25A3A3BEB0C4CE9892E5F66BD09C2")
    ];

    /// <summary>
    /// Returns a StoryAssetCaption holding an asset name, a bundle path and that bundle's hex
    /// string, or null when nothing matches. Matching runs in four steps: a whole-texture gate, an
    /// exact switch on the sprite name, a check that the texture name and size fit that case, and a
    /// switch on the language. Every comparison is exact and ordinal, so a sprite named "dhk02" or
    /// a language of "chinese_simplified" gets null. Each of the 56 asset names BubbleArtwork00 to
    /// BubbleArtwork55 is returned by only one branch.
    /// </summary>
    internal static StoryAssetCaption Caption(string sprite, string texture, float x, float y,
        int width, int height, int textureWidth, int textureHeight, string language)
    {
        // Only a sprite that starts at the texture origin and covers the whole texture can pass.
        // The float test is exact, so an x of 0.0001 fails here. Because width must equal
        // textureWidth, the width and height checks further down also fix the texture's size.
        if (x != 0f || y != 0f || width != textureWidth || height != textureHeight)
        {
            // This is the only early exit before the name switch. Any atlas sub-rectangle, such as
            // one at (0, 0) sized 100×58 on a 663×58 texture, gets null without its name being
            // read.
            return null;
        }
        // A null sprite name matches no case and falls through to the final null. A name with no
        // case also leaves without throwing.
        switch (sprite)
        {
            // This block's pattern repeats in most cases below. The texture name must equal the
            // sprite name and the size must match exactly. Then "Chinese_Traditional" returns an
            // asset from the traditional-art bundle and "Chinese_Simplified" one from a
            // per-chapter bundle. Any other language leaves the inner switch with no match, and
            // the break that follows sends control to the final null.
            case "C5.TL84.01":
                // 663×58 is the size this case needs. Since the gate above already tied width and
                // height to the texture, a 663×58 sprite on a 663×58 texture named "C5.TL84.01"
                // passes, while the same sprite on a 663×60 texture was already rejected.
                if (texture == "C5.TL84.01" && width==663&&height==58)
                {
                    // This language switch has no default, so a null or unknown language just ends
                    // the switch.
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork00", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork46", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c5.bundle", "C1EC8C133FFC9827ACDE85352C5F52CC5E6878F37B19658A4666572737E734D6");
                    }
                }
                // Control gets here when the texture name or size is wrong, or when the language
                // matched neither label. In all three cases the method ends at the final return
                // null.
                break;

            // Same as the block above: the same 663×58 size and the same two bundles, with a
            // different asset name for each language.
            case "C5.TL84.02":
                if (texture == "C5.TL84.02" && width==663&&height==58)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork01", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork47", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c5.bundle", "C1EC8C133FFC9827ACDE85352C5F52CC5E6878F37B19658A4666572737E734D6");
                    }
                }
                break;

            // Keeps the 663×58 pattern. The simplified asset again comes from the chapter-five
            // bundle, here BubbleArtwork48.
            case "C5.TL85.01":
                if (texture == "C5.TL85.01" && width==663&&height==58)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork02", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork48", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c5.bundle", "C1EC8C133FFC9827ACDE85352C5F52CC5E6878F37B19658A4666572737E734D6");
                    }
                }
                break;

            // This is the last of the four sprites whose simplified artwork comes from the
            // chapter-five bundle with a 663×58 size.
            case "C5.TL85.02":
                if (texture == "C5.TL85.02" && width==663&&height==58)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork03", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork49", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c5.bundle", "C1EC8C133FFC9827ACDE85352C5F52CC5E6878F37B19658A4666572737E734D6");
                    }
                }
                break;

            // The DHK-31 sprites get their simplified assets, 29 to 32, from the chapter-one
            // bundle rather than the chapter-five one.
            case "DHK-31.1":
                if (texture == "DHK-31.1" && width==663&&height==58)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork04", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork29", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c1.bundle", "8783AAD8E848BE9DB419CC065310ABF4E9D21E31D99EE8D346684A515801E0D5");
                    }
                }
                break;

            // This is the one DHK-31 variant that needs a height of 120 rather than 58. A 663×58
            // "DHK-31.2" sprite returns null.
            case "DHK-31.2":
                if (texture == "DHK-31.2" && width==663&&height==120)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork05", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork30", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c1.bundle", "8783AAD8E848BE9DB419CC065310ABF4E9D21E31D99EE8D346684A515801E0D5");
                    }
                }
                break;

            // Back to 663×58. Only the sprite name and the two asset numbers differ from the
            // DHK-31.1 case.
            case "DHK-31.3":
                if (texture == "DHK-31.3" && width==663&&height==58)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork06", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork31", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c1.bundle", "8783AAD8E848BE9DB419CC065310ABF4E9D21E31D99EE8D346684A515801E0D5");
                    }
                }
                break;

            // Same shape as the other DHK-31 cases. The simplified result is BubbleArtwork32.
            case "DHK-31.4":
                if (texture == "DHK-31.4" && width==663&&height==58)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork07", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork32", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c1.bundle", "8783AAD8E848BE9DB419CC065310ABF4E9D21E31D99EE8D346684A515801E0D5");
                    }
                }
                break;

            // Two sizes share this name, so the texture name is checked first and the width switch
            // then chooses the branch. The width picks a case, and its when guard must also match
            // the height.
            case "DHK01":
                if (texture == "DHK01")
                {
                    // For example, width 295 with height 58 leads to BubbleArtwork08 or 33. Width
                    // 333 with height 80 leads to BubbleArtwork25 or 41, which come from different
                    // bundles. Width 295 with height 80 fails the first guard and matches no later
                    // case, so the result is null.
                    switch(width)
                    {
                        case 295 when height==58:
                            switch(language)
                            {
                                case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork08", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                                case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork33", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c1.bundle", "8783AAD8E848BE9DB419CC065310ABF4E9D21E31D99EE8D346684A515801E0D5");
                            }
                            // This break leaves only the width switch. The outer break that
                            // follows then ends the name switch, and the method returns null.
                            break;

                        // In this branch the traditional result comes from the
                        // localization-texture bundle, not from the traditional-art bundle used by
                        // the 295×58 branch.
                        case 333 when height==80:
                            switch(language)
                            {
                                case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork25", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_localizationtexture_tc.bundle", "EBABA54E8563DB6EB203A9C37EA327EEC034DFE6AEFB875A31AAE989FBDEDA94");
                                case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork41", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c2.bundle", "20F753B80D98405680B218104430E0DAB34359ADF34D5F677A289CED739D8BD0");
                            }
                            break;
                    }
                }
                // This is reached when the texture is not "DHK01", when neither size guard held,
                // or when the language matched neither label.
                break;

            // The _TC sprite cases handle only "Chinese_Traditional". Passing "Chinese_Simplified"
            // with a matching name and size returns null.
            case "DHK01_TC":
                if (texture == "DHK01_TC" && width==333&&height==80)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork09", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                    }
                }
                break;

            // This works like DHK01 with the sizes the other way round. 292×80 returns
            // BubbleArtwork26 (traditional) or 42 (simplified). 330×58 returns BubbleArtwork10 or
            // 34.
            case "DHK02":
                if (texture == "DHK02")
                {
                    // The guard order does not matter, since 292 and 330 are different width
                    // constants and no sprite can match both.
                    switch(width)
                    {
                        case 292 when height==80:
                            switch(language)
                            {
                                case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork26", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_localizationtexture_tc.bundle", "EBABA54E8563DB6EB203A9C37EA327EEC034DFE6AEFB875A31AAE989FBDEDA94");
                                case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork42", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c2.bundle", "20F753B80D98405680B218104430E0DAB34359ADF34D5F677A289CED739D8BD0");
                            }
                            break;

                        // For example, Caption("DHK02", "DHK02", 0, 0, 330, 58, 330, 58,
                        // "Chinese_Simplified") passes the gate, reaches this case and returns
                        // BubbleArtwork34 with the chapter-one bundle path and its hex string.
                        case 330 when height==58:
                            switch(language)
                            {
                                case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork10", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                                case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork34", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c1.bundle", "8783AAD8E848BE9DB419CC065310ABF4E9D21E31D99EE8D346684A515801E0D5");
                            }
                            break;
                    }
                }
                break;

            // The texture must also be "DHK02_TC". A sprite named "DHK02_TC" whose texture is
            // named "DHK02" returns null.
            case "DHK02_TC":
                if (texture == "DHK02_TC" && width==292&&height==80)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork11", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                    }
                }
                break;

            // Traditional only, 333×80, returning BubbleArtwork12.
            case "DHK03_TC":
                if (texture == "DHK03_TC" && width==333&&height==80)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork12", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                    }
                }
                break;

            // Traditional only, 333×80, returning BubbleArtwork13. Its simplified version, if any,
            // would come from the plain "DHK04" case further down.
            case "DHK04_TC":
                if (texture == "DHK04_TC" && width==333&&height==80)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork13", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                    }
                }
                break;

            // These six sprite names contain a space and non-ASCII text, and the string comparison
            // must match them character for character, including the space.
            case "tl-68 对话01":
                if (texture == "tl-68 对话01" && width==663&&height==58)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork14", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork50", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c5.bundle", "C1EC8C133FFC9827ACDE85352C5F52CC5E6878F37B19658A4666572737E734D6");
                    }
                }
                break;

            // The even-numbered ones, 02 and 04, need a height of 110. The odd-numbered ones and
            // 06 need 58, so each name's size must be kept as it is.
            case "tl-68 对话02":
                if (texture == "tl-68 对话02" && width==663&&height==110)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork15", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork51", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c5.bundle", "C1EC8C133FFC9827ACDE85352C5F52CC5E6878F37B19658A4666572737E734D6");
                    }
                }
                break;

            case "tl-68 对话03":
                if (texture == "tl-68 对话03" && width==663&&height==58)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork16", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork52", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c5.bundle", "C1EC8C133FFC9827ACDE85352C5F52CC5E6878F37B19658A4666572737E734D6");
                    }
                }
                break;

            // Needs 110, like 02. A 663×58 sprite with this name returns null.
            case "tl-68 对话04":
                if (texture == "tl-68 对话04" && width==663&&height==110)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork17", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork53", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c5.bundle", "C1EC8C133FFC9827ACDE85352C5F52CC5E6878F37B19658A4666572737E734D6");
                    }
                }
                break;

            case "tl-68 对话05":
                if (texture == "tl-68 对话05" && width==663&&height==58)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork18", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork54", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c5.bundle", "C1EC8C133FFC9827ACDE85352C5F52CC5E6878F37B19658A4666572737E734D6");
                    }
                }
                break;

            // This is the last of the six. Simplified results run in order from BubbleArtwork50 to
            // 55 for these sprites.
            case "tl-68 对话06":
                if (texture == "tl-68 对话06" && width==663&&height==58)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork19", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork55", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c5.bundle", "C1EC8C133FFC9827ACDE85352C5F52CC5E6878F37B19658A4666572737E734D6");
                    }
                }
                break;

            // The five cases in this group use three widths, 330, 350 and 450, so the width cannot
            // be copied from one case to another.
            case "气泡对话01":
                if (texture == "气泡对话01" && width==330&&height==58)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork20", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork35", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c1.bundle", "8783AAD8E848BE9DB419CC065310ABF4E9D21E31D99EE8D346684A515801E0D5");
                    }
                }
                break;

            case "气泡对话02":
                if (texture == "气泡对话02" && width==350&&height==58)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork21", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork36", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c1.bundle", "8783AAD8E848BE9DB419CC065310ABF4E9D21E31D99EE8D346684A515801E0D5");
                    }
                }
                break;

            // This is a separate case from the plain "气泡对话03" further down. Exact matching means
            // the " v2" suffix decides which one applies, and the two also differ in height, 120
            // against 58.
            case "气泡对话03 v2":
                if (texture == "气泡对话03 v2" && width==450&&height==120)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork22", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork38", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c1.bundle", "8783AAD8E848BE9DB419CC065310ABF4E9D21E31D99EE8D346684A515801E0D5");
                    }
                }
                break;

            // The simplified asset number here is 39, not 38, because BubbleArtwork38 belongs to
            // the " v2" case above.
            case "气泡对话04":
                if (texture == "气泡对话04" && width==350&&height==58)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork23", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork39", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c1.bundle", "8783AAD8E848BE9DB419CC065310ABF4E9D21E31D99EE8D346684A515801E0D5");
                    }
                }
                break;

            case "气泡对话05":
                if (texture == "气泡对话05" && width==350&&height==58)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork24", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_繁体版配图_气泡对话.bundle", "D38272CBFFE4A782799527315B95C24E4C38CFE39D9A557663C63998304EE2A5");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork40", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c1.bundle", "8783AAD8E848BE9DB419CC065310ABF4E9D21E31D99EE8D346684A515801E0D5");
                    }
                }
                break;

            // Both languages are supported here. The traditional asset comes from the
            // localization-texture bundle and the simplified one from the chapter-two bundle.
            case "DHK03":
                if (texture == "DHK03" && width==333&&height==80)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork27", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_localizationtexture_tc.bundle", "EBABA54E8563DB6EB203A9C37EA327EEC034DFE6AEFB875A31AAE989FBDEDA94");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork43", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c2.bundle", "20F753B80D98405680B218104430E0DAB34359ADF34D5F677A289CED739D8BD0");
                    }
                }
                break;

            // This is the same as DHK03, with assets 28 and 44.
            case "DHK04":
                if (texture == "DHK04" && width==333&&height==80)
                {
                    switch(language)
                    {
                        case "Chinese_Traditional": return new StoryAssetCaption("BubbleArtwork28", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_localizationtexture_tc.bundle", "EBABA54E8563DB6EB203A9C37EA327EEC034DFE6AEFB875A31AAE989FBDEDA94");
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork44", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c2.bundle", "20F753B80D98405680B218104430E0DAB34359ADF34D5F677A289CED739D8BD0");
                    }
                }
                break;

            // Simplified only. A 450×58 sprite with language "Chinese_Traditional" returns null,
            // and so does a 450×120 sprite, which only the " v2" case accepts.
            case "气泡对话03":
                if (texture == "气泡对话03" && width==450&&height==58)
                {
                    switch(language)
                    {
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork37", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c1.bundle", "8783AAD8E848BE9DB419CC065310ABF4E9D21E31D99EE8D346684A515801E0D5");
                    }
                }
                break;

            // Simplified only, and the one square size, 58×58, returning BubbleArtwork45 from the
            // chapter-two bundle.
            case "DHK05":
                if (texture == "DHK05" && width==58&&height==58)
                {
                    switch(language)
                    {
                        case "Chinese_Simplified": return new StoryAssetCaption("BubbleArtwork45", "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_timelineprefab_timelinepic_c2.bundle", "20F753B80D98405680B218104430E0DAB34359ADF34D5F677A289CED739D8BD0");
                    }
                }
                break;
        }
        // This is the single fallback for every unmatched path: an unknown or null name, a wrong
        // texture name or size, or a language other than the two exact labels. Callers must handle
        // null.
        return null;
    }
}
