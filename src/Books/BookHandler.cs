/*
 * Speaks the open book view to a screen reader. Bind attaches to an "ExhibitBook" view, takes its
 * UI bindings and subscribes to native tap input. The engine hooks mostly just set _pending, and
 * an outside caller runs CompletePendingRead to do one read per batch of changes. CompleteRead
 * waits until both pages and any shown dialogue are committed, then builds and speaks text for
 * them, skipping output that matches the last snapshot. Every entry point runs through Guard,
 * which disables the handler for good after any exception.
 */
using System.Security.Cryptography;
using BasicFunction;
using LittleGames.Commons.UguiTurnBookEffect;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Books;
internal sealed partial class BookHandler(TolkSpeech speech, Action<string> log, bool diagnostics)
{
    /// <summary>
    /// Input names handed to UiAccess.KeyReserved when the R and F7 shortcuts are checked.
    /// </summary>
    private static readonly HashSet<string> Inputs = new(StringComparer.Ordinal) { "Left", "Right", "Cancel" };
    private readonly TolkSpeech _speech = speech;
    private readonly Action<string> _log = log;
    private readonly bool _diagnostics = diagnostics;
    private BaseView? _view;
    private IntPtr _model;
    private UIBook? _book;
    private DialogTextEffect? _effect;
    private TMP_Text? _name, _body;
    private GameObject? _textRoot;
    private VirtualControllerManager? _controller;
    private Il2CppSystem.Action<string>? _tap;
    private int _traceCount;
    /// <summary>
    /// Play id captured when dialogue was prepared; dialogue is read only after OnPlaying reports
    /// the same id in _playing.
    /// </summary>
    private long _prepared;
    private bool _pending, _repeat, _stopped, _introduced, _hasSpeech, _failed;
    /// <summary>
    /// Null until the first bundle hash check; Reset does not clear it, so the hash is computed at
    /// most once per handler.
    /// </summary>
    private bool? _artworkVerified;
    private string _preparedText = string.Empty, _snapshot = string.Empty, _block = string.Empty;
    /// <summary>
    /// -1 means none recorded.
    /// </summary>
    private int _preparedIndex = -1, _manualIndex = -1, _stoppedIndex = -1;
    private long _playing = -1;
    /// <summary>
    /// Compares native pointers of the view and its model, so the same view with a new view model
    /// counts as unbound.
    /// </summary>
    internal bool Handles(BaseView view) => !_failed && UiAccess.Active(_view) && _view!.Pointer == view.Pointer && view.viewModel is { } model && model.Pointer == _model;
    private bool Bind(BaseView view)
    {
        // Only a live "ExhibitBook" view with a view model can bind; an already bound view returns
        // true without rebinding.
        if (!UiAccess.Active(view) || UiAccess.Script(view) != "ExhibitBook" || view.viewModel == null) { return false; }
        if (Handles(view)) { return true; }
        if (!UiAccess.HasInput(view)) { return false; }
        // Clears the previous binding, including its tap subscription, so only one tap handler is
        // ever attached.
        Reset();
        _view = view;
        _model = view.viewModel!.Pointer;
        _book = UiAccess.Binding<UIBook>(view, "uiBook") ?? throw new InvalidOperationException("Missing book binding");
        _effect = UiAccess.Binding<DialogTextEffect>(view, "dialogTextEffect") ?? throw new InvalidOperationException("Missing book effect");
        _body = UiAccess.Binding<TMP_Text>(view, "detailText") ?? throw new InvalidOperationException("Missing book text");
        _name = UiAccess.Binding<TMP_Text>(view, "leftName") ?? throw new InvalidOperationException("Missing book speaker");
        _textRoot = UiAccess.Binding<GameObject>(view, "textBase") ?? throw new InvalidOperationException("Missing book text root");
        _controller = VirtualControllerManager.Ins ?? throw new InvalidOperationException("Missing book input controller");
        // The converted delegate is kept in _tap so that Reset can remove this exact instance from
        // the event.
        _tap = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>((Action<string>)OnNativeTap);
        _controller.EventCommonOperateTap += _tap;
        _pending = true;
        Trace($"BOOK_ENABLED owner={view.GetInstanceID()}");
        return true;
    }
    internal void OnEnabled(BaseView view) => Guard(() =>
    {
        if (UiAccess.Script(view) == "ExhibitBook") { if (Bind(view)) { _pending = true; } return; }
        // Another page opening over the book silences speech but keeps the binding.
        if (UiAccess.Active(_view) && UiAccess.Script(view) is "NormalPop" or "ContinuePage" or "SettingPage" or "SaveOrLoadGamePage" or "MenuPanel") { Suspend(); }
    });
    internal void OnStarted(BaseView view) => Guard(() => { if (Bind(view)) { _pending = true; } });
    /// <summary>
    /// Disabling the bound view unbinds it; disabling anything else only schedules a recheck while
    /// bound.
    /// </summary>
    internal void OnDisabled(BaseView view) => Guard(() => { if (_view != null && _view.Pointer == view.Pointer) { Reset(); } else if (UiAccess.Active(_view)) { _pending = true; } });
    /// <summary>
    /// Stores the page index and text together with the play id, so that CompleteRead can tell
    /// whether this text belongs to the spread being shown.
    /// </summary>
    internal void OnPrepared(DialogTextEffect effect) => Guard(() => { if (UiAccess.Active(_view) && ReferenceEquals(_effect, effect) && effect is { playId: var play }) { _preparedIndex = Index(); _prepared = play; _preparedText = effect.detailText.ReadableText() ?? string.Empty; _pending = true; } });
    internal void OnPlaying(DialogTextEffect effect) => Guard(() => { if (UiAccess.Active(_view) && ReferenceEquals(_effect, effect) && effect is { playId: var play }) { _playing = play; _pending = true; } });
    internal void OnImageChanged(Image image) => Guard(() => { if (UiAccess.Active(_view) && image != null && image.transform.IsChildOf(_view!.transform)) { _pending = true; } });
    internal void OnTextChanged(TMP_Text text) => Guard(() => { if (HandlesText(text)) { _pending = true; } });
    private bool HandlesText(TMP_Text text) => UiAccess.Active(_view) && text != null && text.Pointer == _name?.Pointer;
    internal void OnActiveChanged(GameObject target) => Guard(() => { if (UiAccess.Active(_view) && target != null && target.transform.IsChildOf(_view!.transform)) { _pending = true; } });
    internal void OnAlphaChanged(CanvasGroup group) => Guard(() => { if (UiAccess.Active(_view) && group != null && (group.transform.IsChildOf(_view!.transform) || _view!.transform.IsChildOf(group.transform))) { _pending = true; } });
    internal void OnFocusChanged(bool focused) => Guard(() => { if (!focused) { Suspend(); } else if (UiAccess.Active(_view)) { _pending = true; } });
    internal void CompletePendingRead() { if (_pending) { Guard(CompleteRead); } }
    /// <summary>
    /// Records the page index at the time of the tap. A tap at index 4 followed by a read at index
    /// 6 makes that read non-automatic.
    /// </summary>
    private void OnNativeTap(string input) => Guard(() => { if (input is ("Left" or "Right") && Ready()) { _manualIndex = Index(); _repeat = false; _pending = true; } });
    internal bool OnShortcut(bool repeat, bool stop)
    {
        bool handled = false;
        // Reports the shortcut as handled whenever the book is ready, even if the key is reserved.
        // Stop remembers the current index so that this spread stays silent until the page changes
        // or a repeat is asked for.
        Guard(() => { if ((repeat || stop) && Ready()) { handled = true; if (!UiAccess.KeyReserved(stop ? KeyCode.F7 : KeyCode.R, Inputs)) { if (stop) { _stoppedIndex = Index(); _stopped = true; Suspend(); } else { _stopped = false; _repeat = _pending = true; CompletePendingRead(); } } } });
        return handled;
    }
    /// <summary>
    /// Reads the view's private page index. If it is missing, the exception makes Guard disable the
    /// handler.
    /// </summary>
    private int Index() => (UiAccess.Value(_view, "_curIndex") ?? throw new InvalidOperationException("Missing book index")).Unbox<int>();
    private bool Bool(string field) => (UiAccess.Value(_view, field) ?? throw new InvalidOperationException("Missing book " + field)).Unbox<bool>();
    private bool IsViewObject(Il2CppSystem.Object value) => value.Pointer == _view!.gameObject.Pointer;
    /// <summary>
    /// Stops speech only if this handler has spoken since the last stop.
    /// </summary>
    private void Suspend() { _pending = _repeat = false; _manualIndex = -1; if (_hasSpeech) { _speech.Stop(); } _hasSpeech = false; }
    internal void Reset()
    {
        Suspend();
        if (_controller != null && _tap != null) { _controller.EventCommonOperateTap -= _tap; }
        _controller = null; _tap = null; _view = null; _model = IntPtr.Zero; _book = null; _effect = null; _body = _name = null; _textRoot = null;
        // _failed, _artworkVerified and _traceCount survive a reset.
        _snapshot = _preparedText = _block = string.Empty; _preparedIndex = _stoppedIndex = -1; _prepared = 0; _playing = -1; _introduced = _stopped = false;
    }

