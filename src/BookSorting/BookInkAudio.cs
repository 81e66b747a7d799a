/*
 * Plays the embedded book ink WAV cue on a lazily built CRI Atom player, with pitch and stereo
 * position taken from a BookInkTone. It has the same life cycle as the completion cue: pinned
 * resource bytes, a restart on each Play, and a lasting _failed state after any error, which
 * Failed exposes to callers. Unlike that cue, a muted or failed Play also stops any sound already
 * running.
 */
using System.Runtime.InteropServices;
using CriWare;
using BelbeMex.ModInterface;

namespace BelbeMex.BookSorting;
internal sealed class BookInkAudio : IDisposable
{const uint PoolIdentifier=1497455191u;
 readonly Action<string> _log;readonly bool _diagnostics;
 CriAtomExWaveVoicePool? _pool;CriAtomExPlayer? _player;
 readonly GCHandle[] _data=new GCHandle[1];
    GCHandle _retained;bool _failed;int _traces;
    internal BookInkAudio(Action<string> log,bool diagnostics){_log=log;_diagnostics=diagnostics;}
    /// <summary>
    /// Stays true after any failure, because nothing resets it.
    /// </summary>
    internal bool Failed=>_failed;
    internal void Play(BookInkTone tone)
    {
        if(_failed||ModAudio.Level("bookink",0.5f)<=0){Stop();return;}
        try
        {
            Prepare();
            var player=_player!;
            player.StopWithoutReleaseTime();player.SetData(_data[0].AddrOfPinnedObject(),((byte[])_data[0].Target!).Length);
            player.SetPitch(tone.Pitch);player.SetVolume(ModAudio.Level("bookink",0.5f));
            // Both source channels get the same constant-power gains, halved. Pan 0.6 gives about
            // 0.309 left and 0.951 right, so C0 gets about 0.155 and C1 about 0.476.
            var gains=BookInkMap.Gains(tone.Pan);player.SetSendLevel(0,CriAtomEx.Speaker.C0,gains.Left*0.5f);
            player.SetSendLevel(0,CriAtomEx.Speaker.C1,gains.Right*0.5f);
            player.SetSendLevel(1,CriAtomEx.Speaker.C0,gains.Left*0.5f);
            player.SetSendLevel(1,CriAtomEx.Speaker.C1,gains.Right*0.5f);
            CriAtomExPlayback playback=player.Start();
            if(playback.id==uint.MaxValue||player.GetStatus()==CriAtomExPlayer.Status.Removed)
               {throw new InvalidOperationException("CRI rejected book ink cue");}
            if(_traces++<(_diagnostics?32:8)){_log("BOOK_INK_AUDIO_START id="+playback.id.ToString());}
        }
        catch(Exception ex){_failed=true;_log("BOOK_INK_AUDIO_FAILED "+ex);Dispose();}
    }
    void Prepare()
    {
        if(_player is not null){return;}
        var resources=new[]{"BelbeMex.BookInk.wav"};
        for(int i=0;i<resources.Length;i++)
        {
        using Stream stream=typeof(BookInkAudio).Assembly.GetManifestResourceStream(resources[i])??throw new InvalidDataException("Missing embedded book ink cue");
        using MemoryStream buffer=new();
        stream.CopyTo(buffer);
        byte[] value=buffer.ToArray();
        if(value.Length==0){throw new InvalidDataException("Empty embedded book ink cue");}
        _data[i]=GCHandle.Alloc(value,GCHandleType.Pinned);
        }
        // The pool and the player share PoolIdentifier, so the player draws its voice from this
        // pool. The send levels set below are overwritten for each tone in Play.
        _pool=new(1,2,96000,false,PoolIdentifier);
        _player=new(256,1);if(!_player.isAvailable){throw new InvalidOperationException("CRI book ink player has no native handle");}
        _player.SetFormat(CriAtomEx.Format.WAVEFORM_PCM16);_player.SetNumChannels(2);_player.SetSamplingRate(44100);
        _player.SetVoicePoolIdentifier(PoolIdentifier);_player.SetCategory(0);_player.SetBusSendLevel("MasterOut",1);
        _player.SetSendLevel(0,CriAtomEx.Speaker.C0,1);_player.SetSendLevel(0,CriAtomEx.Speaker.C1,0);
        _player.SetSendLevel(1,CriAtomEx.Speaker.C0,0);_player.SetSendLevel(1,CriAtomEx.Speaker.C1,1);
    }
    internal void Stop(){try{_player?.StopWithoutReleaseTime();}catch(Exception ex){_failed=true;_log("BOOK_INK_AUDIO_STOP_FAILED "+ex);}}
    public void Dispose()
    {
        Stop();
        // Uses the same early return as the completion cue: the pinned bytes and the pool outlive
        // a player whose disposal failed.
        try{_player?.Dispose();}
        catch(Exception ex)
        {_failed=true;_log("BOOK_INK_AUDIO_DISPOSE_FAILED "+ex);if(!_retained.IsAllocated){_retained=GCHandle.Alloc(this);}return;}
        _player=null;
        // The pinned handles are freed only after the player is gone, since the player was given
        // their raw address.
        for(int i=0;i<_data.Length;i++){if(_data[i].IsAllocated){_data[i].Free();}}
        try{_pool?.Dispose();}
        catch(Exception ex){_failed=true;_log("BOOK_INK_POOL_DISPOSE_FAILED "+ex);}
        finally{_pool=null;}
        if(_retained.IsAllocated){_retained.Free();}
    }
}
