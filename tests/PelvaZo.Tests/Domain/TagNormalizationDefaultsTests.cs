/*
 * Checks TagNormalizationDefaults. Clean trims, lowercases, turns underscores into spaces, drops
 * apostrophes and folds a dash into a hyphen. ToDisplayCase capitalises words while keeping R&B
 * upper case. The seed mappings have distinct IDs and keys equal to Clean applied to the raw
 * value.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Tests.Domain;

public class TagNormalizationDefaultsTests
{
    [Fact]
    public void Clean_folds_spelling_and_display_case_keeps_acronyms()
    {
        Assert.Equal("hip hops", TagNormalizationDefaults.Clean("  Hip_Hop’s "));
        Assert.Equal("lo-fi", TagNormalizationDefaults.Clean("Lo–Fi"));
        Assert.Equal("R&B Up-Tempo", TagNormalizationDefaults.ToDisplayCase("r&b up-tempo"));
    }

    [Fact]
    public void Seed_mappings_have_unique_ids_and_clean_keys()
    {
        var seeds = TagNormalizationDefaults.SeedMappings;
        Assert.Equal(seeds.Count, seeds.Select(s => s.Id).Distinct().Count());
        var rnb = seeds.Single(s => s.TagType == "genre" && s.RawValue == "rnb");
        Assert.Equal("R&B", rnb.CanonicalValue);
        // Each stored key must match what Clean produces now, so lookups on cleaned input find the
        // seed.
        Assert.All(seeds, s => Assert.Equal(TagNormalizationDefaults.Clean(s.RawValue), s.RawValueNormalized));
    }
}
