/*
 * Extends the file organization session and log tables so an organization run can record its
 * progress and failures and keep backup data for undoing changes, and removes the log-to-track
 * foreign key. Up adds every new column and drops the constraint, and Down removes the same
 * columns and restores the constraint with cascade delete.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20261013182030_RecoverableFileOrganization")]
    public partial class RecoverableFileOrganization : Migration
    {
        /// <summary>
        /// Each new non-nullable column gets a default, so rows that already exist take that value
        /// when the column is added.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // With this constraint gone, the database no longer checks that a log's TrackId
            // matches a track, and deleting a track no longer cascades to its log rows.
            migrationBuilder.DropForeignKey("FK_file_organization_logs_tracks_TrackId", "file_organization_logs");
            migrationBuilder.AddColumn<int>("FailedFiles", "file_organization_sessions", type: "INTEGER", nullable: false, defaultValue: 0);
            // Booleans use the INTEGER store type, so existing sessions read back as false (0).
            migrationBuilder.AddColumn<bool>("RecoveryDataDiscarded", "file_organization_sessions", type: "INTEGER", nullable: false, defaultValue: false);
            migrationBuilder.AddColumn<long>("RetainedBackupBytes", "file_organization_sessions", type: "INTEGER", nullable: false, defaultValue: 0L);
            // Existing sessions are marked "Completed", which treats every run from before this
            // migration as finished.
            migrationBuilder.AddColumn<string>("State", "file_organization_sessions", type: "TEXT", nullable: false, defaultValue: "Completed");
            migrationBuilder.AddColumn<long>("BackupBytes", "file_organization_logs", type: "INTEGER", nullable: false, defaultValue: 0L);
            migrationBuilder.AddColumn<bool>("BackupDiscardPending", "file_organization_logs", type: "INTEGER", nullable: false, defaultValue: false);
            migrationBuilder.AddColumn<string>("BackupHash", "file_organization_logs", type: "TEXT", nullable: true);
            migrationBuilder.AddColumn<string>("BackupPath", "file_organization_logs", type: "TEXT", nullable: true);
            migrationBuilder.AddColumn<string>("Error", "file_organization_logs", type: "TEXT", nullable: true);
            // Existing log rows get the Phase "Legacy", which sets them apart from rows written
            // under the new recovery columns.
            migrationBuilder.AddColumn<string>("Phase", "file_organization_logs", type: "TEXT", nullable: false, defaultValue: "Legacy");
            // Nullable, so existing logs have no revert time.
            migrationBuilder.AddColumn<DateTime>("RevertedAt", "file_organization_logs", type: "TEXT", nullable: true);
            migrationBuilder.AddColumn<string>("SourceHash", "file_organization_logs", type: "TEXT", nullable: true);
            migrationBuilder.AddColumn<string>("TemporaryPath", "file_organization_logs", type: "TEXT", nullable: true);
        }

        /// <summary>
        /// Undoes Up by dropping the thirteen added columns. Any data they hold is lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn("FailedFiles", "file_organization_sessions");
            migrationBuilder.DropColumn("RecoveryDataDiscarded", "file_organization_sessions");
            migrationBuilder.DropColumn("RetainedBackupBytes", "file_organization_sessions");
            migrationBuilder.DropColumn("State", "file_organization_sessions");
            migrationBuilder.DropColumn("BackupBytes", "file_organization_logs");
            migrationBuilder.DropColumn("BackupDiscardPending", "file_organization_logs");
            migrationBuilder.DropColumn("BackupHash", "file_organization_logs");
            migrationBuilder.DropColumn("BackupPath", "file_organization_logs");
            migrationBuilder.DropColumn("Error", "file_organization_logs");
            migrationBuilder.DropColumn("Phase", "file_organization_logs");
            migrationBuilder.DropColumn("RevertedAt", "file_organization_logs");
            migrationBuilder.DropColumn("SourceHash", "file_organization_logs");
            migrationBuilder.DropColumn("TemporaryPath", "file_organization_logs");
            // Restores the constraint as it stood before Up, so deleting a track again deletes its
            // organization log rows.
            migrationBuilder.AddForeignKey("FK_file_organization_logs_tracks_TrackId", "file_organization_logs", "TrackId", "tracks", principalColumn: "Id", onDelete: ReferentialAction.Cascade);
        }
    }
}
