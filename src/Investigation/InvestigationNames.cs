/*
 * Recognises known investigation screens by fingerprint and returns the ordered key names for
 * each. Match hashes a view's data_json text with SHA-256 and looks that up in a fixed table. It
 * then checks the shown sprite's name, and finally hashes the asset bundle file on disk. A page is
 * returned only when all three checks agree; any mismatch yields null.
 */
namespace BelbeMex.Investigation;

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using UnityEngine.UI;

internal static class InvestigationNames {
	/// <summary>
	/// Sprite is the expected sprite name, Source a bundle path relative to the game root,
	/// SourceHash that file's uppercase hex SHA-256, and Keys the ordered names for the page, where
	/// empty strings fill positions that carry no name.
	/// </summary>
	internal sealed record Page(string Sprite, string Source, string SourceHash, string[] Keys);

	/// <summary>
	/// Keyed by the uppercase hex SHA-256 of the data_json text. Ordinal comparison makes the
	/// lookup case-sensitive, which fits Convert.ToHexString's uppercase output. Several keys share
	/// a sprite and bundle, and some share identical key lists, so different data texts can resolve
	/// to equal pages.
	/// </summary>
	private static readonly Dictionary<string, Page> Pages = new(StringComparer.Ordinal) {
		["92E02762F7016B03D7FADE813E9BE1DC04F10BF8C0DE51688A4717F9551267E0"] = new(
			"C0_Icon_Game_RenXingLunKuo",
			@"shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c0.bundle",
			"1A69C3D09A331D3CE28F4B8F2632941E3936D6DCF5495B22C9876DFBD13BD9D3",
			["InvestigationVisualKeyOutline",
			 "InvestigationVisualAsh",
			 "InvestigationVisualPaper",
			 "InvestigationVisualChairLeg",
			 "InvestigationVisualMesh",
			 "",
			 "",
			 ""]),
		["D05FF7468083C25E7183AB9B034781D49C27BFED8515D1F8008B3E7DA5593A73"] = new(
			"C0_Icon_Game_ShiYanTai",
			@"shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c0.bundle",
			"1A69C3D09A331D3CE28F4B8F2632941E3936D6DCF5495B22C9876DFBD13BD9D3",
			["InvestigationVisualTablePaper",
			 "InvestigationVisualBrownBottle",
			 "InvestigationVisualBottles",
			 "InvestigationVisualLamp"]),
		["40A206F109B1C38254CB72A08BAE82B218F455C8AF8834A55F4291F154381129"] = new(
			"C0_Icon_Game_RenXingLunKuo",
			@"shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c0.bundle",
			"1A69C3D09A331D3CE28F4B8F2632941E3936D6DCF5495B22C9876DFBD13BD9D3",
			["InvestigationVisualChairOutline",
			 "InvestigationVisualChair",
			 "InvestigationVisualKeyOutline",
			 "InvestigationVisualChairBlood",
			 "InvestigationVisualAsh",
			 "InvestigationVisualPaper",
			 "InvestigationVisualChairLeg",
			 "InvestigationVisualMesh",
			 "",
			 "",
			 ""]),
		["0B7716F2F4F7C76659BE8BBF4ABFE599CB70759A4FF43B9ED9436E64854BC7CC"] = new(
			"C0_Icon_Game_ShiYanTai",
			@"shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c0.bundle",
			"1A69C3D09A331D3CE28F4B8F2632941E3936D6DCF5495B22C9876DFBD13BD9D3",
			["InvestigationVisualTablePaper",
			 "InvestigationVisualBrownBottle",
			 "InvestigationVisualBottles",
			 "InvestigationVisualLamp"]),
		["9B647EB1E6152B5ECF8F7D8B0D4F719F8D70F037B3CE5BDCC476820B60A15EE5"] = new(
			"C1_MiniGame_Examine_Mirror",
			@"shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c1.bundle",
			"244426B44F73F2C7A45F39309FA65D29A634390A9CE87B4A892D314646B4DE01",
			["InvestigationVisualSleeve",
			 "InvestigationVisualKnife",
			 "InvestigationVisualBody",
			 "InvestigationVisualFloorBlood",
			 "InvestigationVisualMirror"]),
		["D79F7A8773B917588D7AE9AAB4C7B20D27D96E17C3E2C18CD415AC4EC3DF8268"] = new(
			"罗佩书桌",
			@"shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c1.bundle",
			"244426B44F73F2C7A45F39309FA65D29A634390A9CE87B4A892D314646B4DE01",
			["InvestigationVisualCandle",
			 "InvestigationVisualBooksLeft",
			 "InvestigationVisualBooksRight",
			 "InvestigationVisualBrushStand",
			 "InvestigationVisualInkstone",
			 "InvestigationVisualDrawer",
			 "InvestigationVisualWindow"]),
		["B9A5338324DFD4593C497CC01BAEAD95EE66855BE3830BDE643FCD94B1C237A6"] = new(
			"C1_MiniGame_Examine_Wardrobe",
			@"shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c1.bundle",
			"244426B44F73F2C7A45F39309FA65D29A634390A9CE87B4A892D314646B4DE01",
			["InvestigationVisualClothes",
			 "InvestigationVisualFragment",
			 "InvestigationVisualStrap",
			 "InvestigationVisualCabinetBottom",
			 "InvestigationVisualBoard"]),
		["7D31230B38E47086315069BB94C5F0986210A8BAFC3CBEA53F1A22A452655462"] = new(
			"罗佩书桌",
			@"shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c1.bundle",
			"244426B44F73F2C7A45F39309FA65D29A634390A9CE87B4A892D314646B4DE01",
			["InvestigationVisualCandle",
			 "InvestigationVisualBooksLeft",
			 "InvestigationVisualBooksRight",
			 "InvestigationVisualBrushStand",
			 "InvestigationVisualInkstone",
			 "InvestigationVisualDrawer",
			 "InvestigationVisualWindow"]),
		["7B214C61C7E0DCD2487F28D07CD324A09BAC50C67DF256EDF8E4503871F555C5"] = new(
			"C2_Icon_Game_ErHaoGangShuiKou",
			@"shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c2.bundle",
			"F4D2611F01E3CA5130E545287C0DFED994533A0CDEB256074A2265ABF14C21FE",
			["InvestigationVisualRailingMarks",
			 "", "", "", "", "",
			 "InvestigationVisualVessel",
			 "InvestigationVisualOutlet",
			 "InvestigationVisualChute",
			 "InvestigationVisualPowder",
			 "InvestigationVisualRailingLeft",
			 "InvestigationVisualRailingSide"]),
		["6B3C94A244F34D68724EC9DC449FB880F53FFA0ADD75AB32889F130EDC86CC85"] = new(
			"C2_Icon_Game_LuMiNuo",
			@"shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_icon_minigame_c2_c2_minigame_luminuo.bundle",
			"7072E02ECF947D1D891E3DA6B5AD742804D3DBE6180B751F7C142C76A1863D0F",
			["InvestigationVisualFloorSmallMark",
			 "InvestigationVisualFloorGlow",
			 "InvestigationVisualWallGlow",
			 "InvestigationVisualNameBoard",
			 "InvestigationVisualWallNotice",
			 "InvestigationVisualShrine",
			 "InvestigationVisualDisplayCabinet",
			 "InvestigationVisualClock",
			 "InvestigationVisualDesk",
			 "InvestigationVisualPlant",
			 "InvestigationVisualFurnitureLeft",
			 "InvestigationVisualFurnitureRight"]),
	};

