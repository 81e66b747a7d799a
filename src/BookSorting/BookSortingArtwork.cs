/*
 * Identifies the book-sorting sprites by name and exact size, and names the bundle and hash that
 * BookInkMap.Verify checks.
 */
namespace BelbeMex.BookSorting;
internal static class BookSortingArtwork
{internal const string Source="shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_ui_小游戏.bundle";
 internal const string Sha256="5BB6B953425CF3B8C7CA19A8B3854AA6D6CAC141E45BDEA2B7F9B4A770850E1C";
 /// <summary>
 /// Only a sprite that fills its whole texture from the origin and is shown at native size
 /// qualifies. For example, sortgame_book3 at 169 by 684 maps to BookSortingArt3, but the same
 /// sprite with displayWidth 170 returns null.
 /// </summary>
 internal static string? ResourceKey(string sprite,string texture,float x,float y,float width,float height,int textureWidth,int textureHeight,float displayWidth,float displayHeight)
 {if(sprite!=texture||x!=0||y!=0||width!=textureWidth||height!=textureHeight||displayWidth!=width||displayHeight!=height)
  {return null;}
 return sprite switch
 {"sortgame_book1" when width==169&&height==666=>"BookSortingArt1",
  "sortgame_book2" when width==169&&height==728=>"BookSortingArt2",
  "sortgame_book3" when width==169&&height==684=>"BookSortingArt3",
  "sortgame_book4" when width==169&&height==729=>"BookSortingArt4",
  "sortgame_book5" when width==169&&height==684=>"BookSortingArt5",
  "sortgame_book6" when width==169&&height==736=>"BookSortingArt6",
  _=>null};
 }
}
