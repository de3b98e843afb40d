/*
 * Adds a startup-update-check flag and a skipped-version text column to user_preferences, then
 * sets both on the row with Id 1, while Down drops the two columns. The UpdateData call writes to
 * the new columns, so it must run after both AddColumn calls.
 */
using PelvaZo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260414165358_AddUpdatePreferences")]
    public partial class AddUpdatePreferences : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with a default of true, so existing rows get true without a separate
            // backfill.
            migrationBuilder.AddColumn<bool>(
                name: "EnableStartupUpdateChecks",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            // Nullable and capped at 64 characters, so existing rows start with null.
            migrationBuilder.AddColumn<string>(
                name: "SkippedUpdateVersion",
                table: "user_preferences",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            // Ensure existing user data aligns with new defaults after migration.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "EnableStartupUpdateChecks", "SkippedUpdateVersion" },
                values: new object[] { true, null });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns loses any stored check flag and skipped version, and running Up
            // again restores the defaults rather than the earlier values.
            migrationBuilder.DropColumn(
                name: "EnableStartupUpdateChecks",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "SkippedUpdateVersion",
                table: "user_preferences");
        }
    }
}
