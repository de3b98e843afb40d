/*
 * Exercises the tag normalization service: built-in mappings applied to single values, rewrites of
 * library genre and mood rows, and user mappings saved from case-only suggestions. It also checks
 * that built-in deletes and unsupported categories are refused.
 */
using Microsoft.EntityFrameworkCore;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Tests.Services;

public class TagNormalizationServiceTests
{
    [Fact]
    public async Task Applying_the_built_in_mappings_rewrites_variants_and_drops_the_duplicates_they_create()
    {
        await using var host = await ServicesHost.CreateAsync();
        var first = await host.AddTrackAsync("A", "One", genres: ["hip-hop"], moods: ["laid back"]);
        var second = await host.AddTrackAsync("B", "Two", genres: ["Trip Hop", "trip-hop"]);
        var service = host.Get<ITagNormalizationService>();

        Assert.Equal("Lo-Fi", service.Normalize(" lofi ", "genre"));
        Assert.Equal("Post Rock", service.Normalize("post_rock", "genre"));
        Assert.True(service.AreEquivalent("Synth-Pop", "synth pop", "genre"));
        // Whitespace-only input yields null rather than an empty tag.
        Assert.Null(service.Normalize("  ", "genre"));

        // Three rows change: hip-hop and laid back are rewritten, and trip-hop becomes a second
        // Trip Hop on its track and is dropped.
        Assert.Equal(3, await service.ApplyMappingsToLibraryAsync());

        await using var db = await host.Db.CreateDbContextAsync();
        Assert.Equal(new[] { "Hip Hop" }, await db.TrackGenres.Where(g => g.TrackId == first.Id).Select(g => g.Genre).ToListAsync());
        Assert.Equal(new[] { "Trip Hop" }, await db.TrackGenres.Where(g => g.TrackId == second.Id).Select(g => g.Genre).ToListAsync());
        Assert.Equal("Laid-Back", await db.TrackMoods.Where(m => m.TrackId == first.Id).Select(m => m.Mood).SingleAsync());
    }

    [Fact]
    public async Task A_suggested_spelling_can_be_saved_and_applied_and_built_in_mappings_stay()
    {
        await using var host = await ServicesHost.CreateAsync();
        await host.AddTrackAsync("A", "One", genres: ["Shoegaze"]);
        await host.AddTrackAsync("B", "Two", genres: ["Shoegaze"]);
        await host.AddTrackAsync("C", "Three", genres: ["shoegaze"]);
        var service = host.Get<ITagNormalizationService>();

        var suggestion = Assert.Single(await service.GetSuggestedMappingsAsync("genre"));
        // The spelling found on two rows is proposed as canonical for the spelling found on one
        // row.
        Assert.Equal(("shoegaze", "Shoegaze", 1, 2), (suggestion.RawValue, suggestion.CanonicalValue, suggestion.RawValueCount, suggestion.CanonicalValueCount));

        var saved = await service.SaveMappingAsync("genre", suggestion.RawValue, suggestion.CanonicalValue, "semantic-suggested");
        Assert.False(saved.IsBuiltIn);
        // ImpactedRowCount counts the rows still holding the raw value: 1 before applying and 0
        // after.
        Assert.Equal(1, saved.ImpactedRowCount);
        // Once saved, the pair is no longer offered as a suggestion.
        Assert.Empty(await service.GetSuggestedMappingsAsync("genre"));
        Assert.Equal(1, await service.ApplyMappingsToLibraryAsync());
        Assert.Equal(0, (await service.GetMappingsAsync()).Single(m => m.Id == saved.Id).ImpactedRowCount);

        var builtIn = (await service.GetMappingsAsync()).First(m => m.IsBuiltIn);
        // Built-in mappings cannot be deleted, and the attempt throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DeleteMappingAsync(builtIn.Id));
        // Suggestions are rejected with ArgumentException for a category such as artist.
        await Assert.ThrowsAsync<ArgumentException>(() => service.GetSuggestedMappingsAsync("artist"));
    }
}
