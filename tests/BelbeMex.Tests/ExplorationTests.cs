/*
 * Builds game screens from script objects and scene nodes under one root, then drives the reader
 * plug-in through them frame by frame, checking what it speaks and which sounds it plays. Screens
 * sets the statics a free player needs, and each nested page class adds the nodes, bindings and
 * script method bodies its page reads. The test class opens a page, advances frames or presses
 * keys through the shared host, and compares the speech logged since a mark. Every page class owns
 * a Screens whose Dispose resets the statics it set and destroys the root, so each test builds
 * them with using. Tests that drive the reader into a failure call host.Restart in finally.
 */
using BasicFunction;
using Cinemachine;
using Il2CppInterop.Runtime;
using ILRuntime.CLR.TypeSystem;
using ILRuntime.Runtime.Intepreter;
using Interaction;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.SystemUi;
using Object = Il2CppSystem.Object;
using static BelbeMex.Tests.Screens;

namespace BelbeMex.Tests;

/// <summary>
/// The game state the map, the investigation pages and the puzzles read, built under one root as
/// the game would have it while the player may act: nothing paused or shown over the page, the
/// input manager listening to the pages opened here, no scene change. Disposing clears the static
/// values set here and destroys the root.
/// </summary>
internal sealed class Screens : IDisposable
{
    /// <summary>
    /// Every Declare below goes to this one interpreter domain held by the game's entry point, so
    /// declarations are shared by every Screens built in the process.
    /// </summary>
    internal static ILRuntime.Runtime.Enviorment.AppDomain Domain => MainEnter.Instance.appdomain;
    /// <summary>
    /// Node parents an object here when it is given no parent, and every other node is built under
    /// one of these, so destroying Root in Dispose takes every node built here with it.
    /// </summary>
    internal readonly GameObject Root = new("ExplorationTestRoot");
    /// <summary>
    /// The input manager's non-exclusive listener list. View appends each page model to this same
    /// Il2Cpp list, so the manager sees pages built after the constructor ran; a view built with a
    /// null model is not added.
    /// </summary>
    internal readonly Il2CppSystem.Collections.Generic.List<Object> Listeners = new();
    /// <summary>
    /// The GameController instance; tests set its paused field, together with the PauseGame and
    /// ResumeGame events, to take free movement away and give it back.
    /// </summary>
    internal readonly ILTypeInstance Game;
    /// <summary>
    /// Each static field set through Static, paired with the ILType that Static returned, so
    /// Dispose can null them all.
    /// </summary>
    private readonly List<(ILType Type, string Field)> _statics = new();

    internal Screens()
    {
        // paused starts false, so the player may act from the first frame.
        Game = Model("HotFix_Project.GameController", ("paused", Box(false)));
        Static("HotFix_Project.GameController", "Instance", Game);
        // Each listed type's IsShowing auto-property backing field is set false, so none of these
        // overlays counts as shown over the page.
        foreach (var name in new[] { "UIDialogBase", "MiNiGameBaseModel", "UIColoredScreenWithText", "SubmitPanel", "ExhibitDetailPanel", "BagPanel" })
            Static("HotFix_Project." + name, "<IsShowing>k__BackingField", Box(false));
        // Registered straight on the domain rather than through Static, so it is not in _statics
        // and Dispose leaves this body in place.
        Domain.Declare("HotFix_Project.UITemporaryManager").Method("get_AnyTemporaryUIShowing", 0, (_, _) => Box(false));
        // No exclusive listener group pushed, non-exclusive dispatch allowed, and Listeners as the
        // non-exclusive list, so the models View adds are in it from the start.
        var input = Model("HotFix_Project.UserInput.UserInputManager",
            ("exclusiveListenerGroupStack", new Il2CppSystem.Collections.Generic.List<Object>()),
            ("<CanDispatchNonExclusive>k__BackingField", Box(true)), ("nonexclusiveListenerList", Listeners),
            ("privilegeListenerList", new Il2CppSystem.Collections.Generic.List<Object>()));
        // Set through Static, so Dispose nulls the manager instance again.
        Static("HotFix_Project.UserInput.UserInputManager", "_instance", input);
        // A SceneManager whose IsChangeScene is false, so no scene change is under way.
        Static("HotFix_Project.SceneManager", "instance", Model("HotFix_Project.SceneManager", ("IsChangeScene", Box(false))));
    }

    /// <summary>
    /// Boxes a value type as an Il2Cpp object, the form every script field value and method result
    /// here takes.
    /// </summary>
    internal static Object Box<T>(T value) where T : struct => value.BoxIl2CppObject();

    internal void Static(string type, string field, Object? value)
    {
        // The same field set twice is recorded twice, and Dispose then simply writes null to it
        // twice.
        _statics.Add((Domain.Declare(type).Static(field, value), field));
    }

    /// <summary>A script object of the named type with these field values.</summary>
    internal static ILTypeInstance Model(string type, params (string Field, Object? Value)[] values)
    {
        // Only the fields named in values are declared before instantiating; View and the pages
        // declare others, such as baseView, with Type.Fields before writing them.
        var declared = Domain.Declare(type).Fields(values.Select(v => v.Field).ToArray());
        var model = declared.Instantiate();
        // Null values are written as given, leaving the field empty; the autopsy notebook's
        // rootPanel, for one, is filled in later once its node exists.
        foreach (var (field, value) in values) model[field] = value;
        return model;
    }

    internal GameObject Node(string name, Transform? parent = null, Vector2 at = default)
    {
        // The anchored position is set through a RectTransform cast whose result is dereferenced,
        // so the new object's transform must be a RectTransform.
        var node = new GameObject(name);
        node.transform.SetParent(parent ?? Root.transform);
        node.transform.TryCast<RectTransform>()!.anchoredPosition = at;
        return node;
    }

    /// <summary>
    /// Every component built here sits on its own named object, which is what the page scripts find
    /// children by.
    /// </summary>
    internal T Add<T>(string name, Transform? parent = null, Vector2 at = default) where T : Component => Node(name, parent, at).AddComponent<T>();

    /// <summary>
    /// Text labels are TextMeshPro components on a child object named by the caller, such as "name"
    /// or "title".
    /// </summary>
    internal TMPro.TextMeshProUGUI Text(string name, string text, Transform parent)
    {
        var label = Add<TMPro.TextMeshProUGUI>(name, parent);
        label.text = text;
        return label;
    }

    /// <summary>
    /// A page as the game loads it: built inactive with its script name and model, listening to
    /// input; Open shows it, so the engine sends OnEnable.
    /// </summary>
    internal BaseView View(string script, ILTypeInstance? model, Transform? parent = null, Vector2 at = default)
    {
        // Deactivated before BaseView is added, so the view's enable callback waits for Open; by
        // then the script name, model and bindings are in place.
        var node = Node(script, parent, at);
        node.SetActive(false);
        var view = node.AddComponent<BaseView>();
        // Script names are type names relative to HotFix_Project and may include a sub-namespace,
        // as "MiniGames.LittleGame_ClueRelevance" does.
        view.HotFixScriptName = "HotFix_Project." + script;
        view.viewModel = model;
        if (model is not null)
        {
            // Declares baseView on the model's type and points it at this view, so the script side
            // can reach its view; the model also joins the input listeners.
            model.Type.Fields("baseView");
            model["baseView"] = view;
            Listeners.Add(model);
        }
        return view;
    }

    internal static BaseView Open(BaseView view)
    {
        // Activating the object is the only step; it returns the view so calls can be nested, as
        // in Open(World.View(...)).
        view.gameObject.SetActive(true);
        return view;
    }

    internal PlayerMain Player(Vector2 at)
    {
        // The player sits on its own node under Root, with its Basic position set to the same
        // point as its anchored position.
        var player = Add<PlayerMain>("Player", null, at);
        player.Basic!.Position = at;
        return player;
    }

    /// <summary>
    /// An overload of Box for colliders: a 2D box of the given size, a trigger when asked, returned
    /// as Collider2D so Map can assign it to the confiner's bounding shape.
    /// </summary>
    internal static Collider2D Box(GameObject owner, Vector2 size, bool trigger = false)
    {
        Collider2D box = owner.AddComponent<BoxCollider2D>();
        box.size = size;
        box.isTrigger = trigger;
        return box;
    }

    public void Dispose()
    {
        // Static fields set on the domain without Static, and every method body declared here, are
        // not undone.
        foreach (var (type, field) in _statics) type.Static(field, null);
        // Destroying Root removes every node built here, the page views included.
        UnityEngine.Object.Destroy(Root);
    }

    /// <summary>The free-roam map: its target list, the targets in the world, the player and the room.</summary>
    internal sealed class Map : IDisposable
    {
        /// <summary>
        /// Each Map owns its own Screens, so disposing the Map also clears the statics and root
        /// that Screens set.
        /// </summary>
        internal readonly Screens World = new();
        internal readonly BaseView Panel;
        internal readonly RectTransform Container;
        /// <summary>
        /// Keyed by insertion order: Target writes at key All.Count, so the first target is 0, the
        /// second 1, and so on.
        /// </summary>
        internal readonly Il2CppSystem.Collections.Generic.Dictionary<int, Object> All = new();
        /// <summary>
        /// Models of the targets in range; Target and InRange keep it in step with
        /// Controller.Blocks and each block's PlayerInRange.
        /// </summary>
        internal readonly Il2CppSystem.Collections.Generic.List<Object> Nearby = new();
        internal readonly InteractionController Controller;
        // The map's list is moved through with the game's Up and Down.
        private readonly Keys _keys = new(("Up", KeyCode.UpArrow), ("Down", KeyCode.DownArrow));

