/*
 * Holds one album's details as an immutable record: display fields, its tracks, genre and mood tag
 * counts, four optional audio averages and similar artists. Values come in through the
 * constructor, an object initializer or a with-expression, and go out through the properties or
 * Deconstruct.
 */
namespace PelvaZo.Remote.Contracts;

public sealed record AlbumDetailsResponseDto
{
    public string Id { get; init; }
    public string Title { get; init; }
    public string Artist { get; init; }
    public int? Year { get; init; }
    public string? ThumbnailPath { get; init; }
    /// <summary>
    /// Generated record equality compares these lists by reference, so two instances built from
    /// separate lists with equal items are not equal, and a with-expression copy shares the same
    /// list objects.
    /// </summary>
    public IReadOnlyList<BrowseTrackDto> Tracks { get; init; }
    public IReadOnlyList<TagCountDto> TopGenres { get; init; }
    public IReadOnlyList<TagCountDto> TopMoods { get; init; }
    public double? AverageBpm { get; init; }
    public double? AverageEnergy { get; init; }
    public double? AverageBrightness { get; init; }
    public double? AverageWarmth { get; init; }
    public IReadOnlyList<SimilarArtistDto> SimilarArtists { get; init; }

    /// <summary>
    /// Several positions share a type (Id, Title and Artist are strings; the four averages are
    /// double?), so swapped arguments still compile but land in the wrong properties.
    /// </summary>
    public AlbumDetailsResponseDto(
        string Id,
        string Title,
        string Artist,
        int? Year,
        string? ThumbnailPath,
        IReadOnlyList<BrowseTrackDto> Tracks,
        IReadOnlyList<TagCountDto> TopGenres,
        IReadOnlyList<TagCountDto> TopMoods,
        double? AverageBpm,
        double? AverageEnergy,
        double? AverageBrightness,
        double? AverageWarmth,
        IReadOnlyList<SimilarArtistDto> SimilarArtists)
    {
        // Each argument is stored unchanged with no null check, so a null list or string stays
        // null despite the non-nullable declarations.
        this.Id = Id;
        this.Title = Title;
        this.Artist = Artist;
        this.Year = Year;
        this.ThumbnailPath = ThumbnailPath;
        this.Tracks = Tracks;
        this.TopGenres = TopGenres;
        this.TopMoods = TopMoods;
        this.AverageBpm = AverageBpm;
        this.AverageEnergy = AverageEnergy;
        this.AverageBrightness = AverageBrightness;
        this.AverageWarmth = AverageWarmth;
        this.SimilarArtists = SimilarArtists;
    }

    /// <summary>
    /// Outputs follow the constructor's order; reordering one signature without the other would
    /// silently swap same-typed values.
    /// </summary>
    public void Deconstruct(
        out string Id,
        out string Title,
        out string Artist,
        out int? Year,
        out string? ThumbnailPath,
        out IReadOnlyList<BrowseTrackDto> Tracks,
        out IReadOnlyList<TagCountDto> TopGenres,
        out IReadOnlyList<TagCountDto> TopMoods,
        out double? AverageBpm,
        out double? AverageEnergy,
        out double? AverageBrightness,
        out double? AverageWarmth,
        out IReadOnlyList<SimilarArtistDto> SimilarArtists)
    {
        Id = this.Id;
        Title = this.Title;
        Artist = this.Artist;
        Year = this.Year;
        ThumbnailPath = this.ThumbnailPath;
        Tracks = this.Tracks;
        TopGenres = this.TopGenres;
        TopMoods = this.TopMoods;
        AverageBpm = this.AverageBpm;
        AverageEnergy = this.AverageEnergy;
        AverageBrightness = this.AverageBrightness;
        AverageWarmth = this.AverageWarmth;
        SimilarArtists = this.SimilarArtists;
    }
}
