using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// Shared data-load logic for the playlist view models. Each derived class
/// exposes its own typed collection and receives every loaded row through
/// <see cref="AddPlaylistSummary"/>.
/// </summary>
public abstract partial class PlaylistsViewModelBase : ObservableObject
{
    private readonly IPlaylistService _playlistService;
    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    private readonly IPromptToPlaylistService _promptToPlaylistService;
    private bool _isPromptBusy;

    protected PlaylistsViewModelBase(
        IPlaylistService playlistService,
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        IPromptToPlaylistService promptToPlaylistService)
    {
        _playlistService = playlistService;
        _contextFactory = contextFactory;
        _promptToPlaylistService = promptToPlaylistService;
    }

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
    /// Clears the derived class's playlist-summary collection. Called from
    /// <see cref="LoadPlaylistsAsync"/> before the loaded rows are added.
    /// </summary>
    protected abstract void ClearPlaylistSummaries();

    /// <summary>
    /// Appends a single summary row to the derived class's collection. Called
    /// once per row by <see cref="LoadPlaylistsAsync"/>.
    /// </summary>
    protected abstract void AddPlaylistSummary(PlaylistSummaryData summary);

    /// <summary>
    /// Triggers the derived class's own "refresh favourites badges" post-pass
    /// after <see cref="LoadPlaylistsAsync"/> has filled the collection.
    /// </summary>
    protected abstract Task RefreshFavoritesAfterLoadAsync();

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
