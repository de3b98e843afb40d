/*
 * WPF view model for a track's details dialog. It supplies playback and UI-thread dispatch to the
 * shared base class and adds two commands for recommended similar tracks. Adding a recommendation
 * shows a playlist picker, may create a new playlist, runs a duplicate check only for an existing
 * playlist, then adds the track and notifies. Viewing a recommendation opens a nested details
 * dialog built from the same services.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.UI.Views;

namespace PelvaZo.UI.ViewModels;

public partial class TrackDetailsViewModel : TrackDetailsViewModelBase
{
    /// <summary>
    /// Passed on to nested details view models so every dialog opened from here shares one playback
    /// controller.
    /// </summary>
    private readonly PlaybackControlsViewModel _playback;
    private readonly IDuplicateTrackDetectionService _duplicateDetector;

    public TrackDetailsViewModel(int trackId, ILibraryBrowseService browseService, IQueueService queueService, PlaybackControlsViewModel playback, IPlaylistService playlistService, IDuplicateTrackDetectionService duplicateDetector, INotificationService notifications, PelvaZo.Services.LocalArtwork.ILocalArtworkResolver resolver, ITrackFavoriteService trackFavoriteService, ITrackRatingService trackRatingService, ISimilarityWarmupService warmupService, ITrackEditService trackEditService)
        : base(trackId, browseService, queueService, playlistService, notifications, resolver, trackFavoriteService, trackRatingService, warmupService, trackEditService)
    {
        _playback = playback;
        _duplicateDetector = duplicateDetector;
    }

    protected override async Task PlayTrackAsync(Track track)
    {
        // The playback controller takes a TrackViewModel, so the domain track is wrapped first.
        var trackVm = new TrackViewModel(track);
        await _playback.PlayTrackAsync(trackVm);
    }

    [RelayCommand]
    public async Task AddSimilarTrackToPlaylistAsync(SimilarTrackRecommendation rec)
    {
        var playlists = await _playlistService.GetAllPlaylistsAsync();
        var dialog = new AddToPlaylistDialog(playlists);
        // Prefers the active window as owner and falls back to the first MainWindow. If neither
        // exists, the dialog opens without an owner.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        if (owner is not null) dialog.Owner = owner;
        if (dialog.ShowDialog() != true) return;

        int playlistId;
        string playlistName;

        // A new playlist name wins over a selection. A freshly created playlist gets no duplicate
        // check.
        if (dialog.NewPlaylistName is { } newName)
        {
            var created = await _playlistService.CreatePlaylistAsync(newName);
            playlistId = created.Id;
            playlistName = created.Name;
        }
        else if (dialog.SelectedPlaylist is { } selected)
        {
            playlistId = selected.Id;
            playlistName = selected.Name;

            var duplicateCheck = await _duplicateDetector.CheckAsync(playlistId, rec.TrackId);
            // Definite duplicates are skipped without asking, with a 3000 ms notice. Probable ones
            // need a Yes. Any other confidence falls through to the add.
            if (duplicateCheck.Confidence == DuplicateConfidence.Definite)
            {
                _notifications.Show($"Skipped — {duplicateCheck.Reason}", NotificationType.Success, durationMs: 3000);
                return;
            }
            if (duplicateCheck.Confidence == DuplicateConfidence.Probable)
            {
                var addAnyway = MessageBox.Show($"{duplicateCheck.Reason}.\n\nAdd it anyway?", "Possible Duplicate", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (addAnyway != MessageBoxResult.Yes) return;
            }
        }
        else return;

        await _playlistService.AddTrackAsync(playlistId, rec.TrackId);
        _notifications.Show($"Added to \"{playlistName}\"", NotificationType.Success);
    }

    [RelayCommand]
    public void ViewSimilarTrackDetails(SimilarTrackRecommendation rec)
    {
        // Reuses every service of this instance, so the nested dialog can open further nested
        // dialogs in turn.
        var vm = new TrackDetailsViewModel(rec.TrackId, _browseService, _queueService, _playback, _playlistService, _duplicateDetector, _notifications, _resolver, _trackFavoriteService, _trackRatingService, _warmupService, _trackEditService);
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
        var dialog = new TrackDetailsDialog(vm);
        if (owner is not null) dialog.Owner = owner;
        // Blocks this command until the nested dialog closes.
        dialog.ShowDialog();
    }

    /// <summary>
    /// Queues the action on the dispatcher without awaiting it, so the caller continues before it
    /// runs.
    /// </summary>
    protected override void InvokeOnUiThread(Action action) => Application.Current.Dispatcher.InvokeAsync(action);
}