	/// <summary>
	/// Only the first non-object variable named data_json decides the result; once one is found,
	/// later variables are never examined.
	/// </summary>
	internal static Page? Match(BaseView view, Image picture) {
		// The Unity bool conversion treats a destroyed Image or sprite as false, so those cases
		// return null like a missing one.
		if (!picture || !picture.sprite || view.customVariables is null) {
			return null;
		}

		for (var i = 0; i < view.customVariables.Count; i++) {
			var variable = view.customVariables[i];
			if (variable.name == "data_json" && !variable.isUnityObj) {
				// SHA-256 gives 32 bytes, which become 64 uppercase hex characters, the same form
				// as the table keys.
				var hex = Convert.ToHexString(
					SHA256.HashData(Encoding.UTF8.GetBytes(variable.stringValue)));
				// An unknown data hash or a sprite name that differs from the page's ends the
				// search outright rather than trying other variables.
				if (!Pages.TryGetValue(hex, out var page) || picture.sprite.name != page.Sprite) {
					return null;
				}

				// The bundle is read and hashed in full on every lookup that gets this far, and
				// File.OpenRead throws if the path does not exist.
				using var stream = File.OpenRead(Path.Combine(Paths.GameRootPath, page.Source));
				using var sha = SHA256.Create();
				// Accepting the page only on an exact bundle hash ties the key list to one
				// specific bundle file.
				return Convert.ToHexString(sha.ComputeHash(stream)) == page.SourceHash
					? page : null;
			}
		}

		// Reached only when the view has no data_json string variable.
		return null;
	}
}
