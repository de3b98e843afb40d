/*
 * Adds five remote-server settings columns to the user_preferences table and removes them again on
 * rollback. Up creates four nullable TEXT columns with length limits and one required boolean
 * column stored as INTEGER, then writes nulls into the text columns of the row whose Id is 1. Down
 * drops the same five columns, so any values stored in them are discarded.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260422191713_AddRemoteServerTlsPreferences")]
    public partial class AddRemoteServerTlsPreferences : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The maxLength values (1024 for this column and for the certificate path, 16 for the
            // TLS mode, 128 for the password reference) cap how much each column can hold.
            migrationBuilder.AddColumn<string>(
                name: "RemoteServerForwardedHeadersKnownNetworks",
                table: "user_preferences",
                type: "TEXT",
                maxLength: 1024,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "RemoteServerTlsMode",
                table: "user_preferences",
                type: "TEXT",
                maxLength: 16,
                nullable: true);

            // The column is non-nullable, so every existing row receives the default of false when
            // the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "RemoteServerTrustForwardedHeaders",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "RemoteServerUserCertPasswordRef",
                table: "user_preferences",
                type: "TEXT",
                maxLength: 128,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "RemoteServerUserCertPath",
                table: "user_preferences",
                type: "TEXT",
                maxLength: 1024,
                nullable: true);

            // Only the four text columns are listed, so the boolean in the row with Id 1 keeps the
            // false default it got above.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "RemoteServerForwardedHeadersKnownNetworks", "RemoteServerTlsMode", "RemoteServerUserCertPasswordRef", "RemoteServerUserCertPath" },
                values: new object[] { null, null, null, null });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The columns are dropped in the same order they were added, and no data is copied out
            // first.
            migrationBuilder.DropColumn(
                name: "RemoteServerForwardedHeadersKnownNetworks",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "RemoteServerTlsMode",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "RemoteServerTrustForwardedHeaders",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "RemoteServerUserCertPasswordRef",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "RemoteServerUserCertPath",
                table: "user_preferences");
        }
    }
}
