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
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The columns are non-null, so existing rows need defaults: a cap of 0 and empty strings.
        migrationBuilder.AddColumn<int>(
            name: "AiMonthlyCallCapOpenAiCompatible",
            table: "user_preferences",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        migrationBuilder.AddColumn<string>(
            name: "OpenAiCompatibleBaseUrl",
            table: "user_preferences",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        migrationBuilder.AddColumn<string>(
            name: "OpenAiCompatibleModel",
            table: "user_preferences",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        // Only the preferences row with Id 1 gets a base URL and model. Other rows keep the empty
        // defaults, and the cap stays 0.
        migrationBuilder.UpdateData(
            table: "user_preferences",
            keyColumns: new[] { "Id" },
            keyColumnTypes: new[] { "INTEGER" },
            keyValues: new object[] { 1 },
            columns: new[] { "AiMonthlyCallCapOpenAiCompatible", "OpenAiCompatibleBaseUrl", "OpenAiCompatibleModel" },
            columnTypes: new[] { "INTEGER", "TEXT", "TEXT" },
            values: new object[] { 0, "http://localhost:1234/v1", "gpt-4o-mini" });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Down drops all three columns, so their stored values are lost.
        migrationBuilder.DropColumn(
            name: "AiMonthlyCallCapOpenAiCompatible",
            table: "user_preferences");

        migrationBuilder.DropColumn(
            name: "OpenAiCompatibleBaseUrl",
            table: "user_preferences");

        migrationBuilder.DropColumn(
            name: "OpenAiCompatibleModel",
            table: "user_preferences");
    }
}
