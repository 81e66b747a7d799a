/*
 * Decides when a committed book choice should sound the ink cue, remembering the last owner and
 * art so that an unchanged commit stays quiet unless repeat is set.
 */
namespace BelbeMex.BookSorting;
internal sealed class BookInkFeedback : IDisposable
{
    readonly BookInkAudio _audio;string _owner=string.Empty,_book=string.Empty;
    internal BookInkFeedback(Action<string> log,bool diagnostics){_audio=new(log,diagnostics);}
    internal bool Failed=>_audio.Failed;
    internal void Commit(string owner,string art,bool explicitInput,bool repeat)
    {
        BookInkTone? tone=BookInkMap.Tone(art);
        // An empty owner, or art with no tone, forgets the last choice, so the next valid commit
        // counts as a change.
        if(owner.Length==0||tone is null){Clear();return;}
        bool ownerChanged=owner!=_owner,artChanged=art!=_book;
        _owner=owner;_book=art;
        if(explicitInput&&(ownerChanged||artChanged||repeat)){_audio.Play(tone.Value);}
    }
    internal void Stop()=>_audio.Stop();
    internal void Clear(){_owner=_book=string.Empty;_audio.Stop();}
    public void Dispose(){_owner=_book=string.Empty;_audio.Dispose();}
}
