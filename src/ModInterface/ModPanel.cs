/*
 * Runs a pausing, keyboard-driven overlay panel. Speech reads it and Unity IMGUI draws it,
 * covering a one-time first-run setup, help and guide pages, accessibility settings, sound
 * previews, shortcut rebinding and reset confirmations. Open or TryOpenFirstRun asks PauseHandler
 * for a panel pause. ProcessInput then handles each frame's keys until ClosePanel sets _closing,
 * and ProcessInput finishes the resume once PauseHandler allows it. Show rebuilds the rows into
 * _model for the current page, and Change routes every setting edit through ModPreferenceStore
 * before rebuilding. Keys held when a page opens are fenced, so input is ignored until they are
 * released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelbeMex.SystemUi;
using BelbeMex.Speech;
using UnityEngine;

namespace BelbeMex.ModInterface
{
    internal sealed class ModPanel : IDisposable
    {
        /// <summary>
        /// -1 means no first-run choice yet, 0 to 3 are the fixed presets and 4 is the custom route
        /// through the settings page; FinishFirstRun and FirstRunBack read it.
        /// </summary>
        private int _firstRunPreset = -1;
        /// <summary>
        /// _firstRunAttempted is set only once a first-run session has actually opened, so
        /// TryOpenFirstRun opens it at most once per instance, even if saving later fails.
        /// </summary>
        private bool _firstRun, _firstRunAttempted;
        private const string FirstRunGreeting = "初次见面，你好。\n\n这是一个让盲人可以游玩《山河旅探》的第三方无障碍插件。\n它有一个用语音把屏幕上的文本朗读出来的功能，还有一些可让盲人正常获取信息的设计。\n\n你想要启用这些功能吗？";
        private const string FirstRunNavigation = "可按上下方向键或 W S 在菜单中选择，回车或空格确认。";
        private const string FirstRunVoiceQuestion = "这个游戏的剧情有一部分具有真人配音。\n\n你希望辅助插件在配音对白播放期间怎么做？";
        private const string FirstRunSaveError = "设置保存失败，原设置已保留。\n\n本次没有标记为已完成引导，下次启动仍会显示。\n你可以先返回主菜单，再检查配置文件是否可写。";
        /// <summary>
        /// The `is ... or ...` pattern binds to _page alone, so this is _firstRun AND one of the
        /// four setup pages; the custom-preset "settings" page is not a first-run page even during
        /// setup.
        /// </summary>
        private bool FirstRunPage => _firstRun && _page is "welcome" or "firstvoice" or "firstdone" or "firsterror";
        /// <summary>
        /// Names the "help" shortcut if it has a physical binding, otherwise the "guide" shortcut,
        /// so the completion text points at a key that can really be pressed.
        /// </summary>
        private string FirstRunCompletedText => "设置完毕。\n\n你也可以在游戏中随时按 " + (_keys.Physical("help").HasValue ? _keys.Label("help") : _keys.Label("guide")) + "，然后进入无障碍设置菜单，随时更改。\n\n祝游戏愉快。";
        private static string FirstRunTitle(string page) => page switch { "firstvoice" => "配音对白朗读设置", "firstdone" => "设置完毕", "firsterror" => "设置未保存", _ => "首次启动无障碍设置" };
        /// <summary>
        /// Returns true only when the setup panel actually opened. Any unmet condition, a refused
        /// pause or an exception returns false, so the caller can try again on a later frame.
        /// </summary>
        internal bool TryOpenFirstRun()
        {
            // Opens only over a focused, unpaused game whose main menu reports its presentation
            // ready, and never twice or after setup was saved as completed.
            if (_firstRunAttempted || _store.Value.FirstRunCompleted || _active ||
                !Application.isFocused || _pause.IsPaused || !(Plugin.Instance?.Menu?.IsMainPresentationReady ?? false)) return false;
            try
            {
                _focus(false);
                // If PauseHandler refuses the panel pause, focus handed away just before is given
                // back, so the game is not left without input.
                if (!_pause.BeginPanel()) { _focus(true); return false; }
                // Starts from an empty back stack and no key capture, then fences every key
                // already held, so the key that triggered opening cannot also pick a preset.
                _active = true; _firstRun = _firstRunAttempted = true; _closing = _drawFailed = false; _back.Clear(); _capture = ""; _fence.Clear(); ObserveHeld();
                PauseHandler.InterfaceReleaseHeld = FenceHeld; _firstRunPreset = -1;
                // Passes -1 as the row index; the log line below records this as no initial
                // selection.
                Show("welcome", -1);
                _log("FIRST_RUN_OPENED main_menu_ready=true initial_selection=none");
                return true;
            }
            catch (Exception e) { _log("FIRST_RUN_OPEN_FAILED " + e); Dispose(); return false; }
        }
        /// <summary>
        /// Supplies the rows for the four setup pages; Show adds no back row on these pages, so
        /// leaving them goes through the rows themselves or through Esc and FirstRunBack.
        /// </summary>
        private IEnumerable<PanelRow> FirstRunRows(string page)
        {
            if (page == "welcome")
            {
                yield return new PanelRow("presetAll", "朗读并开启所有无障碍选项", Activate: () => ChooseFirstRunPreset(0));
                yield return new PanelRow("presetText", "仅朗读文本", Activate: () => ChooseFirstRunPreset(1));
                yield return new PanelRow("presetSilent", "不朗读但启用所有无障碍选项", Activate: () => ChooseFirstRunPreset(2));
                yield return new PanelRow("presetOff", "关闭所有辅助", Activate: () => ChooseFirstRunPreset(3));
                // The custom route clears the back stack before entering settings. On that page
                // Back then falls through to FirstRunBack, which saves with preset 4.
                yield return new PanelRow("presetCustom", "自定义", Activate: () => { _firstRunPreset = 4; _back.Clear(); Show("settings"); });
            }
            else if (page == "firstvoice")
            {
                // The numbers are VoicedSubtitles values matching VoicedLabel's order: 0 reads
                // everything, 1 does not read automatically, 2 reads only the speaker name, so the
                // row order differs from the value order.
                yield return new PanelRow("voiceAll", "所有内容都朗读", Activate: () => FinishFirstRun(0));
                yield return new PanelRow("voiceSpeaker", "朗读说话人的名字", Activate: () => FinishFirstRun(2));
                yield return new PanelRow("voiceSilent", "不朗读", Activate: () => FinishFirstRun(1));
            }
            else if (page is "firstdone" or "firsterror")
            {
                yield return new PanelRow("finish", "返回主菜单", Activate: ClosePanel);
            }
        }
        /// <summary>
        /// Presets 0 and 1 turn speech on and so first ask about voiced dialogue; presets 2 and 3
        /// save at once with no voiced value.
        /// </summary>
        private void ChooseFirstRunPreset(int preset)
        {
            _firstRunPreset = preset;
            if (preset is 0 or 1) Show("firstvoice", -1);
            else FinishFirstRun();
        }
        /// <summary>
        /// Saves the chosen preset through one store update and then shows either the done page or
        /// the error page; voiced is null when no voice question was asked, leaving VoicedSubtitles
        /// unchanged.
        /// </summary>
        private void FinishFirstRun(int? voiced = null)
        {
            int preset = _firstRunPreset;
            if (!_store.Update(v =>
            {
                // Only presets 0 to 3 overwrite settings; preset 4 (custom, already edited on the
                // settings page) and -1 just mark setup complete.
                if (preset is >= 0 and < 4)
                {
                    // Preset 0 gives speech and assistance, 1 speech only, 2 assistance only, 3
                    // neither; e.g. preset 2 sets SpeechEnabled false and all six sound toggles
                    // true.
                    bool speech = preset is 0 or 1, assistance = preset is 0 or 2;
                    v.SpeechEnabled = speech;
                    v.AssistanceEnabled = assistance;
                    v.CursorSound = v.ChoiceSound = v.MiniGameUiSound = v.BookInkSound = v.SpatialSound = v.RangeSound = assistance;
                    // Turning assistance sounds on while the volume is 0 would leave them silent,
                    // so the volume is raised to 100 in that case.
                    if (assistance && v.SoundVolume == 0) v.SoundVolume = 100;
                    if (speech) v.SetHintMode(0);
                    if (voiced is not null) v.VoicedSubtitles = voiced.Value;
                }
                v.FirstRunCompleted = true;
            }))
            {
                // On a failed save the speech state is still re-synced from the stored value,
                // which the failed update left as it was.
                _speech.SetEnabled(_store.Value.SpeechEnabled);
                // The back stack is cleared so Esc on the error page reaches FirstRunBack, which
                // only repeats the instruction to press Enter.
                _back.Clear();
                Show("firsterror");
                return;
            }
            _speech.SetEnabled(_store.Value.SpeechEnabled);
            _back.Clear();
            Show("firstdone");
            _log($"FIRST_RUN_SAVED preset={preset} speech={_store.Value.SpeechEnabled} assistance={_store.Value.AssistanceEnabled} voiced={_store.Value.VoicedSubtitles}");
        }
        /// <summary>
        /// Handles Esc on setup pages, where the back stack is empty. From custom settings it
        /// saves, from the voice question it returns to the presets, and elsewhere it speaks a hint
        /// instead of closing.
        /// </summary>
        private void FirstRunBack()
        {
            if (_page == "settings" && _firstRunPreset == 4) FinishFirstRun();
            else if (_page == "firstvoice") { _firstRunPreset = -1; Show("welcome", -1); }
            else if (_page is "firstdone" or "firsterror") Say("请按回车或空格返回主菜单。");
            else Say("请先按上下方向键或 W S 选择一个选项，再按回车或空格确认。");
        }
        /// <summary>
        /// Builds the full spoken text of a setup page: body, navigation hint, and on the voice
        /// question an extra note that this can be changed later.
        /// </summary>
        private void ReadFirstRunPage()
        {
            string body = _page == "firstvoice" ? FirstRunVoiceQuestion :
                          _page == "firstdone" ? FirstRunCompletedText :
                          _page == "firsterror" ? FirstRunSaveError : FirstRunGreeting;
            string navigation = _page is "firstdone" or "firsterror" ? "按回车或空格返回主菜单。" : FirstRunNavigation;
            string later = _page == "firstvoice" ? "此项也可以在无障碍设置中更改；没有真人配音的对白不受此项影响。" : string.Empty;
            Say(body + "\n\n" + navigation + (later.Length > 0 ? "\n" + later : ""));
        }
        /// <summary>
        /// Starts closing rather than closing at once: _closing makes ProcessInput finish the
        /// resume on later frames, and held keys are fenced again so the confirming key does not
        /// reach the game.
        /// </summary>
        private void ClosePanel()
        {
            _sound.Stop(); _closing = true; _capture = ""; _fence.Clear(); ObserveHeld();
            _speech.StopExplicit(); _pause.EndPanel();
        }
        /// <summary>
        /// Draws a setup page as a title, a fixed-height text block, clickable rows and a bottom
        /// navigation line; clicking a row activates it, unlike the main Draw path.
        /// </summary>
        private void DrawFirstRun(float x, float y, float width, float height, GUIStyle style)
        {
            GUI.Label(new Rect(x + 22, y + 14, width - 44, 44), _model.Title, style);
            string text = _page == "welcome" ? FirstRunGreeting :
                          _page == "firstvoice" ? FirstRunVoiceQuestion :
                          _page == "firstdone" ? FirstRunCompletedText :
                          _page == "firsterror" ? FirstRunSaveError : FirstRunGreeting;
            float blockHeight = _page == "welcome" ? 218 : (_page == "firstvoice" ? 150 : 220);
            GUI.Label(new Rect(x + 24, y + 62, width - 48, blockHeight), text, style);
            float top = y + 70 + blockHeight;
            int rows = _model.Rows.Count;
            // Rows share what remains after the text block and 150 pixels of margins, with a floor
            // of 35. Example: height 720 and the welcome block of 218 with 5 rows gives
            // (720-218-150)/5 = 70.4.
            float rowHeight = Math.Max(35, (height - blockHeight - 150) / Math.Max(1, rows));
            for (int i = 0; i < rows; i++)
            {
                PanelRow row = _model.Rows[i];
                string label = (_model.Index == i ? "▶ " : "") + row.Label;
                if (GUI.Button(new Rect(x + 24, top + i * rowHeight, width - 48, rowHeight), label, style))
                {
                    // Activating can rebuild _model.Rows for a new page, so the loop stops at once
                    // and re-fences the keys held at the click.
                    _model.Select(i); row.Activate?.Invoke();
                    _fence.Clear(); ObserveHeld();
                    break;
                }
            }
            string navigation = _page == "firstdone" ? "回车或空格：返回主菜单" : FirstRunNavigation;
            if (_page == "firstvoice") navigation += " 此项也可以在无障碍设置中更改。";
            GUI.Label(new Rect(x + 24, y + height - 65, width - 48, 60), navigation, style);
        }
        private readonly ModPanelModel _model = new();
        /// <summary>
        /// Each Enter pushes the page being left and its selected row; Back pops it to restore
        /// both.
        /// </summary>
        private readonly Stack<(string Page, int Index)> _back = new();
        /// <summary>
        /// Keys seen held at a page change or action; while any stays down, ProcessInput ignores
        /// input so one press cannot act twice.
        /// </summary>
        private readonly HashSet<KeyCode> _fence = new();
        /// <summary>
        /// _capture holds the command id being rebound; an empty string means no capture is in
        /// progress.
        /// </summary>
        private string _page = "", _capture = "";
        private string[] _help = Array.Empty<string>(), _guide = Array.Empty<string>();
        private readonly ModPreferenceStore _store;
        private readonly ModKeyBindings _keys;
        private readonly TolkSpeech _speech;
        private readonly PauseHandler _pause;
        private readonly PreviewSound _sound;
        private readonly Action<bool> _focus;
        private readonly Action<string> _log;
        private readonly string _guidePath;
        private bool _active;
        internal bool Active => _active;

        internal ModPanel(ModPreferenceStore store, ModKeyBindings keys, TolkSpeech speech, PauseHandler pause, string guidePath, Action<bool> focus, Action<string> log)
        {
            _store = store;
            _keys = keys;
            _speech = speech;
            _pause = pause;
            _guidePath = guidePath;
            _focus = focus;
            _log = log;
            _sound = new PreviewSound(log);
        }

        /// <summary>
        /// Parses the guide as a JSON array of strings and rejects more than 500 lines, a null line
        /// or a line over 4000 characters with FormatException.
        /// </summary>
        static string[] GuideLines(string raw)
        {
            var lines = System.Text.Json.JsonSerializer.Deserialize<string[]>(raw) ?? throw new System.FormatException("Guide must be a text array");
            if (lines.Length > 500 || lines.Any(line => line == null || line.Length > 4000))
                throw new System.FormatException("Guide exceeds supported limits");
            return lines;
        }

        /// <summary>
        /// Loads the embedded default guide first. If no local guide file exists, one is created
        /// from the embedded text; otherwise a non-empty local guide replaces the default.
        /// </summary>
        private void LoadGuide()
        {
            _guide = Array.Empty<string>();
            try
            {
                using var published = typeof(ModPanel).Assembly.GetManifestResourceStream("BelbeMex.ModGuide.json")
                    ?? throw new InvalidDataException("Missing published default guide");
                using var sr = new StreamReader(published);
                string raw = sr.ReadToEnd();
                _guide = GuideLines(raw);
                // CreateNew fails rather than overwrite if the file appears meanwhile; the
                // exception is caught below and the embedded guide already loaded is kept.
                if (!File.Exists(_guidePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_guidePath)!);
                    using var sw = new StreamWriter(new FileStream(_guidePath, FileMode.CreateNew, FileAccess.Write));
                    sw.Write(raw);
                    return;
                }
                // A local file that parses but is empty keeps the embedded lines, while one that
                // fails to parse throws and also keeps them.
                var local = GuideLines(File.ReadAllText(_guidePath));
                if (local.Length > 0) _guide = local;
            }
            catch (Exception e)
            {
                // If the embedded resource is missing or invalid, _guide stays empty and the guide
                // page shows its placeholder row.
                _log("MOD_GUIDE_READ_FAILED original_preserved " + e);
            }
        }
        /// <summary>
        /// Pushes the current page and selection before switching, so Back returns to the same row.
        /// </summary>
        private void Enter(string page) { _back.Push((_page, _model.Index)); Show(page); }
        /// <summary>
        /// Every KeyCode value from 8 to 329; Distinct drops repeated values that several enum
        /// names share.
        /// </summary>
        private static IEnumerable<KeyCode> Keyboard => Enum.GetValues<KeyCode>().Where(k => (int)k is >= 8 and < 330).Distinct();
        /// <summary>
        /// Shift, Control and Alt come from ShortcutInput so either side counts, Insert and
        /// CapsLock are never treated as held, and everything else uses Unity's Input.GetKey.
        /// </summary>
        private static bool Held(KeyCode key)
        {
            return key switch
            {
                KeyCode.LeftShift or KeyCode.RightShift => ShortcutInput.Read().HasFlag(ShortcutModifiers.Shift),
                KeyCode.LeftControl or KeyCode.RightControl => ShortcutInput.Read().HasFlag(ShortcutModifiers.Control),
                KeyCode.LeftAlt or KeyCode.RightAlt => ShortcutInput.Read().HasFlag(ShortcutModifiers.Alt),
                KeyCode.Insert or KeyCode.CapsLock => false,
                _ => Input.GetKey(key),
            };
        }
        /// <summary>
        /// Adds each currently held key to the fence; called whenever a page or action changes so
        /// that the triggering keys must be released first.
        /// </summary>
        private void ObserveHeld()
        {
            foreach (var k in Keyboard)
                if (Held(k)) _fence.Add(k);
        }
        /// <summary>
        /// Drops released keys from the fence and reports whether any fenced key is still down.
        /// </summary>
        private bool FenceHeld()
        {
            _fence.RemoveWhere(k => !Held(k));
            return _fence.Count > 0;
        }
        /// <summary>
        /// Opens the help page, or the guide page when guide is true, with the game paused; it does
        /// nothing if the panel is already open, the window is unfocused or the game is paused.
        /// </summary>
        internal void Open(bool guide = false)
        {
            if (_active || !Application.isFocused || _pause.IsPaused)
                return;
            try
            {
                // Help lines and the guide are reloaded on each open, before the pause starts, so
                // they reflect the current screen and any edits to the local guide file.
                _help = Plugin.Instance?.NativeHints?.HelpLines() ?? Array.Empty<string>();
                LoadGuide();
                _focus(false);
                if (!_pause.BeginPanel()) { _focus(true); return; }
                _active = true; _closing = _drawFailed = false;
                _back.Clear(); _capture = ""; _fence.Clear(); ObserveHeld();
                PauseHandler.InterfaceReleaseHeld = FenceHeld;
                Show(guide ? "guide" : "help");
            }
            catch (Exception e)
            {
                _log("MOD_PANEL_OPEN_FAILED " + e);
                Dispose();
            }
        }
        private bool _closing;
        /// <summary>
        /// Rebuilds the row list and title for page from current preferences and hands them to
        /// _model at index. With announce false the rebuild is silent, which lets Change speak only
        /// the changed label.
        /// </summary>
        private void Show(string page, int index = 0, bool announce = true)
        {
            _page = page;
            var rows = new List<PanelRow>();
            var p = _store.Value;
            string title = "";
            void Row(string id, string label, string description = "", Action? activate = null, Action<int>? adjust = null) => rows.Add(new PanelRow(id, label, description, activate, adjust));
            string ShortcutNote(string id) => _keys.Physical(id) is null ? "该功能当前未绑定快捷键，可在快捷键设置中分配。" : "游戏中也可以随时按 " + _keys.Label(id) + " 切换。";
            // Toggle rows flip on both Enter and either arrow, since adjust ignores the direction.
            void Toggle(string id, string label, bool value, Action<ModPreferences> change) => Row(id, label + "：" + (value ? "开" : "关"),
                "回车或左右方向键切换。", () => Change(change), adjust: _ => Change(change));
            switch (page)
            {
                case "welcome":
                case "firstvoice":
                case "firstdone":
                case "firsterror":
                    title = FirstRunTitle(page);
                    rows.AddRange(FirstRunRows(page));
                    break;
                case "help":
                    title = "当前界面帮助（游戏已暂停）";
                    if (_help.Length == 0) Row("empty", "当前没有可读取的界面按键提示。");
                    for (int i = 0; i < _help.Length; i++) Row("help" + i, _help[i]);
                    break;
                case "guide":
                    title = "模组帮助（游戏已暂停）";
                    if (_guide.Length == 0) Row("empty", "教程尚未填写。", "此处预留模组引导，可在本机配置目录的“模组帮助.zh-CN.json”中逐条填写。");
                    for (int i = 0; i < _guide.Length; i++) Row("guide" + i, _guide[i]);
                    break;
                case "settings":
                    title = "无障碍设置";
                    // Enter steps the volume up by 5 and wraps from 100 to 0, e.g. 95 to 100, then
                    // 100 to 0, while the arrows clamp to the range 0 to 100.
                    Row("volume", "无障碍音效音量：" + p.SoundVolume + "%",
                        "左右方向键每次调整5%。100%保留每个音效原有音量，0%静音；不改游戏音乐／配音。",
                        () => Change(x => x.SoundVolume = x.SoundVolume == 100 ? 0 : Math.Min(100, x.SoundVolume + 5)),
                        d => Change(x => x.SoundVolume = Math.Clamp(x.SoundVolume + d * 5, 0, 100)));
                    Row("automatic", AutomaticLabel(), ShortcutNote("automatic") + "三档：本次游戏每个页面一次、每次切换页面、关闭。默认每个页面一次；退出游戏后重新计算。三档均可用F1查询帮助。",
                        () => Change(x => x.CycleHints(1)), d => Change(x => x.CycleHints(d)));
                    // Adding 3 before the modulo keeps the left arrow non-negative: 0 plus -1
                    // gives (0-1+3)%3 = 2.
                    Row("voiced", VoicedLabel(), ShortcutNote("voiced") + "左右切换；无配音对白及手动重听保持全文。",
                        () => Change(x => x.VoicedSubtitles = (x.VoicedSubtitles + 1) % 3),
                        d => Change(x => x.VoicedSubtitles = (x.VoicedSubtitles + d + 3) % 3));
                    Toggle("cursor", "光标移动提示音", p.CursorSound, x => x.CursorSound = !x.CursorSound);
                    Toggle("bookink", "书脊墨迹线索音", p.BookInkSound, x => x.BookInkSound = !x.BookInkSound);
                    Toggle("minigameui", "小游戏与特殊界面移动提示音", p.MiniGameUiSound, x => x.MiniGameUiSound = !x.MiniGameUiSound);
                    Toggle("choice", "出现选项提示音", p.ChoiceSound, x => x.ChoiceSound = !x.ChoiceSound);
                    Toggle("range", "地图行动、交互范围与潜行警戒提示音", p.RangeSound, x => x.RangeSound = !x.RangeSound);
                    Toggle("spatial", "探索定位与跑步音效", p.SpatialSound, x => x.SpatialSound = !x.SpatialSound);
                    Toggle("assistance", "额外无障碍辅助", p.AssistanceEnabled, x => x.AssistanceEnabled = !x.AssistanceEnabled);
                    Row("speech", SpeechLabel(), ShortcutNote("speech") + "关闭后所有模组朗读静音，提示音保持。可以随时用此快捷键重新开启。",
                        ToggleSpeech, _ => ToggleSpeech());
                    Row("interruptMode", InterruptLabel(), "旧版按页面判断；新版只按输入与新消息时机判断，保留700毫秒延迟宽限，加载进度始终替换旧进度；不处理则交给读屏后端。Ctrl明确停读和语音开关在三档都可用。", () => Change(x => x.CycleInterruptMode(1), InterruptLabel), d => Change(x => x.CycleInterruptMode(d), InterruptLabel));
                    Row("interrupt", "游戏内手动浏览／重听打断旧朗读：" + (p.InterruptManual ? "开" : "关"),
                        "回车或左右切换。仅旧版规则使用此项；新版和交给后端不受此项影响。关闭后旧版普通手动消息排队，帮助面板沿旧版逐行反馈。",
                        () => Change(x => x.InterruptManual = !x.InterruptManual),
                        _ => Change(x => x.InterruptManual = !x.InterruptManual));
                    // The debug row appears only when both delegates are present and debug is
                    // enabled; ToggleRunningInvincible checks the same conditions again.
                    if (ModRuntime.DebugEnabled && ModRuntime.RunningInvincibility is not null && ModRuntime.SetRunningInvincibility is not null)
                        Row("runningInvincible", RunningInvincibleLabel(), "开启后忽略摔倒和失衡障碍。关闭后恢复障碍影响；预警、听觉补偿、换道停步、脚步和父亲语音始终保留。回车或左右切换。", ToggleRunningInvincible, _ => ToggleRunningInvincible());
                    Row("bindings", "快捷键设置", "修改或停用模组快捷键。游戏自带按键和此面板的导航键不在这里修改。", () => Enter("bindings"));
                    Row("reset", "恢复全部无障碍默认设置", "会恢复本模组音效、语音偏好和快捷键，不改游戏配置／存档／图片描述。", () => Enter("reset"));
                    break;
                case "bindings":
                    title = "模组快捷键设置";
                    // The capture command is listed only in debug builds of the runtime.
                    foreach (var c in ModCommands.All.Where(c => c.Id != "capture" || ModRuntime.DebugEnabled))
                        Row(c.Id, c.Label + "：" + _keys.Label(c.Id), c.Scope + "。回车开始改键；Delete 停用；Backspace 恢复此项默认。", () => Capture(c.Id));
                    Row("resetkeys", "恢复全部默认快捷键", "回车进入确认。", () => Enter("resetkeys"));
                    break;
                case "sounds":
                    title = "无障碍音效试听";
                    foreach (var s in PreviewSound.Samples)
                        Row(s.Resource + s.Octaves, s.Label, s.Description + "回车试听。当前音量及开关同无障碍设置。", () =>
                        {
                            // A sample whose kind is off or whose volume level is zero is not
                            // played; the panel speaks why instead.
                            if (ModAudio.Level(s.Kind, s.BaseGain) <= 0)
                            {
                                Say("该音效已关闭或音量为零，可在无障碍设置中开启。");
                                return;
                            }
                            if (!_sound.Play(s))
                                Say("音效无法播放，请保留日志反馈。");
                        });
                    break;
                case "reset":
                case "resetkeys":
                    title = "确认恢复默认"; Row("cancel", "取消", activate: Back);
                    Row("confirm", page == "reset" ? "确认恢复全部无障碍设置" : "确认恢复全部快捷键", activate: () =>
                    {
                        // Sound settings, hint mode, voiced subtitles, interrupt mode, speech and
                        // assistance are reset explicitly, and volume and bindings are copied from
                        // a fresh ModPreferences.
                        if (page == "reset" ? _store.Update(x => { var d = new ModPreferences(); x.SoundVolume = d.SoundVolume;
                            x.CursorSound = x.ChoiceSound = x.MiniGameUiSound = x.BookInkSound =
                            x.SpatialSound = x.RangeSound = true;
                            x.InterruptManual = true;
                            x.SetHintMode(0); x.VoicedSubtitles = 0; x.InterruptMode = 0; x.SpeechEnabled = true; x.AssistanceEnabled = true; x.Bindings = d.Bindings; }) :
                            _keys.RestoreDefaults())
                        { Back(); Say("已恢复默认。"); } else Say("保存失败，原设置保留。");
                    });
                    break;
            }
            // Help and guide pages end with links to the sound preview and settings pages, before
            // the back row.
            if (page is "help" or "guide")
            {
                Row("sounds", "无障碍音效试听", "浏览音效，回车试听。", () => Enter("sounds"));
                Row("settings", "无障碍设置", "音效、朗读、改键及恢复默认。", () => Enter("settings"));
            }
            // Non-setup pages end with a back row whose label says it will close the panel when
            // the back stack is empty.
            if (!FirstRunPage)
                Row("back", _back.Count > 0 ? "返回上一页" : "关闭并恢复游戏", activate: Back);
            _model.Set(title, rows, index);
            if (announce)
            {
                if (FirstRunPage) ReadFirstRunPage(); else ReadCurrent(true);
            }
            return;
        }
        static string RunningInvincibleLabel() => "跑酷无敌（调试）：" + (ModRuntime.RunningInvincibility?.Invoke() == true ? "开" : "关");
        /// <summary>
        /// Flips the debug setting through its delegate and re-shows silently before speaking the
        /// new label; a refused setter leaves the page unchanged.
        /// </summary>
        private void ToggleRunningInvincible()
        {
            if (!ModRuntime.DebugEnabled || ModRuntime.RunningInvincibility is null || ModRuntime.SetRunningInvincibility is null) return;
            bool next = !ModRuntime.RunningInvincibility();
            if (!ModRuntime.SetRunningInvincibility(next)) { Say("保存失败，原设置保留。"); return; }
            Show(_page, _model.Index, announce: false);
            Say(RunningInvincibleLabel() + "。");
        }
        private string SpeechLabel() => "模组语音：" + (_store.Value.SpeechEnabled ? "开" : "关");
        private string InterruptLabel() => "朗读打断规则：" + ModPreferences.InterruptModeLabel(_store.Value.InterruptMode);
        /// <summary>
        /// Usable while the panel is closed as well; the page is rebuilt only when the panel is
        /// active. A confirmation is spoken only when speech was turned on.
        /// </summary>
        internal void ToggleSpeech()
        {
            if (!_store.Update(x => x.SpeechEnabled = !x.SpeechEnabled)) { Say("保存失败，原设置保留。"); return; }
            _speech.SetEnabled(_store.Value.SpeechEnabled);
            if (_active) Show(_page, _model.Index, false);
            if (_store.Value.SpeechEnabled) Say("模组语音已开启。");
        }
        private string AutomaticLabel() => "自动朗读按键提示：" + ModPreferences.HintModeLabel(_store.Value.HintMode);
        private string VoicedLabel() => "带配音剧情字幕：" + new[] { "完全朗读", "不自动朗读", "仅朗读角色名" }[_store.Value.VoicedSubtitles];
        /// <summary>
        /// Applies a preference edit through the store, re-syncs speech and rebuilds the current
        /// page silently at the same index. The label is spoken only if it changed, e.g. a toggle
        /// going from on to off.
        /// </summary>
        private void Change(Action<ModPreferences> action, Func<string>? changedLabel = null)
        {
            int index = _model.Index;
            // changedLabel lets hotkeys report a setting that is not the selected row; otherwise
            // the selected row's label is compared.
            string? before = changedLabel?.Invoke() ?? _model.Current?.Label;
            if (!_store.Update(action)) { Say("保存失败，原设置保留。"); return; }
            _sound.Stop(); _speech.SetEnabled(_store.Value.SpeechEnabled);
            Show(_page, index, false);
            string? after = changedLabel?.Invoke() ?? _model.Current?.Label;
            if (!string.IsNullOrEmpty(after) && after != before) Say(after + "。");
        }
        /// <summary>
        /// Starts rebinding id; ProcessInput waits until all fenced keys are released before
        /// reading the new chord.
        /// </summary>
        private void Capture(string id)
        {
            _capture = id; _captureReady = false; _fence.Clear(); ObserveHeld();
            Say("请先松开按键，再按新的按键或组合键。Esc 取消。只修改这个模组功能的快捷键。");
        }
        /// <summary>
        /// Esc and back rows come here: pop the back stack if possible, else route setup pages to
        /// FirstRunBack, else close.
        /// </summary>
        private void Back()
        {
            _sound.Stop();
            if (_back.Count > 0) { var t = _back.Pop(); Show(t.Page, t.Index); }
            else if (_firstRun) FirstRunBack();
            else ClosePanel();
        }
        private bool _captureReady;
        /// <summary>
        /// Called per frame. It returns false only when the panel is inactive; otherwise it returns
        /// true to claim the input, even while unfocused, closing or waiting for keys to be
        /// released.
        /// </summary>
        internal bool ProcessInput()
        {
            if (!_active) return false;
            if (!Application.isFocused) return true;
            // While closing, EndPanel is called again each frame until CompleteResume succeeds;
            // only then is the panel marked inactive and focus returned.
            if (_closing)
            {
                ObserveHeld(); _pause.EndPanel();
                if (_pause.CompleteResume()) { _active = false; _closing = false; _firstRun = false; PauseHandler.InterfaceReleaseHeld = null; _fence.Clear(); _focus(true); }
                return true;
            }
            if (_capture.Length > 0)
            {
                if (!_captureReady)
                {
                    // A rebind starts reading keys only after every key held at its start has been
                    // released.
                    if (!FenceHeld()) _captureReady = true;
                    return true;
                }
                if (Input.GetKeyDown(KeyCode.Escape)) { _capture = ""; ReadCurrent(); return true; }
                foreach (var key in Keyboard)
                {
                    // Only keys ModChord accepts as keyboard keys and pressed this frame can form
                    // the new chord.
                    if (!ModChord.Keyboard(key) || !Input.GetKeyDown(key)) continue;
                    var mods = ShortcutInput.Read();
                    // Chords holding Insert or CapsLock are refused with a spoken reason and
                    // capture continues.
                    if (mods.HasFlag(ShortcutModifiers.Insert) || mods.HasFlag(ShortcutModifiers.CapsLock))
                    { Say("请不要使用读屏器保留组合键。"); return true; }
                    // When Control itself is the key, its own Control flag is removed, so a bare
                    // Ctrl press becomes a single-key chord.
                    if (key is KeyCode.LeftControl or KeyCode.RightControl) mods &= ~ShortcutModifiers.Control;
                    var chord = new ModChord(key, mods);
                    string? why = _keys.Assign(_capture, chord.ToString());
                    // A refused assignment speaks the reason and restarts the release wait, so the
                    // rejected keys cannot be read again at once.
                    if (why is not null) { Say(why); _captureReady = false; _fence.Clear(); ObserveHeld(); return true; }
                    _capture = ""; _fence.Clear(); ObserveHeld(); Show("bindings", _model.Index); return true;
                }
                return true;
            }
            // Normal navigation stays blocked while any fenced key is still held.
            if (FenceHeld()) return true;

            if (Input.GetKeyDown(KeyCode.Escape)) { Back(); return true; }
            // After Esc and stop, only the first match in this chain runs each frame. The speech
            // hotkey is ignored when its physical key is reserved by the game. Left and right
            // adjust the selected row if it has an adjuster, or else move the selection. Enter
            // activates the row, or rereads it if it has none, and then re-fences the held keys.
            if (_keys.DownNow("stop")) { _sound.Stop(); _speech.StopExplicit(); return true; }
            if (_keys.DownNow("speech")) { if (_keys.Physical("speech") is {} speechKey && !UiAccess.NativeKeyReserved(speechKey)) ToggleSpeech(); }
            else if (_keys.DownNow("automatic")) Change(x => x.CycleHints(1), AutomaticLabel);
            else if (_keys.DownNow("voiced")) Change(x => x.VoicedSubtitles = (x.VoicedSubtitles + 1) % 3, VoicedLabel);
            else if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.W)) Move(-1);
            else if (Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.S)) Move(1);
            else if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.A)) { _sound.Stop(); if (_model.Current?.Adjust is { } a) a(-1); else Move(-1); }
            else if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.D)) { _sound.Stop(); if (_model.Current?.Adjust is { } a) a(1); else Move(1); }
            else if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space))
            { if (_model.Current?.Activate is { } a) a(); else ReadCurrent(); _fence.Clear(); ObserveHeld(); }
            else if (_page == "bindings" && ModCommands.All.Any(c => c.Id == _model.Current?.Id))
            {
                // Delete and Backspace edit only command rows on the bindings page, not the reset
                // or back rows; a returned message means the change was refused.
                string id = _model.Current!.Id;
                if (Input.GetKeyDown(KeyCode.Delete))
                { string? why = _keys.Assign(id, null); if (why is not null) Say(why); else Show(_page, _model.Index); }
                else if (Input.GetKeyDown(KeyCode.Backspace))
                { string? why = _keys.RestoreOne(id); if (why is not null) Say(why); else Show(_page, _model.Index); }
            }
            return true;
        }
        /// <summary>
        /// Moves the selection, plays the first preview sample as the cursor sound and reads the
        /// new row.
        /// </summary>
        private void Move(int direction)
        {
            _sound.Stop();
            _model.Move(direction);
            _sound.Play(PreviewSound.Samples[0]);
            ReadCurrent();
        }
        /// <summary>
        /// Setup pages speak through SpeakSetup; every other page uses SpeakInterface.
        /// </summary>
        private void Say(string text)
        {
            if (_firstRun) _speech.SpeakSetup(text);
            else _speech.SpeakInterface(text);
        }
        /// <summary>
        /// With title true, the page title and navigation help come before the row; on setup pages
        /// the whole page text is read instead.
        /// </summary>
        private void ReadCurrent(bool title = false)
        {
            if (FirstRunPage && title) { ReadFirstRunPage(); return; }
            var row = _model.Current;
            if (row is not null)
            {
                Say((title ? _model.Title + "。方向键或 W S A D 浏览，回车确认，Esc 返回。" : "") + row.Label + "。" + row.Description);
            }
        }
        /// <summary>
        /// Any focus change cancels a rebind in progress; regaining focus re-fences held keys and
        /// rereads the page, and losing focus stops speech.
        /// </summary>
        internal void OnFocusChanged(bool focused)
        {
            if (!_active) return;
            _sound.Stop(); _capture = ""; _captureReady = false; _fence.Clear();
            if (focused)
            {
                ObserveHeld();
                if (!_closing) { if (FirstRunPage) ReadFirstRunPage(); else ReadCurrent(); }
            }
            else
            {
                _speech.StopExplicit();
            }
        }
        private bool _drawFailed;

        /// <summary>
        /// Draws the normal panel each frame unless closing or after an earlier draw failure;
        /// clicking a row selects and reads it but does not activate it.
        /// </summary>
        internal void Draw()
        {
            if (!_active || _closing || _drawFailed) return;
            try
            {
                // The panel is centred with 20-pixel margins and capped at 1100 by 720; e.g. a
                // 1920 by 1080 screen gives x 410 and y 180.
                int width = Math.Min(Screen.width - 40, 1100), height = Math.Min(Screen.height - 40, 720);
                float x = (Screen.width - width) / 2f, y = (Screen.height - height) / 2f;
                GUI.Box(new Rect(x, y, width, height), string.Empty);
                var style = new GUIStyle(GUI.skin.label) { fontSize = 22, wordWrap = true, richText = false };
                style.normal.textColor = Color.white;
                if (FirstRunPage) { DrawFirstRun(x, y, width, height, style); return; }
                GUI.Label(new Rect(x + 22, y + 14, width - 44, 60), _model.Title, style);
                // Shows up to seven rows, starting three above the selection. Example: index 5 of
                // 15 rows draws rows 2 to 8, and height 720 gives each row (720-220)/7 = 71
                // pixels.
                int first = Math.Max(0, _model.Index - 3), last = Math.Min(_model.Rows.Count, first + 7), usable = height - 220;
                int rowHeight = usable / 7;
                for (int i = first; i < last; i++)
                {
                    int selected = i;
                    string label = (i == _model.Index ? "▶ " : "  ") + _model.Rows[i].Label;
                    if (GUI.Button(new Rect(x + 24, y + 80 + (i - first) * rowHeight, width - 48, rowHeight), label, style))
                    {
                        if (_model.Index != selected) { _model.Select(selected); _sound.Play(PreviewSound.Samples[0]); }
                        ReadCurrent();
                    }
                }
                GUI.Label(new Rect(x + 24, y + height - 126, width - 48, 80), _capture.Length > 0 ? "正在改键：请按新的键或组合键，Esc取消。" : _model.Current?.Description ?? "", style);
                GUI.Label(new Rect(x + 24, y + height - 42, width - 48, 34), "上下／W S 浏览　左右调整　回车确认　Esc返回　" + (_model.Index + 1) + "/" + _model.Rows.Count, style);
            }
            catch (Exception e)
            {
                // After one failure drawing stays off for this session, while keyboard handling
                // and the pause continue.
                _drawFailed = true;
                _log("MOD_PANEL_DRAW_FAILED keyboard_and_pause_retained " + e);
            }
        }
        /// <summary>
        /// Stops preview sound, resets the pause only if the panel was open, and always clears the
        /// shared held-key hook.
        /// </summary>
        public void Dispose()
        {
            _sound.Dispose();
            if (_active)
            { _pause.Reset(); _active = false; _focus(true); }
            PauseHandler.InterfaceReleaseHeld = null;
        }
    }
}
