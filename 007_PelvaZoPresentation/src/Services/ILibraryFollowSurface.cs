/*
 * Declares what a library view exposes so the current track can be followed: visibility checks,
 * lookup, reveal, temporary rows, scrolling and failure reports.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.Services;

public interface ILibraryFollowSurface
{
    int? CurrentTrackId { get; }
    bool FollowEnabled { get; }
    bool AlwaysReveal { get; }

    bool IsTrackVisible(int trackId);
    void RemoveTemporaryTrackExcept(int? trackId);
    Task<Track?> FindTrackAsync(int trackId, CancellationToken cancellationToken);
    Task RevealLibraryAsync(CancellationToken cancellationToken);
    void AddTemporaryTrack(Track track);
    void ScrollToTrack(int trackId);
    void ReportFollowFailure(string message);
}
