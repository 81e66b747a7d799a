using System;
using System.Collections.Generic;
using System.Linq;
using BasicFunction;
using ILRuntime.CLR.TypeSystem;
using ILRuntime.Runtime.Intepreter;
using IL = Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
using ILArray = Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Object>;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.ModInterface;
using BelbeMex.Story;

namespace BelbeMex.SystemUi;

internal static class UiAccess
{
    /// <summary>
    /// Cache keyed by ILRuntime type pointer and field name, so two script types with the same
    /// field name never share an entry.
    /// </summary>
    private static readonly Dictionary<(nint Type, string Name), Il2CppSystem.Reflection.FieldInfo> Fields = new();

    /// <summary>
    /// Strips every "HotFix_Project." occurrence, so "HotFix_Project.BagPanel" compares as
    /// "BagPanel"; a null script name gives an empty string.
    /// </summary>
    internal static string Script(this BaseView view) => view.HotFixScriptName?.Replace("HotFix_Project.", string.Empty) ?? string.Empty;
    internal static bool Active(this BaseView view) => view && view.gameObject.activeInHierarchy;

    /// <summary>
    /// Returns null when the view has no bindings, no Unity-object binding has this name, or the
    /// bound object is not a T.
    /// </summary>
    internal static T? Binding<T>(this BaseView view, string name) where T : IL
    {
        if (view.customVariables is null) return null;
        for (var i = 0; i < view.customVariables.Count; i++)
        {
            var variable = view.customVariables[i];
            if (variable.isUnityObj && variable.name == name) return variable.unityObject?.TryCast<T>();
        }
        return null;
    }

    internal static Il2CppSystem.Object Value(this BaseView view, string name) =>
        Value(view.viewModel ?? throw new InvalidOperationException(Script(view) + " has no model"), name);

    internal static Il2CppSystem.Object Value(this Il2CppSystem.Object instance, string name)
    {
        // Only ILRuntime script instances are supported; any other object throws instead of
        // returning null.
        var owner = instance.TryCast<ILTypeInstance>() ?? throw new InvalidOperationException("UI value owner is not an ILRuntime instance");
        var key = (owner.Type.Pointer, name);
        if (Fields.TryGetValue(key, out var cached)) return cached.GetValue(owner);
        var flags = Il2CppSystem.Reflection.BindingFlags.Instance | Il2CppSystem.Reflection.BindingFlags.Public | Il2CppSystem.Reflection.BindingFlags.NonPublic;
        // Walks up the base types so inherited private fields are found; the first declaring type
        // that matches is cached.
        for (var type = owner.Type.ReflectionType; type is not null; type = type.BaseType)
        {
            var field = type.GetField(name, flags);
            if (field is null) continue;
            Fields[key] = field;
            return field.GetValue(owner);
        }
        // A field missing on every base type throws, so a renamed game field fails loudly instead
        // of reading as empty.
        throw new MissingFieldException(owner.Type.FullName, name);
    }

    internal static bool HasInput(this BaseView view)
    {
        if (!Active(view) || view.viewModel is null) return false;
        var manager = StaticValue("HotFix_Project.UserInput.UserInputManager", "_instance"); if (manager == null) return false;
        var stack = Members(Value(manager, "exclusiveListenerGroupStack"));
        // Only the top exclusive group can take input, and the view owns it only if its own model
        // is among that group's listeners, compared by pointer.
        return stack.Count > 0 && Members(Value(stack[^1], "listeners")).Any(listener => listener.Pointer == view.viewModel.Pointer);
    }

    internal static Il2CppSystem.Object? StaticValue(string owner, string field)
    {
        // Null when the script domain is not loaded yet or the type is unknown; a known type
        // without the field throws.
        if (MainEnter.Instance.appdomain is not { } appdomain || !appdomain.LoadedTypes.TryGetValue(owner, out var type)) return null;
        var flags = Il2CppSystem.Reflection.BindingFlags.Static | Il2CppSystem.Reflection.BindingFlags.Public | Il2CppSystem.Reflection.BindingFlags.NonPublic;
        return (type.ReflectionType.GetField(field, flags) ?? throw new MissingFieldException(owner, field)).GetValue(null);
    }

