/*
 * Backs the queue panel by loading the active queue session and items, building a flat list of
 * group headers, item rows and an up-next separator, and swapping that list into Items in one
 * replacement. Most commands call a queue, playlist, favorite, rating or enrichment service and
 * then reload through LoadAsync, which funnels into ReloadAsync so overlapping reloads are merged.
 * Derived classes supply the playback state and UI-thread work through abstract hooks. Their
 * player and queue events come back in through OnPlaybackPropertyChanged, OnHostQueueChanged and
 * OnQueueItemStatusChanged. Removals that may advance playback set _suppressQueueReload so
 * event-driven reloads are skipped and one explicit reload runs afterwards. Context-menu commands
 * act on the id snapshot captured by SetContextItems.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Collections;
using PelvaZo.Presentation.ContextMenus;
using PelvaZo.Services.LocalArtwork;
using System.ComponentModel;

namespace PelvaZo.Presentation.ViewModels;

/// <summary>
/// The queue panel's view model as both desktop front ends share it. Each front end's
/// QueueViewModel hands in its player (the hooks under "Playback") and opens the track-details
/// dialog and runs the flash timer on its own UI toolkit.
/// </summary>
public abstract partial class QueueViewModelBase : ObservableObject
{
    /// <summary>
    /// True while a ReloadAsync pass is running; a call that arrives during that time only sets
    /// _loadDeferred instead of starting a parallel load.
    /// </summary>
    private bool _isLoading;
    private bool _loadDeferred;

    /// <summary>
    /// Merges reloads. Calls made while one is running return at once and only mark a deferred
    /// pass, before any data is refreshed. The running call then repeats loadCore while that flag
    /// keeps being set. For example, three calls during the first load cause one extra load, not
    /// three. The flags use no locking, so this merging assumes callers don't race from several
    /// threads.
    /// </summary>
    protected async Task ReloadAsync(Func<Task> loadCore)
    {
        if (_isLoading)
        {
            _loadDeferred = true;
            return;
        }

        _isLoading = true;
        try
        {
            await loadCore();
            while (_loadDeferred)
            {
                _loadDeferred = false;
                await loadCore();
            }
        }
        finally
        {
            // Cleared even when loadCore throws, so a failed load doesn't block every later
            // reload. A deferred flag left set by the failure is used up by the next call's loop,
            // which runs one extra load.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Playlist ids whose group headers are collapsed. The set survives reloads, and LoadCoreAsync
    /// reads it to decide which child rows to emit.
    /// </summary>
    protected ISet<int> CollapsedGroups { get; } = new HashSet<int>();

    /// <summary>
    /// Flips one id's membership. It returns true when the group has just become collapsed, and
    /// false when it was collapsed and is now expanded.
    /// </summary>
    protected bool ToggleGroup(int playlistId)
    {
        if (!CollapsedGroups.Remove(playlistId))
        {
            CollapsedGroups.Add(playlistId);
            return true;
        }

        return false;
    }

    private readonly IDbContextFactory<PelvaZoDbContext> _contextFactory;
    protected readonly IQueueService _queueService;
    protected readonly IPlaylistService _playlistService;
    protected readonly IDuplicateTrackDetectionService _duplicateDetector;
    protected readonly ILibraryBrowseService _browseService;
    protected readonly INotificationService _notifications;
    protected readonly ILocalArtworkResolver _artworkResolver;
    protected readonly ITrackFavoriteService _trackFavoriteService;
    protected readonly ITrackRatingService _trackRatingService;
    private readonly IMetadataEnrichmentService _enrichmentService;
    protected readonly ISimilarityWarmupService _warmupService;
    protected readonly ITrackEditService _trackEditService;
    /// <summary>
    /// Set around removals that may advance playback. While it is true, the host's queue-changed
    /// and item-status callbacks skip their reload, so the command's own LoadAsync runs once after
    /// the flag is cleared.
    /// </summary>
    private bool _suppressQueueReload;

    /// <summary>
    /// Mixed rows in display order, holding group headers, queue items and the up-next separator.
    /// LoadCoreAsync rebuilds it as a whole.
    /// </summary>
    public BulkObservableCollection<object> Items { get; } = new();

    [ObservableProperty] private string progressText = "0 / 0 played";
    [ObservableProperty] private bool isEmpty = true;
    [ObservableProperty] private bool repeatSession;
    [ObservableProperty] private int queueItemCount;

    public event Action<int>? ShowInLibraryRequested;
    /// <summary>
    /// These two events bracket the bulk replacement so a view can prepare for the collection reset
    /// and recover after it. ItemsReplaced fires even if ReplaceAll throws.
    /// </summary>
    public event Action? ItemsReplacing;
    public event Action? ItemsReplaced;
    [ObservableProperty] private bool queueFlashActive;
    [ObservableProperty] private bool trackActiveSongInQueue = true;
    /// <summary>
    /// Set while LoadCoreAsync copies the stored preference into TrackActiveSongInQueue, so loading
    /// the value doesn't write it straight back to the database.
    /// </summary>
    private bool _suppressTrackActiveSongPreferenceWrite;

    /// <summary>
    /// Generated hook that runs when the property changes. The save is not awaited, so the setter
    /// returns before the database write finishes.
    /// </summary>
    partial void OnTrackActiveSongInQueueChanged(bool value)
    {
        if (_suppressTrackActiveSongPreferenceWrite) return;
        _ = PersistTrackActiveSongPreferenceAsync(value);
    }

    protected QueueViewModelBase(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        IQueueService queueService,
        IPlaylistService playlistService,
        IDuplicateTrackDetectionService duplicateDetector,
        ILibraryBrowseService browseService,
        INotificationService notifications,
        ILocalArtworkResolver artworkResolver,
        ITrackFavoriteService trackFavoriteService,
        ITrackRatingService trackRatingService,
        IMetadataEnrichmentService enrichmentService,
        ISimilarityWarmupService warmupService,
        ITrackEditService trackEditService)
    {
        _contextFactory = contextFactory;
        _queueService = queueService;
        _playlistService = playlistService;
        _duplicateDetector = duplicateDetector;
        _browseService = browseService;
        _notifications = notifications;
        _artworkResolver = artworkResolver;
        _trackFavoriteService = trackFavoriteService;
        _trackRatingService = trackRatingService;
        _enrichmentService = enrichmentService;
        _warmupService = warmupService;
        _trackEditService = trackEditService;
    }

    // ── Playback: each front end's QueueViewModel answers these from its player ──

    protected abstract int? CurrentPlayingTrackId { get; }
    /// <summary>
    /// The queue row id that is now playing. RefreshCurrentItem matches rows by this id when
    /// IsQueueContextActive is true, and by CurrentPlayingTrackId otherwise.
    /// </summary>
    protected abstract int? CurrentPlayingQueueItemId { get; }
    protected abstract bool IsQueueContextActive { get; }
    /// <summary>Runs the player's NextTrackCommand.</summary>
    protected abstract Task NextTrackAsync();
    /// <summary>Plays the queue item through the player.</summary>
    protected abstract Task PlayFromQueueAsync(int queueItemId, Track track);
    /// <summary>Queues the action on the UI thread's dispatcher.</summary>
    protected abstract void PostToUiThread(Func<Task> action);
    /// <summary>Opens the track-details dialog for the track.</summary>
    protected abstract void ShowTrackDetails(int trackId);

    /// <summary>Triggers a brief gold flash on the queue tab header.</summary>
    public abstract void PulseQueueFlash();

    // Playback moving to another track or queue item changes which row is current and what the
    // progress counts show, so both are refreshed here. The player's properties carry the names
    // of the hooks above.
    protected void OnPlaybackPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes to any other property name, including a null or empty one, are ignored.
        if (e.PropertyName is nameof(CurrentPlayingTrackId)
            or nameof(CurrentPlayingQueueItemId))
        {
            RefreshCurrentItem();
            // The current-row marking above is applied at once, while the progress counts are
            // fetched from the queue service without waiting for them.
            _ = UpdateProgressAsync();
        }
    }

    /// <summary>
    /// Declared async void so it can serve as an event handler. The catch keeps a failed reload
    /// from escaping into the code that raised the event.
    /// </summary>
    protected async void OnHostQueueChanged()
    {
        if (_suppressQueueReload) return;
        try { await LoadAsync(); } catch (Exception) { /* intentional: best-effort */ }
    }

    /// <summary>
    /// The id and status arguments are unused, since any status change triggers a full reload. The
    /// reload is posted through PostToUiThread so Items is rebuilt on the UI dispatcher.
    /// </summary>
    protected void OnQueueItemStatusChanged(int queueItemId, QueueItemStatus status)
    {
        if (_suppressQueueReload) return;
        PostToUiThread(async () =>
        {
            try { await LoadAsync(); } catch (Exception) { /* intentional: best-effort */ }
        });
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        // ReloadAsync wraps LoadCoreAsync; how it orders or combines overlapping reloads
        // is decided there.
        await ReloadAsync(LoadCoreAsync);
    }

    /// <summary>
    /// Reads the preference row with the lowest Id, defaulting to true when no row exists, and then
    /// the active queue. It recomputes the counters and builds the flat row list. Finally it swaps
    /// that list into Items in one replacement and marks the current row again.
    /// </summary>
    private async Task LoadCoreAsync()
    {
        await using var prefsContext = await _contextFactory.CreateDbContextAsync();
        var prefs = await prefsContext.UserPreferences
            .OrderBy(p => p.Id)
            .FirstOrDefaultAsync();
        _suppressTrackActiveSongPreferenceWrite = true;
        TrackActiveSongInQueue = prefs?.TrackActiveSongInQueue ?? true;
        _suppressTrackActiveSongPreferenceWrite = false;

        var (session, items) = await _queueService.GetActiveQueueAsync();

        RepeatSession = session.RepeatSession;
        // Played and Skipped both count as done, while Playing does not. For example, 2 played, 1
        // skipped, 1 playing and 3 unplayed gives "3 / 7 played".
        var played = items.Count(i => i.Status is QueueItemStatus.Played or QueueItemStatus.Skipped);
        ProgressText = $"{played} / {items.Count} played";
        QueueItemCount = items.Count;
        IsEmpty = items.Count == 0;

        // Build grouped flat list: group headers interleaved with collapsible item children.
        // Items from the same playlist become one group; songs with no source stay solo.
        var flat = new List<object>();
        // The key prefixes keep a playlist id and a queue item id from colliding: playlist 5 gives
        // "pl:5", and an ungrouped item 5 gives "solo:5". Groups are ordered by their earliest
        // position, so a playlist's items are gathered together where its first track sits, even
        // if they are not next to each other in the queue.
        var groups = items
            .GroupBy(i => i.GroupSourcePlaylistId.HasValue
                ? $"pl:{i.GroupSourcePlaylistId}"
                : $"solo:{i.Id}")
            .OrderBy(g => g.Min(i => i.Position));
        foreach (var group in groups)
        {
            var groupItems = group.OrderBy(i => i.Position).ToList();
            // Every item in a "pl:" group shares the first item's playlist id. A solo group has
            // none, so it skips the header and emits a single row.
            if (groupItems[0].GroupSourcePlaylistId is { } playlistId)
            {
                var isExpanded = !CollapsedGroups.Contains(playlistId);
                var playedCount = groupItems.Count(i => i.Status is QueueItemStatus.Played or QueueItemStatus.Skipped);
                // The header counts cover the whole group even when it is collapsed. For example,
                // 3 done out of 10 shows playedCount 3 and total 10.
                flat.Add(new QueueGroupHeaderViewModel(groupItems[0].GroupName ?? "Playlist", playedCount, groupItems.Count, playlistId, isExpanded));
                // A collapsed group contributes only its header. Its items are then absent from
                // Items, so commands that look rows up in Items don't find them until the group is
                // expanded.
                if (!isExpanded) continue;
            }
            // solo items and expanded group children
            foreach (var item in groupItems)
                flat.Add(new QueueItemViewModel(item));
        }

        // The separator is placed after collapsing has been applied, so its position and count
        // only consider rows that are actually in the list.
        InsertUpNextSeparator(flat);

        ItemsReplacing?.Invoke();
        try { Items.ReplaceAll(flat); }
        finally { ItemsReplaced?.Invoke(); }
        // The new row objects don't carry the current flag, so it has to be applied again after
        // every rebuild.
        RefreshCurrentItem();
    }

    [RelayCommand]
    public async Task ToggleGroupExpansionAsync(int playlistId)
    {
        // The return value is unused; the reload draws the group again with or without its
        // children.
        ToggleGroup(playlistId);
        await LoadAsync();
    }

    [RelayCommand]
    public async Task RemoveItemAsync(int queueItemId)
    {
        await _queueService.RemoveItemAsync(queueItemId);
        await LoadAsync();
    }

    [RelayCommand]
    public async Task RemoveFromPlaylistAsync(int queueItemId)
    {
        var vm = Items.OfType<QueueItemViewModel>().FirstOrDefault(i => i.Id == queueItemId);
        // Only a visible row from a playlist group with a loaded track can be removed from its
        // playlist; any other id does nothing.
        if (vm?.Track is null || vm.GroupSourcePlaylistId is not { } playlistId) return;

        _suppressQueueReload = true;
        try
        {
            // When the row being removed is the current one, playback is advanced before the
            // deletes.
            if (vm.IsCurrentItem)
                await NextTrackAsync();
            // The track leaves its source playlist as well as the queue. The later notification
            // uses the view model captured here, before the reload replaces it.
            await _playlistService.RemoveTrackAsync(playlistId, vm.Track.Id);
            await _queueService.RemoveItemAsync(queueItemId);
        }
        finally
        {
            _suppressQueueReload = false;
        }
        // One explicit reload after the flag is cleared stands in for the reloads suppressed
        // during the removal.
        await LoadAsync();
        _notifications.Show($"Removed \"{vm.Title}\" from {vm.GroupName ?? "playlist"}", NotificationType.Info);
    }

    [RelayCommand]
    public async Task SkipToItemAsync(int queueItemId)
    {
        await PlayNowAsync(queueItemId);
    }

    [RelayCommand]
    public async Task ClearQueueAsync()
    {
        // The local state is reset directly instead of reloading; clearing Items also drops the
        // headers and the separator.
        await _queueService.ClearAsync();
        Items.Clear();
        ProgressText = "0 / 0 played";
        QueueItemCount = 0;
        IsEmpty = true;
    }

    [RelayCommand]
    public async Task ClearPlayedAsync()
    {
        await _queueService.ClearPlayedAsync();
        await LoadAsync();
    }

    [RelayCommand]
    public async Task ShuffleRemainingAsync()
    {
        await _queueService.ShuffleRemainingAsync();
        await LoadAsync();
    }

    [RelayCommand]
    public async Task ToggleRepeatSessionAsync()
    {
        // The property is flipped before the service call, so the toggle shows in the UI
        // immediately.
        RepeatSession = !RepeatSession;
        await _queueService.SetRepeatSessionAsync(RepeatSession);
    }

    [RelayCommand]
    public async Task SaveAsPlaylistAsync()
    {
        // Only rows currently in Items are saved, in display order. Tracks inside collapsed
        // groups, headers and the separator are not included.
        var trackIds = Items.OfType<QueueItemViewModel>()
            .Where(i => i.Track is not null)
            .Select(i => i.Track!.Id)
            .ToList();

        if (trackIds.Count == 0) return;

        // The name uses local time with the month abbreviation, the day and a 12-hour clock, so
        // two saves in the same minute get the same name.
        var name = $"Queue – {DateTime.Now:MMM d, h:mm tt}";
        var playlist = await _playlistService.CreatePlaylistAsync(name);
        await _playlistService.AddTracksAsync(playlist.Id, trackIds);
    }

    [RelayCommand]
    public async Task MarkAsPlayedAsync(int queueItemId)
    {
        await _queueService.SetItemStatusAsync(queueItemId, QueueItemStatus.Played);
        // Patches the one row in place instead of reloading, then fetches the counters again from
        // the service. The separator keeps its position until the next full load.
        UpdateItemStatus(queueItemId, QueueItemStatus.Played);
        await UpdateProgressAsync();
    }

    [RelayCommand]
    public async Task MarkAsUnplayedAsync(int queueItemId)
    {
        await _queueService.SetItemStatusAsync(queueItemId, QueueItemStatus.Unplayed);
        UpdateItemStatus(queueItemId, QueueItemStatus.Unplayed);
        await UpdateProgressAsync();
    }

    [RelayCommand]
    public async Task PlayNowAsync(int queueItemId)
    {
        var vm = Items.OfType<QueueItemViewModel>().FirstOrDefault(i => i.Id == queueItemId);
        // Ids that are not currently visible, and rows without a loaded track, are ignored.
        if (vm?.Track is null) return;
        await PlayFromQueueAsync(queueItemId, vm.Track);
        await LoadAsync();
    }

    [RelayCommand]
    public async Task MoveUpAsync(int queueItemId)
    {
        var vm = Items.OfType<QueueItemViewModel>().FirstOrDefault(i => i.Id == queueItemId);
        if (vm is null) return;
        // Header rows are stepped over to see whether any row sits above. If none does, the item
        // is already first and nothing moves. The service receives a queue position, the item's
        // Position minus one, not a list index.
        var idx = Items.IndexOf(vm) - 1;
        while (idx >= 0 && Items[idx] is QueueGroupHeaderViewModel) idx--;
        if (idx < 0) return;
        await _queueService.MoveItemAsync(queueItemId, vm.Position - 1);
        await LoadAsync();
    }

    [RelayCommand]
    public async Task MoveDownAsync(int queueItemId)
    {
        var vm = Items.OfType<QueueItemViewModel>().FirstOrDefault(i => i.Id == queueItemId);
        if (vm is null) return;
        // This mirrors MoveUpAsync. Header rows below are stepped over, and if the item is already
        // last nothing moves; otherwise it goes to Position plus one.
        var idx = Items.IndexOf(vm) + 1;
        while (idx < Items.Count && Items[idx] is QueueGroupHeaderViewModel) idx++;
        if (idx >= Items.Count) return;
        await _queueService.MoveItemAsync(queueItemId, vm.Position + 1);
        await LoadAsync();
    }

    // ── Context menu ──────────────────────────────────────────────────────────

    private IReadOnlyList<int> _contextItemIds = Array.Empty<int>();

    /// <summary>
    /// Selected queue row ids in queue order — the stable snapshot captured when a
    /// context menu opened. May include group headers (filter via GetContextItems).
    /// </summary>
    public IReadOnlyList<int> ContextItemIds => _contextItemIds;

    /// <summary>Projects visible queue rows for the selection translation.</summary>
    public IReadOnlyList<QueueRowInfo> GetQueueRows() =>
        Items.Select(o => o is QueueItemViewModel vm
            ? new QueueRowInfo(vm.Id, true, vm.Status == QueueItemStatus.Playing)
            : new QueueRowInfo(-1, false, false)).ToList();

    /// <summary>
    /// Records the queue selection as a stable snapshot (context-menu open path),
    /// in queue order. Header ids are naturally dropped later by GetContextItems.
    /// </summary>
    public void SetContextItems(IEnumerable<int> queueItemIds) =>
        _contextItemIds = QueueSelectionModel.GetSelectedInQueueOrder(GetQueueRows(), queueItemIds);

    /// <summary>Clears the captured selection snapshot after a mutation is applied.</summary>
    public void ClearContextItems() => _contextItemIds = Array.Empty<int>();

    /// <summary>Resolves the captured snapshot ids to actionable queue item view models.</summary>
    public IReadOnlyList<QueueItemViewModel> GetContextItems()
    {
        // Snapshot ids that are no longer in Items, such as removed rows or rows hidden in a
        // collapsed group, are dropped, as are rows without a track. The snapshot's order is kept.
        var byId = Items.OfType<QueueItemViewModel>().ToDictionary(i => i.Id);
        return _contextItemIds
            .Where(byId.ContainsKey)
            .Select(id => byId[id])
            .Where(i => i.Track is not null)
            .ToList();
    }

    [RelayCommand]
    public async Task PlayNowContextAsync()
    {
        // Only a single selection plays; with no rows or several rows selected, the command does
        // nothing.
        var ids = _contextItemIds;
        if (ids.Count != 1) return;
        await PlayNowAsync(ids[0]);
    }

    [RelayCommand]
    public async Task PlayNextContextAsync()
    {
        // The move commands pass the raw snapshot ids to the service, not the filtered
        // GetContextItems list.
        var items = _contextItemIds.ToList();
        if (items.Count == 0) return;
        await _queueService.MoveItemsNextAsync(items);
        await LoadAsync();
    }

    [RelayCommand]
    public async Task MoveContextUpAsync()
    {
        var items = _contextItemIds.ToList();
        if (items.Count == 0) return;
        await _queueService.MoveItemsAsync(items, -1);
        await LoadAsync();
    }

    [RelayCommand]
    public async Task MoveContextDownAsync()
    {
        var items = _contextItemIds.ToList();
        if (items.Count == 0) return;
        await _queueService.MoveItemsAsync(items, 1);
        await LoadAsync();
    }

    [RelayCommand]
    public async Task RemoveContextAsync()
    {
        // The filtered items only decide whether to advance playback; the removal itself uses
        // every snapshot id.
        var items = GetContextItems();
        var ids = _contextItemIds.ToList();
        if (ids.Count == 0) return;

        _suppressQueueReload = true;
        try
        {
            if (items.Any(i => i.IsCurrentItem))
                await NextTrackAsync();
            await _queueService.RemoveItemsAsync(ids);
        }
        finally
        {
            _suppressQueueReload = false;
        }
        await LoadAsync();
    }

    [RelayCommand]
    public async Task RemoveContextFromPlaylistAsync()
    {
        // Rows without a source playlist are left out here, so they also stay in the queue.
        var items = GetContextItems().Where(i => i.GroupSourcePlaylistId.HasValue).ToList();
        if (items.Count == 0) return;

        _suppressQueueReload = true;
        try
        {
            // Advance once if the now-playing track is among the removed rows
            if (items.Any(i => i.IsCurrentItem))
                await NextTrackAsync();

            // Each track is removed from its own source playlist, so a selection that spans
            // several playlists is handled group by group.
            foreach (var group in items.GroupBy(i => i.GroupSourcePlaylistId!.Value))
                foreach (var item in group)
                    await _playlistService.RemoveTrackAsync(group.Key, item.Track!.Id);

            await _queueService.RemoveItemsAsync(items.Select(i => i.Id).ToList());
        }
        finally
        {
            _suppressQueueReload = false;
        }
        await LoadAsync();
        _notifications.Show(
            items.Count == 1
                ? $"Removed \"{items[0].Title}\" from {items[0].GroupName ?? "playlist"}"
                : $"Removed {items.Count} tracks from their playlists",
            NotificationType.Info);
    }

    [RelayCommand]
    public async Task ToggleContextFavoritesAsync()
    {
        var items = GetContextItems();
        if (items.Count == 0) return;
        // All-favorite → unfavorite all; otherwise favorite all (standard multi-select menu semantics).
        var allFavorite = items.All(i => i.Track!.IsFavorite);
        // Distinct sends each track once even when it is queued several times. The loop below
        // still updates every selected row's Track object.
        await _trackFavoriteService.SetFavoritesAsync(
            items.Select(i => i.Track!.Id).Distinct().ToList(), !allFavorite);
        foreach (var vm in items)
            vm.Track!.IsFavorite = !allFavorite;
        _notifications.Show(
            items.Count == 1
                ? allFavorite ? $"Removed from favorites: {items[0].Title}" : $"Added to favorites: {items[0].Title}"
                : allFavorite ? $"Removed {items.Count} tracks from favorites" : $"Added {items.Count} tracks to favorites",
            NotificationType.Info, 2000);
    }

    [RelayCommand]
    public async Task SetContextRatingAsync(int? halfStars)
    {
        var items = GetContextItems();
        // Ratings are saved one track at a time, and each row is updated right after its save, so
        // a failure partway through leaves the earlier rows already changed. An empty selection
        // does nothing.
        foreach (var item in items)
        {
            await _trackRatingService.SetRatingAsync(item.Track!.Id, halfStars);
            item.Track!.UserRating = halfStars;
        }
    }

    [RelayCommand]
    public async Task MarkContextPlayedAsync() => await SetContextStatusAsync(QueueItemStatus.Played);

    [RelayCommand]
    public async Task MarkContextUnplayedAsync() => await SetContextStatusAsync(QueueItemStatus.Unplayed);

    /// <summary>
    /// Sets the status of all snapshot ids in one service call, patches the visible rows in place
    /// and fetches the counters again without a full reload.
    /// </summary>
    private async Task SetContextStatusAsync(QueueItemStatus status)
    {
        var ids = _contextItemIds.ToList();
        if (ids.Count == 0) return;
        await _queueService.SetItemsStatusAsync(ids, status);
        foreach (var ctxId in ids)
            UpdateItemStatus(ctxId, status);
        await UpdateProgressAsync();
    }

    [RelayCommand]
    public async Task EnrichContextAsync()
    {
        var items = GetContextItems();
        if (items.Count == 0) return;
        // A track queued more than once is enriched only once, although the messages count queue
        // rows.
        var uniqueTrackIds = items.Select(i => i.Track!.Id).Distinct().ToList();
        _notifications.Show(
            items.Count == 1
                ? $"Enriching: {items[0].Title}…"
                : $"Enriching {items.Count} tracks…",
            NotificationType.Info, 2000);
        try
        {
            await _enrichmentService.EnrichTracksAsync(uniqueTrackIds);
            _notifications.Show(
                items.Count == 1
                    ? $"Enrichment complete: {items[0].Title}"
                    : $"Enrichment complete for {items.Count} tracks",
                NotificationType.Info);
        }
        catch (Exception ex)
        {
            _notifications.Show($"Enrichment error: {ex.Message}", NotificationType.Error);
        }
    }


    [RelayCommand]
    public async Task PlayGroupNowAsync(int playlistId)
    {
        // Reads the queue from the service rather than from Items, so this also works for a
        // collapsed group whose rows aren't displayed. The item with the lowest position that has
        // a track is played.
        var (_, queueItems) = await _queueService.GetActiveQueueAsync();
        var item = queueItems
            .Where(i => i.GroupSourcePlaylistId == playlistId && i.Track is not null)
            .OrderBy(i => i.Position)
            .FirstOrDefault();
        if (item?.Track is null) return;
        await PlayFromQueueAsync(item.Id, item.Track);
        await LoadAsync();
    }

    [RelayCommand]
    public async Task RemoveGroupAsync(int playlistId)
    {
        var (_, allItems) = await _queueService.GetActiveQueueAsync();
        var groupItems = allItems.Where(i => i.GroupSourcePlaylistId == playlistId).ToList();
        if (groupItems.Count == 0) return;

        // The current track is compared by track id against the group's items, not by queue item
        // id.
        var currentTrackId = CurrentPlayingTrackId;
        var wasPlaying = currentTrackId.HasValue && groupItems.Any(i => i.Track?.Id == currentTrackId);

        // Suppress the HostQueueChanged-triggered reload so LoadAsync runs exactly once,
        // after the removal — either here via NextTrackCommand (which would call it
        // redundantly) or implicitly through the event (which races our explicit call).
        _suppressQueueReload = true;
        try
        {
            if (wasPlaying)
                await NextTrackAsync();
            await _queueService.RemoveItemsAsync(groupItems.Select(i => i.Id).ToList());
        }
        finally
        {
            _suppressQueueReload = false;
        }

        // The id is dropped from the collapsed set, so a later group for the same playlist starts
        // expanded.
        CollapsedGroups.Remove(playlistId);
        await LoadAsync();
    }

    // ── Custom context menu host commands ─────────────────────────────────────

    [RelayCommand]
    public void ViewTrackDetails(int queueItemId)
    {
        var vm = Items.OfType<QueueItemViewModel>().FirstOrDefault(i => i.Id == queueItemId);
        if (vm?.Track is null) return;
        ShowTrackDetails(vm.Track.Id);
    }

    [RelayCommand]
    public void ShowInLibrary(int queueItemId)
    {
        var vm = Items.OfType<QueueItemViewModel>().FirstOrDefault(i => i.Id == queueItemId);
        if (vm?.Track is null) return;
        ShowInLibraryRequested?.Invoke(vm.Track.Id);
    }

    [RelayCommand]
    public async Task ToggleFavoriteAsync(int queueItemId)
    {
        var vm = Items.OfType<QueueItemViewModel>().FirstOrDefault(i => i.Id == queueItemId);
        if (vm?.Track is null) return;
        // The service returns the new favorite state, and that state picks the message.
        var nowFavorite = await _trackFavoriteService.ToggleFavoriteAsync(vm.Track.Id);
        _notifications.Show(nowFavorite ? $"Added to favorites: {vm.Title}" : $"Removed from favorites: {vm.Title}", NotificationType.Info, 2000);
    }

    [RelayCommand]
    public void RevealInFolder(int queueItemId)
    {
        var vm = Items.OfType<QueueItemViewModel>().FirstOrDefault(i => i.Id == queueItemId);
        if (vm?.Track?.FilePath is null) return;
        // Explorer's /select switch opens the containing folder with the file highlighted; the
        // path is quoted so that spaces in it survive.
        try { System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{vm.Track.FilePath}\""); }
        catch { /* Explorer unavailable */ }
    }

    [RelayCommand]
    public async Task EnrichTrackAsync(int queueItemId)
    {
        var vm = Items.OfType<QueueItemViewModel>().FirstOrDefault(i => i.Id == queueItemId);
        if (vm?.Track is null) return;
        _notifications.Show($"Enriching: {vm.Title}…", NotificationType.Info, 2000);
        try
        {
            await _enrichmentService.EnrichTrackAsync(vm.Track.Id);
            _notifications.Show($"Enrichment complete: {vm.Title}", NotificationType.Info);
        }
        catch (Exception ex)
        {
            _notifications.Show($"Enrichment error: {ex.Message}", NotificationType.Error);
        }
    }

    /// <summary>
    /// Adds every track of a playlist to the end of the play queue.
    /// Called from the library playlist context menu.
    /// </summary>
    public async Task AddPlaylistToQueueAsync(int playlistId, string playlistName)
    {
        // The track ids keep the order returned by the playlist service. PulseQueueFlash runs only
        // after the reload, so the flash goes with a queue that has already been rebuilt.
        var tracks = await _playlistService.GetPlaylistTracksAsync(playlistId);
        var trackIds = tracks.Select(pt => pt.TrackId).ToList();
        await _queueService.AddPlaylistTracksAsync(playlistId, playlistName, trackIds);
        await LoadAsync();
        PulseQueueFlash();
    }

    private void UpdateItemStatus(int queueItemId, QueueItemStatus status)
    {
        var vm = Items.OfType<QueueItemViewModel>().FirstOrDefault(i => i.Id == queueItemId);
        if (vm is not null)
            vm.Status = status;
    }

    /// <summary>
    /// Finds the last row that is Playing, Played or Skipped and inserts the separator right after
    /// it, but only when some Unplayed row exists. The count includes every Unplayed row in the
    /// list, even any above the separator. For example, [Played, Playing, Unplayed, Unplayed] puts
    /// the separator at index 2 with a count of 2. When nothing has played yet, no separator is
    /// added.
    /// </summary>
    private static void InsertUpNextSeparator(List<object> flat)
    {
        int lastPlayedIdx = -1;
        bool hasPending = false;
        for (int i = 0; i < flat.Count; i++)
        {
            if (flat[i] is not QueueItemViewModel vm) continue;
            if (vm.Status is QueueItemStatus.Playing or QueueItemStatus.Played or QueueItemStatus.Skipped)
                lastPlayedIdx = i;
            else if (vm.Status == QueueItemStatus.Unplayed)
                hasPending = true;
        }
        if (lastPlayedIdx >= 0 && hasPending)
        {
            var remaining = flat.OfType<QueueItemViewModel>()
                .Count(i => i.Status == QueueItemStatus.Unplayed);
            flat.Insert(lastPlayedIdx + 1, new QueueUpNextSeparatorViewModel(remaining));
        }
    }

    /// <summary>
    /// The counters come from the service, not from Items, so they include items hidden in
    /// collapsed groups.
    /// </summary>
    private async Task UpdateProgressAsync()
    {
        var (played, total) = await _queueService.GetProgressAsync();
        ProgressText = $"{played} / {total} played";
        QueueItemCount = total;
        IsEmpty = total == 0;
    }

    /// <summary>
    /// When playback comes from the queue, only the row with the playing queue item id is marked,
    /// so other copies of the same track aren't highlighted. Otherwise every row holding the
    /// playing track is marked, and no row is marked when nothing is playing.
    /// </summary>
    private void RefreshCurrentItem()
    {
        var trackId = CurrentPlayingTrackId;
        foreach (var item in Items.OfType<QueueItemViewModel>())
        {
            item.IsCurrentItem = IsQueueContextActive
                ? (CurrentPlayingQueueItemId is { } cid && item.Id == cid)
                : (item.Track?.Id == trackId && trackId.HasValue);
        }
    }

    /// <summary>
    /// Updates the preference row with the lowest Id and creates one with Id 1 when the table is
    /// empty. The timestamps are stored in UTC.
    /// </summary>
    private async Task PersistTrackActiveSongPreferenceAsync(bool value)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync();
        var prefs = await ctx.UserPreferences.OrderBy(p => p.Id).FirstOrDefaultAsync();
        if (prefs is null)
        {
            prefs = new UserPreferences
            {
                Id = 1,
                CreatedAt = DateTime.UtcNow
            };
            await ctx.UserPreferences.AddAsync(prefs);
        }

        prefs.TrackActiveSongInQueue = value;
        prefs.UpdatedAt = DateTime.UtcNow;
        await ctx.SaveChangesAsync();
    }
}
