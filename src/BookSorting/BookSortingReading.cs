using System;
using System.Collections.Generic;
using System.Linq;
using BelbeMex.Localization;
using BelbeMex.Story;
using BelbeMex.SystemUi;
using BasicFunction;
using UnityEngine;
using UnityEngine.UI;

namespace BelbeMex.BookSorting;

internal sealed partial class BookSortingHandler
{
    /// <summary>
    /// How a read treats the focused book: Announce names it even when neither it nor the carried
    /// book changed since the last read; otherwise an unchanged focus is named only on input.
    /// </summary>
    private readonly record struct ItemFocusPolicy(bool Announce);

    /// <summary>
    /// The page takes the player's input only while its view and model are current, the window has
    /// focus, the page is fully shown and the game dispatches nonexclusive input to it.
    /// </summary>
    private bool Ready()
    {
        if (!Active || _view.viewModel?.Pointer != _model) return Wait("page_inactive");
        if (!Application.isFocused || Plugin.Instance?.Pause?.IsPaused == true) return Wait("page_unfocused");
        if (!UiAccess.Shown(_view.transform) || _group.alpha < 1f) return Wait("page_not_visible");
        if (VirtualControllerManager.Ins is not { InputActivated: true }) return Wait("controller_input_inactive");
        if (UiAccess.NonexclusiveInputBlockReason(_view) is { } reason) return Wait(reason);
        return true;
    }

    /// <summary>
    /// The request flag that decides how the pending read speaks: overview wins over repeat, repeat
    /// over input, input over a restore after the page was hidden.
    /// </summary>
    private string PendingFocusReason() =>
        !_entered ? "entry" : _overview ? "overview" : _repeat ? "repeat" : _manual ? "input" : _restore ? "restore" : "change";

    /// <summary>
    /// The books on the shelf, left to right by screen position; the art key is given only after
    /// the artwork bundle was verified and the book shows an unscaled, uncropped book sprite.
    /// </summary>
    private List<Book> Books()
    {
        var views = new List<BaseView>();
        for (int i = 0; i < _area.childCount; i++)
        {
            var view = _area.GetChild(i).GetComponent<BaseView>();
            if (view && view.gameObject.activeInHierarchy && view.viewModel is not null) views.Add(view);
        }
        return views.OrderBy(view => view.transform.position.x).Select((view, index) =>
        {
            var image = view.GetComponent<Image>();
            var outline = SystemUi.UiAccess.Binding<GameObject>(view, "outline") ?? throw new InvalidOperationException("Missing book sorting outline");
            return new Book(view.viewModel!, view, image, outline, index + 1, _artVerified == true ? Art(image) : null);
        }).ToList();
    }

    private static string? Art(Image? image)
    {
        if (!image || !Visible(image)) return null;
        var sprite = image.overrideSprite!;
        var texture = sprite.texture;
        if (!texture) return null;
        var size = image.transform.Cast<RectTransform>().rect;
        return BookSortingArtwork.ResourceKey(sprite.name, texture!.name, sprite.rect.x, sprite.rect.y, sprite.rect.width, sprite.rect.height,
            texture.width, texture.height, size.width, size.height);
    }

    private static string Place(Book book) => string.Format(Loc.Culture, Loc.Get("BookSortingPosition"), book.Position, ItemAt(book));

    private static string Order(List<Book> books) =>
        string.Format(Loc.Culture, Loc.Get("BookSortingOrder"), string.Join(Loc.Get("BookSortingSeparator"), books.Select(Name)));

    private static string Overview(List<Book> books) => StoryText.Join(books.Select(book => StoryText.Join(new[]
    {
        Place(book), book.Art is null ? string.Empty : Loc.Get(book.Art + "Clue")
    }, "\n")), "\n");

    private static string Help() => StoryText.Join(new[]
    {
        Loc.Get("BookSortingNativeHelp"),
        Reserved(KeyCode.R) ? string.Empty : Loc.Get("BookSortingRepeatHelp"),
        Reserved(KeyCode.F6) ? string.Empty : Loc.Get("BookSortingOverviewHelp"),
        Reserved(KeyCode.F7) ? string.Empty : Loc.Get("BookSortingStopHelp")
    }, "\n");

