/*
 * Turns the remote session's connection, revocation and playback events into bindable properties
 * and a single status line, and allows writes only while the hub is connected and access is not
 * revoked. The constructor copies the session's current hub state and revoked flag, then
 * subscribes to four session events; Dispose removes those same handlers. When the hub reaches
 * Connected, or the session reports a change, a snapshot is fetched through the client and turned
 * into resume state. Setters raise change notifications for the derived properties they affect,
 * and WritesEnabledChanged fires on each actual hub state change and on revocation.
 */
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.AspNetCore.SignalR.Client;

namespace PelvaZo.Presentation.ViewModels;

public sealed class RemoteSessionPresentationState : ObservableObject, IRemoteWriteGate, IDisposable
{
    private readonly IRemoteSession _session;
    private readonly RemoteClient _client;

    private HubConnectionState _hubState;
    private bool _isRevoked;
    private bool _canResume;
    private string _resumeText = string.Empty;
    private string _playbackMovedText = string.Empty;

    public RemoteSessionPresentationState(IRemoteSession session, RemoteClient client)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _client = client ?? throw new ArgumentNullException(nameof(client));

        // Copying the current values lets a state that existed before subscription show at once;
        // later events overwrite it.
        _hubState = session.HubState;
        _isRevoked = session.IsRevoked;

