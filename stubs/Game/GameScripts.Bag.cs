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
