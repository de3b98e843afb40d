/*
 * Handles queue navigation (switching, advancing and stepping back) and the link to a library host
 * player: it sends commands to the host and carries out commands the host sends to this player.
 * Queue changes run under the _queueChanges semaphore, so the chosen item and its persisted
 * statuses are settled before the lock is released, and the audio is started only after the
 * release. _currentTrack and _trackLoad let a late start notice that a newer choice has replaced
 * it. _hostConnectionEpoch is read before each host call and compared afterwards, so results or
 * failures from an older connection are dropped. ExecuteHostCommandAsync maps host command strings
 * onto the same local playback methods the UI uses, then persists state.
 */
using System.ComponentModel;
using PelvaZo.Domain.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Enums;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Client;
namespace PelvaZo.UI.Avalonia.ViewModels;

partial class PlaybackControlsViewModel
{
    /// <summary>
    /// Switches playback to a specific queue item: the previously current item
    /// is marked played and the chosen one becomes current.
    /// </summary>
    protected override Task SwitchToQueueItemAsync(
        int queueItemId,
        TrackViewModel track,
        Func<Task> save)
    {
        // Read before the context is reset below, so the old current item can still be marked
        // played.
        var previousCurrent = _currentQueueItemId;
        SetContextMode(PlaybackContextMode.Queue);
        // Leaving playlist or session context: the restored position and the error count start
        // fresh, and the in-memory list is emptied.
        _restoredPositionMs = 0;
        _consecutivePlaybackErrors = 0;
        _activePlaylistId = null;
        _activeSessionId = null;
        _queue = [];

        // Example: previous 7, chosen 9 gives [(7, Played), (9, Playing)]. If there is no previous
        // item, or it is 9 itself, only [(9, Playing)] is sent, so choosing the current item again
        // does not mark it played.
        IReadOnlyList<(int Id, QueueItemStatus Status)> cancellationIds =
            previousCurrent is int previous && previous != queueItemId
                ? [(previous, QueueItemStatus.Played), (queueItemId, QueueItemStatus.Playing)]
                : [(queueItemId, QueueItemStatus.Playing)];

        // The same path AdvanceQueueAsync uses; the save callback carries the database writes.
        return ChooseQueueItemAsync(queueItemId, track, save, cancellationIds);
    }

    /// <summary>
    /// Starts the chosen track, unless it has already started or another track
    /// was chosen in the meantime.
    /// </summary>
    protected override async Task StartQueueItemAsync(TrackViewModel track)
    {
        // The pattern matches when no load is pending or the load has already started. A different
        // _currentTrack instance means a later choice took over, so this stale start does nothing.
        if (_trackLoad is not { Started: false } || !ReferenceEquals(_currentTrack, track))
        {
            return;
        }

        // When the audio fails to start, nothing is recorded or persisted.
        if (!await StartTrackAudioAsync(track))
        {
            return;
        }

        // Taken from the engine rather than assumed true, because the track may not be playing
        // yet.
        IsPlaying = EngineIsPlaying;
        _trackStartedAt = DateTime.UtcNow;
        UpdateNowPlaying(track);
        ShowTrackChangeNotification(track);

        // History is written before state, and the saved paused flag follows the engine's state
        // read above.
        await RecordPlayHistoryAsync(track, false);
        await PersistStateAsync(isPaused: !IsPlaying);
    }

    /// <summary>
    /// Records the natural end of the queue once the player has stopped.
    /// </summary>
    protected override async Task SettlePlaybackAsync()
    {
        // Only a natural end qualifies: no host selected, no track load pending, the view model
        // still believes it is playing, and the player has stopped.
        if (IsHostSelected || _trackLoad is not null ||
            !IsPlaying || _audioPlayer.State != AudioPlayerState.Stopped)
        {
            return;
        }

        IsPlaying = false;
        await PersistStateAsync(isPaused: true);
    }

