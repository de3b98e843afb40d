using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// Shared data-load logic for the playlist view models, and the row commands both front ends run
/// alike (play, play the favorites, rename, delete). Each derived class supplies the platform
/// parts: the track rows it plays, how it asks for a name, and what follows a rename or delete.
/// </summary>
public abstract partial class PlaylistsViewModelBase : ObservableObject
{
    private readonly IPlaylistService _playlistService;
    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly IPromptToPlaylistService _promptToPlaylistService;
    private readonly IFavoritesPlaylistService _favoritesService;
    private readonly INotificationService _notifications;
    private readonly IConfirmationDialogService _confirmation;
    private bool _isPromptBusy;

    [ObservableProperty] private int _favoritesPlaylistId;

    protected PlaylistsViewModelBase(
        IPlaylistService playlistService,
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        IPromptToPlaylistService promptToPlaylistService,
        IFavoritesPlaylistService favoritesService,
        INotificationService notifications,
        IConfirmationDialogService confirmation)
    {
        _playlistService = playlistService;
        _contextFactory = contextFactory;
        _promptToPlaylistService = promptToPlaylistService;
        _favoritesService = favoritesService;
        _notifications = notifications;
        _confirmation = confirmation;
    }

    public ObservableCollection<PlaylistSummaryViewModel> Playlists { get; } = [];

    [ObservableProperty]
    public partial string PromptText { get; set; } = string.Empty;

    /// <summary>
    /// True while a prompt-generated playlist is being interpreted + filled.
    /// </summary>
    public bool IsPromptBusy
    {
        get => _isPromptBusy;
        private set => SetProperty(ref _isPromptBusy, value);
    }

    [ObservableProperty]
    public partial string PromptStatus { get; private set; } = string.Empty;

    /// <summary>
    /// Raised after a prompt-generated playlist is saved, so the shell can jump
    /// into that playlist's editor.
    /// </summary>
    public event Action<int>? PlaylistEditorRequested;

    protected void RequestPlaylistEditor(int playlistId) =>
        PlaylistEditorRequested?.Invoke(playlistId);

    /// <summary>
    /// Clears the playlist-summary collection. Called from
    /// <see cref="LoadPlaylistsAsync"/> before the loaded rows are added.
    /// </summary>
    protected void ClearPlaylistSummaries() => Playlists.Clear();

    /// <summary>
    /// Appends a single summary row to the collection. Called
    /// once per row by <see cref="LoadPlaylistsAsync"/>.
    /// </summary>
    protected void AddPlaylistSummary(PlaylistSummaryData summary) =>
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
    /// The "refresh favourites" post-pass after <see cref="LoadPlaylistsAsync"/> has filled the
    /// collection: Favorites has its own row, so it leaves the list and its id is kept.
    /// </summary>
    private async Task RefreshFavoritesAfterLoadAsync()
    {
        var favorites = await _favoritesService.GetOrCreateFavoritesPlaylistAsync();
        FavoritesPlaylistId = favorites.Id;
        var row = Playlists.FirstOrDefault(p => p.Id == favorites.Id);
        if (row is not null)
            Playlists.Remove(row);
        await OnFavoritesRowTakenAsync(favorites.Id, row);
    }

    /// <summary>Called with the Favorites row taken out of the list (null when it wasn't there).</summary>
    protected virtual Task OnFavoritesRowTakenAsync(int favoritesId, PlaylistSummaryViewModel? row) =>
        Task.CompletedTask;

    /// <summary>How long the playlist notices stay up, in milliseconds.</summary>
    protected virtual int NoticeDurationMs => 3000;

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
            .Select(pt => pt.Track)
            .ToList();
        if (tracks.Count == 0)
        {
            _notifications.Show("This playlist has no tracks.", NotificationType.Warning, NoticeDurationMs);
            return;
        }

