/*
 * Patches Collider2DListenerBaseView.OnTriggerEnter2D with a prefix and a postfix. The prefix lets
 * the running component defer the collision or ignore it. If either applies, the original handler
 * is skipped, and the flag reaches the postfix as Harmony state. The postfix always reports the
 * collision for diagnostics and forwards only unskipped collisions to OnCollision.
 */
namespace BelbeMex.Running;

using System.Reflection;
using HarmonyLib;

internal static class RunningPatches
{
    internal static void Install(Harmony harmony)
    {
        var collision=AccessTools.Method(typeof(Collider2DListenerBaseView),
            nameof(Collider2DListenerBaseView.OnTriggerEnter2D),new[] { typeof(UnityEngine.Collider2D) })
            ?? throw new MissingMethodException("Missing current-build collision notification");
        harmony.Patch(collision,prefix:new HarmonyMethod(typeof(RunningPatches),
            nameof(BeforeCollision)),postfix:new HarmonyMethod(typeof(RunningPatches),
            nameof(Collided)));
    }
    private static bool BeforeCollision(Collider2DListenerBaseView __instance,
        UnityEngine.Collider2D __0,out bool __state)
    {
        var running=Plugin.Instance?.Running;
        // The ignore check runs only when deferral declined. With no running component, both
        // checks yield false and the original handler runs.
        __state=running?.TryDeferListeningCollision(__instance,__0)==true ||
            (running?.TryIgnoreDiagnosticObstacle(__instance,__0)??false);
        return !__state;
    }
    private static void Collided(Collider2DListenerBaseView __instance,
        UnityEngine.Collider2D __0,bool __state)
    {
        Plugin.Instance?.Running?.AfterDiagnosticCollision(__instance,__0,__state);
        if (!__state) Plugin.Instance?.Running?.OnCollision(__instance,__0);
    }
}
