/*
 * Maps the six book artwork keys to a pan and pitch, turns a pan into left and right gains, and
 * checks that the game files it relies on hash as expected.
 */
using System.Security.Cryptography;

namespace BelbeMex.BookSorting;
internal readonly record struct BookInkTone(float Pan,float Pitch);
internal static class BookInkMap
{internal static BookInkTone? Tone(string art)=>art switch
{"BookSortingArt1"=>new(-1,-400),"BookSortingArt2"=>new(-0.8f,-200),
 "BookSortingArt3"=>new(-0.6f,0),"BookSortingArt4"=>new(0.6f,400),
 "BookSortingArt5"=>new(0.8f,600),"BookSortingArt6"=>new(1,800),_=>null};
 /// <summary>
 /// This is constant-power panning: pan 0 gives the cosine and sine of π/4, about 0.707 each, and
 /// any pan outside -1..1 clamps fully to one side.
 /// </summary>
 internal static (float Left,float Right) Gains(float pan)=>pan<=-1?(1,0):pan>=1?(0,1):(MathF.Cos((pan+1)*MathF.PI/4),MathF.Sin((pan+1)*MathF.PI/4));
 internal static bool Verify(string gameRoot,Action<string> log)
 {
 foreach(var item in new[]{
  (BookSortingArtwork.Source,BookSortingArtwork.Sha256),
  ("shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_minigame_chapter_0_minigame.bundle","39474FBEC03C4C6014AB4467D3EE29EE11906BC957A1BD2FF64C619DA1D02245"),
  ("shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_minigame_t1.bundle","7ACA48DDCCCCF8D380A1BA6AD2DF27532E33729ED996C6D5E0F2D815E9017237")})
 {try
  {using FileStream stream=File.OpenRead(Path.Combine(gameRoot,item.Item1));
   // Convert.ToHexString yields uppercase hex, matching the constants. The first mismatch or
   // IOException returns false, and other exceptions are not caught.
   string actual=Convert.ToHexString(SHA256.Create().ComputeHash(stream));
   if(actual!=item.Item2){log("BOOK_INK_SOURCE_MISMATCH "+item.Item1);return false;}
  }
 catch(IOException ex){log("BOOK_INK_SOURCE_UNAVAILABLE "+ex.Message);return false;}
 }return true;
 }
}
