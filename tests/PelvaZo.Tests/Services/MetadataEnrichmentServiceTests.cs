/*
 * Tests the review flow of metadata enrichment with auto-accept turned off. A fixed enricher
 * returns the same genre, mood and artwork for every track, so both tracks get pending proposals.
 * One proposal is approved and the other rejected. The test then checks that only the approved
 * track changed, that each proposal's status was recorded, and that nothing is left pending or
 * waiting to run.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.MetadataEnrichment;

namespace PelvaZo.Tests.Services;

public sealed class MetadataEnrichmentServiceTests
{
    [Fact]
    public async Task Pending_enrichment_reaches_the_track_only_when_approved()
    {
        // AudioDbAnswer is the only enricher registered, so every enrichment has exactly one
        // source.
        await using var host = await ServicesHost.CreateAsync(s => s
            .AddSingleton<IMetadataEnricher, AudioDbAnswer>()
            .AddSingleton<IMetadataEnrichmentService, MetadataEnrichmentService>());
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            (await db.UserPreferences.SingleAsync()).EnableMetadataAutoAccept = false;
            await db.SaveChangesAsync();
        }
        var kept = await host.AddTrackAsync("Artist A", "Song A", genres: ["Rock"]);
        var dropped = await host.AddTrackAsync("Artist B", "Song B");
        var service = host.Get<IMetadataEnrichmentService>();

        Assert.Equal(1, (await service.EnrichTrackWithOutcomeAsync(kept.Id)).EnrichedSourceCount);
        await service.EnrichTrackAsync(dropped.Id);
        var pending = await service.GetAllPendingEnrichmentsAsync();
        Assert.Equal([kept.Id, dropped.Id], pending.Select(p => p.TrackId));
        // The snapshot shows the track as it is now, still holding only the genre it was created
        // with.
        Assert.Equal(["Rock"], pending[0].CurrentSnapshot.Genres);
        // A proposal still waiting for review leaves its source to be run again.
        Assert.Equal(["theaudiodb"], await service.GetPendingSourcesToEnrichAsync(kept.Id));

        await service.ApplyApprovedEnrichmentAsync(pending[0].EnrichmentId);
        // The rejected proposal cannot then have single fields applied, and the call returns
        // false.
        await service.RejectEnrichmentAsync(pending[1].EnrichmentId, "wrong album");
        Assert.False(await service.ApplyApprovedEnrichmentFieldsAsync(pending[1].EnrichmentId, [EnrichmentField.Genres]));

        await using var check = await host.Db.CreateDbContextAsync();
        var tracks = await check.Tracks.Include(t => t.Genres).Include(t => t.Moods).OrderBy(t => t.Id).ToListAsync();
        // Jazz is added after the existing Rock, so ordering by id lists Rock first.
        Assert.Equal(["Rock", "Jazz"], tracks[0].Genres.OrderBy(g => g.Id).Select(g => g.Genre));
        Assert.Equal(["Calm"], tracks[0].Moods.Select(m => m.Mood));
        // The artwork URL is built by the enricher from the request title, "Song A".
        Assert.Equal("http://localhost/Song A.jpg", tracks[0].ArtworkUrl);
        Assert.Empty(tracks[1].Genres);
        Assert.Null(tracks[1].ArtworkUrl);
        Assert.Equal(["approved", "rejected"], await check.TrackMetadataEnrichments.OrderBy(e => e.Id).Select(e => e.EnrichmentStatus).ToListAsync());
        Assert.Empty(await service.GetAllPendingEnrichmentsAsync());
        // Once both proposals are decided, no track lists a source to run again, unlike the
        // pending state checked earlier.
        Assert.Empty(await service.GetTrackIdsWithPendingSourcesAsync([kept.Id, dropped.Id]));
    }

    /// <summary>Answers as TheAudioDB would for any track.</summary>
    private sealed class AudioDbAnswer : IMetadataEnricher
    {
        public string SourceName => "theaudiodb";

        /// <summary>
        /// Returns the same genre, mood and artwork shape for every request, with only the URL
        /// varying by track title.
        /// </summary>
        public Task<EnrichmentResult> EnrichAsync(EnrichmentRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult(new EnrichmentResult(
                SourceName,
                Genres: [new EnrichedGenre("Jazz", true, 70)],
                Moods: [new EnrichedMood("Calm", 65)],
                AlbumArtworkUrl: $"http://localhost/{request.Title}.jpg"));
    }
}
