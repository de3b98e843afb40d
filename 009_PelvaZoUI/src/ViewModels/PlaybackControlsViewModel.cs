/*
 * Adapts the generic playback controls base to WPF by supplying the concrete track view model, the
 * now-playing update, dispatcher marshaling, Serilog logging and the skipped-row test, while the
 * base class keeps all playback behavior.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using PelvaZo.Data;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Services;
using PelvaZo.Presentation.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.UI.ViewModels;

public partial class PlaybackControlsViewModel : PlaybackControlsViewModelBase<TrackViewModel, NowPlayingViewModel>
{
    /// <summary>
    /// Passes every dependency to the base unchanged; the service provider may be omitted and stays
    /// null.
    /// </summary>
    public PlaybackControlsViewModel(
        IAudioPlayer audioPlayer,
        NowPlayingViewModel nowPlaying,
        IPlaylistSessionService sessionService,
        IQueueService queueService,
        IPlaybackStateService stateService,
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        INotificationService notifications,
        ITrackFavoriteService trackFavoriteService,
        ITrackRatingService trackRatingService,
        IPlayEventService playEventService,
        ILibraryBrowseService libraryBrowseService,
        IServiceProvider? services = null)
        : base(audioPlayer, nowPlaying, sessionService, queueService, stateService, contextFactory, notifications,
            trackFavoriteService, trackRatingService, playEventService, libraryBrowseService, services)
    {
    }

    protected override TrackViewModel CreateTrackViewModel(Track track) => new(track);

    protected override void UpdateNowPlaying(TrackViewModel track) => _nowPlaying.Update(track);

    /// <summary>
    /// InvokeAsync queues the action on the UI dispatcher and returns at once, so the caller never
    /// waits for it to run.
    /// </summary>
    protected override void PostToUiThread(Action action) => Application.Current.Dispatcher.InvokeAsync(action);

    /// <summary>
    /// The returned task is not awaited here, so the caller continues before the async work
    /// completes.
    /// </summary>
    protected override void PostToUiThread(Func<Task> action) => Application.Current.Dispatcher.InvokeAsync(action);

    protected override void LogWarning(Exception ex, string message) => Serilog.Log.Warning(ex, message);

    /// <summary>
    /// True only for the Skipped status; every other status counts as a normal queue row.
    /// </summary>
    protected override bool IsSkippedQueueRow(TrackViewModel track) => track.QueueItemStatus is QueueItemStatus.Skipped;
}
