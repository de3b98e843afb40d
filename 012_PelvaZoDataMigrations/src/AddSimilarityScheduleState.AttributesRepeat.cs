using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations;

/// <inheritdoc />
[DbContext(typeof(PelvaZoDbContext))]
[Migration("20261118165740_AddSimilarityScheduleState")]
public partial class AddSimilarityScheduleState : Migration;
