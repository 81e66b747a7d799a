/*
 * Gives spoken feedback for the reagent-mixing minigame page. It binds to that page when the page
 * is enabled, then subscribes to the native controller's input down/up events and to three
 * event-manager events. UI changes, key releases and shortcut keys become a pending read request
 * through Request, and conditions that cover or hide the page clear it through Suspend.
 * CompletePendingRead later runs ReadPending while a request is pending. Browse moves the virtual
 * cursor between visible targets and speaks their descriptions, which Name, Tray, Summary and
 * BeakerStatus build from native model fields. Most entry points run inside Guard, so the first
 * exception disables the handler, resets its bindings and announces the failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BasicFunction;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.Exploration;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.ReagentMixing;

internal sealed partial class ReagentMixingHandler
{
    /// <summary>
    /// Native input names the handler reacts to; inputs outside this set are ignored on both press
    /// and release. Reserved also passes this set to UiAccess.KeyReserved for every shortcut key
    /// except F7. Ordinal comparison requires names to match exactly.
    /// </summary>
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
    {
        "Left",
        "Right",
        "Up",
        "Down",
        "PeiYao_Drag",
        "PeiYao_LArea",
        "PeiYao_RArea",
        "PeiYao_OpenRecipe",
        "PeiYao_CloseRecipe",
        "MiniGame_Reset",
        "Confirm",
        "Cancel",
        "OpenOrClosePage",
        "FastForward",
        "Skip_Key",
        "Skip_LB",
        "Skip_RB",
        "SkipPageConfirm",
        "HintSystem",
        "HintSystemLB",
        "HintSystemRB"
    };

    /// <summary>
    /// Direction and drag inputs that are pressed now. OnNativeDown adds them and OnNativeUp
    /// removes them. While this set is non-empty, Browse refuses to move the cursor and asks the
    /// user to release the keys.
    /// </summary>
    private readonly HashSet<string> _held = new(StringComparer.Ordinal);
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private BaseView? _page;
    private BaseView? _serverView, _operateView, _gamePadView, _drugArea, _weightArea;
    private BaseView? _tubeArea, _liquidArea, _recipeView, _left, _right, _beaker;
    /// <summary>
    /// _owner is the view-model pointer of the bound page, and together with the _page pointer it
    /// tells a re-enable of the same page from a new one. _selected is the rectangle pointer of the
    /// last browsed or current target.
    /// </summary>
    private IntPtr _owner, _selected, _lastDrag, _round;
    private List<BaseView> _bottles = [], _weights = [], _liquids = [], _tubes = [];
    private Il2CppSystem.Object? _server, _operate, _gamePad;
    private RectTransform? _cursor, _beakerRange;
    private MiNiGameBaseController? _native;
    private VirtualControllerManager? _controller;
    private Il2CppSystem.Action<string>? _down, _up;
    private EventManager? _events;
    private Il2CppSystem.Action<EventParam>? _mode, _dialogBegin, _dialogEnd;
    private string _snapshot = string.Empty;
    /// <summary>
    /// Last reason passed to Wait, kept so a trace is written only when the reason changes.
    /// </summary>
    private string _wait = string.Empty;
    /// <summary>
    /// -1 is the value Reset restores.
    /// </summary>
    private int _area = -1;
    private int _browse;
    /// <summary>
    /// Counts trace lines. Reset does not clear it, so the diagnostics cap applies over the
    /// handler's whole lifetime.
    /// </summary>
    private int _traces;
    /// <summary>
    /// _pending is set by Request. _repeat, _cursorRead, _action and _browse describe what the
    /// pending read should say, and ClearRequest clears them together.
    /// </summary>
    private bool _bound, _pending, _repeat, _cursorRead, _action;
    private bool _entered, _recipeOpen, _stopped;
    /// <summary>
    /// Null until RecipeText first runs. After that it caches the VerifyArtwork result, so the
    /// bundle files are hashed once per binding, and Reset sets it back to null.
    /// </summary>
    private bool? _artVerified;
    /// <summary>
    /// Set by Guard on the first exception. Nothing here clears it. It makes Active false and
    /// blocks CompletePendingRead.
    /// </summary>
    private bool _failed;

    internal ReagentMixingHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    private bool Active => !_failed && UiAccess.Active(_page);

    private static bool Direction(string input) => input is "Left" or "Right" or "Up" or "Down";

    /// <summary>
    /// The localized text for the key is itself the composite format string, so its placeholders
    /// must match the number of values passed.
    /// </summary>
    private static string Format(string key, params object[] values) =>
        string.Format(Loc.Culture, Loc.Get(key), values);

    private static string Text(Il2CppSystem.Object model, string field) =>
        StoryText.Clean(UiAccess.Value(model, field)?.ToString());

    /// <summary>
    /// Throws instead of returning null, so a missing binding reaches Guard and disables the
    /// handler rather than producing a partial reading.
    /// </summary>
    private static BaseView Binding(BaseView view, string field) =>
        UiAccess.Binding<BaseView>(view, field) ?? throw new InvalidOperationException($"Missing reagent binding {field}");

    private static RectTransform Rect(BaseView view) =>
        view.transform.TryCast<RectTransform>() ?? throw new InvalidOperationException("Missing reagent rectangle");

    /// <summary>
    /// Handles three cases. The bound page enabled again only requests a read. A different minigame
    /// page is rebound from scratch. Any other view either suspends reading, when it covers the
    /// page, or requests a fresh read.
    /// </summary>
    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        if (UiAccess.Script(view) == "LittleGamePeiYao")
        {
            // The same page with the same model keeps its existing subscriptions; without this
            // check every re-enable would add the native handlers a second time.
            if (_page?.Pointer == view.Pointer && _owner == view.viewModel?.Pointer)
            {
                Request();
                return;
            }

            // Reset must run first so the previous page's delegates are removed before the new
            // ones are added.
            Reset();
            _page = view;
            _owner = view.viewModel?.Pointer ?? IntPtr.Zero;
            _native = view.TryCast<MiNiGameBaseController>()
                      ?? throw new InvalidOperationException("Missing current reagent native controller");
            _controller = VirtualControllerManager.Ins
                          ?? throw new InvalidOperationException("Missing reagent input controller");
            // Managed callbacks are converted to Il2Cpp delegates and kept in fields, so Reset can
            // remove exactly the same instances later.
            _down = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(OnNativeDown));
            _up = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(OnNativeUp));
            _controller.EventCommonOperateDown += _down;
            _controller.EventCommonOperateUp += _up;
            _events = EventManager.Ins ?? throw new InvalidOperationException("Missing reagent event manager");
            // The mode listener and _dialogEnd request a fresh read, and _dialogBegin suspends.
            // Each one checks Active because events can arrive after a failure or while the page
            // is inactive.
            _mode = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(
                (Action<EventParam>)(_ =>
                {
                    if (Active)
                        Request();
                }));
            _dialogBegin = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(
                (Action<EventParam>)(_ =>
                {
                    if (Active)
                        Suspend();
                }));
            _dialogEnd = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(
                (Action<EventParam>)(_ =>
                {
                    if (Active)
                        Request();
                }));
            _events.AddListener("MiniGameWorkModeChanged", _mode);
            _events.AddListener("立绘开始", _dialogBegin);
            _events.AddListener("立绘结束", _dialogEnd);
            Request();
            Trace($"REAGENT_ENABLED owner={view.GetInstanceID()}");
        }
        else if (Active && !view.transform.IsChildOf(_page!.transform) &&
                 (UiAccess.HasInput(view) || UiAccess.Script(view) is "UIDialogLabel_View" or "UIDialogDebate_View"))
            Suspend();
        else if (Active)
            Request();
    });

    internal void OnStarted(BaseView view) => Guard(() =>
    {
        if (Active && view.transform.IsChildOf(_page!.transform))
            Request();
    });

    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        // Disabling the bound page itself unbinds everything. Disabling any other view only
        // refreshes the reading.
        if (_page?.Pointer == view.Pointer)
            Reset();
        else if (Active)
            Request();
    });

    internal void OnActiveChanged(GameObject target) => Guard(() =>
    {
        // Reacts both when the changed object is inside the page and when it is an ancestor whose
        // activation also hides or shows the page.
        if (Active && target && (target.transform.IsChildOf(_page!.transform) ||
                                 _page!.transform.IsChildOf(target.transform)))
            Request();
    });

    internal void OnAlphaChanged(CanvasGroup group, float alpha) => Guard(() =>
    {
        if (Active && group && _page!.transform.IsChildOf(group.transform))
        {
            // Only the extremes matter. Alpha 0 on an ancestor group suspends and alpha 1 requests
            // a read, while for example 0.5 does nothing.
            if (alpha <= 0)
                Suspend();
            else if (alpha >= 1)
                Request();
        }
    });

    internal void OnInteractableChanged(CanvasGroup group, bool value) => Guard(() =>
    {
        if (Active && group && _page!.transform.IsChildOf(group.transform) && value)
            Request();
    });

    internal void OnTextChanged(TMP_Text text) => Guard(() =>
    {
        if (Active && text && text.transform.IsChildOf(_page!.transform))
            Request();
    });

    internal void OnGraphicChanged(Graphic graphic) => Guard(() =>
    {
        // Changes to beaker graphics alter what BeakerStatus reports, so they trigger a reread.
        if (Active && _beaker && graphic && graphic.transform.IsChildOf(_beaker.transform))
            Request();
    });

    /// <summary>
    /// A press only records held direction and drag keys; speech waits for the release.
    /// </summary>
    private void OnNativeDown(string input) => Guard(() =>
    {
        if (Active && Application.isFocused && Inputs.Contains(input))
        {
            if (Direction(input) || input == "PeiYao_Drag")
                _held.Add(input);
        }
    });

    /// <summary>
    /// On release the key leaves _held, the stopped state from F7 ends, and the request is tagged.
    /// Releasing "Left" sets _cursorRead, releasing "PeiYao_Drag" or "MiniGame_Reset" sets _action,
    /// and releasing "Confirm" sets neither but still requests a read.
    /// </summary>
    private void OnNativeUp(string input) => Guard(() =>
    {
        if (!Active || !Application.isFocused || !Inputs.Contains(input))
            return;
        _held.Remove(input);
        _stopped = false;
        _cursorRead |= Direction(input);
        _action |= input is "PeiYao_Drag" or "MiniGame_Reset";
        Request();
    });

    private void Request()
    {
        // When RetireCompleted returns false, the read is deferred by setting _pending for
        // CompletePendingRead to handle.
        if (!RetireCompleted())
            _pending = true;
    }

    /// <summary>
    /// Always returns false, so it can stand as a not-ready result. It traces only when the reason
    /// differs from the last one.
    /// </summary>
    private bool Wait(string reason)
    {
        if (_wait != reason)
        {
            _wait = reason;
            Trace($"REAGENT_WAIT reason={reason}");
        }

        return false;
    }

    /// <summary>
    /// Maps native members to their views and drops those whose view is missing or destroyed.
    /// </summary>
    private static List<BaseView> Views(Il2CppSystem.Object? members) =>
        UiAccess.Members(members).Select(m => UiAccess.ModelView(m, true))
            .Where(v => v).Select(v => v!).ToList();

    internal bool HasControls(BaseView view)
    {
        var available = false;
        // Inside Guard an exception leaves the result false, and it also disables the handler.
        Guard(() => available = _page?.Pointer == view.Pointer &&
                                view.viewModel?.Pointer == _owner && Ready());
        return available;
    }

    internal bool OwnsInlineDialogue(BaseView view)
    {
        var owned = false;
        Guard(() => owned = _page?.Pointer == view.Pointer && view.viewModel?.Pointer == _owner);
        return owned;
    }

    /// <summary>
    /// Both the view being active and the model's IsShow backing field must hold.
    /// </summary>
    private bool RecipeOpen() => UiAccess.Active(_recipeView) &&
                                 InvestigationAccess.Bool(_recipeView!.viewModel!, "<IsShow>k__BackingField");

    private Il2CppSystem.Object? Drag()
    {
        // curDrag can remain set after a drag ends, so it counts as held only while m_isDragging
        // is true.
        var drag = UiAccess.Value(_operate!, "curDrag");
        return drag is not null && InvestigationAccess.Bool(drag, "m_isDragging") ? drag : null;
    }

    private string Name(BaseView view)
    {
        var model = view.viewModel ?? throw new InvalidOperationException("Missing reagent item model");
        // The script name picks the localized template, and any other type throws, which Guard
        // turns into disabling. A tube reads its maximum volume, then its liquid name (or the
        // empty text when the current volume is 0), then its current volume.
        return UiAccess.Script(view) switch
        {
            "PeiYao_DrugBottle" =>
                Format("ReagentDrugBottle", RequiredName(model, "m_drugName")),
            "PeiYao_LiquidBottle" =>
                Format("ReagentLiquidBottle", RequiredName(model, "m_liquidName")),
            "PeiYao_RealWeight" =>
                Format("ReagentWeight", Grams(InvestigationAccess.Int(model, "m_mass"))),
            "PeiYao_Drug" =>
                Format(
                    "ReagentDrug",
                    RequiredName(model, "m_name"),
                    UiAccess.Label(view, "m_text")),
            "PeiYao_TestTube" =>
                Format(
                    "ReagentTube",
                    InvestigationAccess.Int(model, "m_maxVolume"),
                    InvestigationAccess.Int(model, "m_currVolume") == 0
                        ? Loc.Get("ReagentEmpty")
                        : RequiredName(model, "<CurrLiquidName>k__BackingField"),
                    InvestigationAccess.Int(model, "m_currVolume")),
            _ => throw new InvalidOperationException("Unsupported reagent item type")
        };
    }

    private static string RequiredName(Il2CppSystem.Object model, string field)
    {
        var name = Text(model, field);
        // Cleaned text that comes out empty is replaced by the fallback text instead of speaking
        // nothing.
        return name.Length > 0 ? name : Loc.Get("ReagentNameUnavailable");
    }

    /// <summary>
    /// Divides the stored mass by ten using decimal arithmetic: 125 becomes "12.5", and 120 becomes
    /// "12" because the "0.#" format drops a zero fraction.
    /// </summary>
    private static string Grams(int mass) => (mass / 10m).ToString("0.#", Loc.Culture);

    private string Tray(BaseView view, string key)
    {
        var weights = UiAccess.Members(UiAccess.Value(view, "m_weights"));
        // An empty tray reads the empty text; otherwise each weight's Name is joined with the
        // localized separator, and a member without a view throws.
        var content = weights.Count == 0 ? Loc.Get("ReagentEmpty") :
            StoryText.Join(weights.Select(m => Name(UiAccess.ModelView(m, true) ??
                                                   throw new InvalidOperationException("Missing tray item"))),
                Loc.Get("ReagentSeparator"));
        return Format("ReagentTray", Loc.Get(key), content);
    }

    /// <summary>
    /// Area 0 reads both trays and the balance state, while any other area reads the tubes ordered
    /// left to right by world x. The beaker status is appended in both cases.
    /// </summary>
    private string Summary(int area) => StoryText.Join([area == 0
        ? StoryText.Join([Tray(_left!, "ReagentLeftTray"), Tray(_right!, "ReagentRightTray"), Balance()], "\n")
        : StoryText.Join(_tubes.OrderBy(t => Rect(t).position.x).Select(Name), "\n"), BeakerStatus()], "\n");

    private string BeakerStatus()
    {
        // A slot counts only when its image is enabled, has an override sprite, has non-zero
        // colour and inherited alpha, and is shown.
        static bool Present(Image? image) => image && image.isActiveAndEnabled && image.overrideSprite &&
                                             image.color.a > 0 && image.canvasRenderer.GetInheritedAlpha() > 0 &&
                                             UiAccess.Shown(image.transform);
        var style = UiAccess.Binding<LittleGame_PeiYao_AnsBottleStyle>(_beaker!, "m_style") ??
                    throw new InvalidOperationException("Missing visible reagent beaker style");
        var powders = style.m_drugSpaces ?? throw new InvalidOperationException("Missing reagent powder display slots");
        var liquids = style.m_liquidState ?? throw new InvalidOperationException("Missing reagent liquid display slots");
        // Missing or empty slot arrays throw, so a broken beaker disables the handler instead of
        // being reported as empty.
        if (powders.Length == 0 || liquids.Length == 0 || powders.Any(image => !image) || liquids.Any(image => !image))
            throw new InvalidOperationException("Reagent beaker display slots are incomplete");
        var hasPowder = powders.Any(Present);
        var hasLiquid = liquids.Any(Present);
        return Loc.Get(hasPowder
            ? hasLiquid ? "ReagentBeakerBoth" : "ReagentBeakerPowder"
            : hasLiquid ? "ReagentBeakerLiquid" : "ReagentBeakerEmpty");
    }

    /// <summary>
    /// Native mass states: 1 means right heavy, 2 balanced and 3 left heavy. Any other value
    /// throws.
    /// </summary>
    private string Balance() => Loc.Get(InvestigationAccess.Int(_left!.viewModel!, "m_massType") switch
    {
        1 => "ReagentRightHeavy",
        2 => "ReagentBalanced",
        3 => "ReagentLeftHeavy",
        _ => throw new InvalidOperationException("Invalid native reagent mass state")
    });

    private string Holding(Il2CppSystem.Object? drag) => drag is null
        ? Loc.Get("ReagentNotHolding")
        : Format("ReagentHolding", Name(UiAccess.Value(drag, "m_target")?.TryCast<GameObject>()?.GetComponent<BaseView>()
            is { } held && held && held.transform.IsChildOf(_page!.transform)
            ? held
            : throw new InvalidOperationException("Reagent held item has another owner")));

    /// <summary>
    /// Anything not under the left or right tray is reported as being on the weight rack.
    /// </summary>
    private string Location(BaseView view) => view.transform.IsChildOf(_left!.transform) ? Loc.Get("ReagentLeftTray")
        : view.transform.IsChildOf(_right!.transform) ? Loc.Get("ReagentRightTray")
        : Loc.Get("ReagentWeightRack");

    /// <summary>
    /// Uses a null camera, which treats the world position as a screen position, as for overlay
    /// canvases.
    /// </summary>
    private static Vector2 ScreenPoint(RectTransform rect) =>
        RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));

    private static bool Visible(RectTransform rect)
    {
        var point = ScreenPoint(rect);
        var image = rect.GetComponent<Image>();
        // The centre must lie strictly inside the screen, and the image checks apply only when the
        // rectangle carries an Image.
        return UiAccess.Shown(rect) && point.x > 0 && point.y > 0 && point.x < Screen.width && point.y < Screen.height &&
               (!image || image.isActiveAndEnabled && image.color.a > 0 && image.canvasRenderer.GetInheritedAlpha() > 0);
    }

    /// <summary>
    /// Preconditions are checked in order: no held keys, gamepad keyboard mode, an active
    /// indicator, no indicator axis still non-zero, and at least one target. Each failure except an
    /// inactive indicator speaks its reason.
    /// </summary>
    private bool Browse(List<Target> targets, Il2CppSystem.Object? carried, bool reverse)
    {
        if (_held.Count > 0)
        {
            Say(Loc.Get("ReagentReleaseKeys"), true);
            return false;
        }

        if (!InvestigationAccess.ResultBool(_page!.viewModel!, "get_IsGamePadKeyboardMode"))
        {
            Say(Loc.Get("ReagentKeyboardMode"), true);
            return false;
        }

        var indicator = UiAccess.Value(_page!, "indicatorController") ??
                        throw new InvalidOperationException("Missing reagent indicator");
        if (!InvestigationAccess.ResultBool(indicator, "get_IsActive"))
            return false;
        if (new[] { "keyLeft", "keyRight", "keyUp", "keyDown" }
            .Any(k => InvestigationAccess.Struct<float>(indicator, k) != 0))
        {
            Say(Loc.Get("ReagentReleaseKeys"), true);
            return false;
        }

        if (targets.Count == 0)
        {
            Say(Loc.Get("ReagentUnavailable"), true);
            return false;
        }

        // The index is -1 when the current selection is not in the list; ExplorationText.Next
        // turns it into the target to move to.
        var index = targets.FindIndex(t => t.Rect.Pointer == _selected);
        var next = targets[ExplorationText.Next(index, targets.Count, reverse)];
        var point = next.Rect.TransformPoint(next.Rect.rect.center);
        // For draggable targets, a 3×3 grid of points is tried row by row, starting at (0.5,0.5),
        // then (0.25,0.5), (0.75,0.5), then the 0.25 row. The first point that is on screen and
        // outside every non-draggable target is used, so the cursor does not land on an
        // overlapping item.
        if (next.Drag is not null)
        {
            var others = targets.Where(t => t.Drag is null).ToArray();
            var free = false;
            foreach (var y in new[] { 0.5f, 0.25f, 0.75f })
                foreach (var x in new[] { 0.5f, 0.25f, 0.75f })
                {
                    // A break leaves only the inner loop, so the flag is what skips the remaining
                    // rows.
                    if (free) break;
                    var rect = next.Rect.rect;
                    var candidate = next.Rect.TransformPoint(new Vector3(rect.xMin + rect.width * x,
                        rect.yMin + rect.height * y, 0));
                    var screen = RectTransformUtility.WorldToScreenPoint(null, candidate);
                    if (screen.x <= 0 || screen.y <= 0 || screen.x >= Screen.width ||
                        screen.y >= Screen.height ||
                        others.Any(t => RectTransformUtility.RectangleContainsScreenPoint(t.Rect, screen)))
                        continue;
                    point = candidate;
                    free = true;
                }

            if (!free)
            {
                Say(Loc.Get("ReagentOverlap"), true);
                return false;
            }
        }
        else if (next.View.Pointer == _weightArea?.Pointer)
        {
            var screen = ScreenPoint(next.Rect);
            if (RectTransformUtility.RectangleContainsScreenPoint(Rect(_left!), screen) ||
                RectTransformUtility.RectangleContainsScreenPoint(Rect(_right!), screen) ||
                RectTransformUtility.RectangleContainsScreenPoint(_beakerRange!, screen))
            {
                Say(Loc.Get("ReagentUnavailable"), true);
                return false;
            }
        }

        var parent = _cursor!.parent;
        // Moves the cursor by the target-minus-cursor offset in its parent's local space, then
        // subtracts half the cursor size. Anchored (100,200), offset (40,0) and half size (8,8)
        // give (132,192).
        var position = (Vector3)(_cursor.anchoredPosition +
                                 (Vector2)(parent.InverseTransformPoint(point) - parent.InverseTransformPoint(_cursor.position))) -
                       new Vector3(InvestigationAccess.Struct<float>(_gamePad!, "cursor_halfW"),
                           InvestigationAccess.Struct<float>(_gamePad!, "cursor_halfH"), 0f);
        // The native view model must accept the position before the indicator is moved. Afterwards
        // the cursor must sit inside the target and within 1 pixel of the chosen point, or the
        // method throws.
        var accepted = InvestigationAccess.Invoke(_page.viewModel!, "OnVirtualCursorPositionChangeEvent",
            position.BoxIl2CppObject());
        if (accepted is null || !accepted.Unbox<bool>())
            throw new InvalidOperationException("Reagent cursor rejected position");
        InvestigationAccess.SetCursor(indicator, position);
        var cursorPoint = RectTransformUtility.WorldToScreenPoint(null, _cursor.position);
        if (!RectTransformUtility.RectangleContainsScreenPoint(next.Rect, cursorPoint) ||
            Vector2.Distance(cursorPoint, RectTransformUtility.WorldToScreenPoint(null, point)) > 1f)
            throw new InvalidOperationException("Reagent cursor does not match its current target");
        _selected = next.Rect.Pointer;
        Say(next.Text, true);
        Trace($"REAGENT_BROWSE owner={_page.GetInstanceID()} target={UiAccess.Script(next.View)} carrying={carried is not null}");
        return true;
    }

    private string Current(List<Target> targets)
    {
        // Among targets under the cursor it prefers the previously selected one, then a draggable
        // one, then the first. _selected is cleared when nothing is under the cursor.
        var point = RectTransformUtility.WorldToScreenPoint(null, _cursor!.position);
        var overlap = targets.Where(t => RectTransformUtility.RectangleContainsScreenPoint(t.Rect, point)).ToList();
        var selected = overlap.FirstOrDefault(t => t.Rect.Pointer == _selected) ??
                       overlap.FirstOrDefault(t => t.Drag is not null) ?? overlap.FirstOrDefault();
        _selected = selected?.Rect.Pointer ?? IntPtr.Zero;
        return selected?.Text ?? Loc.Get("ReagentNoTarget");
    }

    private string RecipeText()
    {
        // Recipe text is given only when both bundle files hash as expected and the displayed
        // sprite and texture pass ReagentArtwork.IsRecipe; every other case reads as unavailable.
        if (_artVerified ??= VerifyArtwork())
        {
            var image = UiAccess.Binding<RectTransform>(_recipeView!, "m_recipeRT")?.GetComponent<Image>();
            var sprite = image?.overrideSprite;
            var texture = sprite?.texture;
            if (image && image.isActiveAndEnabled && image.color.a > 0 && image.canvasRenderer.GetInheritedAlpha() > 0 &&
                sprite && texture && ReagentArtwork.IsRecipe(sprite.name, texture.name,
                    sprite.rect.width, sprite.rect.height, texture.width, texture.height))
                return Loc.Get("ReagentRecipeText");
        }

        return Loc.Get("ReagentRecipeUnavailable");
    }

    private bool VerifyArtwork()
    {
        // Each listed file under the game root is hashed with SHA-256 and compared as uppercase
        // hex, which is what Convert.ToHexString produces. A missing file fails without a log
        // line, and a mismatch is logged.
        foreach (var (path, expected) in new[]
        {
            ("shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_minigame_chapter_2minigame.bundle",
                "B65B5AFBE6B0E92553C0260CA1395D66A8BADC9CA57D93A4FC70A4AC095778FC"),
            ("shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_ui_小游戏.bundle",
                "5BB6B953425CF3B8C7CA19A8B3854AA6D6CAC141E45BDEA2B7F9B4A770850E1C")
        })
        {
            var source = global::System.IO.Path.Combine(BepInEx.Paths.GameRootPath, path);
            if (!global::System.IO.File.Exists(source)) return false;
            using var stream = global::System.IO.File.OpenRead(source);
            using var sha256 = SHA256.Create();
            if (Convert.ToHexString(sha256.ComputeHash(stream)) != expected)
            {
                _log("REAGENT_ARTWORK_SOURCE_MISMATCH");
                return false;
            }
        }

        return true;
    }

    internal void CompletePendingRead()
    {
        // Runs the deferred read inside Guard, so a failure there disables the handler like any
        // other entry point.
        if (_pending && !_failed)
            Guard(ReadPending);
    }

    private void AddTarget(List<Target> result, Il2CppSystem.Object? carried, BaseView view, string? text = null,
        RectTransform? rect = null, bool draggable = true)
    {
        // Skips views that are inactive, outside the page or off screen. Draggable views are also
        // skipped when they have no drag component, when it cannot operate, or when it is the item
        // being carried.
        if (!UiAccess.Active(view) || !view.transform.IsChildOf(_page!.transform))
            return;
        var bounds = rect ?? Rect(view);
        if (!Visible(bounds))
            return;
        var drag = draggable ? UiAccess.Value(view, "m_drag") : null;
        if (draggable && (drag is null || !InvestigationAccess.Bool(drag, "<CanOperate>k__BackingField") ||
                          drag.Pointer == carried?.Pointer))
            return;
        result.Add(new Target(view, bounds, text ?? Name(view), drag));
    }

    /// <summary>
    /// F7 is checked with null instead of Inputs, so only the other shortcut keys are compared
    /// against the native input set.
    /// </summary>
    private static bool Reserved(KeyCode key) => UiAccess.KeyReserved(key, key == KeyCode.F7 ? null : Inputs);

    /// <summary>
    /// The help text leaves out the line for any shortcut whose key is reserved.
    /// </summary>
    private static string Help() => StoryText.Join([Loc.Get("ReagentNativeHelp"),
            Reserved(KeyCode.LeftBracket) || Reserved(KeyCode.RightBracket) ? string.Empty : Loc.Get("ReagentBrowseHelp"),
            Reserved(KeyCode.R) ? string.Empty : Loc.Get("ReagentRepeatHelp"),
            Reserved(KeyCode.F7) ? string.Empty : Loc.Get("ReagentStopHelp")], "\n");

    internal bool OnShortcut(bool repeat, bool stop, bool previous, bool next)
    {
        // Returns true only when the shortcut was consumed. A page that is not Ready, or a
        // reserved key, leaves the key to other handlers.
        if (!(repeat || stop || previous || next) || !Active)
            return false;
        var handled = false;
        Guard(() =>
        {
            if (!Ready())
                return;
            // The key checked follows the priority stop, repeat, previous, next, which matches how
            // the flags are acted on below.
            if (Reserved(stop ? KeyCode.F7 : repeat ? KeyCode.R : previous ? KeyCode.LeftBracket : KeyCode.RightBracket))
                return;
            handled = true;
            if (stop)
            {
                Stop();
                _speech.Stop();
                return;
            }

            _stopped = false;
            _repeat = repeat;
            // Previous gives -1 and wins if next is also set, next gives 1, and neither gives 0.
            _browse = previous ? -1 : next ? 1 : 0;
            Request();
        });
        return handled;
    }

    private sealed record Target(BaseView View, RectTransform Rect, string Text, Il2CppSystem.Object? Drag = null);

    private void Say(string text, bool manual)
    {
        // Empty text is skipped, so callers can pass the result of an empty lookup.
        if (text.Length > 0)
            _speech.Speak(text, manual);
    }

    internal void Stop()
    {
        _pending = false;
        ClearRequest();
        // _stopped stays set until a key release or another shortcut clears it.
        _stopped = true;
    }

    private void ClearRequest()
    {
        _repeat = _cursorRead = _action = false;
        _browse = 0;
    }

    private void Suspend()
    {
        // Unlike Stop, this also forgets held keys and does not set _stopped.
        _pending = false;
        ClearRequest();
        _held.Clear();
    }

    internal void OnFocusChanged(bool focused) => Guard(() =>
    {
        // Losing focus suspends even when the handler is inactive; regaining focus requests a read
        // only while active.
        if (focused)
        {
            if (Active)
                Request();
        }
        else
            Suspend();
    });

    internal void Reset()
    {
        // Subscriptions are removed with the stored delegate instances before the fields are
        // cleared. _failed and _traces are left unchanged.
        Suspend();
        if (_controller && _down is not null)
            _controller.EventCommonOperateDown -= _down;
        if (_controller && _up is not null)
            _controller.EventCommonOperateUp -= _up;
        if (_events is not null)
        {
            if (_mode is not null) _events.RemoveListener("MiniGameWorkModeChanged", _mode);
            if (_dialogBegin is not null) _events.RemoveListener("立绘开始", _dialogBegin);
            if (_dialogEnd is not null) _events.RemoveListener("立绘结束", _dialogEnd);
        }

        _controller = null;
        _native = null;
        _down = _up = null;
        _events = null;
        _mode = _dialogBegin = _dialogEnd = null;
        _page = _serverView = _operateView = _gamePadView = _drugArea = _weightArea = _tubeArea = _liquidArea =
            _recipeView = _left = _right = _beaker = null;
        _server = _operate = _gamePad = null;
        _cursor = _beakerRange = null;
        _bottles.Clear();
        _weights.Clear();
        _liquids.Clear();
        _tubes.Clear();
        _held.Clear();
        _owner = _selected = _lastDrag = _round = IntPtr.Zero;
        _snapshot = _wait = string.Empty;
        _area = -1;
        _artVerified = null;
        _bound = _pending = _entered = _recipeOpen = _stopped = false;
        ClearRequest();
    }

    private void Trace(string message)
    {
        // Writes nothing unless diagnostics are enabled, and at most 180 lines in total.
        if (_diagnostics && _traces++ < 180)
            _log(message);
    }

    /// <summary>
    /// After a failure every guarded action is skipped. On an exception, _failed is set before
    /// Reset, then the exception is logged and the failure is announced as non-manual speech.
    /// </summary>
    private void Guard(Action action)
    {
        if (_failed) return;
        try
        {
            action();
        }
        catch (Exception exception)
        {
            _failed = true;
            Reset();
            _log($"REAGENT_DISABLED_AFTER_ERROR {exception}");
            _speech.Speak(Loc.Get("ReagentFailed"), false);
        }
    }
}
