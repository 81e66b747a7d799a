/*
 * Voices an investigation mini-game through speech, reading the hot area under a movable lens, its
 * checked state and any open detail panel, plus report panels when they slide into place. The UI
 * hooks (OnEnabled, OnTextChanged, OnPositionChanged and the rest) and the controller callbacks do
 * not speak. They only set _pending, and the host's later call to CompletePendingRead decides what
 * to read. OnShortcut turns repeat, stop, move and activate keys into speech or view-model calls
 * on the body page. All state lives in the tracked page and detail views and a few flags. Guard
 * wraps every risky step, and the first exception resets everything and leaves the handler
 * disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BasicFunction;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Investigation;

// Reads the survey body independently from its photos and notebook while preserving those systems.
internal sealed partial class AutopsyHandler
{
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal)
    {
        "Up", "Down", "Left", "Right", "Confirm", "Cancel", "FastForward", "OpenOrClosePage",
        "YanShi", "Skip_Key", "Skip_LB", "Skip_RB", "SkipPageConfirm", "HintSystem", "HintSystemLB", "HintSystemRB",
    };

    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    /// <summary>
    /// Directions pressed while the body was ready and not yet released; a lens move seen while any
    /// is held counts as a user move.
    /// </summary>
    private readonly HashSet<string> _heldDirections = new(StringComparer.Ordinal);
    /// <summary>
    /// The body page and the exhibit detail view being tracked; either may be null, and handlers
    /// check them before reading.
    /// </summary>
    private BaseView? _page;
    private BaseView? _detail;
    private VirtualControllerManager? _controller;
    /// <summary>
    /// Il2Cpp wrappers of the controller callbacks, kept so RemoveObserver can detach the same
    /// delegate instances it attached.
    /// </summary>
    private Il2CppSystem.Action<string>? _tap;
    private Il2CppSystem.Action<string>? _down;
    private Il2CppSystem.Action<string>? _up;
    /// <summary>
    /// Pointer of the hot area under the lens, or zero when the lens is over none.
    /// </summary>
    private IntPtr _hover;
    private IntPtr _highlight;
    private IntPtr _reportIdentity;
    private IntPtr _reportOwner;
    private IntPtr _reportCursor;
    /// <summary>
    /// Identity plus text of the last body read; an equal snapshot suppresses a new announcement
    /// unless a repeat was asked for.
    /// </summary>
    private string _snapshot = string.Empty;
    private readonly Dictionary<IntPtr, string> _reportSnapshots = [];
    /// <summary>
    /// _pending asks CompletePendingRead to read on its next call; _manual marks a user lens move,
    /// _repeat a requested re-read, and _stopped a user stop that swallows the next pending read.
    /// </summary>
    private bool _pending;
    private bool _manual;
    private bool _repeat;
    private bool _entered;
    private bool _stopped;
    /// <summary>
    /// _hasSpeech stays true once any speak call succeeds until Suspend clears it; _failed is set
    /// by Guard after an exception.
    /// </summary>
    private bool _hasSpeech;
    private bool _failed;
    private bool _completed;
    /// <summary>
    /// Counts trace calls made with diagnostics on; logging stops after 160 of them.
    /// </summary>
    private int _traceCount;

    internal AutopsyHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// Ready exactly when BodyBlockReason finds no blocker.
    /// </summary>
    private bool BodyReady => BodyBlockReason() is null;

    /// <summary>
    /// Checks run in order and the first failing one returns a short tag used in traces: page focus
    /// and visibility, initialization, game and input blockers, view-model focus, a showing
    /// dialogue, then the effects handler. A missing dialogue flag throws, which Guard turns into a
    /// shutdown.
    /// </summary>
    private string? BodyBlockReason()
    {
        if (!Application.isFocused || !UiAccess.Active(_page) || !UiAccess.Shown(_page!.transform))
        {
            return "body_inactive";
        }
        if (_page!.viewModel is null || UiAccess.Value(_page, "m_kcham") is null)
        {
            return "body_not_initialized";
        }
        if (InvestigationAccess.CurrentGameBlockReason(_page!) is { } currentGameBlock)
        {
            return currentGameBlock;
        }
        if (UiAccess.NonexclusiveInputBlockReason(_page!) is { } nonexclusiveBlock)
        {
            return nonexclusiveBlock;
        }
        if (!InvestigationAccess.Bool(_page.viewModel, "isHasFocus"))
        {
            return "body_without_focus";
        }
        if ((UiAccess.StaticValue("HotFix_Project.UIDialogBase", "<IsShowing>k__BackingField") ??
            throw new InvalidOperationException("Missing autopsy dialogue state")).Unbox<bool>())
        {
            return "dialogue_visible";
        }
        // A missing effects handler counts as still busy, the same as one whose CanOperate is
        // false.
        var effects = UiAccess.Value(_page, "m_ogbHandler");
        return effects is not null && InvestigationAccess.ResultBool(effects, "get_CanOperate")
            ? null : "begin_effect_in_progress";
    }

    // Each autopsy branch shifts its report structurally: a shige panel rooted at the report frame, or
    // an absolutely positioned report panel.
    private static RectTransform? ReportPanel(Il2CppSystem.Object report)
    {
        // The report's interpreted type name picks the field that holds its panel; any other type
        // throws.
        var name = report.TryCast<ILRuntime.Runtime.Intepreter.ILTypeInstance>()?.Type.FullName;
        var field = name == "HotFix_Project.LittleGameKanCha_ForShiGe" ? "m_shiGePanelRT"
            : name == "HotFix_Project.LittleGameKanCha_Report" ? "m_reportPanelRectTrans"
                : throw new InvalidOperationException("Unknown report layout");
        return UiAccess.Value(report, field)?.TryCast<RectTransform>();
    }

    private static bool ReportPresented(Il2CppSystem.Object report)
    {
        // Presented means the panel sits under the report root, is shown, and rests at
        // m_shiGeOriPos. Unity's Vector2 equality tolerates tiny float differences, so a panel
        // still sliding in fails the test.
        var root = UiAccess.Value(report, "rootPanel")?.TryCast<RectTransform>();
        var panel = ReportPanel(report);
        return root && panel && panel!.transform.IsChildOf(root!.transform) && UiAccess.Shown(panel.transform)
            && panel.anchoredPosition == InvestigationAccess.Struct<Vector2>(report, "m_shiGeOriPos");
    }

    // True while the body's own notebook is shown or still animating.
    private bool BodyReportOpen()
    {
        // With no page, or no m_shiGe on it, the notebook counts as closed.
        var shige = _page ? UiAccess.Value(_page!, "m_shiGe") : null;
        return shige is not null && (InvestigationAccess.Bool(shige, "isShowShige") || UiAccess.Value(shige, "shigeTween") is not null);
    }

    internal void OnEnabled(BaseView view)
    {
        // Only the body page script and the exhibit detail script are tracked; any other view
        // returns before Guard runs.
        var script = UiAccess.Script(view);
        if (script is not ("LittleGameKanCha_Manager" or "ExhibitDetailPanel"))
        {
            return;
        }
        Guard(() =>
        {
            if (script == "LittleGameKanCha_Manager")
            {
                // A new body page clears all body state, and _entered false makes the next read
                // prefix the page title and help.
                ClearBody();
                _page = view;
                _entered = false;
            }
            else
            {
                // Adopting a detail view first stops current speech and drops report tracking.
                Suspend();
                ClearReport();
                _detail = view;
            }
            Observe();
            _pending = true;
            Trace($"AUTOPSY_ENABLED script={script} owner={view.GetInstanceID()}");
        });
    }

    internal void OnStarted(BaseView view)
    {
        // Views are matched by native pointer, so a fresh wrapper of the same object still
        // matches.
        if (_page?.Pointer == view.Pointer || _detail?.Pointer == view.Pointer)
        {
            _pending = true;
        }
    }

    private void Observe()
    {
        // Subscribes once per controller instance; a different instance first has the old
        // delegates detached.
        var controller = VirtualControllerManager.Ins;
        if (!controller || _controller?.Pointer == controller!.Pointer) return;
        RemoveObserver();
        _controller = controller;
        _tap = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(OnNativeTap));
        _down = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(OnNativeDown));
        // Releasing a direction removes it from the held set whether or not it was added.
        _up = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>(new Action<string>(input => _heldDirections.Remove(input)));
        _controller.EventCommonOperateTap += _tap;
        _controller.EventCommonOperateDown += _down;
        _controller.EventCommonOperateUp += _up;
    }

    internal void OnDisabled(BaseView view)
    {
        Guard(() =>
        {
            if (_page?.Pointer == view.Pointer)
            {
                ClearBody();
            }
            if (_detail?.Pointer == view.Pointer)
            {
                Suspend();
                _detail = null;
                ClearReport();
            }
            // With neither view left the controller events are detached; otherwise the remaining
            // view is reread from scratch through OnModalClosed.
            if (!_page && !_detail)
            {
                RemoveObserver();
            }
            else
            {
                OnModalClosed();
            }
        });
    }

    private void OnNativeTap(string input)
    {
        // Only navigation, confirm, cancel and page keys trigger a read; fast forward, skip and
        // hint inputs are ignored.
        if (input is not ("Left" or "Down" or "Right" or "Up" or "Confirm" or "Cancel" or "OpenOrClosePage"))
        {
            return;
        }
        Guard(() =>
        {
            var report = Report(out _);
            // Taps are ignored unless a report is presented or the body is ready.
            if (report is null && !BodyReady)
            {
                return;
            }
            // A direction tap marks the read as manual, so CompletePendingRead speaks only the
            // area caption.
            _manual = input is "Left" or "Right" or "Up" or "Down";
            _stopped = false;
            _pending = true;
        });
    }

    private void OnNativeDown(string input)
    {
        if (input is "Left" or "Right" or "Up" or "Down")
        {
            Guard(() =>
            {
                // Directions are recorded only while the body accepts input, so presses during
                // dialogues or effects never mark a later lens move as manual.
                if (BodyReady)
                {
                    _heldDirections.Add(input);
                }
            });
        }
    }

    internal void OnTextChanged(TMP_Text? text)
    {
        if (text)
        {
            Guard(() =>
            {
                if (Owned(text!.transform))
                {
                    _pending = true;
                }
            });
        }
    }

    internal void OnActiveChanged(GameObject? obj)
    {
        if (obj)
        {
            Guard(() =>
            {
                if (Owned(obj!.transform))
                {
                    _pending = true;
                }
            });
        }
    }

    // A moving lens triggers a read; a report is announced once its panel lands at its original position.
    internal void OnPositionChanged(RectTransform? rect)
    {
        // Position events fire often, so untracked state or a null rect returns before Guard.
        if ((!_page && !_detail) || !rect)
        {
            return;
        }
        Guard(() =>
        {
            if (!Owned(rect!.transform))
            {
                return;
            }
            // The magnifier image moving means the lens moved; with a direction held the move is
            // treated as the user's, so only the caption is spoken.
            if (_page && UiAccess.Value(_page!, "m_magnifierImageRT") is { } lens &&
                lens.Pointer == rect.Pointer)
            {
                _pending = true;
                if (_heldDirections.Count > 0)
                {
                    _manual = true;
                    _stopped = false;
                }
                return;
            }
            // Checks the page's report and both detail reports; a match needs the moved rect to be
            // that report's panel and to rest at its original position, so animation frames in
            // between trigger nothing. An unknown report layout throws inside ReportPanel.
            foreach (var (owner, field) in new[] {
                (_page, "m_shiGe"), (_detail, "m_shiGe"), (_detail, "m_shiGeEn"),
            })
            {
                var report = owner ? UiAccess.Value(owner!, field!) : null;
                if (report is not null && ReportPanel(report) is { } panel && panel.Pointer == rect.Pointer
                    && rect.anchoredPosition == InvestigationAccess.Struct<Vector2>(report, "m_shiGeOriPos"))
                {
                    _pending = true;
                }
            }
        });
    }

    internal void OnFillChanged(Image? image, float value)
    {
        // Only a fill reaching 1 counts, so partial fills during an animation are ignored.
        if (value >= 1 && image && (_page || _detail))
        {
            Guard(() =>
            {
                if (Owned(image!.transform))
                {
                    _pending = true;
                }
            });
        }
    }

    internal void OnAlphaChanged(TMP_Text? text, float value)
    {
        // Only text becoming fully opaque counts.
        if (value >= 1 && text && (_page || _detail))
        {
            Guard(() =>
            {
                if (Owned(text!.transform))
                {
                    _pending = true;
                }
            });
        }
    }

    internal void OnGroupAlphaChanged(CanvasGroup? group, float value)
    {
        if (value >= 1 && group)
        {
            Guard(() =>
            {
                // Unlike Owned, this asks whether the group is an ancestor of a tracked view,
                // since fading in a parent group reveals the whole view.
                if (_page && _page!.transform.IsChildOf(group!.transform) ||
                    _detail && _detail!.transform.IsChildOf(group!.transform))
                {
                    _pending = true;
                }
            });
        }
    }

    internal void OnInteractableChanged(CanvasGroup? group, bool value)
    {
        if (value && group)
        {
            Guard(() =>
            {
                // Only the page's own root group becoming interactable counts; it signals that the
                // body accepts input.
                if (_page && group!.transform.Pointer == _page!.transform.Pointer)
                {
                    _pending = true;
                    Trace($"AUTOPSY_READY_EVENT owner={_page.GetInstanceID()}");
                }
            });
        }
    }

    internal void OnImageChanged(Image? image)
    {
        if (image && (_page || _detail))
        {
            Guard(() =>
            {
                if (Owned(image!.transform))
                {
                    _pending = true;
                }
            });
        }
    }

    /// <summary>
    /// Unity's IsChildOf is also true for the view's own transform, so the view root itself counts
    /// as owned.
    /// </summary>
    private bool Owned(Transform node) =>
        _page && node.IsChildOf(_page!.transform) || _detail && node.IsChildOf(_detail!.transform);

    private List<Il2CppSystem.Object> BodyAreas() =>
        UiAccess.Members(UiAccess.Value(UiAccess.Value(_page, "gameSettingModel") ?? throw new InvalidOperationException("Missing autopsy settings"), "hotAreas"));

    // Area names come from the page's language file under the "<index>_Mark" key.
    private string AreaName(int index)
    {
        var config = UiAccess.Value(_page!, "languageConfigFileName") is { } name
            ? name.ToString()
            : throw new InvalidOperationException("Missing autopsy language file");
        var localizedName = StoryText.Clean(MainEnter.Instance.appdomain.Invoke("HotFix_Project.UIUtil", "GetMultiLanguageStr", null,
            new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Object>([(Il2CppSystem.String)config, (Il2CppSystem.String)$"{index}_Mark"]))?.ToString());
        // An empty localized string falls back to a generic missing-name text.
        return localizedName.Length > 0 ? localizedName : Loc.Get("MissingInvestigationName");
    }

    private static Vector2 MagnifierCenter(Il2CppSystem.Object magnifier)
    {
        // Unboxes the lens's screen-space center; a null result throws.
        return (InvestigationAccess.Invoke(magnifier, "get_centerScreenPos") ??
            throw new InvalidOperationException("Missing autopsy lens center")).Unbox<Vector2>();
    }

    private string BodyText(out string identity, out string caption)
    {
        var display = UiAccess.Value(_page!, "m_kcham");
        var current = UiAccess.Value(display, "m_currentHotArea");
        // The index is the hot area's position in the settings list, which AreaName uses as its
        // key; it is -1 when no area is current or it is not in the list.
        var index = BodyAreas().FindIndex(area => area.Pointer == current?.Pointer);
        _hover = index < 0 ? IntPtr.Zero : current!.Pointer;
        identity = $"body:{_page!.GetInstanceID()}:{_hover}";
        caption = string.Empty;
        // With no area under the lens only a repeat speaks, and then only a prompt to choose.
        if (index < 0)
        {
            return _repeat ? Loc.Get("InvestigationChoose") : string.Empty;
        }
        // States outside 0 to 2 throw; state 2 is treated as checked and appends the checked text
        // to the caption, joined to the name with the separator.
        var state = InvestigationAccess.Int(current!, "CurrentState");
        if (state is < 0 or > 2)
        {
            throw new InvalidOperationException("Unknown autopsy area state");
        }
        var name = AreaName(index);
        caption = StoryText.Join([name, state == 2 ? Loc.Get("InvestigationChecked") : string.Empty], "，");
        var detail = UiAccess.Binding<BaseView>(_page!, "ShowInfo");
        // The detail panel is read only when it is active, bound to the page's m_showInfo, shows
        // the same hot area and sits under the page.
        if (state == 2 && UiAccess.Active(detail) && detail!.viewModel?.Pointer == UiAccess.Value(_page!, "m_showInfo")?.Pointer)
        {
            var area = UiAccess.Value(detail, "m_hotArea");
            if (area?.Pointer == current!.Pointer && detail.transform.IsChildOf(_page!.transform))
            {
                // The right side is tried before the left; the first shown side with both a title
                // and content wins, with a note added when its image is visible.
                foreach (var side in new[] { "right", "left" })
                {
                    if (UiAccess.Value(detail, side + "Detial")?.TryCast<GameObject>() is { } panel && panel.activeInHierarchy && UiAccess.Shown(panel.transform))
                    {
                        var title = Text(UiAccess.Value(detail, side + "DetialText")?.TryCast<TMP_Text>());
                        var content = Text(UiAccess.Value(detail, side + "DetialContentText")?.TryCast<TMP_Text>());
                        var image = UiAccess.Value(detail, side + "DetialImg")?.TryCast<Image>();
                        if (title.Length > 0 && content.Length > 0)
                        {
                            return StoryText.Paragraphs(StoryText.Join([title, content,
                                image && image!.isActiveAndEnabled && image.sprite && image.canvasRenderer.GetInheritedAlpha() > 0
                                    ? Loc.Get("ImagesNotRead") : string.Empty], "\n"));
                        }
                    }
                }
            }
        }
        // Without a readable detail panel the caption alone is the text.
        return caption;
    }

    private static string Text(TMP_Text? text)
    {
        // Missing, disabled, transparent-colored or fully faded text all read as empty.
        if (!text || !text!.isActiveAndEnabled || text.color.a <= 0 || text.canvasRenderer.GetInheritedAlpha() <= 0)
        {
            return string.Empty;
        }
        return UiAccess.Label(text);
    }

    // Only cells with readable text are part of the report; they are ordered by their sibling position.
    private List<Il2CppSystem.Object> ReportItems(Il2CppSystem.Object report, bool detail)
    {
        // The dictionary is chosen by layout as in ReportPanel; an unknown layout or a missing
        // dictionary throws.
        var dictionary = report.TryCast<ILRuntime.Runtime.Intepreter.ILTypeInstance>()?.Type.FullName switch
        {
            "HotFix_Project.LittleGameKanCha_ForShiGe" => UiAccess.Value(report, "m_shiGeBarDict"),
            "HotFix_Project.LittleGameKanCha_Report" => UiAccess.Value(report, "m_reportItemDict"),
            _ => throw new InvalidOperationException("Unknown report layout"),
        } ?? throw new InvalidOperationException("Missing report item dictionary");
        var root = UiAccess.Value(report, "rootPanel")?.TryCast<RectTransform>()
            ?? throw new InvalidOperationException("Missing report root");
        return UiAccess.DictionaryValues(dictionary)
            .Where(item =>
            {
                var button = UiAccess.Value(item, "m_button")?.TryCast<Button>();
                // Outside a detail view only items tied to a hot area are kept; every item also
                // needs an active button under the report root and non-empty text.
                return (detail || UiAccess.Value(item, "m_hotArea") is not null)
                    && button && button!.isActiveAndEnabled && button.transform!.IsChildOf(root!.transform) && ReportText(item).Length > 0;
            })
            .OrderBy(item => UiAccess.Value(item, "m_button")!
                .TryCast<Button>()!.transform.GetSiblingIndex()).ToList();
    }

    // A cell's text counts once its backing image is filled; report cells also carry a separate title line.
    private static string ReportText(Il2CppSystem.Object item)
    {
        if (UiAccess.Value(item, "m_text")?.TryCast<TMP_Text>() is not { } text)
        {
            return string.Empty;
        }
        // A parent image with fill under 1 means the cell is still revealing, so it reads as
        // empty.
        if (text!.transform.parent?.GetComponent<Image>() is { } image && image!.fillAmount < 1)
        {
            return string.Empty;
        }
        var value = Text(text);
        if (item.TryCast<ILRuntime.Runtime.Intepreter.ILTypeInstance>()?.Type.FullName ==
            "HotFix_Project.LittleGameKanCha_ReportItemCtrl")
        {
            // Report cells put their title line above the value.
            value = StoryText.Join([Text(UiAccess.Value(item, "m_Title")?.TryCast<TMP_Text>()), value], "\n");
        }
        return StoryText.Paragraphs(value);
    }

    internal void CompletePendingRead()
    {
        // Nothing runs until some event has set _pending, and never after a failure.
        if (!_pending || _failed)
        {
            return;
        }
        Guard(() =>
        {
            // Cleared first, so events raised while reading queue another read.
            _pending = false;
            // A user stop swallows this read and also clears the manual and repeat flags.
            if (_stopped)
            {
                _manual = _repeat = false;
                return;
            }
            var report = Report(out var detail);
            // A presented report takes priority over the body and is read together with the detail
            // view when one was chosen.
            if (report is not null)
            {
                ReadReport(report, detail);
            }
            else if (BodyReady && !BodyReportOpen())
            {
                ClearReport();
                var text = BodyText(out var identity, out var caption);
                // For example identity "body:<id>:<area pointer>" plus ":" plus the spoken text,
                // so moving to another area or a text change makes a new snapshot.
                var snapshot = identity + ":" + text;
                // The first read after entering the page prefixes the page title and help,
                // whatever the snapshot.
                if (!_entered)
                {
                    text = StoryText.Join([Loc.Get("AutopsyPage"), Loc.Get("AutopsyHelp"), text], "\n");
                    _entered = true;
                }
                else if (!_repeat && snapshot == _snapshot)
                {
                    _manual = false;
                    return;
                }
                else if (_manual && !_repeat)
                {
                    text = caption;
                }
                _snapshot = snapshot;
                Speak(text, $"AUTOPSY_READ owner={_page!.GetInstanceID()} manual={_manual} repeat={_repeat} " +
                    $"length={text.Length}");
            }
            else if (_repeat && BodyReady)
            {
                Speak(Loc.Get("InvestigationBusy"), "AUTOPSY_BODY_BUSY");
            }
            else if (UiAccess.Active(_page))
            {
                Trace($"AUTOPSY_WAIT owner={_page!.GetInstanceID()} reason={BodyBlockReason() ?? "report_animating"}");
            }
            // Manual and repeat marks apply to one read and are cleared after every attempt.
            _manual = _repeat = false;
        });
    }

    private void Speak(string text, string trace)
    {
        if (text.Length > 0)
        {
            // Speak runs before the OR, so every non-empty text is spoken, and _hasSpeech stays
            // true once any call returns true. The second argument is true for manual or repeat
            // reads.
            _hasSpeech = _speech.Speak(text, _manual || _repeat) || _hasSpeech;
            Trace(trace);
        }
    }

    internal bool OnShortcut(bool repeat, bool stop, bool activate, bool previous, bool next)
    {
        // The return value tells the caller whether the key was consumed here.
        var handled = false;
        Guard(() =>
        {
            // With no autopsy page or detail panel there is nothing to read, and no view to ask.
            if (!_page && !_detail) return;
            // While a report is presented the shortcuts are left unhandled here.
            if (Report(out _) is not null)
            {
                return;
            }
            if (repeat)
            {
                // Repeat is consumed only when the body is ready; otherwise the key passes on.
                if (BodyReady)
                {
                    _manual = _repeat = true;
                    _stopped = false;
                    _pending = true;
                    handled = true;
                }
                return;
            }
            if (stop)
            {
                // Stop is consumed only while speech is playing; _stopped then makes the next
                // pending read skip.
                if (_speech.IsSpeaking(_hasSpeech))
                {
                    _stopped = true;
                    _pending = _manual = _repeat = false;
                    _speech.Stop();
                    handled = true;
                }
                return;
            }
            // Moving the lens and checking need the body page; without it the keys go on.
            if (!_page) return;
            // && binds tighter than ||, so previous always moves up, while next moves down only
            // when the Left input is not held.
            if (previous || next && !BelbeMex.Localization.InputCatalog.IsDown(BelbeMex.Localization.InputCatalog.Left))
            {
                void move()
                {
                    if (!UiAccess.Shown(_page ? _page!.transform : null))
                    {
                        Trace($"AUTOPSY_HOVER skip reason=hidden owner={_page!.GetInstanceID()}");
                        return;
                    }
                    if (CameraHandler.CameraBlocked())
                    {
                        Trace($"AUTOPSY_HOVER skip reason=camera owner={_page!.GetInstanceID()}");
                        return;
                    }
                    _manual = _repeat = false;
                    // Calls the view model's KanChaOperate with "Up" or "Down". A true result is
                    // announced with the InvestigationMocking text, anything else with
                    // InvestigationEnd. The snapshot is cleared so the following read always
                    // speaks.
                    var operate = _page!.viewModel?.TryCast<ILRuntime.Runtime.Intepreter.ILTypeInstance>()?
                        .Method(@"HotFix.PageVM.LittleGameKanCha_ManagerVM::KanChaOperate", 1);
                    var result = operate?.Invoke([(Il2CppSystem.String)(previous ? "Up" : "Down")]);
                    _stopped = false;
                    _snapshot = string.Empty;
                    _speech.Speak(result?.Unbox<bool>() == true ? Loc.Get("InvestigationMocking") :
                        Loc.Get("InvestigationEnd"), true);
                    _pending = true;
                    Trace($"AUTOPSY_OPERATE direction={(previous ? "Up" : "Down")} result={result?.Unbox<bool>()}");
                }
                move();
                // The key counts as handled even when the move was skipped for a hidden page or
                // the camera.
                handled = true;
            }
            else if (activate)
            {
                // Returns the index of the first area whose state is not 2, or -1 when every area
                // is checked, including when there are none.
                int firstUndone()
                {
                    var areas = BodyAreas();
                    for (var i = 0; i < areas.Count; ++i)
                    {
                        if (InvestigationAccess.Int(areas[i], "CurrentState") != 2)
                        {
                            return i;
                        }
                    }
                    return -1;
                }
                var completed = firstUndone() < 0;
                // Finishing needs only an active page whose effects handler can operate; checking
                // an area needs full BodyReady.
                if (completed ? UiAccess.Active(_page) && UiAccess.Value(_page, "m_ogbHandler") is { } effects && InvestigationAccess.ResultBool(effects, "get_CanOperate") : BodyReady)
                {
                    if (!completed)
                    {
                        var display = UiAccess.Value(_page!, "m_kcham");
                        var current = UiAccess.Value(display, "m_currentHotArea");
                        var index = BodyAreas().FindIndex(area => area.Pointer == current?.Pointer);
                        _manual = _repeat = false;
                        // Runs the display's ShowDetial_Obj command. A refusal throws, and a
                        // missing command skips the call but still announces checking.
                        if (UiAccess.Command(display, "ShowDetial_Obj") is { } command)
                        {
                            var result = UiAccess.ExecuteCommand(command, false);
                            if (result != true)
                            {
                                throw new InvalidOperationException("Autopsy detail command refused");
                            }
                        }
                        _stopped = false;
                        _snapshot = string.Empty;
                        _speech.Speak(Loc.Get("InvestigationChecking"), true);
                        _pending = true;
                        Trace("AUTOPSY_RUN_AREA index=" + index);
                    }
                    else
                    {
                        _manual = _repeat = false;
                        ((ILRuntime.Runtime.Intepreter.ILTypeInstance)_page!.viewModel!).Method(@"HotFix.PageVM.LittleGameKanCha_ManagerVM::onConfirmClick", 0).Invoke();
                        _stopped = false;
                        _snapshot = string.Empty;
                        _speech.Speak(Loc.Get("InvestigationReport"), false);
                        _pending = true;
                        Trace("AUTOPSY_FINISH");
                    }
                    handled = true;
                }
                else if (BodyReady)
                {
                    _manual = _repeat = false;
                    _speech.Speak(Loc.Get("InvestigationBusy"), true);
                    handled = true;
                    Trace("AUTOPSY_ACTION_BUSY");
                }
            }
        });
        return handled;
    }

    private Il2CppSystem.Object? Report(out BaseView? detail)
    {
        detail = null;
        // When the detail view is active and either report is presented, the detail's m_shiGe, or
        // else m_shiGeEn, is returned and detail is set. Otherwise the page's own presented report
        // is returned with detail null.
        if (((_page && UiAccess.Value(_page!, "m_shiGe") is { } pageReport && ReportPresented(pageReport)) ||
             _detail && (UiAccess.Value(_detail!, "m_shiGe") ?? UiAccess.Value(_detail!, "m_shiGeEn")) is { } detailReport && ReportPresented(detailReport))
            && UiAccess.Active(_detail))
        {
            detail = _detail;
            return UiAccess.Value(_detail!, "m_shiGe") ?? UiAccess.Value(_detail!, "m_shiGeEn");
        }
        if (UiAccess.Active(_page) &&
            UiAccess.Value(_page!, "m_shiGe") is { } shigeReport && ReportPresented(shigeReport))
        {
            return shigeReport;
        }
        return null;
    }

    internal void OnModalClosed()
    {
        // Clearing the snapshot makes the next body read speak even if nothing changed.
        if (_page || _detail)
        {
            _snapshot = string.Empty;
            _pending = true;
        }
    }

    internal void OnFocusChanged(bool focused)
    {
        // Losing window focus silences speech and drops pending work; regaining it rereads the
        // current state.
        if (!focused)
        {
            Guard(Suspend);
        }
        else
        {
            OnModalClosed();
        }
    }

    private void Suspend()
    {
        // Speech is stopped only if this handler spoke since the last suspend, leaving other
        // speakers alone.
        _pending = _manual = _repeat = false;
        _heldDirections.Clear();
        if (_hasSpeech)
        {
            _speech.Stop();
        }
        _hasSpeech = false;
    }

    private void ClearReport()
    {
        // Report cursor, highlight and per-report snapshots all restart from nothing.
        _reportIdentity = _reportOwner = _highlight = _reportCursor = IntPtr.Zero;
        _reportSnapshots.Clear();
    }

    private void ClearBody()
    {
        Suspend();
        _page = null;
        _hover = IntPtr.Zero;
        _snapshot = string.Empty;
        // _entered false means returning to the page repeats the title and help.
        _entered = _stopped = _completed = false;
        ClearReport();
    }

    private void RemoveObserver()
    {
        // Each delegate is detached only while the controller still exists; the fields are cleared
        // either way.
        if (_controller && _tap is not null)
        {
            _controller!.EventCommonOperateTap -= _tap!;
        }
        if (_controller && _down is not null)
        {
            _controller!.EventCommonOperateDown -= _down!;
        }
        if (_controller && _up is not null)
        {
            _controller!.EventCommonOperateUp -= _up!;
        }
        _controller = null;
        _tap = _down = _up = null;
    }

    internal void Reset()
    {
        // Full teardown of both views, flags and controller subscriptions.
        ClearBody();
        _detail = null;
        RemoveObserver();
    }

    private void Trace(string text)
    {
        // The count advances only while diagnostics are on, so the 160-line cap covers logged
        // traces only.
        if (_diagnostics && _traceCount++ < 160)
        {
            _log(text);
        }
    }

    private void Guard(Action action)
    {
        // Once a failure has occurred every guarded action is skipped.
        if (_failed)
        {
            return;
        }
        try { action(); }
        catch (Exception exception)
        {
            // The handler disables itself: it resets all state and subscriptions, logs the
            // exception and speaks a failure message.
            _failed = true;
            Reset();
            _log($"AUTOPSY_DISABLED_AFTER_ERROR {exception}");
            _speech.Speak(Loc.Get("AutopsyFailed"), false);
        }
    }
}
