using BasicFunction;
using BelbeMex.Localization;
using BelbeMex.Story;
using BelbeMex.SystemUi;
using BelbeMex.Stealth;
using BelbeMex.Telegraph;
using ILRuntime.CLR.TypeSystem;
using ILRuntime.Runtime.Intepreter;
using UnityEngine;
using UnityEngine.UI;
using IlList = Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object>;
using IlObject = Il2CppSystem.Object;

namespace BelbeMex.Tests;

/// <summary>
/// Builds the chase, stealth, lock-picking and telegraph screens the way the game does, under one
/// root: script types and models, bound objects, the game's input manager with the page among its
/// listeners, and the controller's inputs. Dispose destroys the root, clears the statics it set
/// and gives the key config its inputs back.
/// </summary>
internal sealed class ChaseStage : IDisposable
{
    private readonly List<(ILType Type, string Name)> _statics = new();
    private readonly KeyParam[] _params = VirtualControllerManager.Ins!.KeyConfig!.Params!.ToArray();
    private readonly IlList _listeners = new();
    public GameObject Root { get; } = new("ChaseStage");

    public ChaseStage()
    {
        // The game's input manager: no page holds input exclusively, non-exclusive input may go out
        // this frame, and the pages built here listen.
        var input = Type("HotFix_Project.UserInput.UserInputManager", "exclusiveListenerGroupStack",
            "<CanDispatchNonExclusive>k__BackingField", "nonexclusiveListenerList");
        Input = input.Instantiate();
        Input["exclusiveListenerGroupStack"] = new IlList();
        Input["<CanDispatchNonExclusive>k__BackingField"] = Box(true);
        Input["nonexclusiveListenerList"] = _listeners;
        Static(input, "_instance", Input);
    }

    public ILTypeInstance Input { get; }

    public static IlObject? Box(object? value) => value switch
    {
        null => null,
        IlObject il => il,
        string text => (Il2CppSystem.String)text,
        _ => new Il2CppSystem.BoxedValue(value)
    };

    public static ILType Type(string name, params string[] fields) => MainEnter.Instance.appdomain.Declare(name).Fields(fields);

    public void Static(ILType type, string name, IlObject? value)
    {
        type.Static(name, value);
        _statics.Add((type, name));
    }

    /// <summary>A script object of the type with these field values.</summary>
    public static ILTypeInstance Model(string type, params (string Field, object? Value)[] values)
    {
        var model = Type(type, values.Select(v => v.Field).ToArray()).Instantiate();
        foreach (var (field, value) in values) model[field] = Box(value);
        return model;
    }

    /// <summary>
    /// The game's operation owner, letting the page be operated: get_CanOperate (and
    /// get_IsNorFirstTime) answer from its fields.
    /// </summary>
    public static ILTypeInstance Operations()
    {
        var type = Type("HotFix_Project.OperateGroupHandler", "canOperate", "notFirstTime")
            .Method("get_CanOperate", 0, (self, _) => ((ILTypeInstance)self!)["canOperate"])
            .Method("get_IsNorFirstTime", 0, (self, _) => ((ILTypeInstance)self!)["notFirstTime"]);
        var owner = type.Instantiate();
        owner["canOperate"] = Box(true);
        owner["notFirstTime"] = Box(true);
        return owner;
    }

    /// <summary>A page of the script, not yet shown, whose model listens for non-exclusive input.</summary>
    public T Page<T>(string name, string script, IlObject? model, Transform? parent = null) where T : BaseView
    {
        var node = new GameObject(name);
        node.SetActive(false);
        node.transform.SetParent(parent ?? Root.transform);
        var view = node.AddComponent<T>();
        view.HotFixScriptName = script;
        view.viewModel = model;
        if (model is not null) _listeners.Add(model);
        return view;
    }

    public static RectTransform Child(Transform parent, string name, Vector2 position = default)
    {
        var node = new GameObject(name);
        node.transform.SetParent(parent);
        var rect = (RectTransform)node.transform;
        rect.anchoredPosition = position;
        return rect;
    }

    /// <summary>Another page takes the input for itself (a visible exclusive listener), or gives it back.</summary>
    public void HoldInput(bool held)
    {
        Type("HotFix_Project.UserInput.UserInputManager").Method("IsVisible", 1, (_, listener) => ((ILTypeInstance)listener[0]!)["visible"]);
        var group = Model("HotFix_Project.UserInput.ListenerGroup", ("listeners", new IlList { Model("HotFix_Project.CommonTipsPanel", ("visible", true)) }));
        Input["exclusiveListenerGroupStack"] = held ? new IlList { group } : new IlList();
    }

    /// <summary>The game's controller, with its pause flag.</summary>
    public ILTypeInstance? Game { get; private set; }

    /// <summary>A scene is loaded and running: no change of scene, no loading screen, the game not paused.</summary>
    public void SceneRunning()
    {
        Static(Type("HotFix_Project.SceneManager", "IsChangeScene"), "instance", Model("HotFix_Project.SceneManager", ("IsChangeScene", false)));
        Game = Model("HotFix_Project.GameController", ("paused", false));
        Static(Type("HotFix_Project.GameController", "paused"), "Instance", Game);
        Static(Type("HotFix_Project.SceneLoadingScreenManager"), "LoadingView", null);
    }

    /// <summary>Adds the controller's inputs, each on its key, as the game's key config binds them.</summary>
    public void Keys(params (string Operate, KeyCode Key)[] inputs)
    {
        var config = VirtualControllerManager.Ins!.KeyConfig!;
        config.Params = config.Params!.Concat(inputs.Select(i => new KeyParam { Operate = i.Operate, BKey = new[] { i.Key } })).ToArray();
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(Root);
        foreach (var (type, name) in _statics) type.Static(name, null);
        VirtualControllerManager.Ins!.KeyConfig!.Params = _params;
    }
}

/// <summary>The chase, stealth, lock-picking and telegraph mini-games, run from the start on the stand-in game.</summary>
[Collection("host")]
public class ChaseTests(Host host)
{
    private string[] Press(params KeyCode[] keys)
    {
        var mark = host.Mark();
        host.Press(keys);
        return host.SpokenSince(mark);
    }

    private string[] Show(Component page)
    {
        var mark = host.Mark();
        page.gameObject.SetActive(true);
        host.Frame();
        return host.SpokenSince(mark);
    }

    private string[] Raise(string name)
    {
        var mark = host.Mark();
        StandIn.GameEvents.Raise(name);
        host.Frame();
        return host.SpokenSince(mark);
    }

    // ---- Running ----

    /// <summary>The chase page with its three lanes, the scrolling background, the player and the pursuer.</summary>
    private sealed class Chase
    {
        public const string Script = "HotFix_Project.MiniGames.LittleGameRunning_Manager";
        public required MiNiGameBaseController Page;
        public required ILTypeInstance Model, Player;
        public required Collider2DListenerBaseView PlayerView;
        public required BaseView BossView;
        public required Spine.Unity.SkeletonGraphic PlayerArt;
        public required RectTransform Top, Middle, Bottom;
        public required LittleGames.Commons.BackgroundScrollManager Scroll;
        public required ILType Type;

