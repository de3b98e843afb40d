/*
 * Builds the initial SQLite database for a music library and player through Entity Framework Core.
 * Up creates all 29 tables with their keys, column defaults and foreign keys, then inserts seed
 * rows into three of them, then builds the indexes. Down drops the same 29 tables. Up creates
 * tables in an order where each table a foreign key points at already exists: parent-less tables
 * first, then library folders and tracks, then playlists, sessions and the dynamic playlist
 * config, with their dependents last. Two tables carry a check that pins their key to 1, and Up
 * seeds that single row for each. Down runs the other way, dropping referencing tables before the
 * tables they reference.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace PelvaZo.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialSchema : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Saved filter presets. The key is a Guid stored as TEXT with no autoincrement, so the
            // database never generates it and every insert must bring its own value. FilterJson
            // falls back to the literal text {} and SortOrder to 0 when an insert omits them.
            // CURRENT_TIMESTAMP, used here and in many tables below, gives SQLite's UTC text form
            // YYYY-MM-DD HH:MM:SS. It is applied only when an INSERT leaves the column out, and
            // never on UPDATE.
            migrationBuilder.CreateTable(
                name: "filter_presets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    FilterJson = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "{}"),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0)
                },
                constraints: table =>
                {
                    // Name has a 200-character limit in the model only, because SQLite does not
                    // check lengths on TEXT columns. Its uniqueness comes from
                    // idx_filter_presets_name further down, not from this key.
                    table.PrimaryKey("PK_filter_presets", x => x.Id);
                });

            // Library root folders that tracks belong to. Id uses SQLite AUTOINCREMENT, so the id
            // of a deleted folder is never handed out again; the same holds for every table below
            // whose Id carries this annotation. IsEnabled defaults to true, RescanOnStartup to
            // false and LastScanFileCount to 0, while LastScannedAt may be null. UpdatedAt gets
            // CURRENT_TIMESTAMP only on insert, so an edit leaves it unchanged unless the writer
            // sets it.
            migrationBuilder.CreateTable(
                name: "library_folders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    FolderName = table.Column<string>(type: "TEXT", nullable: false),
                    FolderPath = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    LastScanFileCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    LastScannedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RescanOnStartup = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_library_folders", x => x.Id);
                });

            // Per-source settings for metadata sources, one row per SourceName through a unique
            // index further down. Priority defaults to 100, IsEnabled to true and IsDown to false,
            // and LastFetchedAt and FetchErrorMessage may be null. Up seeds seven rows here with
            // explicit priorities, so the defaults apply only to sources added later. Nothing in
            // the schema ties these rows to tracks or enrichment rows.
            migrationBuilder.CreateTable(
                name: "metadata_sources_config",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    FetchErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    IsDown = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    LastFetchedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Priority = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 100),
                    SourceName = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_metadata_sources_config", x => x.Id);
                });

            // Playback queue sessions, referenced by queue_items and by playback_state.
            // CurrentPosition starts at 0, IsActive at true and RepeatSession at false, and
            // EndedAt and SessionName may be null. Deleting a session deletes its queue items by
            // cascade and sets playback_state.CurrentQueueSessionId to null. Nothing here stops
            // several sessions from having IsActive set at the same time.
            migrationBuilder.CreateTable(
                name: "queue_sessions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    CurrentPosition = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    EndedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    RepeatSession = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    SessionName = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_queue_sessions", x => x.Id);
                });

            // Log of similarity computation runs, with no foreign keys, so rows survive any track
            // or playlist deletion. Status is free text defaulting to in_progress and is indexed
            // by idx_comp_history_status; no check limits it to a fixed set of values.
            // ProcessedTrackCount and ComparisonsCompleted start at 0. TotalTrackCount,
            // TotalComparisonsNeeded, CacheVersionUsed, CompletedAt and ErrorMessage stay null
            // when an insert omits them.
            migrationBuilder.CreateTable(
                name: "similarity_computation_history",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CacheVersionUsed = table.Column<int>(type: "INTEGER", nullable: true),
                    ComparisonsCompleted = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    CompletedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ErrorMessage = table.Column<string>(type: "TEXT", nullable: true),
                    ProcessedTrackCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    StartedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    Status = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "in_progress"),
                    TotalComparisonsNeeded = table.Column<int>(type: "INTEGER", nullable: true),
                    TotalTrackCount = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_similarity_computation_history", x => x.Id);
                });

            // Pairwise scores between two tag strings of one TagType, with no link to tracks.
            // SimilarityScore is REAL with no default, so every insert must supply it along with
            // Provider, Tag1, Tag2 and TagType. The unique index on (Tag1, Tag2, TagType) leaves
            // out Provider, so a second provider cannot store its own score for a pair that
            // already has one. The same index treats (a, b) and (b, a) as different rows.
            migrationBuilder.CreateTable(
                name: "tag_semantic_similarity",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ComputedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    Provider = table.Column<string>(type: "TEXT", nullable: false),
                    SimilarityScore = table.Column<double>(type: "REAL", nullable: false),
                    Tag1 = table.Column<string>(type: "TEXT", nullable: false),
                    Tag2 = table.Column<string>(type: "TEXT", nullable: false),
                    TagType = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tag_semantic_similarity", x => x.Id);
                });

            // Application-wide settings held in a single row. Several columns have no default:
            // AudioOutputChannels, AudioOutputExclusive, CloseToTray, MinimizeToTray, the four
            // Notify flags, SidebarWidthPx, the five Window values,
            // DownloadArtworkFromExternalSources and WriteEnrichedMetadataToFiles. These get
            // values only from the seed row later in Up, and an INSERT that omits them fails their
            // NOT NULL rule. Booleans are stored as INTEGER 0 or 1 and DateTime values as TEXT,
            // here and in every other table. Text settings such as DefaultRepeatMode, Theme and
            // SimilarityComputationSchedule are unchecked free text.
            migrationBuilder.CreateTable(
                name: "user_preferences",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AiMetadataSuggestInstruments = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    AiMetadataSuggestMoods = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    AiMetadataSuggestThemes = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    AudioOutputChannels = table.Column<int>(type: "INTEGER", nullable: false),
                    AudioOutputDeviceId = table.Column<string>(type: "TEXT", nullable: true),
                    AudioOutputExclusive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CloseToTray = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    DefaultCrossfadeDurationMs = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 5000),
                    DefaultCrossfadeEnabled = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    DefaultRepeatMode = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "off"),
                    DefaultShuffle = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    DownloadArtworkFromExternalSources = table.Column<bool>(type: "INTEGER", nullable: false),
                    EnableAiMetadataSuggestions = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    EnableLastFmScrobbling = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    EnableMetadataAutoAccept = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    EnableSemanticSearch = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    LastFmUsername = table.Column<string>(type: "TEXT", nullable: true),
                    LibraryDatabaseLocation = table.Column<string>(type: "TEXT", nullable: true),
                    MinimizeToTray = table.Column<bool>(type: "INTEGER", nullable: false),
                    NotifyOnEnrichComplete = table.Column<bool>(type: "INTEGER", nullable: false),
                    NotifyOnError = table.Column<bool>(type: "INTEGER", nullable: false),
                    NotifyOnScanComplete = table.Column<bool>(type: "INTEGER", nullable: false),
                    NotifyOnTrackChange = table.Column<bool>(type: "INTEGER", nullable: false),
                    OllamaBaseUrl = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "http://localhost:11434"),
                    OllamaMetadataSuggestionModel = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "llama3.1:8b"),
                    SemanticTagProvider = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "none"),
                    ShowVisualizer = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    ShowWaveform = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    SidebarWidthPx = table.Column<int>(type: "INTEGER", nullable: false),
                    SimilarityComputationSchedule = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "weekly"),
                    SimilarityComputationTime = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "02:00"),
                    SuppressDoubleClickResetPrompt = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    Theme = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "light"),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    WindowHeight = table.Column<double>(type: "REAL", nullable: false),
                    WindowLeft = table.Column<double>(type: "REAL", nullable: false),
                    WindowMaximized = table.Column<bool>(type: "INTEGER", nullable: false),
                    WindowTop = table.Column<double>(type: "REAL", nullable: false),
                    WindowWidth = table.Column<double>(type: "REAL", nullable: false),
                    WriteEnrichedMetadataToFiles = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Id is an AUTOINCREMENT key, but the check on the next line overrides that
                    // and leaves only one value it can take.
                    table.PrimaryKey("PK_user_preferences", x => x.Id);
                    // Only Id 1 passes this check, and a second row with Id 1 fails the primary
                    // key, so the table holds at most one row. The check names lower-case id while
                    // the column is Id, which works because SQLite matches column names regardless
                    // of case. Even after row 1 is deleted, an insert without an explicit Id gets
                    // 2 from AUTOINCREMENT and this check rejects it. The seeded row therefore has
                    // to be updated in place, or re-inserted with Id 1 given explicitly.
                    table.CheckConstraint("CK_user_preferences_id", "id = 1");
                });

            // Subfolder paths excluded under a library folder. SubFolderPath has a 1000-character
            // limit in the model only. The unique index on (LibraryFolderId, SubFolderPath) lets a
            // library folder list each path once, while the same path under two different library
            // folders is allowed.
            migrationBuilder.CreateTable(
                name: "excluded_folders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LibraryFolderId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    SubFolderPath = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_excluded_folders", x => x.Id);
                    // Removing a library folder deletes its exclusions. In SQLite, this ON DELETE
                    // action and every other one below fire only while foreign key enforcement is
                    // switched on for the connection.
                    table.ForeignKey(
                        name: "FK_excluded_folders_library_folders_LibraryFolderId",
                        column: x => x.LibraryFolderId,
                        principalTable: "library_folders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One row per audio file and the parent of most other tables, unique by FilePath
            // through idx_tracks_file_path. PlayCount, SkipCount, CompletedCount and
            // TotalPlayDurationMs start at 0, and IsFavorite and IsHidden start false.
            // TotalPlayDurationMs is an int, so it holds at most 2,147,483,647 ms, about 24.8 days
            // of summed play. Tag fields such as Title, Artist and Album are nullable. The numeric
            // trait columns such as Brightness, EnergyLevel, Warmth and VocalProminence have no
            // range check here. FileSizeBytes is the only 64-bit column in the file.
            migrationBuilder.CreateTable(
                name: "tracks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    LibraryFolderId = table.Column<int>(type: "INTEGER", nullable: false),
                    Album = table.Column<string>(type: "TEXT", nullable: true),
                    AlbumArtist = table.Column<string>(type: "TEXT", nullable: true),
                    Artist = table.Column<string>(type: "TEXT", nullable: true),
                    ArtworkUrl = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    Bitrate = table.Column<int>(type: "INTEGER", nullable: true),
                    Bpm = table.Column<int>(type: "INTEGER", nullable: true),
                    Brightness = table.Column<int>(type: "INTEGER", nullable: true),
                    CompletedCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    DiscNumber = table.Column<int>(type: "INTEGER", nullable: true),
                    DistortionLevel = table.Column<int>(type: "INTEGER", nullable: true),
                    DurationMs = table.Column<int>(type: "INTEGER", nullable: true),
                    DynamicRange = table.Column<int>(type: "INTEGER", nullable: true),
                    EnergyLevel = table.Column<int>(type: "INTEGER", nullable: true),
                    FileFormat = table.Column<string>(type: "TEXT", nullable: true),
                    FilePath = table.Column<string>(type: "TEXT", nullable: false),
                    FileSizeBytes = table.Column<long>(type: "INTEGER", nullable: true),
                    IsFavorite = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    IsHidden = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    LastPlayedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    MusicVideoUrl = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    PlayCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    SampleRate = table.Column<int>(type: "INTEGER", nullable: true),
                    SkipCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    Title = table.Column<string>(type: "TEXT", nullable: true),
                    TotalPlayDurationMs = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    TrackNumber = table.Column<int>(type: "INTEGER", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    UserNotes = table.Column<string>(type: "TEXT", nullable: true),
                    UserRating = table.Column<int>(type: "INTEGER", nullable: true),
                    VocalProminence = table.Column<int>(type: "INTEGER", nullable: true),
                    Warmth = table.Column<int>(type: "INTEGER", nullable: true),
                    Year = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tracks", x => x.Id);
                    // Deleting a library folder deletes its tracks. Through the track foreign keys
                    // below, that also removes the tracks' similarity pairs, genre, mood,
                    // subgenre, theme and instrument rows, enrichment and status rows, play
                    // history, playlist entries, queue items and session track rows. Playlist
                    // thumbnails, dynamic playlist seeds and playback_state that point at those
                    // tracks are set to null instead.
                    table.ForeignKey(
                        name: "FK_tracks_library_folders_LibraryFolderId",
                        column: x => x.LibraryFolderId,
                        principalTable: "library_folders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Playlists, created after tracks because ThumbnailTrackId refers to them.
            // PlaylistType has no default and is free text, indexed by idx_playlists_type.
            // MaxTrackCount defaults to 0, CanAutoGrow to true and SortOrder to the text original.
            // CurrentTrackIndex and CurrentTrackPositionMs hold the resume point and start at 0.
            // The Ai columns are all nullable, and their length limits of 2000 and 64 exist only
            // in the model.
            migrationBuilder.CreateTable(
                name: "playlists",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ThumbnailTrackId = table.Column<int>(type: "INTEGER", nullable: true),
                    AiGeneratedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AiGeneratedCurationHintsJson = table.Column<string>(type: "TEXT", nullable: true),
                    AiGeneratedDescription = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    AiGeneratedProviderName = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    CanAutoGrow = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    CurrentTrackIndex = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    CurrentTrackPositionMs = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    LastPlayedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    MaxTrackCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    PlayCount = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    PlaylistType = table.Column<string>(type: "TEXT", nullable: false),
                    SortOrder = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "original"),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_playlists", x => x.Id);
                    // Deleting the thumbnail's track sets ThumbnailTrackId to null and keeps the
                    // playlist.
                    table.ForeignKey(
                        name: "FK_playlists_tracks_ThumbnailTrackId",
                        column: x => x.ThumbnailTrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Cached similarity between two tracks, one row per ordered pair and cache version.
            // The ten dimension scores and OverallSimilarityScore are nullable ints, so a row can
            // be stored with only some scores filled. CacheVersion defaults to 1. The unique index
            // on (TrackAId, TrackBId, CacheVersion) allows one row per pair per version, and it
            // counts (A, B) and (B, A) as different pairs. The ten dimension names match the ten
            // Weight columns of dynamic_playlist_config one for one.
            migrationBuilder.CreateTable(
                name: "song_similarity_cache",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TrackAId = table.Column<int>(type: "INTEGER", nullable: false),
                    TrackBId = table.Column<int>(type: "INTEGER", nullable: false),
                    CacheVersion = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    ComputedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    EraScore = table.Column<int>(type: "INTEGER", nullable: true),
                    GenreScore = table.Column<int>(type: "INTEGER", nullable: true),
                    InstrumentationScore = table.Column<int>(type: "INTEGER", nullable: true),
                    LyricalScore = table.Column<int>(type: "INTEGER", nullable: true),
                    MoodScore = table.Column<int>(type: "INTEGER", nullable: true),
                    OverallSimilarityScore = table.Column<int>(type: "INTEGER", nullable: true),
                    ProductionScore = table.Column<int>(type: "INTEGER", nullable: true),
                    SubgenreScore = table.Column<int>(type: "INTEGER", nullable: true),
                    TempoScore = table.Column<int>(type: "INTEGER", nullable: true),
                    ToneScore = table.Column<int>(type: "INTEGER", nullable: true),
                    VocalScore = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_song_similarity_cache", x => x.Id);
                    // Both track keys cascade, so deleting a track removes every cached pair it
                    // appears in, on either side. idx_similarity_track_b is what lets the database
                    // find the rows where the track is on the B side.
                    table.ForeignKey(
                        name: "FK_song_similarity_cache_tracks_TrackAId",
                        column: x => x.TrackAId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_song_similarity_cache_tracks_TrackBId",
                        column: x => x.TrackBId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Genre tags per track, with Confidence defaulting to 100 and IsPrimary to false.
            // Source is nullable and is part of the unique index (TrackId, Genre, Source). SQLite
            // treats NULLs as distinct there, so two rows with the same track and genre and a null
            // Source do not collide, while the same non-null Source twice does. Nothing here
            // limits IsPrimary to one row per track.
            migrationBuilder.CreateTable(
                name: "track_genres",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: false),
                    Confidence = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 100),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    Genre = table.Column<string>(type: "TEXT", nullable: false),
                    IsPrimary = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    Source = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_track_genres", x => x.Id);
                    // Genre rows belong to their track and are deleted with it. Track deletion is
                    // the only way the schema removes them.
                    table.ForeignKey(
                        name: "FK_track_genres_tracks_TrackId",
                        column: x => x.TrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Instruments per track, shaped like track_genres without IsPrimary. Confidence
            // defaults to 100, Source is optional, and the unique index (TrackId, Instrument,
            // Source) follows the same NULL rule as genres. Rows cascade away with the track.
            migrationBuilder.CreateTable(
                name: "track_instruments",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: false),
                    Confidence = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 100),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    Instrument = table.Column<string>(type: "TEXT", nullable: false),
                    Source = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_track_instruments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_track_instruments_tracks_TrackId",
                        column: x => x.TrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Proposed metadata for a track from a source, along with its review state.
            // EnrichmentStatus defaults to pending and FeatureKind to source_enrichment; both are
            // free text and are indexed together. Unlike the tag tables, there is no unique index,
            // so several rows for the same track, feature and InputSnapshotHash can exist;
            // idx_enrichment_track_feature_hash only speeds up lookups on that triple. The limits
            // on ExplanationText, InputSnapshotHash and ProviderName exist only in the model.
            // WasAutoAccepted defaults false, and UserApprovedAt and RejectionReason may be null.
            migrationBuilder.CreateTable(
                name: "track_metadata_enrichment",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: false),
                    EnrichmentStatus = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "pending"),
                    ExplanationText = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    FeatureKind = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "source_enrichment"),
                    FetchedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    InputSnapshotHash = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    LastCheckedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    NormalizedConfidence = table.Column<int>(type: "INTEGER", nullable: true),
                    ProposedData = table.Column<string>(type: "TEXT", nullable: true),
                    ProviderName = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    RejectionReason = table.Column<string>(type: "TEXT", nullable: true),
                    Source = table.Column<string>(type: "TEXT", nullable: false),
                    UserApprovedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    WasAutoAccepted = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_track_metadata_enrichment", x => x.Id);
                    // Enrichment rows cascade away with their track, including ones that are still
                    // pending.
                    table.ForeignKey(
                        name: "FK_track_metadata_enrichment_tracks_TrackId",
                        column: x => x.TrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Moods per track, with the same shape, Confidence default of 100 and unique (TrackId,
            // Mood, Source) rule as track_instruments. A null Source escapes the uniqueness in the
            // same way.
            migrationBuilder.CreateTable(
                name: "track_moods",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: false),
                    Confidence = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 100),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    Mood = table.Column<string>(type: "TEXT", nullable: false),
                    Source = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_track_moods", x => x.Id);
                    table.ForeignKey(
                        name: "FK_track_moods_tracks_TrackId",
                        column: x => x.TrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One status row per track. Its key is TrackId itself, so a track has at most one row,
            // and the row shares the track's id instead of getting its own. Every Has...Data flag
            // and SimilaritiesComputed start false, and FileExists starts true. The FetchedAt,
            // LastVerifiedAt and SimilaritiesComputedAt times, AcoustIdScore and FileHash may be
            // null. MusicBrainzId has a 36-character limit in the model only.
            migrationBuilder.CreateTable(
                name: "track_processing_status",
                columns: table => new
                {
                    TrackId = table.Column<int>(type: "INTEGER", nullable: false),
                    AcoustIdFetchedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AcoustIdScore = table.Column<double>(type: "REAL", nullable: true),
                    AcousticBrainzFetchedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AudioDbFetchedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    FileExists = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    FileHash = table.Column<string>(type: "TEXT", nullable: true),
                    HasAcoustIdData = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    HasAcousticBrainzData = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    HasAudioDbData = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    HasDiscogsData = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    HasGeniusData = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    HasLastFmData = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    HasMusicBrainzData = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    LastVerifiedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    MusicBrainzFetchedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    MusicBrainzId = table.Column<string>(type: "TEXT", maxLength: 36, nullable: true),
                    SimilaritiesComputed = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    SimilaritiesComputedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    // The primary key is also the foreign key below, which makes this a one-to-one
                    // extension of tracks. Inserting a second row for the same track fails on this
                    // key.
                    table.PrimaryKey("PK_track_processing_status", x => x.TrackId);
                    table.ForeignKey(
                        name: "FK_track_processing_status_tracks_TrackId",
                        column: x => x.TrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One-to-one extension of tracks keyed by TrackId. Both columns are nullable with no
            // defaults, and the row is deleted with its track.
            migrationBuilder.CreateTable(
                name: "track_production_style",
                columns: table => new
                {
                    TrackId = table.Column<int>(type: "INTEGER", nullable: false),
                    ProductionQuality = table.Column<int>(type: "INTEGER", nullable: true),
                    ProductionStyle = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_track_production_style", x => x.TrackId);
                    table.ForeignKey(
                        name: "FK_track_production_style_tracks_TrackId",
                        column: x => x.TrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Subgenres per track, with the same shape, Confidence default of 100 and unique
            // (TrackId, Subgenre, Source) rule as the other tag tables. Rows cascade with the
            // track.
            migrationBuilder.CreateTable(
                name: "track_subgenres",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: false),
                    Confidence = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 100),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    Source = table.Column<string>(type: "TEXT", nullable: true),
                    Subgenre = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_track_subgenres", x => x.Id);
                    table.ForeignKey(
                        name: "FK_track_subgenres_tracks_TrackId",
                        column: x => x.TrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Themes per track, following the same pattern: Confidence defaults to 100, Source is
            // optional, the unique key is (TrackId, Theme, Source), and rows cascade with the
            // track.
            migrationBuilder.CreateTable(
                name: "track_themes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: false),
                    Confidence = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 100),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    Source = table.Column<string>(type: "TEXT", nullable: true),
                    Theme = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_track_themes", x => x.Id);
                    table.ForeignKey(
                        name: "FK_track_themes_tracks_TrackId",
                        column: x => x.TrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One-to-one vocal details keyed by TrackId, with every column nullable.
            // VocalProminence here is a separate column from tracks.VocalProminence, and nothing
            // in the schema keeps the two in step.
            migrationBuilder.CreateTable(
                name: "track_vocal_characteristics",
                columns: table => new
                {
                    TrackId = table.Column<int>(type: "INTEGER", nullable: false),
                    PrimaryVocalist = table.Column<string>(type: "TEXT", nullable: true),
                    VocalGender = table.Column<string>(type: "TEXT", nullable: true),
                    VocalProminence = table.Column<int>(type: "INTEGER", nullable: true),
                    VocalStyle = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_track_vocal_characteristics", x => x.TrackId);
                    table.ForeignKey(
                        name: "FK_track_vocal_characteristics_tracks_TrackId",
                        column: x => x.TrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Generation settings for a playlist, keyed by PlaylistId, so each playlist has at
            // most one config row. The Required and Excluded columns are nullable free text with
            // no format fixed here. MinSimilarityThreshold defaults to 40, ResultLimit to 100,
            // TopTracksThreshold to 50 and AlgorithmVersion to 1. A Weight default such as
            // 0.080000000000000002 is the round-trip spelling of the double closest to 0.08. In
            // column order the weight defaults are 0.08, 0.15, 0.09, 0.10, 0.13, 0.08, 0.12, 0.11,
            // 0.14 and 0.10.
            migrationBuilder.CreateTable(
                name: "dynamic_playlist_config",
                columns: table => new
                {
                    PlaylistId = table.Column<int>(type: "INTEGER", nullable: false),
                    AlgorithmVersion = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 1),
                    EraEndYear = table.Column<int>(type: "INTEGER", nullable: true),
                    EraStartYear = table.Column<int>(type: "INTEGER", nullable: true),
                    ExcludedGenres = table.Column<string>(type: "TEXT", nullable: true),
                    ExcludedInstruments = table.Column<string>(type: "TEXT", nullable: true),
                    ExcludedMoods = table.Column<string>(type: "TEXT", nullable: true),
                    ExcludedSubgenres = table.Column<string>(type: "TEXT", nullable: true),
                    ExcludedTags = table.Column<string>(type: "TEXT", nullable: true),
                    ExcludedThemes = table.Column<string>(type: "TEXT", nullable: true),
                    GenerateAiPlaylistNotes = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    LastGeneratedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    MinSimilarityThreshold = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 40),
                    RequireTopTracksOnly = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    RequiredGenres = table.Column<string>(type: "TEXT", nullable: true),
                    RequiredInstruments = table.Column<string>(type: "TEXT", nullable: true),
                    RequiredLanguage = table.Column<string>(type: "TEXT", nullable: true),
                    RequiredMoods = table.Column<string>(type: "TEXT", nullable: true),
                    RequiredProductionStyles = table.Column<string>(type: "TEXT", nullable: true),
                    RequiredSubgenres = table.Column<string>(type: "TEXT", nullable: true),
                    RequiredTags = table.Column<string>(type: "TEXT", nullable: true),
                    RequiredThemes = table.Column<string>(type: "TEXT", nullable: true),
                    RequiredVocalTypes = table.Column<string>(type: "TEXT", nullable: true),
                    ResultLimit = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 100),
                    TopTracksThreshold = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 50),
                    WeightEra = table.Column<double>(type: "REAL", nullable: false, defaultValue: 0.080000000000000002),
                    WeightGenre = table.Column<double>(type: "REAL", nullable: false, defaultValue: 0.14999999999999999),
                    WeightInstrumentation = table.Column<double>(type: "REAL", nullable: false, defaultValue: 0.089999999999999997),
                    WeightLyrical = table.Column<double>(type: "REAL", nullable: false, defaultValue: 0.10000000000000001),
                    WeightMood = table.Column<double>(type: "REAL", nullable: false, defaultValue: 0.13),
                    WeightProduction = table.Column<double>(type: "REAL", nullable: false, defaultValue: 0.080000000000000002),
                    WeightSubgenre = table.Column<double>(type: "REAL", nullable: false, defaultValue: 0.12),
                    WeightTempo = table.Column<double>(type: "REAL", nullable: false, defaultValue: 0.11),
                    WeightTone = table.Column<double>(type: "REAL", nullable: false, defaultValue: 0.14000000000000001),
                    WeightVocal = table.Column<double>(type: "REAL", nullable: false, defaultValue: 0.10000000000000001)
                },
                constraints: table =>
                {
                    // Keyed by the playlist's own id rather than a separate Id, which is why
                    // dynamic_playlist_seeds points at this PlaylistId column.
                    table.PrimaryKey("PK_dynamic_playlist_config", x => x.PlaylistId);
                    // Deleting the playlist deletes its config, and that in turn deletes its
                    // dynamic_playlist_seeds rows by cascade.
                    table.ForeignKey(
                        name: "FK_dynamic_playlist_config_playlists_PlaylistId",
                        column: x => x.PlaylistId,
                        principalTable: "playlists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One row per play event. WasCompleted and WasSkipped default false, while
            // PlayDurationMs and UserRatingGiven may be null. QueueId is a plain nullable int with
            // no foreign key, so the database neither checks it against queue_items nor clears it.
            migrationBuilder.CreateTable(
                name: "play_history",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PlaylistId = table.Column<int>(type: "INTEGER", nullable: true),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: false),
                    PlayDurationMs = table.Column<int>(type: "INTEGER", nullable: true),
                    PlayedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    QueueId = table.Column<int>(type: "INTEGER", nullable: true),
                    UserRatingGiven = table.Column<int>(type: "INTEGER", nullable: true),
                    WasCompleted = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    WasSkipped = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_play_history", x => x.Id);
                    // Removing a playlist keeps its history rows and sets PlaylistId to null. The
                    // track key below cascades instead, so removing the track deletes its history.
                    table.ForeignKey(
                        name: "FK_play_history_playlists_PlaylistId",
                        column: x => x.PlaylistId,
                        principalTable: "playlists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_play_history_tracks_TrackId",
                        column: x => x.TrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One row per generation run of a playlist. ConfigSnapshot and
            // AiGeneratedCurationHintsJson are nullable TEXT with no format fixed here.
            // AvgSimilarityScore is REAL while MinSimilarityScore and MaxSimilarityScore are
            // INTEGER. The limits of 32 and 500 on AiCurationStatus and AiCurationMessage exist
            // only in the model. Rows cascade away with the playlist.
            migrationBuilder.CreateTable(
                name: "playlist_generation_history",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PlaylistId = table.Column<int>(type: "INTEGER", nullable: false),
                    AiCurationMessage = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    AiCurationProviderName = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    AiCurationStatus = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    AiGeneratedCurationHintsJson = table.Column<string>(type: "TEXT", nullable: true),
                    AiGeneratedDescription = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    AvgSimilarityScore = table.Column<double>(type: "REAL", nullable: true),
                    ConfigSnapshot = table.Column<string>(type: "TEXT", nullable: true),
                    GeneratedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    GenerationDurationMs = table.Column<int>(type: "INTEGER", nullable: true),
                    MaxSimilarityScore = table.Column<int>(type: "INTEGER", nullable: true),
                    MinSimilarityScore = table.Column<int>(type: "INTEGER", nullable: true),
                    TrackCount = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_playlist_generation_history", x => x.Id);
                    table.ForeignKey(
                        name: "FK_playlist_generation_history_playlists_PlaylistId",
                        column: x => x.PlaylistId,
                        principalTable: "playlists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Sessions of playback through a playlist. IsActive defaults true, and the non-unique
            // index on (PlaylistId, IsActive) serves lookups of a playlist's active sessions, but
            // nothing here stops two active sessions for one playlist. ShuffleOrder is nullable
            // TEXT and ResetAt may be null. Deleting the playlist deletes its sessions, which in
            // turn deletes their session track rows and clears
            // playback_state.CurrentPlaylistSessionId.
            migrationBuilder.CreateTable(
                name: "playlist_sessions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PlaylistId = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    ResetAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ShuffleOrder = table.Column<string>(type: "TEXT", nullable: true),
                    StartedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_playlist_sessions", x => x.Id);
                    table.ForeignKey(
                        name: "FK_playlist_sessions_playlists_PlaylistId",
                        column: x => x.PlaylistId,
                        principalTable: "playlists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Ordered membership of tracks in playlists. The unique index on (PlaylistId,
            // Position) keeps two rows of one playlist from sharing a position, and SQLite checks
            // it row by row. For example, swapping positions 0 and 1 by first setting row A to 1
            // fails while row B still holds 1. A reorder therefore has to pass through a free
            // position or delete and reinsert. The same track may sit at several positions.
            // Position has no default and must be supplied; UserAdded defaults true.
            migrationBuilder.CreateTable(
                name: "playlist_tracks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PlaylistId = table.Column<int>(type: "INTEGER", nullable: false),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: false),
                    AddedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    Position = table.Column<int>(type: "INTEGER", nullable: false),
                    SimilarityScore = table.Column<double>(type: "REAL", nullable: true),
                    UserAdded = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_playlist_tracks", x => x.Id);
                    // Deleting either the playlist or the track removes the entry. Nothing in the
                    // schema renumbers the remaining rows, so positions 0, 1, 2 can become 0, 2
                    // after a track is deleted.
                    table.ForeignKey(
                        name: "FK_playlist_tracks_playlists_PlaylistId",
                        column: x => x.PlaylistId,
                        principalTable: "playlists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_playlist_tracks_tracks_TrackId",
                        column: x => x.TrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Entries of a queue session. TrackId and PlaylistId are both nullable, so as far as
            // the schema goes a row may name a track, a playlist or neither. Status is an INTEGER
            // defaulting to 0. Position has no default and, unlike playlist_tracks, no unique
            // index, so positions may repeat within a session. GroupName has a 500-character limit
            // in the model only.
            migrationBuilder.CreateTable(
                name: "queue_items",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    GroupSourcePlaylistId = table.Column<int>(type: "INTEGER", nullable: true),
                    PlaylistId = table.Column<int>(type: "INTEGER", nullable: true),
                    QueueSessionId = table.Column<int>(type: "INTEGER", nullable: false),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: true),
                    AddedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    DurationMs = table.Column<int>(type: "INTEGER", nullable: true),
                    GroupName = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    Position = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_queue_items", x => x.Id);
                    // Losing the group's source playlist only sets GroupSourcePlaylistId to null.
                    // Deleting the playlist named by PlaylistId, the queue session or the track
                    // deletes the whole item, through the three cascading keys that follow.
                    table.ForeignKey(
                        name: "FK_queue_items_playlists_GroupSourcePlaylistId",
                        column: x => x.GroupSourcePlaylistId,
                        principalTable: "playlists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_queue_items_playlists_PlaylistId",
                        column: x => x.PlaylistId,
                        principalTable: "playlists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_queue_items_queue_sessions_QueueSessionId",
                        column: x => x.QueueSessionId,
                        principalTable: "queue_sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_queue_items_tracks_TrackId",
                        column: x => x.TrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds of a dynamic playlist. PlaylistId points at dynamic_playlist_config rather
            // than at playlists, so a seed can only be stored once that playlist has a config row.
            // SeedType is required text, while SeedValue and SeedTrackId are both optional. The
            // non-unique indexes further down allow the same seed to be stored twice.
            migrationBuilder.CreateTable(
                name: "dynamic_playlist_seeds",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PlaylistId = table.Column<int>(type: "INTEGER", nullable: false),
                    SeedTrackId = table.Column<int>(type: "INTEGER", nullable: true),
                    SeedType = table.Column<string>(type: "TEXT", nullable: false),
                    SeedValue = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_dynamic_playlist_seeds", x => x.Id);
                    table.ForeignKey(
                        name: "FK_dynamic_playlist_seeds_dynamic_playlist_config_PlaylistId",
                        column: x => x.PlaylistId,
                        principalTable: "dynamic_playlist_config",
                        principalColumn: "PlaylistId",
                        onDelete: ReferentialAction.Cascade);
                    // When the seed track is deleted, the seed row stays with SeedTrackId set to
                    // null. A seed that had no SeedValue is then left holding only its SeedType.
                    table.ForeignKey(
                        name: "FK_dynamic_playlist_seeds_tracks_SeedTrackId",
                        column: x => x.SeedTrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // The single row of current playback state. Every reference column is nullable, and
            // each foreign key below sets its column to null when the target row is deleted, so no
            // cascade ever removes this row. CurrentQueueItemId has no foreign key, so deleting
            // that queue item leaves its id here. Volume is REAL defaulting to 1.0, IsPaused
            // defaults true and RepeatMode is free text defaulting to off.
            migrationBuilder.CreateTable(
                name: "playback_state",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CurrentPlaylistId = table.Column<int>(type: "INTEGER", nullable: true),
                    CurrentPlaylistSessionId = table.Column<int>(type: "INTEGER", nullable: true),
                    CurrentQueueSessionId = table.Column<int>(type: "INTEGER", nullable: true),
                    CurrentTrackId = table.Column<int>(type: "INTEGER", nullable: true),
                    CrossfadeDurationMs = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 5000),
                    CrossfadeEnabled = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    CurrentPositionMs = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    CurrentQueueItemId = table.Column<int>(type: "INTEGER", nullable: true),
                    IsPaused = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: true),
                    LastUpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    RepeatMode = table.Column<string>(type: "TEXT", nullable: false, defaultValue: "off"),
                    ShuffleEnabled = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    Volume = table.Column<double>(type: "REAL", nullable: false, defaultValue: 1.0)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_playback_state", x => x.Id);
                    // Same single-row rule as user_preferences: only Id 1 passes this check, and
                    // Up seeds exactly that row.
                    table.CheckConstraint("CK_playback_state_id", "id = 1");
                    // A deleted playlist session, playlist, queue session or track only clears the
                    // matching Current column here, through this and the three keys that follow.
                    table.ForeignKey(
                        name: "FK_playback_state_playlist_sessions_CurrentPlaylistSessionId",
                        column: x => x.CurrentPlaylistSessionId,
                        principalTable: "playlist_sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_playback_state_playlists_CurrentPlaylistId",
                        column: x => x.CurrentPlaylistId,
                        principalTable: "playlists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_playback_state_queue_sessions_CurrentQueueSessionId",
                        column: x => x.CurrentQueueSessionId,
                        principalTable: "queue_sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    table.ForeignKey(
                        name: "FK_playback_state_tracks_CurrentTrackId",
                        column: x => x.CurrentTrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Tracks already played within a playlist session, created last because it needs both
            // playlist_sessions and tracks. The unique index on (SessionId, TrackId) allows each
            // track once per session, so recording it a second time fails instead of adding a row.
            // PlayedAt defaults to the insert time.
            migrationBuilder.CreateTable(
                name: "playlist_session_tracks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SessionId = table.Column<int>(type: "INTEGER", nullable: false),
                    TrackId = table.Column<int>(type: "INTEGER", nullable: false),
                    PlayedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_playlist_session_tracks", x => x.Id);
                    // Rows are deleted with their session and also with their track.
                    table.ForeignKey(
                        name: "FK_playlist_session_tracks_playlist_sessions_SessionId",
                        column: x => x.SessionId,
                        principalTable: "playlist_sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_playlist_session_tracks_tracks_TrackId",
                        column: x => x.TrackId,
                        principalTable: "tracks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds seven metadata sources with Ids 1 to 7 and a fixed timestamp instead of
            // CURRENT_TIMESTAMP, because explicitly supplied values bypass column defaults.
            // Priorities from high to low are musicbrainz 100, acoustid 95, acousticbrainz 90,
            // lastfm 80, genius 75, discogs 70 and theaudiodb 65. IsDown is not listed, so it
            // takes its default of false. The explicit Ids advance the AUTOINCREMENT counter, so
            // the next source inserted without an Id gets 8. The object[,] holds one row per inner
            // brace, and this two-dimensional array is what the CA1814 warning at the top is
            // silenced for.
            migrationBuilder.InsertData(
                table: "metadata_sources_config",
                columns: new[] { "Id", "CreatedAt", "FetchErrorMessage", "IsEnabled", "LastFetchedAt", "Priority", "SourceName", "UpdatedAt" },
                columnTypes: new[] { "INTEGER", "TEXT", "TEXT", "INTEGER", "TEXT", "INTEGER", "TEXT", "TEXT" },
                values: new object[,]
                {
                    { 1, new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), null, true, null, 100, "musicbrainz", new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified) },
                    { 2, new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), null, true, null, 80, "lastfm", new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified) },
                    { 3, new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), null, true, null, 75, "genius", new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified) },
                    { 4, new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), null, true, null, 70, "discogs", new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified) },
                    { 5, new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), null, true, null, 90, "acousticbrainz", new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified) },
                    { 6, new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), null, true, null, 95, "acoustid", new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified) },
                    { 7, new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), null, true, null, 65, "theaudiodb", new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified) }
                });

            // Seeds the one allowed playback_state row: paused, repeat off, volume 1.0, a
            // crossfade duration of 5000 ms and no current playlist, session, queue item or track.
            // CrossfadeEnabled, CurrentPositionMs and ShuffleEnabled are not listed, so they take
            // their defaults of false, 0 and false. The columns, columnTypes and values arrays
            // line up by position, so a column added to one must go at the same place in all
            // three.
            migrationBuilder.InsertData(
                table: "playback_state",
                columns: new[] { "Id", "CrossfadeDurationMs", "CurrentPlaylistId", "CurrentPlaylistSessionId", "CurrentQueueItemId", "CurrentQueueSessionId", "CurrentTrackId", "IsPaused", "LastUpdatedAt", "RepeatMode", "Volume" },
                columnTypes: new[] { "INTEGER", "INTEGER", "INTEGER", "INTEGER", "INTEGER", "INTEGER", "INTEGER", "INTEGER", "TEXT", "TEXT", "REAL" },
                values: new object[] { 1, 5000, null, null, null, null, null, true, new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), "off", 1.0 });

            // Seeds the one user_preferences row. It must list every column that has no default,
            // for example AudioOutputChannels 0, SidebarWidthPx 200, WindowWidth 1400.0 and
            // WindowHeight 900.0, or the NOT NULL rule would reject it. The columns left out all
            // take their default of false: DefaultShuffle, DefaultCrossfadeEnabled,
            // EnableAiMetadataSuggestions, EnableLastFmScrobbling, EnableSemanticSearch,
            // ShowVisualizer and SuppressDoubleClickResetPrompt. All four Notify flags are seeded
            // true. The 35 entries of the three arrays line up by position.
            migrationBuilder.InsertData(
                table: "user_preferences",
                columns: new[] { "Id", "AiMetadataSuggestInstruments", "AiMetadataSuggestMoods", "AiMetadataSuggestThemes", "AudioOutputChannels", "AudioOutputDeviceId", "AudioOutputExclusive", "CloseToTray", "CreatedAt", "DefaultCrossfadeDurationMs", "DefaultRepeatMode", "DownloadArtworkFromExternalSources", "EnableMetadataAutoAccept", "LastFmUsername", "LibraryDatabaseLocation", "MinimizeToTray", "NotifyOnEnrichComplete", "NotifyOnError", "NotifyOnScanComplete", "NotifyOnTrackChange", "OllamaBaseUrl", "OllamaMetadataSuggestionModel", "SemanticTagProvider", "ShowWaveform", "SidebarWidthPx", "SimilarityComputationSchedule", "SimilarityComputationTime", "Theme", "UpdatedAt", "WindowHeight", "WindowLeft", "WindowMaximized", "WindowTop", "WindowWidth", "WriteEnrichedMetadataToFiles" },
                columnTypes: new[] { "INTEGER", "INTEGER", "INTEGER", "INTEGER", "INTEGER", "TEXT", "INTEGER", "INTEGER", "TEXT", "INTEGER", "TEXT", "INTEGER", "INTEGER", "TEXT", "TEXT", "INTEGER", "INTEGER", "INTEGER", "INTEGER", "INTEGER", "TEXT", "TEXT", "TEXT", "INTEGER", "INTEGER", "TEXT", "TEXT", "TEXT", "TEXT", "REAL", "REAL", "INTEGER", "REAL", "REAL", "INTEGER" },
                values: new object[] { 1, true, true, true, 0, null, false, false, new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), 5000, "off", false, true, null, null, false, true, true, true, true, "http://localhost:11434", "llama3.1:8b", "none", true, 200, "weekly", "02:00", "light", new DateTime(2024, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified), 900.0, -1.0, false, -1.0, 1400.0, false });

            // This index and idx_playlist_seeds_type both start with PlaylistId. A lookup by
            // PlaylistId alone can use either one, but a lookup by SeedType alone can use neither,
            // since an index only helps when its leading column is constrained.
            migrationBuilder.CreateIndex(
                name: "idx_playlist_seeds_playlist",
                table: "dynamic_playlist_seeds",
                column: "PlaylistId");

            migrationBuilder.CreateIndex(
                name: "idx_playlist_seeds_type",
                table: "dynamic_playlist_seeds",
                columns: new[] { "PlaylistId", "SeedType" });

            // An index on a foreign key column, like this one on SeedTrackId, lets SQLite find the
            // referencing rows when a track is deleted and the SET NULL action has to run, instead
            // of scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_dynamic_playlist_seeds_SeedTrackId",
                table: "dynamic_playlist_seeds",
                column: "SeedTrackId");

            // Backs the one-exclusion-per-path rule. Comparison uses SQLite's default binary
            // collation, so paths that differ only in letter case count as different rows.
            migrationBuilder.CreateIndex(
                name: "idx_excluded_folders_unique",
                table: "excluded_folders",
                columns: new[] { "LibraryFolderId", "SubFolderPath" },
                unique: true);

            // Preset names must be unique across all presets. Under the binary collation, Chill
            // and chill are two different names, and saving a duplicate name fails rather than
            // overwriting.
            migrationBuilder.CreateIndex(
                name: "idx_filter_presets_name",
                table: "filter_presets",
                column: "Name",
                unique: true);

            // A folder path can be registered only once. The same directory written with a
            // trailing separator or different letter case is a different string and passes this
            // index.
            migrationBuilder.CreateIndex(
                name: "IX_library_folders_FolderPath",
                table: "library_folders",
                column: "FolderPath",
                unique: true);

            // Non-unique index on the 0/1 flag, so lookups of enabled folders can skip the
            // disabled ones.
            migrationBuilder.CreateIndex(
                name: "IX_library_folders_IsEnabled",
                table: "library_folders",
                column: "IsEnabled");

            // Source names must be unique; the seven seeded names all differ, so the seed
            // satisfies this index.
            migrationBuilder.CreateIndex(
                name: "IX_metadata_sources_config_SourceName",
                table: "metadata_sources_config",
                column: "SourceName",
                unique: true);

            // PlayedAt is TEXT, so this index orders by string. Values in the YYYY-MM-DD HH:MM:SS
            // form, such as those CURRENT_TIMESTAMP writes, sort in time order.
            migrationBuilder.CreateIndex(
                name: "idx_play_history_date",
                table: "play_history",
                column: "PlayedAt");

            // Supports the SET NULL action when a playlist is deleted, and lookups of a playlist's
            // history.
            migrationBuilder.CreateIndex(
                name: "idx_play_history_playlist",
                table: "play_history",
                column: "PlaylistId");

            // Supports the cascade from tracks, and lookups of one track's plays.
            migrationBuilder.CreateIndex(
                name: "idx_play_history_track",
                table: "play_history",
                column: "TrackId");

            // These four indexes cover the nullable Current foreign keys of playback_state, so
            // each SET NULL action finds the single row without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_playback_state_CurrentPlaylistId",
                table: "playback_state",
                column: "CurrentPlaylistId");

            migrationBuilder.CreateIndex(
                name: "IX_playback_state_CurrentPlaylistSessionId",
                table: "playback_state",
                column: "CurrentPlaylistSessionId");

            migrationBuilder.CreateIndex(
                name: "IX_playback_state_CurrentQueueSessionId",
                table: "playback_state",
                column: "CurrentQueueSessionId");

            migrationBuilder.CreateIndex(
                name: "IX_playback_state_CurrentTrackId",
                table: "playback_state",
                column: "CurrentTrackId");

            // Lets the cascade from playlists, and per-playlist history reads, find rows by
            // PlaylistId.
            migrationBuilder.CreateIndex(
                name: "idx_gen_history_playlist",
                table: "playlist_generation_history",
                column: "PlaylistId");

            // Covers SessionId alone. The unique pair that follows both enforces one row per track
            // per session and can also serve SessionId lookups, since SessionId is its leading
            // column.
            migrationBuilder.CreateIndex(
                name: "idx_session_tracks_session",
                table: "playlist_session_tracks",
                column: "SessionId");

            migrationBuilder.CreateIndex(
                name: "IX_playlist_session_tracks_SessionId_TrackId",
                table: "playlist_session_tracks",
                columns: new[] { "SessionId", "TrackId" },
                unique: true);

            // Needed on its own because TrackId is the second column of the unique pair, so that
            // index cannot serve the cascade from tracks.
            migrationBuilder.CreateIndex(
                name: "IX_playlist_session_tracks_TrackId",
                table: "playlist_session_tracks",
                column: "TrackId");

            // Composite (PlaylistId, IsActive) is not unique, so it speeds up the search for a
            // playlist's active session without limiting how many there are.
            migrationBuilder.CreateIndex(
                name: "idx_playlist_sessions_playlist",
                table: "playlist_sessions",
                columns: new[] { "PlaylistId", "IsActive" });

            migrationBuilder.CreateIndex(
                name: "idx_playlist_tracks_playlist",
                table: "playlist_tracks",
                column: "PlaylistId");

            // The unique index that enforces the one-row-per-position rule described for
            // playlist_tracks. An insert at an occupied Position in the same playlist fails here.
            migrationBuilder.CreateIndex(
                name: "idx_playlist_tracks_position",
                table: "playlist_tracks",
                columns: new[] { "PlaylistId", "Position" },
                unique: true);

            // Lets deleting a track find every playlist entry that holds it.
            migrationBuilder.CreateIndex(
                name: "idx_playlist_tracks_track",
                table: "playlist_tracks",
                column: "TrackId");

            // Playlist names are indexed but not unique, unlike filter preset names, so two
            // playlists may share a name.
            migrationBuilder.CreateIndex(
                name: "idx_playlists_name",
                table: "playlists",
                column: "Name");

            migrationBuilder.CreateIndex(
                name: "idx_playlists_type",
                table: "playlists",
                column: "PlaylistType");

            // Supports the SET NULL action on thumbnails when a track is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_playlists_ThumbnailTrackId",
                table: "playlists",
                column: "ThumbnailTrackId");

            migrationBuilder.CreateIndex(
                name: "idx_queue_items_session",
                table: "queue_items",
                column: "QueueSessionId");

            // Composite (QueueSessionId, Status) serves reads of one session's items in a given
            // status. Its leading column also covers session-only lookups.
            migrationBuilder.CreateIndex(
                name: "idx_queue_items_status",
                table: "queue_items",
                columns: new[] { "QueueSessionId", "Status" });

            // This index and the next two each cover one of the foreign keys of queue_items, so
            // deleting a playlist or track finds the affected items directly.
            migrationBuilder.CreateIndex(
                name: "IX_queue_items_GroupSourcePlaylistId",
                table: "queue_items",
                column: "GroupSourcePlaylistId");

            migrationBuilder.CreateIndex(
                name: "IX_queue_items_PlaylistId",
                table: "queue_items",
                column: "PlaylistId");

            migrationBuilder.CreateIndex(
                name: "IX_queue_items_TrackId",
                table: "queue_items",
                column: "TrackId");

            // Index on the free-text Status, for finding runs such as those still at in_progress.
            migrationBuilder.CreateIndex(
                name: "idx_comp_history_status",
                table: "similarity_computation_history",
                column: "Status");

            // Sorted by TrackAId, then TrackBId, then OverallSimilarityScore descending. For a
            // fixed TrackAId the rows come grouped by TrackBId, so reading one track's partners in
            // score order still needs a sort, because TrackBId comes before the score. In this
            // descending order SQLite puts NULL scores last, since it treats NULL as smaller than
            // any value.
            migrationBuilder.CreateIndex(
                name: "idx_similarity_scores",
                table: "song_similarity_cache",
                columns: new[] { "TrackAId", "TrackBId", "OverallSimilarityScore" },
                descending: new[] { false, false, true });

            // Index on the A side alone, used by the cascade from tracks and by lookups starting
            // from TrackAId.
            migrationBuilder.CreateIndex(
                name: "idx_similarity_track_a",
                table: "song_similarity_cache",
                column: "TrackAId");

            // Without this index, deleting a track would have to scan the whole cache to find
            // pairs where it is on the B side.
            migrationBuilder.CreateIndex(
                name: "idx_similarity_track_b",
                table: "song_similarity_cache",
                column: "TrackBId");

            // Backs the one-row-per-pair-per-version rule. Storing the same pair again under the
            // same CacheVersion fails; under a new version it adds a row next to the old one.
            migrationBuilder.CreateIndex(
                name: "IX_song_similarity_cache_TrackAId_TrackBId_CacheVersion",
                table: "song_similarity_cache",
                columns: new[] { "TrackAId", "TrackBId", "CacheVersion" },
                unique: true);

            // Pairs are stored in either order, so finding all pairs that contain tag x for one
            // type takes both this (TagType, Tag1) index and the (TagType, Tag2) index below.
            migrationBuilder.CreateIndex(
                name: "idx_tag_semantic_tag1",
                table: "tag_semantic_similarity",
                columns: new[] { "TagType", "Tag1" });

            migrationBuilder.CreateIndex(
                name: "idx_tag_semantic_tag2",
                table: "tag_semantic_similarity",
                columns: new[] { "TagType", "Tag2" });

            migrationBuilder.CreateIndex(
                name: "idx_tag_semantic_type",
                table: "tag_semantic_similarity",
                column: "TagType");

            // The unique key leads with Tag1 rather than TagType, so it mainly serves lookups that
            // know the first tag.
            migrationBuilder.CreateIndex(
                name: "idx_tag_semantic_unique",
                table: "tag_semantic_similarity",
                columns: new[] { "Tag1", "Tag2", "TagType" },
                unique: true);

            // Genre-only index for finding tracks by genre. None of the other tag tables has a
            // matching value-only index.
            migrationBuilder.CreateIndex(
                name: "idx_track_genres_genre",
                table: "track_genres",
                column: "Genre");

            migrationBuilder.CreateIndex(
                name: "idx_track_genres_track",
                table: "track_genres",
                column: "TrackId");

            // Uniqueness compares exact text under the binary collation, so Rock and rock from the
            // same Source are two separate rows.
            migrationBuilder.CreateIndex(
                name: "IX_track_genres_TrackId_Genre_Source",
                table: "track_genres",
                columns: new[] { "TrackId", "Genre", "Source" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "idx_track_instruments_track",
                table: "track_instruments",
                column: "TrackId");

            // Same rule for instruments: exact text, and a null Source never collides.
            migrationBuilder.CreateIndex(
                name: "IX_track_instruments_TrackId_Instrument_Source",
                table: "track_instruments",
                columns: new[] { "TrackId", "Instrument", "Source" },
                unique: true);

            // Composite (FeatureKind, EnrichmentStatus) serves reads such as all pending rows of
            // one feature kind. idx_enrichment_status below covers status-only lookups.
            migrationBuilder.CreateIndex(
                name: "idx_enrichment_feature_status",
                table: "track_metadata_enrichment",
                columns: new[] { "FeatureKind", "EnrichmentStatus" });

            migrationBuilder.CreateIndex(
                name: "idx_enrichment_source",
                table: "track_metadata_enrichment",
                column: "Source");

            migrationBuilder.CreateIndex(
                name: "idx_enrichment_status",
                table: "track_metadata_enrichment",
                column: "EnrichmentStatus");

            // Supports the cascade from tracks and reads of one track's enrichment rows.
            migrationBuilder.CreateIndex(
                name: "idx_enrichment_track",
                table: "track_metadata_enrichment",
                column: "TrackId");

            // Non-unique, so it speeds up matching a track, feature and input hash without
            // stopping duplicates of that triple.
            migrationBuilder.CreateIndex(
                name: "idx_enrichment_track_feature_hash",
                table: "track_metadata_enrichment",
                columns: new[] { "TrackId", "FeatureKind", "InputSnapshotHash" });

            migrationBuilder.CreateIndex(
                name: "idx_track_moods_track",
                table: "track_moods",
                column: "TrackId");

            // Same unique rule as the other tag tables, applied to moods.
            migrationBuilder.CreateIndex(
                name: "IX_track_moods_TrackId_Mood_Source",
                table: "track_moods",
                columns: new[] { "TrackId", "Mood", "Source" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "idx_processing_status_track",
                table: "track_processing_status",
                column: "TrackId");

            migrationBuilder.CreateIndex(
                name: "idx_track_subgenres_track",
                table: "track_subgenres",
                column: "TrackId");

            // Same unique rule for subgenres; a null Source row can be repeated.
            migrationBuilder.CreateIndex(
                name: "IX_track_subgenres_TrackId_Subgenre_Source",
                table: "track_subgenres",
                columns: new[] { "TrackId", "Subgenre", "Source" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "idx_track_themes_track",
                table: "track_themes",
                column: "TrackId");

            // Same unique rule for themes.
            migrationBuilder.CreateIndex(
                name: "IX_track_themes_TrackId_Theme_Source",
                table: "track_themes",
                columns: new[] { "TrackId", "Theme", "Source" },
                unique: true);

            // Album-only index for album lookups, separate from the composite index that follows.
            migrationBuilder.CreateIndex(
                name: "idx_tracks_album",
                table: "tracks",
                column: "Album");

            migrationBuilder.CreateIndex(
                name: "idx_tracks_artist",
                table: "tracks",
                column: "Artist");

            // Composite (Artist, Album) helps filters on Artist, or on Artist and Album together,
            // but not on Album alone.
            migrationBuilder.CreateIndex(
                name: "idx_tracks_artist_album",
                table: "tracks",
                columns: new[] { "Artist", "Album" });

            // A second insert of the same path fails on this index rather than duplicating the
            // track. Paths that differ only by case or separator are distinct strings and both
            // pass.
            migrationBuilder.CreateIndex(
                name: "idx_tracks_file_path",
                table: "tracks",
                column: "FilePath",
                unique: true);

            // An ordinary composite B-tree index ordered Title, Artist, Album. It helps queries
            // that constrain Title first, but not substring matches with a leading wildcard.
            migrationBuilder.CreateIndex(
                name: "idx_tracks_fts_search",
                table: "tracks",
                columns: new[] { "Title", "Artist", "Album" });

            // LastPlayedAt is nullable TEXT. Rows never played hold NULL, which SQLite sorts
            // before every time in ascending order.
            migrationBuilder.CreateIndex(
                name: "idx_tracks_last_played",
                table: "tracks",
                column: "LastPlayedAt");

            // Supports the cascade from library_folders and per-folder track lists.
            migrationBuilder.CreateIndex(
                name: "idx_tracks_library_folder",
                table: "tracks",
                column: "LibraryFolderId");

            // Year is a nullable int with no range check, indexed for year filters and sorting.
            migrationBuilder.CreateIndex(
                name: "idx_tracks_year",
                table: "tracks",
                column: "Year");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops referencing tables before the tables they reference: dynamic_playlist_seeds
            // before dynamic_playlist_config, and everything that points at playlists, sessions or
            // tracks before those tables. Indexes and seed rows disappear with their tables, so no
            // separate index drops or data deletes are needed. All data stored since Up ran is
            // lost.
            migrationBuilder.DropTable(
                name: "dynamic_playlist_seeds");

            migrationBuilder.DropTable(
                name: "excluded_folders");

            migrationBuilder.DropTable(
                name: "filter_presets");

            migrationBuilder.DropTable(
                name: "tag_semantic_similarity");

            // dynamic_playlist_config is dropped only once its seeds table is gone.
            migrationBuilder.DropTable(
                name: "dynamic_playlist_config");

            migrationBuilder.DropTable(
                name: "metadata_sources_config");

            migrationBuilder.DropTable(
                name: "play_history");

            // playback_state goes before the sessions, playlists and tracks its four foreign keys
            // point at.
            migrationBuilder.DropTable(
                name: "playback_state");

            migrationBuilder.DropTable(
                name: "playlist_generation_history");

            migrationBuilder.DropTable(
                name: "playlist_session_tracks");

            migrationBuilder.DropTable(
                name: "playlist_tracks");

            migrationBuilder.DropTable(
                name: "queue_items");

            migrationBuilder.DropTable(
                name: "similarity_computation_history");

            migrationBuilder.DropTable(
                name: "song_similarity_cache");

            migrationBuilder.DropTable(
                name: "track_genres");

            migrationBuilder.DropTable(
                name: "track_instruments");

            migrationBuilder.DropTable(
                name: "track_metadata_enrichment");

            migrationBuilder.DropTable(
                name: "track_moods");

            migrationBuilder.DropTable(
                name: "track_processing_status");

            migrationBuilder.DropTable(
                name: "track_production_style");

            migrationBuilder.DropTable(
                name: "track_subgenres");

            migrationBuilder.DropTable(
                name: "track_themes");

            migrationBuilder.DropTable(
                name: "track_vocal_characteristics");

            migrationBuilder.DropTable(
                name: "user_preferences");

            // playlist_sessions and queue_sessions can go now that playback_state, queue_items and
            // playlist_session_tracks, which pointed at them, have been dropped.
            migrationBuilder.DropTable(
                name: "playlist_sessions");

            migrationBuilder.DropTable(
                name: "queue_sessions");

            // playlists is dropped after every table with a playlist key. Then tracks follows,
            // since the playlists thumbnail column was its last remaining referrer.
            migrationBuilder.DropTable(
                name: "playlists");

            migrationBuilder.DropTable(
                name: "tracks");

            // library_folders goes last, because tracks and excluded_folders, the two tables
            // pointing at it, are already gone.
            migrationBuilder.DropTable(
                name: "library_folders");
        }
    }
}
