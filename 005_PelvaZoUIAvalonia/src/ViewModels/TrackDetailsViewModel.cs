using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.ViewModels;

namespace PelvaZo.UI.Avalonia.ViewModels;

public partial class TrackDetailsViewModel : TrackDetailsViewModelBase
{
    private readonly PlaybackControlsViewModel _playback;

    public TrackDetailsViewModel(int trackId, ILibraryBrowseService browseService, IQueueService queueService, PlaybackControlsViewModel playback, IPlaylistService playlistService, INotificationService notifications, PelvaZo.Services.LocalArtwork.ILocalArtworkResolver resolver, ITrackFavoriteService trackFavoriteService, ITrackRatingService trackRatingService, ISimilarityWarmupService warmupService, ITrackEditService trackEditService)
        : base(trackId, browseService, queueService, playlistService, notifications, resolver, trackFavoriteService, trackRatingService, warmupService, trackEditService)
    {
        _playback = playback;
    }

    protected override async Task PlayTrackAsync(Track track)
    {
        var trackVm = new TrackViewModel(track);
        await _playback.PlayTrackAsync(trackVm);
    }

    /// <summary>Raised for the view to pick a playlist and add the similar track to it.</summary>
    public event Action<SimilarTrackRecommendation>? AddSimilarTrackToPlaylistRequested;

    /// <summary>Raised with the track id for the view to open the similar track's details.</summary>
    public event Action<int>? ViewSimilarTrackDetailsRequested;

    [RelayCommand]
    public void AddSimilarTrackToPlaylist(SimilarTrackRecommendation rec) => AddSimilarTrackToPlaylistRequested?.Invoke(rec);

    [RelayCommand]
    public void ViewSimilarTrackDetails(SimilarTrackRecommendation rec) => ViewSimilarTrackDetailsRequested?.Invoke(rec.TrackId);

    /// <summary>The rating control runs the rating through a command here.</summary>
    [RelayCommand]
    private Task SetRating(int? rating) => SetRatingAsync(rating);

    protected override void InvokeOnUiThread(Action action) => Dispatcher.UIThread.InvokeAsync(action);
}
