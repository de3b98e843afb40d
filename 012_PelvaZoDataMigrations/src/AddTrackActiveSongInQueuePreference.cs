/*
 * Adds a non-nullable boolean TrackActiveSongInQueue column to user_preferences, stored as
 * INTEGER, and sets it to true on the row with Id 1. Down removes the column again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260717000454_AddTrackActiveSongInQueuePreference")]
    public partial class AddTrackActiveSongInQueuePreference : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the default of true fills it in for every existing
            // row.
            migrationBuilder.AddColumn<bool>(
                name: "TrackActiveSongInQueue",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            // Writes true explicitly into the row whose Id is 1.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                column: "TrackActiveSongInQueue",
                value: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any per-user values are lost here. Running Up again resets every row to true.
            migrationBuilder.DropColumn(
                name: "TrackActiveSongInQueue",
                table: "user_preferences");
        }
    }
}
