/*
 * Flags tracks that look like duplicates of tracks already in a playlist, by fuzzy title and
 * artist similarity plus a duration tolerance. CheckAsync and CheckManyAsync load candidates and
 * playlist contents through a fresh database context per call, then hand them to the shared
 * Evaluate. FindIntraPlaylistDuplicatesAsync reuses Evaluate over one playlist in position order
 * to pair later copies with earlier ones. Titles and artists are normalized before comparison, and
 * two tiers of thresholds decide Definite versus Probable.
 */
using System.Text.RegularExpressions;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.LibraryBrowsing;
using PelvaZo.Data;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.Playlists;

public sealed class TrackDuplicateDetectionService : IDuplicateTrackDetectionService
{
    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;

    public TrackDuplicateDetectionService(IDbContextFactory<PelvaZoDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<DuplicateCheckResult> CheckAsync(int playlistId, int trackId, CancellationToken ct = default)
    {
        var ctx = await _contextFactory.CreateDbContextAsync(ct);
        try
        {
            // A missing track yields None rather than an error.
            var candidate = await ctx.Tracks.FindAsync(new object[] { trackId }, ct);
            if (candidate is null)
                return new DuplicateCheckResult { TrackId = trackId, Confidence = DuplicateConfidence.None };

            // Excludes rows with the candidate's own id, so a track already in the playlist is not
            // reported as a duplicate of itself.
            var existingTracks = await ctx.PlaylistTracks
                .Where(pt => pt.PlaylistId == playlistId && pt.TrackId != trackId)
                .Select(pt => pt.Track)
                .ToListAsync(ct);

            return Evaluate(candidate, existingTracks);
        }
        finally
        {
            await ctx.DisposeAsync();
        }
    }

    public async Task<IReadOnlyList<DuplicateCheckResult>> CheckManyAsync(
        int playlistId,
        IEnumerable<int> trackIds,
        CancellationToken ct = default)
    {
        // The input is materialized once so it can be counted, reused in both queries and iterated
        // for output order.
        var idList = trackIds.ToList();
        // Empty input returns before any database context is opened.
        if (idList.Count == 0) return [];

        var ctx = await _contextFactory.CreateDbContextAsync(ct);
        try
        {
            var candidates = await ctx.Tracks
                .Where(t => idList.Contains(t.Id))
                .ToListAsync(ct);

            // Excludes every requested id, so the candidates are compared only with the rest of
            // the playlist and never with each other.
            var existingTracks = await ctx.PlaylistTracks
                .Where(pt => pt.PlaylistId == playlistId && !idList.Contains(pt.TrackId))
                .Select(pt => pt.Track)
                .ToListAsync(ct);

            // Output keeps input order, one result per requested id, including repeated ids.
            var results = new List<DuplicateCheckResult>(idList.Count);
            foreach (var id in idList)
            {
                var candidate = candidates.FirstOrDefault(t => t.Id == id);
                if (candidate is null)
                {
                    results.Add(new DuplicateCheckResult { TrackId = id, Confidence = DuplicateConfidence.None });
                    continue;
                }

                results.Add(Evaluate(candidate, existingTracks));
            }

            return results;
        }
        finally
        {
            await ctx.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns the strongest tier found; Matches holds every existing track in that tier, and the
    /// reason text describes only the first one.
    /// </summary>
    private static DuplicateCheckResult Evaluate(Track candidate, List<Track> existingTracks)
    {
        // Without both a title and an artist there is nothing to compare, so the result is None.
        if (string.IsNullOrWhiteSpace(candidate.Title) || string.IsNullOrWhiteSpace(candidate.Artist))
            return new DuplicateCheckResult { TrackId = candidate.Id, Confidence = DuplicateConfidence.None };

        var normCandidateTitle = NormalizeTitle(candidate.Title);
        var normCandidateArtist = NormalizeArtist(candidate.Artist);

        var definiteMatches = new List<Track>();
        var probableMatches = new List<Track>();

        foreach (var existing in existingTracks)
        {
            if (string.IsNullOrWhiteSpace(existing.Title) || string.IsNullOrWhiteSpace(existing.Artist))
                continue;

            var titleScore = FuzzyMatcher.JaroWinkler(normCandidateTitle, NormalizeTitle(existing.Title));
            var artistScore = FuzzyMatcher.JaroWinkler(normCandidateArtist, NormalizeArtist(existing.Artist));
            // A missing duration counts as 0, so two tracks with no duration differ by 0 ms, while
            // a missing duration against a 200,000 ms track differs by 200,000 ms.
            var delta = Math.Abs((candidate.DurationMs ?? 0) - (existing.DurationMs ?? 0));

            // The definite tier is checked first, so a track meeting both tiers lands only in
            // definiteMatches.
            if (titleScore >= DefiniteTitleThreshold && artistScore >= DefiniteArtistThreshold && delta <= DefiniteDurationDeltaMs)
            {
                definiteMatches.Add(existing);
            }
            else if (titleScore >= ProbableTitleThreshold && artistScore >= ProbableArtistThreshold && delta <= ProbableDurationDeltaMs)
            {
                probableMatches.Add(existing);
            }
        }

        if (definiteMatches.Count > 0)
        {
            var match = definiteMatches[0];
            // Integer division truncates: a 9,999 ms gap reports 9 s, and any gap under 1,000 ms
            // reports 0 s and uses the shorter wording.
            var deltaSec = Math.Abs((candidate.DurationMs ?? 0) - (match.DurationMs ?? 0)) / 1000;
            var reason = deltaSec == 0
                ? $"Same title and artist as \"{match.Title}\" already in playlist"
                : $"Same title and artist as \"{match.Title}\" already in playlist; duration differs by {deltaSec} s";

            return new DuplicateCheckResult
            {
                TrackId    = candidate.Id,
                Confidence = DuplicateConfidence.Definite,
                Matches    = definiteMatches,
                Reason     = reason
            };
        }

        if (probableMatches.Count > 0)
        {
            var match = probableMatches[0];
            var deltaSec = Math.Abs((candidate.DurationMs ?? 0) - (match.DurationMs ?? 0)) / 1000;
            var reason = $"Similar to \"{match.Title}\" by \"{match.Artist}\" already in playlist; duration differs by {deltaSec} s";

            return new DuplicateCheckResult
            {
                TrackId    = candidate.Id,
                Confidence = DuplicateConfidence.Probable,
                Matches    = probableMatches,
                Reason     = reason
            };
        }

        return new DuplicateCheckResult { TrackId = candidate.Id, Confidence = DuplicateConfidence.None };
    }

    public async Task<IReadOnlyList<IntraPlaylistDuplicatePair>> FindIntraPlaylistDuplicatesAsync(int playlistId, CancellationToken ct = default)
    {
        var ctx = await _contextFactory.CreateDbContextAsync(ct);
        try
        {
            // Ordering by position makes the earliest occurrence the one to keep.
            var entries = await ctx.PlaylistTracks
                .Where(pt => pt.PlaylistId == playlistId)
                .OrderBy(pt => pt.Position)
                .Select(pt => new { pt.TrackId, pt.Track })
                .ToListAsync(ct);

            var pairs = new List<IntraPlaylistDuplicatePair>();
            var seenTracks = new List<Track>();

            foreach (var entry in entries)
            {
                // Evaluate only returns Definite or Probable with a non-empty Matches list, so
                // indexing the first match below is valid.
                var result = Evaluate(entry.Track, seenTracks);
                if (result.Confidence != DuplicateConfidence.None)
                {
                    var existing = result.Matches![0];
                    pairs.Add(new IntraPlaylistDuplicatePair(
                        KeepTrackId:         existing.Id,
                        KeepTitle:           existing.Title ?? "Unknown",
                        KeepArtist:          existing.Artist ?? "Unknown",
                        RemoveTrackId:       entry.TrackId,
                        RemoveTitle:         entry.Track.Title ?? "Unknown",
                        RemoveArtist:        entry.Track.Artist ?? "Unknown",
                        Confidence:          result.Confidence,
                        Reason:              result.Reason ?? "Duplicate detected"));
                }
                else
                {
                    // Only non-duplicates join seenTracks, so later copies pair with the first
                    // surviving track rather than with another flagged copy.
                    seenTracks.Add(entry.Track);
                }
            }

            return pairs;
        }
        finally
        {
            await ctx.DisposeAsync();
        }
    }

    /// <summary>
    /// Removes a bracketed or parenthesized tag that starts with one of these keywords or a
    /// four-digit number, along with the rest of the tag, for example "Song (Live at Home)" becomes
    /// "song" after trimming and lowercasing.
    /// </summary>
    private static readonly Regex SuffixPattern = new(
        @"\s*[\(\[](remaster(?:ed)?|remix(?:ed)?|live|mono|stereo|radio\s+edit|single\s+version|album\s+version|deluxe|bonus\s+track|\d{4})[^\)\]]*[\)\]]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static string NormalizeTitle(string title) =>
        SuffixPattern.Replace(title, string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Lowercases and trims, then removes a single leading "the " or "a ", so "The Band" and "Band"
    /// both become "band".
    /// </summary>
    private static string NormalizeArtist(string artist)
    {
        var a = artist.Trim().ToLowerInvariant();
        if (a.StartsWith("the ")) a = a[4..];
        else if (a.StartsWith("a ")) a = a[2..];
        return a;
    }

    /// <summary>
    /// Similarity thresholds apply to Jaro-Winkler scores, and duration tolerances are in
    /// milliseconds; a pair must meet all three limits of a tier.
    /// </summary>
    private const double DefiniteTitleThreshold = 0.95;
    private const double DefiniteArtistThreshold = 0.95;
    private const int DefiniteDurationDeltaMs = 10_000;

    /// <summary>
    /// The looser tier allows a 45 s gap, so live or extended takes can still count as probable.
    /// </summary>
    private const double ProbableTitleThreshold = 0.85;
    private const double ProbableArtistThreshold = 0.85;
    private const int ProbableDurationDeltaMs = 45_000;
}
