/*
 * Adds four non-null remote-server settings columns to the user_preferences table and removes them
 * again on rollback. Up gives each column a default so existing rows get a value, then writes the
 * row with key 1 explicitly.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using PelvaZo.Data;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260422144450_AddRemoteServerPreferences")]
    public partial class AddRemoteServerPreferences : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-null, so existing rows need this default; booleans are stored as
            // INTEGER, and this one defaults to true.
            migrationBuilder.AddColumn<bool>(
                name: "RemoteServerAdvertiseMdns",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            // Stored values must fit in 16 characters. Existing rows get "Loopback".
            migrationBuilder.AddColumn<string>(
                name: "RemoteServerBindMode",
                table: "user_preferences",
                type: "TEXT",
                maxLength: 16,
                nullable: false,
                defaultValue: "Loopback");

            // Defaults to false, so the feature starts off for every existing row.
            migrationBuilder.AddColumn<bool>(
                name: "RemoteServerEnabled",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "RemoteServerPort",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 5734);

            // Writes the row with Id 1 to the same values the defaults already supply.
            // RemoteServerEnabled is left out, so it keeps its default of false.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "RemoteServerAdvertiseMdns", "RemoteServerBindMode", "RemoteServerPort" },
                values: new object[] { true, "Loopback", 5734 });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards any values stored in it, so a rollback loses these
            // settings.
            migrationBuilder.DropColumn(
                name: "RemoteServerAdvertiseMdns",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "RemoteServerBindMode",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "RemoteServerEnabled",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "RemoteServerPort",
                table: "user_preferences");
        }
    }
}
