/*
 * Builds fake story, dialogue, notice and media pages under one inactive root, then checks what
 * the mod speaks and logs as the game would show them. StoryStage declares the game's script types
 * and fields, fills models, and binds them to views the way the game's prefabs do. It also parks
 * the game's input manager and scene manager in a quiet state. Each test builds its page, calls
 * Show, and steps frames through Frame or presses keys through Press, comparing the lines spoken
 * since a mark. Statics, settings and the selection outlive a test unless Dispose, a finally block
 * or a restart puts them back, so that order matters.
 */
using BelbeMex.Localization;
using BelbeMex.ModInterface;
using ILRuntime.CLR.TypeSystem;
using ILRuntime.Runtime.Intepreter;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Il2CppObject = Il2CppSystem.Object;
using VideoEvent = RenderHeads.Media.AVProVideo.MediaPlayerEvent.EventType;

namespace BelbeMex.Tests;

/// <summary>
/// Builds the story, dialogue, notice and media screens under one root the way the game lays them
/// out (script names, editor bindings, model fields), with the game's input manager free and its
/// scene not changing, and takes them down again: the root is destroyed, every static value set
/// here is cleared and the selection is put back.
/// </summary>
internal sealed class StoryStage : IDisposable
{
    /// <summary>
    /// Every static field set through Static, in the order it was set; Dispose sets each back to
    /// null, so a field set twice is simply cleared twice.
    /// </summary>
    private readonly List<(ILType Type, string Field)> _statics = new();
    /// <summary>
    /// A field initializer, so it captures the selection before the constructor or any test selects
    /// a stage button; Dispose puts this object back as the selection.
    /// </summary>
    private readonly GameObject? _selected = EventSystem.current!.currentSelectedGameObject;
    /// <summary>
    /// Parent of every node built without an explicit parent, so destroying it in Dispose removes
    /// the whole stage at once.
    /// </summary>
    internal readonly GameObject Root = new("StoryTest");
    /// <summary>
    /// The input manager's model; the debate and testimony pages append their own models to its
    /// non-exclusive listener list.
    /// </summary>
    internal readonly ILTypeInstance Input;

    /// <summary>
    /// The scene name is what a dialogue capture reports as its Scene, as the diagnostics test
    /// shows with "Chapter_1".
    /// </summary>
    internal StoryStage(string scene = "StoryScene")
    {
        // Kept inactive while pages are assembled, so nothing on it appears until Show; several
        // tests read their page on the frame that Show triggers.
        Root.SetActive(false);
        StandIn.Scenes.Place(Root, scene);
        // The script's IsVisible takes one argument and is answered with boxed true for any
        // argument, so every listener counts as visible.
        var input = Type("HotFix_Project.UserInput.UserInputManager", "exclusiveListenerGroupStack", "nonexclusiveListenerList",
            "privilegeListenerList", "<CanDispatchNonExclusive>k__BackingField").Method("IsVisible", 1, (_, _) => Box(true));
        // Empty listener lists, with non-exclusive dispatch allowed, leave input free for the
        // pages a test adds.
        Input = Model(input, ("exclusiveListenerGroupStack", List()), ("nonexclusiveListenerList", List()), ("privilegeListenerList", List()),
            ("<CanDispatchNonExclusive>k__BackingField", Box(true)));
        // Registered through Static, so Dispose clears the singleton again.
        Static(input, "_instance", Input);
        var scenes = Type("HotFix_Project.SceneManager", "IsChangeScene");
        // IsChangeScene false keeps the game from appearing to be mid-scene-change while a test
        // runs.
        Static(scenes, "instance", Model(scenes, ("IsChangeScene", Box(false))));
        // No loading view is registered; recording the field still has Dispose null it after any
        // test that sets it.
        Static(Type("HotFix_Project.SceneLoadingScreenManager"), "LoadingView", null);
    }

    /// <summary>
    /// Wraps a value type so it can sit in a model field, e.g. Box(2) for a debate status or
    /// Box(10f) for a timer target.
    /// </summary>
    internal static Il2CppObject Box<T>(T value) where T : struct => new Il2CppSystem.BoxedValue(value);
    /// <summary>
    /// With no arguments it gives an empty list, which pages later fill through Add.
    /// </summary>
    internal static Il2CppSystem.Collections.Generic.List<Il2CppObject> List(params Il2CppObject[] items) => new(items);
    /// <summary>
    /// The list comes in as a plain object, so a model field such as model["optionButtons"] can be
    /// passed straight in; it must really hold an Il2Cpp list of objects, or the cast throws.
    /// </summary>
    internal static void Add(Il2CppObject? list, params Il2CppObject[] items)
    {
        foreach (var item in items) ((Il2CppSystem.Collections.Generic.List<Il2CppObject>)list!).Add(item);
    }

    /// <summary>
    /// Declares a script type by name with the listed instance fields; Model can only set fields
    /// named here.
    /// </summary>
    internal static ILType Type(string name, params string[] fields) => MainEnter.Instance.appdomain.Declare(name).Fields(fields);
    /// <summary>
    /// Same as Type, but the declared script type derives from baseType, so the dialogue pages get
    /// the fields of the dialogue base.
    /// </summary>
    internal static ILType Derived(string name, string baseType, params string[] fields) => MainEnter.Instance.appdomain.Declare(name, baseType).Fields(fields);
    /// <summary>The dialogue base script that the dialogue, debate and testimony pages derive from.</summary>
    internal static ILType DialogBase => Type("HotFix_Project.UIDialogBase", "textEffect", "basicDialogInfo", "optionButtons", "<CurState>k__BackingField");

    /// <summary>
    /// Fields are set in the order given, so a field named twice keeps its last value; fields left
    /// out keep whatever Instantiate gives.
    /// </summary>
    internal static ILTypeInstance Model(ILType type, params (string Field, Il2CppObject? Value)[] values)
    {
        var model = type.Instantiate();
        foreach (var (field, value) in values) model[field] = value;
        return model;
    }

    /// <summary>The game's script marks an option of a dialogue or timeline by its index: it selects that button.</summary>
    internal static void MarksButtons(ILType type) => type.Method("MarkButton", 1, (self, args) =>
    {
        ((Button)((Il2CppSystem.Collections.Generic.List<Il2CppObject>)((ILTypeInstance)self!)["optionButtons"]!)[args[0]!.Unbox<int>()]).Select();
        // The handler has selected the button at index args[0] of the instance's optionButtons
        // list, e.g. index 1 selects the second button; the script method returns nothing, hence
        // null.
        return null;
    });

    /// <summary>Sets a static script field for this test; it is cleared again on Dispose.</summary>
    internal void Static(ILType type, string field, Il2CppObject? value)
    {
        // The field is recorded after it is set, and recorded even when the value is null, so
        // Dispose resets it either way.
        type.Static(field, value);
        _statics.Add((type, field));
    }

    internal GameObject Node(string name, GameObject? parent = null)
    {
        // With no parent given, the node goes under Root and so stays hidden until Show.
        var node = new GameObject(name);
        node.transform.SetParent((parent ?? Root).transform);
        return node;
    }

