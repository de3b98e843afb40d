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
    }
}
