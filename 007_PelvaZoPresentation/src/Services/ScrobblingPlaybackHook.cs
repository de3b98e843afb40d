/*
 * Turns playback observations into Last.fm now-playing updates and scrobbles. A timer asks the
 * observation source for a sample every 250 ms, and each resulting observation is handled under
 * _gate. A change of playback handle starts a new occurrence with fresh flags. The account context
 * is captured at the first start or resume, and at most one scrobble and one now-playing send are
 * launched per occurrence as tracked background tasks. Account changes can suppress or cancel the
 * current occurrence, and Dispose stops the timer, cancels all tokens and unsubscribes from both
 * events.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Presentation.Services;

public sealed class ScrobblingPlaybackHook : IDisposable
{
    private readonly IPlaybackObservationSource _observations;
    private readonly ILastFmScrobblingService _scrobbler;
    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly ILogger<ScrobblingPlaybackHook> _logger;
    private readonly ILastFmAccountSessionService _accounts;
    private readonly ScrobblingListeningAccumulator _listening;
    private readonly ITimer _sampler;
    /// <summary>
    /// Cancelled only by Dispose; scrobble sends use this token directly, so ending a track does
    /// not cancel them.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _gate = new();
    private readonly HashSet<Task> _tasks = [];
    /// <summary>
    /// Linked to _lifetime and replaced for every new handle; now-playing sends use it, so they
    /// stop when the track ends or the account session changes.
    /// </summary>
    private CancellationTokenSource? _occurrence;
    private PlaybackOccurrenceHandle? _handle;
    /// <summary>
    /// Per-occurrence flags, reset when the handle changes: _submitted and _nowPlaying limit each
    /// kind of send to one, and _suppressed blocks both after consent is lost.
    /// </summary>
    private bool _submitted, _nowPlaying, _disposed, _ownershipCaptured, _suppressed;
    private LastFmCollectionContext? _owner;

    public ScrobblingPlaybackHook(
        IPlaybackObservationSource observations, ILastFmScrobblingService scrobbler,
        IDbContextFactory<PelvaZoDbContext> contextFactory, TimeProvider timeProvider,
        ILogger<ScrobblingPlaybackHook> logger, ILastFmAccountSessionService accounts)
    {
        _observations = observations; _scrobbler = scrobbler; _contextFactory = contextFactory;
        _logger = logger; _accounts = accounts; _listening = new(timeProvider);
        observations.Observation += OnObservation;
        accounts.Changed += OnAccountChanged;
        _sampler = timeProvider.CreateTimer(_ => Sample(), null, TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(250));
    }

    private void Sample()
    {
        // Only the disposed check is locked; a sampling failure is logged and not rethrown from
        // the timer callback.
        lock (_gate) if (_disposed) return;
        try { _observations.Sample(); } catch (Exception exception) { _logger.LogWarning(exception, "Failed to sample scrobbling playback"); }
    }
    private void OnObservation(object? sender, PlaybackObservation observation)
    {
        lock (_gate)
        {
            if (_disposed) return;
            if (_handle != observation.Handle)
            {
                _occurrence?.Cancel(); _occurrence?.Dispose(); _occurrence = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                _handle = observation.Handle; _submitted = _nowPlaying = _ownershipCaptured = _suppressed = false; _owner = null;
            }
            // The owner is taken once per occurrence; after that only OnAccountChanged may adjust
            // it.
            if (!_ownershipCaptured && observation.StartedUtc.HasValue && observation.Kind is PlaybackObservationKind.Started or PlaybackObservationKind.Resumed)
            { _ownershipCaptured = true; _owner = _accounts.State.CollectionContext; }
            _listening.Observe(observation);
            // Owner and token are copied to locals before Task.Run, so the task does not read
            // fields that a later handle change may reset.
            if (!_submitted && !_suppressed && _owner is not null && _listening.IsEligible && observation.StartedUtc.HasValue)
            { _submitted = true; var owner = _owner; var token = _lifetime.Token; Track(Task.Run(() => SendAsync(observation, owner, false, token))); }
            if (!_nowPlaying && !_suppressed && _owner is not null && observation.StartedUtc.HasValue && observation.Kind is PlaybackObservationKind.Started or PlaybackObservationKind.Resumed)
            { _nowPlaying = true; var owner = _owner; var token = _occurrence!.Token; Track(Task.Run(() => SendAsync(observation, owner, true, token))); }
            // Only the occurrence token is cancelled here, which stops a pending now-playing send
            // but leaves a scrobble running.
            if (observation.Kind is PlaybackObservationKind.Ended or PlaybackObservationKind.Stopped) _occurrence?.Cancel();
        }
    }

    private async Task SendAsync(PlaybackObservation snapshot, LastFmCollectionContext owner, bool nowPlaying, CancellationToken token)
    {
        // Cancellation from the caller's own token ends quietly; any other failure is logged with
        // the track id.
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(token).ConfigureAwait(false);
            var prefs = await context.UserPreferences.AsNoTracking().FirstOrDefaultAsync(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            if (prefs?.EnableLastFmScrobbling is not true) return;
            var track = snapshot.Track;
            // Whole seconds, truncated: a duration of 215.9 s gives 215, and a zero or negative
            // duration gives null.
            int? seconds = snapshot.Duration > TimeSpan.Zero ? (int)snapshot.Duration.TotalSeconds : null;
            // Consent is checked again at send time, so nothing is sent if the account was
            // disabled or consent changed after the owner was captured.
            if (_accounts.State.ConsentGeneration != owner.ConsentGeneration || !_accounts.State.Enabled) return;
            LastFmOwnedPlay play = new(owner, track.Artist, track.Title, snapshot.StartedUtc!.Value, track.Album, track.AlbumArtist, track.TrackNumber, seconds);
            if (nowPlaying) await _scrobbler.UpdateNowPlayingAsync(play, token).ConfigureAwait(false);
            else await _scrobbler.ScrobbleAsync(play, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception) { _logger.LogWarning(exception, "Failed to send scrobbling observation for {TrackId}", snapshot.Track.TrackId); }
    }
    private void OnAccountChanged(object? sender, EventArgs args)
    {
        lock (_gate)
        {
            if (_disposed || _owner is null) return;
            var state = _accounts.State;
            // Once set, suppression lasts for the rest of the occurrence even if consent returns.
            if (!state.Enabled || state.ConsentGeneration != _owner.ConsentGeneration) _suppressed = true;
            if (_suppressed || state.SessionFingerprint != _owner.SessionFingerprint) _occurrence?.Cancel();
            // Same session with a newly known account key: the key is copied into the owner so
            // later sends carry it.
            if (state.SessionFingerprint == _owner.SessionFingerprint && state.AccountKey is not null && _owner.AccountKey is null)
                _owner = _owner with { AccountKey = state.AccountKey };
        }
    }
    /// <summary>
    /// Called while _gate is held; ObserveTaskAsync logs any fault and removes the task again under
    /// the same lock.
    /// </summary>
    private void Track(Task task) { _tasks.Add(task); _ = ObserveTaskAsync(task); }
    private async Task ObserveTaskAsync(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch (Exception exception) { _logger.LogWarning(exception, "Scrobbling background operation failed"); }
        finally { lock (_gate) _tasks.Remove(task); }
    }

    /// <summary>
    /// Repeat calls do nothing; the event handlers are removed outside the lock.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true; _sampler.Dispose();
            _occurrence?.Cancel(); _lifetime.Cancel(); _occurrence?.Dispose();
        }
        _observations.Observation -= OnObservation;
        _accounts.Changed -= OnAccountChanged;
    }
}
