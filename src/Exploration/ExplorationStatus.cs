/*
 * Builds the state text for an interaction target from two parts. The first says whether the
 * target's dialog option has been read; it comes from the game's save manager. The second is a
 * note when the block is flagged as having new content. The read lookup first asks the hot-fix
 * appdomain for the object's scene path. It then queries the selected-option log with the active
 * scene name, that path and the object's name.
 */
using Interaction;
using UnityEngine.SceneManagement;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.Exploration;

internal static class ExplorationStatus {
    internal static string Read(InteractObject obj, InteractionBlock block) {
        var read = string.Empty;
        if (obj) {
            // If the save manager or its log cannot be reached, a localized "unavailable" state is
            // used instead of failing.
            var save = UiAccess.StaticValue("HotFix_Project.SaveManager", "instance");
            var selected = save is null ? null : UiAccess.Value(save!, "dialogOptionSelectedLogManager");
            if (selected is null) {
                read = Loc.Get("InteractionStateUnavailable");
            } else {
                // Unlike a missing log, a missing scene path or read result throws.
                var scene = MainEnter.Instance.appdomain.Invoke("HotFix_Project.Util",
                    "GetObjScenePath", null, new Il2CppReferenceArray<Il2CppSystem.Object>([obj]))?.ToString()
                    ?? throw new InvalidOperationException("Missing native interaction log path");
                bool wasRead = InvestigationAccess.Invoke(selected, "CheckDialogOptionHasBeenRead", [
                    (Il2CppSystem.String)SceneManager.GetActiveScene().name,
                    (Il2CppSystem.String)scene, (Il2CppSystem.String)obj.gameObject.name])?.Unbox<bool>()
                    ?? throw new InvalidOperationException("Missing native interaction read state");
                // Dialog and investigation targets get their own wording. Every other type falls
                // back to a generic read or unread key.
                read = Loc.Get(obj.type switch {
                    InteractionRule_Type.Dialog => wasRead ? "InteractionTalked" : "InteractionNotTalked",
                    InteractionRule_Type.Investigation => wasRead ? "InvestigationChecked" : "InteractionNotInvestigated",
                    _ => wasRead ? "InteractionRead" : "InteractionUnread"
                });
            }
        }
        // The freshness note does not depend on obj. When obj is falsy, read stays empty and is
        // still passed to the join.
        var freshness = block.hasNewMessage == VisualStateMachine.VAction_SetNPCStatus.NPCStatusType.New
            ? Loc.Get("InteractionNewContent") : string.Empty;
        return StoryText.Join([read, freshness], "，");
    }
}
