using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PelvaZo.Data.Migrations;

[DbContext(typeof(PelvaZoDbContext))]
[Migration("20261130162254_AddAutoEnrichOnScan")]
public partial class AddAutoEnrichOnScan : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
