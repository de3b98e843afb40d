/*
 * Extends the user_preferences table with two non-null columns, a boolean flag and a text profile,
 * and then rewrites the row whose Id is 1 to match. Up adds both columns before touching that row,
 * because the update names them. Down drops the columns in the same order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <summary>
    /// Adds the OpenAI-compatible profile selector and DenyDataCollection privacy
    /// flag to the user preferences. Both are additive with defaults, and the
    /// seeded preferences row is set to auto with data collection allowed.
    /// </summary>
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260928182120_AddOpenAiCompatibleProfileAndPrivacy")]
    public partial class AddOpenAiCompatibleProfileAndPrivacy : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each existing row is filled with false, because a non-null column added to a table
            // that already has rows needs a value for every row.
            migrationBuilder.AddColumn<bool>(
                name: "OpenAiCompatibleDenyDataCollection",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "OpenAiCompatibleProfile",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "auto");

            // This runs after both AddColumn calls, since the update writes to the two columns
            // they create.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "OpenAiCompatibleDenyDataCollection", "OpenAiCompatibleProfile" },
                values: new object[] { false, "auto" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any values users chose, so running Up again restores
            // only the defaults.
            migrationBuilder.DropColumn(
                name: "OpenAiCompatibleDenyDataCollection",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "OpenAiCompatibleProfile",
                table: "user_preferences");
        }
    }
}
