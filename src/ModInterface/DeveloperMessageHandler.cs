using BepInEx;
using Il2CppInterop.Runtime;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BelbeMex.Localization;
using BelbeMex.Speech;
using BelbeMex.SystemUi;
namespace BelbeMex.ModInterface;
// This test lookup deliberately does not call FileUtil.HasModFile. That method
// mutates its file-list cache when a file is absent, and that cache is shared by
// file lookups generally. This mod must not perturb unrelated game file loading.
internal sealed class DeveloperMessageHandler
{
    private readonly TolkSpeech _speech;
    private readonly Action<string> _log;
    private BaseView? _view;
    private IntPtr _model;
    private Image? _image;
    private bool _pending, _entered, _failed;
    private bool? _verified;
    private int _line;
    internal DeveloperMessageHandler(TolkSpeech speech, Action<string> log){_speech=speech;_log=log;}
    internal bool Active=>UiAccess.Active(_view);
    internal void OnEnabled(BaseView view)
    {
        if(UiAccess.Script(view)!="DeveloperMessage")return;
        Reset();_view=view;_model=view.viewModel?.Pointer??0;
        // The picture may already be bound before the page shows; each image goes through the same
        // identity check as a later change.
        foreach(var image in view.GetComponentsInChildren<Image>(true))OnImageChanged(image);
        _pending=true;
    }
    internal void OnDisabled(BaseView view){if(_view?.Pointer==view.Pointer)Reset();}
    internal void OnImageChanged(Image image)
    {
        // message_cn can be rebound to a message_en sprite without toggling the containing
        // view. Keep watching after that transition, but only promote a candidate through
        // the full positive identity check before reading it aloud.
        if(Active&&image&&image.transform.IsChildOf(_view!.transform))
        {
            if(image.sprite?.name=="message_cn")_image=image;
            _pending=true;
        }
    }
    internal void OnActiveChanged(GameObject target)
    {
        if(Active&&target&&(target.transform.IsChildOf(_view!.transform)||_view!.transform.IsChildOf(target.transform)))_pending=true;
    }
    private bool Ready()
    {
        return !_failed&&Application.isFocused&&Active&&_view!.viewModel?.Pointer==_model&&UiAccess.HasInput(_view)&&_image
            // No culled/hidden or unrelated displayed message image.
            &&_image.isActiveAndEnabled&&_image.sprite&&_image.sprite.name=="message_cn"&&_image.sprite.rect.width==2048f&&_image.sprite.rect.height==922f
            &&_image.color.a>0&&_image.canvasRenderer.GetInheritedAlpha()>0&&!_image.canvasRenderer.cull;
    }
    private string[] Lines()=>Loc.Get("DeveloperMessagePicture").Split('\n',StringSplitOptions.RemoveEmptyEntries);
    internal void CompletePendingRead()
    {
        // The flag is cleared before the try, so a read that returns early or throws is not
        // retried until another change event sets it again.
        if(!_pending)return;_pending=false;
        try
        {
            // _entered stops the full text from being re-spoken on every image or activity change
            // while the same message stays shown.
            if(!Ready()||_entered)return;
            if(_verified==null)
            {
                // The bundle hash is computed once and cached in _verified. Reset does not clear
                // it, so a mismatch keeps this handler silent for its whole lifetime.
                using(var stream=File.OpenRead(Path.Combine(Paths.GameRootPath,"shanhelvtan_Data","StreamingAssets","yoo","MainAsset","mainasset_assets_art_ui_developermessage.bundle")))
                    _verified=Convert.ToHexString(SHA256.Create().ComputeHash(stream))=="B23DA0A71AF2B48B14F38A5B45380A1646D3CB359C8F666AAC6C90B2E11DF542";
            }
            if(_verified!=true)return;
            _entered=true;_line=0;_speech.Speak(string.Join("\n",Lines()),false);
        }catch(Exception e){_failed=true;_log("DEVELOPER_MESSAGE_READ_FAILED "+e);}
    }
    internal bool OnShortcut(bool repeat,bool stop,bool previous,bool next)
    {
        if(!Ready()||!_entered)return false;
        // While the message is entered and ready, the shortcut call is claimed even when no key
        // was pressed.
        if(!(repeat||stop||previous||next))return true;
        var key=stop?KeyCode.F7:previous?KeyCode.LeftBracket:next?KeyCode.RightBracket:KeyCode.R;
        // If the key is bound to a game action other than Cancel, the press is swallowed without
        // speaking.
        if(UiAccess.KeyReserved(key,new HashSet<string>(StringComparer.Ordinal){"Cancel"}))return true;
        if(stop){_speech.Stop();return true;}
        string[]lines=Lines();if(lines.Length==0)return true;
        if(repeat)_speech.Speak(string.Join("\n",lines),true);
        else{_line=(_line+(previous?-1:1)+lines.Length)%lines.Length;_speech.Speak(lines[_line],true);}
        return true;
    }
    /// <summary>
    /// _failed and _verified survive Reset, so a failed read or hash mismatch stays in effect.
    /// </summary>
    internal void Reset(){_pending=_entered=false;_view=null;_image=null;_model=0;_line=0;}
}
