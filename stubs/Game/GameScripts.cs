// Stand-in for the game's native scripts that the add-on reads: the entry object that owns the
// script domain, the UI view base (its script name, view model and bound objects), the virtual
// controller with its key config, the player and the app audio player. Fields only; a run or a
// test sets them up the way the game would.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

// The game's own script classes carry no namespace.
public partial class MainEnter : MonoBehaviour
{
    public MainEnter(nint pointer) : base(pointer) { }
    public static MainEnter Instance { get; private set; } = null!;
    public ILRuntime.Runtime.Enviorment.AppDomain appdomain = new();
    private void Awake() => Instance = this;
}

/// <summary>A named object bound on a view in the editor.</summary>
public partial class CustomVariable : Il2CppSystem.Object
{
    public string name = string.Empty;
    public bool isUnityObj;
    public UnityEngine.Object? unityObject;
}

/// <summary>The native half of every scripted UI page.</summary>
public partial class BaseView : MonoBehaviour
{
    public BaseView(nint pointer) : base(pointer) { }
    public string? HotFixScriptName;
    public Il2CppSystem.Object? viewModel;
    public Il2CppSystem.Collections.Generic.List<CustomVariable>? customVariables = new();

    [MethodImpl(MethodImplOptions.NoInlining)] public void OnEnable() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDisable() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}

namespace BasicFunction
{
    public partial class KeyParam : Il2CppSystem.Object
    {
        public string Operate = string.Empty;
        public Il2CppStructArray<KeyCode>? BKey;
    }

    public partial class VCKeyData : ScriptableObject
    {
        public VCKeyData(nint pointer) : base(pointer) { }
        public VCKeyData() { }
        public Il2CppReferenceArray<KeyParam>? Params;
        public Il2CppStructArray<KeyCode>? BLeft, BRight, BRunWalk;
    }

    public partial class VirtualControllerManager : MonoBehaviour
    {
        public VirtualControllerManager(nint pointer) : base(pointer) { }
        public static VirtualControllerManager? Ins { get; private set; }
        public VCKeyData? KeyConfig;
        public bool InputActivated = true;
        private void Awake() => Ins = this;
        private void OnDestroy() => Ins = null;
        public static void ResetVCState() { }
    }
}

namespace Player
{
    public partial class PlayerBasic : Il2CppSystem.Object
    {
        public enum ExpandState { None = 0, Interact = 1, LevelScenario = 2 }
        public ExpandState State;
        public bool HasExpandState(ExpandState state) => (State & state) == state;
    }
}

// The player is named bare by most of the add-on, so it carries no namespace.
public partial class PlayerMain : MonoBehaviour
{
    public PlayerMain(nint pointer) : base(pointer) { }
    public static PlayerMain? Ins { get; private set; }
    public Player.PlayerBasic? Basic = new();
    private void Awake() => Ins = this;
}

namespace VisualStateMachine
{
    public partial class APPAudioPlayer : MonoBehaviour
    {
        public APPAudioPlayer(nint pointer) : base(pointer) { }
        public static APPAudioPlayer? Instance { get; private set; }
        private void Awake() => Instance = this;
    }
}

namespace StandIn
{
    public static class Views
    {
        /// <summary>Binds an object on a view under a name, as the game's editor does.</summary>
        public static BaseView Bind(this BaseView view, string name, UnityEngine.Object value)
        {
            view.customVariables!.Add(new CustomVariable { name = name, isUnityObj = true, unityObject = value });
            return view;
        }
    }
}