        internal Map()
        {
            // The audio player gets a CRI listener on its own object.
            var audio = World.Add<VisualStateMachine.APPAudioPlayer>("Audio");
            audio.CriAtomListener = audio.gameObject.AddComponent<CriWare.CriAtomListener>();
            var player = World.Player(Vector2.zero);
            player.Basic!.Rigidbody = player.gameObject.AddComponent<Rigidbody2D>();
            // The player is 1 wide and 2 high and raised by 1, so its feet are at y 0; the floor
            // below is centred at -0.5 and 1 high, so its top is also at y 0.
            Box(player.gameObject, new Vector2(1, 2)).offset = new Vector2(0, 1);
            Box(World.Node("Floor", null, new Vector2(0, -0.5f)), new Vector2(100, 1));
            var room = World.Add<CinemachineConfiner>("Camera");
            // The confiner's shape is a 200×200 trigger centred on the origin, so every target the
            // tests place, at most 30.5 from the origin, lies inside the room.
            room.m_BoundingShape2D = Box(World.Node("Room"), new Vector2(200, 200), true);
            Controller = World.Add<InteractionController>("Interaction");
            // Which dialogue options were read: the dialogue "Talked" was.
            var log = Model("HotFix_Project.DialogOptionSelectedLogManager");
            // The third argument is the dialogue name being asked about, so a target named Talked
            // reads as talked to and every other dialog target as not yet talked to.
            log.Type.Method("CheckDialogOptionHasBeenRead", 3, (_, args) => Box(args[2]!.ToString() == "Talked"));
            // The SaveManager instance carries the log and goes through Static, so Dispose clears
            // it.
            World.Static("HotFix_Project.SaveManager", "instance", Model("HotFix_Project.SaveManager", ("dialogOptionSelectedLogManager", log)));
            // A scene path is "Scene/" plus the object's name, so each target's path follows from
            // the name passed to Target.
            Domain.Declare("HotFix_Project.Util").Method("GetObjScenePath", 1, (_, args) => (Il2CppSystem.String)("Scene/" + ((Component)args[0]!).gameObject.name));

            // The panel model holds All and Nearby by reference, so later Target and InRange calls
            // change what it lists without rebuilding it.
            Panel = World.View("InteractTargetTotalMapPanel", Model("HotFix_Project.InteractTargetTotalMapPanel", ("allItem", All), ("activeItems", Nearby)));
            // The list container starts 2000 units below, off screen; Show moves it to zero, and
            // the tests call Show before they expect the nearby reading.
            Container = World.Add<RectTransform>("sceneController", Panel.transform, new Vector2(0, -2000));
            var coordinates = World.Add<Text>("Coordinates", Panel.transform);
            // The coordinates text keeps its bold tags; the V-key tests expect the reading without
            // them.
            coordinates.text = "坐标 <b>12</b>, 30";
            Panel.open = true;
            // The bindings chain, giving the panel its container, coordinates text and image under
            // the names the script looks up.
            Panel.Bind("sceneController", Container.transform).Bind("text", coordinates).Bind("image", World.Add<Image>("image", Panel.transform));
            // Opened last, so everything above exists when the panel is enabled.
            Open(Panel);
        }

        /// <summary>A target in the world with its item in the target list; in range, it is in the nearby list too.</summary>
        internal (BaseView Item, InteractionBlock Block) Target(string name, Vector2 at, InteractionRule_Type? type = null, bool inRange = true)
        {
            // The target's body is a 1×1 trigger at its world position, a node of its own under
            // Root.
            var body = World.Node(name, null, at);
            Box(body, Vector2.one, true);
            var block = body.AddComponent<InteractionBlock>();
            block.hasMessage = true;
            // PlayerInRange is always set, but only in-range targets join the controller's blocks.
            block.PlayerInRange = inRange;
            if (inRange) Controller.Blocks.Add(block);
            InteractObject? source = null;
            // Without a rule type there is no InteractObject, and the target's interactObject
            // stays null; the crate in the browsing test is such a target and is read with no talk
            // or search state.
            if (type is { } rule)
            {
                source = body.AddComponent<InteractObject>();
                source.type = rule;
                // The InteractObject's render is an Image on the same body.
                source.render = body.AddComponent<Image>();
            }
            // Two script layers: the InteractTarget holds the block and its source, and the item
            // view model holds the target.
            var target = Model("HotFix_Project.InteractTarget", ("interactionBlock", block), ("interactObject", source));
            var model = Model("HotFix_Project.InteractTargetItemVM", ("interactTarget", target));
            // The item view is parented under Container, so it moves with the list when Show
            // slides it.
            var item = World.View("InteractTargetItem", model, Container.transform);
            var button = item.gameObject.AddComponent<Button>();
            // Each item's button and label are bound under "button" and "text"; the label shows
            // the name given, empty included.
            item.Bind("button", button).Bind("text", World.Text("text", name, item.transform));
            Open(item);
            // Keyed by the count before insertion, so All and Nearby both follow creation order.
            All[All.Count] = model;
            if (inRange) Nearby.Add(model);
            return (item, block);
        }

        internal void InRange((BaseView Item, InteractionBlock Block) target, bool inRange)
        {
            // Going out and back in, the lists, the blocks and the flag change together. In the
            // first map test both targets leave and then the butler returns: the range cues go
            // from 1 to 2 when the last one leaves, and to 3 when the first comes back.
            if (inRange) { Controller.Blocks.Add(target.Block); Nearby.Add(target.Item.viewModel!); }
            else { Controller.Blocks.Remove(target.Block); Nearby.Remove(target.Item.viewModel!); }
            target.Block.PlayerInRange = inRange;
        }

        /// <summary>The game slides the list onto the screen.</summary>
        internal void Show() => Container.anchoredPosition = Vector2.zero;

        public void Dispose()
        {
            // Restores the key config first, then clears World's statics and destroys its root.
            _keys.Dispose();
            World.Dispose();
        }
    }

    /// <summary>The game's key config with more operations bound, restored on dispose.</summary>
    internal sealed class Keys : IDisposable
    {
        /// <summary>
        /// Read as a field initializer before the constructor replaces the config, so Dispose
        /// writes back the very object found. Nested Keys have to be disposed in the reverse order
        /// of creation, which using does; disposing an outer one before an inner one would leave
        /// the inner one's config in place.
        /// </summary>
        private readonly VCKeyData? _keys = VirtualControllerManager.Ins!.KeyConfig;

        internal Keys(params (string Operate, KeyCode Key)[] bound)
        {
            // A new VCKeyData: the old Params, then one KeyParam per bound pair, each with its one
            // key; BLeft, BRight and BRunWalk are carried over, and any other member keeps its
            // default.
            VirtualControllerManager.Ins!.KeyConfig = new VCKeyData
            {
                Params = _keys!.Params!.Concat(bound.Select(b => new KeyParam { Operate = b.Operate, BKey = new[] { b.Key } })).ToArray(),
                BLeft = _keys.BLeft, BRight = _keys.BRight, BRunWalk = _keys.BRunWalk,
            };
        }

        public void Dispose() => VirtualControllerManager.Ins!.KeyConfig = _keys;
    }

    /// <summary>
    /// The picture-search page: a picture with hot areas (centre and size in the picture's space),
    /// the game's cursor over it, the progress slider. The page's own script finds the area under a
    /// point, moves the cursor, and checks the area under it on Confirm.
    /// </summary>
    internal sealed class SearchPage : IDisposable
    {
        internal readonly Screens World = new();
        internal readonly BaseView Page;
        internal readonly RectTransform Cursor;
        internal readonly Slider Progress;
        /// <summary>
        /// The HotAreaWrapper models Area adds; the data model's HotAreas is this same list, so
        /// areas added after construction are seen by the page.
        /// </summary>
        internal readonly Il2CppSystem.Collections.Generic.List<Object> Areas = new();

        internal SearchPage(string sprite = "StandInPicture")
        {
            var data = Model("HotFix_Project.LittleGameXianChangKanChaData", ("HotAreas", Areas));
            // InRange(point, out area): the first area whose box holds the point goes into the
            // reference argument, and the result says whether one was found. With areas at x 200
            // and -200, a point at (230, 0) hits the first, and (0, 0) hits neither, writing null.
            data.Type.Method("InRange", 2, (_, args) =>
            {
                var point = args[0]!.Unbox<Vector2>();
                var hit = Areas.Select(area => area.Value("hotArea")).FirstOrDefault(area => Contains(area, point));
                ((ILReference)args[1]!).Value = hit;
                return Box(hit is not null);
            });
            var handler = Model("HotFix_Project.OgbHandler");
            // The operation handler always says the player can operate.
            handler.Type.Method("get_CanOperate", 0, (_, _) => Box(true));
            // The page has focus, is not finished, and its indicator has no virtual mouse position
            // yet.
            var model = Model("HotFix_Project.LittleGameNewKanChaManagerVM", ("isHasFocus", Box(true)), ("isSuccessed", Box(false)),
                ("m_ogbHandler", handler), ("m_data", data), ("indicatorController", Model("HotFix_Project.MiniGameIndicatorController", ("virtualMousePosition", null))));
            Page = World.View("LittleGameNewKanChaManager", model);
            var picture = World.Add<Image>("ContentImage", Page.transform);
            picture.rectTransform.sizeDelta = new Vector2(800, 600);
            // SearchNames picks its cached page by this sprite name; a named picture with no
            // cached names is read by direction, as the unverified test expects.
            picture.sprite = new Sprite { name = sprite };
            Cursor = World.Add<RectTransform>("GamePadCursor", Page.transform);
            Progress = World.Add<Slider>("ProcessSlider", World.Node("ShowProcess", Page.transform).transform);
            model.Type.Method("OnVirtualCursorPositionChangeEvent", 1, (_, args) =>
            {
                // The cursor's Vector3 goes into the 2D anchored position, which drops z.
                Cursor.anchoredPosition = args[0]!.Unbox<Vector3>();
                return Box(true);
            });
            // Confirm checks the area under the cursor and fills the progress bar.
            model.Type.Method("OnUserInput_Confirm", 0, (_, _) =>
            {
                // First throws when no area holds the cursor, so Confirm has to be raised with the
                // cursor on an area.
                var area = Areas.Select(item => item.Value("hotArea")).First(item => Contains(item, Cursor.anchoredPosition));
                ((ILTypeInstance)area)["state"] = Box(1);
                // Progress is the share of areas in state 1: with two areas and one checked, 1 / 2
                // = 0.5, which the search test hears as 50%.
                Progress.value = Areas.Count(item => item.Value("hotArea").Value("state").Unbox<int>() == 1) / (float)Areas.Count;
                // A null result, as for a method with no return value.
                return null;
            });
        }

        private static bool Contains(Object area, Vector2 point)
        {
            Vector2 at = area.Value("Pos").Unbox<Vector2>(), size = area.Value("Size").Unbox<Vector2>();
            // Edges count as inside: an area at (200, 0) of size 100 holds x from 150 to 250, so x
            // 250 is in and 250.1 is out.
            return Math.Abs(point.x - at.x) <= size.x / 2 && Math.Abs(point.y - at.y) <= size.y / 2;
        }

