using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using PelvaZo.Hosting;
using PelvaZo.Playback.LibVlc;
using PelvaZo.Presentation.Columns;
using PelvaZo.Remote.Client;
using PelvaZo.Services.Events;
using PelvaZo.Services.Network;
using PelvaZo.Services.Library;
using PelvaZo.Services.MetadataEnrichment;
using PelvaZo.Services.LibraryBrowsing;
using PelvaZo.Services.LocalArtwork;
using PelvaZo.Services.Playback;
using PelvaZo.Services.Playlists;
using PelvaZo.Services.SimilarityEngine;
using PelvaZo.Presentation.Services;
using PelvaZo.UI.Avalonia.Platform.Linux;
using PelvaZo.UI.Avalonia.Services;
using Spotify.Connector;
using PelvaZo.UI.Avalonia.ViewModels;
using PelvaZo.UI.Avalonia.Views;

namespace PelvaZo.UI.Avalonia;

/// <summary>
/// The desktop app's composition root: Hosting's storage, credential, export and background-task
/// registrations, the services, the LibVLC player, and the Avalonia services, view models and
/// main window.
/// </summary>
internal static class AppComposition
{
    public static ServiceProvider Build(AppStorageProfile profile)
    {
        var services = new ServiceCollection();
        Register(services, profile);
        return services.BuildServiceProvider();
    }

    public static void Register(IServiceCollection services, AppStorageProfile profile)
    {
        services.AddLogging();

        // Hosting (006)
        services.AddPelvaZoStorage(profile);
        services.AddPelvaZoCredentialStorage();
        services.AddDesktopBackgroundTasks();
        services.AddFavoritesExportInfrastructure();
        services.AddPlaylistExportWriter();

        // Playback (013)
        services.AddLibVlcPlayback();

        // Services (011)
        services.AddSingleton<IDomainEventBus, InMemoryDomainEventBus>();
        services.AddSingleton<IShuffleStrategy, CryptoShuffleStrategy>();
        services.AddSingleton<ITagNormalizationService, TagNormalizationService>();
        services.AddSingleton<SeedProfileBuilder>();
        services.AddSingleton<IAiPlaylistCurationService, AiPlaylistCurationService>();
        services.AddSingleton<IPlaylistGeneratorService, PlaylistGeneratorService>();
        services.AddSingleton<IPromptToPlaylistService, PromptToPlaylistService>();
        services.AddSingleton<ILocalArtworkResolver, LocalArtworkResolver>();
        services.AddSingleton<IArtworkCacheService, ArtworkCacheService>();
        services.AddSingleton<SemanticTrackSearchService>();
        services.AddSingleton<ILibraryBrowseService, LibraryBrowseService>();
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
        services.AddSingleton<ISemanticTrackSearchService>(sp => sp.GetRequiredService<SemanticTrackSearchService>());
        // The background runner takes any generator and playlist service, so it serves the local ones too.
        services.AddSingleton<IPlaylistGenerationBackgroundService, RemotePlaylistGenerationBackgroundService>();
        services.AddSingleton<IPlaylistImportExportService, PlaylistImportExportService>();
        services.AddSingleton<INetworkDiscoveryService, NetworkDiscoveryService>();

        // Avalonia services
        services.AddSingleton<IUiDispatcher, AvaloniaUiDispatcher>();
        services.AddSingleton<ThemeService>();
        services.AddSingleton<IThemeService>(sp => sp.GetRequiredService<ThemeService>());
        services.AddSingleton<AvaloniaNotificationService>();
        services.AddSingleton<INotificationService>(sp => sp.GetRequiredService<AvaloniaNotificationService>());
        services.AddSingleton<AvaloniaConfirmationDialogService>();
        services.AddSingleton<IConfirmationDialogService>(sp => sp.GetRequiredService<AvaloniaConfirmationDialogService>());
        services.AddSingleton<IFileDialogService, AvaloniaFileDialogService>();
        services.AddSingleton<ITrackColumnService, AvaloniaTrackColumnService>();
        services.AddSingleton<IDuplicateTrackDetectionService, NoDuplicateTrackDetectionService>();
        services.AddSingleton<IPlatformShell, LinuxPlatformShell>();
        services.AddSingleton<ISpotifyConnectorService, UnconnectedSpotifyConnector>();
        services.AddSingleton<WindowStateService>();

        // View models and the main window
        services.AddSingleton<NowPlayingViewModel>();
        services.AddSingleton<PlaybackControlsViewModel>();
        services.AddSingleton<QueueViewModel>();
        services.AddSingleton<LibraryFilterViewModel>();
        services.AddSingleton<LibraryViewModel>();
        services.AddSingleton<PlaylistsViewModel>();
        services.AddSingleton<PlaylistEditorViewModel>();
        services.AddSingleton<NetworkViewModel>();
        services.AddTransient<ScanFoldersViewModel>();
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<MainWindow>();
    }

    /// <summary>Brings the app's database to the latest migration, creating it on first start.</summary>
    public static async Task MigrateDatabaseAsync(IServiceProvider services)
    {
        var factory = services.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>();
        await using var db = await factory.CreateDbContextAsync();
        await db.Database.MigrateAsync();
    }
}