    /// <summary>
    /// A fresh node per component, so each bound part of a page has its own GameObject and name.
    /// </summary>
    internal T Add<T>(string name, GameObject? parent = null) where T : Component => Node(name, parent).AddComponent<T>();

    /// <summary>
    /// A text as the page's prefab holds it: written before it joins the page (so no page is asked
    /// about it half-built), with the canvas renderer every UI graphic carries.
    /// </summary>
    internal T Text<T>(string name, string text, GameObject? parent = null) where T : Graphic
    {
        var node = new GameObject(name);
        var label = node.AddComponent<T>();
        // The value is discarded; the read is kept only for its side effect of giving the graphic
        // its canvas renderer.
        _ = label.canvasRenderer;
        // T must be a TextMeshPro text or a legacy Text; any other Graphic fails the cast.
        if (label is TMP_Text mesh) mesh.text = text; else ((Text)(Graphic)label).text = text;
        // Parenting comes last, so the text is already written when it joins the page.
        node.transform.SetParent((parent ?? Root).transform);
        return label;
    }

    /// <summary>
    /// Pages default to TextMeshPro text; only the tutorial test asks for a legacy Text.
    /// </summary>
    internal TMP_Text Text(string name, string text, GameObject? parent = null) => Text<TextMeshProUGUI>(name, text, parent);

    /// <summary>A scripted page: the view on its own object with its model (which points back at it where it has the field).</summary>
    internal BaseView View(string script, Il2CppObject? model, GameObject? parent = null)
    {
        var view = Add<BaseView>(script, parent);
        // The script name is the type name with the "HotFix_Project." prefix, the same prefix Page
        // adds when it declares the model type.
        view.HotFixScriptName = "HotFix_Project." + script;
        view.viewModel = model;
        // The back-pointer is written only when the model's type declares an instance field named
        // baseView; null models and models of other kinds get no back-pointer.
        if (model is ILTypeInstance instance && instance.Type.ReflectionType.GetField("baseView", Il2CppSystem.Reflection.BindingFlags.Instance) is not null)
            instance["baseView"] = view;
        return view;
    }

    /// <summary>A page whose model is a script object of the page's own type with the given fields.</summary>
    internal BaseView Page(string script, GameObject? parent = null, params string[] fields) =>
        View(script, Model(Type("HotFix_Project." + script, fields)), parent);

    /// <summary>A name label or speech bubble: the auto-sized background text with its text mesh.</summary>
    internal UiAutoBgText Label(string name, GameObject parent)
    {
        var label = Add<UiAutoBgText>(name, parent);
        // The label starts empty; SetTextMesh later writes the speaker or bubble line into this
        // text.
        label.textMesh = Text("Text", string.Empty, label.gameObject);
        return label;
    }

    internal Button Button(string name, string label, GameObject parent)
    {
        var button = Add<Button>(name, parent);
        // The label is a child text; the manual timeline test adds a button without one to reach
        // the unlabelled case.
        Text("Label", label, button.gameObject);
        return button;
    }

    /// <summary>
    /// Activating the root is the moment every page under it appears to the mod.
    /// </summary>
    internal void Show() => Root.SetActive(true);

    public void Dispose()
    {
        // Destroying the root takes down every page a test built, including nodes added after
        // Show.
        UnityEngine.Object.Destroy(Root);
        // Clears in the order set; this also undoes statics set by the nested page builders, which
        // go through the same Static.
        foreach (var (type, field) in _statics) type.Static(field, null);
        // Restores the selection captured when the stage was made, so a button selected here does
        // not leak into the next test.
        EventSystem.current!.SetSelectedGameObject(_selected, null);
    }

    /// <summary>A dialogue page (UIDialogLabel_View): its speaker label, text effect, hidden option base and model.</summary>
    internal sealed class Dialogue
    {
        /// <summary>
        /// The speaker label, bound under nameBinding.
        /// </summary>
        internal readonly UiAutoBgText Name;
        internal readonly DialogTextEffect Effect;
        /// <summary>
        /// Model is the page's script object, Info its BasicDialogInfo and Item the current
        /// DialogItem; tests write VoiceParam, tag and curIndex through Item and Info.
        /// </summary>
        internal readonly ILTypeInstance Model, Info, Item;
        /// <summary>
        /// The option base, hidden at first; the choice test shows it to open a choice list.
        /// </summary>
        internal readonly GameObject Options;

        internal Dialogue(StoryStage stage, string nameBinding = "leftNameText")
        {
            // Options count as not showing until a test sets this static to true along with
            // showing the option base.
            stage.Static(DialogBase, "OptionShowing", Box(false));
            Item = StoryStage.Model(Type("HotFix_Project.DialogItem", "VoiceParam", "tag"));
            // The current line is Item at index 0; the capture test raises the index to 3 and
            // expects it read as 4.
            Info = StoryStage.Model(Type("HotFix_Project.BasicDialogInfo", "curItem", "curIndex"), ("curItem", Item), ("curIndex", Box(0)));
            // optionButtons starts empty, so MarksButtons has nothing to select until the choice
            // test adds its buttons.
            Model = StoryStage.Model(Derived("HotFix_Project.UIDialogLabel_View", "HotFix_Project.UIDialogBase"), ("basicDialogInfo", Info), ("optionButtons", List()));
            var view = stage.View("UIDialogLabel_View", Model);
            Name = stage.Label("Name", view.gameObject);
            Effect = stage.Add<DialogTextEffect>("Content", view.gameObject);
            Effect.detailText = stage.Text("Detail", string.Empty, Effect.gameObject);
            // The model points at the same text effect the view holds, so the script side and the
            // scene side see one effect.
            Model["textEffect"] = Effect;
            Options = stage.Node("Options", view.gameObject);
            Options.SetActive(false);
            // The name label is bound as "leftNameText" by default; the failure test binds it as
            // "rightNameText" instead, and the mod then logs the leftNameText binding as missing.
            view.Bind(nameBinding, Name).Bind("optionsBase", Options);
        }

        /// <summary>The game shows a line: the speaker's name, then the text effect prepares and plays it.</summary>
        internal void Say(string speaker, string line)
        {
            // The name is set before the text is prepared, so the speaker is already known when
            // the line plays.
            Name.SetTextMesh(speaker);
            Effect.ContentPrepare(line);
            // Playing the prepared text is what makes the line current; the missing-speaker test
            // prepares a line without this call and G then reports no story text.
            Effect.ShowTextAnim(null);
        }
    }

    /// <summary>The timed debate page (UIDialogDebate_View): two options under the option base, a running timer, status 2 (choosing).</summary>
    internal sealed class Debate
    {
        internal readonly ILTypeInstance Model;
        internal readonly CanvasGroup Main;
        /// <summary>
        /// The two option buttons, also stored in the model's optionButtons in this order.
        /// </summary>
        internal readonly Button First, Second;

