using System.Collections;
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
}
