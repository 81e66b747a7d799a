/*
 * Builds each puzzle mini-game screen out of engine objects and script models laid out as the game
 * lays them out, then drives it frame by frame through the shared Host and checks every line the
 * add-on speaks. PuzzleScreen owns one screen: it binds game operations to keys, installs an input
 * manager that gives the page its input, registers script methods and statics, and undoes all of
 * it on Dispose. A builder for each mini-game lays out its views, and through OnTap it plays the
 * game's own reaction to the operations the controller raises. The tests show the screen, step
 * frames and press keys, then compare the lines spoken since a mark with lines that Said composes
 * from the localized texts.
 */
using BasicFunction;
using BelbeMex.Localization;
using BelbeMex.Story;
using ILRuntime.Runtime.Intepreter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelbeMex.Tests;

/// <summary>
/// One puzzle screen built as the game builds it: its views under one root, their script models,
/// the game's input manager giving the page its input, and the operations the controller raises
/// from keys. Dispose takes all of it away again.
/// </summary>
internal sealed class PuzzleScreen : IDisposable
{
    /// <summary>
    /// These are the bindings in force before this screen. The constructor appends to them and
    /// Dispose puts this array back, so bindings added later through Bind are dropped at that point
    /// too.
    /// </summary>
    private readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<KeyParam> _keys;
    /// <summary>
    /// Each converted delegate is kept so that Dispose can remove that same object from the
    /// controller's event, which every screen shares.
    /// </summary>
    private readonly List<Il2CppSystem.Action<string>> _listeners = new();
    /// <summary>
    /// These are undo steps for the script statics and methods that this screen registers. Dispose
    /// runs them in the order they were added.
    /// </summary>
    private readonly List<Action> _undo = new();
    private readonly ILTypeInstance _input;
    /// <summary>
    /// This is the input manager's list of pages that take nonexclusive input; Input adds page
    /// models to it.
    /// </summary>
    private readonly Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object> _nonexclusive = new();
    internal readonly GameObject Root = new("PuzzleRoot");
    internal static ILRuntime.Runtime.Enviorment.AppDomain Domain => MainEnter.Instance.appdomain;
    internal static VirtualControllerManager Controller => VirtualControllerManager.Ins!;

    /// <summary>Binds each game operation to a key, as the game's key config does.</summary>
    internal PuzzleScreen(params (string Operate, KeyCode Key)[] operations)
    {
        // The root stays inactive while the builders fill it, so no view is enabled before Show.
        Root.SetActive(false);
        // An overlay canvas: world units are screen pixels, and the screen's middle is the root.
        Root.transform.localPosition = new Vector3(960, 540);
        // The current bindings are saved first; the next line then appends one KeyParam for each
        // operation, each with a single key.
        _keys = Controller.KeyConfig!.Params!;
        Controller.KeyConfig.Params = _keys.Concat(operations.Select(o => new KeyParam { Operate = o.Operate, BKey = new[] { o.Key } })).ToArray();
        // Declares the game's input manager script type with the three fields it reads. IsVisible
        // is registered to answer true for whatever it is asked about.
        var manager = Domain.Declare("HotFix_Project.UserInput.UserInputManager")
            .Fields("exclusiveListenerGroupStack", "nonexclusiveListenerList", "<CanDispatchNonExclusive>k__BackingField")
            .Method("IsVisible", 1, (_, _) => new Il2CppSystem.BoxedValue(true));
        _input = manager.Instantiate();
        // The exclusive group stack starts empty, so only Input with exclusive set can give a page
        // exclusive input.
        _input["exclusiveListenerGroupStack"] = new Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object>();
        _input["nonexclusiveListenerList"] = _nonexclusive;
        _input["<CanDispatchNonExclusive>k__BackingField"] = new Il2CppSystem.BoxedValue(true);
        // Setting the type's static _instance makes this object the game's input manager; Dispose
        // sets the static back to null.
        manager.Static("_instance", _input);
    }

    /// <summary>Binds one more game operation to a key.</summary>
    internal void Bind(string operate, KeyCode key) =>
        Controller.KeyConfig!.Params = Controller.KeyConfig.Params!.Append(new KeyParam { Operate = operate, BKey = new[] { key } }).ToArray();

    /// <summary>The page takes the game's nonexclusive input, or holds its exclusive input.</summary>
    internal void Input(Il2CppSystem.Object model, bool exclusive = false)
    {
        // A nonexclusive page is only added to the list. An exclusive one is wrapped in a listener
        // group with that page as its one listener, and the group is pushed onto the exclusive
        // stack.
        if (!exclusive) { _nonexclusive.Add(model); return; }
        var group = Domain.Declare("HotFix_Project.UserInput.ListenerGroup").Fields("listeners").Instantiate();
        group["listeners"] = new Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object>(new[] { model });
        ((Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object>)_input["exclusiveListenerGroupStack"]!).Add(group);
    }

    /// <summary>The game's own reaction to an operation the controller raises.</summary>
    internal void OnTap(Action<string> reaction)
    {
        // The converted delegate is stored before it is subscribed, so Dispose can unsubscribe
        // exactly this object.
        Il2CppSystem.Action<string> listener = reaction;
        _listeners.Add(listener);
        Controller.EventCommonOperateTap += listener;
    }

    /// <summary>
    /// Declares a script type with the named fields, makes one instance and sets each field through
    /// Box. Answer and Method register by the type's full name, so a method registered for one
    /// model applies to that type as a whole.
    /// </summary>
    internal static ILTypeInstance Model(string type, params (string Field, object? Value)[] fields)
    {
        var declared = Domain.Declare(type).Fields(fields.Select(f => f.Field).ToArray());
        var model = declared.Instantiate();
        foreach (var (field, value) in fields) model[field] = Box(value);
        return model;
    }

    /// <summary>
    /// Converts a test value for a script field: null stays null, an interop object is used as it
    /// is, a string becomes an interop string, and any other value, such as a bool, int, float or
    /// vector, is boxed.
    /// </summary>
    internal static Il2CppSystem.Object? Box(object? value) => value switch
    {
        null => null,
        Il2CppSystem.Object boxed => boxed,
        string text => (Il2CppSystem.String)text,
        _ => new Il2CppSystem.BoxedValue(value),
    };

    /// <summary>
    /// Makes a child of the given parent, or of the screen's root when none is given, and places it
    /// by anchored position; the size changes only when one is given.
    /// </summary>
    internal GameObject Node(string name, Transform? parent = null, Vector2 position = default, Vector2? size = null)
    {
        var node = new GameObject(name);
        node.transform.SetParent(parent ?? Root.transform);
        // The cast requires the node's transform to be a RectTransform; layouts and positions in
        // these tests all go through it.
        var rect = (RectTransform)node.transform;
        rect.anchoredPosition = position;
        if (size is { } s) rect.sizeDelta = s;
        return node;
    }

    internal T Add<T>(string name, Transform? parent = null, Vector2 position = default, Vector2? size = null) where T : Component =>
        Node(name, parent, position, size).AddComponent<T>();

    internal TMP_Text Text(string name, string text, Transform? parent = null)
    {
        var label = Add<TextMeshProUGUI>(name, parent);
        label.text = text;
        return label;
    }

    /// <summary>A scripted view with its model; the caller binds its objects before the screen shows.</summary>
    internal T View<T>(string script, Il2CppSystem.Object? model, Transform? parent = null, Vector2 position = default, Vector2? size = null) where T : BaseView
    {
        // The component is named after the script, and the script name and model are set before
        // Show, so the view has both when it is enabled.
        var view = Add<T>(script, parent, position, size);
        view.HotFixScriptName = script;
        view.viewModel = model;
        return view;
    }

    /// <summary>
    /// The game's virtual cursor indicator and the page's handler of cursor moves: a move the page
    /// accepts puts the cursor there.
    /// </summary>
    internal ILTypeInstance Indicator(ILTypeInstance model, RectTransform cursor, Vector2 corner = default)
    {
        // The indicator holds no key and has its cursor range computed; moving the cursor is left
        // to the page model's handler registered below.
        var indicator = Model("HotFix_Project.MiniGameIndicatorController", ("keyLeft", 0f), ("keyRight", 0f), ("keyUp", 0f), ("keyDown", 0f),
            ("isCalcCursorRange", true), ("virtualMousePosition", Vector3.zero));
        Answer(indicator, "get_IsActive", () => true);
        // Registered on the page model's type, the handler puts the cursor at the move's position
        // plus the corner and accepts the move. With corner (10, 10), a move to (290, 340) leaves
        // the cursor at (300, 350).
        Method(model.Type.FullName, "OnVirtualCursorPositionChangeEvent", 1, args =>
        {
            cursor.anchoredPosition = (Vector2)args[0]!.Unbox<Vector3>() + corner;
            return true;
        });
        return indicator;
    }

    /// <summary>Sets a static value of a script type for this screen only.</summary>
    internal void Static(string type, string field, Il2CppSystem.Object? value)
    {
        // The undo sets the static to null, not back to whatever it held before this screen.
        Domain.Declare(type).Static(field, value);
        _undo.Add(() => Domain.Declare(type).Static(field, null));
    }

    /// <summary>Registers a script method for this screen only; afterwards it answers nothing, as an unknown one does.</summary>
    internal void Method(string type, string name, int count, Func<Il2CppSystem.Object?[], object?> body)
    {
        Domain.Declare(type).Method(name, count, (_, args) => Box(body(args)));
        // The undo keeps the method registered but swaps its body for one that answers null.
        _undo.Add(() => Domain.Declare(type).Method(name, count, (_, _) => null));
    }

    /// <summary>Registers a parameterless method answering a value on the model's script type.</summary>
    internal void Answer(ILTypeInstance model, string method, Func<object> value) => Method(model.Type.FullName, method, 0, _ => value());

    /// <summary>
    /// The sprite has a name, a rect of the given size and a texture of the same size; the builders
    /// pass the game's own sprite names and sizes.
    /// </summary>
    internal static Sprite Sprite(string name, int width, int height) =>
        new() { name = name, rect = new Rect(0, 0, width, height), texture = new Texture2D { name = name, width = width, height = height } };

    /// <summary>Shows the screen: every view on it is enabled, then started on the next frame.</summary>
    internal void Show() => Root.SetActive(true);

    public void Dispose()
    {
        // Teardown runs in this order: the root is destroyed, script statics and methods are
        // reset, reactions are unsubscribed, the saved bindings come back and the input manager is
        // cleared. Then one more frame is stepped.
        UnityEngine.Object.Destroy(Root);
        foreach (var undo in _undo) undo();
        foreach (var listener in _listeners) Controller.EventCommonOperateTap -= listener;
        Controller.KeyConfig!.Params = _keys;
        Domain.Declare("HotFix_Project.UserInput.UserInputManager").Static("_instance", null);
        StandIn.Engine.Step();
    }
}

