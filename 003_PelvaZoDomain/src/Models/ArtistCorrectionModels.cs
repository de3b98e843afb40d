/*
 * Immutable records carrying artist-name correction data: spelling variants with their counts, a
 * recommended name with evidence, candidates, per-track before/after previews and result counts.
 * Sealed positional records, so equality compares values, not references.
 */
namespace PelvaZo.Domain.Models;

public sealed record ArtistNameVariant(string Name, int TrackCount, int AlbumArtistCount);

public sealed record ArtistNameSuggestion(
    IReadOnlyList<ArtistNameVariant> Variants,
    string RecommendedName,
    string Evidence);

public sealed record ArtistNameCandidate(string Id, string Name, string? Disambiguation, string? Country);

/// <summary>
/// Holds each track's artist and album-artist values before and after, with one flag per field.
/// </summary>
public sealed record ArtistCorrectionTrackPreview(
    int TrackId,
    string FilePath,
    string? ArtistBefore,
    string? AlbumArtistBefore,
    string? ArtistAfter,
    string? AlbumArtistAfter,
    string? Album,
    bool UpdateArtist,
    bool UpdateAlbumArtist);

public sealed record ArtistCorrectionPreview(
    Guid Token,
    string CanonicalName,
    IReadOnlyList<ArtistCorrectionTrackPreview> Tracks,
    int AlbumCount);

public sealed record ArtistCorrectionResult(
    int SessionId,
    int TracksChanged,
    int FileWritesSucceeded,
    int FileWritesFailed,
    IReadOnlyList<string> Conflicts);
