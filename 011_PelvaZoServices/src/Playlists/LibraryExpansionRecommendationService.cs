/*
 * Suggests artists and albums to add to a playlist from two sources and stores them for the user
 * to review. GenerateRecommendationsAsync loads the playlist and its tracks and runs
 * FindSimilarAsync over the similarity cache, then DiscoverAsync through the configured provider.
 * It passes each source's list to StoreAsync, which only stages inserts and status changes on the
 * shared context, so one SaveChangesAsync at the end writes both sources together. Recommendations
 * move from pending to saved or dismissed through ReviewRecommendationAsync, or to stale when a
 * later run no longer gives them; the read methods list them for a playlist.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.Playlists.AiProviders;
using PelvaZo.Services.SimilarityEngine;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.Playlists;

/// <summary>
/// Suggests artists and albums to grow a playlist from: the library's own, whose tracks the
/// similarity cache finds closest to the playlist's tracks ("library-similarity"), and new ones the
/// configured AI provider's Expand Library discovery names ("external-discovery"). Nothing is added
/// to the playlist or the library; the user saves or dismisses each suggestion.
/// </summary>
public sealed class LibraryExpansionRecommendationService : ILibraryExpansionRecommendationService
{
    /// <summary>
    /// Review statuses are plain strings: "pending", "saved", "dismissed" and "stale", the last one
    /// set only by StoreAsync.
    /// </summary>
    private const string Pending = "pending";
    private const string SimilaritySource = "library-similarity";
    private const string DiscoverySource = "external-discovery";
    /// <summary>Cached pairs scoring below this overall similarity support no suggestion.</summary>
    private const int MinimumSimilarity = 40;
    /// <summary>
    /// The artist list and the album list from the similarity cache are each capped at this many
    /// entries, so one run stores at most six such recommendations.
    /// </summary>
    private const int RecommendationsPerType = 3;
    /// <summary>
    /// Only the first 25 playlist tracks by position are sent to the discovery provider as samples.
    /// </summary>
    private const int MaxSampleTracks = 25;
    /// <summary>
    /// The discovery request lists at most this many of the library's most frequent artists and
    /// albums.
    /// </summary>
    private const int MaxKnownItems = 200;
    /// <summary>
    /// Progress reports run from 0 to 3: similarity, discovery, saving, then completed at 3 of 3.
    /// </summary>
    private const int Steps = 3;

    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly IReadOnlyDictionary<string, ILibraryExpansionDiscoveryProvider> _providers;
    private readonly IAiUsageCapService? _capService;
    private readonly ILogger<LibraryExpansionRecommendationService>? _logger;

    public LibraryExpansionRecommendationService(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        IEnumerable<ILibraryExpansionDiscoveryProvider> providers,
        IAiUsageCapService? capService = null,
        ILogger<LibraryExpansionRecommendationService>? logger = null)
    {
        _contextFactory = contextFactory;
        // Providers are looked up by name ignoring case; ToDictionary throws if two providers
        // share a name.
        _providers = providers.ToDictionary(p => p.ProviderName, StringComparer.OrdinalIgnoreCase);
        _capService = capService;
        _logger = logger;
    }

    /// <summary>
    /// Stores the recommendations of both sources and returns the playlist's pending ones; the last
    /// progress report says what each source gave. A source that answered replaces its pending
    /// recommendations (those it no longer gives become stale); what was saved or dismissed is not
    /// suggested again. The discovery is not asked again for an input it already answered.
    /// Throws InvalidOperationException for an unknown playlist.
    /// </summary>
    public async Task<IReadOnlyList<LibraryExpansionRecommendation>> GenerateRecommendationsAsync(
        int playlistId,
        IProgress<AiBackgroundTaskProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The one context is passed to every step, and nothing is written before the
        // SaveChangesAsync below.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var playlist = await db.Playlists.AsNoTracking()
            .Include(p => p.DynamicConfig).ThenInclude(c => c!.Seeds)
            .FirstOrDefaultAsync(p => p.Id == playlistId, cancellationToken)
            ?? throw new InvalidOperationException($"Playlist {playlistId} was not found.");
        // The tracks stay in playlist order, which decides which tracks DiscoverAsync takes as
        // samples.
        var tracks = await db.PlaylistTracks.AsNoTracking()
            .Where(pt => pt.PlaylistId == playlistId)
            .OrderBy(pt => pt.Position)
            .Select(pt => pt.Track)
            .ToListAsync(cancellationToken);
        // An empty playlist stores nothing and leaves its existing pending recommendations
        // untouched.
        if (tracks.Count == 0)
        {
            progress?.Report(new("completed", Steps, Steps, "The playlist has no tracks to expand from."));
            return [];
        }

        progress?.Report(new("similarity", 0, Steps, "Reading the library's similarity to this playlist..."));
        var similar = await FindSimilarAsync(db, playlistId, tracks, cancellationToken);
        // The similarity source always counts as having answered, so even an empty result makes
        // all of its pending recommendations stale.
        var similarCount = await StoreAsync(db, playlistId, SimilaritySource, similar, cancellationToken);

        progress?.Report(new("discovery", 1, Steps, "Asking the AI provider for external discoveries..."));
        var (discovered, discoveryMessage) = await DiscoverAsync(db, playlist, tracks, cancellationToken);
        // When discovery gives no list, StoreAsync is not called for it and its earlier pending
        // recommendations stay as they are.
        var discoveredCount = discovered is null ? 0 : await StoreAsync(db, playlistId, DiscoverySource, discovered, cancellationToken);

        progress?.Report(new("saving", 2, Steps, "Saving recommendations..."));
        // This single save writes both sources' new rows and stale marks.
        await db.SaveChangesAsync(cancellationToken);

        var summary = similarCount > 0
            ? $"{similarCount} in-library recommendation{(similarCount == 1 ? "" : "s")} to review."
            : "No in-library recommendations: the similarity cache holds no close matches for this playlist's tracks outside it.";
        // A discovery message, when there is one, replaces the discovery count; otherwise 1 gives
        // "1 external discovery" and 2 gives "2 external discoveries".
        progress?.Report(new("completed", Steps, Steps, $"{summary} {discoveryMessage ?? $"{discoveredCount} external discover{(discoveredCount == 1 ? "y" : "ies")} to review."}"));
        // This reads through a fresh context after the save and returns every pending
        // recommendation of the playlist, including unchanged ones from earlier runs.
        return await GetPendingRecommendationsAsync(playlistId, cancellationToken);
    }

    public async Task<IReadOnlyList<LibraryExpansionRecommendation>> GetPendingRecommendationsAsync(
        int playlistId,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Highest confidence first; the Id keeps the order stable among equal confidences.
        return await db.LibraryExpansionRecommendations.AsNoTracking()
            .Where(r => r.PlaylistId == playlistId && r.ReviewStatus == Pending)
            .OrderByDescending(r => r.NormalizedConfidence).ThenBy(r => r.Id)
            .ToListAsync(cancellationToken);
    }

    /// <summary>Every status, the latest suggested or reviewed first.</summary>
    public async Task<IReadOnlyList<LibraryExpansionRecommendation>> GetRecentRecommendationsAsync(
        int playlistId,
        int limit = 12,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // A stale recommendation also gets ReviewedAt, so one made stale by the latest run sorts
        // near the top.
        return await db.LibraryExpansionRecommendations.AsNoTracking()
            .Where(r => r.PlaylistId == playlistId)
            .OrderByDescending(r => r.ReviewedAt ?? r.CreatedAt).ThenByDescending(r => r.Id)
            .Take(limit)
            .ToListAsync(cancellationToken);
    }

    /// <summary>Only a pending recommendation is saved or dismissed.</summary>
    public async Task<bool> ReviewRecommendationAsync(
        int recommendationId,
        bool save,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The query is tracked so the status change below is saved; a second review of the same
        // recommendation finds nothing and returns false.
        var recommendation = await db.LibraryExpansionRecommendations
            .FirstOrDefaultAsync(r => r.Id == recommendationId && r.ReviewStatus == Pending, cancellationToken);
        if (recommendation is null)
            return false;
        recommendation.ReviewStatus = save ? "saved" : "dismissed";
        recommendation.ReviewedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// The artists the playlist lacks and the albums it holds nothing of, among the library tracks
    /// the similarity cache pairs with its tracks, best supported first: each with its best match
    /// as the sample track, the number of supporting pairs and their average score.
    /// </summary>
    private static async Task<List<LibraryExpansionRecommendation>> FindSimilarAsync(
        PelvaZoDbContext db, int playlistId, List<Track> tracks, CancellationToken ct)
    {
        var ids = tracks.Select(t => t.Id).ToList();
        // Only pairs with exactly one side in the playlist are kept, and each is turned so Own is
        // the playlist track and Other is the library track. For example, a row pairing playlist
        // track 12 with track 80 gives Pair(12, 80, score) whichever side 12 is on. Only rows with
        // cache version 4 and a score of at least 40 are read.
        var pairs = await db.SongSimilarityCache.AsNoTracking()
            .Where(c => c.CacheVersion == 4 && c.OverallSimilarityScore >= MinimumSimilarity
                        && (ids.Contains(c.TrackAId) || ids.Contains(c.TrackBId))
                        && !(ids.Contains(c.TrackAId) && ids.Contains(c.TrackBId)))
            .Select(c => new Pair(
                ids.Contains(c.TrackAId) ? c.TrackAId : c.TrackBId,
                ids.Contains(c.TrackAId) ? c.TrackBId : c.TrackAId,
                c.OverallSimilarityScore!.Value))
            .ToListAsync(ct);
        var otherIds = pairs.Select(p => p.Other).Distinct().ToList();
        // Hidden tracks and tracks without an artist are dropped, and the pairs that pointed at
        // them go with them.
        var others = await db.Tracks.AsNoTracking()
            .Where(t => otherIds.Contains(t.Id) && !t.IsHidden && t.Artist != null)
            .ToDictionaryAsync(t => t.Id, ct);
        var own = tracks.ToDictionary(t => t.Id);
        var found = pairs.Where(p => others.ContainsKey(p.Other)).ToList();

        static string Artist(Track t) => SeedProfileBuilder.NormalizeArtistName(t.Artist);
        // An album key is the trimmed, lowercased title, a newline, then the normalized album
        // artist or, failing that, the artist, so equal titles by different artists stay apart.
        static string AlbumKey(Track t) => $"{t.Album!.Trim().ToLowerInvariant()}\n{SeedProfileBuilder.NormalizeArtistName(t.AlbumArtist ?? t.Artist)}";
        var ownArtists = tracks.Select(Artist).ToHashSet();
        // Playlist tracks without an album title add no key, so they never hide an album.
        var ownAlbums = tracks.Where(t => !string.IsNullOrWhiteSpace(t.Album)).Select(AlbumKey).ToHashSet();

        // Each group becomes one recommendation: the highest-scoring pair gives the sample track
        // and the closest playlist track. Confidence is the average score scaled by min(1, matches
        // / 3); for example an average of 60 over 2 pairs gives 40, and 3 or more pairs give 60.
        // "more" counts the other distinct playlist tracks in the group.
        LibraryExpansionRecommendation Build(string type, string? album, IGrouping<string, Pair> group)
        {
            var best = group.MaxBy(p => p.Score)!;
            var sample = others[best.Other];
            var average = group.Average(p => p.Score);
            var matches = group.Count();
            var closest = own[best.Own];
            // One library track paired with several playlist tracks adds several matches, which is
            // why distinct playlist tracks are counted here.
            var more = group.Select(p => p.Own).Distinct().Count() - 1;
            return new LibraryExpansionRecommendation
            {
                PlaylistId = playlistId,
                RecommendationType = type,
                ArtistName = type == "album" ? sample.AlbumArtist ?? sample.Artist! : sample.Artist!,
                AlbumTitle = album,
                SampleTrackId = sample.Id,
                SampleTrackTitle = sample.Title,
                AverageSimilarity = Math.Round(average, 1),
                MatchCount = matches,
                NormalizedConfidence = (int)Math.Round(average * Math.Min(1, matches / 3.0)),
                SeedSummary = $"Closest to \"{closest.Title}\" by {closest.Artist}" + (more > 0 ? $" and {more} more playlist track{(more == 1 ? "" : "s")}" : ""),
                ExplanationText = $"{matches} cached similarity match{(matches == 1 ? "" : "es")} with this playlist's tracks, {average:0}% on average; "
                    + (type == "album" ? "none of the album's tracks is" : $"no track by {sample.Artist} is") + " in the playlist yet.",
                InputSnapshotHash = AiPersistenceConventions.ComputeInputSnapshotHash(group.OrderBy(p => p.Own).ThenBy(p => p.Other), default),
                RecommendationSource = SimilaritySource,
                ReviewStatus = Pending,
                CreatedAt = DateTime.UtcNow,
            };
        }

        // Artists are grouped by normalized name and only those absent from the playlist are kept.
        var artists = found.Where(p => !ownArtists.Contains(Artist(others[p.Other])))
            .GroupBy(p => Artist(others[p.Other]))
            .Select(g => Build("artist", null, g));
        // An album counts as new when the playlist holds none of its tracks, even if the playlist
        // has its artist; its display title is the trimmed title of the group's first pair.
        var albums = found.Where(p => !string.IsNullOrWhiteSpace(others[p.Other].Album) && !ownAlbums.Contains(AlbumKey(others[p.Other])))
            .GroupBy(p => AlbumKey(others[p.Other]))
            .Select(g => Build("album", others[g.First().Other].Album!.Trim(), g));
        // The two lists are ranked and capped separately, and the artists come first.
        return Best(artists).Concat(Best(albums)).ToList();

        // Ties on confidence fall to average similarity, then to artist name ignoring case.
        static IEnumerable<LibraryExpansionRecommendation> Best(IEnumerable<LibraryExpansionRecommendation> items) => items
            .OrderByDescending(r => r.NormalizedConfidence).ThenByDescending(r => r.AverageSimilarity)
            .ThenBy(r => r.ArtistName, StringComparer.OrdinalIgnoreCase)
            .Take(RecommendationsPerType);
    }

    /// <summary>
    /// Asks the configured provider's discovery about the playlist's seeds and sample tracks, with
    /// the library's artists and albums as known. The recommendations are null, with a message
    /// saying why, when no provider answered or the answer for this input is already stored.
    /// </summary>
    private async Task<(List<LibraryExpansionRecommendation>? Recommendations, string? Message)> DiscoverAsync(
        PelvaZoDbContext db, Playlist playlist, List<Track> tracks, CancellationToken ct)
    {
        // The provider settings come from the first preferences row by Id.
        var prefs = await db.UserPreferences.AsNoTracking().OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
        var providerContext = AiProviderContext.FromPreferences(prefs);
        var providerName = providerContext.ProviderName;
        var provider = string.IsNullOrEmpty(providerName) || providerName.Equals("none", StringComparison.OrdinalIgnoreCase)
            ? new UnsupportedLibraryExpansionDiscoveryProvider("none")
            : _providers.GetValueOrDefault(providerName) ?? new UnsupportedLibraryExpansionDiscoveryProvider(providerName);

        // Artists are counted by their raw stored text, most tracks first, with ties broken by
        // name.
        var knownArtists = await db.Tracks.AsNoTracking().Where(t => !t.IsHidden && t.Artist != null)
            .GroupBy(t => t.Artist!).OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
            .Select(g => g.Key).Take(MaxKnownItems).ToListAsync(ct);
        // Albums are grouped by title alone, so equal titles by different artists are counted as
        // one.
        var knownAlbums = await db.Tracks.AsNoTracking().Where(t => !t.IsHidden && t.Album != null)
            .GroupBy(t => t.Album!).OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
            .Select(g => g.Key).Take(MaxKnownItems).ToListAsync(ct);
        // Seeds without a value are left out, and missing sample fields are sent as empty strings.
        var request = new LibraryExpansionDiscoveryRequest(
            playlist.Name,
            (playlist.DynamicConfig?.Seeds ?? [])
                .Where(s => !string.IsNullOrWhiteSpace(s.SeedValue))
                .Select(s => new LibraryExpansionDiscoverySeed(s.SeedType, s.SeedValue!))
                .ToList(),
            tracks.Take(MaxSampleTracks)
                .Select(t => new LibraryExpansionDiscoveryTrackSample(t.Title ?? string.Empty, t.Artist ?? string.Empty, t.Album ?? string.Empty))
                .ToList(),
            knownArtists,
            knownAlbums);
        // The hash covers the request together with the provider context, so a change to the
        // playlist, the library's top artists or albums, or the provider settings gives a new
        // hash.
        var hash = AiPersistenceConventions.ComputeInputSnapshotHash(request, providerContext);
        // A stored discovery row with this hash stops the call whatever its status, so dismissing
        // every item of an answer does not cause the provider to be asked again.
        if (await db.LibraryExpansionRecommendations.AnyAsync(r => r.PlaylistId == playlist.Id
                && r.RecommendationSource == DiscoverySource && r.InputSnapshotHash == hash, ct))
            return (null, "External discovery already answered for this playlist as it is.");

        // Only a real provider is checked against its usage cap, and only when a cap service is
        // present; any result other than Allowed is shown in the message.
        if (provider is not UnsupportedLibraryExpansionDiscoveryProvider && _capService is not null
            && await _capService.CheckCapAsync(provider.ProviderName, ct) is not CapCheckResult.Allowed and var cap)
            return (null, $"External discovery skipped: the {provider.ProviderName} usage cap is reached ({cap}).");

        LibraryExpansionDiscoveryProviderResult result;
        try
        {
            // Cancellation passes through; any other exception becomes a message and the run goes
            // on with the similarity results.
            result = await provider.GenerateAsync(request, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger?.LogWarning(ex, "Library expansion discovery via {Provider} failed for playlist {Id}", provider.ProviderName, playlist.Id);
            return (null, $"External discovery failed: {ex.Message}");
        }
        // An unavailable answer returns before usage is recorded, so it does not count against the
        // cap.
        if (result.Status == LibraryExpansionDiscoveryProviderStatus.Unavailable)
            return (null, result.Message ?? "External discovery is unavailable.");
        // Usage is recorded for failed, empty and successful answers alike.
        if (_capService is not null)
            await _capService.RecordCallAsync(provider.ProviderName, "library-expansion-discovery", ct: ct);
        if (result.Status == LibraryExpansionDiscoveryProviderStatus.Failed)
            return (null, $"External discovery failed: {result.Message}");
        if (result.Status == LibraryExpansionDiscoveryProviderStatus.NoRecommendations)
            return (null, result.Message ?? "External discovery returned no usable recommendations.");

        var now = DateTime.UtcNow;
        // A successful answer with a null list still gives an empty list, so StoreAsync runs and
        // makes the source's pending discoveries stale. All rows of one answer share the hash and
        // the timestamp.
        return ((result.Recommendations?.Recommendations ?? []).Select(s => new LibraryExpansionRecommendation
        {
            PlaylistId = playlist.Id,
            RecommendationType = s.RecommendationType,
            ArtistName = s.ArtistName,
            AlbumTitle = s.AlbumTitle,
            MatchCount = s.SupportingSignalCount,
            NormalizedConfidence = s.NormalizedConfidence,
            ExternalRecommendedTrackTitle = s.RecommendedTrackTitle,
            ExternalDescriptorSummary = s.DescriptorSummary,
            SeedSummary = s.SeedSummary,
            ExplanationText = s.Explanation,
            ProviderName = string.IsNullOrWhiteSpace(result.ProviderName) ? provider.ProviderName : result.ProviderName,
            InputSnapshotHash = hash,
            RecommendationSource = DiscoverySource,
            ReviewStatus = Pending,
            CreatedAt = now,
        }).ToList(), null);
    }

    /// <summary>
    /// Adds the source's recommendations that are new (an unchanged pending one stays as it is,
    /// and a saved or dismissed artist or album is left out) and makes the source's other pending
    /// ones stale; returns how many of the source's recommendations are pending now.
    /// </summary>
    private static async Task<int> StoreAsync(
        PelvaZoDbContext db, int playlistId, string source, List<LibraryExpansionRecommendation> recommendations, CancellationToken ct)
    {
        // The query is tracked and covers every status, because the loop below must see saved and
        // dismissed rows and may change pending ones.
        var stored = await db.LibraryExpansionRecommendations
            .Where(r => r.PlaylistId == playlistId && r.RecommendationSource == source)
            .ToListAsync(ct);
        // Type must match exactly, while artist and album compare ignoring case, and two null
        // albums count as equal.
        bool Same(LibraryExpansionRecommendation a, LibraryExpansionRecommendation b) =>
            a.RecommendationType == b.RecommendationType
            && string.Equals(a.ArtistName, b.ArtistName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.AlbumTitle, b.AlbumTitle, StringComparison.OrdinalIgnoreCase);

        var current = new List<LibraryExpansionRecommendation>();
        foreach (var recommendation in recommendations)
        {
            // Only saved or dismissed rows block a suggestion; a stale one does not, so a
            // suggestion that returns is added again as a new pending row.
            if (stored.Any(r => Same(r, recommendation) && r.ReviewStatus is "saved" or "dismissed"))
                continue;
            // A pending row with the same item but another hash is not reused: the new row is
            // added and the old one turns stale below.
            var unchanged = stored.FirstOrDefault(r => Same(r, recommendation) && r.ReviewStatus == Pending
                                                       && r.InputSnapshotHash == recommendation.InputSnapshotHash);
            if (unchanged is null)
                db.LibraryExpansionRecommendations.Add(recommendation);
            current.Add(unchanged ?? recommendation);
        }
        // Contains compares by reference, so a stored row stays pending only if it was reused as
        // unchanged in the loop.
        foreach (var stale in stored.Where(r => r.ReviewStatus == Pending && !current.Contains(r)))
        {
            stale.ReviewStatus = "stale";
            stale.ReviewedAt = DateTime.UtcNow;
        }
        // The count includes the unchanged rows that were kept, not only the added ones.
        return current.Count;
    }

    /// <summary>
    /// Own is the playlist track id, Other the library track id outside the playlist, and Score the
    /// cached overall similarity.
    /// </summary>
    private sealed record Pair(int Own, int Other, int Score);
}
