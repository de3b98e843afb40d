/*
 * Gives pending_scrobbles two nullable owner columns and a table that binds a session fingerprint
 * to an account. Up adds the columns, creates the binding table and then indexes the new columns.
 * Down undoes each step, dropping the indexes before the columns they cover.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20261013152847_AddLastFmQueueAccountOwnership")]
    public partial class AddLastFmQueueAccountOwnership : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable with no default, so rows already in the queue stay valid and
            // start with no owner.
            migrationBuilder.AddColumn<string>(
                name: "OwnerAccountKey",
                table: "pending_scrobbles",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "OwnerSessionFingerprint",
                table: "pending_scrobbles",
                type: "TEXT",
                maxLength: 64,
                nullable: true);

            // Both key columns here are capped at 64 characters, matching the owner columns above,
            // so a value from one table fits the other.
            migrationBuilder.CreateTable(
                name: "lastfm_session_bindings",
                columns: table => new
                {
                    SessionFingerprint = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    AccountKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Username = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    RegisteredUnixTime = table.Column<long>(type: "INTEGER", nullable: false),
                    VerifiedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Keying on the fingerprint allows one binding per fingerprint, and a second
                    // insert with the same fingerprint fails.
                    table.PrimaryKey("PK_lastfm_session_bindings", x => x.SessionFingerprint);
                });

            // The column order serves queries that match one account key and read its rows ordered
            // by Timestamp, then Id.
            migrationBuilder.CreateIndex(
                name: "IX_pending_scrobbles_OwnerAccountKey_Timestamp_Id",
                table: "pending_scrobbles",
                columns: new[] { "OwnerAccountKey", "Timestamp", "Id" });

            // This column gets only an index; no foreign key ties it to lastfm_session_bindings.
            migrationBuilder.CreateIndex(
                name: "IX_pending_scrobbles_OwnerSessionFingerprint",
                table: "pending_scrobbles",
                column: "OwnerSessionFingerprint");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "lastfm_session_bindings");

            // The indexes go before the column drops below, since each one covers a column being
            // removed.
            migrationBuilder.DropIndex(
                name: "IX_pending_scrobbles_OwnerAccountKey_Timestamp_Id",
                table: "pending_scrobbles");

            migrationBuilder.DropIndex(
                name: "IX_pending_scrobbles_OwnerSessionFingerprint",
                table: "pending_scrobbles");

            // Any owner values stored in these columns are lost on rollback.
            migrationBuilder.DropColumn(
                name: "OwnerAccountKey",
                table: "pending_scrobbles");

            migrationBuilder.DropColumn(
                name: "OwnerSessionFingerprint",
                table: "pending_scrobbles");
        }
    }
}
