/*
 * Turns the game's on-screen input hints into spoken text. Lifecycle and render callbacks register
 * pages and hint groups and set a pending flag. CompletePendingRead then calls Capture to build a
 * Snapshot. Capture asks the game's input manager which listeners hold input, keeps the groups
 * whose page is in the foreground, and reads each one into text. Per-page state objects decide
 * which lines get spoken. Most callbacks run inside Guard, so the first exception there disables
 * the handler for good and clears all tracked state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BasicFunction;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UI.InputHint;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex;
using BelbeMex.ModInterface;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.NativeHints;

internal sealed partial class NativeHintHandler
{
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    /// <summary>
    /// Reads the automatic-reading mode as an int. The bool constructor maps on to 1 and off to 2,
    /// and ToggleAutomatic cycles the value through 0, 1 and 2.
    /// </summary>
    private readonly Func<int> _automatic;
    private readonly Action<int> _setAutomatic;
    /// <summary>
    /// _pending asks the next CompletePendingRead to run, and _repeat makes that read speak
    /// everything and interrupt. _stopped silences reads until an enable, selection change, focus
    /// gain or Repeat clears it. _failed is set by Guard and never cleared.
    /// </summary>
    private bool _pending, _repeat, _stopped, _failed;
    /// <summary>
    /// Counts trace messages so only the first 32 are logged over the handler's lifetime.
    /// </summary>
    private int _trace;
    /// <summary>
    /// Hint groups keyed by the instance ID of the group's root transform, so adding the same root
    /// again replaces its entry.
    /// </summary>
    private readonly Dictionary<int, Group> _groups = new();
    /// <summary>
    /// Last text each TMP component submitted as a mesh, keyed by the component's instance ID;
    /// TextShown compares against it to tell whether the current string has actually been drawn.
    /// </summary>
    private readonly Dictionary<int, Rendered> _rendered = new();
    /// <summary>
    /// Enabled pages that have a view model, keyed by instance ID; Context, Capture and Loading all
    /// scan this set.
    /// </summary>
    private readonly Dictionary<int, BaseView> _views = new();
    /// <summary>
    /// Reading state for native hint lines; _modState below holds the same for the mod's control
    /// lines, and both reset whenever the page key or mode changes.
    /// </summary>
    private readonly NativeHintState _state = new();
    private readonly NativeHintState _modState = new();
    private readonly HintVisitState _visits = new();
    /// <summary>
    /// Separate visit and reading state for the collection popup, so its hints are tracked apart
    /// from the page underneath.
    /// </summary>
    private readonly HintVisitState _collectionVisits = new();
    private readonly NativeHintState _collectionState = new();
    private string _collectionCue = string.Empty;
    /// <summary>
    /// -1 is never produced by the mode cycle, so the first collection read always resets the
    /// collection state.
    /// </summary>
    private int _collectionMode = -1;
    private string _hintPage = string.Empty;
    /// <summary>
    /// Page key and mode of the last read; a change in either resets _state and _modState in
    /// CompletePendingRead.
    /// </summary>
    private int _hintMode = -1;

    /// <summary>
    /// Model is the page's view-model pointer when the group was added; ConsolidateBookActions
    /// compares it to match groups of the same page.
    /// </summary>
    private sealed record Group(Transform Root, BaseView Owner, IntPtr Model);

    private sealed record Rendered(TMP_Text Text, string Raw);

    /// <summary>
    /// Native holds navigation lines followed by the shown hint texts, and Mod holds the control
    /// lines. PageNative is the same as Native minus collection-popup groups. Blocked marks a
    /// capture that must not be spoken.
    /// </summary>
    internal sealed record Snapshot(string Context, string[] Native, string[] Mod, bool Story,
        string[]? Sources = null, string Page = "", bool Blocked = false, string[]? PageNative = null,
        CollectionHint[]? CollectionHints = null);

    internal sealed record CollectionHint(string Cue, string Text);

    internal NativeHintHandler(TolkSpeech speech, Action<string> log, Func<int> automatic, Action<int> setAutomatic)
    { _speech = speech; _log = log; _automatic = automatic; _setAutomatic = setAutomatic; }

    /// <summary>
    /// Adapts a bool setting to the int mode: true reads as 1 and false as 2, and any written mode
    /// other than 2 stores true.
    /// </summary>
    internal NativeHintHandler(TolkSpeech speech, Action<string> log, Func<bool> automatic, Action<bool> setAutomatic) : this(speech, log,
        () => automatic() ? 1 : 2,
        value => setAutomatic(value != 2))
    {}

    /// <summary>
    /// Pages without a view model are ignored. Registering a page scans its whole subtree for hints
    /// and lifts a previous Stop.
    /// </summary>
    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        if (!view || view.viewModel is null) return;
        _views[view.GetInstanceID()] = view;
        Discover(view.transform);
        _pending = true;
        _stopped = false;
    });
    /// <summary>
    /// Drops the page and every group it owns, plus any group whose root was destroyed. ToArray
    /// copies the matches first, because the dictionary cannot be changed while it is being
    /// enumerated.
    /// </summary>
    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        if (!view) return;
        _views.Remove(view.GetInstanceID());
        foreach (var pair in _groups.Where(pair => !pair.Value.Root
            || pair.Value.Owner.Pointer == view.Pointer).ToArray())
            _groups.Remove(pair.Key);
        _pending = true;
    });
    /// <summary>
    /// Walks from the node up to the scene root and returns the first BaseView with a model. The
    /// three language-controller scripts are skipped, so a hint is owned by the page around it
    /// rather than by its own sprite widget.
    /// </summary>
    private static BaseView? Owner(Transform node)
    {
        for (Transform? parent = node; parent; parent = parent.parent)
        {
            var view = parent.GetComponent<BaseView>();
            if (view is { viewModel: not null }
                && UiAccess.Script(view) is not ("InputHintMultiLanguage" or "SimpleSpriteLanguageController"
                    or "ButtonSpriteLanguageController"))
                return view;
        }
        return null;
    }
    /// <summary>
    /// Passing true includes inactive children, so hints that appear later are already tracked when
    /// they become visible. Texts count only when they contain hint sprites, and images only when
    /// their sprite is a known hint icon.
    /// </summary>
    private void Discover(Transform root)
    {
        foreach (var hint in root.GetComponentsInChildren<InputHint>(true))
            if (hint) Add(hint.transform);
        foreach (var hint in root.GetComponentsInChildren<ExitInputHint>(true))
            if (hint) Add(hint.transform);
        foreach (var text in root.GetComponentsInChildren<TextMeshProUGUI>(true))
            if (text && HintIcons.HasSprites(text.text)) Add(text.transform);
        foreach (var image in root.GetComponentsInChildren<Image>(true))
            if (image && HintIcons.KnownImage(image.sprite)) Add(image.transform);
    }
    /// <summary>
    /// A text becomes a group when it has hint sprites or sits under an input or exit hint. Any
    /// change inside a tracked group schedules a read.
    /// </summary>
    internal void OnTextChanged(TMP_Text text) => Guard(() =>
    {
        if (!text) return;
        if (HintIcons.HasSprites(text.text) || text.GetComponentInParent<InputHint>()
            || text.GetComponentInParent<ExitInputHint>()) Add(text.transform);
        if (Contains(text.transform)) _pending = true;
    });
    internal void OnImageChanged(Image image) => Guard(() =>
    {
        if (!image) return;
        if (HintIcons.KnownImage(image.sprite)) Add(image.transform);
        if (Contains(image.transform)) _pending = true;
    });
    /// <summary>
    /// Records the exact string that was drawn. TextShown then treats a text as shown only while
    /// its current string still matches this record, so a half-updated hint is not read.
    /// </summary>
    internal void OnMeshSubmitted(CanvasRenderer renderer, Mesh mesh) => Guard(() =>
    {
        if (!renderer || !mesh) return;
        var text = renderer.GetComponent<TMP_Text>();
        if (!text) return;
        if (HintIcons.HasSprites(text.text) || text.GetComponentInParent<InputHint>()
            || text.GetComponentInParent<ExitInputHint>()) Add(text.transform);
        if (!Contains(text.transform)) return;
        _rendered[text.GetInstanceID()] = new Rendered(text, text.text ?? string.Empty);
        _pending = true;
    });
    /// <summary>
    /// Tracks the hint group that holds this node: the nearest input hint or exit hint at or above
    /// it, else the node itself, owned by its nearest page with a model. Adding a known group again
    /// refreshes its owner and model.
    /// </summary>
    private void Add(Transform node)
    {
        var root = node.GetComponentInParent<InputHint>()?.transform ?? node.GetComponentInParent<ExitInputHint>()?.transform ?? node;
        var owner = Owner(root);
        // Nodes with no page above them are not tracked here; a later Discover or change callback
        // can add them once a page exists.
        if (!owner || owner!.viewModel is null) return;
        _groups[root.GetInstanceID()] = new Group(root, owner, owner.viewModel.Pointer);
    }
    /// <summary>
    /// Destroyed roots test false in Unity and are skipped, so stale entries never match.
    /// </summary>
    private bool Contains(Transform node) => _groups.Values.Any(group => group.Root && node.IsChildOf(group.Root));
    /// <summary>
    /// Rescans only under pages already registered and only when the object is now active in the
    /// hierarchy. A read is scheduled when the object lies inside a group or contains one.
    /// </summary>
    internal void OnActiveChanged(GameObject obj) => Guard(() =>
    {
        if (!obj) return;
        var owner = Owner(obj.transform);
        if (owner && _views.ContainsKey(owner.GetInstanceID()) && obj.activeInHierarchy) Discover(obj.transform);
        if (_groups.Values.Any(group => group.Root && (obj.transform.IsChildOf(group.Root) || group.Root.IsChildOf(obj.transform))))
            _pending = true;
    });
    /// <summary>
    /// Fading a canvas group above or below any tracked group schedules a read, because visibility
    /// checks depend on inherited alpha.
    /// </summary>
    internal void OnAlphaChanged(CanvasGroup group) => Guard(() =>
    {
        if (group && _groups.Values.Any(item => item.Root && (item.Root.IsChildOf(group.transform) || group.transform.IsChildOf(item.Root))))
            _pending = true;
    });
    internal void OnTextVisibilityChanged(TMP_Text text) { if (text && Contains(text.transform)) _pending = true; }
    internal void OnCollectionChanged() => _pending = true;
    /// <summary>
    /// A new selection lifts Stop so the next read can speak again.
    /// </summary>
    internal void OnSelectionChanged()
    {
        _stopped = false;
        _pending = true;
    }
    /// <summary>
    /// Returns a key for the current input context and three sets of listener pointers. The
    /// exclusive stack is scanned from its last entry down, and the scan stops at the first level
    /// that has any visible listener. For example, with levels A, B, C where C has no visible
    /// listener but B does, only B's visible listeners are kept.
    /// </summary>
    private (string Root, HashSet<IntPtr> Exclusive, HashSet<IntPtr> PrivilegedPopup, HashSet<IntPtr> Interactive) Context()
    {
        var manager = UiAccess.StaticValue("HotFix_Project.UserInput.UserInputManager", "_instance");
        var exclusive = new HashSet<IntPtr>();
        if (manager is not null)
        {
            var groups = UiAccess.Members(UiAccess.Value(manager, "exclusiveListenerGroupStack"));
            for (var index = groups.Count - 1; index >= 0; index--)
            {
                foreach (var listener in UiAccess.Members(UiAccess.Value(groups[index], "listeners")))
                {
                    var visible = MainEnter.Instance.appdomain.Invoke("HotFix_Project.UserInput.UserInputManager",
                        "IsVisible", manager, new Il2CppReferenceArray<Il2CppSystem.Object>(new[] { listener }));
                    if (visible is not null && visible.Unbox<bool>()) exclusive.Add(listener.Pointer);
                }
                if (exclusive.Count > 0) break;
            }
        }
        // The key is the sorted exclusive pointers joined by ":". With none, it becomes the sorted
        // model pointers of shown, known pages other than the collection popup.
        var root = string.Join(":", exclusive.OrderBy(value => value.ToInt64()));
        if (exclusive.Count == 0) root = string.Join(":", _views.Values
            .Where(view => UiAccess.Active(view) && NativeHintControls.Known(UiAccess.Script(view))
                && UiAccess.Script(view) != "UIGetCollectPopView" && UiAccess.Shown(view.transform))
            .Select(view => view.viewModel?.Pointer.ToString()).Select(value => value!).OrderBy(value => value));
        // Privileged popups are only considered when no ContinuePage's model is among the
        // exclusive listeners.
        var noExclusiveContinuePage = manager is not null && !_views.Values.Any(view => UiAccess.Script(view) == "ContinuePage"
            && view.viewModel is not null && exclusive.Contains(view.viewModel.Pointer));
        var privilegedPopup = new HashSet<IntPtr>();
        if (manager is not null && noExclusiveContinuePage)
        {
            foreach (var listener in UiAccess.Members(UiAccess.Value(manager, "privilegeListenerList")))
            {
                if (!_views.Values.Any(view => PrivilegedPage(UiAccess.Script(view)) && view.viewModel?.Pointer == listener.Pointer))
                    continue;
                var visible = MainEnter.Instance.appdomain.Invoke("HotFix_Project.UserInput.UserInputManager",
                    "IsVisible", manager, new Il2CppReferenceArray<Il2CppSystem.Object>(new[] { listener }));
                if (visible is not null && visible.Unbox<bool>()) privilegedPopup.Add(listener.Pointer);
            }
        }
        var interactive = new HashSet<IntPtr>();
        // Non-exclusive listeners are checked only when a MenuButton page is registered, and only
        // those that are a MenuButton's model.
        if (manager is not null && _views.Values.Any(view => UiAccess.Script(view) == "MenuButton"))
        {
            foreach (var listener in UiAccess.Members(UiAccess.Value(manager, "nonexclusiveListenerList")))
            {
                if (!_views.Values.Any(view => UiAccess.Script(view) == "MenuButton" && view.viewModel?.Pointer == listener.Pointer))
                    continue;
                var visible = MainEnter.Instance.appdomain.Invoke("HotFix_Project.UserInput.UserInputManager",
                    "IsVisible", manager, new Il2CppReferenceArray<Il2CppSystem.Object>(new[] { listener }));
                if (visible is not null && visible.Unbox<bool>()) interactive.Add(listener.Pointer);
            }
        }
        return (root, exclusive, privilegedPopup, interactive);
    }
    /// <summary>
    /// Whether a group belongs to the UI that holds input. The shared hint panel follows whatever
    /// page holds input; a privileged popup or the menu button counts only while it is a visible
    /// listener of its own kind. Otherwise, with no visible exclusive listener every shown page
    /// counts, and with one the group's page or a page above it must be among them.
    /// </summary>
    private static bool Foreground(Group group, HashSet<IntPtr> exclusive, HashSet<IntPtr> privilegedPopup,
        HashSet<IntPtr> interactive)
    {
        var script = UiAccess.Script(group.Owner);
        if (script == "InputHintPanel") return true;
        if (PrivilegedPage(script)) return privilegedPopup.Contains(group.Model);
        if (script == "MenuButton") return interactive.Contains(group.Model);
        if (exclusive.Count == 0) return true;
        for (Transform? node = group.Owner.transform; node; node = node.parent)
        {
            var view = node.GetComponent<BaseView>();
            if (view && view.viewModel is not null && exclusive.Contains(view.viewModel.Pointer)) return true;
        }
        return false;
    }
    /// <summary>
    /// Reads one hint group: each shown text with its key icons named, then each known picture's
    /// label. A group that shows keys only gets the page's name for the action; an action button
    /// also gets its bound caption when no text of the group already says it. A sprite that cannot
    /// be resolved yet makes the whole group read as empty, so a half-drawn hint waits.
    /// </summary>
    private string Read(Group group, bool action)
    {
        var parts = new List<string>();
        var keysOnly = true;
        foreach (var text in group.Root.GetComponentsInChildren<TextMeshProUGUI>(false))
        {
            if (string.IsNullOrWhiteSpace(text.text) || !TextShown(text)) continue;
            var value = HintIcons.Text(text, out var complete);
            // One unresolved sprite voids the whole group, so the group is skipped this time and
            // read once its icons resolve.
            if (!complete) return string.Empty;
            if (value.Length == 0) continue;
            parts.Add(value);
            keysOnly &= NativeHintFunctions.OnlyKeys(value);
        }
        foreach (var image in group.Root.GetComponentsInChildren<Image>(false))
        {
            if (!image.isActiveAndEnabled || image.color.a <= 0f || !UiAccess.Shown(image.transform)) continue;
            var label = HintIcons.Image(image.sprite, out var functional);
            if (label.Length == 0) continue;
            parts.Add(label);
            keysOnly &= functional;
        }
        if (parts.Count == 0) return string.Empty;
        if (action)
            foreach (var (button, field) in ActionBindings(group.Owner))
            {
                // The caption is added only when the bound button's transform is this group's
                // root, so one page's captions never attach to another button's hint.
                var caption = UiAccess.Binding<Button>(group.Owner, button)?.transform.Pointer == group.Root.Pointer
                    ? UiAccess.Label(group.Owner, field) : string.Empty;
                if (caption.Length == 0 || parts.Contains(caption, StringComparer.Ordinal)) continue;
                parts.Add(caption);
                keysOnly = false;
            }
        if (keysOnly) parts.Add(NativeHintFunctions.Supplement(group.Owner, group.Root));
        // Ordinal Distinct drops a caption or supplement that repeats text already gathered before
        // the parts are joined with spaces.
        return StoryText.Join(parts.Distinct(StringComparer.Ordinal), " ");
    }
    private static bool PrivilegedPage(string script) => script is "HintSystem.HintSystemButton" or "MiniGames.UIMiniGameSkip";
    /// <summary>
    /// A text counts as visible only when every layer lets it through. Its InputHint, if any, must
    /// be showing. Its own alpha, its colour alpha and its inherited alpha must be above zero. It
    /// must not be culled, its scale must be non-zero on x and y, and it must allow at least one
    /// visible character.
    /// </summary>
    private static bool TextVisible(TMP_Text? text)
    {
        if (!text || !text.isActiveAndEnabled) return false;
        var input = text.GetComponentInParent<InputHint>();
        return (input is null || input.IsShowing)
            && text.alpha > 0f && text.color.a > 0f && !text.canvasRenderer.cull
            && text.canvasRenderer.GetInheritedAlpha() > 0f && text.transform.lossyScale.x != 0f
            && text.transform.lossyScale.y != 0f && text.maxVisibleCharacters > 0;
    }
    /// <summary>
    /// With a recorded mesh, the same component must still hold the same string it drew. Without
    /// one, TMP must have no pending property changes, a laid-out character and a non-empty mesh.
    /// </summary>
    private bool TextShown(TMP_Text text)
    {
        if (!TextVisible(text)) return false;
        if (_rendered.TryGetValue(text.GetInstanceID(), out var rendered))
            return rendered.Text.Pointer == text.Pointer && rendered.Raw == text.text;
        return !text.havePropertiesChanged && text.textInfo is { characterCount: > 0 }
            && text.mesh && text.mesh.vertexCount > 0;
    }
    /// <summary>
    /// Pairs a button field with the field holding its caption, per page script; pages not listed
    /// have none.
    /// </summary>
    private static IEnumerable<(string Button, string Field)> ActionBindings(BaseView view) => UiAccess.Script(view) switch
    {
        "SubmitCharacterPanel" => [("submitBtn", "submitBtnText")],
        "SubmitEvidencePanel" => [("submitBtn", "submitBtnText"), ("viewDetailBtn", "viewDetailBtnText")],
        "EvidencePanel" => [("viewDetailBtn", "viewDetailBtnText")],
        _ => []
    };
    /// <summary>
    /// Speaks the action for one button on a page, or returns empty when the handler failed, the
    /// window is unfocused, or the page or button is hidden. It builds a one-off group rooted at
    /// the button without adding it to _groups, and applies the same foreground test as Capture. A
    /// non-interactable button gets the localized Unavailable word appended after "，".
    /// </summary>
    internal string ButtonAction(BaseView view, string buttonField)
    {
        if (_failed || !Application.isFocused || !UiAccess.Active(view) || view.viewModel is null
            || !UiAccess.Shown(view.transform)) return string.Empty;
        var button = UiAccess.Binding<Button>(view, buttonField);
        if (!button || !button.isActiveAndEnabled || !UiAccess.Shown(button.transform)) return string.Empty;
        var group = new Group(button.transform, view, view.viewModel.Pointer);
        var (root, exclusive, privileged, interactive) = Context();
        if (!Foreground(group, exclusive, privileged, interactive)) return string.Empty;
        var text = Read(group, true);
        return text.Length > 0 && !button.IsInteractable() ? StoryText.Join(new[] { text, Loc.Get("Unavailable") }, "，") : text;
    }

    /// <summary>
    /// Only groups under the optionsBase object of these four pages count as choices; Capture drops
    /// them unless includeGlobal is true.
    /// </summary>
    private static bool ChoiceGroup(Group group)
    {
        var page = UiAccess.Script(group.Owner);
        if (page is not ("UIDialogLabel_View" or "UIOptionsPanel_View" or "ManualTimeline_HeiShen"
            or "ManualTimeline_TangTanRollText")) return false;
        var root = UiAccess.Binding<GameObject>(group.Owner, "optionsBase");
        return root && group.Root.IsChildOf(root.transform);
    }
    /// <summary>
    /// Views outside any SubmitPanel always pass. Inside one, the tab named by CurTab must be a
    /// registered character or evidence panel under that SubmitPanel. The SubmitPanel and the tab
    /// must both have input, and the tab's panelCanvasGroup must be fully opaque. Only the
    /// SubmitPanel itself or views inside the active tab pass, so a view in the other tab returns
    /// false.
    /// </summary>
    private bool SubmitReady(BaseView view)
    {
        BaseView? parent = null;
        for (var node = view.transform; node; node = node.parent)
        {
            var candidate = node.GetComponent<BaseView>();
            if (candidate && UiAccess.Script(candidate) == "SubmitPanel") { parent = candidate; break; }
        }
        if (!parent) return true;
        var current = UiAccess.Value(parent, "<CurTab>k__BackingField");
        var active = _views.Values.FirstOrDefault(candidate =>
            UiAccess.Script(candidate) is "SubmitCharacterPanel" or "SubmitEvidencePanel"
            && candidate.viewModel?.Pointer == current?.Pointer
            && candidate.transform.IsChildOf(parent.transform));
        if (!active || !UiAccess.HasInput(parent) || !UiAccess.HasInput(active)) return false;
        var panel = UiAccess.Binding<CanvasGroup>(active, "panelCanvasGroup");
        return panel && panel.alpha >= 1f && UiAccess.Shown(active.transform)
            && (view.Pointer == parent.Pointer || view.transform.IsChildOf(active.transform));
    }
    /// <summary>
    /// A shared-panel hint with ID UISubmit or ItemDetails is dropped when a submit or evidence
    /// page shows its own InputHint on the matching button. The action is then read from that
    /// page's button group instead.
    /// </summary>
    private static bool LocalActionOwns(Group group, BaseView[] pages)
    {
        if (UiAccess.Script(group.Owner) != "InputHintPanel") return false;
        var field = group.Root.GetComponentInParent<InputHint>()?.ID switch
        {
            "UISubmit" => "submitBtn",
            "ItemDetails" => "viewDetailBtn",
            _ => string.Empty
        };
        if (field.Length == 0) return false;
        return pages.Where(page => UiAccess.Script(page) is "SubmitCharacterPanel" or "SubmitEvidencePanel"
                or "EvidencePanel")
            .Any(page =>
            {
                var button = UiAccess.Binding<Button>(page, field);
                return button && button.isActiveAndEnabled && UiAccess.Shown(button.transform)
                    && button.GetComponentsInChildren<InputHint>(false).Any(hint => hint
                        && hint.isActiveAndEnabled && hint.IsShowing);
            });
    }
    /// <summary>
    /// Every submit-related page maps to "submit:" plus its active SubmitPanel's model pointer, so
    /// switching tabs keeps one page key. Without such a page the context key is used.
    /// </summary>
    private static string PageIdentity(BaseView[] pages, string fallback)
    {
        foreach (var page in pages.Where(view => UiAccess.Script(view) is "SubmitPanel" or "SubmitEvidencePanel"
            or "SubmitCharacterPanel"))
            for (var transform = page.transform; transform; transform = transform.parent)
            {
                var parent = transform.GetComponent<BaseView>();
                if (parent && UiAccess.Script(parent) == "SubmitPanel" && UiAccess.Active(parent) && parent.viewModel is not null)
                    return $"submit:{parent.viewModel.Pointer}";
            }
        return fallback;
    }

    /// <summary>
    /// Advances the mode with (mode + 1) % 3, so 2 wraps to 0, and announces the new mode's label
    /// with interruption.
    /// </summary>
    internal void ToggleAutomatic()
    {
        if (!ShortcutAllowed(KeyCode.F2)) return;
        _setAutomatic((_automatic() + 1) % 3);
        _speech.Speak("自动朗读按键提示：" + ModPreferences.HintModeLabel(_automatic()) + "。", true);
    }
    /// <summary>
    /// Blocks shortcuts while unfocused or paused, when the key is reserved, and while focus is in
    /// a text input field, so typing never triggers them.
    /// </summary>
    private static bool ShortcutAllowed(KeyCode key)
    {
        if (!Application.isFocused) return false;

        if (Plugin.Instance?.Pause?.IsPaused == true || UiAccess.KeyReserved(key)) return false;

        var selected = EventSystem.current?.currentSelectedGameObject;
        return !selected || (!selected.GetComponentInParent<TMP_InputField>() && !selected.GetComponentInParent<InputField>());
    }

    internal void Repeat()
    {
        if (!ShortcutAllowed(KeyCode.F1)) return;

        // Repeat forces a full capture with global and choice hints and speaks it with
        // interruption.
        _stopped = false;
        _repeat = _pending = true;
        CompletePendingRead();
    }

    /// <summary>
    /// The pending flag is cleared before any check, so a read skipped for focus, pause or inactive
    /// controller input waits for the next event.
    /// </summary>
    internal void CompletePendingRead()
    {
        if (!_pending || _failed) return;
        Guard(() =>
        {
            _pending = false;
            var repeat = _repeat;
            _repeat = false;
            if (_stopped || !Application.isFocused || Plugin.Instance?.Pause?.IsPaused == true
                || !VirtualControllerManager.Ins || !VirtualControllerManager.Ins.enabled
                || !VirtualControllerManager.Ins.InputActivated) return;
            // The repeat flag doubles as includeGlobal, so automatic reads leave out global
            // controls and choice groups.
            var snapshot = Capture(repeat);
            if (snapshot.Blocked)
            {
                // Leaving the visit and clearing the page key makes the first read after a block
                // count as a new page.
                _visits.Leave();
                _hintPage = string.Empty;
                return;
            }
            if (snapshot.Page != _hintPage || _hintMode != _automatic())
            {
                _hintPage = snapshot.Page;
                _hintMode = _automatic();
                _state.Reset();
                _modState.Reset();
            }
            var firstVisit = _visits.Enter(snapshot.Page, _automatic());
            // The story flag passed on is true only for story snapshots while the mode is not 1.
            // The three named pages pass true as the last argument.
            var output = _state.Commit(snapshot.Page, snapshot.PageNative ?? snapshot.Native, repeat,
                snapshot.Story && _automatic() != 1,
                snapshot.Page is "FavoritesPanel" or "UIDialogTestimony_View" or "LittleGamePeiYao");
            var mod = _modState.Commit(snapshot.Page, snapshot.Mod, repeat, false, true);
            // Page and control lines are spoken only on the first visit or on repeat. Control
            // lines are prefixed with the ControlPrefix label and placed on a new line.
            var prefixed = firstVisit || repeat ? StoryText.Join(new[] { output,
                mod.Length > 0 ? Loc.Get("ControlPrefix") + mod : string.Empty }, "\n") : string.Empty;
            var collection = CollectionOutput(snapshot.CollectionHints ?? [], repeat);
            var text = StoryText.Join(new[] { prefixed, collection }, "\n");
            if (text.Length > 0)
            {
                _speech.Speak(text, repeat);
                Trace($"NATIVE_HINT_READ repeat={repeat} context={snapshot.Context} page={snapshot.Page} groups={snapshot.Native.Length} length={text.Length} sources={string.Join(",", snapshot.Sources ?? [])}");
            }
        });
    }

    /// <summary>
    /// Only hints sharing the first hint's cue are read. A new cue or mode resets the collection
    /// visit and state. Text is returned only on the first entry or on repeat; the
    /// non-short-circuit | evaluates both sides, which are plain bools.
    /// </summary>
    private string CollectionOutput(CollectionHint[] hints, bool repeat)
    {
        if (hints.Length == 0) return string.Empty;
        var cue = hints[0].Cue;
        if (_collectionCue != cue || _collectionMode != _automatic())
        {
            _collectionCue = cue;
            _collectionMode = _automatic();
            _collectionVisits.Leave();
            _collectionState.Reset();
        }
        var first = _collectionVisits.Enter("UIGetCollectPopView", _automatic());
        var output = _collectionState.Commit(cue, hints.Where(h => h.Cue == cue).Select(h => h.Text),
            repeat, false, true);
        return first | repeat ? output : string.Empty;
    }

    internal Snapshot Capture(bool includeGlobal = true)
    {
        var context = Context();
        // A loading screen or scene change yields a blocked snapshot with page "loading", which
        // CompletePendingRead treats as leaving the page.
        if (Loading()) return new(context.Root, [], [], false, null, "loading", true);
        // Prunes groups and rendered records whose Unity objects were destroyed before any of them
        // is touched below.
        foreach (var key in _groups.Where(pair => !pair.Value.Root).Select(pair => pair.Key).ToArray())
            _groups.Remove(key);
        foreach (var key in _rendered.Where(pair => !pair.Value.Text).Select(pair => pair.Key).ToArray())
            _rendered.Remove(key);
        // Groups are ordered top to bottom by world y, then left to right by x, which sets the
        // order the hints are spoken in.
        var groups = _groups.Values.Where(group => UiAccess.Active(group.Owner) && group.Root.gameObject.activeInHierarchy
                && SharedHintCurrent(group) && NativeHintControls.Available(group.Owner) && SubmitReady(group.Owner)
                && Foreground(group, context.Exclusive, context.PrivilegedPopup, context.Interactive))
            .OrderByDescending(group => group.Root.position.y).ThenBy(group => group.Root.position.x).ToArray();
        var pages = _views.Values.Where(view => UiAccess.Active(view) && SubmitReady(view)
            && NativeHintControls.Available(view)
            && UiAccess.Shown(view.transform) && NativeHintControls.Known(UiAccess.Script(view))
            && UiAccess.Script(view) != "UIGetCollectPopView"
            && Foreground(new(view.transform, view, view.viewModel?.Pointer ?? IntPtr.Zero), context.Exclusive,
                context.PrivilegedPopup, context.Interactive)).ToArray();
        // A foreground SubmitPanel whose active tab is not ready blocks the whole read, while
        // still reporting the submit page key.
        if (_views.Values.Any(view => UiAccess.Script(view) == "SubmitPanel" && UiAccess.Active(view)
            && Foreground(new(view.transform, view, view.viewModel?.Pointer ?? IntPtr.Zero), context.Exclusive,
                context.PrivilegedPopup, context.Interactive) && !SubmitReady(view)))
            return new(PageIdentity(pages, context.Root), [], [], true, null, "", true);
        var displayed = groups.Where(group => (includeGlobal || !ChoiceGroup(group))
            && !LocalActionOwns(group, pages))
            .Select(group => (Group: group, Native: Read(group, false)))
            .Where(item => item.Native.Length > 0)
            .ToArray();
        displayed = ConsolidateBookActions(displayed, pages);
        var native = pages.SelectMany(page => NativeHintControls.ForPage(page, includeGlobal))
            .Concat(displayed.Where(item => UiAccess.Script(item.Group.Owner) == "UIGetCollectPopView")
                .Select(item => item.Group.Owner).DistinctBy(view => view.Pointer)
                .SelectMany(view => NativeHintControls.ForPage(view, includeGlobal)))
            .Distinct(StringComparer.Ordinal).ToList();
        // Stealth and exploration lines are exclusive: exploration is added only when stealth
        // controls are unavailable.
        if (ModRuntime.AssistanceEnabled && Plugin.Instance?.Stealth?.ControlsAvailable == true)
            native.Add(Loc.Get("ControlStealth"));
        else if (ModRuntime.AssistanceEnabled && Plugin.Instance?.Exploration?.ControlsAvailable == true)
            native.Add(StoryText.Join(new[] { Loc.Get("ControlExploration"),
                NativeHintFunctions.MapInteractionNavigation() }, "\n"));
        if (includeGlobal && Plugin.Instance?.Health?.ControlsAvailable == true && !UiAccess.KeyReserved(KeyCode.H))
            native.Add(Loc.Get("ControlHealth"));
        // The stop line is offered only when some control line already exists and F7 is free.
        if (includeGlobal && native.Count > 0 && !UiAccess.KeyReserved(KeyCode.F7))
            native.Add(Loc.Get("ControlStop"));
        if (includeGlobal) native = native.Concat(NativeHintControls.Global()).Distinct(StringComparer.Ordinal).ToList();
        // The page becomes LittleGamePeiYao when reagent mixing owns a registered LittleGamePeiYao
        // view's inline dialogue and every foreground page is a story page, LittleGamePeiYao or
        // the shared panel. Otherwise SemanticPage names it.
        var page = _views.Values.Any(view => UiAccess.Script(view) == "LittleGamePeiYao"
                && Plugin.Instance?.ReagentMixing?.OwnsInlineDialogue(view) == true)
                && pages.All(view => NativeHintControls.StoryPage(UiAccess.Script(view))
                    || UiAccess.Script(view) is "LittleGamePeiYao" or "InputHintPanel") ? "LittleGamePeiYao"
            : SemanticPage(pages);
        // Testimony navigation forces false. Otherwise the flag needs at least one story page,
        // nothing but story pages and the shared panel, and no exploration controls.
        var compactSubstory = pages.Any(view => UiAccess.Script(view) == "UIDialogTestimony_View"
            && Plugin.Instance?.Testimony?.HasNavigation(view) == true)
            ? false : pages.Any(view => NativeHintControls.StoryPage(UiAccess.Script(view)))
                && pages.All(view => NativeHintControls.StoryPage(UiAccess.Script(view))
                    || UiAccess.Script(view) == "InputHintPanel")
                && Plugin.Instance?.Exploration?.ControlsAvailable != true;
        var shown = displayed.Select(item => item.Native).ToArray();
        // True when some group text is visible but its current string has not been drawn yet;
        // navigation helpers receive this flag.
        var pendingHints = groups.Any(group => group.Root.GetComponentsInChildren<TextMeshProUGUI>(false)
            .Any(text => !string.IsNullOrWhiteSpace(text.text) && TextVisible(text) && !TextShown(text)));
        // Navigation phrases are split on "，", each piece ends with exactly one "。", and empty or
        // repeated pieces are dropped. For example "a，b。" becomes "a。" and "b。".
        var navigation = pages.Select(view => NativeHintFunctions.Navigation(view, shown, pendingHints))
            .Concat(includeGlobal ? pages.Select(view => NativeHintFunctions.FuseReset(view,
                displayed.Any(item => item.Group.Root.GetComponentInParent<InputHint>()?.ID == "UIReset"),
                pendingHints)) : [])
            .SelectMany(text => text.Split('，', StringSplitOptions.RemoveEmptyEntries))
            .Select(text => text.TrimEnd('。') + "。")
            .Where(text => text != "。").Distinct().ToArray();
        // The control list assembled above becomes the Mod field after ModRuntime.Rewrite. Sources
        // labels each group as page script, root name and hint ID, or "local" when it has no
        // InputHint.
        return new(PageIdentity(pages, context.Root), navigation.Concat(shown).ToArray(),
            native.Select(ModRuntime.Rewrite).ToArray(), compactSubstory,
            displayed.Select(item => $"{UiAccess.Script(item.Group.Owner)}/{item.Group.Root.gameObject.name}/"
                + $"{item.Group.Root.GetComponentInParent<InputHint>()?.ID ?? "local"}").ToArray(), page, false,
            navigation.Concat(displayed.Where(item => UiAccess.Script(item.Group.Owner) != "UIGetCollectPopView")
                .Select(item => item.Native)).ToArray(),
            displayed.Where(item => UiAccess.Script(item.Group.Owner) == "UIGetCollectPopView")
                .Select(item => new CollectionHint(Plugin.Instance?.Notices?.CollectionHintCue(item.Group.Owner)
                    ?? string.Empty, item.Native)).Where(item => item.Cue.Length > 0).ToArray());
    }
    /// <summary>
    /// Acts only while the books-sorting page is in the foreground. A shared-panel MoveCursor hint
    /// whose key signature equals HintIcons.KeyLabel(26) is replaced by the movement text. Select
    /// or UIConfirm hints are then dropped when a SelectedCancel hint of the same owner and model
    /// has the same key signature. For example, with both showing keys A and B, only SelectedCancel
    /// remains.
    /// </summary>
    private (Group Group, string Native)[] ConsolidateBookActions((Group Group, string Native)[] displayed,
        BaseView[] pages)
    {
        if (!pages.Any(view => UiAccess.Script(view) == "MiniGames.LittleGame_BooksSorting_Mananger"))
            return displayed;
        var movement = NativeHintFunctions.BookMovement();
        if (movement.Length > 0)
            displayed = displayed.Select(item =>
                UiAccess.Script(item.Group.Owner) == "InputHintPanel"
                && item.Group.Root.GetComponentInParent<InputHint>()?.ID == "MoveCursor"
                && KeySignature(item.Group) == HintIcons.KeyLabel(26)
                    ? (item.Group, movement)
                    : item).ToArray();
        var combined = displayed.Where(item => UiAccess.Script(item.Group.Owner) == "InputHintPanel"
                && item.Group.Root.GetComponentInParent<InputHint>()?.ID == "SelectedCancel")
            .Select(item => (item.Group, Native: KeySignature(item.Group)))
            .Where(item => item.Native.Length > 0)
            .ToArray();
        return displayed.Where(item => UiAccess.Script(item.Group.Owner) != "InputHintPanel"
            || item.Group.Root.GetComponentInParent<InputHint>()?.ID is not ("Select" or "UIConfirm")
            || !combined.Any(full => full.Group.Owner.Pointer == item.Group.Owner.Pointer
                && full.Group.Model == item.Group.Model && full.Native == KeySignature(item.Group)))
            .ToArray();
    }

    /// <summary>
    /// Collects the key names of each shown text, then removes repeats and sorts them ordinally
    /// before joining with "|"; keys B, A, B give "A|B". Any text whose keys cannot be resolved
    /// makes the result empty.
    /// </summary>
    private string KeySignature(Group group)
    {
        var keys = new List<string>();
        foreach (var text in group.Root.GetComponentsInChildren<TextMeshProUGUI>(false))
        {
            if (!TextShown(text)) continue;
            var part = HintIcons.Keys(text);
            if (part is null) return string.Empty;
            keys.AddRange(part);
        }
        return string.Join("|", keys.Distinct(StringComparer.Ordinal).OrderBy(key => key, StringComparer.Ordinal));
    }

    /// <summary>
    /// A missing IsChangeScene field throws here. Inside CompletePendingRead, Guard then disables
    /// the handler; HelpLines only logs it and returns no lines.
    /// </summary>
    private bool Loading()
    {
        if (_views.Values.Any(view => UiAccess.Active(view) && UiAccess.Shown(view.transform)
            && UiAccess.Script(view) is "SceneLoadingScreen_Normal" or "SceneLoadingScreen_FadeIn"
                or "LoadAssetHintPanel")) return true;
        var manager = UiAccess.StaticValue("HotFix_Project.SceneManager", "instance");
        return manager is not null && (UiAccess.Value(manager, "IsChangeScene")
            ?? throw new InvalidOperationException("Missing native scene transition state")).Unbox<bool>();
    }

    /// <summary>
    /// Maps foreground scripts to a stable page key. The two log panels become FavoritesPanel,
    /// which is dropped when a detail page is present, and the shared chrome names are removed. For
    /// example, ItemLogPanel with InputHintPanel gives "FavoritesPanel", and ItemLogDetailPage with
    /// ItemLogPanel gives "ItemLogDetailPage". With nothing left, DialogPlayModePanel gives
    /// "world", otherwise all scripts are joined, and no scripts at all give "shared".
    /// </summary>
    private static string SemanticPage(BaseView[] pages)
    {
        var scripts = pages.Select(UiAccess.Script).Distinct().OrderBy(x => x).ToArray();
        var archiveDetail = scripts.Where(script => script is "HistoricalFactLogDetailPage" or "ItemLogDetailPage")
            .ToArray();
        var resolved = scripts.Select(script => script is "HistoricalFactLogPanel" or "ItemLogPanel"
                ? "FavoritesPanel" : script)
            .Where(script => archiveDetail.Length == 0 || script != "FavoritesPanel")
            .Distinct()
            .Where(x => x is not ("DialogPlayModePanel" or "InputHintPanel" or "SubmitPanel" or "MainPageMenuPanelCtrl")).ToArray();
        if (resolved.Length > 0) return string.Join("|", resolved);
        return scripts.Contains("DialogPlayModePanel") ? "world" : scripts.Length > 0 ? string.Join("|", scripts) : "shared";
    }

    /// <summary>
    /// Builds the full help list from a capture that includes global lines. It lists the page
    /// lines, then a heading followed by the mod's lines if any, then the reagent tutorial and fuse
    /// guide when their pages are current. Errors are logged and return no lines without disabling
    /// the handler.
    /// </summary>
    internal string[] HelpLines()
    {
        if (!Application.isFocused || _failed) return [];
        try
        {
            var snapshot = Capture();
            var fuseGuide = _views.Values.Any(view => UiAccess.Script(view) == "LittleGameDianXiang_Mananger"
                && Plugin.Instance?.FuseConnection?.HasControls(view) == true)
                && snapshot.Page == "LittleGameDianXiang_Mananger"
                    ? Loc.Get("FuseGuide").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                    : [];
            var reagentTutorial = snapshot.Page == "LittleGamePeiYao"
                ? Loc.Get("ReagentTutorial").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                : [];
            return snapshot.Native
                .Concat(snapshot.Mod.Length == 0 ? [] : new[] { "模组新增按键" }.Concat(snapshot.Mod))
                .Concat(reagentTutorial)
                .Concat(fuseGuide)
                .ToArray();
        }
        catch (Exception exception) { _log("NATIVE_HELP_SNAPSHOT_FAILED " + exception); return []; }
    }

    /// <summary>
    /// A group inside a hidden InputHint is never current. Groups of other pages, and exit hints,
    /// always pass. Other shared-panel groups count only while they sit under one of the panel's
    /// _textList objects.
    /// </summary>
    private static bool SharedHintCurrent(Group group)
    {
        var hint = group.Root.GetComponentInParent<InputHint>();
        if (hint && !hint.IsShowing) return false;
        if (UiAccess.Script(group.Owner) != "InputHintPanel") return true;
        if (group.Root.GetComponentInParent<ExitInputHint>()) return true;
        var visibleHints = UiAccess.Members(UiAccess.Value(group.Owner, "_textList"))
            .Select(item => item.TryCast<GameObject>()).ToArray();
        return visibleHints.Any(item => item && group.Root.IsChildOf(item.transform));
    }

    internal void Stop()
    {
        _pending = _repeat = false;
        _stopped = true;
    }

    /// <summary>
    /// Losing focus stops reading. Gaining it lifts the stop and schedules a fresh read.
    /// </summary>
    internal void OnFocusChanged(bool focused)
    {
        Stop();
        if (focused)
        {
            _stopped = false;
            _pending = true;
        }
    }

    /// <summary>
    /// Clears all tracked pages, groups and reading state. _failed is left set, so a handler
    /// disabled by Guard stays disabled.
    /// </summary>
    internal void Reset()
    {
        Stop();
        _groups.Clear();
        _rendered.Clear();
        _views.Clear();
        _state.Reset();
        _modState.Reset();
        _visits.Reset();
        _collectionVisits.Reset();
        _collectionState.Reset();
        _collectionCue = string.Empty;
        _collectionMode = -1;
        _hintPage = string.Empty;
    }

    private void Trace(string message) { if (_trace++ < 32) _log(message); }
    /// <summary>
    /// Once _failed is set every guarded call returns at once. The first exception sets it, clears
    /// all state and logs the error.
    /// </summary>
    private void Guard(Action action)
    {
        if (_failed) return;
        try { action(); }
        catch (Exception exception) { _failed = true; Reset(); _log("NATIVE_HINT_DISABLED_AFTER_ERROR " + exception); }
    }
}
