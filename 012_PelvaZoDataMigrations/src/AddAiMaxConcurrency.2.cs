using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260406161334_AddAiMaxConcurrency")]
    public partial class AddAiMaxConcurrency : Migration
    {
    }
}
