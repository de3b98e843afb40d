using System.Collections.ObjectModel;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// The playlist editor: the open playlist's tracks in order, with play, move, remove, rename,
/// duplicate clean-up and export.
/// </summary>
public partial class PlaylistEditorViewModel : PlaylistEditorViewModelBase
{
    private readonly IPlaylistService _playlistService;
    private readonly IPlaylistImportExportService _importExport;
    private readonly IDuplicateTrackDetectionService _duplicateDetector;
    private readonly IFileDialogService _fileDialogs;
    private readonly PlaybackControlsViewModel _playback;
    private readonly INotificationService _notifications;
    private readonly ISpotifyConnectorService _spotify;
    private readonly IAiPlaylistCurationService _curation;
    private readonly IPlaylistSessionService _sessions;
    private readonly ObservableCollection<PlaylistTrackViewModel> _tracks = [];

    public PlaylistEditorViewModel(
        IPlaylistService playlistService,
        IPlaylistImportExportService importExport,
        IDuplicateTrackDetectionService duplicateDetector,
        IFileDialogService fileDialogs,
        PlaybackControlsViewModel playback,
        INotificationService notifications,
        ISpotifyConnectorService spotify,
        IAiPlaylistCurationService curation,
        IPlaylistPreferenceLearningService learning,
        ILibraryExpansionRecommendationService expansion,
        ILibraryExpansionRecommendationBackgroundService expansionRunner,
        IPlaylistSessionService sessions)
    {
        _playlistService = playlistService;
        _importExport = importExport;
        _duplicateDetector = duplicateDetector;
        _fileDialogs = fileDialogs;
        _playback = playback;
        _notifications = notifications;
        _spotify = spotify;
        _curation = curation;
        _sessions = sessions;
        TracksView = new DataGridCollectionView(_tracks);
        InitializeLearning(learning, expansion, expansionRunner);
    }

    /// <summary>The rows as the grid shows them; a column sort here means the view is not in playlist order.</summary>
    public DataGridCollectionView TracksView { get; }

    /// <summary>Raised when the user leaves the editor, for the shell to go back to the playlists.</summary>
    public event EventHandler? BackRequested;

    /// <summary>Raised with the playlist id for the shell to open its dynamic-generation settings.</summary>
    public event EventHandler<int>? EditDynamicSettingsRequested;

    public void LoadPlaylist(Playlist playlist) =>
        LoadPlaylist(playlist.Id, playlist.Name, playlist.Description, playlist.PlaylistType == "dynamic");

    public void LoadPlaylist(int id, string name, string? description, bool isDynamic)
    {
        PlaylistId = id;
        PlaylistName = name;
        EditablePlaylistName = name;
        Description = description;
        IsDynamic = isDynamic;
    }

    public async Task LoadTracksAsync()
    {
        if (PlaylistId <= 0)
            return;
        var entries = await _playlistService.GetPlaylistTracksAsync(PlaylistId);
        _tracks.Clear();
        foreach (var entry in entries.OrderBy(e => e.Position))
            _tracks.Add(new PlaylistTrackViewModel(entry));
        ExcludedTrackCount = await _playlistService.GetExcludedTrackCountAsync(PlaylistId);
        await LoadNotesAsync();
        await LoadLearningAsync();
    }

    /// <summary>Plays the playlist from the given track, in playlist order.</summary>
    [RelayCommand]
    private async Task PlayFromTrackAsync(int trackId)
    {
        var rows = _tracks.Select(r => new TrackViewModel(r.Track)).ToList();
        var index = rows.FindIndex(r => r.Id == trackId);
        if (index < 0)
            return;
        await _playback.PlayTrackInPlaylistAsync(rows[index], rows, index, PlaylistId);
    }

    /// <summary>Moves the tracks one place up (-1) or down (1), then reloads the order.</summary>
    public async Task MoveTracksAsync(IReadOnlyCollection<int> trackIds, int direction)
    {
        await _playlistService.MoveTracksAsync(PlaylistId, trackIds, direction);
        await LoadTracksAsync();
    }

    public async Task RemoveTracksAsync(IReadOnlyCollection<int> trackIds)
    {
        await _playlistService.RemoveTracksAsync(PlaylistId, trackIds);
        await LoadTracksAsync();
        _notifications.Show($"Removed {trackIds.Count} track{(trackIds.Count == 1 ? "" : "s")} from \"{PlaylistName}\"",
            NotificationType.Success, 2500);
    }

    [RelayCommand]
    private async Task SavePlaylistNameAsync()
    {
        var name = EditablePlaylistName?.Trim();
        if (string.IsNullOrEmpty(name) || name == PlaylistName)
            return;
        await _playlistService.RenamePlaylistAsync(PlaylistId, name, Description);
        PlaylistName = name;
    }

    /// <summary>Removes the later copy of every pair of tracks the duplicate check finds in this playlist.</summary>
    [RelayCommand]
    private async Task RemoveDuplicatesAsync()
    {
        var pairs = await _duplicateDetector.FindIntraPlaylistDuplicatesAsync(PlaylistId);
        var ids = pairs.Select(p => p.RemoveTrackId).Distinct().ToList();
        if (ids.Count == 0)
        {
            _notifications.Show("No duplicates found.", NotificationType.Info, 2500);
            return;
        }
        await RemoveTracksAsync(ids);
    }

    [RelayCommand]
    private Task ExportM3UAsync() => ExportAsync("m3u", _importExport.ExportToM3UAsync);

    [RelayCommand]
    private Task ExportPLSAsync() => ExportAsync("pls", _importExport.ExportToPLSAsync);

    private async Task ExportAsync(string format, Func<int, string, CancellationToken, Task> export)
    {
        var path = await _fileDialogs.SaveFileAsync($"Export \"{PlaylistName}\" as {format.ToUpperInvariant()}",
            format, [$"*.{format}"]);
        if (string.IsNullOrEmpty(path))
            return;
        await export(PlaylistId, path, CancellationToken.None);
        _notifications.Show($"Exported \"{PlaylistName}\" as {format.ToUpperInvariant()}.", NotificationType.Success, 3000);
    }

    /// <summary>Brings a Spotify-linked playlist in line with its Spotify source.</summary>
    [RelayCommand]
    private async Task ResyncSpotifyPlaylistAsync()
    {
        IsResyncingSpotifyPlaylist = true;
        try
        {
            var result = await _spotify.ResyncPlaylistAsync(PlaylistId, new SpotifyImportOptions { PlaylistNameOverride = PlaylistName });
            SpotifyResyncStatusMessage = result.Message;
            if (result.Changed)
                await LoadTracksAsync();
        }
        catch (Exception ex)
        {
            SpotifyResyncStatusMessage = $"Re-sync failed: {ex.Message}";
        }
        finally
        {
            IsResyncingSpotifyPlaylist = false;
        }
    }

    /// <summary>
    /// Starts the playlist's playback session afresh: its played tracks are cleared and, with
    /// shuffle on, a new shuffle order is drawn.
    /// </summary>
    [RelayCommand]
    private async Task StartOverAsync()
    {
        await _sessions.ResetSessionAsync(PlaylistId, _playback.ShuffleEnabled);
        _notifications.Show($"Started \"{PlaylistName}\" over.", NotificationType.Success, 2500);
    }

    [RelayCommand]
    private void Back() => BackRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void EditDynamicSettings() => EditDynamicSettingsRequested?.Invoke(this, PlaylistId);
}
