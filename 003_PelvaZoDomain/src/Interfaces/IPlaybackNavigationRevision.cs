/*
 * Tracks navigation state with a revision number. Mutations, commits and leases can be made
 * conditional on the revision the caller expects.
 */
using PelvaZo.Domain.Models;

namespace PelvaZo.Domain.Interfaces;

public interface IPlaybackNavigationRevision
{
    long Revision { get; }

    bool IsMutating { get; }

    event Action? Changed;

    IDisposable BeginMutation();

    IDisposable? TryBeginMutation(long expectedRevision);

    bool TryCommit(long expectedRevision, Action commit);

    PlaybackTransitionLease? TryCreateLease(long expectedRevision);
}
