using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using BelbeMex.Localization;

namespace BelbeMex.Story
{
    internal sealed partial class StoryHandler
    {
        /// <summary>
        /// Reads what a page shows now. Dialogue lines are read when they play and bubbles in their
        /// own pass, so here a dialogue page only reads its options. Every other page reads its
        /// text once per change: whole captions through LastText, titles, interludes and prompts
        /// per text through SpokenParts. A page behind a modal part of the mod stays dirty and is
        /// read once that closes.
        /// </summary>
        private void ReadPage(Page page)
        {
            if(!Active(page))
            {
                return;
            }
            if(SystemUiActive())
            {
                page.Dirty=true;
                return;
            }
            switch(page.Script)
            {
                case "UIColoredScreenWithText":
                    // A caption stopped by the stop key stays silent while it shows the same text.
                    var screen=StoryText.Paragraphs(StoryText.Join(new[] {Label(page, "m_text"), Label(page, "mTextEN")}, "\n"));
                    if(DisplayStarted(page) && screen!=page.StoppedScreenText)
                    {
                        ReadText(page, screen, "SCREEN");
                    }
                    break;
                case "MessageLinePanel":
                    ReadText(page, StoryText.Paragraphs(StoryText.Join(new[] {Label(page, "hitText"), Label(page, "hitText2"), Label(page, "hitText3")}, "\n")), "MESSAGE");
                    break;
                case "WaitingTip":
                    ReadText(page, StoryText.ForSpeech(Label(page, "tipLabel")), "TIP");
                    break;
                case "SceneLoadingScreen_Normal":
                case "SceneLoadingScreen_FadeIn":
                    ReadText(page, StoryText.ForSpeech(Label(page, "text")), "LOADING");
                    break;
                case "UIGroupTestimony":
                    ReadText(page, StoryText.ForSpeech(Label(page, "testimonyShower")), "TESTIMONY");
                    break;
                case "UIAutoDialog":
                case "MainPageRoleAnimTalkPopCtrl":
                    break;
                default:
                    if(page.Timeline)
                    {
                        ReadText(page, StoryText.ForSpeech(Label(page, "dialogContainer")), "TIMELINE");
                    }
                    else if(page.Title || page.Interlude || page.Standalone)
                    {
                        ReadParts(page, page.Title ? "TITLE" : page.Interlude ? "INTERLUDE" : "PROMPT");
                    }
                    break;
            }
            if((page.Dialogue || page.Standalone || page.Timeline) && (page.OptionsShown || Options(page).Count>0))
            {
                ReadOptions(page, false);
            }
        }

        /// <summary>
        /// A whole-page text is read once it shows and differs from the text last read.
        /// </summary>
        private void ReadText(Page page, string text, string kind)
        {
            if(text.Length>0 && text!=page.LastText && DisplayStarted(page))
            {
                Announce(page, text, kind, true);
            }
        }

        /// <summary>
        /// Each visible text of the page outside its options is one part, read once per wording.
        /// A title is read only after its canvas group has faded in.
        /// </summary>
        private void ReadParts(Page page, string kind)
        {
            if(page.Title && !DisplayStarted(page))
            {
                return;
            }
            foreach(var text in page.View.GetComponentsInChildren<TMP_Text>(false))
            {
                if(!text.isActiveAndEnabled || text.alpha<=0 || text.color.a<=0 || text.canvasRenderer.GetInheritedAlpha()<=0
                    || !Shown(text.transform) || IsOptionText(page, text))
                {
                    continue;
                }
                Speak(page, text.text, kind, true, text.Pointer.ToString());
            }
        }

        /// <summary>
        /// Speaks one part of a page. An automatic read is skipped when the part already said the
        /// same; a bubble is spoken as "speaker：line". True when something was spoken.
        /// </summary>
        private bool Speak(Page page, string text, string kind, bool automatic, string part)
        {
            var value=kind=="BUBBLE" ? StoryText.Dialogue(BubbleSpeaker(page), text) : StoryText.ForSpeech(text);
            if(value.Length==0 || automatic && page.SpokenParts.TryGetValue(part, out var spoken) && spoken==value)
            {
                return false;
            }
            page.SpokenParts[part]=value;
            Announce(page, value, kind, automatic);
            return true;
        }

        /// <summary>
        /// What the bubble shows so far: its text up to the characters revealed. While it is still
        /// being typed this is shorter than the line it was given. Empty without a text mesh.
        /// </summary>
        private static string ExpectedBubbleText(Page page, UiAutoBgText text)
        {
            var mesh=text.textMesh;
            if(!mesh || !mesh.transform.IsChildOf(text.transform))
            {
                return string.Empty;
            }
            var shown=mesh.text ?? string.Empty;
            return (mesh.maxVisibleCharacters<shown.Length ? shown.Substring(0, Math.Max(0, mesh.maxVisibleCharacters)) : shown).Trim();
        }

