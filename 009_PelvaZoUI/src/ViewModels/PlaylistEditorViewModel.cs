/*
 * Holds one playlist for editing, shows its tracks in order, exports it to M3U or PLS, and
 * re-syncs it from Spotify. LoadPlaylist must run before LoadTracksAsync, because the track query
 * and the exports all use the PlaylistId it sets. The export commands share ExportAsync, which
 * asks for a file path and then runs the given export. A Spotify resync reloads the tracks only
 * when the connector reports a change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.ViewModels;

/// <summary>
/// The playlist loaded for editing: its tracks, export to M3U / PLS, and a new sync of a playlist
/// imported from Spotify.
/// </summary>
public partial class PlaylistEditorViewModel : PlaylistEditorViewModelBase
{
    private readonly IPlaylistService _playlistService;
    private readonly IPlaylistImportExportService _importExport;
    private readonly ISpotifyConnectorService _spotify;
    private readonly INotificationService _notifications;

    public PlaylistEditorViewModel(
        IPlaylistService playlistService,
        IPlaylistImportExportService importExport,
        ISpotifyConnectorService spotify,
        INotificationService notifications)
    {
        _playlistService = playlistService;
        _importExport = importExport;
        _spotify = spotify;
        _notifications = notifications;
    }

    public ObservableCollection<TrackViewModel> Tracks { get; } = [];

    /// <summary>Makes the playlist the one being edited; its tracks are read by <see cref="LoadTracksAsync"/>.</summary>
    public void LoadPlaylist(int playlistId, string name, string? description, bool isDynamic)
    {
        PlaylistId = playlistId;
        PlaylistName = name;
        EditablePlaylistName = name;
        Description = description;
        IsDynamic = isDynamic;
        // The previous playlist's tracks are cleared at once, so they are not shown while this
        // playlist's tracks are being read.
        Tracks.Clear();
    }

    public async Task LoadTracksAsync()
    {
        var tracks = await _playlistService.GetPlaylistTracksAsync(PlaylistId);
        // The list is cleared again after the await, so two overlapping loads cannot both append
        // their tracks.
        Tracks.Clear();
        // Tracks are shown sorted by Position, not in the order the service returns them:
        // positions 3, 1, 2 are shown as 1, 2, 3.
        foreach (var entry in tracks.OrderBy(pt => pt.Position))
            Tracks.Add(new TrackViewModel(entry.Track));
    }

    [RelayCommand]
    private Task ExportM3UAsync() =>
        ExportAsync("M3U Playlist (*.m3u)|*.m3u", ".m3u", path => _importExport.ExportToM3UAsync(PlaylistId, path));

    [RelayCommand]
    private Task ExportPLSAsync() =>
        ExportAsync("PLS Playlist (*.pls)|*.pls", ".pls", path => _importExport.ExportToPLSAsync(PlaylistId, path));

    private async Task ExportAsync(string filter, string extension, Func<string, Task> export)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export Playlist",
            Filter = filter,
            DefaultExt = extension,
            FileName = PlaylistName + extension,
        };
        // ShowDialog returns a nullable bool. Both false and null mean the dialog was cancelled,
        // and then nothing is exported.
        if (dialog.ShowDialog() != true)
            return;
        // An exception from the export stops the method here, so the success notification is never
        // shown for a failed export.
        await export(dialog.FileName);
        _notifications.Show($"Exported to {dialog.FileName}", NotificationType.Success);
    }

    [RelayCommand]
    private async Task ResyncSpotifyPlaylistAsync()
    {
        IsResyncingSpotifyPlaylist = true;
        try
        {
            var result = await _spotify.ResyncPlaylistAsync(PlaylistId, new SpotifyImportOptions());
            SpotifyResyncStatusMessage = result.Message;
            if (result.Changed)
                await LoadTracksAsync();
        }
        catch (Exception ex)
        {
            SpotifyResyncStatusMessage = "Resync failed: " + ex.Message;
        }
        finally
        {
            // The flag is reset in finally, so it is cleared after a failure as well as after a
            // success.
            IsResyncingSpotifyPlaylist = false;
        }
    }
}
