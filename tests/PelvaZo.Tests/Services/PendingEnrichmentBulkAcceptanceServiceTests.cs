/*
 * Tests bulk acceptance of pending enrichments running in the background. Two pending proposals
 * are written straight to the database. Starting the run returns at once with the item count, then
 * progress and completion events follow. The applied genres and an empty queue confirm the
 * outcome, and a second start reports that nothing is pending.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.MetadataEnrichment;

namespace PelvaZo.Tests.Services;

public sealed class PendingEnrichmentBulkAcceptanceServiceTests
{
    [Fact]
    public async Task Every_pending_enrichment_is_accepted_in_the_background()
    {
        await using var host = await ServicesHost.CreateAsync(s => s
            .AddSingleton<IMetadataEnrichmentService, MetadataEnrichmentService>()
            .AddSingleton<IPendingEnrichmentBulkAcceptanceService, PendingEnrichmentBulkAcceptanceService>());
        var first = await host.AddTrackAsync("Artist A", "Song A");
        var second = await host.AddTrackAsync("Artist B", "Song B");
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            // Each proposal is stored as EnrichmentResult JSON serialized with web options, with
            // one genre per track.
            foreach (var (track, genre) in new[] { (first, "Jazz"), (second, "Soul") })
                db.TrackMetadataEnrichments.Add(new TrackMetadataEnrichment
                {
                    TrackId = track.Id, Source = "theaudiodb", FetchedAt = DateTime.UtcNow,
                    ProposedData = JsonSerializer.Serialize(
                        new EnrichmentResult("theaudiodb", Genres: [new EnrichedGenre(genre, true, 70)]), JsonSerializerOptions.Web),
                });
            await db.SaveChangesAsync();
        }
        var service = host.Get<IPendingEnrichmentBulkAcceptanceService>();
        // RunContinuationsAsynchronously keeps the test's continuation from running inline inside
        // the service's Completed handler.
        var completed = new TaskCompletionSource<PendingEnrichmentAutoAcceptCompleted>(TaskCreationOptions.RunContinuationsAsynchronously);
        var progress = new List<int>();
        // Collects the first progress argument on each report, which goes 1 then 2 for two items.
        service.ProgressChanged += (done, _) => progress.Add(done);
        service.Completed += completed.SetResult;

        Assert.Equal(2, await service.GetPendingItemCountAsync());
        Assert.Equal(new PendingEnrichmentAutoAcceptStartResult(PendingEnrichmentAutoAcceptStartStatus.Started, 2),
            await service.StartAutoAcceptAllPendingAsync(writeToFile: false));
        // The 30-second limit makes a run that never raises Completed fail instead of hanging the
        // test.
        Assert.Equal(new PendingEnrichmentAutoAcceptCompleted(2, 2, 0), await completed.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal([1, 2], progress);
        Assert.False(service.IsRunning);

        await using var check = await host.Db.CreateDbContextAsync();
        Assert.Equal(["Jazz", "Soul"], await check.TrackGenres.OrderBy(g => g.TrackId).Select(g => g.Genre).ToListAsync());
        Assert.Equal(0, await service.GetPendingItemCountAsync());
        // With the queue empty, a second start reports NoPendingItems rather than starting a run.
        Assert.Equal(PendingEnrichmentAutoAcceptStartStatus.NoPendingItems, (await service.StartAutoAcceptAllPendingAsync(false)).Status);
    }
}
