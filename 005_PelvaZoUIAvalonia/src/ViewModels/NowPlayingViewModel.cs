/*
 * Avalonia now-playing ViewModel that hands its artwork resolver, artwork cache, waveform service,
 * dispatcher and optional remote gate to the shared base, and adds Update, which unpacks a
 * TrackViewModel into the separate fields that UpdateCore takes.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Presentation.ViewModels;
using PelvaZo.Services;
using PelvaZo.Services.LocalArtwork;

namespace PelvaZo.UI.Avalonia.ViewModels;

public sealed class NowPlayingViewModel : NowPlayingViewModelBase
{
    public NowPlayingViewModel(
        ILocalArtworkResolver artworkResolver,
        IArtworkCacheService artworkCache,
        IWaveformService waveformService,
        Presentation.Services.IUiDispatcher dispatcher,
        IRemoteModeGate? remoteModeGate = null)
        : base(artworkResolver, artworkCache, waveformService, dispatcher, remoteModeGate)
    {
    }

    public void Update(TrackViewModel track)
    {
        UpdateCore(track.Id, track.FilePath, track.Title, track.Artist, track.Album, track.Duration, track.Rating);
    }
}
