using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260928182120_AddOpenAiCompatibleProfileAndPrivacy")]
    public partial class AddOpenAiCompatibleProfileAndPrivacy : Migration
    {
    }
}
