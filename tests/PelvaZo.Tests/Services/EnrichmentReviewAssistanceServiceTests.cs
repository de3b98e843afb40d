/*
 * Checks the review advice for a pending enrichment against other pending ones. Proposals for the
 * same track are compared field by field. BPM agrees while Genres differ (Jazz against Rock), so
 * Genres alone is flagged, and the other source is preferred when that source is MusicBrainz. A
 * proposal for a different track is not compared.
 */
using PelvaZo.Domain.Models;
using PelvaZo.Services.MetadataEnrichment;

namespace PelvaZo.Tests.Services;

public sealed class EnrichmentReviewAssistanceServiceTests
{
    [Fact]
    public void A_field_another_source_proposes_differently_is_flagged_and_MusicBrainz_preferred()
    {
        var provider = Pending(1, "theaudiodb", new EnrichmentResult("theaudiodb", Bpm: 120, Genres: [new EnrichedGenre("Jazz", true, 70)]));
        var musicBrainz = Pending(2, "musicbrainz", new EnrichmentResult("musicbrainz", Bpm: 120, Genres: [new EnrichedGenre("Rock", true, 90)]));
        var otherTrack = Pending(3, "lastfm", new EnrichmentResult("lastfm", Bpm: 90), trackId: 8);
        var service = new EnrichmentReviewAssistanceService();

        var advice = service.BuildAdvice(provider, [provider, musicBrainz, otherTrack]);
        var field = Assert.Single(advice.FieldAdvice!);
        Assert.Equal(("Genres", true, true), (field.FieldName, field.RequiresCarefulReview, field.PreferOtherSource));
        Assert.Contains("musicbrainz proposes Rock", field.RecommendationReason);
        Assert.Contains("Genres", advice.SuggestedAction);

        // Seen from the MusicBrainz proposal, the field is still flagged but no other source is
        // preferred.
        var fromMusicBrainz = Assert.Single(service.BuildAdvice(musicBrainz, [provider, musicBrainz]).FieldAdvice!);
        Assert.False(fromMusicBrainz.PreferOtherSource);
        // Track 8 has no other proposal, so its conflict summary is empty.
        Assert.Empty(service.BuildAdvice(otherTrack, [provider, musicBrainz, otherTrack]).ConflictSummary);
    }

    /// <summary>
    /// Builds a pending enrichment for track 7 unless another id is given, with an empty current
    /// snapshot.
    /// </summary>
    private static PendingEnrichmentDto Pending(int id, string source, EnrichmentResult proposed, int trackId = 7) => new()
    {
        EnrichmentId = id,
        TrackId = trackId,
        Source = source,
        ProposedData = proposed,
        CurrentSnapshot = new TrackSnapshot(null, null, null, null, null, null, null, [], [], [], [], null, null, null),
    };
}
