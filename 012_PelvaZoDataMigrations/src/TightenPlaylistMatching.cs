/*
 * An EF Core migration that adds a required AiMatchingMode text column to dynamic_playlist_config,
 * and drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PelvaZo.Data.Migrations {
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260928194512_TightenPlaylistMatching")]
    public partial class TightenPlaylistMatching : Migration {
        protected override void Up(MigrationBuilder migrationBuilder) {
            // The column is non-nullable, so the default "Assist" is what fills the rows that
            // already exist.
            migrationBuilder.AddColumn<string>(
                name: "AiMatchingMode",
                table: "dynamic_playlist_config",
                type: "TEXT",
                maxLength: 16,
                nullable: false,
                defaultValue: "Assist");
        }

        protected override void Down(MigrationBuilder migrationBuilder) {
            // Rolling back discards every stored mode value.
            migrationBuilder.DropColumn(
                name: "AiMatchingMode",
                table: "dynamic_playlist_config");
        }
    }
}
