/*
 * Adds Harmony postfixes to both 2D trigger enter and exit methods of Collider2DListenerBaseView
 * and forwards each call to the plugin's clue relevance handler. Install throws if either method
 * is absent.
 */
using System;
using BasicFunction;
using HarmonyLib;
using UnityEngine;

namespace BelbeMex.ClueRelevance
{
    internal static class ClueRelevancePatches
    {
        internal static void Install(Harmony harmony)
        {
            foreach (var name in new[] { nameof(Collider2DListenerBaseView.OnTriggerEnter2D), nameof(Collider2DListenerBaseView.OnTriggerExit2D) })
            {
                var target = AccessTools.Method(typeof(Collider2DListenerBaseView), name, new[] { typeof(Collider2D) }) ??
                    throw new MissingMethodException("Missing current-build clue marker notification");
                harmony.Patch(
                    target,
                    postfix: new HarmonyMethod(typeof(ClueRelevancePatches), nameof(Committed)));
            }
        }

        private static void Committed(Collider2DListenerBaseView __instance, Collider2D __0)
        {
            // Harmony fills __instance with the patched view and __0 with its collider argument;
            // the null-conditional chain ignores calls made before the plugin or handler exists.
            Plugin.Instance?.ClueRelevance?.OnCollision(__instance, __0);
        }
    }
}
