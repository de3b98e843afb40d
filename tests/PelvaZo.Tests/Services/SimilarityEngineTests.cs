/*
 * Checks how SeedProfileBuilder merges track and artist seeds into averages and tag weights. It
 * also checks how SimilarityCalculator scores a near and a far track against a one-track profile.
 */
using PelvaZo.Domain.Models;
using PelvaZo.Services.SimilarityEngine;

namespace PelvaZo.Tests.Services;

public class SimilarityEngineTests
{
    [Fact]
    public async Task The_seed_profile_averages_the_explicit_and_artist_seed_tracks()
    {
        await using var host = await ServicesHost.CreateAsync();
        var seed = await host.AddTrackAsync("Grit Ridge", "One", 1990, ["Rock:80"], ["Dark:60"], bpm: 100);
        await host.AddTrackAsync("grit ridge", "Two", 2000, ["Rock:60", "Metal:40"], bpm: 120);
        await host.AddTrackAsync("Other", "Three", 1970, ["Jazz"], bpm: 60);
        var config = new DynamicPlaylistConfig
        {
            Seeds = [new() { SeedType = "track", SeedTrackId = seed.Id }, new() { SeedType = "artist", SeedValue = "Grit Ridge" }],
        };

        // The artist seed matches tracks One and Two despite their different case, and One, also
        // the explicit seed, is counted once. Year is (1990 + 2000) / 2 = 1995, BPM is (100 + 120)
        // / 2 = 110 and Rock is (80 + 60) / 2 = 70. Metal 40 and Dark 60 are halved because the
        // other seed track lacks them.
        var profile = await host.Get<SeedProfileBuilder>().BuildAsync(config);

        Assert.Equal(2, profile.SeedTrackIds.Count);
        Assert.Equal(new[] { seed.Id }, profile.ExplicitSeedTrackIds);
        Assert.Equal(1995.0, profile.AvgYear);
        Assert.Equal(110.0, profile.AvgBpm);
        // The stored genre is "Rock", so finding it under "rock" shows that the weight keys ignore
        // case.
        Assert.Equal(70, profile.GenreWeights["rock"]);
        Assert.Equal(20, profile.GenreWeights["Metal"]);
        Assert.Equal(30, profile.MoodWeights["Dark"]);
        Assert.Equal(new[] { "grit ridge" }, profile.ArtistProfiles.Keys);
        Assert.Equal("grit ridge", SeedProfileBuilder.NormalizeArtistName("  Grit   Ridge feat. Ana "));
    }

    [Fact]
    public async Task Close_tracks_score_high_and_dimensions_without_data_are_left_out()
    {
        await using var host = await ServicesHost.CreateAsync();
        var seed = await host.AddTrackAsync("A", "Seed", 1990, ["Rock:80"], bpm: 100);
        var close = await host.AddTrackAsync("B", "Close", 1990, ["Rock:80"], bpm: 100);
        var far = await host.AddTrackAsync("C", "Far", 1960, ["Jazz:80"], bpm: 60);
        // With every weight at 1, the overall score is a plain mean of the dimensions that have a
        // score.
        var config = new DynamicPlaylistConfig { WeightGenre = 1, WeightEra = 1, WeightTempo = 1, WeightMood = 1 };
        var profile = await host.Get<SeedProfileBuilder>().BuildAsync(new() { Seeds = [new() { SeedType = "track", SeedTrackId = seed.Id }] });
        var calculator = host.Get<SimilarityCalculator>();

        var closeResult = calculator.Compute(profile, close, config);
        var farResult = calculator.Compute(profile, far, config);

        // Genre: (80 x 0.8 + 15 primary bonus) / 80 = 99; era and tempo match exactly; no moods.
        Assert.Equal(new int?[] { 99, 100, 100, null }, new[] { closeResult.Genre, closeResult.Era, closeResult.Tempo, closeResult.Mood });
        // (99 + 100 + 100) / 3, with the null mood left out of the divisor.
        Assert.Equal(299 / 3.0, closeResult.OverallScore, 3);
        // Genre 0, era 20 x 0.7 = 14, tempo: half of 120 is 20 BPM off, 100 - 17 x 2 = 66.
        Assert.Equal(new int?[] { 0, 14, 66 }, new[] { farResult.Genre, farResult.Era, farResult.Tempo });
        Assert.Equal(80 / 3.0, farResult.OverallScore, 3);
    }
}
