using UnityEngine.UI;
using BelbeMex.SystemUi;

namespace BelbeMex.Exploration;

/// <summary>
/// Presses the game's own controls the way a click would, so the game's handlers (and any guard
/// wrapped around them) run exactly as for the player's click.
/// </summary>
internal static class InputUi
{
    /// <summary>
    /// Clicks the item's bound button; throws when the button is missing, hidden or not
    /// interactable, since a click on it would not reach the game.
    /// </summary>
    internal static void PressNativeClick(BaseView view)
    {
        var button = UiAccess.Binding<Button>(view, "button") ?? throw new InvalidOperationException("Missing native map button");
        if (!button.IsActive() || !button.IsInteractable()) throw new InvalidOperationException("Native map button cannot be clicked");
        button.onClick.Invoke();
    }
}

/// <summary>
/// Which of the add-on's exploration keys apply where.
/// </summary>
internal static class Controls
{
    /// <summary>
    /// The target-repeat key replays the last target cue only while the target list can be used;
    /// anywhere else in free movement it gives a short reminder of how to reach the targets.
    /// </summary>
    internal static bool QuickRepeatScope() => Plugin.Instance?.Exploration?.ControlsAvailable != true;
}
