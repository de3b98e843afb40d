/*
 * Gives the application its Entity Framework Core access to the PelvaZo database: the constructor
 * hands provider and connection settings to DbContext, and each property exposes the set for one
 * table, grouped by area. Callers query and add entities through these sets, and SaveChanges on
 * the same instance commits every change that instance tracks. Every property is get-only and
 * delegates to Set<T>(), so the class keeps no state beyond what DbContext itself tracks. Entity
 * types enter the model by convention because they are exposed here as DbSet properties.
 */
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Data
{
    public partial class PelvaZoDbContext : DbContext
    {
        /// <summary>
        /// The options go straight to DbContext, which takes the database provider and connection
        /// from them. The generic options type binds them to this context, so options built for a
        /// different context type cannot be passed here. Nothing else runs at construction, so the
        /// instance is usable once the base constructor returns.
        /// </summary>
        public PelvaZoDbContext(DbContextOptions<PelvaZoDbContext> options) : base(options)
        {
        }

        // Entity sets for all PelvaZo tables
        public DbSet<LibraryFolder> LibraryFolders => Set<LibraryFolder>();
        /// <summary>
        /// Each read of these properties calls Set&lt;T&gt;() rather than returning a stored field.
        /// With no setter, DbContext has nothing to assign during construction, but the DbSet-typed
        /// property still brings the entity type into the model.
        /// </summary>
        public DbSet<Track> Tracks => Set<Track>();

        // Genre/Metadata related
        public DbSet<TrackGenre> TrackGenres => Set<TrackGenre>();
        /// <summary>
        /// Property names do not follow one pattern. SongSimilarityCache and
        /// TrackVocalCharacteristics keep their type names without a plural, so queries must use
        /// the names exactly as declared.
        /// </summary>
        public DbSet<TrackSubgenre> TrackSubgenres => Set<TrackSubgenre>();
        public DbSet<TrackMood> TrackMoods => Set<TrackMood>();
        public DbSet<TrackTheme> TrackThemes => Set<TrackTheme>();
        public DbSet<TrackInstrument> TrackInstruments => Set<TrackInstrument>();
        public DbSet<TrackMetadataEnrichment> TrackMetadataEnrichments => Set<TrackMetadataEnrichment>();
        public DbSet<TrackVocalCharacteristics> TrackVocalCharacteristics => Set<TrackVocalCharacteristics>();
        public DbSet<TrackProductionStyle> TrackProductionStyles => Set<TrackProductionStyle>();
        public DbSet<SongSimilarityCache> SongSimilarityCache => Set<SongSimilarityCache>();

        // Playlist related
        public DbSet<Playlist> Playlists => Set<Playlist>();
        public DbSet<PlaylistTrack> PlaylistTracks => Set<PlaylistTrack>();
        public DbSet<SpotifyPlaylistLink> SpotifyPlaylistLinks => Set<SpotifyPlaylistLink>();
        public DbSet<DynamicPlaylistConfig> DynamicPlaylistConfigs => Set<DynamicPlaylistConfig>();
        public DbSet<DynamicPlaylistSeed> DynamicPlaylistSeeds => Set<DynamicPlaylistSeed>();
        public DbSet<DynamicPlaylistExcludedTrack> DynamicPlaylistExcludedTracks => Set<DynamicPlaylistExcludedTrack>();
        public DbSet<PlaylistGenerationHistory> PlaylistGenerationHistories => Set<PlaylistGenerationHistory>();

        // Playback related
        public DbSet<PlayHistory> PlayHistories => Set<PlayHistory>();
        public DbSet<PlaylistSession> PlaylistSessions => Set<PlaylistSession>();
        public DbSet<PlaylistSessionTrack> PlaylistSessionTracks => Set<PlaylistSessionTrack>();
        public DbSet<QueueSession> QueueSessions => Set<QueueSession>();
        public DbSet<QueueItem> QueueItems => Set<QueueItem>();
        /// <summary>
        /// The property is singular, but it is still a full set that can hold any number of rows.
        /// </summary>
        public DbSet<PlaybackState> PlaybackState => Set<PlaybackState>();

        // System configuration
        public DbSet<MetadataSourcesConfig> MetadataSourcesConfigs => Set<MetadataSourcesConfig>();
        public DbSet<SimilarityComputationHistory> SimilarityComputationHistories => Set<SimilarityComputationHistory>();
        public DbSet<UserPreferences> UserPreferences => Set<UserPreferences>();
        public DbSet<LearnedPlaylistPreference> LearnedPlaylistPreferences => Set<LearnedPlaylistPreference>();
        public DbSet<LibraryExpansionRecommendation> LibraryExpansionRecommendations => Set<LibraryExpansionRecommendation>();
        public DbSet<TrackProcessingStatus> TrackProcessingStatuses => Set<TrackProcessingStatus>();
        public DbSet<FilterPreset> FilterPresets => Set<FilterPreset>();
        public DbSet<ExcludedFolder> ExcludedFolders => Set<ExcludedFolder>();

        // Tag normalization
        public DbSet<TagSemanticSimilarity> TagSemanticSimilarities => Set<TagSemanticSimilarity>();
        public DbSet<TagNormalizationMapping> TagNormalizationMappings => Set<TagNormalizationMapping>();

        // AI summary caches and usage
        public DbSet<ArtistSummaryCacheEntry> ArtistSummaryCacheEntries => Set<ArtistSummaryCacheEntry>();
        public DbSet<AlbumSummaryCacheEntry> AlbumSummaryCacheEntries => Set<AlbumSummaryCacheEntry>();
        public DbSet<AiUsageLog> AiUsageLogs => Set<AiUsageLog>();

        // External-lookup attempts per track and enricher
        public DbSet<TrackEnricherAttempt> TrackEnricherAttempts => Set<TrackEnricherAttempt>();

        // Exclusions, scrobbling, artist corrections and file organization
        public DbSet<LibraryExclusion> LibraryExclusions => Set<LibraryExclusion>();
        public DbSet<PendingScrobble> PendingScrobbles => Set<PendingScrobble>();
        public DbSet<LastFmSessionBinding> LastFmSessionBindings => Set<LastFmSessionBinding>();
        public DbSet<ArtistCorrectionSession> ArtistCorrectionSessions => Set<ArtistCorrectionSession>();
        public DbSet<ArtistCorrectionChange> ArtistCorrectionChanges => Set<ArtistCorrectionChange>();
        public DbSet<FileOrganizationSession> FileOrganizationSessions => Set<FileOrganizationSession>();
        public DbSet<FileOrganizationLog> FileOrganizationLogs => Set<FileOrganizationLog>();

        // DAP sync
        public DbSet<DapSyncTarget> DapSyncTargets => Set<DapSyncTarget>();
        public DbSet<DapSyncOwnedFile> DapSyncOwnedFiles => Set<DapSyncOwnedFile>();
        public DbSet<DapSyncRun> DapSyncRuns => Set<DapSyncRun>();
        public DbSet<DapSyncEntry> DapSyncEntries => Set<DapSyncEntry>();

        // Device sync
        public DbSet<SyncDevice> SyncDevices => Set<SyncDevice>();
        /// <summary>
        /// A new table added the same way, as a get-only property returning Set&lt;T&gt;(), is
        /// picked up by the same convention without further registration.
        /// </summary>
        public DbSet<SyncProfile> SyncProfiles => Set<SyncProfile>();
        public DbSet<SyncLog> SyncLogs => Set<SyncLog>();

        // Remote access tokens
        public DbSet<RemoteToken> RemoteTokens => Set<RemoteToken>();
    }
}
