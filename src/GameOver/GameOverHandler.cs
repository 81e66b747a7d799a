/*
 * Watches two end-of-game screens, an ending notice panel and a case-end page, and speaks their
 * text once they are ready. UI hooks only mark a Page dirty and set _pending. CompletePendingRead
 * later tests readiness in the order notice, retry, success, and reads the first that holds.
 * OnShortcut repeats or stops speech on request. _caseTexts links the canvas renderers of
 * case-name labels to their page and their last drawn text. The first exception inside Guard
 * disables the handler permanently, clears its state and announces the failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;
using Component = UnityEngine.Component;
using Object = UnityEngine.Object;
using StringComparer = System.StringComparer;

namespace BelbeMex.GameOver;

internal sealed partial class GameOverHandler
{
    /// <summary>
    /// Per-view state. Written holds case-name labels whose text changed since tracking began.
    /// SpokenParts keeps automatic success reads from repeating names. Snapshot suppresses
    /// automatic rereads of unchanged content. Stopped silences automatic reads.
    /// </summary>
    private sealed class Page
    {
        internal readonly BaseView View;
        internal readonly HashSet<IntPtr> Written = new();
        internal readonly HashSet<string> SpokenParts = new(StringComparer.Ordinal);
        internal bool Dirty = true;
        internal bool Stopped;
        internal bool BadEnding;
        internal bool GoodEnding;
        internal string TitleId = string.Empty;
        internal string BodyId = string.Empty;
        internal bool RetryTextWritten;
        internal string Snapshot = string.Empty;

        internal Page(BaseView view) => View = view;
    }

    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private readonly bool _diagnostics;
    /// <summary>
    /// The key is the label's canvasRenderer pointer. The string is the label text at its last mesh
    /// submission, or null if that mesh had no vertices or none has been seen.
    /// </summary>
    private readonly Dictionary<IntPtr, ValueTuple<Page, TMP_Text, string>> _caseTexts = new();
    private Page _notice;
    private Page _retry;
    private bool _pending;
    private bool _failed;
    private int _traceCount;

    internal GameOverHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
    {
        _speech = speech;
        _log = log;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// An unclassified case-end page does not count. It counts only after RetryReady or
    /// SuccessReady has marked it as a bad or good ending.
    /// </summary>
    internal bool IsActive => UiAccess.Active(_notice?.View) ||
        (_retry?.BadEnding == true || _retry?.GoodEnding == true) && UiAccess.Active(_retry.View);

    private static bool Active(Page page) => UiAccess.Active(page?.View);

    /// <summary>
    /// This only records work. The actual read happens in CompletePendingRead.
    /// </summary>
    private void Schedule(Page page)
    {
        page.Dirty = true;
        _pending = true;
    }

    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        switch (UiAccess.Script(view))
        {
            case "GetGameEndPanel":
                _notice = new Page(view);
                Schedule(_notice);
                break;
            case "UICaseEnd":
                // Re-enabling the same case-end view keeps its Page and spoken names. A different
                // view starts fresh, and the old tracked labels are dropped first because they
                // belong to the previous page.
                if (_retry?.View.Pointer == view.Pointer)
                    Schedule(_retry);
                else
                {
                    _caseTexts.Clear();
                    _retry = new Page(view);
                    TrackCaseTexts(_retry);
                    Schedule(_retry);
                }
                break;
        }
    });

    internal void OnStarted(BaseView view) => Guard(() =>
    {
        if (_notice?.View.Pointer == view.Pointer)
            Schedule(_notice);
        else if (_retry?.View.Pointer == view.Pointer)
        {
            // Bindings may only resolve after start, so tracking is retried here. Labels that are
            // already tracked are skipped by key.
            TrackCaseTexts(_retry);
            Schedule(_retry);
        }
    });

    internal void OnDisabled(BaseView view) => Guard(() =>
    {
        if (_notice?.View.Pointer == view.Pointer) _notice = null;
        if (_retry?.View.Pointer == view.Pointer) { _retry = null; _caseTexts.Clear(); }
        if (Active(_retry)) Schedule(_retry);
        // _pending is recomputed from the surviving pages, so a removed page's dirty flag cannot
        // leave it set.
        _pending = _notice?.Dirty == true || _retry?.Dirty == true;
    });

    internal void OnModalClosed() => Guard(() =>
    {
        if (Active(_notice)) Schedule(_notice);
        if (Active(_retry)) Schedule(_retry);
    });

    internal void OnTextChanged(TMP_Text text) => Guard(() =>
    {
        if (!text) return;
        if (Active(_notice))
        {
            BaseView view = _notice.View;
            TMP_Text title = UiAccess.Binding<TMP_Text>(view, "title");
            TMP_Text detail = UiAccess.Binding<TMP_Text>(view, "detail");
            // The current notice id is recorded per field. Content then speaks only when title and
            // detail were both written for that id. For example, if the title was written under id
            // 5 but the detail under id 4, nothing is read.
            if (text.Pointer == title?.Pointer || text.Pointer == detail?.Pointer)
            {
                string id = NoticeId(view);
                if (text.Pointer == title?.Pointer) _notice.TitleId = id;
                if (text.Pointer == detail?.Pointer) _notice.BodyId = id;
                Schedule(_notice);
            }
        }

        if (Active(_retry) && text.Pointer == UiAccess.Binding<TMP_Text>(_retry.View, "beReButtonText")?.Pointer)
        {
            _retry.RetryTextWritten = true;
            Schedule(_retry);
        }

        // A text change only marks the label as written. Its drawn text arrives through
        // OnMeshSubmitted.
        foreach (ValueTuple<Page, TMP_Text, string> entry in _caseTexts.Values)
            if (entry.Item2.Pointer == text.Pointer)
            {
                entry.Item1.Written.Add(text.Pointer);
                Schedule(entry.Item1);
            }
    });

    private void TrackCaseTexts(Page page)
    {
        foreach (string name in new[] { "caseNameGE", "gePopCaseName", "GE_label" })
        {
            TMP_Text text = UiAccess.Binding<TMP_Text>(page.View, name);
            // Labels are keyed by renderer so that mesh submissions can find them. Labels with no
            // renderer are never tracked.
            if (!text || !text.canvasRenderer || _caseTexts.ContainsKey(text.canvasRenderer.Pointer)) continue;
            _caseTexts[text.canvasRenderer.Pointer] = new ValueTuple<Page, TMP_Text, string>(page, text, null);
        }
    }

    internal void OnMeshSubmitted(CanvasRenderer renderer, Mesh mesh)
    {
        // Meshes from untracked renderers return before reaching Guard.
        if (!renderer || !_caseTexts.TryGetValue(renderer.Pointer, out ValueTuple<Page, TMP_Text, string> target)) return;
        Guard(() =>
        {
            // Text is stored only when the mesh has vertices. SuccessParts requires this stored
            // text to equal the current text, so a label counts only after its current text has
            // been drawn non-empty.
            _caseTexts[renderer.Pointer] = new ValueTuple<Page, TMP_Text, string>(
                target.Item1, target.Item2, mesh && mesh.vertexCount > 0 ? target.Item2.text : null);
            Schedule(target.Item1);
        });
    }

    internal void OnActiveChanged(GameObject target) => Guard(() =>
    {
        if (!target) return;
        // A page is scheduled when the toggled object lies inside it or contains it.
        foreach (Page page in new[] { _notice, _retry })
            if (Active(page) && (target.transform.IsChildOf(page.View.transform) || page.View.transform.IsChildOf(target.transform)))
                Schedule(page);
    });

    internal void OnAlphaChanged(CanvasGroup group, float alpha) => Guard(() =>
    {
        // Only settled alpha values trigger a check, and mid-fade values are ignored. For example,
        // alpha 0.5 returns here, while 0 or 1 schedules the retry page.
        if (!group || alpha > 0f && alpha < 1f) return;
        if (Active(_retry) && (group.transform.IsChildOf(_retry.View.transform) || _retry.View.transform.IsChildOf(group.transform)))
            Schedule(_retry);
    });

    private bool NoticeReady()
    {
        // The notice must hold input, and no popup or save screen may be open.
        if (!Active(_notice) || !UiAccess.HasInput(_notice.View) ||
            Plugin.Instance?.Popups?.IsActive == true || Plugin.Instance?.Saves?.IsActive == true) return false;
        BaseView view = _notice.View;
        GameObject panel = UiAccess.Binding<GameObject>(view, "getGameEndAchievementPanel");
        GameObject choices = UiAccess.Binding<GameObject>(view, "caseBePanel");
        // The achievement panel must be shown, the choice panel inactive, _isGetNewGameEnd true
        // and the hide button usable. A missing _isGetNewGameEnd value throws, which Guard turns
        // into a permanent disable.
        return panel && panel.activeInHierarchy && UiAccess.Shown(panel.transform) && choices && !choices.activeSelf &&
            (UiAccess.Value(view, "_isGetNewGameEnd") ??
                throw new InvalidOperationException("Missing current ending notice state")).Unbox<bool>() &&
            Available(UiAccess.Binding<Button>(view, "hideBtn"));
    }

    /// <summary>
    /// The bad ending's retry prompt: the case-end page takes input, nothing covers it, and its
    /// retry button is on screen. Seeing it marks the page as a bad ending.
    /// </summary>
    private bool RetryReady()
    {
        if (!Active(_retry) || !UiAccess.HasInput(_retry.View) ||
            Plugin.Instance?.Popups?.IsActive == true || Plugin.Instance?.Saves?.IsActive == true ||
            !Available(UiAccess.Binding<Button>(_retry.View, "beReButton"))) return false;
        _retry.BadEnding = true;
        return true;
    }

    /// <summary>
    /// The good ending's case names: the case-end page is not covered and one of its tracked names
    /// is written and drawn on screen. Seeing them marks the page as a good ending.
    /// </summary>
    private bool SuccessReady()
    {
        // Once RetryReady has marked this page as a bad ending, it never counts as a success.
        // Unlike the retry check, this one does not require input.
        if (!Active(_retry) || _retry.BadEnding ||
            Plugin.Instance?.Popups?.IsActive == true || Plugin.Instance?.Saves?.IsActive == true ||
            !SuccessParts(_retry).Any()) return false;
        _retry.GoodEnding = true;
        return true;
    }

    private static bool Available(Button button) => button && button.isActiveAndEnabled && button.IsInteractable() && UiAccess.Shown(button.transform);

    private IEnumerable<string> SuccessParts(Page page)
    {
        foreach (ValueTuple<Page, TMP_Text, string> entry in _caseTexts.Values.Where(item => item.Item1 == page))
        {
            TMP_Text text = entry.Item2;
            // A label is skipped unless it was written, its last drawn text matches its current
            // text, and it is enabled, opaque, unculled and shown.
            if (!page.Written.Contains(text.Pointer) || entry.Item3 != text.text || !text.isActiveAndEnabled || text.alpha <= 0f ||
                text.canvasRenderer.cull || text.canvasRenderer.GetInheritedAlpha() <= 0f || !UiAccess.Shown(text.transform)) continue;

            bool scaled = true;
            // Any ancestor with a zero x or y scale hides the label.
            for (Transform parent = text.transform; parent; parent = parent.parent)
                if (parent.localScale.x == 0f || parent.localScale.y == 0f)
                {
                    scaled = false;
                    break;
                }

            if (!scaled)
                continue;

            string label = UiAccess.Label(text);
            if (label?.Length > 0)
                yield return label;
        }
    }

    private void ReadSuccess(Page page, bool repeat)
    {
        // Automatic reads speak only names not yet spoken, but every current name is then recorded
        // as spoken.
        string[] parts = SuccessParts(page).Distinct(StringComparer.Ordinal).ToArray();
        string text = StoryText.Paragraphs(StoryText.Join(repeat ? parts
            : parts.Where(part => !page.SpokenParts.Contains(part)), "\n"));
        // On an automatic read, nothing new means silence. An explicit repeat instead announces
        // that the text is missing.
        if (text.Length == 0)
        {
            if (repeat) _speech.Speak(Loc.Get("MissingGameOverText"), true);
            return;
        }

        foreach (string part in parts)
            page.SpokenParts.Add(part);
        Trace($"GAME_OVER_READ stage=success owner={page.View.GetInstanceID()} explicit={repeat} chars={text.Length}");
        _speech.Speak(text, repeat);
    }

    private static string Label(BaseView view, string name)
    {
        TMP_Text text = UiAccess.Binding<TMP_Text>(view, name);
        // A hidden, disabled or fully transparent label yields an empty string.
        return !text || !text.isActiveAndEnabled || text.alpha <= 0f || text.canvasRenderer.GetInheritedAlpha() <= 0f ? string.Empty : UiAccess.Label(text);
    }

    private static string Content(Page page, bool notice)
    {
        if (!notice)
            return page.RetryTextWritten ? Label(page.View, "beReButtonText") : string.Empty;
        string id = NoticeId(page.View);
        if (id.Length == 0 || page.TitleId != id || page.BodyId != id) return string.Empty;
        string title = Label(page.View, "title");
        string body = Label(page.View, "detail");
        return title.Length > 0 && body.Length > 0
            ? StoryText.Paragraphs(StoryText.Join(new[] { title, body }, "\n"))
            : string.Empty;
    }

    private static string NoticeId(BaseView view)
    {
        Il2CppSystem.Object data = UiAccess.Value(view, "_data");
        if (data == null) return string.Empty;
        return UiAccess.Value(data, "Id")?.ToString() ?? string.Empty;
    }

    private void Read(Page page, bool notice, bool repeat)
    {
        string content = Content(page, notice);
        if (content.Length == 0)
        {
            if (repeat) _speech.Speak(Loc.Get("MissingGameOverText"), true);
            return;
        }

        // An automatic read is skipped when the content equals the last spoken content. A repeat
        // always speaks and refreshes the snapshot.
        if (!repeat && page.Snapshot == content) return;
        page.Snapshot = content;
        // Stage-specific help text follows the content on its own line.
        string spoken = StoryText.Join(new[] { content, Loc.Get(notice ? "GameOverNoticeHelp" : "GameOverRetryHelp") }, "\n");
        Trace($"GAME_OVER_READ stage={(notice ? "notice" : "retry")} owner={page.View.GetInstanceID()} explicit={repeat} chars={content.Length}");
        _speech.Speak(spoken, repeat);
    }

    internal void CompletePendingRead()
    {
        if (!_pending) return;
        Guard(() =>
        {
            _pending = false;
            // Pending work is dropped while the window is unfocused. OnFocusChanged reschedules it
            // when focus returns.
            if (!Application.isFocused) return;
            // The order matters. RetryReady marks BadEnding, which blocks SuccessReady for that
            // page. Dirty is cleared even when the page is Stopped, so that read is not retried.
            if (NoticeReady())
            {
                if (_notice.Dirty && !_notice.Stopped) Read(_notice, true, false);
                _notice.Dirty = false;
            }
            else if (RetryReady())
            {
                if (_retry.Dirty && !_retry.Stopped) Read(_retry, false, false);
                _retry.Dirty = false;
            }
            else if (SuccessReady())
            {
                if (_retry.Dirty && !_retry.Stopped) ReadSuccess(_retry, false);
                _retry.Dirty = false;
            }
        });
    }

    internal bool OnShortcut(bool repeat, bool stop)
    {
        bool handled = false;
        Guard(() =>
        {
            // The handler acts only when a repeat or a stop is requested.
            if ((!repeat && !stop) || !Application.isFocused) return;
            bool notice = NoticeReady();
            // These readiness checks also mark which kind of ending the page is.
            Page page = notice ? _notice : RetryReady() || SuccessReady() ? _retry : null;
            if (page == null) return;
            // Once a page is ready, the shortcut counts as handled even if its key is reserved and
            // nothing is done.
            handled = true;
            if (UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.F6, null)) return;
            // Clearing the flags keeps an automatic read from following the explicit one.
            _pending = page.Dirty = false;
            // Stop silences automatic reads until focus returns, and a repeat clears that state.
            page.Stopped = stop;
            if (stop) _speech.Stop();
            else if (!notice && page.GoodEnding) ReadSuccess(page, true);
            else Read(page, notice, true);
        });
        return handled;
    }

    internal void OnFocusChanged(bool focused) => Guard(() =>
    {
        _pending = false;
        if (!focused)
        {
            // Losing focus stops speech only while an ending screen counts as active.
            if (IsActive) _speech.Stop();
            return;
        }

        foreach (Page page in new[] { _notice, _retry })
            if (Active(page))
            {
                page.Stopped = false;
                // Clearing Snapshot lets the next automatic read speak unchanged content again.
                // SpokenParts is kept, so success names already spoken are not reread
                // automatically.
                page.Snapshot = string.Empty;
                Schedule(page);
            }
    });

    internal void Reset()
    {
        _notice = _retry = null;
        _caseTexts.Clear();
        _pending = false;
    }

    private void Trace(string text)
    {
        // Each handler writes at most 64 trace lines.
        if (_diagnostics && _traceCount++ < 64) _log(text);
    }

    private void Guard(Action action)
    {
        // After the first failure every guarded call does nothing. Nothing clears _failed, and
        // Reset below leaves it set.
        if (_failed) return;
        try
        {
            action();
        }
        catch (Exception exception)
        {
            _failed = true;
            Reset();
            _log($"GAME_OVER_DISABLED_AFTER_ERROR {exception}");
            _speech.Speak(Loc.Get("GameOverFailed"), false);
        }
    }
}
