using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services.LocalArtwork;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelvaZo.UI.Avalonia.ViewModels;

/// <summary>
/// The queue panel's view model on Avalonia: the shared logic stands in QueueViewModelBase; this
/// side hands in the player, the dispatcher, the flash timer and the track-details dialog, and
/// keeps the event names and context-row members its queue panel uses.
/// </summary>
public partial class QueueViewModel : QueueViewModelBase
{
    private readonly PlaybackControlsViewModel _playback;

    /// <summary>The queue panel's names for <see cref="QueueViewModelBase.ItemsReplacing"/> and ItemsReplaced.</summary>
    public event Action? ItemsReloading { add => ItemsReplacing += value; remove => ItemsReplacing -= value; }
    public event Action? ItemsReloaded { add => ItemsReplaced += value; remove => ItemsReplaced -= value; }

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
        _playback.PropertyChanged += OnPlaybackPropertyChanged;
        _playback.HostQueueChanged += OnHostQueueChanged;
        _playback.QueueItemStatusChanged += OnQueueItemStatusChanged;
    }

    protected override int? CurrentPlayingTrackId => _playback.CurrentPlayingTrackId;
    protected override int? CurrentPlayingQueueItemId => _playback.CurrentPlayingQueueItemId;
    protected override bool IsQueueContextActive => _playback.IsQueueContextActive;
    protected override Task NextTrackAsync() => _playback.NextTrackCommand.ExecuteAsync(null);
    protected override Task PlayFromQueueAsync(int queueItemId, Track track) =>
        _playback.PlayFromQueueAsync(queueItemId, new TrackViewModel(track));
    protected override void PostToUiThread(Func<Task> action) => Dispatcher.UIThread.Post(() => _ = action());

    /// <summary>Records the selected rows as the context, as the queue panel hands them over.</summary>
    public void SetContextItems(IEnumerable<QueueItemViewModel> items) => SetContextItems(items.Select(i => i.Id));

    /// <summary>The captured context rows, in queue order.</summary>
    public IReadOnlyList<QueueItemViewModel> ContextItems => GetContextItems();

    protected override void ShowTrackDetails(int trackId)
    {
        var dialog = new Views.TrackDetailsDialog(Views.TrackDetailsDialog.CreateViewModel(trackId));
        // The dialog gets the main window as owner when one is open; otherwise it opens without
        // one.
        if (Views.MainWindow.Current is { } owner) dialog.ShowDialog(owner);
        else dialog.Show();
    }

    /// <summary>Triggers a brief gold flash on the queue tab header.</summary>
    public override void PulseQueueFlash()
    {
        QueueFlashActive = true;
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        // The timer stops itself after its first tick, so the flash is turned off once, 800 ms
        // after it starts.
        timer.Tick += (_, _) => { QueueFlashActive = false; timer.Stop(); };
        timer.Start();
    }
}
