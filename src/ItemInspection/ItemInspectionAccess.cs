/*
 * Helpers that read and drive an interpreted 3D item-inspection scene through ILRuntime and Il2Cpp
 * interop. Candidates gathers the hot spots of a root that passes CanPoint, and Colliders and
 * Samples turn each spot into world points. Project converts those points into a 1080-high pointer
 * space that Place can feed back to the input object. WinnerMethod resolves the interpreted
 * PointingHotSpot, and Winner invokes it to ask which spot the game itself would pick. Missing
 * bindings throw InvalidOperationException rather than returning defaults.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BasicFunction;
using Il2CppInterop.Runtime;
using BelbeMex.CursorAudio;
using BelbeMex.Investigation;
using BelbeMex.SystemUi;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BelbeMex.ItemInspection;

internal static class ItemInspectionAccess
{
    /// <summary>
    /// Returns the interpreted type's full name. A value that is not an ILTypeInstance, including
    /// an ordinary Il2Cpp object, throws instead of yielding null.
    /// </summary>
    internal static string TypeName(Il2CppSystem.Object instance)
    {
        return instance.TryCast<ILRuntime.Runtime.Intepreter.ILTypeInstance>()?.Type.FullName
            ?? throw new InvalidOperationException(
                "Inspection value is not an ILRuntime model");
    }

    /// <summary>
    /// Walks the interpreted type and each of its base types, so subclasses of FocusedHotSpot3D
    /// also qualify. Non-ILRuntime values give a null type and return false without throwing.
    /// </summary>
    internal static bool CanPoint(Il2CppSystem.Object instance)
    {
        ILRuntime.CLR.TypeSystem.IType? type = instance.TryCast<
            ILRuntime.Runtime.Intepreter.ILTypeInstance>()?.Type
            .Cast<ILRuntime.CLR.TypeSystem.IType>();
        for (; type is not null; type = type.BaseType)
        {
            if (type.FullName == "HotFix_Project.FocusedHotSpot3D") return true;
        }
        return false;
    }

    internal static Il2CppSystem.Object Required(Il2CppSystem.Object instance, string field)
    {
        return UiAccess.Value(instance, field)
            ?? throw new InvalidOperationException("Missing inspection binding " + field);
    }

    /// <summary>
    /// Scans every method of MiniGame3DUtil for a static PointingHotSpot with exactly the
    /// parameters (FocusedHotSpot3D, Camera) and the return type HotSpot3D. Overloads with other
    /// signatures are skipped. Zero matches throw MissingMethodException, and a second match
    /// throws, so the caller never binds an unintended overload.
    /// </summary>
    internal static ILRuntime.CLR.Method.IMethod WinnerMethod()
    {
        if (!MainEnter.Instance.appdomain.LoadedTypes.TryGetValue(
            "HotFix_Project.MiniGame3DUtil", out ILRuntime.CLR.TypeSystem.IType type))
            throw new MissingMethodException("Missing MiniGame3DUtil");
        Il2CppSystem.Collections.Generic.List<ILRuntime.CLR.Method.IMethod>? all
            = type.TryCast<ILRuntime.CLR.TypeSystem.ILType>()?.GetMethods();
        if (all is null) throw new InvalidOperationException("MiniGame3DUtil is not interpreted");
        ILRuntime.CLR.Method.IMethod? winner = null;
        for (int index = 0; index < all.Count; index++)
        {
            ILRuntime.CLR.Method.IMethod method = all[index];
            if (method.Name != "PointingHotSpot" || !method.IsStatic ||
                method.Parameters.Count != 2 ||
                method.Parameters[0].FullName != "HotFix_Project.FocusedHotSpot3D" ||
                method.Parameters[1].FullName != "UnityEngine.Camera" ||
                method.ReturnType.FullName != "HotFix_Project.HotSpot3D")
                continue;
            if (winner is not null) throw new InvalidOperationException(
                "Ambiguous inspection winner method");
            winner = method;
        }
        return winner ?? throw new MissingMethodException(
            "Missing exact inspection winner signature");
    }

    /// <summary>
    /// Invokes the static method with a null instance. Roots that fail CanPoint return null before
    /// any interpreted call is made.
    /// </summary>
    internal static Il2CppSystem.Object? Winner(ILRuntime.CLR.Method.IMethod method,
        Il2CppSystem.Object root, Camera camera)
    {
        if (!CanPoint(root)) return null;
        return MainEnter.Instance.appdomain.Invoke(method, null,
            new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<
                Il2CppSystem.Object>(new Il2CppSystem.Object[] { root, camera }));
    }

    internal static Vector3 Pointer()
    {
        // Reads the static VirtualMousePosition backing field of MiniGame3DUtil and unboxes it as
        // a Vector3. A null value throws.
        Il2CppSystem.Object pointer = UiAccess.StaticValue("HotFix_Project.MiniGame3DUtil",
            "<VirtualMousePosition>k__BackingField") ?? throw new InvalidOperationException(
                "Missing inspection virtual pointer");
        return pointer.Unbox<Vector3>();
    }

    internal static void Place(Il2CppSystem.Object input, Vector3 position)
    {
        // Passes the position and false to the input object's SetPointerPosition.
        InvestigationAccess.Invoke(input, "SetPointerPosition", position.BoxIl2CppObject(),
            false.BoxIl2CppObject());
    }

    internal static bool ButtonAt(Il2CppSystem.Object owner, string method, Vector3 pointer)
    {
        // The two hit tests take different argument types. InBackButton receives a Vector2, which
        // drops z, while InCloseButton receives the full Vector3. Any other name throws before the
        // call.
        Il2CppSystem.Object? hit = InvestigationAccess.Invoke(owner, method,
            method switch
            {
                "InBackButton" => ((Vector2)pointer).BoxIl2CppObject(),
                "InCloseButton" => pointer.BoxIl2CppObject(),
                _ => throw new InvalidOperationException("Unknown inspection button signature")
            });
        // A null result throws instead of being read as a miss.
        return hit?.Unbox<bool>() ?? throw new InvalidOperationException(
            "Missing inspection button hit result");
    }

    internal static List<Il2CppSystem.Object> Candidates(Il2CppSystem.Object root)
    {
        // Non-pointing roots yield an empty list rather than throwing on missing bindings.
        if (!CanPoint(root)) return new();
        List<Il2CppSystem.Object> all = UiAccess.Members(Required(root, "hotSpots"));
        Il2CppSystem.Object? slider = all.FirstOrDefault(spot =>
            TypeName(spot) == "HotFix_Project.ContinuousMoveHotSpot3D");
        // Once the continuous slider has been activated at least once, its last sub hot spot joins
        // the candidates, unless some sub spot is already listed. With sub spots [a, b, c] and
        // none of them in the list, only c is added.
        if (slider is not null && InvestigationAccess.Int(slider, "activatedTimes") >= 1)
        {
            List<Il2CppSystem.Object> sub = UiAccess.Members(Required(slider, "subHotSpots"));
            if (sub.Count > 0 && all.All(spot => !sub.Contains(spot))) all.Add(sub[sub.Count - 1]);
        }
        // Sorts ascending by each spot's sort value. OrderBy is stable, so equal values keep their
        // list order.
        return all.OrderBy(spot => InvestigationAccess.Int(spot, "sort")).ToList();
    }

    internal static List<Collider> Colliders(Il2CppSystem.Object spot)
    {
        // MultiHotSpot3D contributes every collider in its list that is alive, enabled and active
        // in the hierarchy. Other spots contribute at most their single hotSpotArea under the same
        // test. Unity's bool conversion also filters out destroyed objects and failed casts.
        if (TypeName(spot) == "HotFix_Project.MultiHotSpot3D")
            return UiAccess.Members(Required(spot, "colliders"))
                .Select(value => value.TryCast<Collider>()).Where(collider => collider
                    && collider!.enabled && collider.gameObject.activeInHierarchy)
                .Select(collider => collider!).ToList();
        Collider? one = UiAccess.Value(spot, "hotSpotArea")?.TryCast<Collider>();
        return one && one!.enabled && one.gameObject.activeInHierarchy
            ? new List<Collider> { one } : new List<Collider>();
    }

    /// <summary>
    /// Yields 15 points: the centre, six face points and eight corners. All are at 80 percent of
    /// the extents, so the samples stay inside the box. Extents (1, 2, 3) become (0.8, 1.6, 2.4),
    /// giving corners such as centre + (0.8, -1.6, 2.4).
    /// </summary>
    internal static IEnumerable<Vector3> Samples(Bounds bounds)
    {
        yield return bounds.center;
        Vector3 extents = bounds.extents * 0.8f;
        yield return bounds.center + new Vector3(extents.x, 0, 0);
        yield return bounds.center - new Vector3(extents.x, 0, 0);
        yield return bounds.center + new Vector3(0, extents.y, 0);
        yield return bounds.center - new Vector3(0, extents.y, 0);
        yield return bounds.center + new Vector3(0, 0, extents.z);
        yield return bounds.center - new Vector3(0, 0, extents.z);
        for (int x = -1; x <= 1; x += 2)
            for (int y = -1; y <= 1; y += 2)
                for (int z = -1; z <= 1; z += 2)
                    yield return bounds.center + new Vector3(
                        extents.x * x, extents.y * y, extents.z * z);
    }

    /// <summary>
    /// Scales screen pixels to a 1080-high space. At 3840x2160 the factor is 0.5, so screen point
    /// (1000, 600) becomes (500, 300). The point counts only if it is in front of the camera and
    /// inside its pixel rect, with x from 0 to the scaled width minus 30 and y from 45 to 1080; at
    /// 1920x1080 that allows x from 0 to 1890. The pointer is written even when false is returned.
    /// </summary>
    internal static bool Project(Camera camera, Vector3 world, out Vector3 pointer)
    {
        Vector3 projected = camera.WorldToScreenPoint(world);
        pointer = new Vector3(projected.x, projected.y, 0) * (1080f / Screen.height);
        return projected.z > 0 && camera.pixelRect.Contains(projected) &&
            pointer.x >= 0 && pointer.x <= Screen.width * (1080f / Screen.height) - 30 &&
            pointer.y >= 45 && pointer.y <= 1080;
    }
}
