using System;
using PelvaZo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    partial class AddUpdatePreferences
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.5");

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

                    b.HasIndex("ArtistNameNormalized", "AlbumTitleNormalized", "ProviderName")
                        .IsUnique()
                        .HasDatabaseName("idx_album_summary_cache_lookup");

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

                    b.HasIndex("ArtistNameNormalized", "ProviderName")
                        .IsUnique()
                        .HasDatabaseName("idx_artist_summary_cache_lookup");

                    b.ToTable("artist_summary_cache", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistConfig", b =>
                {
                    b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AlgorithmVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    b.Property<int?>("EraEndYear")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("EraStartYear")
                        .HasColumnType("INTEGER");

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

                    b.Property<int>("ResultLimit")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(100);

                    b.Property<int>("TopTracksThreshold")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(50);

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

                    b.HasIndex("PlaylistId", "TrackId")
                        .IsUnique()
                        .HasDatabaseName("idx_excluded_tracks_playlist_track");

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

                    b.HasIndex("PlaylistId")
                        .HasDatabaseName("idx_playlist_seeds_playlist");

                    b.HasIndex("SeedTrackId");

                    b.HasIndex("PlaylistId", "SeedType")
                        .HasDatabaseName("idx_playlist_seeds_type");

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

                    b.HasIndex("LibraryFolderId", "SubFolderPath")
                        .IsUnique()
                        .HasDatabaseName("idx_excluded_folders_unique");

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

                    b.HasIndex("SessionId")
                        .HasDatabaseName("idx_file_org_logs_session");

                    b.HasIndex("TrackId")
                        .HasDatabaseName("idx_file_org_logs_track");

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

                    b.Property<string>("ConflictMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(20)
                        .HasColumnType("TEXT")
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

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasDatabaseName("idx_filter_presets_name");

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

                    b.Property<string>("ReviewStatus")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("pending");

                    b.Property<DateTime?>("ReviewedAt")
                        .HasColumnType("TEXT");

                    b.Property<double>("SuggestedWeight")
                        .HasColumnType("REAL");

                    b.HasKey("Id");

                    b.HasIndex("PlaylistId", "ReviewStatus")
                        .HasDatabaseName("idx_learned_playlist_preferences_playlist_status");

                    b.HasIndex("PlaylistId", "DimensionName", "InputSnapshotHash")
                        .HasDatabaseName("idx_learned_playlist_preferences_snapshot");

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

                    b.Property<string>("Reason")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("UserRemoved");

                    b.HasKey("Id");

                    b.HasIndex("FilePath")
                        .IsUnique()
                        .HasDatabaseName("idx_library_exclusions_path");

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

                    b.Property<string>("RecommendationSource")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("library-similarity");

                    b.Property<string>("RecommendationType")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReviewStatus")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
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

                    b.HasIndex("PlaylistId", "ReviewStatus")
                        .HasDatabaseName("idx_library_expansion_recommendations_playlist_status");

                    b.HasIndex("PlaylistId", "RecommendationSource", "RecommendationType", "ArtistName", "AlbumTitle", "InputSnapshotHash")
                        .HasDatabaseName("idx_library_expansion_recommendations_snapshot");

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

                    b.HasIndex("SourceName")
                        .IsUnique();

                    b.ToTable("metadata_sources_config", (string)null);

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

                    b.Property<long>("Timestamp")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Track")
                        .IsRequired()
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<int?>("TrackNumber")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Timestamp")
                        .HasDatabaseName("idx_pending_scrobbles_timestamp");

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

                    b.HasIndex("PlayedAt")
                        .HasDatabaseName("idx_play_history_date");

                    b.HasIndex("PlaylistId")
                        .HasDatabaseName("idx_play_history_playlist");

                    b.HasIndex("TrackId")
                        .HasDatabaseName("idx_play_history_track");

                    b.ToTable("play_history", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaybackState", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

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

                    b.Property<string>("RepeatMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("off");

                    b.Property<bool>("ShuffleEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<double>("Volume")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(1.0);

                    b.HasKey("Id");

                    b.HasIndex("CurrentPlaylistId");

                    b.HasIndex("CurrentPlaylistSessionId");

                    b.HasIndex("CurrentQueueSessionId");

                    b.HasIndex("CurrentTrackId");

                    b.ToTable("playback_state", (string)null, t =>
                        {
                            t.HasCheckConstraint("CK_playback_state_id", "id = 1");
                        });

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

                    b.HasIndex("Name")
                        .HasDatabaseName("idx_playlists_name");

                    b.HasIndex("PlaylistType")
                        .HasDatabaseName("idx_playlists_type");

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

                    b.HasIndex("PlaylistId")
                        .HasDatabaseName("idx_gen_history_playlist");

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

                    b.HasIndex("PlaylistId", "IsActive")
                        .HasDatabaseName("idx_playlist_sessions_playlist");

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

                    b.HasIndex("SessionId")
                        .HasDatabaseName("idx_session_tracks_session");

                    b.HasIndex("TrackId");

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

                    b.HasIndex("PlaylistId")
                        .HasDatabaseName("idx_playlist_tracks_playlist");

                    b.HasIndex("TrackId")
                        .HasDatabaseName("idx_playlist_tracks_track");

                    b.HasIndex("PlaylistId", "Position")
                        .IsUnique()
                        .HasDatabaseName("idx_playlist_tracks_position");

                    b.HasIndex("PlaylistId", "TrackId")
                        .IsUnique()
                        .HasDatabaseName("idx_playlist_tracks_unique_track");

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

                    b.HasIndex("QueueSessionId")
                        .HasDatabaseName("idx_queue_items_session");

                    b.HasIndex("TrackId");

                    b.HasIndex("QueueSessionId", "Status")
                        .HasDatabaseName("idx_queue_items_status");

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

                    b.HasIndex("Status")
                        .HasDatabaseName("idx_comp_history_status");

                    b.ToTable("similarity_computation_history", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.SongSimilarityCache", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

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

                    b.HasIndex("TrackAId")
                        .HasDatabaseName("idx_similarity_track_a");

                    b.HasIndex("TrackBId")
                        .HasDatabaseName("idx_similarity_track_b");

                    b.HasIndex("TrackAId", "TrackBId", "CacheVersion")
                        .IsUnique();

                    b.HasIndex("TrackAId", "TrackBId", "OverallSimilarityScore")
                        .IsDescending(false, false, true)
                        .HasDatabaseName("idx_similarity_scores");

                    b.ToTable("song_similarity_cache", (string)null);
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.SyncDevice", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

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

                    b.HasIndex("Name")
                        .IsUnique()
                        .HasDatabaseName("idx_sync_devices_name");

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

                    b.HasIndex("DeviceId")
                        .HasDatabaseName("idx_sync_logs_device");

                    b.HasIndex("TrackId");

                    b.HasIndex("DeviceId", "TrackId")
                        .HasDatabaseName("idx_sync_logs_device_track");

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

                    b.HasIndex("DeviceId", "PlaylistId")
                        .IsUnique()
                        .HasDatabaseName("idx_sync_profiles_device_playlist");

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

                    b.HasIndex("TagType", "CanonicalValueNormalized")
                        .HasDatabaseName("idx_tag_normalization_canonical");

                    b.HasIndex("TagType", "RawValueNormalized")
                        .IsUnique()
                        .HasDatabaseName("idx_tag_normalization_lookup");

                    b.ToTable("tag_normalization_mappings", (string)null);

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

                    b.HasIndex("TagType")
                        .HasDatabaseName("idx_tag_semantic_type");

                    b.HasIndex("TagType", "Tag1")
                        .HasDatabaseName("idx_tag_semantic_tag1");

                    b.HasIndex("TagType", "Tag2")
                        .HasDatabaseName("idx_tag_semantic_tag2");

                    b.HasIndex("Tag1", "Tag2", "TagType")
                        .IsUnique()
                        .HasDatabaseName("idx_tag_semantic_unique");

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

                    b.HasIndex("Album")
                        .HasDatabaseName("idx_tracks_album");

                    b.HasIndex("Artist")
                        .HasDatabaseName("idx_tracks_artist");

                    b.HasIndex("FilePath")
                        .IsUnique()
                        .HasDatabaseName("idx_tracks_file_path");

                    b.HasIndex("LastPlayedAt")
                        .HasDatabaseName("idx_tracks_last_played");

                    b.HasIndex("LibraryFolderId")
                        .HasDatabaseName("idx_tracks_library_folder");

                    b.HasIndex("Year")
                        .HasDatabaseName("idx_tracks_year");

                    b.HasIndex("Artist", "Album")
                        .HasDatabaseName("idx_tracks_artist_album");

                    b.HasIndex("Title", "Artist", "Album")
                        .HasDatabaseName("idx_tracks_fts_search");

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

                    b.HasIndex("IsPermanentFailure")
                        .HasDatabaseName("idx_enricher_attempt_permanent");

                    b.HasIndex("TrackId", "SourceName")
                        .IsUnique()
                        .HasDatabaseName("idx_enricher_attempt_track_source");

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

                    b.HasIndex("Genre")
                        .HasDatabaseName("idx_track_genres_genre");

                    b.HasIndex("TrackId")
                        .HasDatabaseName("idx_track_genres_track");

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

                    b.HasIndex("TrackId")
                        .HasDatabaseName("idx_track_instruments_track");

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

                    b.HasIndex("EnrichmentStatus")
                        .HasDatabaseName("idx_enrichment_status");

                    b.HasIndex("Source")
                        .HasDatabaseName("idx_enrichment_source");

                    b.HasIndex("TrackId")
                        .HasDatabaseName("idx_enrichment_track");

                    b.HasIndex("FeatureKind", "EnrichmentStatus")
                        .HasDatabaseName("idx_enrichment_feature_status");

                    b.HasIndex("TrackId", "FeatureKind", "InputSnapshotHash")
                        .HasDatabaseName("idx_enrichment_track_feature_hash");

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

                    b.HasIndex("TrackId")
                        .HasDatabaseName("idx_track_moods_track");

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

                    b.HasKey("TrackId");

                    b.HasIndex("TrackId")
                        .HasDatabaseName("idx_processing_status_track");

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

                    b.HasIndex("TrackId")
                        .HasDatabaseName("idx_track_subgenres_track");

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

                    b.HasIndex("TrackId")
                        .HasDatabaseName("idx_track_themes_track");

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

                    b.Property<string>("OpenAiCompatibleBaseUrl")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("OpenAiCompatibleModel")
                        .IsRequired()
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
                            t.HasCheckConstraint("CK_user_preferences_id", "id = 1");
                        });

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
                            ReplayGainMode = "off",
                            SemanticTagProvider = "none",
                            ShowVisualizer = false,
                            ShowWaveform = true,
                            SidebarWidthPx = 200,
                            SimilarityComputationSchedule = "weekly",
                            SimilarityComputationTime = "02:00",
                            SimilarityWeightEra = 0.11,
                            SimilarityWeightGenre = 0.14999999999999999,
                            SimilarityWeightInstrumentation = 0.10000000000000001,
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

            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistConfig", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithOne("DynamicConfig")
                        .HasForeignKey("PelvaZo.Domain.Models.DynamicPlaylistConfig", "PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistExcludedTrack", b =>
                {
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
                    b.HasOne("PelvaZo.Domain.Models.DynamicPlaylistConfig", "Config")
                        .WithMany("Seeds")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("PelvaZo.Domain.Models.Track", "SeedTrack")
                        .WithMany()
                        .HasForeignKey("SeedTrackId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Config");

                    b.Navigation("SeedTrack");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.ExcludedFolder", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.LibraryFolder", "LibraryFolder")
                        .WithMany()
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("LibraryFolder");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.FileOrganizationLog", b =>
                {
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
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("LearnedPreferences")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.LibraryExpansionRecommendation", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("LibraryExpansionRecommendations")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("PelvaZo.Domain.Models.Track", "SampleTrack")
                        .WithMany()
                        .HasForeignKey("SampleTrackId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Playlist");

                    b.Navigation("SampleTrack");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlayHistory", b =>
                {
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
                    b.HasOne("PelvaZo.Domain.Models.Track", "ThumbnailTrack")
                        .WithMany()
                        .HasForeignKey("ThumbnailTrackId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("ThumbnailTrack");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistGenerationHistory", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("GenerationHistory")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistSession", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("Sessions")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistSessionTrack", b =>
                {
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
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "GroupSourcePlaylist")
                        .WithMany()
                        .HasForeignKey("GroupSourcePlaylistId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany()
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("PelvaZo.Domain.Models.QueueSession", "QueueSession")
                        .WithMany("Items")
                        .HasForeignKey("QueueSessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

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

            modelBuilder.Entity("PelvaZo.Domain.Models.SyncLog", b =>
                {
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
                    b.HasOne("PelvaZo.Domain.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("Tracks")
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("LibraryFolder");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackEnricherAttempt", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("EnricherAttempts")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackGenre", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("Genres")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackInstrument", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("Instruments")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackMetadataEnrichment", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackMood", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("Moods")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackProcessingStatus", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithOne("ProcessingStatus")
                        .HasForeignKey("PelvaZo.Domain.Models.TrackProcessingStatus", "TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackProductionStyle", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithOne("ProductionStyle")
                        .HasForeignKey("PelvaZo.Domain.Models.TrackProductionStyle", "TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackSubgenre", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("Subgenres")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackTheme", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("Themes")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackVocalCharacteristics", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithOne("VocalCharacteristics")
                        .HasForeignKey("PelvaZo.Domain.Models.TrackVocalCharacteristics", "TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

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