    /// <summary>
    /// Advances the queue to the item after current, or, with session repeat, to
    /// the front of the queue. End of queue stops.
    /// </summary>
    protected override async Task AdvanceQueueAsync(bool wasSkipped, Func<bool> superseded)
    {
        int currentId;
        TrackViewModel? chosen = null;
        Task? ending = null;

        // Serializes with PreviousQueueItemAsync, so two queue moves cannot both read the same
        // current item.
        await _queueChanges.WaitAsync();
        try
        {
            // A skip or replacement arriving while we wait for the lock owns playback
            // instead: its choice is already persisted, and advancing from the position
            // it started on would undo it.
            if (superseded() || _contextMode != PlaybackContextMode.Queue ||
                _currentQueueItemId is not int current)
            {
                return;
            }

            currentId = current;
            // The service call yields, so superseded is checked again once it returns.
            var (session, items) = await _queueService.GetActiveQueueAsync();
            if (superseded())
            {
                return;
            }

            var status = wasSkipped ? QueueItemStatus.Skipped : QueueItemStatus.Played;
            // If the current item is gone from the queue, -1 is used, so the first unplayed item
            // at any position is chosen. Example: current at position 3, unplayed items at 2, 5
            // and 6, so 5 is next.
            var currentItem = items.FirstOrDefault(i => i.Id == currentId);
            var next = items
                .Where(i => i.Status == QueueItemStatus.Unplayed
                            && i.Position > (currentItem?.Position ?? -1))
                .OrderBy(i => i.Position)
                .FirstOrDefault();

            // Session repeat (all) reopens the queue at the front instead of stopping.
            var startOver = next is null && session.RepeatSession;
            // Example: items at positions 0, 1 and 2, current at 2, nothing unplayed after it;
            // with RepeatSession the item at 0 is chosen whatever its status.
            if (startOver)
            {
                next = items.OrderBy(i => i.Position).FirstOrDefault();
            }

            // Covers both no next item and a next item with no track; either way playback ends and
            // only the current item's status is saved.
            if (next?.Track is null)
            {
                // Started here but awaited only after the lock is released.
                ending = EndPlaybackAsync();
                await SaveQueueAsync(
                    () => _queueService.SetItemStatusAsync(currentId, status),
                    [(currentId, status)]);
            }
            else
            {
                var nextId = next.Id;
                // Built inside the lock, but started only after the release below.
                chosen = new TrackViewModel(next.Track);

                // When repeating the whole queue, every item goes pending again (the
                // just-started one is current). The choice is recorded before the
                // decoder starts.
                var cancellationStatuses = !startOver
                    ? new List<(int Id, QueueItemStatus Status)>(1) { (currentId, status) }
                    : items.Select(i => (i.Id, QueueItemStatus.Unplayed)).ToList();
                // Added last, so in the startOver list it follows the Unplayed entry for the same
                // id. Example: items 1, 2, 3 repeating gives [(1, Unplayed), (2, Unplayed), (3,
                // Unplayed), (1, Playing)].
                cancellationStatuses.Add((nextId, QueueItemStatus.Playing));

                // The order of writes matters: the old item's status first, then with startOver
                // every item reset to Unplayed (which overwrites that status), and the new current
                // item last.
                await ChooseQueueItemAsync(nextId, chosen, async () =>
                {
                    await _queueService.SetItemStatusAsync(currentId, status);
                    if (startOver)
                    {
                        foreach (var item in items)
                        {
                            await _queueService.SetItemStatusAsync(item.Id, QueueItemStatus.Unplayed);
                        }
                    }
                    await _queueService.SetCurrentItemAsync(nextId);
                }, cancellationStatuses);
            }
        }
        finally
        {
            // Released before awaiting the end or starting audio, so slow decoding does not hold
            // up other queue changes.
            _queueChanges.Release();
        }

        if (ending is not null)
        {
            await ending;
        }

        if (chosen is not null)
        {
            // StartQueueItemAsync checks again that chosen is still the current track, since a
            // newer choice may have arrived after the release.
            await StartQueueItemAsync(chosen);
        }
    }

