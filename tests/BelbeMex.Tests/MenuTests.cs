/*
 * Drives the add-on's screen readers through the shared Host. MenuScreen builds game-like screens:
 * objects under one root, script models declared in the ILRuntime domain, and input-manager and
 * script-method overrides. MenuTests shows, focuses and steps those screens and asserts what is
 * spoken. Show, Select, Step and After each mark the speech log, make a change, run frames, and
 * return only the SPEAK lines after the mark. Every override is registered with Undo and reversed
 * on Dispose. Tests that change session state restore it or restart the host, since all tests
 * share one Host. In expected lines, a backslash followed by n stands where the spoken text broke
 * a line.
 */
using System.Globalization;
using BelbeMex.Localization;
using BelbeMex.ModInterface;
using ILRuntime.Runtime.Intepreter;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using IlObject = Il2CppSystem.Object;
using IlList = Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object>;
using IlString = Il2CppSystem.String;

namespace BelbeMex.Tests;

/// <summary>
/// Builds menu, system and hint screens the way the game does: every object under one root that
/// is destroyed at the end, views inactive while they are bound, script models declared in the
/// script domain, the game's input manager when a page must hold input. What a screen changes
/// outside its root (script statics and methods, preferences) is put back on Dispose.
/// </summary>
internal sealed class MenuScreen(Host host) : IDisposable
{
    /// <summary>
    /// Actions run in reverse order of registration on Dispose, so a later override is undone
    /// before an earlier one it may depend on.
    /// </summary>
    private readonly List<Action> _undo = new();
    /// <summary>
    /// Every object a builder makes hangs under this root, directly or through a view, so
    /// destroying it removes the whole screen.
    /// </summary>
    internal readonly GameObject Root = new("MenuTestRoot");

    /// <summary>
    /// Types declared here get their fields, methods and statics from the test; the add-on sees
    /// them as the game's script types.
    /// </summary>
    internal static ILRuntime.Runtime.Enviorment.AppDomain Domain => MainEnter.Instance.appdomain;
    /// <summary>
    /// Wraps value types such as bool, int and Vector3 so they can be stored in script fields and
    /// returned from script methods.
    /// </summary>
    internal static IlObject Box(object value) => new Il2CppSystem.BoxedValue(value);
    internal static IlList List(params IlObject[] items) => new(items);
    /// <summary>
    /// Each string becomes a script string first, then a script object, so the list matches what
    /// the game's scripts hold.
    /// </summary>
    internal static IlList Strings(params string[] items) => new(items.Select(item => (IlObject)(IlString)item));

    /// <summary>A script object of the named type with these field values.</summary>
    internal static ILTypeInstance Model(string type, params (string Name, object? Value)[] fields)
    {
        // Declares the type with exactly the given field names, then instantiates it, so a model
        // has no fields beyond those listed.
        var model = Domain.Declare(type).Fields(fields.Select(f => f.Name).ToArray()).Instantiate();
        foreach (var (name, value) in fields)
            model[name] = value switch { null => null, IlObject o => o, string s => (IlString)s, _ => Box(value) };
        return model;
    }

    /// <summary>Runs on Dispose, last registered first.</summary>
    internal void Undo(Action action) => _undo.Add(action);

    /// <summary>A view, inactive until the test shows it unless shown, under the parent (the root by default).</summary>
    internal BaseView View(string script, IlObject? model, Transform? parent = null, bool shown = false)
    {
        var node = new GameObject(script);
        // Deactivated before the BaseView is added and its script name and model are set, so the
        // view is complete before it first becomes active.
        if (!shown) node.SetActive(false);
        node.transform.SetParent(parent ?? Root.transform);
        var view = node.AddComponent<BaseView>();
        view.HotFixScriptName = script;
        view.viewModel = model;
        return view;
    }

    internal T Add<T>(string name, Transform parent) where T : Component
    {
        var node = new GameObject(name);
        node.transform.SetParent(parent);
        return node.AddComponent<T>();
    }

    internal TextMeshProUGUI Text(string name, Transform parent, string text)
    {
        var label = Add<TextMeshProUGUI>(name, parent);
        label.text = text;
        return label;
    }

    internal Button Button(string name, Transform parent, string? label = null)
    {
        var button = Add<Button>(name, parent);
        // The label is a child text named after the button plus "Text", so readers that look under
        // the button find it.
        if (label is not null) Text(name + "Text", button.transform, label);
        return button;
    }

    /// <summary>The game's input manager with one exclusive group whose listeners are these page models.</summary>
    internal void Input(params IlObject[] listeners)
    {
        // The manager type has its four fields, and IsVisible answers true for its single
        // argument, so every listener counts as visible.
        var type = Domain.Declare("HotFix_Project.UserInput.UserInputManager")
            .Fields("exclusiveListenerGroupStack", "privilegeListenerList", "nonexclusiveListenerList", "<CanDispatchNonExclusive>k__BackingField")
            .Method("IsVisible", 1, (_, _) => Box(true));
        var group = Model("HotFix_Project.UserInput.ListenerGroup", ("listeners", List(listeners)));
        // One group holding the listeners is the only entry on the exclusive stack, which makes
        // these pages the ones that hold input.
        type.Static("_instance", Model("HotFix_Project.UserInput.UserInputManager", ("exclusiveListenerGroupStack", List(group))));
        // Clearing the static instance on Dispose leaves the next screen without an input manager
        // unless it calls Input again.
        Undo(() => type.Static("_instance", null));
    }

    /// <summary>A method of the game's scripts, answering as an unknown one again on Dispose.</summary>
    internal void Script(string type, string method, int parameters, Func<IlObject?[], IlObject?> body)
    {
        var script = Domain.Declare(type).Method(method, parameters, (_, args) => body(args));
        // On Dispose the method is replaced by one of the same name and parameter count that
        // answers null.
        Undo(() => script.Method(method, parameters, (_, _) => null));
    }

    internal string[] Said(int mark) =>
        host.SpokenSince(mark).Where(line => line.StartsWith("SPEAK")).Select(line => line[7..]).ToArray();

    /// <summary>Holds the keys for a frame, releases them for one, and returns what was spoken.</summary>
    internal string[] Step(params KeyCode[] keys)
    {
        // The mark is taken before the press, so the result holds only what the press frame and
        // the release frame caused.
        var mark = host.Mark();
        host.Press(keys);
        return Said(mark);
    }

    /// <summary>Runs the change as the game makes it, then a frame, and returns what was spoken.</summary>
    internal string[] After(Action change, int frames = 1)
    {
        var mark = host.Mark();
        // The change runs before any frame, so the add-on first sees it in the first frame stepped
        // below. Callers pass two frames where the add-on lays out in one frame and reads in the
        // next.
        change();
        for (var i = 0; i < frames; i++) host.Frame();
        return Said(mark);
    }

    /// <summary>
    /// Passing false hides the view, which the tests use to close pages and pop-ups.
    /// </summary>
    internal string[] Show(Component view, bool active = true) => After(() => view.gameObject.SetActive(active));

    /// <summary>
    /// Passing null clears the selection; EventSystem.current is expected to exist.
    /// </summary>
    internal string[] Select(Component? target) => After(() => EventSystem.current!.SetSelectedGameObject(target?.gameObject, null));

    public void Dispose()
    {
        // Destroy the root first, then clear the selection, then undo the overrides, and finally
        // run a frame so the add-on sees the restored state before the next test.
        UnityEngine.Object.Destroy(Root);
        EventSystem.current?.SetSelectedGameObject(null, null);
        for (var i = _undo.Count - 1; i >= 0; i--) _undo[i]();
        host.Frame();
    }

    internal sealed record SettingsPage(BaseView Page, CanvasGroup Group, ILTypeInstance Model, Slider Volume, Toggle FullScreen, TMP_Dropdown Language, Button Confirm);

