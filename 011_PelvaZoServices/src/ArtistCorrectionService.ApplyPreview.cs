/*
 * Applies a stored artist-correction preview to the database, optionally followed by tag writes to
 * files. Under a gate, it rejects a missing or stale token, then reloads mappings and matching
 * tracks inside a transaction and refuses to continue if either differs from what the preview
 * captured. It then rewrites each previewed track's artist fields and records a session holding
 * per-track changes and a serialized mapping diff. Mappings, tracks and session commit together
 * before the preview is discarded, listeners are notified and file writes begin.
 * CaptureTracksAsync rebuilds the track rows so they can be compared with the preview.
 */
using System.Text.Json;
using PelvaZo.Data;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services;

public sealed partial class ArtistCorrectionService : IArtistCorrectionService
{
    public async Task<ArtistCorrectionResult> ApplyPreviewAsync(
        Guid token,
        bool writeToFiles,
        CancellationToken ct)
    {
        EnsureLocal();
        // The gate serialises applies and is released in the finally block, so every exit path,
        // including the throws below, frees it.
        await _gate.WaitAsync(ct);
        try
        {
            // A missing token and an old one give the same error; a preview created at 10:00 fails
            // at 10:16 because 16 minutes exceeds 15.
            if (!_previews.TryGetValue(token, out var snapshot) ||
                _clock.GetUtcNow().UtcDateTime - snapshot.CreatedAt > TimeSpan.FromMinutes(15))
            {
                throw new InvalidOperationException("Preview expired; generate it again.");
            }

            await using var db = await _contextFactory.CreateDbContextAsync(ct);
            // Mapping saves, track edits and the session insert share this transaction, so none
            // persist unless all do.
            await using var tx = await db.Database.BeginTransactionAsync(ct);

            var current = await LoadMappingsAsync(db, ct);
            var currentSnapshot = Snapshot(current);
            var currentTracks = await CaptureTracksAsync(
                db,
                snapshot.Variants,
                snapshot.Preview.CanonicalName,
                ct);

            // Both checks compare element by element in order, so CaptureTracksAsync sorts by Id
            // to keep an unchanged library equal to the preview.
            if (!currentSnapshot.SequenceEqual(snapshot.Before) ||
                !currentTracks.SequenceEqual(snapshot.Preview.Tracks))
            {
                throw new InvalidOperationException(
                    "Artist metadata or saved corrections changed. Generate a new preview.");
            }

            // ToDictionary throws if two snapshot entries share a key.
            var beforeKeys = snapshot.Before.ToDictionary(x => x.Key, StringComparer.Ordinal);
            // Keys new in After, or whose name or provenance changed, become changes; keys only in
            // Before are not listed, and a new key pairs with a default old value.
            var changes = snapshot.After
                .Where(x => !beforeKeys.TryGetValue(x.Key, out var old) ||
                            old.CanonicalName != x.CanonicalName || old.Provenance != x.Provenance)
                .Select(x => new MappingChange(beforeKeys.GetValueOrDefault(x.Key), x))
                .ToArray();

            var session = new ArtistCorrectionSession
            {
                CanonicalName = snapshot.Preview.CanonicalName,
                CreatedAt = DateTime.UtcNow,
                MappingChangesJson = JsonSerializer.Serialize(changes)
            };

            var updated = 0;
            foreach (var row in snapshot.Preview.Tracks)
            {
                // The track is loaded tracked, so the assignments below are saved by
                // SaveChangesAsync.
                var track = await db.Tracks.FindAsync([row.TrackId], ct);

                // Only tracks whose values actually differ are counted, yet every previewed row is
                // still stamped and logged in the session.
                if (track.Artist != row.ArtistAfter ||
                    track.AlbumArtist != row.AlbumArtistAfter)
                {
                    updated++;
                }

                track.Artist = row.ArtistAfter;
                track.AlbumArtist = row.AlbumArtistAfter;
                track.UpdatedAt = DateTime.UtcNow;

                session.Changes.Add(new ArtistCorrectionChange
                {
                    TrackId = row.TrackId,
                    FilePath = row.FilePath,
                    ArtistBefore = row.ArtistBefore,
                    AlbumArtistBefore = row.AlbumArtistBefore,
                    ArtistAfter = row.ArtistAfter,
                    AlbumArtistAfter = row.AlbumArtistAfter,
                    UpdateArtist = row.UpdateArtist,
                    UpdateAlbumArtist = row.UpdateAlbumArtist,
                    // Only a track whose tags change has a file to write.
                    FileWriteRequested = writeToFiles && (row.UpdateArtist || row.UpdateAlbumArtist),
                    FileWriteState = writeToFiles && (row.UpdateArtist || row.UpdateAlbumArtist) ? "Pending" : "Not requested"
                });
            }

            await SaveMappingsAsync(db, snapshot.After, ct);
            db.ArtistCorrectionSessions.Add(session);
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            // The preview is dropped only after the commit, so a failed apply leaves it usable
            // until it expires.
            _previews.Remove(token);
            NotifyChanged();

            // File writes run after the commit, so a failed write does not undo the database
            // changes.
            var (written, failed) = writeToFiles
                ? await ProcessFileWritesAsync(session.Id, false, ct)
                : (0, 0);

            return new ArtistCorrectionResult(
                session.Id,
                updated,
                written,
                failed,
                []);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// All tracks are read untracked and filtered in memory; a track is kept when it has a file
    /// path and its artist or album artist matches a variant by Key.
    /// </summary>
    private static async Task<ArtistCorrectionTrackPreview[]> CaptureTracksAsync(
        PelvaZoDbContext db,
        IReadOnlyCollection<string> variants,
        string canonical,
        CancellationToken ct)
    {
        var names = variants.Select(Key).ToHashSet(StringComparer.Ordinal);
        var candidates = await db.Tracks
            .AsNoTracking()
            .Select(x => new
            {
                x.Id,
                x.FilePath,
                x.Artist,
                x.AlbumArtist,
                x.Album
            })
            .ToListAsync(ct);

        return candidates
            .Where(x => !string.IsNullOrWhiteSpace(x.FilePath) &&
                        (names.Contains(Key(x.Artist)) ||
                         names.Contains(Key(x.AlbumArtist))))
            .OrderBy(x => x.Id)
            .Select(x =>
            {
                // Each field is replaced independently: if only Artist matches a variant,
                // AlbumArtist keeps its value, UpdateArtist is true and UpdateAlbumArtist is
                // false.
                var artistAfter = names.Contains(Key(x.Artist)) ? canonical : x.Artist;
                var albumArtistAfter = names.Contains(Key(x.AlbumArtist))
                    ? canonical
                    : x.AlbumArtist;

                return new ArtistCorrectionTrackPreview(
                    x.Id,
                    x.FilePath!,
                    x.Artist,
                    x.AlbumArtist,
                    artistAfter,
                    albumArtistAfter,
                    x.Album,
                    artistAfter != x.Artist,
                    albumArtistAfter != x.AlbumArtist);
            })
            .ToArray();
    }
}