        internal Debate(StoryStage stage)
        {
            var info = StoryStage.Model(Type("HotFix_Project.BasicDialogInfo", "<Data>k__BackingField"),
                ("<Data>k__BackingField", StoryStage.Model(Type("HotFix_Project.DialogData"))));
            // One object serves both as the timer unit's callback and as the page's
            // TimeOutCallBack, which ties that timer to this debate.
            var timeOut = new Il2CppObject();
            // A running 10 s timer with 2.5 s passed leaves 7.5 s, which the F6 repeat reads as
            // "剩余 8 秒".
            var unit = StoryStage.Model(Type("HotFix_Project.FixedTimer", "timerOn", "callBackAction", "targetTime", "timePassed"),
                ("timerOn", Box(true)), ("callBackAction", timeOut), ("targetTime", Box(10f)), ("timePassed", Box(2.5f)));
            var timer = StoryStage.Model(Type("HotFix_Project.TimerManager", "timerOn", "fixedTimers"), ("timerOn", Box(true)), ("fixedTimers", List(unit)));
            // Evaluated only to declare the dialogue base script and its fields before Derived
            // names it as the base type.
            _ = DialogBase;
            // Status 2 is choosing; the feedback test sets 3 and then 4 for the positive and
            // negative verdicts. currentOptionButtonSort 0 points at First.
            Model = StoryStage.Model(Derived("HotFix_Project.UIDialogDebate_View", "HotFix_Project.UIDialogBase", "debateStatus", "currentOptionButtonSort", "timer", "TimeOutCallBack"),
                ("basicDialogInfo", info), ("debateStatus", Box(2)), ("currentOptionButtonSort", Box(0)), ("timer", timer), ("TimeOutCallBack", timeOut));
            var view = stage.View("UIDialogDebate_View", Model);
            Main = stage.Add<CanvasGroup>("Main", view.gameObject);
            var options = stage.Node("Options", Main.gameObject);
            options.AddComponent<CanvasGroup>();
            First = stage.Button("Refute", "驳斥证词", options);
            Second = stage.Button("Doubt", "质疑动机", options);
            Model["optionButtons"] = List(First, Second);
            // The options node is the option base inside the main group, whose interactable flag
            // the feedback test turns off.
            view.Bind("mainContentGroup", Main).Bind("optionButtonBase", options).Bind("nameTag", stage.Label("Name", view.gameObject));
            // The debate takes input as a non-exclusive listener of the game's input manager.
            StoryStage.Add(stage.Input["nonexclusiveListenerList"], Model);
        }
    }

    /// <summary>The testimony page (UIDialogTestimony_View): a speaker, a text effect, three position dots and the testify button.</summary>
    internal sealed class Testimony
    {
        /// <summary>
        /// The speaker label, effect and testify button that the testimony test drives directly.
        /// </summary>
        internal readonly UiAutoBgText Name;
        internal readonly DialogTextEffect Effect;
        internal readonly TipButton Button;

        internal Testimony(StoryStage stage)
        {
            // The dialogue base's static IsShowing flag is set to true for the testimony; Static
            // has Dispose clear it.
            stage.Static(DialogBase, "<IsShowing>k__BackingField", Box(true));
            var info = StoryStage.Model(Type("HotFix_Project.BasicDialogInfo", "curItem", "curIndex"),
                ("curItem", StoryStage.Model(Type("HotFix_Project.DialogItem", "VoiceParam", "tag"))), ("curIndex", Box(0)));
            // indexToggles holds the position dots that the F6 repeat counts.
            var model = StoryStage.Model(Derived("HotFix_Project.UIDialogTestimony_View", "HotFix_Project.UIDialogBase", "indexToggles"), ("basicDialogInfo", info));
            var view = stage.View("UIDialogTestimony_View", model);
            var main = stage.Add<CanvasGroup>("Main", view.gameObject);
            var textBase = stage.Node("TextBase", main.gameObject);
            Name = stage.Label("Name", textBase);
            Effect = stage.Add<DialogTextEffect>("Effect", textBase);
            Effect.detailText = stage.Text("Detail", string.Empty, Effect.gameObject);
            model["textEffect"] = Effect;
            // The button's label, its icon and its selection frame.
            Button = stage.Add<TipButton>("Testify", main.gameObject);
            stage.Text("Label", "举证", Button.gameObject);
            stage.Node("Icon", Button.gameObject);
            stage.Node("Frame", Button.gameObject);
            var dots = stage.Add<ToggleGroup>("Dots", main.gameObject);
            var toggles = Enumerable.Range(0, 3).Select(i => stage.Add<Toggle>("Dot" + i, dots.gameObject)).ToArray();
            toggles[0].isOn = true;
            model["indexToggles"] = List(toggles);
            // The bindings mirror the prefab: effect, detail, name, main group, text base, button
            // and the dot group.
            view.Bind("textEffect", Effect).Bind("detailText", Effect.detailText).Bind("nameText", Name).Bind("mainContentGroup", main)
                .Bind("textBase", textBase).Bind("testifyButton", Button).Bind("indexDotGoup", dots);
            // Like the debate, the testimony registers as a non-exclusive listener of the input
            // manager.
            StoryStage.Add(stage.Input["nonexclusiveListenerList"], model);
        }
    }
}

/// <summary>The story, dialogue, notice and media jobs, run from the start on the stand-in game.</summary>
[Collection("host")]
public class StoryTests(Host host)
{
    /// <summary>
    /// Only what is spoken after the mark counts, so speech from earlier frames never leaks into a
    /// press's result.
    /// </summary>
    private string[] Press(params KeyCode[] keys)
    {
        var mark = host.Mark();
        host.Press(keys);
        return host.SpokenSince(mark);
    }

    /// <summary>Does what the game does, steps the given frames and gives what was spoken.</summary>
    private string[] Frame(Action act, int frames = 1)
    {
        // The action runs before any frame steps, and everything spoken during those frames is
        // returned together.
        var mark = host.Mark();
        act();
        for (var i = 0; i < frames; i++) host.Frame();
        return host.SpokenSince(mark);
    }

    private static int ChoiceCue
    {
        get
        {
            // The choice cue's length in bytes from the mod's embedded sound; tests spot the cue
            // by a played clip whose data length equals it.
            using var cue = typeof(Plugin).Assembly.GetManifestResourceStream("BelbeMex.Choice.wav")!;
            return (int)cue.Length;
        }
    }

    /// <summary>A chapter title picture: its sprite covering its whole texture of the same name.</summary>
    private static Image TitlePicture(StoryStage stage, GameObject parent, string name, int width, int height)
    {
        var image = stage.Add<Image>(name, parent);
        // The sprite covers the whole texture, and sprite and texture share the picture's name, as
        // the chapter titles do in the game.
        image.sprite = new Sprite { name = name, texture = new Texture2D { name = name, width = width, height = height }, rect = new Rect(0, 0, width, height) };
        return image;
    }

