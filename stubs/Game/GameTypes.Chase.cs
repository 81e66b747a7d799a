// Stand-in for the game's native scripts that the chase, stealth, lock-picking and telegraph
// mini-games read: the chase's obstacle data, the mini-game controller's outcome flags, the event
// bus, the virtual controller's input notices, the background scroller and the state machine's
// marks. Members only as those handlers call them; a run or a test sets them up.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class LittleGame_Running_ColliderData
{
    public enum PlayerStatus { Normal = 1, Fall = 2, Stagger = 3 }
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
    public bool Fail;
}

/// <summary>The state machine's record of the marks the story has set.</summary>
public partial class MarkBag : Il2CppSystem.Object
{
    internal readonly HashSet<string> Marks = new(StringComparer.Ordinal);
    public bool Has(string mark) => Marks.Contains(mark);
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
    /// <summary>Sets the state machine's marks, as the game would.</summary>
    public static partial class GameEvents
    {
        public static MarkBag Mark(this MarkBag bag, string mark)
        {
            bag.Marks.Add(mark);
            return bag;
        }
    }
}
