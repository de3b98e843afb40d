/*
 * Reverts one saved artist-correction session in a single database transaction, then optionally
 * restores file tags. While holding the shared gate, it loads the session and its per-track
 * changes. It then checks that the saved mappings still match the state the session left. Each
 * track field is restored only where it still holds the corrected value, and the mappings are
 * reverted only once every requested field counts as reverted. Changes are saved and committed
 * before NotifyChanged and the file-tag pass run.
 */
using System.Text.Json;
using PelvaZo.Data;
using PelvaZo.Domain;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvaZo.Services;

public sealed partial class ArtistCorrectionService : IArtistCorrectionService
{
    public async Task<ArtistCorrectionResult> UndoAsync(int sessionId, bool restoreFileTags, CancellationToken ct)
    {
        EnsureLocal();
        // The gate is held for the whole undo, including the file-tag pass, and is released in the
        // finally block even when a step throws.
        await _gate.WaitAsync(ct);
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            await using var transaction = await context.Database.BeginTransactionAsync(ct);
            var session = await context.ArtistCorrectionSessions.Include(x => x.Changes).SingleAsync(x => x.Id == sessionId, ct);
            var failures = new List<string>(); var updated = 0;
            var mappingChanges = JsonSerializer.Deserialize<MappingChange[]>(session.MappingChangesJson)!;
            // ToDictionary throws if two snapshot entries share a Key, and keys compare ordinally,
            // so differing case means different keys.
            var currentMappings = Snapshot(await LoadMappingsAsync(context, ct)).ToDictionary(x => x.Key, StringComparer.Ordinal);
            // If any mapping no longer matches the state this correction left, the undo stops before
            // touching any track, so newer corrections are never overwritten.
            if (!session.MappingsReverted && mappingChanges.Any(x => !Matches(x.After, currentMappings)))
            {
                // Returning here disposes the transaction without a commit, so nothing about this
                // session is saved.
                return new(sessionId, 0, 0, 0, ["Saved artist corrections changed; review them before undo."]);
            }
            foreach (var change in session.Changes)
            {
                var track = await context.Tracks.FindAsync([change.TrackId], ct);
                if (track is null) { failures.Add($"Track {change.TrackId} no longer exists."); continue; }
                var changed = false;
                if (change.UpdateArtist && !change.ArtistReverted)
                {
                    // There are three cases. A field still equal to the after value is restored
                    // and flagged. A field already equal to the before value is only flagged. Any
                    // other value is a later edit, so it is kept, reported and left unflagged.
                    // With before "A" and after "A", the field is flagged but changed stays false.
                    if (track.Artist == change.ArtistAfter) { track.Artist = change.ArtistBefore; change.ArtistReverted = true; changed |= change.ArtistBefore != change.ArtistAfter; }
                    else if (track.Artist == change.ArtistBefore) change.ArtistReverted = true;
                    else failures.Add($"Track {change.TrackId}: Artist was edited; retained.");
                }
                if (change.UpdateAlbumArtist && !change.AlbumArtistReverted)
                {
                    if (track.AlbumArtist == change.AlbumArtistAfter) { track.AlbumArtist = change.AlbumArtistBefore; change.AlbumArtistReverted = true; changed |= change.AlbumArtistBefore != change.AlbumArtistAfter; }
                    else if (track.AlbumArtist == change.AlbumArtistBefore) change.AlbumArtistReverted = true;
                    else failures.Add($"Track {change.TrackId}: Album Artist was edited; retained.");
                }
                // The updated count is per track, not per field, so a track with both Artist and
                // Album Artist restored adds one.
                if (changed) { track.UpdatedAt = DateTime.UtcNow; updated++; }
            }
            // A single retained edit keeps MappingsReverted false, so a later undo can retry. The
            // reverted flags saved on this pass let that retry skip fields that are already done.
            if (session.Changes.All(x => (!x.UpdateArtist || x.ArtistReverted) && (!x.UpdateAlbumArtist || x.AlbumArtistReverted)) && !session.MappingsReverted)
            {
                var mappings = await LoadMappingsAsync(context, ct);
                foreach (var change in mappingChanges)
                {
                    // Single throws when no mapping or several mappings carry the after key, and
                    // the exception leaves the transaction uncommitted.
                    var db = mappings.Single(x => x.RawValueNormalized == change.After.Key);
                    if (change.Before is null)
                    {
                        // A null Before means no mapping existed before the correction, so undo
                        // deletes it.
                        context.TagNormalizationMappings.Remove(db);
                    }
                    else
                    {
                        db.RawValue = change.Before.RawName; db.RawValueNormalized = change.Before.Key;
                        db.CanonicalValue = change.Before.CanonicalName;
                        // The normalized canonical value is recomputed with Key because the
                        // snapshot stores only the canonical name.
                        db.CanonicalValueNormalized = Key(change.Before.CanonicalName);
                        db.Provenance = change.Before.Provenance; db.UpdatedAt = DateTime.UtcNow;
                    }
                }
                session.MappingsReverted = true;
                session.LibraryUndoneAt = DateTime.UtcNow;
            }
            // Reverted flags are saved even when some fields were retained, so partial progress
            // persists.
            await context.SaveChangesAsync(ct); await transaction.CommitAsync(ct);
            NotifyChanged();
            // File restore runs after the commit, so a file write failure shows up only in the
            // Failed count and never rolls back the library undo.
            var fileResult = restoreFileTags ? await ProcessFileWritesAsync(sessionId, undo: true, ct) : (Applied: 0, Failed: 0);
            return new(sessionId, updated, fileResult.Applied, fileResult.Failed, failures);
        }
        finally { _gate.Release(); }
    }
}
