/*
 * Schema migration that adds a required boolean ForcedOfflineMode column, stored as INTEGER, to
 * the user_preferences table. Up adds the column and sets it on the row with Id 1. Down drops the
 * column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260405220959_AddForcedOfflineMode")]
    public partial class AddForcedOfflineMode : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, defaultValue false fills it in for rows that
            // already exist.
            migrationBuilder.AddColumn<bool>(
                name: "ForcedOfflineMode",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Writes false into the row whose Id is 1, the same value as the column default.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                column: "ForcedOfflineMode",
                value: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Undoes Up. Any values stored in the column are lost when it is dropped.
            migrationBuilder.DropColumn(
                name: "ForcedOfflineMode",
                table: "user_preferences");
        }
    }
}
