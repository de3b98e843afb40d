/*
 * An Entity Framework Core migration that adds fourteen non-null columns to the user_preferences
 * table: seven TEXT call-cap period columns and seven INTEGER per-minute cap columns, one of each
 * for seven name suffixes. Up first adds every column with a default, so rows already in the table
 * pass the non-null rule, and then overwrites those values on the row whose Id is 1. Down drops
 * the same fourteen columns, which also removes what Up wrote to row 1. The DbContext attribute
 * binds the migration to PelvaZoDbContext, and the Migration id orders it among the other
 * migrations of that context.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260406020507_AddAiCapPeriodAndRpmSettings")]
    public partial class AddAiCapPeriodAndRpmSettings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each period column is non-null with an empty-string default. Rows that exist when
            // the migration runs therefore hold "" rather than a period name, and only the row
            // updated at the end of Up receives "monthly". Without a default, a non-null column
            // could not be added to a table that already has rows. The six calls that follow
            // differ only in the column's suffix.
            migrationBuilder.AddColumn<string>(
                name: "AiCallCapPeriodAnthropicApi",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "AiCallCapPeriodAnthropicCli",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "AiCallCapPeriodCopilotCli",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "AiCallCapPeriodGeminiApi",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "AiCallCapPeriodGeminiCli",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "AiCallCapPeriodOllama",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "AiCallCapPeriodOpenAiCompatible",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // The per-minute cap columns are INTEGER, non-null and default to 0. Existing rows get
            // 0 here, and the UpdateData call below writes the same 0 to row 1, so those seven
            // columns end up as 0 on every row. The seven calls differ only in their suffix.
            migrationBuilder.AddColumn<int>(
                name: "AiRpmCapAnthropicApi",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AiRpmCapAnthropicCli",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AiRpmCapCopilotCli",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AiRpmCapGeminiApi",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AiRpmCapGeminiCli",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AiRpmCapOllama",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AiRpmCapOpenAiCompatible",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // This step must come after all fourteen AddColumn calls, since it writes to the new
            // columns. It touches only the row with Id 1. Columns and values are paired by
            // position: the first seven columns, the period ones, get "monthly", and the last
            // seven, the per-minute caps, get 0. Both arrays must stay the same length and in the
            // same order when a column is added or removed.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "AiCallCapPeriodAnthropicApi", "AiCallCapPeriodAnthropicCli", "AiCallCapPeriodCopilotCli", "AiCallCapPeriodGeminiApi", "AiCallCapPeriodGeminiCli", "AiCallCapPeriodOllama", "AiCallCapPeriodOpenAiCompatible", "AiRpmCapAnthropicApi", "AiRpmCapAnthropicCli", "AiRpmCapCopilotCli", "AiRpmCapGeminiApi", "AiRpmCapGeminiCli", "AiRpmCapOllama", "AiRpmCapOpenAiCompatible" },
                values: new object[] { "monthly", "monthly", "monthly", "monthly", "monthly", "monthly", "monthly", 0, 0, 0, 0, 0, 0, 0 });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses Up by dropping each column added there, in the same order. Any values
            // stored in them, including the "monthly" written to row 1, are lost. No separate data
            // step is needed to undo the UpdateData call.
            migrationBuilder.DropColumn(
                name: "AiCallCapPeriodAnthropicApi",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiCallCapPeriodAnthropicCli",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiCallCapPeriodCopilotCli",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiCallCapPeriodGeminiApi",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiCallCapPeriodGeminiCli",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiCallCapPeriodOllama",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiCallCapPeriodOpenAiCompatible",
                table: "user_preferences");

            // These seven drops remove the INTEGER per-minute cap columns. Their names must match
            // the AddColumn calls in Up exactly, or the rollback fails on a column that does not
            // exist.
            migrationBuilder.DropColumn(
                name: "AiRpmCapAnthropicApi",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiRpmCapAnthropicCli",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiRpmCapCopilotCli",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiRpmCapGeminiApi",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiRpmCapGeminiCli",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiRpmCapOllama",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiRpmCapOpenAiCompatible",
                table: "user_preferences");
        }
    }
}