    /// <summary>The settings page: a title, a volume slider, a full-screen toggle of the screen group, a language drop-down, confirm and cancel.</summary>
    internal SettingsPage Settings()
    {
        // keyInputEnable starts true; one test turns it false to check that the page's keys are
        // then ignored.
        var model = Model("HotFix_Project.SettingPage", ("keyInputEnable", true));
        var page = View("SettingPage", model);
        // The page's canvas group is bound as canvasGroup; its alpha is lowered in a test to make
        // the page count as fading.
        var group = page.gameObject.AddComponent<CanvasGroup>();
        var labels = Add<RectTransform>("labels", page.transform);
        var volume = Add<Slider>("volumeSlider", page.transform);
        // At 0.5, Percent gives the volume text the opening read is expected to contain.
        volume.value = 0.5f;
        var fullScreen = Add<Toggle>("fullScreenToggle", page.transform);
        var language = Add<TMP_Dropdown>("languageDropdown", page.transform);
        // Two options, the first selected by default, so the drop-down reads its first option's
        // text.
        language.options.Add(new TMP_Dropdown.OptionData("简体中文"));
        language.options.Add(new TMP_Dropdown.OptionData("English"));
        var confirm = Button("confirmBtn", page.transform, "确定");
        // The cancel button is bound with no label; the add-on reads it with its own CloseSettings
        // text.
        page.Bind("canvasGroup", group).Bind("mainTitle", Text("mainTitle", labels.transform, "设置"))
            .Bind("volumeSlider", volume).Bind("volumnLabel", Text("volumnLabel", labels.transform, "音量"))
            .Bind("fullScreenToggle", fullScreen).Bind("screenSetLabel", Text("screenSetLabel", labels.transform, "显示模式"))
            .Bind("fullScreenToggleLabel", Text("fullScreenToggleLabel", labels.transform, "全屏"))
            .Bind("languageDropdown", language).Bind("languageSetLabel", Text("languageSetLabel", labels.transform, "语言"))
            .Bind("confirmBtn", confirm).Bind("cancelBtn", Button("cancelBtn", page.transform));
        return new(page, group, model, volume, fullScreen, language, confirm);
    }

    /// <summary>A control hint of the game's under the page.</summary>
    internal void ControlHint(BaseView page, string text)
    {
        var hint = Add<UI.InputHint.InputHint>("backHint", page.transform);
        // The hint's ID and its child label are what the hint reader finds under the page.
        hint.ID = "UIBack";
        Text("label", hint.transform, text);
    }

    internal sealed record TitlePage(BaseView Page, CanvasGroup Main, Button Start, Button Setting, Button Envelope);

    /// <summary>The title: its main group not yet interactable, a closed menu panel, start, continue and settings buttons with their bound labels, and the envelope.</summary>
    internal TitlePage Title()
    {
        var page = View("EnterMainPage_Temporary", Model("HotFix_Project.EnterMainPage_Temporary"));
        var main = page.gameObject.AddComponent<CanvasGroup>();
        // Not interactable yet, so the title must not be read until the test makes the group
        // interactable.
        main.interactable = false;
        var menu = Add<RectTransform>("menuPanel", page.transform);
        // An inactive menu panel is the closed menu that the title's first-focus help depends on.
        menu.gameObject.SetActive(false);
        var labels = Add<RectTransform>("labels", page.transform);
        var start = Button("startNewGameBtn", page.transform);
        var setting = Button("settingBtn", page.transform);
        // The envelope button has no label; the add-on names it with its SecretEnvelope text.
        var envelope = Button("topBtn_PC_justMessage", page.transform);
        page.Bind("mainGroup", main).Bind("menuPanel", menu.gameObject)
            .Bind("startNewGameBtn", start).Bind("StartGameBtnText", Text("StartGameBtnText", labels.transform, "开始游戏"))
            .Bind("startGameBtn", Button("startGameBtn", page.transform)).Bind("ContinueGameBtnText", Text("ContinueGameBtnText", labels.transform, "继续游戏"))
            .Bind("settingBtn", setting).Bind("SettingBtnTipText", Text("SettingBtnTipText", labels.transform, "设置"))
            .Bind("topBtn_PC_justMessage", envelope);
        return new(page, main, start, setting, envelope);
    }

    /// <summary>The title artwork the game places in the scene: its ship sprite.</summary>
    internal void TitleArtwork()
    {
        var art = Add<GameTitle>("GameTitle", Root.transform);
        var ship = Add<RectTransform>("shipMoveForward", art.transform);
        // A sprite renderer under the ship holder carries the sprite name the artwork reader looks
        // for.
        Add<SpriteRenderer>("ship", ship.transform).sprite = new Sprite { name = "ship04_1" };
        art.shipMoveForward = ship.gameObject;
    }

    /// <summary>The start-up asset updater and its progress bar; the function updates them as the game does: the contents, then the texts.</summary>
    internal Func<string, string, string[]> StartUp(out ProgressBar bar)
    {
        var owner = Add<UpdateAssets>("UpdateAssets", Root.transform);
        // Out parameters can't be captured in a lambda, so the local copy is what the returned
        // function uses.
        var progress = bar = Add<ProgressBar>("ProgressBar", owner.transform);
        bar.tipText = Add<TextMeshProUGUI>("tip", bar.transform);
        bar.progressText = Add<TextMeshProUGUI>("progress", bar.transform);
        owner.progressBar = bar;
        return (tip, percent) => After(() =>
        {
            // Content fields are set before the visible texts, in the order the game uses; then
            // After runs one frame and returns the speech.
            progress.tipTextContent = tip;
            progress.progressTextContent = percent;
            progress.progressText.text = percent;
            progress.tipText.text = tip;
        });
    }

    internal sealed record ChapterPanel(BaseView Page, ILTypeInstance Model, RectTransform Body, ILTypeInstance[] Chapters, ILTypeInstance[] Nodes, Button[] NodeButtons, Button Shop)
    {
        /// <summary>The game moves to another chapter: its data, its nodes, and the controller's tap.</summary>
        internal void Next(int chapter, params ILTypeInstance[] nodes)
        {
            // Selects the chapter, gives it fresh chapter data, and gives phase data only when
            // nodes exist, so an empty call leaves the chapter with no nodes.
            Model["<selectedChapterButton>k__BackingField"] = Chapters[chapter];
            Model["<selectedChapterData>k__BackingField"] = MenuScreen.Model("HotFix_Project.ChapterData");
            Model["<selectedPhaseData>k__BackingField"] = nodes.Length > 0 ? MenuScreen.Model("HotFix_Project.PhaseData") : null;
            Model["activeNodeItems"] = List(nodes);
            // The first node, or null when none are given, becomes the selected node.
            Model["<selectedNodeItem>k__BackingField"] = nodes.FirstOrDefault();
            // The controller's tap event with "NextChapter" is the signal that makes the add-on
            // read the new chapter.
            BasicFunction.VirtualControllerManager.Ins!.EventCommonOperateTap!.Invoke("NextChapter");
        }
    }