    /// <summary>
    /// Moves to the item before the current one in the queue; nothing happens
    /// when there is none.
    /// </summary>
    protected override async Task PreviousQueueItemAsync(long request)
    {
        int currentId;

        await _queueChanges.WaitAsync();
        TrackViewModel track;
        try
        {
            // The request is checked on entry and again after the queue read, because another
            // request may replace it while this one awaits.
            if (IsReplaced(request) || _contextMode != PlaybackContextMode.Queue ||
                _currentQueueItemId is not int current)
            {
                return;
            }

            currentId = current;
            var (_, items) = await _queueService.GetActiveQueueAsync();
            // If the current item is missing, position 0 is used as the bound.
            var currentItem = items.FirstOrDefault(i => i.Id == currentId);
            // Skipped and unplayed items are passed over. Example: current at 4, items at 1
            // (Played), 2 (Skipped), 3 (Played), so 3 is chosen.
            var previous = items
                .Where(i => i.Position < (currentItem?.Position ?? 0)
                         && i.Status is QueueItemStatus.Played or QueueItemStatus.Playing)
                .OrderByDescending(i => i.Position)
                .FirstOrDefault();

            if (previous?.Track is null || IsReplaced(request))
            {
                return;
            }

            // Claimed only after both checks pass and before any state changes.
            Claim(request);
            var previousId = previous.Id;
            track = new TrackViewModel(previous.Track);

            // Both rows are written together, before the decoder starts.
            await SwitchToQueueItemAsync(previousId, track, async () =>
            {
                // The previous item goes back to Unplayed before it becomes current;
                // SwitchToQueueItemAsync then marks the old current item Played and this one
                // Playing.
                await _queueService.SetItemStatusAsync(previousId, QueueItemStatus.Unplayed);
                await _queueService.SetCurrentItemAsync(previousId);
            });
        }
        finally
        {
            _queueChanges.Release();
        }

        // Every early return leaves inside the try, so track is always set when this line runs.
        await StartQueueItemAsync(track);
    }

    protected override async Task RefreshHostAsync()
    {
        if (_hostClient is null || _hostSession is null)
        {
            return;
        }
        // Read before the call, so a failure that arrives after a reconnect is ignored instead of
        // marking the new connection unavailable.
        var epoch = _hostConnectionEpoch;
        try
        {
            var snapshot = await _hostClient.GetHostPlaybackAsync();
            await ApplyHostSnapshotAsync(snapshot);
        }
        catch (Exception)
        {
            if (epoch != _hostConnectionEpoch)
            {
                return;
            }
            // SendHostAsync refuses commands while this is false.
            _hostAvailable = false;
            if (IsHostSelected)
            {
                // The controls are refreshed only when they show the host.
                NotifyPlaybackPresentation();
            }
        }
    }

    protected override void NotifyPlaybackPresentation()
    {
        // Every property whose value may depend on whether the host or local playback is
        // presented.
        string[] names =
        [
            nameof(SelectedPlaybackDestination), nameof(PlaybackControlsEnabled), nameof(NowPlaying),
            nameof(IsPlaying), nameof(CurrentPlayingTrackId), nameof(Volume), nameof(ShuffleEnabled),
            nameof(RepeatIcon), nameof(RepeatTooltip), nameof(IsRepeatActive),
            nameof(CurrentTrackIsFavorite), nameof(CurrentTrackRating), nameof(PlaybackContextLabel),
            nameof(IsQueueContextActive), nameof(CurrentPlayingQueueItemId)
        ];
        foreach (var name in names)
        {
            OnPropertyChanged(name);
        }
        OnPropertyChanged(nameof(PlayPauseIcon));
        OnPropertyChanged(nameof(PlayPauseIconKind));
        OnPropertyChanged(nameof(RepeatIconKind));
        OnPropertyChanged(nameof(FavoriteIconKind));
        OnPropertyChanged(nameof(WindowTitle));
        OnPropertyChanged(nameof(HasPlaybackContext));
    }

