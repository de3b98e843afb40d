/*
 * Adds four non-null columns to user_preferences and creates a library_exclusions table for
 * SQLite, as the Sqlite:Autoincrement annotation shows. Existing rows get each new column's
 * default of 0 or an empty string, and only the row with Id 1 is then updated to concrete values.
 * Down reverses all of this by dropping the table and the four columns.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddCopilotCliModelAndAiSummaryTimeout : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A NOT NULL column can't be added to a table that already has rows without a default,
            // so every existing row starts at 0 here.
            migrationBuilder.AddColumn<int>(
                name: "AiSummaryTimeoutSeconds",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<string>(
                name: "CopilotCliModel",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // This must run after both AddColumn calls because it writes to those columns; rows
            // other than Id 1 keep 0 and "".
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "AiSummaryTimeoutSeconds", "CopilotCliModel" },
                values: new object[] { 30, "claude-haiku-4.5" });

            // The rest of what this migration's target model adds over the previous one.
            migrationBuilder.AddColumn<int>(
                name: "SpotifyOAuthPort",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Like the columns above, this starts at 0 in every existing row until the UpdateData
            // below.
            migrationBuilder.AddColumn<int>(
                name: "TrackDisplayLimit",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // If an insert leaves them out, ExcludedAt is filled by the database with the insert
            // time and Reason falls back to "UserRemoved".
            migrationBuilder.CreateTable(
                name: "library_exclusions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExcludedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    FilePath = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false, defaultValue: "UserRemoved")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_library_exclusions", x => x.Id);
                });

            // Only the Id 1 row gets these values, for example OAuth port 8182 and a display limit
            // of 5000.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "SpotifyOAuthPort", "TrackDisplayLimit" },
                values: new object[] { 8182, 5000 });

            // The index is unique, so inserting a second exclusion with the same FilePath fails
            // instead of adding a duplicate.
            migrationBuilder.CreateIndex(
                name: "idx_library_exclusions_path",
                table: "library_exclusions",
                column: "FilePath",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes idx_library_exclusions_path, so no separate
            // DropIndex is needed.
            migrationBuilder.DropTable(
                name: "library_exclusions");

            migrationBuilder.DropColumn(
                name: "SpotifyOAuthPort",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "TrackDisplayLimit",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiSummaryTimeoutSeconds",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "CopilotCliModel",
                table: "user_preferences");
        }
    }
}
