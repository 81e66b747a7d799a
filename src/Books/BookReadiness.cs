using TMPro;
using UnityEngine;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Books;

internal sealed partial class BookHandler
{
    /// <summary>
    /// The book is read only while its bound view and model are current, the window has focus, the
    /// view is fully shown and it holds the game's input.
    /// </summary>
    private bool Ready()
    {
        if (!UiAccess.Active(_view) || _view!.viewModel?.Pointer != _model || !_book) return Wait("book_inactive");
        if (!Application.isFocused || Plugin.Instance?.Pause?.IsPaused == true) return Wait("book_unfocused");
        if (!Visible(_view.transform)) return Wait("book_hidden");
        if (!UiAccess.HasInput(_view)) return Wait("book_input_inactive");
        return true;
    }
}

internal static class BookText
{
    /// <summary>
    /// The whole text a text object was given, as plain text for speech, whether or not its typing
    /// effect has shown it yet; null without a text object.
    /// </summary>
    internal static string? ReadableText(this TMP_Text? text) => text ? StoryText.Clean(text!.text) : null;
}
