/*
 * Carries out playback commands sent by a host. ExecuteHostCommandAsync switches on the command's
 * name string and hands each case to the view model's own playback members, then persists the
 * resulting state. A play command picks its target by the first field present: a queue item id,
 * then a track id with an optional playlist or track-id context, then a bare list of track ids,
 * and otherwise a resume. Play requests that name unavailable items throw ArgumentException before
 * any play call, and unrecognised command names change nothing before the final persist.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;
using PelvaZo.UI.Services;

namespace PelvaZo.UI.ViewModels
{
    /// <summary>
    /// Playback authority, audio engine controls, and bar/engine reconciliation.
    /// </summary>
    partial class PlaybackControlsViewModel
    {
        private async Task ExecuteHostCommandAsync(HostPlaybackCommandDto command, IPlaylistService playlists)
        {
            switch (command.Command)
            {
                case "pause":
                    // Pause does nothing when TryHoldPlayState(false) returns true or the player
                    // is not currently Playing, so repeated pauses leave the engine untouched.
                    if (TryHoldPlayState(false) || _audioPlayer.State != AudioPlayerState.Playing) break;
                    PauseLocalAudio();
                    IsPlaying = false;
                    await PersistStateAsync(true, false);
                    break;
                case "stop":
                    Stop();
                    break;
                case "previous":
                    await PreviousTrackAsync();
                    break;
                case "next":
                    await NextTrackAsync();
                    break;
                case "seek":
                    // PositionMs is read with a null-forgiving Value, so a seek without a position
                    // throws. With no pending _trackLoad the target is clamped to the loaded
                    // duration: 90000 ms against a 60-second track seeks to 60000 ms.
                    SeekLocalAudio(TimeSpan.FromMilliseconds(_trackLoad != null
                        ? command.PositionMs!.Value
                        : Math.Min(command.PositionMs!.Value, _audioPlayer.Duration.TotalMilliseconds)));
                    break;
                case "volume":
                    // Volume must be present on a volume command; a missing value throws when
                    // Value is read.
                    Volume = command.Volume!.Value;
                    break;
                case "shuffle":
                    if (ShuffleEnabled != command.ShuffleEnabled) await ToggleShuffleAsync();
                    break;
                case "repeat":
                    RepeatMode = command.RepeatMode.ParseRepeatMode();
                    break;
                case "play":
                    if (command.QueueItemId != null)
                    {
                        var itemId = command.QueueItemId.Value;
                        // The item must exist in the active queue and carry a loaded Track, and if
                        // a TrackId is also sent it must match the item's TrackId.
                        var (_, items) = await _queueService.GetActiveQueueAsync();
                        var queued = items.FirstOrDefault(i => i.Id == itemId);
                        if (queued?.Track == null
                            || command.TrackId != null && command.TrackId != queued.TrackId)
                            throw new ArgumentException("The queue item is not available in the active queue.");
                        await PlayFromQueueAsync(itemId, new TrackViewModel(queued.Track));
                    }
                    else if (command.TrackId != null)
                    {
                        // The requested track is loaded once here and reused below, so only the
                        // other context ids cost another lookup.
                        var track = await _libraryBrowseService.GetTrackWithFullDetailsAsync(command.TrackId.Value)
                            ?? throw new ArgumentException("The track is not available in the host library.");
                        List<TrackViewModel> tracks;
                        if (command.PlaylistId != null)
                        {
                            // A playlist context takes precedence over TrackIds, and its order
                            // comes from the playlist service.
                            var playlistTracks = await playlists.GetPlaylistTracksAsync(command.PlaylistId.Value);
                            tracks = playlistTracks.Select(t => new TrackViewModel(t.Track)).ToList();
                        }
                        else
                        {
                            // Without TrackIds the context is just the requested track. Other ids
                            // are fetched one at a time, and any missing one aborts the whole
                            // command.
                            var ids = command.TrackIds ?? [command.TrackId.Value];
                            tracks = new List<TrackViewModel>();
                            foreach (var id in ids)
                                tracks.Add(new TrackViewModel(id == command.TrackId.Value
                                    ? track
                                    : await _libraryBrowseService.GetTrackWithFullDetailsAsync(id)
                                        ?? throw new ArgumentException("A playback-context track is not available.")));
                        }
                        // FindIndex returns the first match, so for ids [5, 7, 5] with track 5
                        // playback starts at index 0.
                        var index = tracks.FindIndex(t => t.Id == command.TrackId.Value);
                        if (index < 0)
                            throw new ArgumentException("The track is not in the requested playback context.");
                        if (command.PlaylistId != null)
                            await PlayTrackInPlaylistAsync(tracks[index], tracks, index, command.PlaylistId.Value);
                        else
                            await PlayTrackAsync(tracks[index], tracks, index);
                    }
                    else if (command.TrackIds is { Length: > 0 } trackIds)
                    {
                        // Every context track must be available before playback starts.
                        foreach (var id in trackIds)
                            if (await _libraryBrowseService.GetTrackWithFullDetailsAsync(id) == null)
                                throw new ArgumentException("A playback-context track is not available.");
                        // Only the ids are passed on; the fetched tracks served solely as the
                        // availability check.
                        await PlayNowFromLibraryAsync(trackIds);
                    }
                    else if (!TryHoldPlayState(true) && _audioPlayer.State != AudioPlayerState.Playing)
                        await PlayPauseAsync();
                    break;
            }
            // Runs after every case, including unknown commands, passing true as the first
            // argument whenever the player did not end up Playing.
            await PersistStateAsync(_audioPlayer.State != AudioPlayerState.Playing, false);
        }
    }
}
