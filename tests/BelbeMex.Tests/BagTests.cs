/*
 * Builds the game's bag, collection, status and mini-game pages from script views under one
 * inactive root, then drives them frame by frame and checks the lines the host reports as spoken.
 * BagScreen holds the shared setup: the input manager model whose listener lists decide which
 * pages hold input, direction inputs added to the key config, and the static fields and script
 * methods it replaces. It records each such change in an undo list that Dispose runs backwards.
 * Its nested classes and static helpers each build one page and expose the views, texts and
 * buttons a test changes to act as the game. Each test builds a screen in a using block, calls
 * Show, then alternates After (game changes) and Press (keys) and compares the returned lines;
 * BagTests.Dispose also fails a test whose log shows a helper switched off that the test did not
 * name.
 */
using BasicFunction;
using BelbeMex.SystemUi;
using Il2CppInterop.Runtime;
using ILRuntime.Runtime.Intepreter;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static BelbeMex.Tests.BagScreen;
using List = Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object>;
using Obj = Il2CppSystem.Object;

namespace BelbeMex.Tests;

/// <summary>
/// The game's side of the bag, collection and status pages, built with the stand-ins under one
/// inactive root: script views with their models and bindings, the input manager's listener
/// groups, the controller's direction inputs and the game methods a page calls, and below them
/// each page as the game builds it. Dispose puts back every static value, key and method it
/// changed and destroys the root.
/// </summary>
internal sealed class BagScreen : IDisposable
{
    /// <summary>
    /// The script domain every type, field and method here is declared on; the property reads
    /// MainEnter.Instance on each use, so every helper sees the domain it holds at that moment.
    /// </summary>
    private static ILRuntime.Runtime.Enviorment.AppDomain Domain => MainEnter.Instance.appdomain;
    /// <summary>
    /// Restore actions, one per change to shared state. Dispose runs them last to first, so a
    /// static set twice ends at its value from before the first set: with f at A, Static(f, 1)
    /// stores A, Static(f, 2) stores 1, and the reverse run writes 1, then A.
    /// </summary>
    private readonly List<Action> _undo = new();
    /// <summary>
    /// The input manager's model; Input and Nonexclusive rewrite its listener lists to say which
    /// pages receive input.
    /// </summary>
    private readonly ILTypeInstance _input;
    /// <summary>
    /// Every page built through the instance overloads sits under this root; it starts inactive, so
    /// no view under it is enabled until Show.
    /// </summary>
    public GameObject Root { get; } = new("BagTestRoot");
    /// <summary>
    /// The game's controller singleton, read once when the screen is built; Bind changes its key
    /// config, and OnOperate and OnRelease add to its operate events.
    /// </summary>
    public VirtualControllerManager Controller { get; } = VirtualControllerManager.Ins!;

    public BagScreen()
    {
        // Deactivated before anything is added, so the views built next under it wait for Show
        // instead of enabling one by one.
        Root.SetActive(false);
        // The manager starts with an empty exclusive stack, no non-exclusive or privileged
        // listeners, and the field behind CanDispatchNonExclusive set to true.
        _input = Model("HotFix_Project.UserInput.UserInputManager", ("exclusiveListenerGroupStack", new List()),
            ("nonexclusiveListenerList", new List()), ("privilegeListenerList", new List()), ("<CanDispatchNonExclusive>k__BackingField", true));
        // Made the manager's singleton, so game code reading the instance finds this model;
        // Dispose puts the earlier instance back.
        Static("HotFix_Project.UserInput.UserInputManager", "_instance", _input);
        // The one-argument IsVisible answers false for every argument while this screen lives.
        Method("HotFix_Project.UserInput.UserInputManager", "IsVisible", 1, _ => false);
        // The game's direction inputs, bound to the arrow keys as the game binds them.
        Bind(("Up", KeyCode.UpArrow), ("Down", KeyCode.DownArrow), ("Left", KeyCode.LeftArrow), ("Right", KeyCode.RightArrow));
    }

    /// <summary>Adds inputs to the game's key config; Dispose gives the config back its own inputs.</summary>
    public void Bind(params (string Input, KeyCode Key)[] inputs)
    {
        // Bind adds to whatever the config holds now, so calls stack: with ten inputs configured,
        // the constructor's four arrows make fourteen and a later Bind(("Bag", KeyCode.R)) makes
        // fifteen.
        var config = Controller.KeyConfig!;
        var before = config.Params!;
        config.Params = before.Concat(inputs.Select(p => new KeyParam { Operate = p.Input, BKey = new[] { p.Key } })).ToArray();
        // Restores the array captured before this call; with the reverse undo, the constructor's
        // capture is restored last, giving the config back its own inputs.
        _undo.Add(() => config.Params = before);
    }

    /// <summary>A script object of the named type with these field values (declared on the type).</summary>
    public static ILTypeInstance Model(string type, params (string Name, object? Value)[] fields)
    {
        // A name without a dot gets the HotFix_Project prefix, so "BagPanel" declares
        // HotFix_Project.BagPanel while "HotFix_Project.UserInput.UserInputManager" is kept as
        // written. Only the field names passed are declared on the script.
        var script = Domain.Declare(type.Contains('.') ? type : "HotFix_Project." + type).Fields(fields.Select(f => f.Name).ToArray());
        var model = script.Instantiate();
        // Each value goes through Box, so a value of an unlisted type throws here, before the
        // model is returned.
        foreach (var (name, value) in fields) model[name] = Box(value);
        return model;
    }

    /// <summary>
    /// Turns a managed value into the runtime object a script field or method result holds. Null
    /// stays null, runtime objects pass through unchanged, strings become runtime strings, and
    /// bool, int, float and Vector3 are boxed. Any other type, a double or a long for instance,
    /// throws ArgumentException, so callers write 1.5f rather than 1.5.
    /// </summary>
    public static Obj? Box(object? value) => value switch
    {
        null => null,
        Obj native => native,
        string text => (Il2CppSystem.String)text,
        bool flag => flag.BoxIl2CppObject(),
        int number => number.BoxIl2CppObject(),
        float number => number.BoxIl2CppObject(),
        Vector3 vector => vector.BoxIl2CppObject(),
        _ => throw new ArgumentException("Cannot box " + value.GetType()),
    };

    /// <summary>
    /// A runtime list holding these items in order; the pages share such lists with their models,
    /// so items added later appear in the model too.
    /// </summary>
    public static List Items(params Obj[] items) => new(items);

    /// <summary>Sets a static field of a script type; Dispose puts the earlier value back.</summary>
    public void Static(string type, string field, object? value)
    {
        // Unlike Model, the type name is used exactly as given, so callers write the full
        // HotFix_Project name.
        var script = Domain.Declare(type);
        var flags = Il2CppSystem.Reflection.BindingFlags.Static | Il2CppSystem.Reflection.BindingFlags.Public | Il2CppSystem.Reflection.BindingFlags.NonPublic;
        // The value before the change, read by reflection over public and non-public static
        // fields. When no field of that name is found, the captured value is null, and undo writes
        // null back.
        var before = script.ReflectionType.GetField(field, flags)?.GetValue(null);
        // The new value is boxed like a model field, so ints, bools, floats, strings, runtime
        // objects and null are accepted.
        script.Static(field, Box(value));
        _undo.Add(() => script.Static(field, before));
    }

    /// <summary>Registers a game method for this screen; afterwards it answers as it did before.</summary>
    public void Method(string type, string name, int count, Func<Obj?[], object?> body)
    {
        var script = Domain.Declare(type);
        // Whatever the type answers for this name and argument count before the registration, kept
        // so calls can be handed on after Dispose.
        var previous = script.GetMethod(name, count, true);
        // Captured by the body below. Undo only flips this flag: the registration stays in place
        // but from then on forwards each call to the earlier method, or answers null when there
        // was none.
        var live = true;
        // While live, the test's body receives the arguments without the instance, and its result
        // is boxed, so it must return null or a type Box accepts.
        script.Method(name, count, (self, args) => live ? Box(body(args)) : previous is null ? null : Call(previous, self, args));
        _undo.Add(() => live = false);
    }

    /// <summary>
    /// Runs a script method the way the runtime calls it: it pushes the instance first, then each
    /// argument in order, invokes, and reads the result as a runtime object. The invocation context
    /// is disposed when the method returns.
    /// </summary>
    private static Obj? Call(ILRuntime.CLR.Method.IMethod method, Obj? self, Obj?[] args)
    {
        using var call = Domain.BeginInvoke(method);
        call.PushObject(self);
        foreach (var arg in args) call.PushObject(arg);
        call.Invoke();
        return call.ReadObject<Obj>();
    }

    /// <summary>The game's reaction to one of its inputs going down (a selection moving, a page turning).</summary>
    public void OnOperate(string input, Action action)
    {
        // A managed delegate converted to the runtime action type. The action runs only when the
        // operate name matches exactly, so OnOperate("Down", …) ignores "Up", "Left" and every
        // other input.
        Il2CppSystem.Action<string> listener = new Action<string>(value => { if (value == input) action(); });
        Controller.EventCommonOperate += listener;
        // Removal needs the same delegate instance that was added, which is why the listener is
        // held in a local rather than built again.
        _undo.Add(() => Controller.EventCommonOperate -= listener);
    }

    /// <summary>The game's reaction to one of its inputs being released.</summary>
    public void OnRelease(string input, Action action)
    {
        // The same name filter as OnOperate, on the event raised when an input goes back up; the
        // mystery test moves its selection on this event.
        Il2CppSystem.Action<string> listener = new Action<string>(value => { if (value == input) action(); });
        Controller.EventCommonOperateUp += listener;
        _undo.Add(() => Controller.EventCommonOperateUp -= listener);
    }

    /// <summary>The game's own state around a mini-game: not paused, no timeline, no temporary page, no dialogue.</summary>
    public void Playing()
    {
        // The GameController instance becomes a model that declares only paused, set to false.
        Static("HotFix_Project.GameController", "Instance", Model("GameController", ("paused", false)));
        // Null instances stand for no running timeline and no interlude page.
        Static("HotFix_Project.TimelineManager", "instance", null);
        Static("HotFix_Project.UITemporaryManager", "interlude", null);
        // The temporary manager's showing property is answered false through its getter method,
        // which takes no arguments.
        Method("HotFix_Project.UITemporaryManager", "get_AnyTemporaryUIShowing", 0, _ => false);
        // No dialogue is showing; the mystery test later sets this to true and expects its R to
        // say nothing of the mystery.
        Static("HotFix_Project.UIDialogBase", "<IsShowing>k__BackingField", false);
    }

    /// <summary>The pages that hold the game's exclusive input now (the top listener group).</summary>
    public void Input(params BaseView[] owners)
    {
        // One listener group whose listeners are the owners' models, in the order given; an owner
        // built without a model fails here on the null-forgiving read.
        var group = Model("HotFix_Project.UserInput.ListenerGroup", ("listeners", Items(owners.Select(v => v.viewModel!).ToArray())));
        // The stack is replaced by a list of just this group rather than pushed onto, so the last
        // Input call alone decides which pages hold exclusive input.
        _input["exclusiveListenerGroupStack"] = Items(group);
        // Clearing the non-exclusive list stops pages from an earlier Nonexclusive call from still
        // listening.
        _input["nonexclusiveListenerList"] = new List();
    }

