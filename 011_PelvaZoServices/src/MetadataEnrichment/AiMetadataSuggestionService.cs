/*
 * Turns one track into an AI metadata proposal. It reads the preferences and the track, builds a
 * request from the current tags and the enabled switches, and rules out what it can before any
 * provider call. It then checks the usage cap and calls the provider, mapping the provider's rate
 * and token limits to cap results. Finally it records usage and stores the answer as a
 * TrackMetadataEnrichment row whose status depends on whether the answer changes anything. The
 * queue service acts on the returned cap result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.MetadataEnrichment.AiProviders;

namespace PelvaZo.Services.MetadataEnrichment;

/// <summary>
/// Asks the AI provider chosen as semantic tag provider for moods, themes, instruments, vocals and
/// production of one track, and stores the answer as a pending proposal that the enrichment review
/// shows as an "AI suggestion". Nothing is asked while AI metadata suggestions are off, the
/// provider is "none" or unknown, or the same input already went to the same provider and model.
/// </summary>
public sealed class AiMetadataSuggestionService(
    IDbContextFactory<PelvaZoDbContext> contextFactory,
    IEnumerable<ITrackMetadataSuggestionProvider> providers,
    ILogger<AiMetadataSuggestionService> logger,
    IAiUsageCapService? capService = null) : IAiMetadataSuggestionService
{
    /// <summary>
    /// Marks the rows this service writes; the duplicate check below matches on it together with
    /// the track and the input hash.
    /// </summary>
    internal const string FeatureKind = "ai_metadata_suggestion";
    private const string NoChangeStatus = "no_change";

    public async Task<AiSuggestionResult> GenerateSuggestionsAsync(
        int trackId, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var prefs = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(cancellationToken);
        // The property pattern covers both a missing preferences row and the switch being off.
        if (prefs is not { EnableAiMetadataSuggestions: true })
        {
            progress?.Report("AI metadata suggestions are turned off.");
            return AiSuggestionResult.NotEligible;
        }
        var providerContext = AiProviderContext.FromPreferences(prefs);
        // Provider names match ignoring case and the first match wins; a name with no registered
        // provider ends here.
        var provider = providers.FirstOrDefault(p => p.ProviderName.Equals(providerContext.ProviderName, StringComparison.OrdinalIgnoreCase));
        if (provider is null)
        {
            progress?.Report($"No AI provider for metadata suggestions is configured ({providerContext.ProviderName}).");
            return AiSuggestionResult.NotEligible;
        }

        var track = await db.Tracks.AsNoTracking().WithTags().FirstOrDefaultAsync(t => t.Id == trackId, cancellationToken);
        if (track is null || string.IsNullOrWhiteSpace(track.Title) || string.IsNullOrWhiteSpace(track.Artist))
            return AiSuggestionResult.NotEligible;

        var request = new AiMetadataSuggestionRequest(
            track.Id, track.Title, track.Artist, track.Album, track.Year,
            track.Genres.Select(g => g.Genre).ToList(), track.Subgenres.Select(s => s.Subgenre).ToList(),
            track.Moods.Select(m => m.Mood).ToList(), track.Themes.Select(t => t.Theme).ToList(),
            track.Instruments.Select(i => i.Instrument).ToList(),
            prefs.AiMetadataSuggestMoods, prefs.AiMetadataSuggestThemes, prefs.AiMetadataSuggestInstruments,
            track.VocalCharacteristics?.VocalGender, track.VocalCharacteristics?.VocalStyle, track.VocalCharacteristics?.VocalProminence,
            track.ProductionStyle?.ProductionStyle, track.ProductionStyle?.ProductionQuality);
        // Only the moods, themes and instruments switches are checked here, so with all three off
        // no call is made.
        if (!request.SuggestMoods && !request.SuggestThemes && !request.SuggestInstruments)
            return AiSuggestionResult.NotEligible;

        var hash = AiPersistenceConventions.ComputeInputSnapshotHash(request, providerContext);
        // Any earlier row with the same track, kind and hash stops the call, whatever its status.
        // A reviewed or no_change result is therefore not asked for again until the input or the
        // provider context changes the hash.
        if (await db.TrackMetadataEnrichments.AnyAsync(e => e.TrackId == trackId && e.FeatureKind == FeatureKind && e.InputSnapshotHash == hash, cancellationToken))
            return AiSuggestionResult.NotEligible;

        // The cap is checked before the provider call. The "is not Allowed and var cap" pattern
        // binds the refusing result so it can be returned as is.
        if (capService is not null && await capService.CheckCapAsync(provider.ProviderName, cancellationToken) is not CapCheckResult.Allowed and var cap)
            return AiSuggestionResult.CapExhausted(cap);

        progress?.Report($"Asking {provider.ProviderName} about: {track.Title}");
        var answer = await provider.GenerateAsync(request, cancellationToken);
        // Limits that the provider reports become cap results. A rate limit becomes the per-minute
        // cap, which the queue waits out for a minute, and a token limit becomes a daily cap,
        // which it waits out until the next UTC midnight.
        if (answer.IsRateLimited) return AiSuggestionResult.CapExhausted(CapCheckResult.RpmCapExhausted);
        if (answer.IsTokenLimitExhausted) return AiSuggestionResult.CapExhausted(CapCheckResult.TpdCapExhausted);
        // Any other failure stores nothing and returns a plain unsuccessful result, so the queue
        // moves on and the same input can be tried again later.
        if (answer.Status != TrackMetadataSuggestionProviderStatus.Success || answer.Suggestion is not { } suggestion)
        {
            logger.LogInformation("No AI metadata suggestion for track {TrackId}: {Status} {Message}", trackId, answer.Status, answer.Message);
            progress?.Report(answer.Message ?? $"No suggestion from {provider.ProviderName}.");
            return new AiSuggestionResult(false);
        }
        // Usage is recorded only for a successful answer.
        if (capService is not null)
            await capService.RecordCallAsync(provider.ProviderName, "metadata-suggestion", answer.TokensUsed, cancellationToken);

        var proposed = new EnrichmentResult(
            Source: "ai",
            Moods: suggestion.Moods,
            Themes: suggestion.Themes,
            Instruments: suggestion.Instruments,
            VocalCharacteristics: suggestion.VocalCharacteristics,
            ProductionStyle: suggestion.ProductionStyle);
        // The current values come from the same track read and request lists that went to the
        // provider, so the comparison is against what the model saw.
        var current = new TrackSnapshot(
            track.Bpm, track.EnergyLevel, track.Brightness, track.Warmth, track.DistortionLevel, track.DynamicRange, track.VocalProminence,
            request.Genres, request.ExistingMoods, request.ExistingThemes, request.ExistingInstruments,
            request.ExistingVocalGender, request.ExistingVocalStyle, request.ExistingProductionStyle, request.Subgenres,
            request.ExistingVocalProminence, request.ExistingProductionQuality);
        var hasChange = EnrichmentFieldSelection.BuildRows(proposed, current).Any(r => r.HasChange);

        // A suggestion that adds nothing is kept too, under its input hash, so it is not asked again.
        db.TrackMetadataEnrichments.Add(new TrackMetadataEnrichment
        {
            TrackId = trackId,
            Source = proposed.Source,
            FeatureKind = FeatureKind,
            ProviderName = provider.ProviderName,
            EnrichmentStatus = hasChange ? MetadataEnrichmentService.PendingStatus : NoChangeStatus,
            InputSnapshotHash = hash,
            ProposedData = MetadataEnrichmentService.WriteProposed(proposed),
            FetchedAt = DateTime.UtcNow,
        });
        await db.SaveChangesAsync(cancellationToken);
        progress?.Report(hasChange ? $"AI suggestions ready for review: {track.Title}" : $"AI suggestions add nothing new to: {track.Title}");
        return AiSuggestionResult.Success;
    }
}
