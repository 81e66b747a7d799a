/*
 * Turns stored shortcut text into key chords and reports which mod command fired. ModChord parses
 * and formats chords such as Ctrl+Shift+F5. ModKeyBindings rebuilds its id-to-chord table from
 * ModPreferenceStore each time the store raises Changed, polls Unity input in Snapshot, and
 * answers queries by command id from that snapshot. Assign and RestoreOne validate edits and write
 * them back through the store. Resolve and Rewrite map the original fixed keys, and their spoken
 * names, onto whatever is bound now.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using BelbeMex.SystemUi;
namespace BelbeMex.ModInterface;
/// <summary>
/// Record equality makes two chords equal only when both key and modifiers match, which the
/// duplicate checks depend on.
/// </summary>
internal readonly record struct ModChord(KeyCode Key, ShortcutModifiers Modifiers)
{
    /// <summary>
    /// Every part before the last must be a modifier name, and the last must be a KeyCode name that
    /// Keyboard accepts; e.g. "Ctrl+Shift+F5" gives Control|Shift with F5. Null or blank text
    /// fails, and so does an empty last part as in "Ctrl+".
    /// </summary>
    internal static bool TryParse(string? text, out ModChord chord)
    {
        chord = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Split('+');
        var modifiers = ShortcutModifiers.None;
        foreach (var p in parts[..^1])
        {
            if (p is "Ctrl" or "Control") modifiers |= ShortcutModifiers.Control;
            else if (p == "Shift") modifiers |= ShortcutModifiers.Shift;
            else if (p == "Alt") modifiers |= ShortcutModifiers.Alt;
            else return false;
        }
        if (!Enum.TryParse<KeyCode>(parts[^1], out var key) || !Keyboard(key)) return false;
        // Alt+F4 is refused as a chord.
        if (key == KeyCode.F4 && modifiers.HasFlag(ShortcutModifiers.Alt)) return false;
        // A Control key as the main key drops the redundant Control flag, so "Ctrl+LeftControl"
        // and "LeftControl" give the same chord.
        if (key is KeyCode.LeftControl or KeyCode.RightControl) modifiers &= ~ShortcutModifiers.Control;
        chord = new(key, modifiers);
        return true;
    }
    /// <summary>
    /// Allowed main keys are either Control key, or any KeyCode from Backspace up to but not
    /// including RightShift in enum order, except Escape, Insert, F3 and CapsLock.
    /// </summary>
    internal static bool Keyboard(KeyCode key) => key is KeyCode.LeftControl or KeyCode.RightControl or >= KeyCode.Backspace and < KeyCode.RightShift and not (KeyCode.Escape or KeyCode.Insert or KeyCode.F3 or KeyCode.CapsLock);
    /// <summary>
    /// Storage form, with modifiers always in Ctrl, Shift, Alt order, which TryParse reads back to
    /// an equal chord.
    /// </summary>
    public override string ToString() => (Modifiers.HasFlag(ShortcutModifiers.Control) ? "Ctrl+" : "") + (Modifiers.HasFlag(ShortcutModifiers.Shift) ? "Shift+" : "") + (Modifiers.HasFlag(ShortcutModifiers.Alt) ? "Alt+" : "") + Key;
    /// <summary>
    /// Spoken form used by Label: same modifier order as ToString, but with the localized joiner
    /// and KeyLabel names.
    /// </summary>
    internal string Display => (Modifiers.HasFlag(ShortcutModifiers.Control) ? "Ctrl 加 " : "") + (Modifiers.HasFlag(ShortcutModifiers.Shift) ? "Shift 加 " : "") + (Modifiers.HasFlag(ShortcutModifiers.Alt) ? "Alt 加 " : "") + KeyLabel(Key);
    internal static string KeyLabel(KeyCode key) => key switch { KeyCode.UpArrow => "上方向键", KeyCode.DownArrow => "下方向键", KeyCode.LeftArrow => "左方向键", KeyCode.RightArrow => "右方向键", KeyCode.Escape => "Esc", KeyCode.LeftBracket => "左方括号", KeyCode.RightBracket => "右方括号", KeyCode.Backslash => "反斜杠", KeyCode.Quote => "单引号", KeyCode.Semicolon => "分号", KeyCode.Return => "回车", KeyCode.KeypadEnter => "小键盘回车", KeyCode.Space => "空格", KeyCode.LeftControl or KeyCode.RightControl => "Ctrl", _ => key.ToString() };
}
internal sealed class ModKeyBindings
{
    private readonly ModPreferenceStore _store;
    private readonly Action<string> _log;
    private readonly Dictionary<string, ModChord> _keys = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds at most one id after Snapshot.
    /// </summary>
    private readonly HashSet<string> _pressed = [];
    private readonly HashSet<string> _released = [];
    internal string? CurrentAction { get; private set; }
    /// <summary>
    /// Subscribing before the first Reload means later store changes rebuild the table.
    /// </summary>
    internal ModKeyBindings(ModPreferenceStore store, Action<string> log) { _store = store; _log = log; store.Changed += Reload; Reload(); }
    internal void Reload()
    {
        _keys.Clear();
        var chords = new HashSet<ModChord>();
        // Commands are walked in ModCommands.All order, so on a shared chord the earlier command
        // keeps it and the later one is logged and left unbound. Capture is skipped unless debug
        // is on, and a missing or null binding leaves the command unbound.
        foreach (var c in ModCommands.All)
        {
            if (c.Id == "capture" && !ModRuntime.DebugEnabled) continue;
            if (_store.Value.Bindings.GetValueOrDefault(c.Id) is not { } text) continue;
            if (!ModChord.TryParse(text, out ModChord chord) || !chords.Add(chord)) _log("MOD_KEY_INVALID_OR_DUPLICATE id=" + c.Id); else _keys[c.Id] = chord;
        }
    }
    private static bool ControlKey(KeyCode key) => key is KeyCode.LeftControl or KeyCode.RightControl;
    private static bool Down(ModChord chord)
    {
        var current = ShortcutInput.Read();
        // Modifiers must match exactly, so Shift+F5 does not fire an F5 binding. For a lone-Ctrl
        // chord either Control key counts, and the Control bit set by holding it is masked out
        // before comparing.
        return ControlKey(chord.Key) ? (Input.GetKeyDown(KeyCode.RightControl) || Input.GetKeyDown(KeyCode.LeftControl)) && (current & ~ShortcutModifiers.Control) == chord.Modifiers : Input.GetKeyDown(chord.Key) && current == chord.Modifiers;
    }
    /// <summary>
    /// Pressed and Released report only what the latest call saw.
    /// </summary>
    internal void Snapshot()
    {
        _pressed.Clear(); _released.Clear();
        CurrentAction = null;
        foreach (var pair in _keys)
        {
            // With assistance off, only help, guide, speech and stop stay active, plus the listed
            // speech commands while speech is on.
            if (!ModRuntime.AssistanceEnabled && pair.Key is not ("help" or "guide" or "speech" or "stop")
                && (_store.Value.SpeechEnabled == false || pair.Key is not ("repeat" or "health" or "voiced" or "overview" or "dialogue" or "automatic" or "capture" or "speechPrevious" or "speechNext" or "speechPrevious10" or "speechNext10"))) continue;
            // Releases are recorded before the press check, so a release counts even when the
            // chord did not fire. For a Ctrl chord, releasing either Control key counts.
            if (Input.GetKeyUp(pair.Value.Key) || ControlKey(pair.Value.Key) && Input.GetKeyUp(pair.Value.Key == KeyCode.RightControl ? KeyCode.LeftControl : KeyCode.RightControl)) _released.Add(pair.Key);
            if (!Down(pair.Value)) continue;
            // One command wins per snapshot: a later match replaces an earlier one only when the
            // earlier is a lone-Ctrl chord.
            if (_pressed.Count > 0 && !ControlKey(_keys[_pressed.First()].Key)) continue;
            _pressed.Clear();
            _pressed.Add(pair.Key);
        }
    }
    /// <summary>
    /// Querying a pressed id also stores it as CurrentAction, which Resolve uses to choose variant
    /// commands.
    /// </summary>
    internal bool Pressed(string id)
    {
        if (!_pressed.Contains(id)) return false;
        CurrentAction = id;
        return true;
    }
    internal bool Released(string id) => _released.Contains(id);
    /// <summary>
    /// Reads live input and bypasses both the snapshot and the assistance filter.
    /// </summary>
    internal bool DownNow(string id) => _keys.TryGetValue(id, out var c) && Down(c);
    /// <summary>
    /// Checks only the main key and ignores modifiers.
    /// </summary>
    internal bool Held(string id) => _keys.TryGetValue(id, out var c) && Input.GetKey(c.Key);
    internal string Label(string id) => _keys.TryGetValue(id, out var c) ? c.Display : "未绑定";
    internal KeyCode? Physical(string id) => _keys.TryGetValue(id, out ModChord c) ? c.Key : null;
    /// <summary>
    /// Maps each original fixed key to the command id that now owns it; null means the key is not a
    /// mod command.
    /// </summary>
    internal static string? LegacyAction(KeyCode key) => key switch { KeyCode.F1 => "help", KeyCode.F2 => "automatic", KeyCode.F8 => "voiced", KeyCode.R => "repeat", KeyCode.F6 => "overview", KeyCode.G => "dialogue", KeyCode.F9 => "capture", KeyCode.F7 => "stop", KeyCode.F4 => "action", KeyCode.Tab => "browse", KeyCode.J => "historyPrevious", KeyCode.K => "historyNext", KeyCode.V => "coordinates", KeyCode.LeftBracket => "targetPrevious", KeyCode.RightBracket => "targetNext", KeyCode.Backslash => "targetRepeat", KeyCode.H => "health", KeyCode.Semicolon => "speechPrevious", KeyCode.Quote => "speechNext", _ => null };
    /// <summary>
    /// Keys with no command pass through unchanged, and an unbound command gives null. Where a base
    /// command and a variant share a key, the variant's binding is used once CurrentAction names
    /// it; e.g. Tab after browseReverse was pressed resolves to browseReverse's key.
    /// </summary>
    internal KeyCode? Resolve(KeyCode logical)
    {
        var action = LegacyAction(logical);
        if (action == null) return logical;
        if (logical == KeyCode.F1 && CurrentAction == "guide" || logical == KeyCode.Tab && CurrentAction == "browseReverse" || logical == KeyCode.LeftBracket && CurrentAction == "categoryPrevious" || logical == KeyCode.RightBracket && CurrentAction == "categoryNext" || logical == KeyCode.Semicolon && CurrentAction == "speechPrevious10" || logical == KeyCode.Quote && CurrentAction == "speechNext10") action = CurrentAction;
        return Physical(action);
    }
    /// <summary>
    /// Returns an error message, or null on success or when nothing changes. Null text unbinds the
    /// command.
    /// </summary>
    internal string? Assign(string id, string? text)
    {
        if (!ModCommands.All.Any(c => c.Id == id)) return "未知模组命令。";
        // Help and guide may not both be left unbound, since they are the way back into settings.
        if (text == null && id is "help" or "guide")
        {
            string other = id == "help" ? "guide" : "help"; if (!_keys.ContainsKey(other)) return "至少保留一个帮助入口，才能重新进入设置。";
        }

        if (text != null)
        {
            if (!ModChord.TryParse(text, out ModChord chord)) return "不支持该按键。Esc 用于取消，不可设为快捷键。";
            if (ControlKey(chord.Key) && id != "stop") return "单独的Ctrl键保留给停止朗读，请使用其他键或组合键。";
            // Rebinding to the chord a command already has succeeds without a write.
            if (_keys.TryGetValue(id, out ModChord current) && current == chord) return null;
            if (_keys.Any(p => p.Key != id && p.Value == chord)) return "已被另一个模组功能使用，请换一个组合。";
            if (UiAccess.NativeKeyReserved(chord.Key)) return "这个键已用于游戏操作，请换一个键。";
        }

        // Capture is absent from _keys while debug is off, so the conflict check cannot see it;
        // instead its stored binding is cleared here when it equals the new chord.
        return !_store.Update(v =>
        {
            if (id != "capture" && !ModRuntime.DebugEnabled && ModChord.TryParse(text, out ModChord c) && ModChord.TryParse(v.Bindings.GetValueOrDefault("capture"), out ModChord t) && c == t) v.Bindings["capture"] = null;
            v.Bindings[id] = text;
        }) ? "保存失败，原设置已保留。" : null;
    }
    internal string? RestoreOne(string id)
    {
        var command = ModCommands.All.First(a => a.Id == id);
        ModChord.TryParse(command.Default, out ModChord chord);
        // Refuses rather than create a duplicate when another command already holds the default
        // chord.
        if (_keys.Any(pair => pair.Key != id && pair.Value == chord)) return "默认键已被另一个模组命令使用；可恢复全部默认或先修改该命令。";
        return !_store.Update(v => v.Bindings[id] = command.Default) ? "保存失败，原设置保留。" : null;
    }
    internal bool RestoreDefaults() => _store.Update(v => v.Bindings = ModCommands.All.ToDictionary(c => c.Id, c => c.Default));
    /// <summary>
    /// Rewrites help text that names original keys so that it names the current bindings instead.
    /// </summary>
    internal string Rewrite(string line)
    {
        // A line already in the exact label-colon-command form is left as it is.
        if (ModCommands.All.Any(c => line == Label(c.Id) + "：" + c.Label)) return line;
        var map = new Dictionary<string, string> { ["Shift 加 Tab"] = "browseReverse", ["左右方括号"] = "targetPrevious", ["方括号"] = "targetPrevious", ["Shift 加 F1"] = "guide", ["Ctrl 加方括号"] = "categoryPrevious", ["Ctrl 加分号"] = "speechPrevious10", ["Ctrl 加单引号"] = "speechNext10", ["F1"] = "help", ["F2"] = "automatic", ["F8"] = "voiced", ["F9"] = "capture", ["F4"] = "action", ["F6"] = "overview", ["F7"] = "stop", ["R"] = "repeat", ["G"] = "dialogue", ["H"] = "health", ["V"] = "coordinates", ["J"] = "historyPrevious", ["K"] = "historyNext", ["Tab"] = "browse", ["左方括号"] = "targetPrevious", ["右方括号"] = "targetNext", ["反斜杠"] = "targetRepeat", ["分号"] = "speechPrevious", ["单引号"] = "speechNext" };
        // Longer keys are tried first, so "Shift 加 Tab" matches before "Tab". Bracket-pair phrases
        // expand to both bound labels; any other match becomes that command's Label, or the
        // unbound text.
        return Regex.Replace(line, string.Join("|", map.Keys.OrderByDescending(x => x.Length).Select(Regex.Escape)), m => m.Value is "方括号" or "左右方括号" ? Label("targetPrevious") + "、" + Label("targetNext") : m.Value == "Ctrl 加方括号" ? Label("categoryPrevious") + "、" + Label("categoryNext") : Label(map[m.Value]));
    }
}
