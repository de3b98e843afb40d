using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public record TrackEditDto(
    string? Title = null,
    string? Artist = null,
    string? Album = null,
    string? AlbumArtist = null,
    int? Year = null,
    int? TrackNumber = null,
    int? DiscNumber = null,
    int? Bpm = null,
    string? Genres = null,
    string? UserNotes = null)
{
    /// <summary>
    /// Sentinel for the int fields meaning "clear this value", because null is already the default
    /// for a field that isn't set.
    /// </summary>
    public const int ClearInt = int.MinValue;
}

public record TrackEditResult(bool Success, string? ErrorMessage = null, Track? Track = null);

/// <summary>
/// Contract for persisting user edits to a track's metadata. Implementations live in the
/// Infrastructure layer; the UI depends only on this interface (SOLID D).
/// </summary>
public interface ITrackEditService
{
    /// <summary>
    /// Persists the supplied edits. Always updates SQL; additionally writes the
    /// file tags when <paramref name="writeToFile"/> is true (validated, locked-file
    /// checked, and EmbedConfirmed-cleared core fields restamped).
    /// </summary>
    Task<TrackEditResult> UpdateTrackAsync(
        int trackId,
        TrackEditDto edits,
        bool writeToFile,
        CancellationToken ct = default);
}
