using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PelvaZo.Data;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20261118165740_AddSimilarityScheduleState")]
    public partial class AddSimilarityScheduleState : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<DateTime>(
                name: "SimilarityComputationLastRunUtc",
                table: "user_preferences",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "SimilarityComputationScheduleAnchorUtc",
                table: "user_preferences",
                type: "TEXT",
                nullable: true);

            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumns: new[] { "Id" },
                keyColumnTypes: new[] { "INTEGER" },
                keyValues: new object[] { 1 },
                columns: new[] { "SimilarityComputationLastRunUtc", "SimilarityComputationScheduleAnchorUtc" },
                columnTypes: new[] { "TEXT", "TEXT" },
                values: new object[] { null, null });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "SimilarityComputationLastRunUtc",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "SimilarityComputationScheduleAnchorUtc",
                table: "user_preferences");
        }
    }
}
