/*
 * Turns library browse actions on moods, genres, artists, albums and single tracks into playback,
 * queue, enrichment, rescan and dialog operations, and mirrors background enrichment progress into
 * bound status properties. Most play commands resolve a card or key to a list of track ids through
 * the browse service, hand the ids to the playback or queue service, reload the queue view model,
 * then flash the queue and show a notification. Album commands read the shared ContextAlbums
 * multi-selection, and Enrich and Remove set ContextTrackIds only while an existing selection
 * command runs. Enrichment, favorite, rating and auto-accept events are posted to the WPF
 * dispatcher before they change bound state.
 */
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services;
using PelvaZo.Services.LocalArtwork;
using PelvaZo.UI.Views;
using Microsoft.EntityFrameworkCore;
using System.Windows;

namespace PelvaZo.UI.ViewModels
{
    /// <summary>
    /// MVVM ViewModel for library management — scanning, enrichment, navigation, and metadata editing.
    /// </summary>
    public partial class LibraryViewModel : LibraryViewModelBase<TrackViewModel>, ILibraryFollowSurface
    {
        #region Playback Overrides

        /// <summary>Nav action: load tracks for an item, call playback, then refresh queue if visible.</summary>
        private async Task RunTrackSetAsync(Func<Task<IReadOnlyList<Track>>> load, string label, TrackSetAction action)
        {
            // The loader runs only here, after the caller's blank-key guard, so no query is made
            // for an empty mood or genre; ids are passed on in the order the loader returned them.
            var tracks = await load();
            var ids = tracks.Select(t => t.Id).ToList();
            // PlayNow only reloads the queue; PlayNext and Queue also flash the queue and report
            // label and count, e.g. "Queued genre: Jazz (12 tracks)". Any action other than
            // PlayNow and PlayNext, including Queue, falls to the default branch and appends with
            // AddTracksAsync.
            switch (action)
            {
                case TrackSetAction.PlayNow:
                    await _playback.PlayNowFromLibraryAsync(ids);
                    await RefreshQueueIfVisibleAsync();
                    break;
                case TrackSetAction.PlayNext:
                    await _queueService.InsertNextBatchAsync(ids);
                    await RefreshQueueIfVisibleAsync();
                    _queueViewModel.PulseQueueFlash();
                    _notifications.Show($"Playing next: {label} ({ids.Count} tracks)", NotificationType.Info);
                    break;
                default:
                    await _queueService.AddTracksAsync(ids);
                    await RefreshQueueIfVisibleAsync();
                    _queueViewModel.PulseQueueFlash();
                    _notifications.Show($"Queued {label} ({ids.Count} tracks)", NotificationType.Info);
                    break;
            }
        }

        /// <summary>
        /// [RelayCommand] has the toolkit generate a command property named after the method
        /// without the Async suffix, here PlayNowMoodCommand, which passes its parameter as mood. A
        /// null or whitespace mood returns before anything is loaded or queued.
        /// </summary>
        [RelayCommand]
        public async Task PlayNowMoodAsync(string? mood)
        {
            if (string.IsNullOrWhiteSpace(mood)) return;
            await RunTrackSetAsync(() => _browseService.GetTracksByMoodAsync(mood), "mood: " + mood, TrackSetAction.PlayNow);
        }
        /// <summary>
        /// Same guard, loader and label as the play-now variant; only the action differs, sending
        /// the ids through InsertNextBatchAsync.
        /// </summary>
        [RelayCommand]
        public async Task PlayNextMoodAsync(string? mood)
        {
            if (string.IsNullOrWhiteSpace(mood)) return;
            await RunTrackSetAsync(() => _browseService.GetTracksByMoodAsync(mood), "mood: " + mood, TrackSetAction.PlayNext);
        }
        [RelayCommand]
        public async Task QueueMoodAsync(string? mood)
        {
            if (string.IsNullOrWhiteSpace(mood)) return;
            await RunTrackSetAsync(() => _browseService.GetTracksByMoodAsync(mood), "mood: " + mood, TrackSetAction.Queue);
        }

