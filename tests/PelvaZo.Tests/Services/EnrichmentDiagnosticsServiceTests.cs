/*
 * Checks that the diagnostics snapshot counts each enrichment source's attempts by outcome. A stub
 * source named theaudiodb answers three tracks with a result, an empty result and an exception,
 * with auto-accept turned off. The snapshot must show one success, one no-result and one failure
 * for that source, with a positive maximum run time. It must also list the recent runs for these
 * tracks in order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.MetadataEnrichment;

namespace PelvaZo.Tests.Services;

public sealed class EnrichmentDiagnosticsServiceTests
{
    [Fact]
    public async Task The_snapshot_counts_each_sources_attempts_by_what_they_came_to_and_lists_the_runs()
    {
        await using var host = await ServicesHost.CreateAsync(s => s
            .AddSingleton<IMetadataEnricher, AudioDbAnswer>()
            .AddSingleton<IMetadataEnrichmentService, MetadataEnrichmentService>()
            .AddSingleton<IEnrichmentDiagnosticsService, EnrichmentDiagnosticsService>());
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            (await db.UserPreferences.SingleAsync()).EnableMetadataAutoAccept = false;
            await db.SaveChangesAsync();
        }
        // A unique suffix on the titles lets this test's runs be filtered out of RecentRuns.
        var run = Guid.NewGuid().ToString("N");
        var service = host.Get<IMetadataEnrichmentService>();
        foreach (var title in new[] { "found", "unknown", "broken" })
            await service.EnrichTrackAsync((await host.AddTrackAsync("Artist", $"{title} {run}")).Id);

        var snapshot = host.Get<IEnrichmentDiagnosticsService>().GetSnapshot();

        var source = Assert.Single(snapshot.Sources, s => s.SourceName == "theaudiodb");
        Assert.Equal((1, 1, 1), (source.SuccessCount, source.NoResultCount, source.FailureCount));
        Assert.True(source.MaxExecutionMs > 0);
        // Both the empty result and the thrown exception show as no_data in the run list, while
        // the source counts tell them apart.
        Assert.Equal(["enriched", "no_data", "no_data"], snapshot.RecentRuns.Where(r => r.TrackTitle.EndsWith(run)).Select(r => r.Outcome));
    }

    /// <summary>Knows tracks titled "found …", has nothing on "unknown …" and fails on the rest.</summary>
    private sealed class AudioDbAnswer : IMetadataEnricher
    {
        public string SourceName => "theaudiodb";

        public async Task<EnrichmentResult> EnrichAsync(EnrichmentRequest request, CancellationToken cancellationToken = default)
        {
            // The short delay makes the measured execution time greater than zero.
            await Task.Delay(5, cancellationToken);
            // Chooses the answer by the first word of the title.
            return request.Title.Split(' ')[0] switch
            {
                "found" => new EnrichmentResult(SourceName, Genres: [new EnrichedGenre("Jazz", true, 70)]),
                "unknown" => new EnrichmentResult(SourceName),
                _ => throw new HttpRequestException("The service failed."),
            };
        }
    }
}
