/*
 * Plays one embedded WAVE cue through a CRI Atom player, and loads it the first time Play is
 * called. Play calls Prepare, which pins the resource bytes in memory and creates a one-voice wave
 * voice pool plus a player tied to that pool by identifier. Each Play then stops the current
 * sound, points the player at the pinned buffer and starts it. Any exception sets _failed, so
 * later calls to Play return at once. Dispose frees the resources in order: player first, then
 * buffer, then pool.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using CriWare;
using BelbeMex.ModInterface;
namespace BelbeMex.Story;
internal sealed class StoryChoiceAudio:IDisposable{readonly uint _poolIdentifier;readonly Action<string> _log;readonly bool _diagnostics;readonly GCHandle[]_data=new GCHandle[1];CriAtomExWaveVoicePool? _pool;CriAtomExPlayer? _player;GCHandle _retained;bool _failed;int _traces;
internal StoryChoiceAudio(Action<string> log,bool diagnostics,uint poolIdentifier=0x59415A43u){_log=log;_diagnostics=diagnostics;_poolIdentifier=poolIdentifier;}
internal void Play(){if(_failed)return;
// The address and length both come from the pinned handle, so the array must stay pinned while the
// player may read it.
try{Prepare();_player!.StopWithoutReleaseTime();_player.SetData(_data[0].AddrOfPinnedObject(),((byte[])_data[0].Target!).Length);
// A start id of uint.MaxValue or an Error status counts as a rejection and goes to the catch like
// any other failure.
_player.SetVolume(ModAudio.Level("choice",0.5f));var result=_player.Start();if(result.id==uint.MaxValue||_player.GetStatus()==CriAtomExPlayer.Status.Error)throw new InvalidOperationException("CRI rejected choice cue");
// _traces only increases when diagnostics are on, so at most 32 start lines are logged. Because
// _failed is set in the catch, a failure is permanent.
if(_diagnostics&&_traces++<32)_log($"STORY_CHOICE_AUDIO_START id={result.id} volume=0.5");}catch(Exception ex){_failed=true;_log($"STORY_CHOICE_AUDIO_FAILED {ex}");Dispose();}}
/// <summary>
/// A non-null _player means setup is done. After an outside Dispose that succeeds, it is null
/// again, so the next Play prepares again unless _failed is set.
/// </summary>
void Prepare(){if(_player!=null)return;string[]names={"BelbeMex.Choice.wav"};
// _data is filled by index, so it must be as long as names. A missing or empty resource throws,
// and Play turns that into permanent failure.
for(int index=0;index<names.Length;index+=1)using(var stream=typeof(StoryChoiceAudio).Assembly.GetManifestResourceStream(names[index])??throw new InvalidDataException("Missing embedded choice cue")){using var copy=new MemoryStream();stream.CopyTo(copy);byte[]data=copy.ToArray();if(data.Length<1)throw new InvalidDataException("Empty embedded choice cue");_data[index]=GCHandle.Alloc(data,GCHandleType.Pinned);}
_pool=new CriAtomExWaveVoicePool(1,1,44100,false,_poolIdentifier);_player=new CriAtomExPlayer(256,1);if(!_player.isAvailable)throw new InvalidOperationException("CRI choice player has no native handle");
// The player's format, channel count and rate match the pool. Channel 0 is sent to both front
// speakers.
_player.SetFormat(CriAtomEx.Format.WAVE);_player.SetNumChannels(1);_player.SetSamplingRate(44100);_player.SetVoicePoolIdentifier(_poolIdentifier);_player.SetCategory(0);_player.SetBusSendLevel("MasterOut",1f);_player.SetSendLevel(0,CriAtomEx.Speaker.FrontLeft,1f);_player.SetSendLevel(0,CriAtomEx.Speaker.FrontRight,1f);}
internal void Stop(){try{_player?.StopWithoutReleaseTime();}catch(Exception ex){_failed=true;_log($"STORY_CHOICE_AUDIO_STOP_FAILED {ex}");}}
/// <summary>
/// If disposing the player throws, the method returns early and leaves the buffer pinned and the
/// pool alive. It also roots this object with a GCHandle, which a later Dispose that succeeds frees
/// at the end.
/// </summary>
public void Dispose(){Stop();try{_player?.Dispose();}catch(Exception ex){_failed=true;_log($"STORY_CHOICE_AUDIO_DISPOSE_FAILED {ex}");if(!_retained.IsAllocated)_retained=GCHandle.Alloc(this);return;}_player=null;for(int index=0;index<_data.Length;index+=1)if(_data[index].IsAllocated)_data[index].Free();try{_pool?.Dispose();}catch(Exception ex){_failed=true;_log($"STORY_CHOICE_POOL_DISPOSE_FAILED {ex}");}finally{_pool=null;}if(_retained.IsAllocated)_retained.Free();}}