    internal static bool HasNonexclusiveInput(BaseView view) => NonexclusiveInputBlockReason(view) is null;

    /// <summary>
    /// Returns a short reason code, or null when the view may receive non-exclusive input.
    /// </summary>
    internal static string? NonexclusiveInputBlockReason(BaseView view)
    {
        if (!Active(view) || view.viewModel is null) return "input_owner_inactive";
        var manager = StaticValue("HotFix_Project.UserInput.UserInputManager", "_instance"); if (manager == null) return "input_manager_missing";
        // Any visible exclusive listener in any group blocks non-exclusive input; a missing
        // visibility result throws rather than counting as hidden.
        foreach (var group in Members(Value(manager, "exclusiveListenerGroupStack")))
            foreach (var listener in Members(Value(group, "listeners")))
                if (MainEnter.Instance.appdomain.Invoke("HotFix_Project.UserInput.UserInputManager", "IsVisible", manager, new ILArray(new Il2CppSystem.Object[] { listener })) is not { } visibleResult) throw new InvalidOperationException("Missing native input listener visibility result");
                else if (visibleResult.Unbox<bool>()) return "exclusive_listener_visible";
        if (Value(manager, "<CanDispatchNonExclusive>k__BackingField") is not { } known) throw new InvalidOperationException("Missing nonexclusive dispatch state");
        if (!known.Unbox<bool>()) return "nonexclusive_frame_blocked";
        if (!Members(Value(manager, "nonexclusiveListenerList")).Any(listener => listener.Pointer == view.viewModel.Pointer)) return "nonexclusive_listener_missing";
        return null;
    }

    internal static BaseView? Parent(this BaseView view, string script) => Parent(view.transform.parent, script);
    internal static BaseView? Parent(this Transform? node, string script)
    {
        while (node)
        {
            var view = node.GetComponent<BaseView>();
            if (view && Script(view) == script) return view;
            node = node.parent;
        }
        return null;
    }

    internal static BaseView? ModelView(this Il2CppSystem.Object? model, bool activeOnly = true)
    {
        if (model is null) return null;
        var view = Value(model, "baseView")?.TryCast<BaseView>();
        // The view must still point back to this same model, so a view already rebound to another
        // model is not returned.
        return view && (!activeOnly || Active(view)) && view.viewModel?.Pointer == model.Pointer ? view : null;
    }

    internal static List<Il2CppSystem.Object> DictionaryValues(Il2CppSystem.Object value)
    {
        var dictionary = value.TryCast<Il2CppSystem.Collections.IDictionary>() ?? throw new InvalidOperationException("UI registry is not IDictionary");
        var collection = dictionary.Values;
        var values = new ILArray(collection.Count);
        // Values are copied into a managed array first, then null entries are dropped.
        collection.CopyTo(values.Cast<Il2CppSystem.Array>(), 0);
        return values.Where(item => item is not null).ToList();
    }

    internal static bool KeyReserved(this KeyCode key, HashSet<string>? inputs = null)
    {
        var native = ModRuntime.Keys?.Resolve(key);
        // While a skip confirm or keypad action is pending, Enter stands for that action's
        // physical key.
        if ((key == KeyCode.Return || key == KeyCode.KeypadEnter) && ModRuntime.Keys?.CurrentAction is "skipConfirm" or "skipKeypad") native = ModRuntime.Keys.Physical(ModRuntime.Keys.CurrentAction);
        // With a key map loaded, a key it cannot resolve counts as reserved so the add-on never
        // takes it.
        if (ModRuntime.Keys is not null && native is null) return true;
        return NativeKeyReserved(native ?? key, inputs);
    }