    /// <summary>The pages that listen while no page holds exclusive input.</summary>
    public void Nonexclusive(params BaseView[] owners)
    {
        // The mirror of Input: the exclusive stack is emptied, and the listed pages receive input
        // as non-exclusive listeners.
        _input["exclusiveListenerGroupStack"] = new List();
        _input["nonexclusiveListenerList"] = Items(owners.Select(v => v.viewModel!).ToArray());
    }

    /// <summary>
    /// Creates a named child of parent and sets its own active flag; under an inactive parent it
    /// stays inactive in the hierarchy whatever the flag says.
    /// </summary>
    public static GameObject Node(Transform parent, string name, bool active = true)
    {
        var node = new GameObject(name);
        node.transform.SetParent(parent);
        node.SetActive(active);
        return node;
    }

    /// <summary>
    /// A script view: its native half with the script name, and its model pointing back at it. It
    /// is made inactive and then activated, so that its enable already carries its script and model.
    /// </summary>
    public static BaseView View(Transform parent, string script, ILTypeInstance? model = null, bool active = true)
    {
        // Built with active false, so On can set the script name and model before any enable runs.
        var view = On(Node(parent, script, false), script, model);
        // Activating now raises the enable with both already set; under the inactive root the
        // enable waits for Show instead.
        view.gameObject.SetActive(active);
        return view;
    }

    /// <summary>Puts a script view on an existing object.</summary>
    public static BaseView On(GameObject node, string script, ILTypeInstance? model)
    {
        var view = node.AddComponent<BaseView>();
        view.HotFixScriptName = script;
        view.viewModel = model;
        // Only models whose type reports a baseView field get the back reference; the item models
        // declare baseView with a null value so the field exists to be filled.
        if (model?.Type.ReflectionType.GetField("baseView", Il2CppSystem.Reflection.BindingFlags.Instance) is not null) model["baseView"] = view;
        return view;
    }

    /// <summary>
    /// The same view placed under Root, the form the tests use for top-level pages.
    /// </summary>
    public BaseView View(string script, ILTypeInstance? model = null, bool active = true) => View(Root.transform, script, model, active);

    /// <summary>
    /// The binding name and the node's name are the same string. With active false the text is
    /// still created and bound but hidden, as the exhibit detail's onlyText is.
    /// </summary>
    public static TMP_Text Text(BaseView owner, string binding, string value, Transform? parent = null, bool active = true)
    {
        var text = Node(parent ?? owner.transform, binding, active).AddComponent<TextMeshProUGUI>();
        text.text = value;
        owner.Bind(binding, text);
        return text;
    }

    public static Button Button(BaseView owner, string binding, string? label = null, Transform? parent = null)
    {
        // With a label, a child named Text carries it under the button; without one the button has
        // no text child.
        var button = Node(parent ?? owner.transform, binding).AddComponent<Button>();
        if (label is not null) Node(button.transform, "Text").AddComponent<TextMeshProUGUI>().text = label;
        owner.Bind(binding, button);
        return button;
    }

    public static GameObject Object(BaseView owner, string binding, bool active = true, Transform? parent = null)
    {
        // Binds the node itself as a GameObject; Collection binds its closed panels this way, and
        // Lock binds its hidden AnimBlock.
        var node = Node(parent ?? owner.transform, binding, active);
        owner.Bind(binding, node);
        return node;
    }

    /// <summary>Rebinds a name of the view to another object, as the page's script does.</summary>
    public static void Rebind(BaseView owner, string binding, UnityEngine.Object value) =>
        owner.customVariables!.ToArray().First(v => v.name == binding).unityObject = value;

    /// <summary>
    /// Activating the root enables every view built under it so far; tests call Show through After,
    /// so frames pass before the lines are read.
    /// </summary>
    public void Show() => Root.SetActive(true);

    public void Dispose()
    {
        // The root is destroyed before any restore runs, so the pages are gone while statics,
        // methods and key inputs are put back.
        UnityEngine.Object.Destroy(Root);
        // Last to first, so each change is undone against the state it was made on.
        for (var i = _undo.Count - 1; i >= 0; i--) _undo[i]();
    }

    // ---- The pages, as the game builds them ----

    /// <summary>The evidence tab inside the bag: the proof panel with its evidence page and items.</summary>
    public sealed class EvidenceTab
    {
        public readonly BaseView Bag, Proof, Page;
        public readonly TMP_Text Name, Description;
        /// <summary>
        /// One pair per item in the order given: the item's view and its selectable button; tests
        /// call Select on these to act as the game moving the selection.
        /// </summary>
        public readonly List<(BaseView View, Button Button)> Items = new();

        public EvidenceTab(BagScreen screen, params (string Name, string Description)[] items)
        {
            // Each page builds its own BagPanel under the screen's root, marked as not temporarily
            // hidden.
            Bag = screen.View("BagPanel", Model("BagPanel", ("isTempHidden", false)));
            // The page model derives its emptiness from the item count: no items give isEmptyUI
            // true and count 0, and two items give false and 2.
            var page = Model("EvidencePanel", ("isEmptyUI", items.Length == 0), ("exhibitDataCount", items.Length), ("lastClickedItem", null));
            // The proof panel's current tab is the evidence page's own model, the same object the
            // page view holds.
            Proof = View(Bag.transform, "ProofPanel", Model("ProofPanel", ("<CurTab>k__BackingField", page)));
            Text(Proof, "exhibitBtnText", "证物");
            Button(Proof, "exhibitBtn");
            Page = View(Proof.transform, "EvidencePanel", page);
            // On an empty tab, FirstOrDefault gives a default tuple whose Name is null, so both
            // texts start empty.
            Name = Text(Page, "selectedExhibitNameText", items.FirstOrDefault().Name ?? string.Empty);
            Description = Text(Page, "selectedExhibitDscText", items.FirstOrDefault().Description ?? string.Empty);
            Text(Page, "emptyText", "还没有证物");
            for (var i = 0; i < items.Length; i++)
            {
                // Each item's exhibit carries proofIndex "proof" plus its position, so the second
                // item is "proof1".
                var data = Model("EvidenceItemData", ("originData", Model("ExhibitData", ("proofIndex", "proof" + i))));
                var view = View(Page.transform, "EvidenceItem", Model("EvidenceItem", ("data", data), ("baseView", null)));
                Items.Add((view, Button(view, "evidenceItemBtn")));
            }
            if (Items.Count > 0)
            {
                // The first item starts as both the last clicked item and the bound _curObj.
                page["lastClickedItem"] = Items[0].View.viewModel;
                Page.Bind("_curObj", Items[0].View);
            }
            // The page's own reaction to a new selection: it shows that item and remembers it.
            screen.Method("HotFix_Project.EvidencePanel", "RefreshExhibitSelectState", 1, args =>
            {
                // The clicked item is found by comparing the native pointer of each item's model
                // with the argument's; an argument matching no item gives index -1, and the Items
                // read below then throws.
                var index = Items.FindIndex(i => i.View.viewModel!.Pointer == args[0]!.Pointer);
                // Rebind changes the existing _curObj entry in place, so later lookups of _curObj
                // find the new item.
                Rebind(Page, "_curObj", Items[index].View);
                // Texts come from the constructor's arrays at the same index, so selecting item 1
                // writes the second name and description.
                Name.text = items[index].Name;
                Description.text = items[index].Description;
                return null;
            });
            // Bag and page together form the exclusive listener group.
            screen.Input(Bag, Page);
        }
    }

    /// <summary>The character tab: the proof panel's other tab, with its profile fields.</summary>
    public sealed class CharacterTab
    {
        public readonly BaseView Bag, Proof, Page;
        public readonly List<(BaseView View, Button Button)> Items = new();
        /// <summary>
        /// The four content texts by binding name; Profile writes them.
        /// </summary>
        private readonly Dictionary<string, TMP_Text> _fields = new();

        public CharacterTab(BagScreen screen, params string[][] people)
        {
            Bag = screen.View("BagPanel", Model("BagPanel", ("isTempHidden", false)));
            // The page model's items list receives each character item's model in order.
            var page = Model("CharacterPanel", ("items", new List()), ("lastClickedItem", null));
            Proof = View(Bag.transform, "ProofPanel", Model("ProofPanel", ("<CurTab>k__BackingField", page)));
            Text(Proof, "characterBtnText", "人物");
            Page = View(Proof.transform, "CharacterPanel", page);
            // Label texts are fixed; the content texts start empty and are written by Profile.
            foreach (var (field, label) in new[] { ("nameLabel", "姓名"), ("professionLabel", "身份"), ("ageLabel", "年龄") }) Text(Page, field, label);
            foreach (var field in new[] { "nameContent", "professionContent", "ageContent", "introductionContent" }) _fields[field] = Text(Page, field, string.Empty);
            for (var i = 0; i < people.Length; i++)
            {
                // Character ids start at 1, so the second person has id 2.
                var view = View(Page.transform, "CharacterItem", Model("CharacterItem", ("data", Model("CharacterData", ("id", i + 1))), ("baseView", null)));
                Items.Add((view, Button(view, "characterBtn")));
                ((List)page["items"]!).Add(view.viewModel!);
            }
            if (people.Length > 0)
            {
                page["lastClickedItem"] = Items[0].View.viewModel;
                // The first person's profile is written at build time; an empty tab leaves the
                // four content texts empty and no last clicked item.
                Profile(people[0]);
            }
            screen.Input(Bag, Page);
        }

        /// <summary>What the page shows for the selected person: name, identity, age, introduction.</summary>
        public void Profile(string[] person)
        {
            // Same order as the constructor's fields, so person[0] is the name and person[3] the
            // introduction; an array shorter than four throws IndexOutOfRangeException.
            var fields = new[] { "nameContent", "professionContent", "ageContent", "introductionContent" };
            for (var i = 0; i < fields.Length; i++) _fields[fields[i]].text = person[i];
        }
    }

    /// <summary>The dialogue backlog: the bag's dialogue panel, its scroll view and one row per record.</summary>
    public sealed class Backlog
    {
        public readonly BaseView Bag, Page;
        /// <summary>
        /// One entry per record, in record order, whether or not its button is active, so Voices[1]
        /// always belongs to the second record.
        /// </summary>
        public readonly List<Button> Voices = new();

        public Backlog(BagScreen screen, params (string Name, string Line, bool Voice)[] records)
        {
            Bag = screen.View("BagPanel", Model("BagPanel", ("isTempHidden", false)));
            // This list is the model's bagDialogItems, so each row added in the loop appears in
            // the model without the field being set again.
            var items = new List();
            Page = View(Bag.transform, "BagDialogPanel", Model("BagDialogPanel", ("bagDialogItems", items)));
            // The bag binds the backlog page as its dialogPanel.
            Bag.Bind("dialogPanel", Page.gameObject);
            // A scroll view with a viewport and content nested inside; the rows go under content,
            // which is laid out by a vertical layout group.
            var scroll = Node(Page.transform, "Scroll View").AddComponent<ScrollRect>();
            scroll.viewport = Node(scroll.transform, "Viewport").GetComponent<RectTransform>();
            var content = Node(scroll.viewport!.transform, "Content");
            content.AddComponent<VerticalLayoutGroup>();
            scroll.content = content.GetComponent<RectTransform>();
            foreach (var (name, line, voice) in records)
            {
                // Each row's record data carries its line, the same text the row's contentText
                // shows.
                var row = View(content.transform, "BagDialogItem", Model("BagDialogItem", ("data", Model("DialogRecord", ("line", line)))));
                Text(row, "nameText", name);
                Text(row, "contentText", line);
                // Every row gets a voice button, but only rows whose record has a voice keep it
                // active; the backlog test presses F4 on the inactive one to get the no-voice
                // answer.
                var button = Node(row.transform, "playVoicebtn", voice).AddComponent<DiaLogVoiceBtn>();
                // The component's button field points at the Button added to the same object.
                button.button = button.gameObject.AddComponent<Button>();
                row.Bind("playVoicebtn", button);
                Voices.Add(button.button);
                items.Add(row.viewModel!);
            }
            screen.Input(Bag, Page);
        }
    }