        /// <summary>
        /// Every area is a 100×100 trigger; shown and state are the values the tests change, with
        /// shown false leaving the one area out of bracket browsing.
        /// </summary>
        internal void Area(Vector2 at, bool shown = true, int state = 0) => Areas.Add(Model("HotFix_Project.HotAreaWrapper", ("showArea", Box(shown)),
            ("hotArea", Model("HotFix_Project.HotArea", ("Pos", Box(at)), ("Size", Box(new Vector2(100, 100))),
                ("IsTrigger", Box(true)), ("state", Box(state))))));

        /// <summary>
        /// Disposing the page clears World's statics and root.
        /// </summary>
        public void Dispose() => World.Dispose();
    }

    /// <summary>
    /// The autopsy page: the body's parts (named by the page's language file), the magnifier the
    /// page moves between them, the findings panel it shows for a checked part, and the report it
    /// slides in when the autopsy is finished.
    /// </summary>
    internal sealed class AutopsyPage : IDisposable
    {
        internal readonly Screens World = new();
        internal readonly BaseView Page;
        internal readonly List<ILTypeInstance> Parts = new();
        internal readonly ILTypeInstance Display, Findings, Notebook;
        internal readonly GameObject FindingsPanel;
        internal readonly RectTransform Lens, Report;
        private readonly Il2CppSystem.Collections.Generic.List<Object> _parts = new();
        private readonly Il2CppSystem.Collections.Generic.Dictionary<int, Object> _cells = new();
        private readonly RectTransform _reportRoot;

        internal AutopsyPage(params (string Name, int State)[] parts)
        {
            // Part names come from the language lookup: for the "KanChaBody" file, the key text
            // before the first underscore is parsed as an index into parts, so a key "1_…" gives
            // the second part's name. Any other file gives an empty string, and a key that does
            // not start with a number throws.
            Domain.Declare("HotFix_Project.UIUtil").Method("GetMultiLanguageStr", 2, (_, args) =>
                (Il2CppSystem.String)(args[0]!.ToString() == "KanChaBody" ? parts[int.Parse(args[1]!.ToString().Split('_')[0])].Name : ""));
            // Each part becomes a KanChaHotArea holding the state given; Parts is the list the
            // bodies here search, and _parts holds the same models in the same order as the Il2Cpp
            // list the setting model carries.
            foreach (var (_, state) in parts) Parts.Add(Model("HotFix_Project.KanChaHotArea", ("CurrentState", Box(state))));
            foreach (var part in Parts) _parts.Add(part);
            var command = Model("HotFix_Project.KanChaCommand");
            // The lens starts on the first part, so parts must not be empty or Parts[0] throws.
            Display = Model("HotFix_Project.LittleGameKanCha_Display", ("m_currentHotArea", Parts[0]), ("ShowDetial_Obj", command));
            var handler = Model("HotFix_Project.OgbHandler");
            handler.Type.Method("get_CanOperate", 0, (_, _) => Box(true));
            // The notebook (report) model starts hidden with no tween; its bar dictionary is
            // _cells, which Cell fills, and its two panel fields wait for the report nodes built
            // further down.
            var report = Notebook = Model("HotFix_Project.LittleGameKanCha_ForShiGe", ("isShowShige", Box(false)), ("shigeTween", null),
                ("m_shiGeOriPos", Box(Vector2.zero)), ("m_shiGeBarDict", _cells), ("rootPanel", null), ("m_shiGePanelRT", null));
            // Findings has no part until a check sets one.
            Findings = Model("HotFix_Project.UILittleGameKanChaShowInfo", ("m_hotArea", null));
            // The page's model ties the display, settings, notebook and findings together; its
            // languageConfigFileName, "KanChaBody", is the file the name lookup above answers for.
            var model = Model("HotFix_Project.LittleGameKanCha_ManagerVM", ("m_kcham", Display), ("gameSettingModel", Model("HotFix_Project.KanChaSetting", ("hotAreas", _parts))),
                ("languageConfigFileName", (Il2CppSystem.String)"KanChaBody"), ("isHasFocus", Box(true)), ("m_ogbHandler", handler), ("m_shiGe", report),
                ("m_showInfo", Findings));
            Page = World.View("LittleGameKanCha_Manager", model);
            Lens = World.Add<RectTransform>("Magnifier", Page.transform);
            // The magnifier field is declared here because it was not in the value list above.
            model.Type.Fields("m_magnifierImageRT");
            model["m_magnifierImageRT"] = Lens;

            // The findings of a checked part: a title, the text and a picture, on the right side.
            var info = World.View("UILittleGameKanChaShowInfo", Findings, Page.transform);
            FindingsPanel = World.Node("rightDetial", info.transform);
            // Hidden until a check shows it.
            FindingsPanel.SetActive(false);
            var picture = World.Add<Image>("rightDetialImg", FindingsPanel.transform);
            picture.sprite = new Sprite { name = "Finding" };
            // Both the left and the right field sets are declared, but only the right ones get
            // values; the left ones stay empty.
            Findings.Type.Fields("rightDetial", "rightDetialText", "rightDetialContentText", "rightDetialImg", "leftDetial", "leftDetialText", "leftDetialContentText", "leftDetialImg");
            (Findings["rightDetial"], Findings["rightDetialText"], Findings["rightDetialContentText"], Findings["rightDetialImg"]) =
                (FindingsPanel, World.Text("title", "勒痕", FindingsPanel.transform), World.Text("content", "颈部有一道细痕", FindingsPanel.transform), picture);
            // Opened under the page, then bound as "ShowInfo".
            Open(info);
            Page.Bind("ShowInfo", info);

            // Checking the part under the lens shows its findings.
            command.Type.Method("Execute", 1, (_, _) =>
            {
                // The lens's current part becomes state 2; a part given state 2 at the start is
                // read as already checked, as the first autopsy test expects for its first part.
                var part = (ILTypeInstance)Display["m_currentHotArea"]!;
                part["CurrentState"] = Box(2);
                // The findings model is linked to the part, and the panel is shown with the title,
                // text and picture set above.
                Findings["m_hotArea"] = part;
                FindingsPanel.SetActive(true);
                return Box(true);
            });
            // The lens moves to the previous or next part; false at either end.
            model.Type.Method("KanChaOperate", 1, (_, args) =>
            {
                // With two parts and the lens on index 0, Up gives -1 and returns false; any other
                // argument gives 1, which moves the lens to x 100 and hides the findings.
                var index = Parts.IndexOf((ILTypeInstance)Display["m_currentHotArea"]!) + (args[0]!.ToString() == "Up" ? -1 : 1);
                if (index < 0 || index >= Parts.Count) return Box(false);
                Display["m_currentHotArea"] = Parts[index];
                FindingsPanel.SetActive(false);
                Lens.anchoredPosition = new Vector2(index * 100, 0);
                return Box(true);
            });

            // The report: its panel under the root, and one filled cell per part.
            _reportRoot = World.Add<RectTransform>("ReportRoot", Page.transform);
            // The report panel starts 1500 units below and inactive; onConfirmClick activates it
            // and slides it to zero.
            Report = World.Add<RectTransform>("ShiGePanel", _reportRoot.transform, new Vector2(0, -1500));
            Report.gameObject.SetActive(false);
            (report["rootPanel"], report["m_shiGePanelRT"]) = (_reportRoot, Report);
            model.Type.Method("onConfirmClick", 0, (_, _) =>
            {
                Report.gameObject.SetActive(true);
                Report.anchoredPosition = Vector2.zero;
                return null;
            });
        }

        /// <summary>A line of the report: its text on a filled bar, on a button.</summary>
        internal void Cell(string text, int part, float fill = 1)
        {
            // Bars are named Bar0, Bar1 and so on by the count before insertion, and keyed the
            // same way in _cells.
            var button = World.Add<Button>("Bar" + _cells.Count, Report.transform);
            var bar = World.Add<Image>("Fill", button.transform);
            bar.fillAmount = fill;
            // part indexes Parts, so it has to be within the parts the page was built with.
            _cells[_cells.Count] = Model("HotFix_Project.LittleGameKanCha_ShiGeBar", ("m_button", button), ("m_text", World.Text("Text", text, bar.transform)),
                ("m_hotArea", Parts[part]));
        }

        public void Dispose() => World.Dispose();
    }

    /// <summary>
    /// The 3D inspection: a view of an item seen by the page's camera, its parts with their
    /// colliders, the game's pointer over the screen and the script that finds the part under it.
    /// </summary>
    internal sealed class InspectionPage : IDisposable
    {
        internal readonly Screens World = new();
        internal readonly BaseView Page;
        internal readonly ILTypeInstance Scene;
        private readonly Il2CppSystem.Collections.Generic.List<Object> _parts = new();
        /// <summary>
        /// The backing field of the 3D helper's static pointer position, set at construction and by
        /// the input's SetPointerPosition.
        /// </summary>
        private const string Pointer = "<VirtualMousePosition>k__BackingField";