    internal static bool NativeKeyReserved(KeyCode key, HashSet<string>? inputs = null)
    {
        // Without a loaded key config, every key counts as reserved.
        var config = VirtualControllerManager.Ins?.KeyConfig; if (!config || config.Params is null) return true;
        foreach (var arrows in new[] { config.BLeft, config.BRight, config.BRunWalk })
            if (arrows?.Any(value => value == key) == true) return true;
        for (var i = 0; i < config.Params.Length; i++)
        {
            // A null input set checks every operation; otherwise only the listed operations count.
            var param = config.Params[i]; if (param is null || inputs is not null && !inputs.Contains(param.Operate)) continue;
            if (param.BKey?.Any(value => value == key) == true) return true;
        }
        return false;
    }

    internal static List<Il2CppSystem.Object> Members(this Il2CppSystem.Object? value)
    {
        if (value is null) return new();
        var list = value.TryCast<Il2CppSystem.Collections.IList>() ?? throw new InvalidOperationException("UI members are not IList");
        var collection = value.TryCast<Il2CppSystem.Collections.ICollection>() ?? throw new InvalidOperationException("UI members are not ICollection");
        var members = new List<Il2CppSystem.Object>();
        // Count comes from ICollection and items from the IList indexer; null items are skipped,
        // so indices in the result can shift.
        for (var i = 0; i < collection.Count; i++) if (list[i] is { } item) members.Add(item);
        return members;
    }

    /// <summary>
    /// Hidden texts read as empty, so they drop out of joined labels.
    /// </summary>
    internal static string Label(this TMP_Text? text) =>
        text && Shown(text.transform) ? StoryText.Clean(text.text) : string.Empty;

    internal static string Label(this BaseView view, string name) => Label(Binding<TMP_Text>(view, name));
    internal static string ButtonText(Button button) =>
        StoryText.Join(button.GetComponentsInChildren<TextMeshProUGUI>(false).Select(text => Label(text)), " ");

    internal static bool Shown(this Transform? transform)
    {
        // An inactive object or a zero-alpha CanvasGroup anywhere up the chain hides the node;
        // partial alpha still counts as shown.
        for (var node = transform; node; node = node.parent)
        {
            if (!node.gameObject.activeInHierarchy) return false;
            var group = node.GetComponent<CanvasGroup>();
            if (group && group.alpha <= 0f) return false;
        }
        return true;
    }

    /// <summary>
    /// A selection that lies under a "SelectedFrame" view inside this view is the frame that
    /// follows the cursor, not an entry of the view.
    /// </summary>
    internal static bool IsFollower(this BaseView view, GameObject selection)
    {
        for (var node = selection.transform; node && node.Pointer != view.transform.Pointer; node = node.parent)
            if (node.GetComponent<BaseView>() is { } owner && owner && Script(owner) == "SelectedFrame") return true;
        return false;
    }

    /// <summary>
    /// Whether a move along the given direction is the named input's direction on this view: Right
    /// and Up point along the positive axes, Left and Down along the negative ones, and a view
    /// mirrored by a negative scale turns its axis round.
    /// </summary>
    internal static bool RelativeDirection(this BaseView view, string input, Vector2 direction)
    {
        var expected = input switch
        {
            "Right" => new Vector2(1f, 0f),
            "Left" => new Vector2(-1f, 0f),
            "Up" => new Vector2(0f, 1f),
            "Down" => new Vector2(0f, -1f),
            _ => Vector2.zero
        };
        var scale = view.transform.lossyScale;
        expected = new Vector2(scale.x < 0f ? -expected.x : expected.x, scale.y < 0f ? -expected.y : expected.y);
        return expected.x * direction.x + expected.y * direction.y > 0f;
    }

    /// <summary>
    /// Keyboard or pad navigation drives the selection: the event system sends navigation events,
    /// the game's controller takes input and no mouse button is held.
    /// </summary>
    internal static bool KeyboardNavigationActive(UnityEngine.EventSystems.EventSystem? system) =>
        system && system.sendNavigationEvents && VirtualControllerManager.Ins is { InputActivated: true } && !Input.GetMouseButton(0);

    internal static bool AtOriginalPosition(BaseView view, Transform body, string field) =>
        body.localPosition == (Value(view, field) ?? throw new InvalidOperationException("UI origin is unavailable")).Unbox<Vector3>();

