using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.SimilarityEngine;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Playlists;

/// <summary>
/// Learns weight suggestions for a dynamic playlist from how its tracks were received: completed
/// plays, repeats across its play sessions, high ratings and favourites count for a track; skips
/// and low ratings against it. A similarity dimension on which the kept tracks score higher
/// against the playlist's seeds than the skipped ones is suggested more weight, one on which the
/// skipped tracks score higher less. Nothing changes the playlist until a suggestion is approved.
/// </summary>
public sealed class PlaylistPreferenceLearningService : IPlaylistPreferenceLearningService
{
    private const string Pending = "pending";
    /// <summary>Fewer signals than this (or none on either side) give no suggestions.</summary>
    private const int MinimumSignals = 6;
    /// <summary>Score gaps (0-100) smaller than this between kept and skipped tracks are noise.</summary>
    private const double MinimumGap = 10;
    /// <summary>A gap of 100 points moves a weight by this much; smaller gaps move it in proportion.</summary>
    private const double MaximumStep = 0.10;

    private static readonly Dimension[] Dimensions =
    [
        new("genre", r => r.Genre, c => c.WeightGenre, (c, v) => c.WeightGenre = v),
        new("subgenre", r => r.Subgenre, c => c.WeightSubgenre, (c, v) => c.WeightSubgenre = v),
        new("tone", r => r.Tone, c => c.WeightTone, (c, v) => c.WeightTone = v),
        new("mood", r => r.Mood, c => c.WeightMood, (c, v) => c.WeightMood = v),
        new("vocal", r => r.Vocal, c => c.WeightVocal, (c, v) => c.WeightVocal = v),
        new("era", r => r.Era, c => c.WeightEra, (c, v) => c.WeightEra = v),
        new("tempo", r => r.Tempo, c => c.WeightTempo, (c, v) => c.WeightTempo = v),
        new("instrumentation", r => r.Instrumentation, c => c.WeightInstrumentation, (c, v) => c.WeightInstrumentation = v),
        new("lyrical", r => r.Lyrical, c => c.WeightLyrical, (c, v) => c.WeightLyrical = v),
        new("production", r => r.Production, c => c.WeightProduction, (c, v) => c.WeightProduction = v),
    ];

    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly SeedProfileBuilder _seedProfiles;
    private readonly SimilarityCalculator _calculator;
    private readonly ILogger<PlaylistPreferenceLearningService>? _logger;

    public PlaylistPreferenceLearningService(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        SeedProfileBuilder seedProfiles,
        SimilarityCalculator calculator,
        ILogger<PlaylistPreferenceLearningService>? logger = null)
    {
        _contextFactory = contextFactory;
        _seedProfiles = seedProfiles;
        _calculator = calculator;
        _logger = logger;
    }

