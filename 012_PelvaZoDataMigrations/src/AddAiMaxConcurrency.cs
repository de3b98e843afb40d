/*
 * Adds a required integer AiMaxConcurrency column to user_preferences, sets it to 3 on the row
 * with Id 1, and drops the column on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260406161334_AddAiMaxConcurrency")]
    public partial class AddAiMaxConcurrency : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with a default of 0, so existing rows receive a value when the column
            // is added.
            migrationBuilder.AddColumn<int>(
                name: "AiMaxConcurrency",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Must run after AddColumn, and only row Id 1 changes; other rows keep 0.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                column: "AiMaxConcurrency",
                value: 3);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored value, including the 3 set in Up.
            migrationBuilder.DropColumn(
                name: "AiMaxConcurrency",
                table: "user_preferences");
        }
    }
}
