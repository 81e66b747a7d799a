// Stand-in for the game's native scripts that the free-roam map, the investigation and autopsy
// pages, the 3D inspection, the clue board and the point-selection pictures read: the virtual
// controller's input events and mode, the event manager, the player and the ground type under it,
// interaction blocks and objects with their feedback, the interaction controller, the map scroll
// list, the clue marker's trigger notifications, the camera state and the bubble text's mesh.
// Fields and events only; a run or a test sets them up and raises them the way the game would.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BasicFunction
{
    public partial class VirtualControllerManager
    {
        /// <summary>The controller's current mode name ("Normal" while the player may act).</summary>
        public string State = "Normal";
    }
}

public partial class BaseView
{
    /// <summary>True while the page is open.</summary>
    public bool open;
}

public partial class CustomVariable
{
    /// <summary>The text of a plain (non-object) binding.</summary>
    public string stringValue = string.Empty;
}

public partial class PlayerMain
{
    /// <summary>The name of the player's current state ("ps_normal", "ps_interaction", ...).</summary>
    public string StateName = "ps_normal";
    public bool InState(string state) => StateName == state;
}

namespace Player
{
    public partial class PlayerBasic
    {
        public Vector2 Position;
        public Rigidbody2D? Rigidbody;
        /// <summary>The object carrying the player's main skeleton.</summary>
        public GameObject? m_mainSpine;
    }
}

/// <summary>The ground type under a character, as the footstep sound knows it.</summary>
public enum CRILandType { None = 0 }

/// <summary>What an interaction object does; the free-roam map sorts targets by it.</summary>
public enum InteractionRule_Type { Dialog = 0, Investigation = 2 }

public partial class InteractionBlock
{
    public bool hasMessage;
    private bool _enableInteraction = true;
    public bool EnableInteraction
    {
        get => _enableInteraction;
        set
        {
            if (_enableInteraction == value) return;
            _enableInteraction = value;
            EventChangeInteractionEnable?.Invoke(this);
        }
    }
    public VisualStateMachine.VAction_SetNPCStatus.NPCStatusType hasNewMessage;
    private bool _playerInRange;
    public bool PlayerInRange
    {
        get => _playerInRange;
        set
        {
            if (_playerInRange == value) return;
            _playerInRange = value;
            (value ? EventOnEnter : EventOnExit)?.Invoke(this);
        }
    }
    public Il2CppSystem.Action<InteractionBlock>? EventChangeInteractionEnable { get; set; }
    public Il2CppSystem.Action<InteractionBlock>? EventOnEnter { get; set; }
    public Il2CppSystem.Action<InteractionBlock>? EventOnExit { get; set; }
}

/// <summary>One reaction of an interaction block (a bubble over a body, a sound, ...).</summary>
public partial class InteractionFeedback : Il2CppSystem.Object { }

/// <summary>Shows a bubble over a body; m_posTrans is where the bubble sits.</summary>
public partial class InteractionFeedbackShowBody : InteractionFeedback
{
    public Transform? m_posTrans;
}

public partial class InteractionFeedbackMB : MonoBehaviour
{
    public InteractionFeedbackMB(nint pointer) : base(pointer) { }
    public Il2CppSystem.Collections.Generic.List<InteractionFeedback>? m_feedbacks = new();
}

namespace Interaction
{
    public partial class InteractObject
    {
        public InteractionRule_Type type;
        /// <summary>The object's visible art.</summary>
        public Behaviour? render;
    }

    /// <summary>Keeps the interaction blocks the player can currently use.</summary>
    public partial class InteractionController : MonoBehaviour
    {
        public InteractionController(nint pointer) : base(pointer) { }
        public static InteractionController? Ins { get; private set; }
        public Il2CppSystem.Collections.Generic.List<InteractionBlock> Blocks = new();
        private void Awake() => Ins = this;
        private void OnDestroy() { if (Ins == this) Ins = null; }
    }
}

namespace VisualStateMachine
{
    public partial class VAction_SetNPCStatus : Il2CppSystem.Object
    {
        public enum NPCStatusType { None = 0, New = 1, SHOCKED = 2 }
    }
}

namespace UI
{
    public partial class MixedScroll
    {
        public Il2CppSystem.Collections.Generic.IEnumerable<Il2CppSystem.Object>? Data;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetData(Il2CppSystem.Collections.Generic.IEnumerable<Il2CppSystem.Object> data) => Data = data;
    }
}

public partial class Collider2DListenerBaseView
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnTriggerEnter2D(Collider2D other) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnTriggerExit2D(Collider2D other) { }
}

public partial class UILineRenderer
{
    /// <summary>The drawn line's points, in the renderer's local space, two per segment.</summary>
    public Vector2[] Points { get; set; } = System.Array.Empty<Vector2>();
}

/// <summary>The game's camera rig: blocked while a scripted camera move runs.</summary>
public static partial class CameraHandler
{
    public static bool Blocked;
    public static bool CameraBlocked() => Blocked;
}
