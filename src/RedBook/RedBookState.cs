using System;
using BasicFunction;
using UnityEngine;
using UnityEngine.Playables;
using BelbeMex.Localization;
using BelbeMex.SystemUi;

namespace BelbeMex.RedBook;

internal sealed partial class RedBookHandler
{
    /// <summary>
    /// The game is in front while its view is shown and not faded out, its canvas group takes
    /// interaction, the window has focus, the add-on is not paused and the game dispatches
    /// nonexclusive input to it.
    /// </summary>
    private bool Foreground() => Active && Application.isFocused && Plugin.Instance?.Pause?.IsPaused != true &&
        UiAccess.Shown(_view!.transform) && (!_group || _group!.alpha > 0.001f && _group.interactable) &&
        UiAccess.HasNonexclusiveInput(_view);

    /// <summary>
    /// The game can be read only after its bundles were verified, with its button, cursor and
    /// timeline bound and its picture showing.
    /// </summary>
    private bool Ready()
    {
        _verified ??= VerifySources();
        return _verified == true && _button && _cursor && _timelineRoot && UiAccess.Shown(_timelineRoot!.transform) &&
            _picture && _picture!.isActiveAndEnabled && _picture.overrideSprite && _picture.color.a > 0f &&
            _picture.canvasRenderer.GetInheritedAlpha() > 0f;
    }

    /// <summary>
    /// Speaks the completion once the game or its flow confirms it; true from then on, so the
    /// finished game reads nothing else until its view closes. Once the continuation timeline that
    /// follows the game plays, that is traced once.
    /// </summary>
    private bool ReadCompletion()
    {
        if (_view == null || _failed) return false;
        if (!_completed)
        {
            if (!NativeCompleted()) return false;
            _completed = true;
            ClearRequest();
            Say(Loc.Get("RedBookCompleted"), false);
            Trace($"RED_BOOK_COMPLETED owner={_view.GetInstanceID()}");
        }
        if (!_continued && _continuation && _continuation!.state == PlayState.Playing)
        {
            _continued = true;
            Trace("RED_BOOK_CONTINUATION_PLAYING");
        }
        ClearRequest();
        return true;
    }
}
