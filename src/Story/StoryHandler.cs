/*
 * Turns the game's story screens into speech. Engine hooks for views, texts, activity, alpha,
 * images and video register each story view as a Page. They map its texts, canvas groups and bound
 * objects to it by native pointer, mark pages Dirty and set _pending. CompletePendingRead then
 * reads whatever is dirty and visible, along with options, scene captions, bubbles, artwork and
 * word cues. Virtual controller callbacks record a press, a release and a tap, which
 * CompletePendingRead turns into a button activation. Most entry points run inside Guard: any
 * exception resets all state and sets _failed, and guarded work does nothing after that.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Injection;
using ILRuntime.Runtime.Intepreter;
using ILRuntime.CLR.TypeSystem;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Il2CppSystem.Reflection;
using Il2CppSystem.Collections;
using Il2CppObject=Il2CppSystem.Object;
using Il2CppString=Il2CppSystem.String;
using BelbeMex.Localization;

namespace BelbeMex.Story
{
    internal sealed partial class StoryHandler
    {
        /// <summary>
        /// Per-view state for one open story view. Prepared counts the lines the dialogue effect
        /// has prepared, and Spoken holds the Prepared value that was last read. Spoken starts at
        /// -1, so a fresh page with Prepared 0 counts as not yet spoken. Example: OnPrepared makes
        /// Prepared 1 and OnPlaying then sets Spoken to 1; a repeat request sees the two equal and
        /// rereads the line.
        /// </summary>
        private sealed class Page
        {
            internal readonly BaseView View;
            internal readonly string Script;
            /// <summary>
            /// Value of the handler's counter when the page was created; each new page gets a
            /// larger one, and it is written to trace output with the page's events.
            /// </summary>
            internal readonly long Generation;
            /// <summary>
            /// Null until OnPlaying asks the voiced-subtitle service about the current line, and
            /// reset to null by each OnPrepared; Announce passes it to that service's filter.
            /// </summary>
            internal bool? Voiced;
            /// <summary>
            /// Set by Schedule to request a read; CompletePendingRead clears it before calling
            /// ReadPage, and CancelPendingSpeech clears it without reading.
            /// </summary>
            internal bool Dirty;
            /// <summary>
            /// True once ReadOptions has opened this page's choice and moved the selection onto it;
            /// cleared when the options root deactivates or no options remain.
            /// </summary>
            internal bool OptionsShown;
            /// <summary>
            /// Asks the next options pass to reread the selection even if its key is unchanged; set
            /// by Up or Down taps and when the remembered option disappears.
            /// </summary>
            internal bool PendingSelection;
            /// <summary>
            /// Makes ReadOptions move the selection back onto the remembered option, for example
            /// after a menu closes or focus returns.
            /// </summary>
            internal bool RestoreSelection;
            /// <summary>
            /// Instance ID of the option last announced; 0 when none has been.
            /// </summary>
            internal int Selected;
            /// <summary>
            /// Snapshot of a coloured screen's paragraphs, taken when speech is stopped; the repeat
            /// shortcut clears it.
            /// </summary>
            internal string StoppedScreenText;
            internal DialogTextEffect Effect;
            internal long Prepared;
            /// <summary>
            /// Last non-option text announced for the page; emptied wherever the page must be read
            /// again from scratch.
            /// </summary>
            internal string LastText=string.Empty;
            /// <summary>
            /// Key of the last announced option: the button's instance ID and label text joined by
            /// a colon. An unchanged key is not announced again.
            /// </summary>
            internal string LastOption=string.Empty;
            /// <summary>
            /// Cleared together with LastText whenever the page is shown again or reread through
            /// the repeat shortcut.
            /// </summary>
            internal readonly Dictionary<string, string> SpokenParts=new Dictionary<string, string>();
            internal long Spoken=-1;

            internal Page(BaseView view, string script, long generation)
            {
                View=view;
                Script=script;
                Generation=generation;
            }

            /// <summary>
            /// The view's model as an interpreted hotfix instance; it throws when the model is
            /// missing or of another kind, and under Guard that disables the handler.
            /// </summary>
            internal ILTypeInstance Model=>View.viewModel?.TryCast<ILTypeInstance>()
                ?? throw new InvalidOperationException(Script + " is not an ILRuntime instance");
            /// <summary>
            /// The category properties compare the script name against fixed names; a page can fall
            /// in none of them, as MessageLinePanel and UIAutoDialog do.
            /// </summary>
            internal bool Dialogue=>Script=="UIDialogLabel_View" || Script=="UIDialogDebate_View";
            internal bool Timeline=>Script=="ManualTimeline_HeiShen" || Script=="ManualTimeline_TangTanRollText";
            internal bool Title=>Script=="TitleVerbatimDisplay" || Script=="TitleSeparate" || Script=="TitleDuangFadeOut";
            internal bool Interlude=>Script=="UIMiniGameBeginInterlude" || Script=="UIMiniGameEndInterlude"
                || Script=="UIGroupTestimonyInterlude" || Script=="UIReasoningInterlude" || Script=="UITestimonyInterlude";
            internal bool Standalone=>Script=="UIOptionsPanel_View";
        }

        /// <summary>
        /// A captioned image found by OnImageChanged. Sprite keeps the native pointer of the sprite
        /// seen at registration, so a later sprite swap on the same image can be detected. Dirty
        /// asks CompletePendingRead to announce the artwork once it is visible, and Spoken prevents
        /// a second announcement.
        /// </summary>
        private sealed class Artwork
        {
            internal readonly Image Image;
            internal readonly nint Sprite;
            internal readonly StoryAssetCaption Caption;
            internal bool Dirty;
            internal bool Spoken;

            internal Artwork(Image image, nint sprite, StoryAssetCaption caption)
            {
                Image=image;
                Sprite=sprite;
                Caption=caption;
            }
        }

        /// <summary>
        /// A caption text inside a scene canvas of the mapped chapter scenes. Active mirrors the
        /// root's activity, so a change can reset LastText and Stopped. Stopped keeps the caption
        /// silent after the stop shortcut until its root's activity changes or the repeat shortcut
        /// reads it.
        /// </summary>
        private sealed class SceneCaption
        {
            internal readonly GameObject Root;
            internal readonly TMP_Text Text;
            internal readonly Canvas Canvas;
            internal bool Active;
            internal bool Dirty;
            internal bool Stopped;
            internal string LastText=string.Empty;

            internal SceneCaption(GameObject root, TMP_Text text, Canvas canvas)
            {
                Root=root;
                Text=text;
                Canvas=canvas;
            }
        }

        private readonly StoryChoiceAudio _choiceAudio;
        /// <summary>
        /// The page whose choice prompt started the choice audio; StopChoice called with another
        /// page leaves it alone.
        /// </summary>
        private Page _choiceOwner;
        private readonly BelbeMex.Speech.TolkSpeech _speech;
        private readonly Action<string> _log;
        private readonly bool _diagnostics;
        /// <summary>
        /// The story views in the order they opened, kept when one is removed, so the last match
        /// is the newest page.
        /// </summary>
        private readonly OrderedDictionary<int, Page> _pages=new OrderedDictionary<int, Page>();
        /// <summary>
        /// Text components keyed by native pointer to the page that owns them, so later events skip
        /// the walk up the hierarchy.
        /// </summary>
        private readonly Dictionary<nint, Page> _textOwners=new Dictionary<nint, Page>();
        /// <summary>
        /// Canvas groups of each page, filled when the page opens; a group's alpha rising from zero
        /// reschedules its page.
        /// </summary>
        private readonly Dictionary<nint, Page> _groups=new Dictionary<nint, Page>();
        /// <summary>
        /// Last alpha seen per native pointer, for canvas groups, tracked texts and artwork groups.
        /// A missing entry counts as 0, so the first positive value counts as a rise.
        /// </summary>
        private readonly Dictionary<nint, float> _alphas=new Dictionary<nint, float>();
        /// <summary>
        /// Objects whose activation changes concern a page: the view itself, its named bindings and
        /// its bubble objects.
        /// </summary>
        private readonly Dictionary<nint, Page> _activations=new Dictionary<nint, Page>();
        /// <summary>
        /// Reflected fields cached by hotfix type pointer and field name, so Value resolves each
        /// field once until Reset.
        /// </summary>
        private readonly Dictionary<(nint, string), FieldInfo> _fields=new Dictionary<(nint, string), FieldInfo>();
        /// <summary>
        /// Bubble objects keyed by their game object's pointer, holding the owning page, the text
        /// component and whether the bubble was last seen open.
        /// </summary>
        private readonly Dictionary<nint, (Page, UiAutoBgText, bool)> _bubbles=new Dictionary<nint, (Page, UiAutoBgText, bool)>();
        /// <summary>
        /// Word interlude scenes whose option or custom text changed; the next pass reads each one
        /// and removes it.
        /// </summary>
        private readonly Dictionary<nint, MainGame.WordInterIude_Scene> _wordCues=new Dictionary<nint, MainGame.WordInterIude_Scene>();
        /// <summary>
        /// Captioned images keyed by the image's game object instance ID.
        /// </summary>
        private readonly Dictionary<int, Artwork> _artworks=new Dictionary<int, Artwork>();
        /// <summary>
        /// For each canvas group above a captioned image, the artwork IDs under it, so that group
        /// fading in marks them dirty.
        /// </summary>
        private readonly Dictionary<nint, HashSet<int>> _artworkGroups=new Dictionary<nint, HashSet<int>>();
        /// <summary>
        /// Result of hashing each caption asset, keyed by relative path. Failures are cached too,
        /// so a mismatching file is hashed and reported once.
        /// </summary>
        private readonly Dictionary<string, bool> _captionAssets=new Dictionary<string, bool>();
        /// <summary>
        /// Instance IDs of video owners that reported Started and have not yet had their first
        /// frame read.
        /// </summary>
        private readonly HashSet<int> _openingVideos=new HashSet<int>();
        /// <summary>
        /// Component whose caption was announced last, with its resource key below it; the repeat
        /// shortcut speaks that key again while the component is still shown. Announce and scene
        /// caption reads clear it.
        /// </summary>
        private UnityEngine.Component _currentMedia;
        private string _currentMediaKey=string.Empty;
        /// <summary>
        /// Virtual controller hooked by EnsureInput; holding it prevents a second subscription.
        /// </summary>
        private BasicFunction.VirtualControllerManager _controller;
        private Il2CppSystem.Action<string> _down, _up, _tap;
        /// <summary>
        /// _current is the page that repeat falls back to; _pressPage and _actionPage hold a
        /// controller press and the activation it becomes.
        /// </summary>
        private Page _current, _pressPage, _actionPage;
        private UnityEngine.UI.Button _pressButton, _actionButton;
        private string _pressInput, _actionInput;
        /// <summary>
        /// _released is set when the pressed input comes back up. _pending means
        /// CompletePendingRead has work, _hasSpeech means speech may still be playing, and _failed
        /// disables guarded work after an error.
        /// </summary>
        private bool _released, _pending, _automaticSelection, _hasSpeech, _failed;
        /// <summary>
        /// Counter behind Page.Generation; Reset leaves it running.
        /// </summary>
        private long _generation;
        /// <summary>
        /// Counts trace lines; Reset leaves it as it is, so the cap holds for the handler's whole
        /// life.
        /// </summary>
        private int _traceCount;
        /// <summary>
        /// Scene captions keyed by their text component's pointer.
        /// </summary>
        private readonly Dictionary<nint, SceneCaption> _sceneCaptions=new Dictionary<nint, SceneCaption>();
        /// <summary>
        /// Root and root-canvas pointers mapped to the captions they contain, so activity and alpha
        /// events on either one can update them.
        /// </summary>
        private readonly Dictionary<nint, List<SceneCaption>> _sceneCaptionOwners=new Dictionary<nint, List<SceneCaption>>();

        internal StoryHandler(BelbeMex.Speech.TolkSpeech speech, Action<string> log, bool diagnostics)
        {
            _speech=speech;
            _log=log;
            _diagnostics=diagnostics;
            _choiceAudio=new StoryChoiceAudio(log, diagnostics, 1497455171);
        }

        /// <summary>
        /// Diagnostic capture of the current dialogue: it logs a JSON form and speaks a spoken
        /// form. It returns silently when diagnostics are off, the game is unfocused or paused, a
        /// system screen is open, F9 is reserved, a text field holds the selection or an exclusive
        /// input listener is active. It uses its own try/catch instead of Guard, so a failure is
        /// logged and spoken without disabling the handler.
        /// </summary>
        internal void CaptureDialogue()
        {
            try
            {
                if(!_diagnostics || !Application.isFocused || Plugin.Instance?.Pause?.IsPaused==true || SystemUiActive() || KeyReserved(KeyCode.F9))
                {
                    return;
                }
                var selected=EventSystem.current?.currentSelectedGameObject;
                if(selected && (selected.GetComponentInParent<TMP_InputField>() || selected.GetComponentInParent<InputField>()))
                {
                    return;
                }
                if(!InputAvailable())
                {
                    return;
                }
                var capture=CurrentDialogueCapture();
                if(capture==null)
                {
                    _speech.Speak(BelbeMex.Localization.Loc.Get("CaptureNoDialogue"), true);
                    return;
                }
                _log("DIALOGUE_CAPTURE " + capture.ToJson());
                _speech.Speak(capture.ForSpeech(), true);
            }
            catch(Exception exception)
            {
                _log("DIALOGUE_CAPTURE_FAILED " + exception);
                _speech.Speak(BelbeMex.Localization.Loc.Get("CaptureFailed"), true);
            }
        }

        /// <summary>
        /// Reads an instance field, public or not, through native reflection on the value's runtime
        /// type; a missing field throws MissingFieldException naming the type.
        /// </summary>
        private static Il2CppObject NativeCaptureField(Il2CppObject value, string name)
        {
            var field=value.GetIl2CppType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? throw new MissingFieldException(value.GetIl2CppType().FullName, name);
            return field.GetValue(value);
        }

        /// <summary>
        /// Registers a story view as a Page. For a listed set of menu and panel views it instead
        /// silences choice audio, pending input and any speech. Calling it again for an already
        /// registered view returns early, which lets Owner and OnMeshSubmitted call it lazily.
        /// </summary>
        internal void OnEnabled(BaseView view)
        {
            Guard(() =>
            {
                var script=Script(view);
                if(!IsStory(script))
                {
                    switch(script)
                    {
                        case "SettingPage":
                        case "DialogPanel":
                        case "ChapterPanel":
                        case "ContinuePage":
                        case "MainPageMenuPanelCtrl":
                        case "MenuPanel":
                        case "NormalPop":
                        case "BagPanel":
                        case "ExhibitDetailPanel":
                        case "SaveOrLoadGamePage":
                            StopChoice();
                            ClearInput();
                            if(_hasSpeech)
                            {
                                _speech.Stop();
                            }
                            _hasSpeech=false;
                            break;
                    }
                    return;
                }
                // Pages are keyed by the view's instance ID, so a view enabled twice keeps its
                // first Page and generation.
                var id=view.GetInstanceID();
                if(_pages.ContainsKey(id))
                {
                    return;
                }
                var page=new Page(view, script, ++_generation);
                _pages.Add(id, page);
                // Inactive groups are included (the true argument), each with its current alpha,
                // so a later fade-in from 0 counts as a rise.
                foreach(var group in view.GetComponentsInChildren<CanvasGroup>(true))
                {
                    _groups[group.Pointer]=page;
                    _alphas[group.Pointer]=group.alpha;
                }
                Track(page, view.gameObject);
                // Each named binding that exists is tracked, so its activation or deactivation
                // reaches this page through OnActiveChanged; Track skips absent bindings.
                foreach(var name in new[] {"optionsBase", "optionButtonBase", "hit", "textBase", "mainTitle", "initTexts", "ClickHide"})
                {
                    Track(page, Binding<GameObject>(view, name));
                }
                foreach(var name in new[] {"dialogPopPref", "root"})
                {
                    var root=Binding<Transform>(view, name);
                    if(root)
                    {
                        Track(page, root.gameObject);
                    }
                }
                // A coloured screen must have both caption bindings; a missing one throws, and
                // Guard then disables the handler.
                if(script=="UIColoredScreenWithText")
                {
                    foreach(var name in new[] {"m_text", "mTextEN"})
                    {
                        var text=Binding<TMP_Text>(view, name);
                        if(!text)
                        {
                            throw new InvalidOperationException("Missing screen caption binding: " + name);
                        }
                        Track(page, text.gameObject);
                    }
                }
                // Controller hooks are attached the first time a story view opens, provided the
                // controller exists by then.
                EnsureInput();
                // These scripts are scheduled at once instead of waiting for a text change on
                // their content.
                if(page.Timeline || script=="UIColoredScreenWithText" || script=="WaitingTip"
                    || script=="SceneLoadingScreen_Normal" || script=="SceneLoadingScreen_FadeIn")
                {
                    Schedule(page);
                }
                Trace($"STORY_ENABLED script={script} owner={view.GetInstanceID()} generation={page.Generation}");
            });
        }

        internal void OnStarted(BaseView view) => OnEnabled(view);

        /// <summary>
        /// Forgets a story view when it is disabled. When a listed non-story menu closes, the
        /// active dialogue, standalone and timeline pages are told to restore their selection and
        /// are rescheduled, so selection and option speech return after the menu. For a story page,
        /// every pointer map entry pointing at it is purged.
        /// </summary>
        internal void OnDisabled(BaseView view)
        {
            Guard(() =>
            {
                if(!view)
                {
                    return;
                }
                var owner=view.GetInstanceID();
                if(!_pages.Remove(owner, out var page))
                {
                    var script=Script(view);
                    switch(script)
                    {
                        case "SettingPage":
                        case "DialogPanel":
                        case "ChapterPanel":
                        case "ContinuePage":
                        case "MainPageMenuPanelCtrl":
                        case "MenuPanel":
                        case "NormalPop":
                        case "SaveOrLoadGamePage":
                            foreach(var unrelated in _pages.Values.Where(p => Active(p) && (p.Dialogue || p.Standalone || p.Timeline)))
                            {
                                unrelated.RestoreSelection=true;
                                Schedule(unrelated);
                            }
                            break;
                    }
                    return;
                }
                StopChoice(page);
                RemoveOwners(_textOwners, page);
                RemoveOwners(_groups, page);
                RemoveOwners(_activations, page);
                // Alphas owned by neither texts nor groups are dropped. This also removes alphas
                // recorded for artwork groups and scene caption objects, which live in neither
                // map.
                foreach(var key in _alphas.Keys.Where(k => !_textOwners.ContainsKey(k) && !_groups.ContainsKey(k)).ToArray())
                {
                    _alphas.Remove(key);
                }
                foreach(var key in _bubbles.Where(p => p.Value.Item1==page).Select(p => p.Key).ToArray())
                {
                    _bubbles.Remove(key);
                }
                if(_current==page)
                {
                    _current=null;
                }
                // Any pending press or queued action is cleared, including one for another page,
                // because ClearInput resets all of them.
                if(_pressPage==page || _actionPage==page)
                {
                    ClearInput();
                }
                Trace($"STORY_DISABLED script={page.Script} owner={owner}");
            });
        }

        /// <summary>
        /// Each prepared line increments Prepared so that it no longer equals Spoken, which marks
        /// an unspoken line, and clears Voiced for the new line. Only dialogue pages are counted.
        /// </summary>
        internal void OnPrepared(DialogTextEffect effect)
        {
            Guard(() =>
            {
                var page=Owner(effect);
                if(page==null || !page.Dialogue)
                {
                    return;
                }
                page.Effect=effect;
                page.Prepared++;
                page.Voiced=null;
            });
        }

        /// <summary>
        /// Speaks the current dialogue line once per prepared line; Prepared equal to Spoken means
        /// it was already read. It is skipped while the page is inactive or a system screen is
        /// open, and OnModalClosed replays it later.
        /// </summary>
        internal void OnPlaying(DialogTextEffect effect)
        {
            Guard(() =>
            {
                var page=Owner(effect);
                if(page==null || !page.Dialogue || page.Prepared==page.Spoken || !Active(page) || SystemUiActive())
                {
                    return;
                }
                page.Effect=effect;
                var text=StoryText.Dialogue(Speaker(page), effect.dialogContent);
                // An empty line leaves Spoken unchanged, so a later call for the same line can
                // still read it.
                if(text.Length==0)
                {
                    return;
                }
                page.Spoken=page.Prepared;
                // Voiced is set before Announce because Announce passes it to the subtitle filter.
                page.Voiced=Plugin.Instance?.VoicedSubtitles?.DialogueVoice(page.View, effect);
                Announce(page, text, "DIALOGUE", true);
            });
        }

        /// <summary>
        /// Routes a text change to its page and schedules a read. Scene captions are notified
        /// first, whatever page owns the text.
        /// </summary>
        internal void OnTextChanged(Component text)
        {
            Guard(() =>
            {
                if(!text)
                {
                    return;
                }
                SceneCaptionDisplayChanged(text.Pointer);
                // The cached owner is tried first, then a walk up the parents, which may register
                // the view lazily.
                var page=_textOwners.TryGetValue(text.Pointer, out var owner) ? owner : Owner(text);
                if(page==null)
                {
                    // Text outside any story view can still be a word interlude's option or custom
                    // text; such a cue is queued for the next pass.
                    var cue=text.GetComponentInParent<MainGame.WordInterIude_Scene>();
                    if(cue && (text.Pointer==cue.optionText?.Pointer || text.Pointer==cue.custText?.Pointer))
                    {
                        _wordCues[cue.Pointer]=cue;
                        _pending=true;
                    }
                    return;
                }
                // Dialogue body text is voiced by OnPlaying, so here only the option texts of
                // dialogue pages count.
                if(page.Dialogue && !IsOptionText(page, text))
                {
                    return;
                }
                // Bubble pages are driven by OnBubbleWritten instead.
                if(page.Script=="UIAutoDialog" || page.Script=="MainPageRoleAnimTalkPopCtrl")
                {
                    return;
                }
                if(!RelevantText(page, text))
                {
                    return;
                }
                _textOwners[text.Pointer]=page;
                // A change of hitText3 counts as a new line: Prepared moves ahead and LastText is
                // emptied, so identical text is read again.
                if(page.Script=="MessageLinePanel" && text.Pointer==Binding<TMP_Text>(page.View, "hitText3")?.Pointer)
                {
                    page.Prepared++;
                    page.LastText=string.Empty;
                }
                // Interlude texts record their alpha so that OnTextAlphaChanged can detect a
                // fade-in from 0.
                if(text is TMP_Text tmpText && page.Interlude)
                {
                    _alphas[text.Pointer]=tmpText.alpha;
                }
                Schedule(page);
            });
        }

        /// <summary>
        /// Mesh submissions for coloured screen texts register the page if needed and schedule it
        /// when the text is one of its captions. Null and empty meshes return before any lookup.
        /// </summary>
        internal void OnMeshSubmitted(CanvasRenderer renderer, Mesh mesh)
        {
            if(!renderer || !mesh || mesh.vertexCount==0)
            {
                return;
            }
            Guard(() =>
            {
                var view=renderer.GetComponentInParent<BaseView>();
                if(!view || Script(view)!="UIColoredScreenWithText")
                {
                    return;
                }
                var text=renderer.GetComponent<TMP_Text>();
                if(!text)
                {
                    return;
                }
                OnEnabled(view);
                if(_pages.TryGetValue(view.GetInstanceID(), out var page) && RelevantText(page, text))
                {
                    Schedule(page);
                }
            });
        }

        /// <summary>
        /// Records a bubble write for UIAutoDialog or MainPageRoleAnimTalkPopCtrl pages and
        /// schedules the page.
        /// </summary>
        internal void OnBubbleWritten(UiAutoBgText text)
        {
            Guard(() =>
            {
                var page=Owner(text);
                if(page==null || (page.Script!="UIAutoDialog" && page.Script!="MainPageRoleAnimTalkPopCtrl"))
                {
                    return;
                }
                // The open flag stays true only when the bubble was already marked open and is
                // still active; new or hidden bubbles start false until a later pass sees them
                // open.
                var visible=_bubbles.TryGetValue(text.gameObject.Pointer, out var current) && current.Item3 && text.gameObject.activeInHierarchy;
                _bubbles[text.gameObject.Pointer]=(page, text, visible);
                // For MainPageRoleAnimTalkPopCtrl the bubble's text is owned and its alpha
                // recorded, so OnTextAlphaChanged can schedule the page on fade-in.
                if(page.Script=="MainPageRoleAnimTalkPopCtrl" && text.textMesh)
                {
                    _textOwners[text.textMesh.Pointer]=page;
                    _alphas[text.textMesh.Pointer]=text.textMesh.alpha;
                }
                Track(page, text.gameObject);
                Schedule(page);
            });
        }

        /// <summary>
        /// Handles activation changes on tracked objects. Scene captions are checked before the
        /// early exit because their objects are not in _activations.
        /// </summary>
        internal void OnActiveChanged(GameObject target, bool active)
        {
            SceneCaptionActiveChanged(target);
            // The empty-map and lookup checks run outside Guard, so an untracked object costs only
            // a dictionary lookup.
            if(_activations.Count==0 || target is null || !_activations.TryGetValue(target.Pointer, out var page))
            {
                return;
            }
            Guard(() =>
            {
                // On deactivation the bubble is marked closed. If the options root or one of its
                // ancestors goes inactive, this page's choice audio stops. If it is the options
                // root itself, the option state and pending input are reset, so the next showing
                // counts as opening.
                if(!active)
                {
                    if(_bubbles.TryGetValue(target.Pointer, out var bubble))
                    {
                        _bubbles[target.Pointer]=(bubble.Item1, bubble.Item2, false);
                    }
                    var options=OptionsRoot(page);
                    if(_choiceOwner==page && options
                        && (options.Pointer==target.Pointer || options.transform.IsChildOf(target.transform)))
                    {
                        StopChoice(page);
                    }
                    if(options && options.Pointer==target.Pointer)
                    {
                        page.OptionsShown=false;
                        page.Selected=0;
                        page.LastOption=string.Empty;
                        ClearInput();
                    }
                    return;
                }
                // On activation, most pages forget their last text and spoken parts so that
                // reshown text is read again; timelines and MessageLinePanel keep them.
                if(!page.Timeline && page.Script!="MessageLinePanel")
                {
                    page.LastText=string.Empty;
                    page.SpokenParts.Clear();
                }
                Schedule(page);
            });
        }

        /// <summary>
        /// Handles alpha changes of canvas groups, notifying scene captions first. Any positive
        /// value on a group above a captioned image marks each unspoken artwork under it dirty,
        /// even without a rise.
        /// </summary>
        internal void OnAlphaChanged(CanvasGroup group, float value)
        {
            if(group is null)
            {
                return;
            }
            Guard(() => SceneCaptionDisplayChanged(group.Pointer));
            if(value>0 && _artworkGroups.TryGetValue(group.Pointer, out var images))
            {
                Guard(() =>
                {
                    foreach(var id in images)
                    {
                        if(_artworks.TryGetValue(id, out var artwork) && !artwork.Spoken)
                        {
                            artwork.Dirty=true;
                            _pending=true;
                        }
                    }
                });
            }
            if(!_groups.TryGetValue(group.Pointer, out var page))
            {
                return;
            }
            // For page groups only a rise counts: 0 to 0.2 schedules, 0.2 to 0.6 does not. The
            // alpha is stored outside Guard, so it still updates after a failure.
            var previous=_alphas.GetValueOrDefault(group.Pointer);
            _alphas[group.Pointer]=value;
            Guard(() =>
            {
                if(value>0 && previous<=0)
                {
                    Schedule(page);
                }
            });
        }

        /// <summary>
        /// Applies the same rise test to texts of interludes and of MainPageRoleAnimTalkPopCtrl,
        /// using the alpha recorded when the text became owned.
        /// </summary>
        internal void OnTextAlphaChanged(TMP_Text text, float value)
        {
            if(text is not null)
            {
                Guard(() => SceneCaptionDisplayChanged(text.Pointer));
            }
            if(text is null || !_textOwners.TryGetValue(text.Pointer, out var page) || (!page.Interlude && page.Script!="MainPageRoleAnimTalkPopCtrl"))
            {
                return;
            }
            var previous=_alphas.GetValueOrDefault(text.Pointer);
            _alphas[text.Pointer]=value;
            if(previous<=0 && value>0)
            {
                Guard(() => Schedule(page));
            }
        }

        /// <summary>
        /// Handles a controller press on the newest standalone options page, after clearing any
        /// earlier press or action. Confirm targets the button holding the EventSystem selection,
        /// Up and Down the button last announced. Either can be null, and the later tap then
        /// discards the press.
        /// </summary>
        private void NativeDown(string input)
        {
            if(input!="Up" && input!="Down" && input!="Confirm")
            {
                return;
            }
            ClearInput();
            var page=_pages.Values.LastOrDefault(p => p.Standalone && p.OptionsShown && Active(p));
            if(page==null || !InputAvailable())
            {
                return;
            }
            _pressPage=page;
            _pressInput=input;
            var selected=EventSystem.current?.currentSelectedGameObject;
            _pressButton=input=="Confirm" ? Options(page).FirstOrDefault(b => selected && b.gameObject.Pointer==selected.Pointer)
                : Options(page).FirstOrDefault(b => b.GetInstanceID()==page.Selected);
        }

        /// <summary>
        /// Up or Down taps flag every active options page, so the next pass rereads the moved
        /// selection. A tap then turns the stored press into an action only when the same input was
        /// pressed and released first and input is free; anything else clears input. Example:
        /// Confirm down, Confirm up, Confirm tap queues the button; a Down tap after a Confirm
        /// press clears it.
        /// </summary>
        private void NativeTap(string input)
        {
            if(input=="Up" || input=="Down")
            {
                foreach(var page in _pages.Values.Where(page => page.OptionsShown && Active(page)))
                {
                    page.PendingSelection=true;
                    _pending=true;
                }
            }
            if(_pressPage==null || !_released || input!=_pressInput || !_pressButton || !InputAvailable())
            {
                ClearInput();
                return;
            }
            _actionPage=_pressPage;
            _actionButton=_pressButton;
            _actionInput=input;
            _pressPage=null;
            _pressButton=null;
            _pressInput=null;
            _released=false;
        }

        /// <summary>
        /// Name of the object a UIAutoDialog bubble points at. The target's parent is searched for
        /// an interaction object, whose name tag and folder are localized through the hotfix
        /// language manager. Any missing link gives an empty string; a missing language manager
        /// instance throws.
        /// </summary>
        private string BubbleSpeaker(Page page)
        {
            var target=page.Script=="UIAutoDialog" ? Value(page.Model, "target")?.TryCast<GameObject>() : null;
            if(!target || !target.transform.parent)
            {
                return string.Empty;
            }
            var talk=target.transform.parent.GetComponentInChildren<Interaction.InteractObject>();
            if(!talk || string.IsNullOrEmpty(talk.objNameTag))
            {
                return string.Empty;
            }
            return HotfixString("HotFix_Project.LanguageManager", "GetText", StaticInstance("HotFix_Project.LanguageManager", "ins"),
                talk.objNameTag, talk.FolderName, string.Empty);
        }

        /// <summary>
        /// The dialogue repeat key. It picks the newest active dialogue page whose effect is shown,
        /// and without one falls back to repeating a bubble. A prepared but unspoken line gives the
        /// missing-text notice rather than an older line.
        /// </summary>
        internal void RepeatDialogue()
        {
            Guard(() =>
            {
                if(!InputAvailable() || SystemUiActive() || KeyReserved(KeyCode.G))
                {
                    return;
                }
                var page=_pages.Values.LastOrDefault(current => current.Dialogue && Active(current)
                    && current.Effect && Shown(current.Effect.transform));
                if(page==null)
                {
                    RepeatBubble(null);
                    return;
                }
                if(page.Prepared!=page.Spoken)
                {
                    _speech.Speak(BelbeMex.Localization.Loc.Get("MissingStoryText"), true);
                    return;
                }
                Announce(page, StoryText.Dialogue(Speaker(page), page.Effect.dialogContent), "REPEAT_DIALOGUE", false);
            });
        }

        /// <summary>
        /// Stop and repeat shortcuts; returns true when it acted.
        /// </summary>
        internal bool OnShortcut(bool repeat, bool stop)
        {
            var handled=false;
            Guard(() =>
            {
                if(stop)
                {
                    // Stop acts only when there is something to stop; with F7 reserved or nothing
                    // pending, it falls through to the repeat branch.
                    if(_choiceOwner!=null || _hasSpeech || _pages.Values.Any(page => Active(page) && page.Dirty)
                        || _sceneCaptions.Values.Any(caption => caption.Dirty))
                    {
                        if(!KeyReserved(KeyCode.F7))
                        {
                            // Coloured screen paragraphs are snapshotted into StoppedScreenText
                            // before speech stops.
                            foreach(var page in _pages.Values.Where(page => page.Script=="UIColoredScreenWithText" && Active(page)))
                            {
                                page.StoppedScreenText=StoryText.Paragraphs(StoryText.Join(new[] {Label(page, "m_text"), Label(page, "mTextEN")}, "\n"));
                            }
                            StopChoice();
                            CancelPendingSpeech();
                            _speech.Stop();
                            _hasSpeech=false;
                            ClearInput();
                            handled=true;
                            return;
                        }
                    }
                }
                // Repeat priority: a showing coloured screen, then a visible scene caption, then
                // the last announced media while shown and not transparent. After that comes a
                // page: one with options, a spoken dialogue, a UIAutoDialog, or the last current
                // page.
                if(!repeat || !InputAvailable() || KeyReserved(KeyCode.F6))
                {
                    return;
                }
                var screen=_pages.Values.LastOrDefault(page => page.Script=="UIColoredScreenWithText" && Active(page) && DisplayStarted(page));
                if(screen!=null)
                {
                    CancelPendingSpeech();
                    _speech.Stop();
                    // Clearing LastText and StoppedScreenText lets ReadPage read the whole screen
                    // again.
                    screen.LastText=string.Empty;
                    screen.StoppedScreenText=null;
                    ReadPage(screen);
                    handled=true;
                    return;
                }
                if(RepeatSceneCaption())
                {
                    handled=true;
                    return;
                }
                // A component that is not an image counts as visible when shown; an image also
                // needs an alpha above 0.
                var media=_currentMedia?.TryCast<UnityEngine.UI.Image>();
                if(_currentMedia && Shown(_currentMedia.transform) && (!media || media.color.a>0))
                {
                    CancelPendingSpeech();
                    _hasSpeech=_speech.Speak(BelbeMex.Localization.Loc.Get(_currentMediaKey), true);
                    handled=true;
                    return;
                }
                var candidate=_pages.Values.LastOrDefault(current => Active(current) && current.OptionsShown && Options(current).Count>0)
                    ?? _pages.Values.LastOrDefault(current => Active(current) && current.Dialogue && current.Spoken==current.Prepared)
                    ?? _pages.Values.LastOrDefault(page => page.Script=="UIAutoDialog" && Active(page))
                    ?? _current;
                if(candidate==null || !Active(candidate))
                {
                    return;
                }
                _current=candidate;
                handled=true;
                if(_current.OptionsShown && Options(_current).Count>0)
                {
                    ReadOptions(_current, true);
                    return;
                }
                if(_current.Script=="UIAutoDialog" && RepeatBubble(_current))
                {
                    return;
                }
                // A prepared but unspoken line gives the missing-text notice instead of the
                // previous line.
                if(_current.Dialogue && _current.Effect)
                {
                    if(_current.Prepared!=_current.Spoken)
                    {
                        _speech.Speak(BelbeMex.Localization.Loc.Get("MissingStoryText"), true);
                        return;
                    }
                    Announce(_current, StoryText.Dialogue(Speaker(_current), _current.Effect.dialogContent), "REPEAT", false);
                    return;
                }
                // Other pages are reread in full: queued reads are cancelled, the page's memory of
                // spoken text is cleared and the page is read directly.
                CancelPendingSpeech();
                _current.LastText=string.Empty;
                _current.SpokenParts.Clear();
                _current.Dirty=true;
                _speech.Stop();
                ReadPage(_current);
            });
            return handled;
        }

        /// <summary>
        /// A focus change drops any press in progress and any pending reads. On losing focus, the
        /// choice audio and speech stop. On regaining it, scene captions, unspoken artwork and
        /// dirty pages are queued again, pages with options restore their selection, and a dialogue
        /// line already spoken on the current page is announced again.
        /// </summary>
        internal void OnFocusChanged(bool focused)
        {
            Guard(() =>
            {
                ClearInput();
                _pending=false;
                foreach(var page in _pages.Values)
                {
                    page.PendingSelection=false;
                }
                if(!focused)
                {
                    StopChoice();
                    if(_hasSpeech)
                    {
                        _speech.Stop();
                    }
                    _hasSpeech=false;
                    return;
                }
                ResumeSceneCaptions();
                foreach(var artwork in _artworks.Values.Where(item => !item.Spoken))
                {
                    artwork.Dirty=true;
                    _pending=true;
                }
                foreach(var page in _pages.Values.Where(Active))
                {
                    if(page.OptionsShown)
                    {
                        page.RestoreSelection=true;
                        Schedule(page);
                    }
                    else if(page.Dirty)
                    {
                        // Needed because _pending was cleared above while the page's Dirty flag
                        // survived.
                        _pending=true;
                    }
                }
                var current=_current;
                if(current!=null && current.Dialogue && Active(current) && current.Effect && current.Prepared==current.Spoken && InputAvailable())
                {
                    Announce(current, StoryText.Dialogue(Speaker(current), current.Effect.dialogContent), "RESUMED", true);
                }
            });
        }

        /// <summary>
        /// A video caption is spoken only if the caption file matches its hash, and only at the
        /// first frame of an owner in _openingVideos; the player's other events read nothing.
        /// </summary>
        internal void OnVideoEvent(PrevVideoCtrl owner, RenderHeads.Media.AVProVideo.MediaPlayer player, RenderHeads.Media.AVProVideo.MediaPlayerEvent.EventType kind)
        {
            Guard(() =>
            {
                // The caption is null without a player or when ForVideo has none for this video.
                var caption=player==null ? null : StoryMediaText.ForVideo(owner.gameObject.scene.name,
                    owner.name, player.m_VideoPath, owner.OfflinePath, owner.VideoPath);
                if(caption==null)
                {
                    return;
                }
                // A started opening video is registered; its caption is read once, at its first frame.
                if(kind==RenderHeads.Media.AVProVideo.MediaPlayerEvent.EventType.Started)
                {
                    _openingVideos.Add(owner.GetInstanceID());
                }
                // Remove succeeds only once per Started, so a later first-frame event without a
                // new Started reads nothing.
                if(kind!=RenderHeads.Media.AVProVideo.MediaPlayerEvent.EventType.FirstFrameReady || !_openingVideos.Remove(owner.GetInstanceID())
                    || !VerifyCaptionAsset(caption))
                {
                    return;
                }
                AnnounceMedia(owner, caption, "VIDEO");
            });
        }

        /// <summary>
        /// Forgets the video's pending first frame and its media reference, so repeat stops
        /// offering its caption.
        /// </summary>
        internal void OnVideoDisabled(PrevVideoCtrl owner)
        {
            Guard(() =>
            {
                _openingVideos.Remove(owner.GetInstanceID());
                if(_currentMedia?.Pointer==owner.Pointer)
                {
                    _currentMedia=null;
                }
            });
        }

        /// <summary>
        /// Drops the artwork registered under the image's instance ID.
        /// </summary>
        internal void OnImageDisabled(UnityEngine.UI.Image image)
        {
            Guard(() => RemoveArtwork(image.GetInstanceID()));
        }

        /// <summary>
        /// Registers an image as captioned artwork when its sprite's texture name and size and the
        /// current language match a caption whose asset file verifies. A hidden, disabled or
        /// sprite-less image drops its entry.
        /// </summary>
        internal void OnImageChanged(UnityEngine.UI.Image image)
        {
            Guard(() =>
            {
                if(!image || !image.sprite || !image.enabled || !image.gameObject.activeInHierarchy)
                {
                    RemoveArtwork(image ? image.GetInstanceID() : 0);
                    return;
                }
                var texture=image.sprite.texture;
                var caption=texture ? StoryMediaText.Title(image.sprite.name, texture.name, texture.width, texture.height,
                    OMAdapter.Language.GetCurrentLanguage().ToString()) : null;
                if(caption==null)
                {
                    return;
                }
                if(!VerifyCaptionAsset(caption))
                {
                    RemoveArtwork(image.GetInstanceID());
                    return;
                }
                var id=image.gameObject.GetInstanceID();
                // For the same image and the same caption, a changed sprite pointer only sets
                // Dirty while Spoken is kept, so an artwork already read stays silent.
                if(_artworks.TryGetValue(id, out var artwork) && artwork.Caption==caption && ReferenceEquals(artwork.Image, image))
                {
                    if(artwork.Sprite!=image.sprite.Pointer)
                    {
                        artwork.Dirty=true;
                        _pending=true;
                    }
                    return;
                }
                RemoveArtwork(id);
                _artworks[id]=new Artwork(image, image.sprite.Pointer, caption);
                // Every ancestor canvas group, active or not, is linked with its current alpha, so
                // any of them fading in marks this artwork.
                foreach(var group in image.gameObject.GetComponentsInParent<CanvasGroup>(true))
                {
                    if(!_artworkGroups.TryGetValue(group.Pointer, out var images))
                    {
                        _artworkGroups[group.Pointer]=images=new HashSet<int>();
                    }
                    images.Add(id);
                    _alphas[group.Pointer]=group.alpha;
                }
            });
        }

        private bool VerifyCaptionAsset(StoryAssetCaption caption)
        {
            return VerifyCaptionAsset(caption.RelativePath, caption.Sha256);
        }

        /// <summary>
        /// Checks a caption asset by the SHA-256 of its file under the game root.
        /// Convert.ToHexString yields uppercase hex and the comparison is exact, so the expected
        /// hash must be uppercase. Results, failures included, are cached per path until Reset, so
        /// a mismatch is logged and announced once.
        /// </summary>
        private bool VerifyCaptionAsset(string relativePath, string sha256)
        {
            if(_captionAssets.TryGetValue(relativePath, out var verified))
            {
                return verified;
            }
            var path=Path.Combine(BepInEx.Paths.GameRootPath, relativePath);
            verified=File.Exists(path) && Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)))==sha256;
            _captionAssets[relativePath]=verified;
            if(!verified)
            {
                _log("STORY_CAPTION_ASSET_MISMATCH asset=" + relativePath + "; verified caption binding was not used");
                _hasSpeech=_speech.Speak(BelbeMex.Localization.Loc.Get("MissingMediaCaption"), false) || _hasSpeech;
            }
            return verified;
        }

        /// <summary>
        /// Removes an artwork and its group links, drops groups left empty and forgets the artwork
        /// as current media.
        /// </summary>
        private void RemoveArtwork(int id)
        {
            if(!_artworks.Remove(id, out var artwork))
            {
                return;
            }
            foreach(var group in _artworkGroups.Keys.ToArray())
            {
                _artworkGroups[group].Remove(id);
                if(_artworkGroups[group].Count==0)
                {
                    _artworkGroups.Remove(group);
                }
            }
            if(_currentMedia?.Pointer==artwork.Image.Pointer)
            {
                _currentMedia=null;
            }
        }

        /// <summary>
        /// Speaks a media caption while the game is focused and remembers the owner and key for the
        /// repeat shortcut. _hasSpeech is ORed, so a failed Speak never clears earlier speech.
        /// </summary>
        private void AnnounceMedia(UnityEngine.Component owner, StoryAssetCaption caption, string kind)
        {
            if(!Application.isFocused)
            {
                return;
            }
            EnsureInput();
            _currentMedia=owner;
            _currentMediaKey=caption.ResourceKey;
            var text=BelbeMex.Localization.Loc.Get(caption.ResourceKey);
            Trace($"STORY_{kind} owner={owner.GetInstanceID()} key={caption.ResourceKey} length={text.Length}");
            _hasSpeech=_speech.Speak(text, false) || _hasSpeech;
        }

        /// <summary>
        /// The work pass for everything queued. It returns at once unless reads are pending or an
        /// action is queued. If input is blocked it returns with _pending still set, so the work
        /// waits. Order: queued button activation, dirty active pages, the current page's options,
        /// scene captions, one bubble, pruning, one artwork, word cues; then _pending is cleared.
        /// </summary>
        internal void CompletePendingRead()
        {
            if(!_pending && _actionPage==null)
            {
                return;
            }
            Guard(() =>
            {
                if(!InputAvailable())
                {
                    return;
                }
                if(_actionPage!=null && _actionButton && Active(_actionPage))
                {
                    Activate(_actionPage, _actionButton, _actionInput);
                    ClearInput();
                }
                var active=_pages.Values.Where(Active).ToArray();
                foreach(var page in active)
                {
                    if(!page.Dirty)
                    {
                        continue;
                    }
                    page.Dirty=false;
                    if(page.OptionsShown)
                    {
                        var shown=Options(page);
                        // If the remembered option is gone, the selection is reread.
                        if(shown.Count==0 || shown.All(option => option.GetInstanceID()!=page.Selected))
                        {
                            page.PendingSelection=true;
                        }
                    }
                    ReadPage(page);
                }
                // The current page's options are reread when no option matches, a reread was
                // requested, or the selected option's key differs from LastOption.
                var options=_current==null || !_current.OptionsShown ? null : Options(_current);
                if(options!=null && options.Count>0)
                {
                    var selected=EventSystem.current?.currentSelectedGameObject;
                    var option=options.FirstOrDefault(button => button.GetInstanceID()==_current.Selected)
                        ?? options.FirstOrDefault(button => selected && button.gameObject.Pointer==selected.Pointer);
                    if(!option || _current.PendingSelection || _current.LastOption!=OptionKey(_current, option))
                    {
                        ReadOptions(_current, false);
                    }
                }
                foreach(var caption in _sceneCaptions.Values.Where(caption => caption.Dirty && !caption.Stopped).ToArray())
                {
                    if(!SceneCaptionVisible(caption))
                    {
                        continue;
                    }
                    caption.Dirty=false;
                    ReadSceneCaption(caption, false);
                }
                // Open bubbles are marked open. A bubble whose shown string does not yet equal the
                // expected text is skipped, and the first one Speak accepts ends the loop, so at
                // most one bubble is read per pass.
                foreach(var bubble in _bubbles.ToArray())
                {
                    if(!bubble.Value.Item2 || !bubble.Value.Item2.gameObject.activeInHierarchy || !bubble.Value.Item2.m_isOpenUi)
                    {
                        continue;
                    }
                    _bubbles[bubble.Key]=(bubble.Value.Item1, bubble.Value.Item2, true);
                    var expected=ExpectedBubbleText(bubble.Value.Item1, bubble.Value.Item2);
                    if(expected.Length>0 && expected!=bubble.Value.Item2.m_talkString?.Trim())
                    {
                        continue;
                    }
                    if(Speak(bubble.Value.Item1, bubble.Value.Item2.m_talkString, "BUBBLE", true, ExpectedBubbleText(bubble.Value.Item1, bubble.Value.Item2)))
                    {
                        break;
                    }
                }
                foreach(var key in _alphas.Keys.Where(k => !_textOwners.ContainsKey(k) && !_groups.ContainsKey(k)).ToArray())
                {
                    _alphas.Remove(key);
                }
                // Artwork IDs no longer registered are removed from their groups, and emptied
                // groups are removed next.
                foreach(var artworkGroup in _artworkGroups.Values)
                {
                    foreach(var id in artworkGroup.ToArray())
                    {
                        if(!_artworks.TryGetValue(id, out var artwork))
                        {
                            artworkGroup.Remove(id);
                        }
                    }
                }
                foreach(var id in _artworkGroups.Where(p => p.Value.Count==0).Select(p => p.Key).ToArray())
                {
                    _artworkGroups.Remove(id);
                }
                // Only the first visible, dirty and unspoken artwork is announced per pass. Others
                // keep Dirty and wait for a later pass started by another event, since _pending is
                // cleared at the end.
                foreach(var artwork in _artworks.Values.Where(item => item.Dirty && ArtworkVisible(item.Image)).ToArray())
                {
                    artwork.Dirty=false;
                    if(artwork.Spoken)
                    {
                        continue;
                    }
                    artwork.Spoken=true;
                    AnnounceMedia(artwork.Image, artwork.Caption, "ARTWORK");
                    break;
                }
                // Each queued word cue is read once, combining its visible option and custom
                // texts, and is removed even when the result is empty.
                foreach(var cue in _wordCues.Values.ToArray())
                {
                    var meaning=StoryText.Meaning(cue.optionText && cue.optionText.gameObject.activeInHierarchy
                        ? cue.optionText.text : string.Empty,
                        cue.custText && cue.custText.gameObject.activeInHierarchy ? cue.custText.text : string.Empty);
                    if(meaning.Length>0)
                    {
                        Trace($"STORY_WORD_INTERLUDE owner={cue.GetInstanceID()} length={meaning.Length}");
                        _hasSpeech=_speech.Speak(meaning, false) || _hasSpeech;
                    }
                    _wordCues.Remove(cue.Pointer);
                }
                _pending=false;
            });
        }

        /// <summary>
        /// True when the text is cached as owned by an active page, lies under that page's view and
        /// is one of its relevant texts.
        /// </summary>
        internal bool OwnsText(Component text) => text && _textOwners.TryGetValue(text.Pointer, out var page)
            && Active(page) && text.transform.IsChildOf(page.View.transform) && RelevantText(page, text);
        /// <summary>
        /// True when any of the plugin's system screens or modals is open; story reads hold back
        /// meanwhile.
        /// </summary>
        private static bool SystemUiActive()
        {
            return Plugin.Instance?.PointSelection?.IsModalActive==true
                || Plugin.Instance?.CommonDeduction?.IsModalActive==true
                || Plugin.Instance?.Identification?.IsActive==true
                || Plugin.Instance?.GameOver?.IsActive==true
                || Plugin.Instance?.Unlocking?.IsModalActive==true
                || Plugin.Instance?.Submissions?.IsActive==true
                || Plugin.Instance?.Notices?.IsModalActive==true
                || Plugin.Instance?.Popups?.IsActive==true
                || Plugin.Instance?.Saves?.IsActive==true
                || Plugin.Instance?.Menu?.IsSystemActive==true
                || Plugin.Instance?.Evidence?.IsActive==true
                || Plugin.Instance?.Characters?.IsActive==true
                || Plugin.Instance?.History?.IsActive==true
                || Plugin.Instance?.Favorites?.IsActive==true
                || Plugin.Instance?.Skins?.IsActive==true
                || Plugin.Instance?.CollectionMenu?.IsActive==true
                || Plugin.Instance?.Achievements?.IsActive==true
                || Plugin.Instance?.Endings?.IsActive==true;
        }

        /// <summary>
        /// After a modal closes and input is free, scene captions resume, and dialogue lines
        /// prepared but not yet spoken are replayed through OnPlaying.
        /// </summary>
        internal void OnModalClosed()
        {
            Guard(() =>
            {
                if(SystemUiActive() || !InputAvailable())
                {
                    return;
                }
                ResumeSceneCaptions();
                foreach(var page in _pages.Values.Where(page => page.Dialogue && Active(page)
                    && page.Effect && page.Prepared!=page.Spoken).ToArray())
                {
                    OnPlaying(page.Effect);
                }
            });
        }

        /// <summary>
        /// Input is free when the game is focused and the hotfix input manager's exclusive listener
        /// stack is empty. A missing manager counts as not free; a stack that is not a collection
        /// throws.
        /// </summary>
        private bool InputAvailable()
        {
            if(!Application.isFocused)
            {
                return false;
            }
            var manager=StaticInstance("HotFix_Project.UserInput.UserInputManager", "_instance");
            if(manager==null)
            {
                return false;
            }
            var stack=Value(manager, "exclusiveListenerGroupStack")?.TryCast<ICollection>()
                ?? throw new InvalidOperationException("Native exclusive input stack is not ICollection");
            return stack.Count==0;
        }

        private bool KeyReserved(KeyCode key)
        {
            return BelbeMex.SystemUi.UiAccess.KeyReserved(key);
        }

        /// <summary>
        /// Speaker name from the dialogue's name binding, which is leftNameText, nameTag or
        /// nameText depending on the script. A missing binding throws, and an inactive label means
        /// no speaker, giving an empty string. An active but empty label is logged and gives the
        /// localized placeholder.
        /// </summary>
        private string Speaker(Page page)
        {
            var name=page.Script=="UIDialogLabel_View" ? "leftNameText" : page.Script=="UIDialogDebate_View" ? "nameTag" : "nameText";
            var label=Binding<UiAutoBgText>(page.View, name);
            if(!label)
            {
                throw new InvalidOperationException("Missing current speaker binding: " + page.Script + "." + name);
            }
            if(!label.gameObject.activeInHierarchy)
            {
                return string.Empty;
            }
            var text=StoryText.Clean(label.textMesh?.text);
            if(text.Length>0)
            {
                return text;
            }
            Trace($"STORY_MISSING_SPEAKER script={page.Script} owner={page.View.GetInstanceID()}");
            return BelbeMex.Localization.Loc.Get("MissingSpeaker");
        }

        /// <summary>
        /// Text of a named binding, trying TMP first and then legacy Text; an inactive or missing
        /// binding gives an empty string.
        /// </summary>
        private static string Label(Page page, string name)
        {
            return Binding<TMP_Text>(page.View, name) is {} label && label.gameObject.activeInHierarchy
                ? label.text
                : Binding<Text>(page.View, name) is {} legacyText && legacyText.gameObject.activeInHierarchy
                    ? legacyText.text
                    : string.Empty;
        }

        /// <summary>
        /// Whether a page's content has started showing. A coloured screen reads the model's static
        /// IsShowing backing field and throws if it is absent. A title needs its canvas group above
        /// 0 and shown. Other scripts test their text binding, or the view itself when there is
        /// none.
        /// </summary>
        private bool DisplayStarted(Page page)
        {
            if(page.Script=="UIColoredScreenWithText")
            {
                var showing=Value(page.Model, "<IsShowing>k__BackingField", true)
                    ?? throw new InvalidOperationException("Screen caption display state is unavailable");
                return Active(page) && showing.Unbox<bool>();
            }
            if(page.Title)
            {
                return Value(page.Model, "titleCanvasGroup")?.TryCast<CanvasGroup>() is {} group
                    && group.alpha>0 && Shown(group.transform);
            }
            var name=page.Script=="MessageLinePanel" ? "hitText2" : page.Script=="WaitingTip" ? "tipLabel"
                : page.Script=="SceneLoadingScreen_Normal" || page.Script=="SceneLoadingScreen_FadeIn" ? "text" : null;
            var component=name==null ? page.View.transform : Binding<TMP_Text>(page.View, name)?.transform ?? page.View.transform;
            return Shown(component);
        }

        /// <summary>
        /// Walks from the component up to the root; any inactive object or CanvasGroup with alpha 0
        /// or less hides it. A null transform counts as shown.
        /// </summary>
        private static bool Shown(Transform component)
        {
            for(var current=component; current; current=current.parent)
            {
                if(!current.gameObject.activeInHierarchy)
                {
                    return false;
                }
                if(current.GetComponent<CanvasGroup>() is {} group && group.alpha<=0)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// UIDialogDebate_View keeps its options under optionButtonBase; the other pages keep them
        /// under optionsBase.
        /// </summary>
        private static GameObject OptionsRoot(Page page)
        {
            return Binding<GameObject>(page.View, page.Script=="UIDialogDebate_View" ? "optionButtonBase" : "optionsBase");
        }

        /// <summary>
        /// Dialogue, standalone, title and interlude pages accept any text, and timelines accept
        /// option texts and dialogContainer. Other pages accept only their listed bindings, TMP or
        /// legacy, and unknown scripts accept none.
        /// </summary>
        private static bool RelevantText(Page page, Component text)
        {
            if(page.Dialogue || page.Standalone || page.Title || page.Interlude)
            {
                return true;
            }
            if(page.Timeline)
            {
                return IsOptionText(page, text) || Binding<TMP_Text>(page.View, "dialogContainer")?.Pointer==text.Pointer;
            }
            var names=page.Script switch
            {
                "UIColoredScreenWithText" => new[] {"m_text", "mTextEN"},
                "MessageLinePanel" => new[] {"hitText", "hitText2", "hitText3"},
                "WaitingTip" => new[] {"tipLabel"},
                "SceneLoadingScreen_Normal" or "SceneLoadingScreen_FadeIn" => new[] {"text"},
                "UIGroupTestimony" => new[] {"testimonyShower"},
                _ => Array.Empty<string>()
            };
            return names.Any(name => Binding<TMP_Text>(page.View, name)?.Pointer==text.Pointer
                || Binding<Text>(page.View, name)?.Pointer==text.Pointer);
        }

        /// <summary>
        /// True when the object is one of the page's current options.
        /// </summary>
        private bool IsOption(Page page, GameObject selected)
        {
            return Options(page).Any(button => button.gameObject.Pointer==selected.Pointer);
        }

        /// <summary>
        /// An option text is any text lying under the options root.
        /// </summary>
        private static bool IsOptionText(Page page, Component text)
        {
            var options=OptionsRoot(page);
            return options && text.transform.IsChildOf(options.transform);
        }

        /// <summary>
        /// A page is active only while its view exists and is active in the hierarchy.
        /// </summary>
        private static bool Active(Page page) => page.View && page.View.gameObject.activeInHierarchy;
        /// <summary>
        /// Script names drop the HotFix_Project. prefix; a view without a script name gives an
        /// empty string.
        /// </summary>
        private static string Script(BaseView view) => view.HotFixScriptName?.Replace("HotFix_Project.", string.Empty) ?? string.Empty;

        /// <summary>
        /// The story scripts this handler registers; other views are only watched as menus in
        /// OnEnabled and OnDisabled.
        /// </summary>
        private static bool IsStory(string script)
        {
            return script=="UIDialogLabel_View" || script=="UIDialogDebate_View" || script=="UIOptionsPanel_View"
                || script=="MainPageRoleAnimTalkPopCtrl" || script=="UIAutoDialog" || script=="UIColoredScreenWithText"
                || script=="MessageLinePanel" || script=="UIGroupTestimony" || script=="WaitingTip"
                || script=="SceneLoadingScreen_Normal" || script=="SceneLoadingScreen_FadeIn" || script=="UIGroupTestimonyInterlude"
                || script=="TitleVerbatimDisplay" || script=="UIReasoningInterlude" || script=="UITestimonyInterlude"
                || script=="TitleSeparate" || script=="TitleDuangFadeOut" || script=="ManualTimeline_HeiShen"
                || script=="UIMiniGameEndInterlude" || script=="ManualTimeline_TangTanRollText" || script=="UIMiniGameBeginInterlude";
        }

        /// <summary>
        /// Finds the page for a component by walking up through each BaseView ancestor. A
        /// registered view returns its page, an unregistered story view is registered on the spot,
        /// and non-story views are passed over to reach outer ones. With no story view, the result
        /// is null.
        /// </summary>
        private Page Owner(Component component)
        {
            if(!component)
            {
                return null;
            }
            for(var current=component.transform; current; current=current.parent)
            {
                var view=current.GetComponent<BaseView>();
                if(!view)
                {
                    continue;
                }
                if(_pages.TryGetValue(view.GetInstanceID(), out var page))
                {
                    return page;
                }
                if(!IsStory(Script(view)))
                {
                    continue;
                }
                OnEnabled(view);
                return _pages.GetValueOrDefault(view.GetInstanceID());
            }
            return null;
        }

        /// <summary>
        /// Reads a field of an interpreted hotfix object through its reflection type, searching
        /// base types. The field is cached per type pointer and name, and a missing field throws
        /// MissingFieldException. With isStatic the field is looked up as static and read with a
        /// null target.
        /// </summary>
        private Il2CppObject Value(ILTypeInstance model, string name, bool isStatic=false)
        {
            var key=(model.Type.Pointer, name);
            if(!_fields.TryGetValue(key, out var field))
            {
                var flags=BindingFlags.Public | BindingFlags.NonPublic | (isStatic ? BindingFlags.Static : BindingFlags.Instance);
                for(Il2CppSystem.Type type=model.Type.ReflectionType; type!=null; type=type.BaseType)
                {
                    if((field=type.GetField(name, flags))!=null)
                    {
                        break;
                    }
                }
                if(field==null)
                {
                    throw new MissingFieldException(model.Type.FullName, name);
                }
                _fields[key]=field;
            }
            return field.GetValue(isStatic ? null : model);
        }

        /// <summary>
        /// Reads a static field of a loaded hotfix type as an interpreted instance; the result is
        /// null when the domain, type, field or value is missing.
        /// </summary>
        private static ILTypeInstance StaticInstance(string name, string field)
        {
            return MainEnter.Instance.appdomain is {} domain
                && domain.LoadedTypes.TryGetValue(name, out var type)
                ? type.ReflectionType.GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null)?.TryCast<ILTypeInstance>()
                : null;
        }

        /// <summary>
        /// Calls a hotfix method with its string arguments boxed as native strings and returns the
        /// result as text, empty when the result is null. A null instance throws, which under Guard
        /// disables the handler.
        /// </summary>
        private static string HotfixString(string type, string method, ILTypeInstance instance, params string[] args)
        {
            if(instance==null)
            {
                throw new InvalidOperationException("Missing active native localization service: " + type);
            }
            var parameters=args.Select(arg => (Il2CppObject)(Il2CppString)arg).ToArray();
            return MainEnter.Instance.appdomain.Invoke(type, method, instance, new Il2CppReferenceArray<Il2CppObject>(parameters))?.ToString()
                ?? string.Empty;
        }

        /// <summary>
        /// Copies a native list into a managed list, reading Count through ICollection and the
        /// items through IList; null gives an empty list, and other types throw.
        /// </summary>
        private static List<Il2CppObject> Members(Il2CppObject value)
        {
            if(value==null)
            {
                return new List<Il2CppObject>();
            }
            var list=value.TryCast<IList>() ?? throw new InvalidOperationException("Story collection is not IList");
            var collection=value.TryCast<ICollection>() ?? throw new InvalidOperationException("Story collection is not ICollection");
            var result=new List<Il2CppObject>();
            for(var index=0; index<collection.Count; index++)
            {
                result.Add(list[index]);
            }
            return result;
        }

        /// <summary>
        /// Looks up a view's named binding by a linear search of customVariables. The first
        /// Unity-object binding with that name wins, and a value of another type gives null.
        /// </summary>
        private static T Binding<T>(BaseView view, string name) where T:Il2CppObjectBase
        {
            if(view.customVariables==null)
            {
                return null;
            }
            for(var index=0; index<view.customVariables.Count; index++)
            {
                var binding=view.customVariables[index];
                if(binding.isUnityObj && binding.name==name)
                {
                    var value=binding.unityObject;
                    return value==null ? null : value.TryCast<T>();
                }
            }
            return null;
        }

        /// <summary>
        /// Maps the object's pointer to the page so that OnActiveChanged can find it; a missing
        /// object is ignored.
        /// </summary>
        private void Track(Page page, GameObject target)
        {
            if(target)
            {
                _activations[target.Pointer]=page;
            }
        }

        /// <summary>
        /// Marks a page for the next pass.
        /// </summary>
        private void Schedule(Page page)
        {
            page.Dirty=true;
            _pending=true;
        }

        /// <summary>
        /// The central speech path for pages. Empty text or an unfocused game does nothing, and
        /// manual reads cancel queued work first. Option announcements leave LastText alone, so the
        /// page's body text is not treated as spoken. The page becomes current and the last media
        /// is forgotten.
        /// </summary>
        private void Announce(Page page, string text, string kind, bool automatic)
        {
            if(text.Length==0 || !Application.isFocused)
            {
                return;
            }
            if(!automatic)
            {
                CancelPendingSpeech();
            }
            if(kind!="OPTION")
            {
                page.LastText=text;
            }
            _current=page;
            // MessageLinePanel counts as spoken when announced, which pairs with the Prepared bump
            // on hitText3.
            if(page.Script=="MessageLinePanel")
            {
                page.Spoken=page.Prepared;
            }
            _currentMedia=null;
            // Automatic dialogue, resumed lines and UIAutoDialog bubbles pass through the
            // voiced-subtitle filter with their speaker name; without a filter the text is kept.
            if(automatic && (kind=="DIALOGUE" || kind=="RESUMED" || kind=="BUBBLE" && page.Script=="UIAutoDialog"))
            {
                text=Plugin.Instance?.VoicedSubtitles?.Filter(page.Voiced, kind=="BUBBLE" ? BubbleSpeaker(page) : Speaker(page), text)??text;
            }
            Trace($"STORY_{kind} script={page.Script} owner={page.View.GetInstanceID()} generation={page.Generation} prepared={page.Prepared} selected={page.Selected} automatic={automatic} length={text.Length}");
            // Loading screens go through SpeakProgress. _hasSpeech is ORed, so it is never cleared
            // by a failed call.
            _hasSpeech=(page.Script=="SceneLoadingScreen_Normal" || page.Script=="SceneLoadingScreen_FadeIn"
                ? _speech.SpeakProgress(text, !automatic) : _speech.Speak(text, !automatic)) || _hasSpeech;
        }

        /// <summary>
        /// Drops all queued reads. Pages lose Dirty and their pending selection, word cues are
        /// cleared and scene captions stop. Every artwork is marked spoken so none is announced
        /// later, and open bubbles are marked open.
        /// </summary>
        private void CancelPendingSpeech()
        {
            _pending=false;
            _wordCues.Clear();
            CancelSceneCaptionSpeech();
            foreach(var artwork in _artworks.Values)
            {
                artwork.Dirty=false;
                artwork.Spoken=true;
            }
            foreach(var page in _pages.Values)
            {
                page.Dirty=false;
                page.PendingSelection=false;
            }
            foreach(var bubble in _bubbles.ToArray())
            {
                if(bubble.Value.Item2 && bubble.Value.Item2.gameObject.activeInHierarchy)
                {
                    _bubbles[bubble.Key]=(bubble.Value.Item1, bubble.Value.Item2, true);
                }
            }
        }

        /// <summary>
        /// Announces a page's options; with no options it stops the page's choice and closes the
        /// option state. When opening, the first option gets the selection. When restoring, the
        /// remembered option or an option already holding the selection gets it, falling back to
        /// the first.
        /// </summary>
        private void ReadOptions(Page page, bool repeat)
        {
            if(!InputAvailable() || !Active(page))
            {
                return;
            }
            var options=Options(page);
            if(options.Count==0)
            {
                StopChoice(page);
                page.OptionsShown=false;
                return;
            }
            var opening=!page.OptionsShown;
            var restoring=page.RestoreSelection;
            if(opening || restoring)
            {
                var target=!opening ? options.FirstOrDefault(button => button.GetInstanceID()==page.Selected) ?? options[0] : options[0];
                var selectedBefore=EventSystem.current?.currentSelectedGameObject;
                if(!opening && selectedBefore && options.Any(button => button.gameObject.Pointer==selectedBefore.Pointer))
                {
                    target=options.First(button => button.gameObject.Pointer==selectedBefore.Pointer);
                }
                _automaticSelection=true;
                try
                {
                    // Standalone panels select the button directly. Dialogue and timeline pages
                    // call the hotfix MarkButton with the button's index in optionButtons, which
                    // is -1 when the button is not listed. The flag is reset in finally even if
                    // the call throws.
                    if(page.Standalone)
                    {
                        target.Select();
                    }
                    else
                    {
                        var hotfix=page.Timeline ? "HotFix_Project."+page.Script : "HotFix_Project.UIDialogBase";
                        var index=Members(Value(page.Model, "optionButtons")).FindIndex(item => item.Pointer==target.Pointer);
                        var boxed=new Il2CppSystem.Int32 {m_value=index}.BoxIl2CppObject();
                        MainEnter.Instance.appdomain.Invoke(hotfix, "MarkButton", page.Model, new Il2CppReferenceArray<Il2CppObject>(new Il2CppObject[] {boxed}));
                    }
                }
                finally
                {
                    _automaticSelection=false;
                }
                page.OptionsShown=true;
                page.RestoreSelection=false;
                page.PendingSelection=false;
            }
            // The announced option is the remembered one, else the one holding the EventSystem
            // selection; with neither, nothing is said.
            var selected=EventSystem.current?.currentSelectedGameObject;
            var option=options.FirstOrDefault(button => button.GetInstanceID()==page.Selected)
                ?? options.FirstOrDefault(button => selected && button.gameObject.Pointer==selected.Pointer);
            if(!option)
            {
                return;
            }
            var label=OptionLabel(page, option);
            // A timeline option without a label is the continue prompt: it is announced as such
            // and does not start the choice.
            var selection=page.Timeline && label.Length==0;
            if(label.Length==0)
            {
                label=BelbeMex.Localization.Loc.Get(selection ? "ManualTimelineContinue" : "MissingControlLabel");
            }
            // The key uses the label without hints, so a hint appearing does not make the option
            // new. Example: button 4210 labelled Yes gives the key 4210:Yes.
            var key=option.GetInstanceID()+":"+OptionLabel(page, option, false);
            if(!opening && !restoring && !repeat && key==page.LastOption)
            {
                return;
            }
            page.Selected=option.GetInstanceID();
            page.LastOption=key;
            // Opening a real choice wraps the label in the PleaseChoose format and starts the
            // choice audio, stopping any other page's audio first.
            var text=opening && !selection ? string.Format(BelbeMex.Localization.Loc.Get("PleaseChoose"), label) : label;
            if(opening && !selection)
            {
                StopChoice();
                _choiceOwner=page;
                _choiceAudio.Play();
            }
            // Timelines add the hold help on opening and on repeat; repeat also prefixes the
            // hidden caption.
            if(page.Timeline && (opening || repeat))
            {
                text=StoryText.Join(new[] {repeat ? TimelineCaption(page) : string.Empty,
                    text, BelbeMex.Localization.Loc.Get("ManualTimelineHoldHelp")}, "\n");
            }
            // Opening and restoring count as automatic; selection moves are manual and cancel
            // queued reads.
            Announce(page, text, "OPTION", opening || restoring);
        }

        /// <summary>
        /// Caption of the hidden opening under a TangTanRollText timeline, found from the texture
        /// of a fixed child renderer under ClickHide. It is empty unless the page is active, input
        /// is free, no system screen is open, everything is shown and the caption asset verifies.
        /// </summary>
        private string TimelineCaption(Page page)
        {
            if(page.Script!="ManualTimeline_TangTanRollText" || !Active(page) || !InputAvailable() || SystemUiActive())
            {
                return string.Empty;
            }
            var overlay=Binding<GameObject>(page.View, "ClickHide");
            if(!overlay || !Shown(overlay.transform) || !overlay.transform.IsChildOf(page.View.transform))
            {
                return string.Empty;
            }
            var renderer=overlay.transform.Find("1WenZiGunDong/Spine GameObject (MiTuan)")?.GetComponent<UnityEngine.MeshRenderer>();
            if(!renderer || !renderer.enabled || !Shown(renderer.transform))
            {
                return string.Empty;
            }
            var texture=renderer.sharedMaterial?.mainTexture;
            if(!texture)
            {
                return string.Empty;
            }
            var caption=StoryMediaText.HiddenOpening(page.View.gameObject.scene.name, page.View.gameObject.name, texture.name, texture.width, texture.height);
            return caption!=null && VerifyCaptionAsset(caption) ? BelbeMex.Localization.Loc.Get(caption.ResourceKey) : string.Empty;
        }

        /// <summary>
        /// Label of an option button. With hints it joins all visible TextMeshProUGUI children,
        /// counting an input hint only while it is showing; without hints it uses just the first
        /// TMP text. For UIDialogLabel_View with two or more children, a visible image as the last
        /// child of the second child appends the checked notice.
        /// </summary>
        private static string OptionLabel(Page page, UnityEngine.UI.Button button, bool includeHints=true)
        {
            var primary=button.GetComponentInChildren<TMP_Text>();
            var texts=(includeHints ? button.GetComponentsInChildren<TextMeshProUGUI>(false).Select(text => (TMP_Text)text) : new[] {primary})
                .Where(text => text && text.isActiveAndEnabled && text.alpha>0 && text.color.a>0 && text.canvasRenderer.GetInheritedAlpha()>0
                    && !text.canvasRenderer.cull && Shown(text.transform)
                    && (text.GetComponentInParent<UI.InputHint.InputHint>() is {} hint ? hint.IsShowing : true));
            var label=StoryText.Join(texts.Select(text => text.text), " ");
            if(label.Length==0 || page.Script!="UIDialogLabel_View" || button.transform.childCount<2)
            {
                return label;
            }
            var flag=button.transform.GetChild(1);
            if(flag.childCount==0)
            {
                return label;
            }
            var checkmark=flag.GetChild(flag.childCount-1).GetComponent<Image>();
            return !checkmark || !checkmark.isActiveAndEnabled || !(checkmark.color.a>0) || !Shown(checkmark.transform)
                ? label
                : StoryText.Join(new[] {label, BelbeMex.Localization.Loc.Get("InvestigationChecked")}, "，");
        }

        /// <summary>
        /// Current options of a page. The list is empty for debates, for other pages without
        /// choices, for a hidden options root and for a dialogue whose static OptionShowing is
        /// false. Otherwise it holds the listed buttons that are active, interactable and under the
        /// root.
        /// </summary>
        private List<UnityEngine.UI.Button> Options(Page page)
        {
            if(!page.Dialogue && !page.Standalone && !page.Timeline)
            {
                return new List<UnityEngine.UI.Button>();
            }
            if(page.Script=="UIDialogDebate_View")
            {
                return new List<UnityEngine.UI.Button>();
            }
            var root=OptionsRoot(page);
            if(!root || !root.activeInHierarchy)
            {
                return new List<UnityEngine.UI.Button>();
            }
            if(page.Dialogue && !Value(page.Model, "OptionShowing", true).Unbox<bool>())
            {
                return new List<UnityEngine.UI.Button>();
            }
            return Members(Value(page.Model, "optionButtons")).Select(item => item.TryCast<UnityEngine.UI.Button>())
                .Where(button => button && button.isActiveAndEnabled && button.IsInteractable() && button.transform.IsChildOf(root.transform))
                .Select(button => button).ToList();
        }

        /// <summary>
        /// Hooks the controller once it exists, after which later calls do nothing. Each delegate
        /// runs through Guard, and Up marks a release only for the input currently pressed.
        /// </summary>
        private void EnsureInput()
        {
            if(_controller)
            {
                return;
            }
            _controller=BasicFunction.VirtualControllerManager.Ins;
            if(!_controller)
            {
                return;
            }
            _down=DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>((System.Action<string>)(input => Guard(() => NativeDown(input))));
            _up=DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>((System.Action<string>)(input => Guard(() =>
            {
                if(input==_pressInput)
                {
                    _released=true;
                }
            })));
            _tap=DelegateSupport.ConvertDelegate<Il2CppSystem.Action<string>>((System.Action<string>)(input => Guard(() => NativeTap(input))));
            _controller.EventCommonOperateDown+=_down;
            _controller.EventCommonOperateUp+=_up;
            _controller.EventCommonOperateTap+=_tap;
        }

        /// <summary>
        /// Clears both the press and the queued action.
        /// </summary>
        private void ClearInput()
        {
            _pressPage=_actionPage=null;
            _pressButton=_actionButton=null;
            _pressInput=_actionInput=null;
            _released=false;
        }

        /// <summary>
        /// Removes every entry pointing to the page, collecting the keys first so the dictionary is
        /// not changed while it is enumerated.
        /// </summary>
        private static void RemoveOwners(Dictionary<nint, Page> owners, Page page)
        {
            foreach(var pointer in owners.Where(pair => pair.Value==page).Select(pair => pair.Key).ToArray())
            {
                owners.Remove(pointer);
            }
        }

        /// <summary>
        /// Without an owner it always stops the audio; with one, only if that page owns the choice.
        /// </summary>
        private void StopChoice(Page owner = null)
        {
            if(owner!=null && _choiceOwner!=owner)
            {
                return;
            }
            _choiceAudio.Stop();
            _choiceOwner=null;
        }

        /// <summary>
        /// Unhooks the controller and clears all maps and state. _failed, _generation and
        /// _traceCount are kept, so after a failure the handler stays off. Guard calls it on
        /// errors.
        /// </summary>
        internal void Reset()
        {
            StopChoice();
            _choiceAudio.Dispose();
            if(_controller)
            {
                if(_down!=null)
                {
                    _controller.EventCommonOperateDown-=_down;
                }
                if(_up!=null)
                {
                    _controller.EventCommonOperateUp-=_up;
                }
                if(_tap!=null)
                {
                    _controller.EventCommonOperateTap-=_tap;
                }
            }
            _controller=null;
            _down=_up=_tap=null;
            ClearInput();
            _current=null;
            _pending=false;
            _pages.Clear();
            _textOwners.Clear();
            _activations.Clear();
            _groups.Clear();
            _alphas.Clear();
            _bubbles.Clear();
            _fields.Clear();
            _wordCues.Clear();
            _artworks.Clear();
            _artworkGroups.Clear();
            _captionAssets.Clear();
            _openingVideos.Clear();
            _currentMedia=null;
            _currentMediaKey=string.Empty;
            _sceneCaptions.Clear();
            _sceneCaptionOwners.Clear();
        }

        /// <summary>
        /// At most 240 trace lines are written in total, and only when diagnostics are on.
        /// </summary>
        private void Trace(string message)
        {
            if(_diagnostics && _traceCount++ < 240)
            {
                _log(message);
            }
        }

        /// <summary>
        /// Runs an action unless a failure has already happened. The first exception resets state,
        /// sets _failed, logs the exception and speaks a notice; every later guarded call returns
        /// at once.
        /// </summary>
        private void Guard(Action action)
        {
            if(_failed)
            {
                return;
            }
            try
            {
                action();
            }
            catch(Exception exception)
            {
                _failed=true;
                Reset();
                _log($"STORY_DISABLED_AFTER_ERROR {exception}");
                _speech.Speak(BelbeMex.Localization.Loc.Get("StoryFailed"), false);
            }
        }

        /// <summary>
        /// Maps root object names to the chapter scene their caption must belong to; other names
        /// give null.
        /// </summary>
        private static string? SceneCaptionScene(string root)
        {
            return root switch
            {
                "DZ01" or "DZ11" or "DZ12" or "DZ13" or "DZ14" or "DZ15" or "DZ16" => "Chapter_tt-TangTan_2",
                "DZ02" or "DZ03" or "DZ04" or "DZ05" or "DZ06" or "DZ07" or "DZ08" or "DZ09" or "DZ10" => "Chapter_tt-TangTan_3",
                _ => null
            };
        }

        /// <summary>
        /// A caption root must carry a mapped name, be in its mapped scene and sit under TimeLine,
        /// which sits under a top-level InteractEnvironment.
        /// </summary>
        private static bool SceneCaptionRoot(GameObject root)
        {
            if(!root || SceneCaptionScene(root.name) is not {} scene || root.scene.name!=scene)
            {
                return false;
            }
            var timeline=root.transform.parent;
            var interactEnvironment=timeline ? timeline.parent : null;
            return timeline && timeline.name=="TimeLine" && interactEnvironment && interactEnvironment.name=="InteractEnvironment" && !interactEnvironment.parent;
        }

        /// <summary>
        /// Discovers and updates scene captions when an object changes activity. Only objects
        /// already tracked, or whose name is mapped, pass the cheap check. On first sight, every
        /// TMP text under the object, inactive ones included, whose nearest Canvas is a caption
        /// root becomes a caption tracked by its root and root canvas.
        /// </summary>
        private void SceneCaptionActiveChanged(GameObject target)
        {
            if(!target)
            {
                return;
            }
            var tracked=_sceneCaptionOwners.ContainsKey(target.Pointer);
            if(!tracked && SceneCaptionScene(target.name)==null)
            {
                return;
            }
            Guard(() =>
            {
                if(!tracked)
                {
                    var pointer=target.Pointer;
                    foreach(var text in target.GetComponentsInChildren<TMP_Text>(true))
                    {
                        if(!_sceneCaptions.TryGetValue(text.Pointer, out var caption)
                            && text.transform.GetComponentInParent<Canvas>() is {} canvas
                            && SceneCaptionRoot(canvas.gameObject))
                        {
                            _sceneCaptions[text.Pointer]=caption=new SceneCaption(canvas.gameObject, text, canvas.rootCanvas);
                            TrackSceneCaption(caption, caption.Root.Pointer);
                            TrackSceneCaption(caption, caption.Canvas.Pointer);
                            // TryAdd keeps an alpha already recorded for the object.
                            _alphas.TryAdd(pointer, text.canvasRenderer.GetInheritedAlpha());
                        }
                        else if(caption==null)
                        {
                            continue;
                        }
                        else if(SceneCaptionRoot(caption.Root))
                        {
                            TrackSceneCaption(caption, caption.Root.Pointer);
                            TrackSceneCaption(caption, caption.Canvas.Pointer);
                        }
                    }
                }
                SceneCaptionDisplayChanged(target.Pointer);
            });
        }

        private void TrackSceneCaption(SceneCaption caption, nint pointer)
        {
            if(!_sceneCaptionOwners.TryGetValue(pointer, out var captions))
            {
                _sceneCaptionOwners[pointer]=captions=new List<SceneCaption>();
            }
            captions.Add(caption);
        }

        /// <summary>
        /// Updates the captions for a root or canvas pointer. A change in the root's activity
        /// resets LastText and Stopped. An inactive root clears Dirty, and an active, unstopped
        /// caption is marked for the next pass.
        /// </summary>
        private void SceneCaptionDisplayChanged(nint pointer)
        {
            if(!_sceneCaptionOwners.TryGetValue(pointer, out var owners))
            {
                return;
            }
            foreach(var caption in owners)
            {
                var active=caption.Root && caption.Root.activeInHierarchy;
                if(active!=caption.Active)
                {
                    caption.Active=active;
                    caption.LastText=string.Empty;
                    caption.Stopped=false;
                }
                if(!active)
                {
                    caption.Dirty=false;
                }
                else if(!caption.Stopped)
                {
                    caption.Dirty=true;
                    _pending=true;
                }
            }
        }

        /// <summary>
        /// A caption is visible when its root is valid, its text is enabled with an alpha above 0
        /// and lies under the root, its canvas is an enabled screen-space overlay whose parent is
        /// the root, and the text is shown.
        /// </summary>
        private static bool SceneCaptionVisible(SceneCaption caption)
        {
            return SceneCaptionRoot(caption.Root) && caption.Text && caption.Text.isActiveAndEnabled && caption.Text.alpha>0
                && caption.Text.transform.IsChildOf(caption.Root.transform) && caption.Canvas
                && caption.Canvas.isActiveAndEnabled && caption.Canvas.renderMode==RenderMode.ScreenSpaceOverlay
                && caption.Canvas.transform.parent?.Pointer==caption.Root.transform.Pointer && Shown(caption.Text.transform);
        }

        /// <summary>
        /// Runs the same caption loop as CompletePendingRead, but only while the game is focused
        /// and no system screen is open.
        /// </summary>
        private void CompleteSceneCaptionRead()
        {
            if(!Application.isFocused || SystemUiActive())
            {
                return;
            }
            foreach(var caption in _sceneCaptions.Values.Where(item => item.Dirty && !item.Stopped).ToArray())
            {
                if(!SceneCaptionVisible(caption))
                {
                    continue;
                }
                caption.Dirty=false;
                ReadSceneCaption(caption, false);
            }
        }

        /// <summary>
        /// Reads a caption's cleaned text. Automatic reads skip text equal to LastText, while
        /// repeat reads cancel queued work and always read. Returns whether anything was spoken.
        /// </summary>
        private bool ReadSceneCaption(SceneCaption caption, bool repeat)
        {
            if(!Application.isFocused || SystemUiActive() || !SceneCaptionVisible(caption))
            {
                return false;
            }
            var text=StoryText.Clean(caption.Text.text);
            if(text.Length==0 || !repeat && text==caption.LastText)
            {
                return false;
            }
            if(repeat)
            {
                CancelPendingSpeech();
            }
            caption.LastText=text;
            caption.Dirty=false;
            caption.Stopped=false;
            _currentMedia=null;
            Trace($"STORY_SCENE_CAPTION scene={caption.Root.scene.name} root={caption.Root.name} owner={caption.Root.GetInstanceID()} automatic={!repeat} length={text.Length}");
            _hasSpeech=_speech.Speak(text, repeat) || _hasSpeech;
            return true;
        }

        /// <summary>
        /// Repeats the last visible caption in the map's enumeration order.
        /// </summary>
        private bool RepeatSceneCaption()
        {
            var caption=_sceneCaptions.Values.LastOrDefault(SceneCaptionVisible);
            return caption!=null && ReadSceneCaption(caption, true);
        }

        /// <summary>
        /// Stops every caption until its root's activity changes or the repeat shortcut reads it.
        /// </summary>
        private void CancelSceneCaptionSpeech()
        {
            foreach(var caption in _sceneCaptions.Values)
            {
                caption.Dirty=false;
                caption.Stopped=true;
            }
        }

        /// <summary>
        /// Requests a pass when a dirty, unstopped caption is visible.
        /// </summary>
        private void ResumeSceneCaptions()
        {
            if(_sceneCaptions.Values.Any(caption => caption.Dirty && !caption.Stopped && SceneCaptionVisible(caption)))
            {
                _pending=true;
            }
        }
    }
}
