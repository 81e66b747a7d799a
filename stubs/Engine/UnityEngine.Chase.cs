// Stand-in for the engine members that the chase, stealth, lock-picking and telegraph mini-games
// read: points mapped between local and page space, colliders' boxes, renderers' bounds and
// visibility, the main orthographic camera and its viewport, canvases, images and their sprites,
// inherited alpha, scenes and layers, text assets. Nothing is rendered: bounds, sprites and
// camera settings are what a run or a test sets.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public partial struct Vector3
    {
        public static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
    }

    public partial class BoxCollider2D
    {
        public Vector2 offset { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
    }

    public partial class Renderer
    {
        public Bounds bounds { get; set; }
    }

    public partial class Mesh
    {
        public Vector3[] vertices { get; set; } = System.Array.Empty<Vector3>();
        public Bounds bounds { get; set; }
    }

    public partial class TextAsset : Object
    {
        public TextAsset() { }
        public TextAsset(string text) => this.text = text;
        public string text { get; } = string.Empty;
    }

    public partial class Canvas
    {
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

namespace UnityEngine.UI
{
    public partial class Graphic
    {
        public RectTransform rectTransform => (RectTransform)transform;
        public Canvas? canvas => GetComponentInParent<Canvas>();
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
