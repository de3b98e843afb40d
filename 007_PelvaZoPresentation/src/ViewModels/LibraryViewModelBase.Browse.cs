/*
 * Implements the browse actions of the shared library view model: the artist and album loaders,
 * view switching, album drill-down, mood filtering, and the location tree's exclude, rescan and
 * queue actions. Each action sets the drill state and the facet filter first, records a navigation
 * entry, and then reloads through the loaders. Front ends provide the grid fillers, the album
 * artist filter and the queue refresh.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// What both front ends' library view models do to load the artist and album grids, and when the
/// mood chips change or the location tree asks to exclude, rescan or queue a folder; each
/// constructor hands its own browse view models' events to these.
/// </summary>
public abstract partial class LibraryViewModelBase<TTrack>
{
    /// <summary>Reloads the queue view after tracks were queued.</summary>
    protected abstract Task RefreshQueueIfVisibleAsync();

    /// <summary>Fills the front end's artist grid.</summary>
    protected abstract void ShowArtists(IReadOnlyList<ArtistSummary> artists);

    /// <summary>Fills the front end's album grid.</summary>
    protected abstract void ShowAlbums(IReadOnlyList<AlbumSummary> albums);

    /// <summary>The artist the album grid is narrowed to, if any.</summary>
    protected abstract string? AlbumFilterArtist { get; set; }

    protected override async Task LoadArtistsAsync()
    {
        // Search text and filter are read before Task.Run, so the background query uses values
        // taken on the calling thread.
        var searchText = TrackSearchText;
        var filter     = BuildPrimaryFilter();
        var artists    = await Task.Run(async () =>
            await _browseService.GetArtistsAsync(searchText, filter));

        ShowArtists(artists);
        var semanticMatchCount = artists.Count(a => a.IsSemanticMatch);
        // Picks singular or plural, e.g. 1 gives "1 artist", and 12 with 3 semantic hits gives "12
        // artists (3 semantic matches)".
        StatusMessage = semanticMatchCount > 0
            ? $"{artists.Count} artist{(artists.Count == 1 ? "" : "s")} ({semanticMatchCount} semantic matches)"
            : $"{artists.Count} artist{(artists.Count == 1 ? "" : "s")}";
    }

    protected override async Task LoadAlbumsAsync()
    {
        var searchText   = TrackSearchText;
        // The artist narrowing is read along with the search text and filter, so all three come
        // from the same moment.
        var filterArtist = AlbumFilterArtist;
        var filter       = BuildPrimaryFilter();
        var albums       = await Task.Run(async () =>
            await _browseService.GetAlbumsAsync(searchText, filterArtist, filter));

        ShowAlbums(albums);
        var semanticMatchCount = albums.Count(a => a.IsSemanticMatch);
        StatusMessage = semanticMatchCount > 0
            ? $"{albums.Count} album{(albums.Count == 1 ? "" : "s")} ({semanticMatchCount} semantic matches)"
            : $"{albums.Count} album{(albums.Count == 1 ? "" : "s")}";
    }

    /// <summary>
    /// Opening a view from scratch clears the drill-down and the facet filter, and it keeps the
    /// album artist filter only when the target is Albums.
    /// </summary>
    public async Task NavigateToViewAsync(LibraryViewMode mode)
    {
        DrillArtist = null;
        DrillAlbum = null;
        DrillGenre = null;
        // A mood pick's filter belongs to the view it opened; a view picked anew shows everything.
        _facetFilter = null;

        if (mode != LibraryViewMode.Albums)
            AlbumFilterArtist = null;

        PushNavigationEntry(new NavigationEntry(mode, null, ViewModeName(mode)));
        // A new navigation discards the forward history, as in a browser.
        _forwardStack.Clear();
        UpdateNavState();
        ActiveViewMode = mode;
        await RefreshCurrentViewAsync();
    }

    protected async Task NavigateToAlbumTracksAsync(string artist, string title)
    {
        DrillArtist = artist;
        DrillAlbum = title;
        DrillGenre = null;

        // The breadcrumb reflects how the album was reached, e.g. "Artists › Miles Davis › Kind of
        // Blue" while the grid is narrowed to an artist, and "Albums › …" otherwise.
        var label = string.IsNullOrEmpty(AlbumFilterArtist)
            ? $"Albums › {artist} › {title}"
            : $"Artists › {AlbumFilterArtist} › {title}";

        // The drill context "artist|title" is what restoring an entry splits on '|' to set
        // DrillArtist and DrillAlbum again.
        PushNavigationEntry(new NavigationEntry(LibraryViewMode.Albums,
            $"{artist}|{title}", label));
        _forwardStack.Clear();
        UpdateNavState();
        ActiveViewMode = LibraryViewMode.Albums;
        await LoadTracksAsync();
    }

    protected async Task ApplyMoodSelectionAsync(MoodBrowseViewModel moodBrowse)
    {
        var required = moodBrowse.MoodChips
            .Where(m => m.IsRequired).Select(m => m.Value).ToList();
        var excluded = moodBrowse.MoodChips
            .Where(m => m.IsExcluded).Select(m => m.Value).ToList();

        // With any chip required or excluded, the track view opens through the labelled overload,
        // which keeps _facetFilter, unlike the one-argument overload. The label uses the first
        // required mood, then the first excluded one.
        if (required.Count > 0 || excluded.Count > 0)
        {
            _facetFilter = new LibraryFilter
            {
                RequiredMoods = required,
                ExcludedMoods = excluded
            };
            DrillGenre = null;
            DrillArtist = null;
            DrillAlbum = null;
            var moodLabel = required.FirstOrDefault() ?? excluded.FirstOrDefault() ?? "Mood";
            await NavigateToViewAsync(LibraryViewMode.Tracks, $"Mood › {moodLabel}");
        }
        else
        {
            // With no chip set, the filter is dropped and the track list is reloaded in place,
            // without a new history entry.
            _facetFilter = null;
            await LoadTracksAsync();
        }
    }

    protected async Task ToggleFolderExclusionAsync(bool isExcluded, int libraryFolderId, string path)
    {
        // Toggles the current state: an excluded folder is included again and any other folder is
        // excluded.
        if (isExcluded)
        {
            await _browseService.IncludeFolderAsync(libraryFolderId, path);
        }
        else
        {
            await _browseService.ExcludeFolderAsync(libraryFolderId, path);
        }

        // Refresh the location tree to reflect exclusion changes
        await LoadLocationsAsync();
    }

    /// <param name="libraryFolderId">Read inside the try, so a missing folder ends as a rescan
    /// error.</param>
    protected async Task RescanLocationFolderAsync(Func<int> libraryFolderId)
    {
        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;

        IsScanning = true;

        var progress = new Progress<ScanProgress>(p =>
        {
            // Total zero gives 0 and avoids a division by zero; 45 of 180 processed gives 25.
            ScanProgress = p.Total > 0 ? (int)(100.0 * p.Processed / p.Total) : 0;
            ScanStatusDetail =
                $"Rescanning: {p.Processed}/{p.Total}";
            StatusMessage = ScanStatusDetail;
        });

        try
        {
            // The id is read here, so a lookup failure is caught below and shown as a rescan
            // error.
            await _scanner.RescanFolderAsync(
                libraryFolderId(), progress, ct);
            await LoadLocationsAsync();
            _notifications.Show("Rescan complete",
                NotificationType.Success, 3000);
        }
        catch (Exception ex)
        {
            _notifications.Show($"Rescan error: {ex.Message}",
                NotificationType.Error, 3000);
        }
        finally
        {
            // The scan state is reset whether the rescan succeeded, failed or was cancelled.
            IsScanning = false;
            ScanProgress = 0;
            ScanStatusDetail = string.Empty;
            _scanCts = null;
        }
    }

    protected async Task QueueLocationFolderAsync(string path)
    {
        var tracks = await _browseService.GetTracksByFolderAsync(path);
        await _queueService.AddTracksAsync(tracks.Select(t => t.Id));
        await RefreshQueueIfVisibleAsync();
        // The notice names only the folder's last path segment, e.g. "/music/Jazz" gives "Jazz".
        _notifications.Show($"Queued {tracks.Count} track(s) from {System.IO.Path.GetFileName(path)}",
            NotificationType.Info, 2000);
    }
}
