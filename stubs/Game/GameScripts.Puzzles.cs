// Stand-in for the game's native scripts that the puzzle mini-games read (trick deduction, deductive
// board, red book, reagents, fuses, rubbing, book sorting, the exhibit book, weapon comparison):
// the members their handlers call. The virtual controller raises its common operations from the
// keys of its key config; the event manager keeps listeners by event name. Fields only otherwise;
// a run or a test sets them up as the game would.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BasicFunction
{
    public partial class VirtualControllerManager
    {
        /// <summary>Raises the common operations (declared with the menus' stand-ins) from the keys of the key config.</summary>
        private void Update()
        {
            if (!InputActivated || KeyConfig?.Params is not { } operations) return;
            foreach (var operation in operations)
            {
                if (operation?.BKey is not { } keys) continue;
                if (keys.Any(Input.GetKeyDown))
                {
                    EventCommonOperateDown?.Invoke(operation.Operate);
                    EventCommonOperateTap?.Invoke(operation.Operate);
                    EventCommonOperate?.Invoke(operation.Operate);
                }
                if (keys.Any(Input.GetKeyUp)) EventCommonOperateUp?.Invoke(operation.Operate);
            }
        }
    }
}

public partial class MiNiGameBaseController
{
    public bool Success;
}

public partial class DialogTextEffect
{
    public long playId;
    public TMP_Text? detailText;
}

/// <summary>The page-turning book: its page sprites, the two shown pages and the turn state.</summary>
public partial class UIBook
{
    public Il2CppReferenceArray<Sprite>? bookSprites;
    public bool isDragging, isAutoTurnningPage;
    public int currentLeftId;
    public Page? leftPage, rightPage;
    public RectTransform? leftPageRt, rightPageRt;
}

public partial class Page
{
    public int id;
    public RectTransform? rect;
    public Image? img_Page;
}

/// <summary>The reagent beaker's display: its powder and liquid slots.</summary>
public partial class LittleGame_PeiYao_AnsBottleStyle : MonoBehaviour
{
    public LittleGame_PeiYao_AnsBottleStyle(nint pointer) : base(pointer) { }
    public Il2CppReferenceArray<Image>? m_drugSpaces, m_liquidState;
}

namespace LittleGames
{
    /// <summary>The murder-weapon comparison's settings: the text ids of its hint and results.</summary>
    public partial class LittleGame_MurderWeapon_Setting : ScriptableObject
    {
        public LittleGame_MurderWeapon_Setting() { }
        public LittleGame_MurderWeapon_Setting(nint pointer) : base(pointer) { }
        public string hintLanguageID = string.Empty;
        public string matchSuccessID = string.Empty;
        public string matchFailID = string.Empty;
    }

    /// <summary>One weapon slot of the comparison: the proof it stands for and its two sprites.</summary>
    public partial class WeaponItem : MonoBehaviour
    {
        public WeaponItem(nint pointer) : base(pointer) { }
        public string curCaseIndex = string.Empty;
        public string curProofIndex = string.Empty;
        public Sprite? marks;
        public Sprite? dragImage;
    }
}