    /// <summary>The game's own texts by tag, as its text table gives them.</summary>
    public static void GameTexts(BagScreen screen, params (string Tag, string Text)[] texts) =>
        screen.Method("HotFix_Project.Util", "GetUIText", 2, args => texts.FirstOrDefault(t => t.Tag == args[0]?.ToString()).Text);

    /// <summary>
    /// The favourites reached from the bag: the log window (its own list is the historical facts)
    /// with the item log inside it, and the detail page an entry opens.
    /// </summary>
    public sealed class FavoritesLog
    {
        public readonly BaseView Bag, Window, Log, Detail;
        public readonly List<Button> Entries = new(), Facts = new();

        /// <param name="fromCollection">Reached from the collection page instead, with no bag.</param>
        public FavoritesLog(BagScreen screen, (string Name, bool Locked)[] entries, (string Name, bool Locked)[] facts, bool fromCollection = false)
        {
            // From the collection, the owner is a CollectionPanel with its pop-up flag set;
            // otherwise a BagView, not temporarily hidden. Either way the owner binds the
            // favourites panel and the log window.
            Bag = fromCollection ? screen.View("CollectionPanel", Model("CollectionPanel", ("isShowingPop", true)))
                : screen.View("BagView", Model("BagView", ("isTempHidden", false)));
            // The favourites panel has no model, so it is never passed to Input.
            var favorites = View(Bag.transform, "FavoritesPanel");
            Bag.Bind("favoritesPanel", favorites.gameObject);
            // The window's own itemList holds the historical facts; its originalPosition starts at
            // zero.
            Window = View(favorites.transform, "HistoricalFactLogPanel", Model("HistoricalFactLogPanel", ("originalPosition", Vector3.zero), ("itemList", new List())));
            Bag.Bind("itemHistoricalFactLogPanel", Window);
            Text(Window, "itemLogBtnText", "物品");
            Text(Window, "historicalFactLogBtnText", "史实");
            // The window and the item log each get a CanvasGroup bound as fade.
            Window.Bind("fade", Window.gameObject.AddComponent<CanvasGroup>());
            Log = View(Window.transform, "ItemLogPanel", Model("ItemLogPanel", ("itemList", new List())));
            Log.Bind("fade", Log.gameObject.AddComponent<CanvasGroup>());
            // The window binds the item log as its parentView.
            Window.Bind("parentView", Log);
            // Entries fill the item log's list and facts fill the window's list; an entry shows
            // whatever name is passed, and the tests pass the game's locked text for locked ones.
            foreach (var (name, locked) in entries) Entries.Add(Entry(Log, "ItemLogItem", name, locked));
            foreach (var (name, locked) in facts) Facts.Add(Entry(Window, "HistoricalFactLogItem", name, locked));
            // The detail page sits under the root, inactive, with no current data until Open.
            Detail = screen.View("ItemLogDetailPanel", Model("ItemLogDetailPanel", ("currentData", null)), active: false);
            Text(Detail, "itemLogName", string.Empty);
            Text(Detail, "itemLogDetailDsc", string.Empty);
            // Bag, window and log share the exclusive group; Open later replaces it with the
            // detail alone.
            screen.Input(Bag, Window, Log);
        }

        /// <summary>One entry of a list: its item with the name it shows and its data's lock state.</summary>
        private static Button Entry(BaseView list, string script, string name, bool locked)
        {
            // The item's current data is an ItemLogData that declares only its lock state.
            var item = View(list.transform, script, Model(script, ("<CurrentData>k__BackingField", Model("ItemLogData", ("isLock", locked)))));
            Text(item, "itemName", name);
            ((List)list.viewModel!.TryCast<ILTypeInstance>()!["itemList"]!).Add(item.viewModel!);
            return Button(item, "itemBtn");
        }

        /// <summary>Opens the detail page on an entry, as the game does on confirm.</summary>
        public void Open(BagScreen screen, string name, string description, bool locked)
        {
            // Data and texts are set before the page is activated, so both are in place once it is
            // active.
            Detail.viewModel!.TryCast<ILTypeInstance>()!["currentData"] = Model("ItemLogData", ("isLock", locked));
            Detail.Binding<TMP_Text>("itemLogName")!.text = name;
            Detail.Binding<TMP_Text>("itemLogDetailDsc")!.text = description;
            Detail.gameObject.SetActive(true);
            // The detail alone becomes the exclusive group; to close it, the tests hide it and
            // call Input with bag, window and log again.
            screen.Input(Detail);
        }
    }

    /// <summary>The skin page inside the bag: the selected character's skin with its texts and use button.</summary>
    public sealed class Wardrobe
    {
        /// <summary>
        /// The skin page's model; tests change its useButtonIsDisable field and the selected skin.
        /// </summary>
        public readonly ILTypeInstance Model;
        public readonly BaseView Page;
        /// <summary>
        /// The scrollRoot that all skin texts sit under; the tests move its anchored position to y
        /// -600 to slide the page away.
        /// </summary>
        public readonly RectTransform Body;
        public readonly TMP_Text Name, Description, Worn;
        public readonly Button Use;

        public Wardrobe(BagScreen screen, string name, string description, bool worn)
        {
            var bag = screen.View("Y_BagPage", BagScreen.Model("Y_BagPage", ("isTempHidden", false)));
            // The selected skin starts as a new SkinData, and the selected character is "zhujue",
            // matching the single character item below.
            Model = BagScreen.Model("Y_SkinPage", ("<selectedSkinData>k__BackingField", new SkinConfig.SkinData()),
                ("<selectedCharacter>k__BackingField", "zhujue"), ("useButtonIsDisable", false));
            Page = View(bag.transform, "Y_SkinPage", Model);
            bag.Bind("skinPanel", Page.gameObject);
            Page.Bind("bagObj", bag.gameObject);
            // The page binds the screen's controller, so it reads the same controller whose events
            // the tests change.
            Page.Bind("<VirtualControllerManager>k__BackingField", screen.Controller);
            var body = Node(Page.transform, "scrollRoot");
            Body = body.GetComponent<RectTransform>()!;
            Page.Bind("scrollRoot", Body);
            // The CanvasGroup on scrollRoot is bound as skinPanelGroup.
            Page.Bind("skinPanelGroup", body.AddComponent<CanvasGroup>());
            // The character item refers back to the skin page model and names the same character,
            // "zhujue".
            var character = View(body.transform, "SkinCharacterItem", BagScreen.Model("SkinCharacterItem", ("<SkinPanel>k__BackingField", Model), ("<SkinCharacter>k__BackingField", "zhujue")));
            Page.Bind("zhujueObj", character.gameObject);
            Name = Text(Page, "nameText", name, body.transform);
            Description = Text(Page, "descText", description, body.transform);
            Use = Button(Page, "useButton", parent: body.transform);
            Text(Page, "useButtonText", "穿上", Use.transform);
            // Exactly one of the use button and noButtonText is active: worn hides the button and
            // shows the in-use text.
            Use.gameObject.SetActive(!worn);
            Worn = Text(Page, "noButtonText", "使用中", body.transform, worn);
            // The lock tip and chapter texts exist but stay empty.
            Text(Page, "lockTipText", string.Empty, body.transform);
            Text(Page, "chapterText", string.Empty, body.transform);
            screen.Input(Page);
        }

        /// <summary>The game selecting another skin: the selection first, then the texts it writes for it.</summary>
        public void Select(string name, string? description, bool worn)
        {
            // A null description leaves the old description in place, so for a moment the page
            // shows the new name beside the old description, the half-written state one test
            // relies on.
            Model["<selectedSkinData>k__BackingField"] = new SkinConfig.SkinData();
            Name.text = name;
            if (description is not null) Description.text = description;
            Use.gameObject.SetActive(!worn);
            Worn.gameObject.SetActive(worn);
        }
    }

    /// <summary>The collection: its menu of buttons and the three panels they open, all closed.</summary>
    public sealed class Collection
    {
        public readonly BaseView Root;
        public readonly Dictionary<string, Button> Buttons = new();
        public readonly Dictionary<string, GameObject> Panels = new();

        public Collection(BagScreen screen)
        {
            // The menu's owner model has its pop-up flag set.
            Root = screen.View("AchievementMainPanel", Model("AchievementMainPanel", ("isShowingPop", true)));
            // The four buttons sit under mainPanel with their labels; the three panels below are
            // bound on the root but start inactive.
            var main = Object(Root, "mainPanel");
            foreach (var (binding, label) in new[] { ("achievementBtn", "成就"), ("gameEndBtn", "结局"), ("favoritesBtn", "收藏夹"), ("closeBtn", "关闭") })
                Buttons[binding] = Button(Root, binding, label, main.transform);
            foreach (var binding in new[] { "achievementPanel", "gameEndPanel", "favoritesPanel" })
                Panels[binding] = Object(Root, binding, false);
        }

        /// <summary>Opens one of the panels as its list page.</summary>
        public BaseView Open(BagScreen screen, string binding, string script)
        {
            // The view, with a model that declares no fields, is put on the panel object while it
            // is still inactive, and the panel is shown afterwards, so its enable already sees the
            // script. Calling Open twice on one panel adds a second view.
            var list = On(Panels[binding], script, Model(script));
            Panels[binding].SetActive(true);
            screen.Input(list);
            return list;
        }

        /// <summary>A list item that can be selected: a view with its title and a selectable of its own.</summary>
        public static (BaseView View, Button Button) Item(Transform parent, string script, string title, ILTypeInstance model)
        {
            var item = View(parent, script, model);
            Text(item, "titleText", title);
            // The selectable is a Button on the item's own object, not on a child.
            return (item, item.gameObject.AddComponent<Button>());
        }

        /// <summary>A detail page opening beside the collection over its hidden list.</summary>
        public static BaseView Detail(BagScreen screen, string script, params (string Name, object? Value)[] fields)
        {
            // Any fields passed are declared on the detail's model, as Stamped does with count;
            // the page starts inactive under the root.
            var detail = screen.View(script, Model(script, fields), active: false);
            Text(detail, "titleText", string.Empty);
            Text(detail, "detailText", string.Empty);
            return detail;
        }

        /// <summary>The game opening a detail over its hidden list and writing its title and text.</summary>
        public static void Open(BagScreen screen, BaseView list, BaseView detail, string title, string text)
        {
            // The list is hidden and the detail shown before Input moves exclusive input to it.
            // The title and text are written last, title first, so a test can write only the title
            // and catch the page half written.
            list.gameObject.SetActive(false);
            detail.gameObject.SetActive(true);
            screen.Input(detail);
            detail.Binding<TMP_Text>("titleText")!.text = title;
            detail.Binding<TMP_Text>("detailText")!.text = text;
        }
    }