    /// <summary>The 44AFuChiBaoZi timeline: its director under its root, and its first bubble picture (0.75 s to 2.5 s).</summary>
    private static UnityEngine.Playables.PlayableDirector BubbleTimeline(StoryStage stage)
    {
        // The root carries the timeline's name, and the asset is named the same.
        var root = stage.Node("44AFuChiBaoZi");
        var director = stage.Add<UnityEngine.Playables.PlayableDirector>("Director", root);
        var asset = ScriptableObject.CreateInstance<UnityEngine.Playables.PlayableAsset>();
        asset.name = "44AFuChiBaoZi";
        director.playableAsset = asset;
        // The bubble sits at 44AFuChiBaoZi/GameObject/01/DHK-31.1 under the stage root.
        var bubble = stage.Add<SpriteRenderer>("DHK-31.1", stage.Node("01", stage.Node("GameObject", root)));
        bubble.sprite = new Sprite { name = "DHK-31.1", texture = new Texture2D { name = "DHK-31.1", width = 663, height = 58 }, rect = new Rect(0, 0, 663, 58) };
        return director;
    }

    [Fact]
    public void ADialogueLineIsSpokenAsSpeakerAndLineWhenItPlaysAndGRepeatsIt()
    {
        using var stage = new StoryStage();
        var dialogue = new StoryStage.Dialogue(stage);
        stage.Show();
        host.Frame();
        // The embedded newline is dropped and a full stop added: "今天\n天气不错" is spoken as
        // "阿福：今天天气不错。".
        Assert.Equal(["SPEAK  阿福：今天天气不错。"], Frame(() => dialogue.Say("阿福", "今天\n天气不错")));
        // G repeats the last line as an interrupting readout, hence the "SPEAK!" prefix.
        Assert.Equal(["SPEAK! 阿福：今天天气不错。"], Press(KeyCode.G));
    }

    [Fact]
    public void AChoiceListPlaysItsCueWithTheFirstOptionThenReadsTheOptionTheGameMovesTo()
    {
        using var stage = new StoryStage();
        var dialogue = new StoryStage.Dialogue(stage);
        // MarkButton is declared on the dialogue base, so the derived dialogue page inherits the
        // selecting behaviour.
        StoryStage.MarksButtons(StoryStage.DialogBase);
        var first = stage.Button("Option1", "去码头", dialogue.Options);
        var second = stage.Button("Option2", "回客栈", dialogue.Options);
        StoryStage.Add(dialogue.Model["optionButtons"], first, second);
        stage.Show();
        host.Frame();
        var played = StandIn.Audio.Played.Count;
        // Opening the list reads a prompt with the first option, and the same frame plays the
        // choice cue.
        Assert.Equal(["SPEAK  请选择：去码头"], Frame(() =>
        {
            stage.Static(StoryStage.DialogBase, "OptionShowing", StoryStage.Box(true));
            dialogue.Options.SetActive(true);
        }));
        Assert.Contains(StandIn.Audio.Played.Skip(played), cue => cue.DataLength == ChoiceCue);
        // Moving the selection reads only the option's text, interrupting.
        Assert.Equal(["SPEAK! 回客栈"], Frame(() => second.Select()));
    }

    [Fact]
    public void AnAutoBubbleIsSpokenWithTheNameOfTheOneBesideItOnceItsTextIsWhole()
    {
        using var stage = new StoryStage();
        // GetText answers "阿福" only for the key Npc_AFu in the Npcs folder; anything else gives
        // "?".
        var language = StoryStage.Type("HotFix_Project.LanguageManager").Method("GetText", 3, (_, args) =>
            (Il2CppSystem.String)(args[0]!.ToString() == "Npc_AFu" && args[1]!.ToString() == "Npcs" ? "阿福" : "?"));
        stage.Static(language, "ins", language.Instantiate());
        var npc = stage.Node("Npc");
        var target = stage.Node("Head", npc);
        var talk = stage.Add<Interaction.InteractObject>("Talk", npc);
        talk.objNameTag = "Npc_AFu";
        talk.FolderName = "Npcs";
        // The bubble's target is the Head node, whose parent also carries the InteractObject that
        // names the speaker.
        var model = StoryStage.Model(StoryStage.Type("HotFix_Project.UIAutoDialog", "target"), ("target", target));
        var view = stage.View("UIAutoDialog", model);
        var bubble = stage.Label("Bubble", view.gameObject);
        bubble.m_isOpenUi = true;
        stage.Show();
        host.Frame();
        // While it types, the bubble shows less than its line and waits.
        bubble.textMesh!.maxVisibleCharacters = 2;
        // With only two of five characters visible, the bubble is still typing and nothing is
        // read.
        Assert.Empty(Frame(() => bubble.SetTextMesh("包子真好吃")));
        bubble.textMesh.maxVisibleCharacters = 99999;
        // Once every character is visible, the same text is read with the speaker's name and a
        // full stop.
        Assert.Equal(["SPEAK  阿福：包子真好吃。"], Frame(() => bubble.SetTextMesh("包子真好吃")));
    }

    [Fact]
    public void ATitleCardIsReadOnceItFadesInAndAnInterludeAsItsTextShows()
    {
        using var stage = new StoryStage();
        var titleModel = StoryStage.Model(StoryStage.Type("HotFix_Project.TitleVerbatimDisplay", "titleCanvasGroup"));
        var title = stage.View("TitleVerbatimDisplay", titleModel);
        var group = stage.Add<CanvasGroup>("Group", title.gameObject);
        group.alpha = 0;
        titleModel["titleCanvasGroup"] = group;
        stage.Text("Chapter", "第一章", group.gameObject);
        stage.Text("Name", "雾中港口", group.gameObject);
        var interlude = stage.View("UIReasoningInterlude", StoryStage.Model(StoryStage.Type("HotFix_Project.UIReasoningInterlude")));
        var word = stage.Text("Word", string.Empty, interlude.gameObject);
        stage.Show();
        // At alpha 0 the title is not yet shown, so the first frame stays silent.
        Assert.Empty(Frame(() => { }));
        // Each text of the card is spoken on its own line once the group is fully visible.
        Assert.Equal(["SPEAK  第一章", "SPEAK  雾中港口"], Frame(() => group.alpha = 1));
        // The interlude is read as its word appears, without a full stop.
        Assert.Equal(["SPEAK  推理开始"], Frame(() => word.text = "推理开始"));
    }

    [Fact]
    public void AMessageLineIsReadWithItsPartsAsParagraphs()
    {
        using var stage = new StoryStage();
        var view = stage.View("MessageLinePanel", StoryStage.Model(StoryStage.Type("HotFix_Project.MessageLinePanel")));
        var parts = new[] { "hitText", "hitText2", "hitText3" }.Select(name => stage.Text(name, string.Empty, view.gameObject)).ToArray();
        // Each text is bound under its own object name: hitText, hitText2, hitText3.
        foreach (var part in parts) view.Bind(part.name, part);
        stage.Show();
        host.Frame();
        // Filled parts become paragraphs joined by the escaped "\n" separator; the empty third
        // part adds none.
        Assert.Equal(["SPEAK  获得线索。\\n一份旧报纸。"], Frame(() => { parts[0].text = "获得线索"; parts[1].text = "一份旧报纸"; }));
    }

