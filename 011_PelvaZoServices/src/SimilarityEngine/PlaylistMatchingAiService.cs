/*
 * Asks the configured AI text provider to assign styles to tracks and to give a verdict on each
 * track against the seed styles, working in batches of 20 with a usage-cap check before each call.
 * Style results are stored as enrichment rows keyed by a hash of the track metadata and preference
 * models, so only tracks with no matching stored row are sent. Review verdicts are not stored.
 * Both methods read the first preferences row and return an empty dictionary when there is none or
 * the provider is "none".
 */
using System.Text.Json;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.SimilarityEngine;

public sealed class PlaylistMatchingAiService(
    IDbContextFactory<PelvaZoDbContext> contextFactory,
    IPlaylistMatchingTextClient client,
    IAiUsageCapService capService,
    ILogger<PlaylistMatchingAiService> logger) : IPlaylistMatchingAiService
{
    /// <summary>
    /// This value is part of both the stored-row query and the hashed snapshot, so changing it
    /// stops existing rows from matching.
    /// </summary>
    private const string FeatureKind = "playlist_style_assist_v1";
    private const string SourceName = "playlist-matching";
    private const int BatchSize = 20;

    public async Task<IReadOnlyDictionary<int, IReadOnlyList<string>>> ClassifyStylesAsync(
        IReadOnlyCollection<string> seedStyles, IReadOnlyList<PlaylistMatchingTrack> tracks,
        CancellationToken cancellationToken = default)
    {
        var result = new Dictionary<int, IReadOnlyList<string>>();
        if (tracks.Count == 0) return result;
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // The lowest-Id preferences row serves as the single settings row.
        var prefs = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(cancellationToken);
        var provider = prefs?.SemanticTagProvider?.Trim() ?? "none";
        if (provider.Equals("none", StringComparison.OrdinalIgnoreCase)) return result;
        // If prefs were null, provider would be "none" and the method would already have returned.
        // Every provider's model name goes into the hash, so changing any model forces
        // reclassification. Duplicate track Ids make ToDictionary throw.
        var snapshot = tracks.ToDictionary(t => t.Id, t => PelvaZo.Domain.Models.AiPersistenceConventions.ComputeInputSnapshotHash(
            new { FeatureKind, t.Id, t.Title, t.Artist, t.Album, t.Genres, t.Subgenres, t.Moods, prefs.OpenAiCompatibleModel, prefs.OllamaMetadataSuggestionModel, prefs.AnthropicApiModel, prefs.GeminiApiModel, prefs.GeminiCliModel, prefs.CopilotCliModel },
            PelvaZo.Domain.Models.AiProviderContext.FromPreferences(prefs)));
        var ids = tracks.Select(t => t.Id).ToList();
        // Newest rows come first, so the loop below keeps the most recent row whose hash still
        // matches.
        var fresh = await db.TrackMetadataEnrichments.AsNoTracking().Where(e => ids.Contains(e.TrackId) && e.FeatureKind == FeatureKind && e.Source == SourceName && e.ProviderName == provider && e.EnrichmentStatus == "cached").OrderByDescending(e => e.FetchedAt).ToListAsync(cancellationToken);
        foreach (var row in fresh)
            if (!result.ContainsKey(row.TrackId) && row.InputSnapshotHash == snapshot[row.TrackId])
                try { result[row.TrackId] = JsonSerializer.Deserialize<string[]>(row.ProposedData ?? "[]") ?? []; } catch (JsonException) { }
        // This caps the work at 100 uncached tracks, which is at most five batches of 20.
        var missing = tracks.Where(t => !result.ContainsKey(t.Id)).Take(100).ToList();
        foreach (var batch in missing.Chunk(BatchSize))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Any cap result other than Allowed stops this batch and all later ones, but the
            // results gathered so far are still returned.
            if (await capService.CheckCapAsync(provider, cancellationToken) != CapCheckResult.Allowed) break;
            string? raw;
            try { raw = await client.CompleteAsync(PlaylistMatchingPrompt.BuildStyles(seedStyles, batch), false, cancellationToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { logger.LogWarning(ex, "Playlist style assistance failed for {Provider}", provider); break; }
            // A null reply ends processing without recording usage.
            if (raw is null) break;
            await capService.RecordCallAsync(provider, "playlist-style-assist", ct: cancellationToken);
            var parsed = PlaylistMatchingPrompt.ParseStyles(raw, [.. batch.Select(t => t.Id)]);
            foreach (var t in batch)
                if (parsed.TryGetValue(t.Id, out var styles))
                {
                    // Tracks the parser leaves out get no entry and no stored row, so the next
                    // call retries them.
                    result[t.Id] = styles;
                    db.TrackMetadataEnrichments.Add(new TrackMetadataEnrichment { TrackId = t.Id, Source = SourceName, FeatureKind = FeatureKind, EnrichmentStatus = "cached", ProviderName = provider, InputSnapshotHash = snapshot[t.Id], ProposedData = JsonSerializer.Serialize(styles), FetchedAt = DateTime.UtcNow });
                }
            // Saving after each batch keeps earlier batches stored even if a later batch fails or
            // is cancelled.
            await db.SaveChangesAsync(cancellationToken);
        }
        return result;
    }

    public async Task<IReadOnlyDictionary<int, PlaylistAiVerdict>> ReviewAsync(
        IReadOnlyCollection<string> seedStyles, IReadOnlyList<PlaylistMatchingTrack> tracks,
        CancellationToken cancellationToken = default)
    {
        var verdicts = new Dictionary<int, PlaylistAiVerdict>();
        if (tracks.Count == 0) return verdicts;
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var prefs = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(cancellationToken);
        var provider = prefs?.SemanticTagProvider?.Trim() ?? "none";
        if (provider.Equals("none", StringComparison.OrdinalIgnoreCase)) return verdicts;
        // Unlike style classification, review has no stored results and always sends up to the
        // first 100 tracks.
        foreach (var batch in tracks.Take(100).Chunk(BatchSize))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (await capService.CheckCapAsync(provider, cancellationToken) != CapCheckResult.Allowed) break;
            string? raw;
            try { raw = await client.CompleteAsync(PlaylistMatchingPrompt.BuildReview(seedStyles, batch), true, cancellationToken); }
            catch (Exception ex) when (ex is not OperationCanceledException) { logger.LogWarning(ex, "Playlist final review failed for {Provider}", provider); break; }
            if (raw is null) break;
            await capService.RecordCallAsync(provider, "playlist-review", ct: cancellationToken);
            foreach (var (id, verdict) in PlaylistMatchingPrompt.ParseReview(raw, [.. batch.Select(t => t.Id)]))
                verdicts[id] = verdict;
        }
        return verdicts;
    }
}