        public void Phase(int phase) => Type.Static("<gameState>k__BackingField", ChaseStage.Box(phase));
        public void Lane(int current, int target) { Player["curPosLine"] = ChaseStage.Box(current); Player["targetPosLine"] = ChaseStage.Box(target); }
        public void Status(LittleGame_Running_ColliderData.PlayerStatus status) => Player["curPlayerStatus"] = ChaseStage.Box(status);
        public void ScrollTo(float x) { foreach (var layer in new[] { Top, Middle, Bottom }) layer.anchoredPosition = new Vector2(x, layer.anchoredPosition.y); }

        /// <summary>An obstacle in a lane layer: its picture and its collider with the effect on the player.</summary>
        public BoxCollider2D Obstacle(RectTransform layer, float x, LittleGame_Running_ColliderData.PlayerStatus effect, Vector2 push = default)
        {
            var node = ChaseStage.Child(layer, "Obstacle", new Vector2(x, 50));
            node.gameObject.AddComponent<Image>();
            var box = node.gameObject.AddComponent<BoxCollider2D>();
            box.size = new Vector2(80, 80);
            var data = node.gameObject.AddComponent<LittleGame_Running_ColliderData>();
            data.colliderType = 1;
            data.playerEffect = effect;
            data.posChange = push;
            return box;
        }
    }

    private static Spine.Unity.SkeletonGraphic Skeleton(Transform actor, float width)
    {
        var art = ChaseStage.Child(actor, "Spine").gameObject.AddComponent<Spine.Unity.SkeletonGraphic>();
        var mesh = art.GetLastMesh();
        mesh.vertexCount = 4;
        mesh.bounds = new Bounds(new Vector3(0, 75), new Vector3(width, 150));
        return art;
    }

    private static Chase Running(ChaseStage stage)
    {
        var type = ChaseStage.Type(Chase.Script, "m_ogbHandler", "bgSpeed", "slowSpeed");
        stage.Static(type, "<gameState>k__BackingField", ChaseStage.Box(2));
        var model = ChaseStage.Model(Chase.Script, ("m_ogbHandler", ChaseStage.Operations()), ("bgSpeed", 500), ("slowSpeed", 250f));
        var page = stage.Page<MiNiGameBaseController>("LittleGameRunning", Chase.Script, model);
        ((RectTransform)page.transform).sizeDelta = new Vector2(1920, 1080);
        var top = ChaseStage.Child(page.transform, "TopLayer", new Vector2(0, 200));
        var middle = ChaseStage.Child(page.transform, "MidLayer", new Vector2(0, 0));
        var bottom = ChaseStage.Child(page.transform, "BottomLayer", new Vector2(0, -200));
        var scroll = ChaseStage.Child(page.transform, "Background").gameObject.AddComponent<LittleGames.Commons.BackgroundScrollManager>();
        scroll.scrollSpeed = 500;
        // The player runs in the middle lane; its body is 100 wide and 150 high, standing on the lane.
        var player = ChaseStage.Model("HotFix_Project.MiniGames.LittleGameRunning_Player", ("curPosLine", 1), ("targetPosLine", 3),
            ("curPlayerStatus", LittleGame_Running_ColliderData.PlayerStatus.Normal));
        var playerView = stage.Page<Collider2DListenerBaseView>("Player", "HotFix_Project.MiniGames.LittleGameRunning_Player", player, page.transform);
        playerView.gameObject.SetActive(true);
        ((RectTransform)playerView.transform).anchoredPosition = new Vector2(-400, 0);
        var body = playerView.gameObject.AddComponent<BoxCollider2D>();
        body.size = new Vector2(100, 150);
        body.offset = new Vector2(0, 75);
        var playerArt = Skeleton(playerView.transform, 100);
        playerView.Bind("spineSkeletonGraphic", playerArt);
        // The pursuer is 200 wide, 150 behind the player.
        var boss = ChaseStage.Model("HotFix_Project.MiniGames.LittleGameRunning_Boss", ("_isInSpecialAction", false));
        var bossView = stage.Page<BaseView>("Boss", "HotFix_Project.MiniGames.LittleGameRunning_Boss", boss, page.transform);
        bossView.gameObject.SetActive(true);
        ((RectTransform)bossView.transform).anchoredPosition = new Vector2(-700, 0);
        bossView.Bind("spineSkeletonGraphic", Skeleton(bossView.transform, 200));
        page.Bind("player", playerView.transform).Bind("boss", bossView.transform).Bind("topLayer", top).Bind("midLayer", middle)
            .Bind("bottomLayer", bottom).Bind("scrollBgCtrl", scroll);
        return new Chase { Page = page, Model = model, Player = player, PlayerView = playerView, BossView = bossView, PlayerArt = playerArt,
            Top = top, Middle = middle, Bottom = bottom, Scroll = scroll, Type = type };
    }

    /// <summary>Lines as the handler joins and speaks them; the speech stand-in writes a line break as \n.</summary>
    private static string Said(params string[] lines) => StoryText.Paragraphs(string.Join("\n", lines)).Replace("\n", "\\n");

