using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Remote.Client;

internal static class RemoteLibraryBrowseMapper
{
    /// <summary>
    /// FilePath holds the stream address, not a disk path, and is an empty string when no stream
    /// builder is given. With an artwork builder, the artwork link is rebuilt from the id, so id 42
    /// passes "/api/v1/tracks/42/artwork" to it. Without one, dto.ArtworkUrl is copied unchanged,
    /// whether or not it is null.
    /// </summary>
    public static Track ToDomain(BrowseTrackDto dto, Func<int, Uri>? streamUriBuilder, Func<string, Uri>? artworkUriBuilder = null)
    {
        // Each tag collection becomes a new list of child rows that carry TrackId = dto.Id. An
        // empty collection yields an empty list, but a null collection would make Select throw, so
        // the DTO's collections must be non-null.
        var track = new Track
        {
            Id = dto.Id,
            FilePath = streamUriBuilder?.Invoke(dto.Id).ToString() ?? string.Empty,
            Title = dto.Title,
            Artist = dto.Artist,
            Album = dto.Album,
            AlbumArtist = dto.AlbumArtist,
            Year = dto.Year,
            TrackNumber = dto.TrackNumber,
            DiscNumber = dto.DiscNumber,
            DurationMs = dto.DurationMs,
            Bitrate = dto.Bitrate,
            SampleRate = dto.SampleRate,
            FileFormat = dto.FileFormat,
            FileSizeBytes = dto.FileSizeBytes,
            PlayCount = dto.PlayCount,
            LastPlayedAt = dto.LastPlayedAt,
            SkipCount = dto.SkipCount,
            CompletedCount = dto.CompletedCount,
            TotalPlayDurationMs = dto.TotalPlayDurationMs,
            UserRating = dto.UserRating,
            IsFavorite = dto.IsFavorite,
            Bpm = dto.Bpm,
            EnergyLevel = dto.EnergyLevel,
            Brightness = dto.Brightness,
            Warmth = dto.Warmth,
            DistortionLevel = dto.DistortionLevel,
            DynamicRange = dto.DynamicRange,
            VocalProminence = dto.VocalProminence,
            ArtworkUrl = artworkUriBuilder?.Invoke($"/api/v1/tracks/{dto.Id}/artwork").ToString() ?? dto.ArtworkUrl,
            Language = dto.Language,
            ReplayGainTrackGain = dto.ReplayGainTrackGain,
            ReplayGainTrackPeak = dto.ReplayGainTrackPeak,
            ReplayGainAlbumGain = dto.ReplayGainAlbumGain,
            ReplayGainAlbumPeak = dto.ReplayGainAlbumPeak,
            CreatedAt = dto.CreatedAt,
            UpdatedAt = dto.UpdatedAt,
            Genres = dto.Genres.Select(value => new TrackGenre { TrackId = dto.Id, Genre = value }).ToList(),
            Subgenres = dto.Subgenres.Select(value => new TrackSubgenre { TrackId = dto.Id, Subgenre = value }).ToList(),
            Moods = dto.Moods.Select(value => new TrackMood { TrackId = dto.Id, Mood = value }).ToList(),
            Themes = dto.Themes.Select(value => new TrackTheme { TrackId = dto.Id, Theme = value }).ToList(),
            Instruments = dto.Instruments.Select(value => new TrackInstrument { TrackId = dto.Id, Instrument = value }).ToList()
        };

        // A vocal row is created only if at least one of the two values is set; with both null the
        // property is left unassigned.
        if (dto.VocalGender is not null || dto.VocalStyle is not null)
        {
            track.VocalCharacteristics = new TrackVocalCharacteristics { TrackId = dto.Id, VocalGender = dto.VocalGender, VocalStyle = dto.VocalStyle };
        }

        // As with the vocal row, a production-style row exists only when the DTO supplies a value.
        if (dto.ProductionStyle is not null)
        {
            track.ProductionStyle = new TrackProductionStyle { TrackId = dto.Id, ProductionStyle = dto.ProductionStyle };
        }

        return track;
    }

    /// <summary>
    /// Only the nested track needs the builders; the semantic match fields are copied as they are.
    /// </summary>
    public static TrackSearchResult ToDomain(TrackSearchResultDto dto, Func<int, Uri>? streamUriBuilder, Func<string, Uri>? artworkUriBuilder = null)
        => new(
            ToDomain(dto.Track, streamUriBuilder, artworkUriBuilder),
            dto.IsSemanticMatch,
            dto.SemanticMatchLabel,
            dto.SemanticMatchReason,
            dto.SemanticScore);

    /// <summary>
    /// Thumbnail fallback: with no builder a relative path such as "/thumbs/a.jpg" is resolved
    /// against the server root; a null or whitespace path stays as it is, so no artwork is shown.
    /// </summary>
    public static ArtistSummary ToDomain(ArtistSummaryDto dto, Uri baseAddress, Func<string, Uri>? artworkUriBuilder = null)
        => new(
            dto.Name,
            dto.AlbumCount,
            dto.TrackCount,
            null,
            MapArtwork(dto.ThumbnailPath, artworkUriBuilder ?? (path => new Uri(baseAddress, path))),
            dto.IsSemanticMatch,
            dto.SemanticMatchLabel,
            dto.SemanticMatchReason,
            dto.SemanticScore);

