/*
 * Extends the SQLite schema for file organization, favorites export and device sync. Up adds five
 * columns to user_preferences, then creates two parent tables (file_organization_sessions,
 * sync_devices) before the three tables whose foreign keys point at them, and finally builds their
 * indexes. Down undoes this in reverse dependency order: the child tables go first, then their
 * parents, then the added preference columns. The tracks and playlists tables are referenced but
 * not created here, so they must already exist when Up runs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using PelvaZo.Data;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    [DbContext(typeof(PelvaZoDbContext))]
    [Migration("20260405172856_AddFileOrgFavoritesSyncTables")]
    /// <inheritdoc />
    public partial class AddFileOrgFavoritesSyncTables : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The string columns are nullable and have no default, so rows that already exist in
            // user_preferences read back as null for them.
            migrationBuilder.AddColumn<string>(
                name: "DefaultOrganizationBasePath",
                table: "user_preferences",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DefaultOrganizationTemplate",
                table: "user_preferences",
                type: "TEXT",
                nullable: true);

            // A non-nullable column added to a table that already has rows needs a default. SQLite
            // stores bools as INTEGER, so every existing preferences row gets 0 (false) here and
            // in FavoritesExportUseRelativePaths.
            migrationBuilder.AddColumn<bool>(
                name: "FavoritesAutoExportEnabled",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "FavoritesAutoExportPath",
                table: "user_preferences",
                type: "TEXT",
                nullable: true);

            // Like the flag above, this one starts at 0 for every existing row until a new value
            // is written.
            migrationBuilder.AddColumn<bool>(
                name: "FavoritesExportUseRelativePaths",
                table: "user_preferences",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Parent of file_organization_logs, so it must be created before that table. The
            // column defaults let an insert leave out the conflict mode, the timestamp and the
            // three counters. Such a row starts as "skip" with 0/0/0 counts and the current UTC
            // time, because SQLite's CURRENT_TIMESTAMP yields UTC text. UndoneAt has no default
            // and stays null until it is set.
            migrationBuilder.CreateTable(
                name: "file_organization_sessions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BaseFolderPath = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    ConflictMode = table.Column<string>(type: "TEXT", maxLength: 20, nullable: false, defaultValue: "skip"),
                    ExecutedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    MovedFiles = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    SkippedFiles = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    Template = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    TotalFiles = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    UndoneAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The Sqlite:Autoincrement annotation on Id makes SQLite hand out increasing
                    // keys that are not reused after a delete.
                    table.PrimaryKey("PK_file_organization_sessions", x => x.Id);
                });

            // Parent of both sync_logs and sync_profiles. Only Name and RootPath are required.
            // CapacityBytes is a 64-bit INTEGER, so byte counts above 2^31 fit.
            migrationBuilder.CreateTable(
                name: "sync_devices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CapacityBytes = table.Column<long>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    FolderTemplate = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    LastSyncAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    RootPath = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sync_devices", x => x.Id);
                });

            // SQLite does not enforce the declared maxLength on TEXT columns, so the 1000/200
            // limits here hold only at the model level and not in the database.
            migrationBuilder.CreateTable(
                name: "file_organization_logs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SessionId = table.Column<int>(type: "INTEGER", nullable: false),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: false),
                    NewPath = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    OriginalPath = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    SkipReason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    WasMoved = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_file_organization_logs", x => x.Id);
                    // With cascade delete, removing a session also removes every log row that
                    // belongs to it.
                    table.ForeignKey(
                        name: "FK_file_organization_logs_file_organization_sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "file_organization_sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a track removes its rows here, and the same track rule on sync_logs
                    // removes its sync history as well.
                    table.ForeignKey(
                        name: "FK_file_organization_logs_tracks_TrackId",
                        column: x => x.TrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Both foreign keys cascade, so a sync log row disappears when either its device or
            // its track is deleted.
            migrationBuilder.CreateTable(
                name: "sync_logs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DeviceId = table.Column<int>(type: "INTEGER", nullable: false),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: false),
                    DevicePath = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    SyncedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sync_logs", x => x.Id);
                    // Deleting a sync device removes its sync logs here and, through the same rule
                    // on sync_profiles, its profiles.
                    table.ForeignKey(
                        name: "FK_sync_logs_sync_devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "sync_devices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_sync_logs_tracks_TrackId",
                        column: x => x.TrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links one device to one playlist. IncludePlaylistFile defaults to 1 (true), so a
            // profile inserted without that value turns it on.
            migrationBuilder.CreateTable(
                name: "sync_profiles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DeviceId = table.Column<int>(type: "INTEGER", nullable: false),
                    PlaylistId = table.Column<int>(type: "INTEGER", nullable: false),
                    IncludePlaylistFile = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    LastSyncAt = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sync_profiles", x => x.Id);
                    // Deleting a playlist removes every sync profile that refers to it, across all
                    // devices.
                    table.ForeignKey(
                        name: "FK_sync_profiles_playlists_PlaylistId",
                        column: x => x.PlaylistId,
                        principalTable: "playlists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_sync_profiles_sync_devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "sync_devices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // These two indexes speed up looking up log rows by session or by track, including the
            // lookups done by cascade deletes on either parent.
            migrationBuilder.CreateIndex(
                name: "idx_file_org_logs_session",
                table: "file_organization_logs",
                column: "SessionId");

            migrationBuilder.CreateIndex(
                name: "idx_file_org_logs_track",
                table: "file_organization_logs",
                column: "TrackId");

            // The unique index rejects a second device with the same Name. SQLite's default BINARY
            // collation compares case-sensitively, so "Phone" and "phone" can both exist.
            migrationBuilder.CreateIndex(
                name: "idx_sync_devices_name",
                table: "sync_devices",
                column: "Name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "idx_sync_logs_device",
                table: "sync_logs",
                column: "DeviceId");

            // The composite index is not unique, so one device/track pair may be logged more than
            // once. It serves lookups by device and track together.
            migrationBuilder.CreateIndex(
                name: "idx_sync_logs_device_track",
                table: "sync_logs",
                columns: new[] { "DeviceId", "TrackId" });

            // A separate TrackId index is needed because TrackId is the second column of the
            // composite index, which therefore cannot serve lookups or cascade checks by TrackId
            // alone.
            migrationBuilder.CreateIndex(
                name: "IX_sync_logs_TrackId",
                table: "sync_logs",
                column: "TrackId");

            // The unique index allows each playlist at most once per device. Inserting (DeviceId
            // 3, PlaylistId 7) a second time fails, while (4, 7) is still accepted.
            migrationBuilder.CreateIndex(
                name: "idx_sync_profiles_device_playlist",
                table: "sync_profiles",
                columns: new[] { "DeviceId", "PlaylistId" },
                unique: true);

            // PlaylistId comes second in the unique index, so it gets its own index for lookups
            // and cascade deletes from playlists.
            migrationBuilder.CreateIndex(
                name: "IX_sync_profiles_PlaylistId",
                table: "sync_profiles",
                column: "PlaylistId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The child tables are dropped first, so no remaining foreign key still points at
            // sessions or devices when those parents are dropped below.
            migrationBuilder.DropTable(
                name: "file_organization_logs");

            migrationBuilder.DropTable(
                name: "sync_logs");

            migrationBuilder.DropTable(
                name: "sync_profiles");

            // The parents are dropped only after all three child tables are gone.
            migrationBuilder.DropTable(
                name: "file_organization_sessions");

            migrationBuilder.DropTable(
                name: "sync_devices");

            // Dropping these five columns discards any preference values stored in them. A later
            // Up brings the columns back with nulls or false, not the old data.
            migrationBuilder.DropColumn(
                name: "DefaultOrganizationBasePath",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "DefaultOrganizationTemplate",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "FavoritesAutoExportEnabled",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "FavoritesAutoExportPath",
                table: "user_preferences");

            migrationBuilder.DropColumn(
                name: "FavoritesExportUseRelativePaths",
                table: "user_preferences");
        }
    }
}
