/*
 * Turns the staff roll of a view whose script is "Staffs" into speech, one row at a time as rows
 * scroll fully into the viewport. OnEnabled binds the view's scroll rect and body and indexes its
 * TMP texts by pointer. The change callbacks only mark texts dirty or set a pending flag, and
 * CompletePendingRead does the work later. That read checks that the view is ready and the content
 * is axis-aligned, rebuilds the rows of dirty texts into a CreditsWindow, and speaks each visible
 * row not yet marked. OnShortcut re-reads or stops, and Guard switches the handler off for good
 * after the first exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Credits;

internal sealed partial class CreditsHandler
{
    private readonly TolkSpeech _speech; private readonly Action<string> _log; private readonly bool _debug;
    /// <summary>
    /// _texts keys each text by its pointer; _renderers maps a canvas renderer pointer back to its
    /// text's pointer, so a mesh submission can mark that text dirty.
    /// </summary>
    private readonly CreditsWindow _window = new(); private readonly Dictionary<nint, TMP_Text> _texts = []; private readonly Dictionary<nint, nint> _renderers = [];
    /// <summary>
    /// Maps each row key to the text that produced it, so a read can check that the text is still
    /// shown.
    /// </summary>
    private readonly HashSet<nint> _dirty = []; private readonly Dictionary<string, nint> _lineOwners = new(StringComparer.Ordinal);
    private BaseView? _view; private nint _owner, _contentPointer; private ScrollRect? _scroll; private GameObject? _body;
    /// <summary>
    /// _y is the content's anchored y and _scale the parent's unit height in viewport space; their
    /// product is the scroll offset taken out of stored rows and added back when testing
    /// visibility.
    /// </summary>
    private bool _pending, _failed, _stopped; private bool? _verified; private float _y, _scale = 1f; private int _traces;

    internal CreditsHandler(TolkSpeech speech, Action<string> log, bool debug) { _speech = speech; _log = log; _debug = debug; }
    /// <summary>
    /// A view reused for another view model reads as inactive, since the owner pointer no longer
    /// matches.
    /// </summary>
    internal bool IsActive => !_failed && _view.Active() && _view!.viewModel?.Pointer == _owner;

    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        if (view.Script() != "Staffs") return;
        // Same view and same view model: the binding and the spoken set are kept, so rows already
        // read are not read again.
        if (_view?.Pointer == view.Pointer && _owner == view.viewModel?.Pointer) return;
        Reset(); _view = view; _owner = view.viewModel?.Pointer ?? IntPtr.Zero;
        _scroll = view.Binding<ScrollRect>("scrollRect"); _body = view.Binding<GameObject>("body");
        // A missing binding, or one outside the view, throws, and Guard turns that into a
        // permanent shutdown.
        if (_scroll == null || _scroll.content == null || _scroll.viewport == null || _body == null ||
            !_scroll.content.IsChildOf(view.transform) || !_scroll.viewport.IsChildOf(view.transform))
            throw new InvalidOperationException("Missing original Staffs scroll/body binding");
        var texts = _scroll.content.GetComponentsInChildren<TMP_Text>(true);

        if (texts.Length > 128) throw new InvalidOperationException("Unexpected Staffs text count");
        foreach (var text in texts) { _texts[text.Pointer] = text; _renderers[text.canvasRenderer.Pointer] = text.Pointer; _dirty.Add(text.Pointer); }
        // Setting _pending queues the first read for the next CompletePendingRead.
        _contentPointer = _scroll.content.Pointer; _y = _scroll.content.anchoredPosition.y; _pending = true; Trace("CREDITS_BOUND texts=" + _texts.Count);
    });

    /// <summary>
    /// Only the bound view resets; other views being disabled are ignored.
    /// </summary>
    internal void OnDisabled(BaseView view) { if (_view?.Pointer == view.Pointer) Guard(Reset); }

    internal void OnTextChanged(TMP_Text text)
    { if (IsActive && text && _texts.ContainsKey(text.Pointer)) { _dirty.Add(text.Pointer); _pending = true; } }

    internal void OnMeshSubmitted(CanvasRenderer renderer, Mesh mesh)
    { if (IsActive && renderer && mesh && _renderers.TryGetValue(renderer.Pointer, out var owner)) { _dirty.Add(owner); _pending = true; } }

    internal void OnActiveChanged(GameObject target)
    { if (IsActive && target && (target.transform.IsChildOf(_view!.transform) || _view.transform.IsChildOf(target.transform))) _pending = true; }

    internal void OnAlphaChanged(CanvasGroup group)
    { if (IsActive && group && (group.transform.IsChildOf(_view!.transform) || _view.transform.IsChildOf(group.transform))) _pending = true; }

    /// <summary>
    /// The staff roll scrolls its content by anchored position; a move of that content queues a
    /// read of the rows now inside the viewport.
    /// </summary>
    internal void OnPositionChanged(RectTransform rect)
    { if (IsActive && rect && rect.Pointer == _contentPointer) _pending = true; }

    /// <summary>
    /// Reads wait for the focused window and the roll's body and viewport to be shown.
    /// </summary>
    private bool Ready() => IsActive && Application.isFocused && _body && _body!.transform.Shown() && _scroll && _scroll!.viewport && _scroll.viewport!.Shown();

    /// <summary>
    /// A text counts as shown only when it is active, its own alpha, its colour alpha and its
    /// inherited alpha are all above zero, and its transform is shown.
    /// </summary>
    private static bool Shown(TMP_Text? text) => text && text!.isActiveAndEnabled && text.alpha > 0 && text.color.a > 0 &&
        text.canvasRenderer.GetInheritedAlpha() > 0 && text.transform.Shown();

    /// <summary>
    /// Accepts only content and a parent that map to the viewport without rotation or flip: a unit
    /// step up moves only y, upward, and a step right only x, rightward. Example: a parent drawn
    /// two viewport units per unit gives parentUp.y - parentZero.y = 2, so _scale = 2 and an
    /// anchored y of 30 shifts rows by 60.
    /// </summary>
    private bool Geometry()
    {
        var content = _scroll!.content!; var viewport = _scroll.viewport!;
        var zero = viewport.InverseTransformPoint(content.TransformPoint(Vector3.zero));
        var up = viewport.InverseTransformPoint(content.TransformPoint(Vector3.up));
        var right = viewport.InverseTransformPoint(content.TransformPoint(Vector3.right));
        if (MathF.Abs(up.x - zero.x) > .001f || MathF.Abs(right.y - zero.y) > .001f || up.y <= zero.y || right.x <= zero.x) return false;
        var parent = content.parent; if (!parent) return false;

        var parentZero = viewport.InverseTransformPoint(parent.TransformPoint(Vector3.zero));
        var parentUp = viewport.InverseTransformPoint(parent.TransformPoint(Vector3.up));
        if (MathF.Abs(parentZero.x - parentUp.x) > .001f || parentUp.y <= parentZero.y) return false;
        _scale = parentUp.y - parentZero.y; _y = content.anchoredPosition.y; return true;
    }

    private void Prepare(nint owner)
    {
        // Returning here leaves the text's earlier rows in the window untouched.
        if (!_texts.TryGetValue(owner, out var text) || !text || !text.transform.IsChildOf(_scroll!.content!) || !Shown(text)) return;
        var info = text.textInfo; if (info?.characterInfo == null || info.lineInfo == null || info.characterCount <= 0) return;
        if (info.characterCount > 16_000 || info.lineCount > 1_024) throw new InvalidOperationException("Unexpected credit text mesh size");
        var lines = new List<CreditLine>(); var viewport = _scroll!.viewport!;
        for (var l = 0; l < info.lineCount; l++)
        {
            var li = info.lineInfo[l]; var first = li.firstCharacterIndex; var last = li.lastCharacterIndex;
            // Lines with an empty or out-of-range character span are skipped.
            if (first < 0 || last < first || last >= info.characterCount) continue;
            var builder = new StringBuilder(); var left = float.PositiveInfinity; var right = float.NegativeInfinity; var bottom = float.PositiveInfinity; var top = float.NegativeInfinity;
            for (var i = first; i <= last; i++)
            {
                // Line breaks are left out of the text, but other invisible characters such as
                // spaces are kept; only visible characters widen the bounds.
                var c = info.characterInfo[i]; if (c.character is not ('\n' or '\r')) builder.Append(c.character);
                if (!c.isVisible) continue;
                // Character corners are in the text's local space, so each goes through world
                // space into viewport space.
                var bottomLeft = viewport.InverseTransformPoint(text.transform.TransformPoint(c.bottomLeft));
                var topRight = viewport.InverseTransformPoint(text.transform.TransformPoint(c.topRight));
                left = MathF.Min(left, MathF.Min(bottomLeft.x, topRight.x)); right = MathF.Max(right, MathF.Max(bottomLeft.x, topRight.x));
                bottom = MathF.Min(bottom, MathF.Min(bottomLeft.y, topRight.y)); top = MathF.Max(top, MathF.Max(bottomLeft.y, topRight.y));
            }
            var value = StoryText.Clean(builder.ToString()); if (string.IsNullOrWhiteSpace(value)) continue;
            // The key holds the text pointer and character range, so equal wording on two rows
            // still counts as two rows.
            var key = owner + ":" + first + ":" + last + ":" + value;
            // Subtracting the scroll offset stores the row in content terms: a top at 100 with _y
            // 20 and _scale 1 is stored as 80, and after scrolling to _y 50 Visible tests 80 + 50
            // = 130.
            var row = new CreditLine(key, value, left, right, bottom - _y * _scale, top - _y * _scale);
            // A line with no visible characters keeps infinite bounds and fails Valid, so it is
            // dropped.
            if (row.Valid) { lines.Add(row); _lineOwners[key] = owner; }
        }
        _window.Replace(owner, [.. lines]); Trace("CREDITS_MESH rows=" + lines.Count);
    }

    /// <summary>
    /// Rebuilds the rows of the dirty texts. A text that is still hidden stays dirty, so its lines
    /// are read once it shows.
    /// </summary>
    private void PrepareDirty()
    {
        // ToArray copies the set because entries are removed while looping.
        foreach (var owner in _dirty.ToArray())
        { Prepare(owner); if (!_texts.TryGetValue(owner, out var text) || !text || Shown(text)) _dirty.Remove(owner); }
    }

    internal void CompletePendingRead()
    {
        // The flag is cleared first, so a read skipped as not ready waits for the next event or
        // focus change.
        if (!_pending || _failed) return; _pending = false;
        Guard(() =>
        {
            if (!Ready() || _stopped || !Geometry()) return;
            PrepareDirty();
            var view = _scroll!.viewport!.rect;
            // Rows of hidden texts stay in the window, so each is checked again before it is
            // marked and spoken.
            foreach (var row in _window.Visible(_y * _scale, view.xMin, view.yMin, view.xMax, view.yMax))
                if (_lineOwners.TryGetValue(row.Key, out var owner) && _texts.TryGetValue(owner, out var text) && Shown(text))
                { _window.Mark(row.Key); _speech.Speak(row.Text); Trace("CREDITS_READ owner=" + _view!.GetInstanceID() + " chars=" + row.Text.Length); }
        });
    }

    internal bool OnShortcut(bool repeat, bool stop)
    {
        // Returns false, leaving the key to others, when neither shortcut is asked for or the roll
        // is not active.
        if (!(repeat || stop) || !IsActive) return false;
        var handled = false;
        Guard(() =>
        {
            if (!Ready()) return;
            // A key that UiAccess reports as reserved leaves the shortcut unhandled.
            if (UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.R)) return;
            handled = true;
            // Stop blocks automatic reads until the next repeat clears it.
            if (stop) { _stopped = true; _pending = false; return; }
            _stopped = false;
            if (!Geometry()) return;
            PrepareDirty();
            var view = _scroll!.viewport!.rect;
            // With repeat set, already spoken rows are included, and all visible rows go out as
            // one utterance.
            var repeated = _window.Visible(_y * _scale, view.xMin, view.yMin, view.xMax, view.yMax, true)
                .Where(row => _lineOwners.TryGetValue(row.Key, out var owner) && _texts.TryGetValue(owner, out var text) && Shown(text)).ToArray();
            if (repeated.Length == 0) return;
            foreach (var row in repeated) _window.Mark(row.Key);
            _speech.Speak(StoryText.Join(repeated.Select(row => row.Text), "\n"), true);
        });
        return handled;
    }

    /// <summary>
    /// Gaining focus queues a read; losing it drops any queued one.
    /// </summary>
    internal void OnFocusChanged(bool focused) => _pending = focused && IsActive;

    /// <summary>
    /// _failed is left as it is, so a handler disabled by Guard stays disabled.
    /// </summary>
    internal void Reset()
    {
        _pending = _stopped = false; _view = null; _owner = _contentPointer = 0; _scroll = null; _body = null;
        _texts.Clear(); _renderers.Clear(); _dirty.Clear(); _lineOwners.Clear(); _window.Reset(); _verified = null; _y = 0; _scale = 1; _traces = 0;
    }

    /// <summary>
    /// Logs at most 128 messages per binding, since Reset zeroes the counter.
    /// </summary>
    private void Trace(string message)
    { if (_debug && _traces++ < 128) _log(message); }

    private void Guard(Action action)
    {
        if (_failed) return;
        try { action(); }
        catch (Exception exception) { _failed = true; Reset(); _log("CREDITS_DISABLED_AFTER_ERROR " + exception); }
    }
}