    /// <summary>The chapter panel: a title, three chapter buttons, two nodes of the first chapter and a hidden shop button; the first chapter and node selected.</summary>
    internal ChapterPanel Chapters()
    {
        // All six fields are declared up front, because Model only declares the fields it is
        // given; they are filled once the items exist.
        var model = Model("HotFix_Project.ChapterPanel", ("activeChapterButtons", null), ("activeNodeItems", null),
            ("<selectedChapterButton>k__BackingField", null), ("<selectedNodeItem>k__BackingField", null),
            ("<selectedChapterData>k__BackingField", null), ("<selectedPhaseData>k__BackingField", null));
        var page = View("ChapterPanel", model);
        var body = Add<RectTransform>("body", page.transform);
        var chapterLayout = Add<HorizontalLayoutGroup>("chapters", body.transform);
        var nodeLayout = Add<RectTransform>("nodes", body.transform);
        var shop = Button("goShopBtn", body.transform, "购买");
        // The shop stays hidden until a test shows it, so the chapter reads with no action at
        // first.
        shop.gameObject.SetActive(false);
        page.Bind("bodyTransform", body).Bind("chapterButtonLayout", chapterLayout).Bind("nodeItemLayout", nodeLayout)
            .Bind("titleText", Text("titleText", body.transform, "章节选择")).Bind("goShopBtn", shop);
        var chapters = new[] { "第一章", "第二章", "第三章" }.Select(name =>
        {
            var item = Model("HotFix_Project.ChapterButton");
            // Chapter buttons are shown from the start; only the panel itself waits inactive for
            // the test.
            var view = View("ChapterButton", item, chapterLayout.transform, shown: true);
            view.Bind("text", Text("text", view.transform, name));
            return item;
        }).ToArray();
        var buttons = new List<Button>();
        // ToArray forces the lazy Select here, so buttons is filled before it is copied into the
        // record below.
        var nodes = new[] { "序幕", "第二幕" }.Select(name =>
        {
            var item = Model("HotFix_Project.NodeItem");
            var view = View("NodeItem", item, nodeLayout.transform, shown: true);
            var button = Button("button", view.transform);
            buttons.Add(button);
            view.Bind("text", Text("text", view.transform, name)).Bind("button", button);
            return item;
        }).ToArray();
        model["activeChapterButtons"] = List(chapters);
        model["activeNodeItems"] = List(nodes);
        // The selection is set after the items exist, so opening reads the first chapter with the
        // first node.
        model["<selectedChapterButton>k__BackingField"] = chapters[0];
        model["<selectedChapterData>k__BackingField"] = Model("HotFix_Project.ChapterData");
        model["<selectedPhaseData>k__BackingField"] = Model("HotFix_Project.PhaseData");
        model["<selectedNodeItem>k__BackingField"] = nodes[0];
        return new(page, model, body, chapters, nodes, buttons.ToArray(), shop);
    }

    /// <summary>The staff roll, closed: its body, and the scroll view whose content holds the names.</summary>
    internal (BaseView View, RectTransform Content) StaffRoll()
    {
        // The view stays closed until a test shows it; the scroll's viewport and content are wired
        // so that moving content scrolls the names.
        var view = View("Staffs", Model("HotFix_Project.Staffs"));
        var body = Add<RectTransform>("body", view.transform);
        var scroll = Add<ScrollRect>("scrollRect", body.transform);
        var viewport = Add<RectTransform>("viewport", scroll.transform);
        var content = Add<RectTransform>("content", viewport.transform);
        scroll.viewport = viewport;
        scroll.content = content;
        view.Bind("scrollRect", scroll).Bind("body", body.gameObject);
        return (view, content);
    }

    /// <summary>Lays staff names out as TextMesh Pro would: one line of glyphs 10 wide and 8 high per name, at the given heights.</summary>
    internal TMP_Text Staff(Transform content, params (string Name, float Y)[] lines)
    {
        var characters = new List<TMP_CharacterInfo>();
        var rows = new List<TMP_LineInfo>();
        foreach (var (name, y) in lines)
        {
            var first = characters.Count;
            // Each name is followed by an invisible newline. Character i spans x from i*10 to
            // i*10+10 and y from the given height to height+8. For example, "程序" at -20 fills x
            // 0..20 and y -20..-12.
            foreach (var (c, i) in (name + "\n").Select((c, i) => (c, i)))
                characters.Add(new TMP_CharacterInfo { character = c, index = characters.Count, isVisible = c != '\n',
                    bottomLeft = new Vector3(i * 10, y), topRight = new Vector3(i * 10 + 10, y + 8) });
            // One line per name runs from its first character to its trailing newline.
            rows.Add(new TMP_LineInfo { firstCharacterIndex = first, lastCharacterIndex = characters.Count - 1 });
        }
        var text = Add<TextMeshProUGUI>("staff", content);
        // The character and line tables are set directly, so readers see the layout without any
        // text engine running.
        text.textInfo = new TMP_TextInfo { characterInfo = characters.ToArray(), lineInfo = rows.ToArray(), characterCount = characters.Count, lineCount = rows.Count };
        text.text = string.Concat(characters.Select(c => c.character));
        return text;
    }

    /// <summary>A system pop-up: its title and body when given, and its bottom buttons by binding name.</summary>
    internal (BaseView View, RectTransform Rect, Button[] Buttons) PopUp(string script, string? title, string? body, params (string Name, string Label)[] buttons)
    {
        // The model type is the script name under HotFix_Project, so each pop-up kind gets its own
        // model type.
        var pop = View(script, Model("HotFix_Project." + script));
        var rect = Add<RectTransform>("PopRect", pop.transform);
        pop.Bind("popRect", rect);
        // Title and body are only created when given, which lets a test build a pop-up with
        // neither.
        if (title is not null) pop.Bind("titleText", Text("titleText", rect.transform, title));
        if (body is not null) pop.Bind("contentText", Text("contentText", rect.transform, body));
        var made = buttons.Select(b => Button(b.Name, rect.transform, b.Label)).ToArray();
        // Each button is bound under its own object name, which is the binding name passed in.
        foreach (var button in made) pop.Bind(button.name, button);
        return (pop, rect, made);
    }

    /// <summary>The save and load page at its original place, its header, and the game's names for the save slots.</summary>
    internal (BaseView Page, RectTransform Body) SaveLoad(string header)
    {
        // originPosition is zero, so the page counts as settled only while its body sits at zero.
        var page = View("SaveLoadView", Model("HotFix_Project.SaveLoadView", ("originPosition", Vector3.zero)));
        var body = Add<RectTransform>("Body", page.transform);
        page.Bind("Body", body).Bind("TitleText", Text("TitleText", body.transform, header));
        // GetUIText answers the two slot keys as they stand and null for anything else, so any
        // other slot has no known name.
        Script("HotFix_Project.Util", "GetUIText", 2, args => args[0]!.ToString() switch
        {
            "aotuSaveSlot" => (IlString)"自动存档", "saveSlotOne" => (IlString)"存档一", _ => null,
        });
        return (page, body);
    }

    /// <summary>A save slot: its button, its file name and time or the empty text, and its hidden delete button.</summary>
    internal (Button Button, GameObject Delete) Slot(RectTransform body, int slot, string? file = null, string? time = null)
    {
        // The slot number is stored on the model; a number with no GetUIText entry gives an
        // unknown slot.
        var item = View("SaveItem", Model("HotFix_Project.SaveItem", ("slot", slot)), body, shown: true);
        var button = Button("itemBtn", item.transform);
        var name = Text("fileNameText", item.transform, file ?? "");
        var empty = Text("noSaveText", item.transform, "暂无存档");
        var delete = Button("deleteBtn", item.transform, "删除");
        // The file name shows only when a file is given; otherwise the empty text shows in its
        // place.
        name.gameObject.SetActive(file is not null);
        empty.gameObject.SetActive(file is null);
        // Delete starts hidden; showing the delete buttons is what puts the page in delete mode.
        delete.gameObject.SetActive(false);
        item.Bind("itemBtn", button).Bind("fileNameText", name).Bind("noSaveText", empty)
            .Bind("fileTimeText", Text("fileTimeText", item.transform, time ?? "")).Bind("deleteBtn", delete);
        return (button, delete.gameObject);
    }

    internal sealed record HintPage(BaseView Page, ILTypeInstance Model, UI.MixedScroll Left, UI.MixedScroll Right, Button Cover)
    {
        /// <summary>The game fills both scrolls from the page's committed lines.</summary>
        internal void Fill()
        {
            // Reads the configs from the model on every call, so a test can replace them before
            // filling again.
            Left.SetData(new() { Items = Model["<LeftConfigs>k__BackingField"]!.Cast<IlList>() });
            Right.SetData(new() { Items = Model["<RightConfigs>k__BackingField"]!.Cast<IlList>() });
        }
    }