/// <summary>The puzzle mini-games, each run from the start on the stand-in game.</summary>
[Collection("host")]
public class PuzzleTests(Host host)
{
    /// <summary>
    /// These operation names are the ones the game's key config uses and the ones the OnTap
    /// reactions compare against.
    /// </summary>
    private static readonly (string, KeyCode)[] Arrows =
        [("Left", KeyCode.LeftArrow), ("Right", KeyCode.RightArrow), ("Up", KeyCode.UpArrow), ("Down", KeyCode.DownArrow)];

    /// <summary>
    /// Press holds the keys for one frame and releases them for one; only the lines spoken over
    /// those two frames are returned.
    /// </summary>
    private string[] Press(params KeyCode[] keys)
    {
        var mark = host.Mark();
        host.Press(keys);
        return host.SpokenSince(mark);
    }

    /// <summary>
    /// Steps one frame with no key and returns only what was spoken in it.
    /// </summary>
    private string[] Frame()
    {
        var mark = host.Mark();
        host.Frame();
        return host.SpokenSince(mark);
    }

    /// <summary>A line as the screen-reader stand-in writes it for these parts.</summary>
    private static string Said(bool interrupt, params string[] parts) =>
        (interrupt ? "SPEAK! " : "SPEAK  ") + StoryText.ForSpeech(StoryText.Join(parts)).Replace("\n", "\\n");

    /// <summary>
    /// L looks a text up by key in the add-on's culture; it is used to compose the expected lines.
    /// </summary>
    private static string L(string key) => Loc.Get(key);
    /// <summary>
    /// F formats with the add-on's own culture, so numbers and separators come out as the add-on
    /// writes them.
    /// </summary>
    private static string F(string key, params object[] values) => string.Format(Loc.Culture, Loc.Get(key), values);

    // ---- Deductive inference: the brain map ----

    private sealed class Board
    {
        internal required GameObject Cannot, Scene;
        internal required List<Image> Frames;
    }

    /// <summary>
    /// Lays out the brain map. Three nodes sit in a scroll view, a hidden scene picture and a
    /// hidden panel for nodes that cannot be thought through sit beside them, and the page has a
    /// zoom slider at one half, two buttons (check-scene disabled) and a close button.
    /// </summary>
    private static Board BuildBoard(PuzzleScreen screen)
    {
        var model = PuzzleScreen.Model("HotFix_Project.DeductiveInferenceMainModel", ("currentJumoButton", true), ("currentCloseButton", true));
        var view = screen.View<BaseView>("HotFix_Project.DeductiveInferenceMain", model);
        var scroll = screen.Add<ScrollRect>("Scroll", view.transform);
        scroll.content = (RectTransform)screen.Node("Content", scroll.transform).transform;
        var frames = new List<Image>();
        // Each tuple gives a node's title, its type and the reason text inside its selection
        // frame. The third node, of type 1 and with no text, is the one read as locked.
        foreach (var n in new[] { ("嫌疑人的动机", 0, "他需要钱"), ("密室的手法", 0, "绳子"), ("凶器", 1, "") })
        {
            var node = screen.View<BaseView>("DeductiveNode", PuzzleScreen.Model("HotFix_Project.DeductiveNodeModel", ("type", n.Item2)), scroll.content);
            var select = screen.Add<Image>("SelectImage", node.transform);
            screen.Text("Text", n.Item3, select.transform);
            select.gameObject.SetActive(false);
            frames.Add(select);
            var running = screen.Node("RunningState", node.transform);
            // The running state starts hidden, so no node reads as being thought through when the
            // page opens.
            running.SetActive(false);
            node.Bind("SelectImage", select).Bind("ShowText", screen.Text("ShowText", n.Item1, node.transform))
                .Bind("RunningState", running).Bind("RunningText", screen.Text("RunningText", "推理中", node.transform));
        }
        var scene = screen.Node("Scene", view.transform);
        screen.Add<Image>("ImageScene", scene.transform).sprite = PuzzleScreen.Sprite("C0_Icon_Game_AnFaXianChang", 2048, 922);
        scene.SetActive(false);
        var cannot = screen.Node("Cannot", view.transform);
        cannot.SetActive(false);
        var slider = screen.Add<Slider>("Scale", view.transform);
        // A slider value of 0.5 is read as zoom 50.
        slider.value = 0.5f;
        var think = screen.Add<Button>("Think", view.transform);
        var check = screen.Add<Button>("CheckScene", view.transform);
        // The check-scene button is not interactable, so its name is followed by
        // DeductiveButtonDisabled.
        check.interactable = false;
        view.Bind("scrollRect", scroll).Bind("scene", scene).Bind("cannotObj", cannot).Bind("scaleSlider", slider)
            .Bind("jumpButton", think).Bind("checkSceneButton", check).Bind("closeButton", screen.Add<Button>("Close", view.transform))
            .Bind("think", screen.Text("ThinkLabel", "推理", view.transform)).Bind("checkScene", screen.Text("CheckLabel", "查看现场", view.transform))
            .Bind("unLock", screen.Text("UnLock", "需要更多线索", cannot.transform));
        // The brain map takes exclusive input: its model is pushed as a one-member listener group.
        screen.Input(model, exclusive: true);
        // The game moves the selection frame on the arrows.
        var at = 0;
        // Only the first frame starts active, which makes the first node the selection when the
        // page opens.
        frames[0].gameObject.SetActive(true);
        screen.OnTap(input =>
        {
            // Only Up and Down move the frame. The index is clamped to 0..2, so repeated Down goes
            // 0 → 1 → 2 → 2.
            if (input is not ("Down" or "Up")) return;
            frames[at].gameObject.SetActive(false);
            at = Math.Clamp(at + (input == "Down" ? 1 : -1), 0, frames.Count - 1);
            frames[at].gameObject.SetActive(true);
        });
        return new Board { Cannot = cannot, Scene = scene, Frames = frames };
    }

    [Fact]
    public void TheBrainMapReadsTheSelectedNodeItsStateTheButtonsZoomAndTheScenePicture()
    {
        // The brain map's scene uses the same scene sprite as the trick page, and this
        // description, written under TrickScenePicture, is what its scene line reads.
        host.Describe(("TrickScenePicture", "密室的俯视图。"));
        // Held by the using until the test ends; it wraps the handler's VerifySources check.
        using var pass = Checks.Pass(typeof(BelbeMex.DeductiveInference.DeductiveInferenceHandler), "VerifySources");
        using var screen = new PuzzleScreen(Arrows);
        var board = BuildBoard(screen);
        var mark = host.Mark();
        screen.Show();
        host.Frame();
        // Last() is used because the opening is the final line spoken in that frame.
        var opened = host.SpokenSince(mark);
        // The opening reads the selected node's title, state and reason and whether it can be
        // thought through, then both buttons, the close option, the zoom as 50 and the help.
        Assert.Equal(Said(false, L("DeductiveIntroduction"), "嫌疑人的动机", L("DeductiveUnlocked"), "他需要钱", L("DeductiveCanThink"),
            "推理", "查看现场", L("DeductiveButtonDisabled"), L("DeductiveCanClose"), F("DeductiveScale", "50"),
            L("DeductiveNativeHelp"), L("DeductiveRepeatHelp"), L("DeductiveStopHelp")), opened.Last());

        // Down moves the frame to the second node, and the new selection interrupts.
        Assert.Equal(Said(true, "密室的手法", L("DeductiveUnlocked"), "绳子", L("DeductiveCanThink")), Press(KeyCode.DownArrow).Last());
        board.Cannot.SetActive(true);
        // With the panel showing, the third node (type 1) is read as locked, with the panel's text
        // in place of a reason and DeductiveCannotThink.
        Assert.Equal(Said(true, L("DeductiveLocked"), "需要更多线索", L("DeductiveCannotThink")), Press(KeyCode.DownArrow).Last());
        board.Scene.SetActive(true);
        // Opening the scene speaks its description once, without interrupting, followed by the
        // scene help.
        Assert.Equal([Said(false, "密室的俯视图。", L("DeductiveSceneHelp"), L("DeductiveRepeatHelp"), L("DeductiveStopHelp"))], Frame());
    }

    // ---- Trick deduction and the red book ----

    /// <summary>The page's state machine: its flow (path and name), the entry state and the current state.</summary>
    private static (ILTypeInstance Entry, ILTypeInstance Flow) Flow(string path, string name, string entry)
    {
        // The flow's current state is the entry node, and the entry's parent is the flow, so the
        // page's state and its flow agree at the start.
        var flow = PuzzleScreen.Model("HotFix_Project.VSM.StateMachine", ("path", path), ("name", name), ("m_currentState", null));
        var state = PuzzleScreen.Model("HotFix_Project.VSM.StateNode", ("GUID", entry), ("ParentVSM", flow));
        flow["m_currentState"] = state;
        return (state, flow);
    }

    /// <summary>
    /// A state node with only a GUID and no parent flow; the reactions use it to move a flow's
    /// current state elsewhere.
    /// </summary>
    private static ILTypeInstance State(string guid) => PuzzleScreen.Model("HotFix_Project.VSM.StateNode", ("GUID", guid), ("ParentVSM", null));

    private sealed class Trick
    {
        internal required ILTypeInstance Flow;
        internal required GameObject Scene;
    }

