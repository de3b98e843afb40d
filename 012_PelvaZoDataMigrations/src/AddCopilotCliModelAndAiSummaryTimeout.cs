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

            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "AiSummaryTimeoutSeconds", "CopilotCliModel" },
                values: new object[] { 30, "claude-haiku-4.5" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "AiSummaryTimeoutSeconds",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "CopilotCliModel",
                table: "user_preferences");
        }
    }
}
