// Stand-in for the game's scripts that the story, notice, bubble-artwork, debate and testimony
// pages read: the dialogue text effect (prepare, then show a line), speech-bubble text, the word
// interlude scene, the opening video controller, the interactable's name tag, localized labels,
// the input controller's operate events, the game's event bus and its current language.
// Fields and methods only as the add-on calls them; the hooked methods are real and are called
// where the game would call them.
using System.Runtime.CompilerServices;
using RenderHeads.Media.AVProVideo;
using TMPro;
using UnityEngine;

/// <summary>Types a dialogue line into its text: ContentPrepare takes the line, ShowTextAnim shows it.</summary>
public partial class DialogTextEffect
{
    public string dialogContent = string.Empty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ContentPrepare(string content)
    {
        dialogContent = content ?? string.Empty;
        if (detailText) detailText!.text = dialogContent;
    }

    /// <summary>The text the line was prepared into, the line, its first and last character, and the preparing effect.</summary>
    public (TMP_Text? Text, string Content, int First, int Last, IntPtr From) PrepareDialogText() =>
        (detailText, dialogContent, 0, dialogContent.Length, Pointer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowTextAnim(Il2CppSystem.Action? complete)
    {
        if (detailText) detailText!.text = dialogContent;
        complete?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowTextAnimImmediately(Il2CppSystem.Action? complete) => ShowTextAnim(complete);
}

/// <summary>A text with an auto-sized background: speech bubbles and name labels.</summary>
public partial class UiAutoBgText
{
    public TMP_Text? textMesh;
    public string? m_talkString;
    public bool m_isOpenUi;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTextMesh(string text)
    {
        m_talkString = text;
        if (textMesh) textMesh!.text = text;
    }
}

/// <summary>Plays the opening video through its player, from the streamed or the offline path.</summary>
public partial class PrevVideoCtrl
{
    public MediaPlayer? mplayer;
    public string OfflinePath = string.Empty;
    public string VideoPath = string.Empty;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnVideoEvent(MediaPlayer player, MediaPlayerEvent.EventType type, ErrorCode error) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable() { }
}

/// <summary>A view that shows one localized text by its tag.</summary>
public partial class LanguageContent : BaseView
{
    public LanguageContent(nint pointer) : base(pointer) { }
    public string textTag = string.Empty;
}

namespace Interaction
{
    public partial class InteractObject
    {
        public string objNameTag = string.Empty;
        public string FolderName = string.Empty;
    }
}

namespace MainGame
{
    /// <summary>A word interlude: an option word and a custom word shown over the scene.</summary>
    public partial class WordInterIude_Scene : MonoBehaviour
    {
        public WordInterIude_Scene(nint pointer) : base(pointer) { }
        public TMP_Text? optionText;
        public TMP_Text? custText;
    }
}

namespace UI.InputHint
{
    /// <summary>A key hint shown beside a control.</summary>
    public partial class InputHint : MonoBehaviour
    {
    }
}

namespace OMAdapter
{
    public enum LanguageType { Chinese_Simplified = 0, Chinese_Traditional = 1, English = 2 }

    /// <summary>The game's current display language.</summary>
    public static partial class Language
    {
        internal static LanguageType Current { get; set; }
        public static LanguageType GetCurrentLanguage() => Current;
    }
}