    [Fact]
    public void TheChaseIsIntroducedReadsLanesFallsAndThePursuerAndWarnsOfAnObstacleAhead()
    {
        // A fresh start, whose footsteps have not gone off; the footstep map file passes its check.
        host.Restart();
        using var footsteps = Checks.Cache(Host.Plugin!.Running!, "_footstepVerified", true);
        using var stage = new ChaseStage();
        stage.Keys(("Up", KeyCode.UpArrow), ("Down", KeyCode.DownArrow));
        var chase = Running(stage);
        // An obstacle that fells the player, ahead in the upper lane.
        var trap = chase.Obstacle(chase.Top, 300, LittleGame_Running_ColliderData.PlayerStatus.Fall);
        Assert.Equal(new[] { "SPEAK  " + Said(Loc.Get("RunningIntroduction"), Loc.Get("RunningPreStart"),
            Loc.Get("RunningEntryHelp"), Loc.Get("RunningAudioHelp")) }, Show(chase.Page));

        // The chase starts: the game switches its work mode. The player runs: each step sounds the
        // stone footstep from the left of centre, where the player is.
        chase.Phase(3);
        Assert.Equal(new[] { "SILENCE", "SPEAK  " + Said(Loc.Get("RunningPlaying")) }, Raise("MiniGameWorkModeChanged"));
        var step = Assert.Single(Step(chase));
        Assert.Equal((0, 0.8f), (step.DataLength, step.Volume));
        Assert.True(step.Pan < 0);
        // Up: the game sets the player heading for the upper lane; then the player gets there.
        chase.Lane(1, 0);
        Assert.Equal(new[] { "SILENCE", "SPEAK  " + Said(string.Format(Loc.Get("RunningChangingLane"), Loc.Get("RunningUpper"))) }, Press(KeyCode.UpArrow));
        chase.Lane(0, 3);
        var mark = host.Mark();
        ((RectTransform)chase.PlayerView.transform).anchoredPosition = new Vector2(-400, 200);
        host.Frame();
        Assert.Equal(new[] { "SPEAK  " + Said(string.Format(Loc.Get("RunningLaneArrived"), Loc.Get("RunningUpper"))) }, host.SpokenSince(mark));

        // The obstacle ahead in the upper lane comes within reach: its cue sounds at the upper lane's
        // pitch and the chase holds still for a moment.
        var played = StandIn.Audio.Played.Count;
        chase.ScrollTo(-420);
        host.Frame();
        var cue = Assert.Single(StandIn.Audio.Played.Skip(played));
        Assert.Equal((1808, 400f, 0.5f), (cue.DataLength, cue.Pitch, cue.Volume));
        Assert.Equal((0, 0), (chase.Scroll.scrollSpeed, chase.Model["bgSpeed"]!.Unbox<int>()));
        for (var i = 0; i < 100; i++) host.Frame();
        Assert.Equal((500, 500), (chase.Scroll.scrollSpeed, chase.Model["bgSpeed"]!.Unbox<int>()));

        // The player runs into it and falls, then gets up again.
        chase.Status(LittleGame_Running_ColliderData.PlayerStatus.Fall);
        mark = host.Mark();
        chase.PlayerView.OnTriggerEnter2D(trap);
        chase.PlayerArt.AnimationState!.SetAnimation(0, "Fall", false);
        host.Frame();
        Assert.Equal(new[] { "SILENCE", "SPEAK  " + Said(Loc.Get("RunningFall")) }, host.SpokenSince(mark));
        chase.Status(LittleGame_Running_ColliderData.PlayerStatus.Normal);
        mark = host.Mark();
        StandIn.Middleware.FinishTrack(chase.PlayerArt.AnimationState, 0);
        host.Frame();
        Assert.Equal(new[] { "SILENCE", "SPEAK  " + Said(Loc.Get("RunningRecovered")) }, host.SpokenSince(mark));

        // F6: the state, the pursuer's distance and the help.
        Assert.Equal(new[] { "SPEAK! " + Said(Loc.Get("RunningUpper"), Loc.Get("RunningNormal"), Loc.Get("RunningPlaying"), Loc.Get("RunningCanOperate"),
            Loc.Get("RunningOpponentClose"), Loc.Get("RunningNativeHelp"), Loc.Get("RunningRepeatHelp"), Loc.Get("RunningOverviewHelp"),
            Loc.Get("RunningStopHelp"), Loc.Get("RunningAudioHelp")) }, Press(KeyCode.F6));
    }

    /// <summary>The player runs and its running loop reaches a step, the map's cue sheet loaded; the cues that sounded.</summary>
    private static StandIn.Audio.Playback[] Step(Chase chase)
    {
        var (state, played) = (chase.PlayerArt.AnimationState!, StandIn.Audio.Played.Count);
        StandIn.Middleware.LoadCueSheet("scene_action_com");
        try
        {
            state.SetAnimation(0, "Run", true);
            StandIn.Middleware.ReachEvent(state, 0, "run");
        }
        finally { StandIn.Middleware.UnloadCueSheet("scene_action_com"); }
        return StandIn.Audio.Played.Skip(played).ToArray();
    }

    [Fact]
    public void WithoutTheVerifiedFootstepFileTheFootstepsAreSaidToBeOffAndNoStepSounds()
    {
        host.Restart();
        using var stage = new ChaseStage();
        var chase = Running(stage);
        Assert.Equal("SPEAK  " + Loc.Get("RunningFootstepsUnavailable"), Show(chase.Page)[0]);
        chase.Phase(3);
        Raise("MiniGameWorkModeChanged");
        Assert.Empty(Step(chase));
    }

    [Fact]
    public void TheChaseLeavesTheGameTheKeysItBindsAndStaysQuietAfterStopUntilADirectionKey()
    {
        using var stage = new ChaseStage();
        // The game binds R to one of the chase's own inputs: the entry help names the game's keys
        // only, and R is left to the game.
        stage.Keys(("Up", KeyCode.UpArrow), ("Confirm", KeyCode.R));
        var chase = Running(stage);
        Assert.Equal("SPEAK  " + Said(Loc.Get("RunningIntroduction"), Loc.Get("RunningPreStart"), Loc.Get("RunningNativeHelp"), Loc.Get("RunningAudioHelp")),
            Show(chase.Page).Last());
        Assert.Empty(Press(KeyCode.R));
        chase.Phase(3);
        Raise("MiniGameWorkModeChanged");
        // F7 stops: a fall is not read while stopped; a direction key reads again, the fall with it.
        Press(KeyCode.LeftControl);
        chase.Status(LittleGame_Running_ColliderData.PlayerStatus.Fall);
        chase.PlayerArt.AnimationState!.SetAnimation(0, "Fall", false);
        Assert.Empty(Press());
        chase.Lane(1, 0);
        Assert.Equal(new[] { "SPEAK  " + Said(Loc.Get("RunningFall"), string.Format(Loc.Get("RunningPendingLane"), Loc.Get("RunningUpper"))) }, Press(KeyCode.UpArrow));
    }

    [Fact]
    public void TheChaseWaitsForItsPursuerSoundsAPushAndEndsWhenThePursuerCatchesUp()
    {
        using var stage = new ChaseStage();
        var chase = Running(stage);
        // The pursuer's model is not there yet: the chase cannot be read, and R says so again.
        var pursuer = chase.BossView.viewModel;
        chase.BossView.viewModel = null;
        Assert.Contains("SPEAK  " + Said(Loc.Get("RunningUnavailable")), Show(chase.Page));
        Assert.Equal(new[] { "SPEAK! " + Said(Loc.Get("RunningUnavailable")) }, Press(KeyCode.R));
        chase.BossView.viewModel = pursuer;
        chase.Phase(3);
        Assert.Equal("SPEAK  " + Said(Loc.Get("RunningIntroduction"), Loc.Get("RunningPlaying"), Loc.Get("RunningAudioHelp")), Raise("MiniGameWorkModeChanged").Last());
        // A plank pushes the player up: the push cue sounds at base pitch and the lane change is read.
        var plank = chase.Obstacle(chase.Middle, -400, LittleGame_Running_ColliderData.PlayerStatus.Normal, new Vector2(0, 200));
        var played = StandIn.Audio.Played.Count;
        chase.Lane(1, 0);
        var mark = host.Mark();
        chase.PlayerView.OnTriggerEnter2D(plank);
        host.Frame();
        var cue = Assert.Single(StandIn.Audio.Played.Skip(played));
        Assert.Equal((1808, 0f, 0.5f), (cue.DataLength, cue.Pitch, cue.Volume));
        Assert.Equal("SPEAK  " + Said(string.Format(Loc.Get("RunningChangingLane"), Loc.Get("RunningUpper"))), host.SpokenSince(mark).Last());
        // The pursuer reaches the player: the game ends the chase as caught.
        chase.Phase(4);
        mark = host.Mark();
        chase.PlayerView.OnTriggerEnter2D(chase.BossView.gameObject.AddComponent<BoxCollider2D>());
        host.Frame();
        Assert.Equal(new[] { "SPEAK  " + Said(Loc.Get("RunningResultFailure")) }, host.SpokenSince(mark));
    }

