/*
 * Holds one artist's aggregated details as an immutable record: totals for tracks, albums, plays
 * and play time, album summaries, genre and mood tag counts, top tracks, two optional averages and
 * similar artists. It is built and read like the album details record, through a thirteen-argument
 * constructor and a Deconstruct in matching order.
 */
namespace PelvaZo.Remote.Contracts;

public sealed record ArtistDetailsResponseDto
{
    public string Name { get; init; }
    public string? ThumbnailPath { get; init; }
    public int TotalTracks { get; init; }
    public int TotalAlbums { get; init; }
    /// <summary>
    /// Declared long, so a summed duration beyond int's 2,147,483,647 ms (about 24.8 days) still
    /// fits.
    /// </summary>
    public long TotalPlayDurationMs { get; init; }
    public int TotalPlayCount { get; init; }
    public IReadOnlyList<AlbumSummaryWithPlaysDto> Albums { get; init; }
    public IReadOnlyList<TagCountDto> TopGenres { get; init; }
    public IReadOnlyList<TagCountDto> TopMoods { get; init; }
    public IReadOnlyList<BrowseTrackDto> TopTracks { get; init; }
    public double? AverageBpm { get; init; }
    public double? AverageEnergy { get; init; }
    public IReadOnlyList<SimilarArtistDto> SimilarArtists { get; init; }

    /// <summary>
    /// TotalTracks, TotalAlbums and TotalPlayCount are all int and sit near each other, so a call
    /// that swaps them compiles and stores the wrong counts.
    /// </summary>
    public ArtistDetailsResponseDto(
        string Name,
        string? ThumbnailPath,
        int TotalTracks,
        int TotalAlbums,
        long TotalPlayDurationMs,
        int TotalPlayCount,
        IReadOnlyList<AlbumSummaryWithPlaysDto> Albums,
        IReadOnlyList<TagCountDto> TopGenres,
        IReadOnlyList<TagCountDto> TopMoods,
        IReadOnlyList<BrowseTrackDto> TopTracks,
        double? AverageBpm,
        double? AverageEnergy,
        IReadOnlyList<SimilarArtistDto> SimilarArtists)
    {
        // Values are stored as given: TotalAlbums is not checked against Albums.Count, TotalTracks
        // not against any list, and negative totals or null lists are not rejected.
        this.Name = Name;
        this.ThumbnailPath = ThumbnailPath;
        this.TotalTracks = TotalTracks;
        this.TotalAlbums = TotalAlbums;
        this.TotalPlayDurationMs = TotalPlayDurationMs;
        this.TotalPlayCount = TotalPlayCount;
        this.Albums = Albums;
        this.TopGenres = TopGenres;
        this.TopMoods = TopMoods;
        this.TopTracks = TopTracks;
        this.AverageBpm = AverageBpm;
        this.AverageEnergy = AverageEnergy;
        this.SimilarArtists = SimilarArtists;
    }

    /// <summary>
    /// Outputs follow the constructor's order, so var (name, thumb, tracks, ...) = dto lines up
    /// with construction; changing one order alone silently swaps same-typed values.
    /// </summary>
    public void Deconstruct(
        out string Name,
        out string? ThumbnailPath,
        out int TotalTracks,
        out int TotalAlbums,
        out long TotalPlayDurationMs,
        out int TotalPlayCount,
        out IReadOnlyList<AlbumSummaryWithPlaysDto> Albums,
        out IReadOnlyList<TagCountDto> TopGenres,
        out IReadOnlyList<TagCountDto> TopMoods,
        out IReadOnlyList<BrowseTrackDto> TopTracks,
        out double? AverageBpm,
        out double? AverageEnergy,
        out IReadOnlyList<SimilarArtistDto> SimilarArtists)
    {
        Name = this.Name;
        ThumbnailPath = this.ThumbnailPath;
        TotalTracks = this.TotalTracks;
        TotalAlbums = this.TotalAlbums;
        TotalPlayDurationMs = this.TotalPlayDurationMs;
        TotalPlayCount = this.TotalPlayCount;
        Albums = this.Albums;
        TopGenres = this.TopGenres;
        TopMoods = this.TopMoods;
        TopTracks = this.TopTracks;
        AverageBpm = this.AverageBpm;
        AverageEnergy = this.AverageEnergy;
        SimilarArtists = this.SimilarArtists;
    }
}
