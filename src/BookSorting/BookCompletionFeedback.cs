namespace BelbeMex.BookSorting;
internal sealed class BookCompletionFeedback:IDisposable
{
    private readonly BookCompletionAudio _audio;
    private bool _played;
    internal BookCompletionFeedback(Action<string> log,bool diagnostics){_audio=new(log,diagnostics);}
    /// <summary>
    /// Plays at most once per instance, and only for a verified success; Dispose clears the flag.
    /// </summary>
    internal void VisibleSuccess(bool verified)
    {
        if(_played||!verified){return;}
        _played=true;
        _audio.Play();
    }
    internal void PageClosed(bool successful)
    {
        // A successful close lets the cue finish, while any other close cuts it off.
        if(!successful){Stop();}
    }
    /// <summary>
    /// A read that follows input on the page cuts a cue that has already played; before the cue
    /// has played there is nothing to cut.
    /// </summary>
    internal void InterruptForInput(bool input)
    {
        if(input&&_played){Stop();}
    }
    internal void Stop(){_audio.Stop();}
    public void Dispose(){_audio.Dispose();_played=false;}
}
