using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using BelbeMex.Settings;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.SystemUi;

namespace BelbeMex.Story;

internal static class VoicedSubtitlePolicy {
    // The caller gives a few dialog, book, evidence and console paths distinct cycle rules. Keep those
    // exact order-sensitive rules here, but share manual/captured/full-caption handling so later story
    // paths cannot make the same choice differently.
    internal static string Filter(VoicedSubtitleMode mode, bool? voiced, bool manual, string? speaker, string? fullText) {
        // Manual user reviews are historically heard only in Full, so Name mode stays automatic-only.
        bool full = manual || voiced != true || mode is not (VoicedSubtitleMode.Speaker or VoicedSubtitleMode.Silent);
        // The null-forgiving operator only silences the compiler; a null fullText comes back as
        // null in full mode.
        return full ? fullText! : mode == VoicedSubtitleMode.Speaker ? StoryText.Clean(speaker) : string.Empty;
    }

    /// <summary>
    /// Reads the voice of a dialogue item from its VoiceParam: no parameter means an unvoiced line,
    /// a parameter with a cue name a voiced one. Evidence says what was read, for the capture.
    /// </summary>
    internal static (bool? Voiced, string Chapter, string Cue, string Evidence) Voice(Il2CppSystem.Object? item) {
        if (item is null) return (null, string.Empty, string.Empty, "curItem=null");
        var param = UiAccess.Value(item, "VoiceParam");
        if (param is null) return (false, string.Empty, string.Empty, "VoiceParam=null");
        var chapter = UiAccess.Value(param, "chapter")?.ToString() ?? string.Empty;
        var cue = UiAccess.Value(param, "cueName")?.ToString() ?? string.Empty;
        return (cue.Length > 0, chapter, cue, "VoiceParam chapter=" + chapter + " cueName=" + cue);
    }
}

/// <summary>
/// VoiceParam is the game's exact classification for a line, but every story element offers automatic
/// dialogue, manual text and injected instruction text. The caller supplies the pressed key so those
/// non-recording surfaces use a different binding without duplicating the three-way mode logic.
/// </summary>
internal sealed class VoicedSubtitleController {
    private readonly Func<VoicedSubtitleMode> _get;
    private readonly Action<VoicedSubtitleMode> _set;
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private int _trace;

    internal VoicedSubtitleController(TolkSpeech speech, Action<string> log, Func<VoicedSubtitleMode> get, Action<VoicedSubtitleMode> set) {
        _speech = speech;
        _log = log;
        _get = get;
        _set = set;
    }

    internal string Filter(bool? voiced, string? speaker, string? fullText, bool manual = false)
        => VoicedSubtitlePolicy.Filter(_get(), voiced, manual, speaker, fullText);

    internal void Cycle() {
        // WndProc can receive the key while a modal sits above the window the game considers focused.
        if (!Application.isFocused || Plugin.Instance?.Pause?.IsPaused == true || UiAccess.KeyReserved(KeyCode.F8)) return;
        var selected = EventSystem.current?.currentSelectedGameObject;
        // Cycling is skipped while an input field is selected, so typing F8 there does not change
        // the mode.
        if (selected && (selected!.GetComponentInParent<TMP_InputField>() || selected.GetComponentInParent<global::UnityEngine.UI.InputField>())) return;
        // The cycle runs Full to Silent to Speaker and back to Full. Any other value restarts at
        // Full.
        var next = _get() switch {
            VoicedSubtitleMode.Full => VoicedSubtitleMode.Silent,
            VoicedSubtitleMode.Silent => VoicedSubtitleMode.Speaker,
            _ => VoicedSubtitleMode.Full
        };
        _set(next);
        // The new mode is stored before it is announced, so the spoken label always matches the
        // saved state.
        _speech.Speak(next switch {
            VoicedSubtitleMode.Silent => Loc.Get("ControlVoicedOff"),
            VoicedSubtitleMode.Full => Loc.Get("ControlVoicedAll"),
            _ => Loc.Get("ControlVoicedName")
        }, true);
    }

    /// <summary>
    /// The voice of the line a dialogue view is showing: the view's own text effect must be the one
    /// playing, and the line is its dialogue info's current item. Anything unreadable gives null.
    /// </summary>
    internal bool? DialogueVoice(BaseView view, DialogTextEffect effect) {
        try {
            if (!view || view.viewModel is null || !effect) return Unknown("view_unavailable");
            if (UiAccess.Value(view, "textEffect")?.Pointer != effect.Pointer) return Unknown("text_effect_mismatch");
            var info = UiAccess.Value(view, "basicDialogInfo");
            if (info is null) return Unknown("dialog_info_missing");
            return VoicedSubtitlePolicy.Voice(UiAccess.Value(info, "curItem")).Voiced ?? Unknown("dialog_item_missing");
        } catch (Exception exception) when (exception is MissingFieldException or InvalidOperationException) {
            return Unknown(exception.GetType().Name + " " + exception.Message);
        }
    }

    private bool? Unknown(string reason) {
        // If Evidence/Character/Book/Console introduces another initialization path, surface the root
        // instead of falling back to something more verbose over a wrong formal line.
        if (_trace++ < 12) _log("VOICED_SUBTITLE_SOURCE_UNAVAILABLE reason=" + reason);
        return null;
    }
}