    [Fact]
    public void ALoadingTipIsReadWhenTheLoadingScreenShows()
    {
        using var stage = new StoryStage();
        var view = stage.View("SceneLoadingScreen_Normal", StoryStage.Model(StoryStage.Type("HotFix_Project.SceneLoadingScreen_Normal")));
        view.Bind("text", stage.Text("Tip", "小提示：线索会记在笔记本里。", view.gameObject));
        // The tip is read on the very frame the loading screen appears.
        Assert.Equal(["SPEAK  小提示：线索会记在笔记本里。"], Frame(stage.Show));
    }

    [Fact]
    public void AManualTimelineReadsItsTextThenItsUnlabelledButtonAsTheContinuePrompt()
    {
        using var stage = new StoryStage();
        var type = StoryStage.Type("HotFix_Project.ManualTimeline_HeiShen", "optionButtons");
        StoryStage.MarksButtons(type);
        var model = StoryStage.Model(type, ("optionButtons", StoryStage.List()));
        var view = stage.View("ManualTimeline_HeiShen", model);
        var options = stage.Node("Options", view.gameObject);
        StoryStage.Add(model["optionButtons"], stage.Add<Button>("Continue", options));
        // The button has no label child, so its prompt comes from the mod's localized continue
        // word.
        view.Bind("optionsBase", options).Bind("dialogContainer", stage.Text("Container", "黑影一闪而过。", view.gameObject));
        // The prompt is the button's word, then the hold help.
        Assert.Equal(["SPEAK  黑影一闪而过。", "SPEAK  " + Loc.Get("ManualTimelineContinue") + "。\\n按住确认键继续播放。"], Frame(stage.Show));
    }

    [Fact]
    public void TheOpeningVideoReadsItsCaptionOnceAtItsFirstFrameAndF6ReadsItAgain()
    {
        // The caption comes from the described asset OpeningHeadphonesCN, and the asset check is
        // made to pass for this test.
        host.Describe(("OpeningHeadphonesCN", "开场视频：戴上耳机。"));
        using var pass = Checks.Pass(typeof(Story.StoryHandler), "VerifyCaptionAsset", [typeof(string), typeof(string)]);
        using var stage = new StoryStage();
        var video = stage.Add<PrevVideoCtrl>("Opening");
        video.mplayer = stage.Add<RenderHeads.Media.AVProVideo.MediaPlayer>("Player", video.gameObject);
        // OfflinePath and the player's cached path name the same video file.
        video.OfflinePath = "Video/videoasset_assets_videoasset_pv_mp4.mp4";
        video.mplayer.m_VideoPath = "file:///cache/videoasset_assets_videoasset_pv_mp4.mp4";
        stage.Show();
        // The player raises its events as it opens, plays and ends the video.
        string[] Events(params VideoEvent[] kinds) =>
            Frame(() => { foreach (var kind in kinds) video.OnVideoEvent(video.mplayer, kind, RenderHeads.Media.AVProVideo.ErrorCode.None); });
        // Opening, readiness and start say nothing; the caption waits for the first frame.
        Assert.Empty(Events(VideoEvent.MetaDataReady, VideoEvent.ReadyToPlay, VideoEvent.Started));
        Assert.Equal(["SPEAK  开场视频：戴上耳机。"], Events(VideoEvent.FirstFrameReady));
        Assert.Equal(["SPEAK! 开场视频：戴上耳机。"], Press(KeyCode.F6));
        // Finishing and closing the video do not read the caption again.
        Assert.Empty(Events(VideoEvent.FinishedPlaying, VideoEvent.Closing));
    }

    [Fact]
    public void F8CyclesTheVoicedLineModeAndAVoicedLineIsSpokenInFullSilentOrByItsSpeaker()
    {
        using var stage = new StoryStage();
        var dialogue = new StoryStage.Dialogue(stage);
        var voice = StoryStage.Model(StoryStage.Type("HotFix_Project.VoiceParam", "chapter", "cueName"),
            ("chapter", (Il2CppSystem.String)"C1"), ("cueName", (Il2CppSystem.String)"c1_afu_001"));
        dialogue.Item["VoiceParam"] = voice;
        stage.Show();
        host.Frame();
        // The voiced-line mode is a runtime setting that persists across tests, hence the finally
        // block that puts it back.
        try
        {
            Assert.Equal(["SPEAK  阿福：我来了。"], Frame(() => dialogue.Say("阿福", "我来了。")));
            Assert.Equal(["SPEAK! " + Loc.Get("ControlVoicedOff")], Press(KeyCode.F8));
            // With voiced lines off, a line that has a voice says nothing.
            Assert.Empty(Frame(() => dialogue.Say("阿福", "走吧。")));
            // A repeat is always the whole line, and an unvoiced line is read in full.
            Assert.Equal(["SPEAK! 阿福：走吧。"], Press(KeyCode.G));
            dialogue.Item["VoiceParam"] = null;
            // A line without a VoiceParam is read in full even in this mode.
            Assert.Equal(["SPEAK  阿福：等等我。"], Frame(() => dialogue.Say("阿福", "等等我。")));
            dialogue.Item["VoiceParam"] = voice;
            Assert.Equal(["SPEAK! " + Loc.Get("ControlVoicedName")], Press(KeyCode.F8));
            // In speaker mode, a voiced line speaks only the speaker's name.
            Assert.Equal(["SPEAK  阿福"], Frame(() => dialogue.Say("阿福", "就在这里。")));
        }
        finally
        {
            while (ModRuntime.Settings!.Value.VoicedSubtitles != 0) host.Press(KeyCode.F8);
        }
    }

