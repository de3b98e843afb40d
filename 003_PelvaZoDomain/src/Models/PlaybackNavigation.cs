/*
 * Immutable records describe where playback is heading: a context, a revisioned snapshot of its
 * entries and shuffle order, and a candidate next entry. The candidate carries a lease that can be
 * consumed at most once or revoked, but never both.
 */
namespace PelvaZo.Domain.Models;

using PelvaZo.Domain.Enums;

public sealed record PlaybackNavigationContext(
    PlaybackNavigationKind Kind,
    Guid SequenceId,
    Guid CurrentToken,
    string? CurrentOccurrenceKey,
    int? PlaylistId,
    IReadOnlyList<PlaybackNavigationEntry> LibraryOrder,
    bool Shuffle,
    RepeatMode RepeatMode);

public sealed record PlaybackNavigationSnapshot(
    PlaybackNavigationContext Context,
    long Revision,
    IReadOnlyList<PlaybackNavigationEntry> Entries,
    int? PlaylistSessionId,
    IReadOnlySet<int> PlayedTrackIds,
    IReadOnlyList<int> ShuffleOrder,
    bool RepeatSession);

public sealed record PlaybackNavigationCandidate(
    PlaybackNavigationContext Context,
    PlaybackNavigationEntry Next,
    Guid IncomingToken,
    long Revision,
    PlaybackTransitionLease Lease,
    bool WrapsSession,
    IReadOnlyList<int>? ProposedShuffleOrder = null);

public sealed class PlaybackTransitionLease
{
    /// <summary>
    /// 0 means valid, 1 consumed and 2 revoked. Both changes start only from 0, so whichever of
    /// TryConsume or Revoke runs first wins and the state stays fixed after that.
    /// </summary>
    private int _state;
    public PlaybackTransitionLease(long revision) => Revision = revision;
    public long Revision { get; }
    public bool IsValid => Volatile.Read(ref _state) == 0;
    public bool IsConsumed => Volatile.Read(ref _state) == 1;
    public bool TryConsume() => Interlocked.CompareExchange(ref _state, 1, 0) == 0;
    public void Revoke() => Interlocked.CompareExchange(ref _state, 2, 0);
}
