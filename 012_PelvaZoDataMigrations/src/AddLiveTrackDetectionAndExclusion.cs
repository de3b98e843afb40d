/*
 * Extends three tables with boolean flags through EF Core's Up and Down hooks: a live marker on
 * tracks, an exclusion switch on dynamic_playlist_config, and two default settings on
 * user_preferences. Up adds each column as NOT NULL INTEGER with a false default. Down drops the
 * same four columns, giving the schema back its earlier shape.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddLiveTrackDetectionAndExclusion : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing tracks receive false, so none counts as live until the flag is set
            // explicitly.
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

            // Both user_preferences flags start false, so existing users keep live tracks included
            // until they change the setting.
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
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropColumn undoes one AddColumn from Up, and any flag values written since then
            // are lost.
            migrationBuilder.DropColumn(
                name: "IsLive",
                table: "tracks");

            migrationBuilder.DropColumn(
                name: "ExcludeLiveTracks",
                table: "dynamic_playlist_config");

            migrationBuilder.DropColumn(
                name: "ExcludeLiveTracksByDefaultOnDynamicPlaylists",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "ExcludeLiveTracksByDefaultOnSpotifyImport",
                table: "user_preferences");
        }
    }
}
