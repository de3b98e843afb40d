using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.SimilarityEngine;

/// <summary>
/// Background service that warms the similarity cache for every track seed
/// configured on dynamic playlists.
/// </summary>
public sealed class SimilarityWarmupService : ISimilarityWarmupService
{
    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly SimilarityCalculator _calculator;
    private readonly ISemanticTagService _semanticTagService;
    private readonly Microsoft.Extensions.Logging.ILogger<SimilarityWarmupService> _logger;

    /// <summary>
    /// Weights come from the built-in defaults, not any playlist's config, so cached scores do not
    /// depend on a playlist. Threshold 0 and ResultLimit int.MaxValue keep every candidate in the
    /// result.
    /// </summary>
    private static readonly DynamicPlaylistConfig DefaultConfig = new()
    {
        WeightGenre = SimilarityWeightDefaults.BuiltIn.Genre.Value,
        WeightSubgenre = SimilarityWeightDefaults.BuiltIn.Subgenre.Value,
        WeightTone = SimilarityWeightDefaults.BuiltIn.Tone.Value,
        WeightMood = SimilarityWeightDefaults.BuiltIn.Mood.Value,
        WeightVocal = SimilarityWeightDefaults.BuiltIn.Vocal.Value,
        WeightEra = SimilarityWeightDefaults.BuiltIn.Era.Value,
        WeightTempo = SimilarityWeightDefaults.BuiltIn.Tempo.Value,
        WeightInstrumentation = SimilarityWeightDefaults.BuiltIn.Instrumentation.Value,
        WeightLyrical = SimilarityWeightDefaults.BuiltIn.Lyrical.Value,
        WeightProduction = SimilarityWeightDefaults.BuiltIn.Production.Value,
        MinSimilarityThreshold = 0,
        ResultLimit = int.MaxValue,
        AlgorithmVersion = 1
    };

    /// <summary>
    /// Starts signalled so an unpaused run never blocks. Pause and Resume work whether or not a run
    /// is active, so a pause set beforehand holds the next run at its first candidate.
    /// </summary>
    private readonly ManualResetEventSlim _pauseGate = new(initialState: true);
    private volatile bool _isRunning;
    private volatile bool _isPaused;
    private int _seedsTotal;
    private int _seedsProcessed;
    private int _pairsCompleted;

    // Guards the CTS setup and the IsRunning claim so two concurrent callers
    // can never both start a run.
    private readonly object _runLock = new();
    private CancellationTokenSource? _linkedCts;
    private Task<bool> _runTask = Task.FromResult(false);

    private readonly IRemoteModeGate? _remoteModeGate;
    /// <summary>
    /// False when no gate is registered, so the service then runs locally.
    /// </summary>
    private bool IsRemote => _remoteModeGate?.IsRemote == true;

    /// <summary>True while the warmup loop is executing.</summary>
    public bool IsRunning => _isRunning;

    /// <summary>True while the warmup is paused by the admin.</summary>
    public bool IsPaused => _isPaused;

    /// <summary>Total track seeds queued for warming in the current run.</summary>
    public int SeedsTotal => _seedsTotal;

    /// <summary>Seeds fully warmed in the current run.</summary>
    public int SeedsProcessed => _seedsProcessed;

    /// <summary>Similarity pair rows written in the current run.</summary>
    public int PairsCompleted => _pairsCompleted;

    /// <summary>Fires every 500 pairs with the running total.</summary>
    public event Action<int>? PairCompleted;

    /// <summary>Fires once when the warmup loop exits cleanly.</summary>
    public event Action? WarmupCompleted;

    public SimilarityWarmupService(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        SimilarityCalculator calculator,
        ISemanticTagService semanticTagService,
        Microsoft.Extensions.Logging.ILogger<SimilarityWarmupService> logger,
        IRemoteModeGate? remoteModeGate = null)
    {
        _contextFactory = contextFactory;
        _calculator = calculator;
        _semanticTagService = semanticTagService;
        _logger = logger;
        _remoteModeGate = remoteModeGate;
    }

    /// <summary>
    /// Alias for <see cref="RunScheduledAsync"/>.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default) => RunScheduledAsync(cancellationToken);