        /// <summary>
        /// Genre commands mirror the mood ones, with the label prefixed "genre: " and tracks loaded
        /// by GetTracksByGenreAsync.
        /// </summary>
        [RelayCommand]
        public async Task PlayNowGenreAsync(string? genre)
        {
            if (string.IsNullOrWhiteSpace(genre)) return;
            await RunTrackSetAsync(() => _browseService.GetTracksByGenreAsync(genre), "genre: " + genre, TrackSetAction.PlayNow);
        }
        [RelayCommand]
        public async Task PlayNextGenreAsync(string? genre)
        {
            if (string.IsNullOrWhiteSpace(genre)) return;
            await RunTrackSetAsync(() => _browseService.GetTracksByGenreAsync(genre), "genre: " + genre, TrackSetAction.PlayNext);
        }
        [RelayCommand]
        public async Task QueueGenreAsync(string? genre)
        {
            if (string.IsNullOrWhiteSpace(genre)) return;
            await RunTrackSetAsync(() => _browseService.GetTracksByGenreAsync(genre), "genre: " + genre, TrackSetAction.Queue);
        }



        /// <summary>
        /// Artist commands don't go through RunTrackSetAsync; they inline the same steps, and their
        /// notifications give only the track count, without a label.
        /// </summary>
        [RelayCommand]
        public async Task PlayNowArtistAsync(ArtistCardViewModel artist)
        {
            var ids = await GetArtistTrackIdsAsync(artist);
            await _playback.PlayNowFromLibraryAsync(ids);
            await RefreshQueueIfVisibleAsync();
        }

        [RelayCommand]
        public async Task PlayNextArtistAsync(ArtistCardViewModel artist)
        {
            var ids = await GetArtistTrackIdsAsync(artist);
            await _queueService.InsertNextBatchAsync(ids);
            await RefreshQueueIfVisibleAsync();
            _queueViewModel.PulseQueueFlash();
            _notifications.Show($"Playing next: {ids.Count} tracks", NotificationType.Info);
        }

        [RelayCommand]
        public async Task QueueArtistAsync(ArtistCardViewModel artist)
        {
            var ids = await GetArtistTrackIdsAsync(artist);
            await _queueService.AddTracksAsync(ids);
            await RefreshQueueIfVisibleAsync();
            _queueViewModel.PulseQueueFlash();
            _notifications.Show($"Queued {ids.Count} tracks", NotificationType.Info);
        }

        /// <summary>
        /// Works on the artist grid's current multi-selection rather than a card parameter; an
        /// empty selection shows a warning and stops before any dialog opens.
        /// </summary>
        [RelayCommand]
        public async Task CreateArtistCompilationAsync()
        {
            var selected = ArtistGrid.SelectedArtists;
            if (selected.Count == 0)
            {
                _notifications.Show("Select one or more artists first.", NotificationType.Warning);
                return;
            }

            // Only the artist names reach the dialog's view model, which also gets the compilation
            // service.
            var names = selected.Select(a => a.Name).ToList();
            var vm = new ArtistCompilationViewModel(_compilationService, names);
            var dialog = new ArtistCompilationDialog(vm);

            // The dialog is owned by the first open MainWindow when one exists, so it stays above
            // that window; with none it opens unowned.
            var owner = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            if (owner is not null) dialog.Owner = owner;

            // Only an explicit OK (true) continues; cancelling or closing the window (false or
            // null) creates nothing. Options are built after the dialog closes, so they reflect
            // the user's final choices.
            if (dialog.ShowDialog() != true) return;

            var options = vm.BuildOptions();
            var result = await _compilationService.CreateCompilationAsync(options);
            // Reports the new playlist's name and the TracksIncluded count from the result, e.g.
            // Created "Mix" with 40 tracks.
            _notifications.Show($"Created \"{result.Playlist.Name}\" with {result.TracksIncluded} tracks", NotificationType.Success, 3000);
        }
        /// <summary>
        /// One or more albums whose tracks should be treated as a single set. Populated by grid multi-select.
        /// </summary>
        public IReadOnlyList<AlbumCardViewModel>? ContextAlbums { get; set; }

