/*
 * Backs the library screen's commands for artist compilations, album and track enrichment, track
 * removal, pending-enrichment review and scan or enrichment cancellation, plus initialization,
 * startup folder rescans and handlers for background queue, playback, favorite, rating,
 * auto-accept and playlist-generation events. Many commands only validate input and then raise an
 * event such as ReEnrichmentRequested or ScanFoldersRequested, leaving the work to the subscriber.
 * The fields _enrichCts and _scanCts hold the cancellation source of the running enrichment or
 * scan and are reset to null when it ends, which is how the Cancel commands and Dispose reach it.
 * Event handlers push their property changes through the UI dispatcher, and _disposed lets queued
 * callbacks bail out after Dispose.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class LibraryViewModel : LibraryViewModelBase<TrackViewModel>, IDisposable, ILibraryFollowSurface
{
    [RelayCommand]
    public async Task CreateArtistCompilationAsync(ArtistCardViewModel? artist)
    {
        // Starts from the grid selection and adds the clicked artist only if its name is not
        // already present, compared case-insensitively, so a selection of "Abba" plus a clicked
        // "ABBA" still yields one name.
        var artistNames = ArtistGrid.SelectedArtists.Select(a => a.Name).ToList();
        if (artist is not null && !artistNames.Contains(artist.Name, StringComparer.OrdinalIgnoreCase))
        {
            artistNames.Add(artist.Name);
        }

        // Reached only when nothing is selected and no artist was passed; the service is never
        // called with an empty list.
        if (artistNames.Count == 0)
        {
            _notifications.Show("Select one or more artists first.", NotificationType.Warning, 2500);
            return;
        }

        // The playlist name is stamped with the local date in yyyy-MM-dd form, so two compilations
        // made on the same day get the same name.
        var options = new ArtistCompilationOptions
        {
            ArtistNames = artistNames,
            PlaylistName = $"Artist Compilation - {DateTime.Now:yyyy-MM-dd}",
            TopTracksOnly = false,
            TopTracksThreshold = 5,
            MinimumRating = 0
        };

        // There is no try block here, so a failure in the compilation service propagates out of
        // the command and no success notification is shown.
        var result = await _compilationService.CreateCompilationAsync(options);
        _notifications.Show($"Created \"{result.Playlist.Name}\" with {result.TracksIncluded} tracks.",
            NotificationType.Success, 3500);
    }

    [RelayCommand]
    public async Task EnrichAlbumAsync(AlbumCardViewModel? album)
    {
        // The same resolved album list feeds both the label used in messages and the track id
        // lookup, so the two always describe the same albums.
        var albums = ResolveAlbums(album);
        var label = AlbumLabel(albums);
        var ids = await GetAlbumTrackIdsAsync(albums);
        if (ids.Count == 0)
        {
            _notifications.Show($"No tracks found for {label}.", NotificationType.Success, 2500);
            return;
        }

        // No enrichment runs here; the ids and label are handed to whoever subscribes, and with no
        // subscriber the null-conditional call does nothing.
        ReEnrichmentRequested?.Invoke(ids, label);
    }

    [RelayCommand]
    public async Task RemoveAlbumAsync(AlbumCardViewModel? album)
    {
        // RemoveTracksAsync returns early on an empty list and asks for confirmation before
        // anything is removed; no cancellation token is available here.
        var ids = await GetAlbumTrackIdsAsync(ResolveAlbums(album));
        await RemoveTracksAsync(ids, CancellationToken.None);
    }

    [RelayCommand]
    public async Task GoUpAsync()
    {
        // Both drill fields are cleared before the reload so that LoadAlbumsAsync runs with
        // neither an artist nor an album scope.
        DrillArtist = null;
        DrillAlbum = null;
        await LoadAlbumsAsync();
    }

    [RelayCommand]
    public void OpenScanFolders()
    {
        ScanFoldersRequested?.Invoke();
    }

    [RelayCommand]
    public void GenerateDynamicPlaylist()
    {
        GenerateDynamicPlaylistRequested?.Invoke();
    }

    [RelayCommand]
    public async Task ReEnrichLibraryAsync()
    {
        try
        {
            // A fresh context is created per call and disposed when the method leaves the using
            // scope.
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Only the ids are projected, so whole track rows are not loaded just to build the
            // list.
            var ids = await ctx.Tracks.Select(t => t.Id).ToListAsync();
            if (ids.Count == 0)
            {
                _notifications.Show("No tracks available to re-enrich.", NotificationType.Success, 2500);
                return;
            }

            // A database failure while reading ids lands in the catch below as an error
            // notification instead of escaping the command.
            ReEnrichmentRequested?.Invoke(ids, "Entire Library");
        }
        catch (Exception ex)
        {
            _notifications.Show($"Failed to load tracks for re-enrichment: {ex.Message}",
                NotificationType.Error, 4000);
        }
    }

    [RelayCommand]
    public void CancelScan()
    {
        // The field is null when no scan is running, making this a no-op; Cancel only signals the
        // token, and the scan loop reacts at its next check.
        _scanCts?.Cancel();
    }

    [RelayCommand]
    public void CancelEnrichment()
    {
        _enrichCts?.Cancel();
    }

    // ── Background enrichment ─────────────────────────────────────────────────

    [RelayCommand]
    public void PauseBackgroundEnrichment()
    {
        _enrichmentQueue.Pause();
        // IsBackgroundEnrichmentPaused will be updated via OnBackgroundPauseStateChanged.
    }

    [RelayCommand]
    public void ResumeBackgroundEnrichment()
    {
        _enrichmentQueue.Resume();
        // IsBackgroundEnrichmentPaused will be updated via OnBackgroundPauseStateChanged.
    }

    [RelayCommand]
    public void ToggleBackgroundEnrichmentPause()
    {
        // Picks the opposite action from the current flag, which is kept in step by
        // OnBackgroundPauseStateChanged and UpdateBackgroundEnrichmentStatus.
        if (IsBackgroundEnrichmentPaused)
            ResumeBackgroundEnrichment();
        else
            PauseBackgroundEnrichment();
    }

    // ------------------------------------------------------------------
    // Context-menu actions
    // ------------------------------------------------------------------

    [RelayCommand]
    public async Task EnrichSelectedTrackAsync(TrackViewModel? track, CancellationToken ct = default)
    {
        // Falls back to the grid's selected track when the command is invoked without a parameter.
        track ??= SelectedTrack;
        if (track is null)
            return;

        // A linked source lets either the caller's token or CancelEnrichment stop the work;
        // storing it in the field is what gives CancelEnrichment access.
        _enrichCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var enrichCt = _enrichCts.Token;
        _notifications.Show($"Enriching: {track.Title}…", NotificationType.Success, 2000);
        try
        {
            // There is no separate cancel branch here, so a cancellation reaches the general catch
            // and is reported as an enrichment error.
            await _enrichmentService.EnrichTrackAsync(track.Id, cancellationToken: enrichCt);
            _notifications.Show($"Enrichment complete: {track.Title}", NotificationType.Success, 3000);
            // The view and pending count are refreshed only after a successful enrichment.
            await RefreshAfterMetadataChangeAsync();
        }
        catch (Exception ex)
        {
            _notifications.Show($"Enrichment error: {ex.Message}", NotificationType.Error, 3000);
        }
        finally
        {
            // Clearing the field afterwards turns a later CancelEnrichment into a no-op.
            _enrichCts = null;
        }
    }

    [RelayCommand]
    public void ReEnrichSelectedTrack(TrackViewModel? track)
    {
        track ??= SelectedTrack;
        if (track is null)
            return;
        ReEnrichmentRequested?.Invoke([track.Id], track.Title);
    }

    [RelayCommand]
    private async Task EnrichSelectedTracksAsync(CancellationToken ct = default)
    {
        // GetSelectedTrackIds falls back to the single selected track when no rows are checked.
        var ids = GetSelectedTrackIds();
        await EnrichTracksAsync(ids, ct);
    }

    private async Task EnrichTracksAsync(IReadOnlyList<int> ids, CancellationToken ct)
    {
        // An empty list returns before any notification or cancellation source is created.
        if (ids.Count == 0) return;

        _enrichCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var enrichCt = _enrichCts.Token;
        _notifications.Show($"Enriching {ids.Count} track(s)…", NotificationType.Success, 2000);
        try
        {
            // Tracks are enriched one at a time in list order; a cancellation stops the remaining
            // ones, is swallowed silently and skips the refresh, while tracks already done stay
            // enriched.
            foreach (var id in ids)
                await _enrichmentService.EnrichTrackAsync(id, cancellationToken: enrichCt);

            _notifications.Show($"Batch enrichment complete ({ids.Count} tracks)", NotificationType.Success, 3000);
            // The view is refreshed once for the whole batch rather than after each track.
            await RefreshAfterMetadataChangeAsync();
        }
        catch (OperationCanceledException)
        {
            // cancelled
        }
        catch (Exception ex)
        {
            _notifications.Show($"Enrichment error: {ex.Message}", NotificationType.Error, 3000);
        }
        finally
        {
            _enrichCts = null;
        }
    }

    [RelayCommand(CanExecute = nameof(CanReviewPendingEnrichments))]
    public Task ReviewPendingQueueAsync(CancellationToken ct = default)
    {
        // Passing null widens the review from a single track to every pending enrichment in the
        // library.
        return ReviewPendingEnrichmentsAsync(null, ct);
    }

    [RelayCommand(CanExecute = nameof(CanReviewPendingEnrichments))]
    public async Task ReviewPendingEnrichmentsAsync(TrackViewModel? track, CancellationToken ct = default)
    {
        var scopedTrack = track;
        try
        {
            // The launch flag is raised before the first await and lowered in finally, so it
            // clears on every exit path, including the early returns.
            IsReviewPendingLaunchInProgress = true;
            StatusMessage = scopedTrack is not null ? $"Loading pending enrichments for: {scopedTrack.Title}" : "Loading pending enrichments...";

            var pending = scopedTrack is null
                ? await _enrichmentService.GetAllPendingEnrichmentsAsync(ct)
                : await _enrichmentService.GetPendingEnrichmentsAsync(scopedTrack.Id, ct);

            // Even with nothing pending the count is refreshed, so a stale badge is corrected.
            if (pending.Count == 0)
            {
                await RefreshPendingCountAsync();
                StatusMessage = scopedTrack is not null
                    ? $"No pending enrichments for: {scopedTrack.Title}"
                    : "No pending enrichments in library.";
                return;
            }

            // The delegate is invoked directly rather than with ?., so this null check is what
            // keeps a missing dialog handler from throwing.
            if (ReviewEnrichmentRequested is null)
            {
                StatusMessage = "Review dialog is unavailable.";
                _notifications.Show("Review dialog is unavailable.", NotificationType.Error, 3000);
                return;
            }

            var writeToFile = await LoadWriteToFilePrefAsync(ct);
            // Awaiting the dialog delegate makes the count refresh and final status wait until the
            // review is finished.
            await ReviewEnrichmentRequested(pending, writeToFile);
            await RefreshPendingCountAsync();
            // With 1234 items left after the dialog, N0 formatting gives "Enrichment review
            // paused. 1,234 item(s) remain pending."
            StatusMessage = PendingEnrichmentCount > 0
                ? $"Enrichment review paused. {PendingEnrichmentCount:N0} item(s) remain pending."
                : "Enrichment review complete.";
        }
        catch (OperationCanceledException)
        {
            // A cancelled review leaves the pending count as it was.
            StatusMessage = "Review cancelled.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Review error: {ex.Message}";
            _notifications.Show($"Review error: {ex.Message}", NotificationType.Error, 3000);
            await RefreshPendingCountAsync();
        }
        finally
        {
            IsReviewPendingLaunchInProgress = false;
        }
    }

    [RelayCommand]
    public async Task RemoveSelectedTrackAsync(TrackViewModel? track, CancellationToken ct = default)
    {
        track ??= SelectedTrack;
        if (track is null)
            return;

        // Confirmation happens inside RemoveTracksAsync, so a single-track removal is still
        // confirmed.
        await RemoveTracksAsync([track.Id], ct);
    }

    [RelayCommand]
    public async Task RemoveSelectedTracksAsync(CancellationToken ct = default)
    {
        var ids = GetSelectedTrackIds();
        if (ids.Count == 0)
            return;

        await RemoveTracksAsync(ids, ct);
    }

    public List<int> GetSelectedTrackIds()
    {
        // Checked rows win; only when none are checked is the current row used, and the list is
        // still empty when neither exists.
        var ids = Tracks.Where(t => t.IsSelected).Select(t => t.Id).ToList();
        if (ids.Count == 0 && SelectedTrack is not null)
            ids = [SelectedTrack.Id];
        return ids;
    }

    /// <summary>
    /// Resets only display state; the enrichment queue and the pause flag are not touched.
    /// </summary>
    public void ClearEnrichmentState()
    {
        IsEnriching = false;
        IsBackgroundEnriching = false;
        BackgroundEnrichStatusText = string.Empty;
        EnrichStatusDetail = string.Empty;
    }

    // ── Startup scan lifecycle ─────────────────────────────────────────────────

    public override void BeginExternalScan(string folderName)
    {
        // RunStartupScansAsync drives these three overrides per folder; being overrides of the
        // base, they let other callers drive the same scan display.
        IsScanning = true;
        ScanProgress = 0;
        ScanStatusDetail = $"Scanning: {folderName}";
    }

    public override void UpdateExternalScanProgress(string folderName, int processed, int total)
    {
        // The 100.0 forces floating-point division before truncation: 3 of 8 gives 37, and a total
        // of 0 yields 0 instead of dividing by zero.
        ScanProgress = total > 0 ? (int)(100.0 * processed / total) : 0;
        ScanStatusDetail = $"Scanning: {folderName} ({processed}/{total})";
    }

    public override void EndExternalScan(string folderName, int totalFound)
    {
        IsScanning = false;
        ScanProgress = 0;
        ScanStatusDetail = string.Empty;
        // A count of 0 gives the shorter message without a number, for example "Scan complete:
        // Music."
        StatusMessage = totalFound > 0
            ? $"Scan complete: {totalFound} tracks found in {folderName}."
            : $"Scan complete: {folderName}.";
    }

    // ------------------------------------------------------------------
    // Dynamic playlist load
    // ------------------------------------------------------------------

    public async Task LoadPlaylistAsync(int playlistId)
    {
        // Set before the first await so generation progress events can match this playlist while
        // its tracks are still loading.
        _currentLoadedPlaylistId = playlistId;
        var playlistTracks = await _playlistService.GetPlaylistTracksAsync(playlistId);
        // The track list is replaced wholesale by fresh view models built from the playlist
        // entries.
        Tracks.Clear();
        foreach (var pt in playlistTracks)
            Tracks.Add(new TrackViewModel(pt.Track));
        // The new view models start without playback state, so the now-playing highlight is
        // reapplied.
        UpdateNowPlayingHighlight();
        // Three outcomes: a generation message while this playlist is still being generated, else
        // "1 track in playlist" or "1,200 tracks in playlist", else the empty-result hint.
        StatusMessage = IsGeneratingCurrentPlaylist(playlistId)
            ? BuildPlaylistGenerationStatusMessage(Tracks.Count)
            : Tracks.Count > 0
                ? $"{Tracks.Count:N0} track{(Tracks.Count == 1 ? string.Empty : "s")} in playlist"
                : "Generated playlist is empty — try lowering the similarity threshold.";
    }

    public async Task RefreshAfterMetadataChangeAsync()
    {
        // The view reloads before the pending count is re-read.
        await RefreshCurrentViewAsync();
        await RefreshPendingCountAsync();
    }

    // ------------------------------------------------------------------
    // Init
    // ------------------------------------------------------------------

    public async Task InitializeAsync()
    {
        try
        {
            // The stored display limit is read before LoadTracksAsync so the first load already
            // uses it; the filter is set up before tracks too.
            await LoadDisplayLimitPreferenceAsync();
            await RefreshLibraryFollowPreferencesAsync();
            await Filter.InitializeAsync();
            await LoadTracksAsync();
            // The initial-load flag drops once tracks are shown, before the startup scans run, so
            // the library is usable during scanning.
            IsInitialLoadInProgress = false;
            await RefreshPendingCountAsync();
            UpdateBackgroundEnrichmentStatus();
            await RunStartupScansAsync();
        }
        catch (Exception ex)
        {
            // Any failure in an earlier step skips the remaining steps, including the startup
            // scans.
            StatusMessage = $"Initialization error: {ex.Message}";
            IsInitialLoadInProgress = false;
        }
    }

    // ------------------------------------------------------------------
    // Private helpers
    // ------------------------------------------------------------------

    private async Task LoadDisplayLimitPreferenceAsync()
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // The row with the lowest Id serves as the preference record; a missing row or a null,
            // zero or negative limit keeps the current value.
            var prefs = await ctx.UserPreferences.OrderBy(p => p.Id).FirstOrDefaultAsync();
            if (prefs?.TrackDisplayLimit is > 0)
                TrackDisplayLimit = prefs.TrackDisplayLimit;
        }
        catch { /* best-effort */ }
    }

    private async Task SaveDisplayLimitAndReloadAsync(int value)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var prefs = await ctx.UserPreferences.OrderBy(p => p.Id).FirstOrDefaultAsync();
            // Without a preference row nothing is written, yet the tracks are still reloaded
            // below.
            if (prefs is not null)
            {
                prefs.TrackDisplayLimit = value;
                prefs.UpdatedAt = DateTime.UtcNow;
                await ctx.SaveChangesAsync();
            }
        }
        catch { /* best-effort */ }
        // The reload sits outside the try so it runs even when saving the preference fails.
        await LoadTracksAsync();
    }

    protected override async Task RefreshPendingCountAsync()
    {
        try
        {
            // On failure the previous count is kept.
            var count = await _pendingEnrichmentBulkAcceptanceService.GetPendingItemCountAsync();
            PendingEnrichmentCount = count;
        }
        catch { /* best-effort */ }
    }

    private async Task RemoveTracksAsync(IReadOnlyList<int> trackIds, CancellationToken ct)
    {
        if (trackIds.Count == 0)
            return;

        // One id gives "Remove this track from your library?", five give "Remove these 5 tracks
        // from your library?".
        var subject = trackIds.Count == 1 ? "this track" : $"these {trackIds.Count} tracks";
        var confirmed = await _confirmationDialogService.ConfirmAsync(
            $"Remove {subject} from your library?",
            "Confirm Remove");
        if (!confirmed) return;

        // deleteFromDisk is passed as false, so only removal from the library is requested.
        await _trackRemovalService.RemoveTracksAsync(trackIds, deleteFromDisk: false, cancellationToken: ct);
        _notifications.Show($"Removed {trackIds.Count} track(s) from library.", NotificationType.Success, 3000);
        await LoadTracksAsync();
    }

    private void UpdateNowPlayingHighlight()
    {
        // Each row compares its id to the current track; the paused flag is set on every row from
        // the player state, whether or not that row is playing.
        var playingId = _playback.CurrentPlayingTrackId;
        foreach (var track in Tracks)
        {
            track.IsPlaying = track.Id == playingId;
            track.IsPlaybackPaused = !_playback.IsPlaying;
        }
    }

    /// <summary>
    /// Syncs <see cref="BackgroundEnrichStatusText"/> from current queue state.
    /// Called on <see cref="IEnrichmentQueueService.StateChanged"/>.
    /// </summary>
    protected override void UpdateBackgroundEnrichmentStatus()
    {
        // For example, paused with 1500 remaining, 3 deferred and a current title gives "Paused —
        // 1,500 remaining (3 waiting to retry) · Title"; with nothing remaining the text is empty.
        var remaining = _enrichmentQueue.RemainingCount;
        IsBackgroundEnriching = remaining > 0;
        IsBackgroundEnrichmentPaused = _enrichmentQueue.IsPaused;

        var deferred = _enrichmentQueue.DeferredRetryCount;
        BackgroundEnrichStatusText = remaining != 0
            ? $"{(IsBackgroundEnrichmentPaused ? "Paused" : "Enriching metadata")} — {remaining:N0} remaining"
              + (deferred > 0 ? $" ({deferred:N0} waiting to retry)" : string.Empty)
              + (string.IsNullOrWhiteSpace(_enrichmentQueue.CurrentTrackTitle)
                  ? string.Empty
                  : $" · {_enrichmentQueue.CurrentTrackTitle}")
            : string.Empty;
    }

    private void OnBackgroundQueueStateChanged()
    {
        // _disposed is checked before dispatching and again inside the callback, because Dispose
        // can run between queuing and execution.
        if (_disposed) return;
        _uiDispatcher.InvokeAsync(() =>
        {
            if (!_disposed)
                UpdateBackgroundEnrichmentStatus();
        });
    }

    // ── Disposal ──────────────────────────────────────────────────────────────

    public void Dispose()
    {
        // Set first so any callback already queued on the dispatcher sees it and returns before
        // touching state.
        _disposed = true;
        _playback.TrackStatsUpdated -= OnTrackStatsUpdated;
        _enrichmentQueue.StateChanged -= OnBackgroundQueueStateChanged;
        _enrichmentQueue.PauseStateChanged -= OnBackgroundPauseStateChanged;
        _enrichmentQueue.TrackEnriched -= OnTrackEnrichedBackground;
        _enrichmentQueue.QueueDrained -= OnQueueDrainedBackground;
        // Cancelling the startup scan lets RunStartupScansAsync stop at its next token check.
        _scanCts?.Cancel();
    }

    // ── Startup scan orchestration ────────────────────────────────────────────

    /// <summary>
    /// Rescans every enabled folder flagged RescanOnStartup, then reloads the track list.
    /// </summary>
    private async Task RunStartupScansAsync()
    {
        // A new source per run is stored in the field so CancelScan and Dispose can stop it.
        _scanCts = new CancellationTokenSource();
        var ct = _scanCts.Token;

        try
        {
            var folders = await _folderService.GetAllFoldersAsync(ct);
            // Only folders that are both enabled and flagged for rescan on startup are scanned, in
            // the order the folder service returns them.
            foreach (var folder in folders.Where(f => f.IsEnabled && f.RescanOnStartup))
            {
                // Checked between folders, so a cancel during one folder's scan also prevents the
                // next from starting.
                ct.ThrowIfCancellationRequested();
                BeginExternalScan(folder.FolderName);

                // Progress<T> posts its callback to the synchronization context captured when it
                // is constructed, so the property updates return to that context.
                var progress = new Progress<ScanProgress>(p =>
                    UpdateExternalScanProgress(folder.FolderName, p.Processed, p.Total));

                // Task.Run keeps the rescan off the calling thread; the token passed to Task.Run
                // only prevents the start if it is already cancelled.
                await Task.Run(() => _scanner.RescanFolderAsync(folder.Id, progress, ct), ct);
                // The count is read after the rescan so the end message reflects the folder's new
                // contents.
                var count = await _folderService.GetTrackCountAsync(folder.Id);
                EndExternalScan(folder.FolderName, count);
            }

            // Tracks are reloaded once after all folders, not after each one.
            await LoadTracksAsync();
        }
        catch (OperationCanceledException)
        {
            IsScanning = false;
            ScanStatusDetail = string.Empty;
        }
        catch (Exception ex)
        {
            // Startup scan errors are non-fatal; library browsing still works with prior data.
            IsScanning = false;
            ScanProgress = 0;
            ScanStatusDetail = string.Empty;
            StatusMessage = $"Scan error: {ex.Message}";
        }
        finally
        {
            // Clearing the field makes a CancelScan after the scans end a no-op.
            _scanCts = null;
        }
    }

    /// <summary>
    /// The pause flag is set on the UI thread from the value carried by the event.
    /// </summary>
    private void OnBackgroundPauseStateChanged(bool isPaused) =>
        Dispatcher.UIThread.InvokeAsync(() => IsBackgroundEnrichmentPaused = isPaused);

    private void OnTrackEnrichedBackground(int trackId) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // The selected count is recomputed before the reload, then the track list and pending
            // count are refreshed for each enriched track.
            SelectedCount = GetSelectedTrackIds().Count;
            await LoadTracksAsync();
            await RefreshPendingCountAsync();
        });

    private void OnTrackStatsUpdated(TrackPlaybackStats stats)
    {
        if (_disposed) return;
        _uiDispatcher.InvokeAsync(() =>
        {
            if (_disposed) return;
            // A track can appear both in the main list and in the folder tree, so rows in both are
            // updated.
            foreach (var track in Tracks.Where(t => t.Id == stats.TrackId))
                track.UpdateStats(stats);
            foreach (var track in LocationTree.FolderTracks.Where(t => t.Id == stats.TrackId))
                track.UpdateStats(stats);
        });
    }

    private void OnTrackFavoriteChanged(object? sender, TrackFavoriteChangedEventArgs e)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (var track in Tracks.Where(t => t.Id == e.TrackId))
                track.IsFavorite = e.IsFavorite;
            foreach (var track in LocationTree.FolderTracks.Where(t => t.Id == e.TrackId))
                track.IsFavorite = e.IsFavorite;
        });
    }

    private void OnTrackRatingChanged(object? sender, TrackRatingChangedEventArgs e)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            foreach (var track in Tracks.Where(t => t.Id == e.TrackId))
                track.Rating = e.Rating;
        });
    }

    private void OnQueueDrainedBackground(int totalEnriched) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // The background flags are cleared immediately instead of waiting for the next queue
            // state update.
            IsBackgroundEnriching = false;
            BackgroundEnrichStatusText = string.Empty;
            _notifications.Show($"Background enrichment complete: {totalEnriched} tracks enriched.",
                NotificationType.Success, 3000);
            await RefreshPendingCountAsync();
        });

    private void OnPendingAutoAcceptStarted(int totalCount) =>
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsBackgroundAutoAccepting = true;
            // For example 2500 items gives "Auto-accepting 2,500 pending item(s)...".
            BackgroundAutoAcceptStatusText = $"Auto-accepting {totalCount:N0} pending item(s)...";
        });

    private void OnPendingAutoAcceptProgressChanged(int processedCount, int totalCount) =>
        Dispatcher.UIThread.InvokeAsync(() =>
            BackgroundAutoAcceptStatusText = $"Auto-accepting... ({processedCount}/{totalCount})");

    private void OnPendingAutoAcceptCompleted(PendingEnrichmentAutoAcceptCompleted completion) =>
        Dispatcher.UIThread.InvokeAsync(async () =>
        {
            IsBackgroundAutoAccepting = false;
            BackgroundAutoAcceptStatusText = string.Empty;
            _notifications.Show(
                $"Auto-accept complete: {completion.AcceptedCount} accepted, {completion.FailedCount} failed.",
                NotificationType.Success,
                5000);
            await RefreshPendingCountAsync();
        });

    private void OnPlaylistGenerationStarted(int playlistId, string playlistName) =>
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            IsPlaylistGenerating = true;
            PlaylistGenerationStatusText = $"Generating: {playlistName}...";
            // Progress from an earlier generation is reset before the new one starts reporting.
            ResetPlaylistGenerationProgress();
        });

    private void OnPlaylistGenerationProgress(int playlistId, PlaylistGenerationProgress progress) =>
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            ApplyPlaylistGenerationProgress(progress);

            // The status line changes only when the playlist being generated is the one currently
            // loaded by LoadPlaylistAsync.
            if (_currentLoadedPlaylistId == playlistId)
                StatusMessage = BuildPlaylistGenerationStatusMessage(Tracks.Count);
        });
}