        internal InspectionPage(string? setting = null, string rootTag = "basicHotSpot")
        {
            var util = Domain.Declare("HotFix_Project.MiniGame3DUtil");
            // The pointer starts at (960, 540); it goes through Static, so Dispose nulls it.
            World.Static("HotFix_Project.MiniGame3DUtil", Pointer, Box(new Vector3(960, 540)));
            // The part under the pointer: the one whose collider's centre shows within 60 pixels of it.
            util.Method("PointingHotSpot", 2, (_, args) => UiAccess.Members(args[0]!.Value("hotSpots")).FirstOrDefault(part =>
                Vector2.Distance(((Camera)args[1]!).WorldToScreenPoint(((Collider)part.Value("hotSpotArea")).bounds.center),
                    UiAccess.StaticValue("HotFix_Project.MiniGame3DUtil", Pointer)!.Unbox<Vector3>()) < 60));
            var pointing = util.GetMethod("PointingHotSpot", 2)!;
            // Beyond its body, the method is made static with (FocusedHotSpot3D, Camera)
            // parameters and a HotSpot3D result.
            pointing.IsStatic = true;
            pointing.Parameters = new([Domain.Declare("HotFix_Project.FocusedHotSpot3D"), new ILType("UnityEngine.Camera")]);
            pointing.ReturnType = Domain.Declare("HotFix_Project.HotSpot3D");
            // Declared with base types: input parts count as HotSpot3D, and the root as a
            // FocusedHotSpot3D.
            Domain.Declare("HotFix_Project.InputHotSpot3D", "HotFix_Project.HotSpot3D");
            Domain.Declare("HotFix_Project.BasicHotSpot3D", "HotFix_Project.FocusedHotSpot3D");

            var camera = Model("HotFix_Project.CameraController");
            // The camera position is a two-float array, 30 and 10, which the tests hear as 30
            // degrees horizontal and 10 vertical.
            camera.Type.Method("get_CurrentPosition", 0, (_, _) => new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float>([30f, 10f]));
            // The root hot spot holds _parts, so parts added later are in it; its tag is
            // "shrineBack" for the shrine tests.
            var root = Model("HotFix_Project.BasicHotSpot3D", ("hotSpots", _parts), ("tag", (Il2CppSystem.String)rootTag));
            // One important spot pointed out of 2 gives the "1/2" the tests hear; setting it to 3
            // reports more found than exist, which the shrine test uses to stop the inspection.
            Scene = Model("HotFix_Project.Investigation3DScene", ("cameraController", camera), ("pointedImportantHotSpotNumber", Box(1)),
                ("basicHotSpot", Model("HotFix_Project.BasicHotSpotInfo", ("hotSpotNumber", Box(2)))),
                ("setting", setting is null ? null : Model(setting)));
            var input = Model("HotFix_Project.Input3D");
            // Writes the pointer straight on the domain; the field is already in _statics from the
            // constructor, so Dispose still nulls it.
            input.Type.Method("SetPointerPosition", 2, (_, args) => { Domain.Declare("HotFix_Project.MiniGame3DUtil").Static(Pointer, args[0]); return null; });
            var logic = Model("HotFix_Project.Investigation3DLogic", ("scene", Scene), ("input", input), ("currentHotSpot", root), ("backButtonSelected", Box(false)));
            // The logic can never go backward.
            logic.Type.Method("get_CanBackward", 0, (_, _) => Box(false));
            var progress = World.Node("ProcessBar");
            var model = Model("HotFix_Project.Investigation3DManagerVM", ("logic", logic), ("needProcessBar", Box(true)), ("processBarObject", progress));
            // The pointer is never on the back or close button, and closing is allowed.
            model.Type.Method("InBackButton", 1, (_, _) => Box(false)).Method("InCloseButton", 1, (_, _) => Box(false))
                .Method("get_CanClose", 0, (_, _) => Box(true));

            // The scene view is opened at once, with its camera as a child 10 units behind the
            // origin.
            var view = Open(World.View("Investigation3DScene", Scene));
            World.Add<Camera>("Camera", view.transform).transform.position = new Vector3(0, 0, -10);
            // The manager view is left closed; the tests Open it.
            Page = World.View("Investigation3DManager", model);
            Page.Bind("backButtonCanvasGroup", World.Add<CanvasGroup>("Back", Page.transform));
        }

        /// <summary>A part of the item at a place in the world; an input part is operated rather than checked.</summary>
        internal ILTypeInstance Part(Vector3 at, bool input = false, bool done = false, string tag = "", params Object[] actors)
        {
            // The collider sits at the part's place with a 50-unit size; its bounds' centre is
            // what the pointer search projects onto the screen.
            var collider = World.Add<Collider>("Part" + _parts.Count);
            collider.transform.position = at;
            collider.size = new Vector3(50, 50, 50);
            // sort is the part's index in _parts; an input part gets the InputHotSpot3D type.
            var part = Model(input ? "HotFix_Project.InputHotSpot3D" : "HotFix_Project.HotSpot3D", ("sort", Box(_parts.Count)),
                ("hotSpotArea", collider), ("tag", (Il2CppSystem.String)tag), ("actor3Ds", new Il2CppSystem.Collections.Generic.List<Object>(actors)),
                ("beenActivated", Box(done)));
            // The getter returns the field, so done sets whether a part counts as activated, which
            // the tests hear as checked or, for an input part, as operated.
            part.Type.Method("get_BeenActivated", 0, (self, _) => self!.Value("beenActivated"));
            _parts.Add(part);
            return part;
        }

        /// <summary>A knob on a part, turned to an angle.</summary>
        internal Object Knob(float angle)
        {
            var knob = Model("HotFix_Project.Actor3D_Knob");
            // The knob's angle is the z rotation of its opened view; Knob(0) is read as 0 degrees
            // and Knob(90) as 90.
            Open(World.View("Actor3D_Knob", knob)).transform.localEulerAngles = new Vector3(0, 0, angle);
            return knob;
        }

        public void Dispose() => World.Dispose();
    }

    /// <summary>
    /// The point-selection page: a caption, a picture with the game's cursor over it, and the
    /// confirmation the page shows for the point chosen, with its mark and its two buttons.
    /// </summary>
    internal sealed class PointPage : IDisposable
    {
        internal readonly Screens World = new();
        internal readonly BaseView Page;
        internal readonly ILTypeInstance Model;
        internal readonly RectTransform Cursor, Confirm;
        /// <summary>
        /// Read each time by the IsKeyCtrl body, so a test can switch modes between frames.
        /// </summary>
        internal bool KeyboardMode = true;

        /// <summary>A stand-in picture, or the named one as the game's atlas holds it: its whole 1516 × 801 texture.</summary>
        internal PointPage(string? name = null)
        {
            // gameState starts at 0 and the answer at the origin; the tests set 2 with an answer
            // to bring up the confirmation, and 3 to stop the page.
            Model = Model("HotFix_Project.LittleGameGuanJianWeiZhi_ManagerVM", ("gameState", Box(0)), ("m_answerPos", Box(Vector2.zero)),
                ("indicatorController", Model("HotFix_Project.MiniGameIndicatorController", ("virtualMousePosition", null))));
            Model.Type.Method("get_IsKeyCtrl", 0, (_, _) => Box(KeyboardMode))
                .Method("OnVirtualCursorPositionChangeEvent", 1, (_, args) => { Cursor.anchoredPosition = args[0]!.Unbox<Vector3>(); return Box(true); });
            Page = World.View("LittleGameGuanJianWeiZhi_Manager", Model);
            var picture = World.Add<Image>("ContentImage", Page.transform);
            // A named picture gets the full 1516×801 size with a matching sprite rect and texture;
            // the default is 800×600.
            picture.rectTransform.sizeDelta = name is null ? new Vector2(800, 600) : new Vector2(1516, 801);
            picture.sprite = name is null ? new Sprite { name = "StandInPicture" }
                : new Sprite { name = name, rect = new Rect(0, 0, 1516, 801), texture = new Texture2D { name = name, width = 1516, height = 801 } };
            // The cursor starts at (0, 150). The test's "50%, 31%" for the 1516×801 picture agrees
            // with measuring from the left and top edges: (0 + 758) / 1516 = 50% and (400.5 − 150)
            // / 801 ≈ 31%.
            Cursor = World.Add<RectTransform>("GamePadCursor", Page.transform, new Vector2(0, 150));
            var caption = World.Add<UiAutoBgText>("titleText", Page.transform);
            // The caption's text mesh is a child label.
            caption.textMesh = World.Text("Text", "找出凶器藏匿的位置", caption.transform);
            Confirm = World.Add<RectTransform>("SelectConfirm", Page.transform);
            Confirm.gameObject.AddComponent<CanvasGroup>();
            // The confirmation has a CanvasGroup and starts hidden; the tests activate it to bring
            // up the prompt.
            Confirm.gameObject.SetActive(false);
            Page.Bind("SelectConfirm", Confirm).Bind("titleText", caption);
            var mark = World.Add<RectTransform>("Mark", Confirm.transform);
            // The fields are declared before they are written, because the model was built without
            // them.
            Model.Type.Fields("m_contentImageRT", "m_gamePadCursorRT", "confirmBtn", "cancelBtn", "m_markImageRT");
            (Model["m_contentImageRT"], Model["m_gamePadCursorRT"], Model["m_markImageRT"]) = (picture.rectTransform, Cursor, mark);
            (Model["confirmBtn"], Model["cancelBtn"]) = (Button("确定"), Button("取消"));
        }

        private Button Button(string caption)
        {
            // Each button is named by its caption, sits under Confirm, and carries a label with
            // the same text.
            var button = World.Add<Button>(caption, Confirm.transform);
            World.Text("Text", caption, button.transform);
            return button;
        }

        public void Dispose() => World.Dispose();
    }

    /// <summary>
    /// The clue board in its one flow: clues under the nodes root, the info panel holding the two
    /// selections and their names, and the drawn links.
    /// </summary>
    internal sealed class ClueBoard : IDisposable
    {
        internal readonly Screens World = new();
        internal readonly BaseView Page;
        internal readonly ILTypeInstance Info, Flow;
        internal readonly UILineRenderer Links;
        internal readonly TMPro.TextMeshProUGUI First, Second;
        private readonly RectTransform _clues;

        internal ClueBoard()
        {
            // The flow's path is what decides whether the board is read; the test that changes it
            // to another chapter hears the board as unavailable.
            Flow = Model("HotFix_Project.VisualStateMachine", ("path", (Il2CppSystem.String)"Chapter_5_2/四推"), ("name", (Il2CppSystem.String)"线索关联小游戏"));
            // The page's current state is a VisualState whose parent machine is Flow, so the page
            // reaches the path through its state.
            var model = Model("HotFix_Project.MiniGames.LittleGame_ClueRelevance",
                ("<CurState>k__BackingField", Model("HotFix_Project.VisualState", ("GUID", (Il2CppSystem.String)"8"), ("ParentVSM", Flow))));
            // Gamepad-keyboard mode is always off.
            model.Type.Method("get_IsGamePadKeyboardMode", 0, (_, _) => Box(false));
            Page = World.View("MiniGames.LittleGame_ClueRelevance", model);
            // Renamed after View named it by the script.
            Page.gameObject.name = "线索关联";
            // Nothing is selected and nothing floats yet; the test writes both selections later.
            Info = Model("HotFix_Project.MiniGames.ClueRelevanceInfo", ("firstSelect", null), ("secondSelect", null), ("floatNode", null));
            var info = Open(World.View("ClueRelevanceInfo", Info, Page.transform));
            (First, Second) = (World.Text("name_1", "", info.transform), World.Text("name_2", "", info.transform));
            // The two name labels start empty; the game's text in them is what the selection
            // reading uses.
            info.Bind("name_1", First).Bind("name_2", Second);
            _clues = World.Add<RectTransform>("nodesRoot", Page.transform);
            Links = World.Add<UILineRenderer>("lineFixedRenderer", Page.transform);
            // The board's mark, at its centre; offsets are read from it as shares of the board.
            ((RectTransform)Page.transform).sizeDelta = new Vector2(1920, 1080);
            Page.Bind("nodesRoot", _clues).Bind("infoPanel", info.gameObject).Bind("lineFixedRenderer", Links)
                .Bind("selectPosMark", World.Add<RectTransform>("selectPosMark", Page.transform));
        }

