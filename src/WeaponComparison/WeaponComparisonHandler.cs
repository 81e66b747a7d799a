/*
 * Turns the state of the murder-weapon comparison minigame page into screen-reader speech. Input
 * taps and Unity change events only set `_pending`, and `CompletePendingRead` later builds the
 * announcement: the title, the wound picture, the highlighted candidate, the verified tag and the
 * comparison result. The flags `_entered`, `_restore`, `_repeat`, `_manual` and `_stopped` decide
 * whether that read speaks a full description, a short update or nothing. `OnEnabled` must run
 * first to capture the page's widgets and subscribe to the controller's tap event, and `Reset`
 * undoes both. Every entry point runs through `Guard`, so an exception sets `_failed` and silences
 * the handler.
 */
using BasicFunction;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LittleGames;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;
using static BelbeMex.SystemUi.UiAccess;

namespace BelbeMex.WeaponComparison;

internal sealed partial class WeaponComparisonHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
{
    /// <summary>
    /// Native input names that count as page interaction. `OnNativeTap` ignores any name outside
    /// this set, and `OnShortcut` passes the set to `UiAccess.KeyReserved`. The comparison is
    /// ordinal, so case must match exactly.
    /// </summary>
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
    {
        "Up", "Down", "Left", "Right", "Submit_Item", "View_Item", "Confirm", "Cancel",
        "Skip_Key", "Skip_LB", "Skip_RB", "SkipPageConfirm", "HintSystem", "HintSystemLB", "HintSystemRB"
    };

    private readonly TolkSpeech _speech = speech;
    private readonly Action<string> _log = log;
    private readonly bool _diagnostics = diagnostics;
    private BaseView? _page;
    private LittleGames.LittleGame_MurderWeapon_Setting? _setting;
    private RectTransform? _root;
    private RectTransform? _match;
    private RectTransform? _unmatch;
    private Image? _body;
    private Image? _marks;
    private Image? _selectedMarks;
    private Image? _weapon;
    private TMP_Text? _title;
    private TMP_Text? _matchText;
    private TMP_Text? _unmatchText;
    private VirtualControllerManager? _controller;
    private Il2CppSystem.Action<string>? _tap;
    private nint _model;
    /// <summary>
    /// Counts each time the weapon image becomes active. `_result` and `_busyCycle` are keyed on
    /// it, so a result or busy notice is spoken once per comparison.
    /// </summary>
    private int _cycle;
    private int _traces;
    /// <summary>
    /// Stays null until the first `OnEnabled`, and `Reset` does not clear it, so the bundle hash is
    /// computed only once.
    /// </summary>
    private bool? _artVerified;
    private bool _pending;
    /// <summary>
    /// Key of the last spoken result, in the form `cycle:pointer:text`. An identical key on a later
    /// read is not spoken again.
    /// </summary>
    private string _result = string.Empty;
    private string _wait = string.Empty;
    private bool _manual;
    private bool _repeat;
    private bool _restore;
    private bool _entered;
    private bool _stopped;
    private bool _hasSpeech;
    private bool _failed;
    /// <summary>
    /// A value of -1 means no busy notice has been spoken in the current cycle.
    /// </summary>
    private int _busyCycle = -1;
    private bool IsActive => !_failed && UiAccess.Active(_page);

