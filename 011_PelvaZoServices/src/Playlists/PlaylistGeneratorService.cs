using System.Diagnostics;
using System.Text.Json;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.SimilarityEngine;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Playlists;

/// <summary>
/// Fills a dynamic playlist from the library: builds the seed profile, narrows the library with
/// the config's hard constraints and the style gate, scores what is left, keeps the tracks at or
/// above the minimum similarity, spreads them over artists and writes them with a history row.
/// </summary>
public sealed class PlaylistGeneratorService : IPlaylistGeneratorService
{
    private const int DefaultResultLimit = 50;
    private const int DefaultTopTracksPerArtist = 10;
    /// <summary>AI Review looks at passing tracks scoring less than this above the minimum.</summary>
    private const int ReviewBand = 15;

    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly SeedProfileBuilder _seedProfiles;
    private readonly SimilarityCalculator _calculator;
    private readonly IAiPlaylistCurationService? _curation;
    private readonly IPlaylistMatchingAiService? _matching;
    private readonly ILogger<PlaylistGeneratorService>? _logger;

    public PlaylistGeneratorService(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        SeedProfileBuilder seedProfiles,
        SimilarityCalculator calculator,
        IAiPlaylistCurationService? curation = null,
        IPlaylistMatchingAiService? matching = null,
        ILogger<PlaylistGeneratorService>? logger = null)
    {
        _contextFactory = contextFactory;
        _seedProfiles = seedProfiles;
        _calculator = calculator;
        _curation = curation;
        _matching = matching;
        _logger = logger;
    }

