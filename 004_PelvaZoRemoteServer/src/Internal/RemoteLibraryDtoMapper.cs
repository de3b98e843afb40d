/*
 * Converts between the server's wire contracts and its domain models in both directions. An
 * incoming filter DTO becomes a domain filter, while domain tracks, search results, summaries,
 * facets, folder trees and detail objects become outgoing DTOs. The methods are static and share
 * no state, so they can be called in any order. Composite mappers reuse the smaller ones, so
 * tracks and similar artists nested in search results and detail responses come out in the same
 * shape as when mapped alone. Thumbnail links are built here as relative API paths, keyed by the
 * escaped artist name or the encoded album id.
 */
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Remote.Server.Internal;

internal static class RemoteLibraryDtoMapper
{
    public static LibraryFilter ToDomain(LibraryFilterDto? filter)
    {
        // A missing filter maps to the shared LibraryFilter.Empty instead of a freshly built
        // instance.
        if (filter is null)
        {
            return LibraryFilter.Empty;
        }

        // Each absent list becomes an empty collection, so the domain filter holds no null lists.
        // Absent ranges stay null, which keeps "no range" distinct from a range with bounds. Vocal
        // types and production styles have only required lists here, with no excluded ones.
        return new LibraryFilter
        {
            RequiredGenres = filter.RequiredGenres ?? [],
            ExcludedGenres = filter.ExcludedGenres ?? [],
            RequiredSubgenres = filter.RequiredSubgenres ?? [],
            ExcludedSubgenres = filter.ExcludedSubgenres ?? [],
            RequiredMoods = filter.RequiredMoods ?? [],
            ExcludedMoods = filter.ExcludedMoods ?? [],
            RequiredThemes = filter.RequiredThemes ?? [],
            ExcludedThemes = filter.ExcludedThemes ?? [],
            RequiredTags = filter.RequiredTags ?? [],
            ExcludedTags = filter.ExcludedTags ?? [],
            RequiredInstruments = filter.RequiredInstruments ?? [],
            ExcludedInstruments = filter.ExcludedInstruments ?? [],
            RequiredVocalTypes = filter.RequiredVocalTypes ?? [],
            RequiredProductionStyles = filter.RequiredProductionStyles ?? [],
            EraRange = filter.EraRange is null
                ? null
                : new RangeValue(filter.EraRange.Min, filter.EraRange.Max),
            MinRating = filter.MinRating,
            PlayCountRange = filter.PlayCountRange is null
                ? null
                : new RangeValue(filter.PlayCountRange.Min, filter.PlayCountRange.Max),
            UnplayedOnly = filter.UnplayedOnly
        };
    }

    /// <summary>
    /// The compact track form. Arguments follow the record's positional order, which puts
    /// FileFormat before Bitrate. ToBrowseTrackDto puts it after SampleRate instead, so copying
    /// argument lists between the two mappers would shift values.
    /// </summary>
    public static TrackDto ToTrackDto(Track track)
        => new(
            track.Id,
            track.Title,
            track.Artist,
            track.Album,
            track.AlbumArtist,
            track.Year,
            track.TrackNumber,
            track.DiscNumber,
            track.DurationMs,
            track.FileFormat,
            track.Bitrate,
            track.SampleRate,
            track.PlayCount,
            track.UserRating,
            track.IsFavorite);

    /// <summary>
    /// Tag joins are flattened to plain value lists; for example, Genres becomes the list of each
    /// entry's Genre. Vocal and production values use null-conditional access, so a track without
    /// those records yields nulls rather than throwing.
    /// </summary>
    public static BrowseTrackDto ToBrowseTrackDto(Track track)
        => new(
            track.Id,
            track.Title,
            track.Artist,
            track.Album,
            track.AlbumArtist,
            track.Year,
            track.TrackNumber,
            track.DiscNumber,
            track.DurationMs,
            track.Bitrate,
            track.SampleRate,
            track.FileFormat,
            track.FileSizeBytes,
            track.PlayCount,
            track.LastPlayedAt,
            track.SkipCount,
            track.CompletedCount,
            track.TotalPlayDurationMs,
            track.UserRating,
            track.IsFavorite,
            track.Bpm,
            track.EnergyLevel,
            track.Brightness,
            track.Warmth,
            track.DistortionLevel,
            track.DynamicRange,
            track.VocalProminence,
            track.ArtworkUrl,
            track.Language,
            track.ReplayGainTrackGain,
            track.ReplayGainTrackPeak,
            track.ReplayGainAlbumGain,
            track.ReplayGainAlbumPeak,
            track.CreatedAt,
            track.UpdatedAt,
            track.Genres.Select(item => item.Genre).ToList(),
            track.Subgenres.Select(item => item.Subgenre).ToList(),
            track.Moods.Select(item => item.Mood).ToList(),
            track.Themes.Select(item => item.Theme).ToList(),
            track.Instruments.Select(item => item.Instrument).ToList(),
            track.VocalCharacteristics?.VocalGender,
            track.VocalCharacteristics?.VocalStyle,
            track.ProductionStyle?.ProductionStyle);

