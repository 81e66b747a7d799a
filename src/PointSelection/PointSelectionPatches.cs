/*
 * Adds a Harmony postfix to Selectable.interactable's setter, passing each selectable and its
 * newly set value to the plugin's CommonDeduction handler when both exist.
 */
using HarmonyLib;
using UnityEngine.UI;
using BelbeMex.PointSelection;

namespace BelbeMex.PointSelection;

internal static class PointSelectionPatches
{
    internal static void Install(Harmony harmony)
    {
        var setter = AccessTools.PropertySetter(typeof(Selectable), nameof(Selectable.interactable))
            ?? throw new System.MissingMethodException("Selectable.interactable");
        harmony.Patch(setter, postfix: new HarmonyMethod(typeof(PointSelectionPatches), nameof(Ready)));
    }

    private static void Ready(Selectable __instance, bool __0)
        => Plugin.Instance?.CommonDeduction?.OnButtonReady(__instance, __0);
}