    /// <summary>The mystery panel: its list of mysteries (the game pad's items) and the detail it opens.</summary>
    public sealed class Mysteries
    {
        /// <summary>
        /// Model is the panel; Pad is its game pad, whose m_currIndex is the selected mystery.
        /// </summary>
        public readonly ILTypeInstance Model, Pad;
        public readonly BaseView Page, Detail;
        /// <summary>
        /// The detail's picture group; it starts at alpha 0, and Open sets the alpha given.
        /// </summary>
        public readonly CanvasGroup Image;
        /// <summary>
        /// One SelectedImg per mystery, in list order.
        /// </summary>
        public readonly List<GameObject> Marks = new();

        public Mysteries(BagScreen screen, params (string Name, int Status)[] mysteries)
        {
            // Shared with the pad data's m_items, so the mystery items added below are the pad's
            // items.
            var items = new List();
            Pad = BagScreen.Model("MysteryGamePad", ("m_data", BagScreen.Model("MysteryGamePadData", ("m_items", items))), ("m_currIndex", 0));
            // The UI status starts at 1, and Open sets it to 2; the panel's shown item starts
            // null.
            Model = BagScreen.Model("MysteryPanel", ("CurrentMysteryUIStatus", 1), ("m_gamePad", Pad), ("CurrentPaneIteml", null));
            Page = screen.View("MysteryPanel", Model);
            // HidePanel holds the list and ShowPanel the detail; both are bound as transforms.
            var list = Node(Page.transform, "HidePanel");
            var shown = Node(Page.transform, "ShowPanel");
            Page.Bind("HidePanel", list.transform);
            Page.Bind("ShowPanel", shown.transform);
            Button(Page, "CloseBtn");
            Button(Page, "Trigger", "重新思考");
            foreach (var (name, status) in mysteries)
            {
                // Each mystery's current data is a JSON object holding its status number.
                var item = View(list.transform, "MysteryItem", BagScreen.Model("MysteryItem", ("CurrentData", State(status)), ("baseView", null)));
                Text(item, "textLable", name);
                // Marks.Count is still this item's index here, so only the first item's mark
                // starts active.
                Marks.Add(Object(item, "SelectedImg", Marks.Count == 0));
                items.Add(item.viewModel!);
            }
            // The detail starts inactive with no data.
            Detail = View(shown.transform, "MysteryPaneIteml", BagScreen.Model("MysteryPaneIteml", ("CurrentData", null), ("baseView", null)), active: false);
            Image = Node(Detail.transform, "BigImage").AddComponent<CanvasGroup>();
            Image.alpha = 0f;
            Detail.Bind("BigImage", Image);
            Text(Detail, "titleTextLable", string.Empty);
            Text(Detail, "desTextLable", string.Empty);
            // The panel's static current panel is this model and no dialogue is showing; the page
            // then listens as a non-exclusive listener rather than holding exclusive input.
            screen.Static("HotFix_Project.MysteryPanel", "<CurrentMysteryPanel>k__BackingField", Model);
            screen.Static("HotFix_Project.UIDialogBase", "<IsShowing>k__BackingField", false);
            screen.Nonexclusive(Page);
        }

        /// <summary>The game's JSON data of a mystery (the stand-in's JSON objects, made by name as the test host also loads the NuGet package of that name).</summary>
        private static Obj State(int status)
        {
            // The JSON types are found by name in the assembly that defines MainEnter and created
            // with Activator, so the status is stored in the JSON classes the game's code holds.
            var stubs = typeof(MainEnter).Assembly;
            var data = (Obj)Activator.CreateInstance(stubs.GetType("Newtonsoft.Json.Linq.JObject")!)!;
            // Sets the indexer, named Item, under the key "status": State(1) gives an object whose
            // status value prints as 1.
            data.GetType().GetProperty("Item")!.SetValue(data, Activator.CreateInstance(stubs.GetType("Newtonsoft.Json.Linq.JValue")!, status), ["status"]);
            return data;
        }

        /// <summary>The game moving the selection to another mystery.</summary>
        public void Select(int index)
        {
            // Only the index and the marks change; an index past the last mystery leaves every
            // mark inactive.
            Pad["m_currIndex"] = Box(index);
            for (var i = 0; i < Marks.Count; i++) Marks[i].SetActive(i == index);
        }

        /// <summary>The game opening a mystery's detail: the phase, the shown item and its texts, then its picture fading in.</summary>
        public void Open(string title, int status, string description, float alpha = 1f)
        {
            // The data, the shown item and the texts are all set before the page is activated; the
            // picture's alpha is set last, so a value below 1 leaves it still fading.
            Model["CurrentMysteryUIStatus"] = Box(2);
            var detail = Detail.viewModel!.TryCast<ILTypeInstance>()!;
            detail["CurrentData"] = State(status);
            Model["CurrentPaneIteml"] = detail;
            Detail.Binding<TMP_Text>("titleTextLable")!.text = title;
            Detail.Binding<TMP_Text>("desTextLable")!.text = description;
            Detail.gameObject.SetActive(true);
            Image.alpha = alpha;
        }
    }

    /// <summary>The secret link pop-up, closed: its three texts and two links with their labels.</summary>
    public static (BaseView View, TMP_Text[] Texts, Button[] Links) LinkPopup(BagScreen screen)
    {
        // The pop-up's model declares no fields; the pop-up starts inactive under the root.
        var popup = screen.View("SecretMessageLinkPop", Model("SecretMessageLinkPop"), active: false);
        // The three content texts come first in the list.
        var texts = new[] { "titleText", "contentUpText", "contentDownText" }.Select(name => Text(popup, name, string.Empty)).ToList();
        // Each link's label text is a child of its button and is appended after the content texts.
        // ToArray runs the selection at once, so Texts ends as title, upper, lower, clue label,
        // hint label.
        var links = new[] { ("clueBtn", "clueBtnText"), ("hintBtn", "hintBtnText") }.Select(pair =>
        {
            var button = Button(popup, pair.Item1);
            texts.Add(Text(popup, pair.Item2, string.Empty, button.transform));
            return button;
        }).ToArray();
        return (popup, texts.ToArray(), links);
    }

    /// <summary>
    /// Five values matching the five LinkPopup texts in order, so zipping them writes all three
    /// lines and both link labels; taking four leaves the hint label empty.
    /// </summary>
    public static readonly string[] Letter = ["一封没有署名的信", "信里夹着一张旧照片", "照片背面写着日期", "线索", "提示"];

    /// <summary>The health bar: one slot image per point of maximum health, and the game's health state.</summary>
    public sealed class HealthBar
    {
        private readonly BagScreen _screen;
        public readonly ILTypeInstance Model;
        public readonly BaseView Bar;
        /// <summary>
        /// One Image per point of maximum health, named Heal0 upward; an enabled slot is a lit
        /// point.
        /// </summary>
        public readonly Image[] Slots;

        public HealthBar(BagScreen screen, int current, int max)
        {
            _screen = screen;
            // This list is the bar model's allHealObj and receives the slot images.
            var slots = new List();
            Model = BagScreen.Model("UIHPBar", ("allHealObj", slots), ("preHealEffectIE", null));
            Bar = screen.View("UIHPBar", Model);
            // The bar's background group starts fully transparent; tests raise its alpha to 1 to
            // show the bar.
            Bar.bgGroup = Bar.gameObject.AddComponent<CanvasGroup>();
            Bar.bgGroup.alpha = 0f;
            Slots = Enumerable.Range(0, max).Select(i => Node(Bar.transform, "Heal" + i).AddComponent<Image>()).ToArray();
            foreach (var slot in Slots) slots.Add(slot);
            // The HP manager statics point at this bar, with no head root and the given maximum;
            // the scene manager is not changing scenes and no loading view is set, the state one
            // test changes to make H unavailable.
            screen.Static("HotFix_Project.UIHPManager", "healHeadRoot", null);
            screen.Static("HotFix_Project.UIHPManager", "healthBar", Model);
            screen.Static("HotFix_Project.UIHPManager", "maxHP", max);
            screen.Static("HotFix_Project.SceneManager", "instance", BagScreen.Model("SceneManager", ("IsChangeScene", false)));
            screen.Static("HotFix_Project.SceneLoadingScreenManager", "LoadingView", null);
            Health(current);
        }

        /// <summary>The game's current health and the slots it lights for it.</summary>
        public void Health(int current, bool slots = true)
        {
            // currentHP always changes; with slots false the lit slots keep their old count. After
            // Health(2) and then Health(4, false), currentHP is 4 while two slots are lit, which
            // the health test expects H to report as unavailable.
            _screen.Static("HotFix_Project.UIHPManager", "currentHP", current);
            // Example: current 3 of max 5 enables slots 0, 1 and 2 and disables slots 3 and 4.
            if (slots) for (var i = 0; i < Slots.Length; i++) Slots[i].enabled = i < current;
        }
    }

    /// <summary>The identify-the-culprit page: its title, submit button and suspect list.</summary>
    public sealed class Lineup
    {
        public readonly BaseView Page, List;
        public readonly Button Submit;
        public readonly TMP_Text Name, Description;

        public Lineup(BagScreen screen, bool canCancel)
        {
            // CanCancel is stored as the page's property value; with false the tests expect the
            // cannot-go-back line.
            Page = screen.View("IdentifyCriminalPage", Model("IdentifyCriminalPage", ("<CanCancel>k__BackingField", canCancel)));
            Text(Page, "titleText", "指认凶手");
            Submit = Button(Page, "submitBtn");
            Text(Page, "submitButtonText", "指认", Submit.transform);
            // The suspect list starts on id 1, with its name and description texts under it.
            List = View(Page.transform, "SuspectList", Model("SuspectList", ("curCharaData", Model("SuspectData", ("id", 1)))));
            Name = Text(List, "nameText", "王五");
            Description = Text(List, "descText", "当晚在场的管家");
            // A LoopListView3 sits under the list on its own child object.
            Node(List.transform, "Loop").AddComponent<SuperScrollView.LoopListView3>();
            // Right always moves to suspect 2; pressing it again writes the same suspect.
            screen.OnOperate("Right", () => Suspect(2, "赵六", "住在隔壁的画家"));
            screen.Input(Page);
        }

        /// <summary>
        /// Replaces the list's current character data with a new SuspectData and then writes both
        /// texts, so id and texts change within one call.
        /// </summary>
        public void Suspect(int id, string name, string description)
        {
            List.viewModel!.TryCast<ILTypeInstance>()!["curCharaData"] = Model("SuspectData", ("id", id));
            Name.text = name;
            Description.text = description;
        }
    }

    /// <summary>The lock: its cylinders under their root, each with the symbol it shows.</summary>
    public static BaseView Lock(BagScreen screen, ILTypeInstance model, params string[] symbols)
    {
        // Every lock also sets the playing state, so each lock test replaces the GameController,
        // TimelineManager, UITemporaryManager and UIDialogBase statics, all put back on Dispose.
        screen.Playing();
        var page = screen.View("UnlockingGame", model);
        var root = Node(page.transform, "AllLockCylindersRoot");
        page.Bind("AllLockCylindersRoot", root.transform);
        // AnimBlock is bound and inactive; one test activates it to begin an attempt and
        // deactivates it to finish one.
        Object(page, "AnimBlock", false);
        foreach (var symbol in symbols)
            Text(View(root.transform, "LockCylinder", Model("LockCylinder", ("isUnlock", false))), "numText", symbol);
        // The lock listens non-exclusively; opening the skip prompt later gives the prompt
        // exclusive input.
        screen.Nonexclusive(page);
        return page;
    }

