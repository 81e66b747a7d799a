// Stand-in for the engine members that the puzzle mini-games read (UnityEngine, UnityEngine.UI,
// UnityEngine.Playables, TMPro): points between a transform's space and the world, the screen
// point of a world point and its hit test on a rectangle (a screen-space overlay canvas: world
// units are screen pixels), sprites and textures with their sizes, the sprite an image shows,
// the alpha a graphic inherits from its canvas groups, slider values, director state.
using System.Runtime.CompilerServices;
using UnityEngine.UI;

namespace UnityEngine
{
    public partial class Transform
    {
        /// <summary>The stand-in's transforms only translate: a local point is offset by the position.</summary>
        public Vector3 TransformPoint(Vector3 position) => this.position + position;
        public Vector3 InverseTransformPoint(Vector3 position) => position - this.position;
    }

    public static partial class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera? cam, Vector3 worldPoint) => new(worldPoint.x, worldPoint.y);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            rect.rect.Contains(rect.InverseTransformPoint(screenPoint));
    }

    public partial class Texture
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public partial class Sprite
    {
        public Texture2D? texture { get; set; }
        public Rect rect { get; set; }
    }

    public partial class CanvasRenderer
    {
        /// <summary>The product of the alphas of the canvas groups above, as the canvas renders it.</summary>
        public float GetInheritedAlpha()
        {
            var alpha = 1f;
            for (var node = transform; node; node = node.parent!)
                if (node.GetComponent<CanvasGroup>() is { } group) alpha *= group.alpha;
            return alpha;
        }
    }
}

namespace UnityEngine.Playables
{
    public enum PlayState { Paused = 0, Playing = 1 }

    public partial class PlayableDirector
    {
        public PlayState state { get; set; }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic
    {
        /// <summary>Every graphic draws through a canvas renderer on its object.</summary>
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }

    public partial class Image
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        private Sprite? _sprite, _overrideSprite;
        public Sprite? sprite { get => _sprite; [MethodImpl(MethodImplOptions.NoInlining)] set => _sprite = value; }
        /// <summary>The sprite shown: the override while one is set, else the sprite.</summary>
        public Sprite? overrideSprite { get => _overrideSprite ? _overrideSprite : _sprite; set => _overrideSprite = value; }
        public Type type { get; set; }
    }

    public partial class Selectable
    {
        /// <summary>Interactable, and no canvas group above forbids interaction.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (var node = transform; node; node = node.parent!)
                if (node.GetComponent<CanvasGroup>() is { interactable: false }) return false;
            return true;
        }
    }

    public partial class Slider
    {
        public float value { get; set; }
    }
}

namespace TMPro
{
    public partial class TMP_Text
    {
        /// <summary>The alpha of the text's vertex colour.</summary>
        public float alpha
        {
            get => color.a;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { var c = color; color = new UnityEngine.Color(c.r, c.g, c.b, value); }
        }
    }
}

namespace UnityEngine
{
    public partial struct Rect
    {
        public static bool operator ==(Rect a, Rect b) => a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        public static bool operator !=(Rect a, Rect b) => !(a == b);
        public override bool Equals(object? other) => other is Rect rect && rect == this;
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
    }
}

namespace UnityEngine
{
    public partial class Texture2D
    {
        private byte[] _data = System.Array.Empty<byte>();
        /// <summary>The texture's pixel data as stored, rows bottom-up.</summary>
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte> GetRawTextureData() => _data;
        public void LoadRawTextureData(byte[] data) => _data = data;
    }
}

namespace UnityEngine.UI
{
    public partial class RawImage
    {
        public Texture? texture { get; set; }
    }

    public partial class ScrollRect
    {
        public RectTransform? content { get; set; }
    }
}
