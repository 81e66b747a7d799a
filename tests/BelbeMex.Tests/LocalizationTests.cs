using System.Text.Json;
using BelbeMex.Localization;

namespace BelbeMex.Tests;

public class LocalizationTests
{
    [Fact]
    public void DescriptionFileIsCreatedOnFirstRunAndItsEditsAreUsed()
    {
        var path = Path.Combine(Support.TempDir(), "descriptions.json");
        var log = new List<string>();
        Assert.True(Loc.InitializeDescriptions(path, log.Add));
        var written = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!;
        Assert.Equal(Loc.Get("DeveloperMessagePicture"), written["DeveloperMessagePicture"]);
        Assert.DoesNotContain("SpeechEnabled", written.Keys);

        File.WriteAllText(path, "{ \"DeveloperMessagePicture\": \"改过的描述\", \"Unknown\": 1 }");
        Assert.True(Loc.InitializeDescriptions(path, log.Add));
        Assert.Equal("改过的描述", Loc.Get("DeveloperMessagePicture"));

        File.WriteAllText(path, "{ \"DeveloperMessagePicture\": \"一\", \"DeveloperMessagePicture\": \"二\" }");
        Assert.False(Loc.InitializeDescriptions(path, log.Add));
        Assert.Contains(log, line => line.StartsWith("DESCRIPTION_TEXT_FAILED"));
        Assert.NotEqual("一", Loc.Get("DeveloperMessagePicture"));
    }

    [Fact]
    public void InstructionFileIsRejectedWhenAPlaceholderChanges()
    {
        var path = Path.Combine(Support.TempDir(), "instructions.json");
        var log = new List<string>();
        Assert.True(Loc.InitializeInstructions(path, log.Add));
        Assert.Contains("UnlockingSkipHelp", File.ReadAllText(path));
        // Instruction keys are page guidance, which the code always reads as empty.
        Assert.Equal(string.Empty, Loc.Get("UnlockingSkipHelp"));

        File.WriteAllText(path, "{ \"UnlockingSkipHelp\": \"按住 {0} 秒\" }");
        Assert.True(Loc.InitializeInstructions(path, log.Add));
        File.WriteAllText(path, "{ \"UnlockingSkipHelp\": \"按住 {1} 秒\" }");
        Assert.False(Loc.InitializeInstructions(path, log.Add));
        Assert.Contains(log, line => line.StartsWith("INSTRUCTION_TEXT_FAILED"));
    }
}