    /// <summary>
    /// A refresh replaces the generated tracks and keeps the ones the user added; a top-up keeps
    /// every track and only fills the free places. Throws InvalidOperationException for an
    /// unknown or non-dynamic playlist.
    /// </summary>
    public async Task<int> GenerateAsync(
        int playlistId,
        IProgress<PlaylistGenerationProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool topUp = false)
    {
        var clock = Stopwatch.StartNew();
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var playlist = await db.Playlists
            .Include(p => p.DynamicConfig).ThenInclude(c => c!.Seeds)
            .FirstOrDefaultAsync(p => p.Id == playlistId, cancellationToken)
            ?? throw new InvalidOperationException($"Playlist {playlistId} was not found.");
        var config = playlist.DynamicConfig;
        if (playlist.PlaylistType != PlaylistTypes.Dynamic || config is null)
            throw new InvalidOperationException($"Playlist '{playlist.Name}' is not a dynamic playlist.");

        progress?.Report(new("Building the seed profile..."));
        var seed = await _seedProfiles.BuildAsync(config, cancellationToken);
        if (seed.SeedTrackIds.Count == 0)
        {
            progress?.Report(new("No library tracks match this playlist's seeds.", IsNoMatch: true));
            return 0;
        }

        var existing = await db.PlaylistTracks.Where(pt => pt.PlaylistId == playlistId)
            .OrderBy(pt => pt.Position).ToListAsync(cancellationToken);
        var kept = topUp ? existing : existing.Where(pt => pt.UserAdded).ToList();
        var keptIds = kept.Select(pt => pt.TrackId).ToHashSet();
        var excludedIds = (await db.DynamicPlaylistExcludedTracks.Where(e => e.PlaylistId == playlistId)
            .Select(e => e.TrackId).ToListAsync(cancellationToken)).ToHashSet();

        progress?.Report(new("Loading candidate tracks..."));
        var library = await SeedProfileBuilder.WithTags(db.Tracks.AsNoTracking())
            .Where(t => !t.IsHidden)
            .ToListAsync(cancellationToken);
        var candidates = FilterCandidates(library, config, seed, keptIds, excludedIds);

        var mode = config.AiMatchingMode ?? "Assist";
        var useAi = _matching is not null && !mode.Equals("Off", StringComparison.OrdinalIgnoreCase);
        var seedStyles = seed.GenreWeights.Keys.Concat(seed.SubgenreWeights.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        IReadOnlyDictionary<int, IReadOnlyList<string>> aiStyles = new Dictionary<int, IReadOnlyList<string>>();
        if (useAi)
        {
            var unresolved = candidates.Where(c => !StyleEligibility.IsEligible(seed, c)).ToList();
            if (unresolved.Count > 0)
            {
                progress?.Report(new("Classifying track styles..."));
                aiStyles = await _matching!.ClassifyStylesAsync(seedStyles, unresolved.Select(t => ToMatchingTrack(t, 0)).ToList(), cancellationToken);
            }
        }
        var eligible = candidates.Where(c => StyleEligibility.IsEligible(seed, c, aiStyles.GetValueOrDefault(c.Id))).ToList();

        var scored = new List<(Track Track, double Score)>(eligible.Count);
        for (var i = 0; i < eligible.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            scored.Add((eligible[i], _calculator.Compute(seed, eligible[i], config).OverallScore));
            if (progress is not null && (i % 250 == 0 || i == eligible.Count - 1))
                progress.Report(new($"Scoring {eligible.Count:N0} candidates...", i + 1, eligible.Count));
        }

        var minimum = config.MinSimilarityThreshold;
        var passing = scored.Where(s => s.Score >= minimum).ToList();
        var aiReview = useAi && mode.Equals("Review", StringComparison.OrdinalIgnoreCase);
        if (aiReview)
            passing = await ReviewAsync(passing, seedStyles, minimum, progress, cancellationToken);

        var limit = config.ResultLimit > 0 ? config.ResultLimit : playlist.MaxTrackCount > 0 ? playlist.MaxTrackCount : DefaultResultLimit;
        var needed = Math.Max(0, limit - kept.Count);
        var selected = Diversify(passing, limit).Take(needed).ToList();

        var history = await WriteAsync(db, playlist, config, existing, kept, selected, topUp, clock, cancellationToken);
        if (config.GenerateAiPlaylistNotes && _curation is not null)
            await CurateAsync(db, playlist, history, progress, cancellationToken);

        var guidance = PlaylistMatchGuidance.Build(limit, kept.Count, selected.Count, minimum, scored.Select(s => s.Score).ToList(), aiReview);
        if (kept.Count + selected.Count == 0)
            progress?.Report(new(guidance ?? $"No tracks met {minimum}% similarity.", IsNoMatch: true));
        else if (guidance is not null)
            progress?.Report(new(guidance, IsUnderfilled: true));
        else
            progress?.Report(new($"Added {selected.Count:N0} tracks.", limit, limit));

        _logger?.LogInformation("Generated playlist {Id}: {Added} added, {Kept} kept, {Eligible} eligible, {Ms} ms",
            playlistId, selected.Count, kept.Count, eligible.Count, clock.ElapsedMilliseconds);
        return selected.Count;
    }

    /// <summary>
    /// Applies the hard filters: excluded and already-placed tracks, explicit seeds, live tracks,
    /// language, era, top tracks and the tag constraints.
    /// </summary>
    private static List<Track> FilterCandidates(
        List<Track> library, DynamicPlaylistConfig config, SeedProfile seed, HashSet<int> keptIds, HashSet<int> excludedIds)
    {
        var constraints = new TagConstraints(config);
        HashSet<int>? topTracks = null;
        if (config.RequireTopTracksOnly)
        {
            var perArtist = config.TopTracksThreshold > 0 ? config.TopTracksThreshold : DefaultTopTracksPerArtist;
            topTracks = library.Where(t => t.PlayCount > 0)
                .GroupBy(t => SeedProfileBuilder.NormalizeArtistName(t.Artist))
                .SelectMany(g => g.OrderByDescending(t => t.PlayCount).Take(perArtist))
                .Select(t => t.Id).ToHashSet();
        }

        return library.Where(t =>
                !keptIds.Contains(t.Id)
                && !excludedIds.Contains(t.Id)
                && !seed.ExplicitSeedTrackIds.Contains(t.Id)
                && !(config.ExcludeLiveTracks && t.IsLive)
                && (string.IsNullOrWhiteSpace(config.RequiredLanguage)
                    || string.Equals(t.Language, config.RequiredLanguage, StringComparison.OrdinalIgnoreCase))
                && (config.EraStartYear is null || t.Year >= config.EraStartYear)
                && (config.EraEndYear is null || t.Year <= config.EraEndYear)
                && (topTracks is null || topTracks.Contains(t.Id))
                && constraints.Allows(t))
            .ToList();
    }

    /// <summary>
    /// Sends the borderline passing tracks to AI Review: a rejected track is dropped, and the
    /// adjustment moves the others' scores.
    /// </summary>
    private async Task<List<(Track Track, double Score)>> ReviewAsync(
        List<(Track Track, double Score)> passing, IReadOnlyCollection<string> seedStyles, int minimum,
        IProgress<PlaylistGenerationProgress>? progress, CancellationToken ct)
    {
        var borderline = passing.Where(p => p.Score < minimum + ReviewBand)
            .OrderBy(p => p.Score).Select(p => ToMatchingTrack(p.Track, p.Score)).ToList();
        if (borderline.Count == 0)
            return passing;
        progress?.Report(new("Reviewing borderline tracks..."));
        var verdicts = await _matching!.ReviewAsync(seedStyles, borderline, ct);
        return passing
            .Where(p => !verdicts.TryGetValue(p.Track.Id, out var v) || v.Include)
            .Select(p => verdicts.TryGetValue(p.Track.Id, out var v) ? (p.Track, p.Score + v.Adjustment) : p)
            .ToList();
    }

    /// <summary>
    /// Best scores first, one copy of each artist and title, and no artist holding more than a
    /// tenth of the playlist (at least two tracks).
    /// </summary>
    private static IEnumerable<(Track Track, double Score)> Diversify(List<(Track Track, double Score)> passing, int limit)
    {
        var maxPerArtist = Math.Max(2, (int)Math.Ceiling(limit / 10.0));
        var perArtist = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var titles = new HashSet<(string, string)>();
        foreach (var item in passing.OrderByDescending(p => p.Score).ThenBy(p => p.Track.Id))
        {
            var artist = SeedProfileBuilder.NormalizeArtistName(item.Track.Artist);
            var title = (item.Track.Title ?? string.Empty).Trim().ToLowerInvariant();
            if (title.Length > 0 && !titles.Add((artist, title)))
                continue;
            var count = perArtist.GetValueOrDefault(artist);
            if (artist.Length > 0 && count >= maxPerArtist)
                continue;
            perArtist[artist] = count + 1;
            yield return item;
        }
    }

    private static async Task<PlaylistGenerationHistory> WriteAsync(
        PelvaZoDbContext db, Playlist playlist, DynamicPlaylistConfig config, List<PlaylistTrack> existing,
        List<PlaylistTrack> kept, List<(Track Track, double Score)> selected, bool topUp, Stopwatch clock, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        if (!topUp)
            db.PlaylistTracks.RemoveRange(existing.Except(kept));
        // Positions are unique per playlist, so the kept rows move out of the way before they are
        // numbered from 0 again.
        for (var i = 0; i < kept.Count; i++)
            kept[i].Position = 1_000_000 + i;
        await db.SaveChangesAsync(ct);
        for (var i = 0; i < kept.Count; i++)
            kept[i].Position = i;
        for (var i = 0; i < selected.Count; i++)
        {
            db.PlaylistTracks.Add(new PlaylistTrack
            {
                PlaylistId = playlist.Id,
                TrackId = selected[i].Track.Id,
                Position = kept.Count + i,
                SimilarityScore = Math.Round(selected[i].Score, 2),
                UserAdded = false,
                AddedAt = now,
            });
        }

        config.LastGeneratedAt = now;
        playlist.UpdatedAt = now;
        var scores = selected.Select(s => s.Score).ToList();
        var history = new PlaylistGenerationHistory
        {
            PlaylistId = playlist.Id,
            GeneratedAt = now,
            ConfigSnapshot = Snapshot(config, topUp),
            TrackCount = kept.Count + selected.Count,
            AvgSimilarityScore = scores.Count > 0 ? Math.Round(scores.Average(), 2) : null,
            MinSimilarityScore = scores.Count > 0 ? (int)Math.Floor(scores.Min()) : null,
            MaxSimilarityScore = scores.Count > 0 ? (int)Math.Ceiling(scores.Max()) : null,
            GenerationDurationMs = (int)clock.ElapsedMilliseconds,
        };
        db.PlaylistGenerationHistories.Add(history);
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return history;
    }

    /// <summary>
    /// Runs AI curation after the tracks are saved and records its outcome on the history row;
    /// a curation failure never undoes the generated tracks.
    /// </summary>
    private async Task CurateAsync(
        PelvaZoDbContext db, Playlist playlist, PlaylistGenerationHistory history,
        IProgress<PlaylistGenerationProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new("Writing AI playlist notes..."));
        AiPlaylistCurationGenerationResult result;
        try
        {
            result = await _curation!.GenerateAndStoreAsync(playlist.Id, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "AI curation failed for playlist {Id}", playlist.Id);
            result = new(AiPlaylistCurationStatus.Failed, ex.Message);
        }

        await db.Entry(playlist).ReloadAsync(ct);
        history.AiCurationStatus = result.Status.ToString();
        history.AiCurationProviderName = result.ProviderName;
        history.AiCurationMessage = result.Message is { Length: > 500 } message ? message[..500] : result.Message;
        if (result.Status == AiPlaylistCurationStatus.Generated)
        {
            history.AiGeneratedDescription = playlist.AiGeneratedDescription;
            history.AiGeneratedCurationHintsJson = playlist.AiGeneratedCurationHintsJson;
        }
        await db.SaveChangesAsync(ct);
    }

