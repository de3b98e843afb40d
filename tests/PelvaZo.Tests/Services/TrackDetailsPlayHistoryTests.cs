/*
 * Seeds twelve plays of one track and a later play of another track. It then checks that the
 * loaded details carry only the ten latest plays of the requested track.
 */
using PelvaZo.Domain.Models;
using PelvaZo.Services.LibraryBrowsing;

namespace PelvaZo.Tests.Services;

/// <summary>Track Details' Recent Plays come from the track that GetTrackWithFullDetailsAsync loads.</summary>
public class TrackDetailsPlayHistoryTests
{
    [Fact]
    public async Task Full_details_carry_the_tracks_ten_latest_plays()
    {
        await using var host = await ServicesHost.CreateAsync();
        var track = await host.AddTrackAsync("Basalt", "Granite");
        var other = await host.AddTrackAsync("Basalt", "Magma Flow");
        var start = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            for (var i = 0; i < 12; i++)
                db.PlayHistories.Add(new PlayHistory { TrackId = track.Id, PlayedAt = start.AddDays(i), PlayDurationMs = 1000 + i, WasCompleted = i % 2 == 0 });
            // This play is the latest of all, so it would lead the list if plays were not limited
            // to the requested track.
            db.PlayHistories.Add(new PlayHistory { TrackId = other.Id, PlayedAt = start.AddDays(30), PlayDurationMs = 5 });
            await db.SaveChangesAsync();
        }
        var browse = new LibraryBrowseService(host.Db, new SemanticTrackSearchService(host.Db));

        var details = await browse.GetTrackWithFullDetailsAsync(track.Id);

        var plays = details!.PlayHistories.OrderByDescending(p => p.PlayedAt).ToList();
        // The ten latest are days 11 down to 2, with durations 1011 down to 1002; days 0 and 1
        // fall off.
        Assert.Equal(Enumerable.Range(2, 10).Reverse().Select(i => (start.AddDays(i), (int?)(1000 + i))),
            plays.Select(p => (p.PlayedAt, p.PlayDurationMs)));
        // Day 11 is odd and so not completed, while day 10 is even and completed.
        Assert.Equal(new[] { false, true }, plays.Take(2).Select(p => p.WasCompleted));
    }
}
