/*
 * Applies a gapless transition decision to the view model in stages that can resume, and
 * separately applies playback snapshots received from a remote host. Progress for each decision
 * token lives in a DecisionApplication object, so a repeated call with the same token skips the
 * stages its flags mark as done. Between awaits the audio start version is read again, and work
 * stops if another audio start has happened meanwhile. The stages run in this order: resolve the
 * incoming row, record the outgoing play, present the new track, start audio if needed, record the
 * start, report errors, then persist, acknowledge and refresh the lookahead. The host path drops
 * stale snapshots by revision and loads track details only when the track id changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Remote.Contracts;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.Avalonia.ViewModels;

partial class PlaybackControlsViewModel
{
    protected override async Task ApplyGaplessDecisionAsync(PlaybackTransitionDecision decision)
    {
        // Decisions from another navigation sequence are ignored, and a token that is already
        // acknowledged is a no-op.
        if (_gaplessContext?.SequenceId != decision.Request.SequenceId || _gaplessCoordinator == null)
            return;
        if (_gaplessApplication?.Token == decision.Request.Token && _gaplessApplication.Acknowledged)
            return;

        // If this version differs at any later check, another audio start has superseded this
        // decision, and the method returns with its flags kept.
        long startVersion = Volatile.Read(in _audioStartVersion);
        var application = _gaplessApplication;
        if (application?.Token != decision.Request.Token)
        {
            // The outgoing state is captured once per token, so a retry records the previous track
            // with its original values. Boundary values are preferred over the live player
            // position and duration.
            application = _gaplessApplication = new DecisionApplication(decision.Request.Token, _currentTrack, _trackStartedAt, _activePlaylistId, _currentQueueItemId, decision.Boundary?.PreviousPosition ?? _audioPlayer.Position, decision.Boundary?.PreviousDuration ?? _audioPlayer.Duration);
        }

        if (application.Incoming == null)
        {
            // A prefetched row is reused only if both its occurrence key and its track id match.
            // Otherwise full details are loaded, falling back to a minimal track built from the
            // request's file path and gain metadata.
            if (Volatile.Read(in _gaplessRows).TryGetValue(decision.Candidate.Next.OccurrenceKey, out var row) && row.Id == decision.Request.Track.TrackId)
            {
                application.Incoming = row;
            }
            else
            {
                var track = await _libraryBrowseService.GetTrackWithFullDetailsAsync(decision.Request.Track.TrackId);
                application.Incoming = track != null ? new TrackViewModel(track) : new TrackViewModel(new Track
                {
                    Id = decision.Request.Track.TrackId,
                    FilePath = decision.Request.Track.FilePath,
                    Title = Path.GetFileNameWithoutExtension(decision.Request.Track.FilePath),
                    Artist = decision.Request.Track.GainMetadata.Artist,
                    Album = decision.Request.Track.GainMetadata.Album,
                    DurationMs = (int)decision.Request.Track.Duration.TotalMilliseconds
                });
            }
        }

        if (startVersion != Volatile.Read(in _audioStartVersion))
            return;

        if (!application.Finalized && application.Outgoing is { } outgoing)
        {
            // The position is clamped to the int range. The flag passed next is true when at least
            // 90 percent was played: for a duration of 200000 ms, a position of 185000 qualifies
            // because it is at least 180000. A zero duration never qualifies.
            int positionMs = (int)Math.Clamp(application.PreviousPosition.TotalMilliseconds, 0.0, int.MaxValue);
            double durationMs = application.PreviousDuration.TotalMilliseconds;
            await _playEventService.RecordAsync(outgoing.Id, application.PlaylistId, application.StartedAt, positionMs, durationMs > 0.0 && positionMs >= durationMs * 0.9, false, true);
            // Finalized is set before the stats refresh, so a resumed call cannot record the
            // outgoing play twice.
            application.Finalized = true;
            await RefreshTrackStatsAsync(outgoing);
        }

        if (startVersion != Volatile.Read(in _audioStartVersion))
            return;

        if (!application.Presented)
        {
            _gaplessContext = decision.Candidate.Context with
            {
                CurrentToken = decision.Request.Token,
                CurrentOccurrenceKey = decision.Candidate.Next.OccurrenceKey
            };
            _currentIndex = decision.Candidate.Next.Position;
            if (_gaplessContext.Kind == PlaybackNavigationKind.Library)
            {
                // In library mode the index is found by reference to the incoming row, then by
                // track id. It stays -1 if neither matches.
                _currentIndex = _queue.ToList().FindIndex(row => ReferenceEquals(row, application.Incoming));
                if (_currentIndex < 0)
                    _currentIndex = _queue.ToList().FindIndex(row => row.Id == decision.Request.Track.TrackId);
            }

            if (_gaplessContext.Kind == PlaybackNavigationKind.Queue)
            {
                // The queue item id is the third colon-separated segment of the occurrence key;
                // for "a:b:42" it is 42. int.Parse throws if that segment is not numeric.
                _currentQueueItemId = int.Parse(decision.Candidate.Next.OccurrenceKey.Split(':')[2]);
                if (application.QueueItemId is int previousItemId)
                    OnQueueItemStatusChanged(previousItemId, QueueItemStatus.Played);
                // On a wrap every entry is reset to Unplayed before the current item is marked
                // Playing. Running these in the other order would reset the current item too.
                if (decision.Candidate.WrapsSession)
                {
                    foreach (var entry in _gaplessContext.LibraryOrder)
                    {
                        int reset = int.Parse(entry.OccurrenceKey.Split(':')[2]);
                        OnQueueItemStatusChanged(reset, QueueItemStatus.Unplayed);
                    }
                }
                OnQueueItemStatusChanged(_currentQueueItemId.Value, QueueItemStatus.Playing);
                OnPropertyChanged(nameof(CurrentPlayingQueueItemId));
                OnHostQueueChanged();
            }

            if (_activePlaylistId is int playlist)
            {
                await using var context = await _contextFactory.CreateDbContextAsync();
                // The active session id is reloaded for the playlist and becomes null if no
                // session is active.
                _activeSessionId = await context.PlaylistSessions
                    .AsNoTracking()
                    .Where(s => s.PlaylistId == playlist && s.IsActive)
                    .Select(s => (int?)s.Id)
                    .FirstOrDefaultAsync();
            }

            _trackStartedAt = application.IncomingStartedAt;
            _barTrackGeneration++;
            SetCurrentlyPlaying(application.Incoming);
            _nowPlaying.Update(application.Incoming);
            _nowPlaying.UpdatePosition(decision.Boundary?.CurrentPosition ?? TimeSpan.Zero, decision.Boundary?.CurrentDuration ?? decision.Request.Track.Duration);
            // Reports playing either when the player already is, or when this method is about to
            // start audio itself.
            IsPlaying = _audioPlayer.State == AudioPlayerState.Playing || !decision.AlreadyPlaying;
            ShowTrackChangeNotification(application.Incoming);
            application.Presented = true;
            UpdatePlaybackContextLabel();
        }

        if (startVersion != Volatile.Read(in _audioStartVersion))
            return;

        if (!decision.AlreadyPlaying && !application.AudioStarted)
        {
            // If the start fails, AudioStarted stays false, so a later call retries it. The
            // version is read again so this call's own start is not taken as a superseding one.
            if (!await StartTrackAudioAsync(application.Incoming, null, false, decision.Request))
                return;
            application.AudioStarted = true;
            startVersion = Volatile.Read(in _audioStartVersion);
        }

        if (!application.StartRecorded)
        {
            await _playEventService.RecordAsync(application.Incoming.Id, _activePlaylistId, application.IncomingStartedAt, 0, false, false, false);
            application.StartRecorded = true;
        }

        if (startVersion != Volatile.Read(in _audioStartVersion))
            return;

        // On a persistence error the method returns without acknowledging. The token stays open,
        // and the scheduled retry resumes from the stored flags.
        if (decision.PersistenceError != null)
        {
            _notifications.Show($"Playback navigation could not be saved: {decision.PersistenceError.Message}", NotificationType.Error, 5000);
            ScheduleGaplessRetry();
            return;
        }

        if (decision.CommitResult == NavigationCommitResult.ReconcileRequired && !application.ReconciliationReported)
        {
            _notifications.Show("Playback continued after the queue or playlist changed.", NotificationType.Info, 4000);
            application.ReconciliationReported = true;
        }

        // State is persisted before the coordinator is told the presentation is done.
        await PersistStateAsync(_audioPlayer.State != AudioPlayerState.Playing, true);
        _gaplessCoordinator.AcknowledgePresentation(decision.Request.Token);
        application.Acknowledged = true;
        await RefreshGaplessLookaheadAsync();
    }

    public override async Task ApplyHostSnapshotAsync(HostPlaybackSnapshotDto snapshot)
    {
        // Snapshots are applied only while the host connection is live and not revoked.
        if (_hostSession == null || _hostSession.HubState != HubConnectionState.Connected || _hostSession.IsRevoked)
            return;
        // Revisions must strictly increase, so a duplicate revision is dropped.
        if (_hostSnapshot != null && snapshot.Revision <= _hostSnapshot.Revision)
            return;

        // Revision and PositionMs are zeroed before comparing, so a snapshot whose only change is
        // the advancing position does not count as a presentation change.
        bool presentationChanged = !_hostAvailable || _hostSnapshot == null
            || _hostSnapshot with { Revision = 0, PositionMs = 0 } != snapshot with { Revision = 0, PositionMs = 0 };
        bool queueChanged = _hostSnapshot?.QueueItemId != snapshot.QueueItemId
            || _hostSnapshot?.Context != snapshot.Context
            || _hostSnapshot?.State != snapshot.State;

        _hostSnapshot = snapshot;
        _hostAvailable = _hostSession?.HubState == HubConnectionState.Connected && !_hostSession.IsRevoked;
        if (IsHostSelected && presentationChanged)
            NotifyPlaybackPresentation();

        if (snapshot.TrackId is int trackId)
        {
            if (_hostTrack == null || _hostTrack.Id != trackId)
            {
                var track = await _libraryBrowseService.GetTrackWithFullDetailsAsync(trackId, _hostLifetime.Token);
                // After the await, the load is discarded if a newer snapshot changed the track or
                // the host lifetime was cancelled.
                if (_hostSnapshot?.TrackId != trackId || _hostLifetime.IsCancellationRequested)
                    return;
                // A failed lookup leaves _hostTrack null, so the next snapshot with the same id
                // tries the load again.
                _hostTrack = track != null ? new TrackViewModel(track) : null;
                if (_hostTrack != null)
                    _hostNowPlaying?.Update(_hostTrack);
            }
        }
        else
        {
            _hostTrack = null;
            _hostNowPlaying?.Clear();
        }

        // Position updates are held back while the user drags the seek bar.
        if (!_isSeekDragInProgress && _hostSnapshot is { } current)
            _hostNowPlaying?.UpdatePosition(TimeSpan.FromMilliseconds(current.PositionMs), TimeSpan.FromMilliseconds(current.DurationMs));

        if (IsHostSelected)
        {
            // A second notification follows the possible track load, so the presentation reflects
            // the newly loaded track.
            if (presentationChanged)
                NotifyPlaybackPresentation();
            if (queueChanged)
                OnHostQueueChanged();
        }
    }
}
