/*
 * Picks the next track for queue, playlist or library playback in two phases: PeekNextAsync reads
 * a database snapshot, lets PlaybackNavigationSelector choose, and caches the result as a
 * reservation holding a lease from the shared revision counter, while CommitAsync later writes the
 * move to queue items or playlist sessions. Both phases run one at a time behind the same
 * semaphore and share the reservation, last committed token and retry fields. A caller peeks, has
 * the candidate's lease consumed, then commits; a revision change between the two turns the commit
 * into ReconcileRequired.
 */
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using System.Text.Json;
using System.Runtime.CompilerServices;

namespace PelvaZo.Services.Playback;

/// <summary>
/// Provides previews without mutation and serializes every committing navigation mutation.
/// </summary>
public sealed class LocalPlaybackNavigationService : ILocalPlaybackNavigationService
{
    private readonly IDbContextFactory<PelvaZoDbContext> _factory;
    private readonly IPlaybackNavigationRevision _revision;
    private readonly IShuffleStrategy _shuffle;
    private readonly IRemoteModeGate? _gate_;
    /// <summary>
    /// Serializes peeks and commits, so only one caller at a time is inside either method.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Last candidate returned by a peek, reused while its context and revision still match;
    /// cleared after a successful commit.
    /// </summary>
    private PlaybackNavigationCandidate? _reservation;
    /// <summary>
    /// Caller's context as passed in, kept apart because the cached candidate holds a copy whose
    /// LibraryOrder is replaced by the snapshot entries.
    /// </summary>
    private PlaybackNavigationContext? _reservationInput;
    /// <summary>
    /// Token of the last applied candidate, so committing it again reports AlreadyApplied.
    /// </summary>
    private Guid? _lastCommitted;
    /// <summary>
    /// Set when a commit throws after its mutation began; _retryRevision is then the revision that
    /// same candidate must match on retry.
    /// </summary>
    private Guid? _retryToken;
    private long _retryRevision;

    /// <summary>Creates a navigation service bound to a database factory, revision gate, and shuffle strategy.</summary>
    public LocalPlaybackNavigationService(IDbContextFactory<PelvaZoDbContext> contextFactory, IPlaybackNavigationRevision revision, IShuffleStrategy shuffle, IRemoteModeGate? remoteModeGate = null)
    { _factory = contextFactory; _revision = revision; _shuffle = shuffle; _gate_ = remoteModeGate; }

