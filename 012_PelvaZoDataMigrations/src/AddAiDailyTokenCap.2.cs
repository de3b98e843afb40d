using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddAiDailyTokenCap : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(
                name: "AiDailyTokenCapAnthropicApi",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AiDailyTokenCapAnthropicCli",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AiDailyTokenCapCopilotCli",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AiDailyTokenCapGeminiApi",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AiDailyTokenCapGeminiCli",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AiDailyTokenCapOllama",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AiDailyTokenCapOpenAiCompatible",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "AiDailyTokenCapAnthropicApi",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiDailyTokenCapAnthropicCli",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiDailyTokenCapCopilotCli",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiDailyTokenCapGeminiApi",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiDailyTokenCapGeminiCli",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiDailyTokenCapOllama",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiDailyTokenCapOpenAiCompatible",
                table: "user_preferences");
        }
    }
}
