/*
 * Plays a panned footstep cue through a CRI Atom player and temporarily stops the running scene's
 * motion. RunningFootstepAudio creates one player on the first Play, reuses it, and restarts the
 * cue on each call with the configured pitch, volume and left/right sends. After any exception it
 * marks itself Failed, logs the error and releases the player, so later Play calls return false.
 * RunningMotionAccess.Capture collects getter/setter pairs for the model's bgSpeed and slowSpeed
 * and the background scroll speed, and RunningMotionLease records their values, sets them to zero
 * and restores them on Dispose.
 */
namespace BelbeMex.Running;

using HarmonyLib;
using Il2CppInterop.Runtime;
using ILRuntime.Runtime.Intepreter;
using LittleGames.Commons;
using BelbeMex.Investigation;
using BelbeMex.SystemUi;

internal sealed class RunningFootstepAudio:IDisposable
{
    /// <summary>
    /// Default sheet and cue used when the constructor is given none.
    /// </summary>
    internal const string Sheet="scene_action_com",Cue="scene_action_com_footstep_stone";
    private readonly Action<string> _log;
    private readonly string _sheet;
    private readonly string _cue;
    private readonly string _kind;
    private readonly float _pitch;
    private readonly float _gain;
    private CriWare.CriAtomExPlayer? _player;
    internal bool Failed { get; private set; }
    /// <summary>
    /// Empty after a successful start; set to "muted" or "cue_not_loaded" when Play declines
    /// without counting it as a failure.
    /// </summary>
    internal string WaitReason { get; private set; }="";
    internal RunningFootstepAudio(Action<string> log,string sheet=Sheet,string cue=Cue,
        float pitch=0f,float gain=0.8f,string kind="spatial")
    {
        _log=log;_sheet=sheet;_cue=cue;_pitch=pitch;_gain=gain;_kind=kind;
    }
    /// <summary>
    /// False before the player exists and after Dispose, because _player is null then.
    /// </summary>
    internal bool Busy=>_player is not null && _player.GetStatus() is
        CriWare.CriAtomExPlayer.Status.Prep or CriWare.CriAtomExPlayer.Status.Playing;
    /// <summary>
    /// Maps actorX linearly from [left,right] onto [-1,1], and returns centre 0 for non-finite
    /// input or an empty or reversed range. Example: left 0, right 100, actorX 75 gives 2*75/100-1
    /// = 0.5, and actorX 150 clamps to 1.
    /// </summary>
    internal static float Pan(float actorX,float left,float right)
    {
        if (!float.IsFinite(actorX) || !float.IsFinite(left) ||
            !float.IsFinite(right) || !(right>left)) return 0f;
        return Math.Clamp(2f*(actorX-left)/(right-left)-1f,-1f,1f);
    }
    internal bool Play(float pan)
    {
        // Failed is never cleared, so once a failure is recorded this instance stays silent.
        if (Failed) return false;
        try
        {
            var level=ModInterface.ModAudio.Level(_kind,_gain);
            // A zero level also stops whatever is still sounding.
            if (level<=0f) { WaitReason="muted";Stop();return false; }
            var acb=CriWare.CriAtom.GetAcb(_sheet);
            // A sheet that isn't loaded is a wait, not a failure, so the caller may try again
            // later.
            if (acb is null) { WaitReason="cue_not_loaded";return false; }
            if (_player is null)
            {
                _player=new CriWare.CriAtomExPlayer(256,1);
                if (!_player.isAvailable)
                    throw new InvalidOperationException("CRI footstep player is unavailable");
                _player.SetCategory(0);_player.SetBusSendLevel("MasterOut",1);
            }
            if (_player.GetStatus() is CriWare.CriAtomExPlayer.Status.Error)
                throw new InvalidOperationException("CRI footstep decoding failed");
            // Cutting the previous step without release time makes each call restart the cue
            // rather than layer a second step over it.
            _player.StopWithoutReleaseTime();
            _player.SetCue(acb,_cue);
            _player.SetPitch(_pitch);
            Move(pan);
            _player.SetVolume(level);
            // A playback id of uint.MaxValue is treated as a rejected start.
            if (_player.Start().id==uint.MaxValue)
                throw new InvalidOperationException("CRI rejected running footstep playback");
            WaitReason="";
            return true;
        }
        catch (Exception exception)
        {
            // Every exception, including those thrown above, disables the instance and releases
            // the player.
            Failed=true;_log($"RUNNING_FOOTSTEP_AUDIO_FAILED {exception}");Dispose();
            return false;
        }
    }
    internal void Move(float pan)
    {
        if (_player is null) return;
        // Equal-power panning: pan -1..1 becomes an angle 0..π/2, and each send is scaled by 0.5.
        // Example: pan 0 gives π/4, so both sends are about 0.354. Pan 1 gives left 0 and right
        // 0.5. Both source channels get the same levels, and UpdateAll applies them to a cue that
        // is already playing.
        var angle=(Math.Clamp(pan,-1f,1f)+1f)*MathF.PI/4f;
        for (var source=0;source<2;source++)
        {
            _player.SetSendLevel(source,CriWare.CriAtomEx.Speaker.FrontLeft,
                MathF.Cos(angle)*0.5f);
            _player.SetSendLevel(source,CriWare.CriAtomEx.Speaker.FrontRight,
                MathF.Sin(angle)*0.5f);
        }
        _player.UpdateAll();
    }
    internal void Stop()
    {
        // Errors are logged rather than thrown, but they set Failed, so Play will not run again.
        try { _player?.StopWithoutReleaseTime(); }
        catch (Exception exception) { Failed=true;_log($"RUNNING_FOOTSTEP_STOP_FAILED {exception}"); }
    }
    public void Dispose()
    {
        Stop();
        // _player is cleared only when the native Dispose returns normally.
        try { _player?.Dispose();_player=null; }
        catch (Exception exception) { Failed=true;_log($"RUNNING_FOOTSTEP_DISPOSE_FAILED {exception}"); }
    }

}
internal static class RunningMotionAccess
{
    /// <summary>
    /// Every lookup that can fail runs before any value is read or changed. The bgSpeed setter
    /// truncates the float to int, and the scroll setter skips the write once the scroller tests
    /// false.
    /// </summary>
    internal static RunningMotionLease Capture(BaseView view)
    {
        var model=view.viewModel??throw new InvalidOperationException("Missing running model");
        var instance=model.TryCast<ILTypeInstance>()??throw new InvalidOperationException("Missing ILRuntime model");
        const Il2CppSystem.Reflection.BindingFlags flags = Il2CppSystem.Reflection.BindingFlags.Instance | Il2CppSystem.Reflection.BindingFlags.Public | Il2CppSystem.Reflection.BindingFlags.NonPublic;
        var bg=instance.Type.ReflectionType.GetField("bgSpeed",flags)??throw new MissingFieldException("bgSpeed");
        var slow=instance.Type.ReflectionType.GetField("slowSpeed",flags)??throw new MissingFieldException("slowSpeed");
        var scroll=UiAccess.Binding<BackgroundScrollManager>(view,"scrollBgCtrl");
        if (!scroll) throw new InvalidOperationException("Missing running background");
        return new(
            (()=>InvestigationAccess.Int(model,"bgSpeed"),v=>bg.SetValue(instance,new Il2CppSystem.Int32{m_value=(int)v}.BoxIl2CppObject())),
            (()=>InvestigationAccess.Struct<float>(model,"slowSpeed"),v=>slow.SetValue(instance,new Il2CppSystem.Single{m_value=v}.BoxIl2CppObject())),
            (()=>scroll.scrollSpeed,v=>{if(scroll)scroll.scrollSpeed=(int)v;}));
    }
}
internal sealed class RunningMotionLease:IDisposable
{
    private readonly (Func<float> Get,Action<float> Set,float Original)[] _fields;
    /// <summary>
    /// Counts the fields that have been written, so Dispose restores only those.
    /// </summary>
    private int _applied;
    internal RunningMotionLease(params (Func<float> Get,Action<float> Set)[] fields)
    {
        // All originals are read before anything is written. A non-finite value aborts with
        // nothing changed.
        _fields=fields.Select(f=>(f.Get,f.Set,f.Get())).ToArray();
        if (_fields.Any(f=>!float.IsFinite(f.Original)))
            throw new System.IO.InvalidDataException("Invalid running speed");
        // _applied is incremented before Set, so a field whose setter throws is still restored.
        // The partial changes are rolled back and the exception is rethrown.
        try { foreach (var field in _fields) { _applied++;field.Set(0); } }
        catch { Dispose();throw; }
    }
    public void Dispose()
    {
        List<Exception>? failures=null;
        for (var i=_applied-1;i>=0;i--)
        {
            // Fields are restored in reverse order, and only while they still read 0, so a speed
            // the game has changed in the meantime is left as it is.
            try { var field=_fields[i];if(field.Get()==0)field.Set(field.Original); }
            catch (Exception exception) { (failures??=[]).Add(exception); }
        }
        // Resetting the count makes a second Dispose do nothing.
        _applied=0;
        // Every restore is attempted before the failures are thrown together.
        if (failures!=null) throw new AggregateException(failures);
    }
}
