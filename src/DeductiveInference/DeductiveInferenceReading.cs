using BasicFunction;
using UnityEngine;
using UnityEngine.UI;
using BelbeMex.Localization;
using BelbeMex.Story;
using BelbeMex.SystemUi;

namespace BelbeMex.DeductiveInference;

internal sealed partial class DeductiveInferenceHandler
{
    /// <summary>
    /// The board is in front while its view is shown, the window has focus, the add-on is not paused
    /// and the board holds the game's input.
    /// </summary>
    private bool Foreground() => Active && Application.isFocused && Plugin.Instance?.Pause?.IsPaused != true &&
        UiAccess.Shown(_view!.transform) && UiAccess.HasInput(_view);

    /// <summary>
    /// The nodes of the brain map, in the order they are laid out in the scroll area.
    /// </summary>
    private List<BaseView> Nodes()
    {
        var root = _scroll!.content ? _scroll.content!.transform : _scroll.transform;
        return root.GetComponentsInChildren<BaseView>(false)
            .Where(node => node.viewModel is not null && UiAccess.Binding<Image>(node, "SelectImage") is not null).ToList();
    }

    /// <summary>
    /// Reads the board for the pending request: the scene picture while the scene is open, else the
    /// selected node and the controls. The first read, a repeat, a return from a pause or a switch
    /// between board and scene reads everything with the help; later reads speak only what changed,
    /// and a move always speaks the node.
    /// </summary>
    private void ReadPending()
    {
        _pending = false;
        if (_stopped) { ClearRequest(); return; }
        if (!Foreground()) { Suspend(); return; }
        if (!_scroll || !_scene || !_cannot || !_scale)
        {
            if (!_unavailable || _repeat) Say(Loc.Get("DeductiveUnavailable"), _repeat);
            _unavailable = true;
            ClearRequest();
            return;
        }
        _verified ??= VerifySources();
        bool scene = _scene!.activeInHierarchy;
        bool full = !_entered || _repeat || _suspended || scene != _inScene;
        var parts = new List<string>();
        if (!_entered) parts.Add(Loc.Get("DeductiveIntroduction"));
        if (scene)
        {
            if (full) parts.Add(Picture() ? Loc.Get("TrickScenePicture") : Loc.Get("DeductivePictureUnavailable"));
        }
        else
        {
            // The selected node is the one whose selection image is shown; none, or more than one,
            // means the selection is still moving and nothing is read as selected.
            var selected = Nodes().Where(node => UiAccess.Binding<Image>(node, "SelectImage") is { } image &&
                image.isActiveAndEnabled && UiAccess.Shown(image.transform)).ToList();
            var node = selected.Count == 1 ? selected[0] : null;
            string nodeText = node is null ? Loc.Get("DeductiveNoSelection") : NodeText(node);
            string controls = Controls();
            nint pointer = node?.Pointer ?? nint.Zero;
            if (full || _manual || nodeText != _nodeText || pointer != _selected) parts.Add(nodeText);
            if (full || controls != _controls) parts.Add(controls);
            _nodeText = nodeText;
            _controls = controls;
            _selected = pointer;
        }
        if (full) parts.Add(Help(scene));
        string text = StoryText.Join(parts, "\n");
        if (text.Length > 0)
        {
            Say(text, _manual || _repeat);
            Trace($"DEDUCTIVE_READ owner={_view!.GetInstanceID()} scene={scene} manual={_manual} repeat={_repeat} full={full}");
        }
        _unavailable = false;
        _entered = true;
        _inScene = scene;
        _suspended = false;
        ClearRequest();
    }
}