    /// <summary>The skip prompt over a mini-game, closed, with the time its confirm must be held.</summary>
    public static BaseView SkipPrompt(BagScreen screen, float seconds)
    {
        // comfirmTime holds the seconds; 1.5f is read in the prompt's line as 1.5 seconds.
        var skip = screen.View("SkipMiniGamePage", Model("SkipMiniGamePage", ("comfirmTime", seconds)), active: false);
        foreach (var (binding, text) in new[] { ("titleText", "跳过小游戏"), ("contentText", "要跳过开锁吗？"), ("comfirmBtnText", "确认"), ("cancelBtnText", "取消") })
            Text(skip, binding, text);
        return skip;
    }

    /// <summary>The game showing the skip prompt as its current one, holding input.</summary>
    public static void Open(BagScreen screen, BaseView skip)
    {
        // No tutorial is showing, the UIController's skip page is this view, and the page's static
        // IsShowing is true before the page becomes active.
        screen.Static("HotFix_Project.UIController", "Tutorial", null);
        screen.Static("HotFix_Project.UIController", "skipMiniGamePage", skip);
        screen.Static("HotFix_Project.MiniGames.SkipMiniGamePage", "<IsShowing>k__BackingField", true);
        skip.gameObject.SetActive(true);
        screen.Input(skip);
    }
}

/// <summary>Each bag, collection and status job run from the start on the stand-in game.</summary>
[Collection("host")]
public class BagTests(Host host) : IDisposable
{
    /// <summary>
    /// The log position at construction; Dispose looks only at lines written after it.
    /// </summary>
    private readonly int _log = host.LogMark();
    /// <summary>
    /// Switch-off notices this test expects; only the test that breaks helpers on purpose sets
    /// them.
    /// </summary>
    private string[] _failures = [];

    /// <summary>A screen built here never switches off another helper by missing what it reads.</summary>
    public void Dispose() =>
        Assert.DoesNotContain(host.LogSince(_log), l => l.Contains("_DISABLED_AFTER_ERROR") && !_failures.Any(l.Contains));

    /// <summary>
    /// Presses the keys through the host and returns every line spoken since just before the press;
    /// most tests compare only the last one.
    /// </summary>
    private string[] Press(params KeyCode[] keys)
    {
        var mark = host.Mark();
        host.Press(keys);
        return host.SpokenSince(mark);
    }

    /// <summary>Runs what the game does (opening or changing a page), then two frames.</summary>
    private string[] After(Action game)
    {
        // Marked before the game change, so the lines caused by the change and by the frames after
        // it are all returned.
        var mark = host.Mark();
        game();
        // Two host frames pass before the lines are collected, so a change made inside game is
        // answered within them.
        host.Frame();
        host.Frame();
        return host.SpokenSince(mark);
    }

    /// <summary>
    /// Showing is itself a game change: the root becomes active and the two frames follow.
    /// </summary>
    private string[] Show(BagScreen screen) => After(screen.Show);

    /// <summary>
    /// Opening reads the tab and the selected item's name; Down's browse line gives only the new
    /// name, and R adds its description. The backslash-n in the expected strings is a literal
    /// backslash followed by n, since the source writes it with an escaped backslash.
    /// </summary>
    [Fact]
    public void TheEvidenceTabSaysEachItemsNameAndItsDescriptionOnR()
    {
        using var screen = new BagScreen();
        var bag = new EvidenceTab(screen, ("怀表", "停在三点的怀表"), ("信封", "没有署名的信封"));
        // The game's Down reaction: the second item's button takes the selection.
        screen.OnOperate("Down", () => bag.Items[1].Button.Select());
        Assert.Contains("SPEAK  证物。\\n怀表。", Show(screen));
        // A line answering a key starts with "SPEAK!", while lines following a game change start
        // with "SPEAK" and two spaces.
        Assert.Equal("SPEAK! 信封", Press(KeyCode.DownArrow).Last());
        Assert.Equal("SPEAK! 信封。\\n没有署名的信封。", Press(KeyCode.R).Last());
    }

    [Fact]
    public void TheExhibitDetailPageReadsItsTitleAndTextAndTheNextPageOnRight()
    {
        using var screen = new BagScreen();
        var bag = new EvidenceTab(screen, ("怀表", "停在三点的怀表"));
        // The text, content group and verse fields are declared null first; the first two are
        // filled once their nodes exist.
        var model = Model("ExhibitDetailPanel", ("curIndex", 0), ("textContent", null), ("contentgroup", null), ("m_shiGe", null), ("m_shiGeEn", null));
        var detail = screen.View("ExhibitDetailPanel", model, active: false);
        Text(detail, "titleText", "怀表");
        Text(detail, "onlyText", string.Empty, active: false);
        // The text area forTextIImgRT carries the content group and the text node.
        var area = Node(detail.transform, "forTextIImgRT");
        detail.Bind("forTextIImgRT", area.GetComponent<RectTransform>()!);
        var content = area.AddComponent<CanvasGroup>();
        var text = Node(area.transform, "textContent").AddComponent<TextMeshProUGUI>();
        text.text = "表盖内刻着一个名字";
        model["textContent"] = text;
        model["contentgroup"] = content;
        // Right stands for the game turning the page: index 1 and the second paragraph written
        // into the same text.
        screen.OnOperate("Right", () => { model["curIndex"] = Box(1); text.text = "表背有一道划痕"; });
        Show(screen);
        // Opening the detail reads its title and first paragraph; Right then reads only the new
        // paragraph.
        Assert.Equal("SPEAK  怀表。\\n表盖内刻着一个名字。", After(() => { detail.gameObject.SetActive(true); screen.Input(detail); }).Last());
        Assert.Equal("SPEAK! 表背有一道划痕。", Press(KeyCode.RightArrow).Last());
    }

    [Fact]
    public void TheCharacterTabSaysTheNameWhileBrowsingAndTheFullEntryOnR()
    {
        using var screen = new BagScreen();
        // Each person is name, identity, age and introduction, in the order Profile writes them.
        string[] lin = ["林默", "侦探", "32", "事务所的主人"], su = ["苏晴", "记者", "24", "追查旧案的记者"];
        var tab = new CharacterTab(screen, lin, su);
        // The game writes the profile as the selection moves, so R reads the second person's full
        // entry with each label before its value.
        screen.OnOperate("Down", () => { tab.Items[1].Button.Select(); tab.Profile(su); });
        Assert.Contains("SPEAK  人物。\\n林默。", Show(screen));
        Assert.Equal("SPEAK! 苏晴", Press(KeyCode.DownArrow).Last());
        Assert.Equal("SPEAK! 姓名 苏晴。\\n身份 记者。\\n年龄 24。\\n追查旧案的记者。", Press(KeyCode.R).Last());
    }

    [Fact]
    public void TheBacklogReadsTheNewestRecordStepsWithJAndKAndReplaysTheVoiceOnF4()
    {
        using var screen = new BagScreen();
        var backlog = new Backlog(screen, ("林默", "门没有锁", false), ("苏晴", "有人来过", true));
        // Counts clicks on the second record's voice button; the first record has no voice.
        var replayed = 0;
        backlog.Voices[1].onClick.AddListener(() => replayed++);
        // The backlog opens on the newest record; J steps to the older one and K steps back.
        Assert.Contains("SPEAK  苏晴：有人来过。", Show(screen));
        Assert.Equal("SPEAK! 林默：门没有锁。", Press(KeyCode.J).Last());
        Assert.Equal("SPEAK! 这条记录没有可重播的语音。", Press(KeyCode.F4).Last());
        Assert.Equal("SPEAK! 苏晴：有人来过。", Press(KeyCode.K).Last());
        // F4 on the voiced record clicks its button and speaks nothing new, and the counter shows
        // exactly one replay.
        Assert.Equal("SILENCE", Press(KeyCode.F4).Last());
        Assert.Equal(1, replayed);
        // The row is found as the voice button's parent view; rewriting its line is read again
        // with no key pressed.
        var line = backlog.Voices[1].transform.parent!.GetComponent<BaseView>()!.Binding<TMP_Text>("contentText")!;
        Assert.Equal("SPEAK  苏晴：有人走了。", After(() => line.text = "有人走了").Last());
    }

    [Fact]
    public void TheFavoritesListsHideLockedNamesAndTheDetailPageReadsTheEntry()
    {
        using var screen = new BagScreen();
        // Tag "8" gives the favourites title and "not_unlocked" the locked name.
        GameTexts(screen, ("8", "收藏夹"), ("not_unlocked", "未解锁"));
        var log = new FavoritesLog(screen, [("怀表", false), ("未解锁", true)], [("旧报纸", false)]);
        screen.OnOperate("Down", () => log.Entries[1].Select());
        // The first entry holds the selection before the screen opens.
        log.Entries[0].Select();

        Assert.Contains("SPEAK  收藏夹。\\n物品。\\n怀表。", Show(screen));
        Assert.Equal("SPEAK  怀表。\\n停在三点的怀表。", After(() => log.Open(screen, "怀表", "停在三点的怀表", false)).Last());
        // Closing the detail and giving input back to bag, window and log re-reads the selected
        // entry.
        Assert.Equal("SPEAK  怀表", After(() => { log.Detail.gameObject.SetActive(false); screen.Input(log.Bag, log.Window, log.Log); }).Last());
        Assert.Equal("SPEAK! 未解锁", Press(KeyCode.DownArrow).Last());
        // With the event system's first-selected object set to the first entry, selecting that
        // entry is read, while selecting the second inside After is not; the field is cleared
        // again before the facts list.
        UnityEngine.EventSystems.EventSystem.current!.m_FirstSelected = log.Entries[0].gameObject;
        Assert.Equal("SPEAK  怀表", After(() => log.Entries[0].Select()).Last());
        Assert.Empty(After(() => log.Entries[1].Select()));
        UnityEngine.EventSystems.EventSystem.current.m_FirstSelected = null;
        // Hiding the item log and giving input to bag and window alone moves reading to the facts
        // list.
        Assert.Equal("SPEAK  史实。\\n旧报纸。", After(() => { log.Log.gameObject.SetActive(false); screen.Input(log.Bag, log.Window); log.Facts[0].Select(); }).Last());
    }

    [Fact]
    public void TheFavoritesListOpenedFromTheCollectionIsRead()
    {
        using var screen = new BagScreen();
        GameTexts(screen, ("8", "收藏夹"));
        new FavoritesLog(screen, [("怀表", false)], [], fromCollection: true).Entries[0].Select();
        Assert.Contains("SPEAK  收藏夹。\\n物品。\\n怀表。", Show(screen));
    }