    [Fact]
    public void AnErrorSwitchesTheChaseOffUntilTheNextStart()
    {
        try
        {
            using var stage = new ChaseStage();
            var chase = Running(stage);
            // The game's phase is missing: the chase module switches itself off and says so once.
            chase.Type.Static("<gameState>k__BackingField", null);
            var log = host.LogMark();
            Assert.Contains("SPEAK  " + Loc.Get("RunningModuleFailed"), Show(chase.Page));
            Assert.Contains(host.LogSince(log), line => line.Contains("RUNNING_DISABLED_AFTER_ERROR"));
            chase.Phase(3);
            Assert.Empty(Raise("MiniGameWorkModeChanged"));
            Assert.Empty(Press(KeyCode.R));
        }
        finally { host.Restart(); }
    }

    // ---- Stealth ----

    /// <summary>The night sneak: its entry, the player, two guards, the scene's controller and menu, the camera and the step sounds.</summary>
    private sealed class Sneak
    {
        public required BaseView Entry, Scene, Menu;
        public required SpinePlayables.SpinePlayable Player;
        public required SpinePlayables.SpinePlayable[] Guards;
        public required MarkBag Marks;
        public required BaseView Sound;
    }

    /// <summary>An actor driven by the timeline: its skeleton, drawn by a renderer at its place, with a clip playing.</summary>
    private static SpinePlayables.SpinePlayable Actor(Transform parent, Vector3 place, string clip)
    {
        var spine = ChaseStage.Child(parent, "Spine").gameObject.AddComponent<SpinePlayables.SpinePlayable>();
        spine.transform.position = place;
        var art = ChaseStage.Child(spine.transform, "Skeleton");
        var skeleton = art.gameObject.AddComponent<Spine.Unity.SkeletonAnimation>();
        art.gameObject.AddComponent<MeshRenderer>().bounds = new Bounds(place, new Vector3(1, 2, 0.1f));
        spine.CurrentSA = new SpinePlayables.SpineSA { CurState = new Spine.AnimationState(), SkeletonAnim = skeleton };
        spine.CurrentSA.CurState.SetAnimation(0, clip, true);
        return spine;
    }

    /// <summary>The actor turns: its skeleton is mirrored and the timeline commits the facing.</summary>
    private static void Face(SpinePlayables.SpinePlayable actor, float facing)
    {
        actor.CurrentSA!.ScaleX = facing;
        actor.Orientations = facing;
    }

    private static string Guard(string facing, string action) => string.Format(Loc.Get("StealthGuardChange"), Loc.Get(facing), Loc.Get(action));

    private static string Status(string direction, int distance, string facing, string action) => string.Format(Loc.Get("StealthGuardStatus"),
        string.Format(Loc.Get("StealthGuardPosition"), Loc.Get(direction), distance), Loc.Get(facing), Loc.Get(action));

    private static Sneak Stealth(ChaseStage stage)
    {
        // The scene is running, no page shows over the world, the sneak is not yet done.
        stage.SceneRunning();
        var marks = new MarkBag();
        stage.Static(ChaseStage.Type("HotFix_Project.VStateMachine.VStateMachine"), "m_mark", marks);
        foreach (var panel in new[] { "UIDialogBase", "MiNiGameBaseModel", "UIColoredScreenWithText", "SubmitPanel", "ExhibitDetailPanel", "BagPanel" })
            stage.Static(ChaseStage.Type("HotFix_Project." + panel), "<IsShowing>k__BackingField", ChaseStage.Box(false));
        ChaseStage.Type("HotFix_Project.UITemporaryManager").Method("get_AnyTemporaryUIShowing", 0, (_, _) => ChaseStage.Box(false));
        var camera = ChaseStage.Child(stage.Root.transform, "Main Camera").gameObject.AddComponent<Camera>();
        camera.tag = "MainCamera";
        camera.orthographic = true;
        camera.transform.position = new Vector3(0, 0, -10);
        // The game's audio player with its listener, the common cue sheet loaded.
        var audio = ChaseStage.Child(stage.Root.transform, "AudioPlayer").gameObject;
        audio.AddComponent<VisualStateMachine.APPAudioPlayer>().CriAtomListener = audio.AddComponent<CriWare.CriAtomListener>();
        // The player, standing; the step sound of the ground under it is wood.
        var main = ChaseStage.Child(stage.Root.transform, "Player").gameObject.AddComponent<PlayerMain>();
        var player = Actor(main.transform, Vector3.zero, "Idle");
        main.gameObject.AddComponent<CapsuleCollider2D>().size = new Vector2(0.5f, 1.6f);
        var sound = stage.Page<BaseView>("PlayerSound", "HotFix_Project.CRISceneSpine",
            ChaseStage.Model("HotFix_Project.CRISceneSpine", ("skeletonAnimation", player.CurrentSA!.SkeletonAnim), ("CRILandType", 3)), main.transform);
        sound.gameObject.SetActive(true);
        var scene = stage.Page<BaseView>("SceneController", "HotFix_Project.SceneController", ChaseStage.Model("HotFix_Project.SceneController"));
        var menu = stage.Page<BaseView>("MenuButton", "HotFix_Project.MenuButton", ChaseStage.Model("HotFix_Project.MenuButton"));
        // The sneak's entry: the flow asset it runs, under its key; the guards are scene views under it.
        var entry = stage.Page<BaseView>("C5Sneak", "HotFix_Project.VStateMachine.VStateMachinable", ChaseStage.Model("HotFix_Project.VStateMachine.VStateMachinable"));
        entry.customVariables!.Add(new CustomVariable { name = "VSM", isUnityObj = true, stringValue = "157",
            unityObject = new TextAsset("{\"Path\":\"Chapter_5/夜晚潜入剧情\",\"Name\":\"C5进入潜行小游戏\"}") { name = "C5进入潜行小游戏" } });
        var guards = new[] { (new Vector3(3, 0), "Walk", 1f), (new Vector3(-4, 1), "LowSleep", -1f) }.Select((g, i) =>
        {
            var view = stage.Page<BaseView>("Guard" + i, "HotFix_Project.SceneNPC", ChaseStage.Model("HotFix_Project.SceneNPC"), entry.transform);
            view.gameObject.SetActive(true);
            var spine = Actor(view.transform, g.Item1, g.Item2);
            Face(spine, g.Item3);
            // The guard's alert zone, the size the scene gives it.
            var zone = ChaseStage.Child(spine.transform, "AlertZone").gameObject;
            zone.AddComponent<Alert.AlertZone>();
            var box = zone.AddComponent<BoxCollider2D>();
            (box.size, box.offset) = (new Vector2(4.151705f, 3.4742126f), new Vector2(2.0765686f, 1.5730057f));
            return spine;
        }).ToArray();
        var registry = new Il2CppSystem.Collections.Generic.Dictionary<string, IlObject>();
        registry.Add("157", entry);
        stage.Static(ChaseStage.Type("HotFix_Project.VStateMachine.SceneVStateMachinableManager", "m_vsmDic"), "Ins",
            ChaseStage.Model("HotFix_Project.VStateMachine.SceneVStateMachinableManager", ("m_vsmDic", registry)));
        return new Sneak { Entry = entry, Scene = scene, Menu = menu, Player = player, Guards = guards, Marks = marks, Sound = sound };
    }

