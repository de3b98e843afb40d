/*
 * Polls the remote host for playback support and current playback state, and mirrors both into
 * this view model's UI-thread fields. The server's feature list is checked first; only when it
 * includes "host-playback" is a playback snapshot fetched and applied. Any failure other than
 * shutdown cancellation marks the host unavailable so the local player stays active.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Hosting;
using PelvaZo.Remote.Client;
using PelvaZo.Remote.Contracts;
using PelvaZo.Services;
using Microsoft.Extensions.Logging;

namespace PelvaZo.UI.ViewModels;

partial class PlaybackControlsViewModel
{
    protected override async Task RefreshHostAsync()
    {
        if (_hostClient is null || _hostSession is null)
            return;

        // Captured so results arriving after a reconnect, which changes the epoch, are discarded
        // instead of overwriting the newer connection's state.
        var epoch = _hostConnectionEpoch;
        try
        {
            var info = await _hostClient.GetServerInfoAsync(_hostLifetime.Token).ConfigureAwait(false);
            if (epoch != _hostConnectionEpoch)
                return;

            // A null reply or a missing feature both count as unsupported.
            var supported = info?.Features.Contains("host-playback") == true;
            await OnUiAsync(() =>
            {
                _hasHostPlayback = supported;
                return Task.CompletedTask;
            }).ConfigureAwait(false);

            if (!supported)
                return;

            var snapshot = await _hostClient.GetHostPlaybackAsync(_hostLifetime.Token).ConfigureAwait(false);
            // A null snapshot leaves the current presentation unchanged.
            if (snapshot is null || epoch != _hostConnectionEpoch)
                return;

            await OnUiAsync(() => ApplyHostSnapshotAsync(snapshot)).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_hostLifetime.IsCancellationRequested)
        {
            // Shutdown
        }
        catch (Exception ex)
        {
            // Errors from a superseded connection are ignored so they cannot mark the newer
            // connection unavailable.
            if (epoch != _hostConnectionEpoch)
                return;

            Serilog.Log.Debug(ex, "Host playback not available; local player remains active.");
            await OnUiAsync(() =>
            {
                _hostAvailable = false;
                NotifyPlaybackPresentation();
                return Task.CompletedTask;
            }).ConfigureAwait(false);
        }
    }
}
