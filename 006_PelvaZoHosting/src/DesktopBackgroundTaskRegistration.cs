using PelvaZo.Domain.Interfaces;
using PelvaZo.Services.SimilarityEngine;
using PelvaZo.Services.MetadataEnrichment;
using PelvaZo.Services.Maintenance;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace PelvaZo.Hosting;

public static class DesktopBackgroundTaskRegistration
{
    /// <summary>
    /// Every registration uses TryAdd, so a host can register its own implementation of any of
    /// these services beforehand and it will be kept. All services are singletons, which matches
    /// the coordinator's long lifetime.
    /// </summary>
    public static IServiceCollection AddDesktopBackgroundTasks(
        this IServiceCollection services)
    {
        services.TryAddSingleton<IEnrichmentQueueService,
            EnrichmentQueueService>();
        services.TryAddSingleton<IAiMetadataSuggestionQueueService,
            AiMetadataSuggestionQueueService>();
        services.TryAddSingleton<PelvaZo.Domain.Interfaces.
            ISimilarityWarmupService,
            PelvaZo.Services.SimilarityEngine.
            SimilarityWarmupService>();
        services.TryAddSingleton<SimilarityCalculator>();
        services.TryAddSingleton<ISemanticTagService, SemanticTagService>();
        services.TryAddSingleton<IAiBatchSchedulerService,
            AiBatchSchedulerService>();
        services.TryAddSingleton<IDatabaseBackupSchedulerService,
            DatabaseBackupSchedulerService>();
        services.TryAddSingleton<IEnrichmentRescanSchedulerService,
            EnrichmentRescanSchedulerService>();
        services.TryAddSingleton<ISimilaritySchedulerService,
            SimilaritySchedulerService>();
        // Registered last, but it depends on all the schedulers above at resolve time; the order
        // of these calls does not matter.
        services.TryAddSingleton<IBackgroundTaskCoordinator,
            BackgroundTaskCoordinator>();
        return services;
    }
}
