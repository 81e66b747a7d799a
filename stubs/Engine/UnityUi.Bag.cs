// Stand-in for the UI members the bag, collection and status pages read (UnityEngine.UI,
// UnityEngine.EventSystems, UnityEngine.Events, TMPro): the renderer behind a graphic, text alpha,
// whether a control takes input, selecting it, its image, clicks, scroll views and the event
// system's first selection and navigation switch.
using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public partial class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void Invoke()
        {
            foreach (var call in _listeners.ToArray()) call.Invoke();
        }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic
    {
        /// <summary>The renderer on the graphic's own object; the engine adds one with every graphic.</summary>
        public CanvasRenderer canvasRenderer => gameObject.GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }

    public partial class Selectable
    {
        public Image? image { get; set; }
        /// <summary>Interactable itself and under no canvas group that forbids interaction.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (var node = transform; node; node = node.parent!)
                if (node.GetComponent<CanvasGroup>() is { } group && !group.interactable) return false;
            return true;
        }
        public void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
    }

    public partial class Button
    {
        public ButtonClickedEvent onClick { get; } = new();
    }

    public partial class ScrollRect
    {
        public RectTransform? viewport { get; set; }
        public RectTransform? content { get; set; }
        public Vector2 velocity { get; set; }
        public float verticalNormalizedPosition { get; set; } = 1f;
        public void StopMovement() => velocity = Vector2.zero;
    }

    public static partial class LayoutRebuilder
    {
        /// <summary>The stand-in lays nothing out, so there is nothing to rebuild.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class EventSystem
    {
        public GameObject? m_FirstSelected { get; set; }
        public bool sendNavigationEvents { get; set; } = true;
    }
}

namespace TMPro
{
    public partial class TMP_Text
    {
        /// <summary>The text's own opacity, its color's alpha.</summary>
        public float alpha
        {
            get => color.a;
            set { var tint = color; tint.a = value; color = tint; }
        }
    }
}
