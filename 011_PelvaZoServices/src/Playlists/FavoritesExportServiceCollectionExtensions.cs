/*
 * Registers the favorites playlist and export services as singletons. TryAdd keeps any earlier
 * registration of the same service type, so a host can register its own file system or writer
 * first.
 */
using System.IO.Abstractions;
using PelvaZo.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace PelvaZo.Services.Playlists;

public static class FavoritesExportServiceCollectionExtensions
{
    public static IServiceCollection AddFavoritesExportServices(this IServiceCollection services)
    {
        services.TryAddSingleton<IFileSystem, FileSystem>();
        services.TryAddSingleton<IPlaylistExportFileWriter, PlaylistExportFileWriter>();
        services.TryAddSingleton<FavoritesPlaylistReconciler>();
        services.TryAddSingleton<IFavoritesLibraryChangeNotifier, FavoritesLibraryChangeNotifier>();
        services.TryAddSingleton<IFavoritesExportCoordinator, FavoritesExportCoordinator>();
        services.TryAddSingleton<IFavoritesPlaylistService, FavoritesPlaylistService>();
        // Returns the same collection so that calls can be chained.
        return services;
    }
}
