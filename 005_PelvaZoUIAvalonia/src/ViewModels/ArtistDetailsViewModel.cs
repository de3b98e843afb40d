/*
 * Provides the Avalonia artist-details view model. It passes every service except the playback
 * controls to the base class. It sends track playback through the shared playback controls. Its
 * two recommendation commands become events that the view handles by opening a playlist picker or
 * another artist's details.
 */
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Services.LocalArtwork;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Avalonia.ViewModels
{
    public partial class ArtistDetailsViewModel : ArtistDetailsViewModelBase
    {
        /// <summary>
        /// The playback controls are kept here rather than passed to the base; they are used only
        /// to play a track.
        /// </summary>
        private readonly PlaybackControlsViewModel _playback;

        /// <summary>
        /// isLocalMode and writeGate default to local use with no gate, and are only forwarded to
        /// the base.
        /// </summary>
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
        /// Overrides the base's playback hook by wrapping the domain track in a TrackViewModel for
        /// the shared controls.
        /// </summary>
        protected override async Task PlayTrackAsync(Track track)
        {
            await _playback.PlayTrackAsync(new TrackViewModel(track));
        }

        /// <summary>Raised for the view to pick a playlist and add the sample track to it.</summary>
        public event Action<SimilarArtistRecommendation>? AddSampleTrackToPlaylistRequested;

        [RelayCommand]
        public void AddSampleTrackToPlaylist(SimilarArtistRecommendation rec)
        {
            // WritesEnabled comes from the base; when it is false the request is dropped, so no
            // playlist picker opens.
            if (!WritesEnabled) return;
            AddSampleTrackToPlaylistRequested?.Invoke(rec);
        }

        /// <summary>Raised with the artist name for the view to open that artist's details.</summary>
        public event Action<string>? ViewRecommendedArtistDetailsRequested;

        /// <summary>
        /// Only the artist name is passed on; the view decides how to open that artist's details.
        /// </summary>
        [RelayCommand]
        public void ViewRecommendedArtistDetails(SimilarArtistRecommendation rec)
            => ViewRecommendedArtistDetailsRequested?.Invoke(rec.ArtistName);
    }
}
