// Stand-in for the rest of the engine the add-on names (UnityEngine physics, rendering, scenes,
// playables, timeline and events, and more UI components). Types only here; the members each page
// reads are added beside its stand-ins.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public partial class Camera : Behaviour { public Camera() { } public Camera(nint pointer) : base(pointer) { } }
    public partial class Canvas : Behaviour { public Canvas() { } public Canvas(nint pointer) : base(pointer) { } }
    public partial class CanvasRenderer : Component { public CanvasRenderer() { } public CanvasRenderer(nint pointer) : base(pointer) { } }
    public partial class Collider : Component { public Collider() { } public Collider(nint pointer) : base(pointer) { } }
    public partial class Collider2D : Behaviour { public Collider2D() { } public Collider2D(nint pointer) : base(pointer) { } }
    public partial class BoxCollider2D : Collider2D { public BoxCollider2D() { } public BoxCollider2D(nint pointer) : base(pointer) { } }
    public partial class CapsuleCollider2D : Collider2D { public CapsuleCollider2D() { } public CapsuleCollider2D(nint pointer) : base(pointer) { } }
    public partial class Rigidbody2D : Component { public Rigidbody2D() { } public Rigidbody2D(nint pointer) : base(pointer) { } }
    public partial class Renderer : Component { public Renderer() { } public Renderer(nint pointer) : base(pointer) { } }
    public partial class SpriteRenderer : Renderer { public SpriteRenderer() { } public SpriteRenderer(nint pointer) : base(pointer) { } }
    public partial class Sprite : Object { public Sprite() { } public Sprite(nint pointer) : base(pointer) { } }
    public partial class Texture : Object { public Texture() { } public Texture(nint pointer) : base(pointer) { } }
    public partial class Texture2D : Texture { public Texture2D() { } public Texture2D(nint pointer) : base(pointer) { } }
    public partial class Mesh : Object { public Mesh() { } public Mesh(nint pointer) : base(pointer) { } }
    public partial struct Bounds { }
}

namespace UnityEngine.SceneManagement
{
    public partial struct Scene { }
    public static partial class SceneManager { }
}

namespace UnityEngine.Playables
{
    public partial class PlayableDirector : Behaviour { public PlayableDirector() { } public PlayableDirector(nint pointer) : base(pointer) { } }
    public partial struct PlayableGraph { }
    public partial struct PlayableHandle { }
    public partial struct PlayableOutputHandle { }
}

namespace UnityEngine.Timeline { internal static class TimelineNamespace { } }
namespace UnityEngine.Rendering { internal static class RenderingNamespace { } }

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public partial class UnityEvent : Il2CppSystem.Object { }
}

namespace UnityEngine.UI
{
    public partial class Image : MaskableGraphic { public Image() { } public Image(nint pointer) : base(pointer) { } }
    public partial class RawImage : MaskableGraphic { public RawImage() { } public RawImage(nint pointer) : base(pointer) { } }
    public partial class Text : MaskableGraphic { public Text() { } public Text(nint pointer) : base(pointer) { } }
    public partial class ScrollRect : UIBehaviour { public ScrollRect() { } public ScrollRect(nint pointer) : base(pointer) { } }
    public partial class Slider : Selectable { public Slider() { } public Slider(nint pointer) : base(pointer) { } }
    public partial class Toggle : Selectable { public Toggle() { } public Toggle(nint pointer) : base(pointer) { } }
    public partial class ToggleGroup : UIBehaviour { public ToggleGroup() { } public ToggleGroup(nint pointer) : base(pointer) { } }
    public partial class LayoutGroup : UIBehaviour { public LayoutGroup() { } public LayoutGroup(nint pointer) : base(pointer) { } }
    public partial class HorizontalLayoutGroup : LayoutGroup { public HorizontalLayoutGroup() { } public HorizontalLayoutGroup(nint pointer) : base(pointer) { } }
    public partial class VerticalLayoutGroup : LayoutGroup { public VerticalLayoutGroup() { } public VerticalLayoutGroup(nint pointer) : base(pointer) { } }
    public partial class Button { public partial class ButtonClickedEvent : Events.UnityEvent { } }
}

namespace TMPro
{
    public partial class TMP_Dropdown : UnityEngine.UI.Selectable { public TMP_Dropdown() { } public TMP_Dropdown(nint pointer) : base(pointer) { } }
}
