// Stand-in for the game's native scripts that the chase, stealth, lock-picking and telegraph
// mini-games read: the chase's obstacle data, the mini-game controller's outcome flags, the event
// bus, the virtual controller's input notices, the background scroller and the state machine's
// marks. Members only as those handlers call them; a run or a test sets them up.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class LittleGame_Running_ColliderData
{
    public enum PlayerStatus { Normal = 1, Fall = 2, Stagger = 3 }
}

public partial class LittleGame_Running_ColliderData
{
    public int colliderType;
    public PlayerStatus playerEffect;
    public Vector2 posChange;
    public bool triggerOnce;
    public string playerAniName = string.Empty;
    public string bossAniName = string.Empty;
}

/// <summary>The base of the game's mini-game pages: its outcome flags.</summary>
public partial class MiNiGameBaseController
{
    public bool Success;
    public bool Fail;
}

/// <summary>A view that hears its own 2D trigger contacts.</summary>
public partial class Collider2DListenerBaseView
{
    /// <summary>The engine calls this when another collider enters the view's trigger.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter2D(Collider2D other) { }
}

/// <summary>The game's event bus: listeners by event name.</summary>
public partial class EventManager
{
    internal readonly Dictionary<string, Il2CppSystem.Action<EventParam>?> Listeners = new(StringComparer.Ordinal);
    public static EventManager? Ins { get; private set; } = new();
    public void AddListener(string eventName, Il2CppSystem.Action<EventParam> listener) =>
        Listeners[eventName] = Listeners.GetValueOrDefault(eventName) + listener;
    public void RemoveListener(string eventName, Il2CppSystem.Action<EventParam> listener)
    {
        if (Listeners.TryGetValue(eventName, out var current)) Listeners[eventName] = current - listener;
    }
}

/// <summary>The state machine's record of the marks the story has set.</summary>
public partial class MarkBag : Il2CppSystem.Object
{
    internal readonly HashSet<string> Marks = new(StringComparer.Ordinal);
    public bool Has(string mark) => Marks.Contains(mark);
}

public partial class CustomVariable
{
    public string stringValue = string.Empty;
}

namespace BasicFunction
{
    public partial class VirtualControllerManager
    {
        /// <summary>The common operations (game input names) as they are pressed, tapped and released.</summary>
        public Il2CppSystem.Action<string>? EventCommonOperateDown, EventCommonOperateTap, EventCommonOperateUp;
    }
}

namespace Player
{
    public partial class PlayerBasic
    {
        public Vector2 Position;
    }
}

namespace Alert
{
    public partial class AlertZone
    {
        public Il2CppSystem.Action<AlertZone>? EventChangeEnable, EventOnEnter, EventOnExit;
    }
}

namespace LittleGames.Commons
{
    /// <summary>Scrolls a mini-game's background layers.</summary>
    public partial class BackgroundScrollManager : MonoBehaviour
    {
        public BackgroundScrollManager(nint pointer) : base(pointer) { }
        public int scrollSpeed;
    }
}

namespace VisualStateMachine
{
    public partial class APPAudioPlayer
    {
        public CriWare.CriAtomListener? CriAtomListener;
        public CriWare.CriAtomRegion? CriAtomRegion;

        /// <summary>Plays a cue of a loaded sheet at an object's place, as the game does for footsteps.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayCRIWithTranform(string cueName, string cueSheet, Transform target, bool loop)
        {
            if (CriWare.CriAtom.GetAcb(cueSheet) is not { } acb) return;
            var player = new CriWare.CriAtomExPlayer();
            player.SetCue(acb, cueName);
            player.Start();
        }
    }
}

namespace StandIn
{
    /// <summary>Raises the game's events and sets the state machine's marks, as the game would.</summary>
    public static class GameEvents
    {
        public static void Raise(string eventName, EventParam? param = null)
        {
            if (EventManager.Ins is { } events && events.Listeners.GetValueOrDefault(eventName) is { } listeners)
                listeners.Invoke(param!);
        }

        public static MarkBag Mark(this MarkBag bag, string mark)
        {
            bag.Marks.Add(mark);
            return bag;
        }
    }
}
