/*
 * Drives the whole add-on through the shared host: keys are pressed frame by frame, and the spoken
 * log, settings, key bindings and config file are read back. Press and Select take a log mark
 * before acting, so they return only what that action spoke. ClosePanel presses Escape until the
 * panel goes inactive. The host, ModRuntime and Plugin.Instance are shared by every test in the
 * collection. Tests that change bindings, diagnostics, volume or language restore them before
 * ending, and some restart the add-on to prove a value survives a new start.
 */
using BelbeMex.Localization;
using BelbeMex.ModInterface;
using UnityEngine;

namespace BelbeMex.Tests;

/// <summary>The add-on's own jobs, run from the start on the stand-in game.</summary>
[Collection("host")]
public class StartTests(Host host)
{
    /// <summary>Presses Down until the spoken row starts with the label, then returns that line.</summary>
    private string Select(string label, KeyCode step = KeyCode.DownArrow)
    {
        // Bounded at 40 steps, so a missing row throws instead of looping; each step looks only at
        // what that single press spoke.
        for (var i = 0; i < 40; i++)
        {
            var mark = host.Mark();
            host.Press(step);
            if (host.SpokenSince(mark).LastOrDefault(l => l.StartsWith("SPEAK! " + label)) is { } line) return line;
        }
        throw new InvalidOperationException("No row " + label);
    }

    private string[] Press(params KeyCode[] keys)
    {
        var mark = host.Mark();
        // All keys go to the host in one call, which gives chords such as Shift+F1 and
        // Ctrl+Semicolon.
        host.Press(keys);
        return host.SpokenSince(mark);
    }

    private void ClosePanel()
    {
        while (Plugin.Instance!.Panel!.Active) host.Press(KeyCode.Escape);
    }

    [Fact]
    public void TheStartRefusesTheFingerprintThenInstallsEveryHookBehindIt()
    {
        // Reads the log from its beginning. The fingerprint mismatch is expected, yet every hook
        // group must still report _INSTALLED and none _FAILED.
        var log = host.LogSince(0);
        Assert.Contains(log, l => l.Contains("GAME_FINGERPRINT_MISMATCH"));
        foreach (var group in new[] { "STEALTH_FACING_HOOK", "CLUE_RELEVANCE_COLLISION_HOOKS", "LOCK_PICKING_ROTATION_HOOK", "RUNNING_COLLISION_HOOK",
            "TELEGRAPH_HOOK", "NOTICE_RENDER_HOOK", "BUBBLE_ARTWORK_HOOKS", "MENU_HOOKS", "SETTINGS_HOOKS", "CHAPTER_HOOKS", "STORY_HOOKS",
            "EXPLORATION_HOOKS", "SYSTEM_UI_HOOKS", "INVESTIGATION_HOOKS", "POINT_SELECTION_HOOKS" })
            Assert.Contains(log, l => l.Contains(group + "_INSTALLED"));
        Assert.DoesNotContain(log, l => l.Contains("_FAILED"));
        Assert.Contains("SPEAK  " + Loc.Get("SpeechEnabled"), host.Spoken);
        // Starting writes these three files into the mod folder, plus the config file.
        foreach (var file in new[] { "无障碍设置.json", "图片与动画描述.zh-CN.json", "界面操作说明.zh-CN.json" })
            Assert.True(File.Exists(Path.Combine(host.ModFolder, file)), file);
        Assert.True(File.Exists(host.ConfigFile));
    }

    [Fact]
    public void TheHelpPanelPausesTheGameReadsItsRowsAdjustsASettingAndResumes()
    {
        // Opening help pauses the game: timeScale drops to 0 and returns to 1 once the panel
        // closes.
        var opened = Press(KeyCode.F1);
        Assert.StartsWith("SPEAK! 当前界面帮助（游戏已暂停）", opened.Last());
        Assert.True(Plugin.Instance!.Pause!.IsPaused);
        Assert.Equal(0f, Time.timeScale);
        Select("无障碍设置", KeyCode.UpArrow);
        Assert.StartsWith("SPEAK! 无障碍设置。", Press(KeyCode.Return).Last());
        // Left lowers the volume by 5 from the default 100. Right restores it, so later tests see
        // 100.
        Assert.Equal("SPEAK! 无障碍音效音量：95%。", Press(KeyCode.LeftArrow).Last());
        Assert.Equal(95, ModRuntime.Settings!.Value.SoundVolume);
        Assert.Equal("SPEAK! 无障碍音效音量：100%。", Press(KeyCode.RightArrow).Last());
        ClosePanel();
        Assert.False(Plugin.Instance.Pause.IsPaused);
        Assert.Equal(1f, Time.timeScale);

        Assert.StartsWith("SPEAK! 模组帮助（游戏已暂停）", Press(KeyCode.LeftShift, KeyCode.F1).Last());
        ClosePanel();
    }

