/*
 * Upgrades the database schema for SQLite as an Entity Framework Core migration. Up adds two
 * required text settings to user_preferences and four optional gain and peak numbers to tracks,
 * then creates a pending_scrobbles table with an index on its Timestamp column. Down drops that
 * table first and then removes every column Up added.
 */
using System;
using PelvaZo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260405160445_AddReplayGainGaplessScrobbling")]
    public partial class AddReplayGainGaplessScrobbling : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is NOT NULL, so the default is written into every existing row when the
            // column is added and no row is left empty.
            migrationBuilder.AddColumn<string>(
                name: "DefaultTrackTransition",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "Silent");

            migrationBuilder.AddColumn<string>(
                name: "ReplayGainMode",
                table: "user_preferences",
                type: "TEXT",
                nullable: false,
                defaultValue: "off");

            // These four gain and peak columns are nullable, so existing tracks start with NULL
            // and need no default.
            migrationBuilder.AddColumn<float>(
                name: "ReplayGainAlbumGain",
                table: "tracks",
                type: "REAL",
                nullable: true);

            migrationBuilder.AddColumn<float>(
                name: "ReplayGainAlbumPeak",
                table: "tracks",
                type: "REAL",
                nullable: true);

            migrationBuilder.AddColumn<float>(
                name: "ReplayGainTrackGain",
                table: "tracks",
                type: "REAL",
                nullable: true);

            migrationBuilder.AddColumn<float>(
                name: "ReplayGainTrackPeak",
                table: "tracks",
                type: "REAL",
                nullable: true);

            // The Autoincrement annotation asks SQLite not to reuse ids of deleted rows. Timestamp
            // is a long stored as INTEGER, while CreatedAt is filled by SQLite's CURRENT_TIMESTAMP
            // at insert time when no value is given.
            migrationBuilder.CreateTable(
                name: "pending_scrobbles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Track = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    Artist = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    AlbumArtist = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    Album = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    DurationSeconds = table.Column<int>(type: "INTEGER", nullable: true),
                    TrackNumber = table.Column<int>(type: "INTEGER", nullable: true),
                    Timestamp = table.Column<long>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    // Id alone is the primary key, so two scrobbles with identical track, artist
                    // and timestamp are still stored as separate rows.
                    table.PrimaryKey("PK_pending_scrobbles", x => x.Id);
                });

            // Only the row keyed Id 1 is updated, and it is set to the same values the column
            // defaults already gave it.
            migrationBuilder.UpdateData(
                table: "user_preferences",
                keyColumn: "Id",
                keyValue: 1,
                columns: new[] { "DefaultTrackTransition", "ReplayGainMode" },
                values: new object[] { "Silent", "off" });

            // The index lets queries that filter or sort by Timestamp avoid a full table scan.
            migrationBuilder.CreateIndex(
                name: "idx_pending_scrobbles_timestamp",
                table: "pending_scrobbles",
                column: "Timestamp");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its index, so no separate index drop is needed.
            migrationBuilder.DropTable(
                name: "pending_scrobbles");

            migrationBuilder.DropColumn(
                name: "DefaultTrackTransition",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "ReplayGainMode",
                table: "user_preferences");

            // Any stored gain and peak values are lost when these columns are dropped.
            migrationBuilder.DropColumn(
                name: "ReplayGainAlbumGain",
                table: "tracks");

            migrationBuilder.DropColumn(
                name: "ReplayGainAlbumPeak",
                table: "tracks");

            migrationBuilder.DropColumn(
                name: "ReplayGainTrackGain",
                table: "tracks");

            migrationBuilder.DropColumn(
                name: "ReplayGainTrackPeak",
                table: "tracks");
        }
    }
}