    /// <summary>A hint page holding input: the hint on the left, the answer on the right under its cover, an optional warning.</summary>
    internal HintPage Hint(string[] hint, string[] answer, string? warning = null)
    {
        // Hint and answer lines are stored as script string lists on the model's auto-property
        // fields.
        var model = Model("HotFix_Project.HintSystem.HintContentPage", ("<LeftConfigs>k__BackingField", Strings(hint)), ("<RightConfigs>k__BackingField", Strings(answer)));
        var page = View("HintSystem.HintContentPage", model);
        var left = Add<UI.MixedScroll>("leftScroll", page.transform);
        var right = Add<UI.MixedScroll>("rightScroll", page.transform);
        var cover = Button("answerCover", page.transform);
        // The answer group's canvas group sits on the right scroll, beside the cover button that
        // hides the answer.
        page.Bind("leftScroll", left).Bind("rightScroll", right).Bind("answerCover", cover).Bind("answerGroup", right.gameObject.AddComponent<CanvasGroup>())
            .Bind("leftTitleText", Text("leftTitleText", page.transform, "提示")).Bind("rightTitleText", Text("rightTitleText", page.transform, "答案"));
        if (warning is not null) page.Bind("answerWarning", Text("answerWarning", page.transform, warning));
        // Registers the page's model as the exclusive input listener, so the page holds input.
        Input(model);
        return new(page, model, left, right, cover);
    }
}

/// <summary>Menus, system pages and control hints, run from the start on the stand-in game.</summary>
[Collection("host")]
public class MenuTests(Host host)
{
    /// <summary>
    /// Formats with the current culture, so expected values match whatever percent format that
    /// culture uses; 0.5 is read as fifty percent.
    /// </summary>
    private static string Percent(float value) => value.ToString("P0", CultureInfo.CurrentCulture);

    [Fact]
    public void SettingsReadsTitleHelpEachControlAndValueBrowsesWithTabAndFallsSilentWhenClosed()
    {
        // The screen is built fresh per test and disposed at the end of it, restoring every
        // override.
        using var s = new MenuScreen(host);
        var p = s.Settings();
        var opened = s.Show(p.Page);
        // Lines starting with that prefix are dropped before comparing. The page's title and help
        // come first, then the focused volume slider.
        Assert.Equal(["设置。" + Loc.Get("SettingsHelp"), "音量，" + Percent(0.5f)], opened.Where(l => !l.StartsWith("模组新增按键")).Take(2));
        Assert.Equal(p.Volume.gameObject, EventSystem.current!.currentSelectedGameObject);
        // The game moves the slider on Right.
        Assert.Equal("音量，" + Percent(0.6f), s.After(() => p.Volume.value = 0.6f).First());
        // Tab moves to the next control, which is read with its group label, its own label and its
        // state.
        Assert.Equal("显示模式，全屏，未选中", s.Step(KeyCode.Tab).First());
        Assert.Equal("显示模式，全屏，已选中", s.After(() => p.FullScreen.isOn = true).First());
        Assert.Equal("语言，简体中文", s.Step(KeyCode.Tab).First());
        // F4 opens the drop-down and reads the current option with the Selected text; a second F4
        // closes it and reads the control again.
        Assert.Equal("简体中文，" + Loc.Get("Selected"), s.Step(KeyCode.F4).First());
        Assert.True(p.Language.IsExpanded);
        Assert.Equal("语言，简体中文", s.Step(KeyCode.F4).First());
        Assert.False(p.Language.IsExpanded);
        Assert.Equal("确定", s.Step(KeyCode.Tab).First());
        // The unlabelled cancel button is read with the add-on's own name for it.
        Assert.Equal(Loc.Get("CloseSettings"), s.Step(KeyCode.Tab).First());
        Assert.Equal("确定", s.Step(KeyCode.LeftShift, KeyCode.Tab).First());

        s.Show(p.Page, false);
        // Once the page is hidden, Tab speaks nothing and the selection stays where it was.
        Assert.Empty(s.Step(KeyCode.Tab));
        Assert.Equal(p.Confirm.gameObject, EventSystem.current.currentSelectedGameObject);
    }

    [Fact]
    public void TheMenusReadStartUpProgressThenTheTitleWithItsArtworkAndSystemMenusAndFocusTheEnvelope()
    {
        // Describe restarts the host, so it must run before the screen is built.
        host.Describe(("MainMenuArtworkDescription", "主菜单背景画面。\n一艘帆船驶向港口。"));
        using var s = new MenuScreen(host);
        // The menu-art check is cached as passed for this test's scope.
        using var pass = Checks.Cache(Plugin.Instance!.Menu!, "_menuArtVerified", true);
        // The game starts with its start-up progress, then hides it.
        var progress = s.StartUp(out var bar);
        Assert.Equal(["正在检查更新。\\n35%"], progress("正在检查更新", "35%"));
        // Hiding the bar ends the start-up reads before the title appears.
        bar.gameObject.SetActive(false);

        var t = s.Title();
        s.TitleArtwork();
        s.Input(t.Page.viewModel!);
        var completed = ModRuntime.Settings!.Value.FirstRunCompleted;
        // Marks the first run complete so the title takes its regular path; the old value comes
        // back on Dispose.
        ModRuntime.Settings.Update(v => v.FirstRunCompleted = true);
        s.Undo(() => ModRuntime.Settings.Update(v => v.FirstRunCompleted = completed));
        // The title fades in, then the game makes its main group interactable.
        Assert.DoesNotContain("开始游戏", s.Show(t.Page));
        var focused = s.After(() => t.Main.interactable = true);
        // The envelope's help follows the first focus on the closed title, once, then the artwork's description.
        Assert.Equal(["开始游戏。" + Loc.Get("SecretEnvelopeHelp"), "主菜单背景画面。\\n一艘帆船驶向港口。"], focused.Take(2));
        Assert.Equal(t.Start.gameObject, EventSystem.current!.currentSelectedGameObject);
        Assert.Equal("设置", s.Select(t.Setting).First());
        Assert.Equal(Loc.Get("SecretEnvelope"), s.Select(t.Envelope).First());
        Assert.Equal("开始游戏", s.Select(t.Start).First());
        s.Show(t.Page, false);

        // The system menu names its buttons in its script model and fades in at its original place.
        var model = MenuScreen.Model("HotFix_Project.MenuPanel", ("saveBtn", null), ("loadBtn", null), ("settingBtn", null), ("mainPanelBtn", null),
            ("quitBtn", null), ("myCollectBtn", null), ("chapterSelectBtn", null), ("originalPosition", Vector3.zero));
        var system = s.View("MenuPanel", model);
        system.Bind("fadeInTweenTarget", system.gameObject.AddComponent<CanvasGroup>());
        var load = s.Button("loadBtn", system.transform, "读取游戏");
        model["saveBtn"] = s.Button("saveBtn", system.transform, "保存游戏");
        model["loadBtn"] = load;
        // Showing the menu reads the first named button, save.
        Assert.Equal("保存游戏", s.Show(system).First());
        Assert.Equal("读取游戏", s.Select(load).First());
        // R repeats the focused button.
        Assert.Equal("读取游戏", s.Step(KeyCode.R).First());
    }