    /// <summary>The first trick-deduction page at its flow's entry state: its diagram, six empty cells with the first framed, its closed panels.</summary>
    private static Trick BuildTrick(PuzzleScreen screen)
    {
        // The flow starts at entry GUID 62; the submit reaction in the test later sets it to 103.
        var (entry, flow) = Flow("Chapter_0-2/C0推理", "C0一推阶段2（思维碰撞）", "62");
        var owner = PuzzleScreen.Model("HotFix_Project.OperationGroupHandler");
        // The keyboard mode is not scrolling and has nothing selected yet; the first cell becomes
        // its selected transform further down.
        var keyboard = PuzzleScreen.Model("HotFix_Project.MiniGames.TrickDeductionKeyboardMode",
            ("IsInScrollAnimation", false), ("selectedTransform", null), ("selectedGoType", 0), ("selectedProofItem", null));
        var model = PuzzleScreen.Model("HotFix_Project.MiniGames.TrickDeductionModel", ("<CurState>k__BackingField", entry), ("m_ogbHandler", owner),
            ("_curModeCtrl", keyboard), ("proofItemList", null), ("languageConfigFileName", "TrickDeduction"),
            ("multilingual_TitleKey", "title_1"), ("multilingual_ContentKey", "content_1"));
        // The view is 1000 by 500 around the screen's middle. Positions are read as percentages of
        // this rectangle, from its left and from its top.
        var view = screen.View<MiNiGameBaseController>("HotFix_Project.MiniGames.LittleGame_TrickDeductionMananger", model, size: new Vector2(1000, 500));
        view.gameObject.name = "诡计推演-哥哥的密室(Clone)";
        var lines = screen.Node("LineLayer", screen.Node("DeduceArea", view.transform).transform);
        screen.Add<Image>("LineGroupImg", lines.transform).sprite = PuzzleScreen.Sprite("tygame_line1_icon", 2048, 922);
        var box = screen.Node("DeduceBox", view.transform);
        // Six cells stand in a row at x = -400 + 160i, y = 100. Cell 1 at -400 is read as (-400 +
        // 500) / 1000 = 10% across and (250 - 100) / 500 = 30% down; the others give 26, 42, 58,
        // 74 and 90 across.
        for (var i = 0; i < 6; i++)
            screen.View<BaseView>("HotFix_Project.MiniGames.DeduceCell", PuzzleScreen.Model("HotFix_Project.MiniGames.DeduceCellModel", ("data", null), ("isLocked", false)),
                box.transform, new Vector2(-400 + 160 * i, 100));
        // Selecting the first cell makes the board line name cell 1 at 10 and 30, empty.
        keyboard["selectedTransform"] = box.transform.GetChild(0);
        // Each panel is bound to the view under its own name and starts hidden. The scene panel is
        // the one the V reaction opens.
        GameObject Panel(string name)
        {
            var panel = screen.Add<CanvasGroup>(name, view.transform).gameObject;
            panel.SetActive(false);
            view.Bind(name, panel);
            return panel;
        }
        Panel("reviewProblemPanel");
        Panel("ItemDescPanel");
        var scene = Panel("viewScenePanel");
        screen.Add<Image>("SceneImage", scene.transform).sprite = PuzzleScreen.Sprite("C0_Icon_Game_AnFaXianChang", 2048, 922);
        view.Bind("deduceBoxRt", box.transform);
        // Keyboard mode is on and the board is reported as not full, which is read as
        // TrickCannotSubmit.
        screen.Answer(model, "get_IsGamePadKeyboardMode", () => true);
        screen.Answer(model, "CheckDeduceCellIsFull", () => false);
        screen.Answer(owner, "get_CanOperate", () => true);
        var texts = new Dictionary<string, string> { ["title_1"] = "哥哥的密室", ["content_1"] = "凶手怎样离开了密室？" };
        // The game's localizer answers from this table, looked up by the key in its second
        // argument; the model's title and content keys give the question's two lines.
        screen.Method("HotFix_Project.UIUtil", "GetMultiLanguageStr", 2, args => texts[args[1]!.ToString()!]);
        screen.Input(model);
        return new Trick { Flow = flow, Scene = scene };
    }

    [Fact]
    public void TrickDeductionReadsTheBoardTheDiagramOnOverviewTheScenePictureAndTheResult()
    {
        host.Describe(("TrickDiagram1Picture", "六个空格连成三条线。"), ("TrickScenePicture", "密室的俯视图。"));
        using var pass = Checks.Pass(typeof(BelbeMex.TrickDeduction.TrickDeductionHandler), "VerifySources");
        // The operation names, spelling included, are the ones the game's key config uses.
        using var screen = new PuzzleScreen([("TD_ViewScene", KeyCode.V), ("TD_Sumbit", KeyCode.E)]);
        var trick = BuildTrick(screen);
        // The game opens the scene panel, and submitting the full board takes the flow to the page's success state.
        screen.OnTap(input =>
        {
            if (input == "TD_ViewScene") trick.Scene.SetActive(true);
            if (input == "TD_Sumbit") trick.Flow["m_currentState"] = State("103");
        });
        var mark = host.Mark();
        screen.Show();
        host.Frame();
        // Cell n is read as its number, its position at x% across and 30% down, and as empty.
        string Cell(int n, string x) => StoryText.Join([F("TrickSlot", n, F("TrickPosition", x, "30")), L("TrickEmpty")]);
        // The board part of the opening names only the selected cell, then that nothing is
        // carried, that the page can be operated and that it cannot be submitted.
        string[] board = [Cell(1, "10"), L("TrickNothingCarried"), L("TrickCanOperate"), L("TrickCannotSubmit")];
        string[] question = ["哥哥的密室", "凶手怎样离开了密室？"];
        string[] help = [L("TrickNativeHelp"), L("TrickRepeatHelp"), L("TrickOverviewHelp"), L("TrickStopHelp")];
        // The opening does not interrupt and ends with the four help lines.
        Assert.Equal([Said(false, [L("TrickIntroduction"), .. question, .. board, .. help])], host.SpokenSince(mark));
        // The F6 overview repeats the question, adds the diagram's description and every cell's
        // position, then the board and the help.
        Assert.Equal([Said(true, [.. question, "六个空格连成三条线。", .. new[] { "10", "26", "42", "58", "74", "90" }.Select((x, i) => Cell(i + 1, x)), .. board, .. help])],
            Press(KeyCode.F6));
        // Opening the scene panel reads the scene's description and the panel help without
        // interrupting.
        Assert.Equal([Said(false, "密室的俯视图。", L("TrickPanelHelp"))], Press(KeyCode.V));
        // The flow reaching state 103 is heard as success.
        Assert.Equal([Said(false, L("TrickSucceeded"))], Press(KeyCode.E));
    }

    /// <summary>The red book: its picture, its button off the cursor, and the game's cursor; Confirm completes it.</summary>
    private static void BuildRedBook(PuzzleScreen screen)
    {
        // The red book starts with nothing playing, no state and no indicator; the indicator is
        // set once the cursor exists.
        var owner = PuzzleScreen.Model("HotFix_Project.OperationGroupHandler");
        var model = PuzzleScreen.Model("HotFix_Project.MiniGames.PlayTimeLineModel", ("playableDirector", null), ("directlySuccessMiniGame", false),
            ("<CurState>k__BackingField", null), ("m_ogbHandler", owner), ("animationFinished", false), ("indicatorController", null));
        var view = screen.View<MiNiGameBaseController>("HotFix_Project.MiniGames.LittleGame_PlayTimeLine_Manager", model, size: new Vector2(1000, 500));
        screen.Add<Image>("BG", view.transform).sprite = PuzzleScreen.Sprite("C4_RedBook", 1920, 1080);
        var cursor = (RectTransform)screen.Node("VirCursor", view.transform).transform;
        // The button sits at (200, -100) in the 1000 by 500 view; the cursor starts at the view's
        // centre, so it starts off the button.
        view.Bind("btn", screen.Add<Button>("Btn", view.transform, new Vector2(200, -100))).Bind("virCursor", cursor)
            .Bind("timeLineRoot", screen.Node("TimeLineRoot", view.transform).transform);
        // The cursor handler registered by Indicator moves this cursor on every accepted move.
        model["indicatorController"] = screen.Indicator(model, cursor);
        screen.Answer(model, "get_IsGamePadKeyboardMode", () => true);
        screen.Answer(owner, "get_CanOperate", () => true);
        screen.Input(model);
        // Confirm marks the mini-game a success, which is heard as its completion.
        screen.OnTap(input => { if (input == "Confirm") view.Success = true; });
    }

    [Fact]
    public void TheRedBookReadsTheButtonPlacesTheCursorOnItDescribesThePictureOnOverviewAndSpeaksItsCompletion()
    {
        host.Describe(("RedBookPicture", "一本摊开的红色书。"));
        using var pass = Checks.Pass(typeof(BelbeMex.RedBook.RedBookHandler), "VerifySources");
        using var screen = new PuzzleScreen();
        BuildRedBook(screen);
        var mark = host.Mark();
        screen.Show();
        host.Frame();
        // The button is read as (200 + 500) / 1000 = 70% across and (250 + 100) / 500 = 70% down.
        var position = F("RedBookPosition", "70", "70");
        string[] help = [L("RedBookNativeHelp"), L("RedBookLocateHelp"), L("RedBookRepeatHelp"), L("RedBookOverviewHelp"), L("RedBookStopHelp")];
        // The cursor is at the centre, off the button, so the opening reads RedBookMiss.
        Assert.Equal([Said(false, [L("RedBookIntroduction"), position, L("RedBookReady"), L("RedBookMiss"), .. help])], host.SpokenSince(mark));
        // Right bracket puts the cursor on the button through the indicator's move handler, and
        // the page now reads RedBookHit.
        Assert.Equal([Said(true, L("RedBookReady"), L("RedBookHit"))], Press(KeyCode.RightBracket));
        // The overview starts with the description written for the background picture, then the
        // button, the cursor and the help.
        Assert.Equal([Said(true, ["一本摊开的红色书。", position, L("RedBookReady"), L("RedBookHit"), .. help])], Press(KeyCode.F6));
        // Return raises Confirm; the completion line follows without interrupting.
        Assert.Equal([Said(false, L("RedBookCompleted"))], Press(KeyCode.Return));
    }

    // ---- The fuse box ----

    /// <summary>The fuse box's points as the game places them: position and polarity.</summary>
    private static readonly (float X, float Y, bool Positive)[] FusePoints = [(-467.2f, 202.9f, true), (-20.6f, 230.6f, true), (427.6f, 202.9f, true),
        (-348.7f, 11.2f, false), (-20.6f, 11.2f, true), (309.9f, 11.2f, false), (-535.3f, -200.3f, false), (-185.0f, -200.3f, false), (158.3f, -200.3f, true), (489.0f, -200.3f, false)];

    /// <summary>
    /// Each point gets one image per name, stored in the model field of the same name. Only the
    /// first two get sprites, and only img_point starts visible.
    /// </summary>
    private static readonly string[] FuseImages = ["img_point", "img_hover", "img_select", "img_fail", "img_light"];

    private sealed class FuseBox
    {
        internal required ILTypeInstance Points, Lines;
        internal required ILTypeInstance[] Models;
        internal required Image[] Hovers;

        /// <summary>The game puts the cursor on a point: its hover mark shows.</summary>
        internal void Focus(int at)
        {
            // Only one hover mark shows at a time, and the point manager's current point follows
            // it.
            foreach (var hover in Hovers) hover.gameObject.SetActive(false);
            Hovers[at].gameObject.SetActive(true);
            Points["m_curPoint"] = Models[at];
        }

