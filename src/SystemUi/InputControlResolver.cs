using UnityEngine;

namespace BelbeMex.SystemUi;

internal static class InputControlResolver
{
    /// <summary>
    /// Whether the selection has moved off the one the event system started on, compared by
    /// pointer; such a move under keyboard navigation is read by the browse handler instead.
    /// </summary>
    internal static bool Changed(GameObject? first, GameObject? current) => first?.Pointer != current?.Pointer;
}