    /// <summary>
    /// Uses the same thumbnail fallback as the artist summary: with no builder, a non-blank
    /// relative path is resolved against baseAddress.
    /// </summary>
    public static AlbumSummary ToDomain(AlbumSummaryDto dto, Uri baseAddress, Func<string, Uri>? artworkUriBuilder = null)
        => new(
            dto.Title,
            dto.Artist,
            dto.Year,
            dto.TrackCount,
            null,
            MapArtwork(dto.ThumbnailPath, artworkUriBuilder ?? (path => new Uri(baseAddress, path))),
            dto.IsSemanticMatch,
            dto.SemanticMatchLabel,
            dto.SemanticMatchReason,
            dto.SemanticScore);

    /// <summary>
    /// Straight copy of the facet value, its count and the semantic match fields.
    /// </summary>
    public static FacetBrowseResult ToDomain(FacetBrowseResultDto dto)
        => new(
            dto.Value,
            dto.Count,
            dto.IsSemanticMatch,
            dto.SemanticMatchLabel,
            dto.SemanticMatchReason,
            dto.SemanticScore);

    /// <summary>
    /// Values keep the DTO's order; each is copied field by field into a FacetValue.
    /// </summary>
    public static FacetGroup ToDomain(FacetGroupDto dto)
        => new(
            dto.Dimension,
            dto.Values.Select(value => new FacetValue(
                value.Label,
                value.Count,
                value.IsSemanticMatch,
                value.SemanticMatchLabel,
                value.SemanticMatchReason,
                value.SemanticScore)).ToList());

    /// <summary>
    /// Mapping is recursive: Children are converted through this same overload, so the whole
    /// subtree is rebuilt depth-first. The DTO's Key becomes the node's Path.
    /// </summary>
    public static FolderNode ToDomain(FolderNodeDto dto)
        => new()
        {
            Path = dto.Key,
            DisplayName = dto.DisplayName,
            TrackCount = dto.TrackCount,
            LibraryFolderId = dto.LibraryFolderId,
            IsExcluded = dto.IsExcluded,
            Children = dto.Children.Select(ToDomain).ToList()
        };

    /// <summary>
    /// Top tracks reuse the track mapper with the same builders, so their stream and artwork links
    /// match those produced by the other mappers. A missing thumbnail stays null; unlike the
    /// summaries, a relative one is not resolved against a base address.
    /// </summary>
    public static ArtistDetailsDto ToDomain(
        ArtistDetailsResponseDto dto,
        Func<int, Uri>? streamUriBuilder,
        Func<string, Uri>? artworkUriBuilder = null) => new(
            dto.Name,
            MapArtwork(dto.ThumbnailPath, artworkUriBuilder),
            dto.TotalTracks,
            dto.TotalAlbums,
            dto.TotalPlayDurationMs,
            dto.TotalPlayCount,
            dto.Albums.Select(item => new AlbumSummaryWithPlays(
                item.Title, item.Year, item.TrackCount, item.TotalPlays)).ToList(),
            dto.TopGenres.Select(item => new TagCount(item.Name, item.Count)).ToList(),
            dto.TopMoods.Select(item => new TagCount(item.Name, item.Count)).ToList(),
            dto.TopTracks.Select(item => ToDomain(item, streamUriBuilder, artworkUriBuilder)).ToList(),
            dto.AverageBpm,
            dto.AverageEnergy,
            dto.SimilarArtists.Select(ToDomain).ToList());

    /// <summary>
    /// Mirrors the artist details mapper. The thumbnail is not resolved against a base address, and
    /// each track goes through the track mapper, so tracks get empty FilePaths when no stream
    /// builder is passed.
    /// </summary>
    public static AlbumDetailsDto ToDomain(
        AlbumDetailsResponseDto dto,
        Func<int, Uri>? streamUriBuilder,
        Func<string, Uri>? artworkUriBuilder = null) => new(
            dto.Title,
            dto.Artist,
            dto.Year,
            MapArtwork(dto.ThumbnailPath, artworkUriBuilder),
            dto.Tracks.Select(item => ToDomain(item, streamUriBuilder, artworkUriBuilder)).ToList(),
            dto.TopGenres.Select(item => new TagCount(item.Name, item.Count)).ToList(),
            dto.TopMoods.Select(item => new TagCount(item.Name, item.Count)).ToList(),
            dto.AverageBpm,
            dto.AverageEnergy,
            dto.AverageBrightness,
            dto.AverageWarmth,
            dto.SimilarArtists.Select(ToDomain).ToList());

    /// <summary>
    /// Positional copy; no links are built for the sample track id.
    /// </summary>
    public static SimilarArtistRecommendation ToDomain(SimilarArtistDto dto)
        => new(dto.ArtistName, dto.SampleTrackTitle, dto.SampleTrackId, dto.AverageSimilarity);

    /// <summary>
    /// Positional copy; the track id is kept as a number, and no stream address is built for it.
    /// </summary>
    public static SimilarTrackRecommendation ToDomain(SimilarTrackDto dto)
        => new(dto.TrackTitle, dto.ArtistName, dto.TrackId, dto.Similarity);

    /// <summary>
    /// Shared by the summary and details mappers.
    /// </summary>
    private static string? MapArtwork(string? path, Func<string, Uri>? artworkUriBuilder)
    {
        // Null, empty or whitespace paths are returned unchanged, so "  " stays "  " and is never
        // passed to the builder.
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        // With a builder, "/thumbs/a.jpg" becomes the string form of the builder's Uri; without
        // one, the path is returned as given.
        return artworkUriBuilder?.Invoke(path).ToString() ?? path;
    }

}
