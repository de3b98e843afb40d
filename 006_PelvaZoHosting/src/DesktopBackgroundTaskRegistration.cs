using PelvaZo.Domain.Interfaces;
using PelvaZo.Services;
using PelvaZo.Services.SimilarityEngine;
using PelvaZo.Services.LibraryBrowsing;
using PelvaZo.Services.LibraryBrowsing.AiProviders;
using PelvaZo.Services.MetadataEnrichment;
using PelvaZo.Services.MetadataEnrichment.AiProviders;
using PelvaZo.Services.MetadataEnrichment.Enrichers;
using PelvaZo.Services.MetadataEnrichment.RateLimiting;
using PelvaZo.Services.Maintenance;
using PelvaZo.Services.DapSync;
using PelvaZo.Services.FileOrganization;
using PelvaZo.Services.Library;
using PelvaZo.Services.Playback;
using PelvaZo.Services.Network;
using PelvaZo.Services.Playlists.AiProviders;
using PelvaZo.Services.Scrobbling;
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
        // The enrichment and AI suggestion services the two queues work through, with the
        // enrichers and the AI provider they call; the enrichers' relative URLs need these bases.
        // Each base is the service's own unless its PELVAZO_…_BASE_URL environment variable names
        // another (such as the stand-in stubs/MetadataApiServer).
        services.AddHttpClient("LastFm", c => c.BaseAddress = BaseAddress("PELVAZO_LASTFM_API_BASE_URL", "https://ws.audioscrobbler.com/2.0/"));
        services.AddHttpClient("Discogs", c =>
        {
            c.BaseAddress = BaseAddress("PELVAZO_DISCOGS_API_BASE_URL", "https://api.discogs.com/");
            c.DefaultRequestHeaders.UserAgent.ParseAdd("PelvaZo/1.0");
        });
        services.AddHttpClient("TheAudioDb", c => c.BaseAddress = BaseAddress("PELVAZO_THEAUDIODB_API_BASE_URL", "https://www.theaudiodb.com/api/v1/json/"));
        services.TryAddSingleton<ApiRateLimiter>();
        services.TryAddEnumerable([
            ServiceDescriptor.Singleton<IMetadataEnricher, LastFmEnricher>(),
            ServiceDescriptor.Singleton<IMetadataEnricher, DiscogsEnricher>(),
            ServiceDescriptor.Singleton<IMetadataEnricher, TheAudioDbEnricher>()]);
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ITrackMetadataSuggestionProvider,
            OllamaTrackMetadataSuggestionProvider>());
        services.TryAddSingleton<IMetadataEnrichmentService, MetadataEnrichmentService>();
        services.TryAddSingleton<IEnrichmentDiagnosticsService, EnrichmentDiagnosticsService>();
        // The AI providers' usage caps, which the AI services check before each call.
        services.TryAddSingleton<IAiUsageCapService, AiUsageCapService>();
        services.TryAddSingleton<IAiMetadataSuggestionService, AiMetadataSuggestionService>();
        services.TryAddSingleton<IEnrichmentReviewAssistanceService, EnrichmentReviewAssistanceService>();
        services.TryAddSingleton<IPendingEnrichmentBulkAcceptanceService, PendingEnrichmentBulkAcceptanceService>();
        // The artist and album pages' AI summaries, and the artist-name corrections with their
        // MusicBrainz artist lookup (which asks for a user agent).
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILibrarySummaryProvider, OllamaLibrarySummaryProvider>());
        services.TryAddSingleton<IAiLibrarySummaryService, AiLibrarySummaryService>();
        // The AI providers of prompt-to-playlist, of the generated playlist notes and of Expand
        // Library discovery; each service picks one by the configured provider name. Ollama and
        // the OpenAI-compatible endpoint take their addresses from the preferences, the hosted
        // APIs relative paths; the CLI providers run their tools through the process runner.
        services.AddHttpClient("Ollama");
        services.AddHttpClient("OpenAiCompatible");
        services.AddHttpClient("Anthropic", c => c.BaseAddress = new Uri("https://api.anthropic.com/"));
        services.AddHttpClient("Gemini", c => c.BaseAddress = new Uri("https://generativelanguage.googleapis.com/"));
        services.TryAddSingleton<ICloudCliProcessLauncher, SystemCloudCliProcessLauncher>();
        services.TryAddSingleton<CloudCliProcessRunner>();
        services.TryAddSingleton<GeminiCliProcessHost>();
        services.TryAddEnumerable([
            ServiceDescriptor.Singleton<IPromptToPlaylistProvider, OllamaPromptToPlaylistProvider>(),
            ServiceDescriptor.Singleton<IPromptToPlaylistProvider, OpenAiCompatiblePromptToPlaylistProvider>(),
            ServiceDescriptor.Singleton<IPromptToPlaylistProvider, AnthropicPromptToPlaylistProvider>(),
            ServiceDescriptor.Singleton<IPromptToPlaylistProvider, AnthropicCliPromptToPlaylistProvider>(),
            ServiceDescriptor.Singleton<IPromptToPlaylistProvider, GeminiPromptToPlaylistProvider>(),
            ServiceDescriptor.Singleton<IPromptToPlaylistProvider, GeminiCliPromptToPlaylistProvider>(),
            ServiceDescriptor.Singleton<IPromptToPlaylistProvider, GithubCopilotCliPromptToPlaylistProvider>()]);
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IPlaylistCurationProvider, OllamaPlaylistCurationProvider>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILibraryExpansionDiscoveryProvider,
            OllamaLibraryExpansionDiscoveryProvider>());
        services.AddHttpClient("MusicBrainz", c =>
        {
            c.BaseAddress = BaseAddress("PELVAZO_MUSICBRAINZ_API_BASE_URL", "https://musicbrainz.org/ws/2/");
            c.DefaultRequestHeaders.UserAgent.ParseAdd("PelvaZo/1.0");
        });
        services.TryAddSingleton<IArtistCorrectionService, ArtistCorrectionService>();
        // File-tag writes of approved enrichments and artist corrections (both take it optionally),
        // and the file organization screen, which moves library files by template.
        services.TryAddSingleton<ITagWritingService, TagWritingService>();
        services.TryAddSingleton<ITrackEditService, TrackEditService>();
        services.TryAddSingleton<IFileOrganizationService, FileOrganizationService>();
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
        // Last.fm scrobbling of the desktop's plays, queued in the database until delivered, and
        // the account link it delivers to.
        services.AddHttpClient("LastFmScrobbling", c => c.BaseAddress = BaseAddress("PELVAZO_LASTFM_SCROBBLING_BASE_URL", "https://ws.audioscrobbler.com/2.0/"));
        services.TryAddSingleton<ILastFmAccountSessionService, LastFmAccountSessionService>();
        services.TryAddSingleton<ILastFmScrobblingService, LastFmScrobblingService>();
        // The network view's client for the DAAP shares that its scan finds.
        services.AddHttpClient("Daap");
        services.TryAddEnumerable(ServiceDescriptor.Singleton<INetworkLibraryClient, DaapLibraryClient>());
        // The desktop's DAP sync screen with its removable-drive detection, and the lookahead of
        // its gapless playback.
        services.AddDapSyncSafety().AddLocalPlaybackNavigation();
        services.TryAddSingleton<IDeviceDetectionService>(_ => new DeviceDetectionService());
        return services;
    }

    /// <summary>The address the environment variable holds; blank or unset gives the default.</summary>
    private static Uri BaseAddress(string variable, string defaultAddress)
    {
        var configured = Environment.GetEnvironmentVariable(variable)?.Trim();
        return new Uri(string.IsNullOrWhiteSpace(configured) ? defaultAddress : configured);
    }
}
