/*
 * Adds two non-nullable boolean artwork settings to the user_preferences table, both defaulting to
 * false, then writes false into the row whose Id is 1. Down removes the same two columns, and EF
 * Core runs Up when applying the migration and Down when reverting it.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using PelvaZo.Data;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260329204522_AddArtworkPersistenceSettings")]
    public partial class AddArtworkPersistenceSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Stored as INTEGER with a default of false, so existing rows receive 0 and the NOT
            // NULL constraint holds.
            migrationBuilder.AddColumn<bool>(
                name: "SyncArtworkToMusicFolders",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "SyncArtworkToNfoFiles",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Sets both new columns explicitly on the row with Id 1, the only row this statement
            // targets.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "SyncArtworkToMusicFolders", "SyncArtworkToNfoFiles" },
                values: new object[] { false, false });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards their stored values, so reverting loses any saved
            // settings.
            migrationBuilder.DropColumn(
                name: "SyncArtworkToMusicFolders",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "SyncArtworkToNfoFiles",
                table: "user_preferences");
        }
    }
}
