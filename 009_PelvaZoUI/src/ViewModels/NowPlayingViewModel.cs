/*
 * Exposes the shared now-playing base to the UI and adds Update, which flattens a TrackViewModel
 * into the fields that UpdateCore expects.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Services;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Presentation.Services;
using PelvaZo.Services.LocalArtwork;

namespace PelvaZo.UI.ViewModels;

public sealed class NowPlayingViewModel : NowPlayingViewModelBase
{
    public NowPlayingViewModel(
        ILocalArtworkResolver artworkResolver,
        IArtworkCacheService artworkCache,
        IWaveformService waveformService,
        IUiDispatcher dispatcher,
        IRemoteModeGate? remoteModeGate = null
    )
        : base(artworkResolver, artworkCache, waveformService, dispatcher, remoteModeGate) { }

    public void Update(TrackViewModel track)
    {
        UpdateCore(
            track.Id,
            track.FilePath,
            track.Title,
            track.Artist,
            track.Album,
            TimeSpan.FromMilliseconds(track.DurationMs ?? 0),
            track.UserRating
        );
    }
}