    /// <summary>
    /// Logs at most 160 diagnostic lines per handler.
    /// </summary>
    private void Trace(string text) { if (_diagnostics && _traceCount++ < 160) { _log(text); } }
    /// <summary>
    /// Logs only when the wait reason changes, so repeated polling is not logged again. It always
    /// returns false.
    /// </summary>
    private bool Wait(string reason) { if (_block != reason) { _block = reason; Trace("BOOK_WAIT reason=" + reason); } return false; }
    /// <summary>
    /// Walks from the node up to the root; any inactive ancestor, or any CanvasGroup with alpha
    /// below 1, counts as hidden.
    /// </summary>
    private static bool Visible(Transform node) { for (Transform? current = node; current; current = current.parent) { if (!current.gameObject.activeInHierarchy) { return false; } if (current.GetComponent<CanvasGroup>() is { alpha: < 1 }) { return false; } } return true; }
    private bool SpreadReady(int index, Page? page, RectTransform? rect, out Image? image)
    {
        image = page?.img_Page;
        var sprites = _book!.bookSprites;
        // The page must show bookSprites[index] on its own rect, visible and not transparent, with
        // no different override sprite. This rejects pages that are still mid-turn or stale.
        return index >= 0 && sprites != null && index < sprites.Length && page is { id: var pageId } && pageId == index && rect && page!.rect is { } pageRect && pageRect.Pointer == rect!.Pointer && image && image!.isActiveAndEnabled && image.transform.Pointer == rect.Pointer && Visible(image.transform) && image.color.a > 0f && image.sprite && image.sprite!.Pointer == sprites[index]?.Pointer && image.overrideSprite?.Pointer == image.sprite!.Pointer;
    }
    private bool VerifyArtwork()
    {
        if (_artworkVerified != null) { return _artworkVerified.Value; }
        // Hashes the whole bundle file; Convert.ToHexString gives upper-case hex, matching the
        // stored constant.
        try { using var file = System.IO.File.OpenRead(System.IO.Path.Combine(BepInEx.Paths.GameRootPath, BookArtworkText.RelativePath)); using var sha = SHA256.Create(); _artworkVerified = Convert.ToHexString(sha.ComputeHash(file)) == BookArtworkText.Sha256; }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException) { _artworkVerified = false; _log("BOOK_ARTWORK_SOURCE_ERROR " + exception.GetType().Name); }
        if (_artworkVerified != true) { _log("BOOK_ARTWORK_SOURCE_MISMATCH"); }
        return _artworkVerified == true;
    }
    private string Artwork(Image image)
    {
        var sprite = image.sprite!; var texture = sprite.texture!; var rect = sprite.rect;
        // A missing texture or a failed hash check gives no key, so the page reads the unavailable
        // message.
        var key = texture && VerifyArtwork() ? BookArtworkText.ResourceKey(sprite.name, texture.name, rect.x, rect.y, rect.width, rect.height, texture.width, texture.height) : null;
        return key == null ? Loc.Get("BookImageUnavailable") : StoryText.Paragraphs(Loc.Get(key));
    }
    private void CompleteRead()
    {
        // Clears the flag first, so events raised during this read schedule another pass.
        _pending = false; if (!Ready()) { return; }
        int index = Index();
        // Both pages are checked, the right one at index + 1, and only while no drag or auto-turn
        // is running.
        if (_book!.isDragging || _book.isAutoTurnningPage || index != _book.currentLeftId || !SpreadReady(index, _book.leftPage, _book.leftPageRt, out var left) || !SpreadReady(index + 1, _book.rightPage, _book.rightPageRt, out var right)) { Wait("spread_not_committed"); return; }
        // A stopped spread stays silent on automatic reads; moving to another index clears the
        // stop.
        if (_stopped && index == _stoppedIndex && !_repeat) { return; }
        if (index != _stoppedIndex) { _stopped = false; }
        string dialog = string.Empty; bool diaryOpen = _textRoot && _textRoot!.activeInHierarchy;
        if (diaryOpen)
        {
            // Dialogue counts as current only when it was prepared for this index, its play id is
            // now playing, and the body text is visible.
            bool current = _preparedIndex == index && _playing == _prepared && _preparedText.Length > 0 && _effect?.detailText?.Pointer == _body?.Pointer && _body && _body!.isActiveAndEnabled && Visible(_body.transform);
            // A repeat reads the pages anyway and puts the unavailable message in place of the
            // dialogue.
            if (!current && !_repeat) { Wait("dialogue_not_committed"); return; }
            dialog = current ? StoryText.Dialogue(UiAccess.Label(_name), _preparedText) : Loc.Get("BookDialogueUnavailable");
        }
        string lines = StoryText.Join(new[] { string.Format(Loc.Culture, Loc.Get("BookLeftPage"), Artwork(left!)), string.Format(Loc.Culture, Loc.Get("BookRightPage"), Artwork(right!)), dialog }, "\n");
        // The snapshot covers the model, index, sprite pointers, play id and text, so any change
        // among them triggers a new read.
        string snapshot = $"{_model}:{index}:{left!.sprite!.Pointer}:{right!.sprite!.Pointer}:{(diaryOpen ? _playing : -1)}:{lines}";
        if (_snapshot == snapshot && !_repeat) { return; }
        // A read is automatic with no pending tap, or when the tap happened on this same index;
        // the result goes as the inverted second argument to Speak.
        bool automatic = !_repeat && (_manualIndex < 0 || _manualIndex == index);
        // Instructions are added only to the first read after each bind, since Reset clears
        // _introduced.
        if (!_introduced) { _introduced = true; lines = StoryText.Join(new[] { Loc.Get("BookInstructions"), lines }, "\n"); }
        // Once any Speak call returns true, _hasSpeech stays true until Suspend clears it.
        _snapshot = snapshot; _hasSpeech = _speech.Speak(lines, !automatic) || _hasSpeech;
        Trace($"BOOK_READ owner={_view!.GetInstanceID()} index={index} prepared={_playing} automatic={automatic} chars={lines.Length}");
        _repeat = false; _manualIndex = -1;
    }
    private void Guard(Action action)
    {
        // After one failure every later call is ignored, and a single failure message is spoken.
        if (_failed) { return; }
        try { action(); }
        catch (Exception exception) { _failed = true; Reset(); _log($"BOOK_DISABLED_AFTER_ERROR {exception}"); _speech.Speak(Loc.Get("BookFailed"), false); }
    }
}