    /// <summary>
    /// Starts a full warmup pass, or returns the in-flight one if a run is
    /// already active. The returned task resolves to true when the pass
    /// completed, false when it was skipped, cancelled or failed.
    /// </summary>
    public Task<bool> RunScheduledAsync(CancellationToken cancellationToken = default)
    {
        lock (_runLock)
        {
            // In remote mode the local warmup never runs.
            if (IsRemote)
            {
                // In remote mode callers get false without a run being claimed.
                return Task.FromResult(false);
            }

            if (_isRunning)
            {
                // Return the in-flight task so the caller awaits the
                // same warmup and never spawns a parallel one.
                return _runTask;
            }

            // Tear down any prior CTS before allocating a fresh one.
            _linkedCts?.Dispose();
            // Linked so that either the caller's token or StopAsync can cancel the run.
            _linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Set inside the lock, before Task.Run, so a second caller sees the claim even before
            // RunAsync has started.
            _isRunning = true;
            var token = _linkedCts.Token;

            // The run is started with CancellationToken.None so RunAsync always executes and
            // handles cancellation itself. The task then ends with false rather than in a
            // cancelled state.
            _runTask = Task.Run(() => RunAsync(token), CancellationToken.None);
            return _runTask;
        }
    }

    /// <summary>
    /// Starts a warmup pass without waiting for it. Same behaviour as
    /// <see cref="RunScheduledAsync"/>.
    /// </summary>
    public void TriggerNow()
    {
        // Nothing awaits this task. RunAsync catches its own failures and reports them through
        // logging and the history row.
        _ = StartAsync();
    }

    public async Task StopAsync()
    {
        Task runTask;
        lock (_runLock)
        {
            // Cancelled under the lock so this targets the current run's source, not one being
            // replaced. With no run, _runTask is a completed task returning false.
            _linkedCts?.Cancel();
            runTask = _runTask;
        }

        try
        {
            // Returns only after the run has finalised its history row.
            await runTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Expected when the in-flight run is cancelled.
        }
    }

    /// <summary>
    /// Computes the SongSimilarityCache for all not yet cached pairs involving
    /// <paramref name="trackId"/> using the current SimilarityCalculator.
    /// No-op in remote mode or if the track has no genre data.
    /// </summary>
    public async Task ComputeSimilarityForTrackAsync(int trackId, CancellationToken cancellationToken = default)
    {
        if (IsRemote) return;

        SeedProfile seedProfile;
        List<Track> candidates;
        HashSet<int> cachedCandidateIds;
        Track? seedTrack;
        List<string> primaryGenres;

        // Load the seed track in a short-lived context so we don't hold a
        // connection during scoring below.
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            seedTrack = await ctx.Tracks
                .AsSplitQuery()
                .Include(t => t.Genres)
                .Include(t => t.Subgenres)
                .Include(t => t.Moods)
                .Include(t => t.Themes)
                .Include(t => t.Instruments)
                .Include(t => t.VocalCharacteristics)
                .Include(t => t.ProductionStyle)
                .FirstOrDefaultAsync(t => t.Id == trackId, cancellationToken);

            // A deleted track is skipped without logging.
            if (seedTrack is null) return;

            primaryGenres = seedTrack.Genres.Select(g => g.Genre).ToList();
        }

        if (primaryGenres.Count == 0)
        {
            _logger.LogDebug("On-demand similarity: track {Id} has no genre data; skipping.", trackId);
            return;
        }

        // The profile is built from this single track only.
        seedProfile = SeedProfileBuilder.BuildFromTracks(new List<Track> { seedTrack }, null, null, false);

        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(cancellationToken);

            // Only version-4 rows count as cached, so pairs cached under another version are
            // scored again. The row may hold the track on either side, so the select picks the
            // other id.
            cachedCandidateIds = (await ctx.SongSimilarityCache
                    .Where(c => (c.TrackAId == trackId || c.TrackBId == trackId)
                                && c.CacheVersion == 4)
                    .Select(c => c.TrackAId == trackId ? c.TrackBId : c.TrackAId)
                    .ToListAsync(cancellationToken))
                .ToHashSet();