        /// <summary>The game draws a line between two points and records the link on both.</summary>
        internal void Link(int a, int b)
        {
            Vector2 At(int i) => new(FusePoints[i].X, FusePoints[i].Y);
            ((Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object>)Lines["list_Lines"]!).Add(
                PuzzleScreen.Model("HotFix_Project.MiniGames.DianXiangLine", ("pos1", At(a)), ("pos2", At(b))));
            // The link count goes up once per link, not once per end.
            Points["linkCount"] = new Il2CppSystem.BoxedValue(Points["linkCount"]!.Unbox<int>() + 1);
            // Each end records the other in its first free slot, LinkPoint1 before LinkPoint2.
            foreach (var (from, to) in new[] { (a, b), (b, a) }) Models[from][Models[from]["LinkPoint1"] is null ? "LinkPoint1" : "LinkPoint2"] = Models[to];
        }
    }

    private static FuseBox BuildFuseBox(PuzzleScreen screen)
    {
        // Both managers start empty: no points, no lines, zero links and no current point.
        var lines = PuzzleScreen.Model("HotFix_Project.MiniGames.DianXiangLineManager", ("list_Lines", new Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object>()));
        var points = PuzzleScreen.Model("HotFix_Project.MiniGames.DianXiangPointManager", ("list_Points", new Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object>()),
            ("linkCount", 0), ("m_curPoint", null));
        var model = PuzzleScreen.Model("HotFix_Project.MiniGames.DianXiangModel", ("pointManager", points), ("lineManager", lines));
        var view = screen.View<MiNiGameBaseController>("HotFix_Project.LittleGameDianXiang_Mananger", model);
        var hovers = new List<Image>();
        // Builds one point view per FusePoints entry, in that order, so an index into FusePoints
        // is also an index into Models and Hovers.
        var models = FusePoints.Select(p =>
        {
            var point = PuzzleScreen.Model("HotFix_Project.MiniGames.DianXiangPointModel",
                [("baseView", null), ("LinkPoint1", null), ("LinkPoint2", null), ("showState", 0), .. FuseImages.Select(field => (field, (object?)null))]);
            var node = screen.View<BaseView>("HotFix_Project.MiniGames.DianXiangPoint", point, view.transform, new Vector2(p.X, p.Y));
            point["baseView"] = node;
            Image Mark(string field, Sprite? sprite)
            {
                var image = screen.Add<Image>(field, node.transform);
                (image.sprite, point[field]) = (sprite, image);
                // Only the polarity image shows at first; Focus switches the hover image.
                image.gameObject.SetActive(field == "img_point");
                return image;
            }
            // Positive points show the Circuit_Zheng sprite and negative ones Circuit_Fu.
            Mark("img_point", p.Positive ? PuzzleScreen.Sprite("Circuit_Zheng", 174, 72) : PuzzleScreen.Sprite("Circuit_Fu", 173, 73));
            hovers.Add(Mark("img_hover", PuzzleScreen.Sprite("hover", 10, 10)));
            foreach (var field in FuseImages[2..]) Mark(field, null);
            ((Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object>)points["list_Points"]!).Add(point);
            return point;
        }).ToArray();
        screen.Input(model);
        return new FuseBox { Points = points, Lines = lines, Models = models, Hovers = hovers.ToArray() };
    }

    [Fact]
    public void TheFuseBoxReadsThePointItsLinksAndNewLinksAndSoundsTheLinkCountCue()
    {
        // Sets the fuse handler's cached source check to true; the using holds it until the test
        // ends.
        using var pass = Checks.Cache(Host.Plugin!.FuseConnection!, "_sourcesVerified", true);
        using var screen = new PuzzleScreen(Arrows);
        var box = BuildFuseBox(screen);
        // The board starts with one link, between points 0 and 1 (top left and top middle), and
        // with the cursor on point 2, the top right.
        box.Link(0, 1);
        box.Focus(2);
        // The game moves the cursor along the top row and links the top middle and right points on Confirm.
        var at = 2;
        screen.OnTap(input =>
        {
            // Left and Right step the cursor index along the top row; in this test it goes 2 → 1 →
            // 2 → 1.
            if (input is "Left" or "Right") box.Focus(at += input == "Left" ? -1 : 1);
            if (input == "Confirm") box.Link(1, 2);
        });
        // A point is named by its place and its polarity.
        string Name(string place, bool positive = true) => F("FuseName", L(place), L(positive ? "FusePositive" : "FuseNegative"));
        // Runs the action, asserts that exactly one audio cue was played during it, and returns
        // the log lines of cues started in it.
        string[] Cues(Action act)
        {
            var (played, log) = (StandIn.Audio.Played.Count, host.LogMark());
            act();
            Assert.Equal(played + 1, StandIn.Audio.Played.Count);
            return host.LogSince(log).Where(line => line.Contains("_AUDIO_START")).ToArray();
        }

        var mark = host.Mark();
        screen.Show();
        host.Frame();
        // The opening gives the board's total link count (1), then the current point, which has no
        // links yet.
        Assert.Equal([Said(false, L("FuseIntroduction"), F("FuseLinkCount", 1), Name("FuseTopRight"), L("FuseNoLinks"),
            L("FuseNativeHelp"), L("FuseRepeatHelp"), L("FuseOverviewHelp"), L("FuseStopHelp"))], host.SpokenSince(mark));
        string[] spoken = [];
        // Moving onto the top middle, which holds one link, sounds the one-link cue; the move's
        // spoken line is caught as well.
        Assert.Contains("FUSE_ONE_LINK_AUDIO_START", Assert.Single(Cues(() => spoken = Press(KeyCode.LeftArrow))));
        Assert.Equal([Said(true, Name("FuseTopMiddle"), F("FuseLinkedTo", 1, Name("FuseTopLeft")))], spoken);
        // Confirm links the top middle with the top right. The point now lists two links, joined
        // by the separator, and the new pair is announced.
        Assert.Equal([Said(true, Name("FuseTopMiddle"), F("FuseLinkedTo", 2, Name("FuseTopLeft") + L("FuseSeparator") + Name("FuseTopRight")),
            F("FuseLinked", F("FusePair", Name("FuseTopMiddle"), Name("FuseTopRight"))))], Press(KeyCode.Return));
        // On the top right, the new link is its only one.
        Assert.Equal([Said(true, Name("FuseTopRight"), F("FuseLinkedTo", 1, Name("FuseTopMiddle")))], Press(KeyCode.RightArrow));
        // Back on the top middle, which now holds two links, the two-link cue sounds.
        Assert.Contains("FUSE_TWO_LINKS_AUDIO_START", Assert.Single(Cues(() => Press(KeyCode.LeftArrow))));
    }

    // ---- Rubbing ----

    [Fact]
    public void RubbingReadsTheCursorOnTheGridDrawingCanFinishAndMovesWithTheBrackets()
    {
        // X is bound to the rubbing operation; the game draws while it is held.
        using var screen = new PuzzleScreen([.. Arrows, ("XianYing", KeyCode.X)]);
        // The progress of 0.6 is read as 60; drawing and finishing both start off.
        var model = PuzzleScreen.Model("HotFix_Project.LittleGameXianYingModel", ("m_fogRT", null), ("m_cursor", null), ("showRawImage", null),
            ("isSuccess", false), ("canFinishGame", false), ("m_isDrawing", false), ("indicatorController", null), ("m_progress", 0.6f));
        var view = screen.View<BaseView>("HotFix_Project.LittleGameXianYing_Manager", model);
        // A 300 by 300 rubbing area on the view's centre: the cursor's x runs from -150 at its
        // left edge to 150 at its right.
        var fog = (RectTransform)screen.Node("Fog", view.transform, size: new Vector2(300, 300)).transform;
        var cursor = (RectTransform)screen.Node("Cursor", view.transform).transform;
        var show = screen.Add<RawImage>("Show", view.transform);
        // The image the page shows is this 3 by 3 texture, loaded from raw bytes.
        var difference = new Texture2D { width = 3, height = 3 };
        difference.LoadRawTextureData([0, 0, 255, 0, 0, 0, 255, 0, 0]);
        show.texture = difference;
        model["m_fogRT"] = fog;
        model["m_cursor"] = cursor;
        model["showRawImage"] = show;
        model["indicatorController"] = screen.Indicator(model, cursor);
        screen.Answer(model, "get_IsGamePadKeyboardMode", () => true);
        screen.Input(model);
        // The game moves the cursor on the arrows and draws while its rubbing key is held.
        screen.OnTap(input =>
        {
            // Left moves the cursor 100 units; there is no reaction for the other arrows.
            if (input == "Left") cursor.anchoredPosition -= new Vector2(100, 0);
            if (input == "XianYing") model["m_isDrawing"] = new Il2CppSystem.BoxedValue(true);
        });
        var mark = host.Mark();
        screen.Show();
        host.Frame();
        // The cursor starts at the area's centre, read as 50 and 50, and the pen is lifted.
        Assert.Equal([Said(false, L("RubbingPage"), F("RubbingPosition", L("RubbingCenter"), "50", "50"), L("RubbingLifted"), L("RubbingHelp"))],
            host.SpokenSince(mark));
        // From the centre, Left leaves x at -100, read as (-100 + 150) / 300 = 16.7, which is
        // spoken as 17.
        Assert.Equal([Said(true, F("RubbingPosition", L("RubbingMiddleLeft"), "17", "50"))], Press(KeyCode.LeftArrow));
        Assert.Equal([Said(true, L("RubbingCenter"))], Press(KeyCode.RightBracket));
        // Right bracket jumps the cursor to the centre, (0, 0).
        Assert.Equal(new Vector2(0, 0), cursor.anchoredPosition);
        // Left bracket jumps to the middle left; the overview below reads it as 10 across, that is
        // x = 0.10 × 300 - 150 = -120.
        Assert.Equal([Said(true, L("RubbingMiddleLeft"))], Press(KeyCode.LeftBracket));

        mark = host.Mark();
        // Holding X for one frame sets drawing on, and that change is spoken without interrupting.
        host.Frame(KeyCode.X);
        Assert.Equal([Said(false, L("RubbingDrawing"))], host.SpokenSince(mark));
        model["m_isDrawing"] = new Il2CppSystem.BoxedValue(false);
        model["canFinishGame"] = new Il2CppSystem.BoxedValue(true);
        // With drawing off and finishing allowed, only the change is spoken.
        Assert.Equal([Said(false, L("RubbingCanFinish"))], Frame());
        // R reads the page, the progress, the regions still to rub, the position and that the
        // rubbing can finish.
        Assert.Equal([Said(true, L("RubbingPage"), F("RubbingProgress", 60), F("RubbingRemaining", L("RubbingUpperLeft") + L("RubbingSeparator") + L("RubbingLowerRight")),
            F("RubbingPosition", L("RubbingMiddleLeft"), "10", "50"), L("RubbingCanFinish"))], Press(KeyCode.R));
        // One more Left leaves x at -220, past the area's left edge at -150, so the line for a
        // cursor outside the area on the left is spoken.
        Assert.Equal([Said(true, "光标在拓印区外，在左侧。")], Press(KeyCode.LeftArrow));
    }

