/*
 * Hooks tween termination by patching DOTween's TweenManager.Despawn(Tween, bool) with a prefix
 * and a postfix, and throws if that overload is not found. The prefix lets the telegraph handler
 * capture a notice before the tween is despawned and forwards the tween to three other handlers.
 * Harmony carries the notice through __state to the postfix, which delivers it after Despawn has
 * finished.
 */
using System;
using DG.Tweening;
using DG.Tweening.Core;
using HarmonyLib;

namespace BelbeMex.Telegraph;

internal static class TelegraphPatches
{
    internal static void Install( Harmony harmony )
    {
        var ending = AccessTools.Method( typeof( TweenManager ), nameof( TweenManager.Despawn ), [ typeof( Tween ), typeof( bool ) ] ) ??
            throw new MissingMethodException( "Missing current-build tween termination boundary" );
        harmony.Patch( ending, prefix: new HarmonyMethod( typeof( TelegraphPatches ), nameof( Ending ) ),
            postfix: new HarmonyMethod( typeof( TelegraphPatches ), nameof( Ended ) ) );
    }

    /// <summary>
    /// __0 is Despawn's first argument, the tween being despawned; __state hands a value from this
    /// prefix to Ended.
    /// </summary>
    private static void Ending( Tween __0, out TelegraphHandler.TweenNotice __state )
    {
        var notice = Plugin.Instance?.Telegraph?.CaptureTween( __0 );
        // A null capture becomes the default notice, whose Kind of 0 makes Ended skip it.
        __state = notice ?? default;
        Plugin.Instance?.TrickDeduction?.OnTweenEnding( __0 );
        Plugin.Instance?.LockPicking?.OnTweenEnding( __0 );
        Plugin.Instance?.ClueRelevance?.OnTweenEnding( __0 );
    }

    private static void Ended( TelegraphHandler.TweenNotice __state )
    {
        // A default notice has Kind 0, which marks tweens the telegraph handler ignored.
        if( __state.Kind != 0 )
            Plugin.Instance?.Telegraph?.OnTweenEnded( __state );
    }
}
