/*
 * Adds four non-nullable boolean columns to the user_preferences, tracks and
 * dynamic_playlist_config tables, and Down removes them again. EF Core runs Up when applying the
 * migration and Down when reverting it. The DbContext attribute ties it to PelvaZoDbContext. Every
 * new column defaults to false, so existing rows read as not live and not excluded.
 */
namespace PelvaZo.Data.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;
using PelvaZo.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;

/// <inheritdoc />
[DbContext(typeof(PelvaZoDbContext))]
[Migration("20260416195645_AddLiveTrackDetectionAndExclusion")]
public partial class AddLiveTrackDetectionAndExclusion : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The false default fills every row already in the table, which is what lets a NOT NULL
        // column be added to a populated table; stored as INTEGER, false is 0.
        migrationBuilder.AddColumn<bool>(
            name: "ExcludeLiveTracksByDefaultOnDynamicPlaylists",
            table: "user_preferences",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<bool>(
            name: "ExcludeLiveTracksByDefaultOnSpotifyImport",
            table: "user_preferences",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<bool>(
            name: "IsLive",
            table: "tracks",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<bool>(
            name: "ExcludeLiveTracks",
            table: "dynamic_playlist_config",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping these columns discards any values stored in them, so running Up again later
        // resets every flag to false.
        migrationBuilder.DropColumn(
            name: "ExcludeLiveTracksByDefaultOnDynamicPlaylists",
            table: "user_preferences");

        migrationBuilder.DropColumn(
            name: "ExcludeLiveTracksByDefaultOnSpotifyImport",
            table: "user_preferences");

        migrationBuilder.DropColumn(
            name: "IsLive",
            table: "tracks");

        migrationBuilder.DropColumn(
            name: "ExcludeLiveTracks",
            table: "dynamic_playlist_config");
    }
}