    protected override async Task<bool> SendHostAsync(HostPlaybackCommandDto command)
    {
        // Refused without a call when there is no client or the last refresh failed.
        if (_hostClient is null || !_hostAvailable)
        {
            _notifications.Show("The library host player is unavailable.", NotificationType.Error, 4000);
            return false;
        }
        try
        {
            // Host commands run one at a time; the wait is cancelled when the owner's lifetime
            // ends.
            await _hostCommands.WaitAsync(_hostLifetime.Token);
            try
            {
                // Starting or skipping on the host pauses local playback first.
                if (command.Command is "play" or "next" or "previous")
                {
                    // Only a local player in the Playing state is paused, and that paused state is
                    // persisted.
                    if (_audioPlayer.State == AudioPlayerState.Playing)
                    {
                        PauseLocalAudio();
                        IsPlaying = false;
                        await PersistStateAsync(isPaused: true);
                    }
                }

                var epoch = _hostConnectionEpoch;
                var snapshot = await _hostClient.SendHostPlaybackCommandAsync(command, _hostLifetime.Token);
                // The reply belongs to an older connection, so it is dropped and false is
                // returned.
                if (epoch != _hostConnectionEpoch)
                {
                    return false;
                }
                await ApplyHostSnapshotAsync(snapshot);
                return true;
            }
            finally
            {
                // Released in an inner finally, so a failed command still frees the slot.
                _hostCommands.Release();
            }
        }
        catch (OperationCanceledException) when (_hostLifetime.IsCancellationRequested)
        {
            // The owner is being disposed.
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure is shown for five seconds and reported as false.
            _notifications.Show($"Host playback failed: {ex.Message}", NotificationType.Error, 5000);
            return false;
        }
    }

    /// <summary>
    /// Pauses the host before local playback starts.
    /// </summary>
    protected override async Task<bool> PauseHostBeforeLocalStartAsync()
    {
        // True means nothing stands in the way of local playback; false below means the host could
        // not be paused.
        if (!HasHostPlayback || _hostClient is null)
        {
            return true;
        }
        try
        {
            var snapshot = await _hostClient.SendHostPlaybackCommandAsync(
                new HostPlaybackCommandDto("pause"), _hostLifetime.Token);
            await ApplyHostSnapshotAsync(snapshot);
            return true;
        }
        catch (Exception ex)
        {
            _notifications.Show($"Could not pause the library host: {ex.Message}",
                NotificationType.Error, 5000);
            return false;
        }
    }

    public IHostPlayback CreateHostPlayback(IUiDispatcher dispatcher, IPlaylistService playlists)
    {
        // The snapshot delegate reads the live player state on each call. The state is the
        // lowercased enum name, for example "playing", and position and duration are truncated to
        // whole milliseconds.
        _desktopPlayback = new DesktopHostPlayback(
            dispatcher,
            () => new HostPlaybackSnapshotDto(
                0,
                _currentTrack?.Id,
                _audioPlayer.State.ToString().ToLowerInvariant(),
                (int)_audioPlayer.Position.TotalMilliseconds,
                (int)_audioPlayer.Duration.TotalMilliseconds,
                _audioPlayer.Volume,
                shuffleEnabled,
                RepeatMode.ToDbString(),
                _contextMode.ToString(),
                _activePlaylistId,
                _currentQueueItemId),
            command => ExecuteHostCommandAsync(command, playlists));
        // Raises the desktop playback's update handler from this view model's property changes.
        PropertyChanged += OnDesktopPlaybackPropertyChanged;
        return _desktopPlayback;
    }

