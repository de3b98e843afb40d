using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260326174416_AddAnthropicModelSelectionAndAiUsageCaps")]
    public partial class AddAnthropicModelSelectionAndAiUsageCaps : Migration
    {
    }
}
