/*
 * Coordinates gapless lookahead for local playback. It asks the navigation service to peek and
 * lease the next entry, builds a ReplayGain-aware track request for it, and hands that request to
 * the optional audio backend to stage. A reservation moves from pending to consumed once its lease
 * is consumed. Only a song boundary whose tokens match it, or an explicit fallback, commits it
 * through the navigation service into a presented decision that the caller later acknowledges.
 * Most state is guarded by one lock, and the async entry points are serialized by a single-slot
 * semaphore. An epoch counter, bumped on each invalidation, lets async steps discard results
 * captured before a revision, preference or sequence change.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.Services;

/// <summary>
/// Tracks the next local playback item without giving it commercial authority.
/// The shared player's transition event remains the only proof that audio crossed.
/// </summary>
public sealed class GaplessPlaybackCoordinator : IDisposable
{
    /// <summary>
    /// Builds the request for entry, choosing its ReplayGain from the gain metadata of its
    /// neighbours in play order. For a queue, played entries are dropped unless they are the
    /// current one or precede entry, so the neighbour after entry is the next song still to play.
    /// Example: positions 1–4, with 2 current, 3 incoming and unplayed, and 4 played. The order
    /// keeps 1, 2 and 3, so previous is 2's gain and next is null.
    /// </summary>
    public static PlaybackTrackRequest CreateRequest(
        PlaybackNavigationContext context,
        PlaybackTransitionPreferences preferences,
        PlaybackNavigationEntry entry,
        Guid token)
    {
        var orderedEntries = context.Kind == PlaybackNavigationKind.Queue
            ? context.LibraryOrder.Where(e => e.OccurrenceKey == context.CurrentOccurrenceKey
                || e.Status == QueueItemStatus.Unplayed || e.Position < entry.Position).ToArray()
            : context.LibraryOrder;
        var current = orderedEntries.FirstOrDefault(e => e.OccurrenceKey == context.CurrentOccurrenceKey);
        var currentIndex = orderedEntries.ToList().FindIndex(e => e.OccurrenceKey == entry.OccurrenceKey);
        // When entry is not the current occurrence, it follows the song now playing, so the
        // current track counts as its predecessor. When entry is the current song, its predecessor
        // is the item before it in the ordered list, or none at the start.
        var previous = entry.OccurrenceKey != context.CurrentOccurrenceKey
            ? current is null ? null : current.Track.GainMetadata
            : currentIndex > 0 ? orderedEntries[currentIndex - 1].Track.GainMetadata : null;
        // An entry missing from the order gives index -1, so next is null rather than the first
        // item.
        var next = currentIndex >= 0 && currentIndex + 1 < orderedEntries.Count
            ? orderedEntries[currentIndex + 1].Track.GainMetadata : null;
        // The album-run result, with shuffle taken into account, is passed to Select together with
        // the configured mode.
        var orderedAlbumRun = ReplayGainPlayback.IsOrderedAlbumRun(
            entry.Track.GainMetadata, previous, next, context.Shuffle);
        // The ReplayGain flag is true only for the mode strings track, album and auto; any other
        // string yields false.
        return new PlaybackTrackRequest(
            context.SequenceId, token, entry.Track,
            ReplayGainPlayback.Select(preferences.ReplayGainMode, entry.Track.GainMetadata, orderedAlbumRun),
            preferences.ReplayGainMode is "track" or "album" or "auto", preferences.NormalizationRequested);
    }
    private readonly ILocalPlaybackNavigationService _navigation;
    private readonly IPlaybackNavigationRevision _revision;
    private readonly IGaplessAudioPlayer? _backend;
    private readonly Action<PlaybackNavigationCandidate, PlaybackTrackRequest>? _registerStaged;
    private readonly Action<PlaybackTrackRequest>? _invalidateStaged;
    /// <summary>
    /// Single-slot gate that serializes the refresh, boundary and fallback operations; each
    /// acquires it first and releases it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _control = new(1, 1);
    /// <summary>
    /// Guards the mutable state below; the two refresh flags use Interlocked instead.
    /// </summary>
    private readonly object _sync = new();
    private PlaybackNavigationContext? _context;
    private PlaybackTransitionPreferences? _preferences;
    /// <summary>
    /// Prepared lookahead whose lease can still be revoked; it moves to _consumed once its lease
    /// reports consumed, so an invalidation keeps it for the boundary that proves it.
    /// </summary>
    private Reservation? _pending;
    private Reservation? _consumed;
    /// <summary>
    /// Committed decision for the incoming song awaiting acknowledgement; while set, no new
    /// lookahead is prepared. It keeps any PersistenceError so a later boundary or fallback retries
    /// the commit.
    /// </summary>
    private PlaybackTransitionDecision? _presentation;
    /// <summary>
    /// Last acknowledged decision, returned again when a duplicate boundary for the same token
    /// arrives.
    /// </summary>
    private PlaybackTransitionDecision? _acknowledged;
    private CancellationTokenSource? _preparation;
    /// <summary>
    /// Generation counter bumped by each invalidation; async work captures it and drops its result
    /// if it changed meanwhile.
    /// </summary>
    private long _epoch;
    /// <summary>
    /// True while the navigation commit runs, so revision changes raised by that commit are not
    /// treated as outside mutations.
    /// </summary>
    private bool _committing;
    private bool _disposed;
    /// <summary>
    /// Coalescing flags for the background refresh worker: one marks a pending request, the other a
    /// worker that is already scheduled.
    /// </summary>
    private int _refreshRequested;
    private int _refreshScheduled;

    public GaplessPlaybackCoordinator(
        ILocalPlaybackNavigationService navigation, IPlaybackNavigationRevision revision, IGaplessAudioPlayer? backend,
        Action<PlaybackNavigationCandidate, PlaybackTrackRequest>? registerStaged = null,
        Action<PlaybackTrackRequest>? invalidateStaged = null)
    {
        _navigation = navigation;
        _revision = revision;
        _backend = backend;
        _registerStaged = registerStaged;
        _invalidateStaged = invalidateStaged;
        // Dispose removes this handler again.
        revision.Changed += OnNavigationChanged;
    }

    public PlaybackTransitionDecision? PendingPresentation { get { lock (_sync) return _presentation; } }

    public event Action<Exception>? BackgroundError;

    /// <summary>
    /// A preference change for the current sequence is recorded before waiting on the gate. A
    /// lookahead being prepared with the old preferences is therefore cancelled at once, not after
    /// the in-flight work ends. The epoch captured afterwards is the one the queued refresh must
    /// still match.
    /// </summary>
    public Task RefreshNextAsync(
        PlaybackNavigationContext context, PlaybackTransitionPreferences preferences, CancellationToken cancellationToken = default)
    {
        long requestedEpoch;
        var invalidateBackend = false;
        lock (_sync)
        {
            if (_context?.SequenceId == context.SequenceId && _preferences != preferences)
            {
                _epoch++; _preparation?.Cancel();
                // A reservation whose lease was already consumed is kept for its boundary;
                // otherwise its lease is revoked.
                if (_pending is { Candidate.Lease.IsConsumed: true }) _consumed = _pending; else RevokePending();
                _pending = null;
                _preferences = preferences;
                invalidateBackend = true;
            }
            requestedEpoch = _epoch;
        }
        if (invalidateBackend) _backend?.InvalidateNext();
        return RefreshNextCoreAsync(context, preferences, cancellationToken, requestedEpoch);
    }

    /// <summary>
    /// Waits for the gate, re-validates under the lock, then peeks and stages the next entry
    /// outside it. Returns early when disposed, when the epoch has moved past requestedEpoch, or
    /// when a committed or consumed song is still waiting for its boundary.
    /// </summary>
    private async Task RefreshNextCoreAsync(
        PlaybackNavigationContext context, PlaybackTransitionPreferences preferences,
        CancellationToken cancellationToken, long requestedEpoch)
    {
        await _control.WaitAsync(cancellationToken).ConfigureAwait(false);
        CancellationTokenSource? preparation = null;
        try
        {
        lock (_sync)
        {
            if (_disposed || _epoch != requestedEpoch) return;
            // A different sequence discards all state, including consumed reservations.
            if (_context?.SequenceId is Guid sequence && sequence != context.SequenceId) ResetCore();
            if (_presentation is not null || _consumed is not null || _pending?.Candidate.Lease.IsConsumed == true) return;
            // Same sequence with a new current song means any lookahead was built for an outgoing
            // track that has since changed.
            if (_context?.SequenceId == context.SequenceId && _context.CurrentToken != context.CurrentToken) ResetCore();
            if (_preferences != preferences)
            {
                // Preferences govern the outgoing song and its ReplayGain — the song already decoded retains them.
                // Only the lookahead (DSP, queue reservation) is deferred to the next boundary.
                RevokePending();
                _pending = null;
                _backend?.InvalidateNext();
                _epoch++;
            }
            _context = context;
            _preferences = preferences;
            // Any mode other than Gapless clears the lookahead and prepares nothing.
            if (preferences.TransitionMode != "Gapless")
            {
                RevokePending(); _pending = null; _backend?.InvalidateNext(); return;
            }
            // An unexpired pending reservation for the current revision is kept as is.
            if (_pending is { } current && current.Candidate.Lease.IsValid && current.Candidate.Revision == _revision.Revision)
                return;
            // Re-captured because the reset and preference branches above may have bumped the
            // epoch.
            requestedEpoch = _epoch;
            // Linked to the caller's token and published, so invalidations can cancel this
            // preparation.
            preparation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _preparation = preparation;
        }

        try
        {
            var candidate = await _navigation.PeekNextAsync(context, preparation.Token).ConfigureAwait(false);
            if (candidate is null) return;
            var request = CreateRequest(candidate.Context, preferences, candidate.Next, candidate.IncomingToken);
            lock (_sync)
            {
                // An invalidation during the peek makes this candidate stale, so its lease is
                // released instead of stored.
                if (_disposed || _epoch != requestedEpoch || preparation.IsCancellationRequested)
                {
                    candidate.Lease.Revoke(); return;
                }
                _pending = new Reservation(candidate, request);
                // The staged callback runs under the lock, like the invalidate callback in
                // RevokePending, so the two are ordered with the pending assignment.
                _registerStaged?.Invoke(candidate, request);
            }
            // Backend staging runs outside the lock, receives the lease, and can be cancelled
            // through the preparation token.
            if (_backend is not null)
                await _backend.PrepareNextAsync(context.CurrentToken, request, candidate.Lease, preparation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (preparation.IsCancellationRequested)
        {
            // a superseding selection or playback change owns the transition
        }
        finally
        {
            lock (_sync)
            {
                // Only clear the published source if a newer preparation has not replaced it.
                if (ReferenceEquals(_preparation, preparation)) _preparation = null;
                preparation.Dispose();
            }
        }
        }
        finally
        {
            _control.Release();
        }
    }

    /// <summary>
    /// Commits the song that a player boundary proves has started. A repeated boundary for an
    /// already presented token returns that decision, retrying the commit if it failed. One
    /// repeated after acknowledgement returns the acknowledged decision. Otherwise the reservation
    /// must match both boundary tokens and hold a consumed lease.
    /// </summary>
    public async Task<PlaybackTransitionDecision?> ConsumeBoundaryAsync(
        PlaybackTransitionEventArgs boundary, CancellationToken cancellationToken = default)
    {
        await _control.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        Reservation? reservation;
        PlaybackTransitionDecision? commit;
        lock (_sync)
        {
            if (_disposed || _context?.SequenceId != boundary.SequenceId) return null;
            commit = _presentation?.Request.Token == boundary.CurrentToken ? _presentation : null;
            if (commit is null && _acknowledged?.Request.Token == boundary.CurrentToken) return _acknowledged;
            // A consumed reservation takes precedence over a pending one.
            reservation = _consumed ?? _pending;
            if (commit is null)
                if (reservation is null || reservation.Candidate.IncomingToken != boundary.CurrentToken
                    || reservation.Candidate.Context.CurrentToken != boundary.PreviousToken
                    || !reservation.Candidate.Lease.IsConsumed)
                {
                    return null;
                }
        }
        if (commit is not null) return commit.PersistenceError is null
            ? commit : await CommitDecisionAsync(commit, cancellationToken).ConfigureAwait(false);
        // a boundary may outrun the background consumer; commit its proven song directly
        return await CommitDecisionAsync(new PlaybackTransitionDecision(
            reservation!.Candidate, reservation.Request, boundary, NavigationCommitResult.Applied, true, null),
            cancellationToken).ConfigureAwait(false);
        }
        finally { _control.Release(); }
    }

    /// <summary>
    /// Preload fallback for a backend that couldn't stage the next stream: the physical song is
    /// about to play, so the logical navigation can no longer remain VolatilePrepared.
    /// </summary>
    public async Task<PlaybackTransitionDecision?> TakeFallbackAsync(Guid currentToken, CancellationToken cancellationToken = default)
    {
        // Reuses a valid pending reservation or peeks a fresh one, consumes its lease under the
        // lock, drops backend staging and commits without a boundary.
        await _control.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        PlaybackTransitionDecision? existing;
        lock (_sync) existing = _presentation;
        // A presented decision is returned only when its outgoing token matches the caller's
        // current song.
        if (existing is not null)
            return existing.Candidate.Context.CurrentToken != currentToken ? null
                : existing.PersistenceError is null ? existing
                : await CommitDecisionAsync(existing, cancellationToken).ConfigureAwait(false);
        PlaybackNavigationContext context;
        PlaybackTransitionPreferences preferences;
        Reservation? reservation;
        long epoch;
        lock (_sync)
        {
            if (_disposed || _context is null || _preferences?.TransitionMode != "Gapless")
                return null;
            var decision = _presentation;
            if (decision is not null)
                return decision.Candidate.Context.CurrentToken != currentToken ? null : decision;
            // No fallback while a consumed lease waits for a gapless boundary, or when the
            // caller's song is not the one this context tracks.
            if (_context.CurrentToken != currentToken || _consumed is not null || _pending?.Candidate.Lease.IsConsumed == true)
                return null;
            context = _context;
            preferences = _preferences;
            reservation = _pending;
            epoch = _epoch;
        }
        var fresh = false;
        // A pending reservation that has expired or was built for an older revision is replaced by
        // a fresh peek.
        if (reservation is null || !reservation.Candidate.Lease.IsValid || reservation.Candidate.Revision != _revision.Revision)
        {
            var candidate = await _navigation.PeekNextAsync(context, cancellationToken).ConfigureAwait(false);
            if (candidate is null) return null;
            reservation = new Reservation(candidate,
                CreateRequest(candidate.Context, preferences, candidate.Next, candidate.IncomingToken));
            fresh = true;
        }
        lock (_sync)
        {
            // If the epoch moved or the lease cannot be consumed, the fallback yields nothing.
            // Only a freshly peeked lease is revoked, since a reused one is still held in
            // _pending.
            if (_epoch != epoch || _disposed || !reservation.Candidate.Lease.TryConsume())
            {
                if (fresh) reservation.Candidate.Lease.Revoke();
                return null;
            }
            _consumed = reservation;
        }
        // The song is committed directly here, so any next stream staged in the backend is
        // dropped.
        _backend?.InvalidateNext();
        return await CommitDecisionAsync(new PlaybackTransitionDecision(
            reservation.Candidate, reservation.Request, null, NavigationCommitResult.Applied,
            false, null), cancellationToken).ConfigureAwait(false);
        }
        finally { _control.Release(); }
    }

    /// <summary>
    /// Publishes the decision and advances the tracked context to the incoming song before
    /// persisting, so other callers see the transition while CommitAsync runs. Persistence failures
    /// are stored on the decision rather than thrown, which leaves it presented for a retry.
    /// </summary>
    private async Task<PlaybackTransitionDecision?> CommitDecisionAsync(
        PlaybackTransitionDecision decision, CancellationToken cancellationToken)
    {
        long epoch;
        lock (_sync)
        {
            if (_disposed || _context?.SequenceId != decision.Request.SequenceId) return null;
            _pending = null; _consumed = null;
            _presentation = decision;
            // Example: with outgoing token A and a candidate for token B, the context's current
            // token becomes B and its occurrence key that of the candidate's next entry, so the
            // next lookahead starts from B.
            _context = decision.Candidate.Context with
            {
                CurrentToken = decision.Request.Token,
                CurrentOccurrenceKey = decision.Candidate.Next.OccurrenceKey
            };
            _committing = true;
            // Captured so an invalidation during the commit marks this result as stale.
            epoch = _epoch;
        }

        try
        {
            var result = await _navigation.CommitAsync(decision.Candidate, cancellationToken).ConfigureAwait(false);
            // A successful retry clears an error kept from an earlier attempt.
            decision = decision with { CommitResult = result, PersistenceError = null };
        }
        catch (Exception exception)
        {
            decision = decision with { PersistenceError = exception };
        }
        finally { lock (_sync) _committing = false; }
        // An older boundary may still be committing after its commitment has been
        // superseded. That stale operation must never become the projected presentation.
        lock (_sync) { if (_disposed || _epoch != epoch) return null; _presentation = decision; }
        return decision;
    }

    /// <summary>
    /// Clears the presented decision once the caller reports its incoming song, keeping it as
    /// _acknowledged for duplicate boundaries. A decision with a persistence error stays presented,
    /// so it is still retried.
    /// </summary>
    public void AcknowledgePresentation(Guid incomingToken)
    {
        lock (_sync)
        {
            // Only the matching incoming song; a duplicate acknowledgement must not erase
            // unrelated stale-commit health recorded since then.
            if (_presentation?.Request.Token != incomingToken || _presentation.PersistenceError is not null) return;
            _acknowledged = _presentation; _presentation = null;
        }
    }

    /// <summary>Supersedes lookahead revisions without discarding the song that is already leasing navigation.</summary>
    public void InvalidateLookahead()
    {
        // Same retention rule as navigation changes, but no refresh is scheduled.
        lock (_sync)
        {
            _epoch++; _preparation?.Cancel();
            // Preserve a reservation whose lease was already consumed; revoke otherwise.
            if (_pending?.Candidate.Lease.IsConsumed == true) _consumed = _pending; else RevokePending();
            _pending = null;
        }
        _backend?.InvalidateNext();
    }

    /// <summary>Ends a logical sequence, e.g. when local playback stops or a remote cast takes over.</summary>
    public void Invalidate()
    {
        // Resets every field, so the next refresh starts a new sequence, then drops any staged
        // stream outside the lock.
        lock (_sync) ResetCore();
        _backend?.InvalidateNext();
    }

    /// <summary>
    /// Callers hold _sync and set _pending to null themselves afterwards. A lease that still
    /// reports consumed after Revoke moves to _consumed. Only unconsumed requests are reported
    /// through the invalidate callback.
    /// </summary>
    private void RevokePending()
    {
        var reservation = _pending;
        if (reservation is null) return;
        reservation.Candidate.Lease.Revoke();
        // Staged requests keep their lease alive while a song boundary may still prove the attempt.
        if (reservation.Candidate.Lease.IsConsumed) _consumed = reservation;
        else _invalidateStaged?.Invoke(reservation.Request);
    }

    /// <summary>
    /// Runs under _sync. RevokePending may move the pending reservation into _consumed, so that
    /// lease is revoked explicitly before every field is cleared.
    /// </summary>
    private void ResetCore()
    {
        _epoch++; _preparation?.Cancel(); RevokePending();
        _consumed?.Candidate.Lease.Revoke();
        _context = null; _preferences = null; _pending = null; _consumed = null;
        _presentation = null; _acknowledged = null;
    }

    private void OnNavigationChanged()
    {
        lock (_sync)
        {
            // User-selection mutations commit, change the revision, and then reconfigure playback.
            // Let that recovery own lookahead. Do not advance the prepare epoch here: that would
            // discard the system-owned invalidation that installs the new context.
            if (_disposed || _committing) return;
            // A preparation built against the old revision is cancelled, and its epoch made stale.
            _epoch++; _preparation?.Cancel();
            if (_pending?.Candidate.Lease.IsConsumed == true) _consumed = _pending; else RevokePending();
            _pending = null;
        }
        _backend?.InvalidateNext();
        // A queue removal can end an editing batch before the other pending changes commit. Only refresh once
        // the atomic revision has fully settled, and coalesce whatever stream of events arrives meanwhile.
        if (!_revision.IsMutating) RequestRefresh();
    }

    /// <summary>
    /// Calls made while a worker runs collapse into one more pass of its loop. Example: three
    /// Changed events during one refresh set the request flag three times, but the loop runs only
    /// one further iteration.
    /// </summary>
    private void RequestRefresh()
    {
        Interlocked.Exchange(ref _refreshRequested, 1);
        if (Interlocked.CompareExchange(ref _refreshScheduled, 1, 0) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                while (Interlocked.Exchange(ref _refreshRequested, 0) != 0)
                {
                    PlaybackNavigationContext? context;
                    PlaybackTransitionPreferences? preferences;
                    long epoch;
                    lock (_sync)
                    {
                        context = _context; preferences = _preferences; epoch = _epoch;
                    }
                    // State is snapshotted under the lock; the captured epoch makes the core
                    // return early if another invalidation arrives first.
                    if (context is not null && preferences is not null && !_revision.IsMutating)
                        await RefreshNextCoreAsync(context, preferences, CancellationToken.None, epoch).ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                // Each subscriber is invoked on its own, and a handler's exception is swallowed
                // before the next one runs.
                foreach (var subscriber in BackgroundError?.GetInvocationList() ?? [])
                    try { ((Action<Exception>)subscriber)(exception); } catch { }
            }
            finally
            {
                // A request set after the loop's last check but before this reset would otherwise
                // be lost, so a new worker is scheduled.
                Interlocked.Exchange(ref _refreshScheduled, 0);
                if (Volatile.Read(in _refreshRequested) != 0) RequestRefresh();
            }
        });
    }

    public void Dispose()
    {
        // Only the first call proceeds; the flag also makes async steps still in flight return
        // early.
        lock (_sync) { if (_disposed) return; _disposed = true; }
        _revision.Changed -= OnNavigationChanged;
        Invalidate();
    }

    /// <summary>
    /// Pairs a leased candidate with the request built for it.
    /// </summary>
    private sealed record Reservation(PlaybackNavigationCandidate Candidate, PlaybackTrackRequest Request);
}
