using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using PelvaZo.Data;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260405172856_AddFileOrgFavoritesSyncTables")]
    /// <inheritdoc />
    public partial class AddFileOrgFavoritesSyncTables : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting permanently deletes every row in these tables; Up has to run again to
            // recreate them, and the data does not come back.
            migrationBuilder.DropTable(
                name: "file_organization_logs");

            migrationBuilder.DropTable(
                name: "sync_logs");

            migrationBuilder.DropTable(
                name: "sync_profiles");

            migrationBuilder.DropTable(
                name: "file_organization_sessions");

            migrationBuilder.DropTable(
                name: "sync_devices");

            // SQLite cannot drop columns in place for every case, so the EF Core SQLite provider
            // may rebuild user_preferences to remove these. The saved organization and auto-export
            // settings are lost, while the other preference columns are kept.
            migrationBuilder.DropColumn(
                name: "DefaultOrganizationBasePath",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "DefaultOrganizationTemplate",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "FavoritesAutoExportEnabled",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "FavoritesAutoExportPath",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "FavoritesExportUseRelativePaths",
                table: "user_preferences");
        }
    }
}
