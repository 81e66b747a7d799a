using BasicFunction;
using UnityEngine;

namespace BelbeMex.Localization;

/// <summary>
/// The game's input operations by the names its key config gives them, and whether one of them is
/// held in this frame.
/// </summary>
internal static class InputCatalog
{
    internal const string Left = "Left";

    /// <summary>
    /// True while any key bound to the operation is down; without a key config nothing counts as
    /// held.
    /// </summary>
    internal static bool IsDown(string operation)
    {
        var config = VirtualControllerManager.Ins?.KeyConfig;
        if (!config || config!.Params is null) return false;
        return config.Params.Any(parameter => parameter is not null && parameter.Operate == operation
            && parameter.BKey?.Any(key => key != KeyCode.None && Input.GetKey(key)) == true);
    }
}
