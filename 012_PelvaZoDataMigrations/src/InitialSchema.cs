using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialSchema : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops run in reverse dependency order: every table that holds rows pointing at
            // another table is removed before that table. Moving a drop earlier than a table that
            // references it would fail on a foreign key.
            migrationBuilder.DropTable(
                name: "dynamic_playlist_config");

            migrationBuilder.DropTable(
                name: "metadata_sources_config");

            migrationBuilder.DropTable(
                name: "play_history");

            migrationBuilder.DropTable(
                name: "playback_state");

            migrationBuilder.DropTable(
                name: "playlist_generation_history");

            migrationBuilder.DropTable(
                name: "playlist_session_tracks");

            migrationBuilder.DropTable(
                name: "playlist_tracks");

            migrationBuilder.DropTable(
                name: "queue_items");

            migrationBuilder.DropTable(
                name: "similarity_computation_history");

            migrationBuilder.DropTable(
                name: "song_similarity_cache");

            migrationBuilder.DropTable(
                name: "track_genres");

            migrationBuilder.DropTable(
                name: "track_instruments");

            migrationBuilder.DropTable(
                name: "track_metadata_enrichment");

            migrationBuilder.DropTable(
                name: "track_moods");

            migrationBuilder.DropTable(
                name: "track_processing_status");

            migrationBuilder.DropTable(
                name: "track_production_style");

            migrationBuilder.DropTable(
                name: "track_subgenres");

            migrationBuilder.DropTable(
                name: "track_themes");

            migrationBuilder.DropTable(
                name: "track_vocal_characteristics");

            migrationBuilder.DropTable(
                name: "user_preferences");

            // Session tables go only after playlist_session_tracks and queue_items, which are
            // already dropped above.
            migrationBuilder.DropTable(
                name: "playlist_sessions");

            migrationBuilder.DropTable(
                name: "queue_sessions");

            // Playlists outlive playlist_tracks and the generation history that were removed
            // first.
            migrationBuilder.DropTable(
                name: "playlists");

            // Tracks are dropped near the end because history, queue, cache, tagging and
            // enrichment tables were removed above.
            migrationBuilder.DropTable(
                name: "tracks");

            // Library folders go last, once tracks are gone.
            migrationBuilder.DropTable(
                name: "library_folders");
        }
    }
}
