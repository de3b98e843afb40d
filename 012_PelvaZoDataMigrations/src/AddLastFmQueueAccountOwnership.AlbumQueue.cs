/*
 * Extends the LastFmAlbumQueue table with five nullable columns that record an owning account, the
 * leasing worker, lease clearance and last activity, plus a composite index over account, status
 * and dequeue time. Up adds the columns before the index so the index can reference the new
 * account column, and Down reverses the steps in the opposite order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace PelvaZo.Data.Migrations;

/// <summary>
/// Adds last-fm-queue account ownership and lifecycle columns.
/// </summary>
[DbContext(typeof(PelvaZoDbContext))]
[Migration("20261013152847_AddLastFmQueueAccountOwnership")]
public partial class AddLastFmQueueAccountOwnership : Migration
{
    /// <summary>
    /// Applies additive schema changes.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Every added column is nullable, so existing rows simply receive null and no default
        // value or backfill is needed for the migration to succeed on a populated table.
        migrationBuilder.AddColumn<DateTime>(
            name: "LastActivityAt",
            table: "LastFmAlbumQueue",
            type: "TEXT",
            nullable: true);

        // Only a plain integer column is added here; no foreign key constraint is created, so rows
        // may hold no account or an unmatched one.
        migrationBuilder.AddColumn<int>(
            name: "LastFmAlbumQueueAccountId",
            table: "LastFmAlbumQueue",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "LeaseClearedAt",
            table: "LastFmAlbumQueue",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "LeaseClearedReason",
            table: "LastFmAlbumQueue",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "LeaseWorkerId",
            table: "LastFmAlbumQueue",
            type: "TEXT",
            nullable: true);

        // The account id comes first, so the index serves queries filtered by account, then
        // status, then ordered by DequeuedAt; Status and DequeuedAt must already exist in the
        // table.
        migrationBuilder.CreateIndex(
            name: "IX_LastFmAlbumQueue_LastFmAlbumQueueAccountId_Status_DequeuedAt",
            table: "LastFmAlbumQueue",
            columns: new[] { "LastFmAlbumQueueAccountId", "Status", "DequeuedAt" });
    }

    /// <summary>
    /// Reverts the queue-account ownership schema changes.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index is dropped first because it covers LastFmAlbumQueueAccountId, which is dropped
        // below.
        migrationBuilder.DropIndex(
            name: "IX_LastFmAlbumQueue_LastFmAlbumQueueAccountId_Status_DequeuedAt",
            table: "LastFmAlbumQueue");

        // Dropping these columns discards their stored values, so rolling back loses ownership and
        // lease data.
        migrationBuilder.DropColumn(
            name: "LastActivityAt",
            table: "LastFmAlbumQueue");

        migrationBuilder.DropColumn(
            name: "LastFmAlbumQueueAccountId",
            table: "LastFmAlbumQueue");

        migrationBuilder.DropColumn(
            name: "LeaseClearedAt",
            table: "LastFmAlbumQueue");

        migrationBuilder.DropColumn(
            name: "LeaseClearedReason",
            table: "LastFmAlbumQueue");

        migrationBuilder.DropColumn(
            name: "LeaseWorkerId",
            table: "LastFmAlbumQueue");
    }
}
