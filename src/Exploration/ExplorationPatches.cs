/*
 * Hooks two native methods with Harmony postfixes and passes each call on to the plugin's
 * subsystems. After MixedScroll.SetData, the scroll goes to the hints handler. After any
 * anchoredPosition assignment, the RectTransform goes to six handlers in a fixed order. Every
 * handler is reached through null-conditional access, so a missing plugin instance or subsystem is
 * skipped rather than throwing.
 */
using HarmonyLib;
using UnityEngine;
using UI;

namespace BelbeMex.Exploration;

internal static class ExplorationPatches {
    internal static void Install(Harmony harmony) {
        // The overload taking an Il2Cpp IEnumerable of objects is chosen explicitly. If it is
        // missing, Install throws MissingMethodException before anything is patched.
        var contents = AccessTools.Method(typeof(MixedScroll), nameof(MixedScroll.SetData),
            [typeof(Il2CppSystem.Collections.Generic.IEnumerable<Il2CppSystem.Object>)])
            ?? throw new MissingMethodException("MixedScroll.SetData(IEnumerable<object>)");
        harmony.Patch(contents, postfix: new HarmonyMethod(typeof(ExplorationPatches),
            nameof(ContentCommitted)));
        // Because the setter itself is patched, the postfix runs for every RectTransform whose
        // anchored position is assigned, not only the scroll's.
        var position = AccessTools.PropertySetter(typeof(RectTransform), nameof(RectTransform.anchoredPosition))
            ?? throw new MissingMethodException("RectTransform.anchoredPosition");
        harmony.Patch(position, postfix: new HarmonyMethod(typeof(ExplorationPatches),
            nameof(PositionCommitted)));
    }

    private static void ContentCommitted(MixedScroll __instance) =>
        Plugin.Instance?.Hints?.OnScrollData(__instance);

    private static void PositionCommitted(RectTransform __instance) {
        Plugin.Instance?.Credits?.OnPositionChanged(__instance);
        Plugin.Instance?.Running?.OnPositionChanged(__instance);
        Plugin.Instance?.RedBook?.OnPositionChanged(__instance);
        Plugin.Instance?.Exploration?.OnAnchoredPositionChanged(__instance);
        Plugin.Instance?.Investigation?.OnPositionChanged(__instance);
        Plugin.Instance?.Autopsy?.OnPositionChanged(__instance);
    }
}
