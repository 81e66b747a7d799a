/*
 * Postfix-patches the Transform.localRotation setter, so every local rotation assignment reaches
 * the plugin's lock-picking handler along with the new rotation.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BelbeMex.LockPicking;

internal static class LockPickingPatches
{
    internal static void Install(Harmony harmony)
    {
        MethodInfo rotate = AccessTools.PropertySetter(typeof(Transform), nameof(Transform.localRotation))
            ?? throw new MissingMethodException("Missing current-build rotation notification");
        harmony.Patch(rotate, postfix: new HarmonyMethod(typeof(LockPickingPatches), nameof(Rotated)));
    }

    /// <summary>
    /// __0 is the setter's value argument. The null checks make this a no-op until the plugin and
    /// its handler exist.
    /// </summary>
    private static void Rotated(Transform __instance, Quaternion __0)
    {
        Plugin.Instance?.LockPicking?.OnRotation(__instance, __0);
    }
}
