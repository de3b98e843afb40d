using Microsoft.EntityFrameworkCore.Migrations;

namespace PelvaZo.Data.Migrations
{
    /// <summary>
    /// Adds the artist_correction_sessions / artist_correction_changes tables
    /// for the correction-workflow history store.
    /// </summary>
    public partial class ArtistCorrectionHistory : Migration
    {
        /// <summary>
        /// Drops the correction history tables, changes before sessions.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Changes are dropped before sessions, so no change record outlives the session table
            // it belongs to; keep this order when editing.
            migrationBuilder.DropTable(
                name: "artist_correction_changes");

            // Sessions go last, once no change records remain.
            migrationBuilder.DropTable(
                name: "artist_correction_sessions");
        }
    }
}
