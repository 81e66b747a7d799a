/*
 * Tracks one 3D item-inspection page and turns its state into spoken text. OnEnabled binds to a
 * view whose script is "Investigation3DManager" and subscribes three delegates to the virtual
 * controller's tap, down and up events. Those delegates, the UI change callbacks, focus changes
 * and the shortcut keys mostly just set _pending and related flags; CompletePendingRead later does
 * the actual reading through ReadPending. Hit, position, knob-angle, progress and help text are
 * built from native inspection objects reached through UiAccess and InvestigationAccess. Every
 * guarded entry point runs through Guard, and one exception disables the handler for good, because
 * _failed is never cleared.
 */
using System.Security.Cryptography;
using BepInEx;
using BasicFunction;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ILRuntime.CLR.Method;
using UnityEngine;
using BelbeMex.Exploration;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;
using static BelbeMex.ItemInspection.ItemInspectionAccess;
using Object = Il2CppSystem.Object;
namespace BelbeMex.ItemInspection;
internal sealed partial class ItemInspectionHandler {
    /// <summary>
    /// Caps how many ITEM_INPUT diagnostic lines TraceInput writes; the count is never reset, so
    /// the cap covers the handler's whole lifetime.
    /// </summary>
    private const int MaxInputTraces = 128;
    /// <summary>
    /// Caps how many Trace messages are written, counted separately from input traces.
    /// </summary>
    private const int MaxTraces = 160;
    /// <summary>
    /// Logical input names passed to UiAccess.KeyReserved for the repeat, previous and next
    /// shortcuts; hint and stop pass null instead of this set.
    /// </summary>
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal) {
        "RollLeft3D", "RollRight3D", "RollUp3D", "RollDown3D", "CursorLeft3D", "CursorRight3D", "CursorUp3D", "CursorDown3D",
        "Confirm", "Cancel", "FastForward", "OpenOrClosePage", "HintSystem", "HintSystemLB", "HintSystemRB", "Skip_Key"
    };
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private BaseView? _page;
    private BaseView? _sceneView;
    private CanvasGroup? _backGroup;
    private Object? _logic;
    private Object? _scene;
    private Object? _input;
    private Object? _root;
    private Object? _cameraModel;
    private Camera? _camera;
    private IMethod? _winner;
    private VirtualControllerManager? _controller;
    private Il2CppSystem.Action<string>? _tap;
    private Il2CppSystem.Action<string>? _down;
    private Il2CppSystem.Action<string>? _up;
    /// <summary>
    /// Direction inputs currently held: added on down, removed on up, emptied by ClearPending.
    /// </summary>
    private readonly HashSet<string> _held = new(StringComparer.Ordinal);
    /// <summary>
    /// Last seen activeSelf per native object pointer, so a repeated notification with an unchanged
    /// value does not schedule another read.
    /// </summary>
    private readonly Dictionary<nint, bool> _activeStates = new();
    /// <summary>
    /// Last seen alpha, only 0 or 1, per CanvasGroup pointer, for the same de-duplication.
    /// </summary>
    private readonly Dictionary<nint, float> _alphas = new();
    private nint _layer;
    private nint _selected;
    /// <summary>
    /// _browse is -1 for previous, 1 for next and 0 otherwise.
    /// </summary>
    private int _browse, _traces, _inputTraces;
    private bool _pending, _repeat, _hint, _manual, _viewChanged, _entered, _stopped, _failed;
    private string _snapshot = string.Empty;
    private string _wait = string.Empty;
    /// <summary>
    /// Cached result of VerifyGraphic; null means not yet computed, and Reset clears it so each
    /// binding checks again.
    /// </summary>
    private bool? _graphicVerified;

    internal ItemInspectionHandler(TolkSpeech speech, Action<string> log, bool diagnostics) {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// Goes false after any failure even while the page itself is still active.
    /// </summary>
    private bool Active => !_failed && UiAccess.Active(_page);
    /// <summary>
    /// Any other view enabling during an inspection only schedules a reread. For the inspection
    /// view, Reset runs first so an earlier binding's subscriptions are removed before new ones are
    /// added. A missing back-button group or controller throws, and Guard then disables the
    /// handler.
    /// </summary>
    internal void OnEnabled(BaseView view) => Guard(() => {
        if (UiAccess.Script(view) != "Investigation3DManager") {
            if (Active) _pending = true;
            return;
        }
        Reset();
        _page = view;
        _backGroup = UiAccess.Binding<CanvasGroup>(view, "backButtonCanvasGroup") ?? throw new InvalidOperationException("Missing inspection input group");
        _winner = WinnerMethod();
        _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing inspection input controller");
        // Only Confirm and Cancel taps schedule a reread, and they lift a previous stop.
        _tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>((Action<string>)(input => Guard(() => {
            if (Active && input is "Confirm" or "Cancel") { _pending = true; _stopped = false; }
        })));
        // Only the eight direction inputs are tracked as held.
        _down = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>((Action<string>)(input => Guard(() => {
            if (Active && IsDirection(input)) { _held.Add(input); TraceInput("down=" + input); }
        })));
        // Releasing a direction marks manual movement and queues a read. Only names starting with
        // "Roll" set _viewChanged, so "RollUp3D" does and "CursorUp3D" does not.
        _up = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>((Action<string>)(input => Guard(() => {
            if (Active && IsDirection(input)) { _held.Remove(input); TraceInput("up=" + input); _manual = true; _viewChanged |= input.StartsWith("Roll", StringComparison.Ordinal); _stopped = false; _pending = true; }
        })));
        // The converted delegates are kept in fields so Reset can remove these same instances from
        // the events.
        _controller.EventCommonOperateTap += _tap;
        _controller.EventCommonOperateDown += _down;
        _controller.EventCommonOperateUp += _up;
        _pending = true;
        Trace($"ITEM_ENABLED owner={view.GetInstanceID()}");
    });
    /// <summary>
    /// The eight direction names, the same as the Roll and Cursor entries in Inputs.
    /// </summary>
    private static bool IsDirection(string input) => input is "RollLeft3D" or "RollDown3D" or "CursorUp3D" or "RollRight3D" or "RollUp3D" or "CursorLeft3D" or "CursorDown3D" or "CursorRight3D";

    internal void OnStarted(BaseView view) {
        // Only the bound page starting schedules a read.
        if (_page?.Pointer == view.Pointer) _pending = true;
    }
    internal void OnDisabled(BaseView view) => Guard(() => {
        // The bound page disabling tears everything down; any other view disabling only schedules
        // a reread.
        if (_page?.Pointer == view.Pointer) Reset();
        else if (Active) _pending = true;
    });

    /// <summary>
    /// True when the transform lies inside the page or scene view, or is one of their ancestors, so
    /// a button under the page and a canvas above it both count.
    /// </summary>
    private bool Related(Transform transform) =>
        _page && (transform.IsChildOf(_page!.transform) || _page.transform.IsChildOf(transform)) ||
        _sceneView && (transform.IsChildOf(_sceneView!.transform) || _sceneView.transform.IsChildOf(transform));

    internal void OnActiveChanged(GameObject target) => Guard(() => {
        if (!Active || !target || !Related(target.transform)) return;
        bool active = target.activeSelf;
        // A first sighting has no stored entry and therefore counts as a change.
        if (_activeStates.TryGetValue(target.Pointer, out bool previous) && previous == active) return;
        _activeStates[target.Pointer] = active;
        _pending = true;
    });

    internal void OnAlphaChanged(CanvasGroup group, float alpha) => Guard(() => {
        // The back-button group is left to OnInteractableChanged, and only fully hidden or fully
        // shown alphas count, so a fade from 1 to 0 queues one read at its end rather than one per
        // frame.
        if (!Active || !group || _backGroup?.Pointer == group.Pointer || alpha is not 0f and not 1f || !Related(group.transform)) return;
        if (_alphas.TryGetValue(group.Pointer, out float previous) && previous == alpha) return;
        _alphas[group.Pointer] = alpha; _pending = true;
    });
    internal void OnInteractableChanged(CanvasGroup group, bool value) => Guard(() => {
        if (!Active || !group || _backGroup?.Pointer != group.Pointer) return;
        // Losing interactability on the back group drops queued reads and held directions instead
        // of scheduling one.
        if (value) { _pending = true; _stopped = false; }
        else ClearPending();
    });
    private static bool InputOwned(BaseView page) => UiAccess.HasInput(page) || UiAccess.HasNonexclusiveInput(page);

    /// <summary>
    /// Logs a reason only when it differs from the last one and always returns false, so a caller
    /// can return Wait(...) as its not-ready result.
    /// </summary>
    private bool Wait(string reason) {
        if (_wait != reason) { _wait = reason; Trace("ITEM_WAIT reason=" + reason); }
        return false;
    }
    private bool ButtonAt(string method, Vector3 pointer) => ItemInspectionAccess.ButtonAt(_page!.viewModel, method, pointer);

    /// <summary>
    /// Yields null while the back button is selected or the pointer is over the back or close
    /// button, so those buttons take precedence over any 3D hotspot under them.
    /// </summary>
    private Object? CurrentHit(Vector3 pointer) => InvestigationAccess.Bool(_logic!, "backButtonSelected") || ButtonAt("InBackButton", pointer) || ButtonAt("InCloseButton", pointer)
        ? null : Winner(_winner!, _root!, _camera!);

    private string Position(Vector3 pointer) {
        // The pointer is read in a space 1080 units high, and the width is scaled by the same
        // factor. On a 2560x1440 screen x is divided by 1920; a pointer at (1500, 200) gives x
        // 0.78 and y 0.19, which selects "ItemPositionBottomRight".
        float x = pointer.x / (Screen.width * (1080f / Screen.height)), y = pointer.y / 1080f;
        string vertical = y > 2f / 3f ? "Top" : y < 1f / 3f ? "Bottom" : "Middle";
        string horizontal = x < 1f / 3f ? "Left" : x > 2f / 3f ? "Right" : "Center";
        return Loc.Get("ItemPosition" + vertical + horizontal);
    }
    /// <summary>
    /// A scene counts as the shrine purely from the type name of its setting object.
    /// </summary>
    private bool IsShrine() {
        var setting = UiAccess.Value(_scene, "setting");
        return setting is not null && TypeName(setting) == "HotFix_Project.ShrineSetting";
    }
    /// <summary>
    /// Tags are mapped only in shrine scenes, and "acidBottle" and "luminol" share one name.
    /// Unknown tags, and every hit in other scenes, get the generic part name.
    /// </summary>
    private string Name(Object spot) => IsShrine() ? UiAccess.Value(spot, "tag")?.ToString() switch {
        "shrine" => Loc.Get("ItemShrine"), "statue" => Loc.Get("ItemStatue"), "burner" => Loc.Get("ItemBurner"), "candlestick" => Loc.Get("ItemCandlestick"),
        "shrineFront" => Loc.Get("ItemTableFront"), "shrineBack" => Loc.Get("ItemTableBack"), "upKnobs" => Loc.Get("ItemUpperKnobs"), "downKnobs" => Loc.Get("ItemLowerKnobs"),
        "knob1" => Loc.Get("ItemKnobUpperLeft"), "knob2" => Loc.Get("ItemKnobUpperRight"), "knob3" => Loc.Get("ItemKnobLowerLeft"), "knob4" => Loc.Get("ItemKnobLowerRight"),
        "centreView" => Loc.Get("ItemCabinetDoor"), "upLevel" => Loc.Get("ItemUpperShelf"), "middleLevel" => Loc.Get("ItemMiddleShelf"), "downLevel" => Loc.Get("ItemLowerShelf"),
        "acidBottle" or "luminol" => Loc.Get("ItemBottle"), "steelSample" => Loc.Get("ItemSampleBottle"), "burnMark" => Loc.Get("ItemDarkMark"), _ => Loc.Get("ItemPart")
    } : Loc.Get("ItemPart");
    /// <summary>
    /// Only InputHotSpot3D hits with a knob actor have an angle. SingleOrDefault throws if more
    /// than one knob actor is attached, and a knob without a visible model also throws; either
    /// reaches Guard. A hidden model gives null, and the result is the local z Euler angle, which
    /// Unity reports between 0 and 360.
    /// </summary>
    private float? KnobAngle(Object hit) {
        if (TypeName(hit) != "HotFix_Project.InputHotSpot3D") return null;
        Object? actor = UiAccess.Members(Required(hit, "actor3Ds")).SingleOrDefault(value => TypeName(value) == "HotFix_Project.Actor3D_Knob");
        if (actor is null) return null;
        var model = UiAccess.ModelView(actor, true) ?? throw new InvalidOperationException("Missing visible knob actor");
        return !UiAccess.Shown(model.transform) ? null : model.transform.localEulerAngles.z;
    }
    /// <summary>
    /// Computes the SHA-256 of one bundle file at most once per binding and compares its uppercase
    /// hex form with a fixed value. A missing file, an IOException or an
    /// UnauthorizedAccessException all give false and log a mismatch; any other exception
    /// propagates to Guard.
    /// </summary>
    private bool VerifyGraphic() {
        if (_graphicVerified is bool verified) return verified;
        bool result = false;
        try {
            string path = Path.Combine(Paths.GameRootPath,
                "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_minigame_chapter_2minigame_3dkanchaminigame.bundle");
            if (File.Exists(path)) {
                using FileStream stream = File.OpenRead(path);
                using SHA256 sha = SHA256.Create();
                result = Convert.ToHexString(sha.ComputeHash(stream)) ==
                    "A1A5D2BC12204B044AABE31AB0172E5F5D0957C675FCE587ED49189E06EDA781";
            }
        } catch (IOException exception) {
            _log("ITEM_GRAPHIC_SOURCE_UNAVAILABLE " + exception.Message);
        } catch (UnauthorizedAccessException exception) {
            _log("ITEM_GRAPHIC_SOURCE_UNAVAILABLE " + exception.Message);
        }
        if (!result) _log("ITEM_GRAPHIC_SOURCE_MISMATCH");
        _graphicVerified = result;
        return result;
    }
    private string MechanismHelp() {
        // Knob help applies only in the shrine scene, and only when the root tag is one of the
        // three knob-related views.
        bool scene = IsShrine();
        if (scene) {
            scene = UiAccess.Value(_root, "tag")?.ToString() is "shrineBack" or "upKnobs" or "downKnobs";
        }
        return !scene ? string.Empty : StoryText.Join(new[] {
            VerifyGraphic() ? StoryText.Join(new[] { Loc.Get("ItemKnobGraphic"), Loc.Get("ItemKnobMethod") }, "\n") : Loc.Get("ItemKnobSourceUnknown"),
            Loc.Get("ItemKnobRule") }, "\n");
    }
    private string KnobGraphic(Object hit, float angle) {
        // null! stands for "not the shrine", so both that case and an unknown DoorSide tag return
        // empty text.
        string side = IsShrine() ? ItemInspectionHint.DoorSide(UiAccess.Value(hit, "tag")?.ToString()) : null!;
        if (side is null) return string.Empty;
        if (!VerifyGraphic()) return Loc.Get("ItemKnobSourceUnknown");
        return StoryText.Join(new[] {
            Loc.Get(ItemInspectionHint.NotchDirection(angle) ?? "ItemKnobNotchMoving"), Loc.Get(side) }, "\n");
    }
    private string NavigationHelp() {
        if (!IsShrine()) return string.Empty;
        string? tag = UiAccess.Value(_root, "tag")?.ToString();
        // Help appears only for the "basicHotSpot" or "shrineFront" root and only after the file
        // check passes; the front-specific line is added just for "shrineFront".
        if (tag is not ("basicHotSpot" or "shrineFront") || !VerifyGraphic()) return string.Empty;
        return StoryText.Join(new[] {
            tag == "shrineFront" ? Loc.Get("ItemShrineFrontHelp") : string.Empty,
            Loc.Get("ItemShrineProgressHelp") }, "\n");
    }
    private string MechanismHint(Object? hit) {
        // Cases run in order: not the shrine, then no knob under the pointer, then an unverified
        // file, then a knob with no target tag. Only after all of these does it report the name,
        // current angle, target and remaining turns, or the moving text when RemainingTurns gives
        // null.
        if (!IsShrine()) return Loc.Get("ItemNoMechanismHint");
        if (hit is null || KnobAngle(hit) is not float angle)
            return StoryText.Join(new[] { Loc.Get("ItemKnobRule"), Loc.Get("ItemKnobSelect") }, "\n");
        if (!VerifyGraphic()) return Loc.Get("ItemKnobSourceUnknown");
        var target = ItemInspectionHint.Target(UiAccess.Value(hit, "tag")?.ToString());
        if (target is null) return Loc.Get("ItemNoMechanismHint");
        int? remaining = ItemInspectionHint.RemainingTurns(angle, target.Value);
        return StoryText.Join(new[] {
            Name(hit),
            string.Format(Loc.Culture, Loc.Get("ItemKnobCurrentBrief"), ExplorationText.Number(angle)),
            string.Format(Loc.Culture, Loc.Get("ItemKnobTarget"), target.Value),
            remaining is null ? Loc.Get("ItemKnobMovingBrief")
                : string.Format(Loc.Culture, Loc.Get("ItemKnobTurnsBrief"), remaining.Value) }, "\n");
    }
    private string HitText(Object? hit, Vector3 pointer) {
        // Buttons are checked before the hit, matching the precedence in CurrentHit.
        if (ButtonAt("InBackButton", pointer)) return Loc.Get("ItemBackButton");
        if (ButtonAt("InCloseButton", pointer)) return Loc.Get("ItemCloseButton");
        if (hit is null) return NoHitText(false);
        bool activated = InvestigationAccess.ResultBool(hit, "get_BeenActivated");
        // InputHotSpot3D hits use operated or not-operated wording; every other hotspot uses
        // checked or not-investigated wording.
        bool operable = TypeName(hit) == "HotFix_Project.InputHotSpot3D";
        float? angle = KnobAngle(hit);
        string angleText = angle is float value
            ? string.Format(Loc.Culture, Loc.Get("ItemKnobAngle"), ExplorationText.Number(value)) : string.Empty;
        return StoryText.Join(new[] {
            Name(hit), Position(pointer),
            operable ? Loc.Get(activated ? "ItemOperated" : "ItemNotOperated")
                : Loc.Get(activated ? "InvestigationChecked" : "InteractionNotInvestigated"),
            angleText, angle is float actual ? KnobGraphic(hit, actual) : string.Empty }, "\n");
    }
    private string ViewAngles() {
        // The camera model must return a two-element float array, shown as the two view angles;
        // any other shape throws and disables the handler.
        var coordinates = InvestigationAccess.Invoke(_cameraModel!, "get_CurrentPosition", Array.Empty<Object>())
            ?.TryCast<Il2CppStructArray<float>>() ?? throw new InvalidOperationException("Missing inspection camera position");
        if (coordinates.Length != 2) throw new InvalidOperationException("Inspection camera position shape changed");
        return string.Format(Loc.Culture, Loc.Get("ItemViewAngles"),
            ExplorationText.Number(coordinates[0]), ExplorationText.Number(coordinates[1]));
    }
    private string NoHitText(bool browsing) {
        // A pointable root that can go back and has zero hotspots is a nested view with nothing to
        // hit, so it gets dedicated help instead of the plain no-hit text.
        if (CanPoint(_root!) && InvestigationAccess.ResultBool(_logic!, "get_CanBackward") && UiAccess.Members(Required(_root!, "hotSpots")).Count == 0)
            return Loc.Get("ItemNoChildViewHelp");
        return Loc.Get(browsing ? "ItemNoBrowseHit" : "ItemNoHit");
    }
    private string Overview() {
        // CanBackward marks a nested view, which is announced as a local view with the root's
        // name.
        bool nested = InvestigationAccess.ResultBool(_logic!, "get_CanBackward");
        string target = nested ? StoryText.Join(new[] { Loc.Get("ItemLocalView"), Name(_root!) }, "\n") : Loc.Get("ItemWholeView");
        string progress = string.Empty;
        var progressBar = UiAccess.Value(_page, "processBarObject")?.TryCast<GameObject>();
        // Progress appears only when the view model asks for a progress bar and the bar is shown.
        // Counts must satisfy 0 <= point <= total with total above 0, for example 3 of 7;
        // otherwise it throws.
        if (InvestigationAccess.Bool(_page!.viewModel, "needProcessBar") && progressBar && UiAccess.Shown(progressBar!.transform)) {
            int point = InvestigationAccess.Int(_scene!, "pointedImportantHotSpotNumber");
            int total = InvestigationAccess.Int(Required(_scene!, "basicHotSpot"), "hotSpotNumber");
            if (total <= 0 || point < 0 || point > total) throw new InvalidOperationException("Invalid native inspection progress");
            progress = string.Format(Loc.Culture, Loc.Get("ItemProgress"), point, total);
        }
        // Nested views can go back; at the root, CanClose decides between can-close and locked
        // wording.
        string boundary = Loc.Get(nested ? "ItemCanGoBack" : InvestigationAccess.ResultBool(_page.viewModel, "get_CanClose") ? "ItemCanClose" : "ItemRootLocked");
        return StoryText.Join(new[] { Loc.Get("ItemTitle"), target, ViewAngles(), progress, boundary }, "\n");
    }

    /// <summary>
    /// Does nothing after a failure or when no read is queued; errors inside ReadPending reach
    /// Guard.
    /// </summary>
    internal void CompletePendingRead() { if (_pending && !_failed) Guard(ReadPending); }

    /// <summary>
    /// Returns true whenever a shortcut arrives while Ready, even if the key then turns out to be
    /// reserved.
    /// </summary>
    internal bool OnShortcut(bool repeat, bool hint, bool stop, bool previous, bool next) {
        bool handled = false;
        Guard(() => {
            if (!(repeat || hint || stop || previous || next)) return;
            bool ready = Ready();
            TraceInput($"shortcut repeat={repeat} hint={hint} stop={stop} previous={previous} next={next} ready={ready} reason={_wait}");
            if (!ready) return;
            handled = true;
            // Priority is stop, then hint, previous, next and finally repeat. Pressing hint and
            // next together resolves to F6 with _browse left at 0.
            var key = stop ? KeyCode.F7 : hint ? KeyCode.F6
                : previous ? KeyCode.LeftBracket : next ? KeyCode.RightBracket : KeyCode.R;
            if (UiAccess.KeyReserved(key, hint || stop ? null : Inputs)) { TraceInput("shortcut_rejected reason=key_reserved logical=" + key); return; }
            TraceInput("shortcut_accepted logical=" + key);
            // Stop drops queued reads and cuts current speech; _stopped stays set until a later
            // input clears it.
            if (stop) { ClearPending(); _stopped = true; _speech.Stop(); return; }
            _browse = hint ? 0 : previous ? -1 : next ? 1 : 0;
            _repeat = repeat; _hint = hint; _pending = true; _stopped = false;
        });
        return handled;
    }

    /// <summary>
    /// Not wrapped in Guard. Losing focus drops queued reads and held directions; regaining it
    /// queues a read only while inspecting.
    /// </summary>
    internal void OnFocusChanged(bool focused) {
        if (!focused) ClearPending();
        else if (Active) _pending = true;
    }

    private void ClearPending() {
        TraceInput("clear_pending");
        // _stopped is left as it is, so a stop survives clearing.
        _pending = _repeat = _hint = _manual = _viewChanged = false;
        _browse = 0;
        _held.Clear();
    }

    internal void Reset() {
        ClearPending();
        // Each unsubscribe runs only while the controller still exists and that delegate was
        // created.
        if (_controller && _tap is not null) _controller!.EventCommonOperateTap -= _tap;
        if (_controller && _down is not null) _controller!.EventCommonOperateDown -= _down;
        if (_controller && _up is not null) _controller!.EventCommonOperateUp -= _up;
        _controller = null; _tap = _down = _up = null;
        _page = _sceneView = null; _backGroup = null; _logic = _scene = _input = _root = _cameraModel = null; _camera = null; _winner = null;
        // _failed and both trace counters are not reset here.
        _layer = _selected = IntPtr.Zero; _snapshot = _wait = string.Empty; _entered = false; _stopped = false;
        _activeStates.Clear(); _alphas.Clear(); _graphicVerified = null;
    }

    private void TraceContext() {
        // Any exception while describing the context becomes a trace entry rather than reaching
        // Guard.
        if (!_diagnostics || _inputTraces >= MaxInputTraces) return;
        try {
            var setting = UiAccess.Value(_scene, "setting");
            TraceInput("context scene=" + _sceneView!.gameObject.name + " setting=" +
                (setting is null ? "none" : TypeName(setting)) + " root_type=" + TypeName(_root) + " root_tag=" +
                (UiAccess.Value(_root, "tag")?.ToString() ?? "none"));
        } catch (Exception exception) {
            TraceInput("context_unavailable=" + exception.GetType().Name);
        }
    }

    internal void TraceShortcutDispatch(bool repeat, bool hint, bool stop, bool previous, bool next) {
        if (repeat || hint || stop || previous || next)
            TraceInput($"dispatch repeat={repeat} hint={hint} stop={stop} previous={previous} next={next}");
    }

    private void TraceInput(string detail) {
        // Needs diagnostics on, a bound page and remaining budget.
        if (!_diagnostics || !_page || _inputTraces >= MaxInputTraces) return;
        try {
            // Counted before logging, so a failing write still uses up budget.
            _inputTraces++;
            _log($"ITEM_INPUT owner={_page!.GetInstanceID()} detail={detail} held=[{string.Join(",", _held.OrderBy(x => x, StringComparer.Ordinal))}] pending={_pending} stopped={_stopped} active={Active} focused={Application.isFocused} scale={Time.timeScale}");
        } catch (Exception exception) {
            if (_inputTraces < MaxInputTraces) {
                // A failure sets the counter to the cap, which stops all later input traces after
                // this one failure message.
                _inputTraces = MaxInputTraces;
                _log("ITEM_INPUT_DIAGNOSTIC_FAILED " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Only the first 160 messages are written when diagnostics are on.
    /// </summary>
    private void Trace(string message) { if (_diagnostics && _traces++ < MaxTraces) _log(message); }

    private void Guard(Action action) {
        // Once failed, every guarded entry point becomes a no-op. The first exception unbinds the
        // page, logs the full exception and announces the failure.
        if (_failed) return;
        try { action(); } catch (Exception exception) {
            _failed = true; Reset(); _log($"ITEM_DISABLED_AFTER_ERROR {exception}"); _speech.Speak(Loc.Get("ItemFailed"), false);
        }
    }
}
