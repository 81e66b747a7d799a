using UnityEngine;
using BelbeMex.Investigation;
using BelbeMex.SystemUi;

namespace BelbeMex.PointSelection;

internal sealed partial class PointSelectionHandler
{
    /// <summary>
    /// The puzzle can be read and driven only while its page is shown, owns input and takes it,
    /// and no dialogue or game block covers it. Each failed check is traced once by its reason.
    /// </summary>
    private bool Ready()
    {
        if (!IsActive) return Wait("inactive");
        if (!Application.isFocused) return Wait("unfocused");
        if (!UiAccess.Shown(_page!.transform)) return Wait("hidden");
        if (InvestigationAccess.CurrentGameBlockReason(_page) is { } block) return Wait(block);
        if (!UiAccess.HasInput(_page) && !UiAccess.HasNonexclusiveInput(_page)) return Wait("input_not_owned");
        if (_page.GetComponent<CanvasGroup>() is { } group && group && !group.interactable) return Wait("page_locked");
        if (DialogueShowing()) return Wait("dialogue");
        _wait = string.Empty;
        return true;
    }
}