        /// <summary>
        /// Aggregates track ids from all <see cref="ContextAlbums"/> (if set) or just <paramref name="album"/>.
        /// </summary>
        private async Task<List<int>> GetAlbumTrackIdsAsync(AlbumCardViewModel album)
        {
            // With at least one context album the passed card is used only if it is among them;
            // otherwise a one-element collection expression wraps it. Example: albums A (tracks 1,
            // 2) and B (tracks 2, 3) yield ids 1, 2, 3 in first-seen order, as the HashSet skips
            // the repeated 2. ContextAlbums isn't cleared here.
            var set = ContextAlbums is { Count: > 0 } ? ContextAlbums : [album];
            var ids = new List<int>();
            var seen = new HashSet<int>();
            foreach (var a in set)
            {
                // Albums are looked up by title plus artist, one awaited query per album, in
                // sequence.
                foreach (var t in await _browseService.GetTracksByAlbumAsync(a.Title, a.Artist))
                {
                    if (seen.Add(t.Id)) ids.Add(t.Id);
                }
            }
            return ids;
        }

        /// <summary>
        /// Gives "N albums" only for two or more context albums, e.g. three selected gives "3
        /// albums"; with none or one it uses the passed card's title.
        /// </summary>
        private string AlbumLabel(AlbumCardViewModel album)
            => ContextAlbums is { Count: > 1 } c ? $"{c.Count} albums" : album.Title;

        [RelayCommand]
        public async Task PlayNowAlbumAsync(AlbumCardViewModel album)
        {
            var ids = await GetAlbumTrackIdsAsync(album);
            await _playback.PlayNowFromLibraryAsync(ids);
            await RefreshQueueIfVisibleAsync();
        }

        [RelayCommand]
        public async Task PlayNextAlbumAsync(AlbumCardViewModel album)
        {
            // The label is taken before the ids are loaded; both read the same ContextAlbums
            // state.
            var label = AlbumLabel(album);
            var ids = await GetAlbumTrackIdsAsync(album);
            await _queueService.InsertNextBatchAsync(ids);
            await RefreshQueueIfVisibleAsync();
            _queueViewModel.PulseQueueFlash();
            _notifications.Show($"Playing next: {label}", NotificationType.Info);
        }

        [RelayCommand]
        public async Task QueueAlbumAsync(AlbumCardViewModel album)
        {
            var label = AlbumLabel(album);
            var ids = await GetAlbumTrackIdsAsync(album);
            await _queueService.AddTracksAsync(ids);
            await RefreshQueueIfVisibleAsync();
            _queueViewModel.PulseQueueFlash();
            _notifications.Show($"Queued: {label} ({ids.Count} tracks)", NotificationType.Info);
        }

        // The album and artist menus' Enrich and Remove run the track commands (the re-enrichment
        // and removal dialogs) over the cards' tracks.

        [RelayCommand]
        public async Task EnrichAlbumAsync(AlbumCardViewModel album)
            => await RunOnTracksAsync(await GetAlbumTrackIdsAsync(album), ReEnrichContextTracksAsync);

        /// <summary>
        /// Removal uses the same deduplicated id list as play and queue, so a multi-selection of
        /// albums is handed over as one set.
        /// </summary>
        [RelayCommand]
        public async Task RemoveAlbumAsync(AlbumCardViewModel album)
            => await RunOnTracksAsync(await GetAlbumTrackIdsAsync(album), RemoveSelectedTracksAsync);

        /// <summary>
        /// Artist versions resolve ids through GetArtistTrackIdsAsync and otherwise behave like the
        /// album ones.
        /// </summary>
        [RelayCommand]
        public async Task EnrichArtistAsync(ArtistCardViewModel artist)
            => await RunOnTracksAsync(await GetArtistTrackIdsAsync(artist), ReEnrichContextTracksAsync);

        [RelayCommand]
        public async Task RemoveArtistAsync(ArtistCardViewModel artist)
            => await RunOnTracksAsync(await GetArtistTrackIdsAsync(artist), RemoveSelectedTracksAsync);

        /// <summary>Runs a selection command with the given tracks as its context tracks.</summary>
        private async Task RunOnTracksAsync(List<int> trackIds, Func<Task> command)
        {
            // The ids sit in ContextTrackIds only while the command runs; the finally resets it to
            // null even when the command throws or is cancelled, so a later command doesn't pick
            // up these ids.
            ContextTrackIds = trackIds;
            try
            {
                await command();
            }
            finally
            {
                ContextTrackIds = null;
            }
        }