    [Fact]
    public void F9CapturesTheDialogueLineShowingWithItsSourceWhenDiagnosticsAreOn()
    {
        // Diagnostics are read at startup, so the host restarts with them on and restarts again
        // with them off in the finally block.
        host.Restart(() => host.Configure("Diagnostics", "Enabled", "true"));
        try
        {
            using var stage = new StoryStage("Chapter_1");
            var dialogue = new StoryStage.Dialogue(stage);
            var machine = StoryStage.Model(StoryStage.Type("HotFix_Project.DialogFlow", "path", "name"),
                ("path", (Il2CppSystem.String)"Flows/C1"), ("name", (Il2CppSystem.String)"码头"));
            // The current state's parent flow gives Flow as path and name joined, "Flows/C1/码头",
            // and its GUID gives State.
            dialogue.Model["<CurState>k__BackingField"] = StoryStage.Model(StoryStage.Type("HotFix_Project.DialogState", "ParentVSM", "GUID"),
                ("ParentVSM", machine), ("GUID", (Il2CppSystem.String)"5f2c"));
            dialogue.Info["curIndex"] = StoryStage.Box(3);
            dialogue.Item["tag"] = (Il2CppSystem.String)"C1_Dock_004";
            dialogue.Item["VoiceParam"] = StoryStage.Model(StoryStage.Type("HotFix_Project.VoiceParam", "chapter", "cueName"),
                ("chapter", (Il2CppSystem.String)"C1"), ("cueName", (Il2CppSystem.String)"c1_afu_004"));
            stage.Show();
            host.Frame();
            Frame(() => dialogue.Say("阿福", "船来了。"));
            var log = host.LogMark();
            var spoken = Press(KeyCode.F9);
            // Exactly one log line may carry the capture marker; Single fails on none or several.
            var capture = host.LogSince(log).Single(line => line.Contains("DIALOGUE_CAPTURE "));
            Assert.Contains("""{"Kind":"spoken","Scene":"Chapter_1","ViewScript":"UIDialogLabel_View","Flow":"Flows/C1/码头","State":"5f2c","Index":3,"Tag":"C1_Dock_004","Speaker":"阿福","Text":"船来了。","HasVoice":true,"VoiceChapter":"C1","VoiceCue":"c1_afu_004","VoiceEvidence":"VoiceParam chapter=C1 cueName=c1_afu_004"}""", capture);
            var line = Assert.Single(spoken);
            Assert.StartsWith("SPEAK! 当前对话捕获：", line);
            // The zero-based index 3 is spoken as item 4 and also given raw.
            Assert.Contains("序号：4 / index=3。", line);
            Assert.Contains("说话人：阿福。", line);
            Assert.Contains("配音：有配音。", line);
        }
        finally { host.Restart(() => host.Configure("Diagnostics", "Enabled", "false")); }
    }

    [Fact]
    public void TheAgeLimitPanelIsReadOnceItsTextIsDrawnAndRReadsItAgain()
    {
        using var stage = new StoryStage();
        var view = stage.Page("AgeLimitPanel");
        view.Bind("titleText", stage.Text("Title", "适龄提示", view.gameObject)).Bind("contentText", stage.Text("Content", "本游戏适合12岁以上玩家。", view.gameObject));
        // The first frame draws the text; the panel is read on the next.
        Assert.Equal(["SPEAK  适龄提示。\\n本游戏适合12岁以上玩家。"], Frame(stage.Show, 2));
        Assert.Equal(["SPEAK! 适龄提示。\\n本游戏适合12岁以上玩家。"], Press(KeyCode.R));
    }

    [Fact]
    public void AGotItemPopUpIsReadWhenItHasFadedInAndF6ReadsItAgain()
    {
        using var stage = new StoryStage();
        var view = stage.Page("UIGetItemPopView", null, "<IsShowing>k__BackingField", "<CurData>k__BackingField");
        var model = (ILTypeInstance)view.viewModel!;
        // The model says the pop-up is showing and holds an item, but reading waits for the fade.
        model["<IsShowing>k__BackingField"] = StoryStage.Box(true);
        model["<CurData>k__BackingField"] = StoryStage.Model(StoryStage.Type("HotFix_Project.ItemData"));
        var root = stage.Node("Root", view.gameObject);
        var fade = root.AddComponent<CanvasGroup>();
        fade.alpha = 0;
        view.Bind("rootObj", root).Bind("fadeTarget", fade)
            .Bind("titleText", stage.Text("Title", "获得物品", root)).Bind("contentText", stage.Text("Content", "旧怀表", root));
        // At alpha 0 the pop-up has not faded in, so nothing is read.
        Assert.Empty(Frame(stage.Show));
        Assert.Equal(["SPEAK  获得物品。\\n旧怀表。"], Frame(() => fade.alpha = 1));
        Assert.Equal(["SPEAK! 获得物品。\\n旧怀表。"], Press(KeyCode.F6));
    }

    [Fact]
    public void AGotCollectionPopUpIsReadWhenItHasSlidToItsPlace()
    {
        using var stage = new StoryStage();
        // _showAnimEnd stays false throughout; the slide to the end position is what triggers the
        // reading.
        var view = stage.Page("UIGetCollectPopView", null, "_showAnimEnd");
        ((ILTypeInstance)view.viewModel!)["_showAnimEnd"] = StoryStage.Box(false);
        var body = stage.Node("Body", view.gameObject).GetComponent<RectTransform>()!;
        var end = stage.Node("EndPos", view.gameObject).GetComponent<RectTransform>()!;
        // Body starts 400 units right of EndPos, which stays at the origin.
        body.anchoredPosition = new Vector2(400, 0);
        view.Bind("canvasGroup", view.gameObject.AddComponent<CanvasGroup>()).Bind("body", body).Bind("endPos", end)
            .Bind("title", stage.Text("Title", "收藏品", body.gameObject)).Bind("content", stage.Text("Content", "青花瓷瓶", body.gameObject));
        Assert.Empty(Frame(stage.Show));
        // Reaching EndPos's position reads the title and content as two paragraphs.
        Assert.Equal(["SPEAK  收藏品。\\n青花瓷瓶。"], Frame(() => body.anchoredPosition = new Vector2(0, 0)));
    }

    [Fact]
    public void AHistoryPopUpIsReadWhenItHasSlidIn()
    {
        using var stage = new StoryStage();
        var pop = stage.Page("GetHistoryItemPop");
        var routing = stage.Node("RootObj", pop.gameObject);
        // RootObj is bound as a transform, and the history item page is created under it.
        pop.Bind("RootObj", routing.transform);
        var item = stage.Page("HistoryPopItem", routing);
        var slide = stage.Node("Slide", item.gameObject).GetComponent<RectTransform>()!;
        item.Bind("root", slide).Bind("collectFolderName", stage.Text("Folder", "人物", slide.gameObject))
            .Bind("collectNameText", stage.Text("Name", "阿福", slide.gameObject));
        Assert.Empty(Frame(stage.Show));
        // Moving the slide left by its full width brings it in.
        Assert.Equal(["SPEAK  人物。\\n阿福。"], Frame(() => slide.anchoredPosition = new Vector2(-slide.rect.width, 0)));
    }

    [Fact]
    public void ATutorialTextIsReadInTheCurrentTutorial()
    {
        using var stage = new StoryStage();
        var tutorials = new Il2CppSystem.Collections.Generic.Dictionary<string, Il2CppObject>();
        // The UIController's Tutorial dictionary maps tutorial names to their root nodes; the page
        // is built under the Move tutorial's node.
        stage.Static(StoryStage.Type("HotFix_Project.UIController"), "Tutorial", tutorials);
        var tutorial = stage.Node("Tutorial_Move");
        tutorials.Add("Move", tutorial);
        var view = stage.Page("TutorialStartText", tutorial);
        var root = stage.Node("Root", view.gameObject);
        // A legacy Text, unlike the other tests, which use TextMeshPro.
        var text = stage.Text<Text>("OriText", "按方向键移动", root);
        view.Bind("Root", root).Bind("OriText", text);
        Assert.Equal(["SPEAK  按方向键移动。"], Frame(stage.Show));
    }

