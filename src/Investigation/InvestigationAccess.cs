/*
 * Lets callers reach game objects that run inside the ILRuntime interpreter. It invokes their
 * methods by name through the app domain, reads boxed fields and unboxes them, writes the
 * indicator's cursor field through reflection and runs a hit test that returns its result through
 * a by-reference argument. Missing fields and method results throw instead of reading as false or
 * zero, so callers can treat any exception as broken game state. Bounds turns a center-and-size
 * pair or a Rect into edge form. CurrentGameBlockReason chains these reads into ordered checks and
 * returns the first reason input is blocked.
 */
using BasicFunction;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppSystem.Collections.Generic;
using ILRuntime.CLR.Method;
using ILRuntime.Runtime.Intepreter;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.SystemUi;

namespace BelbeMex.Investigation;

/// <summary>
/// Adapts ILRuntime call and argument conventions to the game's own members.
/// </summary>
internal static class InvestigationAccess
{
    internal static Il2CppSystem.Object Invoke(Il2CppSystem.Object instance, string method, params Il2CppSystem.Object[] args)
    {
        // The app domain call needs the interpreted type's full name, so a plain native object is
        // rejected here instead of failing inside the interpreter.
        var typed = instance.TryCast<ILTypeInstance>() ?? throw new InvalidOperationException("Investigation owner is not an ILRuntime instance");
        return MainEnter.Instance.appdomain.Invoke(typed.Type.FullName, method, instance,
            new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Object>(args));
    }

    /// <summary>
    /// A null from UiAccess.Value throws with the field name. Without that, an absent state field
    /// would silently unbox as false.
    /// </summary>
    internal static bool Bool(Il2CppSystem.Object instance, string field) =>
        (UiAccess.Value(instance, field) ?? throw new InvalidOperationException("Missing investigation state " + field)).Unbox<bool>();

    internal static bool ResultBool(Il2CppSystem.Object instance, string method) =>
        (Invoke(instance, method) ?? throw new InvalidOperationException("Missing investigation result " + method)).Unbox<bool>();

    internal static int Int(Il2CppSystem.Object instance, string field) =>
        (UiAccess.Value(instance, field) ?? throw new InvalidOperationException("Missing investigation state " + field)).Unbox<int>();

    internal static T Struct<T>(Il2CppSystem.Object instance, string field) where T : unmanaged =>
        (UiAccess.Value(instance, field) ?? throw new InvalidOperationException("Missing investigation geometry " + field)).Unbox<T>();

    internal static void SetCursor(Il2CppSystem.Object indicator, Vector3 position)
    {
        var typed = indicator.TryCast<ILTypeInstance>() ?? throw new InvalidOperationException("Missing native investigation indicator");
        // The field is looked up on every call among public instance fields of the interpreted
        // type, and the position is boxed before it is written.
        const Il2CppSystem.Reflection.BindingFlags flags = Il2CppSystem.Reflection.BindingFlags.Public | Il2CppSystem.Reflection.BindingFlags.Instance;
        (typed.Type.ReflectionType.GetField("virtualMousePosition", flags)
            ?? throw new MissingFieldException("MiniGameIndicatorController.virtualMousePosition")).SetValue(typed, position.BoxIl2CppObject());
    }

    /// <summary>Calls InRange through the ILRuntime interpreter and returns the winning area, if any.</summary>
    internal static Il2CppSystem.Object? Winner(Il2CppSystem.Object data, Vector2 position)
    {
        var typed = data.TryCast<ILTypeInstance>() ?? throw new InvalidOperationException("Missing native investigation data");
        // This looks up the interpreted InRange overload that takes two parameters. Without it no
        // hit test is possible, so it throws.
        IMethod? method = typed.Type.GetMethod("InRange", 2, false);
        if (method == null) throw new MissingMethodException("LittleGameXianChangKanChaData.InRange");
        var context = MainEnter.Instance.appdomain.BeginInvoke(method);
        try
        {
            // The first push is a null placeholder in stack slot 0. PushReference(0) later passes
            // that slot by reference as InRange's second argument, and InRange writes the winning
            // area into it.
            context.PushObject(null, true);
            context.PushObject(typed, true);
            context.PushObject(position.BoxIl2CppObject(), true);
            context.PushReference(0);
            context.Invoke();
            // When InRange returns false, slot 0 is ignored and the result is null. The finally
            // block disposes the context even when Invoke throws.
            return context.ReadBool() ? context.ReadObject<Il2CppSystem.Object>(0) : null;
        }
        finally { context.Dispose(); }
    }

    /// <summary>Invokes SetPosWithScreenPos on the magnifier.</summary>
    internal static void PlaceMagnifier(Il2CppSystem.Object magnifier, RectTransform content, Il2CppSystem.Object background, Vector2 screen) =>
        Invoke(magnifier, "SetPosWithScreenPos", content, background, screen.BoxIl2CppObject(), new Il2CppSystem.Boolean { m_value = false }.BoxIl2CppObject());

    /// <summary>
    /// The position is the center. For example, Pos (10,20) with Size (4,6) gives left 8, bottom
    /// 17, right 12, top 23, computed in double.
    /// </summary>
    internal static AreaBounds Bounds(Vector2 position, Vector2 size) => new(
        position.x - size.x / 2.0, position.y - size.y / 2.0,
        position.x + size.x / 2.0, position.y + size.y / 2.0);

    /// <summary>
    /// A Rect's min and max edges are already in the Left, Bottom, Right, Top order that AreaBounds
    /// expects.
    /// </summary>
    internal static AreaBounds Bounds(Rect rect) => new(rect.xMin, rect.yMin, rect.xMax, rect.yMax);

    /// <summary>
    /// Why the game cannot take input on a mini-game page right now, or null when it can: the
    /// page is gone, the add-on or the game is paused, a timeline plays or a temporary panel is
    /// up. Missing game state throws rather than reading as free.
    /// </summary>
    internal static string? CurrentGameBlockReason(BaseView page)
    {
        // The checks run in order and the first one that fails supplies the returned code, so a
        // paused add-on is reported before a paused game.
        if (!UiAccess.Active(page)) return "page_inactive";
        if (Plugin.Instance?.Pause?.IsPaused == true) return "mod_paused";
        var game = UiAccess.StaticValue("HotFix_Project.GameController", "Instance");
        // A missing GameController instance returns a reason here instead of throwing. A missing
        // paused field still throws inside Bool.
        if (game is null || Bool(game, "paused")) return "game_paused_or_missing";
        // When no TimelineManager instance exists, the timeline check is skipped.
        if (UiAccess.StaticValue("HotFix_Project.TimelineManager", "instance") is { } timeline
            && ResultBool(timeline, "get_IsAnyTimelineShowing")) return "timeline_showing";
        // The temporary UI manager is called statically with no instance and an empty argument
        // array. A null result throws.
        var temporary = MainEnter.Instance.appdomain.Invoke("HotFix_Project.UITemporaryManager", "get_AnyTemporaryUIShowing", null,
            new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Object>(0))
            ?? throw new InvalidOperationException("Missing temporary UI state");
        return temporary.Unbox<bool>() ? "temporary_ui_showing" : null;
    }
}
