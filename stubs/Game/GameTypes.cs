// Stand-in for the rest of the game's native scripts that the add-on names. The game's own classes
// carry no namespace unless the add-on qualifies them; the namespaces it imports are declared.
// Types only here; the members each page reads are added beside its stand-ins.
using UnityEngine;

public partial class DialogTextEffect : MonoBehaviour { public DialogTextEffect(nint pointer) : base(pointer) { } }
public partial class DiaLogVoiceBtn : MonoBehaviour { public DiaLogVoiceBtn(nint pointer) : base(pointer) { } }
public partial class EventManager : Il2CppSystem.Object { }
public partial class EventParam : Il2CppSystem.Object { }
public partial class GameTitle : MonoBehaviour { public GameTitle(nint pointer) : base(pointer) { } }
public partial class InteractionBlock : MonoBehaviour { public InteractionBlock(nint pointer) : base(pointer) { } }
public partial class LittleGame_Running_ColliderData : MonoBehaviour { public LittleGame_Running_ColliderData(nint pointer) : base(pointer) { } }
public partial class MiNiGameBaseController : BaseView { public MiNiGameBaseController(nint pointer) : base(pointer) { } }
public partial class Page : MonoBehaviour { public Page(nint pointer) : base(pointer) { } }
public partial class PrevVideoCtrl : MonoBehaviour { public PrevVideoCtrl(nint pointer) : base(pointer) { } }
public partial class ProgressBar : MonoBehaviour { public ProgressBar(nint pointer) : base(pointer) { } }
public partial class SelectedFrame : MonoBehaviour { public SelectedFrame(nint pointer) : base(pointer) { } }
public partial class SkinConfig : Il2CppSystem.Object { }
public partial class TipButton : UnityEngine.UI.Button { public TipButton(nint pointer) : base(pointer) { } }
public partial class UIBook : MonoBehaviour { public UIBook(nint pointer) : base(pointer) { } }
public partial class UILineRenderer : UnityEngine.UI.MaskableGraphic { public UILineRenderer(nint pointer) : base(pointer) { } }
public partial class UiAutoBgText : MonoBehaviour { public UiAutoBgText(nint pointer) : base(pointer) { } }
public partial class UpdateAssets : MonoBehaviour { public UpdateAssets(nint pointer) : base(pointer) { } }
public partial class Collider2DListenerBaseView : BaseView { public Collider2DListenerBaseView(nint pointer) : base(pointer) { } }

namespace Interaction
{
    public partial class InteractObject : MonoBehaviour { public InteractObject(nint pointer) : base(pointer) { } }
}

namespace Alert
{
    public partial class AlertZone : MonoBehaviour { public AlertZone(nint pointer) : base(pointer) { } }
}

namespace UI
{
    public partial class MixedScroll : MonoBehaviour { public MixedScroll(nint pointer) : base(pointer) { } }
}
namespace UI.Other { internal static class OtherNamespace { } }
namespace UI.InputHint { internal static class InputHintNamespace { } }

namespace HotFix_Project { internal static class HotFixNamespace { } }
namespace MainGame { internal static class MainGameNamespace { } }
namespace LogicPackage.Data { internal static class DataNamespace { } }
namespace Lucky.Kmbj.Script { internal static class ScriptNamespace { } }
namespace LittleGame { internal static class LittleGameNamespace { } }
namespace LittleGames { internal static class LittleGamesNamespace { } }
namespace LittleGames.Commons { internal static class CommonsNamespace { } }
namespace LittleGames.Commons.UguiTurnBookEffect { internal static class TurnBookNamespace { } }
namespace Tool { internal static class ToolNamespace { } }
namespace ExtraFoundation.Components { internal static class ComponentsNamespace { } }
namespace SuperScrollView { internal static class SuperScrollViewNamespace { } }

namespace ILRuntime.CLR.Method
{
    public partial class ILMethod : Il2CppSystem.Object { }
}
namespace ILRuntime.Runtime.Intepreter.OpCodes
{
    public partial struct OpCode { }
}
namespace ILRuntime.Mono.Cecil { internal static class CecilNamespace { } }
