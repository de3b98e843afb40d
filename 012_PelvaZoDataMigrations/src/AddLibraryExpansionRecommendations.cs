/*
 * Adds a SQLite table of per-playlist library expansion recommendations, each naming an artist and
 * optional album with similarity, match count and confidence scores, a hash of its inputs and a
 * review state. Rows belong to a playlist and may point at one sample track. Three indexes follow
 * the table. EF Core applies the migration in order of its timestamped identifier.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PelvaZo.Data.Migrations;

[DbContext(typeof(PelvaZoDbContext))]
[Migration("20260322220230_AddLibraryExpansionRecommendations")]
public partial class AddLibraryExpansionRecommendations : Migration {
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder) {
        // CreatedAt defaults to SQLite CURRENT_TIMESTAMP, which is UTC text such as "2026-03-22
        // 22:02:30". ReviewStatus defaults to "pending", and both counts default to 0 when an
        // insert omits them.
        migrationBuilder.CreateTable(
            name: "library_expansion_recommendations",
            columns: table => new {
                Id = table.Column<int>(type: "INTEGER", nullable: false)
                    .Annotation("Sqlite:Autoincrement", true),
                PlaylistId = table.Column<int>(type: "INTEGER", nullable: false),
                RecommendationType = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                ArtistName = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                AlbumTitle = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                SampleTrackId = table.Column<int>(type: "INTEGER", nullable: true),
                SampleTrackTitle = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                AverageSimilarity = table.Column<double>(type: "REAL", nullable: false),
                MatchCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                NormalizedConfidence = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                SeedSummary = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                ExplanationText = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                InputSnapshotHash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                ReviewStatus = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false, defaultValue: "pending"),
                CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                ReviewedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table => {
                // Id is an autoincrement integer, so SQLite never reuses the value of a deleted
                // row.
                table.PrimaryKey("PK_library_expansion_recommendations", x => x.Id);
                // Cascade means deleting a playlist also deletes all of its recommendation rows.
                table.ForeignKey(
                    name: "FK_library_expansion_recommendations_playlists_PlaylistId",
                    column: x => x.PlaylistId,
                    principalTable: "playlists",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // SetNull keeps the recommendation when its sample track is deleted and only
                // clears SampleTrackId. SampleTrackTitle is not touched, so it can still hold a
                // title after the link is gone.
                table.ForeignKey(
                    name: "FK_library_expansion_recommendations_tracks_SampleTrackId",
                    column: x => x.SampleTrackId,
                    principalTable: "tracks",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.SetNull);
            });

        // PlaylistId is the leading column, so this index serves queries on a playlist alone as
        // well as on a playlist and status. It also covers the PlaylistId foreign key, which gets
        // no index of its own.
        migrationBuilder.CreateIndex(
            name: "idx_library_expansion_recommendations_playlist_status",
            table: "library_expansion_recommendations",
            columns: ["PlaylistId", "ReviewStatus"]);

        // The index is not unique, so several rows may share the same playlist, type, artist,
        // album and snapshot hash. A lookup uses it only when it filters on leading columns,
        // starting from PlaylistId.
        migrationBuilder.CreateIndex(
            name: "idx_library_expansion_recommendations_snapshot",
            table: "library_expansion_recommendations",
            columns: ["PlaylistId", "RecommendationType", "ArtistName", "AlbumTitle", "InputSnapshotHash"],
            unique: false);

        // Without this index, SQLite would scan the whole table to find rows to null out when a
        // track is deleted.
        migrationBuilder.CreateIndex(
            name: "IX_library_expansion_recommendations_SampleTrackId",
            table: "library_expansion_recommendations",
            column: "SampleTrackId");
    }
}
