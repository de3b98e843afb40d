/*
 * Saves the current playback state and builds a navigation context describing the tracks around
 * the current one. PersistStateAsync writes the player position, queue, playlist, shuffle, repeat
 * and volume through the state service, then refreshes the gapless lookahead unless it returned
 * early or rethrew. BuildPlaybackContextAsync takes a build version under the gapless lock and
 * copies the shared playback fields. It then builds entries from the active queue session, the
 * active playlist or the in-memory queue. It returns null when no track is current, the gapless
 * state is disposed, no queue session is active, or the current track cannot be focused.
 */
using CommunityToolkit.Mvvm.Input;
using System.Collections.Frozen;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Presentation.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Remote.Contracts;
using PelvaZo.Remote.Client;


public abstract partial class PlaybackControlsViewModelBase<TTrack, TNowPlaying> : ObservableObject, IDisposable
    where TTrack : class, IPlaybackTrackRow
    where TNowPlaying : NowPlayingViewModelBase
{
    protected async Task PersistStateAsync(bool isPaused = false, bool propagateErrors = false)
    {
        try
        {
            // With a host selected, nothing is saved locally unless the caller asks for errors;
            // this return also skips the lookahead refresh below.
            if (IsHostSelected && !propagateErrors)
            {
                return;
            }

            await _stateService.SaveStateAsync(new PelvaZo.Domain.Models.PlaybackState
            {
                CurrentTrackId = _currentTrack?.Id,
                CurrentPlaylistId = _activePlaylistId,
                CurrentPlaylistSessionId = _activeSessionId,
                CurrentQueueItemId = _currentQueueItemId,
                CurrentPositionMs = (int)_audioPlayer.Position.TotalMilliseconds,
                IsPaused = isPaused,
                ShuffleEnabled = shuffleEnabled,
                RepeatMode = RepeatMode.ToDbString(),
                Volume = _audioPlayer.Volume
            });
        }
        catch (Exception ex)
        {
            // Callers that pass propagateErrors get the exception and skip the lookahead refresh;
            // other callers get a logged warning and the refresh still runs.
            if (propagateErrors)
            {
                throw;
            }

            LogWarning(ex, "PersistStateAsync failed.");
        }

        await RefreshGaplessLookaheadAsync();
    }

    protected async Task<ContextBuildResult?> BuildPlaybackContextAsync(Guid sequence, Guid token)
    {
        TTrack? currentTrack = _currentTrack;
        if (currentTrack is null)
        {
            return null;
        }

        long buildVersion;
        // Incrementing under the lock gives each build a distinct, increasing version, which the
        // result carries so it can be compared with later builds.
        lock (_gaplessBuildSync)
        {
            if (_gaplessDisposed)
            {
                return null;
            }

            buildVersion = ++_gaplessBuildVersion;
        }

        // These values are copied into locals before the first await, so the build works from one
        // view of playback even if the fields change during the database reads.
        long navigationRevision = _gaplessNavigationRevision?.Revision ?? 0;
        PlaybackContextMode contextMode = _contextMode;
        int? currentQueueId = _currentQueueItemId;
        int? playlistId = _activePlaylistId;
        TTrack[] queueSnapshot = [.. _queue];
        int currentIndex = _currentIndex;
        bool shuffle = shuffleEnabled;
        RepeatMode repeatMode = RepeatMode;
        // Entry ids are compared ordinally, so they must match exactly, including case.
        Dictionary<string, TTrack> tracksByEntryId = new(StringComparer.Ordinal);
        List<PlaybackNavigationEntry> entries = [];
        string? focusedEntryId = null;
        PlaybackNavigationKind kind = PlaybackNavigationKind.Library;

        // Queue mode without a current queue item id falls through to the playlist or library
        // branch.
        if (contextMode == PlaybackContextMode.Queue && currentQueueId.HasValue)
        {
            int focusedQueueId = currentQueueId.Value;
            QueueSession? session = null;
            kind = PlaybackNavigationKind.Queue;
            await using (PelvaZoDbContext db = await _contextFactory.CreateDbContextAsync())
            {
                session = await db.QueueSessions
                    .AsNoTracking()
                    .FirstOrDefaultAsync(s => s.IsActive);

                if (session is not null)
                {
                    // Items are read in Position order; items whose Track did not load are skipped
                    // and get no entry.
                    List<QueueItem> queueItems = await db.QueueItems
                        .AsNoTracking()
                        .Include(item => item.Track)
                        .Where(item => item.QueueSessionId == session.Id)
                        .OrderBy(item => item.Position)
                        .ToListAsync();

                    foreach (QueueItem item in queueItems)
                    {
                        if (item.Track is null)
                        {
                            continue;
                        }
                        // For session 3 and item 17 the id is "queue:3:17", which stays stable
                        // while items move.
                        string entryId = $"queue:{session.Id}:{item.Id}";
                        TTrack track = CreateTrackViewModel(item.Track);
                        entries.Add(new PlaybackNavigationEntry(entryId, Descriptor(track), item.Position, item.Status));
                        tracksByEntryId[entryId] = track;
                        if (item.Id == focusedQueueId)
                        {
                            focusedEntryId = entryId;
                        }
                    }
                }
            }

            // Without an active session there is nothing to navigate, so no context is built.
            if (session is null)
            {
                return null;
            }
        }
        else
        {
            if (playlistId.HasValue)
            {
                int selectedPlaylistId = playlistId.Value;
                kind = PlaybackNavigationKind.Playlist;
                await using PelvaZoDbContext db = await _contextFactory.CreateDbContextAsync();
                List<PlaylistTrack> playlistTracks = await db.PlaylistTracks
                    .AsNoTracking()
                    .Include(item => item.Track)
                    .Where(item => item.PlaylistId == selectedPlaylistId)
                    .OrderBy(item => item.Position)
                    .ToListAsync();

                for (int index = 0; index < playlistTracks.Count; index++)
                {
                    PlaylistTrack item = playlistTracks[index];
                    string entryId = $"playlist:{selectedPlaylistId}:{item.Id}";
                    // The existing view model is reused when the queue snapshot holds the same
                    // track id at the same index; otherwise a new one is created from the loaded
                    // track.
                    TTrack track = index < queueSnapshot.Length &&
                        queueSnapshot[index].Id == item.TrackId
                        ? queueSnapshot[index]
                        : CreateTrackViewModel(item.Track);
                    entries.Add(new PlaybackNavigationEntry(entryId, Descriptor(track), item.Position));
                    tracksByEntryId[entryId] = track;
                    // The first entry with the current track id takes focus, but an entry at
                    // currentIndex overrides it. If the track sits at indexes 1 and 4 and
                    // currentIndex is 4, index 4 is focused.
                    if (item.TrackId == currentTrack.Id &&
                        (focusedEntryId is null || index == currentIndex))
                    {
                        focusedEntryId = entryId;
                    }
                }
            }
            else
            {
                // An empty queue becomes a one-item list holding just the current track.
                TTrack[] orderedTracks = queueSnapshot.Length > 0
                    ? queueSnapshot
                    : [currentTrack];
                int focusedIndex = currentIndex;
                // A stale or out-of-range index is replaced by a search by id. If the track is
                // missing, FindIndex gives -1, no entry is focused and the method returns null.
                if (focusedIndex < 0 ||
                    focusedIndex >= orderedTracks.Length ||
                    orderedTracks[focusedIndex].Id != currentTrack.Id)
                {
                    focusedIndex = orderedTracks.ToList().FindIndex(track =>
                        track.Id == currentTrack.Id);
                }

                for (int index = 0; index < orderedTracks.Length; index++)
                {
                    // Library ids depend only on position, so the same id can name a different
                    // track after the queue is reordered.
                    string entryId = $"library:{index}";
                    TTrack track = orderedTracks[index];
                    entries.Add(new PlaybackNavigationEntry(entryId, Descriptor(track), index));
                    tracksByEntryId[entryId] = track;
                    if (index == focusedIndex)
                    {
                        focusedEntryId = entryId;
                    }
                }
            }
        }

        if (focusedEntryId is null)
        {
            return null;
        }

        PlaybackNavigationContext navigation = new(
            kind, sequence, token, focusedEntryId, playlistId, entries, shuffle, repeatMode);
        // Both frozen maps share the same entry ids: one holds the live track view models and the
        // other holds a Snapshot of each.
        return new ContextBuildResult(
            buildVersion,
            navigationRevision,
            navigation,
            tracksByEntryId.ToFrozenDictionary(),
            tracksByEntryId.ToFrozenDictionary(
                pair => pair.Key,
                pair => Snapshot(pair.Value)));
    }
}
