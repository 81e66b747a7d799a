/*
 * Builds localized key-hint lines for native game pages from a JSON catalog embedded in the
 * assembly. The catalog is read once into a static array of rules, each pairing page script names
 * and input names with controls that carry a key, a label and an optional condition. ForPage
 * matches the page's script against the rules, filters each control by assistance and debug
 * settings, per-condition feature checks and key reservation, then yields localized labels. Global
 * lists global-scope mod commands from the current bindings when they exist, and otherwise a fixed
 * set of function keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using BelbeMex.Localization;
using BelbeMex.SystemUi;

namespace BelbeMex.NativeHints;

internal static class NativeHintControls
{
    private sealed record Control(string Key, string Label, string Condition);
    private sealed record Rule(string[] Scripts, string[] Inputs, Control[] Controls);
    private sealed record Catalog(Rule[] Rules);

    /// <summary>
    /// Filled by the static initializer, so a missing resource surfaces as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    private static readonly Rule[] Rules = Load();

    private static Rule[] Load()
    {
        using var stream = typeof(NativeHintControls).Assembly.GetManifestResourceStream("BelbeMex.NativeHints.ModKeyHints.json") ?? throw new InvalidOperationException("Missing mod key hints");
        return JsonSerializer.Deserialize<Catalog>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!.Rules;
    }

    internal static bool StoryPage(string script) =>
        script is "UIAutoDialog" or "UIDialogLabel_View" or "UIDialogDebate_View"
            or "UIOptionsPanel_View" or "DialogPlayModePanel"
            or "UIDialogTestimony_View" or "ManualTimeline_HeiShen"
            or "ManualTimeline_TangTanRollText";

    /// <summary>
    /// DialogPlayModePanel counts as known even when no catalog rule lists it.
    /// </summary>
    internal static bool Known(string script) =>
        script == "DialogPlayModePanel"
        || Rules.Any(rule => rule.Scripts.Contains(script));

    /// <summary>
    /// The two minigame pages have hints only when their plugin feature reports controls for this
    /// view; a missing plugin or feature gives false.
    /// </summary>
    internal static bool Available(BaseView view)
    {
        var script = UiAccess.Script(view);
        if (script == "LittleGameXianYing_Manager")
            return Plugin.Instance?.Rubbing?.HasControls(view) ?? false;
        if (script == "LittleGamePeiYao")
            return Plugin.Instance?.ReagentMixing?.HasControls(view) ?? false;
        return true;
    }

    internal static IEnumerable<string> Global()
    {
        // When runtime bindings exist, labels come from them and the fixed F-key list below is
        // skipped.
        var bindings = ModInterface.ModRuntime.Keys;
        if (bindings != null)
        {
            foreach (var command in ModInterface.ModCommands.All.Where(c => c.Scope == "全局"))
            {
                var key = bindings.Physical(command.Id);
                // Commands with no physical key, or whose key is natively reserved, are left out.
                if (key is { } value && !UiAccess.NativeKeyReserved(value, null))
                    yield return bindings.Label(command.Id) + "：" + command.Label;
            }
            yield break;
        }
        foreach (var (key, label) in new[] { (KeyCode.F1, "ControlQuery"), (KeyCode.F2, "ControlAutomatic"), (KeyCode.F8, "ControlVoiceMode"), (KeyCode.F7, "ControlStop") })
            if (!UiAccess.KeyReserved(key, null)) yield return Loc.Get(label);
    }

    internal static IEnumerable<string> ForPage(BaseView view) =>
        ForPage(view, true);

    internal static IEnumerable<string> ForPage(BaseView view, bool includeCommon)
    {
        if (!Available(view)) yield break;
        var script = UiAccess.Script(view);
        foreach (var rule in Rules.Where(rule => rule.Scripts.Contains(script)))
            foreach (var control in rule.Controls)
            {
                // With assistance disabled, only the four common labels survive.
                if (!ModInterface.ModRuntime.AssistanceEnabled && control.Label is not ("ControlRepeat" or "ControlOverview" or "ControlDialogue" or "ControlCapture")) continue;
                // Callers passing false get only page-specific controls.
                if (!includeCommon && control.Label is "ControlRepeat" or "ControlOverview" or "ControlDialogue" or "ControlCapture") continue;
                if (control.Condition == "debug" && !ModInterface.ModRuntime.DebugEnabled) continue;
                if (control.Condition == "investigation" && Plugin.Instance?.Investigation?.ControlsAvailable != true) continue;
                if (control.Condition == "envelope" && Plugin.Instance?.HiddenEntries?.HasEnvelopeControl(view) != true) continue;
                if (control.Condition == "stamp" && Plugin.Instance?.HiddenEntries?.HasStampControl(view) != true) continue;
                if (control.Condition == "chapter" && Plugin.Instance?.Chapter?.HasShortcutAction != true) continue;
                // Shown only while the focused object carries a TMP_Dropdown.
                if (control.Condition == "dropdown" && !EventSystem.current?.currentSelectedGameObject?.GetComponent<TMPro.TMP_Dropdown>()) continue;
                // Unlike the other filters, an unparsable key throws instead of skipping the
                // control.
                if (!Enum.TryParse(control.Key, out KeyCode key)) throw new InvalidOperationException("Unknown mod hint key");
                var commonNavigation = key is KeyCode.Tab or KeyCode.R;
                // Only Tab and R pass the rule's Inputs to KeyReserved as an ordinal set; other
                // keys pass null.
                var reservedInputs = commonNavigation ? rule.Inputs.ToHashSet(StringComparer.Ordinal) : null;
                if (UiAccess.KeyReserved(key, reservedInputs)) continue;
                yield return Loc.Get(control.Label);
            }
    }
}
