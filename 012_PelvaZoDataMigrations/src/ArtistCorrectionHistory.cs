/*
 * Creates and removes the database schema for a history of artist corrections, targeting SQLite.
 * Up builds a parent table of correction sessions, then a child table with one row per track
 * change, linked to its session through SessionId, and indexes the two lookup columns. Down
 * removes both tables in the reverse dependency order.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace PelvaZo.Data.Migrations
{
    /// <summary>
    /// Adds the artist_correction_sessions / artist_correction_changes tables
    /// for the correction-workflow history store.
    /// </summary>
    public partial class ArtistCorrectionHistory : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The session table comes first because the change table's foreign key points at it.
            // Dates are stored as TEXT and flags as INTEGER, following SQLite's column types.
            migrationBuilder.CreateTable(
                name: "artist_correction_sessions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CanonicalName = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LibraryUndoneAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    MappingChangesJson = table.Column<string>(type: "TEXT", nullable: false),
                    MappingsReverted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_artist_correction_sessions", x => x.Id);
                });

            // Each row holds before and after values for the artist and album artist fields, plus
            // separate flags for the file write and for undo progress. Because the string state
            // columns are non-nullable, every insert must supply a value for them.
            migrationBuilder.CreateTable(
                name: "artist_correction_changes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SessionId = table.Column<int>(type: "INTEGER", nullable: false),
                    AlbumArtistAfter = table.Column<string>(type: "TEXT", nullable: true),
                    AlbumArtistBefore = table.Column<string>(type: "TEXT", nullable: true),
                    AlbumArtistReverted = table.Column<bool>(type: "INTEGER", nullable: false),
                    ArtistAfter = table.Column<string>(type: "TEXT", nullable: true),
                    ArtistBefore = table.Column<string>(type: "TEXT", nullable: true),
                    ArtistReverted = table.Column<bool>(type: "INTEGER", nullable: false),
                    FileError = table.Column<string>(type: "TEXT", nullable: true),
                    FilePath = table.Column<string>(type: "TEXT", nullable: false),
                    FileUndoState = table.Column<string>(type: "TEXT", nullable: false),
                    FileWriteRequested = table.Column<bool>(type: "INTEGER", nullable: false),
                    FileWriteState = table.Column<string>(type: "TEXT", nullable: false),
                    OriginalAlbumArtistTagsJson = table.Column<string>(type: "TEXT", nullable: true),
                    OriginalArtistTagsJson = table.Column<string>(type: "TEXT", nullable: true),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: false),
                    UpdateAlbumArtist = table.Column<bool>(type: "INTEGER", nullable: false),
                    UpdateArtist = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_artist_correction_changes", x => x.Id);
                    // With cascade delete, removing a session row also removes all of its change
                    // rows.
                    table.ForeignKey(
                        name: "FK_artist_correction_changes_artist_correction_sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "artist_correction_sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This index speeds up loading every change that belongs to a given session.
            migrationBuilder.CreateIndex(
                name: "IX_artist_correction_changes_SessionId",
                table: "artist_correction_changes",
                column: "SessionId");

            // TrackId is indexed for lookups by track but has no foreign key, so a change row does
            // not require a matching track row.
            migrationBuilder.CreateIndex(
                name: "IX_artist_correction_changes_TrackId",
                table: "artist_correction_changes",
                column: "TrackId");
        }

        /// <summary>
        /// Drops the correction history tables, changes before sessions.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The change table holds the foreign key to sessions, so it is dropped first and no
            // remaining table still refers to the session table when that one is removed.
            migrationBuilder.DropTable(
                name: "artist_correction_changes");

            migrationBuilder.DropTable(
                name: "artist_correction_sessions");
        }
    }
}
