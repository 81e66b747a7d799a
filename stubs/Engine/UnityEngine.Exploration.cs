// Stand-in for the engine members that the free-roam map, the investigation pictures, the 3D item
// inspection, the clue board and the point-selection pictures read: transform points, rect corners,
// scenes and layers, 2D colliders and the 2D physics queries, bounds, the camera projection, image
// fill, sprite and texture sizes, canvas alpha, button click events, sliders and scroll views.
// Positions follow the stand-in's plain model: no rotation or scale, a transform's world position is
// its parent's plus its local position, and one world unit is one screen pixel.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class RectTransform
    {
        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public partial struct Rect
    {
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);
        public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;
    }

    public partial struct Vector2
    {
        public static Vector2 up => new(0, 1);
        public float sqrMagnitude => x * x + y * y;
    }

    public partial struct Bounds
    {
        public void Encapsulate(Bounds other)
        {
            var low = new Vector3(MathF.Min(min.x, other.min.x), MathF.Min(min.y, other.min.y), MathF.Min(min.z, other.min.z));
            var high = new Vector3(MathF.Max(max.x, other.max.x), MathF.Max(max.y, other.max.y), MathF.Max(max.z, other.max.z));
            center = (low + high) * 0.5f;
            size = high - low;
        }
    }

    public sealed partial class GameObject
    {
        public int layer { get; set; }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>Bounds in world space: the size around the transform's position.</summary>
        public Vector3 size { get; set; } = Vector3.one;
        public Bounds bounds => new(transform.position, size);
    }

    public partial class Collider2D
    {
        public bool isTrigger { get; set; }
        /// <summary>Size of the collider's box, centred on its transform.</summary>
        public Vector2 size { get; set; } = Vector2.one;
        public Vector2 offset { get; set; }
        public Rigidbody2D? attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        public Bounds bounds => new((Vector2)transform.position + offset, size);
        public bool OverlapPoint(Vector2 point)
        {
            var b = bounds;
            return point.x >= b.min.x && point.x <= b.max.x && point.y >= b.min.y && point.y <= b.max.y;
        }
        public Vector2 ClosestPoint(Vector2 point)
        {
            var b = bounds;
            return new(Math.Clamp(point.x, b.min.x, b.max.x), Math.Clamp(point.y, b.min.y, b.max.y));
        }
        /// <summary>The gap between two box colliders; zero or less when they touch or overlap.</summary>
        public ColliderDistance2D Distance(Collider2D other)
        {
            var a = bounds;
            var b = other.bounds;
            var dx = MathF.Max(a.min.x - b.max.x, b.min.x - a.max.x);
            var dy = MathF.Max(a.min.y - b.max.y, b.min.y - a.max.y);
            var distance = dx > 0 && dy > 0 ? MathF.Sqrt(dx * dx + dy * dy) : MathF.Max(dx, dy);
            return new ColliderDistance2D { isValid = float.IsFinite(distance), distance = distance };
        }
    }

    public partial struct ColliderDistance2D
    {
        public bool isValid;
        public float distance;
    }

    public partial struct RaycastHit2D
    {
        public Collider2D collider;
        public float fraction;
    }

    /// <summary>2D physics queries over the active, enabled box colliders of the stand-in scene.</summary>
    public static partial class Physics2D
    {
        private static readonly HashSet<(int, int)> IgnoredLayers = new();
        private static readonly HashSet<(nint, nint)> IgnoredPairs = new();
        public static float defaultContactOffset { get; set; } = 0.01f;

        private static IEnumerable<Collider2D> Live(int layerMask) =>
            Object.FindObjectsOfType<Collider2D>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0);

        public static Il2CppReferenceArray<Collider2D> OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask)
        {
            var low = point - size * 0.5f;
            var high = point + size * 0.5f;
            return Live(layerMask).Where(c =>
            {
                var b = c.bounds;
                return b.max.x >= low.x && b.min.x <= high.x && b.max.y >= low.y && b.min.y <= high.y;
            }).ToArray();
        }

        /// <summary>Every collider the segment crosses, nearest first, with the fraction of the segment where it enters.</summary>
        public static RaycastHit2D[] LinecastAll(Vector2 start, Vector2 end, int layerMask)
        {
            var hits = new List<RaycastHit2D>();
            foreach (var collider in Live(layerMask))
            {
                var b = collider.bounds;
                float enter = 0, exit = 1;
                if (Clip(start.x, end.x - start.x, b.min.x, b.max.x, ref enter, ref exit)
                    && Clip(start.y, end.y - start.y, b.min.y, b.max.y, ref enter, ref exit))
                    hits.Add(new RaycastHit2D { collider = collider, fraction = enter });
            }
            return hits.OrderBy(hit => hit.fraction).ToArray();
        }

        private static bool Clip(float origin, float delta, float low, float high, ref float enter, ref float exit)
        {
            if (delta == 0) return origin >= low && origin <= high;
            var a = (low - origin) / delta;
            var b = (high - origin) / delta;
            enter = MathF.Max(enter, MathF.Min(a, b));
            exit = MathF.Min(exit, MathF.Max(a, b));
            return enter <= exit;
        }

        public static bool GetIgnoreLayerCollision(int first, int second) =>
            IgnoredLayers.Contains((first, second)) || IgnoredLayers.Contains((second, first));
        public static void IgnoreLayerCollision(int first, int second, bool ignore = true)
        {
            if (ignore) IgnoredLayers.Add((first, second)); else { IgnoredLayers.Remove((first, second)); IgnoredLayers.Remove((second, first)); }
        }
        public static bool GetIgnoreCollision(Collider2D first, Collider2D second) =>
            IgnoredPairs.Contains((first.Pointer, second.Pointer)) || IgnoredPairs.Contains((second.Pointer, first.Pointer));
        public static void IgnoreCollision(Collider2D first, Collider2D second, bool ignore = true)
        {
            if (ignore) IgnoredPairs.Add((first.Pointer, second.Pointer));
            else { IgnoredPairs.Remove((first.Pointer, second.Pointer)); IgnoredPairs.Remove((second.Pointer, first.Pointer)); }
        }
    }

    public partial class Camera
    {
        /// <summary>A camera looking along +z from its position: x and y map one to one, z is the depth.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var local = world - transform.position;
            return new Vector3(local.x + Screen.width / 2f, local.y + Screen.height / 2f, local.z);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        public int handle { get; set; }
        public string name { get; set; }
        public bool isLoaded { get; set; }
        public bool IsValid() => handle != 0;
    }

    public static partial class SceneManager
    {
        private static Scene _active = new() { handle = 1, name = "StandInScene", isLoaded = true };
        public static Scene GetActiveScene() => _active;
        /// <summary>Makes a loaded scene the active one; objects made afterwards belong to it.</summary>
        public static void SetActiveScene(Scene scene) => _active = scene;
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic
    {
        public bool raycastTarget { get; set; } = true;
    }

    public partial class Image
    {
        private float _fillAmount = 1f;
        public float fillAmount
        {
            get => _fillAmount;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _fillAmount = Math.Clamp(value, 0f, 1f);
        }
    }

    public partial class ScrollRect
    {
        /// <summary>The viewport, or the scroll view's own rect when it has none.</summary>
        public RectTransform viewRect => viewport ? viewport! : (RectTransform)transform;
    }
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }
}