    [Fact]
    public void ChapterSelectionReadsChapterAndNodeAsFocusMovesNoNodesAndTheF4Action()
    {
        using var s = new MenuScreen(host);
        var c = s.Chapters();
        // Reads title and help, then the selected chapter together with its selected node; the
        // first node's button takes focus.
        Assert.Equal(["章节选择。" + Loc.Get("ChapterHelp"), "第一章，序幕"], s.Show(c.Page).Take(2));
        Assert.Equal(c.NodeButtons[0].gameObject, EventSystem.current!.currentSelectedGameObject);
        // The model's selected node changes before focus moves, as the game does, so the move
        // reads the node alone.
        c.Model["<selectedNodeItem>k__BackingField"] = c.Nodes[1];
        Assert.Equal("第二幕", s.Select(c.NodeButtons[1]).First());
        // Next with no nodes reads the chapter with the NoAvailableNodes text.
        Assert.Equal("第二章，" + Loc.Get("NoAvailableNodes"), s.After(() => c.Next(1)).First());
        var clicks = 0;
        c.Shop.onClick.AddListener(() => clicks++);
        c.Shop.gameObject.SetActive(true);
        // With no nodes but a visible shop, the chapter reads with the shop's label.
        Assert.Equal("第三章，购买", s.After(() => c.Next(2)).First());
        // F4 presses the shop, as the single click count shows.
        s.Step(KeyCode.F4);
        Assert.Equal(1, clicks);
        Assert.Equal("第三章，购买", s.Step(KeyCode.R).First());
    }

    [Fact]
    public void TheStaffRollReadsEachLineOnceFullyInViewRRereadsAndStopPauses()
    {
        using var s = new MenuScreen(host);
        var (view, content) = s.StaffRoll();
        // The viewport spans -50..50; the roll scrolls up by raising its content.
        s.Staff(content, ("策划", 30), ("程序", -20), ("美术", -70), ("音乐", -100), ("鸣谢", -140));
        Assert.Equal(["策划", "程序"], s.Show(view));
        Assert.Equal(["美术", "音乐"], s.After(() => content.anchoredPosition = new Vector2(0, 60)));
        Assert.Equal(["程序。\\n美术。\\n音乐。"], s.Step(KeyCode.R));
        s.Step(KeyCode.LeftControl);
        Assert.Empty(s.After(() => content.anchoredPosition = new Vector2(0, 100)));
        Assert.Equal(["美术。\\n音乐。\\n鸣谢。"], s.Step(KeyCode.R));
    }

    [Fact]
    public void AStaffLineHiddenWhenTheRollOpensIsReadOnceItFadesIn()
    {
        using var s = new MenuScreen(host);
        var (view, content) = s.StaffRoll();
        var fade = content.gameObject.AddComponent<CanvasGroup>();
        fade.alpha = 0;
        s.Staff(content, ("策划", 30));
        // The line sits under a zero-alpha canvas group, so two frames after opening it is still
        // unread.
        Assert.Empty(s.After(() => view.gameObject.SetActive(true), 2));
        Assert.Equal(["策划"], s.After(() => fade.alpha = 1));
    }

    [Fact]
    public void APopUpReadsItsTitleAndBodyThenItsFocusedButtonAndRestoresALostFocus()
    {
        using var s = new MenuScreen(host);
        var (pop, rect, buttons) = s.PopUp("NormalPop", "提示", "是否覆盖这个存档？", ("MideBtn", "知道了"), ("LeftBtn", "取消"), ("RightBtn", "覆盖"));
        // The middle button is hidden, so the first active bottom button, LeftBtn, takes focus.
        buttons[0].gameObject.SetActive(false);
        Assert.Equal(["提示。\\n是否覆盖这个存档？", "取消"], s.Show(pop).Take(2));
        Assert.Equal(buttons[1].gameObject, EventSystem.current!.currentSelectedGameObject);
        Assert.Equal(["覆盖"], s.Select(buttons[2]));
        // Focus is lost; the game resizes the pop-up and its first button takes focus again.
        s.Select(null);
        Assert.Equal(["取消"], s.After(() => rect.sizeDelta = new Vector2(400, 300)));
        Assert.Equal(buttons[1].gameObject, EventSystem.current.currentSelectedGameObject);
        // R repeats the title and body, then the focused button.
        Assert.Equal(["提示。\\n是否覆盖这个存档？", "取消"], s.Step(KeyCode.R));
    }

    [Fact]
    public void TheSaveAndLoadPageReadsItsHeaderThenEachSlotAndItsDeleteMode()
    {
        using var s = new MenuScreen(host);
        var (page, body) = s.SaveLoad("读取存档");
        var auto = s.Slot(body, 0, "第一章 序幕", "2024/05/01 12:00");
        var one = s.Slot(body, 1);
        // Showing the page reads nothing; the game's focus on the first slot brings the header and
        // the slot.
        Assert.Empty(s.Show(page));
        // The game focuses the first slot.
        Assert.Equal(["读取存档", "自动存档，第一章 序幕，2024/05/01 12:00"], s.Select(auto.Button).Take(2));
        // An empty slot reads its name from GetUIText with the empty text.
        Assert.Equal("存档一，暂无存档", s.Select(one.Button).First());
        Assert.Equal(string.Format(Loc.Get("DeleteSaveAction"), "存档一，暂无存档"),
            s.After(() => { auto.Delete.SetActive(true); one.Delete.SetActive(true); }).First());
        Assert.Equal(string.Format(Loc.Get("DeleteSaveAction"), "自动存档，第一章 序幕，2024/05/01 12:00"), s.Select(auto.Button).First());
    }

    [Fact]
    public void ThePanelHoldsTheGamesOwnPauseAndInputUntilTheConfirmKeyIsReleased()
    {
        using var s = new MenuScreen(host);
        var game = MenuScreen.Model("HotFix_Project.GameController", ("paused", false));
        // GameController gets a static instance, and its pause and resume methods flip the paused
        // field, so the test can see whether the add-on called them.
        var controller = MenuScreen.Domain.Declare("HotFix_Project.GameController").Static("Instance", game)
            .Method("PauseGame", 0, (self, _) => { ((ILTypeInstance)self!)["paused"] = MenuScreen.Box(true); return null; })
            .Method("ResumeGame", 0, (self, _) => { ((ILTypeInstance)self!)["paused"] = MenuScreen.Box(false); return null; });
        s.Undo(() => controller.Static("Instance", null));
        // Registered after the controller's undo, so it runs first: the panel is closed while the
        // controller still exists.
        s.Undo(() => { while (Plugin.Instance!.Panel!.Active) host.Press(KeyCode.Escape); });
        var input = BasicFunction.VirtualControllerManager.Ins!;
        // F1 opens the panel, which pauses the game and disables the game's input and the event
        // system.
        host.Press(KeyCode.F1);
        Assert.True(game["paused"]!.Unbox<bool>());
        Assert.False(input.InputActivated);
        Assert.False(input.enabled);
        Assert.False(EventSystem.current!.enabled);
        // Escape closes the panel while Enter is still held: everything waits for its release.
        host.Frame(KeyCode.Escape);
        // Escape closed the panel, but while Return is held the pause and the disabled input stay
        // in place.
        host.Frame(KeyCode.Return);
        host.Frame(KeyCode.Return);
        Assert.True(Plugin.Instance!.Pause!.IsPaused);
        Assert.True(game["paused"]!.Unbox<bool>());
        // The first frame with no key down releases everything together.
        host.Frame();
        Assert.False(Plugin.Instance.Pause.IsPaused);
        Assert.False(game["paused"]!.Unbox<bool>());
        Assert.True(input.InputActivated);
        Assert.True(input.enabled);
        Assert.True(EventSystem.current.enabled);
    }

    [Fact]
    public void TheCursorClicksWhenFocusMovesWithinAKnownPanelAndStaysSilentInASilentOne()
    {
        using var s = new MenuScreen(host);
        var files = s.View("SaveOrLoadGamePage", MenuScreen.Model("HotFix_Project.SaveOrLoadGamePage"));
        var first = s.Button("file1", files.transform, "存档一");
        var second = s.Button("file2", files.transform, "存档二");
        var settings = s.Settings();
        // Both pages hold input, but only the save page makes a sound when focus moves.
        s.Input(files.viewModel!, settings.Model);
        s.Show(files);
        var played = StandIn.Audio.Played.Count;
        // The first selection after opening is silent; each later move within the panel plays one
        // sound.
        s.Select(first);
        Assert.Equal(played, StandIn.Audio.Played.Count);
        s.Select(second);
        Assert.Equal(played + 1, StandIn.Audio.Played.Count);
        s.Select(first);
        Assert.Equal(played + 2, StandIn.Audio.Played.Count);

        s.Show(files, false);
        s.Show(settings.Page);
        s.Select(settings.FullScreen);
        s.Select(settings.Language);
        // Focus moves on the settings page add no sound.
        Assert.Equal(played + 2, StandIn.Audio.Played.Count);
    }

