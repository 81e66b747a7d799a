/*
 * Tracks one fuse-connection minigame view and turns its native UI changes and input taps into
 * pending spoken reads. OnEnabled attaches to a view by its script name, caches its bindings and
 * subscribes to the native tap and event-manager events, while Reset undoes all of it. The other
 * hooks keep only changes inside the active view and either Request a read by setting _pending or
 * Suspend by clearing it and stopping feedback; CompletePendingRead then runs the queued read.
 * CurrentEdges checks drawn lines against each point's link fields and the native link count.
 * Every entry point runs through Guard, so one exception disables the handler for good.
 */
using System.Reflection;
using BasicFunction;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.Investigation;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.FuseConnection;

internal sealed partial class FuseConnectionHandler
{
    /// <summary>
    /// Input names matched against prompt sprite names in OnGraphicChanged; also passed to the
    /// key-reservation check, but only for the R key.
    /// </summary>
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal){"Left","Right","Up","Down","Confirm","Cancel","MiniGame_Reset","OpenOrClosePage","FastForward","Skip_Key","Skip_LB","Skip_RB","SkipPageConfirm","HintSystem","HintSystemLB","HintSystemRB"};
    private readonly Speech.TolkSpeech _speech;
    private readonly FuseConnectionFeedback _feedback;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    /// <summary>
    /// Keyed by native pointer so repeated notifications carrying an unchanged value are ignored;
    /// alpha is bucketed as 0 hidden, 1 fully shown, -1 partial.
    /// </summary>
    private readonly Dictionary<IntPtr,bool> _activeStates=new(); private readonly Dictionary<IntPtr,int> _alphaStates=new();
    private readonly HashSet<IntPtr> _failureObjects=new(); private HashSet<string> _lastEdges=new(StringComparer.Ordinal);
    private BaseView? _view,_pointView,_lineView; private Il2CppSystem.Object? _pointManager,_lineManager; private CanvasGroup? _group;
    private Image? _mask; private Button? _reset; private IntPtr _owner,_lastFirst,_lastHover;
    private VirtualControllerManager? _controller; private Il2CppSystem.Action<string>? _tap; private EventManager? _events; private Il2CppSystem.Action<EventParam>? _changed,_dialogBegin;
    private bool? _sourcesVerified; private bool _pending,_browse,_action,_repeat,_overview,_entered,_stopped,_errorPending,_completed,_maskVisible,_frameRetry,_unavailableSpoken,_failed;
    private string _snapshot="",_wait="",_validationReason=""; private int _traces,_validationTraces;
    internal FuseConnectionHandler(Speech.TolkSpeech speech,Action<string> log,bool diagnostics){_speech=speech;_log=log;_diagnostics=diagnostics;_feedback=new(log,diagnostics);}
    private bool Active=>!_failed&&UiAccess.Active(_view);
    internal void OnEnabled(BaseView view) =>Guard(()=>
    {
        // Only this script starts a session; any other view enabling while a session is active
        // just queues a re-read.
        if(UiAccess.Script(view)=="LittleGameDianXiang_Mananger")
        {
            // If the native controller is unchanged, retain completion and
            // focus state; otherwise treat the object as a new game instance.
            bool same=_view is {} activeView && IntPtr.Equals(activeView.Pointer,view.Pointer) && _owner==view.viewModel?.Pointer;
            // Same view object and same viewModel pointer keeps completion and focus state and
            // only re-reads.
            if(same){Request();return;}
            Reset();
            _view=view; _owner=view.viewModel?.Pointer??IntPtr.Zero;
            _group=view.GetComponent<CanvasGroup>();
            _mask=UiAccess.Binding<Image>(view,"img_blackMask");
            _reset=UiAccess.Binding<Button>(view,"resetBtn");
            // Throwing here is caught by Guard, which disables the handler rather than leaving a
            // half-attached session.
            _controller=VirtualControllerManager.Ins??throw new InvalidOperationException("Missing fuse input controller");
            // The converted delegate is kept in a field because Reset must unsubscribe that same
            // instance.
            _tap=DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(OnNativeTap));
            _controller.EventCommonOperateTap+=_tap;
            _events=EventManager.Ins??throw new InvalidOperationException("Missing fuse event manager");
            _changed=DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(new Action<EventParam>(_=>{if(Active)Request();}));
            _dialogBegin=DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(new Action<EventParam>(_=>{if(Active)Suspend();}));
            _events.AddListener("MiniGameWorkModeChanged",_changed);
            // One portrait event re-reads and the other suspends, so speech pauses while that
            // overlay is up.
            _events.AddListener("立绘结束",_changed); _events.AddListener("立绘开始",_dialogBegin);
            Request();
            Trace($"FUSE_ENABLED owner={view.GetInstanceID()}");
        } else if(Active) Request();
    });
    internal void OnStarted(BaseView view) =>Guard(()=>{if(Active&&view.transform.IsChildOf(_view!.transform))Request();});
    internal void OnDisabled(BaseView view)=>Guard(()=>{
        BaseView? current=_view;
        // Only disabling the tracked view ends the session; other views closing trigger a re-read.
        if(current is {} active && IntPtr.Equals(active.Pointer,view.Pointer)) Reset();
        else if(Active) Request();
    });
    internal void OnActiveChanged(GameObject target)=>Guard(()=>{if(!Active||!target)return;
        // A known object is acted on only when activeSelf flips; a failure object reappearing
        // while not stopped marks an error for the next read.
        if(_activeStates.TryGetValue(target.Pointer,out bool previous)){bool value=target.activeSelf;if(previous==value)return;_activeStates[target.Pointer]=value;if(!_stopped&&value&&_failureObjects.Contains(target.Pointer))_errorPending=true;Request();return;}
        // An untracked object is recorded only if it is the view or one of its ancestors; losing
        // hierarchy activity suspends.
        if(_view!.transform.IsChildOf(target.transform)){_activeStates[target.Pointer]=target.activeSelf;if(!target.activeInHierarchy)Suspend();else Request();}});
    internal void OnAlphaChanged(CanvasGroup group,float alpha)=>Guard(()=>{
        if(!Active||!group||!_view!.transform.IsChildOf(group.transform))return;
        // For example alpha 0.5 stores -1, which neither suspends nor requests, but a later rise
        // to 1 then differs from the stored state and requests exactly once.
        int state=alpha<=0?0:alpha>=1?1:-1;
        if(_alphaStates.TryGetValue(group.Pointer,out int previous)&&previous==state)return;
        _alphaStates[group.Pointer]=state;
        if(alpha<=0)Suspend();
        else if(alpha>=1)Request();});
    internal void OnInteractableChanged(CanvasGroup group,bool value)=>
        Guard(()=>{if(Active&&group&&_view!.transform.IsChildOf(group.transform)&&value)Request();});
    internal void OnGraphicChanged(Graphic graphic)=>Guard(()=>{
        // Re-reads when the reset button image or an image whose sprite is named after an input
        // prompt changes.
        if(Active&&_view!.transform.IsChildOf(graphic.transform)&&graphic is Image image&&((image==_reset)||Inputs.Contains(image.overrideSprite?.name??"")))Request();});
    private static Image ImageOf(BaseView view,string field)=>UiAccess.Value(view,field)?.TryCast<Image>()??throw new InvalidOperationException("Missing fuse image "+field);
    /// <summary>
    /// Returns null whenever the native state is inconsistent, after logging why.
    /// </summary>
    private List<Edge>? CurrentEdges(List<Point> points)
    {
        var edges=new List<Edge>();
        foreach(var line in UiAccess.Members(UiAccess.Value(_lineManager,"list_Lines"))) {
        // SingleOrDefault throws if two points lie near one endpoint, which Guard turns into a
        // disable.
        Point? Match(string field){Vector2 pos=InvestigationAccess.Struct<Vector2>(line,field);return points.SingleOrDefault(p=>FuseLayout.Near(pos.x,p.Position.x)&&FuseLayout.Near(pos.y,p.Position.y));}
        // A line whose two ends resolve to the same point is treated like an unmatched end.
        Point? first=Match("pos1"),second=Match("pos2"); if(first is null||second is null||first.Model.Pointer==second.Model.Pointer)return RejectEdges("line_endpoint_mismatch",points,edges); edges.Add(new(first,second));}
        // Key ignores endpoint order, so lines A-B and B-A count as duplicates.
        if(edges.Count!=InvestigationAccess.Int(_pointManager,"linkCount")||edges.Select(e=>e.Key).Distinct().Count()!=edges.Count)return RejectEdges("line_count_or_duplicate",points,edges);
        foreach(var point in points) {
            var links=Connections(point,points);if(links is null)return RejectEdges("point_link_reference",points,edges);
            // Each point's neighbour set from drawn lines must equal the set from its LinkPoint
            // fields; a point linked to B and C with only an A-B line drawn is rejected.
            if(!edges.Where(e=>e.A==point||e.B==point).Select(e=>e.A==point?e.B.Model.Pointer:e.A.Model.Pointer).ToHashSet().SetEquals(links.Select(p=>p.Model.Pointer)))return RejectEdges("drawn_and_point_links_disagree",points,edges);
        }
        return edges;
    }
    private List<Edge>? RejectEdges(string reason,List<Point> points,List<Edge> edges)
    {
        ReportValidation(reason,$"lines={edges.Count} native_count={InvestigationAccess.Int(_pointManager,"linkCount")} points={string.Join(";",points.Select(p=>$"{p.Place}:{UiAccess.Value(p.Model,"LinkPoint1")?.Pointer}/{UiAccess.Value(p.Model,"LinkPoint2")?.Pointer}"))}");
        return null;
    }
    private void ReportValidation(string reason,string details)
    {
        // A reason that repeats consecutively is logged once; the 24-message cap is never reset,
        // even by Reset.
        if(_validationReason==reason)return;
        _validationReason=reason;
        if(_validationTraces++<24)_log($"FUSE_STATE_REJECTED reason={reason} owner={_owner} {details}");
    }
    private static bool FocusShown(Point point,List<Point> points)
    {
        if(Visible(point.Hover)||Visible(point.Selected)||Visible(point.Failed))return true;
        // showState 2 counts as shown only when the point has exactly two valid links and its
        // light image is visible.
        if(InvestigationAccess.Int(point.Model,"showState")!=2)return false;
        return Connections(point,points)?.Count==2&&Visible(point.Light);
    }
    private static List<Point>? Connections(Point point,List<Point> points)
    {
        var result=new List<Point>();
        foreach(string field in new[]{"LinkPoint1","LinkPoint2"}){var model=UiAccess.Value(point.Model,field);if(model is null)continue;
        // Null when a link names an unknown point, the point itself, or the same point twice.
        var other=points.SingleOrDefault(p=>p.Model.Pointer==model.Pointer);if(other is null||other==point||result.Contains(other))return null;result.Add(other);}return result;
    }
    /// <summary>
    /// Requires every visibility source: active component, a sprite, nonzero own and inherited
    /// alpha, and a shown transform.
    /// </summary>
    private static bool Visible(Image image)=>image&&image.isActiveAndEnabled&&image.overrideSprite&&image.color.a>0&&image.canvasRenderer.GetInheritedAlpha()>0&&UiAccess.Shown(image.transform);
    private static string Format(string key,params object[] args) => string.Format(Localization.Loc.Culture,Localization.Loc.Get(key),args);
    /// <summary>
    /// Kind 1 reads as positive; every other value reads as negative.
    /// </summary>
    private static string Name(Point point)=>Format("FuseName",Localization.Loc.Get(point.Place),Localization.Loc.Get(point.Kind==1?"FusePositive":"FuseNegative"));
    private static bool Reserved(KeyCode key)=>UiAccess.KeyReserved(key,key==KeyCode.R?Inputs:null);
    /// <summary>
    /// Each shortcut hint is replaced with an empty entry when its key is reserved.
    /// </summary>
    private static string Help()=>StoryText.Join(new[]{Localization.Loc.Get("FuseNativeHelp"),Reserved(KeyCode.R)?"":Localization.Loc.Get("FuseRepeatHelp"),Reserved(KeyCode.F6)?"":Localization.Loc.Get("FuseOverviewHelp"),Reserved(KeyCode.F7)?"":Localization.Loc.Get("FuseStopHelp")},"\n");
    internal bool HasResetControl(BaseView view) =>
        HasControls(view)&&_reset is { } reset&&reset.isActiveAndEnabled&&
        reset.IsInteractable()&&UiAccess.Shown(reset.transform);
    internal bool HasControls(BaseView view)
    {
        bool available=false;
        Guard(()=>{
            BaseView? active=_view;
            if(view is not { } current||active is not { } activeView||
                !IntPtr.Equals(activeView.Pointer,current.Pointer))return;
            // A different viewModel or a completed game reports no controls.
            if(!(current.viewModel is {} owner&&_owner==owner.Pointer)||_completed)return;
            available=Ready();
        });
        return available;
    }
    internal void CompletePendingRead()
    {
        if(!_pending||_failed)return;
        Guard(ReadPending);
    }
    internal bool OnShortcut(bool repeat,bool overview,bool stop)
    {
        bool handled=false;
        Guard(()=>{
            if(!(repeat||overview||stop)||!Ready())return;
            // When several flags are set, stop's F7 wins over overview's F6, which wins over
            // repeat's R.
            if(Reserved(stop?KeyCode.F7:overview?KeyCode.F6:KeyCode.R))return;
            handled=true;
            // _stopped is cleared first because Request does nothing while stopped.
            if(stop)Stop();else{_stopped=false;_repeat=repeat;_overview=overview;Request();}
        });
        return handled;
    }
    internal void Stop()
    {
        // Later Request calls are ignored until a tap or a repeat or overview shortcut clears
        // _stopped.
        _pending=false;ClearRequest();_stopped=true;_feedback.Stop();
    }
    internal void OnFocusChanged(bool focused)
    {
        Guard(()=>{
            if(!focused)Suspend();
            else if(Active)Request();
        });
    }
    private void OnNativeTap(string input)=>Guard(()=>{
        // Only the seven direction and action commands count, and only while the application has
        // focus.
        if(!Active||!Application.isFocused||input is not ("Left" or "Right" or "Up" or "Down" or "Confirm" or "Cancel" or "MiniGame_Reset")||!Ready())return;
        _stopped=false;
        // Flags accumulate with |= so several taps before one read are all reflected in it.
        _browse|=input is "Left" or "Right" or "Up" or "Down";
        _action|=input is "Confirm" or "Cancel" or "MiniGame_Reset";
        Request();
    });
    private void Request(){if(!_stopped){_pending=true;_frameRetry=false;}}
    /// <summary>
    /// Always returns false so callers can return it directly; it traces only when the reason
    /// changes.
    /// </summary>
    private bool Wait(string reason){if(_wait!=reason){_wait=reason;Trace("FUSE_WAIT reason="+reason);}return false;}
    private bool VerifySources()
    {
        // Each file must exist and its SHA-256 must match the expected uppercase hex digest, which
        // is Convert.ToHexString's format; either failure returns false.
        foreach((string file,string expected) in new[]{
            ("shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_minigame_chapter_3_minigame.bundle","DBF48CEAD34A841552F9AE824367974FDEF7E64E57D99DFC5DA61CA55E4FB5EC"),
            ("shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_ui_小游戏.bundle","5BB6B953425CF3B8C7CA19A8B3854AA6D6CAC141E45BDEA2B7F9B4A770850E1C")}){
            string path=Path.Combine(BepInEx.Paths.GameRootPath,file);
            if(!File.Exists(path))return false;
            using var stream=File.OpenRead(path);using var algorithm=System.Security.Cryptography.SHA256.Create();
            if(Convert.ToHexString(algorithm.ComputeHash(stream))!=expected)return false;
        }
        return true;
    }
    private sealed record Point(Il2CppSystem.Object Model,BaseView View,Image Body,Image Hover,Image Selected,Image Failed,Image Light,Vector2 Position,int Kind,string Place);
    /// <summary>
    /// Ordinal comparison puts the smaller place name first, giving one key per unordered pair.
    /// </summary>
    private sealed record Edge(Point A,Point B){internal string Key=>string.CompareOrdinal(A.Place,B.Place)<0?A.Place+":"+B.Place:B.Place+":"+A.Place;}
    private void Suspend()
    {
        _pending=false;ClearRequest();_feedback.Stop();
    }
    private void ClearRequest()=>_browse=_action=_repeat=_overview=_errorPending=false;
    private void Say(string text,bool manual)=>_speech.Speak(text,manual);
    /// <summary>
    /// Unity's object truth test skips a destroyed controller when unsubscribing.
    /// </summary>
    internal void Reset(){_feedback.Dispose();if(_controller&&_tap is not null)_controller.EventCommonOperateTap-=_tap;
        if(_events is not null&&_changed is not null){_events.RemoveListener("MiniGameWorkModeChanged",_changed);_events.RemoveListener("立绘结束",_changed);}
        if(_events is not null&&_dialogBegin is not null)_events.RemoveListener("立绘开始",_dialogBegin);
        _controller=null;_tap=null;_events=null;_changed=_dialogBegin=null;_view=_pointView=_lineView=null;_pointManager=_lineManager=null;_group=null;_mask=null;_reset=null;_owner=_lastFirst=_lastHover=IntPtr.Zero;
        // _failed and the trace counters are left alone, so Reset never re-enables a failed
        // handler.
        _activeStates.Clear();_alphaStates.Clear();_failureObjects.Clear();_lastEdges.Clear();_snapshot=_wait=_validationReason="";ClearRequest();_pending=_entered=_stopped=_completed=_maskVisible=_frameRetry=_unavailableSpoken=false;}
    /// <summary>
    /// Diagnostic traces stop after 180 messages for the handler's lifetime.
    /// </summary>
    private void Trace(string message){if(_diagnostics&&_traces++<180)_log(message);}
    /// <summary>
    /// After the first exception every guarded call returns at once; the Reset inside the catch
    /// runs unguarded.
    /// </summary>
    private void Guard(Action action){if(_failed)return;try{action();}
        catch(Exception ex){_failed=true;Reset();_log($"FUSE_DISABLED_AFTER_ERROR {ex}");_speech.Speak(Localization.Loc.Get("FuseFailed"),false);}}
}