        /// <summary>Reads the artists' files' tags again, then reloads the view.</summary>
        [RelayCommand]
        public async Task RescanArtistAsync(ArtistCardViewModel artist)
        {
            var ids = await GetArtistTrackIdsAsync(artist);
            // An artist with no tracks returns quietly, with no rescan and no notification.
            if (ids.Count == 0) return;
            try
            {
                // RescanTracksAsync returns how many tracks changed, shown as e.g. "3 of 10 tracks
                // updated"; the view reloads only after success, and any exception becomes an
                // error notification instead of propagating.
                var updated = await _scanner.RescanTracksAsync(ids);
                _notifications.Show($"Rescan complete — {updated} of {ids.Count} tracks updated", NotificationType.Success);
                await RefreshCurrentViewAsync();
            }
            catch (Exception ex)
            {
                _notifications.Show($"Rescan error: {ex.Message}", NotificationType.Error);
            }
        }

        /// <summary>Opens the artist-name review on this artist's spellings, then reloads the view.</summary>
        [RelayCommand]
        public async Task RenameArtistAsync(ArtistCardViewModel artist)
        {
            // Owner may be null here when no MainWindow is open. The view reloads whenever the
            // dialog closes, whatever its result, as ShowDialog's return value isn't checked.
            var dialog = new ArtistNamesDialog(new ArtistNamesViewModel(_artistCorrectionService, artist.Name))
            {
                Owner = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(),
            };
            dialog.ShowDialog();
            await RefreshCurrentViewAsync();
        }


        [RelayCommand]
        public void ViewTrackDetails(TrackViewModel? track)
        {
            // A null parameter falls back to the current SelectedTrack; with neither, nothing
            // opens.
            var target = track ?? SelectedTrack;
            if (target is null) return;
            ViewTrackDetailsById(target.Id);
        }

        /// <summary>
        /// Public so callers holding only an id can open the same dialog; every service the details
        /// view model uses is passed in here.
        /// </summary>
        public void ViewTrackDetailsById(int trackId)
        {
            var vm = new TrackDetailsViewModel(trackId, _browseService, _queueService, _playback, _playlistService, _duplicateDetector, _notifications, _artworkResolver, _trackFavoriteService, _trackRatingService, _warmupService, _trackEditService);
            var dialog = new TrackDetailsDialog(vm);

            var owner = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            if (owner is not null) dialog.Owner = owner;

            // ShowDialog blocks this handler until the dialog closes, and nothing is refreshed
            // afterwards.
            dialog.ShowDialog();
        }

        /// <summary>
        /// Nav action: open the Artist Details dialog for the given artist.
        /// </summary>
        [RelayCommand]
        public void ViewArtistDetails(ArtistCardViewModel artist)
        {
            // The summary service is passed only in local mode; otherwise the view model gets
            // null, alongside the _isLocalMode flag and the remote write gate.
            var vm = new ArtistDetailsViewModel(
                artist.Name,
                _browseService,
                _isLocalMode ? _summaryService : null,
                _queueService,
                _playback,
                _playlistService,
                _duplicateDetector,
                _notifications,
                _artworkResolver,
                _artworkCache,
                _isLocalMode,
                _remoteWriteGate);
            var dialog = new ArtistDetailsDialog(vm);

            var owner = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            if (owner is not null) dialog.Owner = owner;

            dialog.ShowDialog();
        }

        [RelayCommand]
        public void ViewAlbumDetails(AlbumCardViewModel album)
        {
            // Albums are identified by title and artist, the same pair GetAlbumTrackIdsAsync uses
            // for its lookup; services are wired as for artists.
            var vm = new AlbumDetailsViewModel(
                album.Title,
                album.Artist,
                _browseService,
                _isLocalMode ? _summaryService : null,
                _queueService,
                _playback,
                _playlistService,
                _duplicateDetector,
                _notifications,
                _artworkResolver,
                _artworkCache,
                _isLocalMode,
                _remoteWriteGate);
            var dialog = new AlbumDetailsDialog(vm);

            var owner = System.Windows.Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            if (owner is not null) dialog.Owner = owner;

            dialog.ShowDialog();
        }

        /// <summary>
        /// Satisfies the base class's hook by calling the queue view model's LoadAsync every time.
        /// </summary>
        protected override Task RefreshQueueIfVisibleAsync()
            => _queueViewModel.LoadAsync();
        #endregion

        #region Scanning