    private static PlaylistMatchingTrack ToMatchingTrack(Track track, double score) => new(
        track.Id,
        track.Title ?? string.Empty,
        track.Artist ?? string.Empty,
        track.Album,
        track.Genres.Select(g => g.Genre).ToList(),
        track.Subgenres.Select(s => s.Subgenre).ToList(),
        track.Moods.Select(m => m.Mood).ToList(),
        score);

    private static string Snapshot(DynamicPlaylistConfig c, bool topUp) => JsonSerializer.Serialize(new
    {
        c.ResultLimit,
        c.MinSimilarityThreshold,
        c.AiMatchingMode,
        TopUp = topUp,
        Weights = new
        {
            c.WeightGenre, c.WeightSubgenre, c.WeightTone, c.WeightMood, c.WeightVocal,
            c.WeightEra, c.WeightTempo, c.WeightInstrumentation, c.WeightLyrical, c.WeightProduction,
        },
        c.RequiredGenres, c.ExcludedGenres, c.RequiredSubgenres, c.ExcludedSubgenres,
        c.RequiredMoods, c.ExcludedMoods, c.RequiredThemes, c.ExcludedThemes,
        c.RequiredInstruments, c.ExcludedInstruments, c.RequiredVocalTypes, c.RequiredProductionStyles,
        c.EraStartYear, c.EraEndYear, c.RequiredLanguage, c.RequireTopTracksOnly, c.TopTracksThreshold,
        c.ExcludeLiveTracks, c.GenerateAiPlaylistNotes,
        Seeds = c.Seeds.Select(s => new { s.SeedType, s.SeedValue, s.SeedTrackId }),
    });
}
