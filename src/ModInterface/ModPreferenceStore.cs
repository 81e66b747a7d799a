using System.Text.Encodings.Web;
using System.Text.Json;

namespace BelbeMex.ModInterface;

/// <summary>
/// Keeps ModPreferences in a JSON file. A missing file is created from the defaults, with the legacy
/// automatic-hints value and the voiced-subtitle mode imported once; an unreadable file leaves
/// those values in effect and is only replaced by the next successful save.
/// </summary>
internal sealed class ModPreferenceStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    private readonly string _path;
    private readonly Action<string> _log;
    internal ModPreferences Value { get; private set; }
    internal event Action? Changed;

    internal ModPreferenceStore(string path, bool legacyAutomaticHints, int voicedSubtitles, Action<string> log)
    {
        _path = path;
        _log = log;
        var imported = new ModPreferences { VoicedSubtitles = Math.Clamp(voicedSubtitles, 0, 2) };
        if (!legacyAutomaticHints) imported.SetHintMode(2);
        Value = imported;
        if (!File.Exists(path))
        {
            if (Save(imported)) _log($"MOD_PREFERENCES_CREATED path={path}");
            return;
        }
        try
        {
            Value = JsonSerializer.Deserialize<ModPreferences>(File.ReadAllText(path), Options)
                ?? throw new JsonException("Preferences file is empty");
            _log($"MOD_PREFERENCES_LOADED path={path}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            _log($"MOD_PREFERENCES_READ_FAILED defaults_in_effect path={path} error={e.Message}");
        }
    }

    /// <summary>
    /// Applies the change to a copy and saves it; only a saved copy becomes the current value and
    /// raises Changed. Returns false and keeps the old value when saving fails.
    /// </summary>
    internal bool Update(Action<ModPreferences> change)
    {
        var copy = JsonSerializer.Deserialize<ModPreferences>(JsonSerializer.Serialize(Value, Options), Options)!;
        change(copy);
        if (!Save(copy)) return false;
        Value = copy;
        Changed?.Invoke();
        return true;
    }

    private bool Save(ModPreferences value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(value, Options));
            File.Move(temporary, _path, true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log($"MOD_PREFERENCES_SAVE_FAILED path={_path} error={e.Message}");
            return false;
        }
    }
}
