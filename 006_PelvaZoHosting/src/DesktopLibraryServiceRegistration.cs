/*
 * Registers, as singletons, the services the desktop library runs on: the domain event bus, tag
 * normalization, playlist generation and AI matching, artwork, semantic search, browsing, play
 * events, folders, playlists, queue, playback state, favorites, ratings, removal, import and
 * export, and network discovery. Every registration here is a singleton, so each consumer that
 * resolves a service gets the same instance for the life of the container. A singleton can only
 * depend on other singletons or transients without capturing a shorter-lived service, and every
 * service in this list meets that by being a singleton itself.
 */
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Remote.Client;
using PelvaZo.Services;
using PelvaZo.Services.Events;
using PelvaZo.Services.Library;
using PelvaZo.Services.LibraryBrowsing;
using PelvaZo.Services.LocalArtwork;
using PelvaZo.Services.MetadataEnrichment;
using PelvaZo.Services.Network;
using PelvaZo.Services.Playback;
using PelvaZo.Services.Playlists;
using PelvaZo.Services.SimilarityEngine;

namespace PelvaZo.Hosting;

public static class DesktopLibraryServiceRegistration
{
    /// <summary>
    /// The local library, playlist, queue and playback services both desktop apps run on; Remote
    /// mode (AddRemoteMode) registers the server's in place of the library, playlists and plays.
    /// </summary>
    public static IServiceCollection AddDesktopLibraryServices(this IServiceCollection services)
    {
        // One bus instance is shared, so events published by any service reach every subscriber
        // resolved from the same container.
        services.AddSingleton<IDomainEventBus, InMemoryDomainEventBus>();
        services.AddSingleton<IShuffleStrategy, CryptoShuffleStrategy>();
        services.AddSingleton<ITagNormalizationService, TagNormalizationService>();
        // Registered by concrete type only, so consumers must ask for the class itself, not an
        // interface.
        services.AddSingleton<SeedProfileBuilder>();
        services.AddSingleton<IAiPlaylistCurationService, AiPlaylistCurationService>();
        // The playlist editor's learned weight suggestions and library expansion recommendations.
        services.AddSingleton<IPlaylistPreferenceLearningService, PlaylistPreferenceLearningService>();
        services.AddSingleton<ILibraryExpansionRecommendationService, LibraryExpansionRecommendationService>();
        services.AddSingleton<ILibraryExpansionRecommendationBackgroundService, LibraryExpansionRecommendationBackgroundService>();
        services.AddSingleton<IPlaylistGeneratorService, PlaylistGeneratorService>();
        // The generator's AI matching (Assist / Review) through the AI provider the preferences name.
        services.AddSingleton<IPlaylistMatchingTextClient, OllamaPlaylistMatchingTextClient>();
        services.AddSingleton<IPlaylistMatchingAiService, PlaylistMatchingAiService>();
        services.AddSingleton<IPromptToPlaylistService, PromptToPlaylistService>();
        services.AddSingleton<ILocalArtworkResolver, LocalArtworkResolver>();
        services.AddSingleton<IArtworkCacheService, ArtworkCacheService>();
        // The concrete type is registered first so the interface registration below can resolve
        // it.
        services.AddSingleton<SemanticTrackSearchService>();
        // The factory forwards to the concrete registration, so resolving either the class or the
        // interface yields the same instance instead of two separate singletons.
        services.AddSingleton<ISemanticTrackSearchService>(sp => sp.GetRequiredService<SemanticTrackSearchService>());
        services.AddSingleton<ILibraryBrowseService, LibraryBrowseService>();
        // Like SeedProfileBuilder, this is resolvable only by its class.
        services.AddSingleton<FilterPresetService>();
        services.AddSingleton<IPlayEventService, PlayEventService>();
        services.AddSingleton<ILibraryFolderService, LibraryFolderService>();
        services.AddSingleton<IPlaylistService, PlaylistService>();
        services.AddSingleton<IQueueService, QueueService>();
        services.AddSingleton<IPlaylistSessionService, PlaylistSessionService>();
        services.AddSingleton<IPlaybackStateService, PlaybackStateService>();
        services.AddSingleton<ITrackFavoriteService, TrackFavoriteService>();
        services.AddSingleton<ITrackRatingService, TrackRatingService>();
        services.AddSingleton<ITrackRemovalService, TrackRemovalService>();
        services.AddSingleton<IArtistCompilationService, ArtistCompilationService>();
        // The background runner takes any generator and playlist service, so it serves the local ones too.
        services.AddSingleton<IPlaylistGenerationBackgroundService, RemotePlaylistGenerationBackgroundService>();
        services.AddSingleton<IPlaylistImportExportService, PlaylistImportExportService>();
        services.AddSingleton<INetworkDiscoveryService, NetworkDiscoveryService>();
        // Returns the same collection, so further registrations can be chained onto this call.
        return services;
    }
}
