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
        public void RemoveListener(UnityAction call) => _listeners -= call;
    }
}

namespace UnityEngine.UI
{
    public partial class Selectable
    {
        public Image? image { get; set; }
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