    internal void OnEnabled(BaseView view)
    {
        Guard(() =>
        {
            // Another view enabling while this page is active, for example a modal, only schedules
            // a re-read.
            if (UiAccess.Script(view) != "MiniGames.LittleGameMurderWeapon_Manager")
            {
                if (IsActive) _pending = true;
                return;
            }

            // Resetting first removes any earlier tap subscription, so taps are not delivered
            // twice after a re-enable.
            Reset();
            _page = view;
            _model = view.viewModel?.Pointer ?? nint.Zero;
            // The setting, list, picture and controller are required, and a missing one throws so
            // `Guard` disables the handler. The remaining widgets are optional and may stay null.
            _setting = UiAccess.Value(view, "setting")?.TryCast<LittleGames.LittleGame_MurderWeapon_Setting>() ?? throw new InvalidOperationException("Missing current comparison settings");
            _root = UiAccess.Value(view, "rt_weapons")?.TryCast<RectTransform>() ?? throw new InvalidOperationException("Missing comparison list");
            RectTransform picture = UiAccess.Value(view, "rt_mainImage")?.TryCast<RectTransform>() ?? throw new InvalidOperationException("Missing comparison picture area");
            _body = picture.GetComponent<Image>();
            _marks = UiAccess.Value(view, "referenceMarks")?.TryCast<Image>();
            _selectedMarks = UiAccess.Value(view, "curSelectMarks")?.TryCast<Image>();
            _weapon = UiAccess.Value(view, "murderWeaponImage")?.TryCast<Image>();
            _title = UiAccess.Value(view, "titleText")?.TryCast<TMP_Text>();
            _match = UiAccess.Value(view, "matchAnimRt")?.TryCast<RectTransform>();
            _unmatch = UiAccess.Value(view, "unMatchAnimRt")?.TryCast<RectTransform>();
            _matchText = _match ? _match.GetComponentInChildren<TextMeshProUGUI>(true) : null;
            _unmatchText = _unmatch ? _unmatch.GetComponentInChildren<TextMeshProUGUI>(true) : null;
            _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing comparison input controller");
            // The managed callback is wrapped as an Il2Cpp delegate. The same instance is kept in
            // `_tap` so that `Reset` can unsubscribe it.
            _tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(OnNativeTap));
            _controller.EventCommonOperateTap += _tap;
            _artVerified ??= VerifyArtwork();
            _pending = true;
            Trace($"WEAPON_ENABLED owner={view.GetInstanceID()}");
        });
    }

    internal void OnStarted(BaseView view)
    {
        if (_page?.Pointer == view.Pointer) _pending = true;
    }

    internal void OnDisabled(BaseView view)
    {
        // Disabling this page tears the handler down, while any other view disabling is treated
        // like a modal closing and triggers a re-read.
        Guard(() =>
        {
            if (_page?.Pointer == view.Pointer)
                Reset();
            else
                OnModalClosed();
        });
    }

    private void OnNativeTap(string input)
    {
        Guard(() =>
        {
            if (!IsActive || !Application.isFocused || !Inputs.Contains(input)) return;
            // Up and Down mark manual navigation, which makes the next read speak the selected
            // name at once with interruption.
            _manual |= input is "Up" or "Down";
            _stopped = false;
            _pending = true;
        });
    }

    internal void OnActiveChanged(GameObject target)
    {
        Guard(() =>
        {
            if (!IsActive || !target) return;
            if (!target.transform.IsChildOf(_page!.transform) && !_page!.transform.IsChildOf(target.transform)) return;
            nint pointer = target.Pointer;
            // The weapon image turning on starts a new cycle. For example, `_cycle` going from 3
            // to 4 means the stored key `3:…` no longer matches, so the next result is spoken, and
            // the busy notice may play again.
            if (pointer == (_weapon?.gameObject.Pointer ?? 0) && target.activeSelf) { _cycle++; _result = string.Empty; _busyCycle = -1; }
            _pending = true;
        });
    }

    internal void OnAlphaChanged(CanvasGroup group, float alpha)
    {
        Guard(() =>
        {
            // Mid-fade alphas are ignored, so only fully hidden (0) or fully shown (1) states
            // count. An ancestor of the page fading out blocks speech and remembers to restore it,
            // and fading in requests a read.
            if (!IsActive || !group || (alpha > 0 && alpha < 1)) return;
            if (_page!.transform.IsChildOf(group.transform))
            {
                if (alpha <= 0) Block(); else _pending = true;
                return;
            }
            nint pointer = group.transform.Pointer;
            if (pointer == (_match?.Pointer ?? 0) || pointer == (_unmatch?.Pointer ?? 0)) _pending = true;
        });
    }

    internal void OnInteractableChanged(CanvasGroup group, bool value)
    {
        Guard(() =>
        {
            if (IsActive && group && group.gameObject.Pointer == _page!.gameObject.Pointer) _pending = true;
        });
    }

    internal void OnTextChanged(TMP_Text text)
    {
        Guard(() =>
        {
            if (!IsActive || !text) return;
            nint pointer = text.Pointer;
            if (pointer == (_title?.Pointer ?? 0) || pointer == (_matchText?.Pointer ?? 0) || pointer == (_unmatchText?.Pointer ?? 0))
                _pending = true;
        });
    }

    internal void OnImageChanged(Image image)
    {
        Guard(() =>
        {
            // Partially transparent images are skipped for the same reason as mid-fade groups. Any
            // image under the candidate list counts as a change.
            if (!IsActive || !image || (image.color.a > 0 && image.color.a < 1)) return;
            nint pointer = image.Pointer;
            if (pointer == (_body?.Pointer ?? 0) || pointer == (_marks?.Pointer ?? 0) ||
                pointer == (_selectedMarks?.Pointer ?? 0) || pointer == (_weapon?.Pointer ?? 0) ||
                image.transform.IsChildOf(_root!)) _pending = true;
        });
    }

    /// <summary>
    /// Reads the page's `curSelectWeaponIndex` and finds the candidate with that proof index. The
    /// candidate is returned only if both the selected-marks sprite and the weapon sprite are that
    /// candidate's own sprites (compared by pointer), so an index whose artwork is not displayed
    /// gives null. A duplicate proof index makes `SingleOrDefault` throw, which `Guard` handles.
    /// </summary>
    private Candidate? Compared(List<Candidate> items)
    {
        if (UiAccess.Value(_page!, "curSelectWeaponIndex")?.ToString() is not { Length: > 0 } id) return null;
        Candidate? proof = items.SingleOrDefault(c => c.Data.curProofIndex == id);
        return proof is null || !_selectedMarks!.overrideSprite || !proof.Data.marks ||
            _selectedMarks.overrideSprite.Pointer != proof.Data.marks.Pointer ||
            !_weapon!.overrideSprite || !proof.Data.dragImage ||
            _weapon.overrideSprite.Pointer != proof.Data.dragImage.Pointer ? null : proof;
    }

    /// <summary>
    /// Calls a static hotfix method by type and method name through the app domain, passing no
    /// instance.
    /// </summary>
    private static Il2CppSystem.Object? InvokeStatic(string owner, string method, params Il2CppSystem.Object?[] args)
        => MainEnter.Instance.appdomain.Invoke(owner, method, null, new Il2CppReferenceArray<Il2CppSystem.Object>(args!));

    private static string LocalText(string id)
        => StoryText.Clean(InvokeStatic("HotFix_Project.UIUtil", "GetMultiLanguageStr", (Il2CppSystem.String)"UIAbout", (Il2CppSystem.String)id)?.ToString());

    /// <summary>
    /// The adding-name key is looked up only when the game's current case matches the candidate's
    /// case; otherwise 0 is passed. An absent language controller, an empty name or "..." all fall
    /// back to the missing-name text.
    /// </summary>
    private string Name(Candidate current)
    {
        Il2CppSystem.Object? controller = StaticValue("HotFix_Project.LanguageManagerAbout.NewLanguageListManagerRuntime", "ins");
        if (controller is null) return Loc.Get("WeaponComparisonMissingName");
        int addingID = 0;
        Il2CppSystem.Object? data = InvokeStatic("HotFix_Project.BagDataUtil", "get_DataProxy");
        Il2CppSystem.Object? caseData = data is null ? null : InvestigationAccess.Invoke(data, "get_CurrentCase");
        if (caseData is not null && UiAccess.Value(caseData, "caseIndex")?.ToString() == current.Data.curCaseIndex)
        {
            Il2CppSystem.Object? proof = UiAccess.Members(InvestigationAccess.Invoke(caseData, "GetReadOnlyCurrentVisibleProof")).SingleOrDefault(p => UiAccess.Value(p, "proofIndex")?.ToString() == current.Data.curProofIndex);
            if (proof is not null) addingID = InvestigationAccess.Int(proof, "proof_AddingNameKey");
        }
        string name = StoryText.Clean(InvestigationAccess.Invoke(controller, "GetCaseLocalLanguage", (Il2CppSystem.String)current.Data.curCaseIndex,
            (Il2CppSystem.String)"Case_Proof", (Il2CppSystem.String)current.Data.curProofIndex,
            (Il2CppSystem.String)"addingProofKey", new Il2CppSystem.Int32 { m_value = addingID }.BoxIl2CppObject())?.ToString());
        if (name.Length > 0 && name != "...") return name;
        Trace($"WEAPON_NAME_UNAVAILABLE index={current.Index}");
        return Loc.Get("WeaponComparisonMissingName");
    }

    /// <summary>
    /// An image counts as visible only if it is active, has a sprite, has its own alpha above zero,
    /// has inherited canvas alpha above zero, and `UiAccess.Shown` accepts its transform.
    /// </summary>
    private static bool Visible(Image? image)
        => image && image!.isActiveAndEnabled && image.overrideSprite && image.color.a > 0 &&
            image.canvasRenderer.GetInheritedAlpha() > 0 && UiAccess.Shown(image.transform);

    private static string VisibleText(TMP_Text? text)
        => text && text!.isActiveAndEnabled && text.alpha > 0 && text.canvasRenderer.GetInheritedAlpha() > 0 ? UiAccess.Label(text) : string.Empty;

    /// <summary>
    /// Exactly one of the match and fail panels must yield text. For example, match "A" with fail
    /// "" gives "A", while both or neither gives empty.
    /// </summary>
    private string ResultText(Candidate? compared)
    {
        if (compared is null) return string.Empty;
        string match = Result(_match!, _matchText!, _setting!.matchSuccessID);
        string fail = Result(_unmatch!, _unmatchText!, _setting.matchFailID);
        return match.Length > 0 && fail.Length == 0 ? match : fail.Length > 0 && match.Length == 0 ? fail : string.Empty;
    }

    /// <summary>
    /// The panel must be active in the hierarchy, its `CanvasGroup` fully opaque, and the text
    /// inside it. The visible label must also equal the localized string for `id`, so a leftover or
    /// different label is not spoken.
    /// </summary>
    private static string Result(RectTransform root, TMP_Text text, string id)
    {
        CanvasGroup? group = root.GetComponent<CanvasGroup>();
        if (!root.gameObject.activeInHierarchy || !group || group!.alpha < 1 || !text || !text.transform.IsChildOf(root)) return string.Empty;
        string spoken = VisibleText(text);
        return spoken.Length > 0 && spoken == LocalText(id) ? spoken : string.Empty;
    }

    private bool VerifyArtwork()
    {
        // `Wound` names the wound picture only when this returns true. A missing file gives false,
        // and a hash mismatch is logged and gives false.
        string file = Path.Combine(BepInEx.Paths.GameRootPath, "shanhelvtan_Data/StreamingAssets/yoo/MainAsset/mainasset_assets_art_ui_小游戏.bundle");
        if (!File.Exists(file)) return false;
        using FileStream stream = File.OpenRead(file);
        using SHA256 hash = SHA256.Create();
        bool matches = Convert.ToHexString(hash.ComputeHash(stream)) == "5BB6B953425CF3B8C7CA19A8B3854AA6D6CAC141E45BDEA2B7F9B4A770850E1C";
        if (!matches) _log("WEAPON_ARTWORK_SOURCE_MISMATCH");
        return matches;
    }

    private static string? Artwork(Image? image)
    {
        // Only visible `Simple` images are keyed, from the sprite name, texture name, sprite rect
        // and texture size. The result is null if the sprite has no texture.
        if (!Visible(image) || image!.type != Image.Type.Simple) return null;
        Sprite sprite = image.overrideSprite;
        Texture2D? source = sprite.texture;
        Rect rectangle = sprite.rect;
        return source ? WeaponComparisonArtwork.ResourceKey(sprite.name, source!.name, rectangle.x, rectangle.y, rectangle.width, rectangle.height, source.width, source.height) : null;
    }

    private string Wound() => Loc.Get(_artVerified == true && Artwork(_body) == "WeaponComparisonBody" &&
        Artwork(_marks) == "WeaponComparisonMarks" ? "WeaponComparisonWound" : "WeaponComparisonMissingPicture");

    /// <summary>
    /// Does nothing unless a read is pending and the handler has not failed. `_pending` is cleared
    /// first, so events raised during the read schedule another one.
    /// </summary>
    internal void CompletePendingRead()
    {
        if (!_pending || _failed) return;
        Guard(() =>
        {
            _pending = false;
            // After F7, reads stay silent until a tap or a repeat clears `_stopped`.
            if (_stopped)
            {
                ClearRequest();
                return;
            }
            // When the page is not ready, manual and repeat requests are dropped, but `_restore`
            // is kept for a later read.
            if (!Ready())
            {
                _manual = _repeat = false;
                return;
            }
            List<Candidate>? candidates = Candidates();
            string title = VisibleText(_title);
            // The title must be visible and equal the localized hint text. Otherwise nothing is
            // described, and only an explicit repeat hears the missing-text notice.
            if (candidates is null || title.Length == 0 || title != LocalText(_setting!.hintLanguageID))
            {
                if (_repeat) Speak(Loc.Get("WeaponComparisonMissingText"), true);
                ClearRequest();
                return;
            }

            Candidate? current = Highlighted(candidates);
            Candidate? compared = Compared(candidates);
            string selection = current is null ? Loc.Get("WeaponComparisonKeyboardMode") : Name(current);
            string proofName = compared is null ? string.Empty : Name(compared);
            string result = ResultText(compared);
            Il2CppSystem.Object handler = UiAccess.Value(_page!, "m_ogbHandler")
                ?? throw new InvalidOperationException("Missing comparison operation owner");
            // The summary is chosen in this order: a result gives "proof，result"; a comparison
            // that cannot operate while the weapon or marks are visible gives the busy notice; not
            // being able to operate gives the unavailable notice; otherwise it is empty.
            bool ready = InvestigationAccess.ResultBool(handler, "get_CanOperate");
            bool animating = compared is not null && !ready && (Visible(_weapon) || Visible(_selectedMarks));
            string summary = result.Length > 0 ? StoryText.Join(new[] { proofName, result }, "，") : animating ?
                string.Format(Loc.Culture, Loc.Get("WeaponComparisonBusy"), proofName) : !ready ? Loc.Get("WeaponComparisonOperationUnavailable") : string.Empty;
            string repeatResult = result.Length == 0 ? string.Empty : $"{_cycle}:{compared!.Data.Pointer}:{result}";
            bool opening = !_entered;
            // A full description is spoken on the first read after enabling or on an explicit
            // repeat. It interrupts current speech only for a repeat or manual input.
            bool full = opening || _repeat;
            if (full)
            {
                Image? frame = current?.Frame.transform.Find("TagImg")?.GetComponent<Image>();
                Speak(StoryText.Join(new[] { title, Wound(), current is null ? selection : string.Format(Loc.Culture, Loc.Get("WeaponComparisonSelection"), selection),
                    Visible(frame) ? Loc.Get("WeaponComparisonVerified") : string.Empty, summary,
                    Loc.Get("WeaponComparisonHelp") }, "\n"), _repeat || _manual);
            }
            else
            {
                // Short updates work as follows. After a block, the selection and summary are
                // restored. Otherwise a new result key is spoken once, and the busy notice once
                // per cycle.
                bool details = _manual && current is not null && ready;
                if (details) Speak(selection, true);
                if (_restore)
                {
                    if (!details) Speak(StoryText.Join(new[] { selection, summary }, "\n"), false);
                    else if (summary.Length > 0) Speak(summary, false);
                }
                else if (repeatResult.Length > 0 && repeatResult != _result) Speak(summary, false);
                else if (animating && _busyCycle != _cycle) Speak(summary, false);
            }
            _entered = true;
            if (repeatResult.Length > 0) _result = repeatResult;
            if (animating) _busyCycle = _cycle;
            Trace($"WEAPON_READ owner={_page!.GetInstanceID()} index={current?.Index ?? -1} cycle={_cycle} result={result.Length > 0} animating={animating} canOperate={ready} manual={_manual} repeat={_repeat} opening={opening} full={full} restore={_restore}");
            ClearRequest();
        });
    }

    /// <summary>
    /// Returns true when the shortcut was consumed: R repeats and F7 stops. It returns false when
    /// neither flag is set, the page is not ready, or the game reserves the key.
    /// </summary>
    internal bool OnShortcut(bool repeat, bool stop)
    {
        bool handled = false;
        Guard(() =>
        {
            if (!(repeat || stop) || !Ready()) return;
            if (UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.R, Inputs)) return;
            handled = true;
            // `Suspend` stops speech only if this handler spoke, so `Stop` is called again here to
            // silence speech unconditionally.
            if (stop) { Suspend(); _stopped = true; _speech.Stop(); return; }
            _repeat = _pending = true;
            _stopped = false;
        });
        return handled;
    }

    internal void OnModalClosed()
    {
        Guard(() =>
        {
            if (IsActive) _pending = true;
        });
    }

    internal void OnFocusChanged(bool focused)
    {
        // Losing focus blocks speech, and regaining focus is treated like a modal closing.
        if (!focused) Guard(Block); else OnModalClosed();
    }

    /// <summary>
    /// Always returns false, so a caller can return its result directly. The listed reasons mean
    /// the page is hidden: after entry, and unless a restore is already pending, speech is blocked
    /// so the page is re-described on return. The trace is written only when the reason changes.
    /// </summary>
    private bool Wait(string reason)
    {
        bool hidden = _entered && !_restore && reason is "exclusive_listener_visible" or "nonexclusive_listener_missing" or
            "page_unfocused" or "scene_changing" or "page_not_visible" or "loading_view_active" or "controller_input_inactive";
        if (hidden) Block();
        if (_wait != reason) { _wait = reason; Trace("WEAPON_WAIT reason=" + reason); }
        return false;
    }

    private void Speak(string text, bool explicitInput)
    {
        _speech.Speak(text, explicitInput);
        _hasSpeech = true;
    }

    private void ClearRequest() => _manual = _repeat = _restore = false;

    private void Suspend()
    {
        _pending = false;
        ClearRequest();
        if (_hasSpeech) _speech.Stop();
        _hasSpeech = false;
    }

    /// <summary>
    /// `_restore` copies `_entered`, so a page that was never announced gets the full opening
    /// description instead of a restore.
    /// </summary>
    private void Block()
    {
        Suspend();
        _restore = _entered;
    }

    /// <summary>
    /// Clears the page state but keeps `_failed`, `_artVerified` and the trace count.
    /// </summary>
    internal void Reset()
    {
        Suspend();
        if (_controller && _tap is not null) _controller!.EventCommonOperateTap -= _tap;
        _controller = null; _tap = null; _page = null; _setting = null; _root = _match = _unmatch = null;
        _body = _marks = _selectedMarks = _weapon = null; _title = _matchText = _unmatchText = null; _model = 0;
        _result = _wait = string.Empty; _cycle = 0; _busyCycle = -1; _entered = _stopped = false;
    }

    private void Trace(string text)
    {
        // Diagnostic output is capped at 160 lines per handler.
        if (_diagnostics && _traces++ < 160) _log(text);
    }

    /// <summary>
    /// The first exception sets `_failed`, after which every guarded call returns at once. The
    /// failure is logged and announced.
    /// </summary>
    private void Guard(Action action)
    {
        if (_failed) return;
        try { action(); }
        catch(Exception exception)
        {
            _failed = true;
            Reset();
            _log($"WEAPON_DISABLED_AFTER_ERROR {exception}");
            _speech.Speak(Loc.Get("WeaponComparisonFailed"), false);
        }
    }

    /// <summary>
    /// True when the component is null or destroyed, or lies outside the page's hierarchy.
    /// </summary>
    private bool Outside(Component component)
        => !component || !component.transform.IsChildOf(_page!.transform);

    private sealed record Candidate(int Index, LittleGames.WeaponItem Data, SelectedFrame Frame, Image Icon);
}