    [Fact]
    public void TheSneakReadsPoseAndGuardsSaysWhatChangedAndPlaysThePlayersSteps()
    {
        using var pass = Checks.Pass(typeof(StealthAccess), "Verify");
        using var stage = new ChaseStage();
        stage.Keys(("Left", KeyCode.LeftArrow), ("Right", KeyCode.RightArrow), ("Down", KeyCode.DownArrow));
        var sneak = Stealth(stage);
        StandIn.Middleware.LoadCueSheet("scene_action_com");
        try
        {
            Assert.Empty(Show(sneak.Scene).Concat(Show(sneak.Menu)));
            // The scene is read first (the page's key hints follow on its first visit after a start).
            Assert.Equal("SPEAK  " + Said(Loc.Get("StealthStanding"), Guard("StealthFacingRight", "StealthGuardMoving"),
                Guard("StealthFacingLeft", "StealthGuardSleeping"), Loc.Get("StealthTargetsUnavailable"), Loc.Get("StealthHelp")), Show(sneak.Entry)[0]);

            // The walking guard turns round to face the player, now within reach of its alert zone:
            // only what changed is said, and the danger cue sounds.
            var mark = host.Mark();
            var (played, log) = (StandIn.Audio.Played.Count, host.LogMark());
            Face(sneak.Guards[0], -1);
            host.Frame();
            Assert.Equal(new[] { "SPEAK  " + Guard("StealthFacingLeft", "StealthGuardMoving") }, host.SpokenSince(mark));
            Assert.Equal((1808, 0.5f), Assert.Single(StandIn.Audio.Played.Skip(played).Select(cue => (cue.DataLength, cue.Volume))));
            Assert.Contains(host.LogSince(log), line => line.Contains("STEALTH_DANGER_ON_AUDIO_START"));
            // Down: the player crouches, then is down.
            var state = sneak.Player.CurrentSA!.CurState!;
            mark = host.Mark();
            host.Frame(KeyCode.DownArrow);
            state.SetAnimation(0, "Squat", false).AnimationEnd = 0.3f;
            host.Frame();
            Assert.Equal(new[] { "SPEAK  " + Loc.Get("StealthCrouching") }, host.SpokenSince(mark));
            mark = host.Mark();
            StandIn.Middleware.FinishTrack(state, 0);
            host.Frame();
            Assert.Equal(new[] { "SPEAK  " + Loc.Get("StealthCrouched") }, host.SpokenSince(mark));
            // The player stands and walks: each step of the walk sounds on the ground's cue.
            state.SetAnimation(0, "Walk", true);
            host.Frame();
            played = StandIn.Audio.Played.Count;
            StandIn.Middleware.ReachEvent(state, 0, "walk");
            var step = Assert.Single(StandIn.Audio.Played.Skip(played));
            Assert.Equal(MathF.Pow(10, -0.25f), step.Volume);
            // F6: the pose and each guard with its place, then the help.
            Assert.Equal(new[] { "SPEAK! " + Said(Loc.Get("StealthStanding"), Status("DirectionRight", 3, "StealthFacingLeft", "StealthGuardMoving"),
                Status("DirectionLeft", 4, "StealthFacingLeft", "StealthGuardSleeping"), Loc.Get("StealthTargetsUnavailable"), Loc.Get("StealthHelp")) }, Press(KeyCode.F6));
            // The guard walks off, out of reach: the cue of leaving the danger sounds.
            (played, log) = (StandIn.Audio.Played.Count, host.LogMark());
            sneak.Guards[0].Position = new Vector3(9, 0);
            host.Frame();
            Assert.Equal((1808, 0.5f), Assert.Single(StandIn.Audio.Played.Skip(played).Select(cue => (cue.DataLength, cue.Volume))));
            Assert.Contains(host.LogSince(log), line => line.Contains("STEALTH_DANGER_OFF_AUDIO_START"));
        }
        finally { StandIn.Middleware.UnloadCueSheet("scene_action_com"); }
    }

    private void Enter(Sneak sneak)
    {
        Show(sneak.Scene);
        Show(sneak.Menu);
        Show(sneak.Entry);
    }

    [Fact]
    public void TheSneakLeavesF6ToTheGameAndStaysQuietAfterStopUntilAKeyOfTheGame()
    {
        using var stage = new ChaseStage();
        // The game binds F6 to an input of its own.
        stage.Keys(("Down", KeyCode.DownArrow), ("HintSystem", KeyCode.F6));
        var sneak = Stealth(stage);
        Enter(sneak);
        Assert.Empty(Press(KeyCode.F6));
        // F7 stops: a guard turning is not read; a key of the game reads the scene again in full.
        Press(KeyCode.LeftControl);
        var mark = host.Mark();
        Face(sneak.Guards[0], -1);
        host.Frame();
        Assert.Empty(host.SpokenSince(mark));
        Assert.Equal(new[] { "SPEAK  " + Said(Loc.Get("StealthStanding"), Guard("StealthFacingLeft", "StealthGuardMoving"),
            Guard("StealthFacingLeft", "StealthGuardSleeping"), Loc.Get("StealthTargetsUnavailable")) }, Press(KeyCode.DownArrow));
    }