        await PlayFromFirstTrackAsync(tracks, playlistId);
    }

    /// <summary>Hands the playlist's tracks, in order, to the platform's player from the first one.</summary>
    protected abstract Task PlayFromFirstTrackAsync(IReadOnlyList<Track> tracks, int playlistId);

    [RelayCommand]
    private async Task RenamePlaylistAsync(int playlistId)
    {
        if (Playlists.FirstOrDefault(p => p.Id == playlistId) is not { } row)
            return;
        var name = (await AskForNameAsync("Rename Playlist", "Enter a new name:", row.Name))?.Trim() ?? string.Empty;
        if (name.Length == 0 || name == row.Name)
            return;
        await _playlistService.RenamePlaylistAsync(playlistId, name, row.Description);
        await OnPlaylistRenamedAsync(row, name);
    }

    /// <summary>Asks the user for a name (title, prompt, current value); null when nothing was given.</summary>
    protected abstract Task<string?> AskForNameAsync(string title, string message, string? current);

    /// <summary>Shows a rename that has been saved.</summary>
    protected abstract Task OnPlaylistRenamedAsync(PlaylistSummaryViewModel row, string name);

    [RelayCommand]
    private async Task DeletePlaylistAsync(int playlistId)
    {
        if (Playlists.FirstOrDefault(p => p.Id == playlistId) is not { } row)
            return;
        if (!await _confirmation.ConfirmAsync($"Delete the playlist '{row.Name}'?", "Delete Playlist"))
            return;
        await _playlistService.DeletePlaylistAsync(playlistId);
        await OnPlaylistDeletedAsync(row);
    }

    /// <summary>Shows a delete that has been saved.</summary>
    protected abstract Task OnPlaylistDeletedAsync(PlaylistSummaryViewModel row);

    protected async Task LoadPlaylistsAsync()
    {
        var all = await _playlistService.GetAllPlaylistsAsync();

        await using var context = await _contextFactory.CreateDbContextAsync();
        // Linked ids are read once into a set, so each row's lookup needs no further query.
        var linkedSet = await context.SpotifyPlaylistLinks
            .AsNoTracking()
            .Select(link => link.PlaylistId)
            .ToHashSetAsync();

        // Clearing comes after both awaits, so the old rows stay visible until the new data is
        // ready. If a load fails, the collection is left as it was.
        ClearPlaylistSummaries();
        foreach (var playlist in all)
        {
            AddPlaylistSummary(new PlaylistSummaryData(
                playlist.Id,
                playlist.Name,
                linkedSet.Contains(playlist.Id),
                playlist.Description,
                playlist.AiGeneratedDescription,
                playlist.SummaryTrackCount ?? playlist.Tracks.Count,
                playlist.LastPlayedAt,
                playlist.PlaylistType));
        }

        // Runs only after every row has been added.
        await RefreshFavoritesAfterLoadAsync();
    }

    /// <summary>
    /// The platform-shared body of a prompt-to-playlist generation.
    /// </summary>
    protected async Task GenerateFromPromptCoreAsync()
    {
        // Returns without calling the service when the prompt is blank or a run is in progress.
        // IsPromptBusy is set before the first await, so a second call made during that await is
        // dropped here.
        if (string.IsNullOrWhiteSpace(PromptText) || IsPromptBusy)
        {
            return;
        }

        IsPromptBusy = true;
        PromptStatus = "Interpreting…";

        try
        {
            var result = await _promptToPlaylistService.CreateFromPromptAsync(
                PromptText);

            PromptStatus = result.Status switch
            {
                PromptToPlaylistStatus.Generated => $"Generating '{result.PlaylistName}'…",
                PromptToPlaylistStatus.Unavailable => result.Message ?? "No AI provider is configured for prompt-based playlists.",
                PromptToPlaylistStatus.NoInterpretation => result.Message ?? "Couldn't interpret that prompt. Try describing the vibe, genres, or artists.",
                _ => result.Message ?? "Something went wrong generating the playlist.",
            };

            if (result.Status == PromptToPlaylistStatus.Generated)
            {
                // The prompt is cleared only on success, so a failed prompt can be edited and
                // retried.
                PromptText = string.Empty;
                // Reloads before raising the editor request, so the new playlist is already in the
                // list when the shell opens it.
                await LoadPlaylistsAsync();
                // The editor is requested only when the service returned an id.
                if (result.PlaylistId is { } playlistId)
                {
                    RequestPlaylistEditor(playlistId);
                }
            }
        }
        catch (Exception ex)
        {
            // Failures are shown as status text rather than passed on to the caller.
            PromptStatus = $"Error: {ex.Message}";
        }
        finally
        {
            // Runs on every path, so a failed call never leaves the prompt locked.
            IsPromptBusy = false;
        }
    }

    /// <summary>
    /// One loaded playlist row handed to the derived class.
    /// </summary>
    protected sealed record PlaylistSummaryData(
        int Id,
        string Name,
        bool IsSpotifyLinked,
        string? Description,
        string? AiGeneratedDescription,
        int TrackCount,
        DateTime? LastPlayedAt,
        string PlaylistType);
}