    [Fact]
    public void ABlurTextInterludeIsReadOnceDrawnAsItsSettingGivesItAndF6ReadsItAgain()
    {
        using var stage = new StoryStage();
        var setting = StoryStage.Model(StoryStage.Type("HotFix_Project.BlurTextSetting", "mainText", "blurText"),
            ("mainText", (Il2CppSystem.String)"只有一个"), ("blurText", (Il2CppSystem.String)"真相"));
        var view = stage.Page("UIBlurTextInterlude", null, "baseView", "blurTextSetting");
        ((ILTypeInstance)view.viewModel!)["blurTextSetting"] = setting;
        // The bound lines hold the same words as the setting's mainText and blurText.
        view.Bind("mainContentLine", stage.Text("Main", "只有一个", view.gameObject)).Bind("blurLine", stage.Text("Blur", "真相", view.gameObject));
        // The temporary UI manager's interlude is this page's model, and the ShowTemporaryUI event
        // announces it.
        stage.Static(StoryStage.Type("HotFix_Project.UITemporaryManager"), "interlude", view.viewModel);
        // The blur text is read before the main text, two frames after the event.
        Assert.Equal(["SPEAK  真相。\\n只有一个。"], Frame(() => { stage.Show(); StandIn.GameEvents.Raise("ShowTemporaryUI"); }, 2));
        Assert.Equal(["SPEAK! 真相。\\n只有一个。"], Press(KeyCode.F6));
    }

    [Fact]
    public void ADebateOffersItsTimedOptionsWithTheChoiceAndF6AddsTheTimeRemaining()
    {
        using var stage = new StoryStage();
        _ = new StoryStage.Debate(stage);
        var played = StandIn.Audio.Played.Count;
        // The opening reading gives the timed-choice help and then the current option, with the
        // choice cue in the same frame.
        Assert.Equal(["SPEAK  限时选择。\\n上下方向键切换选项，确认键选择。\\n按 F6 重复当前选项和剩余时间。\\n按 F7 停止朗读。\\n驳斥证词。"], Frame(stage.Show));
        Assert.Contains(StandIn.Audio.Played.Skip(played), cue => cue.DataLength == ChoiceCue);
        // F6 puts the current option first, then the seconds left, then the help.
        Assert.Equal(["SPEAK! 驳斥证词。\\n剩余 8 秒。\\n上下方向键切换选项，确认键选择。\\n按 F6 重复当前选项和剩余时间。\\n按 F7 停止朗读。"], Press(KeyCode.F6));
    }

    [Fact]
    public void MovingBetweenDebateOptionsReadsTheOptionMovedTo()
    {
        using var stage = new StoryStage();
        var debate = new StoryStage.Debate(stage);
        Frame(stage.Show);
        // Both the model's current option index and the selected button are changed, as the game
        // moves them together.
        Assert.Equal(["SPEAK  质疑动机"], Frame(() => { debate.Model["currentOptionButtonSort"] = StoryStage.Box(1); debate.Second.Select(); }));
        Assert.Equal(["SPEAK  驳斥证词"], Frame(() => { debate.Model["currentOptionButtonSort"] = StoryStage.Box(0); debate.First.Select(); }));
    }

    [Fact]
    public void ADebateChoiceGetsPositiveThenNegativeFeedbackOnce()
    {
        using var stage = new StoryStage();
        var debate = new StoryStage.Debate(stage);
        Frame(stage.Show);
        // The game judges the choice and closes the options to input.
        Assert.Equal(["SPEAK  " + Loc.Get("DebatePositive")], Frame(() => { debate.Model["debateStatus"] = StoryStage.Box(3); debate.Main.interactable = false; }));
        // A second close with the verdict unchanged says nothing, so each verdict is spoken once.
        Assert.Empty(Frame(() => debate.Main.interactable = false));
        Assert.Equal(["SPEAK  " + Loc.Get("DebateNegative")], Frame(() => { debate.Model["debateStatus"] = StoryStage.Box(4); debate.Main.interactable = false; }));
    }

    [Fact]
    public void TheDebateInterludeTitleIsReadOnceDrawnAsTheModelNamesItAndF6ReadsItAgain()
    {
        using var stage = new StoryStage();
        var model = StoryStage.Model(StoryStage.Type("HotFix_Project.UIDebateInterlude", "baseView", "openingTitle"),
            ("openingTitle", (Il2CppSystem.String)"对决"));
        var view = stage.View("UIDebateInterlude", model);
        foreach (var (binding, text) in new[] { ("titleCharacterUp", "对"), ("titleCharacterDown", "决"), ("titleWord", "对决") })
        {
            var part = stage.Node(binding, view.gameObject);
            stage.Text("Text", text, part);
            view.Bind(binding, part);
        }
        // The whole word comes later; the halves show first.
        ((GameObject)view.customVariables![2].unityObject!).SetActive(false);
        stage.Static(StoryStage.Type("HotFix_Project.UITemporaryManager"), "interlude", model);
        Assert.Equal(["SPEAK  对决"], Frame(() => { stage.Show(); StandIn.GameEvents.Raise("ShowTemporaryUI"); }, 2));
        Assert.Equal(["SPEAK! 对决"], Press(KeyCode.F6));
    }

    [Fact]
    public void ATestimonyLineIsReadWithTheButtonStateAndF6GivesItsSpeakerPositionAndButton()
    {
        using var stage = new StoryStage();
        var testimony = new StoryStage.Testimony(stage);
        // The game opens the testimony on its first line.
        Assert.Equal(["SPEAK  我当时在家。", "SPEAK  举证，可以执行。"], Frame(() =>
        {
            stage.Show();
            testimony.Name.SetTextMesh("阿福");
            testimony.Effect.ContentPrepare("我当时在家。");
            testimony.Effect.ShowTextAnim(null);
        }));
        // The F6 repeat adds the speaker, the position from the dots and the button state.
        Assert.Equal(["SPEAK! 阿福：我当时在家。\\n第 1 条，共 3 条。\\n举证，可以执行。"], Press(KeyCode.F6));
        // Selecting the button reads its selected state.
        Assert.Equal(["SPEAK  举证，已选中。"], Frame(() => testimony.Button.Select()));
    }

    [Fact]
    public void ASpeechBubblePictureOnATimelineIsDescribedOnceWhenTheTimelineReachesItAndF6ReadsItAgain()
    {
        // The description comes from BubbleArtwork29, and its asset check is made to pass here.
        host.Describe(("BubbleArtwork29", "气泡：阿福说包子真香。"));
        using var pass = Checks.Pass(typeof(BubbleArtwork.BubbleArtworkHandler), "Verify");
        using var stage = new StoryStage();
        var director = BubbleTimeline(stage);
        stage.Show();
        try
        {
            // At the start the timeline has not reached the bubble's time.
            Assert.Empty(Frame(director.Play));
            Assert.Equal(["SPEAK  气泡：阿福说包子真香。"], Frame(() => director.time = 1.0));
            // Later in the same bubble's span nothing is read again.
            Assert.Empty(Frame(() => director.time = 1.5));
            Assert.Equal(["SPEAK! 气泡：阿福说包子真香。"], Press(KeyCode.F6));
        }
        finally { director.Stop(); }
    }

