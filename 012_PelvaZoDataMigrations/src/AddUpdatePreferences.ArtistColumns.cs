/*
 * Adds two boolean columns, AutoUpdateAlbums and AutoUpdate, to the Artists table as part of the
 * AddUpdatePreferences migration, and removes them again on rollback.
 */
using System; using System.Collections.Generic; using Microsoft.EntityFrameworkCore.Migrations; using Microsoft.EntityFrameworkCore; using Microsoft.EntityFrameworkCore.Infrastructure; using PelvaZo.Data;
#nullable disable
namespace PelvaZo.Data.Migrations {
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260414165358_AddUpdatePreferences")]
    public partial class AddUpdatePreferences : Migration {
        protected override void Up(MigrationBuilder migrationBuilder) {
            // Stored as INTEGER, non-nullable with a default of true, so every existing artist row
            // gets true when the column is added.
            migrationBuilder.AddColumn<bool>(name: "AutoUpdateAlbums", table: "Artists", type: "INTEGER", nullable: false, defaultValue: true);
            migrationBuilder.AddColumn<bool>(name: "AutoUpdate", table: "Artists", type: "INTEGER", nullable: false, defaultValue: true);
        }
        protected override void Down(MigrationBuilder migrationBuilder) {
            // Drops both columns, discarding any per-artist values stored in them.
            migrationBuilder.DropColumn(name: "AutoUpdateAlbums", table: "Artists");
            migrationBuilder.DropColumn(name: "AutoUpdate", table: "Artists");
        }
    }
}
