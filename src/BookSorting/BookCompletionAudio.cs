/*
 * Plays one embedded stereo PCM16 WAV cue through a CRI Atom player and wave voice pool that
 * Prepare builds lazily on the first Play. Prepare pins the resource bytes so the native player
 * can read them by address. Play then restarts the cue at the configured level. Any failure in
 * Play sets _failed, logs and disposes, and every later Play then returns at once.
 */
using System.Runtime.InteropServices;
using CriWare;
using BelbeMex.ModInterface;

namespace BelbeMex.BookSorting;
internal sealed class BookCompletionAudio : IDisposable
{
    private readonly uint _poolIdentifier;
    private readonly string _resource;
    private readonly string _kind;
    private readonly string _tracePrefix;
    private readonly int _sampleRate;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private CriAtomExWaveVoicePool? _pool;
    private CriAtomExPlayer? _player;
    private readonly GCHandle[] _data=new GCHandle[1];
    /// <summary>
    /// Allocated only when disposing the player throws, so this object stays reachable; a later
    /// Dispose that gets past the player frees it.
    /// </summary>
    private GCHandle _retained;
    private bool _failed;
    private int _traces;
    internal BookCompletionAudio(Action<string> log,bool diagnostics){_log=log;_diagnostics=diagnostics;_resource="BookInkComplete";_kind="bookink";_poolIdentifier=1497455192u;_sampleRate=44100;_tracePrefix="BOOK_INK_COMPLETE";}
    internal void Play()
    {
        if(_failed||ModAudio.Level(_kind,0.5f)<=0){return;}
        try
        {
            Prepare();
            var player=_player!;
            // Stopping first cuts any cue still sounding, so each Play restarts it from the
            // beginning.
            player.StopWithoutReleaseTime();
            player.SetData(_data[0].AddrOfPinnedObject(),((byte[])_data[0].Target!).Length);
            player.SetVolume(ModAudio.Level(_kind,0.5f));
            CriAtomExPlayback playback=player.Start();
            // An id of uint.MaxValue or a Removed status counts as the start being refused, and
            // goes to the catch like any other failure.
            if(playback.id==uint.MaxValue||player.GetStatus()==CriAtomExPlayer.Status.Removed)
            {throw new InvalidOperationException("CRI rejected cursor cue");}
            // Only the first 8 starts are logged, or 32 with diagnostics, because the counter
            // keeps rising past the limit.
            if(_traces++<(_diagnostics?32:8)){_log(_tracePrefix+"_AUDIO_START id="+playback.id.ToString()+" volume=0.5");}
        }
        catch(Exception ex){_failed=true;_log("BOOK_INK_COMPLETE_AUDIO_FAILED "+ex);Dispose();}
    }
    private void Prepare()
    {
        if(_player is not null){return;}
        var resources=new[]{"BelbeMex."+_resource+".wav"};
        for(int i=0;i<resources.Length;i++)
        {
        using Stream stream=typeof(BookCompletionAudio).Assembly.GetManifestResourceStream(resources[i])??throw new InvalidDataException("Missing embedded cursor cue");
        using MemoryStream buffer=new();
        stream.CopyTo(buffer);
        byte[] value=buffer.ToArray();
        if(value.Length==0){throw new InvalidDataException("Empty embedded cursor cue");}
        // The bytes are pinned so the address given to SetData stays fixed while native code reads
        // it.
        _data[i]=GCHandle.Alloc(value,GCHandleType.Pinned);
        }
        _pool=new CriAtomExWaveVoicePool(1,2,_sampleRate,false,_poolIdentifier);
        _player=new CriAtomExPlayer(256,1);
        if(!_player.isAvailable){throw new InvalidOperationException("CRI cursor player has no native handle");}
        _player.SetFormat(CriAtomEx.Format.WAVEFORM_PCM16);
        _player.SetNumChannels(2);
        _player.SetSamplingRate(_sampleRate);
        _player.SetVoicePoolIdentifier(_poolIdentifier);
        _player.SetCategory(0);
        _player.SetBusSendLevel("MasterOut",1);
        _player.SetSendLevel(0,CriAtomEx.Speaker.C0,1);
        _player.SetSendLevel(0,CriAtomEx.Speaker.C1,0);
        _player.SetSendLevel(1,CriAtomEx.Speaker.C0,0);
        _player.SetSendLevel(1,CriAtomEx.Speaker.C1,1);
    }
    internal void Stop(){try{_player?.StopWithoutReleaseTime();}catch(Exception ex){_failed=true;_log("BOOK_INK_COMPLETE_AUDIO_STOP_FAILED "+ex);}}
    public void Dispose()
    {
        Stop();
        // If disposing the player throws, the catch returns early. The pinned bytes and the pool,
        // which the player may still reference, stay alive, and this object is rooted until a
        // later Dispose succeeds.
        try{_player?.Dispose();}
        catch(Exception ex)
        {_failed=true;_log("BOOK_INK_COMPLETE_AUDIO_DISPOSE_FAILED "+ex);if(!_retained.IsAllocated){_retained=GCHandle.Alloc(this);}return;}
        _player=null;
        for(int i=0;i<_data.Length;i++){if(_data[i].IsAllocated){_data[i].Free();}}
        try{_pool?.Dispose();}
        catch(Exception ex){_failed=true;_log("BOOK_INK_COMPLETE_POOL_DISPOSE_FAILED "+ex);}
        finally{_pool=null;}
        if(_retained.IsAllocated){_retained.Free();}
    }
}
