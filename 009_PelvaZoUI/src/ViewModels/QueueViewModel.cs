/*
 * The queue panel's view model on WPF, working through one PlaybackControlsViewModel. The
 * constructor subscribes to the player's property, host-queue and queue-item-status events so the
 * queue can react to playback changes. The base class's questions about the current track and
 * queue context are answered by reading the player. Work that the base class posts is run on the
 * WPF dispatcher. Track details open as a modal dialog, and the queue tab flash is switched off by
 * a timer.
 */
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services.LocalArtwork;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace PelvaZo.UI.ViewModels;

/// <summary>
/// The queue panel's view model on WPF: the shared logic stands in QueueViewModelBase; this side
/// hands in the player, the dispatcher, the flash timer and the track-details dialog.
/// </summary>
public partial class QueueViewModel : QueueViewModelBase
{
    private readonly PlaybackControlsViewModel _playback;

    public QueueViewModel(
        IDbContextFactory<PelvaZoDbContext> contextFactory,
        IQueueService queueService,
        IPlaylistService playlistService,
        IDuplicateTrackDetectionService duplicateDetector,
        PlaybackControlsViewModel playback,
        ILibraryBrowseService browseService,
        INotificationService notifications,
        ILocalArtworkResolver artworkResolver,
        ITrackFavoriteService trackFavoriteService,
        ITrackRatingService trackRatingService,
        IMetadataEnrichmentService enrichmentService,
        ISimilarityWarmupService warmupService,
        ITrackEditService trackEditService)
        : base(contextFactory, queueService, playlistService, duplicateDetector, browseService, notifications,
            artworkResolver, trackFavoriteService, trackRatingService, enrichmentService, warmupService, trackEditService)
    {
        _playback = playback;
        // These subscriptions are made once per instance and tie this view model to the player's
        // events.
        _playback.PropertyChanged += OnPlaybackPropertyChanged;
        _playback.HostQueueChanged += OnHostQueueChanged;
        _playback.QueueItemStatusChanged += OnQueueItemStatusChanged;
    }

    protected override int? CurrentPlayingTrackId => _playback.CurrentPlayingTrackId;
    protected override int? CurrentPlayingQueueItemId => _playback.CurrentPlayingQueueItemId;
    protected override bool IsQueueContextActive => _playback.IsQueueContextActive;
    /// <summary>
    /// The command is run with a null parameter, and the returned task completes when the command
    /// finishes.
    /// </summary>
    protected override Task NextTrackAsync() => _playback.NextTrackCommand.ExecuteAsync(null);
    protected override Task PlayFromQueueAsync(int queueItemId, Track track) =>
        _playback.PlayFromQueueAsync(queueItemId, new TrackViewModel(track));
    /// <summary>
    /// The dispatcher operation is discarded, so the caller goes on at once while the action waits
    /// its turn on the UI thread.
    /// </summary>
    protected override void PostToUiThread(Func<Task> action) => _ = Application.Current.Dispatcher.InvokeAsync(action);

    protected override void ShowTrackDetails(int trackId)
    {
        var detailsVm = new TrackDetailsViewModel(trackId, _browseService, _queueService, _playback, _playlistService, _duplicateDetector, _notifications, _artworkResolver, _trackFavoriteService, _trackRatingService, _warmupService, _trackEditService);
        var dialog = new Views.TrackDetailsDialog(detailsVm);
        // Only an open MainWindow becomes the owner; if none is found, the dialog is shown without
        // an owner.
        var owner = Application.Current.Windows.OfType<Views.MainWindow>().FirstOrDefault();
        if (owner is not null) dialog.Owner = owner;
        // ShowDialog blocks here until the dialog closes.
        dialog.ShowDialog();
    }

    /// <summary>Triggers a brief gold flash on the queue tab header.</summary>
    public override void PulseQueueFlash()
    {
        QueueFlashActive = true;
        // Each call makes its own timer. For example, calls at 0 and 500 ms both set the flag, and
        // the first timer clears it at 800 ms.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        // Stopping on the first tick makes this a one-shot clear rather than a repeating toggle.
        timer.Tick += (_, _) => { QueueFlashActive = false; timer.Stop(); };
        timer.Start();
    }
}
