/*
 * Contract for gapless playback. A sequence starts at a given position for the current track. The
 * next track is prepared against the current token under a transition lease, and TrackTransitioned
 * reports each transition.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IGaplessAudioPlayer
{
    event EventHandler<PlaybackTransitionEventArgs>? TrackTransitioned;

    Task StartSequenceAsync(
        PlaybackTrackRequest current,
        TimeSpan position,
        bool prepare,
        CancellationToken cancellationToken = default);

    Task<GaplessPreloadResult> PrepareNextAsync(
        Guid currentToken,
        PlaybackTrackRequest next,
        PlaybackTransitionLease lease,
        CancellationToken cancellationToken = default);

    void InvalidateNext();

    Task SynchronizeTransitionsAsync(CancellationToken cancellationToken = default);
}
