/*
 * Moves the SQLite schema forward by tagging library expansion recommendations with a source and
 * an optional provider, adding automated backup and theme settings to user preferences, and
 * creating a learned playlist preferences table tied to playlists. Up runs in a set order: it
 * drops the recommendation snapshot index, adds the columns that index will need, then rebuilds it
 * with RecommendationSource as its second key column. Existing rows take column defaults, so the
 * non-null additions succeed, and the preferences row with key 1 is then given explicit values.
 * Down undoes each step and restores the snapshot index over its earlier five columns.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddExternalLibraryExpansionDiscovery : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // An index's column list cannot be changed in place, so the index is dropped here and
            // created again below once RecommendationSource exists.
            migrationBuilder.DropIndex(
                name: "idx_library_expansion_recommendations_snapshot",
                table: "library_expansion_recommendations");

            // Nullable with no default, so existing recommendation rows hold null here until a
            // provider name is written.
            migrationBuilder.AddColumn<string>(
                name: "ProviderName",
                table: "library_expansion_recommendations",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            // Existing rows are filled with "library-similarity", which lets the column be
            // non-null without a separate backfill step.
            migrationBuilder.AddColumn<string>(
                name: "RecommendationSource",
                table: "library_expansion_recommendations",
                type: "TEXT",
                maxLength: 32,
                nullable: false,
                defaultValue: "library-similarity");

            // Because RecommendationSource follows PlaylistId, rows with the same type, artist,
            // album and hash but different sources are stored under separate index keys.
            migrationBuilder.CreateIndex(
                name: "idx_library_expansion_recommendations_snapshot",
                table: "library_expansion_recommendations",
                columns: new[] { "PlaylistId", "RecommendationSource", "RecommendationType", "ArtistName", "AlbumTitle", "InputSnapshotHash" });

            // The target model gains these from here on: database backup and Genius theme
            // preferences, and the learned playlist preferences.
            migrationBuilder.AddColumn<int>(
                name: "AutomatedDatabaseBackupDayOfMonth",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // Existing rows get 0. This column is not in the explicit write to the key 1 row
            // below, so that row also keeps 0.
            migrationBuilder.AddColumn<int>(
                name: "AutomatedDatabaseBackupDayOfWeek",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "AutomatedDatabaseBackupFolder",
                table: "user_preferences",
                type: "TEXT",
                nullable: true);

            // SQLite has no date type, so EF stores this DateTime as TEXT. Existing rows start
            // with null.
            migrationBuilder.AddColumn<DateTime>(
                name: "AutomatedDatabaseBackupLastRunUtc",
                table: "user_preferences",
                type: "TEXT",
                nullable: true);

            // Existing rows get 7, the same value the key 1 row is given below.
            migrationBuilder.AddColumn<int>(
                name: "AutomatedDatabaseBackupRotationCount",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 7);

            migrationBuilder.AddColumn<string>(
                name: "AutomatedDatabaseBackupSchedule",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "weekly");

            migrationBuilder.AddColumn<DateTime>(
                name: "AutomatedDatabaseBackupScheduleAnchorUtc",
                table: "user_preferences",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "AutomatedDatabaseBackupTime",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "02:00");

            // Booleans are stored as INTEGER 0 or 1. The default of false leaves backups switched
            // off for every existing row.
            migrationBuilder.AddColumn<bool>(
                name: "EnableAutomatedDatabaseBackups",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Unlike the backup switch, both theme flags default to true, so existing rows start
            // with them on.
            migrationBuilder.AddColumn<bool>(
                name: "UseConfidenceAwareGeniusThemes",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<bool>(
                name: "UseTransientGeniusAnnotationsForThemes",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            // Each row records a named dimension for one playlist, with current and suggested
            // weights, signal counts, a confidence value and a review state. Inserts that omit
            // CreatedAt or ReviewStatus get CURRENT_TIMESTAMP and "pending" from the database.
            migrationBuilder.CreateTable(
                name: "learned_playlist_preferences",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PlaylistId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    CurrentWeight = table.Column<double>(type: "REAL", nullable: false),
                    DimensionName = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    ExplanationText = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    InputSnapshotHash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    NegativeSignalCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    NormalizedConfidence = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    PositiveSignalCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    ReviewStatus = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false, defaultValue: "pending"),
                    ReviewedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SuggestedWeight = table.Column<double>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    // Id is an autoincrement INTEGER key, so SQLite assigns it on insert.
                    table.PrimaryKey("PK_learned_playlist_preferences", x => x.Id);
                    // Cascade delete means that removing a playlist also removes its learned
                    // preference rows.
                    table.ForeignKey(
                        name: "FK_learned_playlist_preferences_playlists_PlaylistId",
                        column: x => x.PlaylistId,
                        principalTable: "playlists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Writes to the user_preferences row whose Id is 1, and affects no other rows. The
            // values match the column defaults: day of month 1, rotation 7, "weekly", "02:00" and
            // both theme flags true, with folder and both timestamps null.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "AutomatedDatabaseBackupDayOfMonth", "AutomatedDatabaseBackupFolder", "AutomatedDatabaseBackupLastRunUtc", "AutomatedDatabaseBackupRotationCount", "AutomatedDatabaseBackupSchedule", "AutomatedDatabaseBackupScheduleAnchorUtc", "AutomatedDatabaseBackupTime", "UseConfidenceAwareGeniusThemes", "UseTransientGeniusAnnotationsForThemes" },
                values: new object[] { 1, null, null, 7, "weekly", null, "02:00", true, true });

            // Supports listing a playlist's preferences by review state, for example all "pending"
            // rows for one playlist.
            migrationBuilder.CreateIndex(
                name: "idx_learned_playlist_preferences_playlist_status",
                table: "learned_playlist_preferences",
                columns: new[] { "PlaylistId", "ReviewStatus" });

            // Keys rows by playlist, dimension and input snapshot hash, so lookups for one
            // dimension of one snapshot can seek the index directly.
            migrationBuilder.CreateIndex(
                name: "idx_learned_playlist_preferences_snapshot",
                table: "learned_playlist_preferences",
                columns: new[] { "PlaylistId", "DimensionName", "InputSnapshotHash" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its foreign key and both of its indexes, so none of
            // these is dropped separately.
            migrationBuilder.DropTable(
                name: "learned_playlist_preferences");

            // The user_preferences columns are removed one call at a time, in the opposite
            // direction to their addition in Up.
            migrationBuilder.DropColumn(
                name: "AutomatedDatabaseBackupDayOfMonth",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AutomatedDatabaseBackupDayOfWeek",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AutomatedDatabaseBackupFolder",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AutomatedDatabaseBackupLastRunUtc",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AutomatedDatabaseBackupRotationCount",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AutomatedDatabaseBackupSchedule",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AutomatedDatabaseBackupScheduleAnchorUtc",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AutomatedDatabaseBackupTime",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "EnableAutomatedDatabaseBackups",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "UseConfidenceAwareGeniusThemes",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "UseTransientGeniusAnnotationsForThemes",
                table: "user_preferences");

            // The snapshot index includes RecommendationSource, so the index has to go before that
            // column can be dropped.
            migrationBuilder.DropIndex(
                name: "idx_library_expansion_recommendations_snapshot",
                table: "library_expansion_recommendations");

            // Dropping ProviderName and RecommendationSource discards their stored values, so
            // rolling back and then reapplying Up resets the source to "library-similarity".
            migrationBuilder.DropColumn(
                name: "ProviderName",
                table: "library_expansion_recommendations");

            migrationBuilder.DropColumn(
                name: "RecommendationSource",
                table: "library_expansion_recommendations");

            // Rebuilds the snapshot index over the five columns it had before Up, without
            // RecommendationSource.
            migrationBuilder.CreateIndex(
                name: "idx_library_expansion_recommendations_snapshot",
                table: "library_expansion_recommendations",
                columns: new[] { "PlaylistId", "RecommendationType", "ArtistName", "AlbumTitle", "InputSnapshotHash" });
        }
    }
}
