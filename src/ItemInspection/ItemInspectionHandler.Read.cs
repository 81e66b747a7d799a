using UnityEngine;
using BelbeMex.Exploration;
using BelbeMex.Investigation;
using BelbeMex.Localization;
using BelbeMex.Story;
using BelbeMex.SystemUi;
using static BelbeMex.ItemInspection.ItemInspectionAccess;
using Object = Il2CppSystem.Object;

namespace BelbeMex.ItemInspection;

internal sealed partial class ItemInspectionHandler {
    /// <summary>
    /// The inspection can be read and driven only while its page is shown and owns input, the
    /// back-button group takes input, no dialogue or game block covers it, and its scene, camera,
    /// pointer input and current view node are bound. The objects are looked up afresh on every
    /// check, since the game replaces them as the player moves between views.
    /// </summary>
    private bool Ready() {
        if (!Active) return Wait("inactive");
        if (!Application.isFocused) return Wait("unfocused");
        if (!UiAccess.Shown(_page!.transform)) return Wait("hidden");
        if (InvestigationAccess.CurrentGameBlockReason(_page) is { } block) return Wait(block);
        if (!InputOwned(_page)) return Wait("input_not_owned");
        if (!_backGroup || !_backGroup!.interactable) return Wait("input_group_locked");
        if ((UiAccess.StaticValue("HotFix_Project.UIDialogBase", "<IsShowing>k__BackingField")
            ?? throw new InvalidOperationException("Missing dialogue visibility")).Unbox<bool>()) return Wait("dialogue");
        _logic = Required(_page.viewModel, "logic");
        _scene = Required(_logic, "scene");
        _input = Required(_logic, "input");
        _root = Required(_logic, "currentHotSpot");
        _cameraModel = Required(_scene, "cameraController");
        _sceneView = UiAccess.ModelView(_scene) ?? throw new InvalidOperationException("Missing visible inspection scene");
        _camera = _sceneView.GetComponentInChildren<Camera>();
        if (!_camera || !_camera!.isActiveAndEnabled) return Wait("camera_inactive");
        _wait = string.Empty;
        return true;
    }

    /// <summary>
    /// Reads what the last input changed. Entering the page or a new view node gives the overview
    /// with its help; a repeat gives the overview and the part under the pointer; a hint gives
    /// the mechanism hint; browsing moves the pointer onto the previous or next part of the view;
    /// a turn of the view gives the new angles; a pointer move gives the part under it. Reads the
    /// player did not ask for are spoken only when something changed.
    /// </summary>
    private void ReadPending() {
        _pending = false;
        if (_stopped || !Ready()) { ClearPending(); return; }
        // While a direction is held the pointer or the view is still moving; its release queues
        // the read again.
        if (_held.Count > 0) return;
        var layerChanged = _root!.Pointer != _layer;
        if (layerChanged) {
            _layer = _root.Pointer;
            _selected = IntPtr.Zero;
            TraceContext();
        }
        var pointer = ItemInspectionAccess.Pointer();
        var browsed = false;
        string browseText = string.Empty;
        if (_browse != 0) {
            browsed = true;
            if (!Browse(_browse < 0, out pointer)) browseText = NoHitText(true);
        }
        var hit = CurrentHit(pointer);
        if (!browsed && hit is not null) _selected = hit.Pointer;
        string body = browseText.Length > 0 ? browseText
            : _hint ? MechanismHint(hit)
            : HitText(hit, pointer);
        if (!_entered || layerChanged || _repeat) {
            body = StoryText.Join(new[] { Overview(), NavigationHelp(), MechanismHelp(), _hint ? string.Empty : body }, "\n");
        } else if (_viewChanged && !_hint) {
            body = StoryText.Join(new[] { ViewAngles(), body }, "\n");
        }
        var asked = _manual || _repeat || _hint || browsed;
        var snapshot = $"{_layer}:{hit?.Pointer ?? IntPtr.Zero}:{body}";
        if (_entered && !asked && snapshot == _snapshot) { ClearPending(); return; }
        _entered = true;
        _snapshot = snapshot;
        _speech.Speak(body, asked);
        Trace($"ITEM_READ owner={_page!.GetInstanceID()} layer={_layer} hit={hit?.Pointer ?? IntPtr.Zero} manual={_manual} repeat={_repeat} hint={_hint} browse={_browse} length={body.Length}");
        ClearPending();
    }

    /// <summary>
    /// Puts the pointer on the previous or next part of the current view, in the game's own order,
    /// at the first sample point of the part's colliders that is on screen and that the game
    /// itself resolves to that part. False when no part can be reached.
    /// </summary>
    private bool Browse(bool previous, out Vector3 pointer) {
        var original = pointer = ItemInspectionAccess.Pointer();
        var parts = Candidates(_root!).Where(spot => Colliders(spot).Count > 0).ToList();
        if (parts.Count == 0) return false;
        var start = parts.FindIndex(spot => spot.Pointer == _selected);
        var index = start;
        for (var tried = 0; tried < parts.Count; tried++) {
            index = ExplorationText.Next(index, parts.Count, previous);
            var spot = parts[index];
            foreach (var collider in Colliders(spot))
                foreach (var sample in Samples(collider.bounds)) {
                    if (!Project(_camera!, sample, out var target)) continue;
                    Place(_input!, target);
                    if (Winner(_winner!, _root!, _camera!) is not { } winner || winner.Pointer != spot.Pointer) continue;
                    _selected = spot.Pointer;
                    pointer = target;
                    TraceInput($"browse index={index} of={parts.Count}");
                    return true;
                }
        }
        // No part could be reached, so the pointer goes back where the player left it.
        Place(_input!, original);
        return false;
    }
}