    // ---- Reagent mixing ----

    /// <summary>A draggable reagent item: its script, its model with its drag handle, placed on the page.</summary>
    private static BaseView Item(PuzzleScreen screen, string script, Transform parent, Vector2 position, params (string, object?)[] fields)
    {
        // Each item gets its own drag handle, which can operate, is not dragging and targets the
        // item's object.
        var drag = PuzzleScreen.Model("HotFix_Project.PeiYao_Drag", ("<CanOperate>k__BackingField", true), ("m_isDragging", false), ("m_target", null));
        // The item's model is named after the script with Model added, and holds the given fields
        // plus the drag handle and its view.
        var model = PuzzleScreen.Model("HotFix_Project." + script + "Model", [.. fields, ("m_drag", drag), ("baseView", null)]);
        var view = screen.View<BaseView>("HotFix_Project." + script, model, parent, position, new Vector2(40, 40));
        model["baseView"] = view;
        drag["m_target"] = view.gameObject;
        return view;
    }

    /// <summary>
    /// A PeiYao_ part of the page, bound to the page under its field name; its model takes the
    /// given fields.
    /// </summary>
    private static BaseView Part(PuzzleScreen screen, BaseView page, string binding, Vector2 position, Vector2 size, params (string, object?)[] fields)
    {
        var view = screen.View<BaseView>("HotFix_Project.PeiYao_" + binding, PuzzleScreen.Model("HotFix_Project.PeiYao_" + binding + "Model", fields), page.transform, position, size);
        page.Bind(binding, view);
        return view;
    }

    private sealed class Lab
    {
        internal required ILTypeInstance Model, Operate, Recipe;
        internal required RectTransform Cursor;
        internal required Image Liquid;
        internal required BaseView Page, Water;
    }

    private static Lab BuildLab(PuzzleScreen screen, int massType = 3, string drugName = "朱砂")
    {
        var model = PuzzleScreen.Model("HotFix_Project.LittleGamePeiYaoModel", ("indicatorController", null));
        var page = screen.View<MiNiGameBaseController>("HotFix_Project.LittleGamePeiYao", model);
        Part(screen, page, "m_server", new(0, -500), new(10, 10));
        var operate = Part(screen, page, "m_operate", new(0, -500), new(10, 10), ("curDrag", null)).viewModel!;
        // The pad's half sizes, 10 and 10, are half of the 20 by 20 cursor.
        var pad = Part(screen, page, "m_gamePad", new(0, -500), new(10, 10), ("cursor_halfW", 10f), ("cursor_halfH", 10f));
        var cursor = (RectTransform)screen.Node("Cursor", page.transform, size: new Vector2(20, 20)).transform;
        pad.Bind("m_cursor", cursor);
        var rack = Part(screen, page, "m_weightArea", new(0, -300), new(300, 40));
        var drugs = Part(screen, page, "m_drugArea", new(-300, 300), new(200, 40));
        var liquids = Part(screen, page, "m_liquidArea", new(300, 300), new(200, 40));
        Part(screen, page, "m_tubeArea", new(0, -450), new(200, 40));
        var recipe = Part(screen, page, "m_recipe", new(0, 0), new(10, 10), ("<IsShow>k__BackingField", false));
        var sheet = screen.Add<Image>("Recipe", recipe.transform);
        sheet.sprite = PuzzleScreen.Sprite("配方展开", 747, 931);
        recipe.Bind("m_recipeRT", sheet.transform);
        var onLeft = new Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object>();
        // The left tray's mass state is 3 by default, which is read as the left side heavier; the
        // invalid-value test passes 0.
        var left = Part(screen, page, "m_leftTray", new(-300, 0), new(200, 100), ("m_weights", onLeft), ("m_massType", massType));
        // One weight of mass 125 on the left tray is read as 12.5; masses are spoken at a tenth.
        onLeft.Add(Item(screen, "PeiYao_RealWeight", left.transform, new(0, 60), ("m_mass", 125)).viewModel!);
        Part(screen, page, "m_rightTray", new(300, 0), new(200, 100), ("m_weights", new Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object>()));
        var beaker = Part(screen, page, "m_beaker", new(0, 200), new(100, 100));
        beaker.Bind("m_range", screen.Node("Range", beaker.transform, size: new Vector2(100, 100)).transform);
        var style = screen.Add<LittleGame_PeiYao_AnsBottleStyle>("Style", beaker.transform);
        var liquid = screen.Add<Image>("Liquid", style.transform);
        style.m_drugSpaces = new[] { screen.Add<Image>("Powder", style.transform) };
        style.m_liquidState = new[] { liquid };
        beaker.Bind("m_style", style);
        // The drug name is 朱砂 by default; an empty name is read as ReagentNameUnavailable.
        Item(screen, "PeiYao_DrugBottle", drugs.transform, new(0, 50), ("m_drugName", drugName));
        var water = Item(screen, "PeiYao_LiquidBottle", liquids.transform, new(0, 50), ("m_liquidName", "蒸馏水"));
        // A mass of 50 on the rack is read as 5.
        Item(screen, "PeiYao_RealWeight", rack.transform, new(-50, 40), ("m_mass", 50));
        // The corner (10, 10) is half the cursor's size, added to each accepted move.
        model["indicatorController"] = screen.Indicator(model, cursor, new Vector2(10, 10));
        screen.Answer(model, "get_IsGamePadKeyboardMode", () => true);
        screen.Input(model);
        // The operate and recipe models are kept so the reactions can play the game's drag and
        // recipe changes.
        return new Lab { Model = model, Operate = operate.TryCast<ILTypeInstance>()!, Recipe = recipe.viewModel!.TryCast<ILTypeInstance>()!,
            Cursor = cursor, Liquid = liquid, Page = page, Water = water };
    }

    [Fact]
    public void ReagentMixingReadsTraysBalanceBeakerTheHeldItemAndTheRecipeAndBrowsesWithTheBrackets()
    {
        host.Describe(("ReagentRecipeText", "朱砂五钱，蒸馏水一杯。"));
        // Held by the using until the test ends; it wraps the handler's VerifyArtwork check.
        using var pass = Checks.Pass(typeof(BelbeMex.ReagentMixing.ReagentMixingHandler), "VerifyArtwork");
        using var screen = new PuzzleScreen([.. Arrows, ("PeiYao_Drag", KeyCode.Z), ("PeiYao_OpenRecipe", KeyCode.Q)]);
        var lab = BuildLab(screen);
        // The game picks up what is under the cursor while the drag key is held, and opens the recipe.
        var waterDrag = lab.Water.viewModel!.TryCast<ILTypeInstance>()!["m_drag"]!.TryCast<ILTypeInstance>()!;
        // Z marks the water's drag handle as dragging and makes it the current drag; Q shows the
        // recipe.
        screen.OnTap(input =>
        {
            if (input == "PeiYao_Drag") { waterDrag["m_isDragging"] = new Il2CppSystem.BoxedValue(true); lab.Operate["curDrag"] = waterDrag; }
            if (input == "PeiYao_OpenRecipe") lab.Recipe["<IsShow>k__BackingField"] = new Il2CppSystem.BoxedValue(true);
        });

        var mark = host.Mark();
        screen.Show();
        host.Frame();
        // The trays: 12.5 on the left, the right empty, and the left heavier.
        string[] trays = [F("ReagentTray", L("ReagentLeftTray"), F("ReagentWeight", "12.5")), F("ReagentTray", L("ReagentRightTray"), L("ReagentEmpty")), L("ReagentLeftHeavy")];
        Assert.Equal([Said(false, [L("ReagentIntroduction"), .. trays, L("ReagentBeakerEmpty"), L("ReagentNotHolding"), L("ReagentNoTarget"),
            L("ReagentNativeHelp"), L("ReagentBrowseHelp"), L("ReagentRepeatHelp"), L("ReagentStopHelp")])], host.SpokenSince(mark));
        // Right bracket steps through the items in order: drug bottle, water bottle, the rack
        // weight; left bracket steps back.
        Assert.Equal([Said(true, F("ReagentDrugBottle", "朱砂"))], Press(KeyCode.RightBracket));
        Assert.Equal([Said(true, F("ReagentLiquidBottle", "蒸馏水"))], Press(KeyCode.RightBracket));
        Assert.Equal([Said(true, F("ReagentAt", F("ReagentWeight", "5"), L("ReagentWeightRack")))], Press(KeyCode.RightBracket));
        Assert.Equal([Said(true, F("ReagentLiquidBottle", "蒸馏水"))], Press(KeyCode.LeftBracket));
        // The cursor ends on the water bottle's centre: the liquid area at (300, 300) plus the
        // bottle's (0, 50).
        Assert.Equal(new Vector2(300, 350), (Vector2)(lab.Cursor.position - lab.Page.transform.position));

        // The first Z frame picks up the water; the next frame, with R as well, repeats the page
        // with the held item.
        host.Frame(KeyCode.Z);
        mark = host.Mark();
        host.Frame(KeyCode.Z, KeyCode.R);
        Assert.Equal([Said(true, [.. trays, L("ReagentBeakerEmpty"), F("ReagentHolding", F("ReagentLiquidBottle", "蒸馏水")), L("ReagentNoTarget"),
            L("ReagentNativeHelp"), L("ReagentBrowseHelp"), L("ReagentRepeatHelp"), L("ReagentStopHelp")])], host.SpokenSince(mark));
        // Released over the beaker, the water is poured in.
        waterDrag["m_isDragging"] = new Il2CppSystem.BoxedValue(false);
        // Clearing the drag and showing a liquid sprite in the beaker is the pour; one frame later
        // both changes are spoken, interrupting.
        lab.Operate["curDrag"] = null;
        lab.Liquid.sprite = PuzzleScreen.Sprite("water", 10, 10);
        Assert.Equal([Said(true, [L("ReagentNotHolding"), .. trays, L("ReagentBeakerLiquid")])], Frame());

        // Opening the recipe reads the description written for the recipe picture.
        Assert.Equal([Said(true, L("ReagentRecipeOpened"), "朱砂五钱，蒸馏水一杯。")], Press(KeyCode.Q));
    }

    // ---- Book sorting ----