    [Fact]
    public void ControlHintsAreReadOncePerPageOnEveryChangeOrNeverAsF2CyclesWithTheModsKeys()
    {
        // A fresh launch: no page has been visited yet.
        host.Restart();
        Assert.Equal(0, ModRuntime.Settings!.Value.HintMode);
        using var s = new MenuScreen(host);
        var p = s.Settings();
        s.ControlHint(p.Page, "返回上一页");
        // The hint text is laid out in the frame the page shows, and read in the next.
        string[] Open() => s.After(() => p.Page.gameObject.SetActive(true), 2).Where(l => !l.StartsWith("设置") && !l.StartsWith("音量")).ToArray();
        string[] Reopen() { s.Show(p.Page, false); return Open(); }
        var keys = Loc.Get("ControlPrefix") + Loc.Get("ControlBrowse");
        // First visit: the mod's keys for the page at once, the game's hint once it is drawn.
        Assert.Equal([keys, "返回上一页"], Open());
        // Mode 0 reads hints once per page, so a second visit is silent.
        Assert.Empty(Reopen());
        s.Step(KeyCode.F2);
        // After one F2, every opening reads the game's hint and the mod's keys joined together.
        Assert.Equal(["返回上一页。\\n" + keys + "。"], Reopen());
        Assert.Equal(["返回上一页。\\n" + keys + "。"], Reopen());
        s.Step(KeyCode.F2);
        Assert.Empty(Reopen());
        s.Step(KeyCode.F2);
        // A third F2 wraps the mode back to 0.
        Assert.Equal(0, ModRuntime.Settings.Value.HintMode);
    }

    [Fact]
    public void AHintPageReadsItsHintAndWarningThenTheAnswerOnceUncoveredAndItsClueDiagramOnlyWhereTheDiagramsCheckPasses()
    {
        using var s = new MenuScreen(host);
        // The second answer line isn't read as text; it names the clue diagram below.
        var h = s.Hint(["线索在书房", "留意钟表"], ["凶手是管家", "c3cecf1c90672d74ba705058da5cf153*"], "查看答案会影响评价");
        // The clue diagram the answer names, drawn in the answer, and the game's names for its clues.
        var diagram = s.Add<Image>("diagram", h.Right.transform);
        diagram.sprite = new Sprite { name = "C5_xiansuoguanlian", rect = new Rect(0, 0, 518, 275), texture = new Texture2D { name = "C5_xiansuoguanlian", width = 518, height = 275 } };
        // GetMultiLanguageStr answers 线索 followed by the part of its second argument before the
        // first underscore, which gives the clue names in the expected reading.
        s.Script("HotFix_Project.UIUtil", "GetMultiLanguageStr", 2, args => (IlString)("线索" + args[1]!.ToString().Split('_')[0]));
        s.Show(h.Page);
        // Filling the scrolls reads the hint side with the warning, while the answer stays under
        // its cover.
        Assert.Equal(["提示。\\n线索在书房。\\n留意钟表。\\n查看答案会影响评价。"], s.After(h.Fill).Take(1));
        // The diagram's asset hash refuses on the stand-in: the answer says a picture was not read.
        Assert.Equal(["答案。\\n凶手是管家。\\n" + Loc.Get("ImagesNotRead")], s.After(() => h.Cover.gameObject.SetActive(false)));
        Assert.Equal(["提示。\\n线索在书房。\\n留意钟表。\\n答案。\\n凶手是管家。\\n" + Loc.Get("ImagesNotRead")], s.Step(KeyCode.R));
        // Passed, the diagram is read as its linked clues by the game's names.
        using var pass = Checks.Pass(typeof(BelbeMex.Hint.HintAnswerDiagramAccess), "Sources");
        Assert.Equal(["提示。\\n线索在书房。\\n留意钟表。\\n答案。\\n凶手是管家。\\n线索关联图。\\n线索4经由线索5关联到线索14。\\n线索14经由线索3关联到线索17。\\n" +
            "线索17经由线索1关联到线索20。\\n线索20经由线索6关联到线索22。\\n线索2经由线索9关联到线索15。\\n线索15经由线索8关联到线索21。\\n" +
            "线索22经由线索21关联到线索23。\\n线索23经由线索10关联到线索24。\\n线索24经由线索7关联到线索25。"], s.Step(KeyCode.R));
    }

    [Fact]
    public void TheDeveloperMessageReadsItsPictureOnceAndTheBracketsStepThroughItsLines()
    {
        host.Describe(("DeveloperMessagePicture", "开发者留言图片。\n感谢游玩。\n\n我们下次再见。"));
        using var s = new MenuScreen(host);
        // The message-art check is cached as passed for this scope, so the picture description is
        // read.
        using var pass = Checks.Cache(Plugin.Instance!.DeveloperMessage!, "_verified", true);
        var page = s.View("DeveloperMessage", MenuScreen.Model("HotFix_Project.DeveloperMessage"));
        var image = s.Add<Image>("message", page.transform);
        image.sprite = new Sprite { name = "message_cn", rect = new Rect(0, 0, 2048, 922) };
        s.Input(page.viewModel!);
        // The blank line in the description is left out of the joined reading.
        Assert.Equal("开发者留言图片。\\n感谢游玩。\\n我们下次再见。", s.Show(page).Last());
        // A later change to the image does not read the picture again.
        Assert.DoesNotContain(s.After(() => image.color = Color.white), l => l.StartsWith("开发者留言图片"));
        // ] steps forward from the first line and wraps back to it after the last; [ steps back
        // from there to the last line.
        Assert.Equal(["感谢游玩。"], s.Step(KeyCode.RightBracket));
        Assert.Equal(["我们下次再见。"], s.Step(KeyCode.RightBracket));
        Assert.Equal(["开发者留言图片。"], s.Step(KeyCode.RightBracket));
        Assert.Equal(["我们下次再见。"], s.Step(KeyCode.LeftBracket));
        Assert.Equal(["开发者留言图片。\\n感谢游玩。\\n我们下次再见。"], s.Step(KeyCode.R));
    }

    [Fact]
    public void TheDeveloperMessageStaysSilentWhereItsArtHashRefusesAndLeavesTheBracketsToOthers()
    {
        using var s = new MenuScreen(host);
        var page = s.View("DeveloperMessage", MenuScreen.Model("HotFix_Project.DeveloperMessage"));
        s.Add<Image>("message", page.transform).sprite = new Sprite { name = "message_cn", rect = new Rect(0, 0, 2048, 922) };
        s.Input(page.viewModel!);
        // Neither showing the page, the bracket keys nor R reads the picture when the art check
        // isn't forced to pass.
        var said = s.Show(page).Concat(s.Step(KeyCode.RightBracket)).Concat(s.Step(KeyCode.LeftBracket)).Concat(s.Step(KeyCode.R)).ToArray();
        Assert.DoesNotContain(said, l => l.StartsWith("开发者留言图片"));
    }

