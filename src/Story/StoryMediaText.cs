/*
 * Maps identifying details of story media to a caption record. These details are scene and object
 * names with pixel sizes, video file names, and title sprites per game language. The record holds
 * a resource key, the bundle or video path, and a SHA-256 hex string. Each lookup returns null
 * when nothing matches exactly. Shared path prefixes and bundle and hash constants keep entries
 * that repeat identical.
 */
using System.IO;
namespace BelbeMex.Story;
/// <summary>
/// As a record, it compares by value, so equal lookups yield equal captions.
/// </summary>
internal sealed record StoryAssetCaption(string ResourceKey,string RelativePath,string Sha256);
/// <summary>
/// Relative paths are built by joining a folder prefix to a bundle or video file name. The timeline
/// bundle and its hash are shared by several Title entries.
/// </summary>
internal static class StoryMediaText{const string MainAssets="shanhelvtan_Data/StreamingAssets/yoo/MainAsset/";const string Videos="shanhelvtan_Data/StreamingAssets/yoo/VideoAsset/";const string Timeline="mainasset_assets_art_amu_timeline.bundle";const string TimelineHash="38A70032690CB837202601BAC8A4F4AAAA53AADF69E3A0F6A1F7CD1B08121B40";const string TraditionalTitles="mainasset_assets_art_icon_繁体版配图_标题.bundle";
const string TraditionalTitlesHash="468CEE76874DDC088C80FD894B21C7ADF900963FDB935D22B2929C628329D4CA";
/// <summary>
/// All five checks must match with ordinal string comparison. For example, scene
/// "Chapter_tt-TangTan_1", root "1XunHuanWenZi" and texture "MiTuan" at 1963x1963 match, while the
/// same names at any other size return null.
/// </summary>
internal static StoryAssetCaption? HiddenOpening(string scene,string root,string texture,int width,int height)=>scene=="Chapter_tt-TangTan_1"&&root=="1XunHuanWenZi"&&texture=="MiTuan"&&width==1963&&height==1963?new StoryAssetCaption("ArtworkChapterHiddenOpening",MainAssets+"mainasset_assets_scene_chapter_tt.bundle","0A4E8B0516DE19E158AD5F051B032F1BC0D1FE4A027B33FF91B8C0DE6AE1017D"):null;
/// <summary>
/// Only the file name is compared, so any folder works. For example,
/// "D:/v/videoasset_assets_videoasset_pv_tc_mp4.mp4" yields OpeningHeadphonesTC with its path
/// rebuilt under Videos instead of the folder that was passed in.
/// </summary>
internal static StoryAssetCaption? Opening(string path)=>Path.GetFileName(path) switch{
"videoasset_assets_videoasset_pv_mp4.mp4" => new StoryAssetCaption("OpeningHeadphonesCN",Videos+"videoasset_assets_videoasset_pv_mp4.mp4","78BC31378BC00C54C350A3C03F3F6D24A39CC4CDE18DC05C65A0ED0AF55F51C3"),
"videoasset_assets_videoasset_pv_tc_mp4.mp4" => new StoryAssetCaption("OpeningHeadphonesTC",Videos+"videoasset_assets_videoasset_pv_tc_mp4.mp4","7DA45380229C1DE04E3EB12D8C9DCDEE6A5B6F35BA75F929B9045AD0C19C37B2"),
"videoasset_assets_videoasset_pv_en_mp4.mp4" => new StoryAssetCaption("OpeningHeadphonesEN",Videos+"videoasset_assets_videoasset_pv_en_mp4.mp4","625B9431B49BFA90B0D54674E7162E6FE497B0136C64A2D19591B3245AA1B96A"),
_=>null};
/// <summary>
/// The opening caption applies only while the player plays the controller's own video, streamed or
/// offline; the file names are compared.
/// </summary>
internal static StoryAssetCaption? ForVideo(string scene,string owner,string playing,string offline,string online)=>!string.IsNullOrEmpty(playing)&&(Path.GetFileName(playing)==Path.GetFileName(offline)||Path.GetFileName(playing)==Path.GetFileName(online))?Opening(playing):null;
/// <summary>
/// The sprite and texture names must be equal. Then the name and the exact width and height pick an
/// entry, and the language picks the caption. For example, "title3" at 1134x475 gives
/// ArtworkChapterThreeCN for both Chinese_Simplified and Chinese_Traditional and null for anything
/// else. "zhangjie4" and "title5" share 1137x482 and differ only by name.
/// </summary>
internal static StoryAssetCaption? Title(string sprite,string texture,int width,int height,string language)=>sprite!=texture?null:
sprite switch{"title1" when width==1130&&height==429=>language switch{"Chinese_Simplified"=>new StoryAssetCaption("ArtworkChapterOneCN",MainAssets+Timeline,TimelineHash),"Chinese_Traditional"=>new StoryAssetCaption("ArtworkChapterOneTC",MainAssets+"mainasset_assets_art_localizationtexture_tc.bundle","EBABA54E8563DB6EB203A9C37EA327EEC034DFE6AEFB875A31AAE989FBDEDA94"),_=>null},
"titl" when width==1121&&height==463=>language switch{"Chinese_Simplified"=>new StoryAssetCaption("ArtworkChapterTwoCN",MainAssets+"mainasset_assets_scene_chapter_1_2_c1_scene_cangshi.bundle","EE5AD034499A7525A5BFFDE71CCE2B4848D20119FF5775EC81FEA44579D81BD7"),"Chinese_Traditional"=>new StoryAssetCaption("ArtworkChapterTwoTC",MainAssets+TraditionalTitles,TraditionalTitlesHash),_=>null},
"title3" when width==1134&&height==475=>language switch{"Chinese_Traditional"or"Chinese_Simplified"=>new StoryAssetCaption("ArtworkChapterThreeCN",MainAssets+Timeline,TimelineHash),_=>null},
"zhangjie4" when width==1137&&height==482=>language switch{"Chinese_Simplified"=>new StoryAssetCaption("ArtworkChapterFourCN",MainAssets+"mainasset_assets_scene_chapter_3_chapter_3-chuanan.bundle","A4C81A1E828ECB72186A155F624348C6B73AE76BD84B7C69888FF61AF47B7980"),"Chinese_Traditional"=>new StoryAssetCaption("ArtworkChapterFourTC",MainAssets+TraditionalTitles,TraditionalTitlesHash),_=>null},
"title5" when width==1137&&height==482=>language switch{"Chinese_Simplified"=>new StoryAssetCaption("ArtworkChapterSixCN",MainAssets+Timeline,TimelineHash),"Chinese_Traditional"=>new StoryAssetCaption("ArtworkChapterSixTC",MainAssets+TraditionalTitles,TraditionalTitlesHash),_=>null},
"title6" when width==1182&&height==468=>language switch{"Chinese_Simplified"=>new StoryAssetCaption("ArtworkChapterFiveCN",MainAssets+"mainasset_assets_art_icon_qanpingbeijing_c4.bundle","07CDD26837740B7AD5C819DC1BA747C5768330FB4FE9C7AD376CC5A813E5D979"),"Chinese_Traditional"=>new StoryAssetCaption("ArtworkChapterFiveTC",MainAssets+TraditionalTitles,TraditionalTitlesHash),_=>null},_=>null};}
