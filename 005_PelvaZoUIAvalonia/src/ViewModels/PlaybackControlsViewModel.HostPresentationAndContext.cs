/*
 * Provides two asynchronous helpers for the playback view model. One refreshes what the remote
 * host reports about playback, and the other builds a navigation context around the current track.
 * The host refresh captures _hostConnectionEpoch before its awaits and drops any result once that
 * epoch has moved on, and it applies UI state through OnUiAsync. The context build takes its list
 * from one of three sources: the active queue session in the database, the active playlist in the
 * database, or the in-memory queue. It stamps each result with a build version taken under
 * _gaplessBuildSync and with the navigation revision read at the start.
 */
using System.Collections.Frozen;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Remote.Client;
using LibVLCSharp.Shared;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Remote.Contracts;

namespace PelvaZo.UI.Avalonia.ViewModels;

partial class PlaybackControlsViewModel
{
    private async Task RefreshHostPlaybackPresentationAsync()
    {
        if (_hostClient == null || _hostSession == null)
        {
            return;
        }

        // A new connection changes _hostConnectionEpoch during an await, so comparing against this
        // captured value keeps answers from an older connection out of the UI.
        var epoch = _hostConnectionEpoch;
        try
        {
            var info = await _hostClient.GetServerInfoAsync(_hostLifetime.Token);
            if (epoch != _hostConnectionEpoch)
            {
                return;
            }

            // A null info or a missing "host-playback" feature both give false, but the server
            // name and flag are still written, and the name becomes null when info is null.
            var supported = info?.Features.Contains("host-playback") == true;
            await OnUiAsync(() =>
            {
                _hostServerName = info?.ServerName;
                _hostSupportsPlayback = supported;
                return Task.CompletedTask;
            });
            if (!supported)
            {
                return;
            }

            var payload = await _hostClient.GetHostPlaybackAsync(_hostLifetime.Token);
            // The epoch is checked again because GetHostPlaybackAsync awaited, and a null payload
            // leaves the current presentation unchanged.
            if (payload != null && epoch == _hostConnectionEpoch)
            {
                await OnUiAsync(() =>
                {
                    ApplyAcceptedHostPlaybackSnapshot(payload);
                    return Task.CompletedTask;
                });
            }
        }
        catch (OperationCanceledException) when (_hostLifetime.IsCancellationRequested)
        {
        }
        catch
        {
            // This handles every other failure, including a cancellation not caused by
            // _hostLifetime, by marking the host unavailable unless the connection has already
            // been replaced.
            if (epoch != _hostConnectionEpoch)
            {
                return;
            }

            await OnUiAsync(() =>
            {
                _hostAvailable = false;
                NotifyPlaybackPresentation();
                return Task.CompletedTask;
            });
        }
    }