    /// <summary>
    /// Failures already reported, by what was tried and on which object, so a repeating failure
    /// is logged once.
    /// </summary>
    private static readonly HashSet<(string, ulong)> Failures = new();

    private static void Failed(string what, ulong identity, Exception error)
    {
        if (Failures.Add((what, identity))) Plugin.Instance?.Log.LogWarning($"UI_ACCESS_FAILED what={what} identity={identity} {error}");
    }

    /// <summary>
    /// Runs an optional step; a failure is logged once for this step and object and reported as
    /// false instead of being thrown.
    /// </summary>
    internal static bool TryInvoke(Action action, string what, ulong identity)
    {
        try { action(); return true; }
        catch (Exception error) { Failed(what, identity, error); return false; }
    }

    /// <summary>
    /// Reads an optional value; a failure is logged once for this read and object and reported as
    /// false with a default value.
    /// </summary>
    internal static bool TryGet<T>(Func<T> read, string what, nint identity, out T value)
    {
        try { value = read(); return true; }
        catch (Exception error) { Failed(what, (ulong)identity, error); value = default!; return false; }
    }

    /// <summary>
    /// True while something else holds the input this view listens to.
    /// </summary>
    internal static bool InputBlocked(BaseView view) => NonexclusiveInputBlockReason(view) is not null;

    /// <summary>
    /// The view model of the page that owns the selected object, or zero with no selection.
    /// </summary>
    internal static nint CurrentEventObject() =>
        EventSystem.current?.currentSelectedGameObject is { } selected && selected
            && selected.transform.GetComponentInParent<BaseView>() is { } view && view
                ? view.viewModel?.Pointer ?? IntPtr.Zero : IntPtr.Zero;

    /// <summary>
    /// The nearest parent, the node itself included, that carries an active scroll view.
    /// </summary>
    internal static Transform? ActiveContainer(Transform node)
    {
        for (var current = node; current; current = current.parent!)
            if (current.GetComponent<ScrollRect>() is { } scroll && scroll.isActiveAndEnabled) return current;
        return null;
    }

    /// <summary>
    /// The world centre of what the node draws: the middle of its rect, or its position when it
    /// has no rect.
    /// </summary>
    internal static Vector3 RenderedCenter(Transform node)
    {
        if (node.TryCast<RectTransform>() is not { } rect) return node.position;
        var corners = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
        rect.GetWorldCorners(corners);
        return (corners[0] + corners[2]) * 0.5f;
    }

    /// <summary>
    /// True when a world point lies inside the rect as drawn on the canvas.
    /// </summary>
    internal static bool CanvasLineContains(this RectTransform rect, Vector3 world)
    {
        var local = rect.InverseTransformPoint(world);
        var bounds = rect.rect;
        return local.x >= bounds.xMin && local.x <= bounds.xMax && local.y >= bounds.yMin && local.y <= bounds.yMax;
    }

    /// <summary>
    /// A command object the script keeps under this name, or null when it keeps none.
    /// </summary>
    internal static Il2CppSystem.Object? Command(Il2CppSystem.Object owner, string name) => Value(owner, name);

    /// <summary>
    /// Runs a script command with its argument; the result says whether the command ran, null
    /// when it gave no answer.
    /// </summary>
    internal static bool? ExecuteCommand(Il2CppSystem.Object command, bool argument)
    {
        var typed = command.TryCast<ILTypeInstance>() ?? throw new InvalidOperationException("UI command is not an ILRuntime instance");
        return MainEnter.Instance.appdomain.Invoke(typed.Type.FullName, "Execute", command,
            new ILArray(new Il2CppSystem.Object[] { new Il2CppSystem.Boolean { m_value = argument }.BoxIl2CppObject() }))?.Unbox<bool>();
    }

    internal static string GameText(string tag)
    {
        // The second argument is passed as null; a null result cleans to the same text as an empty
        // one.
        return StoryText.Clean(MainEnter.Instance.appdomain.Invoke("HotFix_Project.Util", "GetUIText", null, new ILArray(new Il2CppSystem.Object[] { (Il2CppSystem.String)tag, null }))?.ToString());
    }
}