    [Fact]
    public void TheSubmitScreenGivesItsTitleTabAndSelectedEvidenceThenNamesWhileBrowsingAndTheActionsOnR()
    {
        using var screen = new BagScreen();
        // SubmitPanel's current tab starts null and is set to the evidence page's model below;
        // with switchPage true, the opening line ends with the switch hint.
        var owner = screen.View("SubmitPanel", Model("SubmitPanel", ("switchPage", true), ("<CurTab>k__BackingField", null)));
        Text(owner, "titleText", "请出示关键证据");
        Text(owner, "exhibitBtnText", "证物");
        var items = new List();
        var model = Model("SubmitEvidencePanel", ("items", items), ("isEmptyUI", false), ("exhibitDataCount", 2), ("lastClickedItem", null), ("selectedExhibitData", null));
        var page = View(owner.transform, "SubmitEvidencePanel", model);
        owner.viewModel!.TryCast<ILTypeInstance>()!["<CurTab>k__BackingField"] = model;
        var name = Text(page, "selectedExhibitNameText", "怀表");
        var description = Text(page, "selectedExhibitDscText", "停在三点的怀表");
        var buttons = new List<Button>();
        foreach (var proof in new[] { "watch", "letter" })
        {
            var item = View(page.transform, "EvidenceItem", Model("EvidenceItem", ("data", Model("EvidenceItemData", ("id", proof))), ("baseView", null)));
            buttons.Add(Button(item, "evidenceItemBtn"));
            items.Add(item.viewModel!);
        }
        // The first item is the last clicked one, matching the texts written at build time.
        model["lastClickedItem"] = items[0];
        Button(page, "submitBtn", "出示");
        Button(page, "viewDetailBtn", "查看");
        screen.OnOperate("Down", () => { buttons[1].Select(); name.text = "信封"; description.text = "没有署名的信封"; });
        screen.Input(owner, page);

        // Title, the tab given as what is submitted, the item's name and description, then the key
        // hints, each separated by a literal backslash-n.
        Assert.Contains("SPEAK  请出示关键证据。\\n出示：证物。\\n怀表。\\n停在三点的怀表。\\n按方向键选择，按出示键提交。\\n按切换键在证物与人物之间切换。", Show(screen));
        Assert.Equal("SPEAK! 信封", Press(KeyCode.DownArrow).Last());
        Assert.Equal("SPEAK! 信封。\\n没有署名的信封。\\n出示。\\n查看。", Press(KeyCode.R).Last());
    }

    [Fact]
    public void TheSkinPageIsAnnouncedThenGivesTheSkinsNameDescriptionAndUseState()
    {
        using var screen = new BagScreen();
        // The page starts on a worn skin, so the use button is hidden and noButtonText shows.
        var skins = new Wardrobe(screen, "学生装", "朴素的学生装", worn: true);
        screen.OnOperate("Right", () => skins.Select("旗袍", "高领的旗袍", worn: false));

        // Lines holding the up-down hint are filtered out before comparing, leaving the page's
        // name and then the skin with its in-use state.
        Assert.Equal(["SPEAK  换装", "SPEAK  学生装。\\n朴素的学生装。\\n使用中。"], Show(screen).Where(l => !l.Contains("按上下")));
        // Right selects a skin not worn; its browse line gives the name and the use button's
        // label, and R adds the description.
        Assert.Equal("SPEAK! 旗袍。\\n穿上。", Press(KeyCode.RightArrow).Last());
        Assert.Equal("SPEAK! 旗袍。\\n高领的旗袍。\\n穿上。", Press(KeyCode.R).Last());
    }

    [Fact]
    public void TheCollectionMenuNamesItselfThenTheFocusedEntry()
    {
        using var screen = new BagScreen();
        var collection = new Collection(screen);
        // The menu's owner holds exclusive input before Show.
        screen.Input(collection.Root);
        screen.OnOperate("Down", () => collection.Buttons["gameEndBtn"].Select());
        collection.Buttons["achievementBtn"].Select();
        Assert.Contains("SPEAK  收藏。\\n成就。", Show(screen));
        Assert.Equal("SPEAK! 结局", Press(KeyCode.DownArrow).Last());
    }

    [Fact]
    public void TheEndingsListGivesEachNameWithItsLockStateAndAnEndingsDetail()
    {
        using var screen = new BagScreen();
        var collection = new Collection(screen);
        // The ending items are GameEndItem components rather than script views, with title text,
        // lock flag and a 1-based ID set directly.
        var list = collection.Open(screen, "gameEndPanel", "GameEndPanel");
        Text(list, "titleText", "结局一览");
        var grid = Node(list.transform, "Grid");
        grid.AddComponent<VerticalLayoutGroup>();
        var endings = new[] { ("真相大白", false), ("迷雾未散", true) }.Select((e, i) =>
        {
            var node = Node(grid.transform, "GameEndItem");
            var item = node.AddComponent<GameEndItem>();
            item.titleText = node.AddComponent<TextMeshProUGUI>();
            item.titleText.text = e.Item1;
            item._isLock = e.Item2;
            item.ID = i + 1;
            return node.AddComponent<Button>();
        }).ToArray();
        var detail = Collection.Detail(screen, "GameEndDetailPanel");
        screen.OnOperate("Down", () => endings[1].Select());
        // The first ending holds the selection before Show.
        endings[0].Select();

        Assert.Contains("SPEAK  结局一览。\\n真相大白，已达成。", Show(screen));
        // A locked ending is read with its not-reached word after the name.
        Assert.Equal("SPEAK! 迷雾未散，未达成", Press(KeyCode.DownArrow).Last());
        Assert.Equal("SPEAK  迷雾未散。\\n雾中的真相无人知晓。", After(() => Collection.Open(screen, list, detail, "迷雾未散", "雾中的真相无人知晓")).Last());
    }

    [Fact]
    public void TheAchievementsListGivesEachNameWithItsLockStateAndAnAchievementsDetail()
    {
        using var screen = new BagScreen();
        var collection = new Collection(screen);
        var list = collection.Open(screen, "achievementPanel", "AchievementPanel");
        // Achievement items are script views whose models carry isLock.
        var first = Collection.Item(list.transform, "AchievementItem", "初次见面", Model("AchievementItem", ("isLock", false)));
        var second = Collection.Item(list.transform, "AchievementItem", "名侦探", Model("AchievementItem", ("isLock", true)));
        var detail = Collection.Detail(screen, "AchievementDetailPanel");
        screen.OnOperate("Down", () => second.Button.Select());
        first.Button.Select();

        Assert.Contains("SPEAK  成就。\\n初次见面，已解锁。", Show(screen));
        Assert.Equal("SPEAK! 名侦探，未解锁", Press(KeyCode.DownArrow).Last());
        Assert.Equal("SPEAK  名侦探。\\n解开所有案件。", After(() => Collection.Open(screen, list, detail, "名侦探", "解开所有案件")).Last());
    }

    /// <summary>An achievement's detail opened over the hidden list, with its stamp and the count the game keeps.</summary>
    private BaseView Stamped(BagScreen screen, int count)
    {
        var collection = new Collection(screen);
        var list = collection.Open(screen, "achievementPanel", "AchievementPanel");
        // count is declared on the detail's model; the stamp button sets it to one more than the
        // starting count, so pressing it twice still leaves count+1.
        var detail = Collection.Detail(screen, "AchievementDetailPanel", ("count", count));
        Button(detail, "stampBtn").onClick.AddListener(() => detail.viewModel!.TryCast<ILTypeInstance>()!["count"] = Box(count + 1));
        // Shows the screen and opens the detail; the lines spoken on the way are discarded.
        Show(screen);
        After(() => Collection.Open(screen, list, detail, "名侦探", "解开所有案件"));
        return detail;
    }

    [Fact]
    public void TheStampOnAnAchievementsDetailSaysItsCountOnF6AndIsPressedWithF4()
    {
        using var screen = new BagScreen();
        // The using keeps this Checks.Cache result, true for "_stampAssets", for the whole test;
        // the next stamp test leaves it out and expects the mismatch notice.
        using var pass = Checks.Cache(Host.Plugin!.HiddenEntries!, "_stampAssets", true);
        Stamped(screen, 2);
        // F6 gives the stamp hint and the model's count, 2; F4 clicks the stamp, which makes the
        // count 3, and reads only the new count.
        Assert.Equal("SPEAK! 按操作键盖章。\\n已盖章 2 次。", Press(KeyCode.F6).Last());
        Assert.Equal("SPEAK! 已盖章 3 次", Press(KeyCode.F4).Last());
    }
    /// <summary>The ending-obtained notice, closed, with its title and detail still to be written.</summary>
    private static (BaseView View, TMP_Text Title, TMP_Text Detail) Notice(BagScreen screen)
    {
        // The notice's data is GameEndData id 3 and it marks a newly gained ending; its title and
        // detail start empty.
        var notice = screen.View("GetGameEndPanel", Model("GetGameEndPanel", ("_data", Model("GameEndData", ("Id", 3))), ("_isGetNewGameEnd", true)), active: false);
        Object(notice, "getGameEndAchievementPanel");
        Object(notice, "caseBePanel", false);
        Button(notice, "hideBtn");
        return (notice, Text(notice, "title", string.Empty), Text(notice, "detail", string.Empty));
    }

    [Fact]
    public void TheEndingNoticeAndTheCaseEndRetryPromptAreReadWhenWritten()
    {
        using var screen = new BagScreen();
        var notice = Notice(screen);
        var caseEnd = screen.View("UICaseEnd", Model("UICaseEnd"), active: false);
        var retry = Text(caseEnd, "beReButtonText", string.Empty, Button(caseEnd, "beReButton").transform);
        Show(screen);

        // Both texts written within one After are read together as one line with the continue
        // hint, and F6 repeats it.
        Assert.Equal("SPEAK  获得结局：真相大白。\\n你揭开了全部真相。\\n按确认键继续。", After(() =>
        {
            notice.View.gameObject.SetActive(true);
            screen.Input(notice.View);
            notice.Title.text = "获得结局：真相大白";
            notice.Detail.text = "你揭开了全部真相";
        }).Last());
        Assert.Equal("SPEAK! 获得结局：真相大白。\\n你揭开了全部真相。\\n按确认键继续。", Press(KeyCode.F6).Last());
        // Switching to the case-end page and writing its retry label reads that label with its
        // hint.
        Assert.Equal("SPEAK  重新调查。\\n按确认键重新挑战。", After(() =>
        {
            notice.View.gameObject.SetActive(false);
            caseEnd.gameObject.SetActive(true);
            screen.Input(caseEnd);
            retry.text = "重新调查";
        }).Last());
    }

    [Fact]
    public void AMysteryIsReadAsNewReadOrFinishedWhileBrowsingAndItsDetailWhenOpened()
    {
        using var screen = new BagScreen();
        // Statuses 0, 1 and 2 give three mysteries to browse, each read with its own status word.
        var panel = new Mysteries(screen, ("失踪的怀表", 0), ("上锁的抽屉", 1), ("烧毁的信", 2));
        var selected = 0;
        // The selection moves when Down is released, counting up from 0.
        screen.OnRelease("Down", () => panel.Select(++selected));

        Assert.Contains("SPEAK  谜团。\\n失踪的怀表，新。", Show(screen));
        Assert.Equal("SPEAK! 上锁的抽屉，已读", Press(KeyCode.DownArrow).Last());
        Assert.Equal("SPEAK! 烧毁的信，已解开", Press(KeyCode.DownArrow).Last());
        // Opening with status 1 reads the title, the status word, the description and the Trigger
        // button's label.
        Assert.Equal("SPEAK  上锁的抽屉。\\n已读。\\n抽屉里似乎藏着什么。\\n重新思考。", After(() => panel.Open("上锁的抽屉", 1, "抽屉里似乎藏着什么")).Last());
    }

