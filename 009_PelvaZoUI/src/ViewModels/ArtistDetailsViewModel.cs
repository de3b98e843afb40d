/*
 * Backs the WPF artist details dialog. It extends the shared base view model with playback and
 * with modal dialogs. Playback requests are wrapped in a TrackViewModel and passed to the injected
 * playback controls. Adding a recommendation's sample track shows a playlist picker, may create a
 * playlist, checks existing playlists for duplicates, then adds the track and shows a
 * notification. Opening a recommended artist builds a new instance of this view model with the
 * same services and shows it in a nested modal dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Domain.Enums;
using PelvaZo.Services.LocalArtwork;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.ViewModels
{
    public partial class ArtistDetailsViewModel : ArtistDetailsViewModelBase
    {
        private readonly PlaybackControlsViewModel _playback;

        public ArtistDetailsViewModel(
            string artistName,
            ILibraryBrowseService browseService,
            IAiLibrarySummaryService summaryService,
            IQueueService queueService,
            PlaybackControlsViewModel playback,
            IPlaylistService playlistService,
            IDuplicateTrackDetectionService duplicateDetector,
            INotificationService notifications,
            ILocalArtworkResolver resolver,
            IArtworkCacheService artworkCache,
            bool isLocalMode = true,
            PelvaZo.Remote.Client.IRemoteWriteGate? writeGate = null)
            : base(artistName, browseService, summaryService, queueService, playlistService, duplicateDetector, notifications, resolver, artworkCache, isLocalMode, writeGate)
        {
            _playback = playback;
        }

        /// <summary>
        /// Overrides the base playback hook so tracks play through the shared playback controls
        /// view model.
        /// </summary>
        protected override async Task PlayTrackAsync(Track track)
        {
            await _playback.PlayTrackAsync(new TrackViewModel(track));
        }

        [RelayCommand]
        public async Task AddSampleTrackToPlaylistAsync(SimilarArtistRecommendation rec)
        {
            // When writes are disabled the command returns quietly, before any dialog opens.
            if (!WritesEnabled) return;
            var dialog = new Views.AddToPlaylistDialog(await _playlistService.GetAllPlaylistsAsync());
            // The owner is the active window, or else the first MainWindow. If neither exists, the
            // dialog opens with no owner.
            var owner = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
                     ?? System.Windows.Application.Current.Windows.OfType<Views.MainWindow>().FirstOrDefault();
            if (owner is not null) dialog.Owner = owner;

            // ShowDialog returns a nullable bool, so both cancel (false) and null end the command
            // without changes.
            if (dialog.ShowDialog() != true) return;

            int playlistId;
            string playlistName;
            // A new playlist name is checked before a selected playlist. A freshly created
            // playlist skips the duplicate check.
            if (dialog.NewPlaylistName is not null)
            {
                var playlist = await _playlistService.CreatePlaylistAsync(dialog.NewPlaylistName);
                playlistId = playlist.Id;
                playlistName = playlist.Name;
            }
            else if (dialog.SelectedPlaylist is { } existing)
            {
                playlistId = existing.Id;
                playlistName = existing.Name;

                var check = await _duplicateDetector.CheckAsync(playlistId, rec.SampleTrackId);
                // A definite duplicate is not added, but it is still reported with the Success
                // type for 3000 ms.
                if (check.Confidence == DuplicateConfidence.Definite)
                {
                    _notifications.Show($"Skipped — {check.Reason}", NotificationType.Success, 3000);
                    return;
                }
                // A probable duplicate asks the user, and any answer but Yes stops the add. Other
                // confidence values go on to add the track.
                if (check.Confidence == DuplicateConfidence.Probable)
                {
                    var result = System.Windows.MessageBox.Show(
                        $"{check.Reason}.\n\nAdd it anyway?",
                        "Possible Duplicate",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question);
                    if (result != System.Windows.MessageBoxResult.Yes) return;
                }
            }
            else
            {
                return;
            }

            await _playlistService.AddTrackAsync(playlistId, rec.SampleTrackId);
            _notifications.Show($"Added to \"{playlistName}\"", NotificationType.Success, 2000);
        }

        [RelayCommand]
        public void ViewRecommendedArtistDetails(SimilarArtistRecommendation rec)
        {
            // The new instance gets the same services, local mode and write gate, so the nested
            // dialog can open further nested dialogs in the same way.
            var vm = new ArtistDetailsViewModel(rec.ArtistName, _browseService, _summaryService, _queueService, _playback, _playlistService, _duplicateDetector, _notifications, _resolver, _artworkCache, IsLocalMode, _writeGate);
            var dialog = new Views.ArtistDetailsDialog(vm);
            var owner = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
                     ?? System.Windows.Application.Current.Windows.OfType<Views.MainWindow>().FirstOrDefault();
            if (owner is not null) dialog.Owner = owner;
            // Blocks until the nested dialog closes. Its result is ignored.
            dialog.ShowDialog();
        }
    }
}
