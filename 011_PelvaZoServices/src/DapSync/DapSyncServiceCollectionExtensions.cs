/*
 * Registers the DAP sync components as singletons, with TryAdd so any registration made before
 * this call is kept. The run coordinator and sync service are built by factories. Their interfaces
 * resolve to those same concrete instances, so IDapSyncService and IDapSyncSafetyService share one
 * DapSyncService.
 */
using PelvaZo.Data;
using PelvaZo.Services.FileOrganization;
using PelvaZo.Services.Playlists;
using PelvaZo.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace PelvaZo.Services.DapSync;

/// <summary>
/// Explicit composition for DAP sync safety components and services.
/// </summary>
public static class DapSyncServiceCollectionExtensions
{
    public static IServiceCollection AddDapSyncSafety(this IServiceCollection services)
    {
        // Registered as an instance, so a different TimeProvider registered earlier (for example a
        // fake clock) takes its place for every component here.
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<FavoritesPlaylistReconciler>();
        services.TryAddSingleton<DapTargetAccess>();
        services.TryAddSingleton<DapFileFingerprinting>();
        services.TryAddSingleton<DapSyncJournal>();
        services.TryAddSingleton<DapSyncPlanner>();
        services.TryAddSingleton<DapFilePublisher>();
        services.TryAddSingleton<DapSyncRecovery>();
        services.TryAddSingleton<IFileOrganizationTemplateEngine, FileOrganizationTemplateEngine>();
        // Built with a factory because IRemoteModeGate is optional: GetService passes null when no
        // gate is registered, where constructor injection would fail. The coordinator is started as
        // it is made; nothing else opens it for runs.
        services.TryAddSingleton(p => Started(new DapSyncRunCoordinator(
            p.GetRequiredService<DapSyncPlanner>(), p.GetRequiredService<DapTargetAccess>(),
            p.GetRequiredService<DapFilePublisher>(),
            p.GetRequiredService<DapSyncRecovery>(), p.GetRequiredService<DapSyncJournal>(),
            p.GetRequiredService<TimeProvider>(), p.GetRequiredService<ILogger<DapSyncRunCoordinator>>(),
            p.GetService<IRemoteModeGate>())));
        // Forwarding to the concrete registration keeps one coordinator; mapping the interface to
        // a type would build a second, separately started instance.
        services.TryAddSingleton<IDapSyncRunCoordinator>(p => p.GetRequiredService<DapSyncRunCoordinator>());
        // Takes the concrete coordinator, so resolving this service also creates and starts the
        // coordinator.
        services.TryAddSingleton(p => new DapSyncService(
            p.GetRequiredService<IDbContextFactory<PelvaZoDbContext>>(), p.GetRequiredService<DapSyncPlanner>(),
            p.GetRequiredService<DapTargetAccess>(), p.GetRequiredService<DapSyncRunCoordinator>(),
            p.GetRequiredService<ILogger<DapSyncService>>(), p.GetService<IRemoteModeGate>()));
        services.TryAddSingleton<IDapSyncService>(p => p.GetRequiredService<DapSyncService>());
        services.TryAddSingleton<IDapSyncSafetyService>(p => p.GetRequiredService<DapSyncService>());
        // Returns the same collection for chaining; a repeat call adds nothing because every
        // registration uses TryAdd.
        return services;
    }

    private static DapSyncRunCoordinator Started(DapSyncRunCoordinator coordinator)
    {
        // Blocks because DI factories are synchronous; an exception from StartAsync surfaces at
        // the resolve call.
        coordinator.StartAsync().GetAwaiter().GetResult();
        return coordinator;
    }
}