    [Fact]
    public void AKeyIsReboundFromThePanelRefusedOnAClashAndRestored()
    {
        Press(KeyCode.F1);
        Select("无障碍设置", KeyCode.UpArrow);
        Press(KeyCode.Return);
        Select("快捷键设置");
        Press(KeyCode.Return);
        // Return starts a rebind and first asks for the key to be released. F6 is refused as
        // another mod command's key and Space as a game key, then T is accepted.
        Select("重复朗读：R");
        Assert.StartsWith("SPEAK! 请先松开按键", Press(KeyCode.Return).Last());
        Assert.StartsWith("SPEAK! 已被另一个模组功能使用", Press(KeyCode.F6).Last());
        Assert.StartsWith("SPEAK! 这个键已用于游戏操作", Press(KeyCode.Space).Last());
        Press(KeyCode.T);
        Assert.Equal(KeyCode.T, ModRuntime.Keys!.Physical("repeat"));
        ClosePanel();
        // T is held for one frame so Pressed sees it; the empty frame releases it.
        host.Frame(KeyCode.T);
        Assert.True(ModRuntime.Keys.Pressed("repeat"));
        host.Frame();

        // The new binding must survive a restart.
        host.Restart();
        Assert.Equal(KeyCode.T, ModRuntime.Keys!.Physical("repeat"));
        Press(KeyCode.F1);
        Select("无障碍设置", KeyCode.UpArrow);
        Press(KeyCode.Return);
        Select("快捷键设置");
        Press(KeyCode.Return);
        Select("重复朗读：T");
        // Backspace restores this row's default R. It is refused while historyPrevious holds R and
        // succeeds once that moves to J.
        ModRuntime.Keys.Assign("historyPrevious", "R");
        Assert.StartsWith("SPEAK! 默认键已被另一个模组命令使用", Press(KeyCode.Backspace).Last());
        ModRuntime.Keys.Assign("historyPrevious", "J");
        Press(KeyCode.Backspace);
        Assert.Equal(KeyCode.R, ModRuntime.Keys.Physical("repeat"));
        // Health is moved to Y so that restoring all defaults, after the confirm row, visibly puts
        // it back on H.
        ModRuntime.Keys.Assign("health", "Y");
        Select("恢复全部默认快捷键");
        Press(KeyCode.Return);
        Select("确认恢复全部快捷键");
        Assert.Contains("SPEAK! 已恢复默认。", Press(KeyCode.Return));
        Assert.Equal(KeyCode.H, ModRuntime.Keys.Physical("health"));
        ClosePanel();
    }

    [Fact]
    public void SpeechVoicedModeHintsAndReviewFollowTheirCommands()
    {
        // Assign returns null when the key is taken; F11 is bound only for this check and cleared
        // again with null.
        Assert.Null(ModRuntime.Keys!.Assign("speech", "F11"));
        Press(KeyCode.F11);
        Assert.False(ModRuntime.Settings!.Value.SpeechEnabled);
        Assert.Contains("SPEAK! 模组语音已开启。", Press(KeyCode.F11));
        ModRuntime.Keys.Assign("speech", null);

        // F8 cycles VoicedSubtitles through three values, 0 to 1 to 2 and back, so three presses
        // end where they began.
        Assert.Contains("SPEAK! " + Loc.Get("ControlVoicedOff"), Press(KeyCode.F8));
        Assert.Equal(1, ModRuntime.Settings.Value.VoicedSubtitles);
        Press(KeyCode.F8);
        Press(KeyCode.F8);
        Assert.Equal(0, ModRuntime.Settings.Value.VoicedSubtitles);
        // F2 cycles HintMode the same way, back to 0 after three presses.
        Assert.Contains("SPEAK! 自动朗读按键提示：每次切换页面。", Press(KeyCode.F2));
        Press(KeyCode.F2);
        Press(KeyCode.F2);
        Assert.Equal(0, ModRuntime.Settings.Value.HintMode);

        Plugin.Instance!.Speech!.Speak("最新的一句");
        Assert.Equal("SPEAK! 最新的一句", Press(KeyCode.Semicolon).Last());
        Assert.StartsWith("SPEAK! 已到最新一条。", Press(KeyCode.Quote).Last());
        // Five presses of Ctrl+Semicolon step back past the oldest entry, which is then announced.
        Assert.StartsWith("SPEAK! 已到最早一条。", Press(KeyCode.LeftControl, KeyCode.Semicolon).Concat(Press(KeyCode.LeftControl, KeyCode.Semicolon)).Concat(Press(KeyCode.LeftControl, KeyCode.Semicolon)).Concat(Press(KeyCode.LeftControl, KeyCode.Semicolon)).Concat(Press(KeyCode.LeftControl, KeyCode.Semicolon)).Last());
    }

