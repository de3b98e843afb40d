using PelvaZo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace PelvaZo.Data.Migrations;

[DbContext(typeof(PelvaZoDbContext))]
[Migration("20260405234926_AddOpenAiCompatibleProvider")]
public partial class AddOpenAiCompatibleProvider : Migration
{
}