    [Fact]
    public void ThePlayersStepReplacesTheGamesOwnAStepOnGroundWithoutACueIsLeftToTheGameAndNoDangerSoundsWithoutTheVerifiedScene()
    {
        using var stage = new ChaseStage();
        var sneak = Stealth(stage);
        StandIn.Middleware.LoadCueSheet("scene_action_com");
        try
        {
            Enter(sneak);
            var state = sneak.Player.CurrentSA!.CurState!;
            state.SetAnimation(0, "Walk", true);
            host.Frame();
            // The game plays the player's step at its skeleton: the add-on plays that step itself,
            // so the game's own copy is skipped.
            var app = VisualStateMachine.APPAudioPlayer.Instance!;
            var played = StandIn.Audio.Played.Count;
            app.PlayCRIWithTranform("scene_action_com_footstep_wood", "scene_action_com", sneak.Player.transform, false);
            Assert.Equal(played, StandIn.Audio.Played.Count);
            // Without the ground's sound the step has no cue: the add-on plays none, the game's own sounds.
            sneak.Sound.gameObject.SetActive(false);
            StandIn.Middleware.ReachEvent(state, 0, "walk");
            Assert.Equal(played, StandIn.Audio.Played.Count);
            app.PlayCRIWithTranform("scene_action_com_footstep_wood", "scene_action_com", sneak.Player.transform, false);
            Assert.Equal(1f, Assert.Single(StandIn.Audio.Played.Skip(played)).Volume);
            // The scene's files are not verified: the guard turning to the player sounds no danger cue.
            played = StandIn.Audio.Played.Count;
            Face(sneak.Guards[0], -1);
            host.Frame();
            Assert.Equal(played, StandIn.Audio.Played.Count);
        }
        finally { StandIn.Middleware.UnloadCueSheet("scene_action_com"); }
    }

    [Fact]
    public void APauseHoldsTheSneakBackHidingAtTheTableIsReadAndAFinishedSneakGoesQuiet()
    {
        using var stage = new ChaseStage();
        var sneak = Stealth(stage);
        Enter(sneak);
        // The game pauses: nothing is read until it resumes, then the scene is read in full.
        stage.Game!["paused"] = ChaseStage.Box(true);
        Assert.DoesNotContain(Raise("PauseGame"), line => line.StartsWith("SPEAK"));
        var mark = host.Mark();
        Face(sneak.Guards[0], -1);
        host.Frame();
        Assert.Empty(host.SpokenSince(mark));
        stage.Game["paused"] = ChaseStage.Box(false);
        Assert.Equal(new[] { "SPEAK  " + Said(Loc.Get("StealthStanding"), Guard("StealthFacingLeft", "StealthGuardMoving"),
            Guard("StealthFacingLeft", "StealthGuardSleeping"), Loc.Get("StealthTargetsUnavailable")) }, Raise("ResumeGame"));
        // The player crouches under the table while the table's hiding state runs.
        var hiding = ChaseStage.Model("HotFix_Project.VStateMachine.VState_PlayOnceSpineOfPlayer", ("entered", true), ("inState", true));
        var flow = ChaseStage.Model("HotFix_Project.VStateMachine.VStateMachine", ("m_currentState", hiding), ("path", "Chapter_5/夜晚潜入剧情/潜入桌子"));
        var table = stage.Page<BaseView>("Table", "HotFix_Project.VStateMachine.VStateMachinable",
            ChaseStage.Model("HotFix_Project.VStateMachine.VStateMachinable", ("VSM", flow)), sneak.Entry.transform);
        table.gameObject.SetActive(true);
        mark = host.Mark();
        sneak.Player.CurrentSA!.CurState!.SetAnimation(0, "Idle_Squat", true);
        host.Frame();
        Assert.Equal(new[] { "SPEAK  " + Loc.Get("StealthHiding") }, host.SpokenSince(mark));
        Assert.Equal(new[] { "SPEAK! " + Said(Loc.Get("StealthHiding"), Status("DirectionRight", 3, "StealthFacingLeft", "StealthGuardMoving"),
            Status("DirectionLeft", 4, "StealthFacingLeft", "StealthGuardSleeping"), Loc.Get("StealthHidingHelp")) }, Press(KeyCode.F6));
        // The story marks the sneak done: the scene goes quiet.
        StandIn.GameEvents.Mark(sneak.Marks, "成功潜入");
        mark = host.Mark();
        Face(sneak.Guards[0], 1);
        host.Frame();
        Assert.DoesNotContain(host.SpokenSince(mark), line => line.StartsWith("SPEAK"));
    }

    // ---- Stealth failure ----

    private static BaseView FailurePanel(ChaseStage stage, out Button[] buttons)
    {
        stage.SceneRunning();
        var panel = stage.Page<BaseView>("StealthGameFailurePanel", "HotFix_Project.StealthGameFailurePanel",
            ChaseStage.Model("HotFix_Project.StealthGameFailurePanel", ("curIndex", 0)));
        // The title art: the simplified-Chinese picture, uncropped, 2048 by 922.
        ChaseStage.Child(panel.transform, "BG").gameObject.AddComponent<Image>().sprite = PuzzleScreen.Sprite("StealthGameFailureBG", 2048, 922);
        buttons = new[] { ("retryBtn", "重试"), ("skipBtn", "跳过潜入"), ("loadBtn", "读取存档") }.Select(b =>
        {
            var button = ChaseStage.Child(panel.transform, b.Item1).gameObject.AddComponent<Button>();
            ChaseStage.Child(button.transform, "Text").gameObject.AddComponent<TMPro.TextMeshProUGUI>().text = b.Item2;
            panel.Bind(b.Item1, button);
            return button;
        }).ToArray();
        return panel;
    }

    [Fact]
    public void TheFailedSneakReadsItsTitleAndChoicesThenTheChoiceMovedTo()
    {
        host.Describe(("StealthFailurePicture", "暗红的底上写着潜入失败。"));
        using var pass = Checks.Pass(typeof(StealthAccess), "Verify");
        using var stage = new ChaseStage();
        stage.Keys(("Right", KeyCode.RightArrow));
        var panel = FailurePanel(stage, out var buttons);
        var events = UnityEngine.EventSystems.EventSystem.current!;
        events.SetSelectedGameObject(buttons[0].gameObject);
        try
        {
            // The title is named from its art, and the picture described as the user wrote it.
            Assert.Equal(new[] { "SPEAK  " + Said(Loc.Get("StealthFailureTitleCn"), "暗红的底上写着潜入失败。", string.Format(Loc.Get("StealthFailureOptions"), "重试、跳过潜入、读取存档"),
                string.Format(Loc.Get("StealthFailureSelected"), "重试"), Loc.Get("StealthFailureHelp")) }, Show(panel));
            // Right: the game moves the choice on to the next button.
            ((ILTypeInstance)panel.viewModel!)["curIndex"] = ChaseStage.Box(1);
            events.SetSelectedGameObject(buttons[1].gameObject);
            Assert.Equal(new[] { "SILENCE", "SPEAK! " + string.Format(Loc.Get("StealthFailureSelected"), "跳过潜入") }, Press(KeyCode.RightArrow));
        }
        finally { events.SetSelectedGameObject(null); }
    }