        /// <summary>A revealed clue, 100 units across, at a place on the board.</summary>
        internal ILTypeInstance Clue(string name, Vector2 at)
        {
            // _curState starts at 0; the pair test sets 3 on both clues.
            var model = Model("HotFix_Project.MiniGames.ClueRelevanceNode", ("_curState", Box(0)), ("nameText", null));
            // The clue's view sits under nodesRoot at its place on the board.
            var view = Open(World.View("ClueRelevanceNode", model, _clues.transform, at));
            // Filled once the view exists, since the label is built under it.
            model["nameText"] = World.Text("name", name, view.transform);
            return model;
        }

        public void Dispose() => World.Dispose();
    }

    /// <summary>The common-deduction page with its choices, and the description pop-up over it.</summary>
    internal sealed class DeductionPage : IDisposable
    {
        internal readonly Screens World = new();
        internal readonly BaseView Page;

        internal DeductionPage(params string[] choices)
        {
            // The page's model carries no fields.
            Page = World.View("LittleGameGongTongZhiRen_Manager", Model("HotFix_Project.LittleGameGongTongZhiRen_ManagerVM"));
            World.Text("Question", "谁同时出现在两处现场？", Page.transform);
            // The choices go down the page 100 units apart, the first at y 0.
            for (var index = 0; index < choices.Length; index++) Choice(choices[index], Page.transform, new Vector2(0, -100 * index));
            // The key hints under the page name keys, not content.
            World.Text("Key", "Enter", World.Node("UILittleGameConfirmTipBtn", Page.transform).transform);
        }

        /// <summary>
        /// Built without World.Add, so a choice is under Root only through its parent; every caller
        /// here passes a node under Root.
        /// </summary>
        internal static Button Choice(string caption, Transform parent, Vector2 at)
        {
            var button = new GameObject(caption).AddComponent<Button>();
            button.transform.SetParent(parent);
            ((RectTransform)button.transform).anchoredPosition = at;
            var label = new GameObject("Text").AddComponent<TMPro.TextMeshProUGUI>();
            label.transform.SetParent(button.transform);
            label.text = caption;
            return button;
        }

        internal BaseView Popup(string description)
        {
            // The pop-up sits under the page, and is opened last, after its text and two choices
            // exist.
            var popup = World.View("LittleGameGongTongZhiRen_PopupDescribe", Model("HotFix_Project.LittleGameGongTongZhiRen_PopupDescribeVM"), Page.transform);
            World.Text("Describe", description, popup.transform);
            Choice("确认", popup.transform, new Vector2(-100, -200));
            Choice("返回", popup.transform, new Vector2(100, -200));
            return Open(popup);
        }

        public void Dispose() => World.Dispose();
    }
}

/// <summary>
/// The xUnit collection "host" keeps these tests from running in parallel with the others that
/// share the host.
/// </summary>
[Collection("host")]
public class ExplorationTests(Host host)
{
    /// <summary>
    /// What the pages under test said since the mark. Two other readers speak on these pages too:
    /// the control hints (read with the page) and the stealth game's failure-screen reader, which
    /// takes every page that opens and switches itself off, with a notice, on the first one that
    /// is not its own.
    /// </summary>
    private string[] SpokenSince(int mark) => host.SpokenSince(mark).Where(line =>
        line != "SPEAK  " + Localization.Loc.Get("StealthFailureFailed")
        && !line.StartsWith("SPEAK  " + Localization.Loc.Get("ControlPrefix"))).ToArray();

    private string[] Press(params KeyCode[] keys)
    {
        // The mark is taken before the press, so only speech that follows it is returned.
        var mark = host.Mark();
        host.Press(keys);
        return SpokenSince(mark);
    }

    private string[] Frame()
    {
        // One frame is stepped, and what was said during it is returned.
        var mark = host.Mark();
        host.Frame();
        return SpokenSince(mark);
    }

    /// <summary>
    /// The mark is a count of played entries, so Skip returns the sounds played after it.
    /// </summary>
    private static StandIn.Audio.Playback[] PlayedSince(int mark) => StandIn.Audio.Played.Skip(mark).ToArray();

    /// <summary>The exploration prompt: the plug-in's own prompt.wav, laid out by the start.</summary>
    private static int Prompt => (int)new FileInfo(Path.Combine(BepInEx.Paths.PluginPath, "BelbeMex", "assets", "prompt.wav")).Length;

    /// <summary>The interaction-range and ready cues: the embedded cues (the prompt is the other one played here).</summary>
    private static StandIn.Audio.Playback[] RangeCues(int mark) => PlayedSince(mark).Where(cue => cue.DataLength != Prompt).ToArray();

    /// <summary>
    /// Three Show frames: the nearby targets are read with one range cue, a new distant target is
    /// read once, and the cue sounds again when the last target leaves and when the first comes
    /// back.
    /// </summary>
    [Fact]
    public void TheMapAnnouncesNearbyAndNewTargetsAndSoundsTheRangeCueWhenTheFirstComesInRangeAndTheLastLeaves()
    {
        using var map = new Screens.Map();
        var butler = map.Target("管家", new Vector2(10.5f, 0.5f), InteractionRule_Type.Dialog);
        var shelf = map.Target("书架", new Vector2(-20.5f, 0.5f), InteractionRule_Type.Investigation);
        // Counted after the targets are built, so the cues from Show onward are the ones measured.
        var audio = StandIn.Audio.Played.Count;
        map.Show();
        Assert.Equal(["SPEAK  附近：管家，未对话", "SPEAK  附近：书架，未调查"], Frame());
        // Both targets enter range at once, which gives one range cue.
        Assert.Single(RangeCues(audio));

        // A target further off appears in the list: the game adds its item and sets its label.
        map.Target("Talked", new Vector2(30.5f, 0.5f), InteractionRule_Type.Dialog, inRange: false);
        Assert.Equal(["SPEAK  新目标：Talked，已对话"], Frame());
        // The new target is read once, and nothing more comes from the frame after.
        Assert.Empty(Frame());
        Assert.Single(RangeCues(audio));

        // The player walks off and back: the game updates its lists and raises the blocks' exit and enter events.
        map.InRange(butler, false);
        map.InRange(shelf, false);
        // Walking both out says nothing, but the last one leaving sounds the cue.
        Assert.Empty(Frame());
        Assert.Equal(2, RangeCues(audio).Length);
        map.InRange(butler, true);
        Assert.Equal(["SPEAK  附近：管家，未对话"], Frame());
        Assert.Equal(3, RangeCues(audio).Length);
    }

    /// <summary>
    /// The list is browsed from the selected item, by brackets and by category, with a positioned
    /// prompt cue per target and repeat and coordinate keys.
    /// </summary>
    [Fact]
    public void TargetsAreBrowsedWithDirectionDistanceAndAPositionedCueByCategoryWithRepeatAndCoordinates()
    {
        using var map = new Screens.Map();
        var (butler, _) = map.Target("管家", new Vector2(10.5f, 0.5f), InteractionRule_Type.Dialog);
        map.Target("书架", new Vector2(-20.5f, 0.5f), InteractionRule_Type.Investigation);
        map.Target("花匠", new Vector2(-30.5f, 0.5f), InteractionRule_Type.Dialog, inRange: false);
        map.Target("木箱", new Vector2(-5.5f, 0.5f));
        map.Show();
        // The opening reading is let pass, so the presses below start clean.
        host.Frame();

        // The player moves the list's focus onto the butler with the game's own Down.
        var audio = StandIn.Audio.Played.Count;
        // The butler is selected before Down, so the list's focus lands on it.
        EventSystem.current!.SetSelectedGameObject(butler.gameObject, null);
        Assert.Equal(["SPEAK! 管家，未对话，右侧，距离 10"], Press(KeyCode.DownArrow));
        // The brackets step from the selected target, nearest first, and keep the one read.
        Assert.Equal(["SPEAK! 书架，未调查，左侧，距离 20"], Press(KeyCode.RightBracket));
        Assert.Equal(["SPEAK! 管家，未对话，右侧，距离 10"], Press(KeyCode.LeftBracket));
        var cues = PlayedSince(audio);
        Assert.All(cues, cue => Assert.Equal(Prompt, cue.DataLength));
        // Each of the three reads played the prompt sound, placed at the target read.
        Assert.Equal([new Vector3(10, 0), new Vector3(-20, 0), new Vector3(10, 0)], cues.Select(cue => cue.Position!.Value));

        // The categories, previous from all targets: the story points (none here), the others;
        // then next: the story points again and, past them, the talks; a bracket steps within one.
        var none = "SPEAK! " + Localization.Loc.Get("ExplorationNoCategoryTargets");
        Assert.Equal([none], Press(KeyCode.LeftControl, KeyCode.LeftBracket));
        Assert.Equal(["SPEAK! 分类：其他", "SPEAK! 木箱，左侧，距离 5"], Press(KeyCode.LeftControl, KeyCode.LeftBracket));
        Assert.Equal([none], Press(KeyCode.LeftControl, KeyCode.RightBracket));
        Assert.Equal(["SPEAK! 分类：对话", "SPEAK! 管家，未对话，右侧，距离 10"], Press(KeyCode.LeftControl, KeyCode.RightBracket));
        // Reset so only the gardener's cue is counted.
        audio = StandIn.Audio.Played.Count;
        Assert.Equal(["SPEAK! 花匠，未对话，左侧，距离 30"], Press(KeyCode.RightBracket));
        Assert.Equal(new Vector3(-30, 0), PlayedSince(audio).Single().Position);

        // Backslash and the overview key sound the last cue again; V reads the coordinates the list shows.
        audio = StandIn.Audio.Played.Count;
        // Backslash and F6 speak nothing; both replay the last cue, at the gardener's place.
        Assert.Empty(Press(KeyCode.Backslash));
        Assert.Empty(Press(KeyCode.F6));
        Assert.Equal([new Vector3(-30, 0), new Vector3(-30, 0)], PlayedSince(audio).Select(cue => cue.Position!.Value));
        // V reads the coordinates text without its bold tags.
        Assert.Equal(["SPEAK! 坐标 12, 30"], Press(KeyCode.V));
    }

