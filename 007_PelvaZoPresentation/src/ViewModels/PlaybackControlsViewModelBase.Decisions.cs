/*
 * Applies a gapless playback coordinator's transition decision to the playback view model in a
 * fixed order: resolve the incoming row, record the outgoing play, present the new track, start
 * audio if needed, record the start, then report errors, persist and acknowledge. Each step is
 * guarded by a flag on a DecisionApplication tied to the request token, so a repeat call for the
 * same token resumes after the steps already done. Between steps the run compares a snapshot of
 * _audioStartVersion with the field and stops if it moved. Shared state includes _gaplessContext,
 * _gaplessApplication, _gaplessRows, _currentIndex and _currentQueueItemId.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Presentation.Services;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Presentation.ViewModels;

public abstract partial class PlaybackControlsViewModelBase<TTrack, TNowPlaying> : ObservableObject, IDisposable
    where TTrack : class, IPlaybackTrackRow
    where TNowPlaying : NowPlayingViewModelBase
{
    /// <summary>
    /// Applies one coordinator decision in resumable steps. Each step sets a flag on the per-token
    /// application, so re-entering with the same token skips work already done and resumes where a
    /// failed or superseded run stopped.
    /// </summary>
    /// <summary>Whether the row is a queue item marked skipped; such rows are passed over when the
    /// presented track's index is looked up.</summary>
    protected virtual bool IsSkippedQueueRow(TTrack track) => false;

    /// <summary>
    /// Acts only when the decision belongs to the current gapless sequence and a coordinator
    /// exists; otherwise it does nothing.
    /// </summary>
    public async Task EvaluatePlaybackDecisionAsync(PlaybackTransitionDecision decision) {
        if (_gaplessContext?.SequenceId == decision.Request.SequenceId &&
            _gaplessCoordinator != null)
        {
            // Fully applied for this token already.
            if (_gaplessApplication?.Token == decision.Request.Token &&
                _gaplessApplication.Acknowledged)
            {
                return;
            }

            // Compared after each awaited step; a change means another audio start occurred and
            // this run stops.
            var startVersion = Volatile.Read(ref _audioStartVersion);
            var coordinatorApplication = _gaplessApplication;
            // A new token gets a fresh application capturing the outgoing state, with position and
            // duration from the boundary or else the player.
            if (coordinatorApplication?.Token != decision.Request.Token)
            {
                coordinatorApplication = _gaplessApplication = new DecisionApplication(
                    decision.Request.Token,
                    _currentTrack,
                    _trackStartedAt,
                    _activePlaylistId,
                    _currentQueueItemId,
                    decision.Boundary?.PreviousPosition ?? _audioPlayer.Position,
                    decision.Boundary?.PreviousDuration ?? _audioPlayer.Duration);
            }

            if (coordinatorApplication.Incoming is null)
            {
                // Reuses the prepared lookahead row when the occurrence key matches and the track
                // ids agree; otherwise the track is loaded.
                if (Volatile.Read(ref _gaplessRows).TryGetValue(decision.Candidate.Next.OccurrenceKey, out var row) &&
                    row.Id == decision.Request.Track.TrackId)
                {
                    coordinatorApplication.Incoming = row;
                }
                else
                {
                    var track = await _libraryBrowseService.GetTrackWithFullDetailsAsync(decision.Request.Track.TrackId);
                    // If the library has no such track, a minimal one is built from the request:
                    // title from the file name without extension, artist and album from the gain
                    // metadata, duration truncated to whole milliseconds.
                    coordinatorApplication.Incoming = track is null
                        ? CreateTrackViewModel(new Track
                        {
                            Id = decision.Request.Track.TrackId,
                            FilePath = decision.Request.Track.FilePath,
                            Title = Path.GetFileNameWithoutExtension(decision.Request.Track.FilePath),
                            Artist = decision.Request.Track.GainMetadata.Artist,
                            Album = decision.Request.Track.GainMetadata.Album,
                            DurationMs = (int)decision.Request.Track.Duration.TotalMilliseconds
                        })
                        : CreateTrackViewModel(track);
                }
            }

            // Stopped before finalizing, so a later run redoes nothing already flagged.
            if (startVersion != Volatile.Read(ref _audioStartVersion))
                return;

            if (!coordinatorApplication.Finalized)
            {
                var outgoing = coordinatorApplication.Outgoing;
                if (outgoing is not null)
                {
                    var elapsed = coordinatorApplication.PreviousPosition;
                    // Position clamped to 0..int.MaxValue milliseconds.
                    var position = (int)Math.Clamp(elapsed.TotalMilliseconds, 0, int.MaxValue);
                    var duration = coordinatorApplication.PreviousDuration.TotalMilliseconds;
                    // Counted as complete at 90% of duration. Example: duration 200000 ms with
                    // position 181000 ms is complete; 179000 ms is not.
                    await _playEventService.RecordAsync(
                        outgoing.Id,
                        coordinatorApplication.PlaylistId,
                        coordinatorApplication.StartedAt,
                        position,
                        duration > 0 && position >= duration * 0.9,
                        false,
                        true);
                }

                coordinatorApplication.Finalized = true;
            }

            if (startVersion != Volatile.Read(ref _audioStartVersion))
                return;

            if (!coordinatorApplication.Presented)
            {
                _gaplessContext = decision.Candidate.Context with
                {
                    CurrentToken = decision.Request.Token,
                    CurrentOccurrenceKey = decision.Candidate.Next.OccurrenceKey
                };
                // The candidate's position, replaced below for library navigation.
                _currentIndex = decision.Candidate.Next.Position;

                if (_gaplessContext.Kind == PlaybackNavigationKind.Library)
                {
                    // For library navigation, the index is found by track id among items not
                    // skipped, then by file path. If neither matches it stays -1.
                    _currentIndex = _queue.ToList().FindIndex(
                        track => !IsSkippedQueueRow(track)
                            && track.Id == coordinatorApplication.Incoming.Id);

                    if (_currentIndex < 0)
                        _currentIndex = _queue.ToList().FindIndex(
                            track => !IsSkippedQueueRow(track)
                                && track.FilePath == decision.Request.Track.FilePath);
                }

                if (_gaplessContext.Kind == PlaybackNavigationKind.Queue)
                {
                    // The queue item id is the third colon-separated field of the occurrence key;
                    // int.Parse throws if that field is not numeric.
                    _currentQueueItemId = int.Parse(decision.Candidate.Next.OccurrenceKey.Split(':')[2]);
                    if (coordinatorApplication.QueueItemId is int previousQueueItemId)
                    {
                        QueueItemStatusChanged?.Invoke(previousQueueItemId, QueueItemStatus.Played);
                    }

                    // Every item of the wrapped order is reset to Unplayed before the new item is
                    // marked Playing, so the Playing status lands last.
                    if (decision.Candidate.WrapsSession)
                    {
                        foreach (var item in _gaplessContext.LibraryOrder)
                        {
                            var queueItemId = int.Parse(item.OccurrenceKey.Split(':')[2]);
                            QueueItemStatusChanged?.Invoke(queueItemId, QueueItemStatus.Unplayed);
                        }
                    }

                    QueueItemStatusChanged?.Invoke(_currentQueueItemId.Value, QueueItemStatus.Playing);
                    OnPropertyChanged(nameof(CurrentPlayingQueueItemId));
                    HostQueueChanged?.Invoke();
                }

                // The active session id becomes null when the playlist has no active session.
                if (_activePlaylistId is int playlistId)
                {
                    await using var context = await _contextFactory.CreateDbContextAsync();
                    _activeSessionId = await context.PlaylistSessions.AsNoTracking()
                        .Where(session => session.PlaylistId == playlistId && session.IsActive)
                        .Select(session => (int?)session.Id)
                        .FirstOrDefaultAsync();
                }

                _trackStartedAt = coordinatorApplication.IncomingStartedAt;
                SetCurrentlyPlaying(coordinatorApplication.Incoming);
                UpdateNowPlaying(coordinatorApplication.Incoming);
                _nowPlaying.UpdatePosition(
                    decision.Boundary?.CurrentPosition ?? TimeSpan.Zero,
                    decision.Boundary?.CurrentDuration ?? decision.Request.Track.Duration);
                // True while the player plays, or when this run will start the audio itself.
                IsPlaying = _audioPlayer.State == AudioPlayerState.Playing || !decision.AlreadyPlaying;
                ShowTrackChangeNotification(coordinatorApplication.Incoming);
                coordinatorApplication.Presented = true;
                UpdatePlaybackContextLabel();
            }

            if (startVersion != Volatile.Read(ref _audioStartVersion))
                return;

            // A failed start returns without the flag, so the next run for this token retries it.
            // The version is re-snapshotted because the start may move it, and this run must not
            // treat that as superseding.
            if (!decision.AlreadyPlaying && !coordinatorApplication.AudioStarted)
            {
                if (!await StartTrackAudioAsync(coordinatorApplication.Incoming, reserved: decision.Request))
                    return;
                coordinatorApplication.AudioStarted = true;
                startVersion = Volatile.Read(ref _audioStartVersion);
            }

            // Recorded once per token at position 0.
            if (!coordinatorApplication.StartRecorded)
            {
                await _playEventService.RecordAsync(
                    coordinatorApplication.Incoming.Id,
                    _activePlaylistId,
                    coordinatorApplication.IncomingStartedAt,
                    0, false, false, false);
                coordinatorApplication.StartRecorded = true;
            }

            if (startVersion != Volatile.Read(ref _audioStartVersion))
                return;

            // Leaves the application unacknowledged, so the retry resumes from this point with
            // earlier steps skipped.
            if (decision.PersistenceError is not null)
            {
                _notifications.Show(
                    $"Playback navigation could not be saved: {decision.PersistenceError.Message}",
                    NotificationType.Warning,
                    5000);
                ScheduleGaplessRetry();
                return;
            }

            // Shown at most once per token.
            if (decision.CommitResult == NavigationCommitResult.ReconcileRequired &&
                !coordinatorApplication.ReconciliationReported)
            {
                _notifications.Show(
                    "Playback continued after the queue or playlist changed.",
                    NotificationType.Info,
                    4000);
                coordinatorApplication.ReconciliationReported = true;
            }

            // The first argument is true when the player is not playing.
            await PersistStateAsync(_audioPlayer.State != AudioPlayerState.Playing, true);
            // Acknowledged only after persisting; the local flag then makes repeat calls return at
            // the first check.
            _gaplessCoordinator.AcknowledgePresentation(decision.Request.Token);
            coordinatorApplication.Acknowledged = true;
            await RefreshGaplessLookaheadAsync();
        }
    }
}
