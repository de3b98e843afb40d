/*
 * Extends the user_preferences table with five AI batch-scheduling settings and seeds them for the
 * row whose Id is 1. Up adds the columns first and then fills them, so the update can only run
 * once the columns exist. Down drops the same five columns, which discards whatever values they
 * hold.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260406010211_AddAiBatchScheduling")]
    public partial class AddAiBatchScheduling : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows need a default. Every row other than Id
            // 1 is left with 0 here and in AiBatchSize.
            migrationBuilder.AddColumn<int>(
                name: "AiBatchInterBatchDelayMs",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AiBatchSize",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // The three TEXT columns take an empty string as their default, so rows that are not
            // updated below hold "" rather than null.
            migrationBuilder.AddColumn<string>(
                name: "AiProcessingScheduleMode",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "AiProcessingWindowEnd",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            migrationBuilder.AddColumn<string>(
                name: "AiProcessingWindowStart",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "");

            // Values match the column list by position, so the window end gets "06:00" and the
            // window start gets "22:00". Reordering either array would swap the settings.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "AiBatchInterBatchDelayMs", "AiBatchSize", "AiProcessingScheduleMode", "AiProcessingWindowEnd", "AiProcessingWindowStart" },
                values: new object[] { 1000, 25, "continuous", "06:00", "22:00" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The Down method needs no separate step to undo the seeded row, because dropping the
            // columns removes the seeded values as well.
            migrationBuilder.DropColumn(
                name: "AiBatchInterBatchDelayMs",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiBatchSize",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiProcessingScheduleMode",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiProcessingWindowEnd",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "AiProcessingWindowStart",
                table: "user_preferences");
        }
    }
}