    [Fact]
    public void TheFailedSneakIsReadDespiteAnEarlierStopStaysReadWhenAnotherPageOpensAndAfterStopWaitsForItsKeys()
    {
        using var stage = new ChaseStage();
        stage.Keys(("Right", KeyCode.RightArrow));
        var panel = FailurePanel(stage, out var buttons);
        var events = UnityEngine.EventSystems.EventSystem.current!;
        events.SetSelectedGameObject(buttons[0].gameObject);
        try
        {
            // Without the verified panel files the title art is not named nor described. F7 pressed
            // before the screen opens does not keep it silent.
            Press(KeyCode.LeftControl);
            Assert.Contains(Show(panel), line => line.StartsWith("SPEAK  " + Loc.Get("StealthFailureTitleUnavailable")));
            // Another page opens over it: F6 still reads the failure screen.
            Show(stage.Page<BaseView>("CommonTips", "HotFix_Project.CommonTipsPanel", ChaseStage.Model("HotFix_Project.CommonTipsPanel")));
            Assert.Equal(new[] { "SPEAK! " + Said(Loc.Get("StealthFailureTitleUnavailable"), string.Format(Loc.Get("StealthFailureOptions"), "重试、跳过潜入、读取存档"),
                string.Format(Loc.Get("StealthFailureSelected"), "重试"), Loc.Get("StealthFailureHelp")) }, Press(KeyCode.F6));
            // F7 stops: a changed label is not read until a key of the screen is pressed.
            Press(KeyCode.LeftControl);
            var label = buttons[0].GetComponentInChildren<TMPro.TMP_Text>()!;
            var mark = host.Mark();
            label.text = "再试一次";
            host.Frame();
            Assert.Empty(host.SpokenSince(mark));
            Assert.Equal(new[] { "SPEAK! " + string.Format(Loc.Get("StealthFailureSelected"), "再试一次") }, Press(KeyCode.RightArrow));
        }
        finally { events.SetSelectedGameObject(null); }
    }

    // ---- Lock picking ----

    private static MiNiGameBaseController LockPicking(ChaseStage stage)
    {
        const string script = "HotFix_Project.MiniGames.LittleGame_LockPickingManager";
        ChaseStage.Type(script).Method("get_IsGamePadKeyboardMode", 0, (_, _) => ChaseStage.Box(true));
        var flow = ChaseStage.Model("HotFix_Project.VStateMachine.VStateMachine", ("path", "Chapter_5/夜晚潜入剧情"), ("name", "C5潜入巡捕房剧情"));
        var state = ChaseStage.Model("HotFix_Project.VStateMachine.VState", ("ParentVSM", flow), ("GUID", "8"));
        var keyboard = ChaseStage.Model("HotFix_Project.MiniGames.LockPickingKeyboardCtrl", ("changeValue_A", 0f), ("changeValue_B", 0f));
        var model = ChaseStage.Model(script, ("isStartGameOver", false), ("m_ogbHandler", ChaseStage.Operations()), ("<CurState>k__BackingField", state),
            ("KnifeRtTweener", null), ("curKeyholeMinAngel", -10f), ("curKeyholeMaxAngel", 10f), ("KeyholeCorrectPos", 0f), ("_curModeCtrl", keyboard));
        var page = stage.Page<MiNiGameBaseController>("LittleGame_LockPicking_Template Variant(Clone)", script, model);
        ChaseStage.Child(page.transform, "Background").gameObject.AddComponent<Image>();
        foreach (var tool in new[] { "CrowbarRt", "KeyholeRt", "CrowbarHoleRt", "KnifeRt" }) page.Bind(tool, ChaseStage.Child(page.transform, tool));
        return page;
    }

    /// <summary>W held while the game turns the crowbar to the angle (about the z axis); the cues that sounded.</summary>
    private StandIn.Audio.Playback[] Turn(MiNiGameBaseController page, float degrees)
    {
        // The lock sounds at most one cue in 0.08 seconds.
        Thread.Sleep(100);
        var played = StandIn.Audio.Played.Count;
        host.Frame(KeyCode.W);
        UiAccess.Binding<RectTransform>(page, "CrowbarRt")!.localRotation = new Quaternion(0, 0, MathF.Sin(degrees * MathF.PI / 360), MathF.Cos(degrees * MathF.PI / 360));
        host.Frame(KeyCode.W);
        host.Frame();
        return StandIn.Audio.Played.Skip(played).ToArray();
    }

    [Fact]
    public void TheLockIsIntroducedSoundsTheCrowbarTurningAndAtTheOpeningReadsTheToolsOnRAndSaysWhenItOpens()
    {
        host.Describe(("LockPickingPicture", "一把铜锁，锁孔里插着撬棍和小刀。"));
        using var pass = Checks.Pass(typeof(LockPicking.LockPickingHandler), "VerifySources");
        using var stage = new ChaseStage();
        stage.Keys(("LeftUp", KeyCode.W));
        var page = LockPicking(stage);
        var model = (ILTypeInstance)page.viewModel!;
        StandIn.Middleware.LoadCueSheet("scene_game");
        try
        {
            Assert.Equal(new[] { "SPEAK  " + Said(Loc.Get("LockPickingIntroduction"), "一把铜锁，锁孔里插着撬棍和小刀。", Loc.Get("LockPickingNativeHelp")) }, Show(page));
            // The opening lies outside the keyhole's range: turning the crowbar sounds the move cue.
            model["KeyholeCorrectPos"] = ChaseStage.Box(30f);
            Assert.Equal(1808, Assert.Single(Turn(page, 10)).DataLength);
            // Within it: the cue of the lock's touch sounds instead.
            model["KeyholeCorrectPos"] = ChaseStage.Box(0f);
            Assert.Equal(0, Assert.Single(Turn(page, 20)).DataLength);
            Assert.Equal(new[] { "SPEAK! " + Said(Loc.Get("LockPickingCanOperate"), Tool("LockPickingCrowbar", "LockPickingCounterclockwiseAngle", 20),
                Tool("LockPickingKnife", "LockPickingZero", 0)) }, Press(KeyCode.R));
            // The lock opens and the game closes its page.
            page.Success = true;
            var mark = host.Mark();
            page.gameObject.SetActive(false);
            host.Frame();
            Assert.Equal(new[] { "SPEAK  " + Said(Loc.Get("LockPickingOpened")) }, host.SpokenSince(mark));
        }
        finally { StandIn.Middleware.UnloadCueSheet("scene_game"); }
    }

    private static string Tool(string tool, string angle, int degrees) =>
        string.Format(Loc.Get("LockPickingTool"), Loc.Get(tool), string.Format(Loc.Get(angle), degrees), Loc.Get("LockPickingStill"));

