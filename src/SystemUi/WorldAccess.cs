/*
 * Decides whether the game world is free for the player, returning the first reason it is not or
 * null when nothing blocks. Checks run in a fixed order: mod pause, the game controller's state,
 * the player's interact state, six scripted panels, then timelines and temporary UI. Script state
 * is read through UiAccess.StaticValue and the script domain.
 */
using System;
using Player;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BelbeMex.SystemUi;

internal static class WorldAccess
{
    internal static string? BlockReason()
    {
        if (Plugin.Instance?.Pause?.IsPaused == true) return "mod_paused";
        var game = UiAccess.StaticValue("HotFix_Project.GameController", "Instance");
        if (game is null || Investigation.InvestigationAccess.Bool(game, "paused")) return "game_paused_or_missing";
        var player = PlayerMain.Ins;
        if (!player || player.Basic is null || player.Basic.HasExpandState(Player.PlayerBasic.ExpandState.Interact)) return "player_interacting";
        // The first panel found showing, in this list's order, names the reason, such as
        // "foreground_BagPanel"; a showing flag that reads as null throws rather than being
        // skipped.
        foreach (var name in new[] { "UIDialogBase", "MiNiGameBaseModel", "UIColoredScreenWithText", "SubmitPanel", "ExhibitDetailPanel", "BagPanel" })
            if (UiAccess.StaticValue("HotFix_Project." + name, "<IsShowing>k__BackingField") is not { } result) throw new InvalidOperationException("Missing world display state: " + name);
            else if (result.Unbox<bool>()) return "foreground_" + name;
        // A missing timeline manager does not block; only one that is present and reports a
        // timeline showing does.
        if (UiAccess.StaticValue("HotFix_Project.TimelineManager", "instance") is { } timeline &&
            Investigation.InvestigationAccess.ResultBool(timeline, "get_IsAnyTimelineShowing")) return "timeline_showing";
        if (MainEnter.Instance.appdomain.Invoke("HotFix_Project.UITemporaryManager", "get_AnyTemporaryUIShowing", null, new Il2CppReferenceArray<Il2CppSystem.Object>(0)) is not { } temporary) throw new InvalidOperationException("Missing temporary UI state");
        // Null is returned only after every check above has passed.
        return temporary.Unbox<bool>() ? "temporary_ui_showing" : null;
    }
}