    /// <summary>Computes the next track from a snapshot without persisting any state.</summary>
    public async Task<PlaybackNavigationCandidate?> PeekNextAsync(PlaybackNavigationContext context, CancellationToken cancellationToken = default)
    {
        // While remote mode is on no local candidate is offered; this is checked before waiting on
        // the semaphore.
        if (_gate_?.IsRemote == true) return null;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            long version = _revision.Revision;
            // A mutation in progress will move the revision, so no lease could be issued.
            if (_revision.IsMutating) return null;
            var cached = _reservation;
            if (cached != null && SameContext(_reservationInput ?? cached.Context, context) && cached.Revision == version)
            {
                // Example: a second peek with the same context at revision 7 whose lease is still
                // valid gets the same candidate and token back.
                if (cached.Lease.IsValid) return cached;
                if (!cached.Lease.IsConsumed)
                {
                    // Lease no longer valid but never consumed: a fresh lease at the same revision
                    // keeps the cached choice and its token.
                    var refreshed = _revision.TryCreateLease(version);
                    if (refreshed == null) return null;
                    return _reservation = cached with { Lease = refreshed };
                }
            }
            // Any other case (different context, newer revision or consumed lease) revokes the old
            // lease and recomputes from scratch.
            _reservation?.Lease.Revoke(); _reservation = null; _reservationInput = null;
            await using var db = await _factory.CreateDbContextAsync(cancellationToken);
            var snapshot = await ReadSnapshotAsync(db, context, version, cancellationToken);
            if (snapshot == null) return null;
            IReadOnlyList<int>? proposed = null;
            // Decides whether the choice wraps the session. Queue: wraps when no Unplayed entry
            // lies after the current one and the session repeats; current at position 3 with an
            // Unplayed entry at 4 does not wrap. If the current key is not found, the comparison
            // is against null and never true, so only the repeat flag decides. Playlist: wraps
            // when every entry's track is in the played set and RepeatMode is Off. Library never
            // wraps.
            bool sequenceMatches = context.Kind == PlaybackNavigationKind.Queue
                ? !snapshot.Entries.Any(e => e.Position > snapshot.Entries.FirstOrDefault(c => c.OccurrenceKey == context.CurrentOccurrenceKey)?.Position && e.Status == QueueItemStatus.Unplayed) && snapshot.RepeatSession
                : context.Kind == PlaybackNavigationKind.Playlist && snapshot.Entries.All(e => snapshot.PlayedTrackIds.Contains(e.Track.TrackId)) && context.RepeatMode == RepeatMode.Off;
            if (context.Kind == PlaybackNavigationKind.Playlist && context.Shuffle)
            {
                // A wrap or a missing stored order gets a new shuffle of the track ids; it
                // replaces the snapshot's order so the selector uses it, and travels on the
                // candidate so the commit can store it.
                if (sequenceMatches || snapshot.ShuffleOrder.Count == 0)
                {
                    proposed = _shuffle.ComputeShuffleOrder(snapshot.Entries.Select(e => e.Track.TrackId).ToList());
                    snapshot = snapshot with { ShuffleOrder = proposed };
                }
            }
            var pure = PlaybackNavigationSelector.Select(snapshot);
            if (pure == null) return null;
            // The lease is taken after selection and fails if the revision moved since it was
            // read.
            var lease = _revision.TryCreateLease(version);
            if (lease == null) return null;
            _reservationInput = context;
            // Freezes the entries the choice was made from into the candidate's context.
            var normalized = context with { LibraryOrder = snapshot.Entries.ToArray() };
            return _reservation = new PlaybackNavigationCandidate(normalized, pure, Guid.NewGuid(), version, lease, sequenceMatches, proposed);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Commits a previously peeked navigation candidate, verifying staleness before mutation.</summary>
    public async Task<NavigationCommitResult> CommitAsync(PlaybackNavigationCandidate candidate, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        long? attemptedRevision = null;
        try
        {
            // A repeated commit of the same candidate returns AlreadyApplied without touching the
            // database.
            if (_lastCommitted == candidate.IncomingToken) return NavigationCommitResult.AlreadyApplied;
            // After a thrown attempt the counter has moved past the candidate's revision, so a
            // retry of that token checks against the stored retry revision instead.
            long expected = _retryToken == candidate.IncomingToken ? _retryRevision : candidate.Revision;
            // The lease must already be consumed; an unconsumed lease, an open mutation or a moved
            // revision means the preview is stale.
            if (!candidate.Lease.IsConsumed || _revision.IsMutating || _revision.Revision != expected) return NavigationCommitResult.ReconcileRequired;
            // Raises the revision by one and revokes all outstanding leases; disposal at method
            // exit raises it once more. Example: a candidate at 10 commits against 11 and leaves
            // the counter at 12.
            using var mutation = _revision.TryBeginMutation(expected);
            if (mutation == null) return NavigationCommitResult.ReconcileRequired;
            long commitVersion = _revision.Revision;
            // From here on a thrown exception records retry state, with retry revision
            // commitVersion + 1, matching the counter after the mutation is disposed.
            attemptedRevision = commitVersion;
            await using var db = await _factory.CreateDbContextAsync(cancellationToken);
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            // Re-read inside the transaction; the chosen occurrence must still be present.
            var snapshot = await ReadSnapshotAsync(db, candidate.Context, candidate.Revision, cancellationToken);
            if (snapshot == null || !snapshot.Entries.Any(e => e.OccurrenceKey == candidate.Next.OccurrenceKey)) return NavigationCommitResult.ReconcileRequired;
            if (candidate.Context.Kind == PlaybackNavigationKind.Queue)
            {
                var items = await db.QueueItems.Include(i => i.QueueSession).Where(i => i.QueueSession.IsActive).ToListAsync(cancellationToken);
                var target = items.FirstOrDefault(i => QueueKey(i) == candidate.Next.OccurrenceKey);
                var current = items.FirstOrDefault(i => QueueKey(i) == candidate.Context.CurrentOccurrenceKey);
                // Target and current item must both be found and belong to the same active
                // session.
                if (target == null || current == null || target.QueueSessionId != current.QueueSessionId) return NavigationCommitResult.ReconcileRequired;
                // A wrap marks every item of that session Unplayed again before the target becomes
                // Playing; otherwise only the current item becomes Played.
                if (candidate.WrapsSession) { foreach (var item in items.Where(i => i.QueueSessionId == target.QueueSessionId)) item.Status = QueueItemStatus.Unplayed; }
                else current.Status = QueueItemStatus.Played;
                target.Status = QueueItemStatus.Playing; target.QueueSession.CurrentPosition = target.Position;
            }
            else if (candidate.Context.Kind == PlaybackNavigationKind.Playlist)
            {
                // The session read into the snapshot must still be active; a snapshot without a
                // session carries id 0.
                var session = await db.PlaylistSessions.Include(s => s.PlayedTracks).SingleOrDefaultAsync(s => s.Id == snapshot.PlaylistSessionId && s.IsActive, cancellationToken);
                if (session == null) return NavigationCommitResult.ReconcileRequired;
                // A wrap closes the current session with a reset time and starts a new active one
                // for the same playlist, which then receives the shuffle order and played track.
                if (candidate.WrapsSession)
                {
                    session.IsActive = false;
                    session.ResetAt = DateTime.UtcNow;
                    session = new PlaylistSession { PlaylistId = session.PlaylistId, IsActive = true, StartedAt = DateTime.UtcNow };
                    db.PlaylistSessions.Add(session);
                }
                var proposed = candidate.ProposedShuffleOrder;
                if (proposed != null) session.ShuffleOrder = JsonSerializer.Serialize(proposed);
                // A track already recorded as played in the session is not added twice.
                if (!session.PlayedTracks.Any(t => t.TrackId == candidate.Next.Track.TrackId)) session.PlayedTracks.Add(new PlaylistSessionTrack { TrackId = candidate.Next.Track.TrackId, PlayedAt = DateTime.UtcNow });
            }
            // Last point where cancellation stops the commit before anything is saved.
            cancellationToken.ThrowIfCancellationRequested();
            // Saving and committing run inside TryCommit's lock, and only while this is the sole
            // open mutation at the revision it started; on false the transaction stays uncommitted
            // and is rolled back when disposed.
            if (!_revision.TryCommit(commitVersion, () => { db.SaveChanges(); transaction.Commit(); })) return NavigationCommitResult.ReconcileRequired;
            // Clearing the reservation forces the next peek to read a fresh snapshot.
            _lastCommitted = candidate.IncomingToken; _retryToken = null; _reservation = null; return NavigationCommitResult.Applied;
        }
        catch { if (attemptedRevision != null) { _retryToken = candidate.IncomingToken; _retryRevision = attemptedRevision.Value + 1; } throw; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Builds the snapshot for the context's kind from the database and returns null for any other
    /// kind; the version is only carried along.
    /// </summary>
    private static async Task<PlaybackNavigationSnapshot?> ReadSnapshotAsync(PelvaZoDbContext db, PlaybackNavigationContext context, long version, CancellationToken ct)
    {
        if (context.Kind == PlaybackNavigationKind.Queue)
        {
            // Skipped items are excluded in the query; items whose track did not load are dropped
            // afterwards.
            var items = await db.QueueItems.Include(i => i.Track).Include(i => i.QueueSession).Where(i => i.QueueSession.IsActive && i.Status != QueueItemStatus.Skipped).OrderBy(i => i.Position).ToListAsync(ct);
            var entries = items.Where(i => i.Track != null).Select(i => new PlaybackNavigationEntry(QueueKey(i), Descriptor(i.Track!), i.Position, i.Status)).ToArray();
            var session = await db.QueueSessions.FirstOrDefaultAsync(s => s.IsActive, ct);
            // The repeat flag comes from the first active queue session and is false when there is
            // none.
            return new PlaybackNavigationSnapshot(context, version, entries, null, new HashSet<int>(), [], session?.RepeatSession == true);
        }
        if (context.Kind == PlaybackNavigationKind.Playlist)
        {
            // SingleOrDefaultAsync throws if the playlist has more than one active session.
            var session = await db.PlaylistSessions.Include(s => s.PlayedTracks).SingleOrDefaultAsync(s => s.PlaylistId == context.PlaylistId && s.IsActive, ct);
            // Tracks with a recorded playback error are left out of navigation.
            var tracks = await db.PlaylistTracks.Include(p => p.Track).Where(p => p.PlaylistId == context.PlaylistId && p.Track != null && p.Track.PlaybackErrorReason == null).OrderBy(p => p.Position).ToListAsync(ct);
            var entries = tracks.Select(p => new PlaybackNavigationEntry($"playlist:{p.PlaylistId}:{p.Id}", Descriptor(p.Track!), p.Position)).ToArray();
            IReadOnlyList<int>? shuffle = session?.ShuffleOrder == null ? null : JsonSerializer.Deserialize<int[]>(session.ShuffleOrder)?.ToArray();
            // A stored order with duplicate ids is discarded and treated as empty, so the next
            // shuffled peek computes a new one.
            if (shuffle != null && shuffle.Distinct().Count() != shuffle.Count) shuffle = null;
            // Session id is 0 when the playlist has no active session.
            return new PlaybackNavigationSnapshot(context, version, entries, session?.Id ?? 0, session?.PlayedTracks.Select(p => p.TrackId).ToHashSet() ?? new HashSet<int>(), shuffle ?? [], false);
        }
        // Library playback moves through the order the caller hands in; nothing is stored for it.
        if (context.Kind == PlaybackNavigationKind.Library) return new PlaybackNavigationSnapshot(context, version, context.LibraryOrder, null, new HashSet<int>(), [], false);
        return null;
    }
    /// <summary>
    /// Compares every field, LibraryOrder element by element, so any change in the caller's order
    /// misses the cache.
    /// </summary>
    private static bool SameContext(PlaybackNavigationContext a, PlaybackNavigationContext b) =>
        a.Kind == b.Kind && a.SequenceId == b.SequenceId && a.CurrentToken == b.CurrentToken && a.CurrentOccurrenceKey == b.CurrentOccurrenceKey && a.PlaylistId == b.PlaylistId && a.Shuffle == b.Shuffle && a.RepeatMode == b.RepeatMode && a.LibraryOrder.SequenceEqual(b.LibraryOrder);
    /// <summary>
    /// Occurrence key for a queue item, built from its session id and item id.
    /// </summary>
    private static string QueueKey(QueueItem item) => $"queue:{item.QueueSessionId}:{item.Id}";
    /// <summary>
    /// A missing duration becomes zero and a missing title falls back to the file name without
    /// extension.
    /// </summary>
    private static PlaybackTrackDescriptor Descriptor(Track track) => new(track.Id, track.FilePath, track.FileFormat, ReplayGainTrack.FromTrack(track), TimeSpan.FromMilliseconds(track.DurationMs ?? 0), track.Title ?? Path.GetFileNameWithoutExtension(track.FilePath));
}