    /// <summary>
    /// Returns the pending suggestions of the playlist's current signals: new ones, and those an
    /// earlier check of the same signals stored. Pending suggestions of another input
    /// become stale; a dimension reviewed for this input is not suggested again. Empty for a
    /// playlist without a dynamic config or with too few signals.
    /// </summary>
    public async Task<IReadOnlyList<LearnedPlaylistPreference>> GenerateSuggestionsAsync(
        int playlistId,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var config = await db.DynamicPlaylistConfigs.AsNoTracking().Include(c => c.Seeds)
            .FirstOrDefaultAsync(c => c.PlaylistId == playlistId, cancellationToken);
        if (config is null)
            return [];

        var signals = await ReadSignalsAsync(db, playlistId, cancellationToken);
        var positive = signals.Sum(s => s.Positive);
        var negative = signals.Sum(s => s.Negative);
        if (positive + negative < MinimumSignals || positive == 0 || negative == 0)
        {
            _logger?.LogInformation("Playlist {Id} has too few signals to learn from ({Positive} positive, {Negative} negative)",
                playlistId, positive, negative);
            return [];
        }

        // The input is the signals alone, so a dimension applied or rejected is not suggested
        // again until the playlist has been listened to further.
        var hash = AiPersistenceConventions.ComputeInputSnapshotHash(
            signals.Select(s => new { s.Track.Id, s.Positive, s.Negative }).OrderBy(s => s.Id), default);
        var seed = await _seedProfiles.BuildAsync(config, cancellationToken);
        var scored = signals.Select(s => (Signal: s, Result: _calculator.Compute(seed, s.Track, config))).ToList();

        var now = DateTime.UtcNow;
        var suggestions = new List<LearnedPlaylistPreference>();
        foreach (var dimension in Dimensions)
        {
            var rated = scored.Where(s => dimension.Score(s.Result) is not null)
                .Select(s => (s.Signal, Score: (double)dimension.Score(s.Result)!.Value)).ToList();
            var kept = rated.Sum(s => s.Signal.Positive);
            var skipped = rated.Sum(s => s.Signal.Negative);
            if (kept == 0 || skipped == 0)
                continue;
            var keptScore = rated.Sum(s => s.Score * s.Signal.Positive) / kept;
            var skippedScore = rated.Sum(s => s.Score * s.Signal.Negative) / skipped;
            var gap = keptScore - skippedScore;
            var current = dimension.Weight(config);
            var suggested = Math.Clamp(Math.Round(current + gap / 100 * MaximumStep, 2), 0, 1);
            if (Math.Abs(gap) < MinimumGap || Math.Abs(suggested - current) < 0.01)
                continue;

            suggestions.Add(new LearnedPlaylistPreference
            {
                PlaylistId = playlistId,
                DimensionName = dimension.Name,
                CurrentWeight = current,
                SuggestedWeight = suggested,
                NormalizedConfidence = (int)Math.Round(100 * Math.Min(1, Math.Abs(gap) / 40) * Math.Min(1, (kept + skipped) / 12.0)),
                PositiveSignalCount = kept,
                NegativeSignalCount = skipped,
                InputSnapshotHash = hash,
                ExplanationText = gap > 0
                    ? $"Tracks you kept score {keptScore:0}% on {dimension.Name} against the seeds, the ones you skipped {skippedScore:0}%: {dimension.Name} tells them apart, so it can weigh more."
                    : $"Tracks you skipped score {skippedScore:0}% on {dimension.Name} against the seeds, the ones you kept {keptScore:0}%: {dimension.Name} draws in what you skip, so it can weigh less.",
                ReviewStatus = Pending,
                CreatedAt = now,
            });
        }

        var stored = await db.LearnedPlaylistPreferences
            .Where(p => p.PlaylistId == playlistId && (p.ReviewStatus == Pending || p.InputSnapshotHash == hash))
            .ToListAsync(cancellationToken);
        foreach (var stale in stored.Where(p => p.ReviewStatus == Pending && p.InputSnapshotHash != hash))
        {
            stale.ReviewStatus = "stale";
            stale.ReviewedAt = now;
        }
        db.LearnedPlaylistPreferences.AddRange(suggestions.Where(s =>
            !stored.Any(p => p.InputSnapshotHash == hash && p.DimensionName == s.DimensionName)));
        await db.SaveChangesAsync(cancellationToken);

        return await db.LearnedPlaylistPreferences.AsNoTracking()
            .Where(p => p.PlaylistId == playlistId && p.ReviewStatus == Pending && p.InputSnapshotHash == hash)
            .OrderByDescending(p => p.NormalizedConfidence).ThenBy(p => p.Id)
            .ToListAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<LearnedPlaylistPreference>> GetPendingSuggestionsAsync(
        int playlistId,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.LearnedPlaylistPreferences.AsNoTracking()
            .Where(p => p.PlaylistId == playlistId && p.ReviewStatus == Pending)
            .OrderByDescending(p => p.NormalizedConfidence).ThenBy(p => p.Id)
            .ToListAsync(cancellationToken);
    }

    /// <summary>Every status, the latest suggested or reviewed first.</summary>
    public async Task<IReadOnlyList<LearnedPlaylistPreference>> GetRecentSuggestionsAsync(
        int playlistId,
        int limit = 12,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.LearnedPlaylistPreferences.AsNoTracking()
            .Where(p => p.PlaylistId == playlistId)
            .OrderByDescending(p => p.ReviewedAt ?? p.CreatedAt).ThenByDescending(p => p.Id)
            .Take(limit)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Approving sets the playlist's weight of the suggestion's dimension to the suggested value.
    /// Only a pending suggestion is reviewed.
    /// </summary>
    public async Task<bool> ReviewSuggestionAsync(
        int suggestionId,
        bool approve,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var suggestion = await db.LearnedPlaylistPreferences
            .FirstOrDefaultAsync(p => p.Id == suggestionId && p.ReviewStatus == Pending, cancellationToken);
        if (suggestion is null)
            return false;
        if (approve)
        {
            var config = await db.DynamicPlaylistConfigs.FirstOrDefaultAsync(c => c.PlaylistId == suggestion.PlaylistId, cancellationToken);
            var dimension = Dimensions.FirstOrDefault(d => d.Name == suggestion.DimensionName);
            if (config is null || dimension is null)
                return false;
            dimension.SetWeight(config, suggestion.SuggestedWeight);
        }

        suggestion.ReviewStatus = approve ? "approved" : "rejected";
        suggestion.ReviewedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// The signals of the playlist's tracks and of the tracks played from it: each completed play
    /// and each further session it was played in for a track, a favourite and a rating of four
    /// stars or more too; each skip against it, and a rating of two stars or less.
    /// </summary>
    private static async Task<List<Signal>> ReadSignalsAsync(PelvaZoDbContext db, int playlistId, CancellationToken ct)
    {
        var plays = await db.PlayHistories.AsNoTracking()
            .Where(h => h.PlaylistId == playlistId && (h.WasCompleted || h.WasSkipped))
            .Select(h => new { h.TrackId, h.WasCompleted, h.WasSkipped })
            .ToListAsync(ct);
        var sessions = await db.PlaylistSessionTracks.AsNoTracking()
            .Where(t => t.Session.PlaylistId == playlistId)
            .GroupBy(t => t.TrackId)
            .Select(g => new { TrackId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(s => s.TrackId, s => s.Count, ct);
        var listed = await db.PlaylistTracks.AsNoTracking()
            .Where(pt => pt.PlaylistId == playlistId).Select(pt => pt.TrackId).ToListAsync(ct);
        var ids = plays.Select(p => p.TrackId).Concat(sessions.Keys).Concat(listed).Distinct().ToList();
        var tracks = await db.Tracks.AsNoTracking().WithTags().Where(t => ids.Contains(t.Id)).ToListAsync(ct);

        return tracks.Select(t => new Signal(
                t,
                plays.Count(p => p.TrackId == t.Id && p.WasCompleted) + Math.Max(0, sessions.GetValueOrDefault(t.Id) - 1)
                    + (t.IsFavorite ? 1 : 0) + (t.UserRating >= 8 ? 1 : 0),
                plays.Count(p => p.TrackId == t.Id && p.WasSkipped) + (t.UserRating is >= 1 and <= 4 ? 1 : 0)))
            .Where(s => s.Positive + s.Negative > 0)
            .ToList();
    }

    private sealed record Signal(Track Track, int Positive, int Negative);

    private sealed record Dimension(
        string Name,
        Func<SimilarityResult, int?> Score,
        Func<DynamicPlaylistConfig, double> Weight,
        Action<DynamicPlaylistConfig, double> SetWeight);
}