    /// <summary>
    /// Opening the scene controller gives the ready cue once; after a pause, ResumeGame gives it
    /// again with the range cue and a fresh nearby reading.
    /// </summary>
    [Fact]
    public void TheReadyCueSoundsWhenFreeMovementReturnsAndStartsTheMapReadingAgain()
    {
        using var map = new Screens.Map();
        map.Target("管家", new Vector2(10.5f, 0.5f), InteractionRule_Type.Dialog);
        var world = map.World;
        // The scene state-machine manager reports loading finished with no machines, and it goes
        // through Static, so Dispose clears it.
        world.Static("HotFix_Project.VStateMachine.SceneVStateMachinableManager", "Ins", Model("HotFix_Project.VStateMachine.SceneVStateMachinableManager",
            ("<LoadFinished>k__BackingField", Box(true)), ("machines", new Il2CppSystem.Collections.Generic.List<Object>())));
        var audio = StandIn.Audio.Played.Count;
        // The ready cue comes with no speech when the scene controller opens.
        Open(world.View("SceneController", Model("HotFix_Project.SceneController")));
        Assert.Empty(Frame());
        Assert.Single(RangeCues(audio));
        Assert.Empty(Frame());
        // A second frame adds no cue.
        Assert.Single(RangeCues(audio));
        map.Show();
        Assert.Equal(["SPEAK  附近：管家，未对话"], Frame());

        // A pause takes free movement away; when the game resumes, the cue sounds once more, with
        // the range cue, and the map reads its nearby target again.
        world.Game["paused"] = Box(true);
        StandIn.GameEvents.Raise("PauseGame");
        audio = StandIn.Audio.Played.Count;
        // While paused, a frame says nothing.
        Assert.Empty(Frame());
        world.Game["paused"] = Box(false);
        StandIn.GameEvents.Raise("ResumeGame");
        Assert.Equal(["SPEAK  附近：管家，未对话"], Frame());
        Assert.Equal(2, RangeCues(audio).Length);
        Assert.Empty(Frame());
    }

    /// <summary>Terrain is polled at most every 300 ms of real time; this waits that out and steps a frame.</summary>
    private string[] Poll()
    {
        // 320 ms leaves a 20 ms margin over the 300 ms poll interval.
        Thread.Sleep(320);
        return Frame();
    }

    /// <summary>
    /// The terrain is spoken on change, stays silent for types with no name, and after the stop key
    /// waits for V.
    /// </summary>
    [Fact]
    public void TheTerrainUnderThePlayerIsSpokenWhenItChangesAndAgainAfterAStopOnceThePositionIsRead()
    {
        using var map = new Screens.Map();
        var (world, player) = (map.World, PlayerMain.Ins!);
        // The player's main spine node comes before the CRISceneSpine model, which takes its
        // renderer.
        player.Basic!.m_mainSpine = world.Node("Spine", player.transform);
        // The land type is read from this field at each poll, so assigning it below is how the
        // test changes the ground.
        var spine = Model("HotFix_Project.CRISceneSpine", ("skeletonAnimation", player.Basic.m_mainSpine.AddComponent<SpriteRenderer>()),
            ("CRILandType", Box((CRILandType)4)));
        Open(world.View("CRISceneSpine", spine, player.transform));
        Assert.Equal(["SPEAK  石板地"], Poll());
        Assert.Empty(Poll());
        spine["CRILandType"] = Box((CRILandType)2);
        Assert.Equal(["SPEAK  泥土地"], Poll());
        // A type without a name says nothing; the known one after it is spoken again.
        spine["CRILandType"] = Box((CRILandType)1);
        Assert.Empty(Poll());
        spine["CRILandType"] = Box((CRILandType)2);
        Assert.Equal(["SPEAK  泥土地"], Poll());

        // The stop key silences the changes until V reads the position with the terrain.
        host.Press(KeyCode.LeftControl);
        spine["CRILandType"] = Box((CRILandType)4);
        Assert.Empty(Poll());
        // V brings back the position, followed by the terrain.
        Assert.Equal(["SPEAK! 坐标 12, 30", "SPEAK  石板地"], Press(KeyCode.V));
        spine["CRILandType"] = Box((CRILandType)2);
        Assert.Equal(["SPEAK  泥土地"], Poll());
    }

    /// <summary>
    /// The localized text for a key, as the reader says it.
    /// </summary>
    private static string Say(string key) => Localization.Loc.Get(key);

    /// <summary>
    /// With no map, Backslash says the repeat reminder while the player may move and nothing once
    /// paused.
    /// </summary>
    [Fact]
    public void OffTheMapTheRepeatKeyRemindsOfTheListOnlyWhileThePlayerMayMove()
    {
        using var world = new Screens();
        world.Player(Vector2.zero);
        Assert.Equal(["SPEAK! " + Say("ExplorationQuickRepeat")], Press(KeyCode.Backslash));
        world.Game["paused"] = Box(true);
        Assert.Empty(Press(KeyCode.Backslash));
    }

    /// <summary>
    /// An empty target name is read as the missing-label text; a list whose model has no nearby
    /// items switches the map reading off until the host restarts.
    /// </summary>
    [Fact]
    public void AnUnnamedTargetIsSaidSoAndAListWithoutItsNearbyItemsSwitchesTheMapOff()
    {
        try
        {
            using var map = new Screens.Map();
            // An empty name and no rule type.
            map.Target("", new Vector2(10.5f, 0.5f));
            map.Show();
            Assert.Equal(["SPEAK  附近：" + Say("MissingControlLabel")], Frame());

            // A list page whose model has no nearby items: the map reading stops for good.
            var broken = map.World.View("InteractTargetTotalMapPanel", Model("HotFix_Project.InteractTargetTotalMapPanel", ("allItem", map.All), ("activeItems", null)));
            var container = map.World.Add<RectTransform>("sceneController", broken.transform, new Vector2(0, -2000));
            Open(broken.Bind("sceneController", container.transform));
            // Sliding this list onto the screen is what brings the failure about.
            container.anchoredPosition = Vector2.zero;
            Assert.Equal(["SPEAK  " + Say("ExplorationFailed")], Frame());
            // The log since the start has to carry the disable marker.
            Assert.Contains(host.LogSince(0), line => line.Contains("EXPLORATION_DISABLED_AFTER_ERROR"));
            map.Show();
            // After the failure, neither Show nor a bracket brings back any speech.
            Assert.Empty(Frame());
            Assert.Empty(Press(KeyCode.RightBracket));
        }
        finally { host.Restart(); }
    }

    /// <summary>
    /// Guidance texts the reader speaks, matched word for word.
    /// </summary>
    private const string KnobRule = "每个旋钮都要把刻口转到指向它所对应的门，每次转动九十度，只能顺时针转。";
    private const string PointHelp = "用方向键移动光标，方括号在已知位置间跳转，确认键圈选光标所在位置。";

    /// <summary>
    /// Lines as the screen-reader stand-in logs them; the legacy guidance texts are empty, so empty
    /// ones drop out.
    /// </summary>
    private static string Lines(params string[] lines) => string.Join("\\n", lines.Where(line => line.Length > 0));

    /// <summary>The area names the add-on keeps for a verified search picture, as its check would cache them.</summary>
    private static IDisposable SearchNames(string picture) => Checks.Cache(Host.Plugin!.Investigation!, "_names",
        ((Dictionary<string, Investigation.InvestigationNames.Page>)HarmonyLib.AccessTools.Field(typeof(Investigation.InvestigationNames), "Pages").GetValue(null)!)
            .Values.First(page => page.Sprite == picture));

    /// <summary>
    /// The picture search reads areas by their cached names, moves between them, checks one with
    /// F4, and gives the progress.
    /// </summary>
    [Fact]
    public void ThePictureSearchReadsTheAreaUnderTheCursorJumpsBetweenAreasChecksWithF4AndGivesProgress()
    {
        // The two descriptions the cached area names are read with.
        host.Describe(("InvestigationVisualTablePaper", "桌上的纸"), ("InvestigationVisualBrownBottle", "棕色药瓶"));
        using var page = new Screens.SearchPage("C0_Icon_Game_ShiYanTai");
        page.Area(new Vector2(200, 0));
        page.Area(new Vector2(-200, 0));
        Open(page.Page);
        // The cache is set before the first frame is stepped, so the opening reading already uses
        // the names.
        using var names = SearchNames("C0_Icon_Game_ShiYanTai");
        Assert.Equal(["SPEAK  " + Lines("现场调查。", "用方向键移动光标寻找可疑之处，用方括号在可调查的区域间跳转，按 F4 调查光标所在的区域，按 R 重复当前位置和进度。")], Frame());
        Assert.Equal(["SPEAK! 桌上的纸"], Press(KeyCode.RightBracket));
        Assert.Equal(["SPEAK! 棕色药瓶"], Press(KeyCode.LeftBracket));
        Assert.Equal(["SPEAK  棕色药瓶，已调查"], Press(KeyCode.F4));
        // R repeats the current area and the slider progress the Confirm body computed: one of two
        // areas checked, 50%.
        Assert.Equal(["SPEAK! " + Lines("棕色药瓶，已调查。", "调查进度 50%")], Press(KeyCode.R));
    }

    /// <summary>
    /// Without the names cache, the one area is named by its side.
    /// </summary>
    [Fact]
    public void ThePictureSearchNamesItsAreasByDirectionWhileThePictureIsNotVerified()
    {
        host.Describe(("InvestigationVisualTablePaper", "桌上的纸"));
        using var page = new Screens.SearchPage("C0_Icon_Game_ShiYanTai");
        page.Area(new Vector2(200, 0));
        Open(page.Page);
        host.Frame();
        Assert.Equal(["SPEAK! 右侧的区域"], Press(KeyCode.RightBracket));
    }

