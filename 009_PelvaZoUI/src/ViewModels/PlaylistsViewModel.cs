using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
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
    private readonly IConfirmationDialogService _confirmation;

    [ObservableProperty] private int _favoritesPlaylistId;

    public PlaylistsViewModel(
        IPlaylistService playlistService,
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        IPromptToPlaylistService promptToPlaylistService,
        IFavoritesPlaylistService favoritesService,
        PlaybackControlsViewModel playback,
        INotificationService notifications,
        IConfirmationDialogService confirmation)
        : base(playlistService, contextFactory, promptToPlaylistService)
    {
        _playlistService = playlistService;
        _favoritesService = favoritesService;
        _playback = playback;
        _notifications = notifications;
        _confirmation = confirmation;
    }

    public ObservableCollection<PlaylistSummaryViewModel> Playlists { get; } = [];

    /// <summary>Raised with a dynamic playlist's id so the shell can open its generation settings.</summary>
    public event Action<int>? EditDynamicPlaylistRequested;

    public Task LoadAsync() => LoadPlaylistsAsync();

    protected override void ClearPlaylistSummaries() => Playlists.Clear();

    protected override void AddPlaylistSummary(PlaylistSummaryData summary) =>
        Playlists.Add(new PlaylistSummaryViewModel
        {
            Id = summary.Id,
            Name = summary.Name,
            IsSpotifyLinked = summary.IsSpotifyLinked,
            Description = summary.Description,
            AiGeneratedDescription = summary.AiGeneratedDescription,
            TrackCount = summary.TrackCount,
            LastPlayedAt = summary.LastPlayedAt,
            IsDynamic = summary.PlaylistType == "dynamic",
        });

    /// <summary>Favorites has its own row, so it leaves the list and only its id is kept.</summary>
    protected override async Task RefreshFavoritesAfterLoadAsync()
    {
        var favorites = await _favoritesService.GetOrCreateFavoritesPlaylistAsync();
        FavoritesPlaylistId = favorites.Id;
        if (Playlists.FirstOrDefault(p => p.Id == favorites.Id) is { } row)
            Playlists.Remove(row);
    }

    [RelayCommand]
    private void OpenPlaylistEditor(int playlistId) => RequestPlaylistEditor(playlistId);

    [RelayCommand]
    private async Task OpenFavoritesEditorAsync()
    {
        var favorites = await _favoritesService.GetOrCreateFavoritesPlaylistAsync();
        RequestPlaylistEditor(favorites.Id);
    }

    [RelayCommand]
    private void OpenEditDynamicPlaylist(int playlistId) => EditDynamicPlaylistRequested?.Invoke(playlistId);

    [RelayCommand]
    private Task PlayPlaylistAsync(int playlistId) => PlayFromStartAsync(playlistId);

    [RelayCommand]
    private async Task PlayFavoritesAsync()
    {
        var favorites = await _favoritesService.GetOrCreateFavoritesPlaylistAsync();
        await PlayFromStartAsync(favorites.Id);
    }

    /// <summary>Plays the playlist from its first track; an empty playlist is only reported.</summary>
    private async Task PlayFromStartAsync(int playlistId)
    {
        var tracks = (await _playlistService.GetPlaylistTracksAsync(playlistId))
            .OrderBy(pt => pt.Position)
            .Select(pt => new TrackViewModel(pt.Track))
            .ToList();
        if (tracks.Count == 0)
        {
            _notifications.Show("This playlist has no tracks.", NotificationType.Warning);
            return;
        }

        await _playback.PlayTrackInPlaylistAsync(tracks[0], tracks, 0, playlistId);
    }

    [RelayCommand]
    private async Task RenamePlaylistAsync(int playlistId)
    {
        if (Playlists.FirstOrDefault(p => p.Id == playlistId) is not { } row)
            return;
        var dialog = new InputDialog("Rename Playlist", "Enter a new name:", row.Name) { Owner = Application.Current.MainWindow };
        var name = dialog.ShowDialog() == true ? dialog.InputText.Trim() : string.Empty;
        if (name.Length == 0 || name == row.Name)
            return;
        await _playlistService.RenamePlaylistAsync(playlistId, name, row.Description);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task DeletePlaylistAsync(int playlistId)
    {
        if (Playlists.FirstOrDefault(p => p.Id == playlistId) is not { } row)
            return;
        if (!await _confirmation.ConfirmAsync($"Delete the playlist '{row.Name}'?", "Delete Playlist"))
            return;
        await _playlistService.DeletePlaylistAsync(playlistId);
        await LoadAsync();
    }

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
