/*
 * Plays a cursor sound when the UI selection moves between controls of a recognised view, and when
 * a view reports a "virtual" cursor move. Each selection event is resolved to a Selection record
 * by walking up to the nearest BaseView whose script name appears in CursorPolicy.
 * CursorFocusState decides whether the change is a move within the same owner, and CursorSound
 * lazily loads an embedded WAV and plays it through CRI. Enable, disable, deactivation and focus
 * events clear the shared state, and any exception in a handler turns the whole feature off for
 * good.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using BasicFunction;
using CriWare;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.SystemUi;

namespace BelbeMex.CursorAudio
{
 internal sealed partial class CursorFeedback
 {
  /// <summary>
  /// Record value equality covers every member, so the same control under a different view model or
  /// chapter context counts as a different selection.
  /// </summary>
  private sealed record Selection(BaseView Owner,IntPtr Model,Selectable Control,bool Native,IntPtr Context);
  readonly Action<string>_log;readonly bool _diagnostics;Selection?_pending,_playing;BaseView?_virtualOwner;bool _failed;int _traceCount;
  /// <summary>
  /// _focus keys EventSystem selections and _semantic keys virtual targets, so the two kinds of
  /// move are never compared with each other.
  /// </summary>
  readonly CursorFocusState _focus=new CursorFocusState();readonly CursorFocusState _semantic=new CursorFocusState();
  readonly CursorSound _sound;
  internal CursorFeedback(Action<string>log,bool diagnosticsEnabled){_log=log;_diagnostics=diagnosticsEnabled;_sound=new CursorSound(log,diagnosticsEnabled);}
  internal void OnEnabled(BaseView view)=>Guard(()=>{if(!view||!CursorPolicy.Known(UiAccess.Script(view)))return;Clear();});
  internal void OnDisabled(BaseView view)=>Guard(()=>{if(view&&CursorPolicy.Known(UiAccess.Script(view)))Clear();});
  /// <summary>
  /// Only deactivation is handled. State is cleared when the hidden object contains the virtual
  /// owner or the control of the pending or playing selection, so later selections are not compared
  /// with stale keys.
  /// </summary>
  internal void OnActiveChanged(GameObject? target,bool active)=>Guard(()=>{if(active||target==null)return;if(_virtualOwner&&_virtualOwner!.transform.IsChildOf(target.transform)){Clear();return;}var selected=_pending??_playing;if(selected?.Control&&selected.Control.transform.IsChildOf(target.transform))Clear();});
  internal void OnSelectionChanged(EventSystem system)=>Guard(()=>
  {
   var selected=system.currentSelectedGameObject;
   var candidate=selected?Find(selected):null;
   // A control that is not ready is treated the same as an unrecognised one.
   if(candidate is not null&&!Ready(candidate))candidate=null;
   if(Equals(candidate,_playing))return;
   // Keys join instance IDs and pointers with a NUL separator. Move returns true only when the
   // target changes under the same owner key. A null candidate passes empty keys, which Move
   // ignores, so a deselection leaves _playing unchanged. For example, the first control focused
   // in panel A is only recorded, with no sound; the next control in A returns true.
   if(!_focus.Move(candidate is null?string.Empty:string.Concat(
    candidate.Owner.GetInstanceID(),"\0",candidate.Model),
    candidate is null?string.Empty:string.Concat(
    candidate.Control.GetInstanceID(),"\0",candidate.Context)))return;
   _playing=candidate;
   Trace($"CURSOR_F script={(candidate==null?"<none>":UiAccess.Script(candidate.Owner))} owner={(candidate==null?-1:candidate.Owner.GetInstanceID())} selected={selected!.GetInstanceID()}");
   // Silent views update the state but make no sound.
   if(candidate is {Native:true})_sound.Play();
  });
  /// <summary>
  /// The selected object must carry its own Selectable. Ancestors that are unknown or have no view
  /// model are skipped, and the first known owner decides the result. Virtual owners yield null
  /// because they report their moves through OnVirtualCommitted.
  /// </summary>
  static Selection?Find(GameObject selected)
  {
   if(!selected.GetComponent<Selectable>())return null;
   for(var transform=selected.transform;transform;transform=transform.parent)
   {
    var owner=transform.GetComponent<BaseView>();
    if(!owner||owner.viewModel==null)continue;
    var script=UiAccess.Script(owner);
    if(!CursorPolicy.Known(script))continue;
    if(CursorPolicy.Virtual.Contains(script))return null;
    var isNative=CursorPolicy.Native.Contains(script);
    var context=IntPtr.Zero;
    // ChapterPanel is in the Silent set, but buttons under its chapterButtonLayout are treated as
    // native. Context holds the retained selected-chapter pointer, so switching chapters on the
    // same control produces a different Selection.
    if(script=="ChapterPanel")
    {
     var retainedContext=UiAccess.Value(owner,"<selectedChapterButton>k__BackingField");
     context=retainedContext?.Pointer??IntPtr.Zero;
     if(UiAccess.Binding<HorizontalLayoutGroup>(owner,"chapterButtonLayout") is {} layout&&
      selected.transform.IsChildOf(layout.transform))isNative=true;
    }
    return new Selection(owner,owner.viewModel.Pointer,
     selected.GetComponent<Selectable>(),
     isNative,
     context);
   }
   return null;
  }
  /// <summary>
  /// The control must still be live, enabled and shown, and its owner must still be active with the
  /// same view model it had when the selection was found.
  /// </summary>
  static bool Displayed(Selection?selection)=>selection is not null&&selection.Control&&selection.Control.isActiveAndEnabled&&
   UiAccess.Shown(selection.Control.transform)&&UiAccess.Active(selection.Owner)&&selection.Owner.viewModel?.Pointer==selection.Model;
  /// <summary>
  /// Ready succeeds if any view from the owner upward has a view model and input. Otherwise only
  /// the listed dialog and timeline scripts qualify, and only when they accept nonexclusive input.
  /// </summary>
  static bool Ready(Selection?selection)
  {
   if(!Displayed(selection))return false;
   var owner=selection!.Owner;
   for(var transform=owner.transform;transform;transform=transform.parent)
   {
    var parent=transform.GetComponent<BaseView>();
    if(parent&&parent.viewModel!=null&&UiAccess.HasInput(parent))return true;
   }
   var script=UiAccess.Script(owner);
   var nonexclusive=script=="UIDialogLabel_View"||script=="UIDialogDebate_View"||script=="UIOptionsPanel_View"||
    script=="UIGroupTestimony"||script=="ManualTimeline_HeiShen"||
    script=="ManualTimeline_TangTanRollText";
   return nonexclusive&&UiAccess.HasNonexclusiveInput(owner);
  }
  internal void CompletePending()=>Guard(()=>{_playing=_pending;});
  internal void OnVirtualCommitted(BaseView owner,string target)=>Guard(()=>
  {if(!owner||!CursorPolicy.Virtual.Contains(UiAccess.Script(owner))||!Application.isFocused||Plugin.Instance?.Pause?.IsPaused==true||
    VirtualControllerManager.Ins is not {InputActivated:true}||owner.viewModel==null||
    target.Length==0||!UiAccess.Shown(owner.transform))return;
   // The key combines the owner ID and the view-model pointer. _virtualOwner is set even when
   // nothing changed, so OnActiveChanged can clear it once the owner's hierarchy is hidden.
   var changed=_semantic.Move(owner.GetInstanceID()+":"+owner.viewModel.Pointer,target);
   _virtualOwner=owner;
   if(!changed)return;
   _sound.Play();
   Trace($"CURSOR_VIRTUAL script={UiAccess.Script(owner)} owner={owner.GetInstanceID()} target={target}");});
  /// <summary>
  /// Unlike Clear, Stop keeps the focus keys, so the next move within the same owner still plays.
  /// </summary>
  internal void Stop()=>Guard(()=>{_pending=_playing=null;_sound.Stop();});
  internal void OnFocusChanged(bool focused)=>Guard(Clear);
  void Clear(){_pending=_playing=null;_virtualOwner=null;_focus.Reset();_semantic.Reset();_sound.Stop();}
  /// <summary>
  /// Play prepares the player again after this dispose, unless the sound has already failed.
  /// </summary>
  internal void Reset(){Clear();_sound.Dispose();}
  /// <summary>
  /// The counter keeps rising past the cap. With diagnostics off, only the first 24 messages are
  /// logged.
  /// </summary>
  void Trace(string message){if(_traceCount++<(_diagnostics?128:24))_log(message);}
  /// <summary>
  /// After the first exception, every handler becomes a no-op. Reset stops and releases the audio.
  /// </summary>
  void Guard(Action action){if(_failed)return;try{action();}catch(Exception exception){_failed=true;Reset();_log("CURSOR_FEEDBACK_DISABLED_AFTER_ERROR "+exception);}}
 }
 /// <summary>
 /// Remembers the last owner and target keys and reports a move only for a new target under the
 /// same owner. For example, ("A","x") returns false, then ("A","y") returns true, then ("B","z")
 /// returns false.
 /// </summary>
 internal sealed class CursorFocusState
 {
  string _owner=string.Empty,_target=string.Empty;
  internal bool Move(string owner,string target)
  {
   if(owner.Length==0||target.Length==0)return false;
   var moved=owner==_owner&&_target.Length>0&&target!=_target;
   _owner=owner;_target=target;return moved;
  }
  internal void Reset()=>_owner=_target=string.Empty;
 }
 /// <summary>
 /// Script names are matched ordinally. A name may appear in more than one set, such as DialogPanel
 /// in Silent and Virtual; Find checks Virtual before Native.
 /// </summary>
 internal static class CursorPolicy
 {
  internal static readonly HashSet<string>Native=new(StringComparer.Ordinal)
  {
   "EvidenceItem","CharacterItem","BagPanel","ProofPanel",
   "EvidencePanel","CharacterPanel","SubmitPanel","SubmitEvidencePanel",
   "SubmitCharacterPanel","SkinPanel","SkinItem","SkinCharacterItem",
   "SaveOrLoadGamePage","GameFileItem","UIGroupTestimony",
   "DeductiveInferenceMain","DeductiveInferenceOptionItem"
  };
  internal static readonly HashSet<string>Silent=new(StringComparer.Ordinal)
  {
   "EnterMainPage_Temporary","MainPageMenuPanelCtrl","MenuPanel",
   "SettingPage","ChapterPanel","UIDialogLabel_View","UIDialogDebate_View",
   "UIOptionsPanel_View","ManualTimeline_HeiShen",
   "ManualTimeline_TangTanRollText","NormalPop","ContinuePage","DialogPanel",
   "AchievementMainPanel","AchievementPanel","AchievementDetailPanel",
   "GameEndPanel","GameEndDetailPanel","SecretMessageLinkPop",
   "GetGameEndPanel","StealthGameFailurePanel","ExhibitDetailPanel",
   "ExhibitBook","ItemLogDetailPage","HistoricalFactLogDetailPage",
   "FavoritesPanel","ItemLogPanel","HistoricalFactLogPanel",
   "ItemLogItem","HistoricalFactLogItem",
   "LittleGameGongTongZhiRen_PopupDescribe","UICaseEnd",
   "LittleGameGuanJianWeiZhi_Manager","MiniGames.SkipMiniGamePage",
   "SkipMiniGamePage"
  };
  internal static readonly HashSet<string>Virtual=new(StringComparer.Ordinal)
  {
   "IdentifyCriminalPage","StealthGameFailurePanel","DialogPanel",
   "MiniGames.LittleGame_BooksSorting_Mananger",
   "MiniGames.LittleGame_ClueRelevance",
   "LittleGameGongTongZhiRen_Manager","LittleGameGongTongZhiRen_PopupDescribe",
   "LittleGameGuanJianWeiZhi_Manager"
  };
  internal static bool Known(string script)=>Native.Contains(script)||Silent.Contains(script)||Virtual.Contains(script);
 }
 /// <summary>
 /// Plays one embedded WAV cue through a dedicated CRI wave voice pool. Any failure during play
 /// sets _failed, which silences the instance permanently.
 /// </summary>
 internal sealed class CursorSound:IDisposable
 {
  readonly uint _poolIdentifier;readonly string _resource,_kind,_tracePrefix;readonly int _sampleRate;
  readonly Action<string>_log;readonly bool _diagnostics;
  CriAtomExWaveVoicePool?_pool;CriAtomExPlayer?_player;
  readonly GCHandle[]_data=new GCHandle[1];GCHandle _retained;bool _failed;int _traces;
  internal CursorSound(Action<string>log,bool diagnostics,string resource="Cursor",string kind="cursor",uint poolIdentifier=0x59415A55,int sampleRate=44100,string tracePrefix="CURSOR"){_log=log;_diagnostics=diagnostics;_resource=resource;_kind=kind;_poolIdentifier=poolIdentifier;_sampleRate=sampleRate;_tracePrefix=tracePrefix;}
  internal void Play()=>Play(.5f);
  internal void Play(float baseGain)
  {
   if(_failed)return;
   try
   {
    Prepare();
    // Stopping first restarts the cue, so rapid moves cut off the previous sound instead of
    // overlapping it.
    _player!.StopWithoutReleaseTime();
    _player.SetData(_data[0].AddrOfPinnedObject(),((byte[])_data[0].Target!).Length);
    // The gain is clamped before being scaled by the per-kind level; for example, 1.4 becomes 1.
    _player.SetVolume(ModInterface.ModAudio.Level(_kind,Math.Clamp(baseGain,0f,1f)));
    CriAtomExPlayback playback=_player.Start();
    // An invalid playback ID or an error status is treated as a failure, so the catch below
    // disposes everything.
    if(playback.id==uint.MaxValue||_player.GetStatus()==CriAtomExPlayer.Status.Error)
     throw new InvalidOperationException("CRI rejected cursor cue");
    if(_traces++<(_diagnostics?32:8))_log($"{_tracePrefix}_AUDIO_START id={playback.id} volume={baseGain}");
   }
   catch(Exception exception){_failed=true;_log("CURSOR_AUDIO_FAILED "+exception);Dispose();}
  }
  void Prepare()
  {
   // Preparation runs lazily on the first Play and again after a successful Dispose.
   if(_player!=null)return;
   var names=new[]{"BelbeMex."+_resource+".wav"};
   for(var resource=0;resource<names.Length;++resource)
   {
    using var stream=typeof(CursorSound).Assembly.GetManifestResourceStream(names[resource])??throw new InvalidDataException("Missing embedded cursor cue");
    using var memory=new MemoryStream();stream.CopyTo(memory);var bytes=memory.ToArray();
    if(bytes.Length==0)throw new InvalidDataException("Empty embedded cursor cue");
    // The buffer is pinned so the address given to SetData stays valid while the native player
    // reads it.
    _data[resource]=GCHandle.Alloc(bytes,GCHandleType.Pinned);
   }
   // One voice with two channels, under this instance's own pool identifier.
   _pool=new CriAtomExWaveVoicePool(1,2,_sampleRate,false,_poolIdentifier);
   _player=new CriAtomExPlayer(256,1);
   if(!_player.isAvailable)throw new InvalidOperationException("CRI cursor player has no native handle");
   _player.SetFormat(CriAtomEx.Format.WAVE);
   _player.SetNumChannels(2);_player.SetSamplingRate(_sampleRate);
   _player.SetVoicePoolIdentifier(_poolIdentifier);
   _player.SetCategory(0);
   _player.SetBusSendLevel("MasterOut",1f);
   // Channel 0 is routed only to the left speaker and channel 1 only to the right, giving plain
   // stereo.
   _player.SetSendLevel(0,CriAtomEx.Speaker.FrontLeft,1f);
   _player.SetSendLevel(0,CriAtomEx.Speaker.FrontRight,0f);
   _player.SetSendLevel(1,CriAtomEx.Speaker.FrontLeft,0f);
   _player.SetSendLevel(1,CriAtomEx.Speaker.FrontRight,1f);
  }
  internal void Stop(){try{_player?.StopWithoutReleaseTime();}catch(Exception exception){_failed=true;_log("CURSOR_AUDIO_STOP_FAILED "+exception);}}
  public void Dispose()
  {
   Stop();
   // If the player fails to dispose, the method returns before freeing the pinned buffers, and a
   // handle to this object keeps it and its buffers reachable.
   try{_player?.Dispose();}catch(Exception exception){_failed=true;_log("CURSOR_AUDIO_DISPOSE_FAILED "+exception);if(!_retained.IsAllocated)_retained=GCHandle.Alloc(this);return;}
   _player=null;
   // Buffers are freed only after the player is gone.
   for(var index=0;index<_data.Length;++index)if(_data[index].IsAllocated)_data[index].Free();
   try{_pool?.Dispose();}catch(Exception exception){_failed=true;_log("CURSOR_POOL_DISPOSE_FAILED "+exception);}finally{_pool=null;}
   if(_retained.IsAllocated)_retained.Free();
  }
 }
 internal sealed class MiniGameUiFeedback:IDisposable
 {
  readonly CursorSound _sound;readonly CursorFocusState _state=new();
  /// <summary>
  /// Uses its own resource, volume kind, pool identifier and a 48000 Hz rate, separate from the
  /// cursor cue.
  /// </summary>
  internal MiniGameUiFeedback(Action<string>log,bool diagnostics)=>_sound=new CursorSound(log,diagnostics,"MiniGameUI","minigameui",0x59415A56,48000,"MINIGAME_UI");
  /// <summary>
  /// The state is updated even when movement is false, so the next movement is compared with the
  /// newest target.
  /// </summary>
  internal void Observe(string owner,string target,bool movement){if(_state.Move(owner,target)&&movement)_sound.Play();}
  internal void Stop(){_state.Reset();_sound.Stop();}
  public void Dispose(){_state.Reset();_sound.Dispose();}
 }
}