    /// <summary>
    /// The shelf with its books left to right, each showing its book sprite at its own size, the first highlighted. The game
    /// moves the highlight, or the carried book, on Right, picks up and puts down on Confirm, and the last put-down solves it.
    /// </summary>
    private static void BuildShelf(PuzzleScreen screen, params (string Sprite, int Height)[] books)
    {
        // The model holds the book area and the success mask, set once they exist.
        var model = PuzzleScreen.Model("HotFix_Project.MiniGames.BooksSortingModel", ("booksAreaRt", null), ("successMask", null));
        var view = screen.View<MiNiGameBaseController>("HotFix_Project.MiniGames.LittleGame_BooksSorting_Mananger", model);
        view.gameObject.AddComponent<CanvasGroup>();
        var area = screen.Node("Books", view.transform, size: new Vector2(600, 800));
        var success = screen.Add<Image>("Success", view.transform);
        model["booksAreaRt"] = area.transform;
        model["successMask"] = success;
        var outlines = new Dictionary<BaseView, GameObject>();
        // Books stand at x = -200, 0 and 200, 169 wide and as tall as their sprite. Only the first
        // starts in state 1 with its outline showing.
        var shelf = books.Select((art, i) =>
        {
            var book = screen.View<BaseView>("HotFix_Project.BookItem", PuzzleScreen.Model("HotFix_Project.BookItemModel", ("curBookState", i == 0 ? 1 : 0)),
                area.transform, new Vector2(-200 + 200 * i, 0), new Vector2(169, art.Height));
            book.gameObject.AddComponent<Image>().sprite = PuzzleScreen.Sprite(art.Sprite, 169, art.Height);
            var outline = screen.Node("Outline", book.transform);
            outline.SetActive(i == 0);
            book.Bind("outline", outline);
            outlines[book] = outline;
            return book;
        }).ToList();
        screen.Input(model);
        int at = 0;
        bool carrying = false;
        // Book states as these reactions set them: 0 for plain, 1 for highlighted, 2 for carried.
        void State(BaseView book, int state) => book.viewModel!.TryCast<ILTypeInstance>()!["curBookState"] = new Il2CppSystem.BoxedValue(state);
        screen.OnTap(input =>
        {
            var book = shelf[at];
            if (input == "Confirm")
            {
                // Confirm toggles carrying. A book put down shows its outline again, and the
                // success mask gets a sprite, which the test reads as the shelf solved.
                carrying = !carrying;
                State(book, carrying ? 2 : 1);
                outlines[book].SetActive(!carrying);
                if (!carrying) success.sprite = PuzzleScreen.Sprite("success", 10, 10);
                return;
            }
            // Right on the last book does nothing.
            if (input != "Right" || at == shelf.Count - 1) return;
            var next = shelf[at + 1];
            // While carrying, the book swaps position and list slot with its right neighbour, so
            // it moves along with the cursor; otherwise only the highlight moves.
            if (carrying)
            {
                (book.transform.localPosition, next.transform.localPosition) = (next.transform.localPosition, book.transform.localPosition);
                (shelf[at], shelf[at + 1]) = (next, book);
            }
            else
            {
                State(book, 0); outlines[book].SetActive(false);
                State(next, 1); outlines[next].SetActive(true);
            }
            at++;
        });
    }

    /// <summary>
    /// These are the sprite names and heights, left to right. The name keys below put 蓝皮账簿 first,
    /// 红皮日记 second and 黑皮诗集 third.
    /// </summary>
    private static readonly (string, int)[] Books = [("sortgame_book2", 728), ("sortgame_book1", 666), ("sortgame_book4", 729)];
    private static readonly (string, string)[] BookNames = [("BookSortingArt1Name", "红皮日记"), ("BookSortingArt2Name", "蓝皮账簿"), ("BookSortingArt4Name", "黑皮诗集")];

    [Fact]
    public void BookSortingNamesTheBooksSoundsTheirInkToneAndReadsTheCarriedBookAndSuccess()
    {
        // Names and clues go into the description file, then the host restarts to take them up.
        host.Describe([.. BookNames, ("BookSortingArt1Clue", "书脊上有三道划痕"), ("BookSortingArt2Clue", "封面写着甲"), ("BookSortingArt4Clue", "封底写着丙")]);
        var handler = Host.Plugin!.BookSorting!;
        // Both of the book-sorting handler's cached checks are set to true, each held until the
        // test ends.
        using var art = Checks.Cache(handler, "_artVerified", true);
        using var ink = Checks.Cache(handler, "_inkVerified", true);
        using var screen = new PuzzleScreen(Arrows);
        BuildShelf(screen, Books);
        var played = StandIn.Audio.Played.Count;
        var mark = host.Mark();
        screen.Show();
        host.Frame();
        // The opening order lists the books left to right.
        var order = F("BookSortingOrder", string.Join(L("BookSortingSeparator"), "蓝皮账簿", "红皮日记", "黑皮诗集"));
        string[] help = [L("BookSortingNativeHelp"), L("BookSortingRepeatHelp"), L("BookSortingOverviewHelp"), L("BookSortingStopHelp")];
        // The first book is highlighted and nothing is carried.
        Assert.Equal([Said(false, [L("BookSortingIntroduction"), order, F("BookSortingPosition", 1, "蓝皮账簿"), L("BookSortingNotCarrying"), .. help])], host.SpokenSince(mark));
        // The overview reads every book's position, name and clue, then the highlighted book
        // again.
        Assert.Equal([Said(true, [F("BookSortingPosition", 1, "蓝皮账簿"), "封面写着甲", F("BookSortingPosition", 2, "红皮日记"), "书脊上有三道划痕",
            F("BookSortingPosition", 3, "黑皮诗集"), "封底写着丙", F("BookSortingPosition", 1, "蓝皮账簿"), L("BookSortingNotCarrying"), .. help])], Press(KeyCode.F6));
        // Neither the opening nor the overview plays a sound.
        Assert.Equal(played, StandIn.Audio.Played.Count);
        // The highlighted book's ink tone sounds on a move: the first book in the sorted order, lowest and far left.
        Assert.Equal([Said(true, F("BookSortingPosition", 2, "红皮日记"))], Press(KeyCode.RightArrow));
        // Single() also proves that the move played just one cue.
        Assert.Equal((-400f, -1f), StandIn.Audio.Played.Skip(played).Select(cue => (cue.Pitch, cue.Pan)).Single());
        // Confirm picks up the highlighted book.
        Assert.Equal([Said(true, F("BookSortingPosition", 2, "红皮日记"), F("BookSortingPickedUp", "红皮日记"))], Press(KeyCode.Return));
        // Carrying moves the book itself to position 3.
        Assert.Equal([Said(true, F("BookSortingPosition", 3, "红皮日记"), F("BookSortingCarrying", "红皮日记"))], Press(KeyCode.RightArrow));
        order = F("BookSortingOrder", string.Join(L("BookSortingSeparator"), "蓝皮账簿", "黑皮诗集", "红皮日记"));
        // The new order is 蓝皮账簿, 黑皮诗集, 红皮日记, and putting the book down solves the shelf.
        Assert.Equal([Said(true, F("BookSortingPosition", 3, "红皮日记"), L("BookSortingPutDown"), order, L("BookSortingSuccess"))], Press(KeyCode.Return));
        // The solved shelf plays the completion cue, centred and unpitched.
        Assert.Equal((0f, 0f), StandIn.Audio.Played.Skip(played + 1).Select(cue => (cue.Pitch, cue.Pan)).Single());
    }

    // ---- The exhibit book ----

    private sealed class Exhibit
    {
        internal required ILTypeInstance Model;
        internal required UIBook Book;
        internal required GameObject Diary;
        internal required DialogTextEffect Effect;
    }

    /// <summary>The exhibit book open at its first spread, its diary text closed.</summary>
    private static Exhibit BuildExhibit(PuzzleScreen screen)
    {
        // Spread index 0 has the cover on the left.
        var model = PuzzleScreen.Model("HotFix_Project.ExhibitBookModel", ("_curIndex", 0));
        var view = screen.View<BaseView>("HotFix_Project.ExhibitBook", model);
        var book = screen.Add<UIBook>("Book", view.transform);
        // Four page sprites with the game's names and sizes; the left and right pages start on ids
        // 0 and 1.
        book.bookSprites = new[] { ("shupi", 813, 1008), ("shupi1", 810, 1023), ("C1_Icon_ZhiQiPu_Left_1", 839, 1022), ("C1_Icon_ZhiQiPu_Right_1", 810, 1023) }
            .Select(page => PuzzleScreen.Sprite(page.Item1, page.Item2, page.Item3)).ToArray();
        Page Side(string name, int id)
        {
            var page = screen.Add<Page>(name, book.transform);
            (page.id, page.rect, page.img_Page) = (id, (RectTransform)page.transform, page.gameObject.AddComponent<Image>());
            page.img_Page.sprite = book.bookSprites[id];
            return page;
        }
        (book.leftPage, book.rightPage) = (Side("Left", 0), Side("Right", 1));
        (book.leftPageRt, book.rightPageRt) = (book.leftPage.rect, book.rightPage.rect);
        var diary = screen.Node("TextBase", view.transform);
        var body = screen.Text("Detail", string.Empty, diary.transform);
        var effect = screen.Add<DialogTextEffect>("Effect", diary.transform);
        effect.detailText = body;
        // The diary starts hidden; Write opens it.
        diary.SetActive(false);
        view.Bind("uiBook", book).Bind("dialogTextEffect", effect).Bind("detailText", body)
            .Bind("leftName", screen.Text("Name", "华生", diary.transform)).Bind("textBase", diary);
        // The exhibit book takes exclusive input.
        screen.Input(model, exclusive: true);
        return new Exhibit { Model = model, Book = book, Diary = diary, Effect = effect };
    }

    /// <summary>The diary opens and the game types a line into it.</summary>
    private static void Write(Exhibit exhibit, long play, string line)
    {
        exhibit.Diary.SetActive(true);
        // A new play id, then the typing effect's prepare and start calls, in the order the game
        // makes them.
        exhibit.Effect.playId = play;
        exhibit.Effect.ContentPrepare(line);
        exhibit.Effect.ShowTextAnim(null);
    }

    /// <summary>
    /// Description keys for the cover and the two knife pages; page id 1 has none.
    /// </summary>
    private static readonly (string, string)[] BookPages = [("BookCover", "蓝布封面，题着兵器谱"), ("BookBambooKnifeLeft", "一把竹刀的图样"), ("BookBambooKnifeRight", "竹刀长三尺")];

