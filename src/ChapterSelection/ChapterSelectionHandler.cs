/*
 * Tracks a hot-fix chapter page whose script is ChapterPanel and speaks its selected chapter and
 * node through TolkSpeech. Harmony postfixes on the RectTransform.anchoredPosition and
 * Graphic.color setters call OnPositionChanged and OnGraphicChanged. Those calls, selection
 * changes, native controller taps and focus changes mostly just mark a read as pending through
 * Schedule, and CompletePendingRead performs that read later. The page counts as ready once its
 * body transform sits at the origin. Reset clears the per-page state and unhooks the tap delegate,
 * while any exception inside Guard turns the handler off for good.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BasicFunction;
using Il2CppSystem.Reflection;
using ILRuntime.Runtime.Intepreter;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;

namespace BelbeMex.ChapterSelection;

internal sealed class ChapterSelectionHandler
{
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    /// <summary>
    /// Reflected fields of the ILRuntime view model, filled by OnEnabled and emptied by Reset; the
    /// keys are exact, case-sensitive field names.
    /// </summary>
    private readonly Dictionary<string, FieldInfo> _fields = new(StringComparer.Ordinal);
    private BaseView? _page;
    /// <summary>
    /// A LoadAssetHintPanel or NormalPop opened over the chapter page; while it is visible,
    /// Foreground returns false.
    /// </summary>
    private BaseView? _childPage;
    private ILTypeInstance? _model;
    private RectTransform? _body;
    private Transform? _chapters;
    private Transform? _nodes;
    private VirtualControllerManager? _controller;
    /// <summary>
    /// Kept so Reset can unsubscribe the same Il2Cpp delegate instance that was added.
    /// </summary>
    private Il2CppSystem.Action<string>? _tap;
    /// <summary>
    /// Set when the body reaches the origin, and cleared when it moves away or on Reset.
    /// </summary>
    private bool _ready;
    private bool _pending;
    /// <summary>
    /// Marks the next pending read as the first after the page appeared or regained focus, so it
    /// also establishes a button selection.
    /// </summary>
    private bool _initial;
    private bool _automatic;
    /// <summary>
    /// The title and help text are spoken once per page, until Reset.
    /// </summary>
    private bool _announced;
    /// <summary>
    /// Tracks whether speech started here may still be playing, so Stop is only called for it.
    /// </summary>
    private bool _hasSpeech;
    private bool _failed;
    /// <summary>
    /// Pointer of the last seen selected chapter data; OnGraphicChanged compares against it.
    /// </summary>
    private IntPtr _observedChapter;
    private string _lastChapter = "";
    /// <summary>
    /// Last spoken chapter part and full snapshot, used to skip repeated reads and to drop the
    /// chapter name when only the node changed.
    /// </summary>
    private string _lastSnapshot = "";
    private int _traceCount;

    internal ChapterSelectionHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    internal void OnEnabled(BaseView page)
    {
        Guard(() =>
        {
            if (!IsChapter(page))
            {
                // A hint or popup over an active chapter page silences it and cancels any pending
                // read.
                if (Active() && page.HotFixScriptName is "LoadAssetHintPanel" or "NormalPop")
                {
                    _childPage = page;
                    _pending = false;
                    if (_hasSpeech) _speech.Stop();
                    _hasSpeech = false;
                }
                return;
            }

            // Clears state from a previous chapter page, including its tap subscription, before
            // binding the new one.
            Reset();
            _page = page;
            _model = page.viewModel?.TryCast<ILTypeInstance>()
                ?? throw new InvalidOperationException("ChapterPanel is not an ILRuntime instance");
            // The last four names are compiler backing fields of auto-properties. A missing one
            // throws, and Guard then disables the handler.
            foreach (var name in new[] { "activeChapterButtons", "activeNodeItems",
                                         "<selectedChapterButton>k__BackingField", "<selectedNodeItem>k__BackingField",
                                         "<selectedChapterData>k__BackingField", "<selectedPhaseData>k__BackingField" })
            {
                _fields[name] = _model.Type.ReflectionType.GetField(name,
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                    ?? throw new MissingFieldException("ChapterPanel", name);
            }

            _body = Binding<RectTransform>(page, "bodyTransform");
            _chapters = Binding<HorizontalLayoutGroup>(page, "chapterButtonLayout")?.transform;
            _nodes = Binding<RectTransform>(page, "nodeItemLayout");
            if (!_body) throw new InvalidOperationException("Missing chapter bodyTransform: expected RectTransform");
            if (!_chapters) throw new InvalidOperationException("Missing chapter chapterButtonLayout: expected HorizontalLayoutGroup");
            if (!_nodes) throw new InvalidOperationException("Missing chapter nodeItemLayout: expected RectTransform");
            _controller = VirtualControllerManager.Ins;
            if (!_controller) throw new InvalidOperationException("VirtualControllerManager is unavailable");
            // Wraps the managed method in an Il2Cpp delegate so the native controller event can
            // call it.
            _tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>((Action<string>)OnNativeTap);
            _controller.EventCommonOperateTap += _tap;
            Trace($"CHAPTER_ENABLED owner={page.GetInstanceID()}");
            // If the body is already at the origin, no position change will arrive, so readiness
            // is set here.
            if (_body.anchoredPosition == Vector2.zero) Ready();
        });
    }

    internal void OnDisabled(BaseView page)
    {
        Guard(() =>
        {
            // Disabling the chapter page drops all state. Closing the child page instead queues a
            // fresh automatic read that also restores focus.
            if (_page && page && page.GetInstanceID() == _page.GetInstanceID())
            {
                Reset();
            }
            else if (_childPage && page && page.GetInstanceID() == _childPage.GetInstanceID())
            {
                _childPage = null;
                _initial = true;
                Schedule(automatic: true);
            }
        });
    }

    internal void OnPositionChanged(RectTransform rect, Vector2 value)
    {
        Guard(() =>
        {
            // Only the cached body transform matters. Any nonzero position, such as during a
            // slide, cancels readiness and any pending read.
            if (!_body || !rect || rect.GetInstanceID() != _body.GetInstanceID()) return;
            if (value == Vector2.zero) Ready();
            else _ready = _pending = _initial = false;
        });
    }

    /// <summary>
    /// Also schedules an initial, automatic read, so the next CompletePendingRead calls
    /// EstablishFocus before reading.
    /// </summary>
    private void Ready()
    {
        if (!Active()) return;
        _ready = true;
        _initial = true;
        Schedule(automatic: true);
        Trace($"CHAPTER_READY owner={_page!.GetInstanceID()}");
    }

    internal void OnGraphicChanged(Graphic graphic)
    {
        Guard(() =>
        {
            // Color setters fire constantly, so only graphics under the chapter button layout on a
            // ready page are considered.
            if (!_ready || !Active() || !graphic || !_chapters || !graphic.transform.IsChildOf(_chapters)) return;
            var value = Value("<selectedChapterData>k__BackingField")?.Pointer ?? IntPtr.Zero;
            if (value == _observedChapter) return; // alpha/color refresh, not a changed chapter
            _observedChapter = value;
            Schedule(automatic: false);
        });
    }

    /// <summary>
    /// Reacts only to the current EventSystem, and only when the new selection lies inside the
    /// chapter page.
    /// </summary>
    internal void OnSelectionChanged(EventSystem system)
    {
        Guard(() =>
        {
            if (!_ready || !Active() || !system || !EventSystem.current
                || system.GetInstanceID() != EventSystem.current.GetInstanceID()) return;
            var selected = system.currentSelectedGameObject;
            if (selected && selected!.transform.IsChildOf(_page!.transform)) Schedule(automatic: false);
        });
    }

    private void OnNativeTap(string input)
    {
        // Only navigation inputs trigger a read; other input strings return without entering
        // Guard.
        if (input is "NextChapter" or "LastChapter" or "Up" or "Down" or "Left" or "Right")
            Guard(() => { if (_ready && Active()) Schedule(automatic: false); });
    }

    /// <summary>
    /// The last caller decides the mode. For example, if Ready schedules an automatic read and a
    /// tap follows before CompletePendingRead, the read becomes interrupting.
    /// </summary>
    private void Schedule(bool automatic)
    {
        _pending = true;
        _automatic = automatic;
    }

    internal void CompletePendingRead()
    {
        // The flags are cleared before the checks, so a read dropped because the page is covered
        // or the app is unfocused is not retried until something schedules again.
        if (!_pending) return;
        Guard(() =>
        {
            var initial = _initial;
            var automatic = _automatic;
            _pending = _initial = false;
            if (!_ready || !Foreground() || !Application.isFocused) return;
            if (initial) EstablishFocus();
            Read(false, automatic);
        });
    }

    /// <summary>
    /// Returns true whenever the page is ready and in front, even if nothing is spoken. Stop wins
    /// over everything else, while repeat and action may both run in one call.
    /// </summary>
    internal bool OnShortcut(bool repeat, bool stop, bool action)
    {
        var handled = false;
        Guard(() =>
        {
            if (!_ready || !Foreground()) return;
            handled = true;
            if (stop) { _speech.Stop(); _hasSpeech = false; return; }
            if (repeat) Read(repeat: true, automatic: false);
            if (!action) return;
            var target = CurrentAction();
            if (target) target!.onClick.Invoke();
        });
        return handled;
    }

    internal bool HasShortcutAction => _ready && Foreground() && CurrentAction();

    /// <summary>
    /// Losing focus stops this handler's speech. Regaining it on a ready, uncovered page queues an
    /// initial automatic read.
    /// </summary>
    internal void OnFocusChanged(bool focused)
    {
        Guard(() =>
        {
            _pending = _initial = false;
            if (!focused)
            {
                if (_hasSpeech) _speech.Stop();
                _hasSpeech = false;
                return;
            }
            if (_ready && Foreground())
            {
                _initial = true;
                Schedule(automatic: true);
            }
        });
    }

    /// <summary>
    /// Selects the current node's button only when nothing active is selected or the selection is
    /// on the title or main menu, so an existing selection inside the page is kept.
    /// </summary>
    private void EstablishFocus()
    {
        var node = CurrentNode();
        if (node is null) return;
        var view = ViewFor(node, _nodes);
        var button = view ? Binding<Button>(view!, "button") : null;
        var system = EventSystem.current;
        if (!button || !button!.isActiveAndEnabled || !button.IsInteractable() || !system) return;
        var selected = system!.currentSelectedGameObject;
        if (!selected || !selected!.activeInHierarchy || IsTitleSelection(selected))
            button!.Select();
    }

    private void Read(bool repeat, bool automatic)
    {
        var selectedChapter = Value("<selectedChapterButton>k__BackingField")?.TryCast<ILTypeInstance>();
        // Stays silent unless the selected chapter button is one of the active buttons.
        if (selectedChapter is null
            || !Members("activeChapterButtons").Any(item => item.Pointer == selectedChapter.Pointer)) return;
        var chapterView = ViewFor(selectedChapter, _chapters);
        var chapter = chapterView ? Label(Binding<TMP_Text>(chapterView!, "text")!) : "";
        if (string.IsNullOrWhiteSpace(chapter)) chapter = Loc.Get("MissingControlLabel");
        // The pointer is included so two chapters with the same visible text still count as
        // different.
        var chapterPart = selectedChapter.Pointer + ":" + chapter;
        var node = CurrentNode();
        var nodeView = node is null ? null : ViewFor(node, _nodes);
        var nodeText = nodeView ? Label(Binding<TMP_Text>(nodeView!, "text")!) : "";
        var button = nodeView ? Binding<Button>(nodeView!, "button") : null;
        // A disabled or hidden node button contributes no text.
        if (button && (!button!.enabled || !button.gameObject.activeInHierarchy)) nodeText = "";
        var action = CurrentAction();
        // The text of an available shop or load button takes priority over the node's own label.
        var nodeLabel = action ? ButtonText(action!) : nodeText;
        if (string.IsNullOrWhiteSpace(nodeLabel))
        {
            // As a fallback, uses the label of the first visible active node that has text.
            foreach (var item in Members("activeNodeItems"))
            {
                var view = ViewFor(item, _nodes);
                if (!view || !view!.gameObject.activeInHierarchy) continue;
                var text = Label(Binding<TMP_Text>(view, "text")!);
                if (!string.IsNullOrWhiteSpace(text)) { nodeLabel = text; break; }
            }
        }
        if (string.IsNullOrWhiteSpace(nodeLabel)) nodeLabel = Loc.Get("NoAvailableNodes");
        // If only the node changes, chapterPart still equals _lastChapter, so just the node label
        // is spoken. A repeat speaks "chapter，node" again, even when the snapshot is unchanged.
        var snapshot = chapterPart + ":" + (node is null ? "0" : node.Pointer.ToString()) + ":" + nodeLabel;
        if (!repeat && snapshot == _lastSnapshot) return;

        if (!_announced)
        {
            // The first read on a page speaks the title plus help. The selection message follows,
            // and automatic reads pass interrupt false.
            _hasSpeech = _speech.Speak(Label(Binding<TMP_Text>(_page!, "titleText")!) + "。" + Loc.Get("ChapterHelp"));
            _announced = true;
        }
        var message = repeat || chapterPart != _lastChapter ? chapter + "，" + nodeLabel : nodeLabel;
        _lastChapter = chapterPart;
        _lastSnapshot = snapshot;
        Trace($"CHAPTER_SELECTION owner={_page!.GetInstanceID()} chapter={selectedChapter.Pointer} node={node?.Pointer ?? IntPtr.Zero} action={(action ? action!.GetInstanceID() : 0)} repeat={repeat} label_length={message.Length}");
        _hasSpeech = _speech.Speak(message, interrupt: !automatic);
    }

    /// <summary>
    /// Returns null when no phase data is selected or when the selected node item is not among the
    /// active ones.
    /// </summary>
    private ILTypeInstance? CurrentNode()
    {
        if (Value("<selectedPhaseData>k__BackingField") is null) return null;
        var selected = Value("<selectedNodeItem>k__BackingField")?.TryCast<ILTypeInstance>();
        return selected is not null
            && Members("activeNodeItems").Any(item => item.Pointer == selected.Pointer)
            ? selected : null;
    }

    /// <summary>
    /// Gets the count through ICollection and the items through IList; any item that is not an
    /// ILTypeInstance throws.
    /// </summary>
    private List<ILTypeInstance> Members(string name)
    {
        var value = Value(name);
        var list = value?.TryCast<Il2CppSystem.Collections.IList>()
            ?? throw new InvalidOperationException("Chapter collection " + name + " is not IList: " + value?.GetIl2CppType().FullName);
        var collection = value!.TryCast<Il2CppSystem.Collections.ICollection>()
            ?? throw new InvalidOperationException("Chapter collection " + name + " is not ICollection");
        var result = new List<ILTypeInstance>();
        for (var i = 0; i < collection!.Count; i++)
        {
            result.Add(list![i]?.TryCast<ILTypeInstance>()
                ?? throw new InvalidOperationException("Chapter collection " + name + " item is not ILTypeInstance"));
        }
        return result;
    }

    /// <summary>
    /// Only valid after OnEnabled has filled _fields. After Reset, the dictionary indexer throws
    /// KeyNotFoundException.
    /// </summary>
    private Il2CppSystem.Object? Value(string name) => _fields[name].GetValue(_model!);

    /// <summary>
    /// Scans all views under the layout, inactive ones included, and returns the first whose view
    /// model pointer matches.
    /// </summary>
    private static BaseView? ViewFor(ILTypeInstance model, Transform? layout)
    {
        var views = layout!.GetComponentsInChildren<BaseView>(true);
        for (var i = 0; i < views.Length; i++)
        {
            if (!views[i]) continue;
            var pointer = views[i]!.viewModel?.Pointer;
            if (pointer == model.Pointer) return views[i];
        }
        return null;
    }

    /// <summary>
    /// goShopBtn is checked before loadAssetBtn; the first one that is active, enabled and
    /// interactable wins.
    /// </summary>
    private Button? CurrentAction()
    {
        foreach (var name in new[] { "goShopBtn", "loadAssetBtn" })
        {
            var button = Binding<Button>(_page!, name);
            if (button && button!.isActiveAndEnabled && button.IsInteractable()) return button;
        }
        return null;
    }

    /// <summary>
    /// Only active text children are read, and empty labels are dropped before de-duplication.
    /// </summary>
    private static string ButtonText(Button button)
        // Button content may be composed from separate Normal/Highlighted
        // TextMeshProUGUI views. Concatenating them creates "购买购买" when
        // both views expose the same text to the screen reader.
        => string.Join(" ", button.GetComponentsInChildren<TextMeshProUGUI>(false)
            .Select(text => Label(text!))
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Distinct(StringComparer.Ordinal));

    /// <summary>
    /// A missing or destroyed text gives an empty string; otherwise the text passes through
    /// StoryText.Clean.
    /// </summary>
    private static string Label(TMP_Text text) => !text ? "" : StoryText.Clean(text!.text);

    /// <summary>
    /// Returns the first Unity-object custom variable with this name, cast to T; a wrong type gives
    /// null from TryCast.
    /// </summary>
    private static T? Binding<T>(BaseView page, string name) where T : Il2CppObjectBase
    {
        foreach (var item in page.customVariables!)
        {
            if (item.isUnityObj && item.name == name) return item!.unityObject?.TryCast<T>();
        }
        return null;
    }

    /// <summary>
    /// The page is in front when it is active, no child page is visible, and the selection is
    /// missing, inactive, inside the page, or on the title menu.
    /// </summary>
    private bool Foreground()
    {
        if (!Active() || (_childPage && _childPage!.gameObject.activeInHierarchy)) return false;
        var selected = EventSystem.current?.currentSelectedGameObject;
        return !selected || !selected!.activeInHierarchy
            || selected.transform.IsChildOf(_page!.transform) || IsTitleSelection(selected!);
    }

    /// <summary>
    /// Walks from the selected object up through its parents, looking for a title or main-menu
    /// view.
    /// </summary>
    private static bool IsTitleSelection(GameObject selected)
    {
        for (var transform = selected.transform; transform; transform = transform.parent)
        {
            var view = transform.GetComponent<BaseView>();
            if (view && view.HotFixScriptName is "EnterMainPage_Temporary" or "MainPageMenuPanelCtrl")
                return true;
        }
        return false;
    }

    /// <summary>
    /// The first check handles a C# null and the second handles a destroyed Unity object.
    /// </summary>
    private bool Active() => _page is not null && _page && _page.gameObject.activeInHierarchy;

    private static bool IsChapter(BaseView page) =>
        page && page.HotFixScriptName is "ChapterPanel" or "HotFix_Project.ChapterPanel";

    /// <summary>
    /// _failed, _traceCount and _automatic are left as they are, so a disabled handler stays
    /// disabled.
    /// </summary>
    internal void Reset()
    {
        if (_controller && _tap is not null) _controller!.EventCommonOperateTap -= _tap;
        if (_hasSpeech) _speech.Stop();
        _controller = null; _tap = null; _page = _childPage = null; _body = null;
        _chapters = _nodes = null; _model = null; _fields.Clear();
        _ready = _pending = _initial = _announced = _hasSpeech = false;
        _observedChapter = IntPtr.Zero; _lastChapter = _lastSnapshot = "";
    }

    private void Trace(string message)
    {
        // At most 96 trace lines are logged per handler, and only with diagnostics on.
        if (_diagnostics && _traceCount++ < 96) _log(message);
    }

    private void Guard(Action action)
    {
        // After the first exception, every guarded call returns at once; the failure is logged and
        // announced a single time.
        if (_failed) return;
        try { action(); }
        catch (Exception e)
        {
            _failed = true;
            Reset();
            _log("CHAPTER_DISABLED_AFTER_ERROR " + e);
            _speech.Speak(Loc.Get("ChapterFailed"));
        }
    }
}

internal static class ChapterSelectionPatches
{
    /// <summary>
    /// A missing setter throws here, before either patch is applied.
    /// </summary>
    internal static void Install(HarmonyLib.Harmony harmony)
    {
        var position = HarmonyLib.AccessTools.PropertySetter(typeof(RectTransform), "anchoredPosition")
            ?? throw new MissingMethodException("RectTransform.anchoredPosition");
        var color = HarmonyLib.AccessTools.PropertySetter(typeof(Graphic), "color")
            ?? throw new MissingMethodException("Graphic.color");
        harmony.Patch(position, postfix: new HarmonyLib.HarmonyMethod(typeof(ChapterSelectionPatches), nameof(PositionChanged)));
        harmony.Patch(color, postfix: new HarmonyLib.HarmonyMethod(typeof(ChapterSelectionPatches), nameof(ColorChanged)));
    }

    /// <summary>
    /// Runs after every anchoredPosition assignment in the game. __0 is the new value, and the
    /// chapter handler ignores any transform other than its own body.
    /// </summary>
    private static void PositionChanged(RectTransform __instance, Vector2 __0)
    {
        Plugin.Instance?.Chapter?.OnPositionChanged(__instance, __0);
        Plugin.Instance?.Evidence?.OnPositionChanged(__instance, __0);
        Plugin.Instance?.Characters?.OnPositionChanged(__instance, __0);
        Plugin.Instance?.History?.OnPositionChanged(__instance, __0);
        Plugin.Instance?.Favorites?.OnPositionChanged(__instance, __0);
        Plugin.Instance?.Skins?.OnPositionChanged(__instance, __0);
        Plugin.Instance?.Investigation?.OnPositionChanged(__instance);
        Plugin.Instance?.Autopsy?.OnPositionChanged(__instance);
        Plugin.Instance?.Notices?.OnPositionChanged(__instance);
    }
    /// <summary>
    /// Only the chapter handler listens to color changes; it filters them by layout and by selected
    /// chapter data.
    /// </summary>
    private static void ColorChanged(Graphic __instance) =>
        Plugin.Instance?.Chapter?.OnGraphicChanged(__instance);
}
