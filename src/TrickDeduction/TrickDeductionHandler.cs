/*
 * Speaks the trick-deduction minigame page for a screen reader. OnEnabled binds the handler to the
 * matching view, caches its panels and images, and subscribes to controller input and to named
 * event-manager events. UI notifications such as activation, alpha, interactable, text and
 * tween-end changes either queue a read through Request or silence the page through Handoff. The
 * queued read happens later in CompletePendingRead, which composes the page text, compares it with
 * the last snapshot and speaks only what changed unless a repeat, overview or manual move forces
 * more. Every entry point runs inside Guard, where any exception disables the handler for good and
 * calls Reset, which is also what removes every subscription.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BasicFunction;
using DG.Tweening;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.Localization;
using BelbeMex.Investigation;
using BelbeMex.Exploration;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.TrickDeduction;

internal sealed partial class TrickDeductionHandler
{
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    private BaseView? _view;
    private MiNiGameBaseController? _native;
    private CanvasGroup? _group;
    private RectTransform? _box;
    private ScrollRect? _scroll;
    private Image? _diagram, _scene;
    private GameObject? _questionPanel, _scenePanel, _itemPanel;
    /// <summary>
    /// Pointer of the view model captured at bind time; OnEnabled compares it together with the
    /// view pointer, so re-enabling the same view with the same model only queues a read instead of
    /// rebinding.
    /// </summary>
    private nint _owner;
    private Il2CppSystem.Object? _keyboard, _flow;
    private TrickPage? _profile;
    private VirtualControllerManager? _controller;
    private Il2CppSystem.Action<string>? _tap, _down, _up;
    private EventManager? _events;
    private Il2CppSystem.Action<EventParam>? _changed, _suspend;
    private bool? _verified;
    /// <summary>
    /// _resultRetry becomes 1 when submit is tapped after entry and lets CompletePendingRead queue
    /// one extra read; _traces counts diagnostic lines so Trace stops after 150.
    /// </summary>
    private int _result, _traces, _resultRetry;
    /// <summary>
    /// _pending means a read is queued; _manual, _repeat and _overview are one-shot flags that
    /// force speech on the next read, and ClearRequest resets all of them together.
    /// </summary>
    private bool _pending, _manual, _repeat, _overview;
    /// <summary>
    /// _entered marks that the introduction was spoken, _stopped blocks Request after Stop until
    /// new input arrives, _unavailable keeps the unavailable message from repeating, _suspended
    /// marks a left page that needs a return announcement, and _failed disables everything.
    /// </summary>
    private bool _entered, _stopped, _hasSpeech, _unavailable, _suspended, _failed;
    /// <summary>
    /// Controller input names NativeTap reacts to; the ordinal comparer makes matches exact and
    /// case-sensitive, and Reserved passes this set when checking the R key.
    /// </summary>
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
    {
        "Left", "Right", "Up", "Down", "FastForward", "TD_Sumbit", "TD_ViewProblem",
        "TD_ViewScene", "View_Item", "Cancel", "Confirm", "OpenOrClosePage",
        "HintSystem", "HintSystemLB", "HintSystemRB", "Skip_Key"
    };
    private readonly List<Cell> _cells = [];
    /// <summary>
    /// Direction inputs currently pressed; while it is non-empty, main-page reads are deferred so
    /// speech does not chase every step of a held key.
    /// </summary>
    private readonly HashSet<string> _held = new(StringComparer.Ordinal);
    /// <summary>
    /// Last activeSelf and last alpha class seen per object pointer, so repeated notifications
    /// carrying the same state are ignored.
    /// </summary>
    private readonly Dictionary<nint, bool> _active = [];
    private readonly Dictionary<nint, int> _alpha = [];
    /// <summary>
    /// The last spoken pieces of the main page, used to speak only the parts that changed.
    /// </summary>
    private string _snapshot = string.Empty, _focusText = string.Empty;
    private string _carriedText = string.Empty, _operationText = string.Empty, _submitText = string.Empty;
    /// <summary>
    /// Panel mode of the last read; -1 means nothing was read yet, so the first read always counts
    /// as a mode change.
    /// </summary>
    private int _mode = -1;

    internal TrickDeductionHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech; _log = log; _diagnostics = diagnostics;
    }
    private bool Active => !_failed && UiAccess.Active(_view);
    private static bool Direction(string input) => input is "Left" or "Right" or "Up" or "Down";
    /// <summary>
    /// While stopped, nothing is queued; inputs that clear _stopped must do so before calling this.
    /// </summary>
    private void Request() { if (!_stopped) _pending = true; }

    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        // A different view was enabled over this page, so current speech is handed off and a read
        // is queued for when this page is back in front.
        if (UiAccess.Script(view) != "MiniGames.LittleGame_TrickDeductionMananger")
        {
            if (Active) { Handoff(); Request(); }
            return;
        }
        if (_view?.Pointer == view.Pointer && _owner == view.viewModel?.Pointer)
        { Request(); return; }
        Reset();
        _view = view;
        _owner = view.viewModel?.Pointer ?? nint.Zero;
        _native = view.TryCast<MiNiGameBaseController>();
        _group = view.GetComponent<CanvasGroup>();
        _box = UiAccess.Binding<RectTransform>(view, "deduceBoxRt");
        _scroll = UiAccess.Binding<ScrollRect>(view, "proofBoxScrollRect");
        _questionPanel = UiAccess.Binding<GameObject>(view, "reviewProblemPanel");
        _scenePanel = UiAccess.Binding<GameObject>(view, "viewScenePanel");
        _itemPanel = UiAccess.Binding<GameObject>(view, "ItemDescPanel");
        _diagram = view.transform.Find("DeduceArea/LineLayer/LineGroupImg")?.GetComponent<Image>();
        _scene = _scenePanel?.transform.Find("SceneImage")?.GetComponent<Image>();
        // A missing controller throws inside Guard, which disables the handler instead of leaving
        // it half bound.
        _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing trick-deduction input controller");
        // The wrapped delegates are stored so Reset can remove the same instances; each one runs
        // through Guard so an error in a callback disables the handler.
        _tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(
            new Action<string>(input => Guard(() => NativeTap(input))));
        _down = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(input => Guard(() =>
        { if (Active && Direction(input) && Foreground()) { _held.Add(input); _stopped = false; } })));
        _up = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(input => Guard(() =>
        { if (Active && Direction(input)) { _held.Remove(input); if (!_stopped) Request(); } })));
        _controller.EventCommonOperateTap += _tap;
        _controller.EventCommonOperateDown += _down;
        _controller.EventCommonOperateUp += _up;
        _events = EventManager.Ins ?? throw new InvalidOperationException("Missing trick-deduction event manager");
        _changed = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(
            new Action<EventParam>(_ => Guard(() => { if (Active) Request(); })));
        _suspend = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>(
            new Action<EventParam>(_ => Guard(() => { if (Active) Handoff(); })));
        // These events queue a read when the page may have changed or resumed.
        foreach (var name in new[] { "MiniGameWorkModeChanged", "立绘结束", "ResumeGame" })
            _events.AddListener(name, _changed);
        // These events silence the page through Handoff.
        foreach (var name in new[] { "立绘开始", "PauseGame", "SceneChange" })
            _events.AddListener(name, _suspend);
        Request();
        Trace($"TRICK_ENABLED owner={view.GetInstanceID()}");
    });
    private void NativeTap(string input)
    {
        // Unknown inputs, an unfocused application and a paused plugin are all ignored.
        if (!Active || !Inputs.Contains(input) || !Application.isFocused || (Plugin.Instance?.Pause?.IsPaused ?? false)) return;
        // Checked before the foreground test so a submit that brings up another screen still earns
        // one follow-up read.
        if (input == "TD_Sumbit" && _entered) { _resultRetry = 1; Request(); }
        if (!Foreground()) return;
        _stopped = false;
        // A move or FastForward on the main page (mode 0) forces the focus to be spoken even when
        // the snapshot is unchanged.
        if ((Direction(input) || input == "FastForward") && Panel() == 0) _manual = true;
        Request();
    }
    internal void OnStarted(BaseView view)
    {
        if (Active && view.transform.IsChildOf(_view!.transform)) Request();
    }
    internal void OnDisabled(BaseView view) => Guard(() =>
    { if (_view?.Pointer == view.Pointer) { ReadResult(); Reset(_result == 0); } else if (Active) Request(); });

    internal void OnPrepared(DialogTextEffect effect) => Guard(() => { if (Active) Handoff(); });
    /// <summary>
    /// True when the target is inside the view or is the view or one of its ancestors; Unity's
    /// IsChildOf also returns true for the transform itself.
    /// </summary>
    private bool Related(Transform target) =>
        target.IsChildOf(_view!.transform) || _view!.transform.IsChildOf(target);

    internal void OnActiveChanged(GameObject target) => Guard(() =>
    {
        if (!Active || target == null || !Related(target.transform)) return;
        if (_active.TryGetValue(target.Pointer, out var previous) && previous == target.activeSelf) return;
        _active[target.Pointer] = target.activeSelf;
        // An ancestor, or the view itself, going inactive in the hierarchy hides the page, so
        // speech is handed off; any other change only queues a read.
        if (_view!.transform.IsChildOf(target.transform) && !target.activeInHierarchy) Handoff();
        else Request();
    });
    internal void OnAlphaChanged(CanvasGroup group, float value) => Guard(() =>
    {
        if (!Active || group == null || !Related(group.transform)) return;
        // Ignore mid-fade alpha.
        var visible = value <= 0f ? 0 : value >= 1f ? 1 : -1;
        if (_alpha.TryGetValue(group.Pointer, out var previous) && previous == visible) return;
        _alpha[group.Pointer] = visible;
        // Only this page's own group reaching zero hands off; other groups reaching zero are
        // ignored.
        if (group.Pointer == _group?.Pointer && visible == 0) Handoff();
        else if (visible == 1) Request();
    });
    internal void OnInteractableChanged(CanvasGroup group, bool value) => Guard(() =>
    { if (Active && group.Pointer == _group?.Pointer) { if (value) Request(); else Handoff(); } });

    internal void OnTextChanged(TMP_Text text) => Guard(() =>
    { if (Active && text != null && text.transform.IsChildOf(_view!.transform)) Request(); });
    /// <summary>
    /// Runs without Guard and only sets the flag: when a tween on the proof scroll rect ends, the
    /// read deferred during scrolling can go ahead.
    /// </summary>
    internal void OnTweenEnding(Tween tween)
    {
        if (_failed || _stopped || _scroll is null || tween is null) return;
        var target = tween.target;
        var owner = target?.Pointer;
        if (owner is not null && owner == _scroll.Pointer) _pending = true;
    }

    /// <summary>
    /// Maps the view's current state and its parent state machine (path, name, GUID, object name)
    /// to a TrickPage profile. The first match stores the profile and the state machine; later
    /// calls succeed only when both are the same ones again.
    /// </summary>
    private bool CapturePage()
    {
        var controller = UiAccess.Value(_view, "<CurState>k__BackingField");
        var state = controller is null ? null : UiAccess.Value(controller, "ParentVSM");
        if (state is null) return false;
        var page = TrickPages.Find(UiAccess.Value(state, "path")?.ToString(), UiAccess.Value(state, "name")?.ToString(),
            UiAccess.Value(controller, "GUID")?.ToString(), _view!.gameObject.name);
        if (page is null) return false;
        if (_profile is not null)
            return _profile == page && _flow?.Pointer == state.Pointer;
        _profile = page;
        _flow = state;
        return true;
    }

    internal void CompletePendingRead()
    {
        if (!_pending || _failed) return;
        // Captured before Guard because ClearRequest inside the read zeroes _resultRetry.
        var refreshResult = _resultRetry > 0;
        _resultRetry = 0;
        Guard(() =>
        {
            _pending = false;
            if (_stopped)
            {
                ClearRequest();
                return;
            }
            // When ReadResult returns true, the page read is skipped.
            if (ReadResult()) return;

            if (!Foreground()) { Suspend(); return; }
            if (!Ready())
            {
                // The unavailable message is spoken once per outage, or again on an explicit
                // repeat or overview, which also interrupts current speech.
                if (!_unavailable || _repeat || _overview)
                    Say(Loc.Get("TrickUnavailable"), _repeat || _overview);
                _unavailable = true;
                ClearRequest();
                return;
            }
            _unavailable = false;

            var mode = Panel();
            var panel = PanelObject(mode);
            // A panel that is not fully shown, or a combined mode such as 3 that PanelObject maps
            // to null, drops the request; later alpha or active events queue it again.
            if (mode != 0 && (panel == null || !PanelReady(panel)))
            {
                ClearRequest();
                return;
            }
            if (mode == 0 && (_held.Count > 0 ||
                InvestigationAccess.Bool(_keyboard, "IsInScrollAnimation"))) return;

            List<string> spoken = [];
            if (!_entered) spoken.Add(Loc.Get("TrickIntroduction"));

            string combined;
            string focus = string.Empty, carried = string.Empty;
            string operation = string.Empty, submit = string.Empty;
            if (mode != 0)
            {
                combined = PanelText(mode);
            }
            else
            {
                // System result can close while this page remains live.
                _result = 0;
                // The question is spoken on first entry and in every overview.
                if (!_entered || _overview) spoken.Add(Question());
                if (_overview)
                {
                    // Overview adds the profile's picture text, then every cell with its position
                    // and contents.
                    spoken.Add(Loc.Get(_profile!.Picture));
                    spoken.AddRange(_cells.Select(CellText));
                }
                focus = FocusText();
                carried = Carried();
                operation = Loc.Get(CanOperate ? "TrickCanOperate" : "TrickCannotOperate");
                submit = Loc.Get(Full ? "TrickCanSubmit" : "TrickCannotSubmit");
                combined = StoryText.Join([focus, carried, operation, submit], "\n");
            }
            // The mode is part of the snapshot, so identical text in a different panel still
            // counts as a change.
            var snapshot = $"{mode}:{combined}";
            // Identical snapshots are skipped unless forced; _manual forces only on the main page,
            // since panel text does not depend on focus.
            if (_entered && !_repeat && !_overview && !_suspended &&
                (!_manual || mode != 0) && snapshot == _snapshot)
            {
                ClearRequest();
                return;
            }
            // Coming back to the main page from a panel or from a suspension announces the return;
            // the first read is excluded because _entered is still false.
            if (_entered && (_mode != mode || _suspended) && mode == 0)
                spoken.Add(Loc.Get("TrickReturned"));
            // Full text is spoken in panels, on first entry, on forced reads and after a mode
            // change; otherwise only changed parts are, so a move that changes only the focus
            // speaks only the focus.
            if (mode != 0 || !_entered || _repeat || _overview || _suspended || _mode != mode)
                spoken.Add(combined);
            else
            {
                if (_manual || focus != _focusText) spoken.Add(focus);
                if (carried != _carriedText) spoken.Add(carried);
                if (operation != _operationText) spoken.Add(operation);
                if (submit != _submitText) spoken.Add(submit);
            }
            // Help follows the first read, any forced read and every mode change.
            if (!_entered || _repeat || _overview || _mode != mode)
                spoken.Add(mode == 0 ? Help() : Loc.Get("TrickPanelHelp"));
            // Repeat, overview and manual main-page reads are spoken with the manual flag; other
            // reads pass false.
            Say(StoryText.Join(spoken, "\n"), _repeat || _overview || (_manual && mode == 0));
            Trace($"TRICK_READ owner={_view!.GetInstanceID()} mode={mode} manual={_manual} repeat={_repeat} overview={_overview}");
            _entered = true;
            _mode = mode;
            _snapshot = snapshot;
            _suspended = false;
            // Pieces are stored only for the main page, so a panel visit leaves them as they were
            // before it.
            if (mode == 0)
            {
                _focusText = focus;
                _carriedText = carried;
                _operationText = operation;
                _submitText = submit;
            }
            ClearRequest();
        });
        // After a submit, if no result has been read yet, one more read is queued; _resultRetry
        // was zeroed above, so this happens only once per submit.
        if (refreshResult && !_failed && !_stopped && _entered && _view != null && _result == 0) _pending = true;
    }

    /// <summary>
    /// Hashes each listed bundle under the game root with SHA-256 and compares the uppercase hex
    /// form to its listed value; the first missing file or mismatch returns false.
    /// </summary>
    private static bool VerifySources()
    {
        foreach (var (file, checksum) in new[]
        {
            ("mainasset_assets_minigame_chapter_0_minigame.bundle",
                "39474FBEC03C4C6014AB4467D3EE29EE11906BC957A1BD2FF64C619DA1D02245"),
            ("mainasset_assets_art_icon_minigame_c0.bundle",
                "1A69C3D09A331D3CE28F4B8F2632941E3936D6DCF5495B22C9876DFBD13BD9D3"),
            ("mainasset_assets_art_ui_小游戏.bundle",
                "5BB6B953425CF3B8C7CA19A8B3854AA6D6CAC141E45BDEA2B7F9B4A770850E1C"),
            ("mainasset_assets_scene_chapter_0_c0_scene_london-2.bundle",
                "2895472A20B28937295CFCA04FCD7F359EEE578D2D5A74B1C6CA5954FB403280")
        })
        {
            var path = Path.Combine(BepInEx.Paths.GameRootPath,
                "shanhelvtan_Data/StreamingAssets/yoo/MainAsset", file);
            if (!File.Exists(path)) return false;
            using var stream = File.OpenRead(path);
            using var sha256 = SHA256.Create();
            if (Convert.ToHexString(sha256.ComputeHash(stream)) != checksum) return false;
        }
        return true;
    }
    /// <summary>
    /// True only for a visible, opaque image whose override sprite has the given name, a 2048 by
    /// 922 rect at the origin, and a texture of exactly that size.
    /// </summary>
    private static bool Picture(Image? image, string name) => image != null &&
        image.isActiveAndEnabled && image.color.a > 0f && image.canvasRenderer.GetInheritedAlpha() > 0f
        && UiAccess.Shown(image.transform) && image.overrideSprite != null && image.overrideSprite.name == name &&
        image.overrideSprite.rect == new Rect(0f, 0f, 2048f, 922f) &&
        image.overrideSprite.texture != null && image.overrideSprite.texture.width == 2048 && image.overrideSprite.texture.height == 922;
    /// <summary>
    /// Bit mask of open panels: question 1, scene 2, item 4; question and item together give 5,
    /// which PanelObject maps to null.
    /// </summary>
    private int Panel() => (_questionPanel!.activeInHierarchy ? 1 : 0) +
        (_scenePanel!.activeInHierarchy ? 2 : 0) + (_itemPanel!.activeInHierarchy ? 4 : 0);
    private GameObject? PanelObject(int mode) => mode switch
    {
        1 => _questionPanel, 2 => _scenePanel, 4 => _itemPanel, _ => null
    };
    /// <summary>
    /// Ready only when the first CanvasGroup found on the panel or its children is fully opaque and
    /// the panel is shown.
    /// </summary>
    private static bool PanelReady(GameObject panel)
    {
        var group = panel.GetComponentInChildren<CanvasGroup>();
        return panel.activeInHierarchy && group != null && group.alpha >= 1f && UiAccess.Shown(panel.transform);
    }
    /// <summary>
    /// A missing operation handler throws, so Guard disables the handler.
    /// </summary>
    private bool CanOperate => InvestigationAccess.ResultBool(UiAccess.Value(_view, "m_ogbHandler")
        ?? throw new InvalidOperationException("Missing trick operation owner"), "get_CanOperate");
    private bool Full => InvestigationAccess.ResultBool(_view!.viewModel, "CheckDeduceCellIsFull");
    /// <summary>
    /// Hidden, disabled or transparent text yields an empty string, which Required then turns into
    /// the missing-text message.
    /// </summary>
    private static string Visible(TMP_Text? text) => text != null && text.isActiveAndEnabled &&
        text.alpha > 0f && text.canvasRenderer.GetInheritedAlpha() > 0f ? UiAccess.Label(text) : string.Empty;
    private string Required(string value)
    {
        // Empty text or "..." is treated as not yet loaded.
        if (value.Length > 0 && value != "...") return value;
        Trace("TRICK_CURRENT_TEXT_UNAVAILABLE");
        return Loc.Get("TrickMissingText");
    }

    private string Question()
    {
        // Both title and content are looked up through the hotfix UIUtil call with the view's
        // language file and key; a missing file or key gives the missing-text message.
        var file = UiAccess.Value(_view, "languageConfigFileName")?.ToString();
        string Read(string field)
        {
            var key = UiAccess.Value(_view, field)?.ToString();
            return string.IsNullOrEmpty(key) ? Loc.Get("TrickMissingText") :
                Required(StoryText.Clean(MainEnter.Instance.appdomain.Invoke("HotFix_Project.UIUtil",
                    "GetMultiLanguageStr", null,
                    new Il2CppReferenceArray<Il2CppSystem.Object>([(Il2CppSystem.String)file!, (Il2CppSystem.String)key])
                    )?.ToString()));
        }
        return string.IsNullOrEmpty(file) ? Loc.Get("TrickMissingText") : StoryText.Join(
            [Read("multilingual_TitleKey"), Read("multilingual_ContentKey")], "\n");
    }

    private string ProofText(Il2CppSystem.Object proof)
    {
        // Proof text is looked up by case index and proof index in the language manager's proof
        // table, with a boxed 0 as the last argument.
        var manager = UiAccess.StaticValue("HotFix_Project.LanguageManagerAbout.NewLanguageListManagerRuntime", "ins");
        var caseId = UiAccess.Value(proof, "caseIndex")?.ToString();
        var proofId = UiAccess.Value(proof, "curProofIndex")?.ToString();
        if (manager is null || string.IsNullOrEmpty(caseId) || string.IsNullOrEmpty(proofId))
            return Loc.Get("TrickMissingText");
        return Required(StoryText.Clean(InvestigationAccess.Invoke(manager, "GetCaseLocalLanguage",
            new Il2CppSystem.Object[] { (Il2CppSystem.String)caseId, (Il2CppSystem.String)"Case_Proof",
             (Il2CppSystem.String)proofId, (Il2CppSystem.String)"addingProofKey",
             new Il2CppSystem.Int32 { m_value = 0 }.BoxIl2CppObject() })?.ToString()));
    }

    private List<Il2CppSystem.Object> Proofs()
    {
        var models = UiAccess.Members(UiAccess.Value(_view, "proofItemList"));
        // More than 64 proofs throws, which disables the handler through Guard.
        if (models.Count > 64) throw new InvalidOperationException("Unexpected current trick proof count");
        return models;
    }

    private string CellText(Cell cell)
    {
        // The cell's rect centre is moved into the view's local space. With a view rect from xMin
        // -960 and width 1920, a centre at x 0 gives 50 percent from the left; with yMax 540 and
        // height 1080, y 270 gives 25 percent from the top.
        var center = _view!.transform.Cast<RectTransform>().InverseTransformPoint(cell.View.transform.Cast<RectTransform>().TransformPoint(cell.View.transform.Cast<RectTransform>().rect.center));
        var rect = _view.transform.Cast<RectTransform>().rect;
        var position = rect.width > 0 && rect.height > 0 ? string.Format(Loc.Culture, Loc.Get("TrickPosition"),
            ExplorationText.Number(100f * (center.x - rect.xMin) / rect.width),
            ExplorationText.Number(100f * (rect.yMax - center.y) / rect.height)) : Loc.Get("TrickPositionMissing");
        var model = UiAccess.Value(cell.Model, "data");
        // Slot number and position, then the proof text or the empty message, then the locked note
        // if the model is locked.
        return StoryText.Join([string.Format(Loc.Culture, Loc.Get("TrickSlot"), cell.Number, position),
            model is null ? Loc.Get("TrickEmpty") : ProofText(model),
            InvestigationAccess.Bool(cell.Model, "isLocked") ? Loc.Get("TrickLocked") : string.Empty], "\n");
    }

    private string FocusText()
    {
        var selected = UiAccess.Value(_keyboard, "selectedTransform")?.TryCast<Transform>();
        if (selected == null || !selected.gameObject.activeInHierarchy)
            return Loc.Get("TrickNoFocus");
        // selectedGoType 0 is looked up among the cells and 1 among the proof items; any other
        // value reports no focus.
        var type = InvestigationAccess.Int(_keyboard, "selectedGoType");
        if (type == 0)
        {
            // SingleOrDefault throws if two cells share the transform, which disables the handler.
            var cell = _cells.SingleOrDefault(c => c.View.transform.Pointer == selected.Pointer);
            return cell is null ? Loc.Get("TrickNoFocus") : CellText(cell);
        }
        if (type == 1)
        {
            var proof = Proofs().SingleOrDefault(p => UiAccess.ModelView(p, true)?.transform.Pointer == selected.Pointer);
            if (proof is null) return Loc.Get("TrickNoFocus");
            var data = UiAccess.Value(proof, "proofData");
            var status = InvestigationAccess.Int(proof, "curStatus");
            // Status 1 adds the used note and status 2 the carried note.
            return StoryText.Join([data is null ? Loc.Get("TrickMissingText") : ProofText(data),
                status == 1 ? Loc.Get("TrickUsed") : status == 2 ? Loc.Get("TrickCarried") : string.Empty], "\n");
        }
        return Loc.Get("TrickNoFocus");
    }

    private string Carried()
    {
        var held = UiAccess.Value(_keyboard, "selectedProofItem");
        if (held is null) return Loc.Get("TrickNothingCarried");
        // A carried item that is not in the current proof list reports missing text.
        if (!Proofs().Any(p => p.Pointer == held.Pointer)) return Loc.Get("TrickMissingText");
        var data = UiAccess.Value(held, "proofData");
        return data is null ? Loc.Get("TrickMissingText")
            : string.Format(Loc.Culture, Loc.Get("TrickHolding"), ProofText(data));
    }

    /// <summary>
    /// Mode 1 reads the question title and content, mode 2 checks for the expected scene picture,
    /// and any other mode reads the item name and description; CompletePendingRead only reaches the
    /// last branch for mode 4.
    /// </summary>
    private string PanelText(int mode) => mode switch
    {
        1 => StoryText.Join([
            Required(Visible(_questionPanel!.transform.Find("BG/Tittle")?.GetComponent<TMP_Text>())),
            Required(Visible(_questionPanel.transform.Find("BG/Content")?.GetComponent<TMP_Text>()))], "\n"),
        2 => Picture(_scene, "C0_Icon_Game_AnFaXianChang") ? Loc.Get("TrickScenePicture")
            : Loc.Get("TrickPictureUnavailable"),
        _ => StoryText.Join([
            Required(Visible(UiAccess.Binding<TMP_Text>(_view!, "itemDescPanel_Name"))),
            Required(Visible(UiAccess.Binding<TMP_Text>(_view!, "itemDescPanel_Desc")))], "\n")
    };

    private static bool Reserved(KeyCode key) => UiAccess.KeyReserved(key,
        key == KeyCode.R ? Inputs : null);

    /// <summary>
    /// Help hints for R, F6 and F7 are left out when those keys are reserved.
    /// </summary>
    private static string Help() => StoryText.Join([
        Loc.Get("TrickNativeHelp"), Reserved(KeyCode.R) ? string.Empty : Loc.Get("TrickRepeatHelp"),
        Reserved(KeyCode.F6) ? string.Empty : Loc.Get("TrickOverviewHelp"), Reserved(KeyCode.F7) ? string.Empty : Loc.Get("TrickStopHelp")], "\n");
    internal bool OnShortcut(bool repeat, bool overview, bool stop)
    {
        var handled = false;
        Guard(() =>
        {
            // Returns true whenever a shortcut flag is set on the foreground page, even when its
            // key is reserved and nothing else happens.
            if (!(repeat || overview || stop) || !Foreground()) return;
            handled = true;
            // Stop takes priority over overview, and overview over repeat, when choosing which key
            // to check.
            if (Reserved(stop ? KeyCode.F7 : overview ? KeyCode.F6 : KeyCode.R)) return;
            if (stop) Stop();
            else
            {
                _stopped = false; _repeat = repeat; _overview = overview;
                Request();
            }
        });
        return handled;
    }
    internal void Stop()
    {
        if (!Active) return;
        _stopped = true; ClearRequest(); _speech.Stop(); _hasSpeech = false;
    }
    private void ClearRequest() { _pending = _manual = _repeat = _overview = false; _resultRetry = 0; }
    /// <summary>
    /// _suspended is set only after the page has been entered, so leaving before the first read
    /// announces no return.
    /// </summary>
    private void Suspend()
    {
        ClearRequest(); _held.Clear();
        if (_hasSpeech) _speech.Stop();
        _hasSpeech = false;
        // Warn on next return that unseen page state changed.
        _suspended |= _entered;
    }
    private void Handoff()
    {
        Suspend();
        ReadResult();
        // Cleared after ReadResult so that a later Suspend does not stop whatever was spoken here.
        _hasSpeech = false;
    }
    private void Say(string text, bool manual) { _speech.Speak(StoryText.Paragraphs(text), manual); _hasSpeech = true; }
    internal void OnFocusChanged(bool focused)
    {
        if (!focused) { Suspend(); return; }
        // Clearing the snapshot lets the next read pass the unchanged-text check after focus
        // returns.
        if (Active) { _snapshot = string.Empty; Request(); }
    }
    internal void Reset(bool stopSpeech = true)
    {
        // With stopSpeech false, current speech keeps playing and only the queued request is
        // cleared.
        if (stopSpeech) Suspend(); else ClearRequest();
        if (_controller is not null)
        {
            if (_tap is not null) _controller.EventCommonOperateTap -= _tap;
            if (_down is not null) _controller.EventCommonOperateDown -= _down;
            if (_up is not null) _controller.EventCommonOperateUp -= _up;
        }
        if (_events is not null)
        {
            if (_changed is not null)
                foreach (var name in new[] { "MiniGameWorkModeChanged", "立绘结束", "ResumeGame" })
                    _events.RemoveListener(name, _changed);
            if (_suspend is not null)
                foreach (var name in new[] { "立绘开始", "PauseGame", "SceneChange" })
                    _events.RemoveListener(name, _suspend);
        }
        _controller = null; _tap = _down = _up = null; _events = null; _changed = _suspend = null;
        _view = null; _native = null; _group = null; _box = null; _scroll = null;
        _diagram = _scene = null; _questionPanel = _scenePanel = _itemPanel = null;
        _owner = nint.Zero; _keyboard = _flow = null; _profile = null;
        _cells.Clear(); _held.Clear(); _active.Clear(); _alpha.Clear(); _verified = null;
        _snapshot = _focusText = _carriedText = _operationText = _submitText = string.Empty;
        _mode = -1; _result = 0; _entered = _stopped = _hasSpeech = _unavailable = _suspended = false;
    }
    private void Trace(string text)
    {
        // Logs only with diagnostics on, and at most 150 lines over the handler's lifetime.
        if (_diagnostics && _traces++ < 150) _log(text);
    }
    private void Guard(Action action)
    {
        if (_failed) return;
        try { action(); }
        catch (Exception ex)
        {
            // Any exception disables the handler permanently and unbinds it; only a new instance
            // can speak this page again.
            _failed = true; Reset();
            _log($"TRICK_DISABLED_AFTER_ERROR {ex}");
            _speech.Speak(Loc.Get("TrickModuleFailed"), false);
        }
    }
    /// <summary>
    /// One deduction slot: its view for position and focus matching, its model for data and lock
    /// state, and the number spoken in the slot text.
    /// </summary>
    private sealed record Cell(BaseView View, Il2CppSystem.Object Model, int Number);
}