    /// <summary>
    /// The nested track uses the full browse shape, and the semantic match fields are copied
    /// unchanged.
    /// </summary>
    public static TrackSearchResultDto ToDto(TrackSearchResult result)
        => new(
            ToBrowseTrackDto(result.Track),
            result.IsSemanticMatch,
            result.SemanticMatchLabel,
            result.SemanticMatchReason,
            result.SemanticScore);

    /// <summary>
    /// The name is passed through Uri.EscapeDataString so that it stays a single path segment. For
    /// example, "AC/DC" becomes "AC%2FDC".
    /// </summary>
    public static ArtistSummaryDto ToDto(ArtistSummary summary)
        => new(
            summary.Name,
            summary.AlbumCount,
            summary.TrackCount,
            $"/api/v1/artists/{Uri.EscapeDataString(summary.Name)}/thumbnail",
            summary.IsSemanticMatch,
            summary.SemanticMatchLabel,
            summary.SemanticMatchReason,
            summary.SemanticScore);

    public static AlbumSummaryDto ToDto(AlbumSummary summary)
    {
        // The album id is derived from title and artist. The same value fills both the id field
        // and the thumbnail path, so the two always agree.
        var id = AlbumIdCodec.Encode(summary.Title, summary.Artist);
        return new(
            id,
            summary.Title,
            summary.Artist,
            summary.Year,
            summary.TrackCount,
            $"/api/v1/albums/{id}/thumbnail",
            summary.IsSemanticMatch,
            summary.SemanticMatchLabel,
            summary.SemanticMatchReason,
            summary.SemanticScore);
    }

    public static FacetBrowseResultDto ToDto(FacetBrowseResult facet)
        => new(
            facet.Value,
            facet.Count,
            facet.IsSemanticMatch,
            facet.SemanticMatchLabel,
            facet.SemanticMatchReason,
            facet.SemanticScore);

    public static FacetGroupDto ToDto(FacetGroup group)
        => new(
            group.Dimension,
            group.Values.Select(value => new FacetValueDto(
                value.Label,
                value.Count,
                value.IsSemanticMatch,
                value.SemanticMatchLabel,
                value.SemanticMatchReason,
                value.SemanticScore)).ToList());

    /// <summary>
    /// Recursive: each child is mapped by this same method, so the whole subtree is converted. The
    /// folder path is replaced by a key from RemoteFolderKeyCodec.
    /// </summary>
    public static FolderNodeDto ToDto(FolderNode node)
        => new(
            RemoteFolderKeyCodec.Encode(node.Path),
            node.DisplayName,
            node.TrackCount,
            node.LibraryFolderId,
            node.IsExcluded,
            node.Children.Select(ToDto).ToList());

    /// <summary>
    /// Builds the same thumbnail path format as the artist summary mapper, so both responses point
    /// at the same URL for a given name. Album entries keep only title, year, track count and play
    /// total.
    /// </summary>
    public static ArtistDetailsResponseDto ToDto(ArtistDetailsDto details)
        => new(
            details.Name,
            $"/api/v1/artists/{Uri.EscapeDataString(details.Name)}/thumbnail",
            details.TotalTracks,
            details.TotalAlbums,
            details.TotalPlayDurationMs,
            details.TotalPlayCount,
            details.Albums.Select(item => new AlbumSummaryWithPlaysDto(item.Title, item.Year, item.TrackCount, item.TotalPlays)).ToList(),
            details.TopGenres.Select(item => new TagCountDto(item.Name, item.Count)).ToList(),
            details.TopMoods.Select(item => new TagCountDto(item.Name, item.Count)).ToList(),
            details.TopTracks.Select(ToBrowseTrackDto).ToList(),
            details.AverageBpm,
            details.AverageEnergy,
            details.SimilarArtists.Select(ToDto).ToList());

    public static AlbumDetailsResponseDto ToDto(AlbumDetailsDto details)
    {
        // Uses the same derivation as the album summary mapper, so the id and thumbnail path match
        // those returned when browsing albums.
        var id = AlbumIdCodec.Encode(details.Title, details.Artist);
        return new(
            id,
            details.Title,
            details.Artist,
            details.Year,
            $"/api/v1/albums/{id}/thumbnail",
            details.Tracks.Select(ToBrowseTrackDto).ToList(),
            details.TopGenres.Select(item => new TagCountDto(item.Name, item.Count)).ToList(),
            details.TopMoods.Select(item => new TagCountDto(item.Name, item.Count)).ToList(),
            details.AverageBpm,
            details.AverageEnergy,
            details.AverageBrightness,
            details.AverageWarmth,
            details.SimilarArtists.Select(ToDto).ToList());
    }

    /// <summary>
    /// Field order differs from the track mapper below: here the artist name comes first, while
    /// there the track title leads.
    /// </summary>
    public static SimilarArtistDto ToDto(SimilarArtistRecommendation item)
        => new(item.ArtistName, item.SampleTrackTitle, item.SampleTrackId, item.AverageSimilarity);

    public static SimilarTrackDto ToDto(SimilarTrackRecommendation item)
        => new(item.TrackTitle, item.ArtistName, item.TrackId, item.Similarity);
}
