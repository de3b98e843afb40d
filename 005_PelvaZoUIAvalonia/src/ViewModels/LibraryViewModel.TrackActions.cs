/*
 * Turns user actions in the library view into playback, queue, favorite, rating, enrichment and
 * rescan requests, and fills the genre, mood, location and facet panels from the browse service.
 * Single-track commands act on an argument or fall back to SelectedTrack. Context commands read
 * the arrays set by SetContextTracks or SetContextTrackIds, so one of those must run before the
 * command fires. Artist and album commands resolve the cards, collect deduplicated track IDs
 * through the browse service and pass them to RunTrackSetAsync. Queue-changing commands flash the
 * queue view, and append-style ones also reload it. Artwork for cards is resolved in the
 * background under a shared throttle.
 */
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services.LocalArtwork;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class LibraryViewModel : LibraryViewModelBase<TrackViewModel>, IDisposable, ILibraryFollowSurface
{
    /// <summary>
    /// Looks for album art in the folder that holds the sample track and sets ArtworkPath only when
    /// a path is found, so a miss keeps whatever the card already shows.
    /// </summary>
    private async Task ResolveAlbumArtworkAsync(AlbumCardViewModel card, string sampleFilePath)
    {
        // Both artwork methods wait on the same throttle, and the finally block releases it on
        // every exit path, including the early return for a path with no directory and any
        // resolver exception.
        await _artworkThrottle.WaitAsync();
        try
        {
            var dir = System.IO.Path.GetDirectoryName(sampleFilePath);
            if (dir is null) return;
            // The folder lookup runs inside Task.Run so the file system work happens off the
            // calling thread, and the card is updated after the await.
            var path = await Task.Run(() => _artworkResolver.ResolveAlbumArtFromFolder(dir));
            if (path is not null)
                card.ArtworkPath = path;
        }
        finally
        {
            _artworkThrottle.Release();
        }
    }

    /// <summary>
    /// Prefers artist art from the artist folder and falls back to the album folder's art when the
    /// artist lookup returns null.
    /// </summary>
    private async Task ResolveArtistArtworkAsync(ArtistCardViewModel card, string sampleFilePath, string artistName)
    {
        await _artworkThrottle.WaitAsync();
        try
        {
            // The sample file path is a track in the album folder, so go up two levels
            // to find the artist folder (sample → album dir → artist dir).
            var albumDir = System.IO.Path.GetDirectoryName(sampleFilePath);
            if (albumDir is null) return;
            // For "/music/Band/Live/01.flac" this gives album folder "/music/Band/Live" and artist
            // folder "/music/Band"; when the album folder has no parent, the album folder is used
            // as the artist folder too.
            var artistDir = System.IO.Path.GetDirectoryName(albumDir) ?? albumDir;
            // The ?? runs the album-folder lookup only after the artist lookup returns null, and
            // both run inside the same background task.
            var path = await Task.Run(() =>
                _artworkResolver.ResolveArtistArt(artistDir, artistName)
                ?? _artworkResolver.ResolveAlbumArtFromFolder(albumDir));
            if (path is not null)
                card.ArtworkPath = path;
        }
        finally
        {
            _artworkThrottle.Release();
        }
    }

    protected override async Task LoadGenresAsync()
    {
        // Facets follow the current SearchText, so the genre list narrows with the search; the
        // tree is cleared and refilled rather than merged, and the status counts the groups
        // returned.
        var groups = await _browseService.GetGenreFacetsAsync(SearchText);
        GenreTree.Genres.Clear();
        foreach (var g in groups)
            GenreTree.Genres.Add(new GenreNode { Name = g.Value, TrackCount = g.Count });
        StatusMessage = $"{groups.Count} genres";
    }

    protected override async Task LoadMoodsAsync()
    {
        var groups = await _browseService.GetMoodFacetsAsync(SearchText);
        // Unlike genres, the mood groups go to MoodBrowse.Load as a whole instead of being copied
        // node by node here.
        MoodBrowse.Load(groups);
        StatusMessage = $"{groups.Count} moods";
    }

    protected override async Task LoadLocationsAsync()
    {
        // The folder tree takes no search text; each top-level node is converted through
        // ToFolderNode, and the status counts top-level entries only.
        var folders = await _browseService.GetFolderTreeAsync();
        LocationTree.Folders.Clear();
        foreach (var node in folders)
            LocationTree.Folders.Add(ToFolderNode(node));
        StatusMessage = $"{folders.Count} locations";
    }

    protected override async Task RefreshFacetSidebarAsync(LibraryFilter filter, string? searchText)
    {
        // Each dimension becomes one group named after it, with one item per value label and
        // count, in the order the service returns them.
        var facets = await _browseService.GetTrackFacetsAsync(filter, searchText);
        // Facet groups are rebuilt for each filter and search pair; the ticked values stay ticked.
        var groups = new List<FacetGroup>();
        foreach (var dim in facets)
        {
            var group = new FacetGroup { Name = dim.Dimension };
            foreach (var val in dim.Values)
                group.Items.Add(new FacetItem { Value = val.Label, Count = val.Count });
            groups.Add(group);
        }
        FacetSidebar.Load(groups);
    }

    /// <summary>
    /// When the queue already has upcoming tracks, the user is asked how to handle a play request
    /// (insert at top / replace / cancel) before the queue is mutated. Null when not wired.
    /// </summary>
    public Func<int, Task<bool?>>? QueueContextDialogFactory { get; set; }

    /// <summary>
    /// Routes a "play a single track" intent through the queue-context prompt when warranted.
    /// Returns true when the request was handled here or cancelled, so the normal play must not happen.
    /// </summary>
    private async Task<bool> TryHandleQueueContextSwitchAsync(TrackViewModel track)
    {
        // Three early exits let the caller's normal play run: no active queue context, no dialog
        // wired, or no Upcoming items in the active queue.
        if (!_playback.IsQueueContextActive) return false;
        if (QueueContextDialogFactory is null) return false;

        var (_, items) = await _queueService.GetActiveQueueAsync();
        // Only Upcoming items count, and that number is what the dialog receives; three upcoming
        // tracks call the factory with 3.
        var upcoming = items.Count(i => i.Status == QueueItemStatus.Upcoming);
        if (upcoming == 0) return false;

        // A true answer inserts and plays the track inside the queue and returns true; false
        // returns false so the caller plays normally.
        var result = await QueueContextDialogFactory(upcoming);
        if (result is true)
        {
            await _playback.InsertAndPlayInQueueAsync(track.Id, track);
            _queueViewModel.PulseQueueFlash();
            return true;
        }
        return result is null; // cancelled → swallow the play request
    }

    [RelayCommand]
    public async Task PlayTrackAsync(TrackViewModel track)
    {
        if (await TryHandleQueueContextSwitchAsync(track)) return;
        // The index is looked up in the loaded Tracks list, which is also passed as the play list;
        // a track missing from it gives -1, which is passed on unchanged.
        var index = Tracks.IndexOf(track);
        await _playback.PlayTrackAsync(track, Tracks, index);
    }

    [RelayCommand]
    public async Task PlayNowTrackAsync(TrackViewModel? track)
    {
        // A null argument falls back to SelectedTrack; with neither, the command does nothing and
        // no prompt appears.
        track ??= SelectedTrack;
        if (track is null) return;
        if (await TryHandleQueueContextSwitchAsync(track)) return;
        var index = Tracks.IndexOf(track);
        await _playback.PlayTrackAsync(track, Tracks, index);
    }

    [RelayCommand]
    public async Task PlayNextTrackAsync(TrackViewModel? track)
    {
        track ??= SelectedTrack;
        if (track is null) return;
        // Play-next skips the queue-context prompt and, unlike QueueTrackAsync, does not reload
        // the queue view model afterwards.
        await _queueService.InsertNextAsync(track.Id);
        _notifications.Show($"Playing next: {track.Title}", NotificationType.Info);
        _queueViewModel.PulseQueueFlash();
    }

    [RelayCommand]
    public async Task QueueTrackAsync(TrackViewModel? track)
    {
        track ??= SelectedTrack;
        if (track is null) return;
        await _queueService.AddTrackAsync(track.Id);
        _notifications.Show($"Added to queue: {track.Title}", NotificationType.Info);
        _queueViewModel.PulseQueueFlash();
        // The reload runs after the flash so the queue view lists the appended track.
        await _queueViewModel.LoadAsync();
    }

    [RelayCommand]
    public async Task PlayNextSelectedTracksAsync()
    {
        // An empty selection makes no service call and shows no notification.
        var selected = GetSelectedTrackIds();
        if (selected.Count == 0) return;
        await _queueService.InsertNextBatchAsync(selected);
        _notifications.Show($"Playing next: {selected.Count} tracks", NotificationType.Info);
        _queueViewModel.PulseQueueFlash();
    }

    [RelayCommand]
    public async Task QueueSelectedTracksAsync()
    {
        var selected = GetSelectedTrackIds();
        if (selected.Count == 0) return;
        await _queueService.AddTracksAsync(selected);
        _notifications.Show($"Added {selected.Count} tracks to queue", NotificationType.Info);
        _queueViewModel.PulseQueueFlash();
        await _queueViewModel.LoadAsync();
    }

    public void SetContextTracks(IEnumerable<TrackViewModel> tracks)
    {
        // Stores both the rows and their distinct IDs; _contextIdsAllFavorite is left as it was
        // because ContextTracksAreAllFavorite ignores it while rows are present.
        _contextTracks    = tracks.ToArray();
        _contextTrackIds  = _contextTracks.Select(t => t.Id).Distinct().ToArray();
    }

    public void SetContextTrackIds(IReadOnlyList<int> ids, bool allFavorite)
    {
        // Clearing the rows marks an ID-only context: the single-track shortcuts below need
        // exactly one row, so an ID-only context always takes the batch paths, and favorite state
        // comes from the caller's flag.
        _contextTracks        = Array.Empty<TrackViewModel>();
        _contextTrackIds      = ids.Distinct().ToArray();
        _contextIdsAllFavorite = allFavorite;
    }

    public void ViewTrackDetailsById(int trackId)
        => ViewTrackDetailsRequested?.Invoke(trackId);

    public void RevealFileInFolder(string filePath)
    {
        if (string.IsNullOrEmpty(filePath)) return;
        // Any exception from the platform shell is swallowed, so a failed reveal shows nothing to
        // the user.
        try { _platformShell.RevealInFileManager(filePath); } catch { }
    }

    public bool ContextTracksAreAllFavorite
    {
        get
        {
            // For an ID-only context the caller's flag counts only when at least one ID exists, so
            // an empty context reports false.
            if (_contextTracks.Length == 0)
                return _contextIdsAllFavorite && _contextTrackIds.Length > 0;
            // With rows present the answer is computed from each row's IsFavorite on every read.
            return _contextTracks.All(t => t.IsFavorite);
        }
    }

    [RelayCommand]
    public async Task PlayNowContextTracksAsync()
    {
        // The shortcut needs exactly one ID and one row, so it only applies to a row-based context
        // and goes through PlayNowTrackAsync and its queue prompt; larger or ID-only sets go
        // straight to PlayNowFromLibraryAsync, and an empty set does nothing.
        if (_contextTrackIds.Length == 1 && _contextTracks.Length == 1)
            await PlayNowTrackAsync(_contextTracks[0]);
        else if (_contextTrackIds.Length > 0)
            await _playback.PlayNowFromLibraryAsync(_contextTrackIds);
    }

    [RelayCommand]
    public async Task PlayNextContextTracksAsync()
    {
        if (_contextTrackIds.Length == 0) return;
        // Same single-row shortcut; the batch path flashes the queue but, unlike the single-track
        // path, shows no notification.
        if (_contextTrackIds.Length == 1 && _contextTracks.Length == 1)
        {
            await PlayNextTrackAsync(_contextTracks[0]);
            return;
        }
        await _queueService.InsertNextBatchAsync(_contextTrackIds);
        _queueViewModel.PulseQueueFlash();
    }

    [RelayCommand]
    public async Task QueueContextTracksAsync()
    {
        if (_contextTrackIds.Length == 0) return;
        if (_contextTrackIds.Length == 1 && _contextTracks.Length == 1)
        {
            await QueueTrackAsync(_contextTracks[0]);
            return;
        }
        // The batch path reloads the queue view model like QueueSelectedTracksAsync but shows no
        // notification.
        await _queueService.AddTracksAsync(_contextTrackIds);
        _queueViewModel.PulseQueueFlash();
        await _queueViewModel.LoadAsync();
    }

    [RelayCommand]
    public Task ToggleContextFavoritesAsync()
    {
        if (_contextTrackIds.Length == 0) return Task.CompletedTask;
        // A mixed set becomes all favorites: with two of three favorite, allFav is false and all
        // three are set to true; only when every one is favorite are they all cleared.
        var allFav = ContextTracksAreAllFavorite;
        return _trackFavoriteService.SetFavoritesAsync(_contextTrackIds, !allFav);
    }

    [RelayCommand]
    public async Task SetContextRatingAsync(int? rating)
    {
        // A single row goes through SetRatingForTrackAsync, which shows a notification; the batch
        // path below sets ratings without one.
        if (_contextTrackIds.Length == 1 && _contextTracks.Length == 1)
        {
            await SetRatingForTrackAsync(rating, _contextTracks[0]);
            return;
        }

        foreach (var id in _contextTrackIds)
        {
            // Ratings are written one ID at a time in order, so an exception stops the loop with
            // earlier IDs already rated; each loaded row with a matching ID is updated, and IDs
            // not in Tracks change only in the service.
            await _trackRatingService.SetRatingAsync(id, rating);
            var t = Tracks.FirstOrDefault(x => x.Id == id);
            if (t is not null) t.UserRating = rating;
        }
    }

    [RelayCommand]
    public async Task EnrichContextTracksAsync()
        => await EnrichTracksAsync(_contextTrackIds, CancellationToken.None);

    [RelayCommand]
    public void ReEnrichContextTracks()
    {
        // An empty context raises nothing. One ID uses the title of the matching loaded row, or
        // "track" when it isn't loaded; more IDs give a count such as "4 tracks".
        if (_contextTrackIds.Length > 0)
            ReEnrichmentRequested?.Invoke(_contextTrackIds, _contextTrackIds.Length == 1
                ? Tracks.FirstOrDefault(t => t.Id == _contextTrackIds[0])?.Title ?? "track"
                : $"{_contextTrackIds.Length} tracks");
    }

    [RelayCommand]
    public async Task RemoveContextTracksAsync()
        => await RemoveTracksAsync(_contextTrackIds, CancellationToken.None);

    [RelayCommand]
    public async Task ToggleFavoriteAsync(TrackViewModel? track)
    {
        track ??= SelectedTrack;
        if (track is null) return;
        // The service returns the new state, and the notification wording follows that result.
        var nowFavorite = await _trackFavoriteService.ToggleFavoriteAsync(track.Id);
        _notifications.Show(nowFavorite ? $"Added to favorites: {track.Title}" : $"Removed from favorites: {track.Title}", NotificationType.Info);
    }

    [RelayCommand]
    public void RevealInFolder(TrackViewModel? track)
    {
        track ??= SelectedTrack;
        // A null track or a null FilePath ends the command before the shell call, whose exceptions
        // are swallowed as in RevealFileInFolder.
        if (track?.FilePath is null) return;
        try { _platformShell.RevealInFileManager(track.FilePath); } catch { }
    }

    [RelayCommand]
    public void ViewTrackDetails(TrackViewModel? track)
    {
        track ??= SelectedTrack;
        if (track is null) return;
        // Only raises the event with the track ID; the subscriber decides how details are shown.
        ViewTrackDetailsRequested?.Invoke(track.Id);
    }

    [RelayCommand]
    public void ViewArtistDetails(ArtistCardViewModel artist)
        => ViewArtistDetailsRequested?.Invoke(artist);

    [RelayCommand]
    public void ViewAlbumDetails(AlbumCardViewModel album)
        => ViewAlbumDetailsRequested?.Invoke(album);

    /// <summary>
    /// Rates the selected track; with no selection nothing happens.
    /// </summary>
    [RelayCommand]
    public Task SetRatingAsync(int? rating)
        => SetRatingForTrackAsync(rating, SelectedTrack);

    public async Task SetRatingForTrackAsync(int? rating, TrackViewModel? track = null)
    {
        track ??= SelectedTrack;
        if (track is null) return;
        // The service is called first and the row is updated only after it completes, so a failed
        // save leaves the shown rating unchanged; a null rating clears it and the notice says
        // "cleared".
        await _trackRatingService.SetRatingAsync(track.Id, rating);
        track.UserRating = rating;
        var label = rating.HasValue ? Presentation.ContextMenus.StarRatingLabels.Format(rating.Value) : "cleared";
        _notifications.Show($"Rating {label}: {track.Title}", NotificationType.Info);
    }

    internal async Task RunTrackSetAsync(TrackSetAction action, IReadOnlyList<int> trackIds, string label)
    {
        // An empty set shows a notice with a 2500 duration and calls no service.
        if (trackIds.Count == 0)
        {
            _notifications.Show($"No tracks found for {label}.", NotificationType.Info, 2500);
            return;
        }

        switch (action)
        {
            // PlayNow shows no notice, PlayNext notifies without a flash, and Queue notifies,
            // flashes and reloads the queue view; any other action value matches no case and does
            // nothing.
            case TrackSetAction.PlayNow:
                await _playback.PlayNowFromLibraryAsync(trackIds);
                break;
            case TrackSetAction.PlayNext:
                await _queueService.InsertNextBatchAsync(trackIds);
                _notifications.Show($"Playing next: {label}", NotificationType.Info);
                break;
            case TrackSetAction.Queue:
                await _queueService.AddTracksAsync(trackIds);
                _notifications.Show($"Queued: {label}", NotificationType.Info);
                _queueViewModel.PulseQueueFlash();
                await _queueViewModel.LoadAsync();
                break;
        }
    }

    private async Task<List<int>> GetMoodTrackIdsAsync(string mood)
    {
        // Keeps the service's track order and does not remove duplicate IDs.
        var tracks = await _browseService.GetTracksByMoodAsync(mood);
        return tracks.Select(t => t.Id).ToList();
    }

    private async Task<List<int>> GetGenreTrackIdsAsync(string genre)
    {
        var tracks = await _browseService.GetTracksByGenreAsync(genre);
        return tracks.Select(t => t.Id).ToList();
    }

    [RelayCommand]
    public async Task PlayNowMoodAsync(string mood)
    {
        if (string.IsNullOrWhiteSpace(mood)) return;
        var ids = await GetMoodTrackIdsAsync(mood);
        await RunTrackSetAsync(TrackSetAction.PlayNow, ids, $"mood {mood}");
    }

    [RelayCommand]
    public async Task PlayNextMoodAsync(string mood)
    {
        if (string.IsNullOrWhiteSpace(mood)) return;
        var ids = await GetMoodTrackIdsAsync(mood);
        await RunTrackSetAsync(TrackSetAction.PlayNext, ids, $"mood {mood}");
    }

    [RelayCommand]
    public async Task QueueMoodAsync(string mood)
    {
        if (string.IsNullOrWhiteSpace(mood)) return;
        var ids = await GetMoodTrackIdsAsync(mood);
        await RunTrackSetAsync(TrackSetAction.Queue, ids, $"mood {mood}");
    }

    [RelayCommand]
    public async Task PlayNowGenreAsync(string genre)
    {
        if (string.IsNullOrWhiteSpace(genre)) return;
        var ids = await GetGenreTrackIdsAsync(genre);
        await RunTrackSetAsync(TrackSetAction.PlayNow, ids, $"genre {genre}");
    }

    [RelayCommand]
    public async Task PlayNextGenreAsync(string genre)
    {
        if (string.IsNullOrWhiteSpace(genre)) return;
        var ids = await GetGenreTrackIdsAsync(genre);
        await RunTrackSetAsync(TrackSetAction.PlayNext, ids, $"genre {genre}");
    }

    [RelayCommand]
    public async Task QueueGenreAsync(string genre)
    {
        if (string.IsNullOrWhiteSpace(genre)) return;
        var ids = await GetGenreTrackIdsAsync(genre);
        await RunTrackSetAsync(TrackSetAction.Queue, ids, $"genre {genre}");
    }

    /// <summary>Set by the running view so artist commands resolve against the currently visible list.</summary>
    public IReadOnlyList<ArtistCardViewModel>? ContextArtists { get; set; }

    /// <summary>Set by the running view so album commands resolve against the currently visible list.</summary>
    public IReadOnlyList<AlbumCardViewModel>? ContextAlbums { get; set; }

    /// <summary>Artists targeted by an artist command — every card in the keyboard context, else the one right-clicked.</summary>
    internal IReadOnlyList<ArtistCardViewModel> ResolveArtists(ArtistCardViewModel artist)
        => ContextArtists is { Count: > 0 } context ? context : new[] { artist };

    /// <summary>
    /// Albums follow the same rule as ResolveArtists: a non-empty ContextAlbums list is used
    /// instead of the clicked card.
    /// </summary>
    internal IReadOnlyList<AlbumCardViewModel> ResolveAlbums(AlbumCardViewModel album)
        => ContextAlbums is { Count: > 0 } context ? context : new[] { album };

    internal async Task<List<int>> GetArtistTrackIdsAsync(IReadOnlyList<ArtistCardViewModel> artists)
    {
        // The seen set removes IDs shared between artists while keeping first-seen order; artists
        // with tracks [1,2] and [2,3] give [1,2,3]. Artists are queried one after another.
        var ids = new List<int>();
        var seen = new HashSet<int>();
        foreach (var artist in artists)
        {
            var tracks = await _browseService.GetTracksByArtistAsync(artist.Name);
            foreach (var t in tracks)
                if (seen.Add(t.Id)) ids.Add(t.Id);
        }
        return ids;
    }

    internal async Task<List<int>> GetAlbumTrackIdsAsync(IReadOnlyList<AlbumCardViewModel> albums)
    {
        var ids = new List<int>();
        var seen = new HashSet<int>();
        foreach (var album in albums)
        {
            // Each album is looked up by its album name together with its artist.
            var tracks = await _browseService.GetTracksByAlbumAsync(album.Album, album.Artist);
            foreach (var t in tracks)
                if (seen.Add(t.Id)) ids.Add(t.Id);
        }
        return ids;
    }

    /// <summary>
    /// One card gives its name; more give a count such as "3 artists".
    /// </summary>
    private static string ArtistLabel(IReadOnlyList<ArtistCardViewModel> artists)
        => artists.Count == 1 ? artists[0].Name : $"{artists.Count} artists";

    private static string AlbumLabel(IReadOnlyList<AlbumCardViewModel> albums)
        => albums.Count == 1 ? albums[0].Album : $"{albums.Count} albums";

    private async Task RunArtistSetAsync(TrackSetAction action, ArtistCardViewModel artist)
    {
        var artists = ResolveArtists(artist);
        // Track IDs are gathered before RunTrackSetAsync, which handles the empty case and the
        // notices.
        await RunTrackSetAsync(action, await GetArtistTrackIdsAsync(artists), ArtistLabel(artists));
    }

    private async Task RunAlbumSetAsync(TrackSetAction action, AlbumCardViewModel album)
    {
        var albums = ResolveAlbums(album);
        await RunTrackSetAsync(action, await GetAlbumTrackIdsAsync(albums), AlbumLabel(albums));
    }

    /// <summary>
    /// The six artist and album commands differ only in the action and the card type they pass on.
    /// </summary>
    [RelayCommand]
    public Task PlayNowArtistAsync(ArtistCardViewModel artist)
        => RunArtistSetAsync(TrackSetAction.PlayNow, artist);

    [RelayCommand]
    public Task PlayNextArtistAsync(ArtistCardViewModel artist)
        => RunArtistSetAsync(TrackSetAction.PlayNext, artist);

    [RelayCommand]
    public Task QueueArtistAsync(ArtistCardViewModel artist)
        => RunArtistSetAsync(TrackSetAction.Queue, artist);

    [RelayCommand]
    public Task PlayNowAlbumAsync(AlbumCardViewModel album)
        => RunAlbumSetAsync(TrackSetAction.PlayNow, album);

    [RelayCommand]
    public Task PlayNextAlbumAsync(AlbumCardViewModel album)
        => RunAlbumSetAsync(TrackSetAction.PlayNext, album);

    [RelayCommand]
    public Task QueueAlbumAsync(AlbumCardViewModel album)
        => RunAlbumSetAsync(TrackSetAction.Queue, album);

    [RelayCommand]
    public async Task EnrichArtistAsync(ArtistCardViewModel artist)
    {
        var artists = ResolveArtists(artist);
        var label = ArtistLabel(artists);
        var trackIds = await GetArtistTrackIdsAsync(artists);

        // Same empty-set notice as RunTrackSetAsync; otherwise the IDs and label go to
        // ReEnrichmentRequested instead of the queue.
        if (trackIds.Count == 0)
        {
            _notifications.Show($"No tracks found for {label}.", NotificationType.Info, 2500);
            return;
        }

        ReEnrichmentRequested?.Invoke(trackIds, label);
    }

    [RelayCommand]
    public async Task RemoveArtistAsync(ArtistCardViewModel artist)
    {
        var trackIds = await GetArtistTrackIdsAsync(ResolveArtists(artist));
        // No empty check here; an empty ID list is handed to RemoveTracksAsync as is.
        await RemoveTracksAsync(trackIds, CancellationToken.None);
    }

    [RelayCommand]
    public async Task RescanArtistAsync(ArtistCardViewModel? artist, CancellationToken ct = default)
    {
        // A null card returns before the try; after that every exception, including cancellation
        // through ct, is caught and reported in the status and an error notification.
        if (artist is null) return;
        try
        {
            var artists = ResolveArtists(artist);
            var label = ArtistLabel(artists);
            var trackIds = await GetArtistTrackIdsAsync(artists);
            if (trackIds.Count == 0)
            {
                _notifications.Show($"No tracks found for artist: {label}", NotificationType.Info, 3000);
                return;
            }
            _notifications.Show($"Rescanning {trackIds.Count} tracks for {label}…", NotificationType.Info, 0);
            // The updated count is reported against the number of IDs requested, such as "7 of 10
            // tracks updated".
            var updated = await _scanner.RescanTracksAsync(trackIds, cancellationToken: ct);
            // Corrections are applied without writing to the files. The returned count is reported
            // only when it is above zero.
            var corrected = await _artistCorrectionService.ApplyCorrectionsAsync(writeToFile: false, ct: ct);
            _notifications.Show(
                $"Rescan complete — {updated} of {trackIds.Count} tracks updated.{(corrected > 0 ? $" {corrected} artist correction(s) applied." : string.Empty)}",
                NotificationType.Success, 5000);
            // Reinitializes only after a successful rescan, not after an error or an empty artist
            // set.
            await InitializeAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Rescan error: {ex.Message}";
            _notifications.Show($"Rescan error: {ex.Message}", NotificationType.Error, 3000);
        }
    }

    /// <summary>Opens artist review for this artist and refreshes the browse list if anything was corrected.</summary>
    [RelayCommand]
    private async Task RenameArtistAsync(ArtistCardViewModel? artist, CancellationToken ct = default)
    {
        if (artist is null) return;
        // Without a review callback, a hint appears only when RenameArtistRequested has a
        // subscriber; otherwise the command does nothing.
        if (ArtistNamesReviewRequested is null)
        {
            if (RenameArtistRequested is not null)
                StatusMessage = "Open artist review from file organization.";
            return;
        }
        try
        {
            // The callback reports whether anything changed, and only true triggers the refresh;
            // errors go to the status message only.
            var changed = await ArtistNamesReviewRequested(artist.Name);
            if (changed) await RefreshAfterMetadataChangeAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Artist review error: {ex.Message}";
        }
    }
}
