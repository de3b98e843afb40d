/*
 * Drives the local playback transport of the player view model. The entry points start a track
 * from the library list, a playlist or the queue: when a remote host is selected they send the
 * request to the host, otherwise they pause the host and start local audio. Each local entry point
 * gets a superseded check from BeginPlaybackRequest and tests it again after awaits, so a newer
 * request wins and an older one returns. Audio-engine events are posted to the UI thread; track
 * ends and errors lead into AdvanceToNextAsync, which picks the successor for the current context
 * or calls EndPlaybackAsync. _audioStartVersion lets a late end event see that the audio it
 * reported was replaced.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Contracts;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PelvaZo.Presentation.ViewModels;

public abstract partial class PlaybackControlsViewModelBase<TTrack, TNowPlaying> : ObservableObject, IDisposable
    where TTrack : class, IPlaybackTrackRow
    where TNowPlaying : NowPlayingViewModelBase
{
    #region Commands

    /// <summary>
    /// Cycles repeat mode: Off- All- One- Off, relayed to the host when one is selected.
    /// </summary>
    [RelayCommand]
    protected void CycleRepeat()
    {
        if (IsHostSelected)
        {
            // The next mode is computed from the host's last reported repeat mode, defaulting to
            // off when there is no snapshot, not from the local RepeatMode. Example: host reports
            // One, so Next gives Off and "off"-style text is sent.
            var current = RepeatModeExtensions.ParseRepeatMode(_hostSnapshot?.RepeatMode ?? "off");
            _ = SendHostAsync(new HostPlaybackCommandDto("repeat", RepeatMode: current.Next().ToDbString()));
            return;
        }
        // Only the local path changes RepeatMode here; on the host path the local property is left
        // as it is.
        RepeatMode = RepeatMode.Next();
    }

    /// <summary>
    /// Un-mutes and restores the previous level (or 50% when none was saved) when muted; saves
    /// the current level and zeroes it when not.
    /// </summary>
    [RelayCommand]
    protected void ToggleMute()
    {
        // Any level above zero counts as unmuted. Example: 0.7 is saved and the level drops to 0;
        // the next toggle restores 0.7.
        if (Volume > 0.0)
        {
            _preMuteVolume = Volume;
            Volume = 0.0;
        }
        else
        {
            // A saved level of zero, such as after starting at 0, restores 0.5 so un-muting always
            // makes sound.
            Volume = _preMuteVolume > 0.0 ? _preMuteVolume : 0.5;
        }
    }

    /// <summary>Raises the volume by one keyboard/media-key step (5%), capped at 100%.</summary>
    [RelayCommand]
    protected void VolumeUp() => Volume = Math.Min(1.0, Volume + 0.05);

    /// <summary>Lowers the volume by one keyboard/media-key step (5%), floored at 0%. See <see cref="VolumeUp"/>.</summary>
    [RelayCommand]
    protected void VolumeDown() => Volume = Math.Max(0.0, Volume - 0.05);

    #endregion

    #region Playback Commands

    #region Track Switching Entry Points

    /// <summary>
    /// Starts a library-context track with an optional list that later advances walk in plain
    /// order; index is the track's position in that list, and -1 stops list advancing.
    /// </summary>
    public async Task PlayTrackAsync(TTrack track, IReadOnlyList<TTrack>? queue = null, int index = -1)
    {
        // The handle returned by SettleWhenDone is disposed on every return path, including the
        // early ones below.
        await using var settle = SettleWhenDone();
        // ToArray takes a copy, so later changes to the caller's list do not alter the stored
        // _queue.
        queue = queue?.ToArray();
        if (IsHostSelected)
        {
            // No local audio stream or history write while redirected: the host owns playback.
            await SendHostAsync(new HostPlaybackCommandDto("play", TrackId: track.Id, TrackIds: queue?.Select(t => t.Id).ToArray()));
        }
        else
        {
            // superseded turns true once a newer playback request has started; it is checked after
            // each await before any state is changed.
            var superseded = BeginPlaybackRequest();
            // If the host could not be paused, local playback is not started, so the two do not
            // play at once.
            if (!await PauseHostBeforeLocalStartAsync()) { return; }
            if (superseded()) { return; }
        {
            // All context left from a playlist or queue is cleared so AdvanceToNextAsync takes the
            // library branch.
            SetContextMode(PlaybackContextMode.Library);
            _restoredPositionMs = 0;
            // A manual start resets the error streak that OnPlaybackError counts toward
            // MaxConsecutiveErrors.
            _consecutivePlaybackErrors = 0;
            _activePlaylistId = null;
            _activeSessionId = null;
            _currentQueueItemId = null;
            
            _queue = queue ?? [];
            _currentIndex = index;
            
            // The row is marked before audio starts; if the start fails, the method returns before
            // notifications, history or persisted state are written.
            SetCurrentlyPlaying(track);
            if (!await StartTrackAudioAsync(track)) { return; }

            // Taken from the engine rather than set to true, since the start may leave audio
            // paused.
            IsPlaying = EngineIsPlaying;
            _trackStartedAt = DateTime.UtcNow;

            UpdateNowPlaying(track);
            ShowTrackChangeNotification(track);
            // The opening play is recorded as not skipped and not final; AdvanceToNextAsync later
            // writes the final record with completion.
            await RecordPlayHistoryAsync(track, wasSkipped: false, false, false);
            await PersistStateAsync(isPaused: !IsPlaying);
        }
        }
    }

    /// <summary>
    /// Playlist start: index is the track's position in playlistTracks, and playlistId fixes the
    /// session that chooses later tracks.
    /// </summary>
    public async Task PlayTrackInPlaylistAsync(TTrack track, IReadOnlyList<TTrack> playlistTracks, int index, int playlistId)
    {
        await using var settle = SettleWhenDone();
        if (IsHostSelected)
        {
            // The host receives only the track and playlist ids; the local track list is not sent.
            await SendHostAsync(new HostPlaybackCommandDto(
                "play", TrackId: track.Id, PlaylistId: playlistId));
        }
        else
        {
            var superseded = BeginPlaybackRequest();
            if (!await PauseHostBeforeLocalStartAsync()) { return; }
            if (superseded()) { return; }
        {
            // Reuses the playlist's open session or opens one. Its Id is stored in
            // _activeSessionId; later advances record plays against the playlist's active session.
            var resumed = await _sessionService.GetOrCreateActiveSessionAsync(playlistId);
            // Checked again because fetching the session awaited the database; a newer request may
            // have begun meanwhile.
            if (superseded()) { return; }

            SetContextMode(PlaybackContextMode.Playlist);
            _restoredPositionMs = 0;
            _consecutivePlaybackErrors = 0;
            _activePlaylistId = playlistId;
            _currentQueueItemId = null;
            _queue = playlistTracks;
            _currentIndex = index;
            // Set before audio starts so that a track end during playback records against this
            // session.
            _activeSessionId = resumed.Id;

            SetCurrentlyPlaying(track);
            if (!await StartTrackAudioAsync(track)) { return; }

            IsPlaying = EngineIsPlaying;
            _trackStartedAt = DateTime.UtcNow;

            UpdateNowPlaying(track);
            ShowTrackChangeNotification(track);
            // The play is recorded against the session before the play history row.
            await _sessionService.RecordTrackPlayedAsync(resumed.Id, track.Id);
            await RecordPlayHistoryAsync(track, wasSkipped: false, false, false);
            await PersistStateAsync(isPaused: !IsPlaying);
        }
        }
    }

    /// <summary>
    /// Plays a given queue item; the queue row and its track view model are passed separately.
    /// </summary>
    public async Task PlayFromQueueAsync(int queueItemId, TTrack track)
    {
        await using var settle = SettleWhenDone();
        if (IsHostSelected)
        {
            await SendHostAsync(new HostPlaybackCommandDto(
                "play", TrackId: track.Id, QueueItemId: queueItemId));
        }
        else
        {
            var superseded = BeginPlaybackRequest();
            if (!await PauseHostBeforeLocalStartAsync()) { return; }
            if (superseded()) { return; }
            // Double-click on the current queue item: handle it in place rather than rebuilding
            // audio and session state from scratch.
            if (_currentQueueItemId == queueItemId
                && _contextMode == PlaybackContextMode.Queue
                && _currentTrack != null)
            {
                // A load still in progress falls through to the full switch below.
                if (_trackLoad is null or { Started: true })
                {
                    // When the hold succeeds or the engine is already playing, the rechosen item
                    // keeps going without a restart.
                    if (TryHoldPlayState(play: RechosenItemHoldsPlay) || _audioPlayer.State is AudioPlayerState.Playing)
                    {
                        return;
                    }

                    // Not playing: hand over to the regular play/pause toggle.
                    await PlayPauseAsync();
                    return;
                }
            }

            // The switch runs under _queueChanges; it is released in finally so a failure cannot
            // leave it held, and audio starts only after release.
            await _queueChanges.WaitAsync();
            try
            {
                // Checked inside the lock because waiting for it may have let a newer request
                // start.
                if (superseded())
                {
                    return;
                }

                // The current-item update is passed as a delegate for SwitchToQueueItemAsync to
                // run as part of the switch.
                await SwitchToQueueItemAsync(queueItemId, track, () => _queueService.SetCurrentItemAsync(queueItemId));
            }
            finally
            {
                _queueChanges.Release();
            }
            
            await StartQueueItemAsync(track);
        }
    }

    /// <summary>
    /// Replaces the Queue with the given library tracks and starts playing from its first item
    /// through <see cref="PlayFromQueueAsync"/>. When a host is selected the tracks are sent to
    /// the host instead. Does nothing further when <paramref name="trackIds"/> is empty or the
    /// request was superseded.
    /// </summary>
    public async Task PlayNowFromLibraryAsync(IEnumerable<int> trackIds)
    {
        await using var settle = SettleWhenDone();
        if (IsHostSelected)
        {
            // The ids are sent to the host as they are; the local queue is not touched on this
            // path.
            await SendHostAsync(new HostPlaybackCommandDto(
                "play", TrackIds: trackIds.ToArray()));
            return;
        }

        var superseded = BeginPlaybackRequest();
        if (!await PauseHostBeforeLocalStartAsync()) { return; }
        if (superseded()) { return; }

        // Materialised once so the enumerable is not walked twice; an empty list leaves the queue
        // unchanged.
        var idList = trackIds.ToList();
        if (idList.Count == 0) { return; }

        // Clear then add replaces the whole active queue; a request superseded after this point
        // leaves the new queue in place but does not play it.
        await _queueService.ClearAsync();
        await _queueService.AddTracksAsync(idList);

        var (_, items) = await _queueService.GetActiveQueueAsync();
        var firstItem = items.FirstOrDefault();
        // A first item without a loaded Track cannot be wrapped in a view model, so nothing is
        // played.
        if (firstItem?.Track is null || superseded())
        {
            return;
        }

        var firstVm = CreateTrackViewModel(firstItem.Track);
        await PlayFromQueueAsync(firstItem.Id, firstVm);
    }

    /// <summary>
    /// Inserts one track directly after the playing item via
    /// <see cref="IQueueService.InsertNextAsync"/> and immediately plays it from there, unless
    /// the request was superseded meanwhile.
    /// </summary>
    public async Task InsertAndPlayInQueueAsync(int trackId, TTrack trackVm)
    {
        // There is no host branch here: InsertNextAsync always runs locally, and
        // PlayFromQueueAsync decides whether to redirect.
        await using var settle = SettleWhenDone();
        var superseded = BeginPlaybackRequest();

        // InsertNextAsync decides the position itself.
        await _queueService.InsertNextAsync(trackId);
        var (_, items) = await _queueService.GetActiveQueueAsync();
        // The same track can already sit in the queue, so among items with this TrackId the one
        // with the largest Id is played.
        var inserted = items.Where(i => i.TrackId == trackId)
            .OrderByDescending(i => i.Id)
            .FirstOrDefault();
        if (inserted is null || superseded())
        {
            return;
        }

        await PlayFromQueueAsync(inserted.Id, trackVm);
    }

    #endregion

    #region Context Mode Management

    /// <summary>What a double-click on the current queue item holds while it is still loading: true
    /// holds play, false holds pause.</summary>
    protected virtual bool RechosenItemHoldsPlay => false;

    /// <summary>
    /// Switches the context and refreshes the label; PlaybackContextChanged fires only when the
    /// mode's label text changes.
    /// </summary>
    protected void SetContextMode(PlaybackContextMode newMode)
    {
        // Labels are compared rather than modes, and every unknown mode maps to the empty string,
        // so switching between two unknown modes raises no event.
        var oldLabel = GetContextModeLabel(_contextMode);
        _contextMode = newMode;
        var newLabel = GetContextModeLabel(newMode);
        UpdatePlaybackContextLabel();
        // Raised unconditionally so dependants re-evaluate on every mode change.
        OnPropertyChanged(nameof(IsQueueContextActive));
        if (oldLabel != newLabel)
        {
            // The unplayed count stays 0 unless the old context was the queue.
            int unplayed = 0;
            if (oldLabel == PlaybackContextMode.Queue.ToString())
            {
                // Leaving queue- compute unplayed count, then report the change
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var (currentIndex, _) = await _queueService.GetProgressAsync();
                        var (_, items) = await _queueService.GetActiveQueueAsync();
                        // Example: currentIndex 2 of 5 items leaves 5 - 2 - 1 = 2 unplayed. If
                        // either query throws, the event still fires with 0.
                        if (currentIndex < items.Count)
                            unplayed = items.Count - currentIndex - 1;
                    }
                    catch { }

                    PlaybackContextChanged?.Invoke(oldLabel, newLabel, unplayed);
                });
                return;
            }

            PlaybackContextChanged?.Invoke(oldLabel, newLabel, unplayed);
        }
    }

    /// <summary>
    /// Maps a mode to the string used for comparison in SetContextMode and as the fallback label.
    /// </summary>
    protected static string GetContextModeLabel(PlaybackContextMode mode) => mode switch
    {
        PlaybackContextMode.Library => nameof(PlaybackContextMode.Library),
        PlaybackContextMode.Queue => nameof(PlaybackContextMode.Queue),
        PlaybackContextMode.Playlist => nameof(PlaybackContextMode.Playlist),
        _ => string.Empty
    };

    /// <summary>
    /// Fire-and-forget wrapper for sync callers; RefreshContextLabelAsync catches its own errors,
    /// so nothing escapes the async void.
    /// </summary>
    protected async void UpdatePlaybackContextLabel() => await RefreshContextLabelAsync();

    /// <summary>Rebuilds the "Playing from" label for the current playback context.</summary>
    public async Task RefreshContextLabelAsync()
    {
        try
        {
            PlaybackContextLabel = _contextMode switch
            {
                PlaybackContextMode.Queue => await BuildQueueContextLabelAsync(),
                PlaybackContextMode.Playlist => BuildPlaylistContextLabel(),
                PlaybackContextMode.Library => "Playing from: Library",
                _ => string.Empty
            };
        }
        catch
        {
            // If building the label fails, for example in a queue query, the bare mode name such
            // as "Queue" is shown.
            PlaybackContextLabel = GetContextModeLabel(_contextMode);
        }
    }

    protected async Task<string> BuildQueueContextLabelAsync()
    {
        var (currentIndex, totalItems) = await _queueService.GetProgressAsync();
        // Clamped so a position past the end never shows above the total. Example: index 5 of 5
        // items gives 5/5, and an empty queue with index 0 gives 0/0.
        var displayIndex = Math.Min(currentIndex + 1, totalItems);
        return $"Playing from: Queue ({displayIndex}/{totalItems})";
    }

    protected string BuildPlaylistContextLabel()
    {
        // Playlist mode without an active playlist id shows the library label.
        if (_activePlaylistId == null) return "Playing from: Library";
        return $"Playing from: Playlist";
    }

    #endregion

    #region Track State Management

    /// <summary>
    /// Keeps at most one row flagged: the flag is cleared on the previous track before the new one
    /// is set.
    /// </summary>
    protected void SetCurrentlyPlaying(TTrack? track)
    {
        if (_currentTrack != null)
        {
            _currentTrack.IsCurrentlyPlaying = false;
        }

        _currentTrack = track;

        if (_currentTrack != null)
        {
            _currentTrack.IsCurrentlyPlaying = true;
        }

        // The bar properties are copied from the track; null clears the id and rating and makes
        // favourite false.
        CurrentPlayingTrackId = track?.Id;
        CurrentTrackIsFavorite = track?.IsFavorite ?? false;
        CurrentTrackRating = track?.UserRating;
    }

    #endregion

    #region Audio Event Handlers

    /// <summary>
    /// Runs on the caller's thread; the spectrum data goes straight to the now-playing view model
    /// without being posted to the UI thread.
    /// </summary>
    protected void OnFftData(object? sender, float[] data)
    {
        _nowPlaying.UpdateSpectrum(data);
    }

    protected void OnPositionChanged(object? sender, TimeSpan position)
    {
        // Position ticks are dropped while the user drags the seek bar so they do not move the
        // thumb under the pointer.
        if (_isSeekDragInProgress) return;

        PostToUiThread(() =>
        {
            // Checked again on the UI thread because a drag can begin between posting and running.
            if (!_isSeekDragInProgress)
            {
                _nowPlaying.UpdatePosition(position, _audioPlayer.Duration);
            }
        });
    }
    
    protected void OnTrackEnded(object? sender, EventArgs e)
    {
        // Ends that a gapless switch has already handled are not driven again here.
        if (HandleGaplessTerminal(e))
        {
            return;
        }

        // Read on the event's thread before dispatch; if audio starts again before the UI callback
        // runs, the versions differ and the stale end is ignored.
        var version = Volatile.Read(ref _audioStartVersion);
        OnUiAsync(async () =>
        {
            if (_trackLoad is not null)
            {
                // A new track is loading; this end event belongs to the track it replaced.
                return;
            }

            // Another guard: a pending Next that already left the track from this version owns the
            // advance.
            if (_pendingNextRequests > 0 && _trackLeftByNext == version)
            {
                // A gapless switch already took over from the track this event reports as ended.
                return;
            }

            // An automatic check also gives way to a later Next, so an older advance stops at its
            // next check.
            var superseded = SupersededCheck(automatic: true);
        
            // A track that played to its end breaks the error streak counted in OnPlaybackError.
            _consecutivePlaybackErrors = 0;

            try
            {
                if (version != Volatile.Read(ref _audioStartVersion) || superseded())
                {
                    return;
                }
                
                // The same superseded check is passed on so each later step of the advance can
                // stop when a newer request arrives.
                await AdvanceToNextAsync(wasSkipped: false, superseded);
            }
            catch (Exception)
            {
            }
            // Runs after the advance whether it returned, succeeded or threw.
            await SettlePlaybackAsync();
        });
    }
    
    protected void OnPlaybackError(object? sender, PlaybackErrorEventArgs e)
    {
        // Dispatched via InvokeAsync, never Invoke: OnPlaybackError fires on the audio
        // thread, and a synchronous wait for the UI thread could deadlock against it.
        PostToUiThread(async () =>
        {
            // Taken before any await so this error's advance gives way to a newer request made
            // meanwhile.
            var superseded = SupersededCheck(automatic: true);
            var failedTrack = _currentTrack;
            // Only the flag is cleared; the failing track stays current so the error can be stored
            // against it.
            IsPlaying = false;

            if (failedTrack is not null)
            {
                try
                {
                    // A separate DbContext is used for the error reason and time; failure here
                    // does not stop the notification or the advance.
                    await using var ctx = await _contextFactory.CreateDbContextAsync();
                    var track = await ctx.Tracks.FindAsync(failedTrack.Id);
                    if (track is not null)
                    {
                        track.PlaybackErrorReason = e.Reason;
                        track.PlaybackErrorAt = DateTime.UtcNow;
                        await ctx.SaveChangesAsync();
                    }
                }
                catch (Exception)
                {
                    // Metadata fire-and-forget
                }
            }
            
            _notifications.Show(
                $"Playback error: {failedTrack?.Title ?? "Unknown"} — {e.Reason}",
                NotificationType.Error,
                durationMs: 4000);
            
            // Reset by the play entry points and by a normal track end, so only errors with no
            // successful end between them add up.
            _consecutivePlaybackErrors++;
            
            if (_consecutivePlaybackErrors >= MaxConsecutiveErrors)
            {
                _notifications.Show($"Stopped: {_consecutivePlaybackErrors} consecutive playback errors", NotificationType.Error, durationMs: 5000);
                // After MaxConsecutiveErrors errors in a row playback stops by clearing the track,
                // rather than advancing through more failing tracks.
                SetCurrentlyPlaying(null);
                return;
            }

            // Counts as a skip, which also resets the gapless sequence in AdvanceToNextAsync.
            await AdvanceToNextAsync(wasSkipped: true, superseded);
        });
    }
    
    protected void OnTrackFavoriteChanged(object? sender, TrackFavoriteChangedEventArgs e)
    {
        PostToUiThread(() =>
        {
            // The host companion is a separate object from _currentTrack while redirected;
            // keep its star in sync too.
            if (_hostTrack?.Id == e.TrackId)
            {
                _hostTrack.IsFavorite = e.IsFavorite;
                // While redirected the bar shows the host track, so the presentation is refreshed
                // only then.
                if (IsHostSelected)
                {
                    NotifyPlaybackPresentation();
                }
            }

            if (_currentTrack?.Id != e.TrackId)
            {
                return;
            }

            // Updates both the row and the bar property, since the bar value is only copied in
            // SetCurrentlyPlaying.
            _currentTrack.IsFavorite = e.IsFavorite;
            CurrentTrackIsFavorite = e.IsFavorite;
        });
    }

    protected void OnTrackRatingChanged(object? sender, TrackRatingChangedEventArgs e)
    {
        PostToUiThread(() =>
        {
            // Kept in sync for the host companion and the host Now Playing surface.
            if (_hostTrack?.Id == e.TrackId)
            {
                _hostTrack.UserRating = e.Rating;
                // The host Now Playing surface can be absent, so its rating is set only when it
                // exists.
                if (_hostNowPlaying is not null)
                {
                    _hostNowPlaying.Rating = e.Rating;
                }
                if (IsHostSelected)
                {
                    NotifyPlaybackPresentation();
                }
            }

            if (_currentTrack?.Id != e.TrackId)
            {
                return;
            }

            _currentTrack.UserRating = e.Rating;
            CurrentTrackRating = e.Rating;
            // The local Now Playing surface keeps its own rating copy, which is updated as well.
            _nowPlaying.Rating = e.Rating;
        });
    }

    #endregion

    #region Core Playback Logic

    /// <summary>
    /// Chooses the successor by context: the queue is handed to AdvanceQueueAsync, a playlist asks
    /// its session, and anything else walks _queue in order. The outgoing track's final history
    /// record is written before the superseded check.
    /// </summary>
    protected async Task AdvanceToNextAsync(bool wasSkipped, Func<bool>? superseded = null)
    {
        // Callers that pass no check get an automatic one, which a later Next or play request
        // overrides.
        superseded ??= SupersededCheck(automatic: true);
        if (wasSkipped)
        {
            // A skip breaks the gapless run, so the next track starts as a normal load.
            ResetGaplessSequence();
        }
    
        if (_contextMode == PlaybackContextMode.Queue && _currentQueueItemId.HasValue)
        {
            if (_currentTrack != null)
            {
                try
                {
                    int pos = (int)_audioPlayer.Position.TotalMilliseconds;
                    int dur = (int)_audioPlayer.Duration.TotalMilliseconds;
                    // A play counts as completed only when not skipped and the position reached
                    // 90% of the duration. Example: 180000 ms of 200000 ms is completed; 170000 ms
                    // is not.
                    bool actuallyCompleted = !wasSkipped && dur > 0 && pos >= dur * 0.9;
                    await RecordPlayHistoryAsync(_currentTrack, wasSkipped, actuallyCompleted, isFinal: true);
                }
                catch (Exception)
                {
                }
            }

            if (superseded())
            {
                return;
            }

            await AdvanceQueueAsync(wasSkipped, superseded);
            return;
        }

        TTrack? nextVm;
        if (_activePlaylistId.HasValue && _currentTrack is not null)
        {
            // Playlist mode: the session picks the next track, honouring shuffle and repeat.
            if (_currentTrack != null)
            {
                int pos = (int)_audioPlayer.Position.TotalMilliseconds;
                int dur = (int)_audioPlayer.Duration.TotalMilliseconds;
                bool actuallyCompleted = !wasSkipped && dur > 0 && pos >= dur * 0.9;
                await RecordPlayHistoryAsync(_currentTrack, wasSkipped, actuallyCompleted, isFinal: true);
            }
            
            if (superseded())
            {
                return;
            }

            TTrack? from = null;
            nextVm = null;
            // The lookup repeats if the current track changed during its awaits, so the successor
            // is always asked for from the track that is current at the end.
            while (_currentTrack is not null && !ReferenceEquals(from, _currentTrack))
            {
                from = _currentTrack;
                nextVm = null;

                var nextTrackId = await _sessionService.GetNextTrackIdAsync(_activePlaylistId.Value, from.Id, shuffleEnabled, RepeatMode);

                if (superseded())
                {
                    return;
                }
                
                if (nextTrackId.HasValue)
                {
                    // The loaded playlist list is tried first; only an id missing from it costs a
                    // library lookup.
                    nextVm = _queue.FirstOrDefault(t => t.Id == nextTrackId.Value);
                    if (nextVm is null)
                    {
                        var fullTrack = await _libraryBrowseService.GetTrackWithFullDetailsAsync(nextTrackId.Value);
                        if (superseded())
                        {
                            return;
                        }

                        if (fullTrack is not null)
                        {
                            nextVm = CreateTrackViewModel(fullTrack);
                        }
                    }
                }
            }
            // Playback was cleared during the lookup, so nothing is started or ended.
            if (_currentTrack is null)
            {
                return;
            }
            if (nextVm is not null)
            {
                int idx = -1;
                for (int i = 0; i < _queue.Count; i++)
                {
                    if (_queue[i].Id == nextVm.Id) { idx = i; break; }
                }
                
                // Stays -1 when the session picked a track not in the loaded list.
                _currentIndex = idx;
                SetCurrentlyPlaying(nextVm);
                if (!await StartTrackAudioAsync(nextVm)) { return; }

                IsPlaying = EngineIsPlaying;
                _trackStartedAt = DateTime.UtcNow;
                
                UpdateNowPlaying(nextVm);
                ShowTrackChangeNotification(nextVm);

                if (_activeSessionId.HasValue)
                {
                    // Start Over and a shuffle change replace the playlist's session, so the play
                    // goes to the session that is active now.
                    _activeSessionId = (await _sessionService.GetOrCreateActiveSessionAsync(_activePlaylistId.Value)).Id;
                    await _sessionService.RecordTrackPlayedAsync(_activeSessionId.Value, nextVm.Id);
                }

                await PersistStateAsync(isPaused: !IsPlaying);
            }
            else
            {
                // No next id from the session means the playlist is finished for the current
                // repeat setting.
                await EndPlaybackAsync();
            }
        }
        else
        {
            // Library context: plain list order.
            if (_currentTrack != null)
            {
                int pos = (int)_audioPlayer.Position.TotalMilliseconds;
                int dur = (int)_audioPlayer.Duration.TotalMilliseconds;
                bool actuallyCompleted = !wasSkipped && dur > 0 && pos >= dur * 0.9;
                await RecordPlayHistoryAsync(_currentTrack, wasSkipped, actuallyCompleted, isFinal: true);
            }
            
            if (superseded())
            {
                return;
            }
        
            // Repeat-one applies only to natural ends; a skip under repeat-one moves on to the
            // next index.
            bool shouldRepeatOne = !wasSkipped
                && RepeatMode == RepeatMode.One
                && _currentTrack != null;

            // Example with 3 items: index 1 goes to 2; index 2 wraps to 0 under All and to -1
            // under Off; repeat-one or an index below 0 always gives -1.
            int nextIdx = shouldRepeatOne || _currentIndex < 0 ? -1
                : _currentIndex < _queue.Count - 1 ? _currentIndex + 1
                : RepeatMode != RepeatMode.Off && _currentTrack != null && _queue.Count > 0 ? 0
                : -1;
        
            if (nextIdx >= 0)
            {
                _currentIndex = nextIdx;
                nextVm = _queue[_currentIndex];
                
                SetCurrentlyPlaying(nextVm);
                if (!await StartTrackAudioAsync(nextVm)) { return; }

                IsPlaying = EngineIsPlaying;
                _trackStartedAt = DateTime.UtcNow;
                
                UpdateNowPlaying(nextVm);
                ShowTrackChangeNotification(nextVm);
                await PersistStateAsync(isPaused: !IsPlaying);
            }
            else
            {
                // End of the list: replay the current track for repeat-one (or an empty list
                // under repeat), otherwise stop.
                if (_currentTrack != null && (shouldRepeatOne || _queue.Count == 0 && RepeatMode != RepeatMode.Off))
                {
                    if (!await StartTrackAudioAsync(_currentTrack)) { return; }

                    IsPlaying = EngineIsPlaying;
                    _trackStartedAt = DateTime.UtcNow;
                }
                else
                {
                    await EndPlaybackAsync();
                }
            }
        }
    }

    /// <summary>
    /// Stops local playback and clears the playing track when the end of the queue, playlist or
    /// library list is reached without a successor.
    /// </summary>
    protected async Task EndPlaybackAsync()
    {
        // Bumping the version makes an end event that is still queued see a mismatch in
        // OnTrackEnded and not advance.
        Interlocked.Increment(ref _audioStartVersion);
        _trackLoad = null;
        ResetGaplessSequence();
        StopLocalAudio();
        IsPlaying = false;
        SetCurrentlyPlaying(null);
        _nowPlaying.Clear();
        _barTrackId = null;
        // Stored as paused with no current track.
        await PersistStateAsync(isPaused: true);
    }

    #endregion

    #endregion

    #region Helper Methods

    /// <summary>
    /// Played time is measured on the wall clock since _trackStartedAt, not from the audio
    /// position, and failures are swallowed so history never blocks playback.
    /// </summary>
    protected async Task RecordPlayHistoryAsync(TTrack track, bool wasSkipped, bool wasCompleted = false, bool isFinal = false)
    {
        try
        {
            var playedMs = (int)(DateTime.UtcNow - _trackStartedAt).TotalMilliseconds;
            await _playEventService.RecordAsync(track.Id, _activePlaylistId, _trackStartedAt, playedMs, wasCompleted, wasSkipped, isFinal);
        }
        catch (Exception)
        {
            // Metadata fire-and-forget
        }
    }
    
    /// <summary>
    /// Increments the stored counters in its own DbContext, then pushes the saved totals into the
    /// row so the UI matches the database. Nothing changes when the track is not found.
    /// </summary>
    protected async Task UpdateTrackStatsAsync(TTrack track, int playedMs, bool wasSkipped, bool wasCompleted)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var dbTrack = await ctx.Tracks.FindAsync(track.Id);
            if (dbTrack is not null)
            {
                dbTrack.PlayCount++;
                // Stores the start time of the play, not the time of this write.
                dbTrack.LastPlayedAt = _trackStartedAt;
                dbTrack.TotalPlayDurationMs += playedMs;
                if (wasSkipped) dbTrack.SkipCount++;
                if (wasCompleted) dbTrack.CompletedCount++;
                
                await ctx.SaveChangesAsync();
                
                track.UpdateStats(dbTrack.PlayCount, dbTrack.SkipCount, dbTrack.CompletedCount, dbTrack.LastPlayedAt, dbTrack.TotalPlayDurationMs);
            }
        }
        catch (Exception)
        {
            // Metadata fire-and-forget
        }
    }

    #endregion
}
