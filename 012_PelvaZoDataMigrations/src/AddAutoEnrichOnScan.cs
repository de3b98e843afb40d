/*
 * Adds a non-nullable boolean AutoEnrichOnScan column, stored as INTEGER, to user_preferences, and
 * sets it true on the seeded row with Id 1. Down removes the column again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20261130162254_AddAutoEnrichOnScan")]
    public partial class AddAutoEnrichOnScan : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, existing rows take the default of true when the
            // column is added.
            migrationBuilder.AddColumn<bool>(
                name: "AutoEnrichOnScan",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: true);

            // Writes true onto the row keyed by Id 1. This must run after AddColumn, because the
            // column has to exist first.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumns: new[] { "Id" },
                keyColumnTypes: new[] { "INTEGER" },
                keyValues: new object[] { 1 },
                columns: new[] { "AutoEnrichOnScan" },
                columnTypes: new[] { "INTEGER" },
                values: new object[] { true });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored value, so reapplying Up resets all rows to
            // true.
            migrationBuilder.DropColumn(
                name: "AutoEnrichOnScan",
                table: "user_preferences");
        }
    }
}
