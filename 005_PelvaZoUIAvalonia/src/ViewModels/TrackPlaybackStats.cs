namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// Immutable snapshot of a track's play history, derived from the track's cumulative
/// play counters.
/// </summary>
public sealed record TrackPlaybackStats(
    int TrackId,
    int PlayCount,
    int SkipCount,
    int CompletedCount,
    DateTime? LastPlayedAt,
    long TotalPlayDurationMs)
{
    /// <summary>Builds a <see cref="TrackPlaybackStats"/> snapshot from a domain <see cref="PelvaZo.Domain.Models.Track"/>.</summary>
    public static TrackPlaybackStats FromTrack(PelvaZo.Domain.Models.Track track)
        => new(
            track.Id,
            track.PlayCount,
            track.SkipCount,
            track.CompletedCount,
            track.LastPlayedAt,
            track.TotalPlayDurationMs);
}
