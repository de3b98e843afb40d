/*
 * Handles track-level actions in the library view: it refreshes the now-playing highlight, loads
 * genre, mood and folder browse data and sidebar facets through the browse service on a background
 * task, and runs commands that play, queue, favorite, rate and reveal tracks. Batch commands get
 * their targets from GetSelectedTrackIds, which checks the context-menu ids first, then checked
 * rows, then the single selected track. Single-track play commands go through
 * TryHandleQueueContextSwitch first. Queue commands all end with a queue refresh, a flash, a
 * notification and AutoPlayIfEmptyQueueAsync. ContextTrackIds and ContextAllFavorite are shared
 * state: assigning the ids resets the flag.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Win32;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Domain.Enums;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Presentation.Services;
using PelvaZo.UI.ViewModels;
using PelvaZo.UI.Services;
using PelvaZo.Services;
using PelvaZo.Data;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.ViewModels;

public partial class LibraryViewModel : LibraryViewModelBase<TrackViewModel>, PelvaZo.Presentation.Services.ILibraryFollowSurface
{
    /// <summary>Flip IsCurrentlyPlaying bit on every TrackViewModel in the
    /// current list, without rebuilding.</summary>
    private void UpdateNowPlayingHighlight()
    {
        // Every row's flag is rewritten in one pass, so the row that was highlighted before is
        // cleared while the new one is set.
        var playingId = _playback.CurrentPlayingTrackId;
        foreach (var t in Tracks)
            t.IsCurrentlyPlaying = t.Id == playingId;
    }

    // =========================================================================
    // SWITCH VIEW DATA LOADERS — grid/tree browse modes
    // =========================================================================

    protected override async Task LoadGenresAsync()
    {
        // SearchText is copied to a local before the background hop, so the query uses the text as
        // it was when loading began.
        var searchText = SearchText;
        var facets     = await Task.Run(async () =>
            await _browseService.GetGenreFacetsAsync(searchText));

        GenreTree.Load(facets);
        // Semantic matches are reported apart from the total. For example, 3 facets with 1
        // semantic gives "3 genre results (1 semantic matches)", and 1 facet with none gives "1
        // genre result".
        var semanticMatchCount = facets.Count(f => f.IsSemanticMatch);
        StatusMessage = semanticMatchCount > 0
            ? $"{facets.Count} genre result{(facets.Count == 1 ? "" : "s")} ({semanticMatchCount} semantic matches)"
            : $"{facets.Count} genre result{(facets.Count == 1 ? "" : "s")}";
    }

    protected override async Task LoadMoodsAsync()
    {
        var searchText = SearchText;
        // Mirrors the genre loader but feeds MoodBrowse and uses "mood" in the status text.
        var facets     = await Task.Run(async () =>
            await _browseService.GetMoodFacetsAsync(searchText));

        MoodBrowse.Load(facets);
        var semanticMatchCount = facets.Count(f => f.IsSemanticMatch);
        StatusMessage = semanticMatchCount > 0
            ? $"{facets.Count} mood result{(facets.Count == 1 ? "" : "s")} ({semanticMatchCount} semantic matches)"
            : $"{facets.Count} mood result{(facets.Count == 1 ? "" : "s")}";
    }

    protected override async Task LoadLocationsAsync()
    {
        // Unlike the genre and mood loaders, the folder tree is fetched without the search text.
        var nodes = await Task.Run(async () => await _browseService.GetFolderTreeAsync());
        LocationTree.LoadFolders(nodes);
    }

    /// <summary>Refresh the facet sidebar with updated counts (async, non-blocking).</summary>
    protected override async Task RefreshFacetSidebarAsync(LibraryFilter filter, string? searchText)
    {
        // Any exception from the facet query or from loading the sidebar is swallowed, so the
        // sidebar keeps whatever it showed before.
        try
        {
            var groups = await Task.Run(async () =>
                await _browseService.GetTrackFacetsAsync(filter, searchText));

            FacetSidebar.LoadFromPrefetched(groups);
        }
        catch (Exception) { /* silently ignore facet load errors */ }
    }

    // =========================================================================
    // LIBRARY COMMANDS
    // =========================================================================

    [RelayCommand]
    public async Task PlayTrackAsync(TrackViewModel track)
    {
        // A true result means the prompt already dealt with the click, either by playing the track
        // inside the queue or by cancelling. Otherwise the current Tracks list becomes the
        // playback context, with the track's position in it.
        if (await TryHandleQueueContextSwitch(track)) return;

        var index = Tracks.IndexOf(track);
        await _playback.PlayTrackAsync(track, Tracks, index);
    }

    // =========================================================================
    // CONTEXT-MENU PLAY VARIANTS (target right-clicked track, fall back to selection)
    // =========================================================================

    /// <summary>Play Now: interrupt playback with the right-clicked track (or current selection).</summary>
    [RelayCommand]
    public async Task PlayNowTrackAsync(TrackViewModel? track)
    {
        // A null argument, as from a keyboard shortcut, falls back to the grid's selected track.
        var target = track ?? SelectedTrack;
        if (target is null) return;
        if (await TryHandleQueueContextSwitch(target)) return;
        await _playback.PlayTrackAsync(target, Tracks, Tracks.IndexOf(target));
    }

    public async Task PlayNowSelectedTracksAsync()
    {
        // Unlike the single-track variant, this skips the queue-abandon prompt and hands all
        // resolved ids straight to the playback service.
        var ids = GetSelectedTrackIds();
        if (ids.Count == 0) return;
        await _playback.PlayNowFromLibraryAsync(ids);
        await RefreshQueueIfVisibleAsync();
    }

    /// <summary>Play Next: insert target track immediately after the current track in the queue.</summary>
    [RelayCommand]
    public async Task PlayNextTrackAsync(TrackViewModel? track)
    {
        var target = track ?? SelectedTrack;
        if (target is null) return;
        // Inserts the track right after the current queue item, then follows the same refresh,
        // flash, notify and auto-play steps as the queue commands.
        await _queueService.InsertNextAsync(target.Id);
        await RefreshQueueIfVisibleAsync();
        _queueViewModel.PulseQueueFlash();
        _notifications.Show($"Playing next: {target.Title}");
        await AutoPlayIfEmptyQueueAsync();
    }

    [RelayCommand]
    public async Task PlayNextSelectedTracksAsync()
    {
        var selected = GetSelectedTrackIds();
        if (selected.Count == 0) return;
        // The notification counts the resolved ids, so a lone SelectedTrack fallback still reads
        // "1 tracks".
        await _queueService.InsertNextBatchAsync(selected);
        await RefreshQueueIfVisibleAsync();
        _queueViewModel.PulseQueueFlash();
        _notifications.Show($"Playing next: {selected.Count} tracks");
        await AutoPlayIfEmptyQueueAsync();
    }

    // =========================================================================
    // QUEUE COMMANDS
    // =========================================================================

    /// <summary>Add a track to the end of the queue.</summary>
    [RelayCommand]
    public async Task QueueTrackAsync(TrackViewModel? track)
    {
        var t = track ?? SelectedTrack;
        if (t is null) return;
        await _queueService.AddTrackAsync(t.Id);
        await RefreshQueueIfVisibleAsync();
        _queueViewModel.PulseQueueFlash();
        _notifications.Show($"Added to queue: {t.Title}");
        await AutoPlayIfEmptyQueueAsync();
    }

    /// <summary>Batch-add selected tracks to queue.</summary>
    [RelayCommand]
    public async Task QueueSelectedTracksAsync()
    {
        var selected = GetSelectedTrackIds();
        if (selected.Count == 0) return;
        await _queueService.AddTracksAsync(selected);
        await RefreshQueueIfVisibleAsync();
        _queueViewModel.PulseQueueFlash();
        _notifications.Show($"Added {selected.Count} tracks to queue");
        await AutoPlayIfEmptyQueueAsync();
    }

    /// <summary>
    /// The first source that exists wins: context ids (copied into a new list), checked rows, then
    /// SelectedTrack. For example, with no context ids, no checked rows and SelectedTrack id 42,
    /// the result is [42]. With none of these, the list is empty and callers return early.
    /// </summary>
    public List<int> GetSelectedTrackIds()
    {
        if (ContextTrackIds is not null)
            return ContextTrackIds.ToList();
        var ids = Tracks.Where(t => t.IsSelected).Select(t => t.Id).ToList();
        if (ids.Count == 0 && SelectedTrack is not null)
            ids.Add(SelectedTrack.Id);
        return ids;
    }

    public IReadOnlyList<int>? ContextTrackIds
    {
        get => _contextTrackIds;
        set
        {
            // Any new id set clears ContextAllFavorite, because a flag left over from an earlier
            // menu would describe other tracks.
            _contextTrackIds = value;
            ContextAllFavorite = null;
        }
    }

    public bool? ContextAllFavorite { get; private set; }

    public void SetContextTrackIds(IReadOnlyList<int>? ids, bool? allFavorite)
    {
        // The order matters here. Assigning the ids resets the flag, so the flag must be written
        // afterwards or it would be lost.
        ContextTrackIds = ids;
        ContextAllFavorite = allFavorite;
    }

    /// <summary>Raised when the user chooses "Show in Library".</summary>
    public event Action<int>? ShowInLibraryRequested;

    /// <summary>Called by the context menu to navigate to a track in the library.</summary>
    public void RequestShowInLibrary(int trackId) => ShowInLibraryRequested?.Invoke(trackId);

    /// <summary>
    /// Returns true when the caller should not play from the library. The dialog appears only if a
    /// queue context is active, the first preferences row (by Id) does not suppress it, and at
    /// least one queue item is Unplayed. A missing preferences row does not suppress it.
    /// </summary>
    private async Task<bool> TryHandleQueueContextSwitch(TrackViewModel track)
    {
        if (!_playback.IsQueueContextActive) return false;

        await using var ctx = await _contextFactory.CreateDbContextAsync();
        var prefs = await ctx.UserPreferences.OrderBy(p => p.Id).FirstOrDefaultAsync();
        if (prefs?.SuppressQueueAbandonPrompt == true) return false;

        var (_, items) = await _queueService.GetActiveQueueAsync();
        var remaining = items.Count(i => i.Status == QueueItemStatus.Unplayed);
        if (remaining == 0) return false;

        var owner = Application.Current.MainWindow;
        var choice = AppDialog.Show(owner, $"You have {remaining} unplayed track{(remaining == 1 ? "" : "s")} in your queue.\n\n" +
            "• Yes — Insert this track into the queue and play it there\n" +
            "• No — Leave the queue and play from the library\n" +
            "• Cancel — Do nothing",
            "Active Queue", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

        // Yes inserts the track into the queue and plays it there. Cancel stops with true. Any
        // other result returns false, so playback leaves the queue and plays from the library.
        if (choice == MessageBoxResult.Yes)
        {
            await _playback.InsertAndPlayInQueueAsync(track.Id, track);
            await RefreshQueueIfVisibleAsync();
            return true;
        }
        if (choice == MessageBoxResult.Cancel) return true;
        return false;
    }

    /// <summary>
    /// Starts playback only when nothing is playing and the active queue holds exactly one item,
    /// counting every status. So adding one track to an empty queue starts it, while a batch of
    /// three added to an empty queue does not.
    /// </summary>
    private async Task AutoPlayIfEmptyQueueAsync()
    {
        if (_playback.IsPlaying) return;
        var (_, items) = await _queueService.GetActiveQueueAsync();
        if (items.Count != 1) return;
        var first = items.FirstOrDefault();
        if (first?.Track is null) return;
        // A new view model is built from the queue item's track entity, and the queue item's own
        // Id is passed rather than the track Id.
        var vm = new TrackViewModel(first.Track);
        await _playback.PlayFromQueueAsync(first.Id, vm);
        await RefreshQueueIfVisibleAsync();
    }

    // =========================================================================
    // FAVORITE COMMANDS
    // =========================================================================

    [RelayCommand]
    public async Task ToggleFavoriteAsync(TrackViewModel? track)
    {
        var t = track ?? SelectedTrack;
        if (t is null) return;

        // The service returns the resulting state, and that state alone chooses the notification
        // wording.
        var nowFavorite = await _trackFavoriteService.ToggleFavoriteAsync(t.Id);
        _notifications.Show(nowFavorite
            ? $"Added to favorites: {t.Title}"
            : $"Removed from favorites: {t.Title}");
    }

    /// <summary>Batch-toggle favorites for all selected tracks. If any selected track is not favorited, favorites all; otherwise unfavorites all.</summary>
    public async Task ToggleSelectedFavoritesAsync()
    {
        var ids = GetSelectedTrackIds();
        if (ids.Count == 0) return;

        // Favorite state is read from both the flat list and the folder-tree tracks, with
        // duplicates removed by Id. Selected ids loaded in neither list have no effect on the
        // decision.
        var allViewModels = Tracks.Where(t => ids.Contains(t.Id))
            .Concat(LocationTree.FolderTracks.Where(t => ids.Contains(t.Id)))
            .DistinctBy(t => t.Id).ToList();

        // A known context-menu favorite state wins over the loaded view models
        var setFavorite = ContextAllFavorite is { } allFav ? !allFav : allViewModels.Any(t => !t.IsFavorite);

        // For example, with three ids, one of them not a favorite, and no context flag, all three
        // are favorited. A context flag of true unfavorites them all regardless of the loaded view
        // models.
        await _trackFavoriteService.SetFavoritesAsync(ids, setFavorite);
        _notifications.Show(setFavorite
            ? $"Added {ids.Count} tracks to favorites"
            : $"Removed {ids.Count} tracks from favorites");
    }

    // =========================================================================
    // CONTEXT-MENU ACTIONS
    // =========================================================================

    [RelayCommand]
    public void RevealInFolderAsync(TrackViewModel? track)
    {
        var target = track ?? SelectedTrack;
        if (target is null) return;
        RevealPathInFolder(target.FilePath);
    }

    public void RevealPathInFolder(string? filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return;
        // The /select switch with the quoted path makes Explorer open the containing folder with
        // the file highlighted. Failures to start the process are ignored.
        try { Process.Start("explorer.exe", $"/select,\"{filePath}\""); } catch { }
    }

    /// <summary>Set rating for one or more tracks. Pass null for halfStars to clear.</summary>
    public async Task SetRatingForTracksAsync(IReadOnlyList<int> trackIds, int? halfStars)
    {
        // Ratings are written one track at a time in order. An empty list does nothing, and a null
        // value clears each rating.
        foreach (var id in trackIds)
            await _trackRatingService.SetRatingAsync(id, halfStars);
    }

    // =========================================================================
    // ARTIST MULTI-CONTEXT
    // =========================================================================
    /// <summary>Full selection of artist cards for context-menu track resolution.</summary>
    public IReadOnlyList<ArtistCardViewModel>? ContextArtists { get; set; }

    private async Task<List<int>> GetArtistTrackIdsAsync(ArtistCardViewModel artist)
    {
        // When the context menu holds a non-empty artist selection, that whole selection is used
        // in place of the clicked card.
        var artists = ContextArtists is { Count: > 0 } ? ContextArtists : new[] { artist };
        var ids = new List<int>();
        var seen = new HashSet<int>();
        foreach (var a in artists)
        {
            var tracks = await _browseService.GetTracksByArtistAsync(a.Name);
            foreach (var t in tracks)
            {
                // HashSet.Add returns false for an id already seen, which keeps the first
                // occurrence and its order. For example, artists with tracks [1,2] and [2,3] give
                // [1,2,3].
                if (seen.Add(t.Id))
                    ids.Add(t.Id);
            }
        }
        return ids;
    }

}
