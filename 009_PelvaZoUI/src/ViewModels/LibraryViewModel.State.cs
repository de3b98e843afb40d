using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Columns;
using PelvaZo.Presentation.Services;
using PelvaZo.Services.LocalArtwork;
using PelvaZo.UI.Views;

namespace PelvaZo.UI.ViewModels;

/// <summary>
/// The library view model's state: the services its constructor receives, the view, drill-down
/// and selection state the other pieces read, and the commands the track menus call.
/// </summary>
public partial class LibraryViewModel
{
    /// <summary>The track-count caps offered; 0 shows every track.</summary>
    private static readonly int[] AvailableDisplayLimits = [1000, 2500, 5000, 10000, 25000, 0];

    private readonly PlaybackControlsViewModel _playback;
    private readonly QueueViewModel _queueViewModel;

    private IReadOnlyList<int>? _contextTrackIds;

    [ObservableProperty] private TrackViewModel? selectedTrack;
    [ObservableProperty] private bool sortDescending;
    [ObservableProperty] private bool isFacetSidebarVisible;
    [ObservableProperty] private bool isBackgroundEnrichmentPaused;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPendingEnrichments))] private int pendingEnrichmentCount;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ReviewPendingQueueCommand))] private bool isReviewPendingLaunchInProgress;

    public bool HasPendingEnrichments => PendingEnrichmentCount > 0;
    public LibraryFilterViewModel Filter { get; }
    public ArtistGridViewModel ArtistGrid { get; }
    public AlbumGridViewModel AlbumGrid { get; }
    public FacetedSidebarViewModel FacetSidebar { get; }

    private void OnPlaylistGenerationStarted(int playlistId, string name) =>
        _uiDispatcher.InvokeAsync(() => StatusMessage = $"Generating playlist '{name}'…");

    private void OnPlaylistGenerationProgress(int playlistId, PlaylistGenerationProgress progress) =>
        _uiDispatcher.InvokeAsync(() => StatusMessage = progress.Message);

    private void OnPlaylistGenerationCompleted(PlaylistGenerationCompleted completed) =>
        _uiDispatcher.InvokeAsync(() =>
        {
            StatusMessage = completed.Succeeded
                ? completed.OutcomeMessage ?? $"Playlist '{completed.PlaylistName}' generated with {completed.TrackCount} tracks."
                : $"Playlist generation failed: {completed.ErrorMessage}";
            _notifications.Show(StatusMessage, completed.Succeeded ? NotificationType.Success : NotificationType.Error);
        });

    /// <summary>
    /// Opens the review of pending enrichments: the given track's, or the whole library's when no
    /// track is given. Nothing opens when none are pending.
    /// </summary>
    private async Task ReviewPendingEnrichmentsAsync(TrackViewModel? track, CancellationToken ct)
    {
        IsReviewPendingLaunchInProgress = true;
        try
        {
            var pending = track is null
                ? await _enrichmentService.GetAllPendingEnrichmentsAsync(ct)
                : await _enrichmentService.GetPendingEnrichmentsAsync(track.Id, ct);
            if (pending.Count == 0)
                return;
            var dialog = new EnrichmentReviewDialog(new EnrichmentReviewViewModel(pending, _enrichmentService, _reviewAssistanceService))
            {
                Owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault(),
            };
            dialog.ShowDialog();
            await RefreshAfterMetadataChangeAsync();
        }
        finally
        {
            IsReviewPendingLaunchInProgress = false;
        }
    }

    /// <summary>Queues the selected (or right-clicked) tracks for background enrichment.</summary>
    [RelayCommand]
    private async Task EnrichSelectedTracksAsync()
    {
        var ids = GetSelectedTrackIds();
        if (ids.Count == 0) return;
        await _enrichmentQueue.EnqueueRangeAsync(ids);
        _notifications.Show($"Queued {ids.Count} tracks for enrichment", NotificationType.Info);
    }

    /// <summary>Opens the re-enrichment dialog for the selected (or right-clicked) tracks.</summary>
    [RelayCommand]
    private async Task ReEnrichContextTracksAsync()
    {
        var ids = GetSelectedTrackIds();
        if (ids.Count == 0) return;
        var vm = new ReEnrichmentViewModel(ids, $"{ids.Count} tracks", _enrichmentService, _enrichmentQueue, _contextFactory);
        new ReEnrichmentDialog(vm) { Owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault() }.ShowDialog();
        if (vm.Confirmed)
            await RefreshAfterMetadataChangeAsync();
    }

    /// <summary>
    /// Removes the selected (or right-clicked) tracks from the library, and from the disk when
    /// the dialog says so.
    /// </summary>
    [RelayCommand]
    private async Task RemoveSelectedTracksAsync()
    {
        var ids = GetSelectedTrackIds();
        if (ids.Count == 0) return;
        var dialog = new RemoveTracksDialog(ids.Count) { Owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault() };
        if (dialog.ShowDialog() != true) return;
        await _trackRemovalService.RemoveTracksAsync(ids, dialog.DeleteFromDisk);
        _notifications.Show($"Removed {ids.Count} tracks from the library", NotificationType.Success);
        await RefreshCurrentViewAsync();
    }
}
