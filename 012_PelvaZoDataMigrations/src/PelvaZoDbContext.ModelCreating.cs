/*
 * Builds the Entity Framework Core model for the whole database: each entity gets a table name,
 * key, indexes, column limits, database defaults and relationships, and a few tables get fixed
 * seed rows. Track sits at the centre, with tag, enrichment, similarity, playlist, queue, history
 * and sync rows pointing at it. Most of those links cascade, so deleting a library folder removes
 * its tracks and deleting a track removes their dependent rows. Optional pointers such as a
 * playlist thumbnail or the current track in playback state use set-null instead, so the
 * referencing row survives with an empty pointer. Two settings tables are pinned to a single row
 * by a check constraint plus a seeded row, and the device-sync tables use restrict so parents
 * cannot be removed while children still reference them.
 */
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Data;

public partial class PelvaZoDbContext : DbContext
{
    /// <summary>
    /// EF Core calls this while building the model for this context type and caches the result, so
    /// the configuration runs once per process, not once per context instance.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base call comes first so that anything it registers is already in place before the
        // entity blocks below add or override settings.
        base.OnModelCreating(modelBuilder);


        // LibraryFolder configuration
        modelBuilder.Entity<LibraryFolder>(entity =>
        {
            // Library folders are the roots that scanned tracks hang from; deleting one cascades
            // through tracks to everything that cascades from a track.
            entity.ToTable("library_folders");
            entity.HasKey(e => e.Id);
            // FolderPath is required and capped at 1000 characters. The unique index on the next
            // line makes the database reject a second folder row with the same stored path string,
            // compared under the column's collation.
            entity.Property(e => e.FolderPath).IsRequired().HasMaxLength(1000);
            entity.HasIndex(e => e.FolderPath).IsUnique();
            // A plain index on IsEnabled speeds up narrowing the folder list to enabled or
            // disabled folders.
            entity.HasIndex(e => e.IsEnabled);
            // For a non-nullable bool, EF Core treats the CLR default false as "not set" on insert
            // and leaves the column out, so the database default true applies. Example: a new
            // folder saved with IsEnabled = false is stored as true unless it is updated
            // afterwards.
            entity.Property(e => e.IsEnabled).HasDefaultValue(true);
            entity.Property(e => e.RescanOnStartup).HasDefaultValue(false);
            // The default 0 equals the CLR default, so it changes nothing for EF inserts and only
            // fills the column for inserts that leave it out entirely.
            entity.Property(e => e.LastScanFileCount).HasDefaultValue(0);
            // The database fills CreatedAt and UpdatedAt at insert when the entity still holds
            // default(DateTime). Nothing in this configuration changes UpdatedAt on later saves,
            // so it moves only when code assigns it.
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
            entity.Property(e => e.UpdatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // Track configuration
        modelBuilder.Entity<Track>(entity =>
        {
            // A track is one audio file; most other tables either point at it or are keyed by its
            // Id.
            entity.ToTable("tracks");
            entity.HasKey(e => e.Id);
            // FilePath is required, and its unique index makes the file path the identity of a
            // track. A second insert for an already-stored path fails instead of creating a
            // duplicate.
            entity.Property(e => e.FilePath).IsRequired();
            entity.HasIndex(e => e.FilePath).IsUnique().HasDatabaseName("idx_tracks_file_path");
            entity.HasIndex(e => e.Artist).HasDatabaseName("idx_tracks_artist");
            entity.HasIndex(e => e.Album).HasDatabaseName("idx_tracks_album");
            // The LibraryFolderId index serves per-folder track lookups and lets the folder
            // cascade find its tracks without a full scan.
            entity.HasIndex(e => e.LibraryFolderId).HasDatabaseName("idx_tracks_library_folder");
            entity.HasIndex(e => e.LastPlayedAt).HasDatabaseName("idx_tracks_last_played");
            entity.HasIndex(e => e.Year).HasDatabaseName("idx_tracks_year"); // Index for Year filtering
            // The composite (Artist, Album) index serves filters on both columns, such as all
            // tracks of one album by one artist. Because Artist leads, it can also serve
            // artist-only filters.
            entity.HasIndex(e => new { e.Artist, e.Album }).HasDatabaseName("idx_tracks_artist_album");
            // Composite index to speed up typical FTS join filter shape (Title + Artist + Album)
            entity.HasIndex(e => new { e.Title, e.Artist, e.Album }).HasDatabaseName("idx_tracks_fts_search");

            // Relationships
            entity.HasOne(e => e.LibraryFolder)
                .WithMany(f => f.Tracks)
                .HasForeignKey(e => e.LibraryFolderId)
                .OnDelete(DeleteBehavior.Cascade);

            // ProcessingStatus, VocalCharacteristics and ProductionStyle are one-to-one children.
            // Their own blocks make TrackId the primary key, so a track has at most one of each,
            // and deleting the track deletes them. The generic HasForeignKey form names the
            // dependent side, which a one-to-one relationship needs.
            entity.HasOne(e => e.ProcessingStatus)
                .WithOne(p => p.Track)
                .HasForeignKey<TrackProcessingStatus>(p => p.TrackId)
                .OnDelete(DeleteBehavior.Cascade);

            entity.HasOne(e => e.VocalCharacteristics)
                .WithOne(v => v.Track)
                .HasForeignKey<TrackVocalCharacteristics>(v => v.TrackId)
                .OnDelete(DeleteBehavior.Cascade);

            entity.HasOne(e => e.ProductionStyle)
                .WithOne(p => p.Track)
                .HasForeignKey<TrackProductionStyle>(p => p.TrackId)
                .OnDelete(DeleteBehavior.Cascade);

            // These counters start at 0 through the database default, the same value as the CLR
            // default, so a new track always begins with no plays, skips or completions unless
            // code sets a non-zero count.
            entity.Property(e => e.PlayCount).HasDefaultValue(0);
            entity.Property(e => e.SkipCount).HasDefaultValue(0);
            entity.Property(e => e.CompletedCount).HasDefaultValue(0);
            entity.Property(e => e.TotalPlayDurationMs).HasDefaultValue(0);
            // The false defaults match the CLR default for bool, so explicit false values and
            // omitted columns give the same stored result.
            entity.Property(e => e.IsFavorite).HasDefaultValue(false);
            entity.Property(e => e.IsHidden).HasDefaultValue(false);
            entity.Property(e => e.IsLive).HasDefaultValue(false);
            // Both URL columns are capped at 2000 characters.
            entity.Property(e => e.MusicVideoUrl).HasMaxLength(2000);
            entity.Property(e => e.ArtworkUrl).HasMaxLength(2000);
            // The same insert-time timestamp rule as library folders applies; UpdatedAt is not
            // refreshed by the database on updates.
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
            entity.Property(e => e.UpdatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // TrackGenre configuration
        modelBuilder.Entity<TrackGenre>(entity =>
        {
            // Genres are stored one row per track, genre and source, so a track can carry several
            // genres from several providers.
            entity.ToTable("track_genres");
            // Separate indexes serve "genres of this track" and "tracks with this genre" lookups.
            entity.HasIndex(e => e.TrackId).HasDatabaseName("idx_track_genres_track");
            entity.HasIndex(e => e.Genre).HasDatabaseName("idx_track_genres_genre");
            // The unique index allows the same genre from different sources but not twice from one
            // source. Example: a "rock" row from two providers gives two rows, but a second "rock"
            // insert from the same provider fails, so it has to update the existing row instead.
            entity.HasIndex(e => new { e.TrackId, e.Genre, e.Source }).IsUnique();

            // Genres cascade from their track and appear on Track.Genres, which is how tag data is
            // loaded alongside a track.
            entity.HasOne(e => e.Track)
                .WithMany(t => t.Genres)
                .HasForeignKey(e => e.TrackId)
                .OnDelete(DeleteBehavior.Cascade);

            // IsPrimary defaults to false, so a genre is secondary unless something marks it
            // primary.
            entity.Property(e => e.IsPrimary).HasDefaultValue(false);
            // If Confidence is a non-nullable int, EF Core treats 0 as unset and omits it, so the
            // database stores 100. Example: inserting a genre with Confidence 0 yields 100.
            // Storing 0 requires an update after the insert.
            entity.Property(e => e.Confidence).HasDefaultValue(100);
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // TrackSubgenre configuration
        modelBuilder.Entity<TrackSubgenre>(entity =>
        {
            // Subgenres mirror genres: one row per track, value and source, cascading from the
            // track.
            entity.ToTable("track_subgenres");
            entity.HasIndex(e => e.TrackId).HasDatabaseName("idx_track_subgenres_track");
            // Uniqueness on (TrackId, Subgenre, Source) lets several sources report the same
            // subgenre for one track while blocking repeats from a single source.
            entity.HasIndex(e => new { e.TrackId, e.Subgenre, e.Source }).IsUnique();

            entity.HasOne(e => e.Track)
                .WithMany(t => t.Subgenres)
                .HasForeignKey(e => e.TrackId)
                .OnDelete(DeleteBehavior.Cascade);

            // Confidence follows the same default-100 rule as genres, so a non-nullable 0 is
            // replaced with 100 on insert.
            entity.Property(e => e.Confidence).HasDefaultValue(100);
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // TrackMood configuration
        modelBuilder.Entity<TrackMood>(entity =>
        {
            // Moods follow the genre pattern and are exposed on Track.Moods.
            entity.ToTable("track_moods");
            entity.HasIndex(e => e.TrackId).HasDatabaseName("idx_track_moods_track");
            // Each source may record a given mood once per track; a repeat from the same source
            // violates this index.
            entity.HasIndex(e => new { e.TrackId, e.Mood, e.Source }).IsUnique();

            entity.HasOne(e => e.Track)
                .WithMany(t => t.Moods)
                .HasForeignKey(e => e.TrackId)
                .OnDelete(DeleteBehavior.Cascade);

            // The default confidence is 100, with the same zero-treated-as-unset effect on insert.
            entity.Property(e => e.Confidence).HasDefaultValue(100);
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // TrackTheme configuration
        modelBuilder.Entity<TrackTheme>(entity =>
        {
            // Themes use the same per-track, per-value, per-source layout as moods and genres.
            entity.ToTable("track_themes");
            entity.HasIndex(e => e.TrackId).HasDatabaseName("idx_track_themes_track");
            // One row per track, theme and source; a second identical triple is rejected.
            entity.HasIndex(e => new { e.TrackId, e.Theme, e.Source }).IsUnique();

            entity.HasOne(e => e.Track)
                .WithMany(t => t.Themes)
                .HasForeignKey(e => e.TrackId)
                .OnDelete(DeleteBehavior.Cascade);

            // The default confidence is 100, applied when a non-nullable value is still 0 at
            // insert.
            entity.Property(e => e.Confidence).HasDefaultValue(100);
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // TrackInstrument configuration
        modelBuilder.Entity<TrackInstrument>(entity =>
        {
            // Instruments complete the set of tag tables that cascade from a track.
            entity.ToTable("track_instruments");
            entity.HasIndex(e => e.TrackId).HasDatabaseName("idx_track_instruments_track");
            // Uniqueness is per track, instrument and source, so two sources can each record the
            // same instrument.
            entity.HasIndex(e => new { e.TrackId, e.Instrument, e.Source }).IsUnique();

            entity.HasOne(e => e.Track)
                .WithMany(t => t.Instruments)
                .HasForeignKey(e => e.TrackId)
                .OnDelete(DeleteBehavior.Cascade);

            // The default confidence is 100 when EF omits the column on insert.
            entity.Property(e => e.Confidence).HasDefaultValue(100);
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // TrackMetadataEnrichment configuration
        modelBuilder.Entity<TrackMetadataEnrichment>(entity =>
        {
            // Enrichment rows store fetched or suggested metadata per track, with a status, so
            // results can be reviewed before they are applied.
            entity.ToTable("track_metadata_enrichment");
            entity.HasIndex(e => e.TrackId).HasDatabaseName("idx_enrichment_track");
            // Single-column indexes on Source and EnrichmentStatus serve filtering by provider and
            // by review state.
            entity.HasIndex(e => e.Source).HasDatabaseName("idx_enrichment_source");
            entity.HasIndex(e => e.EnrichmentStatus).HasDatabaseName("idx_enrichment_status");
            // The (FeatureKind, EnrichmentStatus) index serves queries such as all pending rows of
            // one feature kind.
            entity.HasIndex(e => new { e.FeatureKind, e.EnrichmentStatus }).HasDatabaseName("idx_enrichment_feature_status");
            // This index finds rows for a track and feature with a given input hash. It is not
            // unique, so several rows with the same triple can coexist.
            entity.HasIndex(e => new { e.TrackId, e.FeatureKind, e.InputSnapshotHash }).HasDatabaseName("idx_enrichment_track_feature_hash");

            // WithMany() with no argument gives the relationship no collection on Track. Rows are
            // reached through queries on this table, and they still cascade when the track is
            // deleted.
            entity.HasOne(e => e.Track)
                .WithMany()
                .HasForeignKey(e => e.TrackId)
                .OnDelete(DeleteBehavior.Cascade);

            // When FeatureKind is left null on insert, the database stores source_enrichment, so
            // older writers that never set a kind still produce valid rows.
            entity.Property(e => e.FeatureKind).HasDefaultValue("source_enrichment");
            entity.Property(e => e.ProviderName).HasMaxLength(64);
            // The input hash column holds at most 128 characters, and the same cap is used for
            // snapshot hashes across these tables.
            entity.Property(e => e.InputSnapshotHash).HasMaxLength(128);
            entity.Property(e => e.ExplanationText).HasMaxLength(1000);
            // New enrichment rows start as pending unless the writer sets a status.
            entity.Property(e => e.EnrichmentStatus).HasDefaultValue("pending");
            // WasAutoAccepted defaults to false, which also matches the CLR default.
            entity.Property(e => e.WasAutoAccepted).HasDefaultValue(false);
            // FetchedAt is stamped by the database when EF omits it at insert.
            entity.Property(e => e.FetchedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // TrackVocalCharacteristics configuration
        modelBuilder.Entity<TrackVocalCharacteristics>(entity =>
        {
            // Vocal characteristics are keyed by TrackId itself, so the row shares the track's
            // identity and cannot exist twice for one track.
            entity.ToTable("track_vocal_characteristics");
            entity.HasKey(e => e.TrackId);
        });

        // TrackProductionStyle configuration
        modelBuilder.Entity<TrackProductionStyle>(entity =>
        {
            // Production style uses the same shared-key one-to-one shape as vocal characteristics.
            entity.ToTable("track_production_style");
            entity.HasKey(e => e.TrackId);
        });

        // SongSimilarityCache configuration
        modelBuilder.Entity<SongSimilarityCache>(entity =>
        {
            // The similarity cache stores computed scores between two tracks, versioned by
            // CacheVersion.
            entity.ToTable("song_similarity_cache");
            // Indexes on each side let lookups find pairs where a track appears as A or as B.
            entity.HasIndex(e => e.TrackAId).HasDatabaseName("idx_similarity_track_a");
            entity.HasIndex(e => e.TrackBId).HasDatabaseName("idx_similarity_track_b");
            // Uniqueness is on the ordered pair plus version. Rows for (1, 2) and (2, 1) are
            // distinct to this index, and version 1 and version 2 rows for the same pair can
            // coexist.
            entity.HasIndex(e => new { e.TrackAId, e.TrackBId, e.CacheVersion }).IsUnique();
            // In this index the score column is descending while the two track columns stay
            // ascending, so for a given pair, the rows come out highest score first.
            entity.HasIndex(e => new { e.TrackAId, e.TrackBId, e.OverallSimilarityScore }).HasDatabaseName("idx_similarity_scores")
                .IsDescending(false, false, true);

            // Both ends cascade, so deleting either track removes every cached pair that mentions
            // it. Neither side has a collection on Track.
            entity.HasOne(e => e.TrackA)
                .WithMany()
                .HasForeignKey(e => e.TrackAId)
                .OnDelete(DeleteBehavior.Cascade);

            entity.HasOne(e => e.TrackB)
                .WithMany()
                .HasForeignKey(e => e.TrackBId)
                .OnDelete(DeleteBehavior.Cascade);

            // CacheVersion defaults to 1. For a non-nullable int, a 0 left at insert is replaced
            // with 1.
            entity.Property(e => e.CacheVersion).HasDefaultValue(1);
            // ComputedAt is stamped by the database at insert.
            entity.Property(e => e.ComputedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // TagNormalizationMapping configuration
        modelBuilder.Entity<TagNormalizationMapping>(entity =>
        {
            // Normalization mappings turn raw tag spellings into canonical values per tag type.
            entity.ToTable("tag_normalization_mappings");
            entity.HasKey(e => e.Id);

            // TagType is required and capped at 32 characters, and it leads both lookup indexes
            // below.
            entity.Property(e => e.TagType)
                .IsRequired()
                .HasMaxLength(32);

            // The raw value is kept as written, while the normalized copy is what uniqueness and
            // lookup use.
            entity.Property(e => e.RawValue)
                .IsRequired()
                .HasMaxLength(256);

            entity.Property(e => e.RawValueNormalized)
                .IsRequired()
                .HasMaxLength(256);

            // The canonical value is also stored twice, as written and normalized, each capped at
            // 256 characters.
            entity.Property(e => e.CanonicalValue)
                .IsRequired()
                .HasMaxLength(256);

            entity.Property(e => e.CanonicalValueNormalized)
                .IsRequired()
                .HasMaxLength(256);

            // Provenance is required, so every mapping row records where it came from.
            entity.Property(e => e.Provenance)
                .IsRequired()
                .HasMaxLength(64);

            // CreatedAt and UpdatedAt are filled at insert only.
            entity.Property(e => e.CreatedAt)
                .HasDefaultValueSql("CURRENT_TIMESTAMP");

            entity.Property(e => e.UpdatedAt)
                .HasDefaultValueSql("CURRENT_TIMESTAMP");

            // The unique index on (TagType, RawValueNormalized) gives each normalized raw value
            // one canonical target per tag type. Two raw spellings that normalize to the same key
            // cannot both be inserted for that type.
            entity.HasIndex(e => new { e.TagType, e.RawValueNormalized })
                .IsUnique()
                .HasDatabaseName("idx_tag_normalization_lookup");

            // The canonical index is not unique, because many raw values can map to one canonical
            // value.
            entity.HasIndex(e => new { e.TagType, e.CanonicalValueNormalized })
                .HasDatabaseName("idx_tag_normalization_canonical");

            // HasData turns the default mappings into migration data. EF Core needs explicit key
            // values for seed rows, and changing this list makes the next migration insert, update
            // or delete rows to match.
            entity.HasData(TagNormalizationDefaults.SeedMappings);
        });

        // ArtistSummaryCacheEntry configuration
        modelBuilder.Entity<ArtistSummaryCacheEntry>(entity =>
        {
            // Artist summaries are cached text per artist and provider, with the input hash that
            // produced them.
            entity.ToTable("artist_summary_cache");
            entity.HasKey(e => e.Id);

            entity.Property(e => e.ArtistName)
                .IsRequired()
                .HasMaxLength(512);

            // The normalized name is what the lookup index uses, so two display spellings that
            // normalize alike share one cache entry.
            entity.Property(e => e.ArtistNameNormalized)
                .IsRequired()
                .HasMaxLength(512);

            // ProviderName is required because it is part of the unique lookup key.
            entity.Property(e => e.ProviderName)
                .IsRequired()
                .HasMaxLength(64);

            // Summary text is required and capped at 2000 characters.
            entity.Property(e => e.SummaryText)
                .IsRequired()
                .HasMaxLength(2000);

            // The required input hash lets a reader compare a stored summary with current inputs.
            entity.Property(e => e.InputSnapshotHash)
                .IsRequired()
                .HasMaxLength(128);

            // GeneratedAt and UpdatedAt are set by the database on insert only.
            entity.Property(e => e.GeneratedAt)
                .HasDefaultValueSql("CURRENT_TIMESTAMP");

            entity.Property(e => e.UpdatedAt)
                .HasDefaultValueSql("CURRENT_TIMESTAMP");

            // There is one summary per normalized artist per provider; a different provider gets
            // its own row, and a second write for the same pair must update rather than insert.
            entity.HasIndex(e => new { e.ArtistNameNormalized, e.ProviderName })
                .IsUnique()
                .HasDatabaseName("idx_artist_summary_cache_lookup");
        });

        // AlbumSummaryCacheEntry configuration
        modelBuilder.Entity<AlbumSummaryCacheEntry>(entity =>
        {
            // Album summaries extend the artist cache with an album title, using the same required
            // columns and caps.
            entity.ToTable("album_summary_cache");
            entity.HasKey(e => e.Id);

            entity.Property(e => e.ArtistName)
                .IsRequired()
                .HasMaxLength(512);

            entity.Property(e => e.ArtistNameNormalized)
                .IsRequired()
                .HasMaxLength(512);

            entity.Property(e => e.AlbumTitle)
                .IsRequired()
                .HasMaxLength(512);

            // The normalized album title joins the normalized artist and provider in the unique
            // key.
            entity.Property(e => e.AlbumTitleNormalized)
                .IsRequired()
                .HasMaxLength(512);

            entity.Property(e => e.ProviderName)
                .IsRequired()
                .HasMaxLength(64);

            entity.Property(e => e.SummaryText)
                .IsRequired()
                .HasMaxLength(2000);

            entity.Property(e => e.InputSnapshotHash)
                .IsRequired()
                .HasMaxLength(128);

            entity.Property(e => e.GeneratedAt)
                .HasDefaultValueSql("CURRENT_TIMESTAMP");

            entity.Property(e => e.UpdatedAt)
                .HasDefaultValueSql("CURRENT_TIMESTAMP");

            // The unique triple means one cached album summary per artist, album and provider.
            entity.HasIndex(e => new { e.ArtistNameNormalized, e.AlbumTitleNormalized, e.ProviderName })
                .IsUnique()
                .HasDatabaseName("idx_album_summary_cache_lookup");
        });

        // Playlist configuration
        modelBuilder.Entity<Playlist>(entity =>
        {
            // Playlists are indexed by type and by name for listing and search.
            entity.ToTable("playlists");
            entity.HasIndex(e => e.PlaylistType).HasDatabaseName("idx_playlists_type");
            entity.HasIndex(e => e.Name).HasDatabaseName("idx_playlists_name");

            // Relationships
            entity.HasOne(e => e.ThumbnailTrack)
                .WithMany()
                .HasForeignKey(e => e.ThumbnailTrackId)
                .OnDelete(DeleteBehavior.SetNull)
                .IsRequired(false);

            // Dynamic configuration is a one-to-one child keyed by PlaylistId and cascades with
            // the playlist. The thumbnail link above uses set-null, so deleting the thumbnail
            // track only clears ThumbnailTrackId.
            entity.HasOne(e => e.DynamicConfig)
                .WithOne(d => d.Playlist)
                .HasForeignKey<DynamicPlaylistConfig>(d => d.PlaylistId)
                .OnDelete(DeleteBehavior.Cascade);

            // Property configurations
            entity.Property(e => e.AiGeneratedDescription).HasMaxLength(2000);
            // Text produced for the playlist is capped: the description at 2000 characters, the
            // provider name at 64 and the source prompt at 1000.
            entity.Property(e => e.AiGeneratedProviderName).HasMaxLength(64);
            entity.Property(e => e.SourcePrompt).HasMaxLength(1000);
            entity.Property(e => e.PlayCount).HasDefaultValue(0);
            // Saved playback position starts at index 0 and offset 0, which matches the CLR
            // defaults.
            entity.Property(e => e.CurrentTrackIndex).HasDefaultValue(0);
            entity.Property(e => e.CurrentTrackPositionMs).HasDefaultValue(0);
            // CanAutoGrow defaults to true. As a non-nullable bool, a new playlist saved with
            // false is stored as true, because EF treats false as unset.
            entity.Property(e => e.CanAutoGrow).HasDefaultValue(true);
            // MaxTrackCount defaults to 0, the same as the CLR default.
            entity.Property(e => e.MaxTrackCount).HasDefaultValue(0);
            // SortOrder is stored as text and defaults to original when EF omits a null value.
            entity.Property(e => e.SortOrder).HasDefaultValue("original");
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
            entity.Property(e => e.UpdatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // PlaylistTrack configuration
        modelBuilder.Entity<PlaylistTrack>(entity =>
        {
            // Playlist tracks are the ordered membership rows linking playlists to tracks.
            entity.ToTable("playlist_tracks");
            entity.HasIndex(e => e.PlaylistId).HasDatabaseName("idx_playlist_tracks_playlist");
            entity.HasIndex(e => e.TrackId).HasDatabaseName("idx_playlist_tracks_track");
            // Positions are unique within a playlist, so a reorder has to leave every position
            // distinct once the rows are saved.
            entity.HasIndex(e => new { e.PlaylistId, e.Position }).IsUnique().HasDatabaseName("idx_playlist_tracks_position");
            // A track can appear at most once in a given playlist; adding it again violates this
            // index.
            entity.HasIndex(e => new { e.PlaylistId, e.TrackId }).IsUnique().HasDatabaseName("idx_playlist_tracks_unique_track");

            // Relationships
            entity.HasOne(e => e.Playlist)
                .WithMany(p => p.Tracks)
                .HasForeignKey(e => e.PlaylistId)
                .OnDelete(DeleteBehavior.Cascade);

            // Deleting a track cascades to its membership rows and leaves gaps in the other rows'
            // positions. Example: positions 0, 1 and 2 with the middle track deleted leave 0 and 2
            // until something renumbers them.
            entity.HasOne(e => e.Track)
                .WithMany()
                .HasForeignKey(e => e.TrackId)
                .OnDelete(DeleteBehavior.Cascade);

            // UserAdded defaults to true, and for a non-nullable bool an explicit false on insert
            // is stored as true.
            entity.Property(e => e.UserAdded).HasDefaultValue(true);
            // SimilarityScore is optional and may be null for entries that carry no score.
            entity.Property(e => e.SimilarityScore).IsRequired(false);
            entity.Property(e => e.AddedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // Spotify playlist links
        modelBuilder.Entity<SpotifyPlaylistLink>(entity =>
        {
            // Each row links one local playlist to an external playlist id and name.
            entity.ToTable("spotify_playlist_links");
            entity.HasKey(e => e.Id);
            // The unique PlaylistId allows at most one link per local playlist. The external id
            // index is not unique, so one external playlist can be linked from several local ones.
            entity.HasIndex(e => e.PlaylistId).IsUnique().HasDatabaseName("idx_spotify_playlist_links_playlist");
            entity.HasIndex(e => e.SpotifyPlaylistId).HasDatabaseName("idx_spotify_playlist_links_spotify_id");

            entity.Property(e => e.SpotifyPlaylistId).IsRequired().HasMaxLength(128);
            entity.Property(e => e.SpotifyPlaylistName).IsRequired().HasMaxLength(512);
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
            entity.Property(e => e.UpdatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");

            // HasOne<Playlist>() with no navigation makes a foreign key to playlists without a
            // property on either side; deleting the playlist deletes the link.
            entity.HasOne<Playlist>()
                .WithMany()
                .HasForeignKey(e => e.PlaylistId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<LearnedPlaylistPreference>(entity =>
        {
            // Learned preferences are per-playlist suggestions along named dimensions, each with a
            // review status.
            entity.ToTable("learned_playlist_preferences");
            entity.HasKey(e => e.Id);
            // The (PlaylistId, ReviewStatus) index serves queries such as the pending preferences
            // of one playlist.
            entity.HasIndex(e => new { e.PlaylistId, e.ReviewStatus })
                .HasDatabaseName("idx_learned_playlist_preferences_playlist_status");
            // The snapshot index lets a writer find earlier rows for the same playlist, dimension
            // and input hash. It is not unique, so it does not block repeats.
            entity.HasIndex(e => new { e.PlaylistId, e.DimensionName, e.InputSnapshotHash })
                .HasDatabaseName("idx_learned_playlist_preferences_snapshot");

            entity.Property(e => e.DimensionName).IsRequired().HasMaxLength(32);
            entity.Property(e => e.ExplanationText).HasMaxLength(1000);
            entity.Property(e => e.InputSnapshotHash).IsRequired().HasMaxLength(128);
            // ReviewStatus is required, capped at 16 characters, and pending when EF omits it.
            entity.Property(e => e.ReviewStatus)
                .IsRequired()
                .HasMaxLength(16)
                .HasDefaultValue("pending");
            // The confidence and signal counters default to 0, matching the CLR default.
            entity.Property(e => e.NormalizedConfidence).HasDefaultValue(0);
            entity.Property(e => e.PositiveSignalCount).HasDefaultValue(0);
            entity.Property(e => e.NegativeSignalCount).HasDefaultValue(0);
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");

            // Preferences hang off Playlist.LearnedPreferences and disappear with their playlist.
            entity.HasOne(e => e.Playlist)
                .WithMany(p => p.LearnedPreferences)
                .HasForeignKey(e => e.PlaylistId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<LibraryExpansionRecommendation>(entity =>
        {
            // Expansion recommendations suggest artists or albums for a playlist, from a named
            // source, with a review status.
            entity.ToTable("library_expansion_recommendations");
            entity.HasKey(e => e.Id);
            // The (PlaylistId, ReviewStatus) index mirrors the one on learned preferences for
            // per-playlist review queues.
            entity.HasIndex(e => new { e.PlaylistId, e.ReviewStatus })
                .HasDatabaseName("idx_library_expansion_recommendations_playlist_status");
            // This six-column index covers the identity of a recommendation for a given input
            // hash, so a writer can look up an existing match. It is not unique.
            entity.HasIndex(e => new
                {
                    e.PlaylistId,
                    e.RecommendationSource,
                    e.RecommendationType,
                    e.ArtistName,
                    e.AlbumTitle,
                    e.InputSnapshotHash
                })
                .HasDatabaseName("idx_library_expansion_recommendations_snapshot");

            // RecommendationType is required and capped at 16 characters.
            entity.Property(e => e.RecommendationType).IsRequired().HasMaxLength(16);
            // RecommendationSource defaults to library-similarity when the writer leaves it null.
            entity.Property(e => e.RecommendationSource)
                .IsRequired()
                .HasMaxLength(32)
                .HasDefaultValue("library-similarity");
            entity.Property(e => e.ProviderName).HasMaxLength(64);
            entity.Property(e => e.ExternalLookupUrl).HasMaxLength(2000);
            entity.Property(e => e.ExternalRecommendedTrackTitle).HasMaxLength(256);
            entity.Property(e => e.ExternalDescriptorSummary).HasMaxLength(300);
            // ArtistName is required, while the album and sample track titles are optional.
            entity.Property(e => e.ArtistName).IsRequired().HasMaxLength(256);
            entity.Property(e => e.AlbumTitle).HasMaxLength(256);
            entity.Property(e => e.SampleTrackTitle).HasMaxLength(256);
            entity.Property(e => e.SeedSummary).HasMaxLength(300);
            entity.Property(e => e.ExplanationText).HasMaxLength(1000);
            entity.Property(e => e.InputSnapshotHash).IsRequired().HasMaxLength(128);
            // Review status follows the same pending default and 16-character cap as learned
            // preferences.
            entity.Property(e => e.ReviewStatus)
                .IsRequired()
                .HasMaxLength(16)
                .HasDefaultValue("pending");
            // MatchCount and NormalizedConfidence start at 0.
            entity.Property(e => e.MatchCount).HasDefaultValue(0);
            entity.Property(e => e.NormalizedConfidence).HasDefaultValue(0);
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");

            // Recommendations are reachable through Playlist.LibraryExpansionRecommendations and
            // cascade with the playlist.
            entity.HasOne(e => e.Playlist)
                .WithMany(p => p.LibraryExpansionRecommendations)
                .HasForeignKey(e => e.PlaylistId)
                .OnDelete(DeleteBehavior.Cascade);

            // Deleting the sample track keeps the recommendation but sets SampleTrackId to null.
            // Set-null needs that foreign key to accept null.
            entity.HasOne(e => e.SampleTrack)
                .WithMany()
                .HasForeignKey(e => e.SampleTrackId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        // DynamicPlaylistConfig configuration
        modelBuilder.Entity<DynamicPlaylistConfig>(entity =>
        {
            // Dynamic configuration holds the matching settings of one generated playlist.
            entity.ToTable("dynamic_playlist_config");
            // PlaylistId is both the primary key and the foreign key, so each playlist has at most
            // one configuration.
            entity.HasKey(e => e.PlaylistId);
            // ResultLimit defaults to 100; for a non-nullable int, 0 at insert is replaced with
            // 100.
            entity.Property(e => e.ResultLimit).HasDefaultValue(100);
            // HasSentinel(-1.0) makes EF Core omit the column only when the weight equals -1.0.
            // Example: a weight of 0.0 is written as 0.0, disabling that factor, while -1.0 is
            // left out and the database stores 0.15. The same rule applies to each weight below.
            entity.Property(e => e.WeightGenre).HasDefaultValue(0.15).HasSentinel(-1.0);
            entity.Property(e => e.WeightSubgenre).HasDefaultValue(0.12).HasSentinel(-1.0);
            entity.Property(e => e.WeightTone).HasDefaultValue(0.14).HasSentinel(-1.0);
            entity.Property(e => e.WeightMood).HasDefaultValue(0.13).HasSentinel(-1.0);
            entity.Property(e => e.WeightVocal).HasDefaultValue(0.10).HasSentinel(-1.0);
            entity.Property(e => e.WeightEra).HasDefaultValue(0.08).HasSentinel(-1.0);
            entity.Property(e => e.WeightTempo).HasDefaultValue(0.11).HasSentinel(-1.0);
            entity.Property(e => e.WeightInstrumentation).HasDefaultValue(0.09).HasSentinel(-1.0);
            entity.Property(e => e.WeightLyrical).HasDefaultValue(0.10).HasSentinel(-1.0);
            entity.Property(e => e.WeightProduction).HasDefaultValue(0.08).HasSentinel(-1.0);
            // These flags default to false, the same as the CLR default.
            entity.Property(e => e.RequireTopTracksOnly).HasDefaultValue(false);
            entity.Property(e => e.ExcludeLiveTracks).HasDefaultValue(false);
            entity.Property(e => e.GenerateAiPlaylistNotes).HasDefaultValue(false);
            // AiMatchingMode is text capped at 16 characters, defaulting to Assist when left null.
            entity.Property(e => e.AiMatchingMode).HasDefaultValue("Assist").HasMaxLength(16);
            // TopTracksThreshold defaults to 50, with the CLR-default-as-unset rule for 0.
            entity.Property(e => e.TopTracksThreshold).HasDefaultValue(50);
            // With int.MinValue as the sentinel, an explicit 0 threshold is stored as 0. Only
            // int.MinValue is left out, and then the database stores 40.
            entity.Property(e => e.MinSimilarityThreshold).HasDefaultValue(40).HasSentinel(int.MinValue);
            // AlgorithmVersion defaults to 1 when it is still 0 at insert.
            entity.Property(e => e.AlgorithmVersion).HasDefaultValue(1);
        });

        // DynamicPlaylistSeed configuration
        modelBuilder.Entity<DynamicPlaylistSeed>(entity =>
        {
            // Seeds are the starting items a dynamic playlist is built from, and each config may
            // have several.
            entity.ToTable("dynamic_playlist_seeds");
            entity.HasKey(e => e.Id);
            entity.HasIndex(e => e.PlaylistId).HasDatabaseName("idx_playlist_seeds_playlist");
            // The (PlaylistId, SeedType) index serves fetching one kind of seed for a playlist.
            entity.HasIndex(e => new { e.PlaylistId, e.SeedType }).HasDatabaseName("idx_playlist_seeds_type");

            // The seed's PlaylistId refers to the config's key, which is itself the playlist id.
            // Deleting a playlist therefore cascades to its config and from there to its seeds.
            entity.HasOne(e => e.Config)
                .WithMany(c => c.Seeds)
                .HasForeignKey(e => e.PlaylistId)
                .OnDelete(DeleteBehavior.Cascade);

            // A seed may point at a track. Deleting that track only clears SeedTrackId, leaving
            // the seed row in place.
            entity.HasOne(e => e.SeedTrack)
                .WithMany()
                .HasForeignKey(e => e.SeedTrackId)
                .OnDelete(DeleteBehavior.SetNull)
                .IsRequired(false);
        });

        // DynamicPlaylistExcludedTrack configuration
        modelBuilder.Entity<DynamicPlaylistExcludedTrack>(entity =>
        {
            // Excluded tracks record tracks a dynamic playlist must not contain.
            entity.ToTable("dynamic_playlist_excluded_tracks");
            entity.HasKey(e => e.Id);
            // A track can be excluded once per playlist; a repeat exclusion violates the unique
            // index.
            entity.HasIndex(e => new { e.PlaylistId, e.TrackId }).IsUnique()
                .HasDatabaseName("idx_excluded_tracks_playlist_track");

            // Exclusions disappear when either the playlist or the track is deleted.
            entity.HasOne(e => e.Playlist)
                .WithMany(p => p.ExcludedTracks)
                .HasForeignKey(e => e.PlaylistId)
                .OnDelete(DeleteBehavior.Cascade);

            entity.HasOne(e => e.Track)
                .WithMany()
                .HasForeignKey(e => e.TrackId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // PlaylistGenerationHistory configuration
        modelBuilder.Entity<PlaylistGenerationHistory>(entity =>
        {
            // Generation history keeps one row per playlist generation run, indexed by playlist.
            entity.ToTable("playlist_generation_history");
            entity.HasIndex(e => e.PlaylistId).HasDatabaseName("idx_gen_history_playlist");

            // History rows cascade with their playlist through Playlist.GenerationHistory.
            entity.HasOne(e => e.Playlist)
                .WithMany(p => p.GenerationHistory)
                .HasForeignKey(e => e.PlaylistId)
                .OnDelete(DeleteBehavior.Cascade);

            // Curation text columns are capped: status at 32, provider at 64, description at 2000
            // and message at 500 characters.
            entity.Property(e => e.AiCurationStatus).HasMaxLength(32);
            entity.Property(e => e.AiCurationProviderName).HasMaxLength(64);
            entity.Property(e => e.AiGeneratedDescription).HasMaxLength(2000);
            entity.Property(e => e.AiCurationMessage).HasMaxLength(500);
            // GeneratedAt is stamped by the database at insert.
            entity.Property(e => e.GeneratedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // PlayHistory configuration
        modelBuilder.Entity<PlayHistory>(entity =>
        {
            // Play history records individual plays, indexed by track, playlist and time for stats
            // and recent-play queries.
            entity.ToTable("play_history");
            entity.HasIndex(e => e.TrackId).HasDatabaseName("idx_play_history_track");
            entity.HasIndex(e => e.PlaylistId).HasDatabaseName("idx_play_history_playlist");
            entity.HasIndex(e => e.PlayedAt).HasDatabaseName("idx_play_history_date");

            // Relationships
            entity.HasOne(e => e.Track)
                .WithMany(t => t.PlayHistories)
                .HasForeignKey(e => e.TrackId)
                .OnDelete(DeleteBehavior.Cascade);

            // Deleting a track deletes its plays, but deleting a playlist keeps them and sets
            // PlaylistId to null, so plays from a removed playlist still count toward track
            // history.
            entity.HasOne(e => e.Playlist)
                .WithMany()
                .HasForeignKey(e => e.PlaylistId)
                .OnDelete(DeleteBehavior.SetNull)
                .IsRequired(false);

            // Completed and skipped flags both default to false.
            entity.Property(e => e.WasCompleted).HasDefaultValue(false);
            entity.Property(e => e.WasSkipped).HasDefaultValue(false);
            entity.Property(e => e.PlayedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // PlaylistSession configuration
        modelBuilder.Entity<PlaylistSession>(entity =>
        {
            // Playlist sessions track a run through a playlist, with played tracks recorded per
            // session.
            entity.ToTable("playlist_sessions");
            // The (PlaylistId, IsActive) index serves finding a playlist's active session. It is
            // not unique, so the schema itself allows several active sessions per playlist.
            entity.HasIndex(e => new { e.PlaylistId, e.IsActive }).HasDatabaseName("idx_playlist_sessions_playlist");

            entity.HasOne(e => e.Playlist)
                .WithMany(p => p.Sessions)
                .HasForeignKey(e => e.PlaylistId)
                .OnDelete(DeleteBehavior.Cascade);

            // IsActive defaults to true; for a non-nullable bool, a session inserted with false is
            // stored as active.
            entity.Property(e => e.IsActive).HasDefaultValue(true);
            entity.Property(e => e.StartedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // PlaylistSessionTrack configuration
        modelBuilder.Entity<PlaylistSessionTrack>(entity =>
        {
            // Session tracks list what a session has already played.
            entity.ToTable("playlist_session_tracks");
            entity.HasIndex(e => e.SessionId).HasDatabaseName("idx_session_tracks_session");
            // A track is recorded at most once per session; playing it again in the same session
            // cannot add a second row.
            entity.HasIndex(e => new { e.SessionId, e.TrackId }).IsUnique();

            entity.HasOne(e => e.Session)
                .WithMany(s => s.PlayedTracks)
                .HasForeignKey(e => e.SessionId)
                .OnDelete(DeleteBehavior.Cascade);

            // Session tracks disappear when either the session or the track is deleted.
            entity.HasOne(e => e.Track)
                .WithMany()
                .HasForeignKey(e => e.TrackId)
                .OnDelete(DeleteBehavior.Cascade);

            entity.Property(e => e.PlayedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // QueueSession configuration
        modelBuilder.Entity<QueueSession>(entity =>
        {
            // Queue sessions hold a play queue and its position; IsActive and CurrentPosition get
            // database defaults.
            entity.ToTable("queue_sessions");
            // A new queue session is active unless later updated, because an explicit false on
            // insert is treated as unset and becomes true.
            entity.Property(e => e.IsActive).HasDefaultValue(true);
            entity.Property(e => e.CurrentPosition).HasDefaultValue(0);
            entity.Property(e => e.RepeatSession).HasDefaultValue(false);
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // QueueItem configuration
        modelBuilder.Entity<QueueItem>(entity =>
        {
            // Queue items belong to one queue session and are indexed by session and by session
            // plus status.
            entity.ToTable("queue_items");
            entity.HasIndex(e => e.QueueSessionId).HasDatabaseName("idx_queue_items_session");
            entity.HasIndex(e => new { e.QueueSessionId, e.Status }).HasDatabaseName("idx_queue_items_status");

            entity.HasOne(e => e.QueueSession)
                .WithMany(q => q.Items)
                .HasForeignKey(e => e.QueueSessionId)
                .OnDelete(DeleteBehavior.Cascade);

            // An item may refer to a track and a playlist, both optional; deleting either one
            // deletes the item rather than clearing its reference.
            entity.HasOne(e => e.Track)
                .WithMany()
                .HasForeignKey(e => e.TrackId)
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired(false);

            entity.HasOne(e => e.Playlist)
                .WithMany()
                .HasForeignKey(e => e.PlaylistId)
                .OnDelete(DeleteBehavior.Cascade)
                .IsRequired(false);

            // The group source playlist is only a label link: deleting that playlist keeps the
            // item and clears GroupSourcePlaylistId.
            entity.HasOne(e => e.GroupSourcePlaylist)
                .WithMany()
                .HasForeignKey(e => e.GroupSourcePlaylistId)
                .OnDelete(DeleteBehavior.SetNull)
                .IsRequired(false);

            // Status is stored as the enum's integer value, so renumbering enum members changes
            // the meaning of existing rows. Upcoming is the database default when EF omits the
            // column.
            entity.Property(e => e.Status).HasDefaultValue(PelvaZo.Domain.Enums.QueueItemStatus.Upcoming).HasConversion<int>();
            // GroupName is optional text capped at 500 characters.
            entity.Property(e => e.GroupName).HasMaxLength(500).IsRequired(false);
            entity.Property(e => e.DurationMs).IsRequired(false);
            entity.Property(e => e.AddedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // PlaybackState configuration
        modelBuilder.Entity<PlaybackState>(entity =>
        {
            // The check constraint allows only id 1. Together with the seeded row, the table holds
            // exactly one playback state, which code updates rather than inserting again.
            entity.ToTable("playback_state", t => t.HasCheckConstraint("CK_playback_state_id", "id = 1"));
            entity.HasKey(e => e.Id);

            // Every pointer from the state row uses set-null, so deleting the current track,
            // playlist, queue session or playlist session clears that pointer instead of removing
            // the state row.
            entity.HasOne(e => e.CurrentTrack)
                .WithMany()
                .HasForeignKey(e => e.CurrentTrackId)
                .OnDelete(DeleteBehavior.SetNull)
                .IsRequired(false);

            entity.HasOne(e => e.CurrentPlaylist)
                .WithMany()
                .HasForeignKey(e => e.CurrentPlaylistId)
                .OnDelete(DeleteBehavior.SetNull)
                .IsRequired(false);

            entity.HasOne(e => e.CurrentQueueSession)
                .WithMany()
                .HasForeignKey(e => e.CurrentQueueSessionId)
                .OnDelete(DeleteBehavior.SetNull)
                .IsRequired(false);

            // CurrentQueueItemId is configured here only as an optional column, with no
            // relationship or delete rule in this block.
            entity.Property(e => e.CurrentQueueItemId).IsRequired(false);

            entity.HasOne(e => e.CurrentPlaylistSession)
                .WithMany()
                .HasForeignKey(e => e.CurrentPlaylistSessionId)
                .OnDelete(DeleteBehavior.SetNull)
                .IsRequired(false);

            // These column defaults match the values in the seed row below, so a row created by
            // the database alone would look the same.
            entity.Property(e => e.CurrentPositionMs).HasDefaultValue(0);
            entity.Property(e => e.IsPaused).HasDefaultValue(true);
            entity.Property(e => e.ShuffleEnabled).HasDefaultValue(false);
            entity.Property(e => e.RepeatMode).HasDefaultValue("off");
            entity.Property(e => e.CrossfadeEnabled).HasDefaultValue(false);
            entity.Property(e => e.CrossfadeDurationMs).HasDefaultValue(5000);
            entity.Property(e => e.Volume).HasDefaultValue(1.0);
            entity.Property(e => e.LastUpdatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");

            // Seed the single playback_state row (id = 1).
            entity.HasData(new PlaybackState
            {
                Id = 1,
                CurrentPositionMs = 0,
                IsPaused = true,
                ShuffleEnabled = false,
                RepeatMode = "off",
                CrossfadeEnabled = false,
                CrossfadeDurationMs = 5000,
                Volume = 1.0,
                LastUpdatedAt = new DateTime(2024, 1, 1),
            });
        });

        // MetadataSourcesConfig configuration
        modelBuilder.Entity<MetadataSourcesConfig>(entity =>
        {
            // Metadata source config lists enrichment providers with enabled, priority and down
            // flags.
            entity.ToTable("metadata_sources_config");
            // SourceName is unique, so each provider appears once; seed rows must keep distinct
            // names.
            entity.HasIndex(e => e.SourceName).IsUnique();
            entity.Property(e => e.IsEnabled).HasDefaultValue(true);
            // Priority defaults to 100, with the non-nullable rule that 0 at insert becomes 100.
            entity.Property(e => e.Priority).HasDefaultValue(100);
            // IsDown defaults to false, the same as the CLR default.
            entity.Property(e => e.IsDown).HasDefaultValue(false);
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
            entity.Property(e => e.UpdatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");

            // Seven rows are seeded with explicit Ids 1 to 7, as HasData requires. Adding a source
            // here needs an unused Id and a unique name. The seed row with Id 5 starts disabled,
            // and the other six start enabled.
            entity.HasData(
                new MetadataSourcesConfig { Id = 1, SourceName = "musicbrainz", Priority = 100, IsEnabled = true, IsDown = false, CreatedAt = new DateTime(2024, 1, 1), UpdatedAt = new DateTime(2024, 1, 1) },
                new MetadataSourcesConfig { Id = 2, SourceName = "lastfm", Priority = 80, IsEnabled = true, IsDown = false, CreatedAt = new DateTime(2024, 1, 1), UpdatedAt = new DateTime(2024, 1, 1) },
                new MetadataSourcesConfig { Id = 3, SourceName = "genius", Priority = 75, IsEnabled = true, IsDown = false, CreatedAt = new DateTime(2024, 1, 1), UpdatedAt = new DateTime(2024, 1, 1) },
                new MetadataSourcesConfig { Id = 4, SourceName = "discogs", Priority = 70, IsEnabled = true, IsDown = false, CreatedAt = new DateTime(2024, 1, 1), UpdatedAt = new DateTime(2024, 1, 1) },
                new MetadataSourcesConfig { Id = 5, SourceName = "acousticbrainz", Priority = 90, IsEnabled = false, IsDown = false, CreatedAt = new DateTime(2024, 1, 1), UpdatedAt = new DateTime(2024, 1, 1) },
                new MetadataSourcesConfig { Id = 6, SourceName = "acoustid", Priority = 95, IsEnabled = true, IsDown = false, CreatedAt = new DateTime(2024, 1, 1), UpdatedAt = new DateTime(2024, 1, 1) },
                new MetadataSourcesConfig { Id = 7, SourceName = "theaudiodb", Priority = 65, IsEnabled = true, IsDown = false, CreatedAt = new DateTime(2024, 1, 1), UpdatedAt = new DateTime(2024, 1, 1) }
            );
        });

        // SimilarityComputationHistory configuration
        modelBuilder.Entity<SimilarityComputationHistory>(entity =>
        {
            // Similarity computation history records each batch run, indexed by status to find
            // running or finished runs.
            entity.ToTable("similarity_computation_history");
            entity.HasIndex(e => e.Status).HasDatabaseName("idx_comp_history_status");
            // A new run starts as in_progress, with its counters at 0, until code updates it.
            entity.Property(e => e.Status).HasDefaultValue("in_progress");
            entity.Property(e => e.ProcessedTrackCount).HasDefaultValue(0);
            entity.Property(e => e.ComparisonsCompleted).HasDefaultValue(0);
            entity.Property(e => e.StartedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // UserPreferences configuration
        modelBuilder.Entity<UserPreferences>(entity =>
        {
            // The check constraint pins user preferences to the single row with id 1, and that row
            // is seeded below.
            entity.ToTable("user_preferences", t => t.HasCheckConstraint("CK_user_preferences_id", "id = 1"));
            entity.HasKey(e => e.Id);
            // The many bool defaults of true follow the non-nullable rule, where a false set at
            // insert is stored as true. In practice the seeded row supplies every value, so the
            // defaults mainly cover columns added later.
            entity.Property(e => e.EnableMetadataAutoAccept).HasDefaultValue(true);
            entity.Property(e => e.AutoEnrichOnScan).HasDefaultValue(true);
            entity.Property(e => e.EnableLastFmScrobbling).HasDefaultValue(false);
            entity.Property(e => e.DefaultShuffle).HasDefaultValue(false);
            // Mode and theme settings are stored as plain strings with text defaults, not as
            // enums.
            entity.Property(e => e.DefaultRepeatMode).HasDefaultValue("off");
            entity.Property(e => e.DefaultCrossfadeEnabled).HasDefaultValue(false);
            entity.Property(e => e.DefaultCrossfadeDurationMs).HasDefaultValue(5000);
            entity.Property(e => e.DefaultTrackTransition).HasDefaultValue("Silent");
            entity.Property(e => e.ReplayGainMode).HasDefaultValue("off");
            entity.Property(e => e.ShowVisualizer).HasDefaultValue(false);
            entity.Property(e => e.ShowWaveform).HasDefaultValue(true);
            entity.Property(e => e.TrackActiveSongInQueue).HasDefaultValue(true);
            entity.Property(e => e.TrackActiveSongInLibrary).HasDefaultValue(true);
            entity.Property(e => e.AlwaysRevealPlayingSongInLibrary).HasDefaultValue(false);
            entity.Property(e => e.Theme).HasDefaultValue("light");
            entity.Property(e => e.SuppressDoubleClickResetPrompt).HasDefaultValue(false);
            entity.Property(e => e.SuppressQueueAbandonPrompt).HasDefaultValue(false);
            // Both scheduled jobs store their time as a text value, with schedule and time
            // defaults shared between similarity computation and backups.
            entity.Property(e => e.SimilarityComputationSchedule).HasDefaultValue("weekly");
            entity.Property(e => e.SimilarityComputationTime).HasDefaultValue("02:00");
            entity.Property(e => e.SemanticTagProvider).HasDefaultValue("none");
            entity.Property(e => e.OllamaBaseUrl).HasDefaultValue("http://localhost:11434");
            entity.Property(e => e.OllamaMetadataSuggestionModel).HasDefaultValue("llama3.1:8b");
            entity.Property(e => e.EnableAiMetadataSuggestions).HasDefaultValue(false);
            entity.Property(e => e.EnableSemanticSearch).HasDefaultValue(false);
            entity.Property(e => e.AiMetadataSuggestMoods).HasDefaultValue(true);
            entity.Property(e => e.AiMetadataSuggestThemes).HasDefaultValue(true);
            entity.Property(e => e.AiMetadataSuggestInstruments).HasDefaultValue(true);
            entity.Property(e => e.UseConfidenceAwareGeniusThemes).HasDefaultValue(true);
            entity.Property(e => e.UseTransientGeniusAnnotationsForThemes).HasDefaultValue(true);
            entity.Property(e => e.EnableAutomatedDatabaseBackups).HasDefaultValue(false);
            // The backup rotation count defaults to 7, and day-of-week and day-of-month default to
            // 0 and 1.
            entity.Property(e => e.AutomatedDatabaseBackupRotationCount).HasDefaultValue(7);
            entity.Property(e => e.AutomatedDatabaseBackupSchedule).HasDefaultValue("weekly");
            entity.Property(e => e.AutomatedDatabaseBackupTime).HasDefaultValue("02:00");
            entity.Property(e => e.AutomatedDatabaseBackupDayOfWeek).HasDefaultValue(0);
            entity.Property(e => e.AutomatedDatabaseBackupDayOfMonth).HasDefaultValue(1);
            entity.Property(e => e.EnableStartupUpdateChecks).HasDefaultValue(true);
            entity.Property(e => e.RemoteServerEnabled).HasDefaultValue(false);
            // The bind mode and connection mode are text capped at 16 characters, with defaults
            // Loopback and Local.
            entity.Property(e => e.RemoteServerBindMode).HasDefaultValue("Loopback").HasMaxLength(16);
            // The remote server port defaults to a fixed constant, which the seed row repeats.
            entity.Property(e => e.RemoteServerPort).HasDefaultValue(5734);
            entity.Property(e => e.RemoteServerAdvertiseMdns).HasDefaultValue(true);
            entity.Property(e => e.ConnectionMode).HasDefaultValue("Local").HasMaxLength(16);
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
            entity.Property(e => e.UpdatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");

            // These columns have caps but no database defaults, so they stay null until code sets
            // them, apart from the bool flags that default to false.
            entity.Property(e => e.SkippedUpdateVersion).HasMaxLength(64);
            entity.Property(e => e.ExcludeLiveTracksByDefaultOnSpotifyImport).HasDefaultValue(false);
            entity.Property(e => e.ExcludeLiveTracksByDefaultOnDynamicPlaylists).HasDefaultValue(false);
            entity.Property(e => e.FavoritesAutoExportEnabled).HasDefaultValue(false);
            entity.Property(e => e.FavoritesExportUseRelativePaths).HasDefaultValue(false);
            entity.Property(e => e.RemoteServerTlsMode).HasMaxLength(16);
            entity.Property(e => e.RemoteServerUserCertPath).HasMaxLength(1024);
            entity.Property(e => e.RemoteServerUserCertPasswordRef).HasMaxLength(128);
            entity.Property(e => e.RemoteServerTrustForwardedHeaders).HasDefaultValue(false);
            entity.Property(e => e.RemoteServerForwardedHeadersKnownNetworks).HasMaxLength(1024);
            entity.Property(e => e.RemoteServerPublicEndpoint).HasMaxLength(2048);

            // The seed row repeats the column defaults and also sets the window position and size
            // fields, which have no database default in this configuration. Changing a seeded
            // value alters the next migration's data update.
            entity.HasData(new UserPreferences
            {
                Id = 1,
                EnableMetadataAutoAccept = true,
                AutoEnrichOnScan = true,
                EnableLastFmScrobbling = false,
                DefaultShuffle = false,
                DefaultRepeatMode = "off",
                DefaultCrossfadeEnabled = false,
                DefaultCrossfadeDurationMs = 5000,
                DefaultTrackTransition = "Silent",
                ReplayGainMode = "off",
                ShowVisualizer = false,
                ShowWaveform = true,
                TrackActiveSongInQueue = true,
                TrackActiveSongInLibrary = true,
                AlwaysRevealPlayingSongInLibrary = false,
                Theme = "light",
                SuppressDoubleClickResetPrompt = false,
                SuppressQueueAbandonPrompt = false,
                SimilarityComputationSchedule = "weekly",
                SimilarityComputationTime = "02:00",
                SemanticTagProvider = "none",
                OllamaBaseUrl = "http://localhost:11434",
                OllamaMetadataSuggestionModel = "llama3.1:8b",
                EnableAiMetadataSuggestions = false,
                EnableSemanticSearch = false,
                AiMetadataSuggestMoods = true,
                AiMetadataSuggestThemes = true,
                AiMetadataSuggestInstruments = true,
                UseConfidenceAwareGeniusThemes = true,
                UseTransientGeniusAnnotationsForThemes = true,
                EnableAutomatedDatabaseBackups = false,
                AutomatedDatabaseBackupRotationCount = 7,
                AutomatedDatabaseBackupSchedule = "weekly",
                AutomatedDatabaseBackupTime = "02:00",
                AutomatedDatabaseBackupDayOfWeek = 0,
                AutomatedDatabaseBackupDayOfMonth = 1,
                EnableStartupUpdateChecks = true,
                RemoteServerEnabled = false,
                RemoteServerBindMode = "Loopback",
                RemoteServerPort = 5734,
                RemoteServerAdvertiseMdns = true,
                ConnectionMode = "Local",
                WindowLeft = -1,
                WindowTop = -1,
                WindowWidth = 1400,
                WindowHeight = 900,
                WindowMaximized = false,
                CreatedAt = new DateTime(2024, 1, 1),
                UpdatedAt = new DateTime(2024, 1, 1)
            });
        });

        // RemoteToken configuration
        modelBuilder.Entity<RemoteToken>(entity =>
        {
            // Remote tokens store a named access token by its hash, not its plain value.
            entity.ToTable("remote_tokens");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Name).IsRequired().HasMaxLength(200);
            // TokenHash is required, capped at 128 characters, and unique, so two tokens can never
            // share a stored hash.
            entity.Property(e => e.TokenHash).IsRequired().HasMaxLength(128);
            entity.HasIndex(e => e.TokenHash).IsUnique().HasDatabaseName("idx_remote_tokens_hash");
            // The RevokedAt index serves listing active versus revoked tokens.
            entity.HasIndex(e => e.RevokedAt).HasDatabaseName("idx_remote_tokens_revoked_at");
            // LastUsedIp is capped at 64 characters, enough for textual IPv4 and IPv6 addresses.
            entity.Property(e => e.LastUsedIp).HasMaxLength(64);
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // TrackProcessingStatus configuration
        modelBuilder.Entity<TrackProcessingStatus>(entity =>
        {
            // Processing status is the per-track record of which sources have supplied data and
            // whether similarities were computed.
            entity.ToTable("track_processing_status");
            // TrackId is the primary key, matching the one-to-one from Track, so there is at most
            // one status row per track.
            entity.HasKey(e => e.TrackId);
            entity.HasIndex(e => e.TrackId).HasDatabaseName("idx_processing_status_track");
            // Every per-source flag starts at false, so a new status row reports no data from any
            // source.
            entity.Property(e => e.HasAcousticBrainzData).HasDefaultValue(false);
            entity.Property(e => e.HasMusicBrainzData).HasDefaultValue(false);
            entity.Property(e => e.HasLastFmData).HasDefaultValue(false);
            entity.Property(e => e.HasGeniusData).HasDefaultValue(false);
            entity.Property(e => e.HasDiscogsData).HasDefaultValue(false);
            entity.Property(e => e.HasAcoustIdData).HasDefaultValue(false);
            entity.Property(e => e.HasAudioDbData).HasDefaultValue(false);
            entity.Property(e => e.MusicBrainzId).HasMaxLength(36);
            entity.Property(e => e.SimilaritiesComputed).HasDefaultValue(false);
            // FileExists defaults to true; for a non-nullable bool, inserting false stores true
            // until a later update.
            entity.Property(e => e.FileExists).HasDefaultValue(true);
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
            entity.Property(e => e.UpdatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // ExcludedFolder configuration — sub-folders excluded within a library folder
        modelBuilder.Entity<ExcludedFolder>(entity =>
        {
            // Excluded folders are sub-paths skipped under one library folder.
            entity.ToTable("excluded_folders");
            entity.HasKey(e => e.Id);
            // A sub-path can be excluded only once per library folder, while the same sub-path
            // string under a different library folder is a separate row.
            entity.HasIndex(e => new { e.LibraryFolderId, e.SubFolderPath }).IsUnique()
                .HasDatabaseName("idx_excluded_folders_unique");
            entity.Property(e => e.SubFolderPath).IsRequired().HasMaxLength(1000);
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");

            // Exclusions cascade with their library folder and have no collection on it.
            entity.HasOne(e => e.LibraryFolder)
                .WithMany()
                .HasForeignKey(e => e.LibraryFolderId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // FilterPreset configuration — named snapshots of a FilterState
        modelBuilder.Entity<FilterPreset>(entity =>
        {
            // Filter presets persist named filter snapshots as JSON text.
            entity.ToTable("filter_presets");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Name).IsRequired().HasMaxLength(200);
            // Preset names are unique, so saving a second preset under an existing name fails.
            entity.HasIndex(e => e.Name).IsUnique().HasDatabaseName("idx_filter_presets_name");
            entity.Property(e => e.IsDefault).HasDefaultValue(false);
            entity.Property(e => e.SortOrder).HasDefaultValue(0);
            // FilterJson is required and defaults to an empty JSON object when left null at
            // insert.
            entity.Property(e => e.FilterJson).IsRequired().HasDefaultValue("{}");
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
            // The Filter property is not mapped; only FilterJson reaches the database, so whatever
            // keeps the two in sync lives outside this configuration.
            entity.Ignore(e => e.Filter);
        });

        // TagSemanticSimilarity configuration for semantic tag cache
        modelBuilder.Entity<TagSemanticSimilarity>(entity =>
        {
            // Semantic similarity caches scores between two tags of one type from a provider.
            entity.ToTable("tag_semantic_similarity");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Tag1).IsRequired();
            entity.Property(e => e.Tag2).IsRequired();
            entity.Property(e => e.TagType).IsRequired();
            entity.Property(e => e.Provider).IsRequired();
            entity.Property(e => e.ComputedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");

            // Uniqueness is on the ordered pair and type, without Provider. A pair therefore has
            // one row whatever the provider, and (a, b) and (b, a) count as different pairs.
            entity.HasIndex(e => new { e.Tag1, e.Tag2, e.TagType })
                .IsUnique()
                .HasDatabaseName("idx_tag_semantic_unique");
            entity.HasIndex(e => e.TagType)
                .HasDatabaseName("idx_tag_semantic_type");
            // The two (TagType, tag) indexes let a lookup find a tag whether it was stored as Tag1
            // or as Tag2.
            entity.HasIndex(e => new { e.TagType, e.Tag1 })
                .HasDatabaseName("idx_tag_semantic_tag1");
            entity.HasIndex(e => new { e.TagType, e.Tag2 })
                .HasDatabaseName("idx_tag_semantic_tag2");
        });

        // TrackEnricherAttempt configuration
        modelBuilder.Entity<TrackEnricherAttempt>(entity =>
        {
            // Enricher attempts record, per track and source, how often enrichment was tried and
            // whether it failed permanently.
            entity.ToTable("track_enricher_attempts");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.SourceName).IsRequired().HasMaxLength(64);
            entity.Property(e => e.LastError).HasMaxLength(500);
            entity.Property(e => e.IsPermanentFailure).HasDefaultValue(false);
            entity.Property(e => e.AttemptCount).HasDefaultValue(0);
            // There is one attempt row per track and source, so further attempts have to update
            // that row; a second insert for the pair fails.
            entity.HasIndex(e => new { e.TrackId, e.SourceName }).IsUnique()
                .HasDatabaseName("idx_enricher_attempt_track_source");
            // The IsPermanentFailure index serves listing or skipping tracks whose source has
            // given up.
            entity.HasIndex(e => e.IsPermanentFailure)
                .HasDatabaseName("idx_enricher_attempt_permanent");

            // Attempts appear on Track.EnricherAttempts and are deleted with the track.
            entity.HasOne(e => e.Track)
                .WithMany(t => t.EnricherAttempts)
                .HasForeignKey(e => e.TrackId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // LibraryExclusion configuration
        modelBuilder.Entity<LibraryExclusion>(entity =>
        {
            // Library exclusions record file paths that must not be re-added, keyed by a unique
            // path.
            entity.ToTable("library_exclusions");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.FilePath).IsRequired().HasMaxLength(1000);
            // Reason is required and defaults to UserRemoved when left null at insert.
            entity.Property(e => e.Reason).IsRequired().HasMaxLength(100).HasDefaultValue("UserRemoved");
            // The path is not a foreign key to tracks, so an exclusion remains after the track row
            // is gone. The unique index keeps one exclusion per path.
            entity.HasIndex(e => e.FilePath).IsUnique().HasDatabaseName("idx_library_exclusions_path");
            entity.Property(e => e.ExcludedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // LastFmSessionBinding configuration — persisted fingerprint→LastFm session mapping
        modelBuilder.Entity<LastFmSessionBinding>(entity =>
        {
            // Session bindings map a session fingerprint to an account key and username.
            entity.ToTable("lastfm_session_bindings");
            // The fingerprint string itself is the primary key, capped at 64 characters, so there
            // is one binding per fingerprint.
            entity.HasKey(e => e.SessionFingerprint);
            entity.Property(e => e.SessionFingerprint).HasMaxLength(64);
            entity.Property(e => e.AccountKey).IsRequired().HasMaxLength(64);
            entity.Property(e => e.Username).IsRequired().HasMaxLength(500);
        });

        // PendingScrobble configuration — persistent offline scrobble queue
        modelBuilder.Entity<PendingScrobble>(entity =>
        {
            // Pending scrobbles are queued plays waiting to be sent, stored with account and
            // session owners.
            entity.ToTable("pending_scrobbles");
            // The (OwnerAccountKey, Timestamp, Id) index serves reading one account's queue in
            // time order, with Id breaking ties between equal timestamps.
            entity.HasIndex(e => new { e.OwnerAccountKey, e.Timestamp, e.Id });
            entity.HasIndex(e => e.OwnerSessionFingerprint);
            entity.Property(e => e.OwnerAccountKey).HasMaxLength(64);
            entity.Property(e => e.OwnerSessionFingerprint).HasMaxLength(64);
            entity.HasIndex(e => e.Timestamp).HasDatabaseName("idx_pending_scrobbles_timestamp");
            // Key and property order inside the builder does not matter; declaring the key after
            // the indexes gives the same model.
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Artist).IsRequired().HasMaxLength(500);
            // Track here is a required text column, not a navigation, and there is no foreign key
            // to the tracks table.
            entity.Property(e => e.Track).IsRequired().HasMaxLength(500);
            entity.Property(e => e.Album).HasMaxLength(500);
            entity.Property(e => e.AlbumArtist).HasMaxLength(500);
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // ArtistCorrectionSession / ArtistCorrectionChange configuration
        modelBuilder.Entity<ArtistCorrectionSession>(entity =>
        {
            // Artist correction sessions group changes made in one correction pass, with an
            // optional canonical name.
            entity.ToTable("artist_correction_sessions");
            entity.HasKey(x => x.Id);
            entity.Property(x => x.CanonicalName).HasMaxLength(500);
        });

        modelBuilder.Entity<ArtistCorrectionChange>(entity =>
        {
            entity.ToTable("artist_correction_changes");
            entity.HasKey(x => x.Id);
            // Changes belong to a session and cascade with it, so deleting a session removes its
            // change records.
            entity.HasOne(x => x.Session)
                .WithMany(x => x.Changes)
                .HasForeignKey(x => x.SessionId)
                .OnDelete(DeleteBehavior.Cascade);
            // The TrackId index serves finding the corrections that touched a given track.
            entity.HasIndex(x => x.TrackId);
        });

        // FileOrganizationSession and FileOrganizationLog: session summary + per-file rows
        modelBuilder.Entity<FileOrganizationSession>(entity =>
        {
            // File organization sessions summarise one organize run: template, base folder,
            // conflict mode and file counts.
            entity.ToTable("file_organization_sessions");
            // State defaults to Completed when a writer leaves it null.
            entity.Property(e => e.State).HasDefaultValue("Completed");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Template).IsRequired().HasMaxLength(500);
            entity.Property(e => e.BaseFolderPath).IsRequired().HasMaxLength(1000);
            // ConflictMode is required, capped at 20 characters, and skip when unset.
            entity.Property(e => e.ConflictMode).IsRequired().HasMaxLength(20).HasDefaultValue("skip");
            // The three file counters default to 0, matching the CLR default.
            entity.Property(e => e.TotalFiles).HasDefaultValue(0);
            entity.Property(e => e.MovedFiles).HasDefaultValue(0);
            entity.Property(e => e.SkippedFiles).HasDefaultValue(0);
            entity.Property(e => e.ExecutedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        modelBuilder.Entity<FileOrganizationLog>(entity =>
        {
            entity.ToTable("file_organization_logs");
            // Ignoring the Track navigation means TrackId is only a stored, indexed number with no
            // relationship. Deleting a track therefore leaves its log rows in place.
            entity.Ignore(e => e.Track);
            // Phase defaults to Legacy for rows written without a phase.
            entity.Property(e => e.Phase).HasDefaultValue("Legacy");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.OriginalPath).IsRequired().HasMaxLength(1000);
            entity.Property(e => e.NewPath).IsRequired().HasMaxLength(1000);
            // WasMoved defaults to false, and the skip reason is optional, capped at 200
            // characters.
            entity.Property(e => e.WasMoved).HasDefaultValue(false);
            entity.Property(e => e.SkipReason).HasMaxLength(200);
            // Indexes on the foreign keys for session and track lookups.
            entity.HasIndex(e => e.SessionId).HasDatabaseName("idx_file_org_logs_session");
            entity.HasIndex(e => e.TrackId).HasDatabaseName("idx_file_org_logs_track");
            // FK cascade: logs are owned by their session — when the session row goes away,
            // its per-file logs go too.
            entity.HasOne(e => e.Session)
                .WithMany(s => s.Logs)
                .HasForeignKey(e => e.SessionId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Sync devices are named destinations with a root path and an optional folder template.
        modelBuilder.Entity<SyncDevice>(entity =>
        {
            entity.ToTable("sync_devices");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.Name).IsRequired().HasMaxLength(200);
            entity.Property(e => e.RootPath).IsRequired().HasMaxLength(1000);
            entity.Property(e => e.FolderTemplate).HasMaxLength(500);
            // Device names are unique, so a second device with an existing name fails to insert.
            entity.HasIndex(e => e.Name).IsUnique().HasDatabaseName("idx_sync_devices_name");
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        // Sync profiles choose which playlists go to which device.
        modelBuilder.Entity<SyncProfile>(entity =>
        {
            entity.ToTable("sync_profiles");
            entity.HasKey(e => e.Id);
            // IncludePlaylistFile defaults to true; for a non-nullable bool, an explicit false at
            // insert is stored as true.
            entity.Property(e => e.IncludePlaylistFile).HasDefaultValue(true);
            // A playlist can be configured once per device.
            entity.HasIndex(e => new { e.DeviceId, e.PlaylistId }).IsUnique()
                .HasDatabaseName("idx_sync_profiles_device_playlist");

            // Profiles cascade from both the device and the playlist, so removing either deletes
            // the profile.
            entity.HasOne(e => e.Device)
                .WithMany(d => d.Profiles)
                .HasForeignKey(e => e.DeviceId)
                .OnDelete(DeleteBehavior.Cascade);

            entity.HasOne(e => e.Playlist)
                .WithMany()
                .HasForeignKey(e => e.PlaylistId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // DAP sync state store.
        modelBuilder.Entity<DapSyncTarget>(entity =>
        {
            // A sync target is the stored identity of a device-sync destination, with the last
            // root path it was bound to.
            entity.ToTable("dap_sync_targets");
            entity.HasKey(t => t.Id);
            entity.Property(t => t.LastBoundRoot).IsRequired().HasMaxLength(2048);
        });

        // A second Entity<SyncDevice>() call adds to the earlier SyncDevice block rather than
        // replacing it. The foreign key uses Restrict, so deleting a target that devices still
        // reference fails instead of cascading.
        modelBuilder.Entity<SyncDevice>()
            .HasOne<DapSyncTarget>()
            .WithMany()
            .HasForeignKey(d => d.TargetId)
            .OnDelete(DeleteBehavior.Restrict);

        // Owned files record what the sync has written on a target, with a relative path, a
        // comparison key and a content hash.
        modelBuilder.Entity<DapSyncOwnedFile>(entity =>
        {
            entity.ToTable("dap_sync_owned_files");
            entity.HasKey(f => f.Id);
            entity.Property(f => f.RelativePath).IsRequired().HasMaxLength(2048);
            entity.Property(f => f.PathKey).IsRequired().HasMaxLength(2048);
            // Sha256 is capped at 64 characters, the length of a SHA-256 digest written as hex.
            entity.Property(f => f.Sha256).IsRequired().HasMaxLength(64);
            // The unique (TargetId, PathKey) index allows one owned-file row per path key per
            // target.
            entity.HasIndex(f => new { f.TargetId, f.PathKey }).IsUnique();
            // Restrict blocks deleting a target while any owned-file rows refer to it.
            entity.HasOne<DapSyncTarget>().WithMany()
                .HasForeignKey(f => f.TargetId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // Sync runs record one pass against a target, including JSON snapshots of state and
        // problems.
        modelBuilder.Entity<DapSyncRun>(entity =>
        {
            entity.ToTable("dap_sync_runs");
            entity.HasKey(r => r.Id);
            entity.Property(r => r.RootPath).IsRequired().HasMaxLength(2048);
            // Both JSON columns are required, so a run row needs text for each, even if it is only
            // an empty document.
            entity.Property(r => r.SnapshotJson).IsRequired();
            entity.Property(r => r.ProblemsJson).IsRequired();
            // The (TargetId, StartedAt) index serves listing a target's runs in time order.
            entity.HasIndex(r => new { r.TargetId, r.StartedAt });
            entity.HasOne<DapSyncTarget>().WithMany()
                .HasForeignKey(r => r.TargetId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // Entries are the per-file steps of a run, each with the hash the file is expected to
        // have.
        modelBuilder.Entity<DapSyncEntry>(entity =>
        {
            entity.ToTable("dap_sync_entries");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.RelativePath).IsRequired().HasMaxLength(2048);
            entity.Property(e => e.PathKey).IsRequired().HasMaxLength(2048);
            entity.Property(e => e.ExpectedSha256).IsRequired().HasMaxLength(64);
            // The (RunId, Phase) index serves fetching one phase's entries within a run.
            entity.HasIndex(e => new { e.RunId, e.Phase });
            // Restrict here and on the runs means cleanup must go bottom-up: entries first, then
            // runs, owned files and devices, and finally the target.
            entity.HasOne<DapSyncRun>().WithMany()
                .HasForeignKey(e => e.RunId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // Sync logs record which tracks were written to which device path.
        modelBuilder.Entity<SyncLog>(entity =>
        {
            entity.ToTable("sync_logs");
            entity.HasKey(e => e.Id);
            entity.Property(e => e.DevicePath).IsRequired().HasMaxLength(1000);
            entity.HasIndex(e => e.DeviceId).HasDatabaseName("idx_sync_logs_device");
            // The (DeviceId, TrackId) index serves checking whether a track was already synced to
            // a device. It is not unique.
            entity.HasIndex(e => new { e.DeviceId, e.TrackId }).HasDatabaseName("idx_sync_logs_device_track");
            entity.Property(e => e.SyncedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");

            // Logs cascade from both the device and the track, so deleting either one removes its
            // rows.
            entity.HasOne(e => e.Device)
                .WithMany()
                .HasForeignKey(e => e.DeviceId)
                .OnDelete(DeleteBehavior.Cascade);

            entity.HasOne(e => e.Track)
                .WithMany()
                .HasForeignKey(e => e.TrackId)
                .OnDelete(DeleteBehavior.Cascade);
        });
    }
}
