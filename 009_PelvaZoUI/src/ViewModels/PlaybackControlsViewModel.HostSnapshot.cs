/*
 * Applies playback snapshots pushed by a remote host to this view model's host-mode state. A
 * snapshot is ignored unless the host session is connected and unrevoked and its revision is newer
 * than the cached one. An accepted snapshot replaces _hostSnapshot, looks up the track when its id
 * changes, and updates the now-playing position. Presentation and queue notifications fire only
 * when the relevant fields differ.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using PelvaZo.Presentation.Services;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.ViewModels;

partial class PlaybackControlsViewModel
{
    // ── Host-mode remote playback ────────────────────────────────────────
    public override async Task ApplyHostSnapshotAsync(
        HostPlaybackSnapshotDto snapshot) {
        // A null session also fails this check, because the null-conditional yields null, which is
        // not equal to Connected.
        if (_hostSession?.HubState !=
                Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connected ||
            _hostSession.IsRevoked)
        {
            return;
        }

        /* Hub events are unordered across reconnects; drop stale replays. */
        if (_hostSnapshot is not null &&
            snapshot.Revision <= _hostSnapshot.Revision)
        {
            return;
        }

        // Revision and position are masked out: going from revision 5 to 6 with only position
        // moving from 1000 to 2000 gives false. The previous _hostAvailable is read here, so the
        // first snapshot after unavailability always renders.
        var renderChanged =
            !_hostAvailable ||
            _hostSnapshot is null ||
            snapshot with { Revision = 0, PositionMs = 0 }
                != _hostSnapshot with { Revision = 0, PositionMs = 0 };
        // Queue/context changed but state is unchanged (e.g. a Next
        // arriving while paused): still refresh the queue display.
        var queueChanged =
            _hostSnapshot?.QueueItemId != snapshot.QueueItemId ||
            _hostSnapshot?.Context != snapshot.Context ||
            _hostSnapshot?.State != snapshot.State;
        _hostSnapshot = snapshot;
        _hostAvailable = _hostSession?.HubState ==
            Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Connected &&
            !_hostSession.IsRevoked;
        if (IsHostSelected && renderChanged) {
            NotifyPlaybackPresentation();
        }

        if (snapshot.TrackId is not { } trackId) {
            _hostTrack = null;
            _hostNowPlaying?.Clear();
        }
        else if (_hostTrack?.Id != trackId) {
            // The lookup runs only when the id differs from the cached track, so repeated
            // snapshots of one track skip it.
            var track = await _libraryBrowseService
                .GetTrackWithFullDetailsAsync(trackId, _hostLifetime.Token);
            // Refreshes can overlap; drop a fetch superseded or cancelled.
            if (_hostSnapshot?.TrackId != trackId ||
                _hostLifetime.IsCancellationRequested) return;
            // A null lookup result leaves the now-playing display unchanged.
            _hostTrack = track is null ? null : new TrackViewModel(track);
            if (_hostTrack is not null) _hostNowPlaying?.Update(_hostTrack);
        }

        /* Reconnects reuse the cached identity and replace only position. */
        if (!_isSeekDragInProgress && _hostSnapshot is { } snap) {
            _hostNowPlaying?.UpdatePosition(
                TimeSpan.FromMilliseconds(snap.PositionMs),
                TimeSpan.FromMilliseconds(snap.DurationMs));
        }

        if (IsHostSelected) {
            if (renderChanged) NotifyPlaybackPresentation();
            // State is part of queueChanged, so pausing or resuming also refreshes the queue.
            if (queueChanged) OnHostQueueChanged();
        }

    }
}
