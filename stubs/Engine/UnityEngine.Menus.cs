// Stand-in for the engine members that the menus, system pages, staff roll, cursor cues and
// control hints read (UnityEngine, UnityEngine.SceneManagement): world scale and points of a
// transform, the one scene's root objects, sprites, textures, sprite renderers, the canvas
// renderer's inherited alpha, and the GameObject's parent lookup. Nothing is rendered: a renderer
// counts as visible while it is enabled and active, and points follow the transform's positions
// scaled by its world scale.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public partial class Transform
    {
        public Vector3 TransformPoint(Vector3 point)
        {
            var scale = lossyScale;
            return position + new Vector3(point.x * scale.x, point.y * scale.y, point.z * scale.z);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var scale = lossyScale;
            var local = point - position;
            return new Vector3(Divide(local.x, scale.x), Divide(local.y, scale.y), Divide(local.z, scale.z));
        }

        private static float Divide(float value, float scale) => scale == 0f ? 0f : value / scale;
    }

    public sealed partial class GameObject
    {
        public T? GetComponentInParent<T>() where T : class => transform.GetComponentInParent<T>();
    }

    public partial class Texture
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public partial class Sprite
    {
        public Rect rect { get; set; }
        public Texture2D? texture { get; set; }
    }

    public partial class Renderer
    {
        public bool enabled { get; set; } = true;
        /// <summary>No camera renders here: a renderer is visible while it is enabled and active.</summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
    }

    public partial class SpriteRenderer
    {
        public Sprite? sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public partial struct Rect
    {
        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object? other) => other is Rect rect && rect == this;
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
    }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        /// <summary>Every live object without a parent.</summary>
        public Il2CppReferenceArray<GameObject> GetRootGameObjects() =>
            new(GameObject.All.Where(g => g && g.transform.parent is null).ToArray());
    }
}
