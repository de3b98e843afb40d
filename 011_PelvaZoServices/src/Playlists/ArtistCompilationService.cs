/*
 * Collects the library tracks whose artist matches one of the requested names, ignoring case, then
 * narrows them by rating and, if asked, to each artist's most played tracks. PreviewCountAsync and
 * CreateCompilationAsync both go through SelectAsync, so a preview counts exactly what a creation
 * with the same options would add. Creation then makes the playlist and adds the chosen tracks in
 * artist, album, disc and track order.
 */
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Playlists;

/// <summary>
/// Builds a playlist of the tracks of the named artists: all of them, or each artist's most played
/// ones; a minimum rating drops lower-rated tracks.
/// </summary>
public sealed class ArtistCompilationService(
    IDbContextFactory<PelvaZoDbContext> contextFactory,
    IPlaylistService playlists) : IArtistCompilationService
{
    public async Task<(int TrackCount, int ArtistCount)> PreviewCountAsync(ArtistCompilationOptions options, CancellationToken cancellationToken = default)
    {
        var (_, chosen) = await SelectAsync(options, cancellationToken);
        // The artist count comes from the chosen tracks, so an artist whose tracks were all
        // filtered out is not counted.
        return (chosen.Count, chosen.Select(t => t.Artist).Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }

    public async Task<ArtistCompilationResult> CreateCompilationAsync(ArtistCompilationOptions options, CancellationToken cancellationToken = default)
    {
        var (considered, chosen) = await SelectAsync(options, cancellationToken);
        var name = string.IsNullOrWhiteSpace(options.PlaylistName)
            ? $"Artist Compilation - {DateTime.Now:yyyy-MM-dd}"
            : options.PlaylistName;
        // The playlist is created whatever the number of chosen tracks, and its description joins
        // the artist names as the caller gave them.
        var playlist = await playlists.CreatePlaylistAsync(name, $"Tracks by {string.Join(", ", options.ArtistNames)}", cancellationToken);
        await playlists.AddTracksAsync(playlist.Id, chosen.Select(t => t.Id), cancellationToken);
        // TotalTracksConsidered counts every matched track before the rating and top-track
        // filters.
        return new ArtistCompilationResult { Playlist = playlist, TotalTracksConsidered = considered, TracksIncluded = chosen.Count };
    }

    private async Task<(int Considered, List<Track> Chosen)> SelectAsync(ArtistCompilationOptions options, CancellationToken cancellationToken)
    {
        // Both the names and the stored artists are lowercased, so "ABBA" matches "Abba".
        var names = options.ArtistNames.Select(n => n.ToLower()).ToList();
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var tracks = await db.Tracks.AsNoTracking()
            .Where(t => t.Artist != null && names.Contains(t.Artist.ToLower()))
            .OrderBy(t => t.Artist).ThenBy(t => t.Album).ThenBy(t => t.DiscNumber).ThenBy(t => t.TrackNumber)
            .ToListAsync(cancellationToken);
        // A minimum of 0 or less keeps every track; otherwise an unrated track counts as rating 0
        // and is dropped.
        IEnumerable<Track> chosen = tracks.Where(t => options.MinimumRating <= 0 || (t.UserRating ?? 0) >= options.MinimumRating);
        // Groups keep the query's artist order, and the sort by play count is stable, so tied
        // tracks stay in album order; a threshold of 0 still keeps one track per artist.
        if (options.TopTracksOnly)
            chosen = chosen.GroupBy(t => t.Artist!.ToLowerInvariant())
                .SelectMany(g => g.OrderByDescending(t => t.PlayCount).Take(Math.Max(1, options.TopTracksThreshold)));
        return (tracks.Count, chosen.ToList());
    }
}