    [Fact]
    public void TheExhibitBookDescribesBothPagesPerSpreadAndReadsTheDiaryLine()
    {
        host.Describe(BookPages);
        // The check's exception filter keeps Harmony from patching it, so its cached result is set.
        using var pass = Checks.Cache(Host.Plugin!.Books!, "_artworkVerified", true);
        using var screen = new PuzzleScreen(Arrows);
        var exhibit = BuildExhibit(screen);
        var (model, book, sprites) = (exhibit.Model, exhibit.Book, exhibit.Book.bookSprites!);
        // The game starts turning the page on Right; the turn ends some frames later.
        screen.OnTap(input => { if (input == "Right") book.isAutoTurnningPage = true; });

        var mark = host.Mark();
        screen.Show();
        host.Frame();
        // Descriptions are spoken with a full stop added: 兵器谱 becomes 兵器谱。. The right page, id 1,
        // has no description and is read as BookPageNoText.
        Assert.Equal([Said(false, L("BookInstructions"), F("BookLeftPage", "蓝布封面，题着兵器谱。"), F("BookRightPage", L("BookPageNoText")))], host.SpokenSince(mark));
        // Nothing is spoken while the page is turning.
        Assert.Empty(Press(KeyCode.RightArrow));
        // These are the values the game holds when the turn ends: index 2, pages 2 and 3 with
        // their sprites, and turning off.
        model["_curIndex"] = new Il2CppSystem.BoxedValue(2);
        book.currentLeftId = 2;
        (book.leftPage.id, book.rightPage.id) = (2, 3);
        book.leftPage.img_Page!.sprite = sprites[2];
        book.rightPage.img_Page!.sprite = sprites[3];
        book.isAutoTurnningPage = false;
        string[] pages = [F("BookLeftPage", "一把竹刀的图样。"), F("BookRightPage", "竹刀长三尺。")];
        // The new spread interrupts with both of its pages.
        Assert.Equal([Said(true, pages)], Frame());

        Write(exhibit, 7, "今天又下雨了");
        // The diary line follows the pages as the name label's text, a colon and the line with a
        // full stop added.
        Assert.Equal([Said(false, [.. pages, "华生：今天又下雨了。"])], Frame());
        // R repeats the spread together with the diary line.
        Assert.Equal([Said(true, [.. pages, "华生：今天又下雨了。"])], Press(KeyCode.R));
    }

    // ---- Weapon comparison ----

    private sealed class Comparison
    {
        /// <summary>
        /// Answered to the game as the owner's CanOperate; the submit reaction clears it, which is
        /// read as busy.
        /// </summary>
        internal bool CanOperate = true;
        internal required ILTypeInstance Model;
        internal required RectTransform Unmatch;
        internal required (LittleGames.WeaponItem Slot, SelectedFrame Frame)[] Weapons;
        internal required Image SelectedMarks, Weapon;
    }

    private static Comparison BuildComparison(PuzzleScreen screen, string title, Dictionary<string, string> proofs)
    {
        var texts = new Dictionary<string, string> { ["hint_1"] = "找出与伤口吻合的凶器", ["fail_1"] = "不吻合", ["ok_1"] = "吻合" };
        // A key the table lacks is answered with null.
        screen.Method("HotFix_Project.UIUtil", "GetMultiLanguageStr", 2, args => texts.GetValueOrDefault(args[1]!.ToString()!));
        var names = PuzzleScreen.Model("HotFix_Project.LanguageManagerAbout.NewLanguageListManagerRuntime");
        // Weapon names come from the case language lookup, by the proof id in its third argument.
        screen.Method(names.Type.FullName, "GetCaseLocalLanguage", 5, args => proofs[args[2]!.ToString()!]);
        screen.Static("HotFix_Project.LanguageManagerAbout.NewLanguageListManagerRuntime", "ins", names);
        // The scene manager reports no scene change; both statics are reset when the screen is
        // disposed.
        screen.Static("HotFix_Project.SceneManager", "instance", PuzzleScreen.Model("HotFix_Project.SceneManager", ("IsChangeScene", false)));
        var owner = PuzzleScreen.Model("HotFix_Project.OperationGroupHandler");
        var model = PuzzleScreen.Model("HotFix_Project.MiniGames.MurderWeaponModel", ("setting", new LittleGames.LittleGame_MurderWeapon_Setting
            { hintLanguageID = "hint_1", matchSuccessID = "ok_1", matchFailID = "fail_1" }), ("curSelectWeaponIndex", string.Empty), ("m_ogbHandler", owner),
            ("rt_weapons", null), ("rt_mainImage", null), ("referenceMarks", null), ("curSelectMarks", null), ("murderWeaponImage", null),
            ("titleText", null), ("matchAnimRt", null), ("unMatchAnimRt", null));
        screen.Answer(model, "get_IsGamePadKeyboardMode", () => true);
        var view = screen.View<BaseView>("HotFix_Project.MiniGames.LittleGameMurderWeapon_Manager", model);
        var picture = screen.Add<Image>("Wound", view.transform);
        picture.sprite = PuzzleScreen.Sprite("compare_game_ui_xiangao", 1396, 906);
        var marks = screen.Add<Image>("Marks", view.transform);
        marks.sprite = PuzzleScreen.Sprite("compare_game_ui_leihen", 391, 127);
        var selectedMarks = screen.Add<Image>("SelectedMarks", view.transform);
        var weapon = screen.Add<Image>("Weapon", view.transform);
        weapon.gameObject.SetActive(false);
        var list = screen.Node("Weapons", view.transform);
        // One slot per proof, in dictionary order; only the first starts framed.
        var weapons = proofs.Keys.Select(proof =>
        {
            var slot = screen.Add<LittleGames.WeaponItem>(proof, list.transform);
            slot.curCaseIndex = "case_1";
            slot.curProofIndex = proof;
            slot.marks = PuzzleScreen.Sprite("marks_" + proof, 10, 10);
            slot.dragImage = PuzzleScreen.Sprite("drag_" + proof, 10, 10);
            slot.gameObject.AddComponent<Image>();
            var frame = screen.Add<SelectedFrame>("Frame", slot.transform);
            frame.gameObject.SetActive(proof == proofs.Keys.First());
            return (slot, frame);
        }).ToArray();
        // Each result panel has a canvas group and its text, and starts hidden.
        RectTransform Result(string name, string text)
        {
            var root = screen.Add<CanvasGroup>(name, view.transform);
            screen.Text("Text", text, root.transform);
            root.gameObject.SetActive(false);
            return (RectTransform)root.transform;
        }
        var unmatch = Result("UnMatch", "不吻合");
        // The model's view fields are set once the views exist, all before Show.
        foreach (var (field, value) in new (string, Il2CppSystem.Object)[] { ("rt_weapons", list.transform), ("rt_mainImage", picture.transform),
            ("referenceMarks", marks), ("curSelectMarks", selectedMarks), ("murderWeaponImage", weapon),
            ("titleText", screen.Text("Title", title, view.transform)), ("matchAnimRt", Result("Match", "吻合")), ("unMatchAnimRt", unmatch) })
            model[field] = value;
        screen.Input(model);
        var comparison = new Comparison { Model = model, Unmatch = unmatch, Weapons = weapons, SelectedMarks = selectedMarks, Weapon = weapon };
        // CanOperate is read through the comparison object, so the test can change it between
        // frames.
        screen.Answer(owner, "get_CanOperate", () => comparison.CanOperate);
        return comparison;
    }

    [Fact]
    public void WeaponComparisonDescribesTheWoundAndReadsTheSelectedWeaponTheComparedProofAndTheResult()
    {
        host.Describe(("WeaponComparisonWound", "伤口细长，边缘整齐"));
        using var pass = Checks.Cache(Host.Plugin!.WeaponComparison!, "_artVerified", true);
        using var screen = new PuzzleScreen([.. Arrows, ("Submit_Item", KeyCode.E)]);
        // The title is the same as the hint text; with "..." as the title the page waits, as the
        // missing-text test shows.
        var game = BuildComparison(screen, "找出与伤口吻合的凶器", new() { ["p1"] = "匕首", ["p2"] = "擀面杖" });
        // The game moves the frame on Down; submitting compares the framed weapon with the wound.
        var at = 0;
        screen.OnTap(input =>
        {
            if (input == "Down") { game.Weapons[at].Frame.gameObject.SetActive(false); at = 1; game.Weapons[at].Frame.gameObject.SetActive(true); }
            if (input != "Submit_Item") return;
            game.Model["curSelectWeaponIndex"] = (Il2CppSystem.String)game.Weapons[at].Slot.curProofIndex;
            game.SelectedMarks.sprite = game.Weapons[at].Slot.marks;
            game.Weapon.sprite = game.Weapons[at].Slot.dragImage;
            game.CanOperate = false;
            game.Weapon.gameObject.SetActive(true);
        });

        var mark = host.Mark();
        screen.Show();
        host.Frame();
        // The opening reads the title, the wound's description, the framed weapon and the help.
        Assert.Equal([Said(false, "找出与伤口吻合的凶器", "伤口细长，边缘整齐", F("WeaponComparisonSelection", "匕首"), L("WeaponComparisonHelp"))], host.SpokenSince(mark));
        // Down frames the second weapon, read by name alone, interrupting.
        Assert.Equal([Said(true, "擀面杖")], Press(KeyCode.DownArrow));
        // Submitting clears CanOperate, so the compared weapon is read as busy.
        Assert.Equal([Said(false, F("WeaponComparisonBusy", "擀面杖"))], Press(KeyCode.E));
        game.Unmatch.gameObject.SetActive(true);
        game.CanOperate = true;
        game.Unmatch.GetComponent<CanvasGroup>()!.alpha = 1f;
        // The unmatch panel showing at full alpha, with operation allowed again, gives the weapon
        // and the result.
        Assert.Equal([Said(false, "擀面杖，不吻合")], Frame());
    }

    // ---- The rules the jobs rest on ----

