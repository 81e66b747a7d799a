/*
 * Turns notice-style game views (the age panel, item, exhibit and collection pop-ups, history
 * items, tutorial texts and interlude texts) into screen-reader speech. Game and Unity hooks
 * report enabling, text, alpha, position, activity and mesh changes; each one registers or finds a
 * Page in shared pointer-keyed indexes and only marks it pending through Schedule.
 * CompletePendingRead later walks the pending pages by Order, checks Ready and speaks content not
 * yet spoken. OnShortcut repeats, stops or reads the age panel on demand. Most work runs inside
 * Guard, and the first exception it catches clears every index and stops all further handling.
 */
using System.Diagnostics;
using BasicFunction;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using MainGame;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BelbeMex.Localization;
using BelbeMex.Story;
using BelbeMex.Speech;
using BelbeMex.SystemUi;

namespace BelbeMex.Notifications;

internal sealed partial class NoticeHandler
{
    /// <summary>
    /// Extra input names handed to UiAccess.KeyReserved whenever the R key is checked, that is for
    /// any full-text request that is not a stop; repeat and stop pass null.
    /// </summary>
    private static readonly HashSet<string> AgeInputs = new(StringComparer.Ordinal)
        { "Cancel" };
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    /// <summary>
    /// Tracked pages keyed by their view's instance ID; OnEnabled throws once 32 entries exist.
    /// </summary>
    private readonly Dictionary<int, Page> _pages = new();
    /// <summary>
    /// Body and heading text components, by native pointer, mapped to their page so text and alpha
    /// hooks can find the owner.
    /// </summary>
    private readonly Dictionary<IntPtr, Page> _texts = new();
    /// <summary>
    /// Moving rectangles of collection pop-ups and history items, so position hooks can find their
    /// page.
    /// </summary>
    private readonly Dictionary<IntPtr, Page> _motions = new();
    /// <summary>
    /// Every CanvasGroup on a page's root chain, plus the page's own fade group, mapped to the
    /// pages it affects; one group can serve several pages.
    /// </summary>
    private readonly Dictionary<IntPtr, List<Page>> _groups = new();
    /// <summary>
    /// Last alpha seen for a tracked group or text component, in one map keyed by pointer; used to
    /// detect threshold crossings, and a missing entry reads as 0.
    /// </summary>
    private readonly Dictionary<IntPtr, float> _alphas = new();
    /// <summary>
    /// Canvas renderers of interlude and age-panel texts, with a flag for whether each draws the
    /// heading, so mesh submissions can record what was actually drawn.
    /// </summary>
    private readonly Dictionary<IntPtr, (Page Page, bool Title)> _renderers = new();
    private EventManager? _eventManager;
    /// <summary>
    /// Il2Cpp delegate registered for both temporary-UI events; it is kept so the same instance can
    /// be removed.
    /// </summary>
    private Il2CppSystem.Action<EventParam>? _temporaryChanged;
    /// <summary>
    /// _pending says at least one page is marked; _hasSpeech records whether a Speak call here
    /// returned true since the last stop, so stop and focus loss only silence speech this handler
    /// started.
    /// </summary>
    private bool _pending, _hasSpeech;
    /// <summary>
    /// Set by Guard on the first caught exception; no shown code clears it.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// Counter that hands out Page.Order, so pages created or changed later sort after earlier
    /// ones.
    /// </summary>
    private long _order;
    /// <summary>
    /// Counts logged trace lines against the cap in Trace.
    /// </summary>
    private int _traceCount;

    internal NoticeHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
        { _speech = speech; _log = log; _diagnostics = diagnostics; }

    /// <summary>
    /// Raised when a collection pop-up's text changes or its arrival state flips.
    /// </summary>
    internal Action? CollectionChanged { get; set; }
    /// <summary>
    /// False once failed. Modal pages are the age panel and the item and exhibit pop-ups; each
    /// counts only while its view is active and its root is active in the hierarchy.
    /// </summary>
    internal bool IsModalActive => !_failed && _pages.Values.Any(page =>
        page.Modal && UiAccess.Active(page.View) && page.Root && page.Root.activeInHierarchy);

