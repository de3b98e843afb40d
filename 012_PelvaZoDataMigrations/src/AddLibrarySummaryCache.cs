/*
 * Adds two SQLite cache tables for summary text and gives each a unique lookup index. One table is
 * keyed by normalized artist name, normalized album title and provider; the other by normalized
 * artist name and provider. Up creates both tables before either index, because an index can only
 * be built on a table that already exists, and Down drops the two tables again. BuildTargetModel
 * then describes the whole entity model as it stands after this step: every table's columns,
 * database defaults, indexes, single-row check constraints and seed rows. It ends with the
 * relationships and their delete rules, which decide what deleting a track, playlist, session or
 * library folder removes or nulls elsewhere.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PelvaZo.Data.Migrations
{
    using System;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    /// <summary>
    /// DbContext ties this migration to PelvaZoDbContext, so it is found only when migrating that
    /// context. EF Core orders migrations by comparing their id strings, so the numeric prefix of
    /// the Migration id places this step after every migration whose id sorts lower. Once applied,
    /// the full id is written to the migrations history table and the step is skipped on later
    /// runs.
    /// </summary>
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260322030901_AddLibrarySummaryCache")]
    public class AddLibrarySummaryCache : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The album cache keeps the display and normalized forms of both names side by side,
            // and only the normalized pair takes part in the unique lookup index created below.
            // Every column is NOT NULL, so SQLite rejects an insert that lacks any name, the
            // provider, the summary or the hash. SQLite does not enforce declared TEXT lengths, so
            // the maxLength values (512, 64, 2000 and 128) describe the model only, and the
            // database stores a longer string as given.
            _ = migrationBuilder.CreateTable(
                name: "album_summary_cache",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ArtistName = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    ArtistNameNormalized = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    AlbumTitle = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    AlbumTitleNormalized = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    ProviderName = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    SummaryText = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    InputSnapshotHash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    GeneratedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                },
                constraints: table => table
                    .PrimaryKey("PK_album_summary_cache", x => x.Id));

            // Same column layout as the album cache, without the album title pair. The
            // Sqlite:Autoincrement annotation makes Id an INTEGER PRIMARY KEY AUTOINCREMENT, so
            // SQLite does not hand a deleted row's id to a later insert: with ids 1 to 3 in place
            // and row 3 deleted, the next insert gets 4, not 3. GeneratedAt and UpdatedAt take
            // CURRENT_TIMESTAMP when an insert omits them, which SQLite writes as UTC text in the
            // form YYYY-MM-DD HH:MM:SS.
            _ = migrationBuilder.CreateTable(
                name: "artist_summary_cache",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ArtistName = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    ArtistNameNormalized = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    ProviderName = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    SummaryText = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
                    InputSnapshotHash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    GeneratedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                },
                constraints: table => table
                    .PrimaryKey("PK_artist_summary_cache", x => x.Id));

            // Allows one album summary per normalized artist, normalized album and provider. With
            // a row holding ("a", "b", "p"), a second insert of ("a", "b", "p") fails with a
            // UNIQUE constraint error, while ("a", "b", "q") succeeds as another provider's
            // summary. A writer refreshing an entry must update the existing row rather than
            // insert again. Raw ArtistName and AlbumTitle are not part of the key, so two
            // spellings that share normalized values map to the same row.
            _ = migrationBuilder.CreateIndex(
                name: "idx_album_summary_cache_lookup",
                table: "album_summary_cache",
                columns: ["ArtistNameNormalized", "AlbumTitleNormalized", "ProviderName"],
                unique: true);

            // The artist cache key has only two parts, so each provider holds at most one summary
            // per normalized artist name. ("a", "p") and ("a", "q") can coexist, but a second
            // ("a", "p") insert fails. The index name matches the HasDatabaseName value given for
            // it in BuildTargetModel.
            _ = migrationBuilder.CreateIndex(
                name: "idx_artist_summary_cache_lookup",
                table: "artist_summary_cache",
                columns: ["ArtistNameNormalized", "ProviderName"],
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up. In SQLite, dropping a table also drops its indexes, so the two lookup
            // indexes need no DropIndex call of their own. Every cached summary is deleted with
            // the tables, and reapplying Up starts from empty tables. Neither table references the
            // other, so the drop order does not matter.
            _ = migrationBuilder.DropTable(
                name: "album_summary_cache");

            _ = migrationBuilder.DropTable(
                name: "artist_summary_cache");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            // Stores the EF Core product version as a model annotation; it is read by the tooling
            // and creates nothing in the database.
            _ = modelBuilder.HasAnnotation("ProductVersion", "10.0.5");

            // The album cache entity as the model sees it after this migration. Its property
            // types, lengths, required flags and SQL defaults match the CreateTable call in Up.
            // Here the properties are listed alphabetically after the key; the table's column
            // order comes from Up.
            modelBuilder.Entity("PelvaZo.Domain.Models.AlbumSummaryCacheEntry", b =>
                {
                    // ValueGeneratedOnAdd on the int key lets SQLite assign the id. While the
                    // entity's Id is still 0, EF Core leaves the column out of the INSERT and
                    // afterwards writes the new row id back into the entity.
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<string>("AlbumTitle")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("AlbumTitleNormalized")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("ArtistName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("ArtistNameNormalized")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    // A DateTime with a SQL default is marked ValueGeneratedOnAdd. An entity whose
                    // GeneratedAt still holds default(DateTime) is inserted without that column
                    // and receives the database's CURRENT_TIMESTAMP, while an explicit value is
                    // stored as given. SQLite holds the value as TEXT, not as a native date type.
                    _ = b.Property<DateTime>("GeneratedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // InputSnapshotHash is required but outside the unique key, so two rows for
                    // the same artist, album and provider cannot differ by hash alone. A new hash
                    // for an existing key has to replace the stored row's values.
                    _ = b.Property<string>("InputSnapshotHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("ProviderName")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("SummaryText")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    // SQLite column defaults apply only on INSERT, so UpdatedAt is filled
                    // automatically once. An UPDATE leaves it unchanged unless the writer sets it.
                    _ = b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.HasKey("Id");

                    // Mirrors the unique index created in Up; the database name given here is what
                    // lets the model match the index that already exists.
                    _ = b.HasIndex("ArtistNameNormalized", "AlbumTitleNormalized", "ProviderName")
                        .IsUnique()
                        .HasDatabaseName("idx_album_summary_cache_lookup");

                    // The null schema argument leaves the table unqualified, which suits SQLite
                    // since it has no schemas.
                    _ = b.ToTable("album_summary_cache", (string)null);
                });

            // The artist cache entity is identical to the album cache apart from the missing album
            // title columns; its unique key is the two-column index below.
            modelBuilder.Entity("PelvaZo.Domain.Models.ArtistSummaryCacheEntry", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<string>("ArtistName")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("ArtistNameNormalized")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    _ = b.Property<DateTime>("GeneratedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<string>("InputSnapshotHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("ProviderName")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("SummaryText")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("ArtistNameNormalized", "ProviderName")
                        .IsUnique()
                        .HasDatabaseName("idx_artist_summary_cache_lookup");

                    _ = b.ToTable("artist_summary_cache", (string)null);
                });

            // Configuration for a generated playlist. Its key is PlaylistId, with no
            // ValueGeneratedOnAdd, so the database does not assign it. The writer supplies the id
            // of an existing playlist, and the one-to-one relationship configured further down
            // makes that playlist the owner of the row.
            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistConfig", b =>
                {
                    _ = b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    // An insert that omits these columns gets the following values from the
                    // database: AlgorithmVersion 1, MinSimilarityThreshold 40, ResultLimit 100 and
                    // TopTracksThreshold 50. GenerateAiPlaylistNotes and RequireTopTracksOnly get
                    // false, stored as INTEGER 0.
                    _ = b.Property<int>("AlgorithmVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    // The schema sets no relation between the two era bounds, and either can be
                    // null on its own.
                    _ = b.Property<int?>("EraEndYear")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("EraStartYear")
                        .HasColumnType("INTEGER");

                    // The Excluded and Required list columns are nullable TEXT with no declared
                    // length or format. The schema stores whatever string, or null, the writer
                    // gives, and their inner format is not constrained here.
                    _ = b.Property<string>("ExcludedGenres")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("ExcludedInstruments")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("ExcludedMoods")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("ExcludedSubgenres")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("ExcludedTags")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("ExcludedThemes")
                        .HasColumnType("TEXT");

                    _ = b.Property<bool>("GenerateAiPlaylistNotes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<DateTime?>("LastGeneratedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<int>("MinSimilarityThreshold")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(40);

                    _ = b.Property<bool>("RequireTopTracksOnly")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<string>("RequiredGenres")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("RequiredInstruments")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("RequiredLanguage")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("RequiredMoods")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("RequiredProductionStyles")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("RequiredSubgenres")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("RequiredTags")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("RequiredThemes")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("RequiredVocalTypes")
                        .HasColumnType("TEXT");

                    _ = b.Property<int>("ResultLimit")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(100);

                    _ = b.Property<int>("TopTracksThreshold")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(50);

                    // The ten Weight columns are REAL, with these defaults: era 0.08, genre 0.15,
                    // instrumentation 0.09, lyrical 0.1, mood 0.13, production 0.08, subgenre
                    // 0.12, tempo 0.11, tone 0.14 and vocal 0.1. Each weight has a same-named
                    // per-dimension score column in the song similarity cache defined below.
                    _ = b.Property<double>("WeightEra")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.08d);

                    _ = b.Property<double>("WeightGenre")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.15d);

                    _ = b.Property<double>("WeightInstrumentation")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.09d);

                    _ = b.Property<double>("WeightLyrical")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.1d);

                    _ = b.Property<double>("WeightMood")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.13d);

                    _ = b.Property<double>("WeightProduction")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.08d);

                    _ = b.Property<double>("WeightSubgenre")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.12d);

                    _ = b.Property<double>("WeightTempo")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.11d);

                    _ = b.Property<double>("WeightTone")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.14d);

                    _ = b.Property<double>("WeightVocal")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.1d);

                    // PlaylistId is both the primary key and, through the relationship below, the
                    // foreign key to the playlist, so a playlist can have at most one config row.
                    _ = b.HasKey("PlaylistId");

                    _ = b.ToTable("dynamic_playlist_config", (string)null);
                });

            // A seed row belongs to a config, not directly to a playlist: its PlaylistId refers to
            // the config's key. With foreign keys enforced, a seed can therefore be inserted only
            // once the playlist's config row exists. SeedType is required, while SeedTrackId is
            // optional and SeedValue nullable.
            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistSeed", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("SeedTrackId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<string>("SeedType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("SeedValue")
                        .HasColumnType("TEXT");

                    _ = b.HasKey("Id");

                    // The single-column index serves lookups of all seeds for one config, and the
                    // two-column index serves those narrowed to one SeedType. Neither is unique,
                    // so a config may hold several seeds of the same type, even with equal values.
                    _ = b.HasIndex("PlaylistId")
                        .HasDatabaseName("idx_playlist_seeds_playlist");

                    // No database name is given, so EF Core applies its naming convention and
                    // calls this index IX_dynamic_playlist_seeds_SeedTrackId. The other unnamed
                    // indexes in this model are named the same way.
                    _ = b.HasIndex("SeedTrackId");

                    _ = b.HasIndex("PlaylistId", "SeedType")
                        .HasDatabaseName("idx_playlist_seeds_type");

                    _ = b.ToTable("dynamic_playlist_seeds", (string)null);
                });

            // A subfolder path recorded against a library folder; CreatedAt defaults to the insert
            // time.
            modelBuilder.Entity("PelvaZo.Domain.Models.ExcludedFolder", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<int>("LibraryFolderId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<string>("SubFolderPath")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    _ = b.HasKey("Id");

                    // One row per library folder and subfolder path. SQLite compares TEXT with the
                    // BINARY collation by default, so "Live" and "live" under the same folder
                    // count as different paths and both can be stored. A second identical pair
                    // fails the unique check.
                    _ = b.HasIndex("LibraryFolderId", "SubFolderPath")
                        .IsUnique()
                        .HasDatabaseName("idx_excluded_folders_unique");

                    _ = b.ToTable("excluded_folders", (string)null);
                });

            // Filter presets use a Guid key stored as TEXT. ValueGeneratedOnAdd on a Guid key
            // makes EF Core create the value on the client when Id is Guid.Empty, so the id comes
            // from the client, not from SQLite.
            modelBuilder.Entity("PelvaZo.Domain.Models.FilterPreset", b =>
                {
                    _ = b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    _ = b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // FilterJson is required and defaults to "{}", the empty JSON object, so a
                    // preset inserted without filters still holds parseable JSON.
                    _ = b.Property<string>("FilterJson")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("{}");

                    _ = b.Property<bool>("IsDefault")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // IsDefault defaults to false and SortOrder to 0. Nothing in the schema limits
                    // how many presets are marked default or requires distinct sort orders.
                    _ = b.Property<int>("SortOrder")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    _ = b.HasKey("Id");

                    // Preset names are unique under the BINARY collation, so "Rock" and "rock" can
                    // both exist, while a second "Rock" is rejected.
                    _ = b.HasIndex("Name")
                        .IsUnique()
                        .HasDatabaseName("idx_filter_presets_name");

                    _ = b.ToTable("filter_presets", (string)null);
                });

            // A library root folder. FolderPath is unique (index below), and IsEnabled, which
            // defaults to true, has its own index for filtering enabled folders. LastScanFileCount
            // starts at 0, and LastScannedAt stays null until written.
            modelBuilder.Entity("PelvaZo.Domain.Models.LibraryFolder", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<string>("FolderName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("FolderPath")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    _ = b.Property<bool>("IsEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    _ = b.Property<int>("LastScanFileCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    _ = b.Property<DateTime?>("LastScannedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<bool>("RescanOnStartup")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.HasKey("Id");

                    // The unique FolderPath index compares paths byte for byte. To the database,
                    // the same folder written with different letter case or a trailing separator
                    // is a distinct row.
                    _ = b.HasIndex("FolderPath")
                        .IsUnique();

                    _ = b.HasIndex("IsEnabled");

                    _ = b.ToTable("library_folders", (string)null);
                });

            // One row per metadata source, holding its enabled and down flags, priority, last
            // fetch time and last error message. The source name is unique, and the table starts
            // with seven seeded rows.
            modelBuilder.Entity("PelvaZo.Domain.Models.MetadataSourcesConfig", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<string>("FetchErrorMessage")
                        .HasColumnType("TEXT");

                    _ = b.Property<bool>("IsDown")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<bool>("IsEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    _ = b.Property<DateTime?>("LastFetchedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<int>("Priority")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(100);

                    _ = b.Property<string>("SourceName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("SourceName")
                        .IsUnique();

                    _ = b.ToTable("metadata_sources_config", (string)null);

                    // Seed rows are tracked by Id: a changed value here would show up as an update
                    // of that row in a later migration, and a removed row as a delete. The
                    // timestamps are fixed constants, so the seed comes out the same every time
                    // the model is built. The seven rows carry priorities 100, 80, 75, 70, 90, 95
                    // and 65 for ids 1 to 7. Sorting by Priority descending gives ids 1, 6, 5, 2,
                    // 3, 4, 7.
                    _ = b.HasData(
                        new
                        {
                            Id = 1,
                            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            IsDown = false,
                            IsEnabled = true,
                            Priority = 100,
                            SourceName = "musicbrainz",
                            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                        },
                        new
                        {
                            Id = 2,
                            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            IsDown = false,
                            IsEnabled = true,
                            Priority = 80,
                            SourceName = "lastfm",
                            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                        },
                        new
                        {
                            Id = 3,
                            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            IsDown = false,
                            IsEnabled = true,
                            Priority = 75,
                            SourceName = "genius",
                            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                        },
                        new
                        {
                            Id = 4,
                            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            IsDown = false,
                            IsEnabled = true,
                            Priority = 70,
                            SourceName = "discogs",
                            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                        },
                        new
                        {
                            Id = 5,
                            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            IsDown = false,
                            IsEnabled = true,
                            Priority = 90,
                            SourceName = "acousticbrainz",
                            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                        },
                        new
                        {
                            Id = 6,
                            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            IsDown = false,
                            IsEnabled = true,
                            Priority = 95,
                            SourceName = "acoustid",
                            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                        },
                        new
                        {
                            Id = 7,
                            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            IsDown = false,
                            IsEnabled = true,
                            Priority = 65,
                            SourceName = "theaudiodb",
                            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                        });
                });

            // One row per play event of a track. TrackId is required and cascades from the track.
            // PlaylistId is optional and is set to null when its playlist goes. QueueId has no
            // relationship configured, so the database does not check it against any table.
            modelBuilder.Entity("PelvaZo.Domain.Models.PlayHistory", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // PlayDurationMs and UserRatingGiven are nullable, so a play with no measured
                    // duration or no rating stores null rather than 0.
                    _ = b.Property<int?>("PlayDurationMs")
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime>("PlayedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<int?>("PlaylistId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("QueueId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("UserRatingGiven")
                        .HasColumnType("INTEGER");

                    // WasCompleted and WasSkipped both default to false and are separate columns;
                    // nothing here ties one to the other.
                    _ = b.Property<bool>("WasCompleted")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<bool>("WasSkipped")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.HasKey("Id");

                    // The date index supports range and ordering queries on PlayedAt. PlayedAt is
                    // TEXT, so ordering is textual, which for CURRENT_TIMESTAMP values in
                    // YYYY-MM-DD HH:MM:SS form matches chronological order.
                    _ = b.HasIndex("PlayedAt")
                        .HasDatabaseName("idx_play_history_date");

                    _ = b.HasIndex("PlaylistId")
                        .HasDatabaseName("idx_play_history_playlist");

                    _ = b.HasIndex("TrackId")
                        .HasDatabaseName("idx_play_history_track");

                    _ = b.ToTable("play_history", (string)null);
                });

            // The current player state, held as a single row (see the check constraint below). All
            // four foreign keys to the current playlist, session, queue session and track are
            // nullable and are set to null when their target is deleted. CurrentQueueItemId has no
            // relationship configured.
            modelBuilder.Entity("PelvaZo.Domain.Models.PlaybackState", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Crossfade length is in milliseconds, so the default of 5000 means five
                    // seconds; crossfade itself starts disabled.
                    _ = b.Property<int>("CrossfadeDurationMs")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(5000);

                    _ = b.Property<bool>("CrossfadeEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<int?>("CurrentPlaylistId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("CurrentPlaylistSessionId")
                        .HasColumnType("INTEGER");

                    // CurrentPositionMs starts at 0 and is an int, so positions up to
                    // 2,147,483,647 ms, about 24.8 days, fit.
                    _ = b.Property<int>("CurrentPositionMs")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    _ = b.Property<int?>("CurrentQueueItemId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("CurrentQueueSessionId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("CurrentTrackId")
                        .HasColumnType("INTEGER");

                    // A fresh state is paused (IsPaused true), with shuffle off and repeat mode
                    // "off".
                    _ = b.Property<bool>("IsPaused")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    _ = b.Property<DateTime>("LastUpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<string>("RepeatMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("off");

                    _ = b.Property<bool>("ShuffleEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    // Volume is a REAL defaulting to 1.0; the schema sets no range, so any double
                    // is accepted.
                    _ = b.Property<double>("Volume")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(1.0);

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("CurrentPlaylistId");

                    _ = b.HasIndex("CurrentPlaylistSessionId");

                    _ = b.HasIndex("CurrentQueueSessionId");

                    _ = b.HasIndex("CurrentTrackId");

                    // The CHECK constraint allows only id 1. The seed below inserts that row, so
                    // any further insert fails either the check (any other id) or the primary key
                    // (id 1 again), and the one row has to be updated instead. SQLite column names
                    // are case-insensitive, so "id" in the check text matches the Id column.
                    _ = b.ToTable("playback_state", (string)null, t =>
                        {
                            _ = t.HasCheckConstraint("CK_playback_state_id", "id = 1");
                        });

                    // The seed row repeats the column defaults explicitly and leaves every Current
                    // reference null, so playback starts with nothing selected.
                    _ = b.HasData(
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
                            Volume = 1.0,
                        });
                });

            // Playlists hold user-facing fields, playback progress (CurrentTrackIndex,
            // CurrentTrackPositionMs), counters and the Ai-prefixed text fields. Name and
            // PlaylistType are required, and PlaylistType has no default, so every insert must
            // supply it.
            modelBuilder.Entity("PelvaZo.Domain.Models.Playlist", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime?>("AiGeneratedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("AiGeneratedCurationHintsJson")
                        .HasColumnType("TEXT");

                    // The Ai description and provider name use the same 2000 and 64 lengths as
                    // SummaryText and ProviderName in the summary caches.
                    _ = b.Property<string>("AiGeneratedDescription")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("AiGeneratedProviderName")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // CanAutoGrow defaults to true and MaxTrackCount to 0; the schema does not
                    // relate MaxTrackCount to the number of playlist_tracks rows.
                    _ = b.Property<bool>("CanAutoGrow")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    _ = b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<int>("CurrentTrackIndex")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    _ = b.Property<int>("CurrentTrackPositionMs")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    _ = b.Property<string>("Description")
                        .HasColumnType("TEXT");

                    _ = b.Property<DateTime?>("LastPlayedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<int>("MaxTrackCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    // Name is required, but its index is not unique, so two playlists may share a
                    // name; the index only speeds name lookups and sorting.
                    _ = b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b.Property<int>("PlayCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    _ = b.Property<string>("PlaylistType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // SortOrder here is text defaulting to "original", unlike the integer
                    // SortOrder on filter presets.
                    _ = b.Property<string>("SortOrder")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("original");

                    // ThumbnailTrackId points at a track and is set to null if that track is
                    // deleted (see the relationship below). Its index spares that update a full
                    // table scan.
                    _ = b.Property<int?>("ThumbnailTrackId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("Name")
                        .HasDatabaseName("idx_playlists_name");

                    _ = b.HasIndex("PlaylistType")
                        .HasDatabaseName("idx_playlists_type");

                    _ = b.HasIndex("ThumbnailTrackId");

                    _ = b.ToTable("playlists", (string)null);
                });

            // One row per generation run of a playlist, deleted along with the playlist. The
            // minimum and maximum similarity scores are integers, while the average is a REAL, so
            // the average can keep a fraction such as 78.33 that the other two columns cannot.
            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistGenerationHistory", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // The model caps AiCurationMessage at 500, AiCurationStatus at 32 and the
                    // provider name at 64; SQLite itself does not enforce these lengths.
                    _ = b.Property<string>("AiCurationMessage")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("AiCurationProviderName")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("AiCurationStatus")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("AiGeneratedCurationHintsJson")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("AiGeneratedDescription")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    _ = b.Property<double?>("AvgSimilarityScore")
                        .HasColumnType("REAL");

                    // ConfigSnapshot is nullable text with no declared length.
                    _ = b.Property<string>("ConfigSnapshot")
                        .HasColumnType("TEXT");

                    // GeneratedAt defaults to the insert time; GenerationDurationMs and TrackCount
                    // stay null when not written.
                    _ = b.Property<DateTime>("GeneratedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<int?>("GenerationDurationMs")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("MaxSimilarityScore")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("MinSimilarityScore")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("TrackCount")
                        .HasColumnType("INTEGER");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("PlaylistId")
                        .HasDatabaseName("idx_gen_history_playlist");

                    _ = b.ToTable("playlist_generation_history", (string)null);
                });

            // A playback session over one playlist. IsActive defaults to true and StartedAt to the
            // insert time; ResetAt and ShuffleOrder stay null until set.
            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistSession", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<bool>("IsActive")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    _ = b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime?>("ResetAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("ShuffleOrder")
                        .HasColumnType("TEXT");

                    _ = b.Property<DateTime>("StartedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.HasKey("Id");

                    // Speeds finding a playlist's sessions by active flag. It is not unique, so
                    // the database does not limit how many rows share a (PlaylistId, IsActive)
                    // pair.
                    _ = b.HasIndex("PlaylistId", "IsActive")
                        .HasDatabaseName("idx_playlist_sessions_playlist");

                    _ = b.ToTable("playlist_sessions", (string)null);
                });

            // Records which tracks a session has played; PlayedAt defaults to the insert time.
            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistSessionTrack", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime>("PlayedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<int>("SessionId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("SessionId")
                        .HasDatabaseName("idx_session_tracks_session");

                    _ = b.HasIndex("TrackId");

                    // Unique per session and track. Once track 7 is recorded for session 3, a
                    // second (3, 7) insert fails, so replaying a track within the same session
                    // cannot add another row, and PlayedAt keeps the time of the first insert.
                    _ = b.HasIndex("SessionId", "TrackId")
                        .IsUnique();

                    _ = b.ToTable("playlist_session_tracks", (string)null);
                });

            // Playlist membership with an explicit position for each entry.
            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistTrack", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime>("AddedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    _ = b.Property<double?>("SimilarityScore")
                        .HasColumnType("REAL");

                    _ = b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    // UserAdded defaults to true; SimilarityScore is a nullable REAL, and AddedAt
                    // defaults to the insert time.
                    _ = b.Property<bool>("UserAdded")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("PlaylistId")
                        .HasDatabaseName("idx_playlist_tracks_playlist");

                    _ = b.HasIndex("TrackId")
                        .HasDatabaseName("idx_playlist_tracks_track");

                    // At most one track per position in a playlist. TrackId alone is not unique,
                    // so the same track may appear at several positions. Updating positions one
                    // row at a time can conflict: swapping positions 2 and 3 in place fails on the
                    // first update unless one row is first moved to a free position.
                    _ = b.HasIndex("PlaylistId", "Position")
                        .IsUnique()
                        .HasDatabaseName("idx_playlist_tracks_position");

                    _ = b.ToTable("playlist_tracks", (string)null);
                });

            // A queue entry. Only QueueSessionId and Position are required; TrackId, PlaylistId
            // and GroupSourcePlaylistId are nullable. Status is an integer defaulting to 0.
            modelBuilder.Entity("PelvaZo.Domain.Models.QueueItem", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime>("AddedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<int?>("DurationMs")
                        .HasColumnType("INTEGER");

                    // GroupName is capped at 500 in the model only, like the other declared
                    // lengths.
                    _ = b.Property<string>("GroupName")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    _ = b.Property<int?>("GroupSourcePlaylistId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("PlaylistId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int>("QueueSessionId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int>("Status")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    _ = b.Property<int?>("TrackId")
                        .HasColumnType("INTEGER");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("GroupSourcePlaylistId");

                    _ = b.HasIndex("PlaylistId");

                    _ = b.HasIndex("QueueSessionId")
                        .HasDatabaseName("idx_queue_items_session");

                    _ = b.HasIndex("TrackId");

                    // Serves a session's items filtered by Status, next to the plain session index
                    // above. Position is not in any unique index, so two items in one session can
                    // share a position.
                    _ = b.HasIndex("QueueSessionId", "Status")
                        .HasDatabaseName("idx_queue_items_status");

                    _ = b.ToTable("queue_items", (string)null);
                });

            // A queue session with its current position and its active and repeat flags. Only the
            // primary key is indexed, and the schema allows several sessions to be active at once.
            modelBuilder.Entity("PelvaZo.Domain.Models.QueueSession", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<int>("CurrentPosition")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    _ = b.Property<DateTime?>("EndedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<bool>("IsActive")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    _ = b.Property<bool>("RepeatSession")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<string>("SessionName")
                        .HasColumnType("TEXT");

                    _ = b.HasKey("Id");

                    _ = b.ToTable("queue_sessions", (string)null);
                });

            // One row per similarity computation run. Status is text defaulting to "in_progress",
            // and the counters start at 0. CompletedAt, ErrorMessage and the totals stay null
            // until written, and the Status index supports finding runs in a given state.
            modelBuilder.Entity("PelvaZo.Domain.Models.SimilarityComputationHistory", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("CacheVersionUsed")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int>("ComparisonsCompleted")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    _ = b.Property<DateTime?>("CompletedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("ErrorMessage")
                        .HasColumnType("TEXT");

                    _ = b.Property<int>("ProcessedTrackCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    _ = b.Property<DateTime>("StartedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<string>("Status")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("in_progress");

                    _ = b.Property<int?>("TotalComparisonsNeeded")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("TotalTrackCount")
                        .HasColumnType("INTEGER");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("Status")
                        .HasDatabaseName("idx_comp_history_status");

                    _ = b.ToTable("similarity_computation_history", (string)null);
                });

            // Cached similarity between two tracks, stored per cache version. Each dimension score
            // and the overall score are nullable integers, so a missing dimension stays null
            // rather than 0.
            modelBuilder.Entity("PelvaZo.Domain.Models.SongSimilarityCache", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // CacheVersion defaults to 1 when an insert omits it.
                    _ = b.Property<int>("CacheVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    _ = b.Property<DateTime>("ComputedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<int?>("EraScore")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("GenreScore")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("InstrumentationScore")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("LyricalScore")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("MoodScore")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("OverallSimilarityScore")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("ProductionScore")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("SubgenreScore")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("TempoScore")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("ToneScore")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int>("TrackAId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int>("TrackBId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("VocalScore")
                        .HasColumnType("INTEGER");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("TrackAId")
                        .HasDatabaseName("idx_similarity_track_a");

                    _ = b.HasIndex("TrackBId")
                        .HasDatabaseName("idx_similarity_track_b");

                    // One row per ordered track pair and cache version. (5, 9, 1) and (5, 9, 2)
                    // can coexist, and so can (5, 9, 1) and (9, 5, 1), because TrackAId and
                    // TrackBId are distinct columns; only an exact repeat of all three values
                    // fails.
                    _ = b.HasIndex("TrackAId", "TrackBId", "CacheVersion")
                        .IsUnique();

                    // The third column is sorted descending inside the index, so for a fixed pair,
                    // rows come out from highest to lowest overall score without a separate sort.
                    // SQLite ranks NULL below every value, so rows with a null score come last in
                    // this descending order.
                    _ = b.HasIndex("TrackAId", "TrackBId", "OverallSimilarityScore")
                        .IsDescending(false, false, true)
                        .HasDatabaseName("idx_similarity_scores");

                    _ = b.ToTable("song_similarity_cache", (string)null);
                });

            // Similarity between two tags of one type, with the provider that computed it. All
            // text columns are required, and the score is a REAL.
            modelBuilder.Entity("PelvaZo.Domain.Models.TagSemanticSimilarity", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime>("ComputedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<string>("Provider")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b.Property<double>("SimilarityScore")
                        .HasColumnType("REAL");

                    _ = b.Property<string>("Tag1")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("Tag2")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("TagType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("TagType")
                        .HasDatabaseName("idx_tag_semantic_type");

                    _ = b.HasIndex("TagType", "Tag1")
                        .HasDatabaseName("idx_tag_semantic_tag1");

                    _ = b.HasIndex("TagType", "Tag2")
                        .HasDatabaseName("idx_tag_semantic_tag2");

                    // Unique per ordered tag pair and type: ("x", "y", "mood") and ("y", "x",
                    // "mood") are different keys and may both be stored, with different scores.
                    // The tag1 and tag2 indexes lead with TagType, so lookups filter by type
                    // first.
                    _ = b.HasIndex("Tag1", "Tag2", "TagType")
                        .IsUnique()
                        .HasDatabaseName("idx_tag_semantic_unique");

                    _ = b.ToTable("tag_semantic_similarity", (string)null);
                });

            // A library track. FilePath is its only required text. Title, Artist, Album and the
            // audio descriptors such as Bpm, Brightness or Warmth are nullable, so missing tags
            // stay null.
            modelBuilder.Entity("PelvaZo.Domain.Models.Track", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<string>("Album")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("AlbumArtist")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("Artist")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("ArtworkUrl")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    _ = b.Property<int?>("Bitrate")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("Bpm")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("Brightness")
                        .HasColumnType("INTEGER");

                    // The play counters and the total play duration start at 0 on insert.
                    _ = b.Property<int>("CompletedCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    _ = b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<int?>("DiscNumber")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("DistortionLevel")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("DurationMs")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("DynamicRange")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("EnergyLevel")
                        .HasColumnType("INTEGER");

                    _ = b.Property<string>("FileFormat")
                        .HasColumnType("TEXT");

                    // FilePath is required and unique (index below). Under the default BINARY
                    // collation, paths that differ only in letter case are distinct rows.
                    _ = b.Property<string>("FilePath")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // FileSizeBytes is a long mapped to INTEGER, which SQLite stores in up to 64
                    // bits, so file sizes beyond 2 GB fit.
                    _ = b.Property<long?>("FileSizeBytes")
                        .HasColumnType("INTEGER");

                    // IsFavorite and IsHidden default to false.
                    _ = b.Property<bool>("IsFavorite")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<bool>("IsHidden")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<DateTime?>("LastPlayedAt")
                        .HasColumnType("TEXT");

                    // Every track needs a library folder, and deleting the folder deletes the
                    // track (see the relationship below).
                    _ = b.Property<int>("LibraryFolderId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<string>("MusicVideoUrl")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    _ = b.Property<int>("PlayCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    _ = b.Property<int?>("SampleRate")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int>("SkipCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    _ = b.Property<string>("Title")
                        .HasColumnType("TEXT");

                    // TotalPlayDurationMs is an int in milliseconds, so it holds at most
                    // 2,147,483,647 ms, about 24.8 days of summed play time, even though the
                    // SQLite INTEGER column itself is 64-bit.
                    _ = b.Property<int>("TotalPlayDurationMs")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    _ = b.Property<int?>("TrackNumber")
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<string>("UserNotes")
                        .HasColumnType("TEXT");

                    _ = b.Property<int?>("UserRating")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("VocalProminence")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("Warmth")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("Year")
                        .HasColumnType("INTEGER");

                    _ = b.HasKey("Id");

                    // Single-column indexes on Album, Artist, LastPlayedAt, LibraryFolderId and
                    // Year speed filtering and sorting on each of these columns.
                    _ = b.HasIndex("Album")
                        .HasDatabaseName("idx_tracks_album");

                    _ = b.HasIndex("Artist")
                        .HasDatabaseName("idx_tracks_artist");

                    _ = b.HasIndex("FilePath")
                        .IsUnique()
                        .HasDatabaseName("idx_tracks_file_path");

                    _ = b.HasIndex("LastPlayedAt")
                        .HasDatabaseName("idx_tracks_last_played");

                    _ = b.HasIndex("LibraryFolderId")
                        .HasDatabaseName("idx_tracks_library_folder");

                    _ = b.HasIndex("Year")
                        .HasDatabaseName("idx_tracks_year");

                    // The composite index can serve queries that filter on Artist alone or on
                    // Artist and Album together, since Artist is its leading column.
                    _ = b.HasIndex("Artist", "Album")
                        .HasDatabaseName("idx_tracks_artist_album");

                    // An ordinary composite index with Title leading, so it helps equality and
                    // prefix lookups that start with Title; it is not a full-text table.
                    _ = b.HasIndex("Title", "Artist", "Album")
                        .HasDatabaseName("idx_tracks_fts_search");

                    _ = b.ToTable("tracks", (string)null);
                });

            // A genre tag on a track, with its source and a confidence that defaults to 100.
            // IsPrimary defaults to false, and no constraint limits a track to one primary genre.
            modelBuilder.Entity("PelvaZo.Domain.Models.TrackGenre", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<int>("Confidence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(100);

                    _ = b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<string>("Genre")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b.Property<bool>("IsPrimary")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<string>("Source")
                        .HasColumnType("TEXT");

                    _ = b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("Genre")
                        .HasDatabaseName("idx_track_genres_genre");

                    _ = b.HasIndex("TrackId")
                        .HasDatabaseName("idx_track_genres_track");

                    // The unique key includes the nullable Source column, and SQLite treats NULLs
                    // as distinct in unique indexes, so the key binds only rows that have a
                    // source. (1, "jazz", "x") can exist once, while (1, "jazz", null) may appear
                    // more than once. The same holds for the instrument, mood, subgenre and theme
                    // tables.
                    _ = b.HasIndex("TrackId", "Genre", "Source")
                        .IsUnique();

                    _ = b.ToTable("track_genres", (string)null);
                });

            // Same shape as genres, with Instrument in place of Genre and no IsPrimary flag.
            modelBuilder.Entity("PelvaZo.Domain.Models.TrackInstrument", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<int>("Confidence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(100);

                    _ = b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<string>("Instrument")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("Source")
                        .HasColumnType("TEXT");

                    _ = b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("TrackId")
                        .HasDatabaseName("idx_track_instruments_track");

                    _ = b.HasIndex("TrackId", "Instrument", "Source")
                        .IsUnique();

                    _ = b.ToTable("track_instruments", (string)null);
                });

            // One enrichment proposal or result for a track. EnrichmentStatus defaults to
            // "pending" and FeatureKind to "source_enrichment". ProposedData, RejectionReason and
            // UserApprovedAt stay null until written, and WasAutoAccepted starts false.
            modelBuilder.Entity("PelvaZo.Domain.Models.TrackMetadataEnrichment", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<string>("EnrichmentStatus")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("pending");

                    _ = b.Property<string>("ExplanationText")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("FeatureKind")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("source_enrichment");

                    _ = b.Property<DateTime>("FetchedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // InputSnapshotHash, ProviderName and ExplanationText are optional here,
                    // unlike the required hash and provider in the summary caches.
                    _ = b.Property<string>("InputSnapshotHash")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    _ = b.Property<DateTime?>("LastCheckedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<int?>("NormalizedConfidence")
                        .HasColumnType("INTEGER");

                    _ = b.Property<string>("ProposedData")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("ProviderName")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("RejectionReason")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime?>("UserApprovedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<bool>("WasAutoAccepted")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("EnrichmentStatus")
                        .HasDatabaseName("idx_enrichment_status");

                    _ = b.HasIndex("Source")
                        .HasDatabaseName("idx_enrichment_source");

                    _ = b.HasIndex("TrackId")
                        .HasDatabaseName("idx_enrichment_track");

                    // Along with the status, source and track indexes above, these serve lookups
                    // by kind and status together and by track, kind and hash together. None of
                    // them is unique, so several rows may share the same track, kind and hash.
                    _ = b.HasIndex("FeatureKind", "EnrichmentStatus")
                        .HasDatabaseName("idx_enrichment_feature_status");

                    _ = b.HasIndex("TrackId", "FeatureKind", "InputSnapshotHash")
                        .HasDatabaseName("idx_enrichment_track_feature_hash");

                    _ = b.ToTable("track_metadata_enrichment", (string)null);
                });

            // Mood tags, with the same shape as instrument tags.
            modelBuilder.Entity("PelvaZo.Domain.Models.TrackMood", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<int>("Confidence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(100);

                    _ = b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<string>("Mood")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("Source")
                        .HasColumnType("TEXT");

                    _ = b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("TrackId")
                        .HasDatabaseName("idx_track_moods_track");

                    _ = b.HasIndex("TrackId", "Mood", "Source")
                        .IsUnique();

                    _ = b.ToTable("track_moods", (string)null);
                });

            // One processing status row per track. TrackId is both the primary key and the foreign
            // key, so the row takes the track's id rather than one from SQLite. FileExists starts
            // true and each Has...Data flag starts false; several of the flags have a nullable
            // fetched-at time alongside.
            modelBuilder.Entity("PelvaZo.Domain.Models.TrackProcessingStatus", b =>
                {
                    _ = b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime?>("AcoustIdFetchedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<double?>("AcoustIdScore")
                        .HasColumnType("REAL");

                    _ = b.Property<DateTime?>("AcousticBrainzFetchedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<DateTime?>("AudioDbFetchedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<bool>("FileExists")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    _ = b.Property<string>("FileHash")
                        .HasColumnType("TEXT");

                    _ = b.Property<bool>("HasAcoustIdData")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<bool>("HasAcousticBrainzData")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<bool>("HasAudioDbData")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<bool>("HasDiscogsData")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<bool>("HasGeniusData")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<bool>("HasLastFmData")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<bool>("HasMusicBrainzData")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<DateTime?>("LastVerifiedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<DateTime?>("MusicBrainzFetchedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("MusicBrainzId")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    // SimilaritiesComputed starts false, and SimilaritiesComputedAt stays null
                    // until set.
                    _ = b.Property<bool>("SimilaritiesComputed")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<DateTime?>("SimilaritiesComputedAt")
                        .HasColumnType("TEXT");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.HasKey("TrackId");

                    _ = b.HasIndex("TrackId")
                        .HasDatabaseName("idx_processing_status_track");

                    _ = b.ToTable("track_processing_status", (string)null);
                });

            // Optional one-to-one production details for a track, keyed by TrackId like the
            // processing status; both fields are nullable, and there are no defaults.
            modelBuilder.Entity("PelvaZo.Domain.Models.TrackProductionStyle", b =>
                {
                    _ = b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<int?>("ProductionQuality")
                        .HasColumnType("INTEGER");

                    _ = b.Property<string>("ProductionStyle")
                        .HasColumnType("TEXT");

                    _ = b.HasKey("TrackId");

                    _ = b.ToTable("track_production_style", (string)null);
                });

            // Subgenre tags, with the same shape as instrument tags.
            modelBuilder.Entity("PelvaZo.Domain.Models.TrackSubgenre", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<int>("Confidence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(100);

                    _ = b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<string>("Source")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("Subgenre")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("TrackId")
                        .HasDatabaseName("idx_track_subgenres_track");

                    _ = b.HasIndex("TrackId", "Subgenre", "Source")
                        .IsUnique();

                    _ = b.ToTable("track_subgenres", (string)null);
                });

            // Theme tags, with the same shape as instrument tags.
            modelBuilder.Entity("PelvaZo.Domain.Models.TrackTheme", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    _ = b.Property<int>("Confidence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(100);

                    _ = b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<string>("Source")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("Theme")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    _ = b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    _ = b.HasKey("Id");

                    _ = b.HasIndex("TrackId")
                        .HasDatabaseName("idx_track_themes_track");

                    _ = b.HasIndex("TrackId", "Theme", "Source")
                        .IsUnique();

                    _ = b.ToTable("track_themes", (string)null);
                });

            // Optional one-to-one vocal details keyed by TrackId; every other column is nullable.
            modelBuilder.Entity("PelvaZo.Domain.Models.TrackVocalCharacteristics", b =>
                {
                    _ = b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    _ = b.Property<string>("PrimaryVocalist")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("VocalGender")
                        .HasColumnType("TEXT");

                    _ = b.Property<int?>("VocalProminence")
                        .HasColumnType("INTEGER");

                    _ = b.Property<string>("VocalStyle")
                        .HasColumnType("TEXT");

                    _ = b.HasKey("TrackId");

                    _ = b.ToTable("track_vocal_characteristics", (string)null);
                });

            // Application settings held as a single row, enforced by the check constraint below.
            modelBuilder.Entity("PelvaZo.Domain.Models.UserPreferences", b =>
                {
                    _ = b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // The three suggestion sub-flags default to true, while
                    // EnableAiMetadataSuggestions defaults to false.
                    _ = b.Property<bool>("AiMetadataSuggestInstruments")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    _ = b.Property<bool>("AiMetadataSuggestMoods")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    _ = b.Property<bool>("AiMetadataSuggestThemes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    // Several non-nullable columns have no database default, such as
                    // AudioOutputChannels, CloseToTray, the Notify flags, SidebarWidthPx and the
                    // Window values. Every insert must carry a value for them, and the seed row
                    // below does.
                    _ = b.Property<int>("AudioOutputChannels")
                        .HasColumnType("INTEGER");

                    _ = b.Property<string>("AudioOutputDeviceId")
                        .HasColumnType("TEXT");

                    _ = b.Property<bool>("AudioOutputExclusive")
                        .HasColumnType("INTEGER");

                    _ = b.Property<bool>("CloseToTray")
                        .HasColumnType("INTEGER");

                    _ = b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    _ = b.Property<int>("DefaultCrossfadeDurationMs")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(5000);

                    _ = b.Property<bool>("DefaultCrossfadeEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<string>("DefaultRepeatMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("off");

                    _ = b.Property<bool>("DefaultShuffle")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<bool>("DownloadArtworkFromExternalSources")
                        .HasColumnType("INTEGER");

                    _ = b.Property<bool>("EnableAiMetadataSuggestions")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<bool>("EnableLastFmScrobbling")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<bool>("EnableMetadataAutoAccept")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    _ = b.Property<bool>("EnableSemanticSearch")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<string>("LastFmUsername")
                        .HasColumnType("TEXT");

                    _ = b.Property<string>("LibraryDatabaseLocation")
                        .HasColumnType("TEXT");

                    _ = b.Property<bool>("MinimizeToTray")
                        .HasColumnType("INTEGER");

                    _ = b.Property<bool>("NotifyOnEnrichComplete")
                        .HasColumnType("INTEGER");

                    _ = b.Property<bool>("NotifyOnError")
                        .HasColumnType("INTEGER");

                    _ = b.Property<bool>("NotifyOnScanComplete")
                        .HasColumnType("INTEGER");

                    _ = b.Property<bool>("NotifyOnTrackChange")
                        .HasColumnType("INTEGER");

                    // This and the next setting are required strings whose defaults are repeated
                    // in the seed row; the NOT NULL column rejects null.
                    _ = b.Property<string>("OllamaBaseUrl")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("http://localhost:11434");

                    _ = b.Property<string>("OllamaMetadataSuggestionModel")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("llama3.1:8b");

                    // SemanticTagProvider defaults to "none", and EnableSemanticSearch above
                    // defaults to false.
                    _ = b.Property<string>("SemanticTagProvider")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("none");

                    _ = b.Property<bool>("ShowVisualizer")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    _ = b.Property<bool>("ShowWaveform")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    _ = b.Property<int>("SidebarWidthPx")
                        .HasColumnType("INTEGER");

                    // The schedule and time of day are plain text, "weekly" and "02:00" by
                    // default. The schema checks neither format nor range, so whatever reads them
                    // has to parse them.
                    _ = b.Property<string>("SimilarityComputationSchedule")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("weekly");

                    _ = b.Property<string>("SimilarityComputationTime")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("02:00");

                    _ = b.Property<bool>("SuppressDoubleClickResetPrompt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    // Theme defaults to "light".
                    _ = b.Property<string>("Theme")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("light");

                    _ = b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // Window geometry is stored as REAL with no defaults; the seed row gives a
                    // width of 1400 and a height of 900.
                    _ = b.Property<double>("WindowHeight")
                        .HasColumnType("REAL");

                    _ = b.Property<double>("WindowLeft")
                        .HasColumnType("REAL");

                    _ = b.Property<bool>("WindowMaximized")
                        .HasColumnType("INTEGER");

                    _ = b.Property<double>("WindowTop")
                        .HasColumnType("REAL");

                    _ = b.Property<double>("WindowWidth")
                        .HasColumnType("REAL");

                    _ = b.Property<bool>("WriteEnrichedMetadataToFiles")
                        .HasColumnType("INTEGER");

                    _ = b.HasKey("Id");

                    // Same single-row rule as playback_state: only id 1 passes the check, and that
                    // row is seeded, so settings change by updating it.
                    _ = b.ToTable("user_preferences", (string)null, t =>
                        {
                            _ = t.HasCheckConstraint("CK_user_preferences_id", "id = 1");
                        });

                    // The seed supplies every non-nullable column, including those without a
                    // database default, such as the four Notify flags (all true) and
                    // SidebarWidthPx 200. It leaves the three nullable text settings null.
                    _ = b.HasData(
                        new
                        {
                            Id = 1,
                            AiMetadataSuggestInstruments = true,
                            AiMetadataSuggestMoods = true,
                            AiMetadataSuggestThemes = true,
                            AudioOutputChannels = 0,
                            AudioOutputExclusive = false,
                            CloseToTray = false,
                            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            DefaultCrossfadeDurationMs = 5000,
                            DefaultCrossfadeEnabled = false,
                            DefaultRepeatMode = "off",
                            DefaultShuffle = false,
                            DownloadArtworkFromExternalSources = false,
                            EnableAiMetadataSuggestions = false,
                            EnableLastFmScrobbling = false,
                            EnableMetadataAutoAccept = true,
                            EnableSemanticSearch = false,
                            MinimizeToTray = false,
                            NotifyOnEnrichComplete = true,
                            NotifyOnError = true,
                            NotifyOnScanComplete = true,
                            NotifyOnTrackChange = true,
                            OllamaBaseUrl = "http://localhost:11434",
                            OllamaMetadataSuggestionModel = "llama3.1:8b",
                            SemanticTagProvider = "none",
                            ShowVisualizer = false,
                            ShowWaveform = true,
                            SidebarWidthPx = 200,
                            SimilarityComputationSchedule = "weekly",
                            SimilarityComputationTime = "02:00",
                            SuppressDoubleClickResetPrompt = false,
                            Theme = "light",
                            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            WindowHeight = 900.0,
                            WindowLeft = -1.0,
                            WindowMaximized = false,
                            WindowTop = -1.0,
                            WindowWidth = 1400.0,
                            WriteEnrichedMetadataToFiles = false,
                        });
                });

            // From here on, the same entity types are configured again to add relationships. EF
            // Core merges repeated Entity calls for one type, so keeping relationships apart from
            // properties does not change the model.
            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistConfig", b =>
                {
                    // One-to-one between a playlist and its config, with the foreign key on the
                    // config side. Deleting a playlist deletes its config, and that delete
                    // cascades to the config's seeds, so removing playlist 4 also removes every
                    // seed whose PlaylistId is 4.
                    _ = b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithOne("DynamicConfig")
                        .HasForeignKey("PelvaZo.Domain.Models.DynamicPlaylistConfig", "PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Playlist");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistSeed", b =>
                {
                    // Seeds require a config and are deleted with it; Seeds is the matching
                    // collection on the config.
                    _ = b.HasOne("PelvaZo.Domain.Models.DynamicPlaylistConfig", "Config")
                        .WithMany("Seeds")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // A seed that names a track survives that track's deletion: SeedTrackId is set
                    // to null, while SeedType and SeedValue stay.
                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "SeedTrack")
                        .WithMany()
                        .HasForeignKey("SeedTrackId")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.Navigation("Config");

                    _ = b.Navigation("SeedTrack");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.ExcludedFolder", b =>
                {
                    // Excluded subfolders are deleted with their library folder; LibraryFolder has
                    // no inverse collection for them.
                    _ = b.HasOne("PelvaZo.Domain.Models.LibraryFolder", "LibraryFolder")
                        .WithMany()
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("LibraryFolder");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlayHistory", b =>
                {
                    // Deleting a playlist keeps its play history but sets PlaylistId to null.
                    // Deleting a track removes all of its history rows through the required
                    // cascade below.
                    _ = b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany()
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("PlayHistories")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Playlist");

                    _ = b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaybackState", b =>
                {
                    // All four current references are optional and are set to null when their
                    // target is deleted, so the single playback row stays and only loses the
                    // pointer. For example, deleting the current track leaves CurrentTrackId null,
                    // with the position and flags unchanged.
                    _ = b.HasOne("PelvaZo.Domain.Models.Playlist", "CurrentPlaylist")
                        .WithMany()
                        .HasForeignKey("CurrentPlaylistId")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.HasOne("PelvaZo.Domain.Models.PlaylistSession", "CurrentPlaylistSession")
                        .WithMany()
                        .HasForeignKey("CurrentPlaylistSessionId")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.HasOne("PelvaZo.Domain.Models.QueueSession", "CurrentQueueSession")
                        .WithMany()
                        .HasForeignKey("CurrentQueueSessionId")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "CurrentTrack")
                        .WithMany()
                        .HasForeignKey("CurrentTrackId")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.Navigation("CurrentPlaylist");

                    _ = b.Navigation("CurrentPlaylistSession");

                    _ = b.Navigation("CurrentQueueSession");

                    _ = b.Navigation("CurrentTrack");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.Playlist", b =>
                {
                    // The thumbnail reference is optional: deleting that track clears
                    // ThumbnailTrackId and keeps the playlist.
                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "ThumbnailTrack")
                        .WithMany()
                        .HasForeignKey("ThumbnailTrackId")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.Navigation("ThumbnailTrack");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistGenerationHistory", b =>
                {
                    // Generation history rows belong to a playlist and are deleted with it.
                    _ = b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("GenerationHistory")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Playlist");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistSession", b =>
                {
                    // Sessions are deleted with their playlist, and each session delete cascades
                    // to its played-track rows. A playback_state row pointing at a removed session
                    // has CurrentPlaylistSessionId set to null.
                    _ = b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("Sessions")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Playlist");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistSessionTrack", b =>
                {
                    // Played-track rows require their session.
                    _ = b.HasOne("PelvaZo.Domain.Models.PlaylistSession", "Session")
                        .WithMany("PlayedTracks")
                        .HasForeignKey("SessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Played-track rows also go when their track is deleted, so a track can drop
                    // out of a session's history without the session row itself changing.
                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Session");

                    _ = b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistTrack", b =>
                {
                    // Playlist membership rows are deleted with the playlist.
                    _ = b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("Tracks")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Deleting a track deletes its membership rows in every playlist. The database
                    // does not renumber the remaining positions: with tracks at positions 0, 1 and
                    // 2 and the middle one deleted, positions 0 and 2 remain.
                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Playlist");

                    _ = b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.QueueItem", b =>
                {
                    // The two playlist references behave differently on delete. An item whose
                    // PlaylistId names the deleted playlist is deleted, while an item that names
                    // it only as GroupSourcePlaylistId stays, with that column set to null.
                    // Neither reference is required, so an item may have both null.
                    _ = b.HasOne("PelvaZo.Domain.Models.Playlist", "GroupSourcePlaylist")
                        .WithMany()
                        .HasForeignKey("GroupSourcePlaylistId")
                        .OnDelete(DeleteBehavior.SetNull);

                    _ = b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany()
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // Queue items require a queue session and are deleted with it.
                    _ = b.HasOne("PelvaZo.Domain.Models.QueueSession", "QueueSession")
                        .WithMany("Items")
                        .HasForeignKey("QueueSessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // TrackId is optional, but when it is set, deleting the track deletes the
                    // queue item.
                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade);

                    _ = b.Navigation("GroupSourcePlaylist");

                    _ = b.Navigation("Playlist");

                    _ = b.Navigation("QueueSession");

                    _ = b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.SongSimilarityCache", b =>
                {
                    // Both track references cascade, so deleting a track removes every cached pair
                    // it appears in, as TrackA or as TrackB, across all cache versions.
                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "TrackA")
                        .WithMany()
                        .HasForeignKey("TrackAId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "TrackB")
                        .WithMany()
                        .HasForeignKey("TrackBId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("TrackA");

                    _ = b.Navigation("TrackB");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.Track", b =>
                {
                    // Deleting a library folder deletes its excluded subfolders and its tracks.
                    // Each track delete cascades to that track's history, memberships, session
                    // rows, queue items, similarity rows, tags, enrichment rows and one-to-one
                    // detail rows. Seeds, playback state and playlist thumbnails that point at
                    // those tracks get null references instead.
                    _ = b.HasOne("PelvaZo.Domain.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("Tracks")
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("LibraryFolder");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackGenre", b =>
                {
                    // Genre tags are removed with their track, and Genres is the matching
                    // collection on Track. The instrument, mood, subgenre and theme relationships
                    // below follow the same pattern.
                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("Genres")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackInstrument", b =>
                {
                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("Instruments")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackMetadataEnrichment", b =>
                {
                    // Enrichment rows cascade from their track, but WithMany takes no argument
                    // here, so Track exposes no collection of them.
                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackMood", b =>
                {
                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("Moods")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackProcessingStatus", b =>
                {
                    // One-to-one with the foreign key declared on the status type, which makes its
                    // TrackId key also the reference to the track; deleting the track deletes the
                    // status row.
                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithOne("ProcessingStatus")
                        .HasForeignKey("PelvaZo.Domain.Models.TrackProcessingStatus", "TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackProductionStyle", b =>
                {
                    // Same one-to-one pattern for production style: its TrackId is key and
                    // reference, and the row goes with the track.
                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithOne("ProductionStyle")
                        .HasForeignKey("PelvaZo.Domain.Models.TrackProductionStyle", "TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackSubgenre", b =>
                {
                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("Subgenres")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackTheme", b =>
                {
                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("Themes")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackVocalCharacteristics", b =>
                {
                    // Same one-to-one pattern for vocal characteristics, deleted with the track.
                    _ = b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithOne("VocalCharacteristics")
                        .HasForeignKey("PelvaZo.Domain.Models.TrackVocalCharacteristics", "TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    _ = b.Navigation("Track");
                });

            // These last calls register the principal-side navigations of relationships already
            // declared above; they add no columns or constraints.
            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistConfig", b =>
                {
                    _ = b.Navigation("Seeds");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.LibraryFolder", b =>
                {
                    _ = b.Navigation("Tracks");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.Playlist", b =>
                {
                    _ = b.Navigation("DynamicConfig");

                    _ = b.Navigation("GenerationHistory");

                    _ = b.Navigation("Sessions");

                    _ = b.Navigation("Tracks");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistSession", b =>
                {
                    _ = b.Navigation("PlayedTracks");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.QueueSession", b =>
                {
                    _ = b.Navigation("Items");
                });

            // Track exposes nine navigations. Enrichment rows, playlist memberships, queue items,
            // session rows and similarity rows reach a track only from their own side.
            modelBuilder.Entity("PelvaZo.Domain.Models.Track", b =>
                {
                    _ = b.Navigation("Genres");

                    _ = b.Navigation("Instruments");

                    _ = b.Navigation("Moods");

                    _ = b.Navigation("PlayHistories");

                    _ = b.Navigation("ProcessingStatus");

                    _ = b.Navigation("ProductionStyle");

                    _ = b.Navigation("Subgenres");

                    _ = b.Navigation("Themes");

                    _ = b.Navigation("VocalCharacteristics");
                });
#pragma warning restore 612, 618
        }
    }
}
#pragma warning restore CA1814 // Prefer jagged arrays over multidimensional
