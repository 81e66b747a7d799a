using BasicFunction;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.Investigation;
using BelbeMex.SystemUi;

namespace BelbeMex.WeaponComparison;

internal sealed partial class WeaponComparisonHandler
{
    /// <summary>
    /// The page is read only while its view and model are current, the window has focus, no scene
    /// is loading or changing, the page is shown, the controller takes input and the game
    /// dispatches nonexclusive input to the page.
    /// </summary>
    private bool Ready()
    {
        if (!IsActive || _page!.viewModel?.Pointer != _model) return Wait("page_inactive");
        if (!Application.isFocused || Plugin.Instance?.Pause?.IsPaused == true) return Wait("page_unfocused");
        GameObject? loading = UiAccess.StaticValue("HotFix_Project.SceneLoadingScreenManager", "LoadingView")?.TryCast<GameObject>();
        if (loading && loading!.activeInHierarchy) return Wait("loading_view_active");
        Il2CppSystem.Object? scenes = UiAccess.StaticValue("HotFix_Project.SceneManager", "instance");
        if (scenes is null || InvestigationAccess.Bool(scenes, "IsChangeScene")) return Wait("scene_changing");
        if (!UiAccess.Shown(_page.transform)) return Wait("page_not_visible");
        if (VirtualControllerManager.Ins is not { InputActivated: true }) return Wait("controller_input_inactive");
        if (UiAccess.NonexclusiveInputBlockReason(_page) is { } reason) return Wait(reason);
        return true;
    }

    /// <summary>
    /// The weapons in the list, in list order, each with its data, its selection frame and its icon;
    /// null when a shown slot lacks one of them or one lies outside the page, so a half-built list is
    /// never read.
    /// </summary>
    private List<Candidate>? Candidates()
    {
        var result = new List<Candidate>();
        for (int i = 0; i < _root!.childCount; i++)
        {
            Transform slot = _root.GetChild(i);
            if (!slot.gameObject.activeInHierarchy) continue;
            LittleGames.WeaponItem? data = slot.GetComponent<LittleGames.WeaponItem>();
            SelectedFrame? frame = slot.GetComponentInChildren<SelectedFrame>(true);
            Image? icon = slot.GetComponent<Image>();
            if (Outside(data!) || Outside(frame!) || Outside(icon!)) return null;
            result.Add(new Candidate(result.Count, data!, frame!, icon!));
        }
        return result.Count == 0 ? null : result;
    }

    /// <summary>
    /// The weapon the keyboard cursor is on: the one whose selection frame is shown. Outside
    /// keyboard mode, or with no frame or more than one shown, there is none.
    /// </summary>
    private Candidate? Highlighted(List<Candidate> candidates)
    {
        if (!InvestigationAccess.ResultBool(_page!.viewModel!, "get_IsGamePadKeyboardMode")) return null;
        List<Candidate> shown = candidates.Where(c => c.Frame.isActiveAndEnabled && UiAccess.Shown(c.Frame.transform)).ToList();
        return shown.Count == 1 ? shown[0] : null;
    }
}
