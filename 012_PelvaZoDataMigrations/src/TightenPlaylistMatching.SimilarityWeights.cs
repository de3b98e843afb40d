/*
 * Records an algorithm version on each dynamic playlist configuration and adds ten similarity
 * weight columns to the user preferences table. Up adds every column as non-null and relies on the
 * column default to fill rows that already exist. It then writes the seeded weight values into the
 * row with Id 1. Down drops the same eleven columns, so any values stored in them are lost on
 * rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    public partial class TightenPlaylistMatching : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-null, so each existing dynamic_playlist_config row takes the
            // default 1. A row inserted later without a value also gets 1.
            migrationBuilder.AddColumn<int>(
                name: "AlgorithmVersion",
                table: "dynamic_playlist_config",
                type: "INTEGER",
                nullable: false,
                defaultValue: 1);

            // Each weight column gets the default 0.0 only so the non-null rule can be met for
            // rows that already exist. The real seeded value is written by the UpdateData call at
            // the end of Up.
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

            // This call must run after all ten AddColumn calls, because it writes into those
            // columns. The check constraint on user_preferences allows only Id 1, so this updates
            // the only possible row; without the call, that row would keep 0.0 for every weight.
            // Columns and values pair by position: for example, the second column,
            // SimilarityWeightGenre, gets 0.14999999999999999, which is 0.15 written as its
            // nearest double.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "SimilarityWeightEra", "SimilarityWeightGenre", "SimilarityWeightInstrumentation", "SimilarityWeightLyricalThemes", "SimilarityWeightMood", "SimilarityWeightProductionStyle", "SimilarityWeightSubgenre", "SimilarityWeightTempo", "SimilarityWeightTone", "SimilarityWeightVocalStyle" },
                values: new object[] { 0.11, 0.14999999999999999, 0.10000000000000001, 0.10000000000000001, 0.13, 0.10000000000000001, 0.10000000000000001, 0.10999999999999999, 0.10000000000000001, 0.10000000000000001 });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses Up one column at a time. Dropping the weight columns discards any
            // weights the user saved, and running Up again restores only the seeded values on row
            // 1.
            migrationBuilder.DropColumn(
                name: "AlgorithmVersion",
                table: "dynamic_playlist_config");

            // No index in the model covers the weight columns, so each one can be dropped without
            // first removing an index.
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

            migrationBuilder.DropColumn(
                name: "SimilarityWeightVocalStyle",
                table: "user_preferences");
        }
    }
}
