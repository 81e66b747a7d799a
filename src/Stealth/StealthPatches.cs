/*
 * Installs three Harmony patches: postfixes on SpinePlayable's Orientations and Position setters,
 * and a prefix on APPAudioPlayer.PlayCRIWithTranform. A missing facing setter throws out of
 * Install, while a failure on either of the other two is reported to the danger or footstep
 * feature and the remaining patches still install. Each hook forwards to Plugin.Instance.Stealth.
 */
using HarmonyLib;

namespace BelbeMex.Stealth;

// Installs the hooks that feed facing, movement and footstep audio to the
// stealth features.
internal static class StealthPatches
{
    internal static void Install(Harmony harmony)
    {
        var facing = AccessTools.PropertySetter(typeof(SpinePlayables.SpinePlayable), "Orientations")
            ?? throw new System.MissingMethodException("Missing verified current-build facing commit");
        harmony.Patch(facing, postfix: new(typeof(StealthPatches), nameof(FacingCommitted)));
        try
        {
            var position = AccessTools.PropertySetter(typeof(SpinePlayables.SpinePlayable), "Position")
                ?? throw new System.MissingMethodException("Missing verified guard position commit");
            harmony.Patch(position, postfix: new(typeof(StealthPatches), nameof(PositionCommitted)));
        }
        catch (System.Exception e) { Plugin.Instance?.Stealth?.DangerFailed(e); }
        try
        {
            var walk = AccessTools.Method(typeof(VisualStateMachine.APPAudioPlayer), "PlayCRIWithTranform",
                new[] { typeof(string), typeof(string), typeof(UnityEngine.Transform), typeof(bool) })
                ?? throw new System.MissingMethodException("Missing verified current-build footstep audio route");
            harmony.Patch(walk, prefix: new(typeof(StealthPatches), nameof(PlayNativeAudio)));
        }
        catch (System.Exception e) { Plugin.Instance?.Stealth?.FootstepFailed(e); }
    }

    private static void FacingCommitted(SpinePlayables.SpinePlayable __instance, float __0)
    {
        Plugin.Instance?.Stealth?.OnFacingCommitted(__instance, __0);
        // A facing change also counts as danger motion, because Near depends on facing.
        Plugin.Instance?.Stealth?.OnDangerMotionCommitted(__instance);
    }

    private static void PositionCommitted(SpinePlayables.SpinePlayable __instance)
        => Plugin.Instance?.Stealth?.OnDangerMotionCommitted(__instance);

    /// <summary>
    /// Returning false skips the native call; with no stealth feature the result is true and the
    /// game plays its own sound.
    /// </summary>
    private static bool PlayNativeAudio(string __0, string __1, UnityEngine.Transform __2)
        => !(Plugin.Instance?.Stealth?.ReplacesNativePlayerStep(__0, __1, __2) ?? false);
}
