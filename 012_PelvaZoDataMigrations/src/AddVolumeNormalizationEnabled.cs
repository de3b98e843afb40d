/*
 * Adds a non-null boolean VolumeNormalizationEnabled column to user_preferences and removes it
 * again on rollback. Up runs two steps in order. AddColumn first creates the column with a default
 * of false, which fills every existing row. UpdateData then writes false into the row with Id 1,
 * so that the stored row matches the seed declared for that table in BuildTargetModel. Down only
 * drops the column. BuildTargetModel changes nothing in the database: it describes the whole
 * SQLite model as EF Core should see it once Up has run, from columns, keys, indexes, check
 * constraints and seed rows through foreign keys and delete rules to collection navigations.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using PelvaZo.Data;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <summary>
    /// Binds this migration to PelvaZoDbContext. The migration id in the next attribute sets
    /// where it runs in the sequence, so renaming the class does not change the order but changing
    /// the id does.
    /// </summary>
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260403142227_AddVolumeNormalizationEnabled")]
    /// <inheritdoc />
    public class AddVolumeNormalizationEnabled : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is added as NOT NULL with a default of false. SQLite only accepts a new
            // NOT NULL column when it carries a non-null default, and that default is also the
            // value every row already in user_preferences receives. The seeded settings row
            // therefore reads false as soon as this step finishes, without any write of its own.
            // INTEGER is the column type the SQLite provider uses for bool, storing 0 for false
            // and 1 for true, which is the same mapping BuildTargetModel records for the new
            // property.
            migrationBuilder.AddColumn<bool>(
                name: "VolumeNormalizationEnabled",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Writes false into the row with Id 1, the single settings row that the HasData call
            // for user_preferences seeds further down. On a database whose row came from that
            // seed, the value is the one the column default has just given it, so no visible data
            // changes. The step keeps the stored row equal to the seed values EF Core holds for
            // this migration. It must run after AddColumn, because the UPDATE names a column that
            // does not exist until then.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                column: "VolumeNormalizationEnabled",
                value: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback removes the column together with whatever each row held in it. Running Up
            // again brings the column back as false for every row, so a stored true does not
            // survive a down-and-up cycle. The UpdateData step needs no counterpart here, because
            // the value it wrote disappears with the column.
            migrationBuilder.DropColumn(
                name: "VolumeNormalizationEnabled",
                table: "user_preferences");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the EF Core version that described this model. It is metadata only and
            // creates nothing in the database.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.5");

            // Each entity block lists its properties with their SQLite column types, then its key,
            // its indexes and its table. AiUsageLog is the one entity whose ToTable call passes
            // just a table name, and its table name is the only one not written in lower case with
            // underscores. It declares no index besides the key, so any query that filters on
            // CalledAt, Feature or Provider reads through the whole table.
            modelBuilder.Entity("PelvaZo.Domain.Models.AiUsageLog", b =>
                {
                    // An INTEGER key marked ValueGeneratedOnAdd is filled in by the database on
                    // insert. New entities therefore leave Id unset and receive the assigned value
                    // after SaveChanges. The same pattern holds for every int Id key in this
                    // model.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // CalledAt has no database default, unlike most timestamps in this model.
                    // Whatever the caller sets is stored as given, and a DateTime left unset is
                    // stored as its minimum value.
                    b.Property<DateTime>("CalledAt")
                        .HasColumnType("TEXT");

                    // IsRequired only makes the column NOT NULL: an empty string is still
                    // accepted, and with no HasMaxLength the model sets no length either.
                    b.Property<string>("Feature")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Provider")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("AiUsageLogs");
                });

            // Holds one text summary per album and provider. Each album and artist name is stored
            // twice, once as entered and once in a normalized form. The unique index at the end of
            // the block is built on the normalized forms, so they are the ones a lookup must match
            // exactly.
            modelBuilder.Entity("PelvaZo.Domain.Models.AlbumSummaryCacheEntry", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // HasMaxLength adds no check in SQLite, which ignores declared lengths on TEXT
                    // columns, and EF Core does not test string lengths during SaveChanges either.
                    // A 600-character title is therefore stored whole. The 512 limit, like every
                    // HasMaxLength in this model, is a contract that writers have to keep
                    // themselves.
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

                    // With ValueGeneratedOnAdd and a SQL default, an insert in which GeneratedAt
                    // still holds its unset value leaves the column out, and SQLite fills it from
                    // CURRENT_TIMESTAMP. That produces UTC text in the form YYYY-MM-DD HH:MM:SS.
                    // The default applies only on insert, so later updates leave the column as it
                    // was unless the writer sets it.
                    b.Property<DateTime>("GeneratedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // The hash is required and limited to 128 characters in the model, but it is
                    // not part of the unique lookup key. A new summary for the same album and
                    // provider with a different hash therefore has to replace the existing row
                    // rather than sit beside it.
                    b.Property<string>("InputSnapshotHash")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ProviderName")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // SummaryText is required and capped at 2000 characters in the model only, so
                    // truncation, if any, is left to the writer.
                    b.Property<string>("SummaryText")
                        .IsRequired()
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    // UpdatedAt gets the same insert-time default as GeneratedAt and nothing more
                    // in this configuration, so an edit to a summary must set it explicitly for it
                    // to change.
                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.HasKey("Id");

                    // The unique index spans normalized artist, normalized album and provider,
                    // which allows one summary per album per provider. A second insert for the
                    // same three values fails with a constraint error, while the same album from
                    // another provider is a separate row. Comparison uses SQLite's default binary
                    // collation, so values differing only in letter case count as different keys.
                    b.HasIndex("ArtistNameNormalized", "AlbumTitleNormalized", "ProviderName")
                        .IsUnique()
                        .HasDatabaseName("idx_album_summary_cache_lookup");

                    // The second argument is the schema name; passing null leaves the table
                    // unqualified.
                    b.ToTable("album_summary_cache", (string)null);
                });

            // The artist-level counterpart of the album summaries: the same columns without the
            // album pair, with the same length caps, required fields and insert-only timestamp
            // defaults.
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

                    // As in the album cache, the snapshot hash is stored but is not part of the
                    // unique key below.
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

                    // The unique key is normalized artist plus provider. Each provider can hold
                    // one summary per artist, and a repeat summary from the same provider has to
                    // update the existing row instead of inserting.
                    b.HasIndex("ArtistNameNormalized", "ProviderName")
                        .IsUnique()
                        .HasDatabaseName("idx_artist_summary_cache_lookup");

                    b.ToTable("artist_summary_cache", (string)null);
                });

            // Holds the generation settings of one dynamic playlist. The key is PlaylistId itself,
            // not a separate Id. The relationship section further down makes that same column the
            // foreign key to playlists, so a playlist has at most one config row, and the row is
            // removed when its playlist is deleted.
            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistConfig", b =>
                {
                    // This key is not generated, unlike the int Id columns elsewhere: a config
                    // must be given the id of an existing playlist before it is inserted.
                    b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    // AlgorithmVersion takes the database default of 1 when the insert leaves it
                    // out. EF Core leaves it out when the property still holds its unset value.
                    b.Property<int>("AlgorithmVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    // Both era bounds are nullable, so either end can stay open. The model has no
                    // rule that the start year must come before the end year.
                    b.Property<int?>("EraEndYear")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("EraStartYear")
                        .HasColumnType("INTEGER");

                    // The excluded and required filter columns are free TEXT with no default and
                    // no length, so an unset list is stored as null. The model does not constrain
                    // their inner format.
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

                    // GenerateAiPlaylistNotes is a bool stored as INTEGER 0 or 1, defaulting to
                    // false on insert.
                    b.Property<bool>("GenerateAiPlaylistNotes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<DateTime?>("LastGeneratedAt")
                        .HasColumnType("TEXT");

                    // The threshold is an INTEGER with a default of 40, while the weights below
                    // are REAL. Thresholds and weights therefore live on different scales in this
                    // table.
                    b.Property<int>("MinSimilarityThreshold")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(40);

                    // RequireTopTracksOnly defaults to false, and TopTracksThreshold, two
                    // properties further down, defaults to 50. The model links the two columns
                    // only by their names.
                    b.Property<bool>("RequireTopTracksOnly")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    // Like the excluded lists, each required filter is a nullable TEXT column with
                    // no default.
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

                    // ResultLimit defaults to 100 when the insert leaves it out. The database sets
                    // no lower or upper bound.
                    b.Property<int>("ResultLimit")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(100);

                    b.Property<int>("TopTracksThreshold")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(50);

                    // Ten REAL weight columns follow, one per dimension, each with its own
                    // default, for example 0.08 for era and 0.15 for genre. The model sets no
                    // bounds on them, so negative values or values above 1 are stored exactly as
                    // written.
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

                    // WeightVocal is the last of the ten weights, with a default of 0.1. Its
                    // counterparts in user_preferences, such as SimilarityWeightVocalStyle, use
                    // longer names and different seed values.
                    b.Property<double>("WeightVocal")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(0.1);

                    b.HasKey("PlaylistId");

                    b.ToTable("dynamic_playlist_config", (string)null);
                });

            // Lists tracks kept out of one dynamic playlist. ExcludedAt has no database default,
            // so the writer supplies the time of exclusion.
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

                    // This single-column index serves lookups that start from the track side, such
                    // as finding rows to delete when a track is removed. The pair index below
                    // begins with PlaylistId, so it cannot serve those lookups.
                    b.HasIndex("TrackId");

                    // Excluding the same track twice from one playlist fails on this index. Code
                    // that excludes a track that may already be excluded has to check for the row
                    // first, or treat the constraint error as nothing to do.
                    b.HasIndex("PlaylistId", "TrackId")
                        .IsUnique()
                        .HasDatabaseName("idx_excluded_tracks_playlist_track");

                    b.ToTable("dynamic_playlist_excluded_tracks", (string)null);
                });

            // Seeds belong to a config, not directly to a playlist: PlaylistId here is the foreign
            // key to dynamic_playlist_config, whose own key is also a playlist id. Deleting a
            // playlist therefore removes its config through one cascade, then the config's seeds
            // through a second.
            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistSeed", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    // SeedTrackId and SeedValue are both nullable, and nothing in the model
                    // requires either one to be filled for a given SeedType. SeedTrackId also
                    // becomes null when its track is deleted, so a seed row can outlive the track
                    // it pointed to.
                    b.Property<int?>("SeedTrackId")
                        .HasColumnType("INTEGER");

                    // SeedType is required free text with no default and no length cap.
                    b.Property<string>("SeedType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SeedValue")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Neither seed index is unique, so the database allows the same seed to be
                    // stored twice for one playlist.
                    b.HasIndex("PlaylistId")
                        .HasDatabaseName("idx_playlist_seeds_playlist");

                    b.HasIndex("SeedTrackId");

                    // The (PlaylistId, SeedType) index serves filtering one playlist's seeds by
                    // type. Its leading column also lets it serve lookups by playlist alone.
                    b.HasIndex("PlaylistId", "SeedType")
                        .HasDatabaseName("idx_playlist_seeds_type");

                    b.ToTable("dynamic_playlist_seeds", (string)null);
                });

            // Marks a subfolder under a library folder to be left out. CreatedAt fills itself on
            // insert, and the row is removed when its library folder is deleted.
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

                    // SubFolderPath is required and limited to 1000 characters in the model only.
                    b.Property<string>("SubFolderPath")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // One row per library folder and path string. Paths are compared exactly, so
                    // 'Live' and 'live', or the same path with and without a trailing separator,
                    // count as different entries.
                    b.HasIndex("LibraryFolderId", "SubFolderPath")
                        .IsUnique()
                        .HasDatabaseName("idx_excluded_folders_unique");

                    b.ToTable("excluded_folders", (string)null);
                });

            // Saved filters, keyed by a Guid stored as TEXT. For a Guid key marked
            // ValueGeneratedOnAdd with no SQL default, EF Core assigns the value on the client
            // when the entity is added. The key is therefore known before SaveChanges, unlike the
            // integer keys elsewhere.
            modelBuilder.Entity("PelvaZo.Domain.Models.FilterPreset", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // FilterJson is NOT NULL with a default of {}, so a preset inserted without a
                    // filter holds an empty JSON object rather than null.
                    b.Property<string>("FilterJson")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("{}");

                    // No unique index covers IsDefault, so the database does not stop several
                    // presets from being marked as default at the same time.
                    b.Property<bool>("IsDefault")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    // This SortOrder is an integer with a default of 0. The playlist table has a
                    // text column with the same name and a different meaning of its values.
                    b.Property<int>("SortOrder")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.HasKey("Id");

                    // Preset names must be unique. Under SQLite's default binary collation, 'Rock'
                    // and 'rock' are still two distinct names.
                    b.HasIndex("Name")
                        .IsUnique()
                        .HasDatabaseName("idx_filter_presets_name");

                    b.ToTable("filter_presets", (string)null);
                });

            // Holds per-playlist weight suggestions, each tied to one dimension name and one input
            // snapshot. Each row carries counts of positive and negative signals, a confidence
            // value and a review status. The rows are removed when their playlist is deleted.
            modelBuilder.Entity("PelvaZo.Domain.Models.LearnedPlaylistPreference", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // CurrentWeight and SuggestedWeight have no defaults, so the writer supplies
                    // both. A double left unset is stored as 0.
                    b.Property<double>("CurrentWeight")
                        .HasColumnType("REAL");

                    // DimensionName is required and limited to 32 characters in the model. Nothing
                    // ties its values to the weight column names of the config table.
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

                    // Both signal counters default to 0 on insert. They are plain int columns, so
                    // every increment has to be written back by the caller.
                    b.Property<int>("NegativeSignalCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    // Here NormalizedConfidence is a non-null int with default 0. The same-named
                    // column on track_metadata_enrichment is nullable with no default.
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

                    // ReviewStatus is required and starts as 'pending' when the insert leaves it
                    // out. The database accepts any other text, and it does not enforce the
                    // 16-character cap.
                    b.Property<string>("ReviewStatus")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("pending")
                        .HasMaxLength(16);

                    // ReviewedAt stays null until a writer sets it; nothing in the model ties it
                    // to a change of ReviewStatus.
                    b.Property<DateTime?>("ReviewedAt")
                        .HasColumnType("TEXT");

                    b.Property<double>("SuggestedWeight")
                        .HasColumnType("REAL");

                    b.HasKey("Id");

                    // Serves listing one playlist's rows by status, for example all 'pending'
                    // ones, as a single range of this index.
                    b.HasIndex("PlaylistId", "ReviewStatus")
                        .HasDatabaseName("idx_learned_playlist_preferences_playlist_status");

                    // This index is not unique, so one playlist, dimension and hash can appear in
                    // several rows. A writer that wants one row per snapshot has to look it up
                    // before inserting.
                    b.HasIndex("PlaylistId", "DimensionName", "InputSnapshotHash")
                        .HasDatabaseName("idx_learned_playlist_preferences_snapshot");

                    b.ToTable("learned_playlist_preferences", (string)null);
                });

            // Records file paths kept out of the library. The table has no foreign key, so its
            // rows stay in place when tracks or folders are deleted.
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

                    // Reason is required and defaults to 'UserRemoved' when the insert leaves it
                    // out. The 100-character cap lives in the model only.
                    b.Property<string>("Reason")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("UserRemoved")
                        .HasMaxLength(100);

                    b.HasKey("Id");

                    // FilePath is matched as an exact string. The same file reached through two
                    // spellings of its path can be excluded twice, but a second exclusion with the
                    // same spelling fails.
                    b.HasIndex("FilePath")
                        .IsUnique()
                        .HasDatabaseName("idx_library_exclusions_path");

                    b.ToTable("library_exclusions", (string)null);
                });

            // Holds suggestions of artists or albums for one playlist, with confidence, counts and
            // review state. AlbumTitle is optional. The sample track link turns to null when that
            // track is deleted, while the row itself goes with its playlist.
            modelBuilder.Entity("PelvaZo.Domain.Models.LibraryExpansionRecommendation", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // AlbumTitle is nullable, so a recommendation can name only an artist;
                    // ArtistName, just below, is required.
                    b.Property<string>("AlbumTitle")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("ArtistName")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    // AverageSimilarity has no default and no range check, so the writer's value
                    // is stored as it is.
                    b.Property<double>("AverageSimilarity")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<string>("ExplanationText")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    // The external descriptor, lookup link and recommended title columns are all
                    // optional, with caps of 300, 2000 and 256 characters that only the model
                    // records.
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

                    // MatchCount and NormalizedConfidence both default to 0 when the insert leaves
                    // them out.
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

                    // ProviderName is optional here, unlike in the summary caches, where it is
                    // required and part of the unique key.
                    b.Property<string>("ProviderName")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    // RecommendationSource defaults to 'library-similarity'. It is one of the six
                    // columns of the snapshot index below.
                    b.Property<string>("RecommendationSource")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("library-similarity")
                        .HasMaxLength(32);

                    // RecommendationType is required with no default, so every insert has to name
                    // it.
                    b.Property<string>("RecommendationType")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    // The review status follows the same rules as in learned_playlist_preferences:
                    // default 'pending', any other text accepted by the database.
                    b.Property<string>("ReviewStatus")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("pending")
                        .HasMaxLength(16);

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

                    // This index serves the set-null step when a sample track is deleted, which
                    // needs to find every recommendation that points at that track.
                    b.HasIndex("SampleTrackId");

                    b.HasIndex("PlaylistId", "ReviewStatus")
                        .HasDatabaseName("idx_library_expansion_recommendations_playlist_status");

                    // The six-column snapshot index covers a lookup on playlist, source, type,
                    // artist, album and hash together, and it is not unique. Because AlbumTitle is
                    // nullable, an equality test on it misses rows whose album is null; those rows
                    // need an IS NULL test.
                    b.HasIndex("PlaylistId", "RecommendationSource", "RecommendationType", "ArtistName", "AlbumTitle", "InputSnapshotHash")
                        .HasDatabaseName("idx_library_expansion_recommendations_snapshot");

                    b.ToTable("library_expansion_recommendations", (string)null);
                });

            // Holds the root folders of the library. Tracks hang off a folder through a cascading
            // foreign key, so removing a folder row removes every track under it. Through the
            // track cascades further down, that also removes their tags, play history, playlist
            // entries, queue entries and similarity rows.
            modelBuilder.Entity("PelvaZo.Domain.Models.LibraryFolder", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // FolderName is required with no length cap; FolderPath, below, is limited to
                    // 1000 characters in the model only.
                    b.Property<string>("FolderName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("FolderPath")
                        .IsRequired()
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    // IsEnabled defaults to true when the insert leaves it out, and the index
                    // further down serves filtering on it.
                    b.Property<bool>("IsEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    // LastScanFileCount starts at 0, and LastScannedAt, two properties below,
                    // stays null until a scan writes it.
                    b.Property<int>("LastScanFileCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<DateTime?>("LastScannedAt")
                        .HasColumnType("TEXT");

                    // RescanOnStartup defaults to false on insert.
                    b.Property<bool>("RescanOnStartup")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.HasKey("Id");

                    // This unique index has no explicit name, so EF Core names it by its own
                    // convention. A second folder with exactly the same path string fails to
                    // insert.
                    b.HasIndex("FolderPath")
                        .IsUnique();

                    // An index on a boolean column splits the rows into only two values. It serves
                    // queries that pick out the enabled folders.
                    b.HasIndex("IsEnabled");

                    b.ToTable("library_folders", (string)null);
                });

            // Holds one row per metadata source: an enabled flag, a down flag, a priority, and the
            // time and error message of the last fetch. Seed rows follow, so a new database starts
            // with these rows in place.
            modelBuilder.Entity("PelvaZo.Domain.Models.MetadataSourcesConfig", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // FetchErrorMessage is nullable and unbounded; nothing in the model clears it
                    // when a later fetch succeeds.
                    b.Property<string>("FetchErrorMessage")
                        .HasColumnType("TEXT");

                    // IsDown defaults to false and IsEnabled, just below, to true, so a source
                    // inserted without either flag is active and not down.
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

                    // Priority defaults to 100 on insert. The model records no ordering rule for
                    // it.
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

                    // SourceName is unique, so each source can be configured only once. Inserting
                    // a name already used by one of the seeded rows fails.
                    b.HasIndex("SourceName")
                        .IsUnique();

                    b.ToTable("metadata_sources_config", (string)null);

                    // HasData fixes seven rows with Ids 1 to 7. Priorities run from 65 to 100, and
                    // every row except Id 5 starts enabled. Seed rows state CreatedAt and
                    // UpdatedAt explicitly, because HasData values are written as given and the
                    // CURRENT_TIMESTAMP defaults do not apply to them. Changing a seeded value in
                    // the model leads EF Core to add an UpdateData step to the next migration, as
                    // Up does for user_preferences.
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

            // Logs each play of a track, with optional links to the playlist and queue it came
            // from. The track link is required and cascades, so a track's history is deleted with
            // the track. The playlist link is set to null instead, so plays stay in the history
            // after their playlist is removed.
            modelBuilder.Entity("PelvaZo.Domain.Models.PlayHistory", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // PlayDurationMs is nullable, so a play with unknown length can be stored
                    // without a value.
                    b.Property<int?>("PlayDurationMs")
                        .HasColumnType("INTEGER");

                    // PlayedAt defaults to CURRENT_TIMESTAMP on insert, which is UTC text. A value
                    // set by the writer is stored as the DateTime held, in whatever time zone it
                    // was taken.
                    b.Property<DateTime>("PlayedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    b.Property<int?>("PlaylistId")
                        .HasColumnType("INTEGER");

                    // QueueId is a plain nullable column with no relationship configured in the
                    // model. Deleting a queue session leaves the value in place, and nothing
                    // checks that it points at an existing row.
                    b.Property<int?>("QueueId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    // UserRatingGiven is a nullable int with no range check in the database.
                    b.Property<int?>("UserRatingGiven")
                        .HasColumnType("INTEGER");

                    // WasCompleted and WasSkipped each default to false. The model does not stop
                    // both from being true on the same row.
                    b.Property<bool>("WasCompleted")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("WasSkipped")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.HasKey("Id");

                    // PlayedAt is stored as TEXT, so this index orders rows by their text form.
                    // That matches time order only while every value uses the same layout and the
                    // same zone. CURRENT_TIMESTAMP gives UTC, so rows written by code sort
                    // correctly beside database-filled rows only if that code also writes UTC.
                    b.HasIndex("PlayedAt")
                        .HasDatabaseName("idx_play_history_date");

                    b.HasIndex("PlaylistId")
                        .HasDatabaseName("idx_play_history_playlist");

                    // The TrackId index serves the cascade on track deletion and per-track history
                    // queries.
                    b.HasIndex("TrackId")
                        .HasDatabaseName("idx_play_history_track");

                    b.ToTable("play_history", (string)null);
                });

            // Holds the single current-playback row: which track, playlist, queue item and
            // sessions are active, the position, and the player settings. A check constraint and
            // the seeded row below keep the table to at most one row, with Id 1.
            modelBuilder.Entity("PelvaZo.Domain.Models.PlaybackState", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // CrossfadeDurationMs defaults to 5000 milliseconds, and CrossfadeEnabled,
                    // just below, to false.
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

                    // CurrentPositionMs is an int of milliseconds defaulting to 0. Nothing ties it
                    // to CurrentTrackId, so the position remains when the track reference is
                    // cleared.
                    b.Property<int>("CurrentPositionMs")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    // Unlike the other current ids, CurrentQueueItemId has no relationship in the
                    // model. Deleting a queue item does not clear it, and no index covers it.
                    b.Property<int?>("CurrentQueueItemId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("CurrentQueueSessionId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("CurrentTrackId")
                        .HasColumnType("INTEGER");

                    // IsPaused defaults to true, so a newly inserted row starts paused.
                    b.Property<bool>("IsPaused")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<DateTime>("LastUpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // RepeatMode is required text defaulting to 'off'; the database accepts any
                    // other value.
                    b.Property<string>("RepeatMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("off");

                    b.Property<bool>("ShuffleEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    // Volume is REAL with a default of 1.0. The database does not limit its range.
                    b.Property<double>("Volume")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("REAL")
                        .HasDefaultValue(1.0);

                    b.HasKey("Id");

                    b.HasIndex("CurrentPlaylistId");

                    b.HasIndex("CurrentPlaylistSessionId");

                    b.HasIndex("CurrentQueueSessionId");

                    b.HasIndex("CurrentTrackId");

                    // The check constraint id = 1 makes any insert with another Id fail in the
                    // database. The table therefore holds at most that one row, and changes have
                    // to update it rather than add a new one. SQLite matches column names without
                    // regard to case, so the lower-case id in the expression refers to the Id
                    // column.
                    b.ToTable("playback_state", null, t =>
                        {
                            t.HasCheckConstraint("CK_playback_state_id", "id = 1");
                        });

                    // Seeds row 1, paused at position 0, with volume 1.0, crossfade off at 5000
                    // ms, repeat 'off' and shuffle off. These match the column defaults above, so
                    // the seeded row and a freshly inserted one start with the same settings.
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

            // The central playlist row. Tracks, sessions, generation history, learned preferences,
            // recommendations, exclusions, the dynamic config and queue items that name the
            // playlist in PlaylistId are all deleted with it. Playback state, play history and the
            // queue group link only lose their reference to it.
            modelBuilder.Entity("PelvaZo.Domain.Models.Playlist", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // All the AI-generated columns are nullable, so a playlist without generated
                    // text holds nulls. The 2000 and 64 character caps on the description and
                    // provider name are kept only in the model.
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

                    // CanAutoGrow defaults to true, and MaxTrackCount, further down, defaults to
                    // 0. The database places no rule on how the two relate.
                    b.Property<bool>("CanAutoGrow")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // CurrentTrackIndex and CurrentTrackPositionMs both default to 0. They are
                    // separate from the position kept in playback_state, and nothing in the model
                    // keeps the two in step.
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

                    // Name is required with no length cap. Its index, below, is not unique, so two
                    // playlists may share a name.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // PlayCount starts at 0 and LastPlayedAt at null. Both change only when the
                    // writer sets them.
                    b.Property<int>("PlayCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    // PlaylistType is required text with no default, so every insert has to supply
                    // it. The index below serves filtering by type.
                    b.Property<string>("PlaylistType")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // This SortOrder is text defaulting to 'original', not the integer column of
                    // the same name in filter_presets.
                    b.Property<string>("SortOrder")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("original");

                    // ThumbnailTrackId is optional and becomes null when its track is deleted.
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

            // Records one row per generation of a playlist: track count, similarity scores,
            // duration, a snapshot of the config, and the state of the AI curation step. The rows
            // are removed with their playlist.
            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistGenerationHistory", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // The three AiCuration columns are optional, with caps of 500, 64 and 32
                    // characters kept only in the model.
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

                    // The average score is REAL, while the minimum and maximum are INTEGER. An
                    // average of 67.5 keeps its fraction, but the bounds hold whole numbers. All
                    // three are nullable, for runs that produced no scores.
                    b.Property<double?>("AvgSimilarityScore")
                        .HasColumnType("REAL");

                    // ConfigSnapshot is unbounded nullable text, stored separately from the live
                    // config, so later edits to the config do not change it.
                    b.Property<string>("ConfigSnapshot")
                        .HasColumnType("TEXT");

                    // GeneratedAt fills from CURRENT_TIMESTAMP when the insert leaves it out.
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

                    // This index serves listing one playlist's generation history and the cascade
                    // when a playlist is deleted.
                    b.HasIndex("PlaylistId")
                        .HasDatabaseName("idx_gen_history_playlist");

                    b.ToTable("playlist_generation_history", (string)null);
                });

            // Tracks one listening pass through a playlist: whether it is active, when it started
            // and was reset, and a shuffle order kept as text. The tracks played in the session
            // are stored in playlist_session_tracks and are deleted with it.
            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistSession", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // IsActive defaults to true, so a new session starts active. The (PlaylistId,
                    // IsActive) index below is not unique, so the database allows several active
                    // sessions for one playlist.
                    b.Property<bool>("IsActive")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<int>("PlaylistId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("ResetAt")
                        .HasColumnType("TEXT");

                    // ShuffleOrder is nullable, unbounded text; the model gives its contents no
                    // structure.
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

            // Links a playlist session to each track played in it, with the time of play filled by
            // the database on insert.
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

                    // The single SessionId index and the unique pair below both start with
                    // SessionId. The separate TrackId index serves the cascade when a track is
                    // deleted.
                    b.HasIndex("SessionId")
                        .HasDatabaseName("idx_session_tracks_session");

                    b.HasIndex("TrackId");

                    // A track can be recorded only once per session. Recording the same track a
                    // second time within one session fails on this constraint, so a replay has to
                    // be handled without a second row.
                    b.HasIndex("SessionId", "TrackId")
                        .IsUnique();

                    b.ToTable("playlist_session_tracks", (string)null);
                });

            // Holds a playlist's ordered membership. Each row places one track at one position,
            // together with an optional similarity score and a flag for user-added entries.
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

                    // Position has no default, so every insert has to give one. Positions must
                    // also be unique within a playlist, as the index below enforces.
                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    // SimilarityScore is a nullable REAL here, while the per-pair scores in
                    // song_similarity_cache are INTEGER.
                    b.Property<double?>("SimilarityScore")
                        .HasColumnType("REAL");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    // UserAdded defaults to true when the insert leaves it out.
                    b.Property<bool>("UserAdded")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.HasKey("Id");

                    b.HasIndex("PlaylistId")
                        .HasDatabaseName("idx_playlist_tracks_playlist");

                    b.HasIndex("TrackId")
                        .HasDatabaseName("idx_playlist_tracks_track");

                    // Positions are unique within a playlist, so a reorder must never leave two
                    // rows at the same position. SQLite checks this constraint row by row during
                    // an UPDATE, so even a single statement that shifts every position by one can
                    // fail, depending on the order in which SQLite visits the rows.
                    b.HasIndex("PlaylistId", "Position")
                        .IsUnique()
                        .HasDatabaseName("idx_playlist_tracks_position");

                    // A track can appear only once per playlist; adding a track that is already
                    // there fails with a constraint error.
                    b.HasIndex("PlaylistId", "TrackId")
                        .IsUnique()
                        .HasDatabaseName("idx_playlist_tracks_unique_track");

                    b.ToTable("playlist_tracks", (string)null);
                });

            // One entry of a play queue, tied to a queue session. TrackId and PlaylistId are both
            // nullable, so the model allows an entry to point at a track, at a playlist, or at
            // neither. GroupName and GroupSourcePlaylistId are optional labels kept beside them.
            modelBuilder.Entity("PelvaZo.Domain.Models.QueueItem", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("AddedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // DurationMs is nullable and is stored independently of the track's own
                    // DurationMs.
                    b.Property<int?>("DurationMs")
                        .HasColumnType("INTEGER");

                    b.Property<string>("GroupName")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    b.Property<int?>("GroupSourcePlaylistId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("PlaylistId")
                        .HasColumnType("INTEGER");

                    // Position has no default and, unlike in playlist_tracks, no unique index, so
                    // two items in one session may share a position.
                    b.Property<int>("Position")
                        .HasColumnType("INTEGER");

                    b.Property<int>("QueueSessionId")
                        .HasColumnType("INTEGER");

                    // Status is an integer defaulting to 0; the model gives its values no names.
                    b.Property<int>("Status")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<int?>("TrackId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The GroupSourcePlaylistId, PlaylistId and TrackId indexes serve the set-null
                    // and cascade steps that run when those rows are deleted.
                    b.HasIndex("GroupSourcePlaylistId");

                    b.HasIndex("PlaylistId");

                    b.HasIndex("QueueSessionId")
                        .HasDatabaseName("idx_queue_items_session");

                    b.HasIndex("TrackId");

                    // The (QueueSessionId, Status) index serves reading one session's items by
                    // status; it also covers lookups by session alone.
                    b.HasIndex("QueueSessionId", "Status")
                        .HasDatabaseName("idx_queue_items_status");

                    b.ToTable("queue_items", (string)null);
                });

            // Holds a queue of items with a current position and an active flag. Its items are
            // removed with it, and playback_state's reference to it becomes null.
            modelBuilder.Entity("PelvaZo.Domain.Models.QueueSession", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // CurrentPosition defaults to 0 and is not tied to any item's Position by the
                    // database.
                    b.Property<int>("CurrentPosition")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    b.Property<DateTime?>("EndedAt")
                        .HasColumnType("TEXT");

                    // IsActive defaults to true and RepeatSession to false. EndedAt, above, stays
                    // null until a writer sets it.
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

            // Logs runs of similarity computation: start and end time, progress counters, the
            // cache version used, and any error. Status is free text defaulting to 'in_progress'.
            modelBuilder.Entity("PelvaZo.Domain.Models.SimilarityComputationHistory", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<int?>("CacheVersionUsed")
                        .HasColumnType("INTEGER");

                    // ComparisonsCompleted and ProcessedTrackCount default to 0. The totals below
                    // are nullable, so a run whose totals are not known yet stores null instead of
                    // a number.
                    b.Property<int>("ComparisonsCompleted")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    // CompletedAt and ErrorMessage stay null until a writer sets them.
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

                    // Status is required and defaults to 'in_progress'. The database checks no
                    // other values.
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

                    // The Status index serves finding runs in a given state, such as those still
                    // 'in_progress'.
                    b.HasIndex("Status")
                        .HasDatabaseName("idx_comp_history_status");

                    b.ToTable("similarity_computation_history", (string)null);
                });

            // Stores per-dimension and overall similarity scores for one pair of tracks, with one
            // row per pair and cache version. Both track links cascade, so deleting a track
            // removes every row in which it takes part, whether as track A or as track B.
            modelBuilder.Entity("PelvaZo.Domain.Models.SongSimilarityCache", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // CacheVersion defaults to 1 when the insert leaves it out. It is part of the
                    // unique key below, so each version can hold its own row for a pair.
                    b.Property<int>("CacheVersion")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    b.Property<DateTime>("ComputedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // Every score is a nullable int, so a dimension that could not be scored stays
                    // null and can be told apart from a score of 0.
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

                    // TrackAId and TrackBId are both required, and the model does not forbid a row
                    // that pairs a track with itself.
                    b.Property<int>("TrackAId")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TrackBId")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("VocalScore")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The separate indexes on each side serve finding all pairs that involve one
                    // track as A or as B, and they serve both cascades.
                    b.HasIndex("TrackAId")
                        .HasDatabaseName("idx_similarity_track_a");

                    b.HasIndex("TrackBId")
                        .HasDatabaseName("idx_similarity_track_b");

                    // One row per ordered pair and version. The index treats (A, B) and (B, A) as
                    // different keys, so storing both orders is possible unless the writer settles
                    // on one.
                    b.HasIndex("TrackAId", "TrackBId", "CacheVersion")
                        .IsUnique();

                    // The last column is sorted descending, so for a fixed TrackAId and TrackBId
                    // the highest overall score comes first. Because TrackBId sits before the
                    // score, a query that fixes only TrackAId and orders by score cannot read that
                    // order straight from this index.
                    b.HasIndex("TrackAId", "TrackBId", "OverallSimilarityScore")
                        .IsDescending(false, false, true)
                        .HasDatabaseName("idx_similarity_scores");

                    b.ToTable("song_similarity_cache", (string)null);
                });

            // Maps raw tag spellings to one canonical form per tag type. A lookup uses TagType
            // together with the normalized raw value; for example, ('subgenre', 'dnb') resolves to
            // 'Drum & Bass' in the seed below.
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

                    // Provenance is required and limited to 64 characters in the model. Every
                    // seeded row uses 'built-in'.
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

                    // This index is not unique, because several raw forms share one canonical
                    // value; Ids 1 to 3, for example, all map to 'Hip Hop'.
                    b.HasIndex("TagType", "CanonicalValueNormalized")
                        .HasDatabaseName("idx_tag_normalization_canonical");

                    // Only one mapping per tag type and normalized raw value is allowed. The same
                    // raw string can still appear under different types: 'synth-pop' is Id 10 as a
                    // genre and Id 20 as a subgenre. Adding another genre mapping for 'hiphop'
                    // fails.
                    b.HasIndex("TagType", "RawValueNormalized")
                        .IsUnique()
                        .HasDatabaseName("idx_tag_normalization_lookup");

                    b.ToTable("tag_normalization_mappings", (string)null);

                    // Seeds 32 built-in mappings: 15 genre rows (Ids 1–15), 10 subgenre rows
                    // (16–25) and 7 mood rows (26–32). Each row already carries its normalized
                    // columns, so the seed does not depend on any normalization code. Some rows
                    // map a form to its own canonical spelling, such as 'hip hop' (Id 3), so an
                    // already canonical tag also finds a row.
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

            // Caches a similarity score between two tags of one type, as supplied by a named
            // provider.
            modelBuilder.Entity("PelvaZo.Domain.Models.TagSemanticSimilarity", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("ComputedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // Provider is required, but it is not part of the unique key below. A pair
                    // keeps a single score, whichever provider wrote it.
                    b.Property<string>("Provider")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // SimilarityScore is REAL with no default and no range check.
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

                    // The TagType index and the two (TagType, Tag) indexes serve lookups of every
                    // pair in which a given tag appears as the first or as the second tag.
                    b.HasIndex("TagType")
                        .HasDatabaseName("idx_tag_semantic_type");

                    b.HasIndex("TagType", "Tag1")
                        .HasDatabaseName("idx_tag_semantic_tag1");

                    b.HasIndex("TagType", "Tag2")
                        .HasDatabaseName("idx_tag_semantic_tag2");

                    // One row per ordered pair and type. The index treats ('a', 'b') and ('b',
                    // 'a') as different keys, so a lookup that does not know the stored order has
                    // to try both.
                    b.HasIndex("Tag1", "Tag2", "TagType")
                        .IsUnique()
                        .HasDatabaseName("idx_tag_semantic_unique");

                    b.ToTable("tag_semantic_similarity", (string)null);
                });

            // Describes one audio file in the library, identified by its unique FilePath and owned
            // by a library folder. Genres, subgenres, moods, themes and instruments live in child
            // tables, and processing status, production style and vocal characteristics in
            // one-to-one tables keyed by the track id. All of them are removed with the track.
            modelBuilder.Entity("PelvaZo.Domain.Models.Track", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Album, AlbumArtist, Artist and Title are all nullable, so a file without
                    // tags still gets a row. Null never equals a search value, so those rows do
                    // not match equality lookups on these columns.
                    b.Property<string>("Album")
                        .HasColumnType("TEXT");

                    b.Property<string>("AlbumArtist")
                        .HasColumnType("TEXT");

                    b.Property<string>("Artist")
                        .HasColumnType("TEXT");

                    // ArtworkUrl and MusicVideoUrl are capped at 2000 characters in the model
                    // only.
                    b.Property<string>("ArtworkUrl")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    // The technical and descriptive measures, such as Bitrate, Bpm, Brightness and
                    // Warmth, are nullable ints with no range checks, so a value not yet known
                    // stays null.
                    b.Property<int?>("Bitrate")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Bpm")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Brightness")
                        .HasColumnType("INTEGER");

                    // CompletedCount, PlayCount and SkipCount all default to 0 and change only
                    // when the writer updates them.
                    b.Property<int>("CompletedCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    // CreatedAt and UpdatedAt fill from CURRENT_TIMESTAMP on insert only.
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

                    // FilePath is required, and the unique index further down allows each exact
                    // path string only once.
                    b.Property<string>("FilePath")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // FileSizeBytes is the model's only long, so sizes above the int maximum of
                    // 2,147,483,647 bytes, about 2 GiB, still fit.
                    b.Property<long?>("FileSizeBytes")
                        .HasColumnType("INTEGER");

                    // IsFavorite and IsHidden both default to false on insert.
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

                    // LibraryFolderId is required, and it is the foreign key whose cascade removes
                    // the track when its folder is deleted.
                    b.Property<int>("LibraryFolderId")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MusicVideoUrl")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<int>("PlayCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    // PlaybackErrorAt and PlaybackErrorReason are nullable, and nothing in the
                    // model clears them when a later playback succeeds.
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

                    // TotalPlayDurationMs is an int of milliseconds. It can hold at most
                    // 2,147,483,647 ms, about 596 hours of total play, so a running sum past that
                    // does not fit the CLR type.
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

                    // UserRating is a nullable int with no range check in the database.
                    b.Property<int?>("UserRating")
                        .HasColumnType("INTEGER");

                    // VocalProminence also exists on track_vocal_characteristics. The model keeps
                    // the two columns independent, so they can hold different values.
                    b.Property<int?>("VocalProminence")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Warmth")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("Year")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The single-column indexes on Album, Artist, LastPlayedAt, LibraryFolderId
                    // and Year each serve filtering or sorting on that one column.
                    b.HasIndex("Album")
                        .HasDatabaseName("idx_tracks_album");

                    b.HasIndex("Artist")
                        .HasDatabaseName("idx_tracks_artist");

                    // Inserting a second track with exactly the same path string fails. A rescan
                    // that meets a known path has to update the existing row.
                    b.HasIndex("FilePath")
                        .IsUnique()
                        .HasDatabaseName("idx_tracks_file_path");

                    b.HasIndex("LastPlayedAt")
                        .HasDatabaseName("idx_tracks_last_played");

                    b.HasIndex("LibraryFolderId")
                        .HasDatabaseName("idx_tracks_library_folder");

                    b.HasIndex("Year")
                        .HasDatabaseName("idx_tracks_year");

                    // The (Artist, Album) index serves listing one artist's albums in order. Its
                    // leading column also covers the same lookups as the single Artist index.
                    b.HasIndex("Artist", "Album")
                        .HasDatabaseName("idx_tracks_artist_album");

                    // This is an ordinary B-tree index over Title, Artist and Album, not a
                    // full-text table. It helps equality matches that start with Title, while a
                    // LIKE pattern that begins with a wildcard cannot use it.
                    b.HasIndex("Title", "Artist", "Album")
                        .HasDatabaseName("idx_tracks_fts_search");

                    b.ToTable("tracks", (string)null);
                });

            // Records enrichment attempts per track and source: how many were made, when the last
            // one ran, its error, and whether the failure is final.
            modelBuilder.Entity("PelvaZo.Domain.Models.TrackEnricherAttempt", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // AttemptCount defaults to 0. It is a plain column, so each new attempt has to
                    // write the incremented count back.
                    b.Property<int>("AttemptCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    // IsPermanentFailure defaults to false. The index on it, further down, serves
                    // picking out or skipping permanently failed rows.
                    b.Property<bool>("IsPermanentFailure")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<DateTime?>("LastAttemptUtc")
                        .HasColumnType("TEXT");

                    // LastError is capped at 500 characters in the model only, so a longer message
                    // is stored whole unless the writer trims it.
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

                    // One row per track and source, so repeated attempts for the same pair have to
                    // update the existing row; a second insert fails.
                    b.HasIndex("TrackId", "SourceName")
                        .IsUnique()
                        .HasDatabaseName("idx_enricher_attempt_track_source");

                    b.ToTable("track_enricher_attempts", (string)null);
                });

            // Tags a track with a genre, a confidence value, a source and a primary flag. The rows
            // are removed with their track.
            modelBuilder.Entity("PelvaZo.Domain.Models.TrackGenre", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // Confidence defaults to 100 when the insert leaves it out. The database sets
                    // no range.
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

                    // IsPrimary defaults to false and has no unique index, so the database allows
                    // several primary genres for one track.
                    b.Property<bool>("IsPrimary")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    // Source is nullable, and that affects the unique index at the end of this
                    // block.
                    b.Property<string>("Source")
                        .HasColumnType("TEXT");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Genre")
                        .HasDatabaseName("idx_track_genres_genre");

                    b.HasIndex("TrackId")
                        .HasDatabaseName("idx_track_genres_track");

                    // The key is track, genre and source. SQLite treats nulls as distinct in
                    // unique indexes, so two rows (1, 'Rock', null) are both accepted, while two
                    // rows (1, 'Rock', 'tags') are not.
                    b.HasIndex("TrackId", "Genre", "Source")
                        .IsUnique();

                    b.ToTable("track_genres", (string)null);
                });

            // Tags a track with an instrument, using the same confidence default and nullable
            // source as track_genres, without a primary flag.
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

                    // The same rule as for genres applies: a null Source never collides, so only
                    // rows with a non-null source are held to one per instrument.
                    b.HasIndex("TrackId", "Instrument", "Source")
                        .IsUnique();

                    b.ToTable("track_instruments", (string)null);
                });

            // Holds proposed metadata for a track from one source, with its status, confidence,
            // explanation and the outcome of review or auto-acceptance. The rows are removed with
            // their track, which has no collection navigation to them.
            modelBuilder.Entity("PelvaZo.Domain.Models.TrackMetadataEnrichment", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // EnrichmentStatus defaults to 'pending' on insert; any other text is accepted
                    // by the database.
                    b.Property<string>("EnrichmentStatus")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("pending");

                    b.Property<string>("ExplanationText")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    // FeatureKind defaults to 'source_enrichment' on insert. It leads the
                    // feature-status index below.
                    b.Property<string>("FeatureKind")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("source_enrichment");

                    b.Property<DateTime>("FetchedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // InputSnapshotHash is nullable here, unlike in the other tables that carry
                    // one. Rows of the (TrackId, FeatureKind, InputSnapshotHash) index can
                    // therefore hold a null hash, which an equality lookup does not match.
                    b.Property<string>("InputSnapshotHash")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastCheckedAt")
                        .HasColumnType("TEXT");

                    // NormalizedConfidence is nullable with no default here, so rows without a
                    // confidence hold null rather than 0.
                    b.Property<int?>("NormalizedConfidence")
                        .HasColumnType("INTEGER");

                    // ProposedData is unbounded nullable text; the model gives it no structure.
                    b.Property<string>("ProposedData")
                        .HasColumnType("TEXT");

                    b.Property<string>("ProviderName")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("RejectionReason")
                        .HasColumnType("TEXT");

                    // Source is required here, unlike in the tag tables, where it is nullable.
                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("UserApprovedAt")
                        .HasColumnType("TEXT");

                    // WasAutoAccepted defaults to false. UserApprovedAt and RejectionReason are
                    // nullable and are not tied to it or to the status by the database.
                    b.Property<bool>("WasAutoAccepted")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.HasKey("Id");

                    // The status, source and track indexes each serve filtering on one column.
                    // None of the indexes on this table is unique, so the same proposal can be
                    // stored more than once.
                    b.HasIndex("EnrichmentStatus")
                        .HasDatabaseName("idx_enrichment_status");

                    b.HasIndex("Source")
                        .HasDatabaseName("idx_enrichment_source");

                    b.HasIndex("TrackId")
                        .HasDatabaseName("idx_enrichment_track");

                    // The (FeatureKind, EnrichmentStatus) index serves listing, for example, all
                    // pending rows of one feature kind in a single range.
                    b.HasIndex("FeatureKind", "EnrichmentStatus")
                        .HasDatabaseName("idx_enrichment_feature_status");

                    b.HasIndex("TrackId", "FeatureKind", "InputSnapshotHash")
                        .HasDatabaseName("idx_enrichment_track_feature_hash");

                    b.ToTable("track_metadata_enrichment", (string)null);
                });

            // Tags a track with a mood, in the same shape as track_instruments: default confidence
            // 100 and a nullable source.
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

                    // As with genres and instruments, rows whose Source is null are not held
                    // unique by this index.
                    b.HasIndex("TrackId", "Mood", "Source")
                        .IsUnique();

                    b.ToTable("track_moods", (string)null);
                });

            // Keeps one processing row per track, keyed by the track id. It holds per-source flags
            // and fetch times, the file's existence and hash, a verification time, and the
            // similarity computation state. The row is removed with its track.
            modelBuilder.Entity("PelvaZo.Domain.Models.TrackProcessingStatus", b =>
                {
                    b.Property<int>("TrackId")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("AcoustIdFetchedAt")
                        .HasColumnType("TEXT");

                    // AcoustIdScore is a nullable REAL with no range check.
                    b.Property<double?>("AcoustIdScore")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("AcousticBrainzFetchedAt")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AudioDbFetchedAt")
                        .HasColumnType("TEXT");

                    // CreatedAt and UpdatedAt fill from CURRENT_TIMESTAMP on insert only.
                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // EnrichmentAttemptCount has no database default, unlike the other counters,
                    // so EF Core always writes the entity's own value on insert.
                    b.Property<int>("EnrichmentAttemptCount")
                        .HasColumnType("INTEGER");

                    // FileExists defaults to true, so a row inserted without it assumes the file
                    // is present.
                    b.Property<bool>("FileExists")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<string>("FileHash")
                        .HasColumnType("TEXT");

                    // Each Has…Data flag defaults to false and is a separate column from the
                    // matching …FetchedAt time. The model does not keep a flag and its time in
                    // step.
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

                    // MusicBrainzId is capped at 36 characters in the model only.
                    b.Property<string>("MusicBrainzId")
                        .HasMaxLength(36)
                        .HasColumnType("TEXT");

                    // SimilaritiesComputed defaults to false, and SimilaritiesComputedAt, just
                    // below, stays null until a writer sets it.
                    b.Property<bool>("SimilaritiesComputed")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<DateTime?>("SimilaritiesComputedAt")
                        .HasColumnType("TEXT");

                    // TagExtractorVersion is a nullable int; rows that were never processed hold
                    // null.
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

            // Keeps one production row per track, keyed by the track id. Both value columns are
            // nullable, so a row can exist without holding any data.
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

            // Tags a track with a subgenre, in the same shape as the genre, instrument and mood
            // tables.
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

                    // As with the other tag tables, a null Source escapes the uniqueness of this
                    // index.
                    b.HasIndex("TrackId", "Subgenre", "Source")
                        .IsUnique();

                    b.ToTable("track_subgenres", (string)null);
                });

            // Tags a track with a theme, again with default confidence 100 and a nullable source.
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

                    // Rows with a null Source can repeat the same theme for one track; rows with a
                    // source cannot.
                    b.HasIndex("TrackId", "Theme", "Source")
                        .IsUnique();

                    b.ToTable("track_themes", (string)null);
                });

            // Keeps one vocal row per track, keyed by the track id. All of its value columns are
            // nullable.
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

            // Holds all application settings in one row, guarded like playback_state by an id = 1
            // check and a seeded row. VolumeNormalizationEnabled appears among these properties in
            // the form Up leaves it.
            modelBuilder.Entity("PelvaZo.Domain.Models.UserPreferences", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // The three AiMetadataSuggest flags default to true on insert.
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

                    // The monthly call caps are non-null ints with no database default. The seed
                    // sets each to 0, and the model does not say what 0 means.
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

                    // AiSummaryTimeoutSeconds has no database default; the seed gives it 30.
                    b.Property<int>("AiSummaryTimeoutSeconds")
                        .HasColumnType("INTEGER");

                    // The model-name strings are required and have no database default, so every
                    // insert has to supply them, as the seed row does.
                    b.Property<string>("AnthropicApiModel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("AnthropicCliModel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // The audio buffer settings and AudioOutputDeviceId are nullable and are left
                    // out of the seed, so they start as null.
                    b.Property<int?>("AudioBufferCount")
                        .HasColumnType("INTEGER");

                    b.Property<int?>("AudioBufferLatencyMs")
                        .HasColumnType("INTEGER");

                    // AudioOutputChannels and AudioOutputExclusive have no database default; the
                    // seed sets 0 and false.
                    b.Property<int>("AudioOutputChannels")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AudioOutputDeviceId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("AudioOutputExclusive")
                        .HasColumnType("INTEGER");

                    // The backup day settings default to 1 for the day of the month and 0 for the
                    // day of the week; the model does not name those values.
                    b.Property<int>("AutomatedDatabaseBackupDayOfMonth")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(1);

                    b.Property<int>("AutomatedDatabaseBackupDayOfWeek")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(0);

                    // The backup folder, last run and schedule anchor are nullable and absent from
                    // the seed, so they start as null.
                    b.Property<string>("AutomatedDatabaseBackupFolder")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AutomatedDatabaseBackupLastRunUtc")
                        .HasColumnType("TEXT");

                    // AutomatedDatabaseBackupRotationCount defaults to 7. The database sets no
                    // lower bound on it.
                    b.Property<int>("AutomatedDatabaseBackupRotationCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(7);

                    // The backup schedule defaults to 'weekly' and the backup time, below, to
                    // '02:00'. Both are free text that SQLite does not check against a list or a
                    // time format.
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

                    // CloseToTray and MinimizeToTray have no database defaults; the seed sets both
                    // to false.
                    b.Property<bool>("CloseToTray")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CopilotCliModel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // The default crossfade settings mirror the defaults of playback_state: 5000
                    // ms and disabled.
                    b.Property<int>("DefaultCrossfadeDurationMs")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(5000);

                    b.Property<bool>("DefaultCrossfadeEnabled")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    // DefaultRepeatMode defaults to 'off', the same value playback_state uses for
                    // RepeatMode.
                    b.Property<string>("DefaultRepeatMode")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("off");

                    b.Property<bool>("DefaultShuffle")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    // DownloadArtworkFromExternalSources has no database default; the seed sets it
                    // to false.
                    b.Property<bool>("DownloadArtworkFromExternalSources")
                        .HasColumnType("INTEGER");

                    // The Enable… flags carry database defaults: all false except
                    // EnableMetadataAutoAccept, which defaults to true.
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

                    // The enrichment rescan schedule and time are required but have no database
                    // defaults, unlike the similarity computation pair below. The seed supplies
                    // 'manual' and '03:00'.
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

                    // EqualizerSettingsJson is nullable and left out of the seed, so it starts as
                    // null.
                    b.Property<string>("EqualizerSettingsJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("GeminiApiModel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("GeminiCliModel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // LastFmUsername and LibraryDatabaseLocation are nullable and start as null.
                    b.Property<string>("LastFmUsername")
                        .HasColumnType("TEXT");

                    b.Property<string>("LibraryDatabaseLocation")
                        .HasColumnType("TEXT");

                    b.Property<bool>("MinimizeToTray")
                        .HasColumnType("INTEGER");

                    // The four notification flags have no database defaults; the seed turns all of
                    // them on.
                    b.Property<bool>("NotifyOnEnrichComplete")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("NotifyOnError")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("NotifyOnScanComplete")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("NotifyOnTrackChange")
                        .HasColumnType("INTEGER");

                    // This property and the next one carry database defaults equal to their seeded
                    // values, so a row inserted without them matches the seed.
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

                    // SemanticTagProvider defaults to 'none'. The database accepts any text.
                    b.Property<string>("SemanticTagProvider")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("none");

                    // ShowVisualizer defaults to false and ShowWaveform, just below, to true.
                    b.Property<bool>("ShowVisualizer")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("ShowWaveform")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    // SidebarWidthPx has no database default; the seed gives it 200.
                    b.Property<int>("SidebarWidthPx")
                        .HasColumnType("INTEGER");

                    // The similarity computation schedule and time default to 'weekly' and
                    // '02:00', the same values as the backup pair.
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

                    // The ten similarity weights are REAL with no database defaults. The seed
                    // gives 0.15 to genre, 0.13 to mood, 0.11 to era and tempo, and 0.1 to the
                    // rest. These differ from the per-playlist defaults in
                    // dynamic_playlist_config, which has, for example, 0.08 for era and 0.14 for
                    // tone.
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

                    // This port setting is a non-null int with no database default; the seed
                    // supplies its value.
                    b.Property<int>("SpotifyOAuthPort")
                        .HasColumnType("INTEGER");

                    // Both Suppress… flags default to false, so the prompts they refer to are not
                    // suppressed on a fresh row.
                    b.Property<bool>("SuppressDoubleClickResetPrompt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    b.Property<bool>("SuppressQueueAbandonPrompt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(false);

                    // The artwork sync flags have no database defaults; the seed sets both to
                    // false.
                    b.Property<bool>("SyncArtworkToMusicFolders")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("SyncArtworkToNfoFiles")
                        .HasColumnType("INTEGER");

                    // Theme defaults to 'light' and accepts any text.
                    b.Property<string>("Theme")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValue("light");

                    // TrackDisplayLimit has no database default; the seed gives it 5000.
                    b.Property<int>("TrackDisplayLimit")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("CURRENT_TIMESTAMP");

                    // Both Genius theme flags default to true on insert.
                    b.Property<bool>("UseConfidenceAwareGeniusThemes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    b.Property<bool>("UseTransientGeniusAnnotationsForThemes")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasDefaultValue(true);

                    // The property that Up adds. It has no ValueGeneratedOnAdd or HasDefaultValue
                    // in the model, so EF Core always writes the entity's own value on insert. The
                    // false default set by AddColumn applies only to rows that existed before the
                    // column did, and to SQL that leaves the column out.
                    b.Property<bool>("VolumeNormalizationEnabled")
                        .HasColumnType("INTEGER");

                    // The window size and position values are REAL with no database defaults. The
                    // seed supplies 1400 by 900 and -1.0 for both offsets.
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

                    // WriteEnrichedMetadataToFiles has no database default; the seed sets it to
                    // false.
                    b.Property<bool>("WriteEnrichedMetadataToFiles")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The same single-row guard as in playback_state: any row whose Id is not 1
                    // fails the check, so settings are changed by updating row 1.
                    b.ToTable("user_preferences", null, t =>
                        {
                            t.HasCheckConstraint("CK_user_preferences_id", "id = 1");
                        });

                    // Seeds the single settings row. Every non-nullable column is written out,
                    // including those that have database defaults, and the nullable ones are left
                    // out, so they start as null. VolumeNormalizationEnabled = false here is the
                    // value the UpdateData step in Up writes, which keeps the stored row equal to
                    // this seed.
                    b.HasData(
                        new
                        {
                            Id = 1,
                            AiMetadataSuggestInstruments = true,
                            AiMetadataSuggestMoods = true,
                            AiMetadataSuggestThemes = true,
                            AiMonthlyCallCapAnthropicApi = 0,
                            AiMonthlyCallCapAnthropicCli = 0,
                            AiMonthlyCallCapCopilotCli = 0,
                            AiMonthlyCallCapGeminiApi = 0,
                            AiMonthlyCallCapGeminiCli = 0,
                            AiMonthlyCallCapOllama = 0,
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
                            DownloadArtworkFromExternalSources = false,
                            EnableAiMetadataSuggestions = false,
                            EnableAutomatedDatabaseBackups = false,
                            EnableLastFmScrobbling = false,
                            EnableMetadataAutoAccept = true,
                            EnableSemanticSearch = false,
                            EnrichmentRescanSchedule = "manual",
                            EnrichmentRescanTime = "03:00",
                            GeminiApiModel = "gemini-2.0-flash",
                            GeminiCliModel = "",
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
                            SimilarityWeightEra = 0.11,
                            SimilarityWeightGenre = 0.15,
                            SimilarityWeightInstrumentation = 0.1,
                            SimilarityWeightLyricalThemes = 0.1,
                            SimilarityWeightMood = 0.13,
                            SimilarityWeightProductionStyle = 0.1,
                            SimilarityWeightSubgenre = 0.1,
                            SimilarityWeightTempo = 0.11,
                            SimilarityWeightTone = 0.1,
                            SimilarityWeightVocalStyle = 0.1,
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

            // From here on the blocks add only relationships, and after them the collection
            // navigations, to the entities declared above; they add no new columns. Here the
            // foreign key is the config's own primary key PlaylistId, which makes the link
            // one-to-one with Playlist.DynamicConfig.
            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistConfig", b =>
                {
                    // IsRequired makes the config depend on its playlist, and the cascade deletes
                    // the config, and through it the seeds, when the playlist is deleted.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithOne("DynamicConfig")
                        .HasForeignKey("PelvaZo.Domain.Models.DynamicPlaylistConfig", "PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");
                });

            // Both links of an exclusion cascade, so the row is deleted when either its playlist
            // or its track is deleted.
            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistExcludedTrack", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("ExcludedTracks")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // WithMany() without a name means Track has no collection of these rows; the
                    // relationship is reachable only from the exclusion side.
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");

                    b.Navigation("Track");
                });

            // The seed's PlaylistId points at the config's key, not at playlists directly, which
            // gives the second step of the playlist → config → seeds cascade.
            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistSeed", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.DynamicPlaylistConfig", "Config")
                        .WithMany("Seeds")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // No IsRequired, and SetNull on delete: removing the seed track keeps the seed
                    // row with SeedTrackId set to null.
                    b.HasOne("PelvaZo.Domain.Models.Track", "SeedTrack")
                        .WithMany()
                        .HasForeignKey("SeedTrackId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Config");

                    b.Navigation("SeedTrack");
                });

            // Excluded folders are deleted with their library folder. LibraryFolder has no
            // collection navigation back to them.
            modelBuilder.Entity("PelvaZo.Domain.Models.ExcludedFolder", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.LibraryFolder", "LibraryFolder")
                        .WithMany()
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("LibraryFolder");
                });

            // Learned preferences are required to have a playlist and are deleted with it, which
            // is reachable through Playlist.LearnedPreferences.
            modelBuilder.Entity("PelvaZo.Domain.Models.LearnedPlaylistPreference", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("LearnedPreferences")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");
                });

            // Recommendations are deleted with their playlist, while the optional sample track
            // below only loses its reference.
            modelBuilder.Entity("PelvaZo.Domain.Models.LibraryExpansionRecommendation", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("LibraryExpansionRecommendations")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // SetNull keeps the recommendation when its sample track is deleted, with
                    // SampleTrackId cleared.
                    b.HasOne("PelvaZo.Domain.Models.Track", "SampleTrack")
                        .WithMany()
                        .HasForeignKey("SampleTrackId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("Playlist");

                    b.Navigation("SampleTrack");
                });

            // Play history keeps its rows when a playlist goes away: deleting playlist 5 leaves
            // its plays in place with PlaylistId null, so history queries must allow for a missing
            // playlist.
            modelBuilder.Entity("PelvaZo.Domain.Models.PlayHistory", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany()
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.SetNull);

                    // The track link is required and cascading, so deleting a track removes its
                    // play history. Track.PlayHistories is the navigation for these rows.
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("PlayHistories")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");

                    b.Navigation("Track");
                });

            // All four links from playback_state are optional and set to null on delete. Deleting
            // the current track clears CurrentTrackId, but CurrentPositionMs keeps its value.
            // CurrentQueueItemId, which has no relationship here, is not cleared by any of these.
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

            // Playlists keep existing when their thumbnail track is deleted; only ThumbnailTrackId
            // is cleared.
            modelBuilder.Entity("PelvaZo.Domain.Models.Playlist", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Track", "ThumbnailTrack")
                        .WithMany()
                        .HasForeignKey("ThumbnailTrackId")
                        .OnDelete(DeleteBehavior.SetNull);

                    b.Navigation("ThumbnailTrack");
                });

            // Generation history is deleted with its playlist through Playlist.GenerationHistory.
            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistGenerationHistory", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("GenerationHistory")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");
                });

            // Sessions are deleted with their playlist, and their played-track rows then go
            // through the next block's cascade.
            modelBuilder.Entity("PelvaZo.Domain.Models.PlaylistSession", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany("Sessions")
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Playlist");
                });

            // A played-track row is deleted when either its session or its track is deleted.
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

            // Playlist entries are deleted when either the playlist or the track is deleted.
            // Removing a track can therefore leave gaps in the positions of the playlists it was
            // in.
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

            // A queue item has four links with different delete rules: the group source playlist
            // is cleared, while deleting the item's playlist, its queue session or its track
            // deletes the item.
            modelBuilder.Entity("PelvaZo.Domain.Models.QueueItem", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "GroupSourcePlaylist")
                        .WithMany()
                        .HasForeignKey("GroupSourcePlaylistId")
                        .OnDelete(DeleteBehavior.SetNull);

                    // This link is optional yet cascading, so deleting a playlist removes every
                    // queue item whose PlaylistId names it, while items with a null PlaylistId are
                    // unaffected.
                    b.HasOne("PelvaZo.Domain.Models.Playlist", "Playlist")
                        .WithMany()
                        .HasForeignKey("PlaylistId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.HasOne("PelvaZo.Domain.Models.QueueSession", "QueueSession")
                        .WithMany("Items")
                        .HasForeignKey("QueueSessionId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // The track link is likewise optional and cascading: deleting a track removes
                    // its queue entries rather than leaving them with a null TrackId.
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany()
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade);

                    b.Navigation("GroupSourcePlaylist");

                    b.Navigation("Playlist");

                    b.Navigation("QueueSession");

                    b.Navigation("Track");
                });

            // Two required, cascading links to the same Track entity. A track deletion removes its
            // similarity rows on both sides, and Track has no collection navigation for either.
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

            // Tracks require a library folder and are deleted with it, reachable through
            // LibraryFolder.Tracks.
            modelBuilder.Entity("PelvaZo.Domain.Models.Track", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.LibraryFolder", "LibraryFolder")
                        .WithMany("Tracks")
                        .HasForeignKey("LibraryFolderId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("LibraryFolder");
                });

            // Enricher attempts are deleted with their track through Track.EnricherAttempts.
            modelBuilder.Entity("PelvaZo.Domain.Models.TrackEnricherAttempt", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithMany("EnricherAttempts")
                        .HasForeignKey("TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            // The genre, instrument, mood, subgenre and theme links all follow this pattern:
            // required, cascading, with a named collection on Track.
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

            // Enrichment rows are deleted with their track, but WithMany() leaves Track without a
            // collection for them.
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

            // A one-to-one link in which the dependent's key TrackId is also its foreign key, so
            // each track has at most one processing row, deleted with it.
            modelBuilder.Entity("PelvaZo.Domain.Models.TrackProcessingStatus", b =>
                {
                    b.HasOne("PelvaZo.Domain.Models.Track", "Track")
                        .WithOne("ProcessingStatus")
                        .HasForeignKey("PelvaZo.Domain.Models.TrackProcessingStatus", "TrackId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Track");
                });

            // The same one-to-one, shared-key pattern applies to production style and, two blocks
            // below, to vocal characteristics.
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

            // The closing blocks only name the navigations on the principal side that the
            // relationships above fill; they add no columns, keys or delete rules.
            modelBuilder.Entity("PelvaZo.Domain.Models.DynamicPlaylistConfig", b =>
                {
                    b.Navigation("Seeds");
                });

            modelBuilder.Entity("PelvaZo.Domain.Models.LibraryFolder", b =>
                {
                    b.Navigation("Tracks");
                });

            // Playlist exposes seven navigations here. Each matches one cascading relationship
            // declared above, so loading them reaches everything that deleting a playlist would
            // remove through them.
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

            // Track lists ten navigations here, matching the named collections and one-to-one
            // links above. The cascading links configured with WithMany(), such as playlist
            // entries and similarity rows, have no entry in this list.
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
