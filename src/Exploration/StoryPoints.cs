using System.Collections;
using UnityEngine.SceneManagement;
using BelbeMex.Localization;
using Il2CppInterop.Runtime;
using BelbeMex.SystemUi;

namespace BelbeMex.Exploration;

/// <summary>
/// Reads interpreted state-machine objects by field name to tell whether a story point leads into
/// dialogue.
/// </summary>
internal static class StoryPoints
{
    private const string Namespace = "HotFix_Project.VStateMachine.";

    private static string? TypeName(Il2CppSystem.Object? value) =>
        value?.TryCast<ILRuntime.Runtime.Intepreter.ILTypeInstance>()?.Type.FullName;

    private static bool Flag(Il2CppSystem.Object value, string field) =>
        (UiAccess.Value(value, field) ?? throw new InvalidOperationException("Missing story point flag " + field)).Unbox<bool>();

    private static int RunningStatus(Il2CppSystem.Object machine) =>
        (UiAccess.Value(machine, "CurrentRuningsStatus")
            ?? throw new InvalidOperationException("Missing story point running status")).Unbox<int>();

    /// <summary>
    /// Only DialogNormalNew and AutoChat states count; any other destination type has no dialogue.
    /// </summary>
    private static bool HasDialogue(Il2CppSystem.Object destination)
    {
        var type = TypeName(destination);
        var name = type == Namespace + "VState_DialogNormalNew" ? "dialogItems"
            : type == Namespace + "VState_AutoChat" ? "autoChatItems" : null;
        if (name == null) return false;
        // A missing or non-collection list throws rather than reading as empty, so a renamed field
        // is not mistaken for an empty list.
        var items = UiAccess.Value(destination, name)?.TryCast<Il2CppSystem.Collections.ICollection>()
            ?? throw new InvalidOperationException("Missing story point dialogue list");
        return items.Count > 0;
    }

    /// <summary>
    /// The scene's story points: for every running state machine of the scene flow, the state it
    /// waits in, when that state waits on an interaction block of this scene and leads into
    /// dialogue. Each point is the block with the state as its registration.
    /// </summary>
    internal static List<(InteractionBlock Block, nint Registration)> Read(Scene scene)
    {
        var points = new List<(InteractionBlock Block, nint Registration)>();
        var flow = UiAccess.StaticValue("HotFix_Project.VStateMachine.SceneVStateMachinableManager", "Ins");
        if (flow is null) return points;
        foreach (var machine in UiAccess.Members(UiAccess.Value(flow, "machines")))
        {
            // Status 1 is a machine that is running; a stopped or finished one offers no point.
            if (RunningStatus(machine) != 1) continue;
            var state = UiAccess.Value(machine, "<CurState>k__BackingField");
            if (state is null || TypeName(state) is not { } type || !type.StartsWith(Namespace, StringComparison.Ordinal)
                || !Flag(state, "waitInteraction")) continue;
            var block = UiAccess.Value(state, "interactionBlock")?.TryCast<InteractionBlock>();
            if (!block || block!.gameObject.scene.handle != scene.handle) continue;
            if (UiAccess.Value(state, "nextState") is not { } destination || !HasDialogue(destination)) continue;
            points.Add((block, state.Pointer));
        }
        return points;
    }
}
