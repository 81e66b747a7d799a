// Stand-in for the engine members that the chase, stealth, lock-picking and telegraph mini-games
// read: points mapped between local and page space, colliders' boxes, renderers' bounds and
// visibility, the main orthographic camera and its viewport, canvases, images and their sprites,
// inherited alpha, scenes and layers, text assets. Nothing is rendered: bounds, sprites and
// camera settings are what a run or a test sets.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public partial class Transform
    {
        public Vector3 lossyScale
        {
            get
            {
                var scale = localScale;
                for (var node = parent; node is not null; node = node.parent)
                    scale = new Vector3(scale.x * node.localScale.x, scale.y * node.localScale.y, scale.z * node.localScale.z);
                return scale;
            }
        }

        /// <summary>A local point in world space: scaled by the lossy scale, then moved to the position.</summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            var scale = lossyScale;
            return position + new Vector3(point.x * scale.x, point.y * scale.y, point.z * scale.z);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var scale = lossyScale;
            var offset = point - position;
            return new Vector3(offset.x / scale.x, offset.y / scale.y, scale.z == 0 ? 0 : offset.z / scale.z);
        }
    }

    public partial class RectTransform
    {
        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Il2CppStructArray<Vector3> fourCornersArray)
        {
            var area = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(area.xMin, area.yMin));
            fourCornersArray[1] = TransformPoint(new Vector3(area.xMin, area.yMax));
            fourCornersArray[2] = TransformPoint(new Vector3(area.xMax, area.yMax));
            fourCornersArray[3] = TransformPoint(new Vector3(area.xMax, area.yMin));
        }
    }

    public sealed partial class GameObject
    {
        public int layer { get; set; }
        /// <summary>Every object of the stand-in lives in the one loaded scene.</summary>
        public SceneManagement.Scene scene => SceneManagement.Scene.Loaded;
    }

    public partial struct Vector3
    {
        public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
    }

    public partial struct Rect
    {
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);
        public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;
        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object? other) => other is Rect rect && rect == this;
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
    }

    public partial struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public static partial class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }

    public partial class BoxCollider2D
    {
        public Vector2 offset { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
    }

    public partial class Renderer
    {
        public bool enabled { get; set; } = true;
        public Bounds bounds { get; set; }
        /// <summary>Nothing is culled by the stand-in: an enabled renderer on an active object is visible.</summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
    }

    public partial class Mesh
    {
        public Vector3[] vertices { get; set; } = System.Array.Empty<Vector3>();
        public int vertexCount => vertices.Length;
        public Bounds bounds { get; set; }
    }

    public partial class Texture
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public partial class Sprite
    {
        public Rect rect { get; set; }
        public Texture2D? texture { get; set; }
    }

    public partial class TextAsset : Object
    {
        public TextAsset() { }
        public TextAsset(string text) => this.text = text;
        public string text { get; } = string.Empty;
    }

    public partial class CanvasRenderer
    {
        /// <summary>The product of the canvas groups' alphas from this object up to the root.</summary>
        public float GetInheritedAlpha()
        {
            var alpha = 1f;
            for (var node = transform; node is not null; node = node.parent)
                if (node.gameObject.GetComponent<CanvasGroup>() is { } group) alpha *= group.alpha;
            return alpha;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public partial class Canvas
    {
        public RenderMode renderMode { get; set; }
        public Camera? worldCamera { get; set; }
    }

    public partial class Camera
    {
        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera? main => FindObjectsOfType<Camera>().FirstOrDefault(camera => camera.enabled && camera.tag == "MainCamera");
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Rect pixelRect { get; set; } = new(0, 0, Screen.width, Screen.height);

        /// <summary>
        /// A world point in viewport space (0..1 across the view, z the distance in front), for an
        /// orthographic camera looking along +z from its position.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var offset = position - transform.position;
            var halfHeight = orthographicSize;
            var halfWidth = pixelRect.height > 0 ? halfHeight * pixelRect.width / pixelRect.height : halfHeight;
            return new Vector3(offset.x / (2 * halfWidth) + 0.5f, offset.y / (2 * halfHeight) + 0.5f, offset.z);
        }
    }

    public static partial class RectTransformUtility
    {
        /// <summary>Overlay canvases (no camera) use world positions as screen pixels.</summary>
        public static Vector2 WorldToScreenPoint(Camera? cam, Vector3 worldPoint)
        {
            if (cam is null) return new Vector2(worldPoint.x, worldPoint.y);
            var viewport = cam.WorldToViewportPoint(worldPoint);
            var pixels = cam.pixelRect;
            return new Vector2(pixels.x + viewport.x * pixels.width, pixels.y + viewport.y * pixels.height);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        internal static Scene Loaded => new() { handle = 1 };
        public int handle { get; private set; }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic
    {
        public RectTransform rectTransform => (RectTransform)transform;
        public CanvasRenderer canvasRenderer => gameObject.GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public Canvas? canvas => GetComponentInParent<Canvas>();
    }

    public partial class Image
    {
        private Sprite? _override;
        public Sprite? sprite { get; set; }
        /// <summary>The override when one is set, else the sprite, as the engine gives.</summary>
        public Sprite? overrideSprite { get => _override ?? sprite; set => _override = value; }
    }

    public partial class Selectable
    {
        public bool IsInteractable() => interactable && isActiveAndEnabled;
    }
}

namespace UnityEngine
{
    public partial class CapsuleCollider2D
    {
        public Vector2 offset { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
    }
}
