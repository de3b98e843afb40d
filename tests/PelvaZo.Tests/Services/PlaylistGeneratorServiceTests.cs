/*
 * Tests generation of a dynamic playlist from a seed track. The tracks vary in year, genre, BPM
 * and live flag, and the playlist starts with one generated and one user-added entry and one
 * excluded track. Generating keeps the user entry, drops the earlier generated entry, and adds
 * only tracks that pass the threshold, live filter and exclusion. It also records history and
 * reports progress synchronously. A top-up afterwards adds nothing. A static or unknown playlist
 * id throws.
 */
using Microsoft.EntityFrameworkCore;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Tests.Services;

public class PlaylistGeneratorServiceTests
{
    [Fact]
    public async Task A_refresh_keeps_user_tracks_replaces_generated_ones_and_honours_the_filters()
    {
        await using var host = await ServicesHost.CreateAsync();
        // Near matches the seed exactly. Close is three years and 10 BPM away. Live and Banned
        // match but are filtered out. Jazz and Mine differ in genre, year and BPM.
        var seed = await host.AddTrackAsync("Seed", "Start", 1990, ["Rock"], bpm: 100);
        var near = await host.AddTrackAsync("Near", "One", 1990, ["Rock"], bpm: 100);
        var close = await host.AddTrackAsync("Close", "Two", 1993, ["Rock"], bpm: 110);
        var live = await host.AddTrackAsync("Live", "Three", 1990, ["Rock"], bpm: 100, isLive: true);
        var banned = await host.AddTrackAsync("Banned", "Four", 1990, ["Rock"], bpm: 100);
        var jazz = await host.AddTrackAsync("Jazz", "Five", 1960, ["Jazz"], bpm: 60);
        var mine = await host.AddTrackAsync("Mine", "Six", 1960, ["Jazz"], bpm: 60);
        var playlist = await host.AddDynamicPlaylistAsync("Rock", c =>
        {
            c.MinSimilarityThreshold = 60;
            c.ExcludeLiveTracks = true;
            c.Seeds.Add(new DynamicPlaylistSeed { SeedType = "track", SeedTrackId = seed.Id });
        });
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            // Jazz sits as a generated entry at position 0 and Mine as a user-added entry at
            // position 1, so the refresh has one of each to handle.
            db.PlaylistTracks.AddRange(
                new PlaylistTrack { PlaylistId = playlist.Id, TrackId = jazz.Id, Position = 0 },
                new PlaylistTrack { PlaylistId = playlist.Id, TrackId = mine.Id, Position = 1, UserAdded = true });
            db.DynamicPlaylistExcludedTracks.Add(new DynamicPlaylistExcludedTrack { PlaylistId = playlist.Id, TrackId = banned.Id });
            await db.SaveChangesAsync();
        }
        var generator = host.Get<IPlaylistGeneratorService>();
        var reports = new List<PlaylistGenerationProgress>();

        // SyncProgress runs Report on the calling thread, so every report is in the list when
        // GenerateAsync returns.
        var added = await generator.GenerateAsync(playlist.Id, new SyncProgress(reports.Add));

        Assert.Equal(2, added);
        // Mine keeps first place. The Jazz entry is gone, and Near and Close are the two added.
        // Live is excluded by the flag, Banned by the exclusion list, and the seed itself is not
        // added.
        Assert.Equal(new[] { mine.Id, near.Id, close.Id }, await TrackIdsAsync(host, playlist.Id));
        // Only three tracks qualify, so the last report marks the playlist as underfilled.
        Assert.True(reports[^1].IsUnderfilled);
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            var history = await db.PlaylistGenerationHistories.SingleAsync(h => h.PlaylistId == playlist.Id);
            // The history count includes the user-added track, 1 + 2 = 3. No AI curation ran, so
            // its status stays null.
            Assert.Equal(3, history.TrackCount);
            Assert.Null(history.AiCurationStatus);
        }

        // A top-up finds no further qualifying tracks and leaves the order unchanged.
        Assert.Equal(0, await generator.GenerateAsync(playlist.Id, topUp: true));
        Assert.Equal(new[] { mine.Id, near.Id, close.Id }, await TrackIdsAsync(host, playlist.Id));
    }

    [Fact]
    public async Task Only_an_existing_dynamic_playlist_can_be_generated()
    {
        await using var host = await ServicesHost.CreateAsync();
        var generator = host.Get<IPlaylistGeneratorService>();
        int staticId;
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            var playlist = new Playlist { Name = "Mix", PlaylistType = PlaylistTypes.Static, SortOrder = "manual" };
            db.Playlists.Add(playlist);
            await db.SaveChangesAsync();
            staticId = playlist.Id;
        }

        // A static playlist and an id that does not exist both throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => generator.GenerateAsync(staticId));
        await Assert.ThrowsAsync<InvalidOperationException>(() => generator.GenerateAsync(staticId + 100));
    }

    private static async Task<int[]> TrackIdsAsync(ServicesHost host, int playlistId)
    {
        await using var db = await host.Db.CreateDbContextAsync();
        return await db.PlaylistTracks.Where(pt => pt.PlaylistId == playlistId)
            .OrderBy(pt => pt.Position).Select(pt => pt.TrackId).ToArrayAsync();
    }

    /// <summary>Reports on the calling thread, unlike Progress&lt;T&gt;.</summary>
    private sealed class SyncProgress(Action<PlaylistGenerationProgress> report) : IProgress<PlaylistGenerationProgress>
    {
        /// <summary>
        /// Progress&lt;T&gt; posts reports through the captured SynchronizationContext or the
        /// thread pool, so they could arrive after the assertions. This class calls the action
        /// directly instead.
        /// </summary>
        public void Report(PlaylistGenerationProgress value) => report(value);
    }
}
