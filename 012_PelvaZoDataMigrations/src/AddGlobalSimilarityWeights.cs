/*
 * Adds ten non-null REAL weight columns to user_preferences and fills them in for the preferences
 * row. The designer's check constraint CK_user_preferences_id limits that table to the single row
 * with Id 1. Up first creates all ten columns, each with 0.0 for existing rows, and then writes
 * the starting weights into row 1. Down removes the same ten columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddGlobalSimilarityWeights : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite needs a value for existing rows when a NOT NULL column is added, so
            // defaultValue 0.0 fills them. The designer gives these properties no HasDefaultValue,
            // so the model carries no default of its own and inserts made through the model must
            // set every weight.
            migrationBuilder.AddColumn<double>(
                name: "SimilarityWeightEra",
                table: "user_preferences",
                type: "REAL",
                nullable: false,
                defaultValue: 0.0);

            migrationBuilder.AddColumn<double>(
                name: "SimilarityWeightGenre",
                table: "user_preferences",
                type: "REAL",
                nullable: false,
                defaultValue: 0.0);

            migrationBuilder.AddColumn<double>(
                name: "SimilarityWeightInstrumentation",
                table: "user_preferences",
                type: "REAL",
                nullable: false,
                defaultValue: 0.0);

            migrationBuilder.AddColumn<double>(
                name: "SimilarityWeightLyricalThemes",
                table: "user_preferences",
                type: "REAL",
                nullable: false,
                defaultValue: 0.0);

            // The Mood weight follows the same pattern as the other nine: 0.0 for existing rows
            // until the UpdateData call below overwrites row 1.
            migrationBuilder.AddColumn<double>(
                name: "SimilarityWeightMood",
                table: "user_preferences",
                type: "REAL",
                nullable: false,
                defaultValue: 0.0);

            migrationBuilder.AddColumn<double>(
                name: "SimilarityWeightProductionStyle",
                table: "user_preferences",
                type: "REAL",
                nullable: false,
                defaultValue: 0.0);

            migrationBuilder.AddColumn<double>(
                name: "SimilarityWeightSubgenre",
                table: "user_preferences",
                type: "REAL",
                nullable: false,
                defaultValue: 0.0);

            migrationBuilder.AddColumn<double>(
                name: "SimilarityWeightTempo",
                table: "user_preferences",
                type: "REAL",
                nullable: false,
                defaultValue: 0.0);

            migrationBuilder.AddColumn<double>(
                name: "SimilarityWeightTone",
                table: "user_preferences",
                type: "REAL",
                nullable: false,
                defaultValue: 0.0);

            migrationBuilder.AddColumn<double>(
                name: "SimilarityWeightVocalStyle",
                table: "user_preferences",
                type: "REAL",
                nullable: false,
                defaultValue: 0.0);

            // This must run after all ten AddColumn calls, because it writes to those columns.
            // Columns and values pair by position: the first column, SimilarityWeightEra, gets
            // 0.11, and the second, SimilarityWeightGenre, gets 0.15. The values match the
            // designer's HasData seed, so the row Up writes and the model's seed data agree. Only
            // the row whose Id is 1 is changed.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "SimilarityWeightEra", "SimilarityWeightGenre", "SimilarityWeightInstrumentation", "SimilarityWeightLyricalThemes", "SimilarityWeightMood", "SimilarityWeightProductionStyle", "SimilarityWeightSubgenre", "SimilarityWeightTempo", "SimilarityWeightTone", "SimilarityWeightVocalStyle" },
                values: new object[] { 0.11, 0.15, 0.1, 0.1, 0.13, 0.1, 0.1, 0.11, 0.1, 0.1 });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any weights stored in them. Running Up again writes
            // only the seeded values, not earlier ones.
            migrationBuilder.DropColumn(
                name: "SimilarityWeightEra",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "SimilarityWeightGenre",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "SimilarityWeightInstrumentation",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "SimilarityWeightLyricalThemes",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "SimilarityWeightMood",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "SimilarityWeightProductionStyle",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "SimilarityWeightSubgenre",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "SimilarityWeightTempo",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "SimilarityWeightTone",
                table: "user_preferences");

            // After this last drop, user_preferences has none of the ten weight columns that Up
            // added.
            migrationBuilder.DropColumn(
                name: "SimilarityWeightVocalStyle",
                table: "user_preferences");
        }
    }
}