    [Fact]
    public void TheTitleEnvelopeOpensOnF4AndTheLinkPopupReadsItsTextAndLinks()
    {
        using var screen = new BagScreen();
        // The title page's model declares no fields; its menu panel is hidden and its envelope
        // button is bound.
        var title = screen.View("EnterMainPage_Temporary", Model("EnterMainPage_Temporary"));
        title.Bind("mainGroup", title.gameObject.AddComponent<CanvasGroup>());
        Object(title, "menuPanel", false);
        var envelope = Button(title, "topBtn_PC_justMessage");
        var popup = LinkPopup(screen);
        // The game opens the link pop-up when the envelope is clicked, and writes its texts.
        envelope.onClick.AddListener(() =>
        {
            popup.View.gameObject.SetActive(true);
            screen.Input(popup.View);
            // Zip pairs the five texts with Letter, so all five are written when the envelope is
            // clicked.
            foreach (var (text, value) in popup.Texts.Zip(Letter)) text.text = value;
        });
        screen.OnOperate("Down", () => popup.Links[1].Select());
        screen.Input(title);
        Show(screen);

        // F4 clicks the envelope; the same press yields the letter's three lines, the link hint
        // and the first link's label.
        Assert.Contains("SPEAK  一封没有署名的信。\\n信里夹着一张旧照片。\\n照片背面写着日期。\\n按上下方向键选择链接，按确认键打开。\\n线索。", Press(KeyCode.F4));
        Assert.Equal("SPEAK! 提示", Press(KeyCode.DownArrow).Last());
    }

    [Fact]
    public void HealthIsReadOnChangeAndOnHWithThePreviewedCostAndUnavailableMidUpdate()
    {
        using var screen = new BagScreen();
        // Three of five health, with the bar still transparent.
        var health = new HealthBar(screen, 3, 5);
        Show(screen);

        // Raising the bar's alpha shows the bar, and its value is read; a later change followed by
        // showing is read again.
        Assert.Equal("SPEAK  体力 3/5", After(() => health.Bar.bgGroup!.alpha = 1f).Last());
        Assert.Equal("SPEAK  体力 2/5", After(() => { health.Health(2); health.Bar.bgGroup!.alpha = 1f; }).Last());
        // A preview model with preCount 1 adds the previewed cost to each H answer.
        health.Model["preHealEffectIE"] = Model("HealPreview", ("preCount", 1));
        Assert.Equal("SPEAK! 体力 2/5；将消耗 1 点体力", Press(KeyCode.H).Last());
        // Another BagPanel view under the root, active and then hidden, leaves the H answer
        // unchanged.
        var other = screen.View("BagPanel", Model("BagPanel", ("isTempHidden", false)));
        Assert.Equal("SPEAK! 体力 2/5；将消耗 1 点体力", Press(KeyCode.H).Last());
        other.gameObject.SetActive(false);
        Assert.Equal("SPEAK! 体力 2/5；将消耗 1 点体力", Press(KeyCode.H).Last());
        // currentHP becomes 4 while two slots stay lit, and H answers that health cannot be read.
        health.Health(4, slots: false);
        Assert.Equal("SPEAK! 体力暂时无法读取。", Press(KeyCode.H).Last());
    }

    [Fact]
    public void TheSuspectIsReadWithTheSubmitStateAndTheCannotCancelRule()
    {
        using var screen = new BagScreen();
        var lineup = new Lineup(screen, canCancel: false);
        // The submit button is not interactable, so the opening reads it as unavailable.
        lineup.Submit.interactable = false;
        Assert.Contains("SPEAK  指认凶手。\\n王五。\\n当晚在场的管家。\\n指认，不可用。\\n按左右方向键切换嫌疑人，按确认键指认。\\n此时不能返回。\\n按 R 重复朗读，按停止键停止朗读。", Show(screen));
        Assert.Equal("SPEAK! 赵六", Press(KeyCode.RightArrow).Last());
        // Once it is interactable, R reads the full page with the current suspect and no
        // unavailable mark.
        lineup.Submit.interactable = true;
        Assert.Equal("SPEAK! 指认凶手。\\n赵六。\\n住在隔壁的画家。\\n指认。\\n按左右方向键切换嫌疑人，按确认键指认。\\n此时不能返回。\\n按 R 重复朗读，按停止键停止朗读。", Press(KeyCode.R).Last());
        // The game hides the page by its group's alpha and shows it again.
        var fade = lineup.Page.gameObject.AddComponent<CanvasGroup>();
        // Alpha 0 on the page's group silences it; alpha 1 reads the current suspect again.
        Assert.Equal("SILENCE", After(() => fade.alpha = 0).Last());
        Assert.Equal("SPEAK  赵六", After(() => fade.alpha = 1).Last());
    }

    [Fact]
    public void TheLockReadsItsCylindersAndTheSkipPromptTellsHoldingEnterFromTappingIt()
    {
        using var screen = new BagScreen();
        var model = Model("UnlockingGame", ("isHasFocus", true), ("curIndex", 0));
        Lock(screen, model, "甲", "乙", "丙");
        // Right moves the focus to the second cylinder.
        screen.OnOperate("Right", () => model["curIndex"] = Box(1));
        var skip = SkipPrompt(screen, 1.5f);
        var heard = new List<string>();
        // Records the frame number of each SkipPageConfirm tap and release.
        Il2CppSystem.Action<string> down = new Action<string>(input => { if (input == "SkipPageConfirm") heard.Add("down@" + Time.frameCount); });
        Il2CppSystem.Action<string> up = new Action<string>(input => { if (input == "SkipPageConfirm") heard.Add("up@" + Time.frameCount); });
        screen.Controller.EventCommonOperateTap += down;
        screen.Controller.EventCommonOperateUp += up;
        try
        {
            Assert.Contains("SPEAK  开锁。\\n第 1 个锁芯，甲。\\n已打开 0/3 个锁芯。", Show(screen));
            // The cue count before moving; the move plays at least one more cue.
            var cues = StandIn.Audio.Played.Count;
            Assert.Equal("SPEAK! 第 2 个锁芯，乙", Press(KeyCode.RightArrow).Last());
            Assert.True(StandIn.Audio.Played.Count > cues);

            Assert.Equal("SPEAK  跳过小游戏。\\n要跳过开锁吗？\\n确认。\\n取消。\\n按住确认键 1.5 秒可跳过。", After(() => Open(screen, skip)).Last());
            // The first held frame has the next frame number. Return held three frames taps at
            // start and releases at start+3, the empty frame; a single press then taps at start+4
            // and releases at start+5.
            var start = Time.frameCount + 1;
            foreach (var _ in Enumerable.Range(0, 3)) host.Frame(KeyCode.Return);
            host.Frame();
            host.Press(KeyCode.Return);
            Assert.Equal([$"down@{start}", $"up@{start + 3}", $"down@{start + 4}", $"up@{start + 5}"], heard);
        }
        finally
        {
            // Removed in finally, so a failed assertion does not leave the listeners on the
            // controller.
            screen.Controller.EventCommonOperateTap -= down;
            screen.Controller.EventCommonOperateUp -= up;
        }
    }

    // ---- The rules, branches and error paths the jobs rest on ----

    [Fact]
    public void TheEvidenceTabSaysItsEmptyTextAndLeavesAnRTheGameBindsToIt()
    {
        using var screen = new BagScreen();
        new EvidenceTab(screen);
        Assert.Contains("SPEAK  证物。\\n还没有证物。", Show(screen));
        // While no game input is bound to R, R repeats the empty text; once the game binds its Bag
        // input to R, the key is left to the game and nothing is spoken.
        Assert.Equal("SPEAK! 还没有证物", Press(KeyCode.R).Last());
        screen.Bind(("Bag", KeyCode.R));
        Assert.Empty(Press(KeyCode.R));
    }

    [Fact]
    public void AStopHoldsUntilThePlayerMovesOn()
    {
        using (var screen = new BagScreen())
        {
            var bag = new EvidenceTab(screen, ("怀表", "停在三点的怀表"), ("信封", "没有署名的信封"));
            screen.OnOperate("Down", () => bag.Items[1].Button.Select());
            Show(screen);
            // LeftControl answers SILENCE; a text change after it is not read until Down moves the
            // selection on.
            Assert.Equal("SILENCE", Press(KeyCode.LeftControl).Last());
            Assert.DoesNotContain(After(() => bag.Description.text = "停在三点的旧怀表"), l => l.Contains("怀表"));
            Assert.Equal("SPEAK! 信封", Press(KeyCode.DownArrow).Last());
        }
        using (var screen = new BagScreen())
        {
            var lineup = new Lineup(screen, canCancel: true);
            Show(screen);
            // The same holds on the suspect page, where Right moves on.
            Assert.Equal("SILENCE", Press(KeyCode.LeftControl).Last());
            Assert.DoesNotContain(After(() => lineup.Description.text = "当晚在场的老管家"), l => l.Contains("管家"));
            Assert.Equal("SPEAK! 赵六", Press(KeyCode.RightArrow).Last());
        }
    }

    [Fact]
    public void EmptyListsSayThereIsNobodyOrNothingYet()
    {
        using (var screen = new BagScreen())
        {
            // Each case is a separate screen, so its changes are undone before the next one is
            // built.
            new CharacterTab(screen);
            Assert.Contains("SPEAK  人物。\\n还没有认识的人物。", Show(screen));
        }
        using (var screen = new BagScreen())
        {
            new Backlog(screen);
            Assert.Contains("SPEAK  还没有对话记录。", Show(screen));
        }
        using (var screen = new BagScreen())
        {
            // With switchPage false the switch hint is left out; the character page has no items.
            var owner = screen.View("SubmitPanel", Model("SubmitPanel", ("switchPage", false), ("<CurTab>k__BackingField", null)));
            Text(owner, "titleText", "请指认相关人物");
            Text(owner, "characterBtnText", "人物");
            var page = View(owner.transform, "SubmitCharacterPanel", Model("SubmitCharacterPanel", ("items", new List()), ("lastClickedItem", null)));
            owner.viewModel!.TryCast<ILTypeInstance>()!["<CurTab>k__BackingField"] = page.viewModel;
            screen.Input(owner, page);
            Assert.Contains("SPEAK  请指认相关人物。\\n出示：人物。\\n还没有认识的人物。", Show(screen));
        }
    }

    [Fact]
    public void TheBacklogStaysOnItsOldestRecordAndLeavesAStepKeyTheGameBindsToIt()
    {
        using var screen = new BagScreen();
        // Neither record has a voice.
        new Backlog(screen, ("林默", "门没有锁", false), ("苏晴", "有人来过", false));
        Show(screen);
        // J steps to the oldest record; a second J says nothing, since there is no older record.
        Assert.Equal("SPEAK! 林默：门没有锁。", Press(KeyCode.J).Last());
        Assert.Empty(Press(KeyCode.J));
        // Once the game binds LeftDown to K, K says nothing.
        screen.Bind(("LeftDown", KeyCode.K));
        Assert.Empty(Press(KeyCode.K));
    }

