// Stand-in for the engine's UI layer (UnityEngine.UI, UnityEngine.EventSystems) and TextMesh Pro
// (TMPro): the components and the state the add-on reads; hooked setters are real methods that
// run wherever the game would change that state.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour
    {
        public UIBehaviour() { }
        public UIBehaviour(nint pointer) : base(pointer) { }
    }

    public partial class EventSystem : UIBehaviour
    {
        public EventSystem(nint pointer) : base(pointer) { }
        public static EventSystem? current { get; set; }
        private GameObject? _selected;
        public GameObject? currentSelectedGameObject => _selected;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSelectedGameObject(GameObject? selected) => SetSelectedGameObject(selected, null);
        private void Awake() => current ??= this;
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : UIBehaviour
    {
        public Graphic() { }
        public Graphic(nint pointer) : base(pointer) { }
        public Color color { get; set; } = Color.white;
    }

    public partial class MaskableGraphic : Graphic
    {
        public MaskableGraphic() { }
        public MaskableGraphic(nint pointer) : base(pointer) { }
    }

    public partial class Selectable : UIBehaviour
    {
        private bool _interactable = true;
        public Selectable() { }
        public Selectable(nint pointer) : base(pointer) { }
        public bool interactable { get => _interactable; [MethodImpl(MethodImplOptions.NoInlining)] set => _interactable = value; }
    }

    public partial class Button : Selectable
    {
        public Button(nint pointer) : base(pointer) { }
    }
}

namespace TMPro
{
    public partial class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        private string _text = string.Empty;
        public TMP_Text() { }
        public TMP_Text(nint pointer) : base(pointer) { }
        public string text { get => _text; [MethodImpl(MethodImplOptions.NoInlining)] set => _text = value ?? string.Empty; }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
        public TextMeshProUGUI(nint pointer) : base(pointer) { }
    }
}
