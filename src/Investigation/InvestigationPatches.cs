/*
 * Adds a Harmony postfix to Image.fillAmount's setter so each fill change is forwarded to the
 * plugin's Autopsy handler when both exist; a missing setter throws at install time.
 */
namespace BelbeMex.Investigation;

using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

internal static class InvestigationPatches {
	internal static void Install(Harmony harmony)	=> harmony.Patch(
		AccessTools.PropertySetter(typeof(Image), nameof(Image.fillAmount))
			?? throw new MissingMethodException(nameof(Image) + "." + nameof(Image.fillAmount)),
		postfix: new HarmonyMethod(typeof(InvestigationPatches), nameof(Filled)));

	/// <summary>
	/// __0 is the value that was passed to the setter.
	/// </summary>
	private static void Filled(Image __instance, float __0)
		=> Plugin.Instance?.Autopsy?.OnFillChanged(__instance, __0);
}
