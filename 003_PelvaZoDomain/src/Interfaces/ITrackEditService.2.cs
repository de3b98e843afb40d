namespace PelvaZo.Domain.Interfaces;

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