    /// <summary>
    /// A hidden area leaves F4 asking and brackets unavailable, a key bound to a game operation is
    /// left to the game, and an area state the reader has no reading for stops it.
    /// </summary>
    [Fact]
    public void ThePictureSearchAsksForAnAreaLeavesKeysTheGameUsesAndStopsOnAnUnknownAreaState()
    {
        try
        {
            using var page = new Screens.SearchPage();
            // The area is hidden, so bracket browsing has nothing to step to.
            page.Area(new Vector2(200, 0), shown: false);
            Open(page.Page);
            host.Frame();
            Assert.Equal(["SPEAK! " + Say("InvestigationChoose")], Press(KeyCode.F4));
            Assert.Equal(["SPEAK! " + Say("InvestigationBrowseUnavailable")], Press(KeyCode.RightBracket));
            // R is bound to Confirm while this Keys lives, so the reader stays quiet on it.
            using (new Screens.Keys(("Confirm", KeyCode.R)))
                Assert.Empty(Press(KeyCode.R));

            // The game moves the cursor onto an area in a state the reader does not know.
            ((ILTypeInstance)page.Areas[0].Value("hotArea"))["state"] = Box(5);
            page.Cursor.anchoredPosition = new Vector2(200, 0);
            // Its own speech is cut, and the failure said.
            Assert.Equal(["SILENCE", "SPEAK  " + Say("InvestigationFailed")], Frame());
            // Once stopped, R says nothing.
            Assert.Empty(Press(KeyCode.R));
        }
        finally { host.Restart(); }
    }

    /// <summary>
    /// The autopsy reads the part under the lens, then its findings on F4, and the report on F4
    /// once every part is checked.
    /// </summary>
    [Fact]
    public void TheAutopsyReadsThePartUnderTheLensItsFindingsWhenCheckedWithF4AndTheReport()
    {
        using var page = new Screens.AutopsyPage(("头部", 2), ("左手", 0));
        // Two report bars, one per part.
        page.Cell("头部无外伤", 0);
        page.Cell("左手指甲缝里有泥", 1);
        Open(page.Page);
        Assert.Equal(["SPEAK  " + Lines("验尸。", "用方向键移动放大镜检查身体各处，用方括号切换部位，按 F4 检查放大镜下的部位；全部检查完后按 F4 结束验尸。", "头部，已调查。")], Frame());
        // Down moves the lens to the second part and hides the findings.
        Assert.Equal(["SPEAK! 已移动。", "SPEAK  左手"], Press(KeyCode.RightBracket));
        Assert.Equal(["SPEAK! 正在调查。", "SPEAK  " + Lines("勒痕。", "颈部有一道细痕。", "另有图片未朗读。")], Press(KeyCode.F4));
        // Every part is now checked, so F4 finishes and the report lines follow.
        Assert.Equal(["SPEAK  调查完成，正在整理报告。", "SPEAK  " + Lines("勘察报告。", "头部无外伤。", "左手指甲缝里有泥。")], Press(KeyCode.F4));
    }

    /// <summary>
    /// The keys are left alone until the page opens; the lens cannot move past one part, R waits
    /// behind the notebook, and a part state with no reading stops the reader.
    /// </summary>
    [Fact]
    public void TheAutopsyLeavesTheKeysAloneWithoutItsPageSaysWhenTheLensCannotMoveOnWaitsBehindTheNotebookAndStopsOnAnUnknownPartState()
    {
        try
        {
            using var page = new Screens.AutopsyPage(("头部", 0));
            // Before its page opens, the keys are not its own.
            foreach (var key in new[] { KeyCode.F4, KeyCode.R, KeyCode.RightBracket })
                Assert.Empty(Press(key));
            Open(page.Page);
            host.Frame();
            // One part only, so the lens cannot move on.
            Assert.Equal(["SPEAK! " + Say("InvestigationEnd"), "SPEAK  头部"], Press(KeyCode.RightBracket));
            // The notebook shown makes the page busy.
            page.Notebook["isShowShige"] = Box(true);
            Assert.Equal(["SPEAK! " + Say("InvestigationBusy")], Press(KeyCode.R));
            page.Notebook["isShowShige"] = Box(false);
            // A state value the reader has no reading for.
            page.Parts[0]["CurrentState"] = Box(7);
            Assert.Equal(["SILENCE", "SPEAK  " + Say("AutopsyFailed")], Press(KeyCode.R));
        }
        finally { host.Restart(); }
    }

    /// <summary>
    /// The inspection reads its overview, steps between parts in order, repeats the overview with
    /// the current part, and says when there is no mechanism hint.
    /// </summary>
    [Fact]
    public void TheInspectionReadsThePartUnderThePointerJumpsBetweenPartsAndGivesTheViewAnglesAndProgress()
    {
        using var page = new Screens.InspectionPage();
        // An input part on the left, not operated, and a checked part on the right.
        page.Part(new Vector3(-500, 0), input: true);
        page.Part(new Vector3(500, 0), done: true);
        Open(page.Page);
        var overview = new[] { "物品检查。", "整体视图。", "视角：水平 30 度，垂直 10 度。", "已发现 1/2。" };
        Assert.Equal(["SPEAK  " + Lines([.. overview, Say("ItemNoHit")])], Frame());
        // Input parts are read as operated or not, and the other parts as checked or not.
        Assert.Equal(["SPEAK! " + Lines("部位。", "左侧。", "未操作。")], Press(KeyCode.RightBracket));
        Assert.Equal(["SPEAK! " + Lines("部位。", "右侧。", "已调查。")], Press(KeyCode.RightBracket));
        Assert.Equal(["SPEAK! " + Lines([.. overview, "部位。", "右侧。", "已调查。"])], Press(KeyCode.R));
        Assert.Equal(["SPEAK! " + Say("ItemNoMechanismHint")], Press(KeyCode.F6));
    }

    /// <summary>
    /// With the knob art passed as checked, the shrine knob is read with its notch, its door and
    /// the clockwise turns left.
    /// </summary>
    [Fact]
    public void TheShrineKnobHintsGiveTheNotchItsDoorAndTheTurnsLeft()
    {
        host.Describe(("ItemKnobMethod", "刻口指向对应的门"));
        // VerifyGraphic passes while this is held.
        using var pass = Checks.Pass(typeof(ItemInspection.ItemInspectionHandler), "VerifyGraphic");
        using var page = new Screens.InspectionPage("HotFix_Project.ShrineSetting", "shrineBack");
        // The knob part carries the tag "knob1" and one knob at 0 degrees.
        page.Part(new Vector3(-500, 0), input: true, tag: "knob1", actors: page.Knob(0));
        Open(page.Page);
        Assert.Equal(["SPEAK  " + Lines("物品检查。", "整体视图。", "视角：水平 30 度，垂直 10 度。", "已发现 1/2。", "每个旋钮上有一道刻口。", "刻口指向对应的门。", KnobRule, Say("ItemNoHit"))], Frame());
        Assert.Equal(["SPEAK! " + Lines(KnobRule, Say("ItemKnobSelect"))], Press(KeyCode.F6));
        Assert.Equal(["SPEAK! " + Lines("左上旋钮。", "左侧。", "未操作。", "旋钮角度 0 度。", "刻口朝左下。", "对应右下方的门。")], Press(KeyCode.RightBracket));
        Assert.Equal(["SPEAK! " + Lines("左上旋钮。", "当前 0 度。", "目标 90 度。", "还需顺时针转 1 次。")], Press(KeyCode.F6));
    }

    /// <summary>
    /// Without the art check, the knob's source is said to be unknown; a found count above the
    /// total stops the inspection.
    /// </summary>
    [Fact]
    public void TheShrineKnobHintsFallBackWhenTheKnobArtIsNotVerifiedAndBrokenProgressSwitchesTheInspectionOff()
    {
        try
        {
            host.Describe(("ItemKnobMethod", "刻口指向对应的门"));
            using var page = new Screens.InspectionPage("HotFix_Project.ShrineSetting", "shrineBack");
            // The knob is turned 90 degrees.
            page.Part(new Vector3(-500, 0), input: true, tag: "knob1", actors: page.Knob(90));
            Open(page.Page);
            var unknown = Say("ItemKnobSourceUnknown");
            Assert.Equal(["SPEAK  " + Lines("物品检查。", "整体视图。", "视角：水平 30 度，垂直 10 度。", "已发现 1/2。", unknown, KnobRule, Say("ItemNoHit"))], Frame());
            Assert.Equal(["SPEAK! " + Lines("左上旋钮。", "左侧。", "未操作。", "旋钮角度 90 度。", unknown)], Press(KeyCode.RightBracket));
            Assert.Equal(["SPEAK! " + unknown], Press(KeyCode.F6));

            // The game reports more parts found than the view has.
            page.Scene["pointedImportantHotSpotNumber"] = Box(3);
            // 3 found of 2 is the failure.
            Assert.Equal(["SPEAK  " + Say("ItemFailed")], Press(KeyCode.R));
        }
        finally { host.Restart(); }
    }

    /// <summary>
    /// The clue board reads its clues, the drawn link and the overview, then the names and outcome
    /// of the pair chosen.
    /// </summary>
    [Fact]
    public void TheClueBoardReadsItsCluesTheirLinkAndTheOutcomeOfThePairChosen()
    {
        // Sources pass as checked while this is held.
        using var pass = Checks.Pass(typeof(ClueRelevance.ClueRelevanceHandler), "VerifySources");
        using var board = new Screens.ClueBoard();
        var knife = board.Clue("带血的刀", new Vector2(-200, 100));
        var letter = board.Clue("遗书", new Vector2(200, 100));
        // The link drawn between the two circles' edges.
        board.Links.Points = [new Vector2(-150, 100), new Vector2(150, 100)];
        Open(board.Page);
        string[] help = ["用方向键移动标记，确认键选择标记下的线索，选好两条后确认关联。", "方括号浏览已出现的线索。",
            "反斜杠把标记移到浏览到的线索上。", "R 重复当前标记、选择和说明。", "F6 总览全部线索和关联。", "F7 停止朗读。"];
        Assert.Equal(["SPEAK  " + Lines(["线索关联。", .. help, "标记下没有线索。"])], Frame());
        Assert.Equal(["SPEAK! 带血的刀。"], Press(KeyCode.RightBracket));
        Assert.Equal(["SPEAK! 遗书。"], Press(KeyCode.RightBracket));
        // The overview gives each clue's offsets as shares of the 1920×1080 board.
        Assert.Equal(["SPEAK! " + Lines(["尚未选择线索。", "共 2 条线索。", "带血的刀，可选，偏左 10%，偏上 9%", "遗书，可选，偏右 10%，偏上 9%", "带血的刀 与 遗书 已关联。", .. help])], Press(KeyCode.F6));

        // The player picks both and confirms; the game shows their names and marks them right.
        (board.Info["firstSelect"], board.Info["secondSelect"]) = (knife, letter);
        (knife["_curState"], letter["_curState"]) = (Box(3), Box(3));
        (board.First.text, board.Second.text) = ("带血的刀", "遗书");
        Assert.Equal(["SPEAK  " + Lines("第一条：带血的刀。", "第二条：遗书。"), "SPEAK  带血的刀 与 遗书：关联正确。"], Frame());
    }