    [Fact]
    public void DiagnosticsBindTheCaptureAndKeepTheRunningSwitchAcrossStarts()
    {
        // Capture has no key outside diagnostics; enabling them in the config binds F9.
        Assert.Null(ModRuntime.Keys!.Physical("capture"));
        host.Restart(() => host.Configure("Diagnostics", "Enabled", "true"));
        try
        {
            Assert.Equal(KeyCode.F9, ModRuntime.Keys!.Physical("capture"));
            // The game's input manager with no page holding input, and no dialogue on screen.
            var input = MainEnter.Instance.appdomain.Declare("HotFix_Project.UserInput.UserInputManager").Fields("exclusiveListenerGroupStack");
            var manager = input.Instantiate();
            manager["exclusiveListenerGroupStack"] = new Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object>();
            input.Static("_instance", manager);
            Assert.Contains("SPEAK! " + Loc.Get("CaptureNoDialogue"), Press(KeyCode.F9));
            input.Static("_instance", null);
            // The switch is written to the config file and read back after a restart. The finally
            // block turns diagnostics off again for the other tests.
            Assert.True(ModRuntime.SetRunningInvincibility!(true));
            Assert.Contains("RunningInvincible = True", File.ReadAllText(host.ConfigFile));
            host.Restart();
            Assert.True(ModRuntime.RunningInvincibility!());
            ModRuntime.SetRunningInvincibility!(false);
        }
        finally { host.Restart(() => host.Configure("Diagnostics", "Enabled", "false")); }
        // Outside diagnostics the switch refuses to change.
        Assert.False(ModRuntime.SetRunningInvincibility!(true));
    }

    [Fact]
    public void ThePromptLanguageFollowsTheGameInItsOwnWordsUnlessSetExplicitly()
    {
        var language = "EN";
        var domain = MainEnter.Instance.appdomain;
        // The lambda reads the local language variable, so changing it and raising
        // changeLanguageType makes the add-on pick up the new game language: EN gives en, CN gives
        // zh-CN.
        var type = domain.Declare("HotFix_Project.LanguageManager").Method("GetCurrentLanguageStr", 0, (_, _) => (Il2CppSystem.String)language);
        type.Static("ins", type.Instantiate());
        StandIn.GameEvents.Raise("changeLanguageType");
        Assert.Equal("en", Loc.Culture.Name);
        Assert.Contains("SPEAK! Voiced lines: not read.", Press(KeyCode.F8));
        language = "JP";
        StandIn.GameEvents.Raise("changeLanguageType");
        Assert.Contains("SPEAK! ボイス付きの台詞：話者の名前だけ読み上げます。", Press(KeyCode.F8));
        language = "CN";
        StandIn.GameEvents.Raise("changeLanguageType");
        Assert.Equal("zh-CN", Loc.Culture.Name);
        Assert.Contains("SPEAK! 配音台词：全部朗读。", Press(KeyCode.F8));

        // An explicit PromptLanguage overrides the game: EN is reported, yet the culture stays ja.
        // Back on auto, a restart follows EN again.
        host.Restart(() => host.Configure("Speech", "PromptLanguage", "ja"));
        language = "EN";
        StandIn.GameEvents.Raise("changeLanguageType");
        Assert.Equal("ja", Loc.Culture.Name);
        host.Restart(() => host.Configure("Speech", "PromptLanguage", "auto"));
        Assert.Equal("en", Loc.Culture.Name);
        // Cleanup removes the language manager and puts the culture back to zh-CN for the
        // remaining tests.
        type.Static("ins", null);
        language = "CN";
        host.Restart();
        Loc.Culture = System.Globalization.CultureInfo.GetCultureInfo("zh-CN");
    }
}
