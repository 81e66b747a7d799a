/*
 * Turns TextMeshPro sprite tags and UI sprites in hint text into localized text labels, using a
 * catalog embedded in the assembly. Initialize must run before the other members can fully work:
 * it hashes each listed picture file and the game's resources.assets file against the catalog.
 * Until the hashes match, ExpandDeclared and sourced pictures yield no labels. Text and Keys read
 * laid-out TMP character data and accept a sprite only when its asset, sheet size and character
 * table match the catalog. Labels come from the Zh or En field, chosen by the current culture.
 */
using BasicFunction;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using BelbeMex.Localization;

namespace BelbeMex.NativeHints;

internal static class HintIcons
{
    /// <summary>
    /// Loaded in the static initializer, so a missing or unparsable resource throws on first use of
    /// any member.
    /// </summary>
    private static readonly Catalog Data = Load();
    /// <summary>
    /// Holds the names of pictures whose source file hash matched; VerifyPictures fills it and
    /// Image reads it.
    /// </summary>
    private static readonly HashSet<string> VerifiedPictures = new(StringComparer.Ordinal);
    /// <summary>
    /// Captures a run of digits after "index=", so a negative index cannot match.
    /// </summary>
    private static readonly Regex Index = new(@"\bindex\s*=\s*([0-9]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Stays false until Initialize has matched the resources.assets hash.
    /// </summary>
    private static bool _declaredVerified;

    private static Catalog Load()
    {
        // The resource name must match the embedded file's logical name exactly.
        using var stream = typeof(HintIcons).Assembly.GetManifestResourceStream(
            "BelbeMex.NativeHints.IconAnnotations.json") ??
            throw new InvalidOperationException("Missing reviewed hint icon annotations");
        return JsonSerializer.Deserialize<Catalog>(stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ??
            throw new InvalidOperationException("Invalid hint icon annotations");
    }

    internal static void Initialize(string gameRoot, Action<string> log)
    {
        VerifyPictures(gameRoot, log);
        try
        {
            using var atlas = File.OpenRead(Path.Combine(gameRoot, "shanhelvtan_Data", "resources.assets"));
            // Hex strings from Convert.ToHexString are uppercase, and the comparison is ordinal,
            // so the catalog hash must be stored in uppercase to match.
            _declaredVerified = Convert.ToHexString(SHA256.Create().ComputeHash(atlas)) == Data.Resources_Sha256;
            log($"NATIVE_HINT_ATLAS_FINGERPRINT verified={_declaredVerified}");
        }
        catch (IOException error)
        {
            // Resets the flag so a failed re-initialization cannot keep an earlier verified state.
            _declaredVerified = false;
            log("NATIVE_HINT_ATLAS_UNAVAILABLE " + error.Message);
        }
    }

    private static void VerifyPictures(string gameRoot, Action<string> log)
    {
        // Clearing first lets Initialize run again without keeping stale entries.
        VerifiedPictures.Clear();
        // Pictures without Source need no file check and are never added here.
        foreach (var image in Data.Images.Where(image => image.Source != null))
        {
            try
            {
                using var asset = File.OpenRead(Path.Combine(gameRoot, image.Source!));
                if (Convert.ToHexString(SHA256.Create().ComputeHash(asset)) == image.Sha256)
                    VerifiedPictures.Add(image.Name);
            }
            catch (IOException error)
            {
                log("NATIVE_HINT_IMAGE_UNAVAILABLE " + image.Name + " " + error.Message);
            }
        }
    }

    /// <summary>
    /// Works from the raw tag text rather than laid-out TMP data, so it depends on the atlas hash
    /// instead of on a live sprite asset.
    /// </summary>
    internal static string ExpandDeclared(string raw)
    {
        if (!_declaredVerified)
            return raw;
        return NativeHintText.Expand(raw, offset =>
        {
            var close = raw.IndexOf('>', offset);
            if (close < 0)
                return null;
            // Slices through the closing bracket, so the tag includes both angle brackets.
            var tag = raw[offset..(close + 1)];
            // Both quoted and unquoted asset names are accepted; the unquoted form needs a
            // trailing space before further attributes.
            if (!tag.StartsWith("<sprite=\"alert_icon\"", StringComparison.OrdinalIgnoreCase) &&
                !tag.StartsWith("<sprite=alert_icon ", StringComparison.OrdinalIgnoreCase))
                return null;
            // For example, <sprite="alert_icon" index=3> gives 3, and Characters[3] supplies the
            // label. An index that overflows int fails TryParse and yields null.
            var match = Index.Match(tag);
            if (!match.Success ||
                !int.TryParse(match.Groups[1].Value, out var value) ||
                value < 0 || value >= Data.Characters.Length)
                return null;
            var character = Data.Characters[value];
            return character.Decorative ? string.Empty : (Chinese ? character.Zh : character.En);
        }, out _);
    }

    private static bool Chinese => Loc.Culture.TwoLetterISOLanguageName == "zh";
    /// <summary>
    /// Does not check bounds, so callers must pass an index inside Characters.
    /// </summary>
    internal static string KeyLabel(int index) => Chinese ? Data.Characters[index].Zh : Data.Characters[index].En;
    internal static bool HasSprites(string? raw) => raw?.Contains("<sprite", StringComparison.OrdinalIgnoreCase) == true;

    internal static string Text(TMP_Text text, out bool complete) =>
        NativeHintText.Expand(text.text ?? string.Empty, offset => Sprite(text, offset), out complete);

    internal static string[]? Keys(TMP_Text text)
    {
        var keys = new List<string>();
        NativeHintText.Expand(text.text ?? string.Empty,
            offset =>
            {
                var key = Sprite(text, offset);
                if (!string.IsNullOrEmpty(key))
                    keys.Add(key);
                return key;
            },
            out var complete);
        // A partial list is discarded, so null tells callers the keys could not all be resolved.
        return complete ? keys.ToArray() : null;
    }

    private static string? Sprite(TMP_Text text, int offset)
    {
        var info = text.textInfo;
        if (info?.characterInfo == null)
            return null;
        // Looks for the laid-out element whose source index equals the tag offset.
        for (var position = 0; position < info.characterCount; position++)
        {
            var character = info.characterInfo[position];
            if (character.index != offset || character.elementType != TMP_TextElementType.Sprite)
                continue;
            // A hidden sprite is still recognized, so it yields an empty label rather than null.
            if (!character.isVisible || position >= text.maxVisibleCharacters)
                return string.Empty;
            var sprite = character.spriteAsset;
            var index = character.spriteIndex;
            // Any mismatch with the catalog's asset name, sheet size or table length rejects the
            // sprite.
            if (sprite == null || sprite.name != Data.Asset || sprite.spriteSheet == null ||
                sprite.spriteSheet.width != Data.Sheet_Width ||
                sprite.spriteSheet.height != Data.Sheet_Height ||
                sprite.spriteCharacterTable == null ||
                sprite.spriteCharacterTable.Count != Data.Characters.Length ||
                index < 0 || index >= Data.Characters.Length)
                return null;
            var known = Data.Characters[index];
            var row = sprite.spriteCharacterTable[index];
            // The table row must also carry the expected name and glyph, so a reordered table
            // yields null.
            return row.name != known.Name || row.glyphIndex != known.Glyph_Index
                ? null : known.Decorative ? string.Empty : (Chinese ? known.Zh : known.En);
        }
        return null;
    }

    internal static bool KnownImage(Sprite? sprite) =>
        sprite && Data.Images.Any(item => item.Name == sprite!.name);

    /// <summary>
    /// Sets functional only after all checks pass, so it is false whenever the label is empty.
    /// </summary>
    internal static string Image(Sprite? sprite, out bool functional)
    {
        functional = false;
        if (!sprite)
            return string.Empty;
        var known = Data.Images.FirstOrDefault(item => item.Name == sprite!.name);
        // Pictures without Source are accepted without a hash check.
        if (known == null || (known.Source != null && !VerifiedPictures.Contains(known.Name)))
            return string.Empty;
        var rect = sprite!.rect;
        // The sprite's rect must equal the catalog rect exactly, so the same name cut from another
        // region is rejected.
        if (rect.x != known.Rect.X || rect.y != known.Rect.Y ||
            rect.width != known.Rect.Width || rect.height != known.Rect.Height)
            return string.Empty;
        functional = known.Functional;
        return Chinese ? known.Zh : known.En;
    }

    private sealed record Rect(int X, int Y, int Width, int Height);
    private sealed record Character(int Index, string Name, int Glyph_Index, Rect Rect, string Zh, string En, bool Decorative);
    private sealed record Picture(string Name, Rect Rect, string Zh, string En, bool Functional,
        string? Source = null, string? Sha256 = null);
    /// <summary>
    /// The underscored property names bind case-insensitively to the JSON keys.
    /// </summary>
    private sealed record Catalog(string Asset, int Sheet_Width, int Sheet_Height,
        Character[] Characters, Picture[] Images, string Resources_Sha256);
}
