using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable warnings

namespace PelvaZo.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(PelvaZoDbContext))]
[Migration("20260316211353_InitialSchema")]
public partial class InitialSchema : Migration { }
