using System;
using System.Collections.Generic;
using System.Linq;
using BasicFunction;
using UnityEngine;
using BelbeMex.Localization;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.ReagentMixing;

internal sealed partial class ReagentMixingHandler
{
    /// <summary>
    /// The page is read only while its view and model are current, the window has focus, the page
    /// is shown, the controller takes input and the game dispatches nonexclusive input to the page.
    /// Its parts are bound on the first ready pass.
    /// </summary>
    private bool Ready()
    {
        if (!Active || _page!.viewModel?.Pointer != _owner) return Wait("page_inactive");
        if (!Application.isFocused || Plugin.Instance?.Pause?.IsPaused == true) return Wait("page_unfocused");
        if (!UiAccess.Shown(_page.transform)) return Wait("page_not_visible");
        if (VirtualControllerManager.Ins is not { InputActivated: true }) return Wait("controller_input_inactive");
        if (UiAccess.NonexclusiveInputBlockReason(_page) is { } reason) return Wait(reason);
        if (!_bound) Bind();
        return true;
    }

    private void Bind()
    {
        _serverView = Binding(_page!, "m_server");
        _operateView = Binding(_page!, "m_operate");
        _gamePadView = Binding(_page!, "m_gamePad");
        _drugArea = Binding(_page!, "m_drugArea");
        _weightArea = Binding(_page!, "m_weightArea");
        _tubeArea = Binding(_page!, "m_tubeArea");
        _liquidArea = Binding(_page!, "m_liquidArea");
        _recipeView = Binding(_page!, "m_recipe");
        _left = Binding(_page!, "m_leftTray");
        _right = Binding(_page!, "m_rightTray");
        _beaker = Binding(_page!, "m_beaker");
        _server = _serverView.viewModel ?? throw new InvalidOperationException("Missing reagent server model");
        _operate = _operateView.viewModel ?? throw new InvalidOperationException("Missing reagent operation model");
        _gamePad = _gamePadView.viewModel ?? throw new InvalidOperationException("Missing reagent cursor model");
        _cursor = UiAccess.Binding<RectTransform>(_gamePadView, "m_cursor") ?? throw new InvalidOperationException("Missing reagent cursor");
        _beakerRange = UiAccess.Binding<RectTransform>(_beaker, "m_range") ?? throw new InvalidOperationException("Missing reagent beaker range");
        _bound = true;
        Trace($"REAGENT_BOUND owner={_page!.GetInstanceID()}");
    }

    /// <summary>
    /// A finished page has nothing more to read: once the game reports success, the completion is
    /// spoken if the page was entered and the handler lets the page go, inside the callback that
    /// reported it.
    /// </summary>
    private bool RetireCompleted()
    {
        if (!_native || !_native!.Success) return false;
        if (_entered) _speech.Speak(Loc.Get("ReagentCompleted"), false);
        Trace($"REAGENT_RETIRED owner={_page?.GetInstanceID()}");
        Reset();
        return true;
    }

    /// <summary>The shown items of one kind on the page, by their script names.</summary>
    private List<BaseView> Items(string script) =>
        _page!.GetComponentsInChildren<BaseView>(false).Where(view => UiAccess.Script(view) == script && view.viewModel is not null).ToList();

    private string At(BaseView view) => Format("ReagentAt", Name(view), Location(view));

    /// <summary>
    /// Everything the cursor can be taken to: the items that can be picked up, except the carried
    /// one, then the places items go: the trays, the racks, the tubes and the beaker.
    /// </summary>
    private List<Target> Targets(Il2CppSystem.Object? carried)
    {
        var result = new List<Target>();
        foreach (var view in _bottles.Concat(_liquids)) AddTarget(result, carried, view);
        foreach (var view in _weights.Concat(Items("PeiYao_Drug"))) AddTarget(result, carried, view, At(view));
        AddTarget(result, carried, _left!, Loc.Get("ReagentLeftTray"), draggable: false);
        AddTarget(result, carried, _right!, Loc.Get("ReagentRightTray"), draggable: false);
        AddTarget(result, carried, _weightArea!, Loc.Get("ReagentWeightRack"), draggable: false);
        AddTarget(result, carried, _drugArea!, Loc.Get("ReagentDrugArea"), draggable: false);
        AddTarget(result, carried, _liquidArea!, Loc.Get("ReagentLiquidArea"), draggable: false);
        foreach (var view in _tubes) AddTarget(result, carried, view, draggable: false);
        AddTarget(result, carried, _beaker!, Loc.Get("ReagentBeaker"), _beakerRange, false);
        return result;
    }

    /// <summary>
    /// Reads the page for the pending request. The open recipe is read on its own. Browsing moves
    /// the cursor to the next or previous target. Otherwise the first read, a repeat, closing the
    /// recipe or a change of work area reads the area, what is held and what the cursor is on,
    /// with the help on the first read and on repeat; later reads speak the target after a cursor
    /// move, what is held after picking up or putting down, and the area when it changed.
    /// </summary>
    private void ReadPending()
    {
        _pending = false;
        if (_stopped || !Ready()) { ClearRequest(); return; }
        if (RetireCompleted()) return;
        _bottles = Items("PeiYao_DrugBottle");
        _liquids = Items("PeiYao_LiquidBottle");
        _weights = Items("PeiYao_RealWeight");
        _tubes = Items("PeiYao_TestTube");
        if (RecipeOpen())
        {
            if (!_recipeOpen || _repeat) Say(StoryText.Join([Loc.Get("ReagentRecipeOpened"), RecipeText()], "\n"), true);
            _recipeOpen = _entered = true;
            ClearRequest();
            return;
        }
        bool closed = _recipeOpen;
        _recipeOpen = false;
        var drag = Drag();
        var targets = Targets(drag);
        if (_browse != 0)
        {
            Browse(targets, drag, _browse < 0);
            _entered = true;
            ClearRequest();
            return;
        }
        // While a direction or the drag key is held the cursor or the item is still moving, so the
        // read waits for the release, which requests it again.
        if (_held.Count > 0 && !_repeat) return;
        // The work area shown on screen decides what the summary reads: the trays and the balance,
        // or the tubes.
        int area = Visible(Rect(_left!)) ? 0 : 1;
        string summary = Summary(area);
        string holding = Holding(drag);
        string current = Current(targets);
        IntPtr held = drag?.Pointer ?? IntPtr.Zero;
        string snapshot = $"{area}:{summary}";
        bool full = !_entered || _repeat || closed || area != _area;
        var parts = new List<string>();
        if (!_entered) parts.Add(Loc.Get("ReagentIntroduction"));
        if (full) parts.AddRange([summary, holding, current]);
        else
        {
            if (_cursorRead) parts.Add(current);
            if (held != _lastDrag) parts.Add(holding);
            if (snapshot != _snapshot) parts.Add(summary);
        }
        if (!_entered || _repeat) parts.Add(Help());
        Say(StoryText.Join(parts, "\n"), _repeat || _cursorRead || _action);
        Trace($"REAGENT_READ owner={_page!.GetInstanceID()} area={area} holding={held != IntPtr.Zero} full={full} cursor={_cursorRead} action={_action} repeat={_repeat}");
        _entered = true;
        _area = area;
        _snapshot = snapshot;
        _lastDrag = held;
        ClearRequest();
    }
}