    [Fact]
    public void EachScreenTurnsItsReadingOffAfterAnErrorSaysSoOnceAndStaysOff()
    {
        try
        {
            using var s = new MenuScreen(host);
            // Each page lacks what its reader needs: a script model, a model field, a binding, a known slot.
            Assert.Contains(Loc.Get("SettingsFailed"), s.Show(s.View("SettingPage", null)));
            Assert.Contains(Loc.Get("ChapterFailed"), s.Show(s.View("ChapterPanel", MenuScreen.Model("HotFix_Project.ChapterPanel.Broken"))));
            Assert.Contains(Loc.Get("ModuleFailed"), s.Show(s.View("MenuPanel", MenuScreen.Model("HotFix_Project.MenuPanel.Broken"))));
            Assert.Contains(Loc.Get("HintFailed"), s.Show(s.View("HintSystem.HintContentPage", MenuScreen.Model("HotFix_Project.HintSystem.HintContentPage"))));
            var (save, body) = s.SaveLoad("读取存档");
            // Slot 11 has no GetUIText name, which makes the save-load reader fail when the slot
            // is selected.
            var slot = s.Slot(body, 11);
            s.Show(save);
            Assert.Contains(Loc.Get("SaveLoadFailed"), s.Select(slot.Button));

            // Once off, a well-formed settings page and a second failure stay silent.
            var p = s.Settings();
            // After the failures, a complete settings page and another broken one both stay
            // silent.
            var said = s.Show(p.Page).Concat(s.Step(KeyCode.Tab)).Concat(s.Show(s.View("SettingPage", null))).ToArray();
            Assert.DoesNotContain(said, l => l.StartsWith("设置") || l.StartsWith("音量") || l.StartsWith("显示模式"));
        }
        finally { host.Restart(); }
    }

    [Fact]
    public void SettingsSkipsDisabledControlsIgnoresKeysWhileThePageDoesAndLetsGoWhenFocusLeaves()
    {
        using var s = new MenuScreen(host);
        var p = s.Settings();
        // A disabled control is skipped by Tab but is named unavailable if the game focuses it.
        p.FullScreen.interactable = false;
        s.Show(p.Page);
        Assert.Equal("语言，简体中文", s.Step(KeyCode.Tab).First());
        // The game may still focus it: it is named unavailable.
        Assert.Equal("显示模式，全屏，未选中，" + Loc.Get("Unavailable"), s.Select(p.FullScreen).First());
        // With keyInputEnable false, the page's Tab and R do nothing.
        p.Model["keyInputEnable"] = MenuScreen.Box(false);
        Assert.Empty(s.Step(KeyCode.Tab));
        Assert.Empty(s.Step(KeyCode.R));
        p.Model["keyInputEnable"] = MenuScreen.Box(true);
        // While the page fades its reads wait; fully shown again, browsing resumes from the first usable control.
        p.Group.alpha = 0.5f;
        Assert.Empty(s.Step(KeyCode.Tab));
        p.Group.alpha = 1f;
        Assert.Equal("音量，" + Percent(0.5f), s.Step(KeyCode.Tab).First());
        // Focus leaves the page: speech stops; coming back to the same control reads it again.
        var mark = host.Mark();
        s.Select(s.Button("outside", s.Root.transform, "别处"));
        // Leaving the page produces a SILENCE line, and coming back to the same control reads it
        // again.
        Assert.Contains("SILENCE", host.SpokenSince(mark));
        Assert.Equal("音量，" + Percent(0.5f), s.Select(p.Volume).First());
    }

    [Fact]
    public void StartUpProgressIsReadPerStageAndTenPercentStepOnF6UntilStoppedAndNoLongerOnceHidden()
    {
        using var s = new MenuScreen(host);
        var progress = s.StartUp(out var bar);
        // The first value is read; 38 stays within the same ten as 35, while 41 reaches the next
        // ten and is read.
        progress("正在检查更新", "35%");
        Assert.Empty(progress("正在检查更新", "38%"));
        Assert.Equal(["正在检查更新。\\n41%"], progress("正在检查更新", "41%"));
        // A changing byte count is the same stage.
        Assert.Equal(["正在下载资源 12MB/40MB。\\n41%"], progress("正在下载资源 12MB/40MB", "41%"));
        // Only the byte count changed, so the stage is the same, and 42 stays in the same ten; F6
        // reads the current state on demand.
        Assert.Empty(progress("正在下载资源 13MB/40MB", "42%"));
        Assert.Equal(["正在下载资源 13MB/40MB。\\n42%"], s.Step(KeyCode.F6));
        // Stopped, it stays quiet until the stage changes.
        s.Step(KeyCode.LeftControl);
        // After the stop, even crossing into a new ten stays silent until a new stage arrives.
        Assert.Empty(progress("正在下载资源 20MB/40MB", "55%"));
        Assert.Equal(["正在解压。\\n60%"], progress("正在解压", "60%"));
        bar.gameObject.SetActive(false);
        // Once the bar is hidden, F6 has nothing to read.
        Assert.Empty(s.Step(KeyCode.F6));
    }

    [Fact]
    public void TheTitleHoldsItsReadsUnderAnotherMenuPageAndRepeatsOrSaysNothingIsFocused()
    {
        using var s = new MenuScreen(host);
        var t = s.Title();
        s.Show(t.Page);
        s.After(() => t.Main.interactable = true);
        Assert.Equal("开始游戏", s.Step(KeyCode.R).First());
        // A menu page over the title holds the title's reads and R.
        var over = s.View("MainPageMenuPanelCtrl", MenuScreen.Model("HotFix_Project.MainPageMenuPanelCtrl"));
        s.Show(over);
        Assert.DoesNotContain("设置", s.Select(t.Setting));
        Assert.Empty(s.Step(KeyCode.R));
        // The page over it closes: the title reads where focus now is.
        Assert.Equal("设置", s.Show(over, false).First());
        s.Select(null);
        // With nothing selected, R reads the NoFocus text.
        Assert.Equal(Loc.Get("NoFocus"), s.Step(KeyCode.R).First());
    }

    [Fact]
    public void ChapterSelectionWaitsForItsPanelToSettleAndForAPageOverItToClose()
    {
        using var s = new MenuScreen(host);
        var c = s.Chapters();
        // Moved off its place, the panel counts as still sliding, so neither opening nor R reads
        // it.
        c.Body.anchoredPosition = new Vector2(0, -600);
        Assert.DoesNotContain(s.Show(c.Page), l => l.StartsWith("章节选择") || l.StartsWith("第一章"));
        Assert.DoesNotContain(s.Step(KeyCode.R), l => l.StartsWith("第一章"));
        // The panel slides into place.
        Assert.Equal(["章节选择。" + Loc.Get("ChapterHelp"), "第一章，序幕"], s.After(() => c.Body.anchoredPosition = Vector2.zero).Take(2));
        // A loading hint opens over it: the next chapter waits until it closes.
        var loading = s.View("LoadAssetHintPanel", MenuScreen.Model("HotFix_Project.LoadAssetHintPanel"));
        // A loading hint over the panel holds the next chapter's reading until the hint closes.
        s.Show(loading);
        Assert.Empty(s.After(() => c.Next(1)));
        Assert.Equal("第二章，" + Loc.Get("NoAvailableNodes"), s.Show(loading, false).First());
    }

