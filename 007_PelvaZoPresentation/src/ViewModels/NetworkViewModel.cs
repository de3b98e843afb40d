/*
 * Shows the servers found on the network, loads the track list of the selected server through the
 * library client that matches its protocol, and plays a chosen remote track on the audio player.
 * The server list is updated in two ways: the discovery service pushes changes through its event,
 * and the scan command asks for a list directly. Choosing a server starts a track load. Clearing
 * the choice empties the list. A version counter makes sure that only the newest load can publish
 * its tracks or clear the loading flag.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Presentation.ViewModels;

public partial class NetworkViewModel : ObservableObject
{
    private readonly INetworkDiscoveryService _discoveryService;
    private readonly IEnumerable<INetworkLibraryClient> _libraryClients;
    private readonly IAudioPlayer _audioPlayer;
    private readonly ILogger<NetworkViewModel> _logger;
    private readonly IUiDispatcher _dispatcher;

    [ObservableProperty] private DiscoveredServer? _selectedServer;
    [ObservableProperty] private ObservableCollection<DiscoveredServer> _servers = new();
    [ObservableProperty] private ObservableCollection<RemoteTrack> _remoteTracks = new();
    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private bool _isLoadingTracks;

    /// <summary>
    /// Each load takes the next number. A load whose number no longer matches has been replaced by
    /// a later selection and must not touch the shared state.
    /// </summary>
    private int _loadTracksVersion;

    public string SelectedServerName => SelectedServer?.Name ?? "Select a server";
    /// <summary>
    /// This value is not raised automatically, so every change to RemoteTracks below also raises it
    /// by hand.
    /// </summary>
    public int RemoteTrackCount => RemoteTracks.Count;

    public NetworkViewModel(
        INetworkDiscoveryService discoveryService,
        IEnumerable<INetworkLibraryClient> libraryClients,
        IAudioPlayer audioPlayer,
        ILogger<NetworkViewModel> logger,
        IUiDispatcher dispatcher)
    {
        _discoveryService = discoveryService;
        _libraryClients = libraryClients;
        _audioPlayer = audioPlayer;
        _logger = logger;
        _dispatcher = dispatcher;

        _discoveryService.ServersChanged += OnServersChanged;
    }

    private void OnServersChanged(IReadOnlyList<DiscoveredServer> servers)
    {
        // The update is posted to the UI dispatcher and the task is discarded, so the event raiser
        // does not wait.
        _ = _dispatcher.InvokeAsync(() =>
        {
            // Replacing the whole collection gives bindings one Servers change instead of many
            // item changes.
            Servers = new ObservableCollection<DiscoveredServer>(servers);
            // The flag is read back from the service, so a push during a scan keeps the flag true.
            IsScanning = _discoveryService.IsScanning;
        });
    }

    [RelayCommand]
    private async Task ScanAsync()
    {
        try
        {
            IsScanning = true;
            var servers = await _discoveryService.ScanNowAsync();
            Servers = new ObservableCollection<DiscoveredServer>(servers);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Network scan failed");
        }
        finally
        {
            // This runs on success and failure alike, so a failed scan never leaves the UI stuck
            // in the scanning state.
            IsScanning = false;
        }
    }

    partial void OnSelectedServerChanged(DiscoveredServer? value)
    {
        OnPropertyChanged(nameof(SelectedServerName));
        if (value != null)
        {
            // The load is not awaited, because every exception is caught inside LoadTracksAsync.
            _ = LoadTracksAsync(value);
        }
        else
        {
            RemoteTracks.Clear();
            OnPropertyChanged(nameof(RemoteTrackCount));
        }
    }

    private async Task LoadTracksAsync(DiscoveredServer server)
    {
        var version = ++_loadTracksVersion;
        try
        {
            IsLoadingTracks = true;
            RemoteTracks.Clear();
            OnPropertyChanged(nameof(RemoteTrackCount));

            // The first client with a matching Protocol is used. With no match the list stays
            // empty, and the finally block still clears the loading flag.
            var client = _libraryClients.FirstOrDefault(c => c.Protocol == server.Protocol);
            if (client == null)
            {
                _logger.LogWarning("No client found for protocol {Protocol}", server.Protocol);
                return;
            }

            var tracks = await client.GetTracksAsync(server);
            // Example: selecting A takes version 1 and selecting B takes version 2. When A's
            // tracks arrive, 1 differs from 2, so they are dropped and B's load keeps the flag.
            if (version != _loadTracksVersion) return;
            RemoteTracks = new ObservableCollection<RemoteTrack>(tracks);
            OnPropertyChanged(nameof(RemoteTrackCount));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load tracks from {Server}", server.Name);
        }
        finally
        {
            if (version == _loadTracksVersion)
            {
                IsLoadingTracks = false;
            }
        }
    }

    [RelayCommand]
    private async Task PlayRemoteTrackAsync(RemoteTrack track)
    {
        // The command parameter can arrive null from the binding, in which case nothing plays.
        if (track == null) return;

        try
        {
            // Disable ReplayGain for remote playback
            if (_audioPlayer.SupportsReplayGain)
            {
                // All four gain values are null, so stream playback gets no gain adjustment.
                _audioPlayer.SetReplayGainValues(null, null, null, null, isSequentialAlbumPlay: false);
            }

            await _audioPlayer.PlayAsync(track.StreamUrl, track.ContentType);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to play remote track {Track}", track.Title);
        }
    }
}