    /// <summary>
    /// Without the source check, or under another flow path, the board is said to be unavailable
    /// and brackets say nothing.
    /// </summary>
    [Fact]
    public void TheClueBoardSaysItCannotBeReadWhileItsSourcesAreNotVerifiedOrOutsideItsFlow()
    {
        using (var board = new Screens.ClueBoard())
        {
            board.Clue("带血的刀", new Vector2(-200, 100));
            Open(board.Page);
            Assert.Empty(Frame());
            Assert.Equal(["SPEAK! " + Say("ClueRelevanceUnavailable")], Press(KeyCode.R));
            Assert.Equal(["SPEAK! " + Say("ClueRelevanceUnavailable")], Press(KeyCode.F6));
            Assert.Empty(Press(KeyCode.RightBracket));
        }
        using var pass = Checks.Pass(typeof(ClueRelevance.ClueRelevanceHandler), "VerifySources");
        using var other = new Screens.ClueBoard();
        // The other flow path makes the board unavailable even with sources passed.
        other.Flow["path"] = (Il2CppSystem.String)"Chapter_5_2/三推";
        other.Clue("带血的刀", new Vector2(-200, 100));
        Open(other.Page);
        Assert.Empty(Frame());
        Assert.Equal(["SPEAK! " + Say("ClueRelevanceUnavailable")], Press(KeyCode.R));
    }

    /// <summary>
    /// The picture the point-selection profile is looked up by.
    /// </summary>
    private const string MaBu = "C1_Icon_Game_MaBuTouLiHui";

    /// <summary>
    /// The point selection reads its caption and the cursor's place, steps through the cached
    /// spots, rereads on Down's release, and reads the confirmation.
    /// </summary>
    [Fact]
    public void ThePointSelectionReadsItsCaptionStepsThroughThePicturesSpotsAndReadsTheCursorSpotAndTheConfirmPrompt()
    {
        host.Describe(("PointImage00_00", "窗框"), ("PointImage00_14", "门闩"));
        using var page = new Screens.PointPage(MaBu);
        // Down is bound so holding it moves the game's cursor.
        using var keys = new Screens.Keys(("Down", KeyCode.DownArrow));
        Open(page.Page);
        // The spot profile is cached by sprite name before the first frame is stepped.
        using var spots = Checks.Cache(Host.Plugin!.PointSelection!, "_profile", PointSelection.PointSelectionPictures.Profiles.First(p => p.Sprite == MaBu));
        Assert.Equal(["SPEAK  " + Lines("找出凶器藏匿的位置。", "水平 50%，垂直 31%", PointHelp)], Frame());
        Assert.Equal(["SPEAK! 窗框"], Press(KeyCode.RightBracket));
        Assert.Equal(["SPEAK! 门闩"], Press(KeyCode.LeftBracket));

        // The game moves its cursor while Down is held; the spot is read on release.
        host.Frame(KeyCode.DownArrow);
        // (379, -200.25) measured from the left and top edges: (379 + 758) / 1516 = 75% and (400.5
        // + 200.25) / 801 = 75%.
        page.Cursor.anchoredPosition = new Vector2(379, -200.25f);
        Assert.Equal(["SPEAK! 水平 75%，垂直 75%"], Frame());

        // Confirm on the first spot: the game circles the point and asks.
        page.Model["gameState"] = Box(2);
        // Answer position for the confirmation, which reads the spot it falls on.
        page.Model["m_answerPos"] = Box(new Vector2(22, 315.5f));
        page.Confirm.gameObject.SetActive(true);
        Assert.Equal(["SPEAK  " + Lines("窗框。", "确定。", "取消。", Say("PointConfirmHelp"))], Frame());
    }

    /// <summary>
    /// Without the profile cache the place is read in percentages, and brackets say the picture is
    /// unknown.
    /// </summary>
    [Fact]
    public void ThePointSelectionReadsPercentagesAndNoSpotsWhileItsPictureIsNotVerified()
    {
        host.Describe(("PointImage00_00", "窗框"));
        using var page = new Screens.PointPage(MaBu);
        Open(page.Page);
        Assert.Equal(["SPEAK  " + Lines("找出凶器藏匿的位置。", "水平 50%，垂直 31%", PointHelp, Say("PointUnknownImage"))], Frame());
        Assert.Equal(["SPEAK! " + Say("PointUnknownImage")], Press(KeyCode.RightBracket));
    }

    /// <summary>
    /// The deduction reads its question and help, steps through the choices wrapping round, and
    /// reads the pop-up.
    /// </summary>
    [Fact]
    public void TheCommonDeductionReadsItsQuestionMovesOverTheChoicesAndReadsThePopUp()
    {
        using var page = new Screens.DeductionPage("管家", "园丁");
        Open(page.Page);
        Assert.Equal(["SPEAK  " + Lines("谁同时出现在两处现场？", Say("DeductionChoose"), "方括号在选项间移动，确认键选择，R 重复当前内容。")], Frame());
        Assert.Equal(["SPEAK! 管家"], Press(KeyCode.RightBracket));
        Assert.Equal(["SPEAK! 园丁"], Press(KeyCode.RightBracket));
        // Past the last choice the bracket comes back to the first.
        Assert.Equal(["SPEAK! 管家"], Press(KeyCode.RightBracket));
        page.Popup("管家在案发时去过花园。");
        Assert.Equal(["SPEAK  " + Lines("管家在案发时去过花园。", "确认。", "返回。", Say("DeductionPopupHelp"))], Frame());
    }

    /// <summary>
    /// Brackets work only in keyboard mode; a cursor off the picture asks for a point, and a game
    /// state with no reading stops the reader.
    /// </summary>
    [Fact]
    public void ThePointSelectionJumpsOnlyWithTheKeyboardAsksForAPointOffThePictureAndStopsOnAnUnknownState()
    {
        try
        {
            using var page = new Screens.PointPage();
            using var keys = new Screens.Keys(("Down", KeyCode.DownArrow));
            Open(page.Page);
            host.Frame();
            page.KeyboardMode = false;
            Assert.Equal(["SPEAK! " + Say("PointBrowseUnavailable")], Press(KeyCode.RightBracket));
            page.KeyboardMode = true;
            host.Frame(KeyCode.DownArrow);
            // The 800×600 picture reaches 300 below its centre, so y -400 is off it.
            page.Cursor.anchoredPosition = new Vector2(0, -400);
            Assert.Equal(["SPEAK! " + Say("PointChoose")], Frame());
            // A state value the reader has no reading for.
            page.Model["gameState"] = Box(3);
            Assert.Equal(["SILENCE", "SPEAK  " + Say("PointFailed")], Press(KeyCode.R));
        }
        finally { host.Restart(); }
    }

    /// <summary>
    /// With no usable choice, brackets say so; once the choice turns usable the page is read again,
    /// and closing the pop-up reads the current choice.
    /// </summary>
    [Fact]
    public void TheCommonDeductionSaysWhenNoChoiceIsUsableAndReadsThePageAgainWhenThePopUpCloses()
    {
        using var page = new Screens.DeductionPage("管家");
        // The only Button under the page, found among inactive ones too.
        var choice = page.Page.GetComponentInChildren<Button>(true)!;
        choice.interactable = false;
        Open(page.Page);
        host.Frame();
        Assert.Equal(["SPEAK! " + Say("DeductionBrowseUnavailable")], Press(KeyCode.RightBracket));
        // The game makes the choice usable: the page is read again, still with nothing chosen.
        choice.interactable = true;
        Assert.Equal(["SPEAK  " + Say("DeductionChoose")], Frame());
        Assert.Equal(["SPEAK! 管家"], Press(KeyCode.RightBracket));
        var popup = page.Popup("管家在案发时去过花园。");
        host.Frame();
        // Closing the pop-up returns the reading to the choice in focus.
        popup.gameObject.SetActive(false);
        Assert.Equal(["SPEAK  管家"], Frame());
    }

    /// <summary>
    /// Clicking an out-of-range item is held back, while the in-range one goes through and becomes
    /// the target the brackets step from.
    /// </summary>
    [Fact]
    public void AListItemClickedThroughToTheGameBecomesTheTargetTheBracketsRead()
    {
        using var map = new Screens.Map();
        var (butler, _) = map.Target("管家", new Vector2(10.5f, 0.5f), InteractionRule_Type.Dialog);
        var (gardener, _) = map.Target("花匠", new Vector2(-30.5f, 0.5f), InteractionRule_Type.Dialog, inRange: false);
        var clicked = new List<string>();
        butler.Binding<Button>("button")!.onClick.AddListener(() => clicked.Add("管家"));
        gardener.Binding<Button>("button")!.onClick.AddListener(() => clicked.Add("花匠"));
        map.Show();
        host.Frame();

        // The game submits the selected item's button: out of range it is held back, in range it goes through.
        EventSystem.current!.SetSelectedGameObject(gardener.gameObject, null);
        gardener.Binding<Button>("button")!.onClick.Invoke();
        EventSystem.current.SetSelectedGameObject(butler.gameObject, null);
        butler.Binding<Button>("button")!.onClick.Invoke();
        // Only the in-range butler's click reached its listener.
        Assert.Equal(["管家"], clicked);
        // The gardener, though not clicked through, was the selected item, and brackets step from
        // it.
        Assert.Equal(["SPEAK! 花匠，未对话，左侧，距离 30"], Press(KeyCode.RightBracket));
    }
}
