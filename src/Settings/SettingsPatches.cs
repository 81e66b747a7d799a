/*
 * Attaches Harmony postfixes to the Unity UI slider, toggle and dropdown value setters and to the
 * CanvasGroup alpha setter. Each postfix forwards the changed object to the plugin's settings, and
 * does nothing while Plugin.Instance or its Settings is null.
 */
using HarmonyLib;
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelbeMex.Settings;

internal static class SettingsPatches {
    internal static void Install(Harmony harmony) {
        Patch(harmony, typeof(Slider), nameof(Slider.Set), [typeof(float), typeof(bool)], nameof(SliderChanged));
        Patch(harmony, typeof(Toggle), nameof(Toggle.Set), [typeof(bool), typeof(bool)], nameof(ToggleChanged));
        Patch(harmony, typeof(TMP_Dropdown), nameof(TMP_Dropdown.SetValue), [typeof(int), typeof(bool)], nameof(DropdownChanged));
        Patch(harmony, typeof(CanvasGroup), $"set_{nameof(CanvasGroup.alpha)}", [typeof(float)], nameof(AlphaChanged));
    }

    private static void Patch(Harmony harmony, Type type, string name, Type[] parameters, string callback) {
        // Looks the method up by exact parameter types and throws if it is absent, stopping any
        // remaining patches in Install.
        MethodInfo method = AccessTools.Method(type, name, parameters) ?? throw new MissingMethodException(type.FullName, name);
        harmony.Patch(method, postfix: new HarmonyMethod(typeof(SettingsPatches), callback));
    }

    /// <summary>
    /// Harmony binds __1 to the second argument, the bool that says whether change callbacks are
    /// sent.
    /// </summary>
    private static void SliderChanged(Slider __instance, bool __1) => Plugin.Instance?.Settings?.OnValueChanged(__instance, __1);
    private static void ToggleChanged(Toggle __instance, bool __1) => Plugin.Instance?.Settings?.OnValueChanged(__instance, __1);
    private static void DropdownChanged(TMP_Dropdown __instance, bool __1) => Plugin.Instance?.Settings?.OnValueChanged(__instance, __1);
    /// <summary>
    /// __0 is the alpha value being assigned.
    /// </summary>
    private static void AlphaChanged(CanvasGroup __instance, float __0) => Plugin.Instance?.Settings?.OnAlphaChanged(__instance, __0);
}
