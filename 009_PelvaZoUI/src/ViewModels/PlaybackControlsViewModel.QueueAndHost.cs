/*
 * Handles the queue side of playback and the commands sent to a library host player. Moving
 * forward or back in the queue holds the _queueChanges semaphore while it reads the active queue.
 * It picks the target item by position and status, then passes it to ChooseQueueItemAsync with a
 * save callback and a list of status changes. Audio starts in StartQueueItemAsync only after the
 * semaphore is released. Host commands are serialized by _hostCommands and discarded when the
 * connection epoch changes mid-call, while CreateHostPlayback exposes live local player state
 * through a snapshot factory and a command delegate.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.Services;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace PelvaZo.UI.ViewModels;

partial class PlaybackControlsViewModel
{
    /// <summary>
    /// TrackNumber becomes null when it is not a plain integer, so "7" gives 7 but "7/12" gives
    /// null, and a missing DurationMs becomes a zero duration.
    /// </summary>
    protected override PlaybackTrackSnapshot Snapshot(TrackViewModel track) => new(track.Id, track.Title, track.Artist, track.Album,
        track.AlbumArtist, int.TryParse(track.TrackNumber, out var n) ? n : null,
        TimeSpan.FromMilliseconds(track.DurationMs ?? 0));

    protected override Task SwitchToQueueItemAsync(int queueItemId, TrackViewModel track, Func<Task> save)
    {
        // The outgoing item id is captured before any state is reset, so it can be reported as
        // played in the change list.
        var previous = _currentQueueItemId;
        SetContextMode(PlaybackContextMode.Queue);
        _restoredPositionMs = 0;
        _consecutivePlaybackErrors = 0;
        _activePlaylistId = null;
        _activeSessionId = null;
        _queue = Array.Empty<TrackViewModel>();
        // Switching from item 3 to item 5 yields (3, Played) and (5, Playing), while reselecting
        // the same item or having no previous item lists only the new one as Playing.
        IReadOnlyList<(int Id, QueueItemStatus Status)> changed = previous is { } done && done != queueItemId
            ? new[] { (done, QueueItemStatus.Played), (queueItemId, QueueItemStatus.Playing) }
            : new[] { (queueItemId, QueueItemStatus.Playing) };
        return ChooseQueueItemAsync(queueItemId, track, save, changed);
    }

    protected override async Task StartQueueItemAsync(TrackViewModel track)
    {
        // Proceeds only while a load is pending but not yet started and the current track is still
        // this exact instance, so a newer selection turns this call into a no-op.
        if (_trackLoad is not { Started: false } || !ReferenceEquals(_currentTrack, track)) return;
        // When audio fails to start, no history is recorded and no state is persisted.
        if (!await StartTrackAudioAsync(track)) return;
        IsPlaying = EngineIsPlaying;
        _trackStartedAt = DateTime.UtcNow;
        _nowPlaying.Update(track);
        ShowTrackChangeNotification(track);
        await RecordPlayHistoryAsync(track, wasSkipped: false, false, false);
        await PersistStateAsync(isPaused: !IsPlaying);
    }

    /// <summary>Persists a paused state when local playback is shown as playing but the engine has stopped
    /// and no track load is pending.</summary>
    protected override async Task SettlePlaybackAsync()
    {
        // Only local playback is reconciled, and only when IsPlaying is true, no track load is
        // pending and the player reports Stopped.
        if (IsHostSelected || _trackLoad is not null || !IsPlaying || _audioPlayer.State != AudioPlayerState.Stopped) return;
        IsPlaying = false;
        await PersistStateAsync(isPaused: true);
    }

    /// <summary>Marks the current item completed or skipped, makes the first pending item after it current (or,
    /// when the session repeats, the queue head after resetting every item to pending) and starts it. Ends
    /// playback when nothing follows.</summary>
    protected override async Task AdvanceQueueAsync(bool wasSkipped, Func<bool> superseded)
    {
        TrackViewModel? chosen = null;
        Task? ending = null;
        // Serializes queue reads and writes with PreviousQueueItemAsync, and superseded is checked
        // again after the service call because a newer request can arrive during it.
        await _queueChanges.WaitAsync();
        try
        {
            if (superseded() || _contextMode != PlaybackContextMode.Queue || _currentQueueItemId is not { } currentId) return;
            var (session, items) = await _queueService.GetActiveQueueAsync();
            if (superseded()) return;
            var status = wasSkipped ? QueueItemStatus.Skipped : QueueItemStatus.Played;
            var current = items.FirstOrDefault(i => i.Id == currentId);
            // The next item is the lowest-position Unplayed item after the current one, so with
            // current at 2, position 3 Played and position 4 Unplayed, item 4 is chosen. An
            // unknown current item uses -1, which admits every position from 0.
            var next = items.Where(i => i.Status == QueueItemStatus.Unplayed && i.Position > (current?.Position ?? -1))
                            .OrderBy(i => i.Position).FirstOrDefault();
            bool startOver = next is null && session.RepeatSession;
            // On repeat, the queue head is chosen by position whatever its status.
            if (startOver) next = items.OrderBy(i => i.Position).FirstOrDefault();
            // When nothing follows, or the next item has no track, playback ends and only the
            // current item's final status is saved.
            if (next?.Track is null)
            {
                // Ending is started inside the lock but awaited only after the semaphore is
                // released.
                ending = EndPlaybackAsync();
                await SaveQueueAsync(() => _queueService.SetItemStatusAsync(currentId, status),
                    new[] { (currentId, status) });
            }
            else
            {
                var nextId = next.Id;
                chosen = new TrackViewModel(next.Track);
                // On start-over, every item is listed as Unplayed and the next item's Playing
                // entry is appended last. The save callback likewise writes the current status
                // first and then resets all items.
                var changed = startOver
                    ? items.Select(i => (i.Id, QueueItemStatus.Unplayed)).ToList()
                    : new List<(int, QueueItemStatus)> { (currentId, status) };
                changed.Add((nextId, QueueItemStatus.Playing));
                await ChooseQueueItemAsync(nextId, chosen,
                    async () =>
                    {
                        await _queueService.SetItemStatusAsync(currentId, status);
                        if (startOver)
                            foreach (var item in items) await _queueService.SetItemStatusAsync(item.Id, QueueItemStatus.Unplayed);
                        await _queueService.SetCurrentItemAsync(nextId);
                    }, changed);
            }
        }
        finally { _queueChanges.Release(); }
        if (ending is not null) await ending;
        // Starting after release keeps the semaphore held only for queue bookkeeping.
        if (chosen is not null) await StartQueueItemAsync(chosen);
    }

    /// <summary>Goes back to the nearest earlier queue item that is marked completed or playing and starts it.
    /// Does nothing when there is no such item.</summary>
    protected override async Task PreviousQueueItemAsync(long request)
    {
        TrackViewModel? track;
        await _queueChanges.WaitAsync();
        try
        {
            if (IsReplaced(request) || _contextMode != PlaybackContextMode.Queue || _currentQueueItemId is not { } currentId) return;
            var (_, items) = await _queueService.GetActiveQueueAsync();
            var current = items.FirstOrDefault(i => i.Id == currentId);
            // Chooses the highest position below the current item that is Played or Playing, so
            // with current at 5, position 3 Played and position 4 Skipped, item 3 is chosen. An
            // unknown current item uses 0 as the bound.
            var previous = items.Where(i => i.Position < (current?.Position ?? 0)
                    && (i.Status == QueueItemStatus.Played || i.Status == QueueItemStatus.Playing))
                .OrderByDescending(i => i.Position).FirstOrDefault();
            if (previous?.Track is null) return; // start of history — nothing earlier to go to
            // The request is checked again after the awaited queue read, before it is claimed.
            if (IsReplaced(request)) return;
            Claim(request);
            var previousId = previous.Id;
            track = new TrackViewModel(previous.Track);
            await SwitchToQueueItemAsync(previousId, track, async () =>
            {
                // The earlier item is reset to Unplayed and made current, while the change list
                // from SwitchToQueueItemAsync reports it as Playing.
                await _queueService.SetItemStatusAsync(previousId, QueueItemStatus.Unplayed);
                await _queueService.SetCurrentItemAsync(previousId);
            });
        }
        finally { _queueChanges.Release(); }
        await StartQueueItemAsync(track);
    }

    protected override void NotifyPlaybackPresentation()
    {
        // Raises change notifications for every property the controls display, so bindings refresh
        // after a mode or destination change.
        foreach (var name in new[] { nameof(SelectedPlaybackDestination), nameof(PlaybackControlsEnabled), nameof(NowPlaying), nameof(IsPlaying), nameof(CurrentPlayingTrackId), nameof(Volume), nameof(ShuffleEnabled), nameof(RepeatIcon), nameof(RepeatTooltip), nameof(IsRepeatActive), nameof(CurrentTrackIsFavorite), nameof(CurrentTrackRating), nameof(PlaybackContextLabel), nameof(IsQueueContextActive), nameof(CurrentPlayingQueueItemId) }) OnPropertyChanged(name);
        OnPropertyChanged(nameof(PlayPauseIcon));
    }

    protected override async Task<bool> SendHostAsync(HostPlaybackCommandDto command)
    {
        // With no client or an unavailable host, a warning is shown and false is returned.
        if (_hostClient is null || !_hostAvailable)
        {
            _notifications.Show("The library host player is unavailable.", NotificationType.Warning, 4000);
            return false;
        }
        try
        {
            // The wait uses the lifetime token, so cancellation while queued lands in the filtered
            // catch and returns false quietly.
            await _hostCommands.WaitAsync(_hostLifetime.Token);
            try
            {
                // Play, next and previous first pause local audio that is playing and persist the
                // paused state.
                if (command.Command is "play" or "next" or "previous" && _audioPlayer.State == AudioPlayerState.Playing)
                {
                    PauseLocalAudio();
                    IsPlaying = false;
                    await PersistStateAsync(isPaused: true);
                }
                // If the connection epoch changes while the command is in flight, the returned
                // snapshot is dropped and false is returned.
                var epoch = _hostConnectionEpoch;
                var snapshot = await _hostClient.SendHostPlaybackCommandAsync(command, _hostLifetime.Token);
                if (epoch != _hostConnectionEpoch) return false;
                await ApplyHostSnapshotAsync(snapshot);
                return true;
            }
            finally { _hostCommands.Release(); }
        }
        catch (OperationCanceledException) when (_hostLifetime.IsCancellationRequested) { return false; }
        catch (Exception ex)
        {
            _notifications.Show("Host playback failed: " + ex.Message, NotificationType.Warning, 5000);
            return false;
        }
    }

    protected override async Task<bool> PauseHostBeforeLocalStartAsync()
    {
        // Returns true when there is no host playback to pause, and false after a failed pause
        // with a warning.
        if (!HasHostPlayback || _hostClient is null) return true;
        try
        {
            var snapshot = await _hostClient.SendHostPlaybackCommandAsync(new HostPlaybackCommandDto("pause"), _hostLifetime.Token);
            await ApplyHostSnapshotAsync(snapshot);
            return true;
        }
        catch (Exception ex)
        {
            _notifications.Show("Could not pause the library host: " + ex.Message, NotificationType.Warning, 5000);
            return false;
        }
    }

    public IHostPlayback CreateHostPlayback(IUiDispatcher dispatcher, IPlaylistService playlists)
    {
        // The snapshot reads live player state on each call, with the state name lowercased,
        // position and duration truncated to whole milliseconds, and the first field set to 0.
        _desktopPlayback = new DesktopHostPlayback(
            dispatcher,
            () => new HostPlaybackSnapshotDto(0, _currentTrack?.Id, _audioPlayer.State.ToString().ToLowerInvariant(),
                (int)_audioPlayer.Position.TotalMilliseconds, (int)_audioPlayer.Duration.TotalMilliseconds,
                _audioPlayer.Volume, shuffleEnabled, RepeatMode.ToDbString(), _contextMode.ToString(), _activePlaylistId, _currentQueueItemId),
            command => ExecuteHostCommandAsync(command, playlists));
        // Routes this view model's property changes to OnDesktopPlaybackPropertyChanged.
        PropertyChanged += OnDesktopPlaybackPropertyChanged;
        return _desktopPlayback;
    }
}
