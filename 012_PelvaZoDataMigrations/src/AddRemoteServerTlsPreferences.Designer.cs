using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    public partial class AddRemoteServerTlsPreferences : Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This snapshot describes the full model after this migration. EF compares it with the
            // next model to work out later schema changes, so it must stay in step with the entity
            // configuration.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.5");

            // No indexes or relationships; each AI call is one appended row.
            modelBuilder.Entity("PelvaZo.Domain.Models.AiUsageLog", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CalledAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Feature")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Provider")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int?>("TokensUsed")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("AiUsageLogs");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.AlbumSummaryCacheEntry", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("AlbumTitle")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("AlbumTitleNormalized")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("ArtistName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("ArtistNameNormalized")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    // A timestamp default uses SQLite CURRENT_TIMESTAMP, which is UTC text.
                    // ValueGeneratedOnAdd means the value is read back after insert when the
                    // entity leaves it unset.
                    b.Property<DateTime>("GeneratedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // The cache entry records a hash of its inputs. Comparing that hash against
                    // the current inputs tells whether the summary needs regenerating.
                    b.Property<string>("InputSnapshotHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProviderName")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("SummaryText")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.HasKey("Id");

                    // One cached summary per artist, album and provider, compared on the
                    // normalized names. Two spellings that normalize to the same text collide
                    // here.
                    b.HasIndex(new[] { "ArtistNameNormalized", "AlbumTitleNormalized", "ProviderName" }, "idx_album_summary_cache_lookup")
                        .IsUnique();

                    b.ToTable("album_summary_cache", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.ArtistSummaryCacheEntry", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("ArtistName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("ArtistNameNormalized")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeneratedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("InputSnapshotHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProviderName")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("SummaryText")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.HasKey("Id");

                    // One cached summary per normalized artist name and provider.
                    b.HasIndex(new[] { "ArtistNameNormalized", "ProviderName" }, "idx_artist_summary_cache_lookup")
                        .IsUnique();

                    b.ToTable("artist_summary_cache", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistConfig", b =>
                {
                    // This column is both the primary key and the foreign key to the playlist; it
                    // is never generated.
                    b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    // New configs start at algorithm version 1.
                    b.Property<int>("AlgorithmVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    b.Property<int?>("EraEndYear")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("EraStartYear")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ExcludeLiveTracks")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("ExcludedGenres")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExcludedInstruments")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExcludedMoods")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExcludedSubgenres")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExcludedTags")
                        .HasColumnType("TEXT");

                    b.Property<string>("ExcludedThemes")
                        .HasColumnType("TEXT");

                    b.Property<bool>("GenerateAiPlaylistNotes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<DateTime?>("LastGeneratedAt")
                        .HasColumnType("TEXT");

                    // Stored as a whole number with a default of 40, unlike the REAL weights.
                    b.Property<int>("MinSimilarityThreshold")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(40);

                    b.Property<bool>("RequireTopTracksOnly")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("RequiredGenres")
                        .HasColumnType("TEXT");

                    b.Property<string>("RequiredInstruments")
                        .HasColumnType("TEXT");

                    b.Property<string>("RequiredLanguage")
                        .HasColumnType("TEXT");

                    b.Property<string>("RequiredMoods")
                        .HasColumnType("TEXT");

                    b.Property<string>("RequiredProductionStyles")
                        .HasColumnType("TEXT");

                    b.Property<string>("RequiredSubgenres")
                        .HasColumnType("TEXT");

                    b.Property<string>("RequiredTags")
                        .HasColumnType("TEXT");

                    b.Property<string>("RequiredThemes")
                        .HasColumnType("TEXT");

                    b.Property<string>("RequiredVocalTypes")
                        .HasColumnType("TEXT");

                    // Default of 100 results per generation.
                    b.Property<int>("ResultLimit")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(100);

                    // Default of 50 for the top-tracks cutoff. It applies when
                    // RequireTopTracksOnly is set, which defaults to false.
                    b.Property<int>("TopTracksThreshold")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(50);

                    // The ten weight defaults in this entity add up to exactly 1.0: 0.08 + 0.15 +
                    // 0.09 + 0.10 + 0.13 + 0.08 + 0.12 + 0.11 + 0.14 + 0.10. If you change one
                    // default, adjust another so the sum still comes to 1.0.
                    b.Property<double>("WeightEra")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.08);

                    b.Property<double>("WeightGenre")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.15);

                    b.Property<double>("WeightInstrumentation")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.09);

                    b.Property<double>("WeightLyrical")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.1);

                    b.Property<double>("WeightMood")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.13);

                    b.Property<double>("WeightProduction")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.08);

                    b.Property<double>("WeightSubgenre")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.12);

                    b.Property<double>("WeightTempo")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.11);

                    b.Property<double>("WeightTone")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.14);

                    b.Property<double>("WeightVocal")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.1);

                    // Keyed by PlaylistId, so each playlist has at most one config.
                    b.HasKey("PlaylistId");

                    b.ToTable("dynamic_playlist_config", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistExcludedTrack", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("ExcludedAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("TrackId");

                    // A track can be excluded from a given playlist only once. Excluding it a
                    // second time fails at this unique index.
                    b.HasIndex(new[] { "PlaylistId", "TrackId" }, "idx_excluded_tracks_playlist_track")
                        .IsUnique();

                    b.ToTable("dynamic_playlist_excluded_tracks", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistSeed", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("SeedTrackId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SeedType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SeedValue")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "PlaylistId" }, "idx_playlist_seeds_playlist");

                    b.HasIndex("SeedTrackId");

                    b.HasIndex(new[] { "PlaylistId", "SeedType" }, "idx_playlist_seeds_type");

                    b.ToTable("dynamic_playlist_seeds", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.ExcludedFolder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<int>("LibraryFolderId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SubFolderPath")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // A sub-path can be excluded only once per library folder. The same path under
                    // two different folders is allowed.
                    b.HasIndex(new[] { "LibraryFolderId", "SubFolderPath" }, "idx_excluded_folders_unique")
                        .IsUnique();

                    b.ToTable("excluded_folders", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.FileOrganizationLog", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("NewPath")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginalPath")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<int>("SessionId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SkipReason")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("WasMoved")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.HasKey("Id");

                    b.HasIndex(new[] { "SessionId" }, "idx_file_org_logs_session");

                    b.HasIndex(new[] { "TrackId" }, "idx_file_org_logs_track");

                    b.ToTable("file_organization_logs", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.FileOrganizationSession", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("BaseFolderPath")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    // Stored as text capped at 20 characters, default "skip".
                    b.Property<string>("ConflictMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasMaxLength(20)
                        .HasDefaultValue("skip");

                    b.Property<DateTime>("ExecutedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<int>("MovedFiles")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<int>("SkippedFiles")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<string>("Template")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<int>("TotalFiles")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<DateTime?>("UndoneAt")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("file_organization_sessions", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.FilterPreset", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // The filter defaults to the empty JSON object "{}" rather than null.
                    b.Property<string>("FilterJson")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("{}");

                    b.Property<bool>("IsDefault")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<int>("SortOrder")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.HasKey("Id");

                    // Preset names are unique across all presets.
                    b.HasIndex(new[] { "Name" }, "idx_filter_presets_name")
                        .IsUnique();

                    b.ToTable("filter_presets", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.LearnedPlaylistPreference", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<double>("CurrentWeight")
                        .HasColumnType("REAL");

                    b.Property<string>("DimensionName")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExplanationText")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<string>("InputSnapshotHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<int>("NegativeSignalCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<int>("NormalizedConfidence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PositiveSignalCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    // Status text up to 16 characters, defaulting to "pending". It is indexed
                    // together with PlaylistId for per-playlist review queues.
                    b.Property<string>("ReviewStatus")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasMaxLength(16)
                        .HasDefaultValue("pending");

                    b.Property<DateTime?>("ReviewedAt")
                        .HasColumnType("TEXT");

                    b.Property<double>("SuggestedWeight")
                        .HasColumnType("REAL");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "PlaylistId", "ReviewStatus" }, "idx_learned_playlist_preferences_playlist_status");

                    // This index is not unique. It is for lookups by playlist, dimension and
                    // snapshot hash.
                    b.HasIndex(new[] { "PlaylistId", "DimensionName", "InputSnapshotHash" }, "idx_learned_playlist_preferences_snapshot");

                    b.ToTable("learned_playlist_preferences", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.LibraryExclusion", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("ExcludedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("FilePath")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    // The reason defaults to "UserRemoved" when none is given.
                    b.Property<string>("Reason")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasMaxLength(100)
                        .HasDefaultValue("UserRemoved");

                    b.HasKey("Id");

                    // Each file path can be excluded only once. Re-excluding a path must update
                    // the existing row.
                    b.HasIndex(new[] { "FilePath" }, "idx_library_exclusions_path")
                        .IsUnique();

                    b.ToTable("library_exclusions", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.LibraryExpansionRecommendation", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("AlbumTitle")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("ArtistName")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<double>("AverageSimilarity")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("ExplanationText")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExternalDescriptorSummary")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExternalLookupUrl")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("ExternalRecommendedTrackTitle")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("InputSnapshotHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<int>("MatchCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<int>("NormalizedConfidence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProviderName")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // The default "library-similarity" is 18 characters, within the 32-character
                    // cap.
                    b.Property<string>("RecommendationSource")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasMaxLength(32)
                        .HasDefaultValue("library-similarity");

                    b.Property<string>("RecommendationType")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    // Same review status convention as learned preferences: up to 16 characters,
                    // default "pending".
                    b.Property<string>("ReviewStatus")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasMaxLength(16)
                        .HasDefaultValue("pending");

                    b.Property<DateTime?>("ReviewedAt")
                        .HasColumnType("TEXT");

                    b.Property<int?>("SampleTrackId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SampleTrackTitle")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("SeedSummary")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("SampleTrackId");

                    b.HasIndex(new[] { "PlaylistId", "ReviewStatus" }, "idx_library_expansion_recommendations_playlist_status");

                    // This index is not unique, so identical recommendations for the same snapshot
                    // are not rejected by the database.
                    b.HasIndex(new[] { "PlaylistId", "RecommendationSource", "RecommendationType", "ArtistName", "AlbumTitle", "InputSnapshotHash" }, "idx_library_expansion_recommendations_snapshot");

                    b.ToTable("library_expansion_recommendations", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.LibraryFolder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("FolderName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FolderPath")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<int>("LastScanFileCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<DateTime?>("LastScannedAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("RescanOnStartup")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.HasKey("Id");

                    // Each folder path can be registered only once.
                    b.HasIndex("FolderPath")
                        .IsUnique();

                    b.HasIndex("IsEnabled");

                    b.ToTable("library_folders", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.MetadataSourcesConfig", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("FetchErrorMessage")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDown")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("IsEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<DateTime?>("LastFetchedAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("Priority")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(100);

                    b.Property<string>("SourceName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.HasKey("Id");

                    // One configuration row per source name.
                    b.HasIndex("SourceName")
                        .IsUnique();

                    b.ToTable("metadata_sources_config", (string)null);

                    // The seeded sources and their priorities are 100, 80, 75, 70, 90, 95 and 65.
                    // Only "acousticbrainz" (id 5) starts disabled. SourceName is unique, so
                    // adding a row with an existing name fails.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            IsDown = false,
                            IsEnabled = true,
                            Priority = 100,
                            SourceName = "musicbrainz",
                            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 2,
                            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            IsDown = false,
                            IsEnabled = true,
                            Priority = 80,
                            SourceName = "lastfm",
                            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 3,
                            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            IsDown = false,
                            IsEnabled = true,
                            Priority = 75,
                            SourceName = "genius",
                            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 4,
                            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            IsDown = false,
                            IsEnabled = true,
                            Priority = 70,
                            SourceName = "discogs",
                            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 5,
                            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            IsDown = false,
                            IsEnabled = false,
                            Priority = 90,
                            SourceName = "acousticbrainz",
                            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 6,
                            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            IsDown = false,
                            IsEnabled = true,
                            Priority = 95,
                            SourceName = "acoustid",
                            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 7,
                            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            IsDown = false,
                            IsEnabled = true,
                            Priority = 65,
                            SourceName = "theaudiodb",
                            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        });
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PendingScrobble", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Album")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("AlbumArtist")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("Artist")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<int?>("DurationSeconds")
                        .HasColumnType("INTEGER");

                    // Timestamp is a 64-bit integer, unlike the TEXT dates elsewhere. It is
                    // indexed for replay in time order.
                    b.Property<long>("Timestamp")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Track")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<int?>("TrackNumber")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "Timestamp" }, "idx_pending_scrobbles_timestamp");

                    b.ToTable("pending_scrobbles", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlayHistory", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int?>("PlayDurationMs")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("PlayedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<int?>("PlaylistId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("QueueId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("UserRatingGiven")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("WasCompleted")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("WasSkipped")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.HasKey("Id");

                    b.HasIndex(new[] { "PlayedAt" }, "idx_play_history_date");

                    b.HasIndex(new[] { "PlaylistId" }, "idx_play_history_playlist");

                    b.HasIndex(new[] { "TrackId" }, "idx_play_history_track");

                    b.ToTable("play_history", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaybackState", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Crossfade length is in milliseconds: 5000 is 5 seconds. This matches
                    // DefaultCrossfadeDurationMs in preferences.
                    b.Property<int>("CrossfadeDurationMs")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(5000);

                    b.Property<bool>("CrossfadeEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<int?>("CurrentPlaylistId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("CurrentPlaylistSessionId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("CurrentPositionMs")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<int?>("CurrentQueueItemId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("CurrentQueueSessionId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("CurrentTrackId")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsPaused")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<DateTime>("LastUpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // The stored default "off" matches the seed row and
                    // UserPreferences.DefaultRepeatMode.
                    b.Property<string>("RepeatMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("off");

                    b.Property<bool>("ShuffleEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    // Volume defaults to 1.0, stored as REAL.
                    b.Property<double>("Volume")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(1.0);

                    b.HasKey("Id");

                    b.HasIndex("CurrentPlaylistId");

                    b.HasIndex("CurrentPlaylistSessionId");

                    b.HasIndex("CurrentQueueSessionId");

                    b.HasIndex("CurrentTrackId");

                    // This entity has a check constraint, so the table is configured through the
                    // builder overload.
                    b.ToTable("playback_state", (string)null, t =>
                        {
                            // The check constraint allows only id 1, so playback_state holds one
                            // row for the whole app. Code must update the seeded row and never
                            // insert a new one.
                            t.HasCheckConstraint("CK_playback_state_id", "id = 1");
                        });

                    // This is the only row the id = 1 check allows. The seeded values match each
                    // column's HasDefaultValue, so the row and the column defaults describe the
                    // same starting state.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            CrossfadeDurationMs = 5000,
                            CrossfadeEnabled = false,
                            CurrentPositionMs = 0,
                            IsPaused = true,
                            LastUpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            RepeatMode = "off",
                            ShuffleEnabled = false,
                            Volume = 1.0
                        });
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.Playlist", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("AiGeneratedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("AiGeneratedCurationHintsJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("AiGeneratedDescription")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<string>("AiGeneratedProviderName")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<bool>("CanAutoGrow")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<int>("CurrentTrackIndex")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<int>("CurrentTrackPositionMs")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastPlayedAt")
                        .HasColumnType("TEXT");

                    // The default of 0 applies when no value is supplied.
                    b.Property<int>("MaxTrackCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("PlayCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<string>("PlaylistType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SortOrder")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("original");

                    b.Property<int?>("ThumbnailTrackId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "Name" }, "idx_playlists_name");

                    b.HasIndex(new[] { "PlaylistType" }, "idx_playlists_type");

                    b.HasIndex("ThumbnailTrackId");

                    b.ToTable("playlists", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistGenerationHistory", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("AiCurationMessage")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("AiCurationProviderName")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("AiCurationStatus")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("AiGeneratedCurationHintsJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("AiGeneratedDescription")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<double?>("AvgSimilarityScore")
                        .HasColumnType("REAL");

                    b.Property<string>("ConfigSnapshot")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("GeneratedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<int?>("GenerationDurationMs")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("MaxSimilarityScore")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("MinSimilarityScore")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("TrackCount")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "PlaylistId" }, "idx_gen_history_playlist");

                    b.ToTable("playlist_generation_history", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistSession", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsActive")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("ResetAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ShuffleOrder")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("StartedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.HasKey("Id");

                    // Indexed on playlist and IsActive to find a playlist's active session.
                    b.HasIndex(new[] { "PlaylistId", "IsActive" }, "idx_playlist_sessions_playlist");

                    b.ToTable("playlist_sessions", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistSessionTrack", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("PlayedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<int>("SessionId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "SessionId" }, "idx_session_tracks_session");

                    b.HasIndex("TrackId");

                    // A track is recorded at most once per playlist session.
                    b.HasIndex("SessionId", "TrackId")
                        .IsUnique();

                    b.ToTable("playlist_session_tracks", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistTrack", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("AddedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<double?>("SimilarityScore")
                        .HasColumnType("REAL");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("UserAdded")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.HasKey("Id");

                    b.HasIndex(new[] { "PlaylistId" }, "idx_playlist_tracks_playlist");

                    b.HasIndex(new[] { "TrackId" }, "idx_playlist_tracks_track");

                    // A playlist cannot have two rows at the same Position. Reordering tracks by
                    // swapping positions within one save can hit this unique index partway
                    // through, unless the rows pass through positions that are not in use.
                    b.HasIndex(new[] { "PlaylistId", "Position" }, "idx_playlist_tracks_position")
                        .IsUnique();

                    // A track can appear at most once in a playlist. Adding a duplicate fails
                    // here, not in the position index.
                    b.HasIndex(new[] { "PlaylistId", "TrackId" }, "idx_playlist_tracks_unique_track")
                        .IsUnique();

                    b.ToTable("playlist_tracks", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.QueueItem", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("AddedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<int?>("DurationMs")
                        .HasColumnType("INTEGER");

                    b.Property<string>("GroupName")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<int?>("GroupSourcePlaylistId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("PlaylistId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<int>("QueueSessionId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Status")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<int?>("TrackId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("GroupSourcePlaylistId");

                    b.HasIndex("PlaylistId");

                    b.HasIndex(new[] { "QueueSessionId" }, "idx_queue_items_session");

                    b.HasIndex("TrackId");

                    // Indexed on session and status to list a queue's items by state.
                    b.HasIndex(new[] { "QueueSessionId", "Status" }, "idx_queue_items_status");

                    b.ToTable("queue_items", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.QueueSession", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<int>("CurrentPosition")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<DateTime?>("EndedAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsActive")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<bool>("RepeatSession")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("SessionName")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("queue_sessions", (string)null);
                });

            // Tokens are stored only as hashes. Revocation is a timestamp, indexed so active
            // tokens (RevokedAt null) can be filtered.
            modelBuilder.Entity("PelvaZo.Domain.Models.RemoteToken", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<DateTime?>("LastUsedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastUsedIp")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RevokedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("TokenHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Indexed so that active tokens, where RevokedAt is null, can be filtered
                    // quickly.
                    b.HasIndex(new[] { "RevokedAt" }, "idx_remote_tokens_revoked_at");

                    // The lookup is by token hash, which must be unique. Hashes up to 128
                    // characters fit.
                    b.HasIndex(new[] { "TokenHash" }, "idx_remote_tokens_hash")
                        .IsUnique();

                    b.ToTable("remote_tokens", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.SimilarityComputationHistory", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int?>("CacheVersionUsed")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ComparisonsCompleted")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<DateTime?>("CompletedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT");

                    b.Property<int>("ProcessedTrackCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<DateTime>("StartedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // New runs start as "in_progress". Status is indexed for finding runs by
                    // state.
                    b.Property<string>("Status")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("in_progress");

                    b.Property<int?>("TotalComparisonsNeeded")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("TotalTrackCount")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "Status" }, "idx_comp_history_status");

                    b.ToTable("similarity_computation_history", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.SongSimilarityCache", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // New rows default to cache version 1. The unique index below includes the
                    // version, so rows written under a new version do not collide with older ones.
                    b.Property<int>("CacheVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    b.Property<DateTime>("ComputedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<int?>("EraScore")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("GenreScore")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("InstrumentationScore")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("LyricalScore")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("MoodScore")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("OverallSimilarityScore")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("ProductionScore")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("SubgenreScore")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("TempoScore")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("ToneScore")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TrackAId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TrackBId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("VocalScore")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "TrackAId" }, "idx_similarity_track_a");

                    b.HasIndex(new[] { "TrackBId" }, "idx_similarity_track_b");

                    // Uniqueness includes CacheVersion, so the same ordered pair (A, B) can hold
                    // one row per cache version. (A, B) and (B, A) are different keys, so nothing
                    // here stops both orders being stored.
                    b.HasIndex("TrackAId", "TrackBId", "CacheVersion")
                        .IsUnique();

                    // The score column is descending in this index, so the best matches for a
                    // track pair prefix come first in a scan. IsDescending takes one flag per
                    // column, in the same order as the column list.
                    b.HasIndex(new[] { "TrackAId", "TrackBId", "OverallSimilarityScore" }, "idx_similarity_scores")
                        .IsDescending(false, false, true);

                    b.ToTable("song_similarity_cache", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.SpotifyPlaylistLink", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<DateTime?>("LastSyncedAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SpotifyPlaylistId")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("SpotifyPlaylistName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.HasKey("Id");

                    // A playlist can link to at most one external playlist. The external id is
                    // indexed but not unique, so several local playlists may point at the same
                    // one.
                    b.HasIndex(new[] { "PlaylistId" }, "idx_spotify_playlist_links_playlist")
                        .IsUnique();

                    b.HasIndex(new[] { "SpotifyPlaylistId" }, "idx_spotify_playlist_links_spotify_id");

                    b.ToTable("spotify_playlist_links", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.SyncDevice", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Byte counts are 64-bit, so sizes above 2 GB fit.
                    b.Property<long?>("CapacityBytes")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("FolderTemplate")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastSyncAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("RootPath")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Device names are unique.
                    b.HasIndex(new[] { "Name" }, "idx_sync_devices_name")
                        .IsUnique();

                    b.ToTable("sync_devices", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.SyncLog", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("DeviceId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DevicePath")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("SyncedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "DeviceId" }, "idx_sync_logs_device");

                    b.HasIndex("TrackId");

                    // This index is not unique, so a track may be logged for the same device more
                    // than once.
                    b.HasIndex(new[] { "DeviceId", "TrackId" }, "idx_sync_logs_device_track");

                    b.ToTable("sync_logs", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.SyncProfile", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("DeviceId")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IncludePlaylistFile")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<DateTime?>("LastSyncAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("PlaylistId");

                    // One profile per device and playlist pair.
                    b.HasIndex(new[] { "DeviceId", "PlaylistId" }, "idx_sync_profiles_device_playlist")
                        .IsUnique();

                    b.ToTable("sync_profiles", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TagNormalizationMapping", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("CanonicalValue")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("CanonicalValueNormalized")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("Provenance")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("RawValue")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("RawValueNormalized")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("TagType")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "TagType", "CanonicalValueNormalized" }, "idx_tag_normalization_canonical");

                    // Each normalized raw value maps to one canonical value per TagType. The same
                    // raw spelling may be seeded under both "genre" and "subgenre", as with
                    // "synth-pop" (ids 10 and 20), because TagType is part of the key.
                    b.HasIndex(new[] { "TagType", "RawValueNormalized" }, "idx_tag_normalization_lookup")
                        .IsUnique();

                    b.ToTable("tag_normalization_mappings", (string)null);

                    // Seed rows all carry Provenance "built-in" and a DateTime(1,1,1) timestamp.
                    // Changing or removing any of them changes the seed data the model expects,
                    // which the next model diff picks up as a data update keyed by Id.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            CanonicalValue = "Hip Hop",
                            CanonicalValueNormalized = "hip hop",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "hip-hop",
                            RawValueNormalized = "hip-hop",
                            TagType = "genre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 2,
                            CanonicalValue = "Hip Hop",
                            CanonicalValueNormalized = "hip hop",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "hiphop",
                            RawValueNormalized = "hiphop",
                            TagType = "genre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 3,
                            CanonicalValue = "Hip Hop",
                            CanonicalValueNormalized = "hip hop",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "hip hop",
                            RawValueNormalized = "hip hop",
                            TagType = "genre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 4,
                            CanonicalValue = "R&B",
                            CanonicalValueNormalized = "r&b",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "rnb",
                            RawValueNormalized = "rnb",
                            TagType = "genre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 5,
                            CanonicalValue = "R&B",
                            CanonicalValueNormalized = "r&b",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "rhythm and blues",
                            RawValueNormalized = "rhythm and blues",
                            TagType = "genre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 6,
                            CanonicalValue = "R&B",
                            CanonicalValueNormalized = "r&b",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "rhythm & blues",
                            RawValueNormalized = "rhythm & blues",
                            TagType = "genre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 7,
                            CanonicalValue = "Lo-Fi",
                            CanonicalValueNormalized = "lo-fi",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "lofi",
                            RawValueNormalized = "lofi",
                            TagType = "genre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 8,
                            CanonicalValue = "Lo-Fi",
                            CanonicalValueNormalized = "lo-fi",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "lo fi",
                            RawValueNormalized = "lo fi",
                            TagType = "genre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 9,
                            CanonicalValue = "Lo-Fi",
                            CanonicalValueNormalized = "lo-fi",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "lo-fi",
                            RawValueNormalized = "lo-fi",
                            TagType = "genre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 10,
                            CanonicalValue = "Synthpop",
                            CanonicalValueNormalized = "synthpop",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "synth-pop",
                            RawValueNormalized = "synth-pop",
                            TagType = "genre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 11,
                            CanonicalValue = "Synthpop",
                            CanonicalValueNormalized = "synthpop",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "synth pop",
                            RawValueNormalized = "synth pop",
                            TagType = "genre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 12,
                            CanonicalValue = "Trip Hop",
                            CanonicalValueNormalized = "trip hop",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "trip-hop",
                            RawValueNormalized = "trip-hop",
                            TagType = "genre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 13,
                            CanonicalValue = "Trip Hop",
                            CanonicalValueNormalized = "trip hop",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "trip hop",
                            RawValueNormalized = "trip hop",
                            TagType = "genre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 14,
                            CanonicalValue = "Dream Pop",
                            CanonicalValueNormalized = "dream pop",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "dream-pop",
                            RawValueNormalized = "dream-pop",
                            TagType = "genre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 15,
                            CanonicalValue = "Dream Pop",
                            CanonicalValueNormalized = "dream pop",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "dream pop",
                            RawValueNormalized = "dream pop",
                            TagType = "genre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 16,
                            CanonicalValue = "Drum & Bass",
                            CanonicalValueNormalized = "drum & bass",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "drum and bass",
                            RawValueNormalized = "drum and bass",
                            TagType = "subgenre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 17,
                            CanonicalValue = "Drum & Bass",
                            CanonicalValueNormalized = "drum & bass",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "drum n bass",
                            RawValueNormalized = "drum n bass",
                            TagType = "subgenre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 18,
                            CanonicalValue = "Drum & Bass",
                            CanonicalValueNormalized = "drum & bass",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "drum & bass",
                            RawValueNormalized = "drum & bass",
                            TagType = "subgenre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 19,
                            CanonicalValue = "Drum & Bass",
                            CanonicalValueNormalized = "drum & bass",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "dnb",
                            RawValueNormalized = "dnb",
                            TagType = "subgenre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 20,
                            CanonicalValue = "Synthpop",
                            CanonicalValueNormalized = "synthpop",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "synth-pop",
                            RawValueNormalized = "synth-pop",
                            TagType = "subgenre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 21,
                            CanonicalValue = "Synthpop",
                            CanonicalValueNormalized = "synthpop",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "synth pop",
                            RawValueNormalized = "synth pop",
                            TagType = "subgenre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 22,
                            CanonicalValue = "Trip Hop",
                            CanonicalValueNormalized = "trip hop",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "trip-hop",
                            RawValueNormalized = "trip-hop",
                            TagType = "subgenre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 23,
                            CanonicalValue = "Trip Hop",
                            CanonicalValueNormalized = "trip hop",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "trip hop",
                            RawValueNormalized = "trip hop",
                            TagType = "subgenre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 24,
                            CanonicalValue = "Dream Pop",
                            CanonicalValueNormalized = "dream pop",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "dream-pop",
                            RawValueNormalized = "dream-pop",
                            TagType = "subgenre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 25,
                            CanonicalValue = "Dream Pop",
                            CanonicalValueNormalized = "dream pop",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "dream pop",
                            RawValueNormalized = "dream pop",
                            TagType = "subgenre",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 26,
                            CanonicalValue = "Laid-Back",
                            CanonicalValueNormalized = "laid-back",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "laid back",
                            RawValueNormalized = "laid back",
                            TagType = "mood",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 27,
                            CanonicalValue = "Laid-Back",
                            CanonicalValueNormalized = "laid-back",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "laid-back",
                            RawValueNormalized = "laid-back",
                            TagType = "mood",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 28,
                            CanonicalValue = "Feel-Good",
                            CanonicalValueNormalized = "feel-good",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "feel good",
                            RawValueNormalized = "feel good",
                            TagType = "mood",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 29,
                            CanonicalValue = "Feel-Good",
                            CanonicalValueNormalized = "feel-good",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "feel-good",
                            RawValueNormalized = "feel-good",
                            TagType = "mood",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 30,
                            CanonicalValue = "Up-Tempo",
                            CanonicalValueNormalized = "up-tempo",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "up tempo",
                            RawValueNormalized = "up tempo",
                            TagType = "mood",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 31,
                            CanonicalValue = "Up-Tempo",
                            CanonicalValueNormalized = "up-tempo",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "up-tempo",
                            RawValueNormalized = "up-tempo",
                            TagType = "mood",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        },
                        new
                        {
                            Id = 32,
                            CanonicalValue = "Up-Tempo",
                            CanonicalValueNormalized = "up-tempo",
                            CreatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            Provenance = "built-in",
                            RawValue = "uptempo",
                            RawValueNormalized = "uptempo",
                            TagType = "mood",
                            UpdatedAt = new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified)
                        });
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TagSemanticSimilarity", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("ComputedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("Provider")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<double>("SimilarityScore")
                        .HasColumnType("REAL");

                    b.Property<string>("Tag1")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Tag2")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("TagType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "TagType" }, "idx_tag_semantic_type");

                    b.HasIndex(new[] { "TagType", "Tag1" }, "idx_tag_semantic_tag1");

                    b.HasIndex(new[] { "TagType", "Tag2" }, "idx_tag_semantic_tag2");

                    // Uniqueness covers the ordered pair (Tag1, Tag2) within a TagType. The
                    // reversed pair is a separate key.
                    b.HasIndex(new[] { "Tag1", "Tag2", "TagType" }, "idx_tag_semantic_unique")
                        .IsUnique();

                    b.ToTable("tag_semantic_similarity", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.Track", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Album")
                        .HasColumnType("TEXT");

                    b.Property<string>("AlbumArtist")
                        .HasColumnType("TEXT");

                    b.Property<string>("Artist")
                        .HasColumnType("TEXT");

                    b.Property<string>("ArtworkUrl")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<int?>("Bitrate")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Bpm")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Brightness")
                        .HasColumnType("INTEGER");

                    b.Property<int>("CompletedCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<int?>("DiscNumber")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("DistortionLevel")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("DurationMs")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("DynamicRange")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("EnergyLevel")
                        .HasColumnType("INTEGER");

                    b.Property<string>("FileFormat")
                        .HasColumnType("TEXT");

                    b.Property<string>("FilePath")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // File size is stored as a 64-bit integer.
                    b.Property<long?>("FileSizeBytes")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsFavorite")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("IsHidden")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("IsLive")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("Language")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastPlayedAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("LibraryFolderId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MusicVideoUrl")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<int>("PlayCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<DateTime?>("PlaybackErrorAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("PlaybackErrorReason")
                        .HasColumnType("TEXT");

                    // ReplayGain values are single-precision floats stored as REAL. They are
                    // nullable when a file carries no tags.
                    b.Property<float?>("ReplayGainAlbumGain")
                        .HasColumnType("REAL");

                    b.Property<float?>("ReplayGainAlbumPeak")
                        .HasColumnType("REAL");

                    b.Property<float?>("ReplayGainTrackGain")
                        .HasColumnType("REAL");

                    b.Property<float?>("ReplayGainTrackPeak")
                        .HasColumnType("REAL");

                    b.Property<int?>("SampleRate")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SkipCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<string>("Title")
                        .HasColumnType("TEXT");

                    // This is a 32-bit millisecond total, so it can hold up to 2,147,483,647 ms,
                    // about 24.8 days of play per track.
                    b.Property<int>("TotalPlayDurationMs")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<int?>("TrackNumber")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("UserNotes")
                        .HasColumnType("TEXT");

                    b.Property<int?>("UserRating")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("VocalProminence")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Warmth")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Year")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "Album" }, "idx_tracks_album");

                    b.HasIndex(new[] { "Artist" }, "idx_tracks_artist");

                    // File paths are unique across all tracks, whichever library folder they
                    // belong to.
                    b.HasIndex(new[] { "FilePath" }, "idx_tracks_file_path")
                        .IsUnique();

                    b.HasIndex(new[] { "LastPlayedAt" }, "idx_tracks_last_played");

                    b.HasIndex(new[] { "LibraryFolderId" }, "idx_tracks_library_folder");

                    b.HasIndex(new[] { "Year" }, "idx_tracks_year");

                    b.HasIndex(new[] { "Artist", "Album" }, "idx_tracks_artist_album");

                    // Despite its name, this is an ordinary composite index over title, artist and
                    // album.
                    b.HasIndex(new[] { "Title", "Artist", "Album" }, "idx_tracks_fts_search");

                    b.ToTable("tracks", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackEnricherAttempt", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AttemptCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<bool>("IsPermanentFailure")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<DateTime?>("LastAttemptUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastError")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceName")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "IsPermanentFailure" }, "idx_enricher_attempt_permanent");

                    // At most one attempt row per track and source, so retries update AttemptCount
                    // on that row.
                    b.HasIndex(new[] { "TrackId", "SourceName" }, "idx_enricher_attempt_track_source")
                        .IsUnique();

                    b.ToTable("track_enricher_attempts", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackGenre", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("Confidence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(100);

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("Genre")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsPrimary")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("Source")
                        .HasColumnType("TEXT");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "Genre" }, "idx_track_genres_genre");

                    b.HasIndex(new[] { "TrackId" }, "idx_track_genres_track");

                    // Uniqueness covers track, genre and source. Because Source is nullable,
                    // SQLite treats nulls as distinct, and rows with a null Source are not
                    // deduplicated by this index.
                    b.HasIndex("TrackId", "Genre", "Source")
                        .IsUnique();

                    b.ToTable("track_genres", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackInstrument", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("Confidence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(100);

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("Instrument")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .HasColumnType("TEXT");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "TrackId" }, "idx_track_instruments_track");

                    // Same rule as for genres: nullable Source means rows with a null source do
                    // not collide with each other.
                    b.HasIndex("TrackId", "Instrument", "Source")
                        .IsUnique();

                    b.ToTable("track_instruments", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackMetadataEnrichment", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("EnrichmentStatus")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("pending");

                    b.Property<string>("ExplanationText")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<string>("FeatureKind")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("source_enrichment");

                    b.Property<DateTime>("FetchedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("InputSnapshotHash")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastCheckedAt")
                        .HasColumnType("TEXT");

                    b.Property<int?>("NormalizedConfidence")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProposedData")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProviderName")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("RejectionReason")
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("UserApprovedAt")
                        .HasColumnType("TEXT");

                    b.Property<bool>("WasAutoAccepted")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.HasKey("Id");

                    b.HasIndex(new[] { "EnrichmentStatus" }, "idx_enrichment_status");

                    b.HasIndex(new[] { "Source" }, "idx_enrichment_source");

                    b.HasIndex(new[] { "TrackId" }, "idx_enrichment_track");

                    // Queries on FeatureKind and status use this index. FeatureKind defaults to
                    // "source_enrichment".
                    b.HasIndex(new[] { "FeatureKind", "EnrichmentStatus" }, "idx_enrichment_feature_status");

                    b.HasIndex(new[] { "TrackId", "FeatureKind", "InputSnapshotHash" }, "idx_enrichment_track_feature_hash");

                    b.ToTable("track_metadata_enrichment", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackMood", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("Confidence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(100);

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("Mood")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .HasColumnType("TEXT");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "TrackId" }, "idx_track_moods_track");

                    // Same rule as for genres: nullable Source means rows with a null source do
                    // not collide with each other.
                    b.HasIndex("TrackId", "Mood", "Source")
                        .IsUnique();

                    b.ToTable("track_moods", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackProcessingStatus", b =>
                {
                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("AcoustIdFetchedAt")
                        .HasColumnType("TEXT");

                    b.Property<double?>("AcoustIdScore")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("AcousticBrainzFetchedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AudioDbFetchedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<int>("EnrichmentAttemptCount")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("FileExists")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<string>("FileHash")
                        .HasColumnType("TEXT");

                    b.Property<bool>("HasAcoustIdData")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("HasAcousticBrainzData")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("HasAudioDbData")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("HasDiscogsData")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("HasGeniusData")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("HasLastFmData")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("HasMusicBrainzData")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<DateTime?>("LastVerifiedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("MusicBrainzFetchedAt")
                        .HasColumnType("TEXT");

                    // Capped at 36 characters, the length of a hyphenated UUID string.
                    b.Property<string>("MusicBrainzId")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    b.Property<bool>("SimilaritiesComputed")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<DateTime?>("SimilaritiesComputedAt")
                        .HasColumnType("TEXT");

                    b.Property<int?>("TagExtractorVersion")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // The key is TrackId itself, with no separate Id column; see the one-to-one
                    // relationship with Track.
                    b.HasKey("TrackId");

                    // TrackId is already the primary key, so this index covers the same column
                    // again.
                    b.HasIndex(new[] { "TrackId" }, "idx_processing_status_track");

                    b.ToTable("track_processing_status", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackProductionStyle", b =>
                {
                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("ProductionQuality")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ProductionStyle")
                        .HasColumnType("TEXT");

                    // Keyed by TrackId, so each track has at most one production style row.
                    b.HasKey("TrackId");

                    b.ToTable("track_production_style", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackSubgenre", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("Confidence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(100);

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("Source")
                        .HasColumnType("TEXT");

                    b.Property<string>("Subgenre")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "TrackId" }, "idx_track_subgenres_track");

                    // Same rule as for genres: nullable Source means rows with a null source do
                    // not collide with each other.
                    b.HasIndex("TrackId", "Subgenre", "Source")
                        .IsUnique();

                    b.ToTable("track_subgenres", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackTheme", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("Confidence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(100);

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("Source")
                        .HasColumnType("TEXT");

                    b.Property<string>("Theme")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex(new[] { "TrackId" }, "idx_track_themes_track");

                    // Same rule as for genres: nullable Source means rows with a null source do
                    // not collide with each other.
                    b.HasIndex("TrackId", "Theme", "Source")
                        .IsUnique();

                    b.ToTable("track_themes", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackVocalCharacteristics", b =>
                {
                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PrimaryVocalist")
                        .HasColumnType("TEXT");

                    b.Property<string>("VocalGender")
                        .HasColumnType("TEXT");

                    b.Property<int?>("VocalProminence")
                        .HasColumnType("INTEGER");

                    b.Property<string>("VocalStyle")
                        .HasColumnType("TEXT");

                    // Keyed by TrackId, so each track has at most one vocal characteristics row.
                    b.HasKey("TrackId");

                    b.ToTable("track_vocal_characteristics", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.UserPreferences", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiBatchInterBatchDelayMs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiBatchSize")
                        .HasColumnType("INTEGER");

                    // Cap periods are required text and have no column default. The seed sets
                    // every provider to "monthly".
                    b.Property<string>("AiCallCapPeriodAnthropicApi")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AiCallCapPeriodAnthropicCli")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AiCallCapPeriodCopilotCli")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AiCallCapPeriodGeminiApi")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AiCallCapPeriodGeminiCli")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AiCallCapPeriodOllama")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AiCallCapPeriodOpenAiCompatible")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("AiDailyTokenCapAnthropicApi")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiDailyTokenCapAnthropicCli")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiDailyTokenCapCopilotCli")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiDailyTokenCapGeminiApi")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiDailyTokenCapGeminiCli")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiDailyTokenCapOllama")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiDailyTokenCapOpenAiCompatible")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiMaxConcurrency")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("AiMetadataSuggestInstruments")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<bool>("AiMetadataSuggestMoods")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<bool>("AiMetadataSuggestThemes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<int>("AiMonthlyCallCapAnthropicApi")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiMonthlyCallCapAnthropicCli")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiMonthlyCallCapCopilotCli")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiMonthlyCallCapGeminiApi")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiMonthlyCallCapGeminiCli")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiMonthlyCallCapOllama")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiMonthlyCallCapOpenAiCompatible")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AiProcessingScheduleMode")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AiProcessingWindowEnd")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AiProcessingWindowStart")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("AiRpmCapAnthropicApi")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiRpmCapAnthropicCli")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiRpmCapCopilotCli")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiRpmCapGeminiApi")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiRpmCapGeminiCli")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiRpmCapOllama")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiRpmCapOpenAiCompatible")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AiSummaryTimeoutSeconds")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AnthropicApiModel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AnthropicCliModel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int?>("AudioBufferCount")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("AudioBufferLatencyMs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AudioOutputChannels")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AudioOutputDeviceId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("AudioOutputExclusive")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AutomatedDatabaseBackupDayOfMonth")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    b.Property<int>("AutomatedDatabaseBackupDayOfWeek")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<string>("AutomatedDatabaseBackupFolder")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AutomatedDatabaseBackupLastRunUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("AutomatedDatabaseBackupRotationCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(7);

                    // Backup schedule defaults: "weekly", at "02:00", keeping 7 rotations, on
                    // day-of-week 0 and day-of-month 1.
                    b.Property<string>("AutomatedDatabaseBackupSchedule")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("weekly");

                    b.Property<DateTime?>("AutomatedDatabaseBackupScheduleAnchorUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("AutomatedDatabaseBackupTime")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("02:00");

                    b.Property<bool>("CloseToTray")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CopilotCliModel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<int>("DefaultCrossfadeDurationMs")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(5000);

                    b.Property<bool>("DefaultCrossfadeEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("DefaultOrganizationBasePath")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultOrganizationTemplate")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultRepeatMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("off");

                    b.Property<bool>("DefaultShuffle")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("DefaultTrackTransition")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("Silent");

                    b.Property<bool>("DownloadArtworkFromExternalSources")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("EnableAiMetadataSuggestions")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("EnableAutomatedDatabaseBackups")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("EnableLastFmScrobbling")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("EnableMetadataAutoAccept")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<bool>("EnableSemanticSearch")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("EnableStartupUpdateChecks")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<DateTime?>("EnrichmentRescanLastRunUtc")
                        .HasColumnType("TEXT");

                    // Required with no column default. Its value comes from the seed, "manual" at
                    // "03:00".
                    b.Property<string>("EnrichmentRescanSchedule")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EnrichmentRescanScheduleAnchorUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("EnrichmentRescanTime")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("EqualizerSettingsJson")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ExcludeLiveTracksByDefaultOnDynamicPlaylists")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("ExcludeLiveTracksByDefaultOnSpotifyImport")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("FavoritesAutoExportEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("FavoritesAutoExportPath")
                        .HasColumnType("TEXT");

                    b.Property<bool>("FavoritesExportUseRelativePaths")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("ForcedOfflineMode")
                        .HasColumnType("INTEGER");

                    b.Property<string>("GeminiApiModel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("GeminiCliModel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("LastFmUsername")
                        .HasColumnType("TEXT");

                    b.Property<string>("LibraryDatabaseLocation")
                        .HasColumnType("TEXT");

                    b.Property<bool>("MinimizeToTray")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("NotifyOnEnrichComplete")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("NotifyOnError")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("NotifyOnScanComplete")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("NotifyOnTrackChange")
                        .HasColumnType("INTEGER");

                    // The Ollama URL and model have both column defaults and seed values, and the
                    // two match.
                    b.Property<string>("OllamaBaseUrl")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("http://localhost:11434");

                    b.Property<string>("OllamaMetadataSuggestionModel")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("llama3.1:8b");

                    // Required with no column default. Its value comes only from the seed row.
                    b.Property<string>("OpenAiCompatibleBaseUrl")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OpenAiCompatibleModel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("RemoteServerAdvertiseMdns")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    // The default bind mode is "Loopback", stored as text of up to 16 characters.
                    // Together with RemoteServerEnabled defaulting to false, a fresh database does
                    // not serve remote requests.
                    b.Property<string>("RemoteServerBindMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasMaxLength(16)
                        .HasDefaultValue("Loopback");

                    b.Property<bool>("RemoteServerEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    // Nullable text of up to 1024 characters. It is unset in the seed, and
                    // RemoteServerTrustForwardedHeaders defaults to false.
                    b.Property<string>("RemoteServerForwardedHeadersKnownNetworks")
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT");

                    // The default port 5734 is set both as the column default and in the seed row.
                    b.Property<int>("RemoteServerPort")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(5734);

                    // The TLS mode is nullable and has no default, so the seeded row leaves it
                    // null. Code reading it must handle null.
                    b.Property<string>("RemoteServerTlsMode")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<bool>("RemoteServerTrustForwardedHeaders")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    // This column holds a reference of up to 128 characters, named as a reference
                    // rather than a password, alongside the certificate path. Both are nullable
                    // and unset in the seed.
                    b.Property<string>("RemoteServerUserCertPasswordRef")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("RemoteServerUserCertPath")
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReplayGainMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("off");

                    b.Property<string>("SemanticTagProvider")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("none");

                    b.Property<bool>("ShowVisualizer")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("ShowWaveform")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<int>("SidebarWidthPx")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SimilarityComputationSchedule")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("weekly");

                    b.Property<string>("SimilarityComputationTime")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("02:00");

                    // These weights have no column defaults. Their starting values come only from
                    // the seed row.
                    b.Property<double>("SimilarityWeightEra")
                        .HasColumnType("REAL");

                    b.Property<double>("SimilarityWeightGenre")
                        .HasColumnType("REAL");

                    b.Property<double>("SimilarityWeightInstrumentation")
                        .HasColumnType("REAL");

                    b.Property<double>("SimilarityWeightLyricalThemes")
                        .HasColumnType("REAL");

                    b.Property<double>("SimilarityWeightMood")
                        .HasColumnType("REAL");

                    b.Property<double>("SimilarityWeightProductionStyle")
                        .HasColumnType("REAL");

                    b.Property<double>("SimilarityWeightSubgenre")
                        .HasColumnType("REAL");

                    b.Property<double>("SimilarityWeightTempo")
                        .HasColumnType("REAL");

                    b.Property<double>("SimilarityWeightTone")
                        .HasColumnType("REAL");

                    b.Property<double>("SimilarityWeightVocalStyle")
                        .HasColumnType("REAL");

                    b.Property<string>("SkippedUpdateVersion")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int>("SpotifyOAuthPort")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("SuppressDoubleClickResetPrompt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("SuppressQueueAbandonPrompt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("SyncArtworkToMusicFolders")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("SyncArtworkToNfoFiles")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Theme")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("light");

                    b.Property<int>("TrackDisplayLimit")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<bool>("UseConfidenceAwareGeniusThemes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<bool>("UseTransientGeniusAnnotationsForThemes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<bool>("VolumeNormalizationEnabled")
                        .HasColumnType("INTEGER");

                    b.Property<double>("WindowHeight")
                        .HasColumnType("REAL");

                    b.Property<double>("WindowLeft")
                        .HasColumnType("REAL");

                    b.Property<bool>("WindowMaximized")
                        .HasColumnType("INTEGER");

                    b.Property<double>("WindowTop")
                        .HasColumnType("REAL");

                    b.Property<double>("WindowWidth")
                        .HasColumnType("REAL");

                    b.Property<bool>("WriteEnrichedMetadataToFiles")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("user_preferences", (string)null, t =>
                        {
                            // The check constraint allows only id 1, so user_preferences is a
                            // single-row table. The seed row below supplies that row, and any
                            // other insert fails at the database rather than creating a second
                            // settings record.
                            t.HasCheckConstraint("CK_user_preferences_id", "id = 1");
                        });

                    // This is the only allowed user_preferences row (see the id = 1 check).
                    // Non-nullable columns without a database default, such as AiBatchSize, get
                    // their initial values only here. A database whose row is missing cannot rely
                    // on defaults for those columns.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            AiBatchInterBatchDelayMs = 1000,
                            AiBatchSize = 25,
                            AiCallCapPeriodAnthropicApi = "monthly",
                            AiCallCapPeriodAnthropicCli = "monthly",
                            AiCallCapPeriodCopilotCli = "monthly",
                            AiCallCapPeriodGeminiApi = "monthly",
                            AiCallCapPeriodGeminiCli = "monthly",
                            AiCallCapPeriodOllama = "monthly",
                            AiCallCapPeriodOpenAiCompatible = "monthly",
                            AiDailyTokenCapAnthropicApi = 0,
                            AiDailyTokenCapAnthropicCli = 0,
                            AiDailyTokenCapCopilotCli = 0,
                            AiDailyTokenCapGeminiApi = 0,
                            AiDailyTokenCapGeminiCli = 0,
                            AiDailyTokenCapOllama = 0,
                            AiDailyTokenCapOpenAiCompatible = 0,
                            AiMaxConcurrency = 3,
                            AiMetadataSuggestInstruments = true,
                            AiMetadataSuggestMoods = true,
                            AiMetadataSuggestThemes = true,
                            AiMonthlyCallCapAnthropicApi = 0,
                            AiMonthlyCallCapAnthropicCli = 0,
                            AiMonthlyCallCapCopilotCli = 0,
                            AiMonthlyCallCapGeminiApi = 0,
                            AiMonthlyCallCapGeminiCli = 0,
                            AiMonthlyCallCapOllama = 0,
                            AiMonthlyCallCapOpenAiCompatible = 0,
                            AiProcessingScheduleMode = "continuous",
                            AiProcessingWindowEnd = "06:00",
                            AiProcessingWindowStart = "22:00",
                            AiRpmCapAnthropicApi = 0,
                            AiRpmCapAnthropicCli = 0,
                            AiRpmCapCopilotCli = 0,
                            AiRpmCapGeminiApi = 0,
                            AiRpmCapGeminiCli = 0,
                            AiRpmCapOllama = 0,
                            AiRpmCapOpenAiCompatible = 0,
                            AiSummaryTimeoutSeconds = 30,
                            AnthropicApiModel = "claude-haiku-4-5-20251001",
                            AnthropicCliModel = "",
                            AudioOutputChannels = 0,
                            AudioOutputExclusive = false,
                            AutomatedDatabaseBackupDayOfMonth = 1,
                            AutomatedDatabaseBackupDayOfWeek = 0,
                            AutomatedDatabaseBackupRotationCount = 7,
                            AutomatedDatabaseBackupSchedule = "weekly",
                            AutomatedDatabaseBackupTime = "02:00",
                            CloseToTray = false,
                            CopilotCliModel = "claude-haiku-4.5",
                            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            DefaultCrossfadeDurationMs = 5000,
                            DefaultCrossfadeEnabled = false,
                            DefaultRepeatMode = "off",
                            DefaultShuffle = false,
                            DefaultTrackTransition = "Silent",
                            DownloadArtworkFromExternalSources = false,
                            EnableAiMetadataSuggestions = false,
                            EnableAutomatedDatabaseBackups = false,
                            EnableLastFmScrobbling = false,
                            EnableMetadataAutoAccept = true,
                            EnableSemanticSearch = false,
                            EnableStartupUpdateChecks = true,
                            EnrichmentRescanSchedule = "manual",
                            EnrichmentRescanTime = "03:00",
                            ExcludeLiveTracksByDefaultOnDynamicPlaylists = false,
                            ExcludeLiveTracksByDefaultOnSpotifyImport = false,
                            FavoritesAutoExportEnabled = false,
                            FavoritesExportUseRelativePaths = false,
                            ForcedOfflineMode = false,
                            GeminiApiModel = "gemini-2.0-flash",
                            GeminiCliModel = "",
                            MinimizeToTray = false,
                            NotifyOnEnrichComplete = true,
                            NotifyOnError = true,
                            NotifyOnScanComplete = true,
                            NotifyOnTrackChange = true,
                            OllamaBaseUrl = "http://localhost:11434",
                            OllamaMetadataSuggestionModel = "llama3.1:8b",
                            OpenAiCompatibleBaseUrl = "http://localhost:1234/v1",
                            OpenAiCompatibleModel = "gpt-4o-mini",
                            RemoteServerAdvertiseMdns = true,
                            RemoteServerBindMode = "Loopback",
                            RemoteServerEnabled = false,
                            RemoteServerPort = 5734,
                            RemoteServerTrustForwardedHeaders = false,
                            ReplayGainMode = "off",
                            SemanticTagProvider = "none",
                            ShowVisualizer = false,
                            ShowWaveform = true,
                            SidebarWidthPx = 200,
                            SimilarityComputationSchedule = "weekly",
                            SimilarityComputationTime = "02:00",
                            SimilarityWeightEra = 0.11,
                            SimilarityWeightGenre = 0.14999999999999999,
                            SimilarityWeightInstrumentation = 0.1,
                            SimilarityWeightLyricalThemes = 0.10000000000000001,
                            SimilarityWeightMood = 0.13,
                            SimilarityWeightProductionStyle = 0.10000000000000001,
                            SimilarityWeightSubgenre = 0.10000000000000001,
                            SimilarityWeightTempo = 0.11,
                            SimilarityWeightTone = 0.10000000000000001,
                            SimilarityWeightVocalStyle = 0.10000000000000001,
                            SpotifyOAuthPort = 8182,
                            SuppressDoubleClickResetPrompt = false,
                            SuppressQueueAbandonPrompt = false,
                            SyncArtworkToMusicFolders = false,
                            SyncArtworkToNfoFiles = false,
                            Theme = "light",
                            TrackDisplayLimit = 5000,
                            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            UseConfidenceAwareGeniusThemes = true,
                            UseTransientGeniusAnnotationsForThemes = true,
                            VolumeNormalizationEnabled = false,
                            WindowHeight = 900.0,
                            WindowLeft = -1.0,
                            WindowMaximized = false,
                            WindowTop = -1.0,
                            WindowWidth = 1400.0,
                            WriteEnrichedMetadataToFiles = false
                        });
                });

            // From here on, relationship blocks configure foreign keys and delete behavior for the
            // entities declared above.
            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistConfig", b =>
                {
                    // One-to-one relationship: the dynamic config shares its primary key with the
                    // playlist (PlaylistId is both the key and the foreign key). Deleting the
                    // playlist removes its config.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithOne("DynamicConfig")
                        .HasForeignKey("PelvaZo.Domain.Models.DynamicPlaylistConfig", "PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistExcludedTrack", b =>
                {
                    // Exclusions are removed when either the playlist or the excluded track is
                    // deleted.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("ExcludedTracks")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistSeed", b =>
                {
                    // Seeds hang off the config, keyed by PlaylistId, which is the config's own
                    // key. Deleting a playlist therefore cascades through the config to its seeds.
                    b.HasOne("PelvaZo.Domain.Models.DynamicPlaylistConfig", "Config")
                        .WithMany("Seeds")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // A seed's track is optional. Deleting that track sets SeedTrackId to null and
                    // keeps the seed row.
                    b.HasOne("PelvaZo.Domain.Models.Track", "SeedTrack")
                        .WithMany()
                        .HasForeignKey("SeedTrackId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Config");

                    b.Navigation("SeedTrack");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.ExcludedFolder", b =>
                {
                    // Exclusions belong to one library folder and are removed with it.
                    b.HasOne("PelvaZo.Domain.Models.LibraryFolder", "LibraryFolder")
                        .WithMany()
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("LibraryFolder");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.FileOrganizationLog", b =>
                {
                    // Log rows are removed with their session or with the track they moved.
                    b.HasOne("PelvaZo.Domain.Models.FileOrganizationSession", "Session")
                        .WithMany("Logs")
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Session");

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.LearnedPlaylistPreference", b =>
                {
                    // Learned preferences are deleted with their playlist.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("LearnedPreferences")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.LibraryExpansionRecommendation", b =>
                {
                    // Recommendations are deleted with their playlist.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("LibraryExpansionRecommendations")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // A recommendation keeps its row when its sample track is deleted; only
                    // SampleTrackId is cleared.
                    b.HasOne("PelvaZo.Domain.Models.Track", "SampleTrack")
                        .WithMany()
                        .HasForeignKey("SampleTrackId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Playlist");

                    b.Navigation("SampleTrack");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlayHistory", b =>
                {
                    // Play history outlives its playlist: deleting the playlist nulls PlaylistId,
                    // while deleting the track removes the history rows.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany()
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("PlayHistories")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaybackState", b =>
                {
                    // Every pointer in the playback state is nullable and uses SetNull. Deleting
                    // the current track, playlist or session clears the reference and never
                    // deletes the single state row.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "CurrentPlaylist")
                        .WithMany()
                        .HasForeignKey("CurrentPlaylistId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("PelvaZo.Domain.Models.PlaylistSession", "CurrentPlaylistSession")
                        .WithMany()
                        .HasForeignKey("CurrentPlaylistSessionId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("PelvaZo.Domain.Models.QueueSession", "CurrentQueueSession")
                        .WithMany()
                        .HasForeignKey("CurrentQueueSessionId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("PelvaZo.Domain.Models.Track", "CurrentTrack")
                        .WithMany()
                        .HasForeignKey("CurrentTrackId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("CurrentPlaylist");

                    b.Navigation("CurrentPlaylistSession");

                    b.Navigation("CurrentQueueSession");

                    b.Navigation("CurrentTrack");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.Playlist", b =>
                {
                    // Deleting the thumbnail track leaves the playlist without a thumbnail; the
                    // playlist itself stays.
                    b.HasOne("PelvaZo.Domain.Models.Track", "ThumbnailTrack")
                        .WithMany()
                        .HasForeignKey("ThumbnailTrackId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("ThumbnailTrack");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistGenerationHistory", b =>
                {
                    // Generation history is deleted with its playlist.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("GenerationHistory")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistSession", b =>
                {
                    // Playlist sessions are deleted with their playlist.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("Sessions")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistSessionTrack", b =>
                {
                    // Session track rows go with their session or their track.
                    b.HasOne("PelvaZo.Domain.Models.PlaylistSession", "Session")
                        .WithMany("PlayedTracks")
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Session");

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistTrack", b =>
                {
                    // Playlist entries go when either the playlist or the track is deleted.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("Tracks")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.QueueItem", b =>
                {
                    // Two links to Playlist with different delete rules. Deleting a group's source
                    // playlist only nulls GroupSourcePlaylistId, but deleting the playlist in
                    // PlaylistId removes the queue item.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "GroupSourcePlaylist")
                        .WithMany()
                        .HasForeignKey("GroupSourcePlaylistId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany()
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Queue items are removed with their queue session.
                    b.HasOne("PelvaZo.Domain.Models.QueueSession", "QueueSession")
                        .WithMany("Items")
                        .HasForeignKey("QueueSessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // TrackId is optional, yet deleting a referenced track cascades and removes
                    // the queue item rather than nulling the field.
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("GroupSourcePlaylist");

                    b.Navigation("Playlist");

                    b.Navigation("QueueSession");

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.SongSimilarityCache", b =>
                {
                    // Both ends of a similarity pair cascade, so deleting either track removes the
                    // cached pair.
                    b.HasOne("PelvaZo.Domain.Models.Track", "TrackA")
                        .WithMany()
                        .HasForeignKey("TrackAId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("PelvaZo.Domain.Models.Track", "TrackB")
                        .WithMany()
                        .HasForeignKey("TrackBId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("TrackA");

                    b.Navigation("TrackB");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.SpotifyPlaylistLink", b =>
                {
                    // No navigation is named on either side, so this link is reachable only
                    // through the PlaylistId value. Deleting the playlist still removes the link.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", null)
                        .WithMany()
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.SyncLog", b =>
                {
                    // Sync log rows go with their device or their track.
                    b.HasOne("PelvaZo.Domain.Models.SyncDevice", "Device")
                        .WithMany()
                        .HasForeignKey("DeviceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Device");

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.SyncProfile", b =>
                {
                    // A profile is deleted when either its device or its playlist is deleted.
                    b.HasOne("PelvaZo.Domain.Models.SyncDevice", "Device")
                        .WithMany("Profiles")
                        .HasForeignKey("DeviceId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany()
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Device");

                    b.Navigation("Playlist");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.Track", b =>
                {
                    // Deleting a library folder cascades to its tracks. Through the track
                    // relationships below, that also removes their tags, history, playlist
                    // entries, similarity rows and sync logs.
                    b.HasOne("PelvaZo.Domain.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("Tracks")
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("LibraryFolder");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackEnricherAttempt", b =>
                {
                    // Attempt rows are removed with the track.
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("EnricherAttempts")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackGenre", b =>
                {
                    // Tag rows are deleted with the track.
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("Genres")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackInstrument", b =>
                {
                    // Tag rows are deleted with the track.
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("Instruments")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackMetadataEnrichment", b =>
                {
                    // Enrichment rows are deleted with the track.
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackMood", b =>
                {
                    // Tag rows are deleted with the track.
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("Moods")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackProcessingStatus", b =>
                {
                    // One-to-one relationship keyed by TrackId. A track has at most one processing
                    // status row, and it is deleted with the track.
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithOne("ProcessingStatus")
                        .HasForeignKey("PelvaZo.Domain.Models.TrackProcessingStatus", "TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackProductionStyle", b =>
                {
                    // One-to-one relationship keyed by TrackId. The production style row shares
                    // the track's key and is deleted with it.
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithOne("ProductionStyle")
                        .HasForeignKey("PelvaZo.Domain.Models.TrackProductionStyle", "TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackSubgenre", b =>
                {
                    // Tag rows are deleted with the track.
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("Subgenres")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackTheme", b =>
                {
                    // Tag rows are deleted with the track.
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("Themes")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackVocalCharacteristics", b =>
                {
                    // One-to-one relationship keyed by TrackId. Vocal characteristics share the
                    // track's key and are deleted with it.
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithOne("VocalCharacteristics")
                        .HasForeignKey("PelvaZo.Domain.Models.TrackVocalCharacteristics", "TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            // This block and the following ones declare the collection side of relationships
            // configured above; they add no columns.
            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistConfig", b =>
                {
                    b.Navigation("Seeds");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.FileOrganizationSession", b =>
                {
                    b.Navigation("Logs");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.LibraryFolder", b =>
                {
                    b.Navigation("Tracks");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.Playlist", b =>
                {
                    b.Navigation("DynamicConfig");

                    b.Navigation("ExcludedTracks");

                    b.Navigation("GenerationHistory");

                    b.Navigation("LearnedPreferences");

                    b.Navigation("LibraryExpansionRecommendations");

                    b.Navigation("Sessions");

                    b.Navigation("Tracks");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistSession", b =>
                {
                    b.Navigation("PlayedTracks");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.QueueSession", b =>
                {
                    b.Navigation("Items");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.SyncDevice", b =>
                {
                    b.Navigation("Profiles");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.Track", b =>
                {
                    b.Navigation("EnricherAttempts");

                    b.Navigation("Genres");

                    b.Navigation("Instruments");

                    b.Navigation("Moods");

                    b.Navigation("PlayHistories");

                    b.Navigation("ProcessingStatus");

                    b.Navigation("ProductionStyle");

                    b.Navigation("Subgenres");

                    b.Navigation("Themes");

                    b.Navigation("VocalCharacteristics");
                });
#pragma warning restore 612, 618
        }
    }
}
