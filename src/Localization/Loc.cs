/*
 * Resolves user-facing text from embedded resources, with JSON files that can override instruction
 * and description strings. Each Initialize method first clears its overrides and collects the
 * matching invariant-culture resources as defaults. It then lets DescriptionCatalog create the
 * file from those defaults or read the edited copy. Instructions must also pass
 * InstructionCatalog.Validate so that their placeholders survive editing. Get consults the
 * overrides only while Culture is Chinese, then falls back to the resource lookup for the current
 * Culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelbeMex.Localization;

internal static class Loc
{
    /// <summary>
    /// Reads this assembly's embedded ModText resources. GetString walks the culture fallback chain
    /// down to the neutral resources.
    /// </summary>
    private static readonly ResourceManager Resources = new(
        "BelbeMex.Localization.ModText", typeof(Loc).Assembly);
    private static Dictionary<string, string> _descriptions = new(StringComparer.Ordinal);
    private static Dictionary<string, string> _instructions = new(StringComparer.Ordinal);
    /// <summary>
    /// Defaults to simplified Chinese until something assigns another culture.
    /// </summary>
    internal static CultureInfo Culture { get; set; } = CultureInfo.GetCultureInfo("zh-CN");

    internal static string Get(string key)
    {
        // Legacy guidance keys always resolve to an empty string, so callers must tolerate empty
        // prompts.
        if (LegacyPageGuidance.Contains(key)) return string.Empty;
        // Both zh-CN and zh-TW have the two-letter name zh, so either one uses the overrides.
        // Descriptions win when a key exists in both maps.
        if (Culture.TwoLetterISOLanguageName == "zh" &&
            (_descriptions.TryGetValue(key, out string val))) return val;
        if (Culture.TwoLetterISOLanguageName == "zh" && _instructions.TryGetValue(key, out val))
            return val;
        // A key absent from every resource culture throws rather than returning null.
        return Resources.GetString(key, Culture)
            ?? throw new InvalidOperationException("Missing localization key: " + key);
    }

    internal static class LegacyPageGuidance
    {
        internal static bool Contains(string key) =>
            key == "ItemCanGoBack" || key == "ItemCanClose" || key == "DeductiveCanClose" ||
            key == "TelegraphIntroduction";
    }

    internal static bool InitializeInstructions(string path, Action<string> log)
    {
        // Clearing before the try means a failed load leaves no overrides, so Get falls back to
        // the built-in text.
        _instructions = new(StringComparer.Ordinal);
        try
        {
            SortedDictionary<string, string> defaults = new(StringComparer.Ordinal);
            // The invariant set is the neutral resource table. It supplies the default text that
            // the file is created from and checked against.
            ResourceSet set = Resources.GetResourceSet(CultureInfo.InvariantCulture, true, true)
                ?? throw new InvalidOperationException("Missing built-in instruction resources");
            foreach (System.Collections.DictionaryEntry entry in set)
                if (entry.Key is string key && InstructionCatalog.IsInstructionKey(key) &&
                    entry.Value is string text) defaults.Add(key, text);
            Dictionary<string, string> loaded = DescriptionCatalog.LoadOrCreate(path, defaults);
            // LoadOrCreate keeps only keys present in defaults, so this indexer always finds the
            // original.
            foreach (KeyValuePair<string, string> item in loaded)
                InstructionCatalog.Validate(defaults[item.Key], item.Value);
            // The map is assigned only after every entry validates, so one bad placeholder rejects
            // the whole file.
            _instructions = loaded;
            log($"INSTRUCTION_TEXT_LOADED entries={loaded.Count} path={path}");
            return true;
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or JsonException or FormatException)
        {
            log($"INSTRUCTION_TEXT_FAILED path={path} error={exception}");
            return false;
        }
    }

    internal static bool InitializeDescriptions(string path, Action<string> log)
    {
        _descriptions = new(StringComparer.Ordinal);
        try
        {
            SortedDictionary<string, string> defaults = new(StringComparer.Ordinal);
            ResourceSet set = Resources.GetResourceSet(CultureInfo.InvariantCulture, true, true)
                ?? throw new InvalidOperationException("Missing built-in description resources");
            foreach (System.Collections.DictionaryEntry entry in set)
                if (entry.Key is string key && DescriptionCatalog.IsDescriptionKey(key) &&
                    entry.Value is string text) defaults.Add(key, text);
            // Descriptions are not checked for placeholders, so FormatException is not among the
            // handled exceptions below.
            _descriptions = DescriptionCatalog.LoadOrCreate(path, defaults);
            log($"DESCRIPTION_TEXT_LOADED entries={_descriptions.Count} path={path}");
            return true;
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or JsonException)
        {
            log($"DESCRIPTION_TEXT_FAILED path={path} error={exception}");
            return false;
        }
    }
}

internal static class InstructionCatalog
{
    /// <summary>
    /// Ordinal suffix test on Help, Instructions or Rule.
    /// </summary>
    internal static bool IsInstructionKey(string key) => key.EndsWith("Help",
        StringComparison.Ordinal) || key.EndsWith("Instructions", StringComparison.Ordinal) ||
        key.EndsWith("Rule", StringComparison.Ordinal);

    private static HashSet<int> Arguments(string text)
    {
        // Captures the index of each composite-format item such as {0}, {1,5} or {2:D2}, ignoring
        // escaped braces like {{0}}. The text "Use {0} or {1:D2} then {0}" yields the set {0, 1}.
        return Regex.Matches(text, @"(?<!\{)\{(\d+)(?:[,:][^{}]*)?\}(?!\})")
            .Select(match => int.Parse(match.Groups[1].Value,
                CultureInfo.InvariantCulture)).ToHashSet();
    }

    internal static void Validate(string original, string edited)
    {
        HashSet<int> expected = Arguments(original);
        // The sets must match exactly, so dropping or adding an index fails, while reordering or
        // repeating an index is allowed.
        if (!expected.SetEquals(Arguments(edited)))
            throw new FormatException("Instruction format arguments must be preserved.");
        // Formatting with max + 1 null arguments throws FormatException for malformed braces. For
        // indexes {0, 2} the array has three slots; with no indexes it is empty.
        string.Format(CultureInfo.InvariantCulture, edited,
            new object[expected.Count == 0 ? 0 : expected.Max() + 1]);
    }
}

internal static class DescriptionCatalog
{
    /// <summary>
    /// Anchored, culture-invariant allowlist: a key is a description only if the whole key matches
    /// one of these patterns.
    /// </summary>
    private static readonly Regex Keys = new(
        @"^(?:MediaDescription[AV]\d+_\d+|InvestigationVisual\w+|PointImage\d+_\d+|" +
        @"BubbleArtwork\d+|ArtworkChapter\w+|OpeningHeadphones\w+|BookCover|Book\w+(?:Left|Right)|" +
        @"BookSortingArt\d+(?:Name|Clue)|WeaponComparisonWound|ReagentRecipeText|" +
        @"ItemKnobMethod|RedBookPicture|RunningPicture|RunningArt\w+|TrickScenePicture|" +
        @"TrickDiagram[123]Picture|LockPickingPicture|StealthFailurePicture|" +
        @"MainMenuArtworkDescription|DeveloperMessagePicture)$",
        RegexOptions.CultureInvariant);

    internal static bool IsDescriptionKey(string key) => Keys.IsMatch(key);

    internal static Dictionary<string, string> LoadOrCreate(
        string path, SortedDictionary<string, string> defaults)
    {
        // The using declaration closes the new file at the end of this block, before the file is
        // reopened for reading. CreateNew throws IOException if the file already exists by then,
        // and the callers log that as a failure.
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            using FileStream created = new(path, FileMode.CreateNew, FileAccess.Write);
            JsonSerializer.Serialize(created, defaults, new JsonSerializerOptions
            {
                WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
        }
        using FileStream stream = File.OpenRead(path);
        using StreamReader reader = new(stream);
        using JsonDocument document = JsonDocument.Parse(reader.ReadToEnd(), new JsonDocumentOptions
        {
            AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip
        });
        // Comments and trailing commas are tolerated by the parse above, but the root must be an
        // object.
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new JsonException("Description file must be an object of resource keys and text.");
        HashSet<string> names = new(StringComparer.Ordinal);
        Dictionary<string, string> loaded = new(StringComparer.Ordinal);
        foreach (JsonProperty item in document.RootElement.EnumerateObject())
        {
            // Duplicates are rejected even for keys that would otherwise be ignored.
            if (!names.Add(item.Name))
                throw new JsonException("Duplicate description key: " + item.Name);
            // Unknown keys are skipped silently. Keys left out of the file are absent from the
            // result, so Get uses the resource text for them.
            if (!defaults.ContainsKey(item.Name)) continue;
            // A non-string value, or text that is empty or whitespace-only, rejects the whole
            // file.
            if (item.Value.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(item.Value.GetString()))
                throw new JsonException("Description must be nonempty text: " + item.Name);
            loaded.Add(item.Name, item.Value.GetString()!);
        }
        return loaded;
    }
}
