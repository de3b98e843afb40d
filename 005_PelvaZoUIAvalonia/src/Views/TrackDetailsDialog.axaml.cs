/*
 * Shows one track's details in a window driven by a TrackDetailsViewModel. The constructor that
 * takes a view model binds it, subscribes to its two request events and starts loading once the
 * window opens. An add request asks for a playlist through AddToPlaylistDialog, checks for
 * duplicates and then adds the track, while a details request opens another dialog of this type
 * modally over this one. On close the handlers are detached and the view model is disposed, so
 * each view model belongs to a single dialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PelvaZo.Domain.Enums;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.LocalArtwork;
using PelvaZo.UI.Avalonia.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace PelvaZo.UI.Avalonia.Views;

public partial class TrackDetailsDialog : Window
{
    /// <summary>
    /// Builds only the controls, with no DataContext, so no loading or event wiring happens.
    /// </summary>
    public TrackDetailsDialog()
    {
        InitializeComponent();
    }

    public TrackDetailsDialog(TrackDetailsViewModel vm) : this()
    {
        DataContext = vm;
        vm.AddSimilarTrackToPlaylistRequested += OnAddSimilarTrackToPlaylistRequested;
        vm.ViewSimilarTrackDetailsRequested    += OnViewSimilarTrackDetailsRequested;
        Closed += OnDialogClosed;
        // Loading waits for Opened so the window exists first, and any load failure closes the
        // dialog without reporting the error.
        Opened += async (_, _) =>
        {
            try { await vm.LoadAsync(); }
            catch { Close(); }
        };
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void OnAddSimilarTrackToPlaylistRequested(SimilarTrackRecommendation rec)
    {
        // Services are resolved on each request rather than held by the dialog.
        var playlistService          = App.Services.GetRequiredService<IPlaylistService>();
        var duplicateDetector        = App.Services.GetRequiredService<IDuplicateTrackDetectionService>();
        var notifications            = App.Services.GetRequiredService<INotificationService>();
        var confirmationDialogService = App.Services.GetRequiredService<IConfirmationDialogService>();

        var playlists = await playlistService.GetAllPlaylistsAsync();
        var dialog    = new AddToPlaylistDialog(playlists);

        // A null or false result ends the request with nothing added.
        if (await dialog.ShowDialog<bool?>(this) != true)
            return;

        int    playlistId;
        string playlistName;

        // A typed new name takes precedence over any selected playlist, and a newly created
        // playlist skips the duplicate check.
        if (!string.IsNullOrWhiteSpace(dialog.NewPlaylistName))
        {
            var created = await playlistService.CreatePlaylistAsync(dialog.NewPlaylistName);
            playlistId   = created.Id;
            playlistName = created.Name;
        }
        else if (dialog.SelectedPlaylist is { } selected)
        {
            playlistId   = selected.Id;
            playlistName = selected.Name;

            var dupResult = await duplicateDetector.CheckAsync(playlistId, rec.TrackId);
            // Definite duplicates are skipped with a notice and Probable ones need confirmation,
            // while any other confidence adds without asking.
            if (dupResult.Confidence == DuplicateConfidence.Definite)
            {
                notifications.Show($"Skipped — {dupResult.Reason}", NotificationType.Info, 3000);
                return;
            }
            if (dupResult.Confidence == DuplicateConfidence.Probable)
            {
                var confirmed = await confirmationDialogService.ConfirmAsync(
                    $"{dupResult.Reason}.\n\nAdd it anyway?", "Possible Duplicate");
                if (!confirmed) return;
            }
        }
        else
        {
            // With neither a new name nor a selection there is no target playlist.
            return;
        }

        await playlistService.AddTrackAsync(playlistId, rec.TrackId);
        notifications.Show($"Added to \"{playlistName}\"", NotificationType.Info, 2000);
    }

    private async void OnViewSimilarTrackDetailsRequested(int trackId)
    {
        // Each nested dialog gets a fresh view model, which that dialog disposes when it closes.
        var dialog = new TrackDetailsDialog(CreateViewModel(trackId));
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// Detaching the handlers stops the view model's events from keeping this closed window
    /// referenced.
    /// </summary>
    private void OnDialogClosed(object? sender, EventArgs e)
    {
        if (DataContext is TrackDetailsViewModel vm)
        {
            vm.AddSimilarTrackToPlaylistRequested -= OnAddSimilarTrackToPlaylistRequested;
            vm.ViewSimilarTrackDetailsRequested    -= OnViewSimilarTrackDetailsRequested;
            // After this the view model must not be handed to another dialog.
            vm.Dispose();
        }
        Closed -= OnDialogClosed;
    }

    /// <summary>
    /// Resolves every dependency from App.Services, and playback comes from the Playback member of
    /// the resolved MainWindowViewModel.
    /// </summary>
    internal static TrackDetailsViewModel CreateViewModel(int trackId) =>
        new(
            trackId,
            App.Services.GetRequiredService<ILibraryBrowseService>(),
            App.Services.GetRequiredService<IQueueService>(),
            App.Services.GetRequiredService<MainWindowViewModel>().Playback,
            App.Services.GetRequiredService<IPlaylistService>(),
            App.Services.GetRequiredService<INotificationService>(),
            App.Services.GetRequiredService<ILocalArtworkResolver>(),
            App.Services.GetRequiredService<ITrackFavoriteService>(),
            App.Services.GetRequiredService<ITrackRatingService>(),
            App.Services.GetRequiredService<ISimilarityWarmupService>(),
            App.Services.GetRequiredService<ITrackEditService>());
}
