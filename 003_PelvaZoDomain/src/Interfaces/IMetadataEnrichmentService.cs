using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

/// <summary>
/// Orchestrates metadata enrichment from external sources.
/// Manages enricher priority chains and coordinates parallel execution.
/// Follows the Interface Segregation Principle (ISP) by exposing only enrichment operations.
/// </summary>
public interface IMetadataEnrichmentService
{
    /// <summary>
    /// Raised when a source is paused for a cooldown period.
    /// </summary>
    event Action<EnrichmentSourceCooldownEvent>? SourceCooldownStarted;
    /// <summary>
    /// Carries the name of the source whose cooldown ended.
    /// </summary>
    event Action<string>? SourceCooldownEnded;

    /// <summary>
    /// Enriches metadata for a specific track by querying enabled enrichers.
    /// Runs enricher priority chains in parallel and stores low-confidence results.
    /// </summary>
    /// <param name="trackId">ID of the track to enrich.</param>
    /// <param name="progress">Optional progress reporting.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <exception cref="ArgumentException">Thrown when track ID is invalid.</exception>
    Task EnrichTrackAsync(
        int trackId,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Same as EnrichTrackAsync, but returns what happened instead of only completing.
    /// </summary>
    Task<TrackEnrichmentExecutionOutcome> EnrichTrackWithOutcomeAsync(
        int trackId,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs enrichment using only the specified enabled source names.
    /// Pending results from these sources are replaced before storing the new results.
    /// </summary>
    Task<TrackEnrichmentExecutionOutcome> EnrichTrackSourcesAsync(
        int trackId,
        IReadOnlyList<string> sourceNames,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Enriches metadata for multiple tracks in parallel, respecting the configured concurrency limit.
    /// </summary>
    /// <param name="trackIds">List of track IDs to enrich.</param>
    /// <param name="progress">Optional progress reporting with current/total counts.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    Task EnrichTracksAsync(
        IReadOnlyList<int> trackIds,
        IProgress<EnrichmentProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies a pending (Unapproved) enrichment: copies its PredictedValue into the
    /// corresponding Track column and marks the row Approved. This is the user's accept
    /// action — uses the same SetTrackField plumbing as EnrichTrackAsync's AutoAccept path,
    /// so concurrency safety and User-source preservation are identical.
    /// </summary>
    /// <param name="enrichmentId">ID of the pending DataSourceEnrichment row.</param>
    /// <param name="writeToFile">When true, also writes new mood to file/database tags.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    Task ApplyApprovedEnrichmentAsync(
        int enrichmentId,
        bool writeToFile = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Applies only the chosen fields of a pending enrichment. Returns false when nothing was
    /// applied.
    /// </summary>
    Task<bool> ApplyApprovedEnrichmentFieldsAsync(
        int enrichmentId,
        IReadOnlyCollection<EnrichmentField> selectedFields,
        bool writeToFile = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes every approved enrichment to the audio files, reporting progress as a count.
    /// </summary>
    Task<BulkTagWriteResult> WriteApprovedEnrichmentsToFilesAsync(
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Rejects a pending enrichment. Marks the row Rejected (unless AutoAccept is on, in
    /// which case the row is dropped entirely and the discovery is discarded). The optional
    /// reason is stored on the row for the audit trail.
    /// </summary>
    Task RejectEnrichmentAsync(
        int enrichmentId,
        string? reason = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns pending enrichments (Status = Unapproved + QuarantineState = Pending) for
    /// the specified track – convenient for the per-track UI.
    /// </summary>
    Task<IReadOnlyList<PendingEnrichmentDto>> GetPendingEnrichmentsAsync(
        int trackId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns all pending enrichments across the library, oldest first.
    /// </summary>
    Task<IReadOnlyList<PendingEnrichmentDto>> GetAllPendingEnrichmentsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns enricher source names that need processing for a track.
    /// Unless forceReprocess is set, sources with pending rows appear after automatic cleanup and are resumed.
    /// </summary>
    Task<IReadOnlyList<string>> GetPendingSourcesToEnrichAsync(
        int trackId,
        bool forceReprocess = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the subset of track IDs that need enrichment processing.
    /// Batch enrichment order is preserved.
    /// </summary>
    Task<IReadOnlyList<int>> GetTrackIdsWithPendingSourcesAsync(
        IReadOnlyList<int> trackIds,
        bool forceReprocess = false,
        CancellationToken cancellationToken = default);
}
