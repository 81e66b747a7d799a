using System;
using HarmonyLib;
using UnityEngine;

namespace BelbeMex.SystemUi;

// Native hooks for the fixed pop-up and save/load screens. The owners compare
// the changed object against their own bindings and schedule one bounded read.
internal static class SystemUiPatches
{
    internal static void Install(Harmony harmony)
    {
        // A missing setter throws during Install instead of leaving the screens silently unhooked.
        harmony.Patch(original: AccessTools.PropertySetter(typeof(Transform), nameof(Transform.localPosition)) ?? throw new MissingMethodException("Transform.localPosition"),
            postfix: new HarmonyMethod(typeof(SystemUiPatches), nameof(PositionChanged)));
        // Only sizeDelta is patched, which is how NormalPop resizing reaches PopupHandler.
        harmony.Patch(original: AccessTools.PropertySetter(typeof(RectTransform), nameof(RectTransform.sizeDelta)) ?? throw new MissingMethodException("RectTransform.sizeDelta"),
            postfix: new HarmonyMethod(typeof(SystemUiPatches), nameof(SizeChanged)));
    }

    // The owners schedule one bounded read and ignore unrelated movement.
    private static void PositionChanged(Transform __instance)
    {
        // These run for every localPosition write in the game, so both owners return quickly
        // unless the transform is their own bound Body.
        Plugin.Instance?.Menu?.OnPositionChanged(__instance);
        Plugin.Instance?.Saves?.OnPositionChanged(__instance);
    }

    // NormalPop resizes its native PopRect root for different content.
    private static void SizeChanged(RectTransform __instance) => Plugin.Instance?.Popups?.OnRectChanged(__instance);
}
