/*
 * Navigation is split into two steps: PeekNextAsync proposes a candidate for a context, possibly
 * none, and CommitAsync takes that candidate and returns a commit result.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface ILocalPlaybackNavigationService
{
    Task<PlaybackNavigationCandidate?> PeekNextAsync(
        PlaybackNavigationContext context,
        CancellationToken cancellationToken = default);

    Task<NavigationCommitResult> CommitAsync(
        PlaybackNavigationCandidate candidate,
        CancellationToken cancellationToken = default);
}
