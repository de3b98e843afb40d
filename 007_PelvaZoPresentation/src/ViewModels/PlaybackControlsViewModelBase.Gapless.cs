/*
 * Restores and saves the player's persisted state (current track, playback context, position,
 * shuffle, repeat, volume) and applies user preferences such as the equalizer, notifications and
 * the track-transition mode. When the transition mode is "Gapless" and the track is a local WAV or
 * FLAC file, playback runs through a gapless backend and coordinator. Navigation contexts are
 * built asynchronously and accepted only if the build generation, audio start version and
 * navigation revision are still current when published. Backend transition and terminal events are
 * chained into one serialized action sequence run through OnUiAsync, and a pending presentation
 * that fails is retried every 500 ms. Disposal bumps the version counters first so that in-flight
 * work is rejected.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PelvaZo.Presentation.ViewModels
{
    /// <summary>
    /// View model for the playback controls bar.
    /// Owns the audio player and the queue/playback logic, and bridges between the audio
    /// engine and the display layer (TNowPlaying).
    /// </summary>
    public abstract partial class PlaybackControlsViewModelBase<TTrack, TNowPlaying> : ObservableObject, IDisposable
        where TTrack : class, IPlaybackTrackRow
        where TNowPlaying : NowPlayingViewModelBase
    {
        public async Task RestoreStateAsync()
        {
            try
            {
                // The returned predicate is re-checked after the awaits below; once it reports
                // true, the restore stops before it changes the current track or the queue.
                var superseded = SupersededCheck(false);
                await RefreshPreferencesAsync();
                var state = await _stateService.LoadStateAsync();
                if (state is null)
                    return;

                ShuffleEnabled = state.ShuffleEnabled;
                RepeatMode = state.RepeatMode.ParseRepeatMode();
                // A saved volume of zero or less is treated as unset, so the current volume is
                // kept.
                if (state.Volume > 0)
                    Volume = state.Volume;

                // Restore current track
                if (!state.CurrentTrackId.HasValue)
                    return;

                // Load the track from the DB in a new, short-lived context.
                {
                    await using var ctx = await _contextFactory.CreateDbContextAsync();
                    var track = await ctx.Tracks.FindAsync(state.CurrentTrackId.Value);
                    // The track is missing from the local database, so it is looked up in the
                    // active queue by queue item id or track id, then in the library by id.
                    if (track is null)
                    {
                        try
                        {
                            var activeQueue = await _queueService.GetActiveQueueAsync();
                            var item = activeQueue.Item2.FirstOrDefault(i =>
                                (state.CurrentQueueItemId is not null && i.Id == state.CurrentQueueItemId.Value)
                                || i.TrackId == state.CurrentTrackId.Value);

                            track = item?.Track;
                            // No matching queue item: fall back to the library by CurrentTrackId.
                            track ??= await _libraryBrowseService.GetTrackWithFullDetailsAsync(state.CurrentTrackId.Value);
                        }
                        catch (Exception ex)
                        {
                            // When the lookup throws, track stays null and only shuffle, repeat
                            // and volume have been restored.
                            LogWarning(ex, "RestoreStateAsync: remote queue lookup failed; cannot cue roaming resume.");
                        }
                    }

                    if (track is not null && !superseded())
                    {
                        var trackVm = CreateTrackViewModel(track);

                        // Restore playback context
                        _activePlaylistId = state.CurrentPlaylistId;
                        _activeSessionId = state.CurrentPlaylistSessionId;

                        if (state.CurrentQueueItemId.HasValue)
                        {
                            SetContextMode(PlaybackContextMode.Queue);
                            _currentQueueItemId = state.CurrentQueueItemId;
                            // The queue's current item is changed while holding _queueChanges, so
                            // it is serialized with other queue mutations that use that semaphore.
                            await _queueChanges.WaitAsync();
                            try
                            {
                                if (superseded())
                                    return;
                                await _queueService.SetCurrentItemAsync(state.CurrentQueueItemId.Value);
                            }
                            finally
                            {
                                _queueChanges.Release();
                            }
                            if (superseded())
                                return;
                            // Another operation changed the current queue item while this call was
                            // awaiting, so this restore no longer owns the current track and
                            // stops.
                            if (_currentQueueItemId != state.CurrentQueueItemId)
                                return;
                        }
                        else if (state.CurrentPlaylistId.HasValue)
                        {
                            SetContextMode(PlaybackContextMode.Playlist);
                        }
                        else
                        {
                            SetContextMode(PlaybackContextMode.Library);
                        }

                        SetCurrentlyPlaying(trackVm);

                        // Load audio. Prefer the position the backend applied while loading this track;
                        // fall back to the saved position otherwise.
                        if (await StartTrackAudioAsync(trackVm, TimeSpan.FromMilliseconds(state.CurrentPositionMs), true))
                        {
                            // _seekAppliedToLoad pairs a track id with the position the backend
                            // actually applied; it is used only when it refers to this track, e.g.
                            // (42, 1:05) for track 42 gives 1:05 even if the saved value was 64
                            // 000 ms.
                            var restoredPosition = _seekAppliedToLoad is { } appliedSeek && appliedSeek.Item1 == trackVm.Id
                                ? appliedSeek.Item2
                                : TimeSpan.FromMilliseconds(state.CurrentPositionMs);
                            _restoredPositionMs = (int)restoredPosition.TotalMilliseconds;
                            SetCurrentlyPlaying(trackVm);
                            UpdateNowPlaying(trackVm);
                            // A null duration is shown as zero length.
                            _nowPlaying.UpdatePosition(restoredPosition, TimeSpan.FromMilliseconds(track.DurationMs ?? 0));
                            // The engine may already be playing after the load: set IsPlaying directly.
                            if (EngineIsPlaying)
                            {
                                // The engine is already playing, so there is no pending restored
                                // position left to apply.
                                _restoredPositionMs = 0;
                                IsPlaying = true;
                                _trackStartedAt = DateTime.UtcNow;
                                await PersistStateAsync(false, false);
                            }
                            else
                            {
                                // The track is cued but paused, so only the gapless lookahead for
                                // the next track is prepared.
                                await RefreshGaplessLookaheadAsync();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves the player in whatever partial state was reached; startup is
                // not interrupted.
                LogWarning(ex, "RestoreStateAsync failed. Startup will continue without restoring playback state.");
            }
        }

        /// <summary>
        /// Replaces the restored current row with the matching row instance from a freshly loaded
        /// library list and adopts that list as the play queue. Example: library [A, B, C] with B
        /// current gives index 1, B marked as playing and the queue becomes a copy of the three
        /// rows.
        /// </summary>
        public void TryRestoreLibraryContext(IReadOnlyList<TTrack> libraryTracks)
        {
            // Only applies when the context is the library and a track is current; if the track
            // isn't in the list, nothing changes.
            if (_contextMode != PlaybackContextMode.Library || _currentTrack is null)
                return;

            var currentId = _currentTrack.Id;
            var index = -1;
            for (var i = 0; i < libraryTracks.Count; i++)
            {
                if (libraryTracks[i].Id == currentId)
                {
                    index = i;
                    break;
                }
            }
            if (index < 0)
                return;

            _currentTrack.IsCurrentlyPlaying = false;
            _currentTrack = libraryTracks[index];
            _currentTrack.IsCurrentlyPlaying = true;
            CurrentPlayingTrackId = currentId;
            // The lookahead is invalidated before the queue is swapped, so a build based on the
            // old queue can't be published; a fresh build is queued behind any pending gapless
            // actions.
            InvalidateGaplessLookahead();
            _queue = libraryTracks.ToArray();
            _currentIndex = index;
            QueueGaplessAction(RefreshGaplessLookaheadAsync);
        }

        public void SaveStateSync()
        {
            try
            {
                // Any state that is not playing, including stopped, is saved as paused.
                var state = new PlaybackState
                {
                    CurrentTrackId = _currentTrack?.Id,
                    CurrentPlaylistId = _activePlaylistId,
                    CurrentPlaylistSessionId = _activeSessionId,
                    CurrentQueueItemId = _currentQueueItemId,
                    CurrentPositionMs = (int)_audioPlayer.Position.TotalMilliseconds,
                    IsPaused = _audioPlayer.State != AudioPlayerState.Playing,
                    ShuffleEnabled = ShuffleEnabled,
                    RepeatMode = RepeatMode.ToDbString(),
                    Volume = Volume
                };

                // Runs the async save on the thread pool and blocks until it finishes, so its
                // continuations don't need the caller's synchronization context.
                Task.Run(() => _stateService.SaveStateAsync(state)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                LogWarning(ex, "SaveStateSync failed.");
            }
        }

        public async Task RefreshPreferencesAsync()
        {
            try
            {
                await using var ctx = await _contextFactory.CreateDbContextAsync();
                // The preferences row with the lowest Id is used; with no row, the visualizer and
                // waveform are off, notifications on, transition "Silent", ReplayGain "off" and
                // normalization off.
                var prefs = await ctx.UserPreferences.OrderBy(p => p.Id).FirstOrDefaultAsync();
                _nowPlaying.ApplyPreferences(prefs?.ShowVisualizer == true, prefs?.ShowWaveform == true);
                _notifyOnTrackChange = prefs?.NotifyOnTrackChange ?? true;
                if (!string.IsNullOrWhiteSpace(prefs?.EqualizerSettingsJson))
                {
                    try
                    {
                        var eq = JsonSerializer.Deserialize<EqualizerSettings>(prefs.EqualizerSettingsJson);
                        if (eq is not null)
                        {
                            _audioPlayer.EqualizerEnabled = eq.Enabled;
                            var bands = eq.Bands.Select(b => b.GainDb).ToArray();
                            // Band gains are applied only when at least ten bands are present;
                            // otherwise the bands already set are kept, though the enabled flag is
                            // still applied.
                            if (bands.Length >= 10)
                                _audioPlayer.SetEqualizerBands(bands);
                        }
                    }
                    catch { }
                }

                // The transition preferences are captured before and after the update; when they
                // differ, any lookahead built with the old values is invalidated.
                var previousGapless = GaplessPreferences;
                _pendingTrackTransition = prefs?.DefaultTrackTransition ?? "Silent";
                _pendingReplayGainMode = prefs?.ReplayGainMode ?? "off";
                _pendingNormalization = prefs?.VolumeNormalizationEnabled ?? false;
                if (previousGapless != GaplessPreferences)
                    InvalidateGaplessLookahead();
                // Normalization is pushed to the player directly only when it lacks ReplayGain
                // support.
                if (!_audioPlayer.SupportsReplayGain)
                    _audioPlayer.VolumeNormalizationEnabled = _pendingNormalization;
            }
            catch (Exception ex)
            {
                LogWarning(ex, "RefreshPreferencesAsync failed.");
            }
            // Runs outside the try, so the lookahead is refreshed even if loading the preferences
            // failed.
            await RefreshGaplessLookaheadAsync();
        }

        protected void ShowTrackChangeNotification(TTrack track)
        {
            if (_notifyOnTrackChange)
                _notifications.Show($"{track.Title} – {track.Artist}", NotificationType.Info, 2000);
        }

        public void Dispose()
        {
            // Bumping the audio start version first makes every in-flight context build fail its
            // version check in TryPublishGaplessContext.
            Interlocked.Increment(ref _audioStartVersion);
            ResetGaplessSequence();
            DisposeGaplessPlayback();
            DisposeHostPlayback();
            _audioPlayer.PositionChanged -= OnPositionChanged;
            _nowPlaying.TrackChanged -= OnBarTrackChanged;
            _audioPlayer.TrackEnded -= OnTrackEnded;
            _audioPlayer.PlaybackError -= OnPlaybackError;
            _audioPlayer.FftDataAvailable -= OnFftData;
            _trackFavoriteService.FavoriteChanged -= OnTrackFavoriteChanged;
            _trackRatingService.RatingChanged -= OnTrackRatingChanged;
            // The player is disposed last, after all of its event handlers are detached.
            _audioPlayer.Dispose();
        }

        /// <summary>
        /// Builds a new value from the three pending preference fields on each read.
        /// </summary>
        protected PlaybackTransitionPreferences GaplessPreferences =>
            new(_pendingTrackTransition, _pendingReplayGainMode, _pendingNormalization);

        /// <summary>
        /// Gapless playback is wired up only when the navigation service, revision source and an
        /// IGaplessAudioPlayer backend are all available; otherwise _gaplessCoordinator stays null
        /// and TryStartGaplessAsync returns false.
        /// </summary>
        protected void InitializeGaplessPlayback(IServiceProvider? services)
        {
            if (services is null)
                return;

            _playbackObservations = services.GetService<PlaybackObservationSource>();
            _uiDispatcher ??= services.GetService<IUiDispatcher>();
            var navigation = services.GetService<ILocalPlaybackNavigationService>();
            var revision = services.GetService<IPlaybackNavigationRevision>();
            _gaplessBackend = _audioPlayer as IGaplessAudioPlayer;
            if (navigation is null || revision is null || _gaplessBackend is null)
                return;

            _gaplessNavigationRevision = revision;
            _gaplessCoordinator = new GaplessPlaybackCoordinator(
                navigation,
                revision,
                _gaplessBackend,
                (candidate, request) =>
                {
                    // When the request's descriptor yields no snapshot, the staged snapshot for
                    // the next occurrence key is used, but only if it is for the same track id.
                    var snapshot = PlaybackTrackSnapshot.FromDescriptor(request.Track);
                    if (snapshot is null
                        && Volatile.Read(ref _gaplessSnapshots).TryGetValue(candidate.Next.OccurrenceKey, out var staged)
                        && staged.TrackId == request.Track.TrackId)
                        snapshot = staged;
                    if (snapshot is not null)
                        _playbackObservations?.RegisterStaged(snapshot, request);
                },
                request => _playbackObservations?.InvalidateStaged(request));
            _gaplessBackend.TrackTransitioned += OnGaplessTransitioned;
        }

        protected static PlaybackTrackDescriptor Descriptor(TTrack track) =>
            new(track.Id, track.FilePath, track.FileFormat, track.PlaybackGainMetadata,
                TimeSpan.FromMilliseconds(track.DurationMs ?? 0), track.Title);

        /// <summary>
        /// Rejects paths starting with a double backslash and absolute URIs whose scheme is not
        /// file, and accepts only .wav and .flac extensions in any letter case; for example, a
        /// local path ending in ".FLAC" is accepted and one ending in ".mp3" is not.
        /// </summary>
        protected static bool EligibleLocalTrack(TTrack track) =>
            !track.FilePath.StartsWith(@"\\", StringComparison.Ordinal)
            && !(Uri.TryCreate(track.FilePath, UriKind.Absolute, out var uri) && !uri.IsFile)
            && Path.GetExtension(track.FilePath).ToLowerInvariant() switch
            {
                ".wav" or ".flac" => true,
                _ => false
            };

        /// <summary>
        /// Bumping the build version under the lock makes any build still in progress fail
        /// publication; the two maps are swapped with Volatile.Write because they are read without
        /// the lock.
        /// </summary>
        protected void ResetGaplessSequence()
        {
            lock (_gaplessBuildSync)
            {
                _gaplessBuildVersion++;
                Volatile.Write(ref _gaplessRows, FrozenDictionary<string, TTrack>.Empty);
                Volatile.Write(ref _gaplessSnapshots, FrozenDictionary<string, PlaybackTrackSnapshot>.Empty);
                _gaplessContext = null;
                _gaplessApplication = null;
                _gaplessTerminal = null;
            }
            // The coordinator and observation source are reset outside the lock.
            _gaplessCoordinator?.Invalidate();
            _playbackObservations?.ResetSequence();
        }

        /// <summary>
        /// Returns false when no gapless sequence was started: no coordinator or backend, host
        /// output selected, transition mode not exactly "Gapless", or a track that isn't an
        /// eligible local file.
        /// </summary>
        protected async Task<bool> TryStartGaplessAsync(TTrack track, long version, TimeSpan? position, bool prepare, PlaybackTrackRequest? reserved, PlaybackOccurrenceHandle? occurrence)
        {
            if (_gaplessCoordinator is null || _gaplessBackend is null || IsHostSelected
                || _pendingTrackTransition != "Gapless" || !EligibleLocalTrack(track))
                return false;
            if (reserved is null)
            {
                // Without a reserved request, a new context is built with a fresh sequence id and
                // token and must be published for the current audio version before the request for
                // its current entry is made.
                var build = await BuildPlaybackContextAsync(Guid.NewGuid(), Guid.NewGuid());
                if (build is null || !TryPublishGaplessContext(build, version))
                    return false;
                var context = build.Context;
                var currentEntry = context.LibraryOrder.First(e => e.OccurrenceKey == context.CurrentOccurrenceKey);
                reserved = GaplessPlaybackCoordinator.CreateRequest(context, GaplessPreferences, currentEntry, context.CurrentToken);
            }
            // An occurrence handle is bound to the request before the backend starts, so
            // observations of the sequence are attached to it.
            if (occurrence is { } handle)
                _playbackObservations?.BindSequence(handle, reserved);
            await _gaplessBackend.StartSequenceAsync(reserved, position ?? TimeSpan.Zero, prepare);
            return true;
        }

        /// <summary>
        /// Skipped while the coordinator holds a pending presentation, so the context isn't
        /// replaced while that presentation is still being resolved.
        /// </summary>
        protected async Task RefreshGaplessLookaheadAsync()
        {
            if (_gaplessDisposed || _gaplessContext is null || _gaplessCoordinator is null
                || IsHostSelected || _gaplessCoordinator.PendingPresentation is not null)
                return;
            var old = _gaplessContext;
            // The version is read before the build is awaited, so any audio start during the build
            // makes publication fail; passing old also rejects the build if the context was
            // replaced in the meantime.
            var version = Volatile.Read(ref _audioStartVersion);
            var build = await BuildPlaybackContextAsync(old.SequenceId, old.CurrentToken);
            if (build is null || !TryPublishGaplessContext(build, version, old))
                return;
            await _gaplessCoordinator.RefreshNextAsync(build.Context, GaplessPreferences);
        }

        protected bool TryPublishGaplessContext(ContextBuildResult build, long audioVersion,
            PlaybackNavigationContext? expected = null)
        {
            // Publication is the acceptance point. A snapshot that lost its sequence,
            // version, revision, or reference race may be discarded without consuming
            // the generated identifiers or mutating playback state.
            lock (_gaplessBuildSync)
            {
                // Each condition rejects a stale build: disposed, host selected, generation bumped
                // by an invalidation or reset, audio restarted, navigation revision changed or
                // mid-mutation, or the expected context no longer current.
                if (_gaplessDisposed || IsHostSelected || build.Generation != _gaplessBuildVersion
                    || audioVersion != Volatile.Read(ref _audioStartVersion)
                    || build.NavigationRevision != (_gaplessNavigationRevision?.Revision ?? 0)
                    || (_gaplessNavigationRevision?.IsMutating ?? false)
                    || expected is not null && !ReferenceEquals(_gaplessContext, expected))
                    return false;
                Volatile.Write(ref _gaplessRows, build.Rows);
                Volatile.Write(ref _gaplessSnapshots, build.Snapshots);
                _gaplessContext = build.Context;
                return true;
            }
        }

        protected async Task<bool> SynchronizeGaplessControlsAsync()
        {
            if (_gaplessContext is null || _gaplessBackend is null)
                return false;
            // The flag is cleared here so ResumeGaplessControlAsync can tell whether a pause was
            // applied after this point.
            _pauseAppliedAfterLoad = false;
            var wasPlaying = _audioPlayer.State == AudioPlayerState.Playing;
            if (wasPlaying)
                PauseLocalAudio();
            // Playback is paused before the backend flushes its transitions, then the current tail
            // of the action chain is awaited so every queued transition handler has run.
            await _gaplessBackend.SynchronizeTransitionsAsync();
            Task barrier;
            lock (_gaplessEventSync)
                barrier = _gaplessEvents;
            await barrier;
            // The returned flag is meant to be passed to ResumeGaplessControlAsync.
            return wasPlaying;
        }

        protected async Task ResumeGaplessControlAsync(bool wasPlaying)
        {
            // Nothing is resumed if playback wasn't running before synchronization or a pause was
            // applied since.
            if (!wasPlaying || _pauseAppliedAfterLoad)
                return;
            // The transitions left no current track, so the player is stopped instead of resumed.
            if (_currentTrack is null)
            {
                StopLocalAudio();
                return;
            }
            if (_audioPlayer.State == AudioPlayerState.Paused)
            {
                ResumeLocalAudio();
                IsPlaying = true;
                await RefreshGaplessLookaheadAsync();
            }
        }

        /// <summary>
        /// Bumping the generation makes any build in progress fail publication; the coordinator
        /// drops its prepared next track.
        /// </summary>
        protected void InvalidateGaplessLookahead()
        {
            lock (_gaplessBuildSync)
                _gaplessBuildVersion++;
            _gaplessCoordinator?.InvalidateLookahead();
        }

        protected void SeekLocalAudio(TimeSpan position)
        {
            // When TryHoldSeek returns true the seek is held and this call does nothing more.
            if (TryHoldSeek(position))
                return;
            // The prepared next track is discarded before seeking, and a fresh lookahead is queued
            // afterwards behind any pending gapless actions.
            InvalidateGaplessLookahead();
            if (_playbackObservations?.CurrentHandle is { } handle)
                _playbackObservations.Seek(handle, position);
            _audioPlayer.Seek(position);
            QueueGaplessAction(RefreshGaplessLookaheadAsync);
        }

        protected void OnGaplessTransitioned(object? sender, PlaybackTransitionEventArgs boundary)
        {
            // The backend event is handled in the serialized action chain; a boundary from a
            // sequence other than the current context's is ignored.
            QueueGaplessAction(async () =>
            {
                if (_gaplessContext?.SequenceId != boundary.SequenceId || _gaplessCoordinator is null)
                    return;
                var decision = await _gaplessCoordinator.ConsumeBoundaryAsync(boundary);
                if (decision is not null)
                    await ApplyGaplessDecisionAsync(decision);
            });
        }

        /// <summary>Applies a decision of the gapless coordinator.</summary>
        protected virtual Task ApplyGaplessDecisionAsync(PlaybackTransitionDecision decision) => EvaluatePlaybackDecisionAsync(decision);

        /// <summary>
        /// Appends the action to the chain; each action starts only after the previous one ends,
        /// and the lock keeps concurrent callers from reading the same tail.
        /// </summary>
        protected Task QueueGaplessAction(Func<Task> action)
        {
            lock (_gaplessEventSync)
                return _gaplessEvents = RunGaplessActionAsync(_gaplessEvents, action);
        }

        protected async Task RunGaplessActionAsync(Task previous, Func<Task> action)
        {
            // Yielding first lets QueueGaplessAction return and release its lock before any
            // awaiting.
            await Task.Yield();
            try
            {
                await previous.ConfigureAwait(false);
                // After disposal, queued actions are skipped, but the chain still completes.
                if (!_gaplessDisposed)
                    await OnUiAsync(action).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (!_gaplessDisposed)
                    await OnUiAsync(() =>
                    {
                        // A failed action shows an error and schedules a retry; the retry happens
                        // only while the coordinator holds a pending presentation.
                        _notifications.Show($"Playback state could not be saved: {ex.Message}", NotificationType.Error, 5000);
                        ScheduleGaplessRetry();
                        return Task.CompletedTask;
                    }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns false when there is no gapless context and the event is not a sequence end, so
        /// the caller handles the terminal event itself.
        /// </summary>
        protected bool HandleGaplessTerminal(EventArgs args)
        {
            // Terminal completion can arrive before its no-gap parent fence. Queue the
            // observation rather than consuming it; a fallback is taken only after the
            // fence and after the current occurrence has no validated child or request.
            if (_gaplessContext is null && args is not PlaybackSequenceEndedEventArgs)
                return false;
            QueueGaplessAction(async () =>
            {
                if (args is PlaybackSequenceEndedEventArgs ended)
                {
                    // A sequence end from another sequence is dropped; a matching one is recorded
                    // for ProcessGaplessTerminalAsync.
                    if (_gaplessContext?.SequenceId != ended.SequenceId)
                        return;
                    _gaplessTerminal = ended;
                }
                await ProcessGaplessTerminalAsync();
            });
            return true;
        }

        protected async Task ProcessGaplessTerminalAsync()
        {
            if (_gaplessCoordinator is null || _gaplessContext is null)
                return;
            var pending = _gaplessCoordinator.PendingPresentation;
            if (pending is not null)
            {
                // Without a persistence error the pending decision is applied again; with one, its
                // boundary is consumed again, or a fallback is taken from the current token when
                // it has no boundary.
                var resumed = pending.PersistenceError is null
                    ? pending
                    : pending.Boundary is { } retryBoundary
                        ? await _gaplessCoordinator.ConsumeBoundaryAsync(retryBoundary)
                        : await _gaplessCoordinator.TakeFallbackAsync(pending.Candidate.Context.CurrentToken);
                if (resumed is not null)
                    await ApplyGaplessDecisionAsync(resumed);
                // A presentation still pending means the apply failed again, so a retry is
                // scheduled and the terminal is not processed.
                if (_gaplessCoordinator.PendingPresentation is not null)
                {
                    ScheduleGaplessRetry();
                    return;
                }
            }

            // A recorded terminal whose token is not the current one belongs to an occurrence that
            // is already past, so it is ignored.
            if (_gaplessTerminal is { } terminal && terminal.Token != _gaplessContext.CurrentToken)
                return;
            _gaplessTerminal = null;
            // With no fallback decision from the coordinator, the player advances with
            // AdvanceToNextAsync.
            var decision = await _gaplessCoordinator.TakeFallbackAsync(_gaplessContext.CurrentToken);
            if (decision is not null)
                await ApplyGaplessDecisionAsync(decision);
            else
                await AdvanceToNextAsync(false);
        }

        protected void ScheduleGaplessRetry()
        {
            // Only one retry is scheduled at a time, and only while a presentation is pending.
            if (_gaplessRetryScheduled || _gaplessDisposed || _gaplessCoordinator?.PendingPresentation is null)
                return;
            _gaplessRetryScheduled = true;
            // The sequence is captured so that a retry firing after the sequence was replaced does
            // nothing.
            var sequence = _gaplessContext?.SequenceId;
            Task.Run(async () =>
            {
                await Task.Delay(500);
                var backlog = QueueGaplessAction(async () =>
                {
                    try { if (_gaplessContext?.SequenceId == sequence) await ProcessGaplessTerminalAsync(); }
                    finally { _gaplessRetryScheduled = false; }
                });
                // The flag is also cleared by this continuation, because after disposal the queued
                // action is skipped and its finally never runs.
                _ = backlog.ContinueWith(_ => { _gaplessRetryScheduled = false; }, TaskScheduler.Default);
                await backlog;
            });
        }

        protected void DisposeGaplessPlayback()
        {
            lock (_gaplessBuildSync)
            {
                // Setting the disposed flag and bumping the generation under the lock makes every
                // later publication fail.
                _gaplessDisposed = true;
                _gaplessBuildVersion++;
            }
            if (_gaplessBackend is not null)
                _gaplessBackend.TrackTransitioned -= OnGaplessTransitioned;
            _gaplessCoordinator?.Dispose();
            _gaplessContext = null;
        }
    }
}
