/*
 * Checks the add-on's text tables. Each of the two user-editable JSON files, picture descriptions
 * and spoken instructions, is written with its defaults on first use, and its edits then replace
 * those defaults. A file that fails its checks makes initialization return false and log a failure
 * line, and the earlier texts stay in use. The last test compares every translated resource set
 * with the neutral one, key by key.
 */
using System.Collections;
using System.Globalization;
using System.Resources;
using System.Text.Json;
using System.Text.RegularExpressions;
using BelbeMex.Localization;

namespace BelbeMex.Tests;

public class LocalizationTests
{
    [Fact]
    public void DescriptionFileIsCreatedOnFirstRunAndItsEditsAreUsed()
    {
        // Each test uses a fresh temporary folder, so the first call finds no file and has to
        // create it.
        var path = Path.Combine(Support.TempDir(), "descriptions.json");
        var log = new List<string>();
        Assert.True(Loc.InitializeDescriptions(path, log.Add));
        var written = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!;
        Assert.Equal(Loc.Get("DeveloperMessagePicture"), written["DeveloperMessagePicture"]);
        // Only description keys are written to the description file; a general text such as
        // SpeechEnabled stays in the resources.
        Assert.DoesNotContain("SpeechEnabled", written.Keys);

        // The second key is unknown to the catalog and has a number as its value, yet the file is
        // still accepted and the edited description is used.
        File.WriteAllText(path, "{ \"DeveloperMessagePicture\": \"改过的描述\", \"Unknown\": 1 }");
        Assert.True(Loc.InitializeDescriptions(path, log.Add));
        Assert.Equal("改过的描述", Loc.Get("DeveloperMessagePicture"));

        // The same key given twice makes the whole file fail, so neither duplicate value is taken
        // and the earlier text stays.
        File.WriteAllText(path, "{ \"DeveloperMessagePicture\": \"一\", \"DeveloperMessagePicture\": \"二\" }");
        Assert.False(Loc.InitializeDescriptions(path, log.Add));
        Assert.Contains(log, line => line.StartsWith("DESCRIPTION_TEXT_FAILED"));
        Assert.NotEqual("一", Loc.Get("DeveloperMessagePicture"));
    }

    [Fact]
    public void InstructionFileEditsAreUsedAndTheFileIsRejectedWhenAPlaceholderChanges()
    {
        var path = Path.Combine(Support.TempDir(), "instructions.json");
        var log = new List<string>();
        Assert.True(Loc.InitializeInstructions(path, log.Add));
        var written = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!;
        Assert.Equal(Loc.Get("UnlockingSkipHelp"), written["UnlockingSkipHelp"]);
        Assert.NotEmpty(written["UnlockingSkipHelp"]);

        File.WriteAllText(path, "{ \"UnlockingSkipHelp\": \"按住 {0} 秒\" }");
        Assert.True(Loc.InitializeInstructions(path, log.Add));
        Assert.Equal("按住 {0} 秒", Loc.Get("UnlockingSkipHelp"));
        // Changing the placeholder from {0} to {1} rejects the file, and the text from the last
        // accepted edit stays.
        File.WriteAllText(path, "{ \"UnlockingSkipHelp\": \"按住 {1} 秒\" }");
        Assert.False(Loc.InitializeInstructions(path, log.Add));
        Assert.Contains(log, line => line.StartsWith("INSTRUCTION_TEXT_FAILED"));
        Assert.NotEqual("按住 {1} 秒", Loc.Get("UnlockingSkipHelp"));
    }

    [Fact]
    public void EachLanguageHoldsNoDescriptionOrGuidanceKeyAndKeepsTheNeutralFilesPlaceholdersAndLineBreaks()
    {
        var resources = new ResourceManager("BelbeMex.Localization.ModText", typeof(Loc).Assembly);
        // With tryParents false, each culture's set holds only the entries that culture itself
        // defines, so the neutral dictionary is the full key list that every translated key must
        // be found in.
        var neutral = resources.GetResourceSet(CultureInfo.InvariantCulture, true, false)!.Cast<DictionaryEntry>()
            .ToDictionary(entry => (string)entry.Key, entry => (string)entry.Value!);
        // Placeholders, with their braces and any format part, and line breaks are compared as a
        // sorted list: a translation may move them but not add, drop or change one. For example,
        // "按住 {0} 秒" gives "{0}".
        static string Marks(string text) => string.Join(" ", Regex.Matches(text, @"\{+\d+[^{}]*\}+|\n").Select(match => match.Value).Order());
        foreach (var culture in new[] { "en", "zh-TW", "ja", "ko" })
        {
            var texts = resources.GetResourceSet(CultureInfo.GetCultureInfo(culture), true, false)!.Cast<DictionaryEntry>().ToList();
            Assert.NotEmpty(texts);
            foreach (var (key, text) in texts.Select(entry => ((string)entry.Key, (string)entry.Value!)))
            {
                // Descriptions and instructions come only from the user files, so no translated
                // set may hold one of their keys.
                Assert.False(DescriptionCatalog.IsDescriptionKey(key) || InstructionCatalog.IsInstructionKey(key), culture + " " + key);
                Assert.Equal(Marks(neutral[key]), Marks(text));
            }
        }
    }
}
