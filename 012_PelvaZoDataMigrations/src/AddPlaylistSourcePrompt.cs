using PelvaZo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Metadata;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260717005447_AddPlaylistSourcePrompt")]
    public partial class AddPlaylistSourcePrompt : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "SourcePrompt",
                table: "playlists",
                type: "TEXT",
                maxLength: 1000,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "SourcePrompt",
                table: "playlists");
        }
    }
}
