// Stand-in for the engine members that the puzzle mini-games read (UnityEngine, UnityEngine.UI,
// UnityEngine.Playables, TMPro): points between a transform's space and the world, the screen
// point of a world point and its hit test on a rectangle (a screen-space overlay canvas: world
// units are screen pixels), sprites and textures with their sizes, the sprite an image shows,
// the alpha a graphic inherits from its canvas groups, slider values, director state.
using System.Runtime.CompilerServices;
using UnityEngine.UI;

namespace UnityEngine
{
    public static partial class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            rect.rect.Contains(rect.InverseTransformPoint(screenPoint));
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
    public partial class Image
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public Type type { get; set; }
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
}
