/*
 * Holds the injected services and the shared mutable state for local, gapless and host playback,
 * and implements the public transport commands. The constructor stores the services, configures
 * host playback when a provider is given, always initialises gapless playback, then subscribes to
 * engine, bar, favorite and rating events. Each command first checks IsHostSelected and, if set,
 * sends a HostPlaybackCommandDto; otherwise it drives the local engine through
 * StartTrackAudioAsync and the pause, resume, seek and stop helpers. Request ids and
 * _audioStartVersion let a later action make an earlier start or automatic advance stale.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PelvaZo.Presentation.ViewModels;

public abstract partial class PlaybackControlsViewModelBase<TTrack, TNowPlaying> : ObservableObject, IDisposable
    where TTrack : class, IPlaybackTrackRow
    where TNowPlaying : NowPlayingViewModelBase
{
    protected readonly IAudioPlayer _audioPlayer;
    protected readonly TNowPlaying _nowPlaying;
    protected readonly IPlaylistSessionService _sessionService;
    protected readonly IQueueService _queueService;
    protected readonly IPlaybackStateService _stateService;
    protected readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    protected readonly INotificationService _notifications;
    protected readonly ITrackFavoriteService _trackFavoriteService;
    protected readonly ITrackRatingService _trackRatingService;
    protected readonly IPlayEventService _playEventService;
    protected readonly ILibraryBrowseService _libraryBrowseService;

    protected TTrack? _currentTrack;
    protected bool _isSeekDragInProgress;

    protected int _consecutivePlaybackErrors;
    protected const int MaxConsecutiveErrors = 5;

    // Restored playback position from last session
    protected int _restoredPositionMs;

    // Playback context tracking
    protected PlaybackContextMode _contextMode = PlaybackContextMode.None;
    /// <summary>
    /// Queue item now playing locally; the host side reads it from the snapshot instead.
    /// </summary>
    protected int? _currentQueueItemId;
    protected int? _activePlaylistId;
    protected int? _activeSessionId;
    protected bool isPlaying;
    protected int? currentPlayingTrackId;
    protected bool shuffleEnabled;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RepeatIcon)), NotifyPropertyChangedFor(nameof(RepeatTooltip)), NotifyPropertyChangedFor(nameof(IsRepeatActive))] private RepeatMode repeatMode = RepeatMode.Off;
    protected bool currentTrackIsFavorite;
    protected int? currentTrackRating;

    protected bool _pendingNormalization;
    /// <summary>
    /// Incremented by every start, stop, reset and queue choice; a start whose captured version no
    /// longer matches applies no further engine effects and reports failure.
    /// </summary>
    protected long _audioStartVersion;
    /// <summary>
    /// At most one pending load. Seeks and play or pause requests made while it loads are held on
    /// it and applied when FinishTrackLoad runs for the same instance.
    /// </summary>
    protected TrackLoad? _trackLoad;
    protected bool _pauseAppliedAfterLoad;
    /// <summary>
    /// Number of Next commands still running; each NextTrackAsync increments it once and decrements
    /// it once on every path.
    /// </summary>
    protected int _pendingNextRequests;
    protected long _trackLeftByNext;
    protected (int TrackId, TimeSpan Position)? _seekAppliedToLoad;
    protected int? _barTrackId;
    /// <summary>
    /// Bumped whenever a load begins or the bar reports a new track; CommitSeekDrag compares it
    /// with the value captured when the drag started.
    /// </summary>
    protected long _barTrackGeneration;
    protected long? _seekDragStartTrack;
    /// <summary>
    /// Monotonic source of request ids; _latestTarget is the highest id claimed by a command, and
    /// _latestNext is the id taken by the most recent Next.
    /// </summary>
    protected long _requestNumber;
    protected long _latestTarget;
    protected long _latestNext;

    protected GaplessPlaybackCoordinator? _gaplessCoordinator;
    protected Domain.Interfaces.IGaplessAudioPlayer? _gaplessBackend;
    protected PlaybackNavigationContext? _gaplessContext;
    protected long _gaplessBuildVersion;
    protected IPlaybackNavigationRevision? _gaplessNavigationRevision;
    protected DecisionApplication? _gaplessApplication;
    protected PlaybackSequenceEndedEventArgs? _gaplessTerminal;
    protected bool _gaplessRetryScheduled;
    protected bool _gaplessDisposed;
    protected PlaybackObservationSource? _playbackObservations;
    protected RemoteClient? _hostClient;
    protected IRemoteSession? _hostSession;
    protected IUiDispatcher? _uiDispatcher;
    protected TNowPlaying? _hostNowPlaying;
    protected TTrack? _hostTrack;
    protected HostPlaybackSnapshotDto? _hostSnapshot;
    /// <summary>
    /// 0 selects this device and 1 selects the library host.
    /// </summary>
    protected int _selectedPlaybackDestination;
    /// <summary>
    /// Cancelled on disposal; OnUiAsync checks it before running queued work.
    /// </summary>
    protected readonly CancellationTokenSource _hostLifetime = new();
    protected readonly SemaphoreSlim _hostCommands = new(1, 1);
    protected bool _hostAvailable;
    protected long _hostConnectionEpoch;
    protected IReadOnlyList<TTrack> _queue = System.Array.Empty<TTrack>();
    /// <summary>
    /// -1 means there is no current position in _queue.
    /// </summary>
    protected int _currentIndex = -1;
    protected bool _hasHostPlayback;
    protected DesktopHostPlayback? _desktopPlayback;
    protected bool _notifyOnTrackChange = true;
    protected DateTime _trackStartedAt = DateTime.UtcNow;
    protected string playbackContextLabel = string.Empty;
    protected string _pendingTrackTransition = "Silent";
    protected IReadOnlyDictionary<string, TTrack> _gaplessRows = FrozenDictionary<string, TTrack>.Empty;
    protected readonly object _gaplessBuildSync = new();
    protected IReadOnlyDictionary<string, PlaybackTrackSnapshot> _gaplessSnapshots = FrozenDictionary<string, PlaybackTrackSnapshot>.Empty;
    protected readonly object _gaplessEventSync = new();
    protected Task _gaplessEvents = Task.CompletedTask;
    protected string _pendingReplayGainMode = "off";

    protected readonly SemaphoreSlim _queueChanges = new(1, 1);

    protected PlaybackControlsViewModelBase(
        IAudioPlayer audioPlayer,
        TNowPlaying nowPlaying,
        IPlaylistSessionService sessionService,
        IQueueService queueService,
        IPlaybackStateService stateService,
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        INotificationService notifications,
        ITrackFavoriteService trackFavoriteService,
        ITrackRatingService trackRatingService,
        IPlayEventService playEventService,
        ILibraryBrowseService libraryBrowseService,
        IServiceProvider? services = null)
    {
        _audioPlayer = audioPlayer;
        _nowPlaying = nowPlaying;
        _sessionService = sessionService;
        _queueService = queueService;
        _stateService = stateService;
        _contextFactory = contextFactory;
        _notifications = notifications;
        _trackFavoriteService = trackFavoriteService;
        _trackRatingService = trackRatingService;
        _playEventService = playEventService;
        _libraryBrowseService = libraryBrowseService;
        // Host playback is configured only when a service provider is given; gapless
        // initialisation is called even with a null provider.
        if (services is not null)
            ConfigureHostPlayback(services);
        InitializeGaplessPlayback(services);

        // These subscriptions route engine position, track end, errors and FFT data, plus bar
        // track changes and favorite or rating changes, into this view model.
        _audioPlayer.PositionChanged += OnPositionChanged;
        _nowPlaying.TrackChanged += OnBarTrackChanged;
        _audioPlayer.TrackEnded += OnTrackEnded;
        _audioPlayer.PlaybackError += OnPlaybackError;
        _audioPlayer.FftDataAvailable += OnFftData;
        _trackFavoriteService.FavoriteChanged += OnTrackFavoriteChanged;
        _trackRatingService.RatingChanged += OnTrackRatingChanged;
    }

    /// <summary>Builds the front end's row for a track.</summary>
    protected abstract TTrack CreateTrackViewModel(Track track);

    /// <summary>Shows the track on the local now-playing bar.</summary>
    protected abstract void UpdateNowPlaying(TTrack track);

    /// <summary>Runs the action on the UI thread without waiting for it.</summary>
    protected abstract void PostToUiThread(Action action);

    /// <inheritdoc cref="PostToUiThread(Action)"/>
    protected abstract void PostToUiThread(Func<Task> action);

    protected abstract void LogWarning(Exception ex, string message);

    public Func<(TTrack? Track, IReadOnlyList<TTrack> Source, int Index)>? GetDefaultPlayContext { get; set; }
    public event Action<int, QueueItemStatus>? QueueItemStatusChanged;

    /// <summary>Raises <see cref="QueueItemStatusChanged"/> for the front ends' queue code.</summary>
    protected void OnQueueItemStatusChanged(int queueItemId, QueueItemStatus status) => QueueItemStatusChanged?.Invoke(queueItemId, status);
    public event Action<string?, string?, int>? PlaybackContextChanged;
    public bool IsPlaying
    {
        // With the host selected, this is true only when the snapshot's state is exactly
        // "playing"; a missing snapshot reads as false.
        get => IsHostSelected ? _hostSnapshot?.State == "playing" : isPlaying;
        set { if (SetProperty(ref isPlaying, value)) OnPropertyChanged(nameof(PlayPauseIcon)); }
    }
    public int? CurrentPlayingTrackId
    {
        get => IsHostSelected ? (_hostSnapshot?.State == "stopped" ? null : _hostSnapshot?.TrackId) : currentPlayingTrackId;
        set
        {
            // The local track hook runs only when the stored value actually changes.
            if (SetProperty(ref currentPlayingTrackId, value))
                OnLocalPlayingTrackChanged(value);
        }
    }

    /// <summary>Called when the local playing track id has changed.</summary>
    protected virtual void OnLocalPlayingTrackChanged(int? trackId) { }
    public bool ShuffleEnabled
    {
        get => IsHostSelected ? _hostSnapshot?.ShuffleEnabled ?? false : shuffleEnabled;
        set
        {
            // A changed shuffle setting invalidates the gapless lookahead and queues a rebuild,
            // since the next track may differ.
            if (SetProperty(ref shuffleEnabled, value))
            {
                InvalidateGaplessLookahead();
                QueueGaplessAction(RefreshGaplessLookaheadAsync);
            }
        }
    }
    /// <summary>
    /// A missing host repeat mode is parsed as "off".
    /// </summary>
    public string RepeatIcon => (IsHostSelected ? (_hostSnapshot?.RepeatMode ?? "off").ParseRepeatMode() : RepeatMode).ToIcon();
    public string RepeatTooltip => (IsHostSelected ? (_hostSnapshot?.RepeatMode ?? "off").ParseRepeatMode() : RepeatMode).ToTooltip();
    /// <summary>
    /// A host repeat mode that is null or "off" counts as inactive.
    /// </summary>
    public bool IsRepeatActive => IsHostSelected
        ? _hostSnapshot?.RepeatMode is not ("off" or null)
        : RepeatMode != RepeatMode.Off;
    public bool CurrentTrackIsFavorite
    {
        get => IsHostSelected ? _hostTrack?.IsFavorite ?? false : currentTrackIsFavorite;
        set => SetProperty(ref currentTrackIsFavorite, value);
    }
    public int? CurrentTrackRating
    {
        get => IsHostSelected ? _hostTrack?.UserRating : currentTrackRating;
        set => SetProperty(ref currentTrackRating, value);
    }
    public string PlaybackContextLabel
    {
        // The host label reads PlaybackDestinations[1], so it relies on a second destination
        // having been added after the initial "This device" entry.
        get => IsHostSelected
            ? (_hostAvailable ? $"Playing on: {PlaybackDestinations[1]}" : "Library host unavailable")
            : playbackContextLabel;
        set => SetProperty(ref playbackContextLabel, value);
    }
    public ObservableCollection<string> PlaybackDestinations { get; } = ["This device"];
    public bool IsQueueContextActive => IsHostSelected
        ? _hostSnapshot?.Context == "Queue"
        : _contextMode == PlaybackContextMode.Queue;
    public string PlayPauseIcon => IsPlaying ? "⏸" : "▶";
    public double Volume
    {
        // Reports 0 when the host is selected but no snapshot has arrived yet.
        get => IsHostSelected ? _hostSnapshot?.Volume ?? 0d : _audioPlayer.Volume;
        set
        {
            if (IsHostSelected)
            {
                // For the host, only a "volume" command is sent; the local engine is untouched and
                // no change notification is raised here.
                _ = SendHostAsync(new HostPlaybackCommandDto("volume", null, null, null, null, null, value, null, null));
                return;
            }
            _audioPlayer.Volume = (float)value;
            OnPropertyChanged(nameof(Volume));
        }
    }
    protected double _preMuteVolume = 0.7;

    [RelayCommand]
    protected async Task PlayPauseAsync()
    {
        if (IsHostSelected)
        {
            var command = new HostPlaybackCommandDto(IsPlaying ? "pause" : "play", null, null, null, null, null, null, null, null);
            // If the host has no track and this press would start playback, the command carries
            // the default context's track id plus every id in its source list.
            if (!IsPlaying && _hostSnapshot?.TrackId is null && GetDefaultPlayContext is not null)
            {
                var (defaultTrack, defaultSource, _) = GetDefaultPlayContext();
                if (defaultTrack is not null)
                    command = command with { TrackId = defaultTrack.Id, TrackIds = defaultSource.Select(t => t.Id).ToArray() };
            }
            await SendHostAsync(command);
            return;
        }

        // While a load is pending, the toggle is held on the load and applied when the load
        // finishes, so none of the engine logic below runs.
        if (TryHoldPlayState(!IsPlaying))
            return;
        // Any action that would start local sound first pauses the host; if that fails, nothing
        // changes locally.
        if (_audioPlayer.State != AudioPlayerState.Playing && !await PauseHostBeforeLocalStartAsync())
            return;

        // The id is set before the engine starts so the track is marked as playing during the
        // load.
        if (_currentTrack is not null && _audioPlayer.State != AudioPlayerState.Playing)
            CurrentPlayingTrackId = _currentTrack.Id;

        switch (_audioPlayer.State)
        {
            case AudioPlayerState.Playing:
                PauseLocalAudio();
                IsPlaying = false;
                await PersistStateAsync(true, false);
                break;
            case AudioPlayerState.Paused:
                ResumeLocalAudio();
                // Resuming consumes any restored position, so a later start from Stopped does not
                // jump back to it.
                _restoredPositionMs = 0;
                IsPlaying = true;
                _trackStartedAt = DateTime.UtcNow;
                await PersistStateAsync(false, false);
                break;
            case AudioPlayerState.Stopped:
                if (_currentTrack is not null)
                {
                    // Claiming a new request makes older automatic work see itself replaced.
                    BeginPlaybackRequest();
                    if (_restoredPositionMs > 0)
                    {
                        // The restored position is used once. For example, with 90000 ms restored
                        // and an engine duration of zero, the bar uses the library DurationMs; if
                        // that is zero too, the bar is not updated, but playback still starts at
                        // 90 s.
                        var restoredMs = _restoredPositionMs;
                        _restoredPositionMs = 0;
                        var duration = _audioPlayer.Duration > TimeSpan.Zero
                            ? _audioPlayer.Duration
                            : TimeSpan.FromMilliseconds(_currentTrack.DurationMs ?? 0);
                        if (duration > TimeSpan.Zero)
                            _nowPlaying.UpdatePosition(TimeSpan.FromMilliseconds(restoredMs), duration);
                        // The drag flag stays set for the whole start and is cleared in the
                        // finally block, even if the start throws.
                        _isSeekDragInProgress = true;
                        try
                        {
                            if (!await StartTrackAudioAsync(_currentTrack, TimeSpan.FromMilliseconds(restoredMs), false, null))
                                break;
                        }
                        finally
                        {
                            _isSeekDragInProgress = false;
                        }
                    }
                    else if (!await StartTrackAudioAsync(_currentTrack, null, false, null))
                    {
                        return;
                    }
                    // Reflects what the engine actually reached rather than assuming the start
                    // produced sound.
                    IsPlaying = EngineIsPlaying;
                    _trackStartedAt = DateTime.UtcNow;
                    // The persisted paused flag follows the engine state that was reached.
                    await PersistStateAsync(!IsPlaying, false);
                }
                else if (GetDefaultPlayContext is not null)
                {
                    // With no current track, the front end's default context picks what to play.
                    _restoredPositionMs = 0;
                    var (track, source, index) = GetDefaultPlayContext();
                    if (track is not null)
                        await PlayTrackAsync(track, source, index);
                }
                break;
        }
    }

    [RelayCommand]
    protected void Stop()
    {
        if (IsHostSelected)
        {
            _ = SendHostAsync(new HostPlaybackCommandDto("stop", null, null, null, null, null, null, null, null));
            return;
        }
        // A new request id makes any in-flight automatic advance stale.
        BeginPlaybackRequest();
        // If a load is pending and the bar still shows another track, the bar is moved to the
        // current track before the load is dropped.
        if (_trackLoad is not null && _currentTrack is { } track && _barTrackId != track.Id)
            UpdateNowPlaying(track);
        // Clearing the load makes FinishTrackLoad's identity check fail, so held seeks and play
        // states are never applied; bumping the version makes the pending start report failure.
        _trackLoad = null;
        Interlocked.Increment(ref _audioStartVersion);
        ResetGaplessSequence();
        StopLocalAudio();
        IsPlaying = false;
        CurrentPlayingTrackId = null;
        // Persistence is not awaited.
        _ = PersistStateAsync(true, false);
    }

    /// <summary>
    /// Unlike Stop, this acts on the local engine regardless of the selected destination. It also
    /// clears the favorite, rating and playback context.
    /// </summary>
    public void ResetPlaybackState()
    {
        BeginPlaybackRequest();
        _trackLoad = null;
        Interlocked.Increment(ref _audioStartVersion);
        ResetGaplessSequence();
        StopLocalAudio();
        IsPlaying = false;
        CurrentPlayingTrackId = null;
        CurrentTrackIsFavorite = false;
        CurrentTrackRating = null;
        _contextMode = PlaybackContextMode.None;
        PlaybackContextLabel = string.Empty;
        OnPropertyChanged(nameof(IsQueueContextActive));
    }

    [RelayCommand]
    protected async Task PreviousTrackAsync()
    {
        if (IsHostSelected)
        {
            await SendHostAsync(new HostPlaybackCommandDto("previous", null, null, null, null, null, null, null, null));
            return;
        }
        // The id is taken here but claimed only on the local previous-index path; the queue path
        // receives it to do its own checks.
        var request = NewRequest();
        if (!await PauseHostBeforeLocalStartAsync())
            return;
        // Gapless control is synchronised before any move and always resumed in the finally block,
        // even on early returns.
        var resume = await SynchronizeGaplessControlsAsync();
        try
        {
            // Uses the held or pending start position during a load. For example, 3.5 s restarts
            // the track, while 2 s moves to the previous item.
            if (CurrentSeekPosition.TotalSeconds > 3)
            {
                SeekLocalAudio(TimeSpan.Zero);
            }
            else if (_contextMode == PlaybackContextMode.Queue && _currentQueueItemId.HasValue)
            {
                await PreviousQueueItemAsync(request);
            }
            else if (_currentIndex > 0 && !IsReplaced(request))
            {
                Claim(request);
                // The index moves before the start; if the start fails, the method returns without
                // updating play state or persisting.
                _currentIndex--;
                var previous = _queue[_currentIndex];
                SetCurrentlyPlaying(previous);
                if (!await StartTrackAudioAsync(previous, null, false, null))
                    return;
                IsPlaying = EngineIsPlaying;
                _trackStartedAt = DateTime.UtcNow;
                UpdateNowPlaying(previous);
                await PersistStateAsync(!IsPlaying, false);
            }
        }
        finally
        {
            await ResumeGaplessControlAsync(resume);
        }
    }

    /// <summary>
    /// Concurrent executions let rapid Next presses overlap; each press takes its own request id.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    protected async Task NextTrackAsync()
    {
        await using var settle = SettleWhenDone();
        if (IsHostSelected)
        {
            await SendHostAsync(new HostPlaybackCommandDto("next", null, null, null, null, null, null, null, null));
            return;
        }
        // Recording the latest Next id lets automatic work created with SupersededCheck(automatic:
        // true) and an older id see itself as stale.
        _latestNext = NewRequest();
        var superseded = SupersededCheck(false);
        // _pendingNextRequests counts Next requests still running, and every path decrements it
        // once, including a failed host pause.
        _pendingNextRequests++;
        // Records the start version that was current when the user pressed Next.
        _trackLeftByNext = Volatile.Read(ref _audioStartVersion);
        if (!await PauseHostBeforeLocalStartAsync())
        {
            _pendingNextRequests--;
            return;
        }
        var resume = await SynchronizeGaplessControlsAsync();
        try
        {
            await AdvanceToNextAsync(true, superseded);
        }
        finally
        {
            _pendingNextRequests--;
            await ResumeGaplessControlAsync(resume);
        }
    }

    [RelayCommand]
    protected void SkipBack10()
    {
        if (IsHostSelected)
        {
            // The host seek is clamped at 0 ms; for example, 6000 ms minus 10000 gives 0.
            var positionMs = Math.Max(0, (_hostSnapshot?.PositionMs ?? 0) - 10000);
            _ = SendHostAsync(new HostPlaybackCommandDto("seek", null, null, null, null, positionMs, null, null, null));
            return;
        }
        // Based on the held or start position while a load is pending, and on the engine position
        // otherwise; for example, 7 s clamps to 0.
        var target = CurrentSeekPosition - TimeSpan.FromSeconds(10);
        if (target < TimeSpan.Zero)
            target = TimeSpan.Zero;
        SeekLocalAudio(target);
    }

    [RelayCommand]
    protected void SkipForward10()
    {
        if (IsHostSelected)
        {
            // Clamped to the host duration; for example, a position of 175000 with a duration of
            // 180000 seeks to 180000. With no snapshot, the target is 0.
            var positionMs = Math.Min(_hostSnapshot?.DurationMs ?? 0, (_hostSnapshot?.PositionMs ?? 0) + 10000);
            _ = SendHostAsync(new HostPlaybackCommandDto("seek", null, null, null, null, positionMs, null, null, null));
            return;
        }
        // No upper clamp is applied here.
        SeekLocalAudio(CurrentSeekPosition + TimeSpan.FromSeconds(10));
    }

    [RelayCommand]
    protected async Task ToggleCurrentTrackFavoriteAsync()
    {
        // With the host selected, the favorite toggles the host's track instead of the local one.
        var activeTrack = IsHostSelected ? _hostTrack : _currentTrack;
        if (activeTrack is null)
            return;
        var added = await _trackFavoriteService.ToggleFavoriteAsync(activeTrack.Id);
        _notifications.Show(
            added ? $"Added to favorites: {activeTrack.Title}" : $"Removed from favorites: {activeTrack.Title}",
            NotificationType.Success,
            2000);
    }

    public async Task SetCurrentTrackRatingAsync(int? rating)
    {
        var activeTrack = IsHostSelected ? _hostTrack : _currentTrack;
        if (activeTrack is null)
            return;
        await _trackRatingService.SetRatingAsync(activeTrack.Id, rating);
        // Ratings are stored on a 0..10 scale: 7 shows "3.5 stars" and 8 shows "4 stars".
        var ratingText = rating.HasValue ? $"{rating.Value / 2d:0.#} stars" : "unrated";
        _notifications.Show($"Rated {activeTrack.Title}: {ratingText}", NotificationType.Success, 2000);
    }

    public void BeginSeekDrag()
    {
        _isSeekDragInProgress = true;
        // The bar generation is captured so a drop can be rejected if the bar's track changed
        // during the drag.
        _seekDragStartTrack = _barTrackGeneration;
    }

    public bool CommitSeekDrag(double positionSeconds)
    {
        var dragStartTrack = _seekDragStartTrack;
        _seekDragStartTrack = null;
        if (IsHostSelected)
        {
            _isSeekDragInProgress = false;
            // Seconds are clamped to the host duration and truncated to milliseconds; for example,
            // 61.5 s becomes 61500.
            var positionMs = (int)(Math.Clamp(positionSeconds, 0d, (_hostSnapshot?.DurationMs ?? 0) / 1000d) * 1000d);
            _ = SendHostAsync(new HostPlaybackCommandDto("seek", null, null, null, null, positionMs, null, null, null));
            return true;
        }
        _isSeekDragInProgress = false;
        // Rejected when the bar's track changed mid-drag; a drag that never called BeginSeekDrag
        // has no generation and passes this check.
        if (dragStartTrack is { } generation && generation != _barTrackGeneration)
            return false;
        var load = _trackLoad;
        // During a load, the drop is held only if the bar already shows the loading track.
        if (load is not null)
            return load.OnTheBar && TryHoldSeek(TimeSpan.FromSeconds(positionSeconds));
        var duration = _audioPlayer.Duration;
        // Without a known engine duration, the drop is rejected.
        if (duration <= TimeSpan.Zero)
            return false;
        var target = TimeSpan.FromSeconds(Math.Clamp(positionSeconds, 0d, duration.TotalSeconds));
        SeekLocalAudio(target);
        _nowPlaying.UpdatePosition(target, duration);
        // Persistence is not awaited; the paused flag reflects the engine state at the time of the
        // seek.
        _ = PersistStateAsync(_audioPlayer.State != AudioPlayerState.Playing, false);
        return true;
    }

    public void CancelSeekDrag()
    {
        _seekDragStartTrack = null;
        _isSeekDragInProgress = false;
    }

    public void UpdateDragPreview(double positionSeconds)
    {
        // Previews on whichever bar NowPlaying currently resolves to, the host's or the local one.
        NowPlaying.UpdateDragPreview(positionSeconds);
    }

    [RelayCommand]
    protected async Task ToggleShuffleAsync()
    {
        if (IsHostSelected)
        {
            // The host's shuffle is flipped from its snapshot value, with a missing value treated
            // as off.
            var shuffle = !(_hostSnapshot?.ShuffleEnabled ?? false);
            await SendHostAsync(new HostPlaybackCommandDto("shuffle", null, null, null, null, null, null, shuffle, null));
            return;
        }
        // The local setter rebuilds the gapless lookahead; an active playlist session is then
        // reset with the new shuffle value.
        ShuffleEnabled = !ShuffleEnabled;
        if (_activePlaylistId.HasValue)
            await _sessionService.ResetSessionAsync(_activePlaylistId.Value, ShuffleEnabled);
    }
}
