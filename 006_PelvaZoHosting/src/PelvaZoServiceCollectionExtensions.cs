/*
 * Extension methods that register the SQLite storage, file-system, export and credential services.
 * AddPelvaZoStorage registers the given storage profile and a context factory pointed at its
 * DatabasePath, along with scanning and metadata services. The credential method builds the
 * connectivity and remote-connection services from shared singletons.
 */
using PelvaZo.Data;
using PelvaZo.Domain.Models;
using PelvaZo.Presentation.Storage;
using PelvaZo.Remote.Client;
using PelvaZo.Services.Connectivity;
using PelvaZo.Services.LibraryScanning;
using PelvaZo.Services.LocalArtwork;
using PelvaZo.Services.Playlists;
using PelvaZo.Services.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using PelvaZo.Domain.Interfaces;

namespace PelvaZo.Hosting;

public static class PelvaZoServiceCollectionExtensions
{
    public static IServiceCollection AddFavoritesExportInfrastructure(this IServiceCollection services) =>
        services.AddFavoritesExportServices();

    public static IServiceCollection AddPlaylistExportWriter(
        this IServiceCollection services)
    {
        // TryAdd keeps any IFileSystem that is already registered. AddPelvaZoStorage uses plain
        // Add, so calling it after this method adds a second registration, and resolution takes
        // the last one.
        services.TryAddSingleton<System.IO.Abstractions.IFileSystem,
            System.IO.Abstractions.FileSystem>();
        services.TryAddSingleton<IPlaylistExportFileWriter,
            PlaylistExportFileWriter>();
        return services;
    }

    /// <summary>
    /// Uses Add throughout, so calling it twice registers duplicates.
    /// </summary>
    public static IServiceCollection AddPelvaZoStorage(
        this IServiceCollection services,
        AppStorageProfile storageProfile) =>
        services
        .AddSingleton(storageProfile)
        .AddDbContextFactory<PelvaZoDbContext>(options =>
            options.UseSqlite($"DataSource={storageProfile.DatabasePath}"),
            ServiceLifetime.Singleton)
        .AddSingleton<IMetadataExtractor, TagLibMetadataExtractor>()
        .AddSingleton<FileHashService>()
        .AddSingleton<System.IO.Abstractions.FileSystem>()
        .AddSingleton<System.IO.Abstractions.IFileSystem>(sp =>
            sp.GetRequiredService<System.IO.Abstractions.FileSystem>())
        .AddSingleton<ILibraryScanner, LibraryScanner>()
        .AddSingleton<DevelopmentStorageBootstrapper>()
        .AddSingleton<DevelopmentDatabaseSeeder>();

    /// <summary>
    /// IApiCredentialProvider forwards to the concrete credential provider, so both resolve to one
    /// instance, which the remote connection store then receives.
    /// </summary>
    public static IServiceCollection AddPelvaZoCredentialStorage(
        this IServiceCollection services) =>
        services.AddSingleton<CredentialStoreApiCredentialProvider>()
            .AddSingleton<IApiCredentialProvider>(sp =>
                sp.GetRequiredService<CredentialStoreApiCredentialProvider>())
            .AddSingleton<IPinnedCertStore, CredentialProviderPinnedCertStore>()
            .AddSingleton<IConnectivityService, ConnectivityService>()
            .AddSingleton<IRemoteConnectionStore>(sp =>
                new RemoteConnectionStore(
                    sp.GetRequiredService<IApiCredentialProvider>()))
            .AddSingleton<IServerDiscoveryService>(sp =>
                new ServerDiscoveryService(sp.GetRequiredService<IConnectivityService>()))
            .AddSingleton<IRemoteConnectionValidator>(sp =>
                new RemoteConnectionValidator(sp.GetRequiredService<IConnectivityService>()));
}
