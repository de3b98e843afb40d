using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public sealed record EnricherAvailability(
    bool IsAvailable,
    string? Reason = null);

/// <summary>
/// A default instance leaves SourceName and Reason null despite their non-nullable types.
/// </summary>
public readonly record struct EnrichmentSourceCooldownEvent(
    string SourceName,
    TimeSpan Duration,
    string Reason);

/// <summary>
/// Interface for external metadata enrichment sources.
/// Implementations query different APIs (MusicBrainz, Last.fm, Spotify, etc.) to fetch missing metadata.
/// </summary>
public interface IMetadataEnricher
{
    /// <summary>
    /// Gets the display name of the enricher (e.g., "MusicBrainz", "Last.fm", "Spotify").
    /// </summary>
    string SourceName { get; }

    /// <summary>
    /// Gets execution priority. Lower number runs first. Sources with the same priority
    /// are treated as an adjacent parallel group by the enrichment orchestrator.
    /// </summary>
    int Priority => 0;

    /// <summary>
    /// Enriches a track's metadata by querying external sources.
    /// </summary>
    /// <param name="request">Request containing existing metadata to guide lookup.</param>
    /// <param name="cancellationToken">Token to cancel the operation</param>
    /// <returns>Result containing discovered metadata and confidence scores</returns>
    Task<EnrichmentResult> EnrichAsync(
        EnrichmentRequest request,
        CancellationToken cancellationToken = default);
}
