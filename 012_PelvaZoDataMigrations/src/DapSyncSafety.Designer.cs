using PelvaZo.Data;
using PelvaZo.Domain.DevicesSync;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Infrastructure;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    public partial class DapSyncSafety : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_sync_devices_dap_sync_targets_TargetId",
                table: "sync_devices");

            migrationBuilder.DropTable(
                name: "dap_sync_entries");

            migrationBuilder.DropTable(
                name: "dap_sync_owned_files");

            migrationBuilder.DropTable(
                name: "dap_sync_runs");

            migrationBuilder.DropTable(
                name: "dap_sync_targets");

            migrationBuilder.DropIndex(
                name: "IX_sync_devices_TargetId",
                table: "sync_devices");

            migrationBuilder.DropColumn(
                name: "TargetId",
                table: "sync_devices");
        }
    }
}
