// Stand-in for the engine members the bag, collection and status pages read (UnityEngine): math
// helpers, rotation equality, world scale, mesh size, mouse release, the canvas renderer's
// inherited alpha and cull state, bounds, and rect bounds relative to another transform.
namespace UnityEngine
{
    public static partial class Mathf
    {
        public static float Abs(float value) => MathF.Abs(value);
        /// <summary>1 for zero and positive values, -1 for negative ones, as the engine gives.</summary>
        public static float Sign(float value) => value >= 0f ? 1f : -1f;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }

    public partial struct Quaternion
    {
        public static bool operator ==(Quaternion a, Quaternion b) =>
            a.x == b.x && a.y == b.y && a.z == b.z && a.w == b.w && a._euler == b._euler;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public override bool Equals(object? other) => other is Quaternion q && q == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z, w, _euler);
    }

    public partial class Transform
    {
        /// <summary>The scale in the world: every local scale up the parent chain multiplied.</summary>
        public Vector3 lossyScale
        {
            get
            {
                var scale = Vector3.one;
                for (var node = this; node is not null; node = node.parent)
                    scale = new Vector3(scale.x * node.localScale.x, scale.y * node.localScale.y, scale.z * node.localScale.z);
                return scale;
            }
        }
    }

    public partial class Mesh
    {
        public int vertexCount { get; set; }
    }

    public static partial class Input
    {
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    }

    public partial class CanvasRenderer
    {
        public bool cull { get; set; }
        /// <summary>The alpha the renderer draws with: the alpha of every canvas group above it multiplied.</summary>
        public float GetInheritedAlpha()
        {
            var alpha = 1f;
            for (var node = transform; node; node = node.parent!)
                if (node.GetComponent<CanvasGroup>() is { } group) alpha *= group.alpha;
            return alpha;
        }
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

    public static partial class RectTransformUtility
    {
        /// <summary>
        /// The box around the child's rect and every rect below it, in the root's space (positions
        /// are offsets; the stand-in does not rotate or scale rects).
        /// </summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rects = child.gameObject.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (var rect in rects)
            {
                var offset = rect.position - root.position;
                var area = rect.rect;
                minX = Math.Min(minX, offset.x + area.xMin); maxX = Math.Max(maxX, offset.x + area.xMax);
                minY = Math.Min(minY, offset.y + area.yMin); maxY = Math.Max(maxY, offset.y + area.yMax);
            }
            return new Bounds(new Vector3((minX + maxX) / 2, (minY + maxY) / 2), new Vector3(maxX - minX, maxY - minY));
        }
    }
}