    /// <summary>
    /// Reads the page for the pending request. The first read introduces the page with the order of
    /// the books; later reads speak what changed: the focused book, a book picked up or put down
    /// (with the new order), and the solved shelf, whose completion cue plays once. A focus change
    /// by input plays the focused book's ink tone, panned by its place in the sorted order.
    /// </summary>
    private void ReadPage(ItemFocusPolicy policy, string reason, bool completion, bool forceFull)
    {
        _pending = false;
        if (_stopped) { ClearRequest(); return; }
        if (!Ready())
        {
            // A blocked nonexclusive frame lasts one frame, so the read is tried once more on the
            // next frame; any other wait waits for the next change event.
            if (_wait == "nonexclusive_frame_blocked" && !_frameRetry) { _frameRetry = true; _pending = true; return; }
            ClearRequest();
            return;
        }
        List<Book> books = Books();
        if (books.Count == 0) { Wait("books_missing"); ClearRequest(); return; }
        Book? carried = books.SingleOrDefault(book => Investigation.InvestigationAccess.Int(book.Model, "curBookState") == 2);
        Book? focus = carried ?? books.SingleOrDefault(book => Investigation.InvestigationAccess.Int(book.Model, "curBookState") == 1);
        // The states and the outlines change over more than one frame; a read waits until both
        // show the same selection.
        if (!SelectionMatches(books, focus, carried))
        {
            if (!_frameRetry) { _frameRetry = true; _pending = true; }
            Wait("selection_not_committed");
            return;
        }
        bool success = completion && Visible(_success);
        string owner = _view.GetInstanceID() + ":" + _model;
        string focusText = focus is null ? Loc.Get("BookSortingNoFocus") : Place(focus);
        string snapshot = $"{string.Join(",", books.Select(book => book.Model.Pointer))}:{focus?.Model.Pointer}:{carried?.Model.Pointer}:{success}";
        bool full = forceFull || !_entered || _repeat || _overview;
        bool explicitInput = _manual || _repeat;
        var parts = new List<string>();
        if (!_entered) parts.Add(Loc.Get("BookSortingIntroduction"));
        if (!_entered && (_inkVerified != true || _ink.Failed) && !_inkNotice) { _inkNotice = true; parts.Add(Loc.Get("BookSortingInkUnavailable")); }
        if (_overview) parts.Add(Overview(books));
        else if (full || _restore) parts.Add(Order(books));
        IntPtr carriedPointer = carried?.Model.Pointer ?? IntPtr.Zero;
        bool carriedChanged = carriedPointer != _lastCarried;
        if (full || _restore || policy.Announce || _manual || snapshot != _snapshot && !carriedChanged) parts.Add(focusText);
        if (carried is not null)
        {
            _movingObserved = true;
            parts.Add(carriedChanged && !full ? string.Format(Loc.Culture, Loc.Get("BookSortingPickedUp"), Name(carried))
                : string.Format(Loc.Culture, Loc.Get("BookSortingCarrying"), Name(carried)));
        }
        else if (carriedChanged && _movingObserved && !full)
        {
            // Putting a book down gives the new order, since that is what the move changed.
            parts.Add(Loc.Get("BookSortingPutDown"));
            parts.Add(Order(books));
        }
        else if (full) parts.Add(Loc.Get("BookSortingNotCarrying"));
        if (success && !_successSpoken)
        {
            _successSpoken = true;
            parts.Add(Loc.Get("BookSortingSuccess"));
        }
        if (!_entered || _repeat || _overview) parts.Add(Help());
        bool changed = snapshot != _snapshot || full || _restore || _manual;
        if (changed)
        {
            string text = StoryText.Join(parts, "\n");
            if (text.Length > 0) Say(text, explicitInput || _overview);
            Trace($"BOOK_SORTING_READ owner={_view.GetInstanceID()} reason={reason} focus={focus?.Position ?? 0} carried={carried?.Position ?? 0} success={success}");
        }
        if (_inkVerified == true && focus is not null && focus.Art is not null) _ink.Commit(owner, focus.Art, explicitInput, _repeat);
        else _ink.Clear();
        if (_successSpoken) _completion.VisibleSuccess(_inkVerified == true);
        _entered = true;
        _snapshot = snapshot;
        _lastCarried = carriedPointer;
        ClearRequest();
        _frameRetry = false;
    }
}