    [Fact]
    public void ALockedFavoriteKeepsItsNameAndDetailHiddenAndAnEmptyListSaysSo()
    {
        using var screen = new BagScreen();
        GameTexts(screen, ("8", "收藏夹"), ("not_unlocked", "未解锁"));
        // One locked entry and no facts.
        var log = new FavoritesLog(screen, [("密函", true)], []);
        log.Entries[0].Select();
        Assert.Contains("SPEAK  收藏夹。\\n物品。\\n没有可朗读的收藏内容。", Show(screen));
        // Opening the locked entry's detail says nothing of its name, and R says there is nothing
        // to read.
        Assert.DoesNotContain(After(() => log.Open(screen, "密函", "写给侦探的密函", locked: true)), l => l.Contains("密函"));
        Assert.Equal("SPEAK! 没有可朗读的收藏内容。", Press(KeyCode.R).Last());
        Assert.Equal("SPEAK  史实。\\n这里还没有记录。", After(() =>
        {
            log.Detail.gameObject.SetActive(false);
            // Hiding the detail and the log and giving input to bag and window reads the empty
            // facts list.
            log.Log.gameObject.SetActive(false);
            screen.Input(log.Bag, log.Window);
        }).Last());
    }

    [Fact]
    public void PagesWaitUntilAllTheirTextsAreWrittenAndSaySoOnRequest()
    {
        using (var screen = new BagScreen())
        {
            var collection = new Collection(screen);
            // An endings list whose grid holds no items.
            var list = collection.Open(screen, "gameEndPanel", "GameEndPanel");
            Text(list, "titleText", "结局一览");
            Node(list.transform, "Grid").AddComponent<VerticalLayoutGroup>();
            var detail = Collection.Detail(screen, "GameEndDetailPanel");
            Show(screen);
            Assert.DoesNotContain(After(() =>
            {
                list.gameObject.SetActive(false);
                detail.gameObject.SetActive(true);
                screen.Input(detail);
                // Only the title is written, so the detail is not read; R says it is not shown
                // yet, and writing the text then reads both.
                detail.Binding<TMP_Text>("titleText")!.text = "真相大白";
            }), l => l.Contains("真相大白"));
            Assert.Equal("SPEAK! 结局详情尚未显示。", Press(KeyCode.R).Last());
            Assert.Equal("SPEAK  真相大白。\\n你揭开了全部真相。", After(() => detail.Binding<TMP_Text>("detailText")!.text = "你揭开了全部真相").Last());
        }
        using (var screen = new BagScreen())
        {
            var notice = Notice(screen);
            Show(screen);
            Assert.DoesNotContain(After(() =>
            {
                notice.View.gameObject.SetActive(true);
                screen.Input(notice.View);
                // Only the notice's title is written; F6 answers that its content is not shown
                // yet.
                notice.Title.text = "获得结局：真相大白";
            }), l => l.Contains("真相大白"));
            Assert.Equal("SPEAK! 结局内容尚未显示。", Press(KeyCode.F6).Last());
        }
        using (var screen = new BagScreen())
        {
            var popup = LinkPopup(screen);
            Show(screen);
            Assert.DoesNotContain(After(() =>
            {
                popup.View.gameObject.SetActive(true);
                screen.Input(popup.View);
                // Four of the five texts are written, leaving the hint label empty, and F6 answers
                // that it cannot be used now.
                foreach (var (text, value) in popup.Texts.Zip(Letter).Take(4)) text.text = value;
            }), l => l.Contains("没有署名"));
            Assert.Equal("SPEAK! 当前无法使用。", Press(KeyCode.F6).Last());
        }
    }

    [Fact]
    public void TheSkinPageWaitsForTheNewSkinsTextsMarksARestrictedUseAndIsQuietWhileSlidAway()
    {
        using var screen = new BagScreen();
        var skins = new Wardrobe(screen, "学生装", "朴素的学生装", worn: true);
        // Select with a null description keeps the old one, so Right alone reads nothing of the
        // new skin until its description is written.
        screen.OnOperate("Right", () => skins.Select("旗袍", null, worn: false));
        Show(screen);
        Assert.DoesNotContain(Press(KeyCode.RightArrow), l => l.Contains("旗袍"));
        Assert.Equal("SPEAK! 旗袍。\\n穿上。", After(() => skins.Description.text = "高领的旗袍").Last());
        // useButtonIsDisable true makes R read the use button as unavailable.
        skins.Model["useButtonIsDisable"] = Box(true);
        Assert.Equal("SPEAK! 旗袍。\\n高领的旗袍。\\n穿上，不可用。", Press(KeyCode.R).Last());
        // Moving scrollRoot down 600 slides the page away, and R answers that the skin information
        // is not shown.
        skins.Body.anchoredPosition = new Vector2(0f, -600f);
        Assert.Equal("SPEAK! 服装信息尚未显示。", Press(KeyCode.R).Last());
    }

    [Fact]
    public void TheCollectionMenuIsQuietBehindAnOpenPanelAndSaysWhenNothingIsFocused()
    {
        using var screen = new BagScreen();
        var collection = new Collection(screen);
        screen.Input(collection.Root);
        // With the favourites panel open, selecting its menu button is not read; closing the panel
        // reads the menu and the focused entry.
        collection.Panels["favoritesPanel"].SetActive(true);
        collection.Buttons["favoritesBtn"].Select();
        Assert.DoesNotContain(Show(screen), l => l.Contains("收藏夹"));
        Assert.Contains("SPEAK  收藏。\\n收藏夹。", After(() => collection.Panels["favoritesPanel"].SetActive(false)));
        // With nothing selected in the event system, R says there is no selected item.
        UnityEngine.EventSystems.EventSystem.current!.SetSelectedGameObject(null);
        Assert.Equal("SPEAK! 当前没有选中项", Press(KeyCode.R).Last());
    }

    [Fact]
    public void TheStampStaysUnavailableWhileTheGamesAssetCheckRefuses()
    {
        using var screen = new BagScreen();
        // Without the Checks.Cache pass the log holds the asset mismatch notice, F4 and F6 both
        // answer unavailable, and the count stays 2.
        var detail = Stamped(screen, 2);
        Assert.Contains(host.LogSince(0), l => l.Contains("SECRET_STAMP_ASSET_MISMATCH"));
        Assert.Equal("SPEAK! 当前无法使用。", Press(KeyCode.F4).Last());
        Assert.Equal("SPEAK! 当前无法使用。", Press(KeyCode.F6).Last());
        Assert.Equal(2, detail.Value("count").Unbox<int>());
    }

    [Fact]
    public void AMysteryWithAnUnknownStateOrAPictureStillFadingIsNotGuessed()
    {
        using var screen = new BagScreen();
        // Status 7 has no known word, so the item is read as of unknown state.
        var panel = new Mysteries(screen, ("奇怪的脚印", 7));
        Assert.Contains("SPEAK  谜团。\\n奇怪的脚印，状态未知。", Show(screen));
        // A detail whose picture is at alpha 0.5 is not read, and R answers that the content is
        // not shown yet.
        Assert.DoesNotContain(After(() => panel.Open("奇怪的脚印", 7, "脚印通向后院", alpha: 0.5f)), l => l.Contains("脚印"));
        Assert.Equal("SPEAK! 谜团内容尚未显示。", Press(KeyCode.R).Last());
        // With a dialogue showing, R says nothing of the mystery.
        screen.Static("HotFix_Project.UIDialogBase", "<IsShowing>k__BackingField", true);
        Assert.DoesNotContain(Press(KeyCode.R), l => l.Contains("谜团"));
    }

    [Fact]
    public void HealthIsUnavailableDuringASceneChangeAndAnHTheGameBindsIsLeftToIt()
    {
        using var screen = new BagScreen();
        var health = new HealthBar(screen, 3, 5);
        health.Bar.bgGroup!.alpha = 1f;
        Show(screen);
        // A scene change in progress makes H unavailable; after it ends and the game binds Heal to
        // H, H says nothing.
        screen.Static("HotFix_Project.SceneManager", "instance", Model("SceneManager", ("IsChangeScene", true)));
        Assert.Equal("SPEAK! 体力暂时无法读取。", Press(KeyCode.H).Last());
        screen.Static("HotFix_Project.SceneManager", "instance", Model("SceneManager", ("IsChangeScene", false)));
        screen.Bind(("Heal", KeyCode.H));
        Assert.Empty(Press(KeyCode.H));
    }

    [Fact]
    public void AnAttemptIsFollowedByTheProgressAndTheGamesOwnSkipKeyKeepsItsHold()
    {
        using var screen = new BagScreen();
        var model = Model("UnlockingGame", ("isHasFocus", true), ("curIndex", 0));
        var page = Lock(screen, model, "甲", "乙", "丙");
        Show(screen);
        // AnimBlock and the first cylinder are read back through the page's bindings.
        var block = page.Binding<GameObject>("AnimBlock")!;
        var first = page.Binding<Transform>("AllLockCylindersRoot")!.GetChild(0).GetComponent<BaseView>()!;
        // Activating AnimBlock begins an attempt; unlocking the first cylinder and hiding the
        // block ends it, read with one of three cylinders open.
        After(() => block.SetActive(true));
        Assert.Equal("SPEAK  第 1 个锁芯，甲。\\n已打开 1/3 个锁芯。", After(() =>
        {
            first.viewModel!.TryCast<ILTypeInstance>()!["isUnlock"] = Box(true);
            block.SetActive(false);
        }).Last());

        var skip = SkipPrompt(screen, 1.5f);
        Assert.Contains("SPEAK  跳过小游戏。\\n要跳过开锁吗？\\n确认。\\n取消。\\n按住确认键 1.5 秒可跳过。", After(() => Open(screen, skip)));
        // Binding SkipPageConfirm to Return gives the game its own key; one press then reaches the
        // tap listener exactly once.
        screen.Bind(("SkipPageConfirm", KeyCode.Return));
        var heard = 0;
        Il2CppSystem.Action<string> down = new Action<string>(input => { if (input == "SkipPageConfirm") heard++; });
        screen.Controller.EventCommonOperateTap += down;
        try { host.Press(KeyCode.Return); }
        finally { screen.Controller.EventCommonOperateTap -= down; }
        Assert.Equal(1, heard);
    }

    [Fact]
    public void AHelperMissingWhatItReadsIsSwitchedOffWithItsNoticeAndTheOthersGoOn()
    {
        // These two switch-off notices are expected here, so this test's Dispose does not fail on
        // them.
        _failures = ["EVIDENCE_DISABLED_AFTER_ERROR", "UNLOCKING_DISABLED_AFTER_ERROR"];
        try
        {
            using (var screen = new BagScreen())
            {
                var bag = new EvidenceTab(screen, ("怀表", "停在三点的怀表"));
                // isEmptyUI true while an item exists makes the evidence helper report its failure
                // and switch off; R then says nothing.
                bag.Page.viewModel!.TryCast<ILTypeInstance>()!["isEmptyUI"] = Box(true);
                Assert.Contains("SPEAK  证物辅助模块加载失败。", Show(screen));
                Assert.Empty(Press(KeyCode.R));
            }
            using (var screen = new BagScreen())
            {
                // The character helper still reads its page after the evidence helper is off.
                new CharacterTab(screen, ["林默", "侦探", "32", "事务所的主人"]);
                Assert.Contains("SPEAK  人物。\\n林默。", Show(screen));
            }
            using (var screen = new BagScreen())
            {
                Lock(screen, Model("UnlockingGame", ("isHasFocus", true), ("curIndex", 0)), "甲");
                // Opening a skip prompt with comfirmTime 0 over this lock brings the unlocking
                // helper's failure notice.
                var skip = SkipPrompt(screen, 0f);
                Show(screen);
                Assert.Contains("SPEAK  开锁辅助模块加载失败。", After(() => Open(screen, skip)));
            }
        }
        finally { host.Restart(); }
    }
}
