/*
 * Schema migration that adds two required boolean preference columns to user_preferences, stored
 * as INTEGER, and explicitly sets one of them on the row keyed 1; Down removes both columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations;

[DbContext(typeof(PelvaZoDbContext))]
[Migration("20261012144718_AddLibraryFollowPreferences")]
public partial class AddLibraryFollowPreferences : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Existing rows get false here, so revealing the playing song stays off until changed.
        migrationBuilder.AddColumn<bool>(
            name: "AlwaysRevealPlayingSongInLibrary",
            table: "user_preferences",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        // Unlike the column above, this one defaults to true for existing rows.
        migrationBuilder.AddColumn<bool>(
            name: "TrackActiveSongInLibrary",
            table: "user_preferences",
            type: "INTEGER",
            nullable: false,
            defaultValue: true);

        // Sets the row with Id 1 to true explicitly.
        migrationBuilder.UpdateData(
            table: "user_preferences",
            keyColumn: "Id",
            keyValue: 1,
            column: "TrackActiveSongInLibrary",
            value: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the columns discards any values stored in them.
        migrationBuilder.DropColumn(
            name: "AlwaysRevealPlayingSongInLibrary",
            table: "user_preferences");

        migrationBuilder.DropColumn(
            name: "TrackActiveSongInLibrary",
            table: "user_preferences");
    }
}
