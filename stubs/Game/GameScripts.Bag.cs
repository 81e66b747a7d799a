// Stand-in for the game's native script members the bag, collection and status pages read: the
// virtual controller's operate events (raised from the held keys of its key config), the view's
// background group, item views, the dialogue text effect's text, the backlog voice button, skin
// data, the ending item, and the looping list view.
using BasicFunction;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BasicFunction
{
    public partial class VirtualControllerManager
    {
        /// <summary>Raised with the operation name when one of its keys goes down (and, in the game, while it repeats).</summary>
        public Il2CppSystem.Action<string>? EventCommonOperate;
        /// <summary>Raised with the operation name when one of its keys goes down.</summary>
        public Il2CppSystem.Action<string>? EventCommonOperateTap;
        /// <summary>Raised with the operation name when one of its keys comes up.</summary>
        public Il2CppSystem.Action<string>? EventCommonOperateUp;

        /// <summary>Whether the selection now differs from the one given (the one the page started on).</summary>
        public bool Changed(GameObject? first, GameObject? current) => first != current;

        /// <summary>Turns the held keys of the key config into operate events, as the game does each frame.</summary>
        private void Update()
        {
            if (!InputActivated || KeyConfig?.Params is not { } operations) return;
            foreach (var operation in operations)
            {
                if (operation?.BKey is not { } keys) continue;
                if (keys.Any(key => key != KeyCode.None && Input.GetKeyDown(key)))
                {
                    EventCommonOperateTap?.Invoke(operation.Operate);
                    EventCommonOperate?.Invoke(operation.Operate);
                }
                if (keys.Any(key => key != KeyCode.None && Input.GetKeyUp(key)))
                    EventCommonOperateUp?.Invoke(operation.Operate);
            }
        }
    }
}

public partial class BaseView
{
    /// <summary>The group the view fades its background with.</summary>
    public CanvasGroup? bgGroup;
}

/// <summary>The native half of a scripted list item.</summary>
public partial class BaseItemView : BaseView
{
    public BaseItemView(nint pointer) : base(pointer) { }
}

public partial class DialogTextEffect
{
    /// <summary>The text the effect types out.</summary>
    public Component? Control;
}

public partial class DiaLogVoiceBtn
{
    public Button? button;
    public bool _isPlay;
}

public partial class SkinConfig
{
    public partial class SkinData : Il2CppSystem.Object { }
}

/// <summary>One ending in the collection's ending list.</summary>
public partial class GameEndItem : MonoBehaviour
{
    public GameEndItem(nint pointer) : base(pointer) { }
    public TMP_Text? titleText;
    public bool _isLock;
    public int ID;
}

namespace SuperScrollView
{
    public partial class LoopListView3 : MonoBehaviour
    {
        public LoopListView3(nint pointer) : base(pointer) { }
    }
}