    [Fact]
    public void AHiddenNameLabelLeavesTheSpeakerOutAnEmptyOneNamesItMissingAndGWaitsForALineNotYetPlaying()
    {
        using var stage = new StoryStage();
        var dialogue = new StoryStage.Dialogue(stage);
        stage.Show();
        host.Frame();
        dialogue.Name.gameObject.SetActive(false);
        // A hidden name label leaves the speaker out of the reading.
        Assert.Equal(["SPEAK  雨停了。"], Frame(() => dialogue.Say("阿福", "雨停了。")));
        dialogue.Name.gameObject.SetActive(true);
        // A shown but empty name label is read as the localized missing-speaker word.
        Assert.Equal(["SPEAK  " + Loc.Get("MissingSpeaker") + "：有人吗？"], Frame(() => dialogue.Say(string.Empty, "有人吗？")));
        // A line that is prepared but not played is not read, and G then reports that no story
        // text is playing.
        Assert.Empty(Frame(() => dialogue.Effect.ContentPrepare("快开门！")));
        Assert.Equal(["SPEAK! " + Loc.Get("MissingStoryText")], Press(KeyCode.G));
    }

    [Fact]
    public void KeysTheGameUsesAreLeftToIt()
    {
        var config = BasicFunction.VirtualControllerManager.Ins!.KeyConfig!;
        var keys = config.Params!;
        using var stage = new StoryStage();
        var dialogue = new StoryStage.Dialogue(stage);
        stage.Show();
        host.Frame();
        Frame(() => dialogue.Say("阿福", "走吧。"));
        // A game key setting that binds G and F8 to Skip is appended, so the mod must leave both
        // keys to the game.
        config.Params = keys.Append(new BasicFunction.KeyParam { Operate = "Skip", BKey = new[] { KeyCode.G, KeyCode.F8 } }).ToArray();
        try
        {
            Assert.Empty(Press(KeyCode.G));
            Assert.Empty(Press(KeyCode.F8));
            // F8 was not taken, so the voiced-line mode is still 0.
            Assert.Equal(0, ModRuntime.Settings!.Value.VoicedSubtitles);
        }
        finally { config.Params = keys; }
        // Once the keys are free again, G repeats the last line.
        Assert.Equal(["SPEAK! 阿福：走吧。"], Press(KeyCode.G));
    }

    [Fact]
    public void APageMissingABindingItsReaderNeedsTurnsThatReaderOffWithItsNoticeOnce()
    {
        // Not a using declaration, so the finally block can dispose the stage before restarting
        // the host.
        var stage = new StoryStage();
        try
        {
            var dialogue = new StoryStage.Dialogue(stage, nameBinding: "rightNameText");
            // The item pop-up lacks its fade binding, so the notice reader fails when the page
            // shows.
            var pop = stage.Page("UIGetItemPopView");
            pop.Bind("rootObj", stage.Node("Root", pop.gameObject)).Bind("titleText", stage.Text("Title", "获得物品", pop.gameObject));
            // The notice reader's failure is spoken as soon as the page appears.
            Assert.Equal(["SPEAK  " + Loc.Get("NoticeFailed")], Frame(stage.Show));
            var log = host.LogMark();
            Assert.Equal(["SPEAK  " + Loc.Get("StoryFailed")], Frame(() => dialogue.Say("阿福", "走吧。")));
            // The log names the exception and the binding the dialogue reader needed.
            Assert.Contains(host.LogSince(log), line => line.Contains("STORY_DISABLED_AFTER_ERROR System.InvalidOperationException: Missing current speaker binding: UIDialogLabel_View.leftNameText"));
            // After its failure, the story reader stays silent for later lines and for the G
            // repeat.
            Assert.Empty(Frame(() => dialogue.Say("阿福", "等等我。")));
            Assert.Empty(Press(KeyCode.G));
        }
        finally
        {
            stage.Dispose();
            // A restart gives later tests readers that are switched on again.
            host.Restart();
        }
    }

    [Fact]
    public void AChapterTitlePictureIsDescribedOnceItFadesInAndF6ReadsItAgain()
    {
        // The chapter title's description comes from ArtworkChapterOneCN, with the caption check
        // made to pass.
        host.Describe(("ArtworkChapterOneCN", "第一章标题：雾中港口。"));
        using var pass = Checks.Pass(typeof(Story.StoryHandler), "VerifyCaptionAsset", [typeof(string), typeof(string)]);
        using var stage = new StoryStage();
        var group = stage.Add<CanvasGroup>("TitleGroup");
        group.alpha = 0;
        // The title picture title1 is 1130 by 429 and sits in a group that starts invisible.
        TitlePicture(stage, group.gameObject, "title1", 1130, 429);
        Assert.Empty(Frame(stage.Show));
        Assert.Equal(["SPEAK  第一章标题：雾中港口。"], Frame(() => group.alpha = 1));
        // Fading out and in again does not describe the same title twice.
        Assert.Empty(Frame(() => { group.alpha = 0; group.alpha = 1; }));
        Assert.Equal(["SPEAK! 第一章标题：雾中港口。"], Press(KeyCode.F6));
    }

    [Fact]
    public void ARefusedCaptionCheckSaysTheCaptionIsMissingOncePerBundleAndDescribesNothing()
    {
        using var stage = new StoryStage();
        var group = stage.Add<CanvasGroup>("TitleGroup");
        TitlePicture(stage, group.gameObject, "title1", 1130, 429);
        var log = host.LogMark();
        // Without a passing check, showing the title announces a missing caption and describes
        // nothing.
        Assert.Equal(["SPEAK  " + Loc.Get("MissingMediaCaption")], Frame(stage.Show));
        // The refusal is logged once, with the asset the picture belongs to.
        Assert.Contains(host.LogSince(log), line => line.Contains("STORY_CAPTION_ASSET_MISMATCH asset=shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_amu_timeline.bundle"));
        // Another title from the same bundle is not checked or announced again; neither is described as it fades in.
        Assert.Empty(Frame(() => { TitlePicture(stage, group.gameObject, "title3", 1134, 475); group.alpha = 0; group.alpha = 1; }));
        // A bubble timeline's bundle refuses alike: its bubble is not described when the timeline reaches it.
        var director = BubbleTimeline(stage);
        try
        {
            // The timeline's own asset is refused on play, so the missing caption is announced
            // again for this bundle.
            Assert.Equal(["SPEAK  " + Loc.Get("MissingMediaCaption")], Frame(director.Play));
            Assert.Contains(host.LogSince(log), line => line.Contains("BUBBLE_ARTWORK_ASSET_MISMATCH asset=shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_scene_chapter_1_2_c1_scene_cangshi.bundle"));
            // Reaching the bubble's time describes nothing, since its asset was refused.
            Assert.Empty(Frame(() => director.time = 1.0));
        }
        finally { director.Stop(); }
    }
}