    private async Task ExecuteHostCommandAsync(HostPlaybackCommandDto command, IPlaylistService playlists)
    {
        switch (command.Command)
        {
            case "pause":
                // The pause is applied locally only when TryHoldPlayState returns false and the
                // player is actually playing.
                if (!TryHoldPlayState(play: false) && _audioPlayer.State == AudioPlayerState.Playing)
                {
                    PauseLocalAudio();
                    IsPlaying = false;
                    await PersistStateAsync(isPaused: true);
                }
                break;
            case "stop":
                Stop();
                break;
            case "previous":
                await PreviousTrackAsync();
                break;
            case "next":
                await NextTrackAsync();
                break;
            case "seek":
                // Example: duration 180000 ms and a request for 200000 ms seeks to 180000. A
                // missing PositionMs makes .Value throw InvalidOperationException.
                SeekLocalAudio(TimeSpan.FromMilliseconds(
                    // While a track loads, the previous track's length does not apply.
                    _trackLoad is not null
                        ? command.PositionMs!.Value
                        : Math.Min(command.PositionMs!.Value, _audioPlayer.Duration.TotalMilliseconds)));
                break;
            case "volume":
                Volume = command.Volume!.Value;
                break;
            case "shuffle":
                // Toggled only when the state differs, so sending the same shuffle state twice
                // changes nothing.
                if (ShuffleEnabled != command.ShuffleEnabled)
                {
                    await ToggleShuffleAsync();
                }
                break;
            case "repeat":
                RepeatMode = command.RepeatMode.ParseRepeatMode();
                break;
            // Case order matters: a queue item id wins over a track id, and a bare play is handled
            // last.
            case "play" when command.QueueItemId is { } itemId:
            {
                var (_, items) = await _queueService.GetActiveQueueAsync();
                var item = items.FirstOrDefault(i => i.Id == itemId)
                    ?? throw new ArgumentException("The queue item is not available in the active queue.");
                // A given TrackId must match the item's track; a mismatch gets the same message as
                // a missing item.
                if (item.Track is null || (command.TrackId is not null && command.TrackId != item.TrackId))
                {
                    throw new ArgumentException("The queue item is not available in the active queue.");
                }
                await PlayFromQueueAsync(itemId, new TrackViewModel(item.Track));
                break;
            }
            case "play" when command.TrackId is { } trackId:
            {
                var track = await _libraryBrowseService.GetTrackWithFullDetailsAsync(trackId)
                    ?? throw new ArgumentException("The track is not available in the host library.");
                var tracks = new List<TrackViewModel>();
                // The context is the playlist's tracks, or else TrackIds, or else the single
                // track. Any track that cannot be found throws before playback changes.
                if (command.PlaylistId is { } requestedPlaylistId)
                {
                    tracks.AddRange((await playlists.GetPlaylistTracksAsync(requestedPlaylistId))
                        .Select(item => new TrackViewModel(item.Track)));
                }
                else
                {
                    var trackIds = command.TrackIds ?? [trackId];
                    for (int index = 0; index < trackIds.Length; index++)
                    {
                        // The track already loaded above is reused instead of being fetched again.
                        var loaded = trackIds[index] == trackId
                            ? track
                            : await _libraryBrowseService.GetTrackWithFullDetailsAsync(trackIds[index]);
                        if (loaded is null)
                        {
                            throw new ArgumentException("A playback-context track is not available.");
                        }
                        tracks.Add(new TrackViewModel(loaded));
                    }
                }
                // The first occurrence wins. Example: TrackIds [4, 9, 4] with trackId 4 starts at
                // index 0.
                var startIndex = tracks.FindIndex(item => item.Id == trackId);
                if (startIndex < 0)
                {
                    throw new ArgumentException("The track is not in the requested playback context.");
                }
                if (command.PlaylistId is { } playlistId)
                {
                    await PlayTrackInPlaylistAsync(tracks[startIndex], tracks, startIndex, playlistId);
                }
                else
                {
                    await PlayTrackAsync(tracks[startIndex], tracks, startIndex);
                }
                break;
            }
            case "play":
                // Every id is checked before PlayNowFromLibraryAsync, so one missing track rejects
                // the whole request.
                if (command.TrackIds is { Length: > 0 } contextTrackIds)
                {
                    foreach (var trackId in contextTrackIds)
                    {
                        if (await _libraryBrowseService.GetTrackWithFullDetailsAsync(trackId) is null)
                        {
                            throw new ArgumentException("A playback-context track is not available.");
                        }
                    }
                    await PlayNowFromLibraryAsync(contextTrackIds);
                }
                else if (!TryHoldPlayState(play: true) && _audioPlayer.State != AudioPlayerState.Playing)
                {
                    await PlayPauseAsync();
                }
                break;
        }
        // Runs after every command that completes, including unknown ones, and saves the engine's
        // actual playing state; a thrown exception skips it.
        await PersistStateAsync(isPaused: _audioPlayer.State != AudioPlayerState.Playing);
    }
}
