/*
 * Adds two nullable text columns to the playback_state table and sets both to null on the row
 * whose Id is 1. Down removes the two columns again and discards any values they hold.
 */
using PelvaZo.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260717144008_AddRoamingSessionOwner")]
    public partial class AddRoamingSessionOwner : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows need no default value and start out null.
            migrationBuilder.AddColumn<string>(
                name: "OwnerDeviceName",
                table: "playback_state",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "OwnerDeviceTokenId",
                table: "playback_state",
                type: "TEXT",
                nullable: true);

            // This must come after both AddColumn calls because it writes to the new columns. It
            // only touches the row keyed by Id 1.
            migrationBuilder.UpdateData(
                table: "playback_state",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "OwnerDeviceName", "OwnerDeviceTokenId" },
                values: new object[] { null, null });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping deletes any stored owner data, so running Up again brings back empty
            // columns, not the old values.
            migrationBuilder.DropColumn(
                name: "OwnerDeviceName",
                table: "playback_state");

            migrationBuilder.DropColumn(
                name: "OwnerDeviceTokenId",
                table: "playback_state");
        }
    }
}
