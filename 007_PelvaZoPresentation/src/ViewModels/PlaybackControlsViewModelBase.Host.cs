/*
 * Routes the playback controls either to this device or to a remote library host. Host support is
 * switched on only when the service provider supplies both a remote client and a remote session.
 * The session's playback, hub-state and revocation events are marshalled through the UI
 * dispatcher: snapshots are applied there, and connection changes mark the host unavailable and,
 * on reconnect, drop the old snapshot and refresh. The public properties read the host snapshot
 * while destination 1 is selected, and local state otherwise. Each front end supplies the abstract
 * queue and host operations.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Presentation.Services;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace PelvaZo.Presentation.ViewModels;

public abstract partial class PlaybackControlsViewModelBase<TTrack, TNowPlaying> : ObservableObject, IDisposable
    where TTrack : class, IPlaybackTrackRow
    where TNowPlaying : NowPlayingViewModelBase
{
    protected SettleOnExit SettleWhenDone() => new(this);

    public event Action? HostQueueChanged;

    /// <summary>Raises <see cref="HostQueueChanged"/> for the front ends' host code.</summary>
    protected void OnHostQueueChanged() => HostQueueChanged?.Invoke();

    /// <summary>
    /// With the host selected, the id is null when there is no snapshot or the snapshot's state is
    /// "stopped", even if it still carries a queue item id.
    /// </summary>
    public int? CurrentPlayingQueueItemId => IsHostSelected
        ? _hostSnapshot is { State: "stopped" } ? null : _hostSnapshot?.QueueItemId
        : _currentQueueItemId;

    public bool HasHostPlayback => _hasHostPlayback;
    public bool IsHostSelected => _selectedPlaybackDestination == 1;
    /// <summary>
    /// The local destination always has enabled controls; the host destination has them only while
    /// _hostAvailable is set.
    /// </summary>
    public bool PlaybackControlsEnabled => !IsHostSelected || _hostAvailable;
    /// <summary>
    /// Falls back to the local bar when no host view model was built, which happens when
    /// ConfigureHostPlayback returned early.
    /// </summary>
    public TNowPlaying NowPlaying => IsHostSelected && _hostNowPlaying is not null ? _hostNowPlaying : _nowPlaying;

    public int SelectedPlaybackDestination
    {
        get => _selectedPlaybackDestination;
        set
        {
            // Rejects values outside 0..1, rejects 1 while host playback is not available, and
            // ignores re-assigning the current value. None of these raise any notification; for
            // example, setting 1 with HasHostPlayback false leaves the destination at 0.
            if (value is < 0 or > 1
                || value == 1 && !HasHostPlayback
                || value == _selectedPlaybackDestination) return;
            InvalidateGaplessLookahead();
            _selectedPlaybackDestination = value;
            NotifyPlaybackPresentation();
            HostQueueChanged?.Invoke();
            // The refresh is not awaited, so the setter returns before the host snapshot arrives.
            if (IsHostSelected) _ = RefreshHostAsync();
        }
    }

    private void ConfigureHostPlayback(IServiceProvider services)
    {
        _hostClient = services.GetService<RemoteClient>();
        _hostSession = services.GetService<IRemoteSession>();
        _uiDispatcher = services.GetRequiredService<IUiDispatcher>();
        // GetService returns null for unregistered services; without both the client and the
        // session, no host events are subscribed and _hostNowPlaying stays null.
        if (_hostClient is null || _hostSession is null) return;
        // The host gets its own now-playing view model, separate from the local bar.
        _hostNowPlaying = ActivatorUtilities.CreateInstance<TNowPlaying>(services);
        _hostSession.PlaybackChanged += OnHostPlaybackChanged;
        _hostSession.HubStateChanged += OnHostConnectionChanged;
        _hostSession.Revoked += OnHostRevoked;
        _ = RefreshHostAsync();
    }

    /// <summary>
    /// Session events can arrive off the UI thread, so the snapshot is applied through OnUiAsync.
    /// </summary>
    private void OnHostPlaybackChanged(HostPlaybackSnapshotDto snapshot) =>
        _ = OnUiAsync(() => ApplyHostSnapshotAsync(snapshot));

    /// <summary>
    /// A revoked session is handled exactly like a disconnect.
    /// </summary>
    private void OnHostRevoked(RevokedDto revoked) => OnHostConnectionChanged(HubConnectionState.Disconnected);

    private void OnHostConnectionChanged(HubConnectionState state)
    {
        // Every state change, Connected included, bumps the epoch and clears availability; this
        // method never sets _hostAvailable back to true.
        _ = OnUiAsync(() =>
        {
            _hostConnectionEpoch++;
            _hostAvailable = false;
            if (IsHostSelected) NotifyPlaybackPresentation();
            return Task.CompletedTask;
        });
        if (state == HubConnectionState.Connected)
            _ = OnUiAsync(async () => { _hostSnapshot = null; await RefreshHostAsync(); });
    }

    protected async Task OnUiAsync(Func<Task> action)
    {
        // Once disposal has cancelled _hostLifetime, queued work is dropped without running.
        if (_hostLifetime.IsCancellationRequested) return;
        if (_uiDispatcher is null) { await action(); return; }
        Task? inner = null;
        // The dispatcher callback only starts the action and captures its task; the task is
        // awaited afterwards, so the async work completes even though InvokeAsync takes a plain
        // delegate.
        await _uiDispatcher.InvokeAsync(() => { inner = action(); });
        if (inner is not null) await inner;
    }

    protected void OnDesktopPlaybackPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these five property changes are forwarded to the desktop host playback; all others
        // are ignored.
        if (e.PropertyName is nameof(IsPlaying) or nameof(CurrentPlayingTrackId) or nameof(ShuffleEnabled)
            or nameof(RepeatMode) or nameof(Volume)) _desktopPlayback?.NotifyChanged();
    }

    // Each front end's queue moves and host playback.
    protected abstract PlaybackTrackSnapshot Snapshot(TTrack track);
    protected abstract Task SwitchToQueueItemAsync(int queueItemId, TTrack track, Func<Task> save);
    protected abstract Task StartQueueItemAsync(TTrack track);
    protected abstract Task SettlePlaybackAsync();
    protected abstract Task AdvanceQueueAsync(bool wasSkipped, Func<bool> superseded);
    protected abstract Task PreviousQueueItemAsync(long request);
    protected abstract void NotifyPlaybackPresentation();
    protected abstract Task<bool> SendHostAsync(HostPlaybackCommandDto command);
    protected abstract Task<bool> PauseHostBeforeLocalStartAsync();
    protected abstract Task RefreshHostAsync();
    public abstract Task ApplyHostSnapshotAsync(HostPlaybackSnapshotDto snapshot);
}
