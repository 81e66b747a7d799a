/*
 * Recognizes the full-size background picture of one of the point-selection minigames and turns a
 * position on it into one of that picture's marked spots. Match finds the first profile in the
 * static table whose sprite name and exact size fit the Image. It then checks that the profile's
 * source bundle under the BepInEx game root has the expected SHA-256, and caches that result per
 * bundle path in Verified. A caller then passes a position, given as fractions of the picture, to
 * the returned Profile's At and gets the index of the nearest Target within 30 pixels. Target and
 * Profile both fix the picture at 1516 by 801 pixels, so stored pixel positions and fractional
 * positions convert through that one size.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;

namespace BelbeMex.PointSelection;

// A picture is trusted only when its sprite name, its exact layout and the
// SHA-256 of the named source bundle all match; otherwise the tool stays silent.
internal static class PointSelectionPictures
{
    /// <summary>
    /// Returns null in two cases: no profile fits the Image's sprite and layout, or the fitting
    /// profile's bundle fails the hash check. The caller gets the same null either way.
    /// </summary>
    internal static Profile? Match(Image picture)
    {
        // FirstOrDefault walks Profiles in array order and stops at the first fit, so if two
        // entries shared a sprite name only the earlier one could ever be returned or verified.
        var profile = Profiles.FirstOrDefault(p => p.Matches(picture));
        if (profile is null) return null;
        // Several profiles name the same bundle, so one hash result serves all of them. A cached
        // false is reused the same way, so a missing or mismatched bundle makes every profile from
        // it return null.
        if (Verified.TryGetValue(profile.Source, out var checkedSource) == false)
        {
            // Source is a path relative to the BepInEx game root, written with forward slashes in
            // the table; Path.Combine joins it onto that root.
            var path = Path.Combine(Paths.GameRootPath, profile.Source);
            // Starts as false so that a missing file is cached as a failed check rather than left
            // out of the dictionary and probed again.
            checkedSource = false;
            if (File.Exists(path))
            {
                // The using declarations dispose the file stream and the hasher when this block
                // ends, after the hash has been read.
                using var stream = File.OpenRead(path);
                using var sha = SHA256.Create();
                // Convert.ToHexString yields uppercase hex digits and == is an ordinal comparison,
                // so each Hash in the table must be the 64-character uppercase form of the SHA-256
                // digest to match.
                checkedSource = Convert.ToHexString(sha.ComputeHash(stream)) == profile.Hash;
            }
            // Probe and hash at most once per path; a restart re-checks the
            // artwork.
            Verified[profile.Source] = checkedSource;
        }
        // checkedSource is either the value just computed above or the one already cached for this
        // path.
        return checkedSource ? profile : null;
    }
    /// <summary>
    /// Keyed by the Source string with ordinal comparison, so two spellings of the same path would
    /// be cached and hashed separately.
    /// </summary>
    private static readonly Dictionary<string, bool> Verified = new(StringComparer.Ordinal);

    /// <summary>
    /// Each entry gives the sprite name to match, the bundle that must hash to the given value, and
    /// the spots as pixel positions within the 1516 by 801 picture. Several entries share one
    /// bundle and hash, and a single entry sets TextKey. At returns a position in an entry's
    /// Targets array, so reordering that array changes the indices callers receive even though the
    /// keys stay the same.
    /// </summary>
    internal static readonly Profile[] Profiles =
    [
        new("C1_Icon_Game_MaBuTouLiHui",
            "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c1_2.bundle",
            "45A9F7808F8DBF210359CCE0624953AB5688E02BB4688E759D288233A6C9788E",
            [
                new("PointImage00_00",  780,  85),
                new("PointImage00_01",  780, 166),
                new("PointImage00_02",  746, 395),
                new("PointImage00_03",  431, 539),
                new("PointImage00_04",  490, 568),
                new("PointImage00_05",  548, 616),
                new("PointImage00_06",  411, 625),
                new("PointImage00_07",  405, 698),
                new("PointImage00_08",  615, 648),
                new("PointImage00_09",  756, 586),
                new("PointImage00_10",  952, 761),
                new("PointImage00_11", 1067, 758),
                new("PointImage00_12",  503, 365),
                new("PointImage00_13",  159, 467),
                new("PointImage00_14", 1183, 462),
            ]),
        new("指认书生背景",
            "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c1.bundle",
            "244426B44F73F2C7A45F39309FA65D29A634390A9CE87B4A892D314646B4DE01",
            [
                new("PointImage01_00",  756, 149),
                new("PointImage01_01",  825, 247),
                new("PointImage01_02",  791, 284),
                new("PointImage01_03",  818, 330),
                new("PointImage01_04",  704, 427),
                new("PointImage01_05",  695, 393),
                new("PointImage01_06",  713, 531),
                new("PointImage01_07",  634, 609),
                new("PointImage01_08",  808, 592),
                new("PointImage01_09",  877, 695),
                new("PointImage01_10",  780, 753),
                new("PointImage01_11",  274, 357),
                new("PointImage01_12",  302, 138),
                new("PointImage01_13",  590, 260),
                new("PointImage01_14",  526, 476),
                new("PointImage01_15",  997, 287),
                new("PointImage01_16", 1065, 373),
                new("PointImage01_17", 1125, 310),
                new("PointImage01_18", 1439, 723),
            ]),
        new("C1_罗佩家内",
            "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c1.bundle",
            "244426B44F73F2C7A45F39309FA65D29A634390A9CE87B4A892D314646B4DE01",
            [
                new("PointImage02_00",  118,  76),
                new("PointImage02_01",  114, 331),
                new("PointImage02_02",   46, 327),
                new("PointImage02_03",  496, 248),
                new("PointImage02_04",  492, 460),
                new("PointImage02_05",  382, 378),
                new("PointImage02_06",  537, 402),
                new("PointImage02_07",  578, 367),
                new("PointImage02_08",  575, 424),
                new("PointImage02_09",  630, 406),
                new("PointImage02_10",  621, 537),
                new("PointImage02_11",  407, 543),
                new("PointImage02_12",  834, 207),
                new("PointImage02_13",  710, 352),
                new("PointImage02_14",  744, 354),
                new("PointImage02_15",  816, 385),
                new("PointImage02_16",  817, 454),
                new("PointImage02_17",  823, 508),
                new("PointImage02_18", 1026, 250),
                new("PointImage02_19", 1108, 394),
                new("PointImage02_20", 1187, 314),
                new("PointImage02_21", 1099, 526),
                new("PointImage02_22",  955, 531),
                new("PointImage02_23",  756, 560),
                new("PointImage02_24",  754, 429),
                new("PointImage02_25",  967, 616),
                new("PointImage02_26",  818, 621),
                new("PointImage02_27",  876, 616),
                new("PointImage02_28",  833, 666),
                new("PointImage02_29",  644, 603),
                new("PointImage02_30", 1034, 661),
                new("PointImage02_31", 1251, 584),
                new("PointImage02_32", 1175, 584),
                new("PointImage02_33", 1168, 628),
                new("PointImage02_34", 1291, 599),
                new("PointImage02_35", 1420, 513),
                new("PointImage02_36", 1468, 204),
                new("PointImage02_37",  449, 714),
                new("PointImage02_38",  337, 740),
            ]),
        new("C2_Icon_Game_GongShiFangZhaoPian",
            "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c2.bundle",
            "F4D2611F01E3CA5130E545287C0DFED994533A0CDEB256074A2265ABF14C21FE",
            [
                new("PointImage03_00",  138, 222),
                new("PointImage03_01",   99, 298),
                new("PointImage03_02",  220, 299),
                new("PointImage03_03",  153, 508),
                new("PointImage03_04",  456, 197),
                new("PointImage03_05",  622, 202),
                new("PointImage03_06",  637, 240),
                new("PointImage03_07",  614, 431),
                new("PointImage03_08",  563, 521),
                new("PointImage03_09",  701, 520),
                new("PointImage03_10",  872, 240),
                new("PointImage03_11",  874, 413),
                new("PointImage03_12",  931, 543),
                new("PointImage03_13", 1100, 245),
                new("PointImage03_14", 1107, 312),
                new("PointImage03_15", 1090, 453),
                new("PointImage03_16", 1169, 521),
                new("PointImage03_17",  936, 124),
                new("PointImage03_18", 1284, 149),
                new("PointImage03_19", 1413, 205),
                new("PointImage03_20",  388, 359),
                new("PointImage03_21",  644, 526),
                new("PointImage03_22",  645, 720),
                new("PointImage03_23",  278, 720),
                new("PointImage03_24",  354, 774),
                new("PointImage03_25",  965, 669),
            ]),
        new("C2_Icon_Game_ZhuiLuXianChang",
            "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c2.bundle",
            "F4D2611F01E3CA5130E545287C0DFED994533A0CDEB256074A2265ABF14C21FE",
            [
                new("PointImage04_00",   32, 190),
                new("PointImage04_01",  735, 243),
                new("PointImage04_02",  737, 314),
                new("PointImage04_03",  755, 103),
                new("PointImage04_04", 1084, 172),
                new("PointImage04_05", 1386, 226),
                new("PointImage04_06",  735, 385),
                new("PointImage04_07",  777, 561),
                new("PointImage04_08",  338, 379),
                new("PointImage04_09",  751, 419),
                new("PointImage04_10", 1175, 379),
                new("PointImage04_11",  358, 559),
                new("PointImage04_12",  850, 737),
                new("PointImage04_13",  596, 768),
            ]),
        new("C2_Icon_Game_JiaLiaoQu",
            "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c2.bundle",
            "F4D2611F01E3CA5130E545287C0DFED994533A0CDEB256074A2265ABF14C21FE",
            [
                new("PointImage06_00",  755, 171),
                new("PointImage06_01",  333, 187),
                new("PointImage06_02",  529,  94),
                new("PointImage06_03", 1037, 104),
                new("PointImage06_04", 1271, 104),
                new("PointImage06_05",  731,  33),
                new("PointImage06_06",  355, 384),
                new("PointImage06_07", 1130, 381),
                new("PointImage06_08",  345, 554),
                new("PointImage06_09", 1142, 553),
                new("PointImage06_10",  182, 700),
                new("PointImage06_11",  349, 694),
                new("PointImage06_12",  965, 698),
                new("PointImage06_13", 1137, 698),
                new("PointImage06_14", 1415, 608),
            ]),
        new("C2_Icon_Game_PingLuErCeng",
            "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c2.bundle",
            "F4D2611F01E3CA5130E545287C0DFED994533A0CDEB256074A2265ABF14C21FE",
            [
                new("PointImage07_00",   60, 246),
                new("PointImage07_01",  750,  67),
                new("PointImage07_02",  652,  56),
                new("PointImage07_03",  683, 249),
                new("PointImage07_04",  632, 324),
                new("PointImage07_05",  863, 317),
                new("PointImage07_06", 1004, 291),
                new("PointImage07_07",  611, 439),
                new("PointImage07_08",  643, 569),
                new("PointImage07_09",  280, 438),
                new("PointImage07_10",  618, 477),
                new("PointImage07_11",  969, 438),
                new("PointImage07_12",  329, 568),
                new("PointImage07_13",  681, 724),
                new("PointImage07_14",  507, 728),
                new("PointImage07_15", 1245, 672),
                new("PointImage07_16", 1404, 396),
                new("PointImage07_17", 1352, 260),
            ]),
        new("C2_Icon_Game_JueBiXin",
            "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c2.bundle",
            "F4D2611F01E3CA5130E545287C0DFED994533A0CDEB256074A2265ABF14C21FE",
            [
                new("PointImage08_00",  933, 442),
                new("PointImage08_01",  866, 414),
                new("PointImage08_02",  787, 380),
                new("PointImage08_03",  699, 373),
                new("PointImage08_04",  571, 405),
                new("PointImage08_05",  714, 412),
                new("PointImage08_06",  805, 279),
                new("PointImage08_07",  767, 531),
                new("PointImage08_08",  484,  76),
                new("PointImage08_09",  993,  57),
                new("PointImage08_10",  459, 714),
                new("PointImage08_11",  983, 737),
            ],
            TextKey: "PointLetterText"),
        new("C3_Icon_Game_YinFuRen",
            "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c3.bundle",
            "8E0A9A92F582BFC14FE9CFA3F15AB758DA54DF3FFD147FB2B153E1B9C9E19F03",
            [
                new("PointImage10_00",  373,  62),
                new("PointImage10_01",  491, 164),
                new("PointImage10_02",  412, 202),
                new("PointImage10_03",  488, 264),
                new("PointImage10_04",  586, 314),
                new("PointImage10_05",  544, 362),
                new("PointImage10_06",  551, 482),
                new("PointImage10_07",  459, 572),
                new("PointImage10_08",  903, 532),
                new("PointImage10_09", 1111, 443),
                new("PointImage10_10", 1061, 555),
                new("PointImage10_11",  771, 383),
                new("PointImage10_12", 1100, 364),
                new("PointImage10_13", 1247, 286),
                new("PointImage10_14",  478, 698),
                new("PointImage10_15",  550, 768),
                new("PointImage10_16",  182, 395),
            ]),
        new("C3_Icon_Game_XingLiXiang",
            "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c3.bundle",
            "8E0A9A92F582BFC14FE9CFA3F15AB758DA54DF3FFD147FB2B153E1B9C9E19F03",
            [
                new("PointImage13_00",  197,  83),
                new("PointImage13_01",  256, 196),
                new("PointImage13_02",  509,  76),
                new("PointImage13_03",  707, 166),
                new("PointImage13_04",  276, 442),
                new("PointImage13_05",  686, 312),
                new("PointImage13_06", 1152,  74),
                new("PointImage13_07",  891, 123),
                new("PointImage13_08",  949, 441),
                new("PointImage13_09",  699, 672),
                new("PointImage13_10",  790, 634),
                new("PointImage13_11", 1239, 291),
                new("PointImage13_12", 1160, 248),
                new("PointImage13_13", 1111, 266),
                new("PointImage13_14", 1216, 443),
                new("PointImage13_15", 1190, 531),
                new("PointImage13_16", 1339, 369),
                new("PointImage13_17", 1095, 357),
                new("PointImage13_18", 1080, 387),
            ]),
        new("C3_Icon_Game_PuKePai",
            "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c3.bundle",
            "8E0A9A92F582BFC14FE9CFA3F15AB758DA54DF3FFD147FB2B153E1B9C9E19F03",
            [
                new("PointImage15_00",  350, 251),
                new("PointImage15_01",  428, 240),
                new("PointImage15_02",  513, 182),
                new("PointImage15_03",  695, 302),
                new("PointImage15_04",  698, 220),
                new("PointImage15_05",  704, 309),
                new("PointImage15_06",  835, 199),
                new("PointImage15_07",  850, 403),
                new("PointImage15_08",  824, 562),
                new("PointImage15_09",  858, 620),
                new("PointImage15_10",  390, 565),
                new("PointImage15_11", 1029, 559),
                new("PointImage15_12", 1087, 598),
                new("PointImage15_13", 1172, 543),
            ]),
        new("C5_Icon_Game_GuiZi",
            "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c5.bundle",
            "45E025D406444E6231BEE79481815151FD398EEDA98A246DCC667179EE05698E",
            [
                new("PointImage17_00",  113, 183),
                new("PointImage17_01",  381,  47),
                new("PointImage17_02",  134, 352),
                new("PointImage17_03",  358, 421),
                new("PointImage17_04",  347, 226),
                new("PointImage17_05",  617, 272),
                new("PointImage17_06",  710, 270),
                new("PointImage17_07",  812, 272),
                new("PointImage17_08",  612,  42),
                new("PointImage17_09",  773,  41),
                new("PointImage17_10", 1056,  44),
                new("PointImage17_11",  956, 302),
                new("PointImage17_12", 1134, 352),
                new("PointImage17_13",  641, 486),
                new("PointImage17_14",  798, 482),
                new("PointImage17_15", 1094, 524),
                new("PointImage17_16",  378, 680),
                new("PointImage17_17",  712, 683),
                new("PointImage17_18", 1062, 682),
                new("PointImage17_19", 1458, 609),
            ]),
        new("C5_Icon_Game_ShenFangQiang",
            "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c5.bundle",
            "45E025D406444E6231BEE79481815151FD398EEDA98A246DCC667179EE05698E",
            [
                new("PointImage18_00",  597,  67),
                new("PointImage18_01",  643, 161),
                new("PointImage18_02",  577, 260),
                new("PointImage18_03",  657, 428),
                new("PointImage18_04",  706, 574),
                new("PointImage18_05", 1224, 288),
                new("PointImage18_06", 1118, 344),
                new("PointImage18_07", 1102, 448),
                new("PointImage18_08", 1009, 515),
                new("PointImage18_18", 1272, 470),
                new("PointImage18_09", 1248, 377),
                new("PointImage18_10", 1192, 423),
                new("PointImage18_11", 1111, 499),
                new("PointImage18_12", 1412, 281),
                new("PointImage18_13", 1403, 354),
                new("PointImage18_14", 1409, 461),
                new("PointImage18_15", 1078, 553),
                new("PointImage18_16", 1097, 660),
                new("PointImage18_17", 1007, 203),
            ]),
        new("Ctt_Icon_Game_FaTingFangDing",
            "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_minigame_chapter_tt_minigame.bundle",
            "8189758F79E8731AB76050C7E4D7624BF95E967219004FCE4B69BA209F997721",
            [
                new("PointImage19_00",  353, 181),
                new("PointImage19_01",  108, 398),
                new("PointImage19_02",  844,  77),
                new("PointImage19_03",  847, 169),
                new("PointImage19_04", 1112, 169),
                new("PointImage19_05", 1379, 259),
                new("PointImage19_06",  829, 586),
                new("PointImage19_07", 1176, 424),
                new("PointImage19_08", 1040, 702),
                new("PointImage19_09", 1063, 773),
                new("PointImage19_10",  510, 741),
            ]),
    ];

    /// <summary>
    /// One marked spot, stored as whole-pixel coordinates within the picture together with the Key
    /// that names it.
    /// </summary>
    internal sealed record Target(string Key, int PixelX, int PixelY)
    {
        /// <summary>
        /// Fraction of the picture width. For example, PixelX 780 gives 780 / 1516, about 0.5145,
        /// so any value up to 1516 maps into 0 to 1.
        /// </summary>
        internal double X => PixelX / 1516.0;
        /// <summary>
        /// Fraction of the picture height on the same scale. For example, PixelY 85 gives 85 / 801,
        /// about 0.1061.
        /// </summary>
        internal double Y => PixelY / 801.0;
    }

    /// <summary>
    /// Sprite must equal both the sprite's name and its texture's name. Width and Height are fixed
    /// properties rather than record fields, so every profile expects the same picture size.
    /// </summary>
    internal sealed record Profile(
        string Sprite,
        string Source,
        string Hash,
        Target[] Targets,
        string TextKey = "")
    {
        /// <summary>
        /// Must agree with the 1516 divisor in Target.X, because At scales positions by Width;
        /// changing only one of them would put fractions and pixel distances out of step.
        /// </summary>
        internal int Width => 1516;
        internal int Height => 801;

        /// <summary>
        /// The sprite must cover its whole texture starting at the origin, so a sprite cut from an
        /// atlas region or a resized copy fails even when its name fits.
        /// </summary>
        internal bool Matches(Image picture)
        {
            // Unity's bool conversion on UnityEngine.Object is false for a destroyed object as
            // well as for null. Only Simple images pass, so sliced, tiled and filled displays are
            // rejected.
            if (!picture || picture.type != Image.Type.Simple) return false;
            // overrideSprite is the sprite the Image actually draws: the override when one is set,
            // otherwise the normal sprite.
            var sprite = picture.overrideSprite;
            // The float rect values are compared exactly against whole numbers, which holds for a
            // sprite created on integer pixel bounds at the texture's corner.
            return sprite && sprite.texture
                && sprite.name == Sprite && sprite.texture.name == Sprite
                && sprite.rect.x == 0f && sprite.rect.y == 0f
                && sprite.rect.width == Width && sprite.rect.height == Height
                && sprite.texture.width == Width && sprite.texture.height == Height;
        }

        // The nearest point closer than 30 pixels to the position, or -1.
        internal int At(double x, double y)
        {
            // -1 remains the result when no target lies inside the radius, including when Targets
            // is empty.
            var bestIndex = -1;
            // 900 is 30 squared. Distances are kept squared so no square root is needed, and a
            // target exactly 30 pixels away does not count because the test below is strict.
            var best = 900.0;
            for (var i = 0; i < Targets.Length; i++)
            {
                // Converts the fraction back to pixels; for example, x 0.5 becomes 758.
                var dx = x * Width - Targets[i].PixelX;
                // For example, y 0.5 becomes 400.5.
                var dy = y * Height - Targets[i].PixelY;
                // Traced for the first profile at (0.5, 0.5): PointImage00_02 at (746, 395) gives
                // dx 12 and dy 5.5, so the squared distance is 144 + 30.25 = 174.25, under 900. No
                // other target of that profile is nearer, so At returns 2.
                var distance = dx * dx + dy * dy;
                // Strict less-than means that on equal distance the earlier target keeps the win.
                // Because best shrinks with each hit, every later target must be closer still to
                // replace it.
                if (distance < best)
                {
                    bestIndex = i;
                    best = distance;
                }
            }
            // This is a position in Targets, not the Key, so a caller reads Targets[index].Key to
            // name the spot.
            return bestIndex;
        }
    }
}
