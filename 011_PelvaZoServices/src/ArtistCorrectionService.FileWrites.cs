/*
 * Applies a session's artist corrections to audio file tags, or reverses them, one change row at a
 * time. It loads the session with its changes, picks the rows to act on, and checks the library
 * entry and the file's current tags against the row before the tag-writing service changes
 * anything. The file's original tags are recorded before the first write so that undo can put them
 * back. Each row's state and error are saved on their own, so one failing row leaves the others to
 * run.
 */
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace PelvaZo.Services;

public sealed partial class ArtistCorrectionService : IArtistCorrectionService
{
    /// <summary>
    /// Works through the changes that asked for a file write: undo=false writes the corrected values
    /// where no write has succeeded yet (first write or retry); undo=true restores the recorded
    /// original tags where a write succeeded and no restore has. Returns counts of fully restored
    /// rows and of rows that failed or were only partly restored.
    /// </summary>
    public async Task<(int Restored, int Failed)> RestoreAsync(
        int sessionId, int? changeId, bool undo, CancellationToken ct)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        var session = await context.ArtistCorrectionSessions.Include(x => x.Changes)
            .SingleAsync(x => x.Id == sessionId, ct);
        // Once the library correction has been undone, a forward write is refused and only undo is
        // allowed.
        if (!undo && session.LibraryUndoneAt is not null)
            throw new InvalidOperationException("Library correction was undone; use explicit file-tag restoration.");
        int restored = 0, failed = 0;
        // Undo takes rows whose write succeeded but whose restore has not, so Failed and Partial
        // restores are tried again. Forward takes every row not yet Succeeded, including Failed
        // ones. A given changeId narrows either case to that one row.
        foreach (var row in session.Changes.Where(x => x.FileWriteRequested &&
            (undo ? x.FileWriteState == "Succeeded" && x.FileUndoState != "Succeeded" : x.FileWriteState != "Succeeded") &&
            (changeId is null || x.Id == changeId)))
        {
            // Cancellation is checked only between rows, so a row already under way is finished
            // and saved.
            ct.ThrowIfCancellationRequested();
            try
            {
                var track = await context.Tracks.AsNoTracking().SingleOrDefaultAsync(x => x.Id == row.TrackId, ct);
                if (track is null || !string.Equals(track.FilePath, row.FilePath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Library file path changed; create a new artist preview before writing tags.");
                // A forward write is dropped if the library field was reverted or no longer holds
                // the corrected value.
                if (!undo && ((row.UpdateArtist && (row.ArtistReverted || track.Artist != row.ArtistAfter)) ||
                    (row.UpdateAlbumArtist && (row.AlbumArtistReverted || track.AlbumArtist != row.AlbumArtistAfter))))
                    throw new InvalidOperationException("Library artist metadata was edited; file tags retained.");
                var current = await _tagWritingService.ReadArtistTagsAsync(row.TrackId, ct);
                if (!string.Equals(current.FilePath, row.FilePath, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Library file path changed while reading tags; file tags retained.");
                if (current.Values is null || current.FilePath is null)
                    throw new IOException(current.Error ?? "Cannot read artist file tags.");
                // Originals are captured once, from the file as it is read before its first write,
                // and saved at once so they stay recorded even if the write then fails.
                if (row.OriginalArtistTagsJson is null || row.OriginalAlbumArtistTagsJson is null)
                {
                    if (undo) throw new IOException("Original file-tag values were not recorded.");
                    row.OriginalArtistTagsJson = JsonSerializer.Serialize(current.Values.Artists);
                    row.OriginalAlbumArtistTagsJson = JsonSerializer.Serialize(current.Values.AlbumArtists);
                    await context.SaveChangesAsync(ct);
                }
                var original = new ArtistTagValues(
                    JsonSerializer.Deserialize<string[]>(row.OriginalArtistTagsJson)!,
                    JsonSerializer.Deserialize<string[]>(row.OriginalAlbumArtistTagsJson)!);
                // A corrected field becomes a single value: original Artists ["A","B"] with
                // ArtistAfter "C" gives ["C"], while a field not being updated keeps its original
                // list.
                var corrected = new ArtistTagValues(
                    row.UpdateArtist ? [row.ArtistAfter!] : original.Artists,
                    row.UpdateAlbumArtist ? [row.AlbumArtistAfter!] : original.AlbumArtists);
                var expected = undo ? original : corrected;
                // Forward writes every updated field. Undo restores a field only if the library
                // field was reverted and still equals its before value.
                bool restoreArtist = row.UpdateArtist && (!undo || row.ArtistReverted && track.Artist == row.ArtistBefore);
                bool restoreAlbumArtist = row.UpdateAlbumArtist &&
                    (!undo || row.AlbumArtistReverted && track.AlbumArtist == row.AlbumArtistBefore);
                if (!restoreArtist && !restoreAlbumArtist)
                    throw new InvalidOperationException("Library fields have later edits; file tags retained.");
                // Since && binds tighter than ||, the row is dropped when either restored field's
                // current tags fail ValuesMatch against the original and corrected lists.
                if (restoreArtist && !ValuesMatch(current.Values.Artists, original.Artists, corrected.Artists) ||
                    restoreAlbumArtist && !ValuesMatch(current.Values.AlbumArtists, original.AlbumArtists, corrected.AlbumArtists))
                    throw new InvalidOperationException("Artist file tags have later edits; retained without overwriting.");
                // The write is skipped when the file already holds the expected values, so a retry
                // after an earlier write does not write again.
                if (!((!restoreArtist || Equal(current.Values.Artists, expected.Artists)) &&
                    (!restoreAlbumArtist || Equal(current.Values.AlbumArtists, expected.AlbumArtists))))
                {
                    var result = await _tagWritingService.WriteArtistTagsAsync(
                        row.TrackId, current.FilePath, current.Values, expected, restoreArtist, restoreAlbumArtist, ct);
                    if (!result.Success) throw new IOException(result.ErrorMessage ?? "Artist tag write failed.");
                }
                // An updated field that was left alone marks the undo Partial rather than
                // Succeeded.
                if (undo) row.FileUndoState = (!row.UpdateArtist || restoreArtist) &&
                    (!row.UpdateAlbumArtist || restoreAlbumArtist) ? "Succeeded" : "Partial";
                else row.FileWriteState = "Succeeded";
                row.FileError = undo && row.FileUndoState == "Partial"
                    ? "Some library fields have later edits; their file tags were retained." : null;
                // Saved with CancellationToken.None so that a finished file change is always
                // recorded, even if cancellation arrives now.
                await context.SaveChangesAsync(CancellationToken.None);
                // A Partial undo carries an error and so counts as failed.
                if (row.FileError is null) restored++; else failed++;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                if (undo) row.FileUndoState = "Failed"; else row.FileWriteState = "Failed";
                row.FileError = ex.Message;
                await context.SaveChangesAsync(CancellationToken.None); failed++;
            }
        }
        return (restored, failed);
    }
}