            // Only tracks sharing at least one genre with the seed are scored. Tracks with no
            // overlap never get a cache row from this path.
            candidates = await ctx.Tracks
                .AsSplitQuery()
                .Include(t => t.Genres)
                .Include(t => t.Subgenres)
                .Include(t => t.Moods)
                .Include(t => t.Themes)
                .Include(t => t.Instruments)
                .Include(t => t.VocalCharacteristics)
                .Include(t => t.ProductionStyle)
                .Where(t => t.Id != trackId && t.Genres.Any(g => primaryGenres.Contains(g.Genre)))
                .ToListAsync(cancellationToken);
        }

        candidates = candidates.Where(c => !cachedCandidateIds.Contains(c.Id)).ToList();

        if (candidates.Count == 0)
        {
            _logger.LogDebug("On-demand similarity: track {Id} — all candidates already cached.", trackId);
            return;
        }

        _logger.LogDebug("On-demand similarity: track {Id} — scoring {Count} candidates.", trackId, candidates.Count);

        var newCacheRows = new List<SongSimilarityCache>(candidates.Count);
        foreach (var candidate in candidates)
        {
            // The on-demand path ignores the pause gate and never touches the run counters or
            // progress events.
            cancellationToken.ThrowIfCancellationRequested();
            var result = _calculator.Compute(seedProfile, candidate, DefaultConfig);
            // Pairs are stored as (smaller id, larger id), so a pair has one row whichever track
            // is the seed: seed 42 with candidate 7 gives (7, 42). The UNIQUE handling below
            // relies on this.
            newCacheRows.Add(new SongSimilarityCache
            {
                TrackAId = Math.Min(trackId, candidate.Id),
                TrackBId = Math.Max(trackId, candidate.Id),
                OverallSimilarityScore = (int)Math.Round(result.OverallScore),
                GenreScore       = result.Genre,
                SubgenreScore    = result.Subgenre,
                ToneScore        = result.Tone,
                MoodScore        = result.Mood,
                VocalScore       = result.Vocal,
                EraScore         = result.Era,
                TempoScore       = result.Tempo,
                InstrumentationScore = result.Instrumentation,
                LyricalScore     = result.Lyrical,
                ProductionScore  = result.Production,
                CacheVersion = 4,
                ComputedAt = DateTime.UtcNow
            });
        }

        await using var writeCtx = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Rows are saved in chunks of 200, so 450 rows go as 200, 200 and 50. A rejected chunk
        // saves none of its rows. A later call finds those pairs uncached and scores them again.
        foreach (var chunk in newCacheRows.Chunk(200))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                writeCtx.SongSimilarityCache.AddRange(chunk);
                await writeCtx.SaveChangesAsync(cancellationToken);
            }
            catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("UNIQUE") == true)
            {
                // A concurrent warmup already inserted some of these pairs.
                // Clear the failed chunk and continue — the cache row exists
                // either way.
                writeCtx.ChangeTracker.Clear();
            }
        }

        _logger.LogDebug("On-demand similarity: track {Id} — {Count} pairs cached.", trackId, newCacheRows.Count);
    }

    public void Pause()
    {
        // Pausing takes effect only at the next candidate in the scoring loop. Queries, writes and
        // the on-demand path are not held.
        _isPaused = true;
        _pauseGate.Reset();
    }

    public void Resume()
    {
        _isPaused = false;
        _pauseGate.Set();
    }

    private async Task<bool> RunAsync(CancellationToken ct)
    {
        // Counters are reset per run. SeedsTotal keeps the previous run's value until seeds are
        // loaded.
        _isRunning = true;
        _seedsProcessed = 0;
        _pairsCompleted = 0;

        // Stays null if the insert fails, and then no history row is finalised.
        SimilarityComputationHistory? history = null;
        try
        {
            // Insert a history row so progress can be shown. Marked
            // 'in_progress' here; updated at the end with the final
            // status / timestamp / counters.
            {
                await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
                history = new SimilarityComputationHistory
                {
                    StartedAt = DateTime.UtcNow,
                    Status = "in_progress"
                };
                ctx.SimilarityComputationHistories.Add(history);
                // SaveChangesAsync fills in history.Id, which every later history update uses.
                await ctx.SaveChangesAsync(ct);
            }

            // Collect the distinct track seeds across all dynamic playlist seeds.
            List<int> seedTrackIds;
            {
                await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
                // Distinct makes a track that seeds several playlists get warmed once per run.
                seedTrackIds = await ctx.DynamicPlaylistSeeds
                    .Where(s => s.SeedType == "track" && s.SeedTrackId != null)
                    .Select(s => s.SeedTrackId!.Value)
                    .Distinct()
                    .ToListAsync(ct);
            }
            _seedsTotal = seedTrackIds.Count;

            _logger.LogInformation("Similarity warmup: warming cache for {Count} seed tracks.", seedTrackIds.Count);
            if (seedTrackIds.Count == 0)
            {
                _logger.LogInformation("Similarity warmup: no track seeds configured — nothing to warm.");
                await FinaliseHistoryAsync(history.Id, "completed", null, ct);
                WarmupCompleted?.Invoke();
                return true;
            }

            foreach (var seedId in seedTrackIds)
            {
                ct.ThrowIfCancellationRequested();
                await ProcessSeedTrackAsync(seedId, history.Id, ct);
                // Counted also when the seed was skipped: deleted, no genres, or everything
                // already cached.
                Interlocked.Increment(ref _seedsProcessed);
            }

            // Recompute semantic tag similarity from the current library
            // vocabulary. Advisory — a failure here does not invalidate
            // the primary warmup result.
            await RunSemanticComputationAsync(ct);

            await FinaliseHistoryAsync(history.Id, "completed", null, ct);
            _logger.LogInformation("Similarity warmup complete. {Pairs} pairs computed across {Seeds} seeds.",
                _pairsCompleted, _seedsProcessed);
            WarmupCompleted?.Invoke();
            return true;
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Similarity warmup cancelled.");
            if (history is not null)
                await FinaliseHistoryAsync(history.Id, "cancelled", null, CancellationToken.None);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Similarity warmup failed.");
            if (history is not null)
                await FinaliseHistoryAsync(history.Id, "failed", ex.Message, CancellationToken.None);
            return false;
        }
        finally
        {
            // Cleared on every exit, so a failed or cancelled run never blocks the next one.
            _isRunning = false;
        }
    }

    private async Task ProcessSeedTrackAsync(int seedId, int historyId, CancellationToken ct)
    {
        SeedProfile seedProfile;
        List<Track> candidates;
        HashSet<int> cachedCandidateIds;
        Track? seedTrack;
        List<string> primaryGenres;

        // Scope the DB context tightly to the query sections so the SQLite
        // connection is returned to the pool before the scoring loop runs.
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

            seedTrack = await ctx.Tracks
                .AsSplitQuery()
                .Include(t => t.Genres)
                .Include(t => t.Subgenres)
                .Include(t => t.Moods)
                .Include(t => t.Themes)
                .Include(t => t.Instruments)
                .Include(t => t.VocalCharacteristics)
                .Include(t => t.ProductionStyle)
                .FirstOrDefaultAsync(t => t.Id == seedId, ct);

            if (seedTrack is null) return; // seed track deleted; nothing to warm

            primaryGenres = seedTrack.Genres.Select(g => g.Genre).ToList();
        }

        seedProfile = SeedProfileBuilder.BuildFromTracks(new List<Track> { seedTrack }, null, null, false);

        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

            // Here the cache query runs before the genre check, unlike the on-demand path.
            cachedCandidateIds = (await ctx.SongSimilarityCache
                    .Where(c => (c.TrackAId == seedId || c.TrackBId == seedId)
                                && c.CacheVersion == 4)
                    .Select(c => c.TrackAId == seedId ? c.TrackBId : c.TrackAId)
                    .ToListAsync(ct))
                .ToHashSet();

            // Seeds without genres can never pass the genre-overlap filter below.
            if (primaryGenres.Count == 0)
            {
                _logger.LogDebug("Warmup: seed track {Id} has no genre data; skipping.", seedId);
                return;
            }

            candidates = await ctx.Tracks
                .AsSplitQuery()
                .Include(t => t.Genres)
                .Include(t => t.Subgenres)
                .Include(t => t.Moods)
                .Include(t => t.Themes)
                .Include(t => t.Instruments)
                .Include(t => t.VocalCharacteristics)
                .Include(t => t.ProductionStyle)
                // Pre-filter at DB level: skip candidates with zero genre overlap.
                .Where(t => t.Id != seedId && t.Genres.Any(g => primaryGenres.Contains(g.Genre)))
                .ToListAsync(ct);
        }

        // Exclude already-cached candidates in-memory.
        candidates = candidates.Where(c => !cachedCandidateIds.Contains(c.Id)).ToList();

        if (candidates.Count == 0)
        {
            // Logs how many pairs were already cached, not how many were scored.
            _logger.LogDebug("Warmup: seed track {Id} — all {Count} candidates already cached.", seedId, cachedCandidateIds.Count);
            return;
        }

        _logger.LogDebug("Warmup: seed track {Id} — computing similarity for {Count} candidates.", seedId, candidates.Count);

        var newCacheRows = new List<SongSimilarityCache>(candidates.Count);
        foreach (var candidate in candidates)
        {
            // This blocks the pool thread while paused. Because it takes the token, StopAsync
            // still ends a paused run with OperationCanceledException.
            _pauseGate.Wait(ct);
            ct.ThrowIfCancellationRequested();

            var result = _calculator.Compute(seedProfile, candidate, DefaultConfig);

            newCacheRows.Add(new SongSimilarityCache
            {
                TrackAId = Math.Min(seedId, candidate.Id),
                TrackBId = Math.Max(seedId, candidate.Id),
                OverallSimilarityScore = (int)Math.Round(result.OverallScore),
                GenreScore       = result.Genre,
                SubgenreScore    = result.Subgenre,
                ToneScore        = result.Tone,
                MoodScore        = result.Mood,
                VocalScore       = result.Vocal,
                EraScore         = result.Era,
                TempoScore       = result.Tempo,
                InstrumentationScore = result.Instrumentation,
                LyricalScore     = result.Lyrical,
                ProductionScore  = result.Production,
                CacheVersion = 4,
                ComputedAt = DateTime.UtcNow
            });

            // Counts scored pairs, not saved rows. Rows are written after this loop and may still
            // be rejected as duplicates.
            Interlocked.Increment(ref _pairsCompleted);
            // Progress goes out every 500 scored pairs, so 1200 pairs report at 500 and 1000. The
            // final counts are written by FinaliseHistoryAsync.
            if (_pairsCompleted % 500 == 0)
            {
                PairCompleted?.Invoke(_pairsCompleted);
                await UpdateHistoryProgressAsync(historyId, _seedsProcessed, _pairsCompleted, ct);
            }
        }

        await using var writeCtx = await _contextFactory.CreateDbContextAsync(ct);
        foreach (var chunk in newCacheRows.Chunk(200))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                writeCtx.SongSimilarityCache.AddRange(chunk);
                await writeCtx.SaveChangesAsync(ct);
            }
            catch (DbUpdateException ex) when (ex.InnerException?.Message.Contains("UNIQUE") == true)
            {
                // A concurrent warmup already inserted some of these pairs.
                // Clear the failed chunk and continue.
                writeCtx.ChangeTracker.Clear();
            }
        }
    }

    /// <summary>
    /// Enumerates every distinct mood/theme/subgenre tag in the library vocabulary
    /// and asks <see cref="ISemanticTagService.ComputeTagSimilaritiesAsync"/> to
    /// compute tag similarities for each category.
    /// Called once at the end of each warmup cycle.
    /// </summary>
    private async Task RunSemanticComputationAsync(CancellationToken ct)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            List<string> moods = await ctx.TrackMoods.Select(m => m.Mood).Distinct().ToListAsync(ct);
            List<string> themes = await ctx.TrackThemes.Select(t => t.Theme).Distinct().ToListAsync(ct);
            List<string> subgenres = await ctx.TrackSubgenres.Select(s => s.Subgenre).Distinct().ToListAsync(ct);

            await _semanticTagService.ComputeTagSimilaritiesAsync("mood", moods, ct);
            await _semanticTagService.ComputeTagSimilaritiesAsync("theme", themes, ct);
            await _semanticTagService.ComputeTagSimilaritiesAsync("subgenre", subgenres, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Semantic tag computation failed after warmup.");
        }
    }

    private async Task UpdateHistoryProgressAsync(int historyId, int seedsProcessed, int comparisons, CancellationToken ct)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            var row = await ctx.SimilarityComputationHistories.FindAsync(new object[] { historyId }, ct);
            if (row is null) return;
            row.ProcessedTrackCount = seedsProcessed;
            row.ComparisonsCompleted = comparisons;
            await ctx.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Failed to update warmup history progress.");
        }
    }

    private async Task FinaliseHistoryAsync(int historyId, string status, string? errorMessage, CancellationToken ct)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            var row = await ctx.SimilarityComputationHistories.FindAsync(new object[] { historyId }, ct);
            if (row is null) return;
            row.Status = status;
            row.CompletedAt = DateTime.UtcNow;
            // Taken from the fields, not parameters, so the final row reflects the counts at the
            // moment of finalising.
            row.ProcessedTrackCount = _seedsProcessed;
            row.ComparisonsCompleted = _pairsCompleted;
            row.ErrorMessage = errorMessage;
            await ctx.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to finalise warmup history row.");
        }
    }
}