    /// <summary>
    /// Returns null when there is no current track, the gapless state is disposed, no queue session
    /// is active, or the current item is not found among the built entries.
    /// </summary>
    private async Task<ContextBuildResult?> BuildMediaContextAsync(
        Guid sequence,
        Guid token)
    {
        var currentTrack = _currentTrack;
        if (currentTrack == null)
        {
            return null;
        }

        long buildVersion;
        // The disposed check and the increment share one lock, so concurrent builds each receive a
        // distinct version and none starts after disposal.
        lock (_gaplessBuildSync)
        {
            if (_gaplessDisposed) { return null; }

            buildVersion = ++_gaplessBuildVersion;
        }

        // These fields are copied into locals before the first await, so the build uses the values
        // from its start even if the fields change while the database is queried.
        var snapshotNavigationRevision = _gaplessNavigationRevision?.Revision ?? 0L;
        var contextMode = _contextMode;
        var currentQueueItemId = _currentQueueItemId;
        var activePlaylistId = _activePlaylistId;
        var queueSnapshot = _queue.ToArray();
        var currentVisibleIndex = _currentIndex;
        var shuffle = shuffleEnabled;
        var repeatMode = RepeatMode;
        var descriptors = new Dictionary<string, TrackViewModel>();
        var entries = new List<PlaybackNavigationEntry>();
        string? currentNavigationId = null;
        var navigationKind = PlaybackNavigationKind.Library;

        // Queue mode applies only when a current queue item id exists as well. Otherwise an active
        // playlist id is used, and failing that the library list.
        if (contextMode == PlaybackContextMode.Queue
            && currentQueueItemId is { } expectedQueueItemId)
        {
            navigationKind = PlaybackNavigationKind.Queue;
            await using var queueContext = await _contextFactory.CreateDbContextAsync();
            var expectedSession = await queueContext.QueueSessions.AsNoTracking()
                .FirstOrDefaultAsync(s => s.IsActive);
            if (expectedSession == null)
            {
                return null;
            }

            var queueItems = await queueContext.QueueItems.AsNoTracking()
                .Include(i => i.Track).Where(i => i.QueueSessionId == expectedSession.Id)
                .OrderBy(i => i.Position).ToListAsync();
            // Items whose Track did not load are skipped, so entry positions can have gaps.
            foreach (var queueItem in queueItems.Where(i => i.Track != null))
            {
                var navigationId = $"queue:{expectedSession.Id}:{queueItem.Id}";
                var descriptor = new TrackViewModel(queueItem.Track!);
                entries.Add(new PlaybackNavigationEntry(
                    navigationId, Descriptor(descriptor), queueItem.Position, queueItem.Status));
                descriptors[navigationId] = descriptor;
                if (queueItem.Id == expectedQueueItemId)
                {
                    currentNavigationId = navigationId;
                }
            }
        }
        else if (activePlaylistId is { } expectedPlaylistId)
        {
            navigationKind = PlaybackNavigationKind.Playlist;
            await using var playlistContext = await _contextFactory.CreateDbContextAsync();
            var playlistTracks = await playlistContext.PlaylistTracks.AsNoTracking()
                .Include(p => p.Track).Where(p => p.PlaylistId == expectedPlaylistId)
                .OrderBy(p => p.Position).ToListAsync();
            for (var i = 0; i < playlistTracks.Count; i++)
            {
                var item = playlistTracks[i];
                var navigationId = $"playlist:{expectedPlaylistId}:{item.Id}";
                // The existing view model is reused when the in-memory queue holds the same track
                // at the same index. For example, playlist index 2 with TrackId 7 reuses _queue[2]
                // if its Id is 7.
                var descriptor = i < queueSnapshot.Length && queueSnapshot[i].Id == item.TrackId
                    ? queueSnapshot[i] : new TrackViewModel(item.Track);
                entries.Add(new PlaybackNavigationEntry(
                    navigationId, Descriptor(descriptor), item.Position, null));
                descriptors[navigationId] = descriptor;
                // A track can appear more than once. The first match is kept unless a later match
                // sits at currentVisibleIndex: a track at indexes 1 and 4 with a visible index of
                // 4 selects index 4.
                if (item.TrackId == currentTrack.Id
                    && (currentNavigationId == null || i == currentVisibleIndex))
                {
                    currentNavigationId = navigationId;
                }
            }
        }
        else
        {
            // When the in-memory queue is empty, the build falls back to a one-item list that
            // holds only the current track.
            var currentQueue = queueSnapshot.Length == 0 ? [currentTrack] : queueSnapshot;
            var currentIndex = currentVisibleIndex;
            // If the visible index is out of range or points at another track, the track is
            // searched by id. A result of -1 matches no entry, which leads to null below.
            if (currentIndex < 0
                || currentIndex >= currentQueue.Length
                || currentQueue[currentIndex].Id != currentTrack.Id)
            {
                currentIndex = currentQueue.ToList()
                    .FindIndex(t => t.Id == currentTrack.Id);
            }

            for (var i = 0; i < currentQueue.Length; i++)
            {
                // Library ids are positional, so they name slots rather than tracks.
                var navigationId = $"library:{i}";
                entries.Add(new PlaybackNavigationEntry(
                    navigationId, Descriptor(currentQueue[i]), i, null));
                descriptors[navigationId] = currentQueue[i];
                if (i == currentIndex)
                {
                    currentNavigationId = navigationId;
                }
            }
        }

        if (currentNavigationId == null)
        {
            return null;
        }

        var context = new PlaybackNavigationContext(
            navigationKind, sequence, token, currentNavigationId,
            activePlaylistId, entries, shuffle, repeatMode);
        // Both frozen maps are keyed by navigation id: one holds the view models and the other
        // holds a Snapshot of each.
        var snapshots = descriptors.ToFrozenDictionary(
            static pair => pair.Key, pair => Snapshot(pair.Value));
        return new ContextBuildResult(
            buildVersion, snapshotNavigationRevision, context,
            descriptors.ToFrozenDictionary(), snapshots);
    }
}