    [Fact]
    public void ARefusedLockCheckSaysNothingOnEntrySoundsNoCueAndIsSaidOnF6AndTheLockLeavesKeysToTheGame()
    {
        using var stage = new ChaseStage();
        // The game turns the crowbar with R (and W).
        stage.Keys(("LeftUp", KeyCode.R), ("LeftUp", KeyCode.W));
        var page = LockPicking(stage);
        Assert.Empty(Show(page));
        Assert.Empty(Turn(page, 10));
        Assert.Empty(Press(KeyCode.R));
        Assert.Equal(new[] { "SPEAK! " + Loc.Get("LockPickingUnavailable") }, Press(KeyCode.F6));
        // Another page holds the input: the lock is not in front and F6 is not taken.
        stage.HoldInput(true);
        Assert.Empty(Press(KeyCode.F6));
        stage.HoldInput(false);
        Assert.Equal(new[] { "SPEAK! " + Loc.Get("LockPickingUnavailable") }, Press(KeyCode.F6));
    }

    // ---- Telegraph ----

    private static MiNiGameBaseController Telegraph(ChaseStage stage)
    {
        var model = ChaseStage.Model("HotFix_Project.LittleGameTelegraph_Manager", ("curRound", 0), ("m_ogbHandler", ChaseStage.Operations()));
        var page = stage.Page<MiNiGameBaseController>("LittleGameTelegraph", "HotFix_Project.LittleGameTelegraph_Manager", model);
        var handle = stage.Page<BaseView>("OpHandel", "HotFix_Project.LittleGameTelegraph_OpHandelCtrl",
            ChaseStage.Model("HotFix_Project.LittleGameTelegraph_OpHandelCtrl", ("curGearName", "5"), ("alignAniming", false), ("m_isDragging", false)), page.transform);
        handle.gameObject.SetActive(true);
        // The handle stands on gear 5; the target pointer points at gear 1.
        var dial = ChaseStage.Child(handle.transform, "Handle");
        dial.localEulerAngles = new Vector3(0, 0, 102);
        handle.Bind("optionHandelTransform", dial);
        var gears = ChaseStage.Child(page.transform, "Gears");
        // Eleven gears round the dial, each an image named by its id, whose picture fills its own texture.
        foreach (var (id, angle, x, y, width, height, _) in TelegraphDial.Gears)
        {
            var gear = ChaseStage.Child(gears, id, new Vector2(x, y));
            gear.localEulerAngles = new Vector3(0, 0, angle);
            gear.gameObject.AddComponent<Image>().sprite = PuzzleScreen.Sprite(id, width, height);
        }
        var submit = ChaseStage.Child(page.transform, "Submit").gameObject.AddComponent<Button>();
        page.Bind("opHandelCtrlBV", handle).Bind("submitHandelRectTrans", ChaseStage.Child(page.transform, "Reply"))
            .Bind("targetGrearPointerRectTrans", ChaseStage.Child(page.transform, "Pointer")).Bind("gearContainer", gears)
            .Bind("submitButton", submit);
        return page;
    }

    private static string Format(string key, params object[] values) => string.Format(Loc.Get(key), values);

    [Fact]
    public void TheTelegraphReadsItsDialTheGearTurnedToAndTheRoundsResult()
    {
        using var pass = Checks.Pass(typeof(TelegraphHandler), "VerifySources");
        using var stage = new ChaseStage();
        stage.Keys(("Left", KeyCode.LeftArrow), ("Right", KeyCode.RightArrow));
        var page = Telegraph(stage);
        var (model, handle) = ((ILTypeInstance)page.viewModel!, UiAccess.Binding<BaseView>(page, "opHandelCtrlBV")!);
        var (pointer, submit) = (UiAccess.Binding<RectTransform>(page, "targetGrearPointerRectTrans")!, UiAccess.Binding<Button>(page, "submitButton")!);
        Assert.Equal(new[] { "SPEAK  " + Said(Loc.Get("TelegraphIntroduction"), Format("TelegraphCurrent", Loc.Get("TelegraphStandBy")), Format("TelegraphRound", 1),
            Format("TelegraphTarget", Loc.Get("TelegraphAhead3")), Loc.Get("TelegraphNativeHelp"), Loc.Get("TelegraphRepeatHelp"), Loc.Get("TelegraphOverviewHelp"),
            Loc.Get("TelegraphStopHelp")) }, Show(page));
        // Right: the game turns the handle on to gear 6.
        ((ILTypeInstance)handle.viewModel!)["curGearName"] = ChaseStage.Box("6");
        UiAccess.Binding<RectTransform>(handle, "optionHandelTransform")!.localEulerAngles = new Vector3(0, 0, 127.6f);
        Assert.Equal(new[] { "SPEAK! " + Said(Loc.Get("TelegraphStopEngine")) }, Press(KeyCode.RightArrow));
        string[] End(DG.Tweening.Tween tween, bool complete)
        {
            var mark = host.Mark();
            if (complete) StandIn.Middleware.CompleteTween(tween); else StandIn.Middleware.KillTween(tween);
            host.Frame();
            return host.SpokenSince(mark);
        }
        // A submit button's tween killed before its end is no submission.
        Assert.Empty(End(StandIn.Middleware.StartTween(submit), false));
        // The submission is answered: the button's tween runs to its end and the round stays the same.
        Assert.Equal(new[] { "SPEAK  " + Said(Loc.Get("TelegraphNotPassed"), Format("TelegraphCurrent", Loc.Get("TelegraphStopEngine"))) },
            End(StandIn.Middleware.StartTween(submit), true));
        // The round is passed: the game moves on to round 2 and turns the pointer to gear 2.
        model["curRound"] = ChaseStage.Box(1);
        var turning = StandIn.Middleware.StartTween(pointer);
        Assert.Equal(new[] { "SPEAK  " + Loc.Get("TelegraphRoundPassed") }, End(StandIn.Middleware.StartTween(submit), true));
        pointer.localEulerAngles = new Vector3(0, 0, 24.7f);
        Assert.Equal(new[] { "SPEAK  " + Said(Format("TelegraphCurrent", Loc.Get("TelegraphStopEngine")), Format("TelegraphRound", 2),
            Format("TelegraphTarget", Loc.Get("TelegraphAhead2"))) }, End(turning, true));
    }

    [Fact]
    public void ARefusedTelegraphCheckIsSaidOnceAndAgainOnF6AndTheTelegraphLeavesRToTheGameAndF6WhileAnotherPageHoldsInput()
    {
        using var stage = new ChaseStage();
        // The game submits the telegraph with R: R is left to it, and the game's input does not say it again.
        stage.Keys(("Telegraph_Sure", KeyCode.R));
        Assert.Equal(new[] { "SPEAK  " + Loc.Get("TelegraphUnavailable") }, Show(Telegraph(stage)));
        Assert.Empty(Press(KeyCode.R));
        Assert.Equal(new[] { "SPEAK! " + Loc.Get("TelegraphUnavailable") }, Press(KeyCode.F6));
        stage.HoldInput(true);
        Assert.Empty(Press(KeyCode.F6));
        stage.HoldInput(false);
        Assert.Equal(new[] { "SPEAK! " + Loc.Get("TelegraphUnavailable") }, Press(KeyCode.F6));
    }
}
