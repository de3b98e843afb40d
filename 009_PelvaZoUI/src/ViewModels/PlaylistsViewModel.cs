using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.UI.Services;
using PelvaZo.UI.Views;

namespace PelvaZo.UI.ViewModels;

/// <summary>
/// The playlists list with the Favorites playlist kept apart, and the commands its rows and menus
/// run: play, open in the editor, rename, delete and export the favorites.
/// </summary>
public partial class PlaylistsViewModel : PlaylistsViewModelBase
{
    private readonly IPlaylistService _playlistService;
    private readonly IFavoritesPlaylistService _favoritesService;
    private readonly PlaybackControlsViewModel _playback;
    private readonly INotificationService _notifications;

    public PlaylistsViewModel(
        IPlaylistService playlistService,
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        IPromptToPlaylistService promptToPlaylistService,
        IFavoritesPlaylistService favoritesService,
        PlaybackControlsViewModel playback,
        INotificationService notifications,
        IConfirmationDialogService confirmation)
        : base(playlistService, contextFactory, promptToPlaylistService, favoritesService, notifications, confirmation)
    {
        _playlistService = playlistService;
        _favoritesService = favoritesService;
        _playback = playback;
        _notifications = notifications;
    }

    /// <summary>Raised with a dynamic playlist's id so the shell can open its generation settings.</summary>
    public event Action<int>? EditDynamicPlaylistRequested;

    public Task LoadAsync() => LoadPlaylistsAsync();

    [RelayCommand]
    private void OpenPlaylistEditor(int playlistId) => RequestPlaylistEditor(playlistId);

    /// <summary>New Playlist (Ctrl+N): asks for a name, creates the playlist and opens it in the editor.</summary>
    [RelayCommand]
    private async Task CreatePlaylistAsync()
    {
        var name = (await AskForNameAsync("New Playlist", "Enter a name:", null))?.Trim() ?? string.Empty;
        if (name.Length == 0)
            return;
        var playlist = await _playlistService.CreatePlaylistAsync(name);
        await LoadAsync();
        RequestPlaylistEditor(playlist.Id);
    }

    [RelayCommand]
    private async Task OpenFavoritesEditorAsync()
    {
        var favorites = await _favoritesService.GetOrCreateFavoritesPlaylistAsync();
        RequestPlaylistEditor(favorites.Id);
    }

    [RelayCommand]
    private void OpenEditDynamicPlaylist(int playlistId) => EditDynamicPlaylistRequested?.Invoke(playlistId);

    protected override Task PlayFromFirstTrackAsync(IReadOnlyList<Track> tracks, int playlistId)
    {
        var rows = tracks.Select(t => new TrackViewModel(t)).ToList();
        return _playback.PlayTrackInPlaylistAsync(rows[0], rows, 0, playlistId);
    }

    protected override Task<string?> AskForNameAsync(string title, string message, string? current)
    {
        var dialog = new InputDialog(title, message, current ?? string.Empty) { Owner = Application.Current.MainWindow };
        return Task.FromResult<string?>(dialog.ShowDialog() == true ? dialog.InputText : null);
    }

    // A rename or delete reloads the list.
    protected override Task OnPlaylistRenamedAsync(PlaylistSummaryViewModel row, string name) => LoadAsync();

    protected override Task OnPlaylistDeletedAsync(PlaylistSummaryViewModel row) => LoadAsync();

    /// <summary>The parameter is the format and the path separated by '|', e.g. "m3u|C:\x.m3u".</summary>
    [RelayCommand]
    private async Task ExportFavoritesAsync(string formatAndPath)
    {
        var parts = formatAndPath.Split('|', 2);
        if (parts.Length != 2)
            return;
        await _favoritesService.ExportFavoritesAsync(parts[1], parts[0]);
        _notifications.Show($"Favorites exported to {parts[1]}", NotificationType.Success);
    }
}
