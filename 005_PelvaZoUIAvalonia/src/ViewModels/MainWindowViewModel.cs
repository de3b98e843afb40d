/*
 * Assembles the main window's state from the sub-ViewModels passed to the constructor and
 * re-raises their change notifications (NowPlaying, WritesEnabled, RemoteStatusText) so bindings
 * on this object stay current. When a live remote session is supplied, its track, playlist and
 * session events each start a debounced refresh of the matching sub-ViewModel, run on the Avalonia
 * UI thread. It also keeps the theme selection in step with the theme service and mirrors
 * connectivity into offline status. It gives playback a default play context built from the
 * library, and exposes commands that cycle the theme or invoke callbacks supplied by the view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Remote.Client;
using PelvaZo.UI.Avalonia.Services;
using Microsoft.Extensions.Logging;
using PelvaZo.Remote.Contracts;
using PelvaZo.Services;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly IThemeService _themeService;
    private readonly IConnectivityService _connectivityService;
    /// <summary>
    /// There is one token source per refresh kind, so a new track event cancels only a pending
    /// track refresh and never a pending playlist or session one.
    /// </summary>
    private CancellationTokenSource? _trackRefreshCts;
    private CancellationTokenSource? _playlistRefreshCts;
    private CancellationTokenSource? _sessionRefreshCts;

    /// <summary>
    /// Gets whether the application is currently in offline mode.
    /// </summary>
    [ObservableProperty]
    private bool _isOffline;

    /// <summary>
    /// Gets the offline status text (e.g., "Offline" or "Offline Mode").
    /// </summary>
    [ObservableProperty]
    private string _offlineStatusText = string.Empty;

    public LibraryViewModel Library { get; }
    /// <summary>
    /// Gets the playback sub-ViewModel that owns transport, volume, progress, player modes,
    /// playback ratings, and playback navigation.
    /// </summary>
    public PlaybackControlsViewModel Playback { get; }

    /// <summary>
    /// Gets the now-playing sub-ViewModel. Forwards to the playback sub-ViewModel for backwards
    /// source compatibility with existing XAML bindings.
    /// </summary>
    public NowPlayingViewModel NowPlaying => Playback.NowPlaying;
    public PlaylistsViewModel Playlists { get; }
    public PlaylistEditorViewModel PlaylistEditor { get; }
    public QueueViewModel Queue { get; }
    public NotificationOverlayViewModel Notifications { get; }
    public NetworkViewModel Network { get; }
    public RemoteSessionPresentationState RemoteSession { get; }
    /// <summary>
    /// Returns empty when no remote session state was passed to the constructor.
    /// </summary>
    public string RemoteStatusText => RemoteSession?.StatusText ?? string.Empty;
    /// <summary>
    /// Fixed at construction: local when no gate is given or the gate reports it is not remote.
    /// </summary>
    public bool IsLocalMode { get; }
    public bool IsRemoteMode => !IsLocalMode;
    /// <summary>
    /// Local mode always allows writes; remote mode follows the session state and is false when
    /// there is no session state.
    /// </summary>
    public bool WritesEnabled => IsLocalMode || (RemoteSession?.WritesEnabled ?? false);

    [ObservableProperty]
    private string _title = "PelvaZo";

    [ObservableProperty]
    private string _statusText;

    [ObservableProperty]
    private string _selectedTheme;

    /// <summary>
    /// These hooks are set by the view, and the matching commands do nothing while they are null.
    /// </summary>
    public Action? SearchFocusRequested { get; set; }
    public Action? OpenSettingsRequested { get; set; }
    public Action? OpenShortcutsRequested { get; set; }

    public MainWindowViewModel(
        LibraryViewModel library,
        PlaybackControlsViewModel playback,
        NowPlayingViewModel nowPlaying,
        PlaylistsViewModel playlists,
        PlaylistEditorViewModel playlistEditor,
        QueueViewModel queue,
        NetworkViewModel network,
        IThemeService themeService,
        AvaloniaNotificationService notificationService,
        IConnectivityService connectivityService,
        IRemoteModeGate? remoteModeGate = null,
        RemoteSessionPresentationState? remoteSession = null,
        IRemoteSession? liveSession = null)
    {
        Library = library;
        Playback = playback;
        // Playback can swap its NowPlaying instance, so the forwarding property must raise its own
        // notification for bindings to follow.
        Playback.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(Playback.NowPlaying))
            {
                OnPropertyChanged(nameof(NowPlaying));
            }
        };
        Playlists = playlists;
        PlaylistEditor = playlistEditor;
        Queue = queue;
        Network = network;
        Notifications = new NotificationOverlayViewModel(notificationService);
        _themeService = themeService;
        _connectivityService = connectivityService;
        IsLocalMode = remoteModeGate is null || !remoteModeGate.IsRemote;
        // The null-forgiving operator only quiets the compiler; the property stays null when no
        // state is passed, which the check below and the null-conditional accessors handle.
        RemoteSession = remoteSession!;

        if (RemoteSession is not null)
        {
            RemoteSession.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(RemoteSessionPresentationState.WritesEnabled))
                {
                    OnPropertyChanged(nameof(WritesEnabled));
                }

                if (args.PropertyName == nameof(RemoteSessionPresentationState.StatusText))
                {
                    OnPropertyChanged(nameof(RemoteStatusText));
                }
            };
        }

        // Each hub event only restarts a short timer; the actual reload happens in the Debounce
        // methods.
        if (liveSession is not null)
        {
            liveSession.TrackChanged += _ => DebounceTrackRefresh();
            // The playlist id is carried through so the editor reloads only when it shows that
            // playlist.
            liveSession.PlaylistChanged += change => DebouncePlaylistRefresh(change.PlaylistId);
            liveSession.SessionChanged += _ => DebounceSessionRefresh();
        }

        // Initialize theme selection
        _selectedTheme = _themeService.CurrentTheme;
        _themeService.ThemeChanged += (_, name) =>
        {
            StatusText = $"Theme: {name}";
        };
        // Backing fields are assigned directly here, so the generated OnSelectedThemeChanged hook
        // does not run and the current theme is not re-applied during construction.
        _statusText = $"Theme: {_themeService.CurrentTheme}";

        // Initialize playback context for the auto-advance DJ to query when a track ends.
        Playback.GetDefaultPlayContext = () =>
        {
            // Falls back to the first library track when nothing is selected.
            var selected = Library.SelectedTrack ?? Library.Tracks.FirstOrDefault();
            if (selected == null)
            {
                // With an empty library, the context is no track, an empty list and index -1.
                return (null, Array.Empty<TrackViewModel>(), -1);
            }

            var idx = Library.Tracks.IndexOf(selected);
            return (selected, Library.Tracks, idx);
        };

        // Subscribe to connectivity service for offline status
        _connectivityService.EffectiveConnectivityChanged += OnEffectiveConnectivityChanged;
        // Seeds the offline state at startup, because the event above fires only on later changes.
        UpdateOfflineStatus(!_connectivityService.IsEffectivelyOnline);
    }

    private void OnEffectiveConnectivityChanged(bool isOnline)
    {
        // The update is queued on the UI thread so that bound properties change there, whatever
        // thread raises the event.
        global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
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

        // Show appropriate text based on whether user forced offline mode
        if (_connectivityService.IsOfflineModeForced)
        {
            // A user-forced offline state reads "Offline Mode"; lost connectivity reads "Offline".
            OfflineStatusText = "Offline Mode";
        }
        else
        {
            OfflineStatusText = "Offline";
        }
    }

    /// <summary>
    /// Coalesces bursts of track events: events at 0 ms and 100 ms cancel the first wait, so a
    /// single library refresh runs about 150 ms after the last event.
    /// </summary>
    private async void DebounceTrackRefresh()
    {
        _trackRefreshCts?.Cancel();
        // The local copy keeps this call waiting on its own token even after a newer call replaces
        // the field.
        var cts = _trackRefreshCts = new CancellationTokenSource();
        try
        {
            await Task.Delay(150, cts.Token);
            await RunOnUiAsync(() => Library.RefreshAfterMetadataChangeAsync());
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer hub event.
        }
        catch
        {
            // Hub event handling is best-effort; the next refresh will recover.
        }
    }

    /// <summary>
    /// Reloads the playlist list after a debounce and reloads the editor only if it is showing the
    /// changed playlist.
    /// </summary>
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

                // The list is loaded first, and the editor's tracks are refreshed only for a
                // matching id.
                if (PlaylistEditor.PlaylistId == playlistId)
                {
                    await PlaylistEditor.LoadTracksAsync();
                }
            });
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer hub event.
        }
        catch
        {
            // Hub event handling is best-effort; the next refresh will recover.
        }
    }

    /// <summary>
    /// Reloads the queue and then the playback context label once session events stop arriving for
    /// 150 ms.
    /// </summary>
    private async void DebounceSessionRefresh()
    {
        _sessionRefreshCts?.Cancel();
        var cts = _sessionRefreshCts = new CancellationTokenSource();
        try
        {
            await Task.Delay(150, cts.Token);
            await RunOnUiAsync(async () =>
            {
                await Queue.LoadAsync();
                await Playback.RefreshContextLabelAsync();
            });
        }
        catch (OperationCanceledException)
        {
            // Superseded by a newer hub event.
        }
        catch
        {
            // Hub event handling is best-effort; the next refresh will recover.
        }
    }

    /// <summary>
    /// Runs the action inline when already on the UI thread; otherwise it posts the action and
    /// returns a task that completes when the posted work finishes.
    /// </summary>
    private static Task RunOnUiAsync(Func<Task> action)
    {
        if (global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            return action();
        }

        // Asynchronous continuations keep the awaiting code from resuming inline inside SetResult
        // on the UI thread.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        global::Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                await action();
                completion.SetResult();
            }
            catch (Exception ex)
            {
                // Failures reach the awaiting Debounce method, whose catch-all swallows them.
                completion.SetException(ex);
            }
        });

        return completion.Task;
    }

    /// <summary>
    /// Gets all available themes for the selector.
    /// </summary>
    public IReadOnlyList<ThemeInfo> AvailableThemes => _themeService.AvailableThemes;

    /// <summary>
    /// Gets the currently selected theme as a ThemeInfo object.
    /// Used by the theme selector UI.
    /// </summary>
    public ThemeInfo? SelectedThemeItem
    {
        // Returns null when the selected key matches no available theme.
        get => AvailableThemes.FirstOrDefault(t => t.Key == SelectedTheme);
        set
        {
            // A null selection is ignored, so clearing the selector does not clear the theme.
            if (value != null)
            {
                SelectedTheme = value.Key;
            }
        }
    }

    partial void OnSelectedThemeChanged(string value)
    {
        // The theme is applied first, and then the selector item is re-raised so the UI shows the
        // new key.
        _themeService.ApplyTheme(value);
        // Raise property changed for SelectedThemeItem
        OnPropertyChanged(nameof(SelectedThemeItem));
    }

    [RelayCommand]
    private void CycleTheme()
    {
        var themes = _themeService.AvailableThemes;
        var currentIndex = themes.ToList().FindIndex(t => t.Key == _themeService.CurrentTheme);
        // With three themes and the current one at index 2, (2 + 1) % 3 = 0 wraps to the first; if
        // the current key is not found, -1 + 1 gives index 0.
        var nextIndex = (currentIndex + 1) % themes.Count;
        var nextTheme = themes[nextIndex];
        // Assigning the property triggers OnSelectedThemeChanged, which applies the theme.
        SelectedTheme = nextTheme.Key;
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
}
