using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.UI.Avalonia.Views;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// The playlist browser: the playlists with their summaries, the Favorites row, and the commands
/// that play, open, rename, delete and create playlists.
/// </summary>
public partial class PlaylistsViewModel : PlaylistsViewModelBase
{
    private readonly IPlaylistService _playlistService;
    private readonly PlaybackControlsViewModel _playback;
    private readonly INotificationService _notifications;

    [ObservableProperty] private int _favoritesTrackCount;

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
        _playback = playback;
        _notifications = notifications;
        // A playlist made from a prompt opens in the editor like one the user picked.
        PlaylistEditorRequested += OpenPlaylistEditor;
    }

    /// <summary>Raised with a playlist id for the shell to load it into the editor and show it.</summary>
    public event EventHandler<int>? PlaylistEditRequested;

    /// <summary>Raised with a dynamic playlist's id for the shell to open its generation settings.</summary>
    public event EventHandler<int>? EditDynamicPlaylistRequested;

    /// <summary>
    /// Asks the user for a text (title, prompt, current value): by default a TextInputDialog over
    /// the main window, which nothing else assigned. While unset, the commands that need a name do
    /// nothing.
    /// </summary>
    public Func<string, string, string?, Task<string?>>? PromptForText { get; set; } = static async (title, prompt, current) =>
        MainWindow.Current is { } owner ? await new TextInputDialog(title, prompt, current).ShowDialog<string?>(owner) : null;

    [RelayCommand]
    public Task LoadAsync() => LoadPlaylistsAsync();

    /// <summary>The Favorites row taken out of the list keeps its size for that row.</summary>
    protected override async Task OnFavoritesRowTakenAsync(int favoritesId, PlaylistSummaryViewModel? row) =>
        FavoritesTrackCount = row?.TrackCount ?? (await _playlistService.GetPlaylistTracksAsync(favoritesId)).Count;

    protected override int NoticeDurationMs => 2500;

    [RelayCommand]
    private Task GenerateFromPrompt() => GenerateFromPromptCoreAsync();

    [RelayCommand]
    private void OpenPlaylistEditor(int playlistId) => PlaylistEditRequested?.Invoke(this, playlistId);

    [RelayCommand]
    private void OpenEditDynamicPlaylist(int playlistId) => EditDynamicPlaylistRequested?.Invoke(this, playlistId);

    protected override Task PlayFromFirstTrackAsync(IReadOnlyList<Track> tracks, int playlistId)
    {
        var rows = tracks.Select(t => new TrackViewModel(t)).ToList();
        return _playback.PlayTrackInPlaylistAsync(rows[0], rows, 0, playlistId);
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

    protected override Task<string?> AskForNameAsync(string title, string message, string? current) =>
        PromptForText is null ? Task.FromResult<string?>(null) : PromptForText(title, message, current);

    protected override Task OnPlaylistRenamedAsync(PlaylistSummaryViewModel row, string name)
    {
        row.Name = name;
        return Task.CompletedTask;
    }

    protected override Task OnPlaylistDeletedAsync(PlaylistSummaryViewModel row)
    {
        Playlists.Remove(row);
        _notifications.Show($"Deleted \"{row.Name}\"", NotificationType.Success, NoticeDurationMs);
        return Task.CompletedTask;
    }
}
