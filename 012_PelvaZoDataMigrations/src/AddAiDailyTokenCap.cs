/*
 * Entity Framework Core migration that adds seven per-provider daily token cap columns to
 * user_preferences and a TokensUsed column to AiUsageLogs, then writes cap values into the
 * user_preferences row with Id 1. Up and Down are inverses: Down drops exactly the eight columns
 * that Up adds. No existing column or row is removed by Up.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260406203048_AddAiDailyTokenCap")]
    public partial class AddAiDailyTokenCap : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each cap column is non-nullable with a default of 0, so rows already in
            // user_preferences receive 0 when the column is added instead of leaving a non-null
            // column with no value.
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

            // Unlike the cap columns, TokensUsed is nullable and has no default, so log rows
            // written before this migration hold null rather than 0, which keeps them apart from
            // entries that record zero tokens.
            migrationBuilder.AddColumn<int>(
                name: "TokensUsed",
                table: "AiUsageLogs",
                type: "INTEGER",
                nullable: true);

            // Sets the seven cap columns of the row with Id 1 to 0, matching the column defaults.
            // This has to come after the AddColumn calls, because it writes to columns that only
            // exist once they have run.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "AiDailyTokenCapAnthropicApi", "AiDailyTokenCapAnthropicCli", "AiDailyTokenCapCopilotCli", "AiDailyTokenCapGeminiApi", "AiDailyTokenCapGeminiCli", "AiDailyTokenCapOllama", "AiDailyTokenCapOpenAiCompatible" },
                values: new object[] { 0, 0, 0, 0, 0, 0, 0 });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any cap values stored in these columns. No data update needs
            // reversing, because the columns that the UpdateData call wrote to are dropped
            // entirely.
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

            // Dropping TokensUsed loses every recorded token count in AiUsageLogs, while the log
            // rows themselves remain.
            migrationBuilder.DropColumn(
                name: "TokensUsed",
                table: "AiUsageLogs");
        }
    }
}