    /// <summary>
    /// A missing binding throws, and under Guard that disables the whole handler instead of
    /// tracking a half-built page.
    /// </summary>
    private static T Required<T>(BaseView view, string binding) where T : Component =>
        UiAccess.Binding<T>(view, binding) ?? throw new InvalidOperationException($"Missing notice binding {UiAccess.Script(view)}.{binding}");
    private static GameObject RequiredRoot(BaseView view, string binding) =>
        UiAccess.Binding<GameObject>(view, binding) ?? throw new InvalidOperationException($"Missing notice root {UiAccess.Script(view)}.{binding}");
    /// <summary>
    /// Builds a page from the view's script name, picking the body, heading, visibility root, fade
    /// group and motion rectangles each view exposes; unknown scripts and out-of-scope texts give
    /// null and are ignored.
    /// </summary>
    private static Page? Create(BaseView view)
    {
        string script = UiAccess.Script(view);
        switch (script)
        {
            // The age panel has no fade group, so its readiness rests on its own GameObject and on
            // mesh snapshots.
            case "AgeLimitPanel":
                return new(view, script, Required<TMP_Text>(view, "contentText"),
                    Required<TMP_Text>(view, "titleText"), view.gameObject, null);
            case "UIGetItemPopView":
                return new(view, script, Required<TMP_Text>(view, "contentText"),
                    Required<TMP_Text>(view, "titleText"), RequiredRoot(view, "rootObj"),
                    Required<CanvasGroup>(view, "fadeTarget"));
            // The exhibit heading is the first TMP_Text under the title layout, inactive children
            // included.
            case "GetExhibitPop":
                var heading = Required<RectTransform>(view, "titleLayout")
                    .GetComponentInChildren<TMP_Text>(true);
                return new(view, script, Required<TMP_Text>(view, "exhibitDestialText"), heading,
                    RequiredRoot(view, "rootObj"), Required<CanvasGroup>(view, "canvasGroup"));
            // Collection pop-ups carry a moving body and an end marker; Arrived compares their
            // anchored positions.
            case "UIGetCollectPopView":
                return new(view, script, Required<TMP_Text>(view, "content"),
                    Required<TMP_Text>(view, "title"), view.gameObject,
                    Required<CanvasGroup>(view, "canvasGroup"), Required<RectTransform>(view, "body"),
                    Required<RectTransform>(view, "endPos"));
            // History items move their root with no destination; Arrived treats an x of minus its
            // width as arrival.
            case "HistoryPopItem":
                return new(view, script, Required<TMP_Text>(view, "collectNameText"),
                    Required<TMP_Text>(view, "collectFolderName"), view.gameObject,
                    null, Required<RectTransform>(view, "root"));
            case "TutorialStartText":
                // The fade group is whatever CanvasGroup sits on the root itself, possibly none.
                var tutorialRoot = RequiredRoot(view, "Root");
                return new(view, script, Required<Text>(view, "OriText"), null,
                    tutorialRoot, tutorialRoot.GetComponent<CanvasGroup>());
            // Only blur texts inside the current interlude are tracked; the view is its own
            // interlude owner, which makes the page an interlude page.
            case "UIBlurTextInterlude":
                if (!InCurrentInterlude(view)) return null;
                return new(view, script,
                    Required<TMP_Text>(view, "mainContentLine"), Required<TMP_Text>(view, "blurLine"),
                    view.gameObject, null, interludeOwner: view);
            case "LanguageContent":
                var language = view.TryCast<LanguageContent>();
                if (!language || string.IsNullOrEmpty(language.textTag)) return null;
                bool interlude = InCurrentInterlude(view);
                // Localized labels are kept only inside the current interlude or when their tag
                // starts with one of the two tutorial prefixes; outside an interlude they become
                // tutorial pages.
                if (!interlude && !language.textTag.StartsWith("TutorialUI_", StringComparison.Ordinal)
                    && !language.textTag.StartsWith("TutoriaGamePad", StringComparison.Ordinal)) return null;
                var label = view.GetComponent<TMP_Text>() ?? (Component?)view.GetComponent<Text>();
                // Interlude labels are owned by the interlude's model view, so disabling that view
                // removes all of them through OnDisabled.
                var owner = interlude
                    ? UiAccess.ModelView(UiAccess.StaticValue("HotFix_Project.UITemporaryManager", "interlude"), true)
                    : null;
                if (!label) throw new InvalidOperationException("Missing localized notice label component");
                return new(view, script, label, null, view.gameObject, null, interludeOwner: owner);
            default:
                return null;
        }
    }
    /// <summary>
    /// Registers a view or refreshes its existing page, then indexes its texts, motion, renderers
    /// and every CanvasGroup up its root chain, and schedules a read.
    /// </summary>
    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        EnsureInterludeEvents();
        int id = view.GetInstanceID();
        if (_pages.TryGetValue(id, out var existing))
        {
            // A known view keeps its page and its spoken count when it is the age panel, or when
            // it is not a collection pop-up and its view model pointer is unchanged; otherwise the
            // old page is dropped and rebuilt with fresh counters, so a re-enabled collection
            // pop-up is read again.
            if (existing.AgeLimit || existing.Script != "UIGetCollectPopView"
                && existing.Model == view.viewModel?.Pointer)
                { Schedule(existing); return; }
            Remove(existing);
        }
        if (Create(view) is not { } page) return;
        if (_pages.Count >= 32) throw new InvalidOperationException("Unexpected active notice count");
        page.Order = ++_order;
        _pages.Add(id, page);
        _texts[page.Body.Pointer] = page;
        if (page.Title) _texts[page.Title.Pointer] = page;
        // Snapshots any text already drawn, so AgeReady does not wait for a mesh submission that
        // happened before registration.
        if (page.AgeLimit)
            (page.BodyMeshText, page.TitleMeshText) = (SubmittedAgeText(page.Body), SubmittedAgeText(page.Title));
        if (page.Motion) _motions[page.Motion.Pointer] = page;
        // Only interlude and age pages depend on mesh submission, so only their renderers are
        // tracked.
        if (page.Interlude || page.AgeLimit)
        {
            TrackRenderer(page, page.Body, false);
            if (page.Title) TrackRenderer(page, page.Title, true);
        }
        // Walks from the root up to the scene root so a fade on any ancestor can trigger
        // OnAlphaChanged.
        for (var parent = page.Root.transform; parent; parent = parent.parent)
        {
            var group = parent.GetComponent<CanvasGroup>();
            if (group) TrackGroup(page, group);
        }
        // The page's own fade group may sit outside the root chain, such as a child fade target,
        // so it is added explicitly.
        if (page.Group) TrackGroup(page, page.Group);
        Schedule(page);
        Trace($"NOTICE_ENABLED script={page.Script} owner={id}");
    });
    /// <summary>
    /// Hooks the temporary-UI show and hide events once the game's app domain exists, and re-hooks
    /// when EventManager.Ins becomes a different instance.
    /// </summary>
    private void EnsureInterludeEvents()
    {
        if (MainEnter.Instance?.appdomain == null) return;
        var events = EventManager.Ins;
        if (events == null || events.Pointer == _eventManager?.Pointer) return;
        // Removes listeners from a previous manager before creating a new delegate.
        DetachInterludeEvents();
        _temporaryChanged = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>((Action<EventParam>)(_ =>
            Guard(RegisterCurrentInterlude))) ?? throw new InvalidOperationException("Missing temporary UI event delegate");
        _eventManager = events;
        events.AddListener("ShowTemporaryUI", _temporaryChanged);
        events.AddListener("HideTemporaryUI", _temporaryChanged);
    }
    private void DetachInterludeEvents()
    {
        if (_eventManager != null && _temporaryChanged != null)
        {
            _eventManager.RemoveListener("ShowTemporaryUI", _temporaryChanged);
            _eventManager.RemoveListener("HideTemporaryUI", _temporaryChanged);
        }
        _eventManager = null; _temporaryChanged = null;
    }
    /// <summary>
    /// Rebuilds interlude pages for the current owner: pages of any other owner, or all of them
    /// when there is none, are removed, then the owner and its localized children are offered to
    /// OnEnabled, which keeps only what Create accepts.
    /// </summary>
    private void RegisterCurrentInterlude()
    {
        var owner = UiAccess.ModelView(UiAccess.StaticValue("HotFix_Project.UITemporaryManager", "interlude"), true);
        foreach (var page in _pages.Values.Where(page => page.Interlude && page.InterludeOwner!.Pointer != owner?.Pointer)
            .ToArray())
                Remove(page);
        if (!owner) return;
        OnEnabled(owner);
        foreach (var language in owner.GetComponentsInChildren<LanguageContent>(true)) OnEnabled(language);
        Trace($"NOTICE_INTERLUDE_REGISTERED owner={owner.GetInstanceID()}");
    }
    private void TrackRenderer(Page page, Component text, bool title)
    {
        var renderer = text.GetComponent<CanvasRenderer>();
        if (!renderer) throw new InvalidOperationException("Missing central text renderer");
        _renderers[renderer.Pointer] = (page, title);
    }
    /// <summary>
    /// Records the text TextMeshPro has just meshed for a tracked renderer, or null for an empty
    /// mesh; an untracked renderer that carries a LanguageContent gets a late registration attempt
    /// first.
    /// </summary>
    internal void OnMeshSubmitted(CanvasRenderer renderer, Mesh mesh)
    {
        if (!renderer) return;
        Guard(() =>
        {
            if (!_renderers.TryGetValue(renderer.Pointer, out var tracked))
            {
                if (!renderer.GetComponent<LanguageContent>()) return;
                OnEnabled(renderer.GetComponent<LanguageContent>());
                if (!_renderers.TryGetValue(renderer.Pointer, out tracked)) return;
            }
            // For example, a body meshed as "Hello" after a previous null marks CentralPending and
            // schedules; resubmitting the same text schedules only while CentralPending is still
            // set.
            string? next = mesh && mesh.vertexCount > 0
                ? Text(tracked.Title ? tracked.Page.Title : tracked.Page.Body) : null;
            string? previous = tracked.Title ? tracked.Page.TitleMeshText : tracked.Page.BodyMeshText;
            if (tracked.Title) tracked.Page.TitleMeshText = next;
            else tracked.Page.BodyMeshText = next;
            if (next != previous)
            {
                tracked.Page.CentralPending = true;
                Trace($"NOTICE_MESH_SUBMITTED owner={tracked.Page.View.GetInstanceID()} heading={tracked.Title} characters={next?.Length ?? 0}");
            }
            if (tracked.Page.CentralPending) Schedule(tracked.Page);
        });
    }
    /// <summary>
    /// Adds the page once per group and stores the group's current alpha as the baseline for
    /// crossing detection.
    /// </summary>
    private void TrackGroup(Page page, CanvasGroup group)
    {
        if (!_groups.TryGetValue(group.Pointer, out var pages)) _groups[group.Pointer] = pages = new();
        if (!pages.Contains(page)) pages.Add(page);
        _alphas[group.Pointer] = group.alpha;
    }
    internal void OnStarted(BaseView view) => Guard(() =>
    {
        if (_pages.TryGetValue(view.GetInstanceID(), out var page)) Schedule(page);
    });
    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        // Interlude pages go with their owner, other pages with their own view.
        foreach (var page in _pages.Values.Where(p => p.Interlude
            ? p.InterludeOwner.Pointer == view.Pointer : p.View.Pointer == view.Pointer).ToArray())
            Remove(page);
    });
    /// <summary>
    /// Removes the page from every index; a shared group entry and its alpha go only when no page
    /// remains on it, and the text alpha entries keyed by the page's text pointers go too.
    /// </summary>
    private void Remove(Page page)
    {
        _pages.Remove(page.View.GetInstanceID());
        _texts.Remove(page.Body.Pointer);
        if (page.Title) _texts.Remove(page.Title.Pointer);
        foreach (var pointer in _renderers.Where(p => p.Value.Page == page)
            .Select(p => p.Key).ToArray()) _renderers.Remove(pointer);
        if (page.Motion) _motions.Remove(page.Motion.Pointer);
        foreach (var (pointer, pages) in _groups.ToArray())
        {
            pages.Remove(page);
            if (pages.Count == 0) { _groups.Remove(pointer); _alphas.Remove(pointer); }
        }
        _alphas.Remove(page.Body.Pointer);
        if (page.Title) _alphas.Remove(page.Title.Pointer);
    }
    /// <summary>
    /// Finds the page for a text, lazily registering ancestor views through OnEnabled when the text
    /// is not yet indexed.
    /// </summary>
    private Page? Owner(Component text)
    {
        if (_texts.TryGetValue(text.Pointer, out var page)) return page;
        for (var parent = text.transform; parent; parent = parent.parent)
        {
            var view = parent.GetComponent<BaseView>();
            if (!view) continue;
            OnEnabled(view);
            if (_texts.TryGetValue(text.Pointer, out page)) return page;
        }
        return null;
    }
    internal void OnTextChanged(Component text) => Guard(() =>
    {
        if (!text) return;
        var page = Owner(text);
        if (page == null) return;
        // Body edits on ordinary pages raise Prepared so the Spoken comparison in
        // CompletePendingRead lets the new text through, and raise Order so the page counts as the
        // newest notice.
        if (page.Body.Pointer == text.Pointer)
        {
            if (!page.Interlude) { page.Prepared++; page.Order = ++_order; }
        }
        // Clears the age mesh snapshot so the panel waits for the new text to be drawn before it
        // is read.
        if (page.AgeLimit)
        {
            if (page.Body.Pointer == text.Pointer) page.BodyMeshText = null;
            if (page.Title?.Pointer == text.Pointer) page.TitleMeshText = null;
        }
        if (page.Interlude) page.CentralPending = true;
        if (page.Script == "UIGetCollectPopView") CollectionChanged?.Invoke();
        Schedule(page);
    });
    /// <summary>
    /// Reschedules every page whose root or view lies under a GameObject that just became active;
    /// deactivation does nothing here.
    /// </summary>
    internal void OnActiveChanged(GameObject? target, bool active)
    {
        if (!active || !target || _pages.Count == 0) return;
        Guard(() =>
        {
            foreach (var page in _pages.Values)
                if (page.Root.transform.IsChildOf(target.transform)
                    || page.View.transform.IsChildOf(target.transform)) Schedule(page);
        });
    }
    /// <summary>
    /// Schedules when a tracked group's alpha rises from 0 or below to above 0, or reaches 1 from
    /// below: 0 to 0.3 and 0.9 to 1 both schedule, 0.3 to 0.6 does not.
    /// </summary>
    internal void OnAlphaChanged(CanvasGroup group, float value)
    {
        if (!group || !_groups.TryGetValue(group.Pointer, out var pages)) return;
        float old = _alphas.GetValueOrDefault(group.Pointer);
        _alphas[group.Pointer] = value;
        if (((old <= 0f) && (value > 0f)) || ((old < 1f) && (value >= 1f)))
            Guard(() => { foreach (var page in pages) Schedule(page); });
    }
    internal void OnTextAlphaChanged(Component text, float value)
    {
        if (!text || !_texts.TryGetValue(text.Pointer, out var page)) return;
        float old = _alphas.GetValueOrDefault(text.Pointer);
        _alphas[text.Pointer] = value;
        // Text alpha schedules only when it first rises above 0.
        if (old <= 0f && value > 0f) Guard(() => Schedule(page));
    }
    internal void OnPositionChanged(RectTransform rect)
    {
        if (!rect || !_motions.TryGetValue(rect.Pointer, out var page)) return;
        Guard(() =>
        {
            bool arrived = Arrived(page);
            // CollectionChanged fires each time a collection pop-up's arrived state flips, in
            // either direction.
            if (page.Script == "UIGetCollectPopView" && page.CollectionAtDestination != arrived)
            {
                page.CollectionAtDestination = arrived;
                CollectionChanged?.Invoke();
            }
            if (arrived) Schedule(page);
        });
    }
    /// <summary>
    /// Pages without motion count as arrived. With a destination the anchored positions must match
    /// exactly; without one x must equal minus the rect width, so a width of 300 needs an x of
    /// -300.
    /// </summary>
    private static bool Arrived(Page page) => page.Motion
        ? page.Destination ? page.Motion!.anchoredPosition == page.Destination!.anchoredPosition
        : page.Motion!.anchoredPosition.x == -page.Motion.rect.width : true;
    /// <summary>
    /// True when the view lies under any active GameObject among the values of the tutorial view
    /// dictionary.
    /// </summary>
    private static bool InCurrentTutorial(Page page) =>
        UiAccess.StaticValue("HotFix_Project.UIController", "Tutorial") is { } views
        && UiAccess.DictionaryValues(views).Any(value => value.TryCast<GameObject>() is { } root
            && root.activeInHierarchy && page.View.transform.IsChildOf(root.transform));
    private static bool InCurrentInterlude(BaseView view)
    {
        // With no interlude owner, every view counts as outside.
        var owner = UiAccess.ModelView(UiAccess.StaticValue("HotFix_Project.UITemporaryManager", "interlude"), true);
        return owner && view.transform.IsChildOf(owner.transform);
    }
    /// <summary>
    /// Returns the text only when TextMeshPro has no pending property changes, has laid out
    /// characters and holds a non-empty mesh; a non-TMP source gives null.
    /// </summary>
    private static string? SubmittedAgeText(Component? source)
    {
        var text = source?.TryCast<TMP_Text>();
        return text && !text.havePropertiesChanged && text.textInfo?.characterCount > 0
            && text.mesh && text.mesh.vertexCount > 0 ? text.text : null;
    }
    /// <summary>
    /// The age panel is read only once TextMeshPro has drawn the text it holds now: the body, and
    /// the title when it has one.
    /// </summary>
    private static bool AgeReady(Page page) => page.BodyMeshText is { Length: > 0 } body && body == Text(page.Body)
        && (page.TitleMeshText ?? string.Empty) == Text(page.Title!);
    /// <summary>
    /// Names the collection pop-up a native hint belongs to, so its hints are read anew for each
    /// collected item: the view and the order of its current text. Empty for anything else.
    /// </summary>
    internal string CollectionHintCue(BaseView owner) => !_failed && owner
        && _pages.TryGetValue(owner.GetInstanceID(), out var page) && page.Script == "UIGetCollectPopView"
            ? $"{owner.GetInstanceID()}:{page.Order}" : string.Empty;
    /// <summary>
    /// Decides whether a page may be read now, going from basic visibility through interlude
    /// readiness to per-script state read from the view's fields; a missing field throws.
    /// </summary>
    private bool Ready(Page page)
    {
        if (!Application.isFocused || !UiAccess.Active(page.View)
            || !page.Root || !UiAccess.Shown(page.Root.transform) || !Arrived(page))
            return Wait(page, "inactive_or_hidden");
        // A partly faded own group blocks without a trace; reaching alpha 1 reschedules through
        // OnAlphaChanged.
        if (page.Group && page.Group!.alpha < 1f) return false;
        if (page.AgeLimit && !AgeReady(page)) return false;
        if (page.Tutorial)
        {
            if (!InCurrentTutorial(page)) return false;
            // Tutorial start text is read as soon as its tutorial root is current, skipping the
            // text alpha and script checks below.
            if (page.Script == "TutorialStartText") return true;
        }
        if (page.Interlude)
        {
            if (!InCurrentInterlude(page.View)) return Wait(page, "interlude_not_current");
            // Text the story reader owns is left to it; clearing CentralPending keeps unchanged
            // mesh resubmissions from rescheduling it.
            if (Plugin.Instance?.Story?.OwnsText(page.Body) == true)
            {
                page.CentralPending = false;
                return Wait(page, "owned_by_story");
            }
            if (CentralLoading()) return Wait(page, "loading");
            if (!CentralSourceMatches(page)) return Wait(page, "source_or_mesh_unprepared");
            // A heading is checked only when it has text.
            if (!CentralVisible(page.Body) || page.Title && Text(page.Title!).Length > 0
                && !CentralVisible(page.Title!)) return Wait(page, "central_not_visible");
            page.WaitReason = string.Empty;
        }
        // Either kind of text component must be enabled, with colour alpha and inherited renderer
        // alpha above 0.
        if (page.Body.TryCast<TMP_Text>() is { } tmp
            && (!tmp.isActiveAndEnabled || tmp.color.a <= 0 || tmp.canvasRenderer.GetInheritedAlpha() <= 0)) return false;
        if (page.Body.TryCast<Text>() is { } text
            && (!text.isActiveAndEnabled || text.color.a <= 0 || text.canvasRenderer.GetInheritedAlpha() <= 0)) return false;
        // Item and exhibit pop-ups must be showing with data, a collection pop-up must not have
        // ended its show animation, and a history item must sit under its parent pop's root
        // object.
        return page.Script switch
        {
            "UIGetItemPopView" => Bool(page.View, "<IsShowing>k__BackingField")
                && UiAccess.Value(page.View, "<CurData>k__BackingField") != null,
            "GetExhibitPop" => Bool(page.View, "isShowingPop") && UiAccess.Value(page.View, "lastproof") != null,
            "UIGetCollectPopView" => !Bool(page.View, "_showAnimEnd"),
            "HistoryPopItem" => UiAccess.Parent(page.View, "GetHistoryItemPop") is { } owner
                && UiAccess.Binding<RectTransform>(owner, "RootObj") is { } root
                && page.View.transform.IsChildOf(root.transform),
            _ => true
        };
    }
    /// <summary>
    /// Logs an interlude page's wait reason only when it changes, so a page blocked every frame
    /// logs once; the result is always false.
    /// </summary>
    private bool Wait(Page page, string reason)
    {
        if (page.Interlude && page.WaitReason != reason)
        {
            page.WaitReason = reason;
            Trace($"NOTICE_CENTRAL_WAIT owner={page.View.GetInstanceID()} reason={reason} body_mesh={page.BodyMeshText != null} heading_mesh={page.TitleMeshText != null}");
        }
        return false;
    }
    /// <summary>
    /// Blur interludes compare both lines with the main and blur text of their setting object, the
    /// heading flagged true; other interlude pages compare the body with the view's content field,
    /// each comparison also given the text last meshed.
    /// </summary>
    private static bool CentralSourceMatches(Page page)
    {
        if (page.Script == "UIBlurTextInterlude")
        {
            var source = UiAccess.Value(page.View, "blurTextSetting");
            return source != null && CentralTextCue.MatchesRendered(Text(page.Body),
                UiAccess.Value(source, "mainText")?.ToString(), page.BodyMeshText, false)
                && CentralTextCue.MatchesRendered(Text(page.Title!), UiAccess.Value(source, "blurText")?.ToString(),
                    page.TitleMeshText, true);
        }
        return CentralTextCue.MatchesRendered(Text(page.Body),
            UiAccess.Value(page.View, "content")?.ToString(), page.BodyMeshText, false);
    }
    /// <summary>
    /// Counts as loading while the loading view is active, while no scene manager instance exists,
    /// or while it reports a scene change; a missing flag field throws.
    /// </summary>
    private static bool CentralLoading()
    {
        if (UiAccess.StaticValue("HotFix_Project.SceneLoadingScreenManager",
            "LoadingView")?.TryCast<GameObject>() is { activeInHierarchy: true }) return true;
        return UiAccess.StaticValue("HotFix_Project.SceneManager", "instance") is not { } manager
            || (UiAccess.Value(manager, "IsChangeScene")
                ?? throw new InvalidOperationException("Missing scene transition state")).Unbox<bool>();
    }
    /// <summary>
    /// Needs a renderer that is not culled, has inherited alpha above 0, and sits under ancestors
    /// that are all active with non-zero x and y scale.
    /// </summary>
    private static bool CentralVisible(Component text)
    {
        var renderer = text.GetComponent<CanvasRenderer>();
        if (!renderer || renderer.cull || renderer.GetInheritedAlpha() <= 0) return false;
        for (var parent = text.transform; parent; parent = parent.parent)
            if (!parent.gameObject.activeInHierarchy || parent.localScale.x == 0 || parent.localScale.y == 0)
                return false;
        return true;
    }
    private static bool Bool(BaseView view, string field)
        => (UiAccess.Value(view, field) ?? throw new InvalidOperationException($"Missing notice state {field}")).Unbox<bool>();
    /// <summary>
    /// Destroyed or missing components read as empty, so a page without a heading contributes an
    /// empty title.
    /// </summary>
    private static string Text(Component component) => !component ? string.Empty
        : component.TryCast<TMP_Text>() is { } tmp ? tmp.text
        : component.TryCast<Text>()?.text ?? string.Empty;
    /// <summary>
    /// Heading first, then body, joined by a newline and run through StoryText.Paragraphs.
    /// </summary>
    private static string Content(Page page) => StoryText.Paragraphs(StoryText.Join(new[] { Text(page.Title!), Text(page.Body) }, "\n"));
    /// <summary>
    /// Only marks the page; nothing is spoken until CompletePendingRead runs.
    /// </summary>
    private void Schedule(Page page) { page.Pending = true; _pending = true; }
    /// <summary>
    /// Speaks each pending ready page in Order. An ordinary page starts at Prepared 1 and Spoken 0,
    /// so its first ready pass is read and sets Spoken to 1; it is read again only after a body
    /// change lifts Prepared to 2.
    /// </summary>
    internal void CompletePendingRead()
    {
        if (!_pending || _failed) return;
        Guard(() =>
        {
            // The global flag is cleared before the menu check, so while a popup, save screen or
            // system menu is open the pages stay individually pending until something schedules
            // again, such as OnModalClosed.
            _pending = false;
            if (Plugin.Instance?.Popups?.IsActive == true || Plugin.Instance?.Saves?.IsActive == true
                || Plugin.Instance?.Menu?.IsSystemActive == true)
                return;
            foreach (var page in _pages.Values.Where(p => p.Pending).OrderBy(p => p.Order))
            {
                // A page that is not ready loses its mark and waits for the next event that
                // schedules it.
                page.Pending = false;
                if (!Ready(page)) continue;
                string text = Content(page);
                // The age panel is governed by its last read text rather than the counters, so
                // unchanged text is not repeated.
                if (text.Length == 0 || page.AgeLimit && text == page.LastAgeText) continue;
                // Interlude pages start at Prepared 0 and count a version only when their central
                // cue accepts the text.
                if (page.Interlude)
                {
                    page.CentralPending = false;
                    if (!page.Central!.Prepare(text)) continue;
                    page.Prepared++;
                    page.Central.Delivered();
                }
                else if (page.Spoken == page.Prepared && !page.AgeLimit) continue;
                page.Spoken = page.Prepared;
                if (page.AgeLimit) page.LastAgeText = text;
                // Automatic reads are queued rather than interrupting.
                _hasSpeech = _speech.Speak(text, interrupt: false) || _hasSpeech;
                Trace($"NOTICE_READ script={page.Script} owner={page.View.GetInstanceID()} cue={page.Prepared} automatic=True length={text.Length}");
            }
        });
    }
    /// <summary>
    /// Handles repeat, stop and full-text requests and returns whether the request was acted on.
    /// </summary>
    internal bool OnShortcut(bool repeat, bool stop, bool fullText = false)
    {
        bool handled = false;
        if (!(repeat || stop || fullText) || !Application.isFocused) return false;
        // A full-text request on its own needs a ready age panel before anything else is checked.
        if (fullText && !repeat && !stop && !_pages.Values.Any(p => p.AgeLimit && Ready(p))) return false;
        Guard(() =>
        {
            if (Plugin.Instance?.Popups?.IsActive == true || Plugin.Instance?.Saves?.IsActive == true
                || Plugin.Instance?.Menu?.IsSystemActive == true)
                return;
            // F7 is checked for stop, R for full text and F6 for repeat.
            if (UiAccess.KeyReserved(stop ? KeyCode.F7 : fullText ? KeyCode.R : KeyCode.F6,
                fullText && !stop ? AgeInputs : null)) return;
            var interlude = _pages.Values.Any(p => p.Interlude && UiAccess.Active(p.InterludeOwner));
            if (stop)
            {
                // Stop is ignored when nothing was spoken here, no interlude is active and no
                // tracked view is active; past that it reports handled only under a modal or
                // interlude, but still silences speech and marks every page as spoken so nothing
                // is read automatically afterwards.
                if (!_hasSpeech && !interlude && !_pages.Values.Any(p => UiAccess.Active(p.View))) return;
                handled = IsModalActive || interlude;
                foreach (var page in _pages.Values)
                {
                    page.Pending = page.CentralPending = false;
                    page.Spoken = page.Prepared;
                    if (page.AgeLimit) page.LastAgeText = Content(page);
                    page.Central?.Stop();
                }
                _pending = _hasSpeech = false;
                _speech.Stop();
                return;
            }
            // Modal pages come first, then non-tutorial before tutorial, then the latest Order; a
            // full-text request without repeat considers only the age panel.
            var target = _pages.Values.OrderByDescending(page => page.Modal).ThenByDescending(p => !p.Tutorial)
                .ThenByDescending(p => p.Order).FirstOrDefault(page => (!fullText || repeat || page.AgeLimit) && Ready(page));
            // With no ready page, an active interlude still answers with the missing-notice
            // message.
            if (target == null) { if (interlude) { _speech.Speak(Loc.Get("MissingNoticeText"), interrupt: true); handled = true; } return; }
            string text = Content(target);
            target.Central?.Repeat(text);
            target.CentralPending = false;
            // Manual reads interrupt and fall back to the missing-notice message for empty text;
            // marking the page spoken keeps the automatic pass from repeating it.
            _hasSpeech = _speech.Speak(text.Length > 0 ? text : Loc.Get("MissingNoticeText"), interrupt: true) || _hasSpeech;
            target.Spoken = target.Prepared;
            if (target.AgeLimit) target.LastAgeText = text;
            handled = true;
            Trace($"NOTICE_READ script={target.Script} owner={target.View.GetInstanceID()} cue={target.Prepared} automatic=False length={text.Length}");
        });
        return handled;
    }
    internal void OnModalClosed() { foreach (var page in _pages.Values) Schedule(page); }
    /// <summary>
    /// Regaining focus reschedules every page; losing it drops pending reads and stops speech only
    /// if this handler spoke.
    /// </summary>
    internal void OnFocusChanged(bool focused) => Guard(() =>
    {
        if (focused) OnModalClosed();
        else
        {
            _pending = false;
            foreach (var page in _pages.Values) page.Pending = false;
            if (_hasSpeech) _speech.Stop();
            _hasSpeech = false;
        }
    });
    /// <summary>
    /// Clears indexes and listeners but leaves _failed, _order and the trace count as they are.
    /// </summary>
    internal void Reset()
    {
        DetachInterludeEvents();
        _pending = false; _pages.Clear(); _texts.Clear(); _motions.Clear();
        _groups.Clear(); _alphas.Clear(); _renderers.Clear(); _hasSpeech = false;
    }
    private void Trace(string text)
    {
        // Logs only with diagnostics on, and only the first 120 messages.
        if (_diagnostics && _traceCount++ < 120) _log(text);
    }
    /// <summary>
    /// Runs the action unless already failed; the first exception disables the handler, clears its
    /// state, logs the exception and announces the failure.
    /// </summary>
    private void Guard(Action action)
    {
        if (_failed) return;
        try { action(); }
        catch (Exception exception)
        {
            _failed = true;
            Reset();
            _log($"NOTICE_DISABLED_AFTER_ERROR {exception}");
            _speech.Speak(Loc.Get("NoticeFailed"), interrupt: false);
        }
    }
    /// <summary>
    /// One tracked notice view with its text components, visibility objects and read counters.
    /// </summary>
    private sealed class Page
    {
        internal readonly BaseView View;
        internal readonly string Script;
        internal readonly Component Body, Title;
        internal readonly GameObject Root;
        internal readonly CanvasGroup? Group;
        internal readonly RectTransform? Motion, Destination;
        internal readonly bool Interlude;
        internal readonly BaseView? InterludeOwner;
        internal readonly CentralTextCue? Central;
        /// <summary>
        /// Text last seen drawn for body and heading, null when none, plus the age panel text last
        /// read.
        /// </summary>
        internal string? BodyMeshText, TitleMeshText, LastAgeText;
        /// <summary>
        /// View model pointer at creation, zero without one; OnEnabled compares it to tell a reused
        /// view showing new data.
        /// </summary>
        internal readonly IntPtr Model;
        internal string WaitReason = string.Empty;
        /// <summary>
        /// Prepared counts text versions ready to read and Spoken the version last read; Order
        /// sorts automatic reads and shortcut targets.
        /// </summary>
        internal long Prepared = 1, Spoken, Order;
        internal bool Tutorial => !Interlude && Script is "LanguageContent" or "TutorialStartText";
        internal bool AgeLimit => Script == "AgeLimitPanel";
        internal bool Modal => AgeLimit || Script is "UIGetItemPopView" or "GetExhibitPop";
        /// <summary>
        /// New pages start pending so the first CompletePendingRead considers them.
        /// </summary>
        internal bool Pending = true, CentralPending = true, CollectionAtDestination;

        internal Page(BaseView view, string script, Component body, Component? title,
            GameObject root, CanvasGroup? group, RectTransform? motion = null, RectTransform? destination = null,
            BaseView? interludeOwner = null)
        {
            Model = view.viewModel?.Pointer ?? IntPtr.Zero;
            View = view;
            Script = script;
            Body = body;
            // May be null; callers test it with Unity's truthiness before use.
            Title = title!;
            Root = root;
            Group = group;
            Motion = motion;
            Destination = destination;
            InterludeOwner = interludeOwner;
            Interlude = interludeOwner != null;
            // Interlude pages get their own central cue and start at Prepared 0, since their
            // version count rises only when the cue accepts text.
            if (Interlude)
            {
                Central = new();
                Prepared = 0;
            }
        }
    }
}
