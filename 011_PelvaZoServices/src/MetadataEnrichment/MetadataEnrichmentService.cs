/*
 * Enriches one track's metadata from the configured enricher sources, then either stores each
 * useful result as a pending review record or applies it at once. The method loads the track and
 * pairs the enabled sources with registered enrichers, narrowed by an optional caller filter.
 * Independent sources start concurrently while MusicBrainz, then AcoustID, run one after another
 * to resolve a MusicBrainz ID; AcousticBrainz runs only once an ID is known. Outcomes are recorded
 * per source, then processed in descending priority. Finally it reports progress, queues AI
 * suggestions when a queue exists, and logs telemetry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.MetadataEnrichment;

    public partial class MetadataEnrichmentService : IMetadataEnrichmentService
    {
        /// <summary>
        /// Returns the track ID, the number of sources whose result became a record, and the
        /// sources deferred for a cooldown retry. A null sourceNames means no filter, while an
        /// empty sequence filters out every source.
        /// </summary>
        public async Task<TrackEnrichmentExecutionOutcome> EnrichTrackAsync(
            int trackId,
            IEnumerable<string>? sourceNames,
            IProgress<string>? progress,
            CancellationToken cancellationToken)
        {
            // Times the whole run for the telemetry and log duration.
            var stopwatch = Stopwatch.StartNew();
            // One context serves the tracked track, the snapshot query and every save below.
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

            var track = await context.Tracks
                .Include(t => t.ProcessingStatus)
                .FirstOrDefaultAsync(t => t.Id == trackId, cancellationToken);

            // A missing track returns a zero count and no deferred sources rather than throwing.
            if (track is null)
            {
                _logger.LogWarning("EnrichTrackAsync: track {TrackId} not found", trackId);
                return new TrackEnrichmentExecutionOutcome(trackId, 0, []);
            }

            var runtimeConfig = await GetRuntimeConfigAsync(cancellationToken);
            var autoAccept = runtimeConfig.AutoAccept;
            var enabledSources = runtimeConfig.EnabledSources;

            // Matching ignores case, so "musicbrainz" selects a source named "MusicBrainz".
            HashSet<string>? sourceFilter = sourceNames is null ? null : new HashSet<string>(sourceNames, StringComparer.OrdinalIgnoreCase);

            // Starts from the stored ID, so AcoustID can be skipped and AcousticBrainz can run
            // even when no resolver finds one this time.
            string? carriedMbid = track.ProcessingStatus?.MusicBrainzId;

            // For example, a blank title with path "/music/song.flac" displays as "song".
            string displayTitle = string.IsNullOrWhiteSpace(track.Title)
                ? (Path.GetFileNameWithoutExtension(track.FilePath) ?? $"Track #{trackId}")
                : track.Title;

            // Each enabled source is paired with the first enricher of the same name, ignoring
            // case. Sources without an enricher are dropped, and the order follows enabledSources.
            var enabledEnrichers = enabledSources
                .Select(source => new
                {
                    Source = source,
                    Enricher = _enrichers.FirstOrDefault(e => e.SourceName.Equals(source.SourceName, StringComparison.OrdinalIgnoreCase))
                })
                .Where(x => x.Enricher is not null)
                .Where(x => sourceFilter == null || sourceFilter.Contains(x.Source.SourceName))
                .Select(x => new EnabledEnricher(x.Source, x.Enricher!))
                .ToList();

            int enrichedCount = 0;
            var deferredSourceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Only the first match of each special source is used.
            var musicBrainzEnricher = enabledEnrichers.FirstOrDefault(x => IsSource(x.Source.SourceName, MusicBrainzSource));
            var acoustIdEnricher = enabledEnrichers.FirstOrDefault(x => IsSource(x.Source.SourceName, AcoustIdSource));
            var acousticBrainzEnricher = enabledEnrichers.FirstOrDefault(x => IsSource(x.Source.SourceName, AcousticBrainzSource));

            // Keeps the caller's token so a failure path can tell caller cancellation from
            // internal cancellation.
            var callerCancellationToken = cancellationToken;
            // Cancels when the caller cancels or when this attempt fails.
            var attemptCancellation = CancellationTokenSource.CreateLinkedTokenSource(callerCancellationToken);
            try
            {
                // Reassigning the parameter makes every later call, including saves, observe the
                // linked token.
                cancellationToken = attemptCancellation.Token;

                // Starts the sources that neither resolve nor need an ID immediately, so they
                // overlap with the sequential chain below.
                var activeTasks = enabledEnrichers
                    .Where(x => !IsMbidResolverSource(x.Source.SourceName) && !RequiresResolvedMbid(x.Source.SourceName))
                    .Select(x => ExecuteSourceAsync(track, x.Source, x.Enricher, carriedMbid, displayTitle, progress, cancellationToken))
                    .ToList();
                var singleSourceOutcomes = new List<EnricherExecutionResult>();

                try
                {
                    if (musicBrainzEnricher is not null)
                    {
                        // Awaited first so its ID can decide whether AcoustID runs and can feed
                        // AcousticBrainz.
                        var musicBrainzOutcome = await ExecuteSourceAsync(track, musicBrainzEnricher.Source, musicBrainzEnricher.Enricher, carriedMbid, displayTitle, progress, cancellationToken);
                        singleSourceOutcomes.Add(musicBrainzOutcome);
                        if (!string.IsNullOrWhiteSpace(musicBrainzOutcome.Result?.MusicBrainzId))
                        {
                            carriedMbid = musicBrainzOutcome.Result.MusicBrainzId;
                        }
                    }

                    // AcoustID runs only when neither storage nor MusicBrainz supplied an ID.
                    if (acoustIdEnricher is not null && string.IsNullOrWhiteSpace(carriedMbid))
                    {
                        var acoustIdOutcome = await ExecuteSourceAsync(track, acoustIdEnricher.Source, acoustIdEnricher.Enricher, carriedMbid, displayTitle, progress, cancellationToken);
                        singleSourceOutcomes.Add(acoustIdOutcome);
                        if (!string.IsNullOrWhiteSpace(acoustIdOutcome.Result?.MusicBrainzId))
                        {
                            carriedMbid = acoustIdOutcome.Result.MusicBrainzId;
                        }
                    }

                    // Without an ID, AcousticBrainz is skipped and leaves no outcome.
                    if (acousticBrainzEnricher is not null && !string.IsNullOrWhiteSpace(carriedMbid))
                    {
                        activeTasks.Add(ExecuteSourceAsync(track, acousticBrainzEnricher.Source, acousticBrainzEnricher.Enricher, carriedMbid, displayTitle, progress, cancellationToken));
                    }

                    if (activeTasks.Count > 0)
                    {
                        // WhenAll returns results in task order, appended after the sequential
                        // outcomes.
                        singleSourceOutcomes.AddRange(await Task.WhenAll(activeTasks));
                    }
                }
                catch (Exception)
                {
                    // On any failure, cancel the sibling sources and wait for them so none
                    // outlives the method; their own exceptions are discarded.
                    await attemptCancellation.CancelAsync();

                    try
                    {
                        await Task.WhenAll(activeTasks);
                    }
                    catch (Exception)
                    {
                    }

                    // Caller cancellation surfaces as OperationCanceledException; otherwise the
                    // original exception is rethrown.
                    callerCancellationToken.ThrowIfCancellationRequested();
                    throw;
                }

                // A set, so a source name deferred twice counts once.
                foreach (var deferredSourceName in singleSourceOutcomes.Where(x => x.ShouldRetryAfterCooldown).Select(x => x.Source.SourceName))
                {
                    deferredSourceNames.Add(deferredSourceName);
                }

                // Per-source outcomes are recorded before any result is applied.
                await RecordPerSourceOutcomesAsync(track.Id, singleSourceOutcomes, cancellationToken);

                TrackSnapshot? beforeSnapshot = null;
                ArtworkApplyContext? artworkContext = null;
                // In review mode, a before snapshot lets each result be checked for displayable
                // changes.
                if (!autoAccept)
                {
                    // The helper returns a factory; it is asked only for this track's artwork
                    // context.
                    var artworkContextFactory = await BuildArtworkContextsAsync(context, [trackId], cancellationToken);
                    artworkContext = artworkContextFactory(trackId);

                    // An untracked, split query loads the related collections without touching the
                    // tracked entity.
                    var beforeTrack = await context.Tracks
                        .AsNoTracking()
                        .AsSplitQuery()
                        .Include(t => t.Genres)
                        .Include(t => t.Subgenres)
                        .Include(t => t.Moods)
                        .Include(t => t.Themes)
                        .Include(t => t.Instruments)
                        .Include(t => t.VocalCharacteristics)
                        .Include(t => t.ProductionStyle)
                        .FirstOrDefaultAsync(t => t.Id == trackId, cancellationToken);

                    if (beforeTrack is not null)
                    {
                        beforeSnapshot = SnapshotOf(beforeTrack);
                    }
                }

                // Higher Priority goes first; with priorities 10 and 5, the 10 source is handled
                // first.
                foreach (var source in singleSourceOutcomes.Where(x => x.Result is not null).OrderByDescending(x => x.Source.Priority))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var enrichmentResult = source.Result!;

                    // Later sources' IDs replace the carried one, so each status update sees the
                    // latest ID.
                    if (!string.IsNullOrWhiteSpace(enrichmentResult.MusicBrainzId))
                    {
                        carriedMbid = enrichmentResult.MusicBrainzId;
                    }

                    // The status changes even for results skipped below, which is why the skip
                    // branch still saves.
                    UpdateProcessingStatus(track, source.Source.SourceName, carriedMbid);

                    if (!autoAccept && beforeSnapshot is not null && !HasDisplayableChanges(enrichmentResult, beforeSnapshot, artworkContext))
                    {
                        // Source ran but had nothing new to contribute — don't record a review candidate or stats.
                        await context.SaveChangesAsync(cancellationToken);
                        continue;
                    }

                    // The whole result is kept as JSON in ProposedData.
                    var sourceJson = JsonSerializer.Serialize(enrichmentResult, JsonOptions);
                    var enrichmentRecord = new TrackMetadataEnrichment
                    {
                        TrackId = track.Id,
                        Source = source.Source.SourceName,
                        EnrichmentStatus = autoAccept ? "auto_accepted" : "pending",
                        ProposedData = sourceJson,
                        FetchedAt = DateTime.UtcNow,
                        WasAutoAccepted = autoAccept
                    };

                    context.TrackMetadataEnrichments.Add(enrichmentRecord);

                    // Auto-accept applies the result at once; review mode only saves the pending
                    // record.
                    if (autoAccept)
                    {
                        await ApplyEnrichmentRecordAsync(context, enrichmentRecord, enrichmentResult, cancellationToken);
                    }
                    else
                    {
                        await context.SaveChangesAsync(cancellationToken);
                    }

                    // Counts created records only; skipped results are excluded.
                    enrichedCount += 1;
                }

                // For example, 0 enriched and 2 deferred gives "Deferred 2 source(s) for: …".
                var finalString = enrichedCount > 0
                    ? $"Done — {enrichedCount} source(s) enriched for: {displayTitle}"
                    : deferredSourceNames.Count > 0
                        ? $"Deferred {deferredSourceNames.Count} source(s) for: {displayTitle}"
                        : $"No data found for: {displayTitle} — configure API credentials in Settings";
                progress?.Report(finalString);

                // Queued whenever a queue exists, whatever the outcome.
                if (_aiSuggestionQueue is not null)
                {
                    await _aiSuggestionQueue.EnqueueAsync(trackId);
                }

                // Runs with only deferred sources still report "no_data".
                var outcome = enrichedCount > 0 ? "enriched" : "no_data";
                // Attempted: the sources that returned a result; skipped and deferred ones did not.
                var attemptedCount = singleSourceOutcomes.Count(x => x.Result is not null);
                EnrichmentTelemetry.RecordRunSummary(
                    trackId,
                    displayTitle,
                    enrichedCount,
                    attemptedCount,
                    stopwatch.Elapsed,
                    outcome);

                _logger.LogInformation(
                    "Enrichment summary for track {TrackId} ({TrackTitle}): {Outcome}; enriched={EnrichedCount}; attempted={AttemptedSources}; durationMs={DurationMs:F0}",
                    trackId,
                    displayTitle,
                    outcome,
                    enrichedCount,
                    attemptedCount,
                    stopwatch.Elapsed.TotalMilliseconds);

                return new TrackEnrichmentExecutionOutcome(trackId, enrichedCount, deferredSourceNames.ToArray());
            }
            finally
            {
                // Disposed on every path, including rethrown failures.
                attemptCancellation.Dispose();
            }
        }
    }
