/*
 * Moves the SQLite schema forward. It adds four enrichment-rescan settings to the user_preferences
 * table, plus audio-buffer and prompt settings, two playback-error fields on tracks, an enrichment
 * attempt counter, and three external-detail columns on library expansion recommendations. It also
 * creates two tables: one for tracks excluded per playlist and one for enricher attempts per track
 * and source. Up adds columns before writing seed values into row 1, and creates each table before
 * its indexes. Down drops both tables and then each column Up added. BuildTargetModel describes
 * the whole model as it stands after Up, including seed rows, relationships and delete behaviors;
 * Entity Framework Core takes it as this migration's target snapshot.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260324231212_AddEnrichmentRescanSchedulePrefs")]
    public class AddEnrichmentRescanSchedulePrefs : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so the ALTER needs no default and rows already present hold null
            // afterwards. The UpdateData call further down writes an explicit null here as well,
            // and the target model's seed row leaves this property unset, so upgraded and freshly
            // created databases agree.
            migrationBuilder.AddColumn<DateTime>(
                name: "EnrichmentRescanLastRunUtc",
                table: "user_preferences",
                type: "TEXT",
                nullable: true);

            // A non-nullable TEXT column needs a default for rows that already exist, so the ALTER
            // fills them with an empty string. The UpdateData step below then replaces that empty
            // string with "manual" in row 1. The target model gives this property no default of
            // its own, so inserts made through the model have to carry a value.
            migrationBuilder.AddColumn<string>(
                name: "EnrichmentRescanSchedule",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Nullable like the last-run column; the only later write in Up is the explicit null
            // from UpdateData, so the anchor stays unset after the upgrade.
            migrationBuilder.AddColumn<DateTime>(
                name: "EnrichmentRescanScheduleAnchorUtc",
                table: "user_preferences",
                type: "TEXT",
                nullable: true);

            // Same shape as the schedule column: existing rows get an empty string when the column
            // is added, and UpdateData overwrites it with "03:00" for row 1. Without that step the
            // time would read as an empty string, which matches neither the seed nor any
            // time-of-day text.
            migrationBuilder.AddColumn<string>(
                name: "EnrichmentRescanTime",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Must run after the four AddColumn calls, because it writes to those columns. It
            // targets Id 1 alone because the check constraint on user_preferences admits no other
            // id, so this single update brings the sole row in line with the seed values the
            // target model declares. The two nulls match the nullable columns' state and leave the
            // anchor and last-run values unset; the strings are the same "manual" and "03:00" that
            // the HasData block for UserPreferences lists.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                columns: ["EnrichmentRescanLastRunUtc", "EnrichmentRescanSchedule", "EnrichmentRescanScheduleAnchorUtc", "EnrichmentRescanTime"],
                values: new object[] { null, "manual", null, "03:00" });

            // The rest of what this migration's target model adds over the previous one.
            migrationBuilder.AddColumn<int>(
                name: "AudioBufferCount",
                table: "user_preferences",
                type: "INTEGER",
                nullable: true);

            // Nullable like AudioBufferCount just above, so neither column needs a default during
            // the ALTER, and both read as null on upgraded rows and on the seeded row, which lists
            // neither.
            migrationBuilder.AddColumn<int>(
                name: "AudioBufferLatencyMs",
                table: "user_preferences",
                type: "INTEGER",
                nullable: true);

            // SQLite holds booleans as INTEGER, so the bool maps to that column type. The false
            // default fills existing rows with 0 and matches HasDefaultValue(false) in the target
            // model, so an insert that leaves the column out also stores 0.
            migrationBuilder.AddColumn<bool>(
                name: "SuppressQueueAbandonPrompt",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Added to tracks as nullable TEXT, which is how this provider stores DateTime values;
            // every existing track reads null here after the upgrade.
            migrationBuilder.AddColumn<DateTime>(
                name: "PlaybackErrorAt",
                table: "tracks",
                type: "TEXT",
                nullable: true);

            // Nullable and unbounded: neither this column nor the target model's
            // PlaybackErrorReason declares a maximum length, so any reason text is stored as
            // given.
            migrationBuilder.AddColumn<string>(
                name: "PlaybackErrorReason",
                table: "tracks",
                type: "TEXT",
                nullable: true);

            // Non-nullable with default 0, so each existing track_processing_status row starts the
            // counter at zero. The target model declares no default for EnrichmentAttemptCount, so
            // Entity Framework includes the property's value in its own inserts, and this database
            // default matters for rows written without the column, such as those present during
            // the upgrade.
            migrationBuilder.AddColumn<int>(
                name: "EnrichmentAttemptCount",
                table: "track_processing_status",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // SQLite does not enforce a length on TEXT columns, so the 300 limit lives in the
            // model metadata rather than in the stored data; it matches the target model's
            // ExternalDescriptorSummary and the SeedSummary column on the same table.
            migrationBuilder.AddColumn<string>(
                name: "ExternalDescriptorSummary",
                table: "library_expansion_recommendations",
                type: "TEXT",
                maxLength: 300,
                nullable: true);

            // Nullable with a 2000-character model limit, the same limit the model places on
            // Track.ArtworkUrl and Track.MusicVideoUrl; existing recommendations read null here.
            migrationBuilder.AddColumn<string>(
                name: "ExternalLookupUrl",
                table: "library_expansion_recommendations",
                type: "TEXT",
                maxLength: 2000,
                nullable: true);

            // Nullable with a 256-character model limit, matching ArtistName, AlbumTitle and
            // SampleTrackTitle on the same table in the target model.
            migrationBuilder.AddColumn<string>(
                name: "ExternalRecommendedTrackTitle",
                table: "library_expansion_recommendations",
                type: "TEXT",
                maxLength: 256,
                nullable: true);

            // Creates the table behind DynamicPlaylistExcludedTrack. Each row links one playlist
            // to one track, and ExcludedAt is required with no default, so whoever inserts a row
            // must supply the time. The Autoincrement annotation adds SQLite's AUTOINCREMENT to
            // Id, so ids of deleted rows are not handed out again.
            migrationBuilder.CreateTable(
                name: "dynamic_playlist_excluded_tracks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PlaylistId = table.Column<int>(type: "INTEGER", nullable: false),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: false),
                    ExcludedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The surrogate Id is the primary key; uniqueness of the playlist and track
                    // pair is enforced separately by idx_excluded_tracks_playlist_track, created
                    // after the table.
                    table.PrimaryKey("PK_dynamic_playlist_excluded_tracks", x => x.Id);
                    // Deleting a playlist deletes its exclusion rows through ON DELETE CASCADE,
                    // matching DeleteBehavior.Cascade on the Playlist relationship in the target
                    // model.
                    table.ForeignKey(
                        name: "FK_dynamic_playlist_excluded_tracks_playlists_PlaylistId",
                        column: x => x.PlaylistId,
                        principalTable: "playlists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a track likewise removes it from the exclusion lists of whichever
                    // playlists name it. TrackId gets its own index below, so this cascade and
                    // lookups by track do not have to scan the table.
                    table.ForeignKey(
                        name: "FK_dynamic_playlist_excluded_tracks_tracks_TrackId",
                        column: x => x.TrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Creates the table behind TrackEnricherAttempt, holding at most one row per track and
            // source name because of the unique index created below. AttemptCount and
            // IsPermanentFailure get database defaults of 0 and false, so a row inserted without
            // them starts at zero attempts and unflagged, while LastAttemptUtc and LastError start
            // null. Id uses AUTOINCREMENT like the exclusion table.
            migrationBuilder.CreateTable(
                name: "track_enricher_attempts",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: false),
                    AttemptCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    IsPermanentFailure = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    LastAttemptUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastError = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    SourceName = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false)
                },
                constraints: table =>
                {
                    // Surrogate key; the pair of TrackId and SourceName acts as the natural key
                    // through idx_enricher_attempt_track_source.
                    table.PrimaryKey("PK_track_enricher_attempts", x => x.Id);
                    // Cascade ties attempt rows to their track, so deleting a track discards its
                    // per-source attempt history along with it.
                    table.ForeignKey(
                        name: "FK_track_enricher_attempts_tracks_TrackId",
                        column: x => x.TrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique on the pair, so inserting a second exclusion for the same playlist and track
            // fails with a constraint error. For example, excluding track 7 from playlist 3 twice
            // keeps the first row and rejects the second, so code that may repeat an exclusion has
            // to check first or handle the failure.
            migrationBuilder.CreateIndex(
                name: "idx_excluded_tracks_playlist_track",
                table: "dynamic_playlist_excluded_tracks",
                columns: new[] { "PlaylistId", "TrackId" },
                unique: true);

            // The pair index leads with PlaylistId, so it cannot serve lookups by TrackId alone;
            // this index covers those and the cascade from tracks. Its IX_ name is the one Entity
            // Framework derives for the target model's unnamed HasIndex("TrackId"), so model and
            // database agree.
            migrationBuilder.CreateIndex(
                name: "IX_dynamic_playlist_excluded_tracks_TrackId",
                table: "dynamic_playlist_excluded_tracks",
                column: "TrackId");

            // Non-unique index on the flag, so queries can pick out attempts by IsPermanentFailure
            // without reading the whole table.
            migrationBuilder.CreateIndex(
                name: "idx_enricher_attempt_permanent",
                table: "track_enricher_attempts",
                column: "IsPermanentFailure");

            // Unique on TrackId plus SourceName: for track 42 there can be one row for a given
            // source name, and an insert for a pair already present fails, so a further attempt
            // from that source has to update the existing row.
            migrationBuilder.CreateIndex(
                name: "idx_enricher_attempt_track_source",
                table: "track_enricher_attempts",
                columns: new[] { "TrackId", "SourceName" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The two new tables go first. Dropping a table also drops its indexes and foreign
            // keys, so no separate DropIndex calls are needed, and since neither table references
            // the other their order between themselves does not matter.
            migrationBuilder.DropTable(
                name: "dynamic_playlist_excluded_tracks");

            // Any recorded enricher history is lost here; running Up again recreates the table
            // empty.
            migrationBuilder.DropTable(
                name: "track_enricher_attempts");

            // Column drops follow the table drops and remove, one by one, the columns Up added,
            // taking their stored values with them.
            migrationBuilder.DropColumn(
                name: "AudioBufferCount",
                table: "user_preferences");

            // Dropped alongside AudioBufferCount; a stored latency value does not survive a later
            // Up, which adds the column back as null.
            migrationBuilder.DropColumn(
                name: "AudioBufferLatencyMs",
                table: "user_preferences");

            // Upgrading again after this drop restores the column with the false default, so a
            // suppressed prompt setting comes back as not suppressed.
            migrationBuilder.DropColumn(
                name: "SuppressQueueAbandonPrompt",
                table: "user_preferences");

            // Both playback-error columns leave tracks; the track rows themselves and their other
            // columns are kept.
            migrationBuilder.DropColumn(
                name: "PlaybackErrorAt",
                table: "tracks");

            migrationBuilder.DropColumn(
                name: "PlaybackErrorReason",
                table: "tracks");

            // Drops the attempt counter from track_processing_status, discarding counts recorded
            // since Up ran; a later Up restarts each row at 0.
            migrationBuilder.DropColumn(
                name: "EnrichmentAttemptCount",
                table: "track_processing_status");

            // The three external-detail columns leave library_expansion_recommendations together;
            // the recommendation rows remain with their earlier columns.
            migrationBuilder.DropColumn(
                name: "ExternalDescriptorSummary",
                table: "library_expansion_recommendations");

            migrationBuilder.DropColumn(
                name: "ExternalLookupUrl",
                table: "library_expansion_recommendations");

            migrationBuilder.DropColumn(
                name: "ExternalRecommendedTrackTitle",
                table: "library_expansion_recommendations");

            // The enrichment rescan columns are dropped last. The UpdateData from Up needs no
            // reverse step, because dropping these columns removes the values it wrote.
            migrationBuilder.DropColumn(
                name: "EnrichmentRescanLastRunUtc",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "EnrichmentRescanSchedule",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "EnrichmentRescanScheduleAnchorUtc",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "EnrichmentRescanTime",
                table: "user_preferences");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Stamps the target model with the product-version annotation recorded alongside it;
            // it does not change the schema.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.5");

            // Cache of summaries per album and provider. Raw and normalized names are stored side
            // by side, each capped at 512 in the model, and the unique index below keys rows on
            // the normalized names plus the provider.
            modelBuilder.Entity("PelvaZo.Domain.Models.AlbumSummaryCacheEntry", b =>
                {
                    // Integer key with ValueGeneratedOnAdd: SQLite assigns it on insert when the
                    // value is left out, and Entity Framework reads it back into the entity.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // The unique index below uses the normalized copies alone, so two rows can
                    // never share normalized names and provider even if their raw AlbumTitle
                    // spellings differ.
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

                    // GeneratedAt and UpdatedAt both default to SQLite's CURRENT_TIMESTAMP, which
                    // produces UTC text at one-second precision, whenever an insert leaves them
                    // out.
                    b.Property<DateTime>("GeneratedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // Required with a 128 limit; the same InputSnapshotHash column recurs on
                    // several cache and recommendation tables in this model, optional only on
                    // TrackMetadataEnrichment.
                    b.Property<string>("InputSnapshotHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProviderName")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // Required with a 2000-character limit in the model; as with the other TEXT
                    // columns, SQLite itself does not cut longer text.
                    b.Property<string>("SummaryText")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    // The CURRENT_TIMESTAMP default applies on insert alone; nothing in this model
                    // refreshes UpdatedAt on later writes, so code that updates a row has to set
                    // it.
                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.HasKey("Id");

                    // Unique across normalized artist, normalized album and provider: two
                    // providers may each hold a summary for the same album, but one provider gets
                    // one row per album. Storing a fresh summary for an existing triple has to
                    // update the row, and two raw spellings that normalize alike collide here.
                    b.HasIndex("ArtistNameNormalized", "AlbumTitleNormalized", "ProviderName")
                        .IsUnique()
                        .HasDatabaseName("idx_album_summary_cache_lookup");

                    // The (string)null schema argument selects the ToTable overload and leaves the
                    // table in the default schema; the same pattern recurs on every table below.
                    b.ToTable("album_summary_cache", (string)null);
                });

            // Mirrors the album summary cache without album columns; its unique lookup covers the
            // normalized artist name and the provider.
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

                    // Same CURRENT_TIMESTAMP defaults as the album cache, applied on insert when
                    // GeneratedAt or UpdatedAt is left out.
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

                    // A provider can hold one summary for a normalized artist name; a second
                    // insert for that artist and provider fails on this index rather than adding a
                    // newer row.
                    b.HasIndex("ArtistNameNormalized", "ProviderName")
                        .IsUnique()
                        .HasDatabaseName("idx_artist_summary_cache_lookup");

                    b.ToTable("artist_summary_cache", (string)null);
                });

            // Per-playlist generation settings keyed by PlaylistId itself rather than a separate
            // Id, which makes each row a one-to-one companion of a playlist, as the relationship
            // further down declares. The nullable Required and Excluded filter columns carry
            // neither defaults nor length limits in the model.
            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistConfig", b =>
                {
                    // No ValueGeneratedOnAdd here, unlike the surrogate keys elsewhere, because
                    // the key value comes from the owning playlist.
                    b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    // AlgorithmVersion defaults to 1 when an insert leaves it out.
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

                    // GenerateAiPlaylistNotes defaults to false, as do RequireTopTracksOnly below;
                    // both are stored as INTEGER 0 or 1.
                    b.Property<bool>("GenerateAiPlaylistNotes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<DateTime?>("LastGeneratedAt")
                        .HasColumnType("TEXT");

                    // An integer with default 40, unlike the REAL weights below; the similarity
                    // scores in song_similarity_cache are integers as well.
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

                    // ResultLimit defaults to 100 and TopTracksThreshold to 50 for inserts that
                    // omit them.
                    b.Property<int>("ResultLimit")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(100);

                    b.Property<int>("TopTracksThreshold")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(50);

                    // The ten Weight columns are REAL, one per dimension score column in
                    // song_similarity_cache, matched by name. Their defaults run from 0.08 to
                    // 0.15: genre is highest at 0.15, then tone at 0.14 and mood at 0.13, with era
                    // and production lowest at 0.08.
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

                    // PlaylistId serves as both primary key and foreign key to playlists.
                    b.HasKey("PlaylistId");

                    b.ToTable("dynamic_playlist_config", (string)null);
                });

            // Model side of the exclusion table created in Up; its indexes and cascades match the
            // CreateTable and CreateIndex calls there, which is what keeps the next model
            // comparison from seeing a difference.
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

                    // Left unnamed, so Entity Framework derives the
                    // IX_dynamic_playlist_excluded_tracks_TrackId name that Up creates.
                    b.HasIndex("TrackId");

                    b.HasIndex("PlaylistId", "TrackId")
                        .IsUnique()
                        .HasDatabaseName("idx_excluded_tracks_playlist_track");

                    b.ToTable("dynamic_playlist_excluded_tracks", (string)null);
                });

            // Seeds attach to a dynamic playlist's configuration: PlaylistId here points at
            // DynamicPlaylistConfig, whose key is also PlaylistId, rather than straight at
            // playlists. SeedType is required, while SeedValue and SeedTrackId are optional.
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

                    // Neither seed index is unique, so one playlist may hold several seeds of the
                    // same type.
                    b.HasIndex("PlaylistId")
                        .HasDatabaseName("idx_playlist_seeds_playlist");

                    // Index on the optional SeedTrackId, which supports the set-null update when a
                    // seed track is deleted.
                    b.HasIndex("SeedTrackId");

                    b.HasIndex("PlaylistId", "SeedType")
                        .HasDatabaseName("idx_playlist_seeds_type");

                    b.ToTable("dynamic_playlist_seeds", (string)null);
                });

            // Subfolders recorded against a library folder. The unique pair index stops the same
            // SubFolderPath being listed twice for one folder, while equal paths under two
            // different folders are allowed; under SQLite's default binary collation, paths that
            // differ in letter case or a trailing separator count as different.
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

                    // Required with a 1000-character model limit, the same limit
                    // LibraryFolder.FolderPath carries.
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

            // Keyed by a Guid stored as TEXT; with ValueGeneratedOnAdd, Entity Framework generates
            // the Guid on the client when the key is left unset.
            modelBuilder.Entity("PelvaZo.Domain.Models.FilterPreset", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // Required, yet defaults to the empty JSON object "{}" when an insert omits
                    // it.
                    b.Property<string>("FilterJson")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("{}");

                    // No index restricts IsDefault to one row, so the schema lets several presets
                    // carry true at once.
                    b.Property<bool>("IsDefault")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // An integer SortOrder defaulting to 0, unlike the text SortOrder on playlists
                    // that defaults to "original".
                    b.Property<int>("SortOrder")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.HasKey("Id");

                    // Preset names are unique across the table, so saving two presets under one
                    // name fails; under SQLite's default binary collation, names that differ in
                    // letter case are distinct.
                    b.HasIndex("Name")
                        .IsUnique()
                        .HasDatabaseName("idx_filter_presets_name");

                    b.ToTable("filter_presets", (string)null);
                });

            // Per-playlist rows pairing a current and a suggested weight for a named dimension,
            // with a review state; ReviewStatus defaults to "pending" within a 16-character limit
            // and ReviewedAt stays null until set.
            modelBuilder.Entity("PelvaZo.Domain.Models.LearnedPlaylistPreference", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // CurrentWeight and SuggestedWeight are required REAL values with no defaults,
                    // so inserts must supply both.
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

                    // The positive and negative signal counts and NormalizedConfidence each
                    // default to 0.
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
                        .HasColumnType("TEXT")
                        .HasDefaultValue("pending")
                        .HasMaxLength(16);

                    b.Property<DateTime?>("ReviewedAt")
                        .HasColumnType("TEXT");

                    b.Property<double>("SuggestedWeight")
                        .HasColumnType("REAL");

                    b.HasKey("Id");

                    // Neither index is unique, so repeated rows for the same playlist, dimension
                    // and snapshot hash are allowed at the schema level.
                    b.HasIndex("PlaylistId", "ReviewStatus")
                        .HasDatabaseName("idx_learned_playlist_preferences_playlist_status");

                    b.HasIndex("PlaylistId", "DimensionName", "InputSnapshotHash")
                        .HasDatabaseName("idx_learned_playlist_preferences_snapshot");

                    b.ToTable("learned_playlist_preferences", (string)null);
                });

            // Recommendations tied to a playlist. RecommendationSource defaults to
            // "library-similarity" and ReviewStatus to "pending"; the three External columns added
            // in Up appear here as nullable with the same limits.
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

                    // Required with a 32-character limit; the default text fits within it.
                    b.Property<string>("RecommendationSource")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("library-similarity")
                        .HasMaxLength(32);

                    b.Property<string>("RecommendationType")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReviewStatus")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("pending")
                        .HasMaxLength(16);

                    b.Property<DateTime?>("ReviewedAt")
                        .HasColumnType("TEXT");

                    // SampleTrackId is optional and is set to null, not deleted, when its track
                    // goes, per the relationship further down.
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

                    // Six-column index, not unique, so the same recommendation may be stored for
                    // several snapshot hashes or repeated for one; lookups that fix the playlist,
                    // source and type can use its leading columns.
                    b.HasIndex("PlaylistId", "RecommendationSource", "RecommendationType", "ArtistName", "AlbumTitle", "InputSnapshotHash")
                        .HasDatabaseName("idx_library_expansion_recommendations_snapshot");

                    b.ToTable("library_expansion_recommendations", (string)null);
                });

            // Roots of the music library. FolderPath is unique with a 1000-character limit, so
            // adding the same path twice fails; IsEnabled defaults to true and has its own index.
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

                    // LastScanFileCount defaults to 0 and LastScannedAt stays null until set;
                    // RescanOnStartup defaults to false.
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

            // One row per external metadata source, unique by SourceName; seven rows with Ids 1 to
            // 7 are seeded below.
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

                    // IsDown defaults to false and IsEnabled to true, matching the seeded rows
                    // except Id 5, which is seeded disabled.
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

                    // Priority defaults to 100 when omitted; the seeded rows use values from 65 to
                    // 100.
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

                    // Seed rows carry a fixed timestamp rather than relying on CURRENT_TIMESTAMP,
                    // because HasData values must be constants; a value that changed per build
                    // would make each new migration see altered seed data. Id 5 is the one seeded
                    // source with IsEnabled false. By Priority the order runs Id 1 at 100, Id 6 at
                    // 95, Id 5 at 90, Id 2 at 80, Id 3 at 75, Id 4 at 70 and Id 7 at 65.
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

            // One row per play event. TrackId is required while PlaylistId and QueueId are
            // optional; relationships are configured further down for PlaylistId and TrackId
            // alone, so QueueId is a plain integer with no foreign key.
            modelBuilder.Entity("PelvaZo.Domain.Models.PlayHistory", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int?>("PlayDurationMs")
                        .HasColumnType("INTEGER");

                    // PlayedAt defaults to the current UTC time from SQLite when the insert leaves
                    // it out.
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

                    // WasCompleted and WasSkipped both default to false, so a row inserted without
                    // them counts as neither completed nor skipped.
                    b.Property<bool>("WasCompleted")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("WasSkipped")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.HasKey("Id");

                    // Three separate single-column indexes, by play date, playlist and track.
                    b.HasIndex("PlayedAt")
                        .HasDatabaseName("idx_play_history_date");

                    b.HasIndex("PlaylistId")
                        .HasDatabaseName("idx_play_history_playlist");

                    b.HasIndex("TrackId")
                        .HasDatabaseName("idx_play_history_track");

                    b.ToTable("play_history", (string)null);
                });

            // Singleton row holding the player's current state; the check constraint below pins Id
            // to 1 and the seed creates that row.
            modelBuilder.Entity("PelvaZo.Domain.Models.PlaybackState", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // CrossfadeDurationMs defaults to 5000, the same value as
                    // UserPreferences.DefaultCrossfadeDurationMs.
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

                    // IsPaused defaults to true, and Volume below defaults to 1.0, the same values
                    // the seeded row carries.
                    b.Property<bool>("IsPaused")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<DateTime>("LastUpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // RepeatMode is required text defaulting to "off", the same default as
                    // DefaultRepeatMode in user preferences.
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

                    // The check constraint "id = 1" makes an insert with another Id fail, so code
                    // has to update row 1 rather than add rows; SQLite matches the lowercase id to
                    // the Id column because its identifiers are case-insensitive.
                    b.ToTable("playback_state", (string)null, t =>
                        {
                            t.HasCheckConstraint("CK_playback_state_id", "id = 1");
                        });

                    // Seeds the single row with the values the column defaults would give, plus a
                    // fixed LastUpdatedAt so the seed stays constant between model builds.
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

            // Core playlist row. Name and PlaylistType are required, SortOrder defaults to
            // "original", and CanAutoGrow defaults to true.
            modelBuilder.Entity("PelvaZo.Domain.Models.Playlist", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // The AiGenerated columns are all optional; the description and provider name
                    // carry 2000 and 64 limits, while the hints JSON is unbounded.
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

                    // CurrentTrackIndex, CurrentTrackPositionMs, MaxTrackCount and PlayCount each
                    // default to 0 on insert.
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

                    // Name is indexed but not unique, so two playlists can share a name, unlike
                    // filter presets.
                    b.HasIndex("Name")
                        .HasDatabaseName("idx_playlists_name");

                    b.HasIndex("PlaylistType")
                        .HasDatabaseName("idx_playlists_type");

                    // ThumbnailTrackId is indexed for the set-null update that clears it when its
                    // track is deleted.
                    b.HasIndex("ThumbnailTrackId");

                    b.ToTable("playlists", (string)null);
                });

            // Log of generation runs per playlist. The AI curation columns are optional and
            // length-capped in the model, and GeneratedAt defaults to the current UTC time.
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

                    // AvgSimilarityScore is REAL while MinSimilarityScore and MaxSimilarityScore
                    // are INTEGER, so the average can hold a fraction the bounds cannot: integer
                    // scores 70, 71 and 73 average to about 71.33, which fits here as is.
                    b.Property<double?>("AvgSimilarityScore")
                        .HasColumnType("REAL");

                    // ConfigSnapshot is unbounded text, so a whole settings snapshot fits without
                    // a model limit.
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

            // Sessions per playlist. IsActive defaults to true and the (PlaylistId, IsActive)
            // index is not unique, so the schema itself allows more than one active session for a
            // playlist.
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

                    // ShuffleOrder is free text with no length limit; ResetAt stays null until
                    // set.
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

            // Tracks played within a playlist session. The unique (SessionId, TrackId) index
            // allows one row per track per session, so playing the same track again in one session
            // needs an update or a skip rather than a second insert.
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

            // Ordered membership of tracks in playlists. The unique (PlaylistId, Position) index
            // means two rows in one playlist cannot share a position: swapping the tracks at
            // positions 2 and 5 with two direct updates fails on the first, so one row has to move
            // to an unused position first. TrackId is in no unique index, so a track may appear at
            // several positions.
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

                    // Position is required with no default, so inserts must choose it, and the
                    // unique index rejects a value already taken in that playlist.
                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<double?>("SimilarityScore")
                        .HasColumnType("REAL");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    // UserAdded defaults to true when an insert omits it; SimilarityScore above is
                    // an optional REAL.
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

                    b.ToTable("playlist_tracks", (string)null);
                });

            // Items in a queue session, ordered by Position. Unlike playlist tracks, Position here
            // has no unique index, so the database does not reject two items at one position.
            // TrackId is optional, and Status is an integer defaulting to 0.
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

                    // GroupName is optional with a 500-character limit, and GroupSourcePlaylistId
                    // links it to a playlist through a set-null relationship.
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

                    // The (QueueSessionId, Status) index serves filtering a session's items by
                    // status, while idx_queue_items_session serves session-only lookups.
                    b.HasIndex("QueueSessionId", "Status")
                        .HasDatabaseName("idx_queue_items_status");

                    b.ToTable("queue_items", (string)null);
                });

            // A queue session with IsActive defaulting to true, CurrentPosition to 0 and
            // RepeatSession to false; EndedAt stays null until set.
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

            // Run log for similarity computation. Status is required text defaulting to
            // "in_progress" and indexed; the counters default to 0, while the totals and
            // CompletedAt stay nullable.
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

            // Cached similarity between an ordered pair of tracks for a given cache version; the
            // per-dimension scores and the overall score are nullable integers.
            modelBuilder.Entity("PelvaZo.Domain.Models.SongSimilarityCache", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // CacheVersion defaults to 1 and is part of the unique key below, so rows for
                    // a new version can sit beside older ones.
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

                    // OverallSimilarityScore is nullable; SQLite orders null below any number, so
                    // in the descending index further down rows without an overall score come
                    // after scored ones.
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

                    // TrackAId has its own index as well as leading the composites, and TrackBId
                    // needs one because neither composite leads with it; it also serves the
                    // cascade from tracks on the B side.
                    b.HasIndex("TrackAId")
                        .HasDatabaseName("idx_similarity_track_a");

                    b.HasIndex("TrackBId")
                        .HasDatabaseName("idx_similarity_track_b");

                    // Unique on TrackAId, TrackBId and CacheVersion: one row per ordered pair and
                    // version. The pair (5, 9) and the pair (9, 5) are distinct keys here, so code
                    // that treats similarity as symmetric has to pick one order consistently or
                    // store both.
                    b.HasIndex("TrackAId", "TrackBId", "CacheVersion")
                        .IsUnique();

                    // IsDescending(false, false, true) stores OverallSimilarityScore in descending
                    // order within the index, so among entries with equal TrackAId and TrackBId,
                    // which differ by CacheVersion, the highest score comes first.
                    b.HasIndex("TrackAId", "TrackBId", "OverallSimilarityScore")
                        .IsDescending(false, false, true)
                        .HasDatabaseName("idx_similarity_scores");

                    b.ToTable("song_similarity_cache", (string)null);
                });

            // Maps raw tag spellings to a canonical value within a tag type. Lookups go through
            // the unique (TagType, RawValueNormalized) index, so a normalized raw spelling maps to
            // one canonical value per type.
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

                    // Provenance is required with a 64-character limit; the seeded rows all carry
                    // "built-in".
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

                    // Not unique, because many raw spellings share one canonical value: Ids 1, 2
                    // and 3 all map to "hip hop" as genres.
                    b.HasIndex("TagType", "CanonicalValueNormalized")
                        .HasDatabaseName("idx_tag_normalization_canonical");

                    // Rows 10 and 20 share the raw value "synth-pop" yet do not collide, since
                    // their TagType differs, genre against subgenre; adding another genre row for
                    // "synth-pop" would fail here.
                    b.HasIndex("TagType", "RawValueNormalized")
                        .IsUnique()
                        .HasDatabaseName("idx_tag_normalization_lookup");

                    b.ToTable("tag_normalization_mappings", (string)null);

                    // The seed uses the minimum DateTime value for both timestamps, a constant
                    // that keeps HasData stable. Ids 1 to 15 are genres, 16 to 25 subgenres and 26
                    // to 32 moods. In every seeded row the normalized raw value equals the raw
                    // value and the normalized canonical value is the canonical value in lower
                    // case; some rows map a spelling to itself, such as "hip hop" in Id 3.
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

            // Pairwise similarity between two tags of one type, scored by a named provider. The
            // unique (Tag1, Tag2, TagType) index allows one score per ordered pair and type, so
            // ("rock", "pop") and ("pop", "rock") are separate rows; Provider is not part of that
            // index, so a second provider cannot add its own score for a pair already present.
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

                    // SimilarityScore is a required REAL with no default, so inserts must supply
                    // it.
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

                    // Tag1 and Tag2 each get an index led by TagType, so lookups from either side
                    // of a pair within a type avoid a scan.
                    b.HasIndex("TagType", "Tag1")
                        .HasDatabaseName("idx_tag_semantic_tag1");

                    b.HasIndex("TagType", "Tag2")
                        .HasDatabaseName("idx_tag_semantic_tag2");

                    b.HasIndex("Tag1", "Tag2", "TagType")
                        .IsUnique()
                        .HasDatabaseName("idx_tag_semantic_unique");

                    b.ToTable("tag_semantic_similarity", (string)null);
                });

            // Central track row, one per file path. FilePath is required and uniquely indexed, so
            // a second insert for a path already stored fails; under SQLite's default binary
            // collation, paths that differ in letter case count as separate tracks.
            // LibraryFolderId is required and cascades from the folder.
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

                    // ArtworkUrl and MusicVideoUrl are optional with 2000-character model limits.
                    b.Property<string>("ArtworkUrl")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<int?>("Bitrate")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Bpm")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Brightness")
                        .HasColumnType("INTEGER");

                    // CompletedCount, PlayCount, SkipCount and TotalPlayDurationMs default to 0.
                    // TotalPlayDurationMs is a 32-bit int, whose maximum of 2147483647
                    // milliseconds is a little under 25 days of accumulated play.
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

                    // FilePath has no model length limit, unlike LibraryFolder.FolderPath at 1000.
                    b.Property<string>("FilePath")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // FileSizeBytes is the one 64-bit property on Track, so sizes beyond the
                    // 32-bit range fit.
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

                    // The two playback-error columns added in Up; both nullable, with no length
                    // limit on the reason.
                    b.Property<DateTime?>("PlaybackErrorAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("PlaybackErrorReason")
                        .HasColumnType("TEXT");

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

                    // idx_tracks_file_path is the one unique index on tracks; the others index
                    // album, artist, last-played time, folder and year, plus two composites.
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

                    // An ordinary composite index over Title, Artist and Album; it serves lookups
                    // that fix Title, or Title and Artist, because an index like this is used from
                    // its leading column, and it does not help a LIKE search with a leading
                    // wildcard.
                    b.HasIndex("Title", "Artist", "Album")
                        .HasDatabaseName("idx_tracks_fts_search");

                    b.ToTable("tracks", (string)null);
                });

            // Model side of the table created in Up: AttemptCount and IsPermanentFailure carry the
            // same defaults as the columns there, SourceName is required within 64 characters, and
            // LastError is capped at 500.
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

                    // The unique track-and-source index below compares SourceName byte for byte
                    // under SQLite's default collation, so two names differing in letter case
                    // count as different sources.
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

            // Genres attached to a track, with Confidence defaulting to 100 and an optional
            // Source. The unique (TrackId, Genre, Source) index lets two sources each report the
            // same genre; because SQLite treats nulls as distinct in unique indexes, two rows with
            // the same track and genre and a null Source are both accepted.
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

                    // IsPrimary defaults to false, and no index limits it to one row per track.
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

            // Same shape and uniqueness rule as TrackGenre, with Instrument in place of Genre and
            // no IsPrimary flag; the null-Source caveat applies here too.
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

            // Proposed metadata changes per track. EnrichmentStatus defaults to "pending" and
            // FeatureKind to "source_enrichment"; Source is required, while ProposedData and
            // RejectionReason are unbounded text. None of its five indexes is unique, so repeated
            // proposals for the same track, feature and snapshot hash are allowed.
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

                    // FetchedAt defaults to the current UTC time, while LastCheckedAt stays null
                    // until set.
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

                    // WasAutoAccepted defaults to false, and UserApprovedAt above stays null until
                    // set.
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

            // Same shape and uniqueness rule as TrackGenre, with Mood as the value column.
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

            // One-to-one status row per track, keyed by TrackId itself. It holds seven Has...Data
            // flags, all defaulting to false, and fetched-at times for four of those sources.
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

                    // EnrichmentAttemptCount, added in Up, carries no model default, unlike the
                    // flags around it; its database default of 0 comes from the AddColumn call.
                    b.Property<int>("EnrichmentAttemptCount")
                        .HasColumnType("INTEGER");

                    // FileExists defaults to true, so a row inserted without it counts the file as
                    // present.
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

                    // SimilaritiesComputed defaults to false, with SimilaritiesComputedAt left
                    // null until set.
                    b.Property<bool>("SimilaritiesComputed")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<DateTime?>("SimilaritiesComputedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.HasKey("TrackId");

                    b.HasIndex("TrackId")
                        .HasDatabaseName("idx_processing_status_track");

                    b.ToTable("track_processing_status", (string)null);
                });

            // One-to-one with a track, keyed by TrackId; both value columns are optional.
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

            // Same shape and uniqueness rule as TrackGenre, with Subgenre as the value column.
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

            // Same shape and uniqueness rule as TrackGenre, with Theme as the value column.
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

            // One-to-one with a track, keyed by TrackId. VocalProminence exists both here and on
            // tracks as separate nullable integers, and the model links neither to the other.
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

            // The single settings row, pinned to Id 1 by the check constraint below and created by
            // the seed. Properties with ValueGeneratedOnAdd and a default get it from the database
            // on insert, while several plain columns, such as the window geometry and tray flags,
            // have no default and take their seeded values.
            modelBuilder.Entity("PelvaZo.Domain.Models.UserPreferences", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // The three suggestion-scope flags default to true, while
                    // EnableAiMetadataSuggestions further down defaults to false.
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

                    // AudioBufferCount and AudioBufferLatencyMs, added in Up, are nullable and
                    // absent from the seed, so the seeded row leaves both null.
                    b.Property<int?>("AudioBufferCount")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("AudioBufferLatencyMs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("AudioOutputChannels")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AudioOutputDeviceId")
                        .HasColumnType("TEXT");

                    // AudioOutputExclusive and AudioOutputChannels have no model default; the seed
                    // sets false and 0.
                    b.Property<bool>("AudioOutputExclusive")
                        .HasColumnType("INTEGER");

                    // DayOfMonth defaults to 1, DayOfWeek to 0 and RotationCount to 7.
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

                    // The backup schedule defaults to "weekly" at "02:00", the same pair used for
                    // similarity computation further down, while the enrichment rescan is seeded
                    // as "manual" at "03:00".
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

                    // CloseToTray, MinimizeToTray and DownloadArtworkFromExternalSources have no
                    // model default, so they rely on the values written with the row, false in the
                    // seed.
                    b.Property<bool>("CloseToTray")
                        .HasColumnType("INTEGER");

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

                    b.Property<string>("DefaultRepeatMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("off");

                    b.Property<bool>("DefaultShuffle")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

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

                    // EnableMetadataAutoAccept defaults to true, unlike the other Enable flags
                    // here, which default to false.
                    b.Property<bool>("EnableMetadataAutoAccept")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<bool>("EnableSemanticSearch")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    // The four enrichment rescan properties added in Up. Schedule and Time are
                    // required with no model default, and their seeded values match the UpdateData
                    // call in Up, which keeps an upgraded row and a freshly created database in
                    // the same state.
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

                    b.Property<string>("LastFmUsername")
                        .HasColumnType("TEXT");

                    b.Property<string>("LibraryDatabaseLocation")
                        .HasColumnType("TEXT");

                    b.Property<bool>("MinimizeToTray")
                        .HasColumnType("INTEGER");

                    // The four NotifyOn flags have no model default; the seed sets all four to
                    // true.
                    b.Property<bool>("NotifyOnEnrichComplete")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("NotifyOnError")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("NotifyOnScanComplete")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("NotifyOnTrackChange")
                        .HasColumnType("INTEGER");

                    // Required text with a default that the seed row repeats word for word; the
                    // model-name setting below follows the same pattern.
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

                    // SemanticTagProvider defaults to "none", and EnableSemanticSearch above
                    // defaults to false.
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

                    // No model default; the seed sets 200, and the window geometry below has no
                    // default either, with the seed writing 1400 by 900 and -1.0 for left and top.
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

                    b.Property<bool>("SuppressDoubleClickResetPrompt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    // Matches the AddColumn in Up: default false in both the database and the
                    // model.
                    b.Property<bool>("SuppressQueueAbandonPrompt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("Theme")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("light");

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // Both theme flags default to true, the same values the seed lists.
                    b.Property<bool>("UseConfidenceAwareGeniusThemes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<bool>("UseTransientGeniusAnnotationsForThemes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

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

                    // No model default; the seed sets false.
                    b.Property<bool>("WriteEnrichedMetadataToFiles")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Same singleton rule as playback_state: the check constraint rejects any Id
                    // other than 1, so settings changes go through an update of row 1.
                    b.ToTable("user_preferences", (string)null, t =>
                        {
                            t.HasCheckConstraint("CK_user_preferences_id", "id = 1");
                        });

                    // Seed values for the singleton row. Every property with a constant model
                    // default appears here with that same value, and the seed also fills the plain
                    // columns; the nullable ones it omits, such as LastFmUsername, the anchors and
                    // the last-run times, stay null.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            AiMetadataSuggestInstruments = true,
                            AiMetadataSuggestMoods = true,
                            AiMetadataSuggestThemes = true,
                            AudioOutputChannels = 0,
                            AudioOutputExclusive = false,
                            AutomatedDatabaseBackupDayOfMonth = 1,
                            AutomatedDatabaseBackupDayOfWeek = 0,
                            AutomatedDatabaseBackupRotationCount = 7,
                            AutomatedDatabaseBackupSchedule = "weekly",
                            AutomatedDatabaseBackupTime = "02:00",
                            CloseToTray = false,
                            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            DefaultCrossfadeDurationMs = 5000,
                            DefaultCrossfadeEnabled = false,
                            DefaultRepeatMode = "off",
                            DefaultShuffle = false,
                            DownloadArtworkFromExternalSources = false,
                            EnableAiMetadataSuggestions = false,
                            EnableAutomatedDatabaseBackups = false,
                            EnableLastFmScrobbling = false,
                            EnableMetadataAutoAccept = true,
                            EnableSemanticSearch = false,
                            EnrichmentRescanSchedule = "manual",
                            EnrichmentRescanTime = "03:00",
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
                            SuppressQueueAbandonPrompt = false,
                            Theme = "light",
                            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified),
                            UseConfidenceAwareGeniusThemes = true,
                            UseTransientGeniusAnnotationsForThemes = true,
                            WindowHeight = 900.0,
                            WindowLeft = -1.0,
                            WindowMaximized = false,
                            WindowTop = -1.0,
                            WindowWidth = 1400.0,
                            WriteEnrichedMetadataToFiles = false
                        });
                });

            // From here on, the model declares relationships. DynamicPlaylistConfig is the
            // dependent side of a one-to-one with Playlist, sharing PlaylistId as key and foreign
            // key, and deleting the playlist deletes its config.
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
                    // Mirrors the two cascading foreign keys created in Up: removing a playlist or
                    // a track removes the matching exclusion rows. The playlist side exposes the
                    // ExcludedTracks collection, while Track has no inverse navigation here.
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
                    // Seeds hang off the config, so deleting a playlist cascades to its config and
                    // from there to its seeds, two levels deep.
                    b.HasOne("PelvaZo.Domain.Models.DynamicPlaylistConfig", "Config")
                        .WithMany("Seeds")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // SetNull keeps the seed row when its track is deleted and clears SeedTrackId,
                    // which works because that column is nullable.
                    b.HasOne("PelvaZo.Domain.Models.Track", "SeedTrack")
                        .WithMany()
                        .HasForeignKey("SeedTrackId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Config");

                    b.Navigation("SeedTrack");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.ExcludedFolder", b =>
                {
                    // Deleting a library folder deletes its excluded-folder rows, and through the
                    // Track relationship further down it also deletes its tracks.
                    b.HasOne("PelvaZo.Domain.Models.LibraryFolder", "LibraryFolder")
                        .WithMany()
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("LibraryFolder");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.LearnedPlaylistPreference", b =>
                {
                    // Learned preferences belong to their playlist and go with it on delete.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("LearnedPreferences")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.LibraryExpansionRecommendation", b =>
                {
                    // Recommendations cascade from their playlist, while the sample-track link
                    // just below is cleared instead.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("LibraryExpansionRecommendations")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // SetNull keeps the recommendation when its sample track is deleted;
                    // SampleTrackTitle stays as stored, since nothing in the model ties it to the
                    // track.
                    b.HasOne("PelvaZo.Domain.Models.Track", "SampleTrack")
                        .WithMany()
                        .HasForeignKey("SampleTrackId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Playlist");

                    b.Navigation("SampleTrack");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlayHistory", b =>
                {
                    // History outlives its playlist but not its track: deleting playlist 4 keeps
                    // its plays with a null PlaylistId, while deleting a track removes that
                    // track's plays.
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
                    // The four references from the singleton playback row use SetNull, so deleting
                    // the current track, playlist or session clears the pointer instead of
                    // cascading into row 1, which would remove the only playback-state row.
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
                    // A playlist's thumbnail reference is cleared, not cascaded, when that track
                    // is deleted, so the playlist survives.
                    b.HasOne("PelvaZo.Domain.Models.Track", "ThumbnailTrack")
                        .WithMany()
                        .HasForeignKey("ThumbnailTrackId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("ThumbnailTrack");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistGenerationHistory", b =>
                {
                    // Generation history is owned by its playlist and is deleted with it.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("GenerationHistory")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistSession", b =>
                {
                    // Deleting a playlist deletes its sessions, and through the next relationship
                    // the tracks recorded in them.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("Sessions")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistSessionTrack", b =>
                {
                    // Played-track rows cascade from both their session and their track, so
                    // removing either removes the row.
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
                    // Playlist entries cascade from both sides: deleting a playlist empties it,
                    // and deleting a track removes it from every playlist that lists it.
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
                    // Two references from a queue item to playlists behave differently:
                    // GroupSourcePlaylistId is cleared when its playlist is deleted, while a
                    // playlist referenced through PlaylistId takes the queue item with it.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "GroupSourcePlaylist")
                        .WithMany()
                        .HasForeignKey("GroupSourcePlaylistId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany()
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade);

                    // QueueSession is required and cascades, so deleting a session removes its
                    // items.
                    b.HasOne("PelvaZo.Domain.Models.QueueSession", "QueueSession")
                        .WithMany("Items")
                        .HasForeignKey("QueueSessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // TrackId is optional but cascades, so a queue item holding a track is deleted
                    // along with that track, while items with no track are untouched.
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
                    // Both sides cascade: removing a track deletes every cached similarity row in
                    // which it is TrackA or TrackB.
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

            modelBuilder.Entity("PelvaZo.Domain.Models.Track", b =>
                {
                    // This cascade turns deleting a library folder into deleting its tracks, and
                    // those deletions continue through the cascading relationships on Track,
                    // including genres, moods, playlist entries, play history and similarity rows.
                    b.HasOne("PelvaZo.Domain.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("Tracks")
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("LibraryFolder");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackEnricherAttempt", b =>
                {
                    // Enricher attempts cascade from their track and are reachable from it through
                    // EnricherAttempts.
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
                    // TrackMetadataEnrichment has no inverse collection on Track but still
                    // cascades when the track is deleted.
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
                    // One-to-one with the track, sharing TrackId as key; the dependent type is
                    // named in HasForeignKey because a one-to-one relationship has to state which
                    // side holds the key.
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithOne("ProcessingStatus")
                        .HasForeignKey("PelvaZo.Domain.Models.TrackProcessingStatus", "TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.TrackProductionStyle", b =>
                {
                    // Same one-to-one pattern as processing status, with TrackProductionStyle as
                    // the dependent holding TrackId.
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
                    // Same one-to-one pattern again, with TrackVocalCharacteristics as the
                    // dependent.
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithOne("VocalCharacteristics")
                        .HasForeignKey("PelvaZo.Domain.Models.TrackVocalCharacteristics", "TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            // These closing blocks name the navigation on the principal side of relationships
            // already configured above, completing each pairing.
            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistConfig", b =>
                {
                    b.Navigation("Seeds");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.LibraryFolder", b =>
                {
                    b.Navigation("Tracks");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.Playlist", b =>
                {
                    // Playlist lists seven inverse navigations, one for each relationship above
                    // that names a collection or reference on it.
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

            modelBuilder.Entity("PelvaZo.Domain.Models.Track", b =>
                {
                    // Track lists ten inverse navigations; the relationships that used an empty
                    // WithMany, such as playlist entries and similarity rows, have no navigation
                    // here.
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
