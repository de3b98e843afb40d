/*
 * Records describing progress through a batch of tracks and the metadata for one track to enrich.
 */
namespace PelvaZo.Domain.Models;

public record EnrichmentProgress(
    int Total,
    int Processed,
    string CurrentTrackTitle,
    string CurrentSource);

/// <summary>
/// Callers may omit the trailing MusicBrainzId and FilePath, which then default to null.
/// </summary>
public record EnrichmentRequest(
    int    TrackId,
    string Title,
    string Artist,
    string Album,
    int?   Year,
    int?   DurationMs,
    string? MusicBrainzId = null,
    string? FilePath      = null);
