/*
 * Builds short Chinese or localized hint strings for game UI views from each view's script name
 * and the virtual controller key configuration. Supplement gives a label for a control under a
 * view, from an ordered chain of rules: fixed labels, key-binding matches, and object names found
 * by walking up from the control. The navigation functions read
 * VirtualControllerManager.Ins.KeyConfig. They collect the distinct keys bound to named operations
 * and pass them to NavigationText or a Loc template. Navigation also leaves out keys that texts
 * already on screen mention. Every function returns an empty string when nothing applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BasicFunction;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using BelbeMex.Localization;
using BelbeMex.ModInterface;
using BelbeMex.SystemUi;

namespace BelbeMex.NativeHints;

internal static class NativeHintFunctions
{
    /// <summary>
    /// Removes every known key token and every separator (whitespace, commas, 、, 加, +), then tests
    /// whether anything is left. So "Q、E" gives true, "Q 上一章" leaves "上一章" and gives false, and an
    /// empty string gives true.
    /// </summary>
    internal static bool OnlyKeys(string text) => Regex.Replace(text, @"\b(?:Tab|Esc|Enter|Space|Del|F(?:1[0-2]|[1-9])|LT|LB|RT|RB|[A-Z]|[0-9]+)\b|上下左右方向键|左右方向键|上下方向键|左方向键|右方向键|上方向键|下方向键|回车|空格|手柄|左摇杆|右摇杆|菜单键|双矩形键|[\s、，,加+]+", string.Empty).Length == 0;

    /// <summary>
    /// Rules are tried in order and the first match returns. An empty string means no rule applied.
    /// </summary>
    internal static string Supplement(BaseView owner, Transform root)
    {
        string script = UiAccess.Script(owner);
        if (script == "EnterMainPage_Temporary")
        {
            foreach (string name in new[] { "topBtn_PC_developersMessage", "topBtn_developersMessage" })
            {
                Button button = UiAccess.Binding<Button>(owner, name);
                // Matches when the control sits inside either developer-message button, or when
                // the button sits inside the control.
                if (button && (root.IsChildOf(button.transform) || button.transform.IsChildOf(root)))
                    return "开发者寄语";
            }
        }
        // Maps an Operate name to a label. A pair applies only when the control's visible text
        // equals the label of one key bound to that operation.
        Dictionary<string, string> bindings = script switch
        {
            "BagPanel" => new() { ["BagTabLast"] = "上一页签", ["BagTabNext"] = "下一页签" },
            "ProofPanel" or "SubmitPanel" => new() { ["ProofTabNext"] = "切换证物和人物" },
            "FavoritesPanel" => new() { ["ProofTabNext"] = "切换收藏分类" },
            "LetterPanel" => new() { ["FavoritesTabLast"] = "上一页签", ["FavortesTabNext"] = "下一页签" },
            _ => new()
        };
        // Joins the labels of active TMP texts under root with spaces. A root whose only text is a
        // single key caption therefore yields exactly that caption.
        string onlyKeys = string.Join(" ", root.GetComponentsInChildren<TextMeshProUGUI>(false).Select(UiAccess.Label)).Trim();
        VCKeyData config = VirtualControllerManager.Ins?.KeyConfig;
        if (config && config.Params is not null)
            foreach (var pair in bindings)
                if (config.Params.Where(p => p != null && p.Operate == pair.Key).Any(p => p.BKey is { } keys && keys.Any(key => key != KeyCode.None && ModChord.KeyLabel(key) == onlyKeys)))
                    return pair.Value;
        // Fallback used when no configured binding matched the Q or E caption.
        if (script == "ChapterPanel")
        {
            string supplemental = string.Join(" ", root.GetComponentsInChildren<TextMeshProUGUI>(false).Select(UiAccess.Label));
            if (supplemental.Trim() == "Q") return "上一章";
            if (supplemental.Trim() == "E") return "下一章";
        }
        if (script == "UIGetCollectPopView") return "查看收藏条目";
        if (script == "MiniGames.UIMiniGameSkip") return "跳过小游戏";
        if (script == "ContinuePage") return UiAccess.Label(UiAccess.Binding<TMP_Text>(owner, "btnText"));
        if (script == "InteractTargetItem")
        {
            string target = UiAccess.Label(UiAccess.Binding<TMP_Text>(owner, "text"));
            return target.Length > 0 ? "与" + target + "交互" : "交互";
        }
        // Keyed by GameObject name rather than by binding, and used only when every earlier rule
        // failed.
        Dictionary<string, string> objectLabels = script switch
        {
            "MiniGames.LittleGame_TrickDeductionMananger" => new() { ["ViewSceneBtn"] = "查看现场", ["ReviewProblemBtn"] = "查看题目", ["SubmitBtn"] = "提交" },
            "MiniGames.LittleGame_ClueRelevance" => new() { ["ReviewProblemBtn"] = "查看题目" },
            "DeductiveInferenceMain" => new() { ["jumpButton"] = "思考", ["checkSceneButton"] = "查看现场" },
            "EvidencePanel" or "SubmitEvidencePanel" => new() { ["ViewDetailBtn"] = "详情" },
            "IdentifyCriminalPage" => new() { ["SubmitBtn"] = "确认指认" },
            "LittleGameGuanJianWeiZhi_Manager" => new() { ["ConfirmBtn"] = "确认圈选", ["CancelBtn"] = "取消圈选" },
            "LittleGameGongTongZhiRen_Manager" or "LittleGameGongTongZhiRen_PopupDescribe" => new() { ["UILittleGameConfirmTipBtn"] = "确认", ["UILittleGameCancelTipBtn"] = "取消" },
            "MiniGames.SkipMiniGamePage" => new() { ["UILittleGameConfirmTipBtn"] = "长按确认跳过", ["UILittleGameCancelTipBtn"] = "取消" },
            "LittleGamePeiYao" => new() { ["天平重置按钮"] = "重置当前页", ["试管重置按钮"] = "重置当前页" },
            "Investigation3DManager" => new() { ["BackButton"] = "返回上一层" },
            "DialogPlayModePanel" or "MenuButton" => new() { ["MenuButton"] = "菜单" },
            "MysteryButton" => new() { ["Button"] = "疑团" },
            _ => new()
        };
        // Walks from root through its ancestors and stops once it leaves owner; owner itself still
        // counts, since IsChildOf is true for a transform and itself. The nearest named object
        // wins.
        for (Transform current = root; current && current.IsChildOf(owner.transform); current = current.parent)
            if (objectLabels.TryGetValue(current.gameObject.name, out string value)) return value;
        return string.Empty;
    }

    /// <summary>
    /// Requires the fuse script, no cover or pending state, and the plugin reporting reset control
    /// for this view. Only then are the MiniGame_Reset keys formatted into the ControlFuseReset
    /// template.
    /// </summary>
    internal static string FuseReset(BaseView view, bool covered, bool pending)
    {
        if (UiAccess.Script(view) != "LittleGameDianXiang_Mananger" || covered || pending || Plugin.Instance?.FuseConnection?.HasResetControl(view) != true) return string.Empty;
        VCKeyData config = VirtualControllerManager.Ins?.KeyConfig;
        if (!config || config.Params is null) return string.Empty;
        // A null BKey becomes an empty array, so an entry with no keys adds nothing.
        KeyCode[] keys = config.Params.Where(item => item != null && item.Operate == "MiniGame_Reset").SelectMany(item => item.BKey ?? new(0)).Where(key => key != KeyCode.None).Distinct().ToArray();
        return keys.Length > 0 ? string.Format(Loc.Culture, Loc.Get("ControlFuseReset"), NavigationText.Keys(keys)) : string.Empty;
    }

    internal static string BookMovement()
    {
        VCKeyData config = VirtualControllerManager.Ins?.KeyConfig;
        if (!config || config.Params is null) return string.Empty;
        // Both directions must have at least one key. The template receives the left keys followed
        // by the right keys.
        KeyCode[] left = HotKeys(config, "Left"), right = HotKeys(config, "Right");
        return left.Length > 0 && right.Length > 0 ? string.Format(Loc.Culture, Loc.Get("BookSortingMovement"), NavigationText.Keys(left.Concat(right))) : string.Empty;
    }

    internal static string MapInteractionNavigation()
    {
        VCKeyData config = VirtualControllerManager.Ins?.KeyConfig;
        if (!config || config.Params is null) return string.Empty;
        KeyCode[] up = HotKeys(config, "Up"), down = HotKeys(config, "Down");
        return up.Length > 0 && down.Length > 0 ? string.Format(Loc.Culture, Loc.Get("ControlNearbyNavigation"), NavigationText.Keys(up.Concat(down))) : string.Empty;
    }

    internal static string Navigation(BaseView view) => Navigation(view, Array.Empty<string>());

    /// <summary>
    /// displayed holds texts already shown to the user. pending suppresses confirm keys and, for
    /// the lock game, movement keys, and it also bypasses the testimony check.
    /// </summary>
    internal static string Navigation(BaseView view, IEnumerable<string> displayed, bool pending = false)
    {
        string script = UiAccess.Script(view);
        VCKeyData config = VirtualControllerManager.Ins?.KeyConfig;
        if (!config || config.Params is null) return string.Empty;
        if (script == "AgeLimitPanel")
        {
            if (!UiAccess.HasInput(view)) return string.Empty;
            // hotkeys is a local function declared further down. It can be called here because
            // config is already assigned.
            string cancel = NavigationText.Keys(hotkeys("Cancel"));
            return cancel.Length > 0 ? cancel + "关闭适龄提示。" : string.Empty;
        }
        if (script == "DeveloperMessage")
        {
            string cancel = NavigationText.Keys(hotkeys("Cancel"));
            return cancel.Length > 0 ? cancel + "关闭开发者寄语。" : string.Empty;
        }
        if (script == "UIDialogTestimony_View")
        {
            // When pending is set, the hint is produced even if Testimony does not report
            // navigation.
            if (!pending && Plugin.Instance?.Testimony?.HasNavigation(view) != true) return string.Empty;
            KeyCode[] left = hotkeys("Left"), right = hotkeys("Right");
            return left.Length > 0 && right.Length > 0 ? string.Format(Loc.Culture, Loc.Get("ControlTestimonyNavigation"), NavigationText.Keys(left.Concat(right))) : string.Empty;
        }
        // A null result means the script has no navigation hint. ContinuePage gets an empty array,
        // so only confirm keys can be described for it.
        string[] actions = script switch
        {
            "SecretMessageLinkPop" => new[] { "Up", "Down" },
            "IdentifyCriminalPage" or "NormalPop" or "SaveOrLoadGamePage" or "UnlockingGame" => new[] { "Left", "Right" },
            "ContinuePage" => Array.Empty<string>(),
            "SubmitCharacterPanel" or "MenuPanel" or "SkinPanel" or "EvidencePanel" or "ChapterPanel" or "GameEndPanel" or "EnterMainPage_Temporary" or "MainPageMenuPanelCtrl" or "SettingPage" or "CharacterPanel" or "FavoritesPanel" or "SubmitEvidencePanel" or "AchievementPanel" => new[] { "Up", "Down", "Left", "Right" },
            _ => null
        };
        if (actions is null) return string.Empty;
        KeyCode[] hotkeys(string action) => config.Params.Where(p => p != null && p.Operate == action).SelectMany(p => p.BKey ?? new(0)).Where(key => key != KeyCode.None).Distinct().ToArray();
        if (script == "SettingPage" && UiAccess.Value(view, "keyInputEnable")?.Unbox<bool>() != true) return string.Empty;
        // Submit panels confirm with Submit_Item. Pure browsing panels get no confirm keys, and
        // all others use Confirm.
        KeyCode[] confirmKeys = script is "SubmitEvidencePanel" or "SubmitCharacterPanel" ? hotkeys("Submit_Item") : script is "EvidencePanel" or "CharacterPanel" or "FavoritesPanel" or "AchievementPanel" or "GameEndPanel" or "SkinPanel" ? Array.Empty<KeyCode>() : hotkeys("Confirm");
        if (script == "SettingPage")
        {
            // A confirm key is kept only if the selected object lies under this view and is an
            // interactable button, toggle, or allowed dropdown. The resolution dropdown counts
            // only when ResolutionLocked reads false.
            bool focusedVisualControl = false;
            GameObject control = EventSystem.current?.currentSelectedGameObject;
            if (control && control.activeInHierarchy && control.transform.IsChildOf(view.transform))
            {
                Button button = control.GetComponent<Button>();
                Toggle toggle = control.GetComponent<Toggle>();
                TMP_Dropdown dropdown = control.GetComponent<TMP_Dropdown>();
                focusedVisualControl = (button && button.isActiveAndEnabled && button.IsInteractable()) || (toggle && toggle.isActiveAndEnabled && toggle.IsInteractable()) || (dropdown && dropdown.isActiveAndEnabled && dropdown.IsInteractable() && (control.name is "FPSDropdown" or "LanguageDropdown" || control.name == "ResolutionDropdown" && UiAccess.Value(view, "<ResolutionLocked>k__BackingField")?.Unbox<bool>() == false));
            }
            if (!focusedVisualControl) confirmKeys = Array.Empty<KeyCode>();
        }
        if (script == "UnlockingGame" && Plugin.Instance?.Unlocking?.ControlsAvailable != true)
            return string.Empty;
        // Texts made only of key names are ignored, so a bare key caption does not count as an
        // explanation of that key.
        string[] shown = displayed.Where(text => !OnlyKeys(text)).ToArray();
        // Matches the key label as a whole token: a label such as E is found in "按E确认" but not
        // inside "Esc".
        bool keyIsDisplayed(KeyCode key) => shown.Any(text => Regex.IsMatch(text, @"(?<![A-Za-z0-9])" + Regex.Escape(ModChord.KeyLabel(key)) + @"(?![A-Za-z0-9])"));
        if (pending || confirmKeys.Any(keyIsDisplayed)) confirmKeys = Array.Empty<KeyCode>();
        if (script is "SubmitEvidencePanel" or "SubmitCharacterPanel")
        {
            Button submit = UiAccess.Binding<Button>(view, "submitBtn");
            // A visible, enabled submit button takes the place of the confirm hint on submit
            // panels.
            if (submit && submit.isActiveAndEnabled && UiAccess.Shown(submit.transform)) confirmKeys = Array.Empty<KeyCode>();
        }
        // True when the text names at least one Left key and at least one Right key, with arrow
        // keys checked through SharedKey.
        bool nameHasDirections(string text) => hotkeys("Left").Any(key => SharedKey(key, text)) && hotkeys("Right").Any(key => SharedKey(key, text));
        if (script == "UnlockingGame")
        {
            // Movement keys are dropped if any shown text already names both directions.
            KeyCode[] movementKeys = !shown.Any(nameHasDirections) && !pending ? actions.SelectMany(hotkeys).ToArray() : Array.Empty<KeyCode>();
            return NavigationText.Describe(movementKeys, confirmKeys, "切换锁芯");
        }
        // Keys are concatenated in action order; a key bound to two actions appears twice.
        return NavigationText.Describe(actions.SelectMany(hotkeys), confirmKeys, "浏览");
    }

    /// <summary>
    /// Same filter as the local hotkeys function, but for callers outside Navigation.
    /// </summary>
    private static KeyCode[] HotKeys(VCKeyData config, string action) => config.Params.Where(item => item != null && item.Operate == action).SelectMany(item => item.BKey ?? new(0)).Where(key => key != KeyCode.None).Distinct().ToArray();

    /// <summary>
    /// Arrow keys also match the Chinese arrow names, so 左右方向键 counts for both LeftArrow and
    /// RightArrow. Other keys use the whole-token label match.
    /// </summary>
    internal static bool SharedKey(KeyCode key, string text) => key == KeyCode.RightArrow
        ? text.Contains("左右方向键", StringComparison.Ordinal) || text.Contains("右方向键", StringComparison.Ordinal) || text.Contains("右箭头", StringComparison.Ordinal)
        : key == KeyCode.LeftArrow
            ? text.Contains("左右方向键", StringComparison.Ordinal) || text.Contains("左方向键", StringComparison.Ordinal) || text.Contains("左箭头", StringComparison.Ordinal)
            : Regex.IsMatch(text, @"(?<![A-Za-z0-9])" + Regex.Escape(ModChord.KeyLabel(key)) + @"(?![A-Za-z0-9])");
}
