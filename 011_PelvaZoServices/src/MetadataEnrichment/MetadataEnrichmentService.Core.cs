/*
 * Runs the metadata enrichers for a track's runnable sources and takes their proposals through
 * approval, rejection and copying into the track row. Runtime config is read fresh on each call:
 * the first preferences row's auto-accept flag and the enabled sources, highest priority first.
 * Each source run goes through ExecuteSourceAsync, which defers a resting source, skips an
 * unavailable one and times the rest. RecordPerSourceOutcomesAsync turns the runs into attempt
 * rows, and GetFinishedSourcesAsync reads those rows back to decide what a rescan still owes a
 * track. Proposals are stored as JSON through ReadProposed and WriteProposed, and every operation
 * opens its own short-lived DbContext from the factory.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.MetadataEnrichment;

/// <summary>
/// Runs the registered enrichers for the sources enabled in metadata_sources_config and keeps what
/// they propose in track_metadata_enrichments: applied at once when auto-accept is on, otherwise
/// pending until the user approves or rejects it. Each run is recorded per source in
/// TrackEnricherAttempts, so a later rescan only queues the sources a track has not had yet.
/// </summary>
public partial class MetadataEnrichmentService
{
    /// <summary>
    /// Source names are matched without regard to case through IsSource, against the SourceName
    /// values of metadata_sources_config.
    /// </summary>
    private const string MusicBrainzSource = "musicbrainz";
    private const string AcoustIdSource = "acoustid";
    private const string AcousticBrainzSource = "acousticbrainz";

    /// <summary>
    /// FeatureKind of proposals made by the source enrichers. GetPendingAsync tells AI suggestions
    /// apart by AiMetadataSuggestionService.FeatureKind.
    /// </summary>
    internal const string SourceEnrichmentFeatureKind = "source_enrichment";
    /// <summary>
    /// Values of EnrichmentStatus. ApplyPendingAsync and RejectEnrichmentAsync act only on pending
    /// records, and only approved and auto-accepted ones feed file writing and artwork contexts.
    /// </summary>
    internal const string PendingStatus = "pending";
    internal const string ApprovedStatus = "approved";
    internal const string AutoAcceptedStatus = "auto_accepted";
    internal const string RejectedStatus = "rejected";

    /// <summary>Tracks enriched at the same time by EnrichTracksAsync.</summary>
    private const int MaxConcurrentTracks = 2;

    /// <summary>How long a source rests after it answered "too many requests" or "unavailable".</summary>
    private static readonly TimeSpan SourceCooldown = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Web defaults use camelCase names and read property names without regard to case.
    /// ReadProposed and WriteProposed share this instance so stored proposals round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly IReadOnlyList<IMetadataEnricher> _enrichers;
    private readonly ILogger<MetadataEnrichmentService> _logger;
    private readonly IAiMetadataSuggestionQueueService? _aiSuggestionQueue;
    private readonly ITagWritingService? _tagWriter;
    /// <summary>
    /// Source name to the time its rest ends, compared without regard to case. ExecuteSourceAsync
    /// checks only whether a key exists, and StartCooldown removes the key when the rest is over.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _cooldownUntil = new(StringComparer.OrdinalIgnoreCase);

    public MetadataEnrichmentService(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        IEnumerable<IMetadataEnricher> enrichers,
        ILogger<MetadataEnrichmentService> logger,
        IAiMetadataSuggestionQueueService? aiSuggestionQueue = null,
        ITagWritingService? tagWriter = null)
    {
        _contextFactory = contextFactory;
        // Copied into a list once, in registration order. Lookups take the first enricher whose
        // SourceName matches, so a second enricher for the same source is never picked.
        _enrichers = enrichers.ToList();
        _logger = logger;
        _aiSuggestionQueue = aiSuggestionQueue;
        _tagWriter = tagWriter;
    }

    /// <summary>
    /// Raised only when StartCooldown adds a new entry. SourceCooldownEnded is raised from a
    /// thread-pool continuation, so its handlers do not run on the caller's thread.
    /// </summary>
    public event Action<EnrichmentSourceCooldownEvent>? SourceCooldownStarted;
    public event Action<string>? SourceCooldownEnded;

    public Task EnrichTrackAsync(int trackId, IProgress<string>? progress = null, CancellationToken cancellationToken = default) =>
        EnrichTrackAsync(trackId, null, progress, cancellationToken);

    public Task<TrackEnrichmentExecutionOutcome> EnrichTrackWithOutcomeAsync(
        int trackId, IProgress<string>? progress = null, CancellationToken cancellationToken = default) =>
        EnrichTrackAsync(trackId, null, progress, cancellationToken);

    /// <summary>
    /// Deletes the pending source proposals of the named sources before running them, so the rerun
    /// replaces them instead of leaving two pending proposals from one source. Approved, rejected
    /// and other sources' rows stay.
    /// </summary>
    public async Task<TrackEnrichmentExecutionOutcome> EnrichTrackSourcesAsync(
        int trackId, IReadOnlyList<string> sourceNames, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        await using (var context = await _contextFactory.CreateDbContextAsync(cancellationToken))
        {
            var stale = await context.TrackMetadataEnrichments
                .Where(e => e.TrackId == trackId && e.FeatureKind == SourceEnrichmentFeatureKind && e.EnrichmentStatus == PendingStatus)
                .ToListAsync(cancellationToken);
            // Filtered in memory so source names match without regard to case: asking for "LastFm"
            // removes a pending "lastfm" row.
            context.TrackMetadataEnrichments.RemoveRange(stale.Where(e => sourceNames.Contains(e.Source, StringComparer.OrdinalIgnoreCase)));
            await context.SaveChangesAsync(cancellationToken);
        }
        return await EnrichTrackAsync(trackId, sourceNames, progress, cancellationToken);
    }

    public async Task EnrichTracksAsync(
        IReadOnlyList<int> trackIds, IProgress<EnrichmentProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Titles are loaded once, up front, and used only for progress labels. An id with no track
        // falls back to "Track #id".
        Dictionary<int, string> titles;
        await using (var context = await _contextFactory.CreateDbContextAsync(cancellationToken))
        {
            titles = await context.Tracks.AsNoTracking().Where(t => trackIds.Contains(t.Id))
                .ToDictionaryAsync(t => t.Id, t => t.Title ?? Path.GetFileNameWithoutExtension(t.FilePath), cancellationToken);
        }

        var processed = 0;
        var options = new ParallelOptions { MaxDegreeOfParallelism = MaxConcurrentTracks, CancellationToken = cancellationToken };
        // At most two tracks run at once, each EnrichTrackAsync call with its own contexts.
        // Progress is reported in completion order, and Interlocked keeps the count exact across
        // concurrent callbacks: five tracks report 1 to 5. An exception from one track stops
        // further tracks from starting and surfaces from the await.
        await Parallel.ForEachAsync(trackIds, options, async (trackId, ct) =>
        {
            await EnrichTrackAsync(trackId, null, null, ct);
            progress?.Report(new EnrichmentProgress(
                trackIds.Count, Interlocked.Increment(ref processed), titles.GetValueOrDefault(trackId, $"Track #{trackId}"), string.Empty));
        });
    }

    public async Task ApplyApprovedEnrichmentAsync(int enrichmentId, bool writeToFile = false, CancellationToken cancellationToken = default) =>
        await ApplyPendingAsync(enrichmentId, null, writeToFile, cancellationToken);

    public Task<bool> ApplyApprovedEnrichmentFieldsAsync(
        int enrichmentId, IReadOnlyCollection<EnrichmentField> selectedFields, bool writeToFile = false, CancellationToken cancellationToken = default) =>
        ApplyPendingAsync(enrichmentId, selectedFields, writeToFile, cancellationToken);

    public async Task<BulkTagWriteResult> WriteApprovedEnrichmentsToFilesAsync(
        IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Each track with at least one approved or auto-accepted proposal appears once, whatever
        // its number of such proposals.
        var trackIds = await context.TrackMetadataEnrichments
            .Where(e => e.EnrichmentStatus == ApprovedStatus || e.EnrichmentStatus == AutoAcceptedStatus)
            .Select(e => e.TrackId).Distinct().ToListAsync(cancellationToken);
        if (_tagWriter is null)
        {
            // No tag writer is registered: every file counts as not written.
            return new BulkTagWriteResult(0, trackIds.Count,
                trackIds.Select(id => new TagWriteResult(id, false, "Writing tags to files is not available.")).ToList());
        }
        return await _tagWriter.WriteTagsBatchAsync(trackIds, progress, cancellationToken);
    }

    /// <summary>
    /// Ids that are missing or no longer pending are ignored without error. With auto-accept on,
    /// the record is deleted instead of being kept as rejected, and the reason is dropped.
    /// </summary>
    public async Task RejectEnrichmentAsync(int enrichmentId, string? reason = null, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var record = await context.TrackMetadataEnrichments.FirstOrDefaultAsync(e => e.Id == enrichmentId, cancellationToken);
        if (record is null || record.EnrichmentStatus != PendingStatus) return;

        if ((await GetRuntimeConfigAsync(cancellationToken)).AutoAccept)
        {
            context.TrackMetadataEnrichments.Remove(record);
        }
        else
        {
            record.EnrichmentStatus = RejectedStatus;
            record.RejectionReason = reason;
        }
        await context.SaveChangesAsync(cancellationToken);
    }

    public Task<IReadOnlyList<PendingEnrichmentDto>> GetPendingEnrichmentsAsync(int trackId, CancellationToken cancellationToken = default) =>
        GetPendingAsync(trackId, cancellationToken);

    public Task<IReadOnlyList<PendingEnrichmentDto>> GetAllPendingEnrichmentsAsync(CancellationToken cancellationToken = default) =>
        GetPendingAsync(null, cancellationToken);

    /// <summary>
    /// forceReprocess returns every runnable source. Otherwise sources already finished for the
    /// track are left out, keeping priority order.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetPendingSourcesToEnrichAsync(
        int trackId, bool forceReprocess = false, CancellationToken cancellationToken = default)
    {
        var sources = await GetRunnableSourceNamesAsync(cancellationToken);
        if (forceReprocess || sources.Count == 0) return sources;
        var done = await GetFinishedSourcesAsync([trackId], cancellationToken);
        return sources.Where(s => !done.Contains((trackId, s))).ToList();
    }

    /// <summary>
    /// Ids with no track are dropped even when forced. Otherwise a track qualifies when any
    /// runnable source is unfinished: with sources musicbrainz and lastfm and only a musicbrainz
    /// attempt, the track is kept. Input order is kept.
    /// </summary>
    public async Task<IReadOnlyList<int>> GetTrackIdsWithPendingSourcesAsync(
        IReadOnlyList<int> trackIds, bool forceReprocess = false, CancellationToken cancellationToken = default)
    {
        var sources = await GetRunnableSourceNamesAsync(cancellationToken);
        if (trackIds.Count == 0 || sources.Count == 0) return [];

        HashSet<int> existing;
        await using (var context = await _contextFactory.CreateDbContextAsync(cancellationToken))
        {
            existing = (await context.Tracks.Where(t => trackIds.Contains(t.Id)).Select(t => t.Id).ToListAsync(cancellationToken)).ToHashSet();
        }
        if (forceReprocess) return trackIds.Where(existing.Contains).ToList();

        var done = await GetFinishedSourcesAsync(trackIds, cancellationToken);
        return trackIds.Where(id => existing.Contains(id) && sources.Any(s => !done.Contains((id, s)))).ToList();
    }

    private async Task<EnrichmentRuntimeConfig> GetRuntimeConfigAsync(CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Only the first preferences row by Id counts. With no row the nullable select yields
        // null, and auto-accept is off.
        var autoAccept = await context.UserPreferences.AsNoTracking().OrderBy(p => p.Id)
            .Select(p => (bool?)p.EnableMetadataAutoAccept).FirstOrDefaultAsync(cancellationToken);
        // Disabled sources are left out entirely. The descending Priority order becomes the order
        // of GetRunnableSourceNamesAsync.
        var sources = await context.MetadataSourcesConfigs.AsNoTracking()
            .Where(s => s.IsEnabled)
            .OrderByDescending(s => s.Priority)
            .ToListAsync(cancellationToken);
        return new EnrichmentRuntimeConfig(autoAccept ?? false, sources);
    }

    /// <summary>
    /// Enabled sources, highest priority first, that have a registered enricher reporting itself
    /// available (an enricher without its credential is not).
    /// </summary>
    private async Task<List<string>> GetRunnableSourceNamesAsync(CancellationToken cancellationToken) =>
        (await GetRuntimeConfigAsync(cancellationToken)).EnabledSources
            .Select(s => s.SourceName)
            .Where(name => _enrichers.FirstOrDefault(e => IsSource(e.SourceName, name)) is { } enricher && IsAvailable(enricher))
            .ToList();

    /// <summary>
    /// (track, source) pairs that already ran for the tracks. A source whose proposal still waits
    /// for review counts as unfinished, so a rescan runs it again and replaces that proposal.
    /// </summary>
    private async Task<HashSet<(int TrackId, string Source)>> GetFinishedSourcesAsync(
        IReadOnlyList<int> trackIds, CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var attempted = await context.TrackEnricherAttempts.AsNoTracking()
            .Where(a => trackIds.Contains(a.TrackId))
            .Select(a => new { a.TrackId, a.SourceName }).ToListAsync(cancellationToken);
        var pending = await context.TrackMetadataEnrichments.AsNoTracking()
            .Where(e => trackIds.Contains(e.TrackId) && e.FeatureKind == SourceEnrichmentFeatureKind && e.EnrichmentStatus == PendingStatus)
            .Select(e => new { e.TrackId, e.Source }).ToListAsync(cancellationToken);
        // Source names are lowercased on both sides, so an attempt and a pending proposal that
        // differ only in case still cancel out. Example: attempts (5, musicbrainz) and (5, lastfm)
        // with a pending (5, lastfm) leave only (5, musicbrainz) finished.
        var finished = attempted.Select(a => (a.TrackId, a.SourceName.ToLowerInvariant())).ToHashSet();
        finished.ExceptWith(pending.Select(p => (p.TrackId, p.Source.ToLowerInvariant())));
        return finished;
    }

    private static bool IsSource(string sourceName, string expected) =>
        string.Equals(sourceName, expected, StringComparison.OrdinalIgnoreCase);

    private static bool IsMbidResolverSource(string sourceName) =>
        IsSource(sourceName, MusicBrainzSource) || IsSource(sourceName, AcoustIdSource);

    private static bool RequiresResolvedMbid(string sourceName) => IsSource(sourceName, AcousticBrainzSource);

    /// <summary>
    /// An enricher that does not implement IMetadataEnricherAvailability always counts as
    /// available.
    /// </summary>
    private static bool IsAvailable(IMetadataEnricher enricher) =>
        enricher is not IMetadataEnricherAvailability availability || availability.GetAvailability().IsAvailable;

    private async Task<EnricherExecutionResult> ExecuteSourceAsync(
        Track track, MetadataSourcesConfig source, IMetadataEnricher enricher, string? musicBrainzId, string displayTitle,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // The cooldown check comes first, so a resting source is deferred without consulting
        // availability, without timing, and without being counted as an attempt later.
        if (_cooldownUntil.ContainsKey(source.SourceName))
        {
            EnrichmentTelemetry.RecordDeferral(source.SourceName);
            return new EnricherExecutionResult(source, null, ShouldRetryAfterCooldown: true);
        }
        if (enricher is IMetadataEnricherAvailability availability && availability.GetAvailability() is { IsAvailable: false } unavailable)
        {
            // Not configured: skipped, and not counted as an attempt, so it runs once it is set up.
            progress?.Report($"{source.SourceName}: {unavailable.Reason ?? "not available"}");
            return new EnricherExecutionResult(source, null, Skipped: true);
        }

        // Missing title, artist and album are sent as empty strings. The MusicBrainz id is the one
        // passed by the caller, which may be null.
        progress?.Report($"Querying {source.SourceName} for: {displayTitle}");
        var request = new EnrichmentRequest(
            track.Id, track.Title ?? string.Empty, track.Artist ?? string.Empty, track.Album ?? string.Empty,
            track.Year, track.DurationMs, musicBrainzId, track.FilePath);
        var started = Stopwatch.GetTimestamp();
        try
        {
            return new EnricherExecutionResult(source, await enricher.EnrichAsync(request, cancellationToken));
        }
        catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable)
        {
            // A 429 also counts as too-many-requests and a 503 only as a deferral. The cooldown
            // flag is set only when no rest is running yet, matching StartCooldown's TryAdd.
            EnrichmentTelemetry.RecordDeferral(source.SourceName, ex.StatusCode == HttpStatusCode.TooManyRequests, !_cooldownUntil.ContainsKey(source.SourceName));
            StartCooldown(source.SourceName, ex.Message);
            return new EnricherExecutionResult(source, null, ShouldRetryAfterCooldown: true);
        }
        catch (HttpRequestException ex)
        {
            // Other HTTP failures are logged and kept as the result's Error. Because the source
            // ran, it gets an attempt row and counts as finished on later rescans unless
            // reprocessing is forced.
            _logger.LogWarning(ex, "{Source} failed for track {TrackId}", source.SourceName, track.Id);
            return new EnricherExecutionResult(source, null, Error: ex.Message);
        }
        finally
        {
            // Runs on success, deferral, error and any exception that propagates, so every call
            // that reached the enricher is timed.
            EnrichmentTelemetry.RecordSourceRun(source.SourceName, Stopwatch.GetElapsedTime(started));
        }
    }

    private void StartCooldown(string sourceName, string reason)
    {
        // Only the first failure starts a rest. Later failures during it neither extend it nor
        // raise the event again.
        if (!_cooldownUntil.TryAdd(sourceName, DateTime.UtcNow + SourceCooldown)) return;
        SourceCooldownStarted?.Invoke(new EnrichmentSourceCooldownEvent(sourceName, SourceCooldown, reason));
        // The delay is not awaited or cancellable. After one minute the entry is removed on the
        // thread pool and the end event is raised.
        _ = Task.Delay(SourceCooldown).ContinueWith(_ =>
        {
            _cooldownUntil.TryRemove(sourceName, out DateTime _);
            SourceCooldownEnded?.Invoke(sourceName);
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Counts one attempt per source that ran; deferred and skipped sources are not counted.
    /// </summary>
    private async Task RecordPerSourceOutcomesAsync(
        int trackId, IReadOnlyList<EnricherExecutionResult> outcomes, CancellationToken cancellationToken)
    {
        // Deferred and skipped sources get no attempt row, so they stay unfinished and a later
        // rescan queues them again.
        var ran = outcomes.Where(o => !o.ShouldRetryAfterCooldown && !o.Skipped).ToList();
        if (ran.Count == 0) return;

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await context.TrackEnricherAttempts.Where(a => a.TrackId == trackId).ToListAsync(cancellationToken);
        foreach (var outcome in ran)
        {
            // New rows are added to the loaded list too, so two outcomes for one source in a call
            // update one row instead of inserting two.
            var row = rows.FirstOrDefault(r => IsSource(r.SourceName, outcome.Source.SourceName));
            if (row is null)
            {
                row = new TrackEnricherAttempt { TrackId = trackId, SourceName = outcome.Source.SourceName };
                context.TrackEnricherAttempts.Add(row);
                rows.Add(row);
            }
            row.AttemptCount++;
            row.LastAttemptUtc = DateTime.UtcNow;
            // Overwritten every time, so a successful run clears an earlier error.
            row.LastError = outcome.Error;
        }
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Artwork settings of the preferences and, per track, the artwork URLs of its approved
    /// proposals.
    /// </summary>
    private static async Task<Func<int, ArtworkApplyContext>> BuildArtworkContextsAsync(
        PelvaZoDbContext context, IReadOnlyList<int> trackIds, CancellationToken cancellationToken)
    {
        // Without a preferences row every artwork setting is off.
        var prefs = await context.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(cancellationToken);
        // Proposals whose JSON cannot be read are dropped. The lookup returns an empty sequence
        // for a track with none, so the returned function works for any id.
        var approved = (await context.TrackMetadataEnrichments.AsNoTracking()
                .Where(e => trackIds.Contains(e.TrackId) && (e.EnrichmentStatus == ApprovedStatus || e.EnrichmentStatus == AutoAcceptedStatus))
                .Select(e => new { e.TrackId, e.ProposedData })
                .ToListAsync(cancellationToken))
            .Select(e => (e.TrackId, Result: ReadProposed(e.ProposedData)))
            .Where(e => e.Result is not null)
            .ToLookup(e => e.TrackId, e => e.Result!);

        return trackId => new ArtworkApplyContext(
            prefs?.DownloadArtworkFromExternalSources ?? false,
            prefs?.SyncArtworkToMusicFolders ?? false,
            prefs?.SyncArtworkToNfoFiles ?? false,
            approved[trackId].Select(r => r.AlbumArtworkUrl).OfType<string>().ToHashSet(),
            approved[trackId].Select(r => r.ArtistArtworkUrl).OfType<string>().ToHashSet());
    }

    /// <summary>A proposal is worth a review only when one of its field rows warrants review.</summary>
    private static bool HasDisplayableChanges(EnrichmentResult result, TrackSnapshot before, ArtworkApplyContext? artwork) =>
        EnrichmentFieldSelection.BuildRows(result, before, artwork).Any(row => row.WarrantsReview);

    private static void UpdateProcessingStatus(Track track, string sourceName, string? musicBrainzId)
    {
        var now = DateTime.UtcNow;
        // The status row is created on first use, and the file's existence is checked only then.
        var status = track.ProcessingStatus ??= new TrackProcessingStatus
        {
            TrackId = track.Id,
            CreatedAt = now,
            FileExists = File.Exists(track.FilePath),
        };
        // Sources outside these cases set no flag but still update the MusicBrainz id and
        // UpdatedAt. The lastfm, discogs and genius cases record no fetch time.
        switch (sourceName.ToLowerInvariant())
        {
            case MusicBrainzSource: status.HasMusicBrainzData = true; status.MusicBrainzFetchedAt = now; break;
            case AcoustIdSource: status.HasAcoustIdData = true; status.AcoustIdFetchedAt = now; break;
            case AcousticBrainzSource: status.HasAcousticBrainzData = true; status.AcousticBrainzFetchedAt = now; break;
            case "theaudiodb": status.HasAudioDbData = true; status.AudioDbFetchedAt = now; break;
            case "lastfm": status.HasLastFmData = true; break;
            case "discogs": status.HasDiscogsData = true; break;
            case "genius": status.HasGeniusData = true; break;
        }
        // A blank id keeps the one already stored.
        if (!string.IsNullOrWhiteSpace(musicBrainzId)) status.MusicBrainzId = musicBrainzId;
        status.UpdatedAt = now;
    }

    /// <summary>
    /// Marks a pending proposal approved and applies it, or only the chosen fields of it. False
    /// when it is gone or no longer pending (handled elsewhere).
    /// </summary>
    private async Task<bool> ApplyPendingAsync(
        int enrichmentId, IReadOnlyCollection<EnrichmentField>? fields, bool writeToFile, CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var record = await context.TrackMetadataEnrichments.FirstOrDefaultAsync(e => e.Id == enrichmentId, cancellationToken);
        // A proposal whose JSON cannot be read is treated like a missing one: false, and the
        // record stays pending.
        if (record is null || record.EnrichmentStatus != PendingStatus || ReadProposed(record.ProposedData) is not { } proposed)
        {
            return false;
        }

        record.EnrichmentStatus = ApprovedStatus;
        record.UserApprovedAt = DateTime.UtcNow;
        // The record is tracked by this context, so the SaveChanges inside
        // ApplyEnrichmentRecordAsync stores the approval and the track changes together. With
        // fields given, Filter narrows the proposal to them first.
        await ApplyEnrichmentRecordAsync(context, record, fields is null ? proposed : EnrichmentFieldSelection.Filter(proposed, fields), cancellationToken);

        // Tags are written only after the database save. A failed or impossible write is only
        // logged, and the method still returns true.
        if (writeToFile)
        {
            if (_tagWriter is null)
                _logger.LogWarning("No tag writer is available; tags of track {TrackId} stay in the database only", record.TrackId);
            else if (await _tagWriter.WriteTagsAsync(record.TrackId, cancellationToken) is { Success: false } failed)
                _logger.LogWarning("Writing tags of track {TrackId} failed: {Error}", record.TrackId, failed.ErrorMessage);
        }
        return true;
    }

    /// <summary>
    /// Copies a proposal into the track row: scores and artwork are replaced, language and music
    /// video only fill an empty value, and list entries are added where the track lacks them, so
    /// entries set by the user or by other sources stay.
    /// </summary>
    private static async Task ApplyEnrichmentRecordAsync(
        PelvaZoDbContext context, TrackMetadataEnrichment record, EnrichmentResult result, CancellationToken cancellationToken)
    {
        // WithTags loads the tag collections that AddMissing compares against. FirstAsync throws
        // when the track row is gone.
        var track = await context.Tracks.WithTags().FirstAsync(t => t.Id == record.TrackId, cancellationToken);
        var now = DateTime.UtcNow;
        var source = result.Source;

        // A proposed value replaces the track's value and null keeps it: a proposed Bpm of 120
        // turns 118 into 120, while a null Bpm keeps 118.
        track.Bpm = result.Bpm ?? track.Bpm;
        track.EnergyLevel = result.EnergyLevel ?? track.EnergyLevel;
        track.Brightness = result.Brightness ?? track.Brightness;
        track.Warmth = result.Warmth ?? track.Warmth;
        track.DistortionLevel = result.DistortionLevel ?? track.DistortionLevel;
        track.DynamicRange = result.DynamicRange ?? track.DynamicRange;
        // The vocal characteristics' prominence wins over the top-level one, which wins over the
        // track's own value.
        track.VocalProminence = result.VocalCharacteristics?.VocalProminence ?? result.VocalProminence ?? track.VocalProminence;

        // Read before any genre is added, so a proposed primary genre stays primary only when the
        // track had none.
        var hasPrimary = track.Genres.Any(g => g.IsPrimary);
        AddMissing(track.Genres, g => g.Genre, result.Genres, g => g.Genre,
            g => new TrackGenre { Genre = g.Genre, IsPrimary = g.IsPrimary && !hasPrimary, Confidence = g.Confidence, Source = source, CreatedAt = now });
        AddMissing(track.Subgenres, s => s.Subgenre, result.Subgenres, s => s.Subgenre,
            s => new TrackSubgenre { Subgenre = s.Subgenre, Confidence = s.Confidence, Source = source, CreatedAt = now });
        AddMissing(track.Moods, m => m.Mood, result.Moods, m => m.Mood,
            m => new TrackMood { Mood = m.Mood, Confidence = m.Confidence, Source = source, CreatedAt = now });
        AddMissing(track.Themes, t => t.Theme, result.Themes, t => t.Theme,
            t => new TrackTheme { Theme = t.Theme, Confidence = t.Confidence, Source = source, CreatedAt = now });
        AddMissing(track.Instruments, i => i.Instrument, result.Instruments, i => i.Instrument,
            i => new TrackInstrument { Instrument = i.Instrument, Confidence = i.Confidence, Source = source, CreatedAt = now });

        // Nested rows are created when missing. Each of their properties changes only when the
        // proposal has a value for it.
        if (result.VocalCharacteristics is { } vocal)
        {
            var row = track.VocalCharacteristics ??= new TrackVocalCharacteristics();
            row.VocalGender = vocal.VocalGender ?? row.VocalGender;
            row.VocalStyle = vocal.VocalStyle ?? row.VocalStyle;
            row.VocalProminence = vocal.VocalProminence ?? row.VocalProminence;
        }
        if (result.ProductionStyle is { } production)
        {
            var row = track.ProductionStyle ??= new TrackProductionStyle();
            row.ProductionStyle = production.ProductionStyle ?? row.ProductionStyle;
            row.ProductionQuality = production.ProductionQuality ?? row.ProductionQuality;
        }

        track.Language ??= result.Language;
        track.MusicVideoUrl ??= result.MusicVideoUrl;
        // Album artwork is preferred over artist artwork, and either one replaces the current URL.
        track.ArtworkUrl = result.AlbumArtworkUrl ?? result.ArtistArtworkUrl ?? track.ArtworkUrl;
        track.UpdatedAt = now;
        await context.SaveChangesAsync(cancellationToken);
    }

    private static void AddMissing<TRow, TProposed>(
        ICollection<TRow> rows, Func<TRow, string> rowName, IEnumerable<TProposed>? proposed, Func<TProposed, string> proposedName,
        Func<TProposed, TRow> create)
    {
        // A null list adds nothing and blank names are skipped. Names compare without regard to
        // case against existing rows and rows added earlier in this loop, so "Rock" and "rock" in
        // one proposal add a single row.
        foreach (var item in proposed ?? [])
        {
            var name = proposedName(item);
            if (!string.IsNullOrWhiteSpace(name) && !rows.Any(r => string.Equals(rowName(r), name, StringComparison.OrdinalIgnoreCase)))
                rows.Add(create(item));
        }
    }

    private async Task<IReadOnlyList<PendingEnrichmentDto>> GetPendingAsync(int? trackId, CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Covers every feature kind, AI suggestions included, oldest first by FetchedAt with Id
        // breaking ties. A null trackId means all tracks.
        var rows = await context.TrackMetadataEnrichments
            .AsNoTracking()
            .Where(e => e.EnrichmentStatus == PendingStatus && (trackId == null || e.TrackId == trackId))
            .OrderBy(e => e.FetchedAt).ThenBy(e => e.Id)
            .ToListAsync(cancellationToken);
        var trackIds = rows.Select(e => e.TrackId).Distinct().ToList();
        var tracks = await context.Tracks.AsNoTracking().WithTags()
            .Where(t => trackIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, cancellationToken);

        var pending = new List<PendingEnrichmentDto>();
        foreach (var row in rows)
        {
            // A row that cannot be read is logged and left out of the list, but stays in the
            // database.
            if (ReadProposed(row.ProposedData) is not { } proposed)
            {
                _logger.LogWarning("Enrichment {EnrichmentId} holds no readable proposal", row.Id);
                continue;
            }
            var track = tracks[row.TrackId];
            pending.Add(new PendingEnrichmentDto
            {
                EnrichmentId = row.Id,
                TrackId = row.TrackId,
                TrackTitle = string.IsNullOrWhiteSpace(track.Title) ? Path.GetFileNameWithoutExtension(track.FilePath) : track.Title,
                TrackArtist = track.Artist,
                TrackAlbum = track.Album,
                TrackFilePath = track.FilePath,
                Source = row.Source,
                KindLabel = row.FeatureKind == AiMetadataSuggestionService.FeatureKind ? "AI suggestion" : "Enrichment",
                OriginDetail = row.ProviderName is null ? null : $"Provider: {row.ProviderName}",
                ExplanationText = row.ExplanationText,
                FetchedAt = row.FetchedAt,
                ProposedData = proposed,
                CurrentSnapshot = SnapshotOf(track),
            });
        }
        return pending;
    }

    internal static EnrichmentResult? ReadProposed(string? json)
    {
        // Blank and malformed JSON both give null, so callers treat them alike as no proposal.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<EnrichmentResult>(json, JsonOptions); }
        catch (JsonException) { return null; }
    }

    internal static string WriteProposed(EnrichmentResult result) => JsonSerializer.Serialize(result, JsonOptions);

    private sealed record EnrichmentRuntimeConfig(bool AutoAccept, IReadOnlyList<MetadataSourcesConfig> EnabledSources);

    private sealed record EnabledEnricher(MetadataSourcesConfig Source, IMetadataEnricher Enricher);

    /// <summary>
    /// ExecuteSourceAsync sets at most one of ShouldRetryAfterCooldown, Skipped and Error. Result
    /// is set only when the enricher ran without an HTTP failure.
    /// </summary>
    private sealed record EnricherExecutionResult(
        MetadataSourcesConfig Source,
        EnrichmentResult? Result,
        bool ShouldRetryAfterCooldown = false,
        bool Skipped = false,
        string? Error = null);

    /// <summary>The track's current values, as a proposal's review compares them.</summary>
    private static TrackSnapshot SnapshotOf(Track track) => new(
        track.Bpm, track.EnergyLevel, track.Brightness, track.Warmth, track.DistortionLevel, track.DynamicRange,
        track.VocalProminence,
        track.Genres.Select(g => g.Genre).ToList(),
        track.Moods.Select(m => m.Mood).ToList(),
        track.Themes.Select(t => t.Theme).ToList(),
        track.Instruments.Select(i => i.Instrument).ToList(),
        track.VocalCharacteristics?.VocalGender,
        track.VocalCharacteristics?.VocalStyle,
        track.ProductionStyle?.ProductionStyle,
        track.Subgenres.Select(s => s.Subgenre).ToList(),
        track.VocalCharacteristics?.VocalProminence,
        track.ProductionStyle?.ProductionQuality,
        track.Language,
        track.MusicVideoUrl,
        track.ArtworkUrl);
}
