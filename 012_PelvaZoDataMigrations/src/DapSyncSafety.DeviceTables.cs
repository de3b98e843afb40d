using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20261014000647_DapSyncSafety")]
    public partial class DapSyncSafety : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so rows already in Device need no default; a null LastDapId means no
            // portable player has been recorded for that device yet.
            migrationBuilder.AddColumn<Guid>(
                name: "LastDapId",
                table: "Device",
                type: "TEXT",
                nullable: true);

            // Added before the backfill below, which writes into this column and would fail if it
            // ran first.
            migrationBuilder.AddColumn<string>(
                name: "DriveRoot",
                table: "DeviceMapping",
                type: "TEXT",
                maxLength: 500,
                nullable: true);

            // US-053: deployment volumes from before this column have no root
            // recorded. Backfill the sole existing volume per DAP so they resolve
            // as non-ambiguous; multi-volume rows stay null and are skipped by
            // retarget until re-saved. Guarded to fire exactly once, at the moment
            // DriveRoot is introduced.
            migrationBuilder.Sql(
                """
                UPDATE DeviceMapping
                   SET DriveRoot = '/Volumes/' || VolumeName
                 WHERE DriveRoot IS NULL
                   AND (SELECT COUNT(*) FROM DeviceMapping AS m WHERE m.DeviceId = DeviceMapping.DeviceId) = 1;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any stored player ids and mount roots, including the
            // backfilled ones, so a later re-upgrade only restores roots for single-volume
            // players.
            migrationBuilder.DropColumn(
                name: "LastDapId",
                table: "Device");

            migrationBuilder.DropColumn(
                name: "DriveRoot",
                table: "DeviceMapping");
        }
    }
}