        /// <summary>
        /// Cancels the currently running scan operation.
        /// </summary>
        [RelayCommand]
        private void CancelScan()
        {
            // The null-conditional makes the cancel a no-op when no scan source exists, but the
            // status message is set either way.
            _scanCts?.Cancel();
            StatusMessage = "Scan cancelled.";
        }
        #endregion

        #region Enrichment

        /// <summary>
        /// Cancels single-track enrichment only.
        /// </summary>
        [RelayCommand]
        private void CancelEnrichment()
        {
            // Only _enrichCts, created by EnrichSelectedTrackAsync, is cancelled; the background
            // queue keeps running and has its own pause commands.
            _enrichCts?.Cancel();
            EnrichStatusDetail = string.Empty;
        }

        [RelayCommand]
        private void PauseBackgroundEnrichment()
            => _enrichmentQueue.Pause();

        [RelayCommand]
        private void ResumeBackgroundEnrichment()
            => _enrichmentQueue.Resume();

        [RelayCommand]
        private void ToggleBackgroundEnrichmentPause()
        {
            // Reads the queue's IsPaused at call time and does the opposite.
            if (_enrichmentQueue.IsPaused)
                _enrichmentQueue.Resume();
            else
                _enrichmentQueue.Pause();
        }

        #endregion

        #region Selection

        /// <summary>Clears enrichment UI state without removing tracks.</summary>
        public void ClearEnrichmentState()
        {
            // Resets every enrichment flag, status text and the pending count to idle values; the
            // enrichment queue itself is not touched.
            this.IsEnriching            = false;
            this.IsBackgroundEnriching  = false;
            IsBackgroundEnrichmentPaused = false;
            this.BackgroundEnrichStatusText = string.Empty;
            this.IsBackgroundAutoAccepting = false;
            this.BackgroundAutoAcceptStatusText = string.Empty;
            this.PendingEnrichmentCount = 0;
            this.EnrichStatusDetail    = string.Empty;
        }

        private void UpdateBackgroundEnrichmentStatus(string? deferredSourceName = null)
        {
            // Checks run in order: nothing remaining clears the text, then paused, then the normal
            // text with an optional deferred-source suffix. N0 adds group separators and no
            // decimals, so 1234 shows as 1,234 under an English culture.
            int remaining = _enrichmentQueue.RemainingCount;
            IsBackgroundEnrichmentPaused = _enrichmentQueue.IsPaused;
            IsBackgroundEnriching = remaining > 0;

            if (remaining <= 0)
            {
                BackgroundEnrichStatusText = string.Empty;
                return;
            }

            if (IsBackgroundEnrichmentPaused)
            {
                BackgroundEnrichStatusText = $"Paused — {remaining:N0} remaining";
                return;
            }

            BackgroundEnrichStatusText = string.IsNullOrWhiteSpace(deferredSourceName)
                ? $"Enriching metadata — {remaining:N0} remaining"
                : $"Enriching metadata — {remaining:N0} remaining (deferring {deferredSourceName} retries)";
        }