    [Fact]
    public void ARefusedAssetCheckIsHeardAsTheFallbackAndNothingIsDescribed()
    {
        // Descriptions are written for every picture, yet none is read, since this test neither
        // passes nor caches any check.
        host.Describe([.. BookNames, .. BookPages, ("WeaponComparisonWound", "伤口细长，边缘整齐"), ("RedBookPicture", "一本摊开的红色书。"), ("ReagentRecipeText", "朱砂五钱，蒸馏水一杯。")]);
        // No screen below may play a sound.
        var played = StandIn.Audio.Played.Count;
        // The fuse box is unavailable on opening, repeat and overview; a move says nothing and sounds no link cue.
        using (var screen = new PuzzleScreen(Arrows))
        {
            var box = BuildFuseBox(screen);
            box.Link(0, 1);
            box.Focus(0);
            screen.OnTap(input => { if (input == "Right") box.Focus(1); });
            var mark = host.Mark();
            screen.Show();
            host.Frame();
            Assert.Equal([Said(false, L("FuseUnavailable"))], host.SpokenSince(mark));
            // A move says nothing and sounds no link cue.
            Assert.Empty(Press(KeyCode.RightArrow));
            Assert.Equal([Said(true, L("FuseUnavailable"))], Press(KeyCode.R));
            // F6 gives the same fallback line as R.
            Assert.Equal([Said(true, L("FuseUnavailable"))], Press(KeyCode.F6));
        }
        // Book sorting says its ink tones are unavailable, every book is unknown, and a move sounds no tone.
        using (var screen = new PuzzleScreen(Arrows))
        {
            BuildShelf(screen, Books);
            var mark = host.Mark();
            screen.Show();
            host.Frame();
            var unknown = L("BookSortingUnknownBook");
            // The ink tones are said to be unavailable and every book is named unknown.
            Assert.Equal([Said(false, L("BookSortingIntroduction"), L("BookSortingInkUnavailable"), F("BookSortingOrder", string.Join(L("BookSortingSeparator"), unknown, unknown, unknown)),
                F("BookSortingPosition", 1, unknown), L("BookSortingNotCarrying"),
                L("BookSortingNativeHelp"), L("BookSortingRepeatHelp"), L("BookSortingOverviewHelp"), L("BookSortingStopHelp"))], host.SpokenSince(mark));
            Assert.Equal([Said(true, F("BookSortingPosition", 2, unknown))], Press(KeyCode.RightArrow));
        }
        // Neither the fuse box nor the shelf played a sound.
        Assert.Equal(played, StandIn.Audio.Played.Count);
        // The exhibit book's pages and the weapon comparison's wound are unavailable pictures.
        using (var screen = new PuzzleScreen(Arrows))
        {
            BuildExhibit(screen);
            var mark = host.Mark();
            screen.Show();
            host.Frame();
            // Both page pictures are unavailable, even though the cover has a description.
            Assert.Equal([Said(false, L("BookInstructions"), F("BookLeftPage", L("BookImageUnavailable")), F("BookRightPage", L("BookImageUnavailable")))], host.SpokenSince(mark));
        }
        using (var screen = new PuzzleScreen())
        {
            BuildComparison(screen, "找出与伤口吻合的凶器", new() { ["p1"] = "匕首" });
            var mark = host.Mark();
            screen.Show();
            host.Frame();
            // Only the wound line falls back; the title, selection and help are read as usual.
            Assert.Equal([Said(false, "找出与伤口吻合的凶器", L("WeaponComparisonMissingPicture"), F("WeaponComparisonSelection", "匕首"), L("WeaponComparisonHelp"))], host.SpokenSince(mark));
        }
        // The red book's check guards the whole page: opening, the brackets and the overview fall back.
        using (var screen = new PuzzleScreen())
        {
            BuildRedBook(screen);
            var mark = host.Mark();
            screen.Show();
            host.Frame();
            Assert.Equal([Said(false, L("RedBookUnavailable"))], host.SpokenSince(mark));
            Assert.Equal([Said(true, L("RedBookUnavailable"))], Press(KeyCode.RightBracket));
            // The brackets and the overview give the same fallback line as the opening.
            Assert.Equal([Said(true, L("RedBookUnavailable"))], Press(KeyCode.F6));
        }
        // The reagent page's check guards the recipe picture alone: the opened recipe falls back.
        using (var screen = new PuzzleScreen([("PeiYao_OpenRecipe", KeyCode.Q)]))
        {
            var lab = BuildLab(screen);
            screen.OnTap(input => { if (input == "PeiYao_OpenRecipe") lab.Recipe["<IsShow>k__BackingField"] = new Il2CppSystem.BoxedValue(true); });
            screen.Show();
            host.Frame();
            // Only the recipe falls back; the page itself stays readable.
            Assert.Equal([Said(true, L("ReagentRecipeOpened"), L("ReagentRecipeUnavailable"))], Press(KeyCode.Q));
        }
    }

    /// <summary>
    /// The brain map's opening up to its help, so the tests below can compare the help lines alone.
    /// </summary>
    private static readonly string[] BoardOpening = [L("DeductiveIntroduction"), "嫌疑人的动机", L("DeductiveUnlocked"), "他需要钱", L("DeductiveCanThink"),
        "推理", "查看现场", L("DeductiveButtonDisabled"), L("DeductiveCanClose"), F("DeductiveScale", "50")];

    [Fact]
    public void ShortcutKeysTheGameBindsStayWithTheGameAndLeaveTheHelp()
    {
        // The brain map checks F6 against every game key: bound, the repeat line is left out of the help and F6 does nothing.
        using (var screen = new PuzzleScreen([.. Arrows, ("Mystery", KeyCode.F6)]))
        {
            BuildBoard(screen);
            var mark = host.Mark();
            screen.Show();
            host.Frame();
            // With F6 bound to a game operation, the help leaves out the repeat line.
            Assert.Equal(Said(false, [.. BoardOpening, L("DeductiveNativeHelp"), L("DeductiveStopHelp")]), host.SpokenSince(mark).Last());
            Assert.Empty(Press(KeyCode.F6));
        }
        // Trick deduction checks R against its own inputs only: a key of another game input still repeats, one of its own stays with the game.
        using (var screen = new PuzzleScreen([("Jump", KeyCode.R)]))
        {
            BuildTrick(screen);
            screen.Show();
            host.Frame();
            // With no check passed, the trick page is unavailable, and R still repeats that.
            Assert.Equal([Said(true, L("TrickUnavailable"))], Press(KeyCode.R));
            screen.Bind("Confirm", KeyCode.R);
            // Once R is also bound to Confirm, one of the trick page's own inputs, the add-on
            // leaves R to the game.
            Assert.Empty(Press(KeyCode.R));
        }
    }

    [Fact]
    public void MissingSelectionsNamesAndTitlesAreReadAsMissing()
    {
        // No node is framed yet on the brain map.
        using (var screen = new PuzzleScreen(Arrows))
        {
            // Hiding the first frame leaves no node framed, read as DeductiveNoSelection.
            BuildBoard(screen).Frames[0].gameObject.SetActive(false);
            var mark = host.Mark();
            screen.Show();
            host.Frame();
            Assert.Equal(Said(false, L("DeductiveIntroduction"), L("DeductiveNoSelection"), "推理", "查看现场", L("DeductiveButtonDisabled"), L("DeductiveCanClose"), F("DeductiveScale", "50"),
                L("DeductiveNativeHelp"), L("DeductiveRepeatHelp"), L("DeductiveStopHelp")), host.SpokenSince(mark).Last());
        }
        // A reagent without a name.
        using (var screen = new PuzzleScreen())
        {
            BuildLab(screen, drugName: string.Empty);
            screen.Show();
            host.Frame();
            // The empty drug name is read as ReagentNameUnavailable.
            Assert.Equal([Said(true, F("ReagentDrugBottle", L("ReagentNameUnavailable")))], Press(KeyCode.RightBracket));
        }
        // A comparison whose title is not yet the hint waits, and says so on repeat; a weapon the game cannot name ("...") is read as unnamed.
        using (var screen = new PuzzleScreen())
        {
            BuildComparison(screen, "...", new() { ["p1"] = "..." });
            var mark = host.Mark();
            screen.Show();
            host.Frame();
            // The title "..." is not the hint, so the opening says nothing.
            Assert.Empty(host.SpokenSince(mark));
            Assert.Equal([Said(true, L("WeaponComparisonMissingText"))], Press(KeyCode.R));
            // Once the title shows the hint, the next frame speaks the opening. The wound falls
            // back because no check is set here, and "..." is read as a missing name.
            screen.Root.GetComponentsInChildren<TMP_Text>(true).Single(t => t.name == "Title").text = "找出与伤口吻合的凶器";
            Assert.Equal([Said(false, "找出与伤口吻合的凶器", L("WeaponComparisonMissingPicture"),
                F("WeaponComparisonSelection", L("WeaponComparisonMissingName")), L("WeaponComparisonHelp"))], Frame());
        }
    }

    [Fact]
    public void AnInvalidGameValueSwitchesTheMiniGameOffUntilTheNextStart()
    {
        // The finally restarts the add-on because a switched-off mini-game stays off until the
        // next start, so later tests find it on again.
        try
        {
            // The balance reports a mass state outside 1 to 3.
            using (var screen = new PuzzleScreen(Arrows))
            {
                // A mass state of 0 is outside 1 to 3.
                BuildLab(screen, massType: 0);
                var log = host.LogMark();
                var mark = host.Mark();
                screen.Show();
                host.Frame();
                Assert.Equal([Said(false, L("ReagentFailed"))], host.SpokenSince(mark));
                Assert.Contains(host.LogSince(log), line => line.Contains("REAGENT_DISABLED_AFTER_ERROR"));
                // Once switched off, the page says nothing on a move.
                Assert.Empty(Press(KeyCode.LeftArrow));
            }
            // The rubbing page has no rubbing area.
            using (var screen = new PuzzleScreen(Arrows))
            {
                // The model lacks most of the page's fields, and its rubbing area stays null.
                var model = PuzzleScreen.Model("HotFix_Project.LittleGameXianYingModel", ("m_fogRT", null), ("m_cursor", null), ("showRawImage", null));
                screen.View<BaseView>("HotFix_Project.LittleGameXianYing_Manager", model);
                screen.Input(model);
                var mark = host.Mark();
                screen.Show();
                host.Frame();
                Assert.Equal([Said(false, L("RubbingFailed"))], host.SpokenSince(mark));
                Assert.Empty(Press(KeyCode.LeftArrow));
            }
        }
        finally { host.Restart(); }
    }

    [Fact]
    public void StopSilencesAMiniGameUntilTheNextInput()
    {
        // The brain map drops what changes behind a stop, and speaks again on the next move.
        using (var screen = new PuzzleScreen(Arrows))
        {
            var board = BuildBoard(screen);
            screen.Show();
            host.Frame();
            // Left Control stops speech; every line spoken in the press is a silence.
            var stopped = Press(KeyCode.LeftControl);
            Assert.NotEmpty(stopped);
            Assert.All(stopped, line => Assert.Equal("SILENCE", line));
            board.Cannot.SetActive(true);
            // A change made behind the stop is not spoken on its own.
            Assert.Empty(Frame());
            // The next move speaks the new node with the panel's text, so the change made while
            // stopped is heard then.
            Assert.Equal([Said(true, "密室的手法", L("DeductiveUnlocked"), "绳子", L("DeductiveCannotThink"), "需要更多线索")], Press(KeyCode.DownArrow));
        }
        // The exhibit book keeps a stopped spread silent, even as its diary writes, until R asks for it again.
        using (var screen = new PuzzleScreen(Arrows))
        {
            var exhibit = BuildExhibit(screen);
            screen.Show();
            host.Frame();
            Assert.Contains("SILENCE", Press(KeyCode.LeftControl));
            // The diary starts writing while the spread is stopped.
            Write(exhibit, 8, "门是锁着的");
            Assert.Empty(Frame());
            // R brings back the spread and the diary line written during the stop.
            Assert.Equal([Said(true, F("BookLeftPage", L("BookImageUnavailable")), F("BookRightPage", L("BookImageUnavailable")), "华生：门是锁着的。")],
                Press(KeyCode.R));
        }
    }
}
