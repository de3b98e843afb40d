#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddExternalLibraryExpansionDiscovery : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "idx_library_expansion_recommendations_snapshot",
                table: "library_expansion_recommendations");

            migrationBuilder.AddColumn<string>(
                name: "ProviderName",
                table: "library_expansion_recommendations",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "RecommendationSource",
                table: "library_expansion_recommendations",
                type: "TEXT",
                maxLength: 32,
                nullable: false,
                defaultValue: "library-similarity");

            migrationBuilder.CreateIndex(
                name: "idx_library_expansion_recommendations_snapshot",
                table: "library_expansion_recommendations",
                columns: new[] { "PlaylistId", "RecommendationSource", "RecommendationType", "ArtistName", "AlbumTitle", "InputSnapshotHash" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "idx_library_expansion_recommendations_snapshot",
                table: "library_expansion_recommendations");

            migrationBuilder.DropColumn(
                name: "ProviderName",
                table: "library_expansion_recommendations");

            migrationBuilder.DropColumn(
                name: "RecommendationSource",
                table: "library_expansion_recommendations");

            migrationBuilder.CreateIndex(
                name: "idx_library_expansion_recommendations_snapshot",
                table: "library_expansion_recommendations",
                columns: new[] { "PlaylistId", "RecommendationType", "ArtistName", "AlbumTitle", "InputSnapshotHash" });
        }
    }
}
