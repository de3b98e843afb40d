/*
 * Brings the database up to the model that adds Gemini settings. Up adds two monthly call caps and
 * two model-name columns to user_preferences, writes their values into the seeded row keyed by Id
 * 1, and adds a nullable Language column to tracks. Down drops all five columns again.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddGeminiProviderSupport : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL, so a default is required; rows already in the table get 0.
            migrationBuilder.AddColumn<int>(
                name: "AiMonthlyCallCapGeminiApi",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AiMonthlyCallCapGeminiCli",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // The default only fills existing rows. UpdateData below sets the seeded row's model
            // name.
            migrationBuilder.AddColumn<string>(
                name: "GeminiApiModel",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "GeminiCliModel",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Must run after the AddColumn calls, because the columns must exist first. It keys on
            // Id 1, the same row the snapshot seeds with HasData, so the stored values match the
            // model's seed data.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "AiMonthlyCallCapGeminiApi", "AiMonthlyCallCapGeminiCli", "GeminiApiModel", "GeminiCliModel" },
                values: new object[] { 0, 0, "gemini-2.0-flash", "" });

            // The target model also adds the track language from here on.
            migrationBuilder.AddColumn<string>(
                name: "Language",
                table: "tracks",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards every value stored in them, including the model name
            // set by UpdateData.
            migrationBuilder.DropColumn(
                name: "Language",
                table: "tracks");

            migrationBuilder.DropColumn(
                name: "AiMonthlyCallCapGeminiApi",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiMonthlyCallCapGeminiCli",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "GeminiApiModel",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "GeminiCliModel",
                table: "user_preferences");
        }
    }
}