        /// <summary>
        /// Repeats the newest open bubble already seen: of the given page, or of any active page
        /// when none is given. False when there is none.
        /// </summary>
        private bool RepeatBubble(Page page)
        {
            foreach(var (owner, text, seen) in _bubbles.Values.Reverse().ToArray())
            {
                if((page!=null ? owner!=page : !Active(owner)) || !seen || !text || !text.gameObject.activeInHierarchy || !text.m_isOpenUi)
                {
                    continue;
                }
                var line=StoryText.Dialogue(BubbleSpeaker(owner), text.m_talkString);
                if(line.Length==0)
                {
                    continue;
                }
                Announce(owner, line, "REPEAT_BUBBLE", false);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Artwork is described only while its image is drawn: enabled, with a sprite, not culled,
        /// and neither it nor anything above it hidden or faded out.
        /// </summary>
        private static bool ArtworkVisible(Image image)
        {
            return image && image.enabled && image.gameObject.activeInHierarchy && image.sprite && image.color.a>0
                && !image.canvasRenderer.cull && image.canvasRenderer.GetInheritedAlpha()>0 && Shown(image.transform);
        }

        /// <summary>
        /// The key an option was last announced under: its id and its primary label without hints.
        /// </summary>
        private static string OptionKey(Page page, UnityEngine.UI.Button option)
        {
            return option.GetInstanceID()+":"+OptionLabel(page, option, false);
        }

        /// <summary>
        /// Carries out a press and release on a standalone options panel: Up and Down move the
        /// selection to the neighbouring option, which is then read; Confirm clicks the button.
        /// </summary>
        private void Activate(Page page, UnityEngine.UI.Button button, string input)
        {
            if(input=="Confirm")
            {
                Trace($"STORY_OPTION_CONFIRM script={page.Script} owner={page.View.GetInstanceID()} option={button.GetInstanceID()}");
                StopChoice(page);
                button.onClick.Invoke();
                return;
            }
            var options=Options(page);
            var index=options.FindIndex(option => option.Pointer==button.Pointer);
            if(index<0)
            {
                return;
            }
            var target=options[Math.Clamp(index+(input=="Up" ? -1 : 1), 0, options.Count-1)];
            _automaticSelection=true;
            try
            {
                target.Select();
            }
            finally
            {
                _automaticSelection=false;
            }
            page.Selected=target.GetInstanceID();
            page.PendingSelection=false;
            ReadOptions(page, false);
        }

        /// <summary>
        /// A selection the game moves onto an option of an open list becomes the page's selection,
        /// and is read on the next pass. Selections made by this handler are already read.
        /// </summary>
        internal void OnSelectionChanged(EventSystem system)
        {
            Guard(() =>
            {
                if(_automaticSelection || !system || system.Pointer!=EventSystem.current?.Pointer)
                {
                    return;
                }
                var selected=system.currentSelectedGameObject;
                if(!selected)
                {
                    return;
                }
                foreach(var page in _pages.Values.Where(page => page.OptionsShown && Active(page) && IsOption(page, selected)))
                {
                    page.Selected=Options(page).First(option => option.gameObject.Pointer==selected.Pointer).GetInstanceID();
                    page.PendingSelection=true;
                    _current=page;
                    _pending=true;
                }
            });
        }

        /// <summary>
        /// The line on the newest dialogue page that shows one, with where it comes from: the
        /// view's state and flow, the dialogue item's index and tag, and its voice. Null when no
        /// dialogue shows. A field that is missing throws, so the capture reports the change.
        /// </summary>
        private DialogueCaptureData CurrentDialogueCapture()
        {
            var page=_pages.Values.LastOrDefault(current => current.Dialogue && Active(current) && current.Effect && Shown(current.Effect.transform));
            if(page==null)
            {
                return null;
            }
            var state=Value(page.Model, "<CurState>k__BackingField");
            var flow=state==null ? null : NativeCaptureField(state, "ParentVSM");
            var info=Value(page.Model, "basicDialogInfo");
            var item=info==null ? null : NativeCaptureField(info, "curItem");
            var voice=BelbeMex.Story.VoicedSubtitlePolicy.Voice(item);
            return new DialogueCaptureData(
                page.Prepared==page.Spoken ? "spoken" : "prepared",
                page.View.gameObject.scene.name,
                page.Script,
                flow==null ? string.Empty : NativeCaptureField(flow, "path")?.ToString()+"/"+NativeCaptureField(flow, "name")?.ToString(),
                state==null ? string.Empty : NativeCaptureField(state, "GUID")?.ToString() ?? string.Empty,
                info==null ? null : NativeCaptureField(info, "curIndex")?.Unbox<int>(),
                item==null ? string.Empty : NativeCaptureField(item, "tag")?.ToString() ?? string.Empty,
                Speaker(page),
                StoryText.Dialogue(null, page.Effect.dialogContent),
                voice.Voiced,
                voice.Chapter,
                voice.Cue,
                voice.Evidence);
        }
    }
}
