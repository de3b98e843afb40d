using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.Presentation.ViewModels
{
    /// <summary>
    /// Playback authority, audio engine controls, and bar/engine reconciliation.
    /// </summary>
    public abstract partial class PlaybackControlsViewModelBase<TTrack, TNowPlaying> : ObservableObject, IDisposable
        where TTrack : class, IPlaybackTrackRow
        where TNowPlaying : NowPlayingViewModelBase
    {
        private void DisposeHostPlayback()
        {
            // Cancelled first so host work in flight stops before the handlers are detached.
            _hostLifetime.Cancel();
            if (_hostSession != null)
            {
                _hostSession.PlaybackChanged -= OnHostPlaybackChanged;
                _hostSession.HubStateChanged -= OnHostConnectionChanged;
                _hostSession.Revoked -= OnHostRevoked;
            }
            PropertyChanged -= OnDesktopPlaybackPropertyChanged;
        }

        /// <summary>
        /// Loads and starts the engine for a track. A seek or pause applied
        /// while the track is loading is held on the load and applied once the
        /// load finishes.
        /// </summary>
        protected async Task<bool> StartTrackAudioAsync(
            TTrack track, TimeSpan? position = null, bool prepare = false,
            PlaybackTrackRequest? reserved = null)
        {
            // Claiming before the version increment keeps a held seek or pause recorded during an
            // earlier, unstarted load for the same track.
            var load = ClaimTrackLoad(track);
            load.StartAt = position ?? TimeSpan.Zero;
            var started = false;
            // Each start takes a new version; every check against _audioStartVersion below fails
            // once a later start has incremented it, so a superseded start reports false instead
            // of claiming the engine.
            var version = Interlocked.Increment(ref _audioStartVersion);
            // Without a reserved lookahead request the gapless sequence is reset, so a plain start
            // never continues a stale preloaded chain.
            if (reserved == null) ResetGaplessSequence();
            var occurrence = _playbackObservations?.BeginStart(Snapshot(track), reserved);
            try
            {
                // Success needs four things at once: the core start returned true, no newer start
                // has begun, the engine sits in the state the caller asked for (Paused when
                // preparing, Playing otherwise), and the observation, if one was opened, accepted
                // completion. Anything less counts as a failed start.
                if (await StartTrackAudioCoreAsync(track, version, position, prepare, reserved, occurrence)
                    && version == Volatile.Read(ref _audioStartVersion)
                    && _audioPlayer.State == (prepare ? AudioPlayerState.Paused : AudioPlayerState.Playing)
                    && (!occurrence.HasValue
                        || _playbackObservations!.CompleteStart(occurrence.Value, prepare)))
                {
                    started = true;
                    return true;
                }
                if (occurrence.HasValue) _playbackObservations!.FailStart(occurrence.Value);
                return false;
            }
            catch
            {
                if (occurrence.HasValue) _playbackObservations!.FailStart(occurrence.Value);
                throw;
            }
            finally { FinishTrackLoad(load, started); }
        }

        protected async Task<bool> StartTrackAudioCoreAsync(
            TTrack track, long version, TimeSpan? position, bool prepare,
            PlaybackTrackRequest? reserved, PlaybackOccurrenceHandle? occurrence)
        {
            if (_audioPlayer.SupportsReplayGain)
            {
                var mode = _pendingReplayGainMode;
                var normalization = _pendingNormalization;
                var metadata = track.PlaybackGainMetadata;
                if (Uri.TryCreate(track.FilePath, UriKind.Absolute, out var trackUri)
                    && trackUri.Scheme is "http" or "https"
                    && mode is "track" or "album" or "auto")
                {
                    // Only network clips pay for this: the catalog entry
                    // supplies the gain values the clip itself lacks.
                    if (!ReplayGainPlayback.ValidGain(metadata.TrackGain)
                        && !ReplayGainPlayback.ValidGain(metadata.AlbumGain))
                    {
                        try
                        {
                            if (await _libraryBrowseService.GetTrackWithFullDetailsAsync(track.Id) is { } full)
                                metadata = ReplayGainTrack.FromTrack(full);
                        }
                        catch (Exception)
                        {
                            // Enrichment only: playback continues without the values.
                        }
                    }
                }
                var usedQueueOrder = false;
                // Album-run detection uses queue order, which shuffle breaks, so it only runs with
                // shuffle off.
                if (mode == "auto" && !shuffleEnabled)
                {
                    ReplayGainTrack? previous = null, next = null;
                    if (_contextMode == PlaybackContextMode.Queue && _currentQueueItemId.HasValue)
                    {
                        var (_, items) = await _queueService.GetActiveQueueAsync();
                        var current = items.FirstOrDefault(item => item.Id == _currentQueueItemId.Value);
                        if (current != null)
                        {
                            // The previous neighbour is the nearest earlier item already playing
                            // or played, and the next is the nearest later pending one, so skipped
                            // or removed items never count as neighbours.
                            var before = items
                                .Where(item => item.Position < current.Position
                                    && item.Status is QueueItemStatus.Playing or QueueItemStatus.Played)
                                .OrderByDescending(item => item.Position).FirstOrDefault()?.Track;
                            var after = items
                                .Where(item => item.Position > current.Position
                                    && item.Status == QueueItemStatus.Unplayed)
                                .OrderBy(item => item.Position).FirstOrDefault()?.Track;
                            if (before != null) previous = ReplayGainTrack.FromTrack(before);
                            if (after != null) next = ReplayGainTrack.FromTrack(after);
                        }
                    }
                    else
                    {
                        var currentIndex = _currentIndex;
                        // The cached index is trusted only if it still points at this track;
                        // otherwise the first matching position is searched, and -1 leaves both
                        // neighbours null.
                        if (currentIndex < 0 || currentIndex >= _queue.Count
                            || _queue[currentIndex].Id != track.Id)
                        {
                            currentIndex = -1;
                            for (var index = 0; index < _queue.Count; index++)
                                if (_queue[index].Id == track.Id) { currentIndex = index; break; }
                        }
                        if (currentIndex > 0) previous = _queue[currentIndex - 1].PlaybackGainMetadata;
                        if (currentIndex >= 0 && currentIndex + 1 < _queue.Count) next = _queue[currentIndex + 1].PlaybackGainMetadata;
                    }
                    // Ordered relation facts only: the neighbours decide whether
                    // this track is part of an album run.
                    usedQueueOrder = ReplayGainPlayback.IsOrderedAlbumRun(
                        metadata, previous, next, shuffled: false);
                }
                // Cancelled start: no session was created, so apply no values.
                if (version != Volatile.Read(ref _audioStartVersion)) return false;
                _audioPlayer.ReplayGainMode = mode;
                _audioPlayer.ReplayGainEnabled = mode is "track" or "album" or "auto";
                _audioPlayer.VolumeNormalizationEnabled = normalization;
                _audioPlayer.SetReplayGainValues(metadata.TrackGain, metadata.TrackPeak, metadata.AlbumGain, metadata.AlbumPeak, usedQueueOrder);
            }
            // Cancelled start: no fresh session identity may be preloaded.
            if (version != Volatile.Read(ref _audioStartVersion)) return false;
            // Reserved lookahead first; when it does not start the track, the
            // current-item route below does.
            if (await TryStartGaplessAsync(track, version, position, prepare, reserved, occurrence))
                return version == Volatile.Read(ref _audioStartVersion);
            // Every engine-side effect below is behind the version gate too —
            // a superseded load must not stop a track that is current.
            if (version != Volatile.Read(ref _audioStartVersion)) return false;
            if (prepare) await _audioPlayer.PrepareAsync(track.FilePath, position ?? TimeSpan.Zero, track.FileFormat);
            else if (position is { } p) await _audioPlayer.PlayFromPositionAsync(track.FilePath, p, track.FileFormat);
            else await _audioPlayer.PlayAsync(track.FilePath, track.FileFormat);
            return version == Volatile.Read(ref _audioStartVersion);
        }

        protected TrackLoad BeginTrackLoad(TTrack track)
        {
            // Bumping the generation marks any bar state tied to the previous load as outdated.
            _barTrackGeneration++;
            // A seek remembered for an earlier load must not be replayed onto the new track's bar.
            _seekAppliedToLoad = null;
            return _trackLoad = new TrackLoad(
                track.Id,
                _barTrackId == track.Id,
                TimeSpan.FromMilliseconds(track.DurationMs ?? 0));
        }

        protected void PresentQueueTrack(TTrack track)
        {
            BeginTrackLoad(track);
            SetCurrentlyPlaying(track);
        }

        /// <summary>
        /// Every start goes through one claim: a load for the same track that
        /// has not started yet is reused; otherwise a new one is opened.
        /// </summary>
        protected TrackLoad ClaimTrackLoad(TTrack track)
        {
            var load = _trackLoad;
            // A load is reused only when it is for the same track and has not started, so a second
            // start for a track already loading opens a fresh load instead of inheriting its
            // holds.
            var reused = load is { Started: false } && load.TrackId == track.Id ? load : BeginTrackLoad(track);
            reused.Started = true;
            return reused;
        }

        /// <summary>
        /// The engine reports the track now on the bar. A seek that was applied
        /// to that track's load places the bar at the seek position.
        /// </summary>
        protected void OnBarTrackChanged(object? sender, int trackId)
        {
            _barTrackId = trackId;
            _barTrackGeneration++;
            // The applied seek is matched by track id, so a bar change to a different track leaves
            // it in place and the bar does not jump to a position meant for another track.
            if (_seekAppliedToLoad is { } applied && applied.Item1 == trackId)
            {
                _seekAppliedToLoad = null;
                _nowPlaying.UpdatePosition(applied.Item2, TimeSpan.FromSeconds(_nowPlaying.DurationSeconds));
            }
        }

        protected bool TryHoldSeek(TimeSpan position)
        {
            var load = _trackLoad;
            if (load == null) return false;
            // The engine knows its real duration while a remote stream is still
            // fetching; once the bar follows the engine, that (not the coarse
            // library duration) is what the held seek must be measured against.
            var engineDuration = load.OnTheBar && _nowPlaying.DurationSeconds > 1
                ? TimeSpan.FromSeconds(_nowPlaying.DurationSeconds)
                : TimeSpan.Zero;
            var bound = engineDuration > TimeSpan.Zero ? engineDuration : load.TrackDuration;
            if (position < TimeSpan.Zero) position = TimeSpan.Zero;
            // A zero bound means no known duration; the seek is then only floored at zero, e.g. -5
            // s becomes 0.
            if (bound > TimeSpan.Zero && position > bound) position = bound;
            load.HeldSeek = position;
            // The bar is moved at once only when it already shows this load's track, so an earlier
            // track's bar is not overwritten.
            if (load.OnTheBar && bound > TimeSpan.Zero)
                _nowPlaying.UpdatePosition(position, bound);
            return true;
        }

        /// <summary>
        /// During loading the bar position comes from the held seek, falling back to the requested
        /// start position, because the engine position still reflects the previous track.
        /// </summary>
        protected TimeSpan CurrentSeekPosition => _trackLoad is { } load
            ? load.HeldSeek ?? load.StartAt
            : _audioPlayer.Position;

        /// <summary>
        /// One playback operation == one request id. Automatic work (track end,
        /// decode failure, stall recovery) captures a snapshot and yields before
        /// touching the engine; a user action arriving there takes its own id,
        /// which makes the automatic one stale.
        /// </summary>
        protected long NewRequest() => ++_requestNumber;

        /// <summary>True if a later, different command has taken over.</summary>
        protected bool IsReplaced(long request) => _latestTarget > request;

        protected Func<bool> Claim(long request)
        {
            // Max keeps a lower, late-arriving request from reclaiming precedence over a newer
            // one.
            _latestTarget = Math.Max(_latestTarget, request);
            return () => IsReplaced(request);
        }

        protected Func<bool> BeginPlaybackRequest() => Claim(NewRequest());

        protected Func<bool> SupersededCheck(bool automatic = false)
        {
            var request = NewRequest();
            // Automatic work also yields to any later next request, while user requests yield only
            // to later claimed targets.
            return () => IsReplaced(request) || automatic && _latestNext > request;
        }

        /// <summary>
        /// Ends a load: releases the hold and applies the held seek, then the
        /// held play state. A superseded or unstarted load applies nothing.
        /// </summary>
        protected void FinishTrackLoad(TrackLoad load, bool started)
        {
            // A newer load may already have started publishing.
            if (!ReferenceEquals(_trackLoad, load)) return;
            // Cleared before applying the holds, so SeekLocalAudio and PauseLocalAudio below act
            // on the engine directly rather than being held again on this load.
            _trackLoad = null;
            if (!started) return;
            // Apply the seek at most ONCE.
            if (load.HeldSeek is { } seek)
            {
                SeekLocalAudio(seek);
                _seekAppliedToLoad = (load.TrackId, seek);
            }
            // HeldPlay null means no play or pause arrived during loading; the engine's own state
            // then stands.
            if (load.HeldPlay is false)
            {
                // A Pause cancels the load's own autoplay: re-assert the pause
                // once the load has finished its load-time work.
                PauseLocalAudio();
                // Records that the pause came from a held command, not from the engine.
                _pauseAppliedAfterLoad = true;
            }
            else if (load.HeldPlay is true && _audioPlayer.State == AudioPlayerState.Paused)
                ResumeLocalAudio();
        }

        protected bool TryHoldPlayState(bool play)
        {
            var load = _trackLoad;
            if (load == null) return false;
            // Before the load has started the engine may still autoplay, so the pause is also sent
            // now; after start, FinishTrackLoad re-asserts it.
            if (!play && !load.Started)
                // The load's own autoplay is still pending.
                PauseLocalAudio();
            load.HeldPlay = play;
            IsPlaying = play; // honest while still loading
            return true;
        }

        protected bool EngineIsPlaying => _audioPlayer.State == AudioPlayerState.Playing;

        partial void OnRepeatModeChanged(RepeatMode value)
        {
            // Repeat mode changes which track follows, so the preloaded lookahead is dropped and
            // rebuilt.
            InvalidateGaplessLookahead();
            QueueGaplessAction(RefreshGaplessLookaheadAsync);
        }

        protected Task MarkHostUnavailableAsync()
        {
            _hostAvailable = false;
            NotifyPlaybackPresentation();
            return Task.CompletedTask;
        }
    }
}
