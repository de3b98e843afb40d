/*
 * Enforces one row per playlist and track pair, first deleting existing duplicates so the unique
 * index can be built; reverting drops the index without restoring deleted rows.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddUniquePlaylistTrack : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Keeps the lowest rowid of each pair: rows 4, 7 and 9 for one pair leave only row 4.
            migrationBuilder.Sql(@"DELETE FROM playlist_tracks
WHERE rowid NOT IN (
    SELECT MIN(rowid)
    FROM playlist_tracks
    GROUP BY PlaylistId, TrackId
);");

            // Must run after the delete, since remaining duplicates would make the unique index
            // fail.
            migrationBuilder.CreateIndex(
                name: "idx_playlist_tracks_unique_track",
                table: "playlist_tracks",
                columns: new[] { "PlaylistId", "TrackId" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "idx_playlist_tracks_unique_track",
                table: "playlist_tracks");
        }
    }
}
