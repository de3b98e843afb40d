/*
 * Creates the schema for syncing to a target: a target table, the files each target owns, the runs
 * made against a target and the per-file entries of each run, then links sync_devices to a target
 * through a new nullable column. Up creates parent tables before children so each foreign key has
 * its principal table in place, then adds the indexes. Down removes the same objects in reverse
 * dependency order.
 */
using PelvaZo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Infrastructure;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20261014000647_DapSyncSafety")]
    public partial class DapSyncSafety : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Targets are created first because owned files, runs and the sync_devices column all
            // reference their Id; the Guid key is stored as TEXT, as SQLite has no native Guid
            // type.
            migrationBuilder.CreateTable(
                name: "dap_sync_targets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    LastBoundRoot = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_dap_sync_targets", x => x.Id);
                });

            // Each owned-file row belongs to one target; Sha256 is capped at 64 characters, the
            // length of a hex SHA-256 digest, and TrackId and ProfileId are optional.
            migrationBuilder.CreateTable(
                name: "dap_sync_owned_files",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TargetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RelativePath = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: false),
                    PathKey = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Sha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    ByteLength = table.Column<long>(type: "INTEGER", nullable: false),
                    PublishedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: true),
                    ProfileId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_dap_sync_owned_files", x => x.Id);
                    // Restrict means a target cannot be deleted while any owned-file row still
                    // points at it; the delete fails rather than cascading.
                    table.ForeignKey(
                        name: "FK_dap_sync_owned_files_dap_sync_targets_TargetId",
                        column: x => x.TargetId,
                        principalTable: "dap_sync_targets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Runs also belong to a target and carry DeviceId as a plain integer with no foreign
            // key; Outcome and FinishedAt are nullable, so a run row can exist before either is
            // set, while both file counts and both JSON columns are required.
            migrationBuilder.CreateTable(
                name: "dap_sync_runs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TargetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DeviceId = table.Column<int>(type: "INTEGER", nullable: false),
                    RootPath = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: false),
                    SnapshotJson = table.Column<string>(type: "TEXT", nullable: false),
                    StartedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Outcome = table.Column<int>(type: "INTEGER", nullable: true),
                    CompletedFiles = table.Column<int>(type: "INTEGER", nullable: false),
                    TotalFiles = table.Column<int>(type: "INTEGER", nullable: false),
                    ProblemsJson = table.Column<string>(type: "TEXT", nullable: false),
                    FinishedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_dap_sync_runs", x => x.Id);
                    table.ForeignKey(
                        name: "FK_dap_sync_runs_dap_sync_targets_TargetId",
                        column: x => x.TargetId,
                        principalTable: "dap_sync_targets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Entries are created after runs because their RunId references dap_sync_runs;
            // PreviousSha256, PreviousLength, Error and CompletedAt may be null, unlike the
            // expected hash and length.
            migrationBuilder.CreateTable(
                name: "dap_sync_entries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    RunId = table.Column<Guid>(type: "TEXT", nullable: false),
                    RelativePath = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: false),
                    PathKey = table.Column<string>(type: "TEXT", maxLength: 2048, nullable: false),
                    SourcePath = table.Column<string>(type: "TEXT", nullable: true),
                    StagingRelativePath = table.Column<string>(type: "TEXT", nullable: true),
                    StageCreationConfirmed = table.Column<bool>(type: "INTEGER", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Phase = table.Column<int>(type: "INTEGER", nullable: false),
                    ExpectedLength = table.Column<long>(type: "INTEGER", nullable: false),
                    ExpectedSha256 = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    PreviousSha256 = table.Column<string>(type: "TEXT", nullable: true),
                    PreviousLength = table.Column<long>(type: "INTEGER", nullable: true),
                    ObservedExists = table.Column<bool>(type: "INTEGER", nullable: false),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: true),
                    ProfileId = table.Column<int>(type: "INTEGER", nullable: true),
                    Error = table.Column<string>(type: "TEXT", nullable: true),
                    CompletedAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_dap_sync_entries", x => x.Id);
                    // With Restrict, a run cannot be deleted while it still has entries; they must
                    // be removed first.
                    table.ForeignKey(
                        name: "FK_dap_sync_entries_dap_sync_runs_RunId",
                        column: x => x.RunId,
                        principalTable: "dap_sync_runs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // SQLite cannot add a foreign key to an existing table, and this migration has no
            // target model to rebuild sync_devices from, so the column comes with its reference.
            migrationBuilder.Sql(
                "ALTER TABLE \"sync_devices\" ADD \"TargetId\" TEXT NULL CONSTRAINT \"FK_sync_devices_dap_sync_targets_TargetId\" REFERENCES \"dap_sync_targets\" (\"Id\") ON DELETE RESTRICT;");

            // This index can only follow the raw ALTER TABLE, since that statement is what creates
            // the TargetId column on sync_devices.
            migrationBuilder.CreateIndex(
                name: "IX_sync_devices_TargetId",
                table: "sync_devices",
                column: "TargetId");

            // Leads with RunId, so it serves lookups of a run's entries on their own or narrowed
            // to a single phase.
            migrationBuilder.CreateIndex(
                name: "IX_dap_sync_entries_RunId_Phase",
                table: "dap_sync_entries",
                columns: new[] { "RunId", "Phase" });

            // Unique, so a target cannot own two rows with the same PathKey; a second insert with
            // the same TargetId and PathKey is rejected by SQLite.
            migrationBuilder.CreateIndex(
                name: "IX_dap_sync_owned_files_TargetId_PathKey",
                table: "dap_sync_owned_files",
                columns: new[] { "TargetId", "PathKey" },
                unique: true);

            // Lets a target's runs be read in StartedAt order straight from the index instead of
            // sorting the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_dap_sync_runs_TargetId_StartedAt",
                table: "dap_sync_runs",
                columns: new[] { "TargetId", "StartedAt" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The reference from sync_devices into dap_sync_targets goes first, so nothing points
            // at that table when it is dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_sync_devices_dap_sync_targets_TargetId",
                table: "sync_devices");

            // Tables go in reverse dependency order: entries before runs, and owned files and runs
            // before targets, so no table is dropped while another still references it.
            migrationBuilder.DropTable(
                name: "dap_sync_entries");

            migrationBuilder.DropTable(
                name: "dap_sync_owned_files");

            migrationBuilder.DropTable(
                name: "dap_sync_runs");

            migrationBuilder.DropTable(
                name: "dap_sync_targets");

            // The index is removed before its column, because SQLite will not drop a column that
            // an index still covers.
            migrationBuilder.DropIndex(
                name: "IX_sync_devices_TargetId",
                table: "sync_devices");

            // Dropping the column last leaves sync_devices in its pre-migration shape, with any
            // stored TargetId values lost.
            migrationBuilder.DropColumn(
                name: "TargetId",
                table: "sync_devices");
        }
    }
}
