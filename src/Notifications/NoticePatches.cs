using System;
using HarmonyLib;
using UnityEngine;

namespace BelbeMex.Notifications;

// ---------------------------------------------------------------------------
// Harmony patch for the notice announcer. It targets a generic Unity UI
// method (not a game type), defined once and shared:
//
//   * CanvasRenderer.SetMesh(Mesh) - every UI element that gets (re)drawn.
//     Watching mesh submission directly covers labels whose text changes
//     without going through TMP_Text.text.
// ---------------------------------------------------------------------------

internal static class NoticePatches
{
    /// <summary>
    /// Patches a Unity method shared by every UI element, so the postfix runs on each mesh
    /// submission.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        // The Mesh parameter list picks this exact overload; without a match the lookup yields
        // null and install fails loudly rather than silently patching nothing.
        var setMesh = AccessTools.Method(typeof(CanvasRenderer), "SetMesh",
                          new[] { typeof(Mesh) }) ??
                      throw new MissingMethodException(typeof(CanvasRenderer).FullName, "SetMesh");
        harmony.Patch(setMesh,
            postfix: new HarmonyMethod(typeof(NoticePatches), nameof(MeshSubmitted)));
    }

    // Postfix: CanvasRenderer is the component drawing the element, so its
    // gameObject path is the origin path we want. __0 is the submitted mesh.
    private static void MeshSubmitted(CanvasRenderer __instance, Mesh __0)
    {
        // Each helper is null-checked separately, so one that is not yet created or disabled is
        // skipped while the others still receive the redraw.
        Plugin.Instance?.Credits?.OnMeshSubmitted(__instance, __0);
        Plugin.Instance?.NativeHints?.OnMeshSubmitted(__instance, __0);
        Plugin.Instance?.Debate?.OnMeshSubmitted(__instance, __0);
        Plugin.Instance?.Notices?.OnMeshSubmitted(__instance, __0);
        Plugin.Instance?.GameOver?.OnMeshSubmitted(__instance, __0);
        Plugin.Instance?.Story?.OnMeshSubmitted(__instance, __0);
    }
}
