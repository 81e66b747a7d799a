// Stand-in for the game's native scripts that the menus, settings page, chapter select, start-up
// progress, title artwork, control hints and language handler read: the virtual controller's
// input events, the game's event manager, the start-up progress bar and its asset updater, the
// title artwork, the game's own drop-down, the settings scroller and the input hint components.
// Fields only, plus the mechanisms behind them; a run or a test sets them up the way the game
// would, and raises game events through StandIn.GameEvents.
using UnityEngine;
using UnityEngine.EventSystems;

namespace BasicFunction
{
    public partial class VirtualControllerManager
    {
        /// <summary>Raised with the input's operation name ("Confirm", "Up", ...) on press, release and tap.</summary>
        public Il2CppSystem.Action<string>? EventCommonOperateDown, EventCommonOperateUp, EventCommonOperateTap;
    }
}

/// <summary>The game's event bus: listeners are kept per event name.</summary>
public partial class EventManager
{
    private readonly Dictionary<string, Il2CppSystem.Action<EventParam>?> _listeners = new(StringComparer.Ordinal);
    public static EventManager Ins { get; } = new();
    public void AddListener(string name, Il2CppSystem.Action<EventParam> listener) => _listeners[name] = _listeners.GetValueOrDefault(name) + listener;
    public void RemoveListener(string name, Il2CppSystem.Action<EventParam> listener) => _listeners[name] = _listeners.GetValueOrDefault(name) - listener;
    internal void Raise(string name, EventParam param) => _listeners.GetValueOrDefault(name)?.Invoke(param);
}

/// <summary>The start-up progress bar: its tip and percentage texts and the contents it means them to show.</summary>
public partial class ProgressBar
{
    public TMPro.TMP_Text? tipText, progressText;
    public string tipTextContent = string.Empty, progressTextContent = string.Empty;
}

/// <summary>The start-up asset updater that owns the progress bar and its alert panels.</summary>
public partial class UpdateAssets
{
    public ProgressBar? progressBar;
    public GameObject? alertPanel, alertWifiPanel;
}

/// <summary>The title screen's artwork.</summary>
public partial class GameTitle
{
    public GameObject? shipMoveForward;
}

/// <summary>The game's own drop-down: a click opens its list.</summary>
public partial class OM_Dropdown : TMPro.TMP_Dropdown
{
    public OM_Dropdown(nint pointer) : base(pointer) { }
    public void OnPointerClick(PointerEventData? eventData) => Show();
}

/// <summary>Scrolls the settings list so that a target row is in view.</summary>
public partial class ScrollTo : MonoBehaviour
{
    public ScrollTo(nint pointer) : base(pointer) { }
    internal RectTransform? Target;
    public void SetTarget(RectTransform target) => Target = target;
}

namespace UI.InputHint
{
    /// <summary>One control hint of a page: its input id and whether it is showing.</summary>
    public partial class InputHint : MonoBehaviour
    {
        public InputHint(nint pointer) : base(pointer) { }
        public string ID = string.Empty;
        public bool IsShowing = true;
    }

    /// <summary>The hint that names the key leaving a page.</summary>
    public partial class ExitInputHint : MonoBehaviour
    {
        public ExitInputHint(nint pointer) : base(pointer) { }
    }
}

namespace StandIn
{
    /// <summary>Raises the game's events as the game would ("changeLanguageType", "LaunchComplete", ...).</summary>
    public static partial class GameEvents
    {
        public static void Raise(string name, EventParam? param = null) => EventManager.Ins.Raise(name, param ?? new EventParam());
    }
}
