/*
 * Holds one captured dialogue line with its scene, view, flow, state, position, speaker, text and
 * voice details, and renders it two ways: compact JSON, and a multi-line localized report for
 * speech, where each line is a localized label followed by its value.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using UnityEngine;
using BelbeMex.Localization;

namespace BelbeMex.Story;

internal sealed record DialogueCaptureData(
    string Kind,
    string Scene,
    string ViewScript,
    string Flow,
    string State,
    int? Index,
    string Tag,
    string Speaker,
    string Text,
    bool? HasVoice,
    string VoiceChapter,
    string VoiceCue,
    string VoiceEvidence)
{
    internal string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });

    internal string ForSpeech()
    {
        // Blank or whitespace-only fields read as the localized unknown label; Text and
        // VoiceEvidence skip this and are appended as they are.
        static string Missing(string value) => string.IsNullOrWhiteSpace(value) ? Loc.Get("CaptureUnknown") : value;
        // A null HasVoice means the voice state was not determined, so it reads as unknown.
        var voice = HasVoice == true ? Loc.Get("CaptureVoiced") : HasVoice == false ? Loc.Get("CaptureUnvoiced") : Loc.Get("CaptureUnknown");
        // The index is shown 1-based and then raw, so index 0 reads "1 / index=0".
        return string.Join(
            "\n",
            Loc.Get("CaptureTitle"),
            Loc.Get("CaptureScene") + Missing(Scene),
            Loc.Get("CaptureView") + Missing(ViewScript),
            Loc.Get("CaptureFlow") + Missing(Flow),
            Loc.Get("CaptureState") + Missing(State),
            Loc.Get("CaptureIndex") + (Index is { } value ? (value + 1).ToString(CultureInfo.InvariantCulture) + " / index=" + value.ToString(CultureInfo.InvariantCulture) : Loc.Get("CaptureUnknown")),
            Loc.Get("CaptureTag") + Missing(Tag),
            Loc.Get("CaptureSpeaker") + Missing(Speaker),
            Loc.Get("CaptureText") + Text,
            Loc.Get("CaptureVoice") + voice,
            Loc.Get("CaptureChapter") + Missing(VoiceChapter),
            Loc.Get("CaptureCue") + Missing(VoiceCue),
            Loc.Get("CaptureEvidence") + VoiceEvidence,
            Loc.Get("CaptureEnd"));
    }
}
