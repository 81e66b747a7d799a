/*
 * Checks that ModPreferenceStore reads and writes one JSON file, takes the legacy constructor
 * values only when that file does not exist yet, and leaves the current values and the file alone
 * when a read or a save fails.
 */
using BelbeMex.ModInterface;

namespace BelbeMex.Tests;

public class PreferenceStoreTests
{
    [Fact]
    public void SavedChangesAreReadBackAndTheLegacyValueIsImportedOnlyOnce()
    {
        var path = Path.Combine(Support.TempDir(), "prefs.json");
        var log = new List<string>();
        // No file exists yet, so the legacy arguments seed the values: automatic hints off comes
        // out as HintMode 2, and voicedSubtitles 2 is kept.
        var first = new ModPreferenceStore(path, legacyAutomaticHints: false, voicedSubtitles: 2, log.Add);
        Assert.Equal(2, first.Value.HintMode);
        Assert.False(first.Value.AutomaticHints);
        Assert.Equal(2, first.Value.VoicedSubtitles);
        var changed = 0;
        first.Changed += () => changed++;
        // A successful Update saves, returns true and raises Changed exactly once.
        Assert.True(first.Update(v => { v.SoundVolume = 35; v.Bindings["repeat"] = "T"; }));
        Assert.Equal(1, changed);

        // An existing file wins over the legacy values passed on the next start.
        var second = new ModPreferenceStore(path, legacyAutomaticHints: true, voicedSubtitles: 0, log.Add);
        // The file written by the first store is read, so the legacy true and 0 given here are
        // ignored.
        Assert.Equal(35, second.Value.SoundVolume);
        Assert.Equal("T", second.Value.Bindings["repeat"]);
        Assert.Equal(2, second.Value.HintMode);
        Assert.Equal(2, second.Value.VoicedSubtitles);
    }

    [Fact]
    public void AnUnreadableFileLeavesDefaultsInEffectAndAFailedSaveKeepsTheOldValue()
    {
        var dir = Support.TempDir();
        var path = Path.Combine(dir, "prefs.json");
        File.WriteAllText(path, "{ not json");
        var log = new List<string>();
        // Malformed JSON is logged, defaults such as SoundVolume 100 stay in effect, and the file
        // is not rewritten.
        var store = new ModPreferenceStore(path, true, 0, log.Add);
        Assert.Contains(log, line => line.StartsWith("MOD_PREFERENCES_READ_FAILED"));
        Assert.Equal(100, store.Value.SoundVolume);
        Assert.Equal("{ not json", File.ReadAllText(path));

        // A folder where the file should go makes the save fail: the value stays as it was.
        var blocked = new ModPreferenceStore(Path.Combine(dir, "sub", "prefs.json"), true, 0, log.Add);
        // The sub folder is swapped for a plain file of the same name, so the later save cannot
        // create prefs.json.
        Directory.Delete(Path.Combine(dir, "sub"), true);
        File.WriteAllText(Path.Combine(dir, "sub"), "a file, not a folder");
        var changed = false;
        blocked.Changed += () => changed = true;
        // Update returns false, the value keeps 100 and Changed never fires.
        Assert.False(blocked.Update(v => v.SoundVolume = 5));
        Assert.Equal(100, blocked.Value.SoundVolume);
        Assert.False(changed);
    }
}
