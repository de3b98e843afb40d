/*
 * Registers the LibVLC playback services as singletons; the audio player receives the shared
 * player factory.
 */
using PelvaZo.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace PelvaZo.Playback.LibVlc;

public static class LibVlcPlaybackServiceCollectionExtensions
{
    public static IServiceCollection AddLibVlcPlayback(this IServiceCollection services)
    {
        // Hands the container the process-wide instance, which the container then disposes on
        // shutdown.
        services.AddSingleton<LibVlcPlayerFactory>(_ => LibVlcPlayerFactory.Instance);
        services.AddSingleton<IAudioPlayer>(sp => new LibVlcAudioPlayer(sp.GetRequiredService<LibVlcPlayerFactory>()));
        services.AddSingleton<IWaveformService, LibVlcWaveformService>();
        return services;
    }
}
