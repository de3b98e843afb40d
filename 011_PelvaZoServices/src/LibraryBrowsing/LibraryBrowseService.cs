using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services.LibraryBrowsing;

/// <summary>
/// Centralized read-only query service for the library browser view.
/// Uses DbContextFactory to create a fresh context per operation for thread safety.
/// Offloads DB execution to thread pool threads to avoid SQLite single-connection
/// contention with the UI thread's shared context.
/// </summary>
public partial class LibraryBrowseService : ILibraryBrowseService
{
    /// <summary>
    /// Search albums by optional text query and optional artist filter.
    /// When an artist filter is active, only that artist's albums are returned.
    /// </summary>
    public async Task<IReadOnlyList<AlbumSummary>> SearchAlbumsAsync(
        string? query, string? artistName = null, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        var filter = query?.Trim() ?? "";

        var baseQuery = CreateBrowseBaseQuery(context, filter, artistName);

        var filtered = ApplyTextQuery(baseQuery, query);

        var results = await ProjectAlbumSummaryRows(filtered)
            .ToListAsync(cancellationToken);

        var mapped = results
            .Select(MapAlbumSummary)
            .ToList();

        // Dictionary fallback: merge fuzzy album matches (typo tolerance)
        if (!string.IsNullOrWhiteSpace(query) && query.Length >= 4 && mapped.Count < 5)
        {
            // Candidates come from baseQuery, so an active artist filter also limits fuzzy
            // matches.
            var distinctAlbums = await EntityFrameworkQueryableExtensions.ToListAsync(
                baseQuery.Where(t => t.Album != null).Select(t => t.Album!).Distinct(),
                cancellationToken);

            var fuzzyAlbums = FuzzyMatcher.FuzzyRank(distinctAlbums, query, minScore: 0.8, maxCount: 10);
            if (fuzzyAlbums.Count > 0)
            {
                var fuzzyQuery = baseQuery
                    .Where(t => t.Album != null && fuzzyAlbums.Contains(t.Album!));

                var fuzzyResults = await ProjectAlbumSummaryRows(fuzzyQuery)
                    .ToListAsync(cancellationToken);

                var fuzzyMapped = fuzzyResults
                    .Select(MapAlbumSummary)
                    .ToList();

                // DistinctBy keeps the first occurrence, so a direct row wins over a fuzzy
                // duplicate of the same title and artist.
                mapped = mapped.Concat(fuzzyMapped)
                    .DistinctBy(a => (a.Title, a.Artist))
                    .OrderBy(a => a.Artist, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(a => a.Year)
                    .ThenBy(a => a.Title, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        // Semantic fallback: merge in albums when track embeddings suggest a match.
        if (string.IsNullOrWhiteSpace(query) || query.Trim().Length < 3 || mapped.Count >= 20)
            return mapped;

        // Only reached for a trimmed query of at least 3 characters when fewer than 20 albums were
        // found.
        var matches = await _semanticTrackSearchService.FindMatchesAsync(
            query,
            maxCandidates: 40,
            cancellationToken);

        if (matches.Count == 0)
            return mapped;

        // This is built after the fuzzy merge, so fuzzy hits are excluded from the semantic
        // results too.
        var directAlbumKeys = mapped.Select(r => (r.Title, r.Artist)).ToHashSet();
        // ToDictionary throws on a repeated TrackId, so each track may appear only once among the
        // matches.
        var matchByTrackId = matches.ToDictionary(m => m.TrackId);

        var tracksQuery = baseQuery
            .Where(t => t.Album != null && matchByTrackId.Keys.Contains(t.Id))
            .Select(t => new { t.Id, Title = t.Album!, Artist = t.AlbumArtist ?? t.Artist ?? "Unknown Artist" });

        var rawTracks = await tracksQuery
            .ToListAsync(cancellationToken);

        // Each album keeps its highest-scoring track match. An album is dropped when that score is
        // below 60 or when it is already among the direct or fuzzy results, so no album appears
        // twice.
        var bestMatchByAlbum = rawTracks
            .GroupBy(t => (t.Title, t.Artist))
            .Select(g => new { Key = g.Key, Match = g.Select(t => matchByTrackId.GetValueOrDefault(t.Id)).Where(m => m != null).Select(m => m!).MaxBy(m => m.Score) })
            .Where(x => x.Match != null && x.Match.Score >= 60 && !directAlbumKeys.Contains(x.Key))
            .ToDictionary(x => x.Key, x => x.Match);

        if (bestMatchByAlbum.Count == 0)
            return mapped;

        // Find tracks for those albums, project per track so we can pick one that has artwork.
        var candidateAlbumTitles = bestMatchByAlbum.Keys.Select(k => k.Item1).Distinct().ToList();
        var filteredBase = baseQuery.Where(t => t.Album != null && candidateAlbumTitles.Contains(t.Album));

        // Use grouping to pick an album sample that includes artwork when possible.
        var rawAlbums = await filteredBase
            .ToListAsync(cancellationToken);

        // Groups are keyed by title, artist and year, so one album with tracks from different
        // years yields several rows. Groups with no track artwork are skipped.
        var semanticRows = rawAlbums
            .GroupBy(t => new
            {
                Title = t.Album!,
                Artist = t.AlbumArtist ?? t.Artist ?? "Unknown Artist",
                Year = t.Year
            })
            .Where(g => g.Any(t => !string.IsNullOrWhiteSpace(t.ArtworkUrl)))
            .Select(g => new AlbumBrowseRow
            {
                Title = g.Key.Title,
                Artist = g.Key.Artist,
                Year = g.Key.Year,
                TrackCount = g.Count(),
                SampleFilePath = g.Select(t => t.FilePath).FirstOrDefault(),
                SampleArtworkUrl = g.Select(t => t.ArtworkUrl)
                    .FirstOrDefault(url => url != null)
            })
            .Select(MapAlbumSummary)
            .ToList()
            .Select(a => a with { SemanticScore = bestMatchByAlbum.GetValueOrDefault((a.Title, a.Artist))?.Score })
            .OrderByDescending(a => a.SemanticScore)
            .ThenBy(a => a.Artist, StringComparer.OrdinalIgnoreCase)
            .ThenBy(a => a.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Semantic rows are appended rather than re-sorted with the rest, so direct and fuzzy
        // matches always stay ahead of them.
        return mapped
            .Concat(semanticRows)
            .ToList();
    }
}
