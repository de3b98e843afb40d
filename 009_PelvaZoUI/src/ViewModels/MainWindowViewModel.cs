/*
 * Collects the main window's child view models and exposes them for binding, and re-raises change
 * notifications for the two properties it computes from them, NowPlaying and WritesEnabled. It
 * follows the connectivity service and sets IsOffline and OfflineStatusText on the WPF UI thread.
 * When a live remote session is supplied, its track, playlist and session events each trigger a
 * debounced refresh of the Library, Playlists/PlaylistEditor or Queue view model, which runs
 * through the application dispatcher. The commands only invoke Action callbacks that the view
 * assigns.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Remote.Client;
using PelvaZo.Services;
using PelvaZo.UI.Services;

namespace PelvaZo.UI.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Read only for its forced-offline flag when building the status text.
    /// </summary>
    private readonly IConnectivityService _connectivityService;
    /// <summary>
    /// Each token source holds the pending 150 ms delay of one refresh kind, so a newer event of
    /// that kind can cancel the older one.
    /// </summary>
    private CancellationTokenSource? _trackRefreshCts;
    private CancellationTokenSource? _playlistRefreshCts;
    private CancellationTokenSource? _sessionRefreshCts;

    [ObservableProperty]
    private bool _isOffline;

    [ObservableProperty]
    private string _offlineStatusText = string.Empty;

    public MainWindowViewModel(
        LibraryViewModel library,
        PlaybackControlsViewModel playback,
        NowPlayingViewModel nowPlaying,
        PlaylistsViewModel playlists,
        PlaylistEditorViewModel playlistEditor,
        QueueViewModel queue,
        NotificationService notifications,
        NetworkViewModel network,
        IConnectivityService connectivityService,
        IRemoteModeGate? remoteModeGate = null,
        RemoteSessionPresentationState? remoteSession = null,
        IRemoteSession? liveSession = null
    )
    {
        Library = library;
        Playback = playback;
        // NowPlaying is computed from Playback, so its change must be re-raised here or bindings
        // to this.NowPlaying stay on the old value.
        Playback.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(PlaybackControlsViewModel.NowPlaying))
            {
                OnPropertyChanged(nameof(NowPlaying));
            }
        };
        Playlists = playlists;
        PlaylistEditor = playlistEditor;
        Queue = queue;
        Notifications = notifications;
        Network = network;
        _connectivityService = connectivityService;
        // Local mode when no gate is given or the gate is not remote, and it is fixed for this
        // instance's lifetime.
        IsLocalMode = remoteModeGate is null || !remoteModeGate.IsRemote;
        RemoteSession = remoteSession;

        if (RemoteSession is not null)
        {
            // WritesEnabled depends on RemoteSession.WritesEnabled in remote mode, so its changes
            // are relayed.
            RemoteSession.PropertyChanged += (_, args) =>
            {
                if (
                    args.PropertyName
                    == nameof(
                        PelvaZo.Presentation.ViewModels.RemoteSessionPresentationState.WritesEnabled
                    )
                )
                {
                    OnPropertyChanged(nameof(WritesEnabled));
                }
            };
        }

        // Live-session revalidation: when the connected server announces a
        // change, refresh the affected views. Every refresh is debounced.
        if (liveSession is not null)
        {
            liveSession.TrackChanged += _ => DebounceTrackRefresh();
            liveSession.PlaylistChanged += change => DebouncePlaylistRefresh(change.PlaylistId);
            liveSession.SessionChanged += _ => DebounceSessionRefresh();
        }

        // Default play context for Playback: the selected track, else the first track; an empty
        // library yields (null, [], -1).
        Playback.GetDefaultPlayContext = () =>
        {
            var track = Library.SelectedTrack ?? Library.Tracks.FirstOrDefault();
            if (track is null)
            {
                return (null, [], -1);
            }

            var index = Library.Tracks.IndexOf(track);
            return (track, Library.Tracks, index);
        };

        // Subscribe first, then apply the current state so the status is right before any event
        // arrives.
        _connectivityService.EffectiveConnectivityChanged += OnEffectiveConnectivityChanged;
        UpdateOfflineStatus(!_connectivityService.IsEffectivelyOnline);
    }

    private void OnEffectiveConnectivityChanged(bool isOnline)
    {
        // The event may fire off the UI thread; Invoke blocks until the bound properties are set
        // on the dispatcher thread.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            UpdateOfflineStatus(!isOnline);
        });
    }

    private void UpdateOfflineStatus(bool isOffline)
    {
        IsOffline = isOffline;
        if (!isOffline)
        {
            OfflineStatusText = string.Empty;
            return;
        }

        // Distinguishes offline that the user forced from connectivity that was lost.
        OfflineStatusText = _connectivityService.IsOfflineModeForced
            ? "Offline Mode"
            : "Offline";
    }

    private async void DebounceTrackRefresh()
    {
        // Events at 0, 100 and 200 ms cancel the first two delays, so one refresh runs at about
        // 350 ms.
        _trackRefreshCts?.Cancel();
        // The local copy keeps this call's token even after a later call replaces the field.
        var cts = _trackRefreshCts = new CancellationTokenSource();
        try
        {
            await Task.Delay(150, cts.Token);
            // Being async void, unhandled exceptions here would reach the synchronization context,
            // so all are caught below.
            await RunOnUiAsync(() => Library.RefreshAfterMetadataChangeAsync());
        }
        catch (OperationCanceledException) { }
        catch (Exception) { /* refresh failure is non-fatal */ }
    }

    private async void DebouncePlaylistRefresh(int playlistId)
    {
        _playlistRefreshCts?.Cancel();
        var cts = _playlistRefreshCts = new CancellationTokenSource();
        try
        {
            await Task.Delay(150, cts.Token);
            await RunOnUiAsync(async () =>
            {
                await Playlists.LoadAsync();
                // Editor tracks reload only when the editor shows the playlist that changed.
                if (PlaylistEditor.PlaylistId == playlistId)
                {
                    await PlaylistEditor.LoadTracksAsync();
                }
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    private async void DebounceSessionRefresh()
    {
        _sessionRefreshCts?.Cancel();
        var cts = _sessionRefreshCts = new CancellationTokenSource();
        try
        {
            await Task.Delay(150, cts.Token);
            await RunOnUiAsync(() => Queue.LoadAsync());
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    private static Task RunOnUiAsync(Func<Task> action)
    {
        var dispatcher = System.Windows.Application.Current.Dispatcher;
        // On the UI thread the action runs directly; otherwise InvokeAsync yields a Task of Task,
        // and Unwrap makes the caller wait for the refresh itself.
        return dispatcher.CheckAccess()
            ? action()
            : dispatcher.InvokeAsync(action).Task.Unwrap();
    }

    [RelayCommand]
    private void SearchFocus()
    {
        SearchFocusRequested?.Invoke();
    }

    [RelayCommand]
    private void OpenSettings()
    {
        OpenSettingsRequested?.Invoke();
    }

    [RelayCommand]
    private void OpenShortcuts()
    {
        OpenShortcutsRequested?.Invoke();
    }

    /// <summary>Generate Dynamic Playlist (Ctrl+G): the playlist generator for a new playlist.</summary>
    [RelayCommand]
    private void GenerateDynamicPlaylist()
    {
        GenerateDynamicPlaylistRequested?.Invoke();
    }

    /// <summary>
    /// Assigned by the view; while null, the matching command does nothing.
    /// </summary>
    public Action? SearchFocusRequested { get; set; }
    public Action? OpenSettingsRequested { get; set; }
    public Action? OpenShortcutsRequested { get; set; }
    public Action? GenerateDynamicPlaylistRequested { get; set; }
    public LibraryViewModel Library { get; }
    public PlaybackControlsViewModel Playback { get; }
    public NowPlayingViewModel NowPlaying => Playback.NowPlaying;
    public PlaylistsViewModel Playlists { get; }
    public PlaylistEditorViewModel PlaylistEditor { get; }
    public QueueViewModel Queue { get; }
    public NotificationService Notifications { get; }
    public NetworkViewModel Network { get; }
    public RemoteSessionPresentationState? RemoteSession { get; }
    public bool IsLocalMode { get; }
    public bool IsRemoteMode => !IsLocalMode;

    /// <summary>
    /// Local mode is always writable; remote mode follows the session and is read-only without one.
    /// </summary>
    public bool WritesEnabled => IsLocalMode ? true : RemoteSession?.WritesEnabled ?? false;
}