        private void OnBackgroundPauseStateChanged(bool isPaused)
        {
            // InvokeAsync queues the work on the WPF dispatcher and returns at once, so bound
            // properties change on the UI thread.
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                IsBackgroundEnrichmentPaused = isPaused;
                // UpdateBackgroundEnrichmentStatus reads IsPaused from the queue again, so the
                // flag ends up as the queue reports it when this runs.
                UpdateBackgroundEnrichmentStatus(null);
            });
        }

        private void OnTrackEnrichedBackground(int trackId)
        {
            System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                // Remaining is read at dispatch time, not when the event fired; zero clears the
                // text.
                int remaining = _enrichmentQueue.RemainingCount;
                BackgroundEnrichStatusText = remaining > 0
                    ? $"Enriching metadata — {remaining:N0} remaining"
                    : string.Empty;

                // Only reload when the enriched track is currently visible in the library grid/list.
                if (!Tracks.Any(t => t.Id == trackId))
                    return;

                // LoadTracksAsync reloads the whole list, not just the one enriched track.
                await LoadTracksAsync();
            });
        }

        private void OnTrackFavoriteChanged(object? sender, TrackFavoriteChangedEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Patches each place a matching view model may live: the main list, the location
                // tree's folder tracks, and the selected track, which is checked separately in
                // case it is none of those instances.
                foreach (var t in Tracks.Where(t => t.Id == e.TrackId))
                    t.IsFavorite = e.IsFavorite;

                foreach (var t in LocationTree.FolderTracks.Where(t => t.Id == e.TrackId))
                    t.IsFavorite = e.IsFavorite;

                if (SelectedTrack?.Id == e.TrackId)
                    SelectedTrack.IsFavorite = e.IsFavorite;
            });
        }

        private void OnTrackRatingChanged(object? sender, TrackRatingChangedEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Ratings are patched by id in the main list and on the selected track.
                foreach (var t in this.Tracks.Where(t => t.Id == e.TrackId))
                    t.UserRating = e.Rating;

                if (SelectedTrack?.Id == e.TrackId)
                    SelectedTrack.UserRating = e.Rating;
            });
        }

        private void OnQueueDrainedBackground(int totalEnriched)
        {
            System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                IsBackgroundEnriching = false;
                IsBackgroundEnrichmentPaused = false;
                BackgroundEnrichStatusText = string.Empty;
                // The pending count is refreshed before the summary is built so the text uses the
                // current value. Example: 1 enriched and none pending gives "1 track enriched"; 5
                // enriched with 2 pending gives "5 tracks enriched, 2 pending review".
                await RefreshPendingCountAsync();
                string pendingSummary = PendingEnrichmentCount <= 0
                    ? $"Background enrichment complete — {totalEnriched:N0} track{(totalEnriched == 1 ? "" : "s")} enriched"
                    : $"Background enrichment complete — {totalEnriched:N0} tracks enriched, {PendingEnrichmentCount:N0} pending review";

                _notifications.Show(pendingSummary, NotificationType.Success, 8000);
            });
        }

        private void OnSourceCooldownStarted(EnrichmentSourceCooldownEvent cooldown)
        {
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // A cooldown arriving after the queue has emptied changes nothing and shows no
                // warning.
                if (_enrichmentQueue.RemainingCount <= 0)
                    return;

                UpdateBackgroundEnrichmentStatus(cooldown.SourceName);

                _notifications.Show(
                    $"Background enrichment is continuing while {cooldown.SourceName} cools down; retries are being deferred.",
                    NotificationType.Warning,
                    5000);
            });
        }

        private void OnSourceCooldownEnded(string sourceName)
        {
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Remaining is read before the status update, which runs without a source name so
                // the deferring suffix is dropped; the resume notice appears only if work is left.
                int remaining = _enrichmentQueue.RemainingCount;
                UpdateBackgroundEnrichmentStatus();

                if (remaining > 0)
                {
                    _notifications.Show(
                        $"Deferred {sourceName} retries are resuming after cooldown.",
                        NotificationType.Info,
                        4000);
                }
            });
        }

        private void OnPendingAutoAcceptStarted(int totalCount)
        {
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // A start with zero items leaves the auto-accept indicator off and the text empty.
                IsBackgroundAutoAccepting = totalCount > 0;
                BackgroundAutoAcceptStatusText = totalCount > 0
                    ? $"Applying pending metadata — {totalCount:N0} remaining"
                    : string.Empty;
            });
        }

        private void OnPendingAutoAcceptProgressChanged(int processedCount, int totalCount)
        {
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Math.Max keeps remaining at zero or above even if processed overshoots total: 48
                // of 50 gives 2 remaining, 52 of 50 gives 0 and hides the indicator.
                int remaining = Math.Max(0, totalCount - processedCount);
                IsBackgroundAutoAccepting = remaining > 0;
                BackgroundAutoAcceptStatusText = remaining > 0
                    ? $"Applying pending metadata — {remaining:N0} remaining"
                    : string.Empty;
            });
        }

        private void OnPendingAutoAcceptCompleted(PendingEnrichmentAutoAcceptCompleted completion)
        {
            System.Windows.Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                IsBackgroundAutoAccepting = false;
                BackgroundAutoAcceptStatusText = string.Empty;
                // The view and pending count are refreshed first, so the failure summary shows the
                // recounted pending total rather than a number carried by completion. Any failure
                // turns the toast into a warning.
                await RefreshAfterMetadataChangeAsync();

                string summary = completion.FailedCount == 0
                    ? $"Pending review auto-accept complete — {completion.AcceptedCount:N0} item{(completion.AcceptedCount == 1 ? "" : "s")} accepted"
                    : $"Pending review auto-accept complete — {completion.AcceptedCount:N0} accepted, {PendingEnrichmentCount:N0} still pending review";

                _notifications.Show(
                    summary,
                    completion.FailedCount == 0 ? NotificationType.Success : NotificationType.Warning,
                    8000);
            });
        }

        private async Task<bool> LoadWriteToFilePrefAsync(CancellationToken ct = default)
        {
            // A short-lived context from the factory, disposed in finally whether or not the query
            // throws.
            var ctx = await _contextFactory.CreateDbContextAsync(ct);
            try
            {
                // The row with the lowest Id is taken as the preferences; no row, or a null
                // result, gives false.
                var prefs = await ctx.UserPreferences.AsNoTracking()
                    .OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
                return prefs?.WriteEnrichedMetadataToFiles ?? false;
            }
            finally { await ctx.DisposeAsync(); }
        }

        protected override async Task RefreshPendingCountAsync()
        {
            var ctx = await _contextFactory.CreateDbContextAsync();
            try
            {
                // Counts distinct track ids with status "pending", so a track with several pending
                // rows counts once: rows for tracks 4, 4 and 9 give 2.
                PendingEnrichmentCount = await ctx.TrackMetadataEnrichments.AsNoTracking()
                    .Where(e => e.EnrichmentStatus == "pending")
                    .Select(e => e.TrackId)
                    .Distinct()
                    .CountAsync();
            }
            finally { await ctx.DisposeAsync(); }
        }

        public async Task RefreshAfterMetadataChangeAsync()
        {
            // The view reloads before the count is refreshed; both are awaited in turn.
            await RefreshCurrentViewAsync();
            await RefreshPendingCountAsync();
        }

        /// <summary>
        /// Keeps the review command disabled while a review launch is already in progress.
        /// </summary>
        private bool CanReviewPendingEnrichments() => !IsReviewPendingLaunchInProgress;

        /// <summary>
        /// The queue-wide review passes no track, unlike the per-track call at the end of
        /// EnrichSelectedTrackAsync.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanReviewPendingEnrichments))]
        private Task ReviewPendingQueueAsync(CancellationToken ct = default)
            => ReviewPendingEnrichmentsAsync(null, ct);

        /// <summary>Enrich selected (or SelectedTrack) — single track only, no queue.</summary>
        [RelayCommand]
        private async Task EnrichSelectedTrackAsync(TrackViewModel? track, CancellationToken ct = default)
        {
            // A null parameter falls back to SelectedTrack; with neither, nothing happens.
            var target = track ?? SelectedTrack;
            if (target is null) return;

            // The incoming token is replaced by a fresh source's token so CancelEnrichment can
            // stop this run through _enrichCts.
            _enrichCts = new CancellationTokenSource();
            ct = _enrichCts.Token;

            IsEnriching        = true;
            EnrichStatusDetail = $"Enriching: {target.Title}…";
            StatusMessage      = EnrichStatusDetail;

            // Progress<T> captures the synchronization context when created here on the UI thread,
            // so each message is posted back to it before the bound properties change.
            var progress = new Progress<string>(msg =>
            {
                StatusMessage      = msg;
                EnrichStatusDetail = msg;
            });

            try
            {
                await _enrichmentService.EnrichTrackAsync(target.Id, progress, ct);
                // After the reload the selection is looked up again by id, so it refers to an item
                // in the new list or is null if the track is no longer listed; that track then
                // goes to pending review.
                await LoadTracksAsync();
                SelectedTrack = Tracks.FirstOrDefault(t => t.Id == target.Id);
                _notifications.Show("Enrichment complete", NotificationType.Info, 3000);
                await ReviewPendingEnrichmentsAsync(SelectedTrack, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation only updates the status line; other errors also show a
                // notification.
                StatusMessage = "Enrichment cancelled.";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Enrichment error: {ex.Message}";
                _notifications.Show($"Enrichment error: {ex.Message}", NotificationType.Error, 3000);
            }
            finally
            {
                // Runs on every outcome so the busy flag, detail text and cancellation source are
                // reset, leaving no stale source for CancelEnrichment to cancel.
                IsEnriching        = false;
                EnrichStatusDetail = string.Empty;
                _enrichCts         = null;
            }
        }
        #endregion
    }
}
