using BasicFunction;
using Cinemachine;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using BelbeMex.SystemUi;

namespace BelbeMex.Exploration;

internal sealed partial class ExplorationHandler
{
    /// <summary>
    /// The target list counts as shown only while its container sits at the origin, so moving the
    /// container away silences the list and moving it back asks for a fresh read.
    /// </summary>
    internal void OnAnchoredPositionChanged(RectTransform rect)
    {
        if (!_rect || !rect || rect.Pointer != _rect!.Pointer)
            return;
        Guard(() =>
        {
            if (rect.anchoredPosition != Vector2.zero) Suspend();
            else _pending = true;
        });
    }

    /// <summary>
    /// Listens to the controller's taps and held operations and to the game events that take
    /// free movement away. Each source is attached once; a new controller replaces the old one.
    /// </summary>
    private void AttachControllerObservers()
    {
        var controller = VirtualControllerManager.Ins;
        if (controller && _controller?.Pointer != controller!.Pointer)
        {
            if (_controller && _tap != null)
                _controller!.EventCommonOperateTap -= _tap;
            if (_controller && _keep != null)
                _controller!.EventCommonOperate -= _keep;
            _controller = controller;
            _tap ??= DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>((Action<string>)OnNativeInput);
            // A held Up or Down keeps the list scrolling, so the focused target is read again
            // without counting as a fresh key press.
            _keep ??= DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>((Action<string>)(input => Guard(() =>
            {
                if (input is "Up" or "Down" && TargetsReady)
                    _pending = true;
            })));
            controller.EventCommonOperateTap += _tap;
            controller.EventCommonOperate += _keep;
        }
        if (_events == null && EventManager.Ins is { } events)
        {
            _events = events;
            _blocked = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<EventParam>>((Action<EventParam>)(_ => Guard(Suspend)));
            foreach (var name in new[] { "立绘开始", "PauseGame", "SceneChange" })
                events.AddListener(name, _blocked!);
        }
    }

    /// <summary>
    /// The room the player is in: the bounding shape of an active camera confiner that contains
    /// the player. Null when the player is in none.
    /// </summary>
    private Collider2D? CurrentArea(Scene scene, Vector2 position)
    {
        foreach (var confiner in UnityEngine.Object.FindObjectsOfType<CinemachineConfiner>())
        {
            if (!confiner.isActiveAndEnabled || confiner.m_BoundingShape2D is not { } area
                || !ContainsPlayer(area, scene, position))
                continue;
            if (_areaPointer != area.Pointer)
            {
                _areaPointer = area.Pointer;
                _floorPointer = IntPtr.Zero;
                TraceFloor($"EXPLORATION_AREA area={area.GetInstanceID()} scene={scene.handle}");
            }
            return area;
        }
        _areaPointer = IntPtr.Zero;
        TraceFloor($"EXPLORATION_AREA_UNAVAILABLE reason=player_outside_area scene={scene.handle}");
        return null;
    }

    /// <summary>
    /// The floor the player stands on inside the area: the solid colliders touching the bottom of
    /// the player's body, on the layer of the nearest of them. The body size and that layer are
    /// handed back for comparing targets. Null when the player stands on nothing.
    /// </summary>
    private HashSet<nint>? CurrentFloors(Scene scene, Collider2D? area, out Vector2 bodySize, out int floorLayer)
    {
        bodySize = default;
        floorLayer = -1;
        var body = BodyColliders(PlayerMain.Ins.Basic.Rigidbody);
        if (body.Length == 0)
        {
            TraceFloor("EXPLORATION_FLOOR_UNAVAILABLE reason=no_body");
            return null;
        }
        var bounds = body[0].bounds;
        for (var index = 1; index < body.Length; index++)
            bounds.Encapsulate(body[index].bounds);
        bodySize = bounds.size;
        var feet = (Vector2)bounds.center - Vector2.up * (bodySize.y / 2);
        var probe = Physics2D.OverlapBoxAll(feet,
            new Vector2(bodySize.x, 0) + Vector2.one * (2 * Physics2D.defaultContactOffset), 0, ~0)
            .Where(collider => collider && collider.isActiveAndEnabled && !collider.isTrigger
                && collider.gameObject.scene.handle == scene.handle
                && body.All(part => part.Pointer != collider.Pointer)
                && (!area || area!.Distance(collider) is { isValid: true, distance: <= 0 }))
            .ToArray();
        var ground = probe.OrderBy(collider => Math.Abs(collider.bounds.max.y - feet.y)).FirstOrDefault();
        if (!ground)
        {
            TraceFloor($"EXPLORATION_FLOOR_UNAVAILABLE reason=no_ground scene={scene.handle}");
            return null;
        }
        var layer = floorLayer = ground!.gameObject.layer;
        if (_floorPointer != ground.Pointer)
        {
            _floorPointer = ground.Pointer;
            TraceFloor($"EXPLORATION_FLOOR floor={ground.GetInstanceID()} layer={layer} scene={scene.handle}");
        }
        return probe.Where(collider => IsFloor(collider, scene, layer)).Select(collider => collider.Pointer).ToHashSet();
    }
}