        session.HubStateChanged += OnHubStateChanged;
        session.PlaybackMoved += OnPlaybackMoved;
        session.SessionChanged += OnSessionChanged;
        session.Revoked += OnRevoked;
    }

    public HubConnectionState HubState
    {
        get => _hubState;
        private set
        {
            // SetProperty returns false for an unchanged value, so a repeated hub state raises no
            // derived notifications and no WritesEnabledChanged.
            if (!SetProperty(ref _hubState, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsConnected));
            OnPropertyChanged(nameof(IsReconnecting));
            // The event carries the recomputed WritesEnabled, which stays false on Connected once
            // access has been revoked.
            OnPropertyChanged(nameof(WritesEnabled)); WritesEnabledChanged?.Invoke(WritesEnabled);
            OnPropertyChanged(nameof(ConnectionState));
            OnPropertyChanged(nameof(StatusText));
        }
    }

    /// <summary>
    /// Revocation overrides the hub state, so a connected but revoked session counts as not
    /// connected.
    /// </summary>
    public bool IsConnected => HubState == HubConnectionState.Connected && !_isRevoked;

    public bool IsReconnecting => HubState == HubConnectionState.Reconnecting;

    public bool WritesEnabled => IsConnected;

    public event Action<bool>? WritesEnabledChanged;

    public RemoteConnectionState ConnectionState
    {
        get
        {
            // Revoked takes precedence over every hub state, and any hub state not listed below
            // maps to Disconnected.
            if (_isRevoked)
            {
                return RemoteConnectionState.Revoked;
            }

            return HubState switch
            {
                HubConnectionState.Connected => RemoteConnectionState.Connected,
                HubConnectionState.Reconnecting => RemoteConnectionState.Reconnecting,
                HubConnectionState.Connecting => RemoteConnectionState.Connecting,
                _ => RemoteConnectionState.Disconnected
            };
        }
    }

    public bool CanResume
    {
        get => _canResume;
        private set => SetProperty(ref _canResume, value);
    }

    public string ResumeText
    {
        get => _resumeText;
        private set
        {
            if (SetProperty(ref _resumeText, value))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    public string PlaybackMovedText
    {
        get => _playbackMovedText;
        private set
        {
            if (SetProperty(ref _playbackMovedText, value))
            {
                OnPropertyChanged(nameof(StatusText));
            }
        }
    }

    /// <summary>
    /// Messages are chosen in priority order: revoked, reconnecting, not connected, playback moved,
    /// resume, then plain connected. PlaybackMovedText is cleared only by ReportRefreshFailure, so
    /// once set it hides the resume text.
    /// </summary>
    public string StatusText
    {
        get
        {
            if (_isRevoked)
            {
                return "Remote access revoked — re-pair this device.";
            }

            if (IsReconnecting)
            {
                return "Reconnecting to remote server…";
            }

            if (HubState != HubConnectionState.Connected)
            {
                return "Remote server disconnected — changes are disabled.";
            }

            if (!string.IsNullOrEmpty(PlaybackMovedText))
            {
                return PlaybackMovedText;
            }

            if (CanResume)
            {
                return ResumeText;
            }

            // A null ServerName falls back to the endpoint's host name.
            return $"Connected to {_session.ServerName ?? _session.Endpoint.Host}.";
        }
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        SessionSnapshotDto snapshot = await _client.GetSessionAsync(cancellationToken).ConfigureAwait(false);
        ApplySnapshot(snapshot);
    }

    private void ApplySnapshot(SessionSnapshotDto snapshot)
    {
        PlaybackCursorDto? cursor = snapshot?.Cursor;
        // A null snapshot or cursor gives false. For example, a cursor with a track id and
        // PositionMs 95000 gives true and "Resume remote playback from 1:35.", while PositionMs 0
        // or no track id gives false and an empty text.
        CanResume = cursor?.CurrentTrackId.HasValue == true && cursor!.PositionMs > 0;
        ResumeText = CanResume
            ? $"Resume remote playback from {TimeSpan.FromMilliseconds(cursor!.PositionMs):m\\:ss}."
            : string.Empty;
        // The CanResume setter does not notify StatusText, so this call covers a change to
        // CanResume alone.
        OnPropertyChanged(nameof(StatusText));
    }

    private async void OnHubStateChanged(HubConnectionState state)
    {
        // The state is stored before any fetch, so the UI reflects the change even if the refresh
        // below fails.
        HubState = state;

        if (state != HubConnectionState.Connected)
        {
            return;
        }

        // HTTP, authentication and cancellation failures are ignored and leave the previous resume
        // state; any other exception clears it through ReportRefreshFailure.
        try
        {
            await InitializeAsync().ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
        }
        catch (RemoteAuthException)
        {
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ReportRefreshFailure(ex);
        }
    }

    /// <summary>
    /// Clears both messages and the resume flag, so while connected StatusText falls back to the
    /// plain connected text.
    /// </summary>
    private void ReportRefreshFailure(Exception ex)
    {
        PlaybackMovedText = string.Empty;
        ResumeText = string.Empty;
        CanResume = false;
        OnPropertyChanged(nameof(StatusText));
    }

    private void OnPlaybackMoved(PlaybackMovedDto moved)
    {
        // A null, empty or whitespace owner name is shown as "another device".
        string owner = string.IsNullOrWhiteSpace(moved.OwnerDeviceName) ? "another device" : moved.OwnerDeviceName;
        PlaybackMovedText = $"Playback moved to {owner}.";
    }

    /// <summary>
    /// The payload is not read; any session change triggers a full snapshot refetch with the same
    /// failure handling as a reconnect.
    /// </summary>
    private async void OnSessionChanged(SessionChangedDto _)
    {
        try
        {
            await InitializeAsync().ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
        }
        catch (RemoteAuthException)
        {
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ReportRefreshFailure(ex);
        }
    }

    /// <summary>
    /// Nothing here resets _isRevoked, so after revocation writes stay disabled whatever the hub
    /// state.
    /// </summary>
    private void OnRevoked(RevokedDto _)
    {
        _isRevoked = true;
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(WritesEnabled)); WritesEnabledChanged?.Invoke(WritesEnabled);
        OnPropertyChanged(nameof(ConnectionState));
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// Only the event handlers are detached; the session and client are not disposed here.
    /// </summary>
    public void Dispose()
    {
        _session.HubStateChanged -= OnHubStateChanged;
        _session.PlaybackMoved -= OnPlaybackMoved;
        _session.SessionChanged -= OnSessionChanged;
        _session.Revoked -= OnRevoked;
    }
}
