/*
 * Records carrying track, artist, album and facet search results; each shares optional
 * semantic-match fields that default to no match, an empty label and reason, and a null score.
 */
namespace PelvaZo.Remote.Contracts;

/// <summary>
/// Wraps a full track record rather than repeating its fields.
/// </summary>
public sealed record TrackSearchResultDto(
    BrowseTrackDto Track,
    bool IsSemanticMatch = false,
    string SemanticMatchLabel = "",
    string SemanticMatchReason = "",
    double? SemanticScore = null);

public sealed record ArtistSummaryDto(
    string Name,
    int AlbumCount,
    int TrackCount,
    string ThumbnailPath,
    bool IsSemanticMatch = false,
    string SemanticMatchLabel = "",
    string SemanticMatchReason = "",
    double? SemanticScore = null);

/// <summary>
/// Year is nullable, so an album can be listed without one.
/// </summary>
public sealed record AlbumSummaryDto(
    string Id,
    string Title,
    string Artist,
    int? Year,
    int TrackCount,
    string ThumbnailPath,
    bool IsSemanticMatch = false,
    string SemanticMatchLabel = "",
    string SemanticMatchReason = "",
    double? SemanticScore = null);

/// <summary>
/// Holds only a facet value and its count.
/// </summary>
public sealed record FacetBrowseResultDto(
    string Value,
    int Count,
    bool IsSemanticMatch = false,
    string SemanticMatchLabel = "",
    string SemanticMatchReason = "",
    double? SemanticScore = null);