    [Fact]
    public void APopUpWithoutAButtonStaysSilentAndTheContinuePageSpeaksOverOthersThenHandsBack()
    {
        using var s = new MenuScreen(host);
        // A pop-up with no buttons is not read at all.
        var mute = s.PopUp("NormalPop", null, "没有按钮的提示").View;
        Assert.DoesNotContain(s.Show(mute), l => l.Contains("没有按钮"));
        s.Show(mute, false);
        var pop = s.PopUp("NormalPop", null, "存档已损坏", ("RightBtn", "确定")).View;
        Assert.Equal(["存档已损坏。", "确定"], s.Show(pop).Take(2));
        // The continue page has an empty label on its button and reads its own text instead;
        // hiding it hands focus and speech back to the pop-up below.
        var resume = s.PopUp("ContinuePage", null, null, ("backBtn", "")).View;
        resume.Bind("btnText", s.Text("btnText", resume.transform, "按任意键继续"));
        Assert.Equal("按任意键继续", s.Show(resume).First());
        Assert.Equal("确定", s.Show(resume, false).First());
        var mark = host.Mark();
        // Ctrl on its own produces a SILENCE line.
        host.Press(KeyCode.LeftControl);
        Assert.Contains("SILENCE", host.SpokenSince(mark));
        // A pop-up over another outlives it; the one that opens next is the newest.
        var over = s.PopUp("NormalPop", null, "是否覆盖？", ("RightBtn", "覆盖")).View;
        s.Show(over);
        // The pop-up shown earlier closes under the newer one, and a pop-up opened after that is
        // read as the newest.
        s.Show(pop, false);
        Assert.Equal(["存档已覆盖。", "知道了"], s.Show(s.PopUp("NormalPop", null, "存档已覆盖", ("RightBtn", "知道了")).View).Take(2));
    }

    [Fact]
    public void TheSaveAndLoadPageWaitsForItsBodyToSettleAndReturnsToTheLastSlotAfterAPopUp()
    {
        using var s = new MenuScreen(host);
        var (page, body) = s.SaveLoad("保存进度");
        // The body starts away from originPosition, so selecting a slot reads nothing until it
        // slides back to zero.
        body.localPosition = new Vector3(0, -800);
        var slot = s.Slot(body, 1);
        s.Show(page);
        Assert.Empty(s.Select(slot.Button));
        // The body slides to its original place.
        Assert.Equal(["保存进度", "存档一，暂无存档"], s.After(() => body.localPosition = Vector3.zero).Take(2));
        // A confirmation pops up over it, takes focus, and closes.
        var pop = s.PopUp("NormalPop", null, "是否保存到这里？", ("RightBtn", "保存")).View;
        Assert.Equal(["是否保存到这里？", "保存"], s.Show(pop).Take(2));
        // Closing the confirmation returns reading and focus to the slot that was focused before
        // it.
        Assert.Equal("存档一，暂无存档", s.Show(pop, false).First());
        Assert.Equal(slot.Button.gameObject, EventSystem.current!.currentSelectedGameObject);
    }

    [Fact]
    public void ControlHintsLeaveOutKeysTheGameReservesAndWaitOutALoadingScreen()
    {
        using var s = new MenuScreen(host);
        var mode = ModRuntime.Settings!.Value.HintMode;
        var config = BasicFunction.VirtualControllerManager.Ins!.KeyConfig!;
        var keys = config.Params!;
        // Mode 1 reads hints on every opening; the old mode and the key config are restored on
        // Dispose.
        ModRuntime.Settings.Update(v => v.SetHintMode(1));
        s.Undo(() => ModRuntime.Settings.Update(v => v.SetHintMode(mode)));
        s.Undo(() => config.Params = keys);
        var p = s.Settings();
        s.ControlHint(p.Page, "返回上一页");
        string[] Open() => s.After(() => p.Page.gameObject.SetActive(true), 2).Where(l => !l.StartsWith("设置") && !l.StartsWith("音量")).ToArray();
        // The game moves down with Tab too: Tab is the game's key on this page, no longer the mod's.
        config.Params = keys.Append(new BasicFunction.KeyParam { Operate = "Down", BKey = new[] { KeyCode.Tab } }).ToArray();
        Assert.Equal(["按Tab浏览。", "返回上一页"], Open());
        config.Params = keys;
        s.Show(p.Page, false);
        var loading = s.View("SceneLoadingScreen_Normal", MenuScreen.Model("HotFix_Project.SceneLoadingScreen_Normal"));
        s.Show(loading);
        // Under a loading screen the hint is held back, and it is read when the loading screen
        // closes.
        Assert.Empty(Open());
        Assert.Equal(["返回上一页。\\n" + Loc.Get("ControlPrefix") + Loc.Get("ControlBrowse") + "。"], s.Show(loading, false));
    }

    [Fact]
    public void AStoppedHintPageStaysQuietUntilItsAnswerIsUncovered()
    {
        using var s = new MenuScreen(host);
        var h = s.Hint(["先去码头"], ["船票在箱子里"]);
        s.Show(h.Page);
        Assert.Equal("提示。\\n先去码头。", s.After(h.Fill).First());
        // After the stop, refilling the hint side stays quiet.
        s.Step(KeyCode.LeftControl);
        h.Model["<LeftConfigs>k__BackingField"] = MenuScreen.Strings("先去码头", "再找船长");
        Assert.Empty(s.After(h.Fill));
        // Uncovering the answer reads hint and answer together, including the line added while
        // stopped.
        Assert.Equal(["提示。\\n先去码头。\\n再找船长。\\n答案。\\n船票在箱子里。"], s.After(() => h.Cover.gameObject.SetActive(false)).Take(1));
    }

    [Fact]
    public void TheCursorStaysSilentInAPanelThatDoesNotHoldInput()
    {
        using var s = new MenuScreen(host);
        var files = s.View("SaveOrLoadGamePage", MenuScreen.Model("HotFix_Project.SaveOrLoadGamePage"));
        var first = s.Button("file1", files.transform, "存档一");
        var second = s.Button("file2", files.transform, "存档二");
        s.Input(MenuScreen.Model("HotFix_Project.OtherPage"));
        s.Show(files);
        var played = StandIn.Audio.Played.Count;
        s.Select(first);
        s.Select(second);
        Assert.Equal(played, StandIn.Audio.Played.Count);
    }

    [Fact]
    public void ThePromptLanguageIgnoresUnknownValuesFollowsLaunchCompleteFallsBackFromABadSettingAndStopsAfterAnError()
    {
        string? language = "XX";
        // The language manager answers the current value of language and throws when it is null.
        var type = MenuScreen.Domain.Declare("HotFix_Project.LanguageManager")
            .Method("GetCurrentLanguageStr", 0, (_, _) => language is null ? throw new InvalidOperationException("language manager broken") : (IlString)language);
        type.Static("ins", type.Instantiate());
        try
        {
            var log = host.LogMark();
            StandIn.GameEvents.Raise("changeLanguageType");
            StandIn.GameEvents.Raise("changeLanguageType");
            // An unknown value leaves the prompt language unchanged and is logged only once across
            // both events.
            Assert.Equal("zh-CN", Loc.Culture.Name);
            Assert.Single(host.LogSince(log), l => l.Contains("PROMPT_LANGUAGE_UNRECOGNIZED value=XX"));
            language = "EN";
            // LaunchComplete also makes the prompt language follow the game.
            StandIn.GameEvents.Raise("LaunchComplete");
            Assert.Equal("en", Loc.Culture.Name);

            language = "JP";
            log = host.LogMark();
            // The override cannot be parsed as a culture, so it is logged and the prompt language
            // keeps following the game.
            host.Restart(() => host.Configure("Speech", "PromptLanguage", "not a culture!"));
            Assert.Contains(host.LogSince(log), l => l.Contains("PROMPT_LANGUAGE_INVALID_OVERRIDE"));
            Assert.Equal("ja", Loc.Culture.Name);
            // The language manager fails: following stops for the rest of the session.
            language = null;
            // The throwing manager is logged, and after that later language events are ignored.
            StandIn.GameEvents.Raise("changeLanguageType");
            Assert.Contains(host.LogSince(log), l => l.Contains("PROMPT_LANGUAGE_SYNC_FAILED"));
            language = "CN";
            StandIn.GameEvents.Raise("changeLanguageType");
            Assert.Equal("ja", Loc.Culture.Name);
        }
        finally
        {
            type.Static("ins", null);
            // Clears the instance, restores the auto setting with a restart, and resets the
            // culture so later tests read in the default language.
            host.Restart(() => host.Configure("Speech", "PromptLanguage", "auto"));
            Loc.Culture = CultureInfo.GetCultureInfo("zh-CN");
        }
    }
}
