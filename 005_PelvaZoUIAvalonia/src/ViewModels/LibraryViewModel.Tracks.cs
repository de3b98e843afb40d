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
using PelvaZo.Services;
using PelvaZo.Data;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class LibraryViewModel : LibraryViewModelBase, PelvaZo.Presentation.Services.ILibraryFollowSurface
{
    private async Task<bool> LoadTracksForFollowAsync(CancellationToken cancellationToken)
    {
        // Each call takes a new version number; only the call still holding the latest number may
        // write Tracks and the status line.
        var loadVersion = ++_libraryTrackLoadVersion;
        var loadedMode = ActiveViewMode;
        LibraryFilter? combinedFilter = null;
        int? totalTrackCount = null;

        // Snapshot search/filter state for this load
        var drillArtist = DrillArtist;
        var drillAlbum = DrillAlbum;
        var drillGenre = DrillGenre;
        var searchText = SearchText;
        var sortOption = SortOption;
        var sortDescending = SortDescending;

        IReadOnlyList<TrackViewModel> trackViewModels;
        var semanticMatchCount = 0;

        if (drillArtist != null && drillAlbum != null)
        {
            // Drilled into an album — load tracks by album+artist
            trackViewModels = await Task.Run(async () =>
            {
                // The caller's token is not passed to the query; cancellation is checked only
                // after the data returns.
                var tracks = await _browseService.GetTracksByAlbumAsync(drillAlbum, drillArtist!, cancellationToken: default);
                return tracks.Select(t => new TrackViewModel(t)).ToList();
            });
        }
        else if (drillGenre != null)
        {
            trackViewModels = await Task.Run(async () =>
            {
                var tracks = await _browseService.GetTracksByGenreAsync(drillGenre, cancellationToken: default);
                return tracks.Select(t => new TrackViewModel(t)).ToList();
            });
        }
        else
        {
            // Normal track list with facet filter
            combinedFilter = MergeFilters(Filter.BuildFilter(), _facetFilter);
            var localFilter = combinedFilter;
            // The display cap applies only with no search text and no active filter. Any search or
            // filter returns every match, so the cap never hides a real result.
            var isUnbounded = string.IsNullOrWhiteSpace(searchText)
                              && (localFilter is null || localFilter.IsEmpty);
            // Zero or a negative TrackDisplayLimit means no cap.
            var searchResultLimit = TrackDisplayLimit <= 0 ? (int?)null : TrackDisplayLimit;
            var displayLimit = isUnbounded ? searchResultLimit : null;

            trackViewModels = await Task.Run(async () =>
            {
                var results = await _browseService.SearchTracksAsync(
                    searchText, localFilter, sortOption, sortDescending, displayLimit, cancellationToken: default);
                semanticMatchCount = results.Count(r => r.IsSemanticMatch);
                return results.Select(r => new TrackViewModel(r.Track)).ToList();
            });

            // The extra count query runs only when the capped list came back full. With a limit of
            // 500 and 500 rows returned, the total, say 12,000, yields "Showing 500 of 12,000
            // tracks".
            if (isUnbounded
                && displayLimit.HasValue
                && trackViewModels.Count >= displayLimit.Value)
            {
                totalTrackCount = await Task.Run(() =>
                    _browseService.GetTotalTrackCountAsync(cancellationToken: default));
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        // A newer load or a view-mode switch while awaiting makes this result stale; returning
        // false leaves the list the newer load produced untouched.
        if (loadVersion != _libraryTrackLoadVersion || loadedMode != ActiveViewMode)
        {
            return false;
        }

        // The temporary track is removed before ReplaceAll so it never survives into the new list.
        RemoveTemporaryTrack();

        Tracks.ReplaceAll(trackViewModels);

        // Mark currently playing track
        if (_playback.CurrentPlayingTrackId is { } playingId)
        {
            // Only the new list is marked; the view models were just built, so none carry a stale
            // playing flag.
            var playingTrack = Tracks.FirstOrDefault(t => t.Id == playingId);
            if (playingTrack is not null)
                playingTrack.IsCurrentlyPlaying = true;
        }

        var hasActiveSearchOrFilter = !string.IsNullOrWhiteSpace(searchText) || (combinedFilter is not null && !combinedFilter.IsEmpty);

        // The truncated message takes precedence; the empty and semantic-match messages apply only
        // when the full result set is shown.
        if (totalTrackCount is int total && Tracks.Count < total)
            StatusMessage = $"Showing {Tracks.Count:N0} of {total:N0} tracks — use search or filters to narrow results";
        else if (Tracks.Count == 0)
            StatusMessage = hasActiveSearchOrFilter
                ? "No tracks match the current search/filter."
                : "Library empty. Use File > Manage Folders to add music.";
        else if (semanticMatchCount > 0)
            StatusMessage = $"{Tracks.Count:N0} track{(Tracks.Count == 1 ? "" : "s")} ({semanticMatchCount} semantic matches)";
        else
            StatusMessage = $"{Tracks.Count:N0} track{(Tracks.Count == 1 ? "" : "s")}";

        // Re-evaluate follow state after the data has settled
        RequestLibraryFollowAsync(true);

        // Update facet sidebar counts
        if (IsFacetSidebarVisible)
        {
            // Detail views leave combinedFilter null, so the sidebar falls back to the primary
            // filter alone.
            var f = combinedFilter ?? Filter.BuildFilter();
            // Not awaited; the sidebar fills in later and cannot delay or fail the load, because
            // RefreshFacetSidebarAsync swallows its own errors.
            _ = RefreshFacetSidebarAsync(f, searchText);
        }

        return true;
    }

    // =========================================================================
    // SWITCH VIEW DATA LOADERS — grid/tree browse modes
    // =========================================================================

    protected override async Task LoadArtistsAsync()
    {
        var searchText = SearchText;
        var filter     = Filter.BuildFilter();
        var artists    = await Task.Run(async () =>
            await _browseService.GetArtistsAsync(searchText, filter));

        ArtistGrid.Artists.Clear();
        foreach (var artist in artists)
        {
            var card = new ArtistCardViewModel
            {
                Name = artist.Name,
                AlbumCount = artist.AlbumCount,
                TrackCount = artist.TrackCount,
                SemanticMatchReason = artist.SemanticMatchReason ?? string.Empty
            };
            ArtistGrid.Artists.Add(card);
            _ = ResolveArtistArtworkAsync(card, artist.SampleFilePath, artist.Name);
        }
        var semanticMatchCount = artists.Count(a => a.IsSemanticMatch);
        StatusMessage = semanticMatchCount > 0
            ? $"{artists.Count} artist{(artists.Count == 1 ? "" : "s")} ({semanticMatchCount} semantic matches)"
            : $"{artists.Count} artist{(artists.Count == 1 ? "" : "s")}";
    }

    protected override async Task LoadAlbumsAsync()
    {
        var searchText   = SearchText;
        var filterArtist = AlbumGrid.FilterArtist;
        var filter       = Filter.BuildFilter();
        var albums       = await Task.Run(async () =>
            await _browseService.GetAlbumsAsync(searchText, filterArtist, filter));

        AlbumGrid.Albums.Clear();
        foreach (var album in albums)
        {
            var card = new AlbumCardViewModel(album);
            AlbumGrid.Albums.Add(card);
            _ = ResolveAlbumArtworkAsync(card, album.SampleFilePath);
        }
        var semanticMatchCount = albums.Count(a => a.IsSemanticMatch);
        StatusMessage = semanticMatchCount > 0
            ? $"{albums.Count} album{(albums.Count == 1 ? "" : "s")} ({semanticMatchCount} semantic matches)"
            : $"{albums.Count} album{(albums.Count == 1 ? "" : "s")}";
    }

    // =========================================================================
    // LIBRARY COMMANDS
    // =========================================================================

    // =========================================================================
    // CONTEXT-MENU PLAY VARIANTS (target right-clicked track, fall back to selection)
    // =========================================================================

    public async Task PlayNowSelectedTracksAsync()
    {
        var ids = GetSelectedTrackIds();
        if (ids.Count == 0) return;
        await _playback.PlayNowFromLibraryAsync(ids);
        await RefreshQueueIfVisibleAsync();
    }

    // =========================================================================
    // QUEUE COMMANDS
    // =========================================================================

    /// <summary>Raised when the user chooses "Show in Library".</summary>
    public event Action<int>? ShowInLibraryRequested;

    /// <summary>Called by the context menu to navigate to a track in the library.</summary>
    public void RequestShowInLibrary(int trackId) => ShowInLibraryRequested?.Invoke(trackId);

    private async Task AutoPlayIfEmptyQueueAsync()
    {
        if (_playback.IsPlaying) return;
        var (_, items) = await _queueService.GetActiveQueueAsync();
        // Exactly one item means the action just queued the first track. In that case, and only
        // while nothing is playing, playback starts on it.
        if (items.Count != 1) return;
        var first = items.FirstOrDefault();
        if (first?.Track is null) return;
        var vm = new TrackViewModel(first.Track);
        await _playback.PlayFromQueueAsync(first.Id, vm);
        await RefreshQueueIfVisibleAsync();
    }

    // =========================================================================
    // FAVORITE COMMANDS
    // =========================================================================

    // =========================================================================
    // CONTEXT-MENU ACTIONS
    // =========================================================================

    /// <summary>Set rating for one or more tracks. Pass null for halfStars to clear.</summary>
    public async Task SetRatingForTracksAsync(IReadOnlyList<int> trackIds, int? halfStars)
    {
        // Ratings are written one at a time in order. A failure stops the loop, and earlier tracks
        // keep their new rating.
        foreach (var id in trackIds)
            await _trackRatingService.SetRatingAsync(id, halfStars);
    }

}
