/*
 * Builds canonical display forms for free-text tag values of the types listed in
 * SupportedTagTypes. Clean folds a raw string to a comparison key, and ToDisplayCase title-cases a
 * cleaned key, with exact-token overrides for acronyms. CreateSeed runs both to produce the
 * built-in SeedMappings. Each seed pairs a raw spelling with its canonical value and stores the
 * cleaned key of each.
 */
namespace PelvaZo.Domain.Models;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

public static class TagNormalizationDefaults
{
    public const string BuiltInProvenance = "built-in";

    private static readonly Regex WhitespaceRegex =
        new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Keys are matched against whole space-separated tokens before any hyphen splitting. Without
    /// the "r&amp;b" entry, that token would render as "R&amp;b".
    /// </summary>
    private static readonly Dictionary<string, string> TokenOverrides =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["r&b"] = "R&B",
            ["edm"] = "EDM",
            ["idm"] = "IDM",
            ["uk"] = "UK",
            ["usa"] = "USA",
            ["lo-fi"] = "Lo-Fi",
        };

    public static IReadOnlyList<string> SupportedTagTypes { get; } =
    [
        "genre",
        "subgenre",
        "mood"
    ];

    /// <summary>
    /// Static initializers run in textual order, so this list must stay below WhitespaceRegex and
    /// TokenOverrides, which CreateSeed uses. Raw spellings such as "synth-pop" repeat under both
    /// genre and subgenre, so a raw value is only distinct within its tag type.
    /// </summary>
    public static IReadOnlyList<TagNormalizationMapping> SeedMappings { get; } =
    [
        CreateSeed(1, "genre", "hip-hop", "Hip Hop"),
        CreateSeed(2, "genre", "hiphop", "Hip Hop"),
        CreateSeed(3, "genre", "hip hop", "Hip Hop"),
        CreateSeed(4, "genre", "rnb", "R&B"),
        CreateSeed(5, "genre", "rhythm and blues", "R&B"),
        CreateSeed(6, "genre", "rhythm & blues", "R&B"),
        CreateSeed(7, "genre", "lofi", "Lo-Fi"),
        CreateSeed(8, "genre", "lo fi", "Lo-Fi"),
        CreateSeed(9, "genre", "lo-fi", "Lo-Fi"),
        CreateSeed(10, "genre", "synth-pop", "Synthpop"),
        CreateSeed(11, "genre", "synth pop", "Synthpop"),
        CreateSeed(12, "genre", "trip-hop", "Trip Hop"),
        CreateSeed(13, "genre", "trip hop", "Trip Hop"),
        CreateSeed(14, "genre", "dream-pop", "Dream Pop"),
        CreateSeed(15, "genre", "dream pop", "Dream Pop"),
        CreateSeed(16, "subgenre", "drum and bass", "Drum & Bass"),
        CreateSeed(17, "subgenre", "drum n bass", "Drum & Bass"),
        CreateSeed(18, "subgenre", "drum & bass", "Drum & Bass"),
        CreateSeed(19, "subgenre", "dnb", "Drum & Bass"),
        CreateSeed(20, "subgenre", "synth-pop", "Synthpop"),
        CreateSeed(21, "subgenre", "synth pop", "Synthpop"),
        CreateSeed(22, "subgenre", "trip-hop", "Trip Hop"),
        CreateSeed(23, "subgenre", "trip hop", "Trip Hop"),
        CreateSeed(24, "subgenre", "dream-pop", "Dream Pop"),
        CreateSeed(25, "subgenre", "dream pop", "Dream Pop"),
        CreateSeed(26, "mood", "laid back", "Laid-Back"),
        CreateSeed(27, "mood", "laid-back", "Laid-Back"),
        CreateSeed(28, "mood", "feel good", "Feel-Good"),
        CreateSeed(29, "mood", "feel-good", "Feel-Good"),
        CreateSeed(30, "mood", "up tempo", "Up-Tempo"),
        CreateSeed(31, "mood", "up-tempo", "Up-Tempo"),
        CreateSeed(32, "mood", "uptempo", "Up-Tempo"),
    ];

    /// <summary>
    /// The canonical value is cleaned before display-casing, so its casing in the seed call has no
    /// effect. For example, "Drum &amp; Bass" cleans to "drum &amp; bass", the tokens "drum",
    /// "&amp;" and "bass" are cased, and the result is "Drum &amp; Bass" again, with normalized
    /// form "drum &amp; bass".
    /// </summary>
    private static TagNormalizationMapping CreateSeed(int id, string tagType, string rawValue, string canonicalValue)
    {
        var display = ToDisplayCase(Clean(canonicalValue));

        return new TagNormalizationMapping
        {
            Id = id,
            TagType = tagType,
            RawValue = rawValue,
            RawValueNormalized = Clean(rawValue),
            CanonicalValue = display,
            CanonicalValueNormalized = Clean(display),
            Provenance = BuiltInProvenance,
        };
    }

    /// <summary>
    /// A null value throws on Trim. For example, "  Hip_Hop’s " becomes "hip hop’s", then "hip
    /// hop's", then "hip hops".
    /// </summary>
    public static string Clean(string value)
    {
        // Trim and lowercase → underscore/dash/apostrophe folding → whitespace collapse.
        var cleaned = value.Trim().ToLowerInvariant();

        // Fold all apostrophe variants (Unicode → ASCII, then remove ASCII apostrophe)
        cleaned = cleaned.Replace('_', ' ').Replace('–', '-').Replace('—', '-').Replace("’", "'").Replace("'", string.Empty);

        // Collapse multiple whitespace to single space
        cleaned = WhitespaceRegex.Replace(cleaned, " ");

        return cleaned;
    }

    /// <summary>
    /// Applies lightweight display-case transformation: simple title-case with acronym overrides.
    /// Keeps it deterministic and avoids ICU dependency complexity.
    /// </summary>
    public static string ToDisplayCase(string cleaned)
    {
        if (string.IsNullOrWhiteSpace(cleaned))
            return string.Empty;

        // This splits only on a single space, so the input should already have passed through
        // Clean, which turns every whitespace run into one space.
        var parts = cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var result = new StringBuilder();
        for (var i = 0; i < parts.Length; i++)
        {
            if (i > 0)
                result.Append(' ');

            var token = parts[i];

            // The lookup is case-insensitive, but Clean has already lowercased the token anyway.
            if (TokenOverrides.TryGetValue(token, out var overrideValue))
            {
                result.Append(overrideValue);
                continue;
            }

            // Hyphenated or multi-piece token → title-case each piece
            var pieces = token.Split('-', StringSplitOptions.RemoveEmptyEntries);
            for (var j = 0; j < pieces.Length; j++)
            {
                if (j > 0)
                    result.Append('-');
                var piece = pieces[j];
                // Only the first character is uppercased and the rest is kept. A lowercase cleaned
                // input such as "synthpop" therefore gives "Synthpop", and "&" passes through
                // unchanged.
                result.Append(
                    piece.Length == 0
                        ? piece
                        : char.ToUpper(piece[0], CultureInfo.InvariantCulture) + piece[1..]);
            }
        }

        return result.ToString();
    }
}
