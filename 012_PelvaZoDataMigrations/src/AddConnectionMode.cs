/*
 * Adds a ConnectionMode text column to the user_preferences table by running raw SQL when this
 * migration is applied.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddConnectionMode : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The 'Local' default fills existing rows, so NOT NULL holds for them, and the CHECK
            // rejects values longer than 16 characters.
            migrationBuilder.Sql(
                "ALTER TABLE user_preferences ADD COLUMN ConnectionMode TEXT NOT NULL DEFAULT 'Local' CHECK(length(ConnectionMode) <= 16);");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
