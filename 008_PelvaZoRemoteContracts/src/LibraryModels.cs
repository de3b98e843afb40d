/*
 * Immutable records for library data: facet groups whose values may carry optional semantic-match
 * details, a recursive folder tree, folder exclusions, tag and album counts, and similar-artist
 * entries.
 */
namespace PelvaZo.Remote.Contracts;

public sealed record FacetValueDto(
    string Label,
    int Count,
    bool IsSemanticMatch,
    string? SemanticMatchLabel,
    string? SemanticMatchReason,
    double? SemanticScore);

public sealed record FacetGroupDto(string Dimension, IReadOnlyList<FacetValueDto> Values);

/// <summary>
/// Each node nests its subfolders in Children, so one root node holds a whole tree.
/// </summary>
public sealed record FolderNodeDto(string Key, string DisplayName, int TrackCount, int LibraryFolderId, bool IsExcluded, IReadOnlyList<FolderNodeDto> Children);

public sealed record FolderExclusionDto(string FolderKey);

public sealed record TagCountDto(string Name, int Count);

public sealed record AlbumSummaryWithPlaysDto(string Title, int? Year, int TrackCount, int TotalPlays);

public sealed record SimilarArtistDto(string ArtistName, string SampleTrackTitle, int SampleTrackId, double AverageSimilarity);
