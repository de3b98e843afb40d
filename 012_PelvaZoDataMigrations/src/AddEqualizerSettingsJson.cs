/*
 * Adds a nullable text column, EqualizerSettingsJson, to user_preferences on upgrade and drops it
 * again on rollback.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260327182336_AddEqualizerSettingsJson")]
    public partial class AddEqualizerSettingsJson : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column needs no default for rows that already exist.
            migrationBuilder.AddColumn<string>(
                name: "EqualizerSettingsJson",
                table: "user_preferences",
                type: "TEXT",
                nullable: true);

            // Sets the seeded row (Id 1, the only id the table's check constraint allows) to null,
            // matching its HasData entry, which gives this column no value.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                column: "EqualizerSettingsJson",
                value: null);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored equalizer settings, and a later Up restores
            // it empty.
            migrationBuilder.DropColumn(
                name: "EqualizerSettingsJson",
                table: "user_preferences");
        }
    }
}
