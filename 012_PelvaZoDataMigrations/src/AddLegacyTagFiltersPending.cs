/*
 * Adds a non-null boolean flag to dynamic_playlist_config and sets it on existing rows where any
 * legacy tag filter column holds a real value; Down drops the flag.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20261130181059_AddLegacyTagFiltersPending")]
    public partial class AddLegacyTagFiltersPending : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The false default means existing rows start unflagged until the update below marks
            // them.
            migrationBuilder.AddColumn<bool>(
                name: "LegacyTagFiltersPending",
                table: "dynamic_playlist_config",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            string[] legacyTagFilterColumns =
            [
                "RequiredSubgenres",
                "ExcludedSubgenres",
                "RequiredThemes",
                "RequiredInstruments",
                "RequiredVocalTypes",
                "RequiredProductionStyles",
            ];

            // For each column, NULL becomes empty, every pipe is removed, and spaces, tabs, line
            // feeds and carriage returns are trimmed from both ends; for example "| |" ends empty,
            // while "|Jazz|" leaves "Jazz".
            string hasTagFilterValue = string.Join(
                " OR ",
                Array.ConvertAll(
                    legacyTagFilterColumns,
                    column => $"TRIM(REPLACE(COALESCE({column}, ''), '|', ''), ' ' || char(9, 10, 13)) <> ''"));

            // The conditions are joined with OR, so one non-empty column is enough to flag a row.
            migrationBuilder.Sql(
                $"UPDATE dynamic_playlist_config SET LegacyTagFiltersPending = 1 WHERE {hasTagFilterValue};");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards the flags set by Up.
            migrationBuilder.DropColumn(
                name: "LegacyTagFiltersPending",
                table: "dynamic_playlist_config");
        }
    }
}
