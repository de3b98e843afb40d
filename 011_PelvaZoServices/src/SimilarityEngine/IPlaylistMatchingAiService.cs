namespace PelvaZo.Services.SimilarityEngine;

/// <summary>
/// Two explicit model roles. Classification never sees rejected tracks, and review never supplies new admissions.
/// </summary>
public interface IPlaylistMatchingAiService
{
    /// <summary>
    /// Returns style labels keyed by an int per track; the interface rule says classification never
    /// sees rejected tracks.
    /// </summary>
    Task<IReadOnlyDictionary<int, IReadOnlyList<string>>> ClassifyStylesAsync(
        IReadOnlyCollection<string> seedStyles,
        IReadOnlyList<PlaylistMatchingTrack> tracks,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a verdict per track key; review judges the given tracks and supplies no new
    /// admissions.
    /// </summary>
    Task<IReadOnlyDictionary<int, PlaylistAiVerdict>> ReviewAsync(
        IReadOnlyCollection<string> seedStyles,
        IReadOnlyList<PlaylistMatchingTrack> tracks,
        CancellationToken cancellationToken = default);
}
