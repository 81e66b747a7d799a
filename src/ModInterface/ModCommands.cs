namespace BelbeMex.ModInterface;

/// <summary>
/// A rebindable mod command: Default is its chord text (null when it starts unbound), Scope where it
/// acts; "全局" commands are listed on every help page.
/// </summary>
internal sealed record ModCommand(string Id, string? Default, string Label, string Scope);

internal static class ModCommands
{
    /// <summary>
    /// Listed in priority order: when two commands share a chord, the earlier one keeps it.
    /// </summary>
    internal static readonly IReadOnlyList<ModCommand> All =
    [
        new("help", "F1", "当前界面帮助与无障碍设置", "全局"),
        new("guide", "Shift+F1", "模组帮助", "全局"),
        new("speech", null, "模组语音开关", "全局"),
        new("automatic", "F2", "自动朗读按键提示", "全局"),
        new("voiced", "F8", "带配音剧情字幕模式", "全局"),
        new("capture", "F9", "采集对白来源（调试）", "全局"),
        new("skipConfirm", "Return", "长按跳过确认", "跳过提示"),
        new("skipKeypad", "KeypadEnter", "长按跳过确认（小键盘）", "跳过提示"),
        new("repeat", "R", "重复朗读", "当前界面"),
        new("overview", "F6", "朗读概况", "当前界面"),
        new("dialogue", "G", "重听对白", "剧情"),
        new("stop", "LeftControl", "停止朗读", "全局"),
        new("action", "F4", "执行操作", "当前界面"),
        new("historyPrevious", "J", "上一条记录", "当前界面"),
        new("historyNext", "K", "下一条记录", "当前界面"),
        new("coordinates", "V", "朗读坐标", "地图探索"),
        new("targetPrevious", "LeftBracket", "上一个目标", "当前界面"),
        new("targetNext", "RightBracket", "下一个目标", "当前界面"),
        new("targetRepeat", "Backslash", "重复当前目标", "当前界面"),
        new("health", "H", "朗读体力", "当前界面"),
        new("speechPrevious", "Semicolon", "上一条朗读", "全局"),
        new("speechPrevious10", "Ctrl+Semicolon", "向前十条朗读", "全局"),
        new("speechNext", "Quote", "下一条朗读", "全局"),
        new("speechNext10", "Ctrl+Quote", "向后十条朗读", "全局"),
        new("categoryPrevious", "Ctrl+LeftBracket", "上一个类别", "地图探索"),
        new("categoryNext", "Ctrl+RightBracket", "下一个类别", "地图探索"),
        new("browse", "Tab", "浏览", "当前界面"),
        new("browseReverse", "Shift+Tab", "反向浏览", "当前界面"),
    ];
}
