using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Services.Playback;

public static class PlaybackNavigationServiceCollectionExtensions
{
    /// <summary>
    /// The revision counter and the local navigation service that the desktop's gapless playback
    /// resolves; TryAdd keeps a host's own registration of either.
    /// </summary>
    public static IServiceCollection AddLocalPlaybackNavigation(this IServiceCollection services)
    {
        services.TryAddSingleton<IShuffleStrategy, CryptoShuffleStrategy>();
        services.TryAddSingleton<IPlaybackNavigationRevision, PlaybackNavigationRevision>();
        services.TryAddSingleton<ILocalPlaybackNavigationService, LocalPlaybackNavigationService>();
        return services;
    }
}
