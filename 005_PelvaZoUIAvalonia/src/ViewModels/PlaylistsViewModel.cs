using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// The playlist browser: the playlists with their summaries, the Favorites row, and the commands
/// that play, open, rename, delete and create playlists.
/// </summary>
public partial class PlaylistsViewModel : PlaylistsViewModelBase
{
    private readonly IPlaylistService _playlistService;
    private readonly IFavoritesPlaylistService _favoritesService;
    private readonly PlaybackControlsViewModel _playback;
    private readonly INotificationService _notifications;
    private readonly IConfirmationDialogService _confirmation;

    [ObservableProperty] private int _favoritesPlaylistId;
    [ObservableProperty] private int _favoritesTrackCount;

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
        // A playlist made from a prompt opens in the editor like one the user picked.
        PlaylistEditorRequested += OpenPlaylistEditor;
    }

    public ObservableCollection<PlaylistSummaryViewModel> Playlists { get; } = [];

    /// <summary>Raised with a playlist id for the shell to load it into the editor and show it.</summary>
    public event EventHandler<int>? PlaylistEditRequested;

    /// <summary>Raised with a dynamic playlist's id for the shell to open its generation settings.</summary>
    public event EventHandler<int>? EditDynamicPlaylistRequested;

    /// <summary>
    /// Asks the user for a text (title, prompt, current value); the view assigns it. While unset,
    /// the commands that need a name do nothing.
    /// </summary>
    public Func<string, string, string?, Task<string?>>? PromptForText { get; set; }

    [RelayCommand]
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
            PlaylistType = summary.PlaylistType,
            IsDynamic = summary.PlaylistType == "dynamic"
        });

    /// <summary>
    /// The Favorites playlist is shown as its own row, so it is taken out of the list and its id
    /// and size kept for that row.
    /// </summary>
    protected override async Task RefreshFavoritesAfterLoadAsync()
    {
        var favorites = await _favoritesService.GetOrCreateFavoritesPlaylistAsync();
        FavoritesPlaylistId = favorites.Id;
        var row = Playlists.FirstOrDefault(p => p.Id == favorites.Id);
        if (row is not null)
            Playlists.Remove(row);
        FavoritesTrackCount = row?.TrackCount ?? (await _playlistService.GetPlaylistTracksAsync(favorites.Id)).Count;
    }

    [RelayCommand]
    private Task GenerateFromPrompt() => GenerateFromPromptCoreAsync();

    [RelayCommand]
    private void OpenPlaylistEditor(int playlistId) => PlaylistEditRequested?.Invoke(this, playlistId);

    [RelayCommand]
    private void OpenEditDynamicPlaylist(int playlistId) => EditDynamicPlaylistRequested?.Invoke(this, playlistId);

    [RelayCommand]
    private Task PlayPlaylist(int playlistId) => PlayPlaylistAsync(playlistId);

    [RelayCommand]
    private async Task PlayFavoritesAsync()
    {
        var favorites = await _favoritesService.GetOrCreateFavoritesPlaylistAsync();
        await PlayPlaylistAsync(favorites.Id);
    }

    /// <summary>Plays a playlist from its first track; an empty playlist is reported and not played.</summary>
    private async Task PlayPlaylistAsync(int playlistId)
    {
        var tracks = (await _playlistService.GetPlaylistTracksAsync(playlistId))
            .OrderBy(pt => pt.Position)
            .Select(pt => new TrackViewModel(pt.Track))
            .ToList();
        if (tracks.Count == 0)
        {
            _notifications.Show("This playlist has no tracks.", NotificationType.Warning, 2500);
            return;
        }

        await _playback.PlayTrackInPlaylistAsync(tracks[0], tracks, 0, playlistId);
    }

    [RelayCommand]
    private async Task CreatePlaylistAsync()
    {
        if (PromptForText is null)
            return;
        var name = await PromptForText("New Playlist", "Enter playlist name:", null);
        if (string.IsNullOrWhiteSpace(name))
            return;

        var playlist = await _playlistService.CreatePlaylistAsync(name.Trim());
        await LoadAsync();
        OpenPlaylistEditor(playlist.Id);
    }

    [RelayCommand]
    private async Task RenamePlaylistAsync(int playlistId)
    {
        var row = Playlists.FirstOrDefault(p => p.Id == playlistId);
        if (row is null || PromptForText is null)
            return;
        var name = await PromptForText("Rename Playlist", "Enter a new name:", row.Name);
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == row.Name)
            return;

        await _playlistService.RenamePlaylistAsync(playlistId, name.Trim(), row.Description);
        row.Name = name.Trim();
    }

    [RelayCommand]
    private async Task DeletePlaylistAsync(int playlistId)
    {
        var row = Playlists.FirstOrDefault(p => p.Id == playlistId);
        if (row is null)
            return;
        if (!await _confirmation.ConfirmAsync($"Delete the playlist '{row.Name}'?", "Delete Playlist"))
            return;

        await _playlistService.DeletePlaylistAsync(playlistId);
        Playlists.Remove(row);
        _notifications.Show($"Deleted \"{row.Name}\"", NotificationType.Success, 2500);
    }
}
