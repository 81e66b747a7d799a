/*
 * Mod settings with a default for each field. Bindings starts from every command's default chord
 * text, and a null value marks an unbound command.
 */
namespace BelbeMex.ModInterface;
internal sealed class ModPreferences
{
    public int Schema { get; set; } = 1;
    public int SoundVolume { get; set; } = 100;
    public bool CursorSound { get; set; } = true;
    public bool ChoiceSound { get; set; } = true;
    public bool MiniGameUiSound { get; set; } = true;
    public bool BookInkSound { get; set; } = true;
    public bool RangeSound { get; set; } = true;
    public bool SpatialSound { get; set; } = true;
    public int HintMode { get; set; } = 0;
    public bool AutomaticHints { get; set; } = true;
    public int VoicedSubtitles { get; set; } = 0;
    public int InterruptMode { get; set; }
    public bool InterruptManual { get; set; } = true;
    public bool FirstRunCompleted { get; set; }
    public bool SpeechEnabled { get; set; } = true;
    public bool AssistanceEnabled { get; set; } = true;
    public Dictionary<string, string?> Bindings { get; set; } = ModCommands.All.ToDictionary(c => c.Id, c => c.Default);
    /// <summary>
    /// Modes clamp to 0..2, and AutomaticHints is false only for mode 2, which is off.
    /// </summary>
    public void SetHintMode(int mode) { HintMode = Math.Clamp(mode, 0, 2); AutomaticHints = HintMode != 2; }
    /// <summary>
    /// Adding 3 keeps a backward step non-negative: mode 0 with direction -1 gives (0 - 1 + 3) % 3
    /// = 2.
    /// </summary>
    public void CycleHints(int direction = 1) => SetHintMode((HintMode + direction + 3) % 3);
    /// <summary>
    /// Any value other than 1 or 2 falls back to the mode 0 label.
    /// </summary>
    internal static string HintModeLabel(int mode) => mode switch { 1 => "每次切换页面", 2 => "关闭", _ => "本次游戏每个页面一次" };
    /// <summary>
    /// Same three-way wrap as CycleHints, but the current value is not clamped first.
    /// </summary>
    public void CycleInterruptMode(int direction = 1) => InterruptMode = (InterruptMode + direction + 3) % 3;
    internal static string InterruptModeLabel(int mode) => mode switch { 1 => "模组打断规则新版", 2 => "不处理，交给读屏后端", _ => "模组打断规则旧版" };
}
