namespace PelvaZo.Services.SimilarityEngine;

/// <summary>
/// Decides whether a candidate's tags share a musical neighborhood with the
/// playlist's seed tags. A single feature score cannot say "characteristic but
/// wrong guitar" or "right texture but wrong genre" on its own; this gate
/// blocks the cross-genre junk.
/// </summary>
public static class StyleEligibility
{
    /// <param name="additionalStyles">Extra style tags that count as the
    /// candidate's own, alongside its genres and subgenres.</param>
    public static bool IsEligible(
        SeedProfile seed,
        PelvaZo.Domain.Models.Track candidate,
        IReadOnlyCollection<string>? additionalStyles = null)
    {
        // Seed tags are normalized to lowercase letters and digits, so "Hair Metal" and
        // "hair-metal" both become "hairmetal"; tags that normalize to nothing are dropped.
        var seedTags = seed.GenreWeights.Keys
            .Concat(seed.SubgenreWeights.Keys)
            .Select(NormalizeStyle)
            .Where(s => s.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A seed with no style tags lets every candidate through, leaving the decision to scoring.
        if (seedTags.Count == 0)
            return true; // nothing captured — fall back to scoring alone

        var candidateTags = candidate.Genres.Select(g => g.Genre)
            .Concat(candidate.Subgenres.Select(s => s.Subgenre))
            .Concat(additionalStyles ?? Array.Empty<string>())
            .Select(NormalizeStyle)
            .Where(s => s.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A candidate with no usable style tags never matches a seed that has some.
        if (candidateTags.Count == 0)
            return false;

        // The seed's own specific tags (hair metal, hard rock, thrash, …) are
        // what actually identify the playlist's era, so if any of THOSE match
        // directly or through a related style, the candidate stays eligible.
        var specificSeedTags = seedTags.Where(s => !BroadTags.Contains(s)).ToList();
        // Any specific seed tag matching a candidate tag, directly or through a shared group,
        // admits the candidate before the artist, mood and instrument checks run.
        if (specificSeedTags.Any(seedTag => candidateTags.Any(candidateTag => Related(seedTag, candidateTag))))
            return true;

        // From here the only possible match is on a broad tag such as "rock".
        if (!seedTags.Overlaps(candidateTags))
            return false;

        // The same artist normalization as the seed builder is used so the keys compare equal.
        var artist = SeedProfileBuilder.NormalizeArtistName(candidate.Artist);
        var exactArtist = seed.ArtistProfiles.ContainsKey(artist);
        var mood = candidate.Moods.Any(m => seed.MoodWeights.ContainsKey(m.Mood));
        var instrument = candidate.Instruments.Any(i => seed.InstrumentWeights.ContainsKey(i.Instrument));

        // A seed with specific tags that only overlapped on a broad tag needs the
        // exact artist plus a mood or instrument match. A purely broad seed only
        // applies these modifiers when it has mood/instrument signal: then a
        // candidate passes with the exact artist plus a mood or instrument match,
        // or with both a mood and an instrument match.
        if (specificSeedTags.Count != 0)
        {
            return exactArtist && (mood || instrument);
        }
        else if (seed.MoodWeights.Count != 0 || seed.InstrumentWeights.Count != 0)
        {
            // For a purely broad seed: the exact artist with a mood or instrument match passes;
            // otherwise only a candidate matching both a mood and an instrument passes.
            if (!exactArtist || (!mood && !instrument))
                return mood && instrument;
        }

        // A purely broad seed with no mood or instrument weights passes on the broad overlap
        // alone.
        return true;
    }

    private static string NormalizeStyle(string value)
        => new(value.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private static readonly HashSet<string> BroadTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "rock", "metal", "pop", "country", "classical", "electronic", "dance",
        "soundtrack", "alternative", "indie", "folk", "jazz", "blues", "rap", "hiphop"
    };

    /// <summary>
    /// Two styles are related only when they share a group; "heavymetal" sits in two groups, so it
    /// relates to both "hardrock" and "thrashmetal", but those two are not related to each other.
    /// </summary>
    private static readonly string[][] RelatedStyles =
    [
        ["hairmetal", "glammetal", "glamrock"],
        ["hardrock", "heavymetal", "classicrock"],
        ["thrashmetal", "speedmetal", "heavymetal"],
        ["alternativerock", "grunge"],
        ["punkrock", "poppunk"],
        ["synthpop", "newwave"]
    ];

    /// <summary>
    /// Both arguments must already be normalized, because group lookups are exact and
    /// case-sensitive.
    /// </summary>
    private static bool Related(string seed, string candidate)
        => seed == candidate
           || RelatedStyles.Any(group => group.Contains(seed) && group.Contains(candidate));
}
